/*
 * Switches the settings' CPU mode to TurboMode while the user is away and restores the previous
 * mode on return. A one-second timer polls Win32 GetLastInputInfo for idle time, and a
 * session-switch handler reacts to lock and unlock. Both paths call SystemEvents_PowerModeChanged
 * with synthetic Suspend or Resume arguments. Suspend saves oSettings.CPUMode and sets TurboMode;
 * Resume restores the saved value. Four flags stop the idle path and the lock path from firing a
 * second Suspend or Resume for the same absence. vIntializeWindowsEventsListiners must run before
 * vStopWindowsEventsListiners, because the stop method uses the timer it creates.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Timers;

namespace Dalvonia.CommonTypes
{
    internal class CPUModesHandler
    {
        #region GetInputInfo

        // Struct we'll need to pass to the function
        struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public int dwTime;

            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }

        // Import GetLastInputInfo api
        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(out LASTINPUTINFO plii);

        #endregion GetInputInfo

        /// <summary>
        /// Holds the mode saved at the last Suspend and is written back as-is on Resume; before any
        /// Suspend it holds the enum's default value.
        /// </summary>
        eunmCPUMode enumLastCPUModeBeforeSuspend;

        /// <summary>
        /// Set once idle time reaches 60 seconds and cleared when input resumes, so each idle
        /// period triggers one Suspend.
        /// </summary>
        bool bIdleTimeEncountered = false;
        bool bResumeCalled = false;

        /// <summary>
        /// These flags tell the idle path whether a lock has already caused a Suspend or an unlock
        /// has already caused a Resume.
        /// </summary>
        bool bSessionLockedFired = false;
        bool bSessionUnLockedFired = false;

        System.Timers.Timer oIdleTimer;

        public void vIntializeWindowsEventsListiners()
        {
            // The handler subscription and timer setup happen only on the first call; later calls
            // just re-enable the timer, so handlers are not added twice.
            if (oIdleTimer == null)
            {
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

                oIdleTimer = new System.Timers.Timer();
                oIdleTimer.Interval = 1000;
                oIdleTimer.Elapsed += new ElapsedEventHandler(oIdleTimer_Elapsed);
            }
            oIdleTimer.Enabled = true;

        }

        public void vStopWindowsEventsListiners()
        {
            oIdleTimer.Stop();
        }


        /// <summary>
        /// The timer is disabled while this handler runs, so thread-pool ticks do not overlap, and
        /// it is re-enabled at the end.
        /// </summary>
        void oIdleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            oIdleTimer.Enabled = false;
            int idleTime = 0;

            LASTINPUTINFO lastInPut = new LASTINPUTINFO();
            lastInPut.cbSize = Marshal.SizeOf(lastInPut);
            lastInPut.dwTime = 0;

            if (!Platform.IsMacRunning() && GetLastInputInfo(out lastInPut)) // no user32 off Windows: never idle
            {
                int lastInputTick = lastInPut.dwTime;
                int envTickCount = Environment.TickCount;
                // Both values are millisecond tick counts. For example, a TickCount of 500000 with
                // last input at 425000 gives 75000 ms, which is 75 seconds idle.
                idleTime = envTickCount - lastInputTick;
            }

            // Zero or negative idle time, including the case where GetLastInputInfo was not
            // called, skips both branches.
            if (idleTime > 0)
            {
                int Secs = idleTime / 1000;

                if ((Secs >= 60 ) && (!bIdleTimeEncountered))
                {
                    bIdleTimeEncountered = true;

                    // A Suspend is skipped if a lock already caused one, so the mode saved before
                    // the lock is not overwritten with TurboMode.
                    if(!bSessionLockedFired)
                    {
                        SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));                    
                        // Clearing this lets the idle path send its own Resume when input returns.
                        bSessionUnLockedFired = false;
                    }

                    bResumeCalled = false;

                    CoreStaticMembers.ologger.LogToFile(" IDLE TIME : ..... " + Secs.ToString(), JalteTra.LogActionStatus.LOG_STATUS_INFO, JalteTra.LogActionType.LOG_TYPE_EVENT);
                }
                else if ((Secs < 60) && bIdleTimeEncountered)
                {
                    Secs = idleTime;

                    bIdleTimeEncountered = false;

                    // Resume runs once per idle period and is skipped if an unlock already
                    // restored the mode.
                    if (!bResumeCalled)
                    {
                        if (!bSessionUnLockedFired)
                        {
                            SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
                        }
                        bResumeCalled = true;
                    }
                }
            }

            oIdleTimer.Enabled = true;

        }


        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    // A lock during an idle period skips Suspend, because a second Suspend would
                    // save TurboMode as the mode to restore.
                    if (!bIdleTimeEncountered)
                    {
                        SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                    }
                    bSessionLockedFired = true;
                    bSessionUnLockedFired = false;

                    CoreStaticMembers.ologger.LogToFile(" Session Lock : ..... ", JalteTra.LogActionStatus.LOG_STATUS_INFO, JalteTra.LogActionType.LOG_TYPE_EVENT);
                    break;

                case SessionSwitchReason.SessionUnlock:
                    // Unlock always resumes, and it sets bSessionUnLockedFired so the idle path
                    // does not resume again.
                    SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
                    bSessionUnLockedFired = true;
                    bSessionLockedFired = false;

                    CoreStaticMembers.ologger.LogToFile(" Session UnLock : ..... ", JalteTra.LogActionStatus.LOG_STATUS_INFO, JalteTra.LogActionType.LOG_TYPE_EVENT);
                    break;

                default:
                    break;

            }
        }
        
        public void vSwitchModes()
        { 
        
        }

        /// <summary>
        /// This handler is called directly with synthetic arguments rather than subscribed to
        /// SystemEvents.PowerModeChanged. Any mode other than Suspend or Resume is ignored.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                enumLastCPUModeBeforeSuspend = CoreStaticMembers.oSettings.CPUMode;
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;
            }
            else if (e.Mode == PowerModes.Resume)
            {
                CoreStaticMembers.oSettings.CPUMode = enumLastCPUModeBeforeSuspend;
            }
        }
    }
}
