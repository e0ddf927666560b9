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
    }
}
