using System;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using JalteTra;
using Dalvonia.CommonTypes;

namespace Dalvonia.Scheduler
{
    // The Windows Task Scheduler tasks that start and end the scheduled backup and the timed throttling, written
    // over the TaskScheduler package. Where there is no Task Scheduler service (Linux, or a Windows without it)
    // the package's calls throw; the failure is logged, as the callers expect these calls not to throw.
    public class WindowsTaskScheduler
    {
        public static readonly WindowsTaskScheduler StartBackupInstance = new WindowsTaskScheduler("AppConfig:WindowsStartBackupSchedulerTaskName", "-startbackup");
        public static readonly WindowsTaskScheduler EndBackupInstance = new WindowsTaskScheduler("AppConfig:WindowsEndBackupSchedulerTaskName", "-endbackup");
        public static readonly WindowsTaskScheduler StartThrottleInstance = new WindowsTaskScheduler("AppConfig:WindowsStartThrottleSchedulerTaskName", "-startthrottle");
        public static readonly WindowsTaskScheduler EndThrottleInstance = new WindowsTaskScheduler("AppConfig:WindowsEndThrottleSchedulerTaskName", "-endthrottle");

        private readonly string _taskNameKey;
        private readonly string _arguments;

        private WindowsTaskScheduler(string taskNameKey, string arguments)
        {
            _taskNameKey = taskNameKey;
            _arguments = arguments;
        }

        private string TaskName
        {
            get
            {
                Settings settings = Settings.GetInstance();
                string name = settings.GetValue(_taskNameKey, Settings.SettingsType.AppConfig);
                return settings._brandingVars.IsBranded ? name.Replace("Dalvonia", settings._brandingVars.ProductName) : name;
            }
        }

        public void vRemoveTask(string sTaskName)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    ts.RootFolder.DeleteTask(sTaskName, false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("WindowsTaskScheduler --- vRemoveTask " + sTaskName, ex);
            }
        }

        public void vSetWindowsScheduler(bool bStart)
        {
            Configurations config = Settings.GetInstance()._Configurations;
            vRegisterTask(bStart ? config.ScheduleStartTime : config.ScheduleEndTime, (DaysOfTheWeek)config.ScheduleDays);
        }

        public void vSetWindowsThrottleScheduler(bool bStart)
        {
            Configurations config = Settings.GetInstance()._Configurations;
            vRegisterTask(bStart ? config.ThrottleStartTime : config.ThrottleEndTime, DaysOfTheWeek.AllDays);
        }

        public DateTime dtiGetWindowsSchedulerNextRun() { return dtiGetTaskTime(true); }

        public DateTime dtiGetWindowsSchedulerLastRun() { return dtiGetTaskTime(false); }

        // The task's next or last run; DateTime.MinValue where there is no such task or no Task Scheduler.
        private DateTime dtiGetTaskTime(bool bNextRun)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    Task task = ts.GetTask(TaskName);
                    if (task != null)
                        return bNextRun ? task.NextRunTime : task.LastRunTime;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("WindowsTaskScheduler --- dtiGetTaskTime " + _taskNameKey, ex);
            }
            return DateTime.MinValue;
        }

        // nMinutes: minutes after midnight, as the Config.xml schedule times are kept.
        private void vRegisterTask(int nMinutes, DaysOfTheWeek days)
        {
            string sTaskName = TaskName;
            try
            {
                Settings settings = Settings.GetInstance();
                using (TaskService ts = new TaskService())
                {
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = sTaskName;
                    td.Triggers.Add(new WeeklyTrigger(days == 0 ? DaysOfTheWeek.AllDays : days) { StartBoundary = DateTime.Today.AddMinutes(nMinutes) });
                    td.Actions.Add(new ExecAction(Path.Combine(settings._DalvoniaPaths.RootDirectory, settings.MainExecName), _arguments, settings._DalvoniaPaths.RootDirectory));
                    ts.RootFolder.RegisterTaskDefinition(sTaskName, td);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("WindowsTaskScheduler --- vRegisterTask " + sTaskName, ex);
            }
        }
    }
}
