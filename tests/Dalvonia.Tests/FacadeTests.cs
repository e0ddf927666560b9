using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    // The dashboard's part, in the client's domain after its first run: the README's example.
    public class Dashboard : MarshalByRefObject
    {
        public List<string> Lines = new List<string>();

        private void Print(string line) { lock (Lines) Lines.Add(line); }

        // README.md, "The dashboard's part": the same code.
        public string[] Run()
        {
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().LoadConfigXML(null);
            var backup = new DalvoniaBackupManager();
            var queue = new DataQueueHandler(backup);

            var account = new AccountManager();
            account._actionComplete += (code, values) => Print("account: " + code + (values == null ? "" : " " + string.Join(", ", values.Keys)));
            account._actionError += (code, values) => Print("account error: " + code);
            new Thread(account.IsAlive).Start();
            new Thread(() => account.GetUserFlags(false, false)).Start();
            account.GetPolicy();
            account.GetUserMachinesInfo();
            account.GetDeletedFiles();
            account.SendEncryptionPassword("my key");

            backup._SendUIStatus += s => Print("status: " + s.enumCurrentPLevel + ", pending " + s.nPendingFilesCount + ", backed up " + s.nTotalFileBackedUp);
            backup._BackupProgress += p => Print("progress: " + p.enumProgressState + " " + p.sFullFileName);
            backup.vStartBackup(ScanType.Reset);
            for (int i = 0; i < 600 && !Lines.ToArray().Any(l => l.StartsWith("status: Protected")); i++)
                Thread.Sleep(100);
            foreach (PendingViewItem item in backup.lstGetPendingFilesList())
                Print("pending: " + item.Path);
            backup.vAbortbackup();
            account.AbortFlags();
            Print("stopped: " + backup.GetBackupManagerStatus());
            lock (Lines) return Lines.ToArray();
        }

        // The engine's settings archive (BackupManager's archive check, once the days since the last upload passed), and
        // its restore on a new install.
        public string UploadArchive()
        {
            new ContinueBackupManager.BackupDataArchiveManager().ArchiveBackupData();
            Settings.GetInstance().LoadArchiveConfig();
            return Settings.GetInstance().archiveConfig.lastArchiveUploadDate.ToString("o");
        }

        public bool RestoreArchive(string url, string guid)
        {
            Settings.GetInstance().LoadFeaturesXML();
            CoreStaticMembers.ologger = new JalteTra.Logger("DalvoniaCore", new JalteTra.LogSettings(true, JalteTra.LogActionType.Info, Path.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "MainLog.txt"), true, true, true));
            // After signing in on the new install: the account, and the machine whose archive it brings back.
            Settings.GetInstance().LoadOnlineSettings("user@example.com", "secret", guid, "test-pc", "", "");
            var info = new MachineInfo { AccountEmail = "user@example.com", AccountPassWord = "secret", MachineGUID = guid };
            return new ContinueBackupManager.BackupDataArchiveManager { BackupDataURL = url, MachineInfo = info }.RestoreData();
        }
    }

    public class FacadeTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;
        private readonly string _data;

        public FacadeTests(StorageServerFixture server)
        {
            _server = server;
            _data = server.Folder();
            File.WriteAllText(Path.Combine(_server.Data, "policy.xml"), "<Policy><Settings><Compression>1</Compression><GameMode>0</GameMode><AllowPause>1</AllowPause>"
                + "<AllowHiddenFiles>0</AllowHiddenFiles><AllowBackupMarkers>0</AllowBackupMarkers><AllowBatteryMode>1</AllowBatteryMode><EnableCMInclude>0</EnableCMInclude>"
                + "<EnableCMExclude>0</EnableCMExclude><RunBackupNow>0</RunBackupNow><ThrottleEnabled>0</ThrottleEnabled><EnableTimedThrottling>0</EnableTimedThrottling>"
                + "<ThrottleSpeedBytes>0</ThrottleSpeedBytes><ThrottleStartTime>0</ThrottleStartTime><ThrottleEndTime>0</ThrottleEndTime><BlockLevelExt>.pst</BlockLevelExt>"
                + "<EnableBackupInterval>1</EnableBackupInterval><BackupInterval>240</BackupInterval><EnableContextMenu>0</EnableContextMenu></Settings>"
                + "<Data><CustomItems><item>" + _data + "</item></CustomItems></Data></Policy>");
            File.WriteAllText(Path.Combine(_data, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(_data, "b.txt"), "beta");
        }

        [Fact]
        public void TheDashboardStartsABackupSeesItsStatusAndProgressListsThePendingFilesAndStops()
        {
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                Assert.True(install.Client.FirstRun()[0]);
                string[] lines = install.Create<Dashboard>().Run();

                Assert.Contains("account: DALVONIA_ERR_OK Flags, BuildNumber, URL, IsOnce", lines);
                Assert.Contains("account: DALVONIA_ERR_OK PolicyXML", lines);
                Assert.Contains("account: DALVONIA_ERR_OK UserInfo", lines);
                Assert.Contains("account: DALVONIA_ERR_OK DeletedFiles", lines);
                Assert.Contains("<EncryptionPassword><![CDATA[my key]]>", File.ReadAllText(Path.Combine(_server.Data, "encryption.xml")));
                foreach (string file in new[] { "a.txt", "b.txt" })
                {
                    Assert.Contains("progress: UploadFile " + Path.Combine(_data, file), lines);
                    Assert.True(File.Exists(Path.Combine(_server.Data, "store", "0", _data.TrimStart('/'), file)));
                }
                Assert.Contains("status: Protected, pending 0, backed up 2", lines);
                Assert.DoesNotContain(lines, l => l.StartsWith("pending: "));
                Assert.Equal("stopped: Aborted", lines.Last());
            }
        }

        [Fact]
        public void TheSettingsArchiveIsUploadedAndRestoringItOnANewInstallBringsTheSettingsBack()
        {
            using (var install = new ClientInstall(_server.Url, "secret"))
            using (var fresh = new ClientInstall(_server.Url, "secret"))
            {
                Assert.True(install.Client.FirstRun()[0]);
                var dashboard = install.Create<Dashboard>();
                dashboard.Run();
                Assert.NotEqual(DateTime.MinValue.ToString("o"), dashboard.UploadArchive());

                string stored = Directory.GetFiles(Path.Combine(_server.Data, "store"), "ZArchive.zip", SearchOption.AllDirectories).Single();
                Assert.True(fresh.Create<Dashboard>().RestoreArchive(_server.Url + "files/" + stored.Substring(Path.Combine(_server.Data, "store").Length + 1), install.Client.MachineGUID()));
                foreach (string file in new[] { "Config.xml", "MachineInfo.xml", "Data.xml", "Policy.xml", "Data/Snapshots.db" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(install.JobFolder, file)), File.ReadAllBytes(Path.Combine(fresh.JobFolder, file)));
            }
        }
    }
}
