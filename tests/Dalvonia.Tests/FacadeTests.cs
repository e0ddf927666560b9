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
            Lines = new List<string>();
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().LoadConfigXML(null);
            var backup = new DalvoniaBackupManager();
            var queue = new DataQueueHandler(backup);

            var account = new AccountManager();
            account._actionComplete += (code, values) => Print("account: " + code + (values == null ? "" : " " + string.Join(", ", values.Keys)));
            account._actionError += (code, values) => Print("account error: " + code);
            account._actionComplete += (code, values) => { if (values != null && values.ContainsKey("DeletedFiles")) Print("deleted: " + values["DeletedFiles"]); };
            new Thread(account.IsAlive).Start();
            new Thread(() => account.GetUserFlags(false, false)).Start();
            account.GetPolicy();
            account.GetUserMachinesInfo();
            account.GetDeletedFiles();
            account.SendEncryptionPassword("my key");

            backup._actionProgress += (code, values) => Print("backup progress: " + code);
            backup._actionComplete += (code, values) => Print("backup: " + code + ", " + values["ErrorMessage"]);
            backup._actionError += (code, values) => Print("backup error: " + code + ", " + values["ErrorMessage"]);
            backup._SendUIStatus += s => Print("status: " + s.enumCurrentPLevel + ", pending " + s.nPendingFilesCount + ", backed up " + s.nTotalFileBackedUp);
            backup._BackupProgress += p => Print("progress: " + p.enumProgressState + " " + p.sFullFileName);
            backup.vStartBackup(ScanType.Reset);
            for (int i = 0; i < 600 && !Lines.ToArray().SkipWhile(l => !l.StartsWith("progress: UploadFile")).Any(l => l.StartsWith("status: Protected, pending 0")); i++)
                Thread.Sleep(100);
            foreach (PendingViewItem item in backup.lstGetPendingFilesList())
                Print("pending: " + item.Path);
            backup.vAbortbackup();
            account.AbortFlags();
            Print("stopped: " + backup.GetBackupManagerStatus());
            lock (Lines) return Lines.ToArray();
        }

        // "Remove from backup" of a file and a folder once a run found nothing new; back when the stand-in holds none of them.
        public void Remove(string file, string folder, string[] stored)
        {
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().LoadConfigXML(null);
            var backup = new DalvoniaBackupManager();
            new AccountManager().GetPolicy();
            var done = new ManualResetEvent(false);
            backup._actionComplete += (code, values) => done.Set();
            backup._actionProgress += (code, values) => { };
            backup._actionError += (code, values) => { };
            backup.vStartBackup(ScanType.None);
            done.WaitOne(TimeSpan.FromMinutes(2));
            backup.RemoveItems(new Dictionary<string, Dalvonia.Scheduler.ItemType> { { file, Dalvonia.Scheduler.ItemType.TypeFile }, { folder, Dalvonia.Scheduler.ItemType.TypeFolder } });
            for (int i = 0; i < 300 && stored.Any(File.Exists); i++)
                Thread.Sleep(100);
            backup.vAbortbackup();
        }

        // Seeding to a drive: the dashboard enables CES to a drive and starts the backup (which starts the CES job), then
        // stops the job; the files on the drive, and whether the job ended.
        public string[] Seed(string drive)
        {
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().LoadConfigXML(null);
            var backup = new DalvoniaBackupManager();
            new AccountManager().GetPolicy();
            Settings.GetInstance()._DalvoniaCESConfig.CESConfigured = true;
            Settings.GetInstance()._DalvoniaCESConfig.CESEnabled = true;
            Settings.GetInstance()._DalvoniaCESConfig.CESDrive = drive;
            Settings.GetInstance().SaveCESSettings();
            backup.vStartBackup(ScanType.Reset);
            for (int i = 0; i < 600 && Directory.GetFiles(drive, "*.GSxml", SearchOption.AllDirectories).Length < 2; i++)
                Thread.Sleep(100);
            Thread.Sleep(1000);
            backup.vStopCESJob();
            for (int i = 0; i < 50 && backup.enumGetCSEStatus() == CSEStatus.Finalizing; i++)
                Thread.Sleep(100);
            List<string> files = Directory.GetFiles(drive, "*", SearchOption.AllDirectories).Select(f => f.Substring(drive.Length)).ToList();
            string signature = Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.CESSignTemp, "*Signature.xml_*").Single(f => !f.Contains("_Enc"));
            using (var con = new System.Data.SQLite.SQLiteConnection("Data Source=" + signature))
            {
                con.Open();
                using (var reader = new System.Data.SQLite.SQLiteCommand("select FileDestination from CESFiles", con).ExecuteReader())
                    while (reader.Read())
                        files.Add("signature: " + reader.GetString(0));
            }
            backup.vAbortbackup();
            string status = "CES " + backup.enumGetCSEStatus() + ", enabled " + Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
            Settings.GetInstance()._DalvoniaCESConfig.CESEnabled = false;
            Settings.GetInstance().SaveCESSettings();
            return files.Concat(new[] { status }).ToArray();
        }

        // The engine's settings archive (BackupManager's archive check, once the days since the last upload passed), and
        // its restore on a new install.
        public string UploadArchive()
        {
            new ContinueBackupManager.BackupDataArchiveManager().ArchiveBackupData();
            Settings.GetInstance().LoadArchiveConfig();
            return Settings.GetInstance().archiveConfig.lastArchiveUploadDate.ToString("o");
        }

        // The new install signs in: the account's machines list this one again (its key, its archive's URL); it brings the archive back.
        public bool RestoreArchive()
        {
            Settings.GetInstance().LoadFeaturesXML();
            Settings.GetInstance().LoadConfigXML(null);
            CoreStaticMembers.ologger = new JalteTra.Logger("DalvoniaCore", new JalteTra.LogSettings(true, JalteTra.LogActionType.Info, Path.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "MainLog.txt"), true, true, true));
            var machine = new Dictionary<string, string>();
            var activation = new ActivationManager();
            activation._actionComplete += (code, values) => { if (code == DalvoniaErrorCodes.Online_MachineExists) machine = values; };
            activation.ListMachines("user@example.com", "secret");
            Settings.GetInstance().LoadOnlineSettings("user@example.com", "secret", machine["GUID"], "test-pc", "", "");
            var info = new MachineInfo { AccountEmail = "user@example.com", AccountPassWord = "secret", MachineGUID = machine["GUID"] };
            return new ContinueBackupManager.BackupDataArchiveManager { BackupDataURL = machine["DataURL"], MachineInfo = info }.RestoreData();
        }
    }

    // One activated install and its dashboard (one engine for the three tests). Each test puts its own two files into
    // the selected folder.
    public sealed class DashboardFixture : IDisposable
    {
        public readonly StorageServerFixture Server = new StorageServerFixture();
        public readonly string Data;
        public readonly ClientInstall Install;
        public readonly Dashboard Dashboard;

        public DashboardFixture()
        {
            Data = Server.Folder();
            File.WriteAllText(Path.Combine(Server.Data, "policy.xml"), "<Policy><Settings><Compression>1</Compression><GameMode>0</GameMode><AllowPause>1</AllowPause>"
                + "<AllowHiddenFiles>0</AllowHiddenFiles><AllowBackupMarkers>0</AllowBackupMarkers><AllowBatteryMode>1</AllowBatteryMode><EnableCMInclude>0</EnableCMInclude>"
                + "<EnableCMExclude>0</EnableCMExclude><RunBackupNow>0</RunBackupNow><ThrottleEnabled>0</ThrottleEnabled><EnableTimedThrottling>0</EnableTimedThrottling>"
                + "<ThrottleSpeedBytes>0</ThrottleSpeedBytes><ThrottleStartTime>0</ThrottleStartTime><ThrottleEndTime>0</ThrottleEndTime><BlockLevelExt>.pst</BlockLevelExt>"
                + "<EnableBackupInterval>1</EnableBackupInterval><BackupInterval>240</BackupInterval><EnableContextMenu>0</EnableContextMenu></Settings>"
                + "<Data><CustomItems><item>" + Data + "</item></CustomItems></Data></Policy>");
            Install = new ClientInstall(Server.Url, "secret");
            Install.Client.FirstRun();
            Dashboard = Install.Create<Dashboard>();
        }

        public string[] Put(string a, string b)
        {
            File.WriteAllText(Path.Combine(Data, a), a);
            File.WriteAllText(Path.Combine(Data, b), b);
            return new[] { a, b };
        }

        public void Dispose()
        {
            Install.Dispose();
            Server.Dispose();
        }
    }

    public class FacadeTests : IClassFixture<DashboardFixture>
    {
        private readonly DashboardFixture _fixture;
        private readonly StorageServerFixture _server;
        private readonly string _data;

        public FacadeTests(DashboardFixture fixture)
        {
            _fixture = fixture;
            _server = fixture.Server;
            _data = fixture.Data;
        }

        [Fact]
        public void TheDashboardStartsABackupSeesItsStatusAndProgressListsThePendingFilesAndStops()
        {
            {
                string[] files = _fixture.Put("c.txt", "d.txt");
                // a file the machine deleted, which the account still keeps
                string gone = Path.Combine(_data.TrimStart('/'), "gone.txt");
                Directory.CreateDirectory(Path.Combine(_server.Data, "store", "0", _data.TrimStart('/')));
                File.WriteAllText(Path.Combine(_server.Data, "store", "0", gone), "gone");
                File.WriteAllText(Path.Combine(_server.Data, "deleted.txt"), gone + "\n");
                string[] lines = _fixture.Dashboard.Run();

                Assert.Contains("account: DALVONIA_ERR_OK Flags, BuildNumber, URL, IsOnce", lines);
                Assert.Contains("account: DALVONIA_ERR_OK PolicyXML", lines);
                Assert.Contains("account: DALVONIA_ERR_OK UserInfo", lines);
                Assert.Contains("account: DALVONIA_ERR_OK DeletedFiles", lines);
                Assert.Contains(lines, l => l.StartsWith("deleted: <Files>") && l.Contains("Path=\"" + gone + "\""));
                Assert.Contains("<EncryptionPassword><![CDATA[my key]]>", File.ReadAllText(Path.Combine(_server.Data, "encryption.xml")));
                foreach (string file in files)
                {
                    Assert.Contains("progress: UploadFile " + Path.Combine(_data, file), lines);
                    Assert.True(File.Exists(Path.Combine(_server.Data, "store", "0", _data.TrimStart('/'), file)));
                }
                Assert.Contains(lines, l => l.StartsWith("status: Protected, pending 0"));
                Assert.DoesNotContain(lines, l => l.StartsWith("pending: "));
                Assert.Equal("stopped: Aborted", lines.Last());
            }
        }

        // On an install whose policy keeps hybrid copies, removing a file and a folder from the backup takes their hybrid copies
        // and what the stand-in holds, not the files themselves.
        [Fact]
        public void RemovingItemsFromTheBackupRemovesTheirCopiesAndKeepsTheFiles()
        {
            string policy = Path.Combine(_server.Data, "policy.xml"), shared = File.ReadAllText(policy), data = _server.Folder(), hybrid = _server.Folder();
            string[] files = { "keep/x.txt", "drop/y.txt", "drop/z.txt" };
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.Combine(data, Path.GetDirectoryName(file)));
                File.WriteAllText(Path.Combine(data, file), file);
            }
            File.WriteAllText(policy, shared.Replace("<Settings>", "<Settings><EnableHybrid>1</EnableHybrid><HybridPath>" + hybrid + "</HybridPath>").Replace(_data, data));
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                install.Client.FirstRun();
                File.WriteAllText(policy, shared);
                var dashboard = install.Create<Dashboard>();
                dashboard.Run();
                string[] stored = files.Select(f => Path.Combine(_server.Data, "store", "0", data.TrimStart('/'), f)).ToArray();
                Assert.All(stored, f => Assert.True(File.Exists(f)));
                Assert.Equal(3, files.Sum(f => Directory.GetFiles(hybrid, Path.GetFileName(f) + ".zip", SearchOption.AllDirectories).Length));

                dashboard.Remove(Path.Combine(data, files[0]), Path.Combine(data, "drop"), stored);
                Assert.Equal(files, files.Select(f => File.ReadAllText(Path.Combine(data, f))));
                Assert.Empty(files.SelectMany(f => Directory.GetFiles(hybrid, Path.GetFileName(f) + ".zip", SearchOption.AllDirectories)));
                Assert.DoesNotContain(stored, File.Exists);
            }
        }

        [Fact]
        public void ASeedingJobWritesTheBackupToTheDriveAndItsSignaturesAndStops()
        {
            {
                _fixture.Put("e.txt", "f.txt");
                string drive = _server.Folder();
                string[] files = _fixture.Dashboard.Seed(drive);
                // The drive: each file zipped with its description, under the product's folder and the drive's GUID.
                string[] data = files.Where(f => f.StartsWith("/")).Select(f => Path.GetFileName(f)).ToArray();
                Assert.Equal(4, data.Length);
                Assert.All(files.Where(f => f.StartsWith("/")), f => Assert.StartsWith("/Dalvonia/", f));
                Assert.Equal(2, data.Count(f => f.EndsWith(".txt.GSxml")));
                // The signature list names both files; stopping encrypted it, sent it to the server (its encrypted copy then leaves the job folder) and ended the job.
                string signature = Directory.GetFiles(Path.Combine(_fixture.Install.JobFolder, "Data", "CSESignTemp"), "*Signature.xml_*").Single(f => !f.Contains("_Enc"));
                Assert.Equal(new[] { "e.txt", "f.txt" }, files.Where(f => f.StartsWith("signature: ")).Select(r => Path.GetFileName(r)).OrderBy(r => r));
                Assert.False(File.Exists(signature + "_Enc") || File.Exists(signature + "_Enc.GSxml"));
                Assert.StartsWith("PK", File.ReadAllText(Directory.GetFiles(Path.Combine(_server.Data, "store"), Path.GetFileName(signature), SearchOption.AllDirectories).Single()));
                Assert.Equal("CES Stopped, enabled False", files.Last());
            }
        }

        [Fact]
        public void TheSettingsArchiveIsUploadedAndRestoringItOnANewInstallBringsTheSettingsBack()
        {
            ClientInstall install = _fixture.Install;
            using (var fresh = new ClientInstall(_server.Url, "secret"))
            {
                _fixture.Put("g.txt", "h.txt");
                var dashboard = _fixture.Dashboard;
                dashboard.Run();
                Assert.NotEqual(DateTime.MinValue.ToString("o"), dashboard.UploadArchive());

                Assert.True(fresh.Create<Dashboard>().RestoreArchive());
                foreach (string file in new[] { "Config.xml", "MachineInfo.xml", "Data.xml", "Policy.xml", "Data/Snapshots.db" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(install.JobFolder, file)), File.ReadAllBytes(Path.Combine(fresh.JobFolder, file)));
            }
        }
    }
}
