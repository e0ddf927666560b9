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
        private static bool _interactive = true;

        [STAThread]
        public static void Main(string[] args)
        {
            //the features and the configuration (server address, logging), as the engine's first run loads them
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().LoadConfigXML(null);
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings("RestoreLog.txt");
            CoreStaticMembers.ologger = new Logger("QuavaNix", CoreStaticMembers.oSettings.logSettings);
            CoreStaticMembers.ologger.LogToFile("QuavaNix start: " + string.Join(" ", args));
            //a remote restore (-RR) runs with its window hidden and nobody to answer it
            _interactive = new Arguments(args)["RR"] == null;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            _tray = new RestoreTray(args);
            //the tray window hides itself in OnLoad; Mono maps it after that, so it is hidden again once shown
            _tray.Shown += (sender, e) => _tray.Hide();
            Application.Run(_tray);
            //the restore window's worker threads are foreground threads: the program ends with its tray window
            Environment.Exit(0);
        }

        public static bool IsInteractive()
        {
            return _interactive;
        }

        //called from the window's thread and from worker threads: the tray closes on its own thread, and Main ends the process
        public static void CloseApp()
        {
            CoreStaticMembers.ologger.LogToFile("Closing the restore program");
            if (_tray == null || _tray.IsDisposed)
                return;
            if (_tray.InvokeRequired)
                _tray.BeginInvoke(new Action(() => _tray.ExitApp(false)));
            else
                _tray.ExitApp(false);
        }

        public static void UIClosing()
        {
            if (_tray != null && _tray.CloseUIEvent != null)
                _tray.CloseUIEvent();
        }
    }
}
