/*
 * Starts the backup engine and then serves commands from the UI for the life of the process. Main
 * requires a port and a settings path, loads the settings and the logger, and publishes them
 * through CoreStaticMembers. It connects the socket client when the port parses, then activates
 * the machine or loads its saved account. It then starts the scheduler, whose events are sent to
 * the UI as short text messages. The socket callback queues each parsed ActionType under a lock
 * and signals an AutoResetEvent; the main thread waits on that event and applies one action per
 * wakeup, and a socket disconnect stops the backup and exits.
 */
#region USING DIRECTIVES:
using System;
using System.IO;
using System.Collections.Generic;

using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using JalteTra;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Policy;
using System.Threading;
using Microsoft.Win32;
using Dalvonia.Scheduler;
using Dalvonia.FirstRunHandler;
#pragma warning disable 219
#endregion

namespace Dalvonia
{
    static class Program
    {
        #region Data members...

        #region Vars related with Socket Comm.

        /// <summary>
        /// Auto-reset: each Set releases one WaitOne, and Sets made while no one waits collapse
        /// into one signal, which is why the loop in Main signals again while items remain.
        /// </summary>
        static System.Threading.AutoResetEvent SocketMessageRecieved;

        /// <summary>
        /// Filled by the socket callback and drained by Main; every access locks the queue itself.
        /// </summary>
        private static Queue<ActionType> qIncommingUIEvents;

        private static SocketClient oSocketClient;

        #endregion

        public static JalteTra.Logger ologger;
        public static GlobalSettings oSettings;
        private static BackupScheduler oScheduler;
        public static Dalvonia.Versioning.VersioningManager oVersioningManager;
        #endregion

        /// <summary>
        /// args[0] is the UI port and args[1] the settings file path for first-run handling; with
        /// fewer than two arguments, or either one empty, Main returns without doing anything.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 2 || String.IsNullOrEmpty(args[0]) || String.IsNullOrEmpty(args[1]))
            {
                return;
            }

            string settingspath = args[1];

            // Feature and config XML are loaded first, and the global settings must load before a
            // logger can be built from oSettings.logSettings.
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().LoadConfigXML(null);
            oSettings = new GlobalSettings();
            // -99 is the failure result checked here; it stops startup with an exception carrying
            // the settings error message.
            if (oSettings.nLoadGlobalSettings("MainLog.txt") == -99)
            {
                throw new Exception("Error While Reading Settings Ex Message ::: " + oSettings.ErrorMessage);
            }

            ologger = new Logger("DalvoniaCore", oSettings.logSettings);
            // Other classes, such as Upload and XMLProtocolHandler, log through
            // CoreStaticMembers.ologger, so these must be set before any of them runs.
            CoreStaticMembers.oSettings = oSettings;
            CoreStaticMembers.ologger = ologger;
            ologger.LogToFile("Log Init");
            ologger.LogToFile("OS Version: " + Environment.OSVersion.VersionString);
            ologger.LogToFile("Machine Name: " + Environment.MachineName);
            ologger.LogToFile("Processor Count: " + Environment.ProcessorCount);
            ologger.LogToFile("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            ologger.LogToFile("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));

            // Created before the socket connects, because its message callback locks and enqueues
            // into these.
            qIncommingUIEvents = new Queue<ActionType>();
            SocketMessageRecieved = new System.Threading.AutoResetEvent(false);
            int nUIPort;
            if (int.TryParse(args[0], out nUIPort)) // the UI's socket port; without one the engine runs without a UI
            {
                oSocketClient = new SocketClient();
                oSocketClient.ServerMessageRecievedEvent += oSocketClient_ServerMessageRecievedEvent;
                oSocketClient.ServerDisconectedEvent += oSocketClient_ServerDisconectedEvent;
                oSocketClient.vConnect(nUIPort);
            }

            string conFileonline = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlinesetup.xml");
            CPUModesHandler oCPUModesHandler = new CPUModesHandler();
            oCPUModesHandler.vIntializeWindowsEventsListiners();

                Dalvonia.FirstRunHandler.FirstRunHandler oFirstRunHandler = new Dalvonia.FirstRunHandler.FirstRunHandler(conFileonline);
                oFirstRunHandler.ologger = ologger;
                oFirstRunHandler.sSettingsFilePath = settingspath;
                // First-run messages go straight to the socket; with no UI port, the ?. call skips
                // the send.
                oFirstRunHandler.SendMessageEvent += delegate(string sMessage)
                {
                    ologger.LogToFile("DalvoniaMAC Main --- Trying to send Message to Socket Client ::: " + sMessage, LogActionStatus.Neutral);
                    oSocketClient?.vSendMessage(sMessage);
                    ologger.LogToFile("DalvoniaMAC Main --- Success Sending Message to Socket Client ::: " + sMessage, LogActionStatus.OK);
                };

