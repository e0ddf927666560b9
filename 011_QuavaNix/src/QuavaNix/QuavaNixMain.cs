using System;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using JalteTra;

namespace QuavaNix
{
    // The restore program's start: the engine's logger and settings first, then the tray window with the arguments.
    public static class QuavaNixMain
    {
        private static RestoreTray _tray;

        [STAThread]
        public static void Main(string[] args)
        {
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings("RestoreLog.txt");
            CoreStaticMembers.ologger = new Logger("QuavaNix", CoreStaticMembers.oSettings.logSettings);
            CoreStaticMembers.ologger.LogToFile("QuavaNix start: " + string.Join(" ", args));
            Settings.GetInstance();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            _tray = new RestoreTray(args);
            Application.Run(_tray);
        }

        public static bool IsInteractive()
        {
            return Environment.UserInteractive;
        }

        //called from the window's thread and from worker threads: the tray closes on its own thread, then the process ends
        public static void CloseApp()
        {
            CoreStaticMembers.ologger.LogToFile("Closing the restore program");
            try
            {
                if (_tray != null && _tray.IsHandleCreated && _tray.InvokeRequired)
                    _tray.Invoke(new Action(() => _tray.ExitApp(false)));
                else if (_tray != null)
                    _tray.ExitApp(false);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("CloseApp failed", ex);
            }
            Environment.Exit(0);
        }

        public static void UIClosing()
        {
            if (_tray != null && _tray.CloseUIEvent != null)
                _tray.CloseUIEvent();
        }
    }
}