                // True means this run activated the machine, so group policy and user info are
                // fetched now.
                bool isFirstRun = oFirstRunHandler.bActivateUserMachine();
                if (isFirstRun)
                {
                    oFirstRunHandler.bGetGroupPolicy();
                    oFirstRunHandler.bGetUserInfo();
                }
                else
                {
                    // activated in an earlier run: the account this machine was activated with, for the online requests
                    MachineInfo oMachineInfo = new MachineInfo();
                    // Online settings are loaded only if the saved machine info was read from
                    // disk.
                    if (oMachineInfo.bloadMachineInfoFromDisk())
                        Settings.GetInstance().LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord);
                }

            oScheduler = new BackupScheduler();
            oScheduler.SendMessageEvent += delegate(string sMessage)
            {
                vSendUIMessage(sMessage);
            };
            // The scheduler's events for the UI, handed on like the messages.
            oScheduler._SendBackupProgress += delegate(LanreNor.BackupProgressInfo oInfo) { vSendUIMessage("Progress " + oInfo.enumProgressState + " " + oInfo.sFullFileName); };
            // Status updates are subscribed to, but nothing is sent.
            oScheduler._SendUIStatus += delegate(LanreNor.BackupStatus oStatus) { };
            oScheduler._actionProgress += delegate(LanreNor.DalvoniaErrorCodes code, Dictionary<string, string> param) { vSendUIMessage("ActionProgress " + code); };
            oScheduler._actionComplete += delegate(LanreNor.DalvoniaErrorCodes code, Dictionary<string, string> param) { vSendUIMessage("ActionComplete " + code); };
            oScheduler._actionError += delegate(LanreNor.DalvoniaErrorCodes code, Dictionary<string, string> param) { vSendUIMessage("ActionError " + code); };
            oScheduler._UserFlagsUpdated += delegate(int nFlags) { vSendUIMessage("UserFlags " + nFlags); };
            oScheduler._DeletedFilesFromWebRecievedEvent += delegate(List<string> lstFiles) { vSendUIMessage("DeletedFilesFromWeb " + lstFiles.Count); };
            oScheduler.CheckCache += delegate() { vSendUIMessage("CheckCache"); };

            // Started with ScanType.Reset before Main begins waiting for commands.
            oScheduler.InitializeAndStartBackup(ScanType.Reset);
            
            // Worked case: messages A and B arrive before the loop wakes, so their two Sets
            // collapse into one. The loop takes A, sees one item left and signals again, then
            // takes B. A wakeup that finds the queue empty simply waits again.
            while (true)
            {
                // block here waiting for UI events ...
                SocketMessageRecieved.WaitOne();
                ActionType enumActionType;
                lock (qIncommingUIEvents)
                {
                    if (qIncommingUIEvents.Count == 0)
                        continue;
                    enumActionType = qIncommingUIEvents.Dequeue();
                    if (qIncommingUIEvents.Count > 0)
                        SocketMessageRecieved.Set();
                }
                // Start does nothing here, since the backup was started before the loop; any other
                // unlisted type is also ignored.
                switch (enumActionType)
                {
                    case ActionType.Start:
                        continue;
                    case ActionType.Pause:
                        oScheduler.PauseCurrentBackup();
                        continue;
                    case ActionType.Resume:
                        oScheduler.ResumeCurrentBackup(false);
                        continue;
                    case ActionType.Abort:
                        oScheduler.StopCurrentBackup(false, false);
                        continue;
                    default:
                        continue;
                }                        
            }


        }

        /// <summary>
        /// Logs the attempt, then sends only if a socket client was created.
        /// </summary>
        static void vSendUIMessage(string sMessage)
        {
            ologger.LogToFile("DalvoniaMAC Main --- Trying to send Message to Socket Client ::: " + sMessage, LogActionStatus.Neutral);
            oSocketClient?.vSendMessage(sMessage);
        }

        /// <summary>
        /// this is for when the socket communication is closed and we want to exit the process and quit triying to backup  
        /// </summary>
        static void oSocketClient_ServerDisconectedEvent()
        {
            // Stops the current backup before Environment.Exit(0) ends the whole process,
            // including the waiting main loop.
            CoreStaticMembers.ologger.LogToFile("Socket Server is proberly Disconnected ..... ", LogActionStatus.Fail, LogActionType.Socket);
            if (oScheduler != null)
            {
                oScheduler.StopCurrentBackup(false, false);//Pause->false
            }
            Environment.Exit(0);
        }

        static void oSocketClient_ServerMessageRecievedEvent(string sMessage)
        {
            // A new handler is made per message, so unrecognized text enqueues default(ActionType)
            // rather than the previous action.
            XMLProtocolHandler oXMLProtocolHandling = new XMLProtocolHandler();
            if (oXMLProtocolHandling.bParseXMLProtocolRequestMessage(sMessage))
            {
                lock (qIncommingUIEvents)
                {
                    qIncommingUIEvents.Enqueue(oXMLProtocolHandling.enumReturnedActionType);
                }
                // Signalled after the lock is released, once per queued item.
                SocketMessageRecieved.Set();
            }
        }

    }
}
