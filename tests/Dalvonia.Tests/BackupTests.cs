using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Ionic.Zip;
using Dalvonia.BackupManager;
using Xunit;

namespace Dalvonia.Tests
{
    // The backup engine as a user starts it: DalvoniaCore.exe installed in a folder of its own (its Features.xml pointing at
    // the storage stand-in, onlinesetup.xml with an account the stand-in knows), run under mono with a HOME of its own.
    // The stand-in's policy selects the test's folders and sets a one-minute backup interval.
    public sealed class Engine : IDisposable
    {
        public readonly string Install, Home, Data, JobFolder;
        private readonly StorageServerFixture _server;
        private Process _process;
        // The watcher marks the drive it watches (here /) with a GUID file; removed again unless it was there before.
        private readonly string _driveGuidFile = Path.Combine("/", ".Dalvonia_DONotDelete.GUID");
        private readonly bool _driveGuidFileExisted = File.Exists(Path.Combine("/", ".Dalvonia_DONotDelete.GUID"));

        public Engine(StorageServerFixture server, params string[] selected)
        {
            _server = server;
            Install = server.Folder();
            Home = server.Folder();
            Data = server.Folder();
            JobFolder = Programs.JobFolder(Home);
            foreach (string file in Directory.GetFiles(Programs.Dir, "*.dll").Concat(new[] { "DalvoniaCore.exe", "SmartSelection.xml", "Rules.xml" }.Select(f => Path.Combine(Programs.Dir, f))))
                File.Copy(file, Path.Combine(Install, Path.GetFileName(file)));
            var features = new XmlDocument();
            features.Load(Path.Combine(Programs.Dir, "Features.xml"));
            features.SelectSingleNode("Features/Option/Item[@name='ServerPageName']/@value").Value = server.Url;
            features.Save(Path.Combine(Install, "Features.xml"));
            File.WriteAllText(Path.Combine(Install, "onlinesetup.xml"), "<root><Email>user@example.com</Email><Password>secret</Password><Name>Test</Name></root>");
            File.WriteAllText(Path.Combine(server.Data, "policy.xml"), "<Policy><Settings><Compression>1</Compression><GameMode>0</GameMode><AllowPause>1</AllowPause>"
                + "<AllowHiddenFiles>0</AllowHiddenFiles><AllowBackupMarkers>0</AllowBackupMarkers><AllowBatteryMode>1</AllowBatteryMode><EnableCMInclude>0</EnableCMInclude>"
                + "<EnableCMExclude>0</EnableCMExclude><RunBackupNow>0</RunBackupNow><ThrottleEnabled>0</ThrottleEnabled><EnableTimedThrottling>0</EnableTimedThrottling>"
                + "<ThrottleSpeedBytes>0</ThrottleSpeedBytes><ThrottleStartTime>0</ThrottleStartTime><ThrottleEndTime>0</ThrottleEndTime><BlockLevelExt>.pst</BlockLevelExt>"
                + "<EnableBackupInterval>1</EnableBackupInterval><BackupInterval>1</BackupInterval><EnableContextMenu>0</EnableContextMenu></Settings>"
                + "<AutoExcludeXML><AutoExclude><Item><Path>$$P_LOCAL_APPDATA$$</Path><Desc>Local</Desc></Item></AutoExclude></AutoExcludeXML>"
                + "<Data><CustomItems>" + string.Concat(selected.Select(s => "<item>" + Path.Combine(Data, s) + "</item>")) + "</CustomItems></Data></Policy>");
        }

        public string Put(string relative, string content)
        {
            string path = Path.Combine(Data, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        private string LogPath => Path.Combine(JobFolder, "Logs", "MainLog.txt");
        public const string Finished = "DoBackup --- backup Finishes ... Waiting for Next Schedule to Run \n";

        public void Start(string sFirstArg = "-core")
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Install, "DalvoniaCore.exe") + "\" " + sFirstArg + " \"" + Path.Combine(JobFolder, "Config.xml") + "\"")
            { UseShellExecute = false, WorkingDirectory = Install };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            _process = Process.Start(psi);
        }

        // Waits until the log (past its first nSkip characters) holds sText, or the time is up.
        public bool WaitFor(string sText, int nSkip = 0, int nSeconds = 90)
        {
            for (int i = 0; i < nSeconds * 4; i++)
            {
                string log = Log;
                if (log.Length > nSkip && log.IndexOf(sText, nSkip, StringComparison.Ordinal) >= 0)
                    return true;
                Thread.Sleep(250);
            }
            return false;
        }

        public bool WaitForExit(int nMilliseconds) => _process.WaitForExit(nMilliseconds);

        public void Stop()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            _process = null;
        }

        // Where the stand-in keeps a backed-up file: its destination 0/<path> under its store.
        public string Stored(string path) => Path.Combine(_server.Data, "store", "0", path.TrimStart('/'));

        // The stored blob is the compressor's one-entry zip.
        public string StoredContent(string path)
        {
            using (var zip = ZipFile.Read(Stored(path)))
            using (var reader = new StreamReader(zip.Entries.Single().OpenReader()))
                return reader.ReadToEnd();
        }

        public List<string> Query(string db, string sql)
        {
            var rows = new List<string>();
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(JobFolder, "Data", db)))
            {
                con.Open();
                using (var cmd = new SQLiteCommand(sql, con))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Convert.ToString(reader[0]));
            }
            return rows;
        }

        public void Dispose()
        {
            Stop();
            if (!_driveGuidFileExisted && File.Exists(_driveGuidFile))
            {
                File.SetAttributes(_driveGuidFile, FileAttributes.Normal);
                File.Delete(_driveGuidFile);
            }
        }
    }

    [Collection("Engine")]
    public class BackupTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;
        public BackupTests(StorageServerFixture server) { _server = server; }

        [Fact]
        public void FirstRunActivatesAppliesThePolicyAndBacksUpTheSelectedFolders()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string[] files = { engine.Put("docs/a.txt", "alpha"), engine.Put("docs/sub/b.txt", "beta"), engine.Put("docs/c.doc", new string('c', 300000)) };
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                engine.Stop();

                Assert.True(File.Exists(Path.Combine(engine.JobFolder, "MachineInfo.xml")));
                Assert.Contains(Path.Combine(engine.Data, "docs"), File.ReadAllText(Path.Combine(engine.JobFolder, "Data.xml")));
                foreach (string file in files)
                    Assert.Equal(File.ReadAllText(file), engine.StoredContent(file));
                Assert.Equal(files.OrderBy(f => f), engine.Query("Snapshots.db", "select ItemPath from BackupSnapshot").OrderBy(f => f));
                Assert.Empty(engine.Query("pending.db", "select Path from Files"));
            }
        }

        [Fact]
        public void ASecondRunUploadsNothingAndTheScheduledRunUploadsTheChangedAndTheNewFile()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string a = engine.Put("docs/a.txt", "alpha"), b = engine.Put("docs/b.txt", "beta");
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                engine.Stop();
                DateTime storedB = File.GetLastWriteTimeUtc(engine.Stored(b));

                int nSkip = engine.Log.Length;
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished, nSkip), engine.Log);
                Assert.DoesNotContain("Adding item to DB", engine.Log.Substring(nSkip));

                nSkip = engine.Log.Length;
                engine.Put("docs/a.txt", "alpha changed");
                string c = engine.Put("docs/c.txt", "gamma");
                Assert.True(engine.WaitFor("Schedule Elapsed", nSkip, 120), engine.Log);
                Assert.True(engine.WaitFor(Engine.Finished, engine.Log.LastIndexOf("Schedule Elapsed", StringComparison.Ordinal)), engine.Log);
                engine.Stop();

                string uploaded = engine.Log.Substring(nSkip);
                Assert.Equal(new[] { a, c }.OrderBy(f => f), uploaded.Split('\n').Where(l => l.Contains("Adding item to DB: ")).Select(l => l.Substring(l.IndexOf("Adding item to DB: ") + 19).Trim()).OrderBy(f => f));
                Assert.Equal("alpha changed", engine.StoredContent(a));
                Assert.Equal("gamma", engine.StoredContent(c));
                Assert.Equal(storedB, File.GetLastWriteTimeUtc(engine.Stored(b)));
            }
        }

        [Fact]
        public void AFileTheStandInAlreadyHoldsIsNotUploadedAgain()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string held = Path.Combine(_server.Data, "store", "0", "held.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(held));
                File.WriteAllText(held, "already held");
                string copy = engine.Put("docs/copy.txt", "already held"), other = engine.Put("docs/other.txt", "new");
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                engine.Stop();

                Assert.False(File.Exists(engine.Stored(copy)));
                Assert.Equal("new", engine.StoredContent(other));
                Assert.Contains(copy, engine.Query("Snapshots.db", "select ItemPath from BackupSnapshot"));
            }
        }

        [Fact]
        public void AMissingFolderAndAnUnreadableFileAreLoggedAndSkipped()
        {
            using (var engine = new Engine(_server, "docs", "missing"))
            {
                string good = engine.Put("docs/good.txt", "good");
                // a file no one can read, root included: a link to a file that is not there
                string unreadable = Path.Combine(engine.Data, "docs", "unreadable.txt");
                using (var ln = Process.Start(new ProcessStartInfo("ln", "-s \"" + Path.Combine(engine.Data, "nowhere.txt") + "\" \"" + unreadable + "\"") { UseShellExecute = false }))
                    ln.WaitForExit();
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                engine.Stop();

                string log = engine.Log;
                Assert.Contains(Path.Combine(engine.Data, "missing"), log);
                Assert.Contains(Path.Combine(engine.Data, "nowhere.txt"), log);
                Assert.Equal("good", engine.StoredContent(good));
                Assert.False(File.Exists(engine.Stored(unreadable)));
                Assert.Equal(new[] { good }, engine.Query("Snapshots.db", "select ItemPath from BackupSnapshot"));
            }
        }
    }
    // The compressor plugin as the dedup-failed handler calls it: a file the server lacks goes into the cache folder.
    public class BackupPluginTests
    {
        [Fact]
        public void TheCompressorZipsWithTheEncryptionPasswordAndReportsTheSuccessCodeTheHandlersTest()
        {
            string folder = Programs.NewHome();
            try
            {
                string source = Path.Combine(folder, "report.txt");
                File.WriteAllText(source, "secret figures");
                var settings = new XmlDocument();
                settings.LoadXml("<Root><Settings><CopyBufferSize>65536</CopyBufferSize><DestinationFolderPath>" + folder + "</DestinationFolderPath><PreserveSourceFileName>False</PreserveSourceFileName>"
                    + "<IsEncrypted>True</IsEncrypted><CompressionLevel>6</CompressionLevel><EncryptionPassWord>pw</EncryptionPassWord><DiskSpaceLimit>0</DiskSpaceLimit></Settings></Root>");
                IBackupPlugin compressor = new BackupManager.FileCompressor();
                Assert.True(compressor.bSetSettings(settings));
                var codes = new List<LanreNor.DalvoniaErrorCodes>();
                compressor.FileProcessingCompletedEvent += (name, code, bl) => codes.Add(code);

                bool bAborted;
                string cached = compressor.vProcessFile(new FileInfo(source), "1234", false, out bAborted);

                Assert.Equal(Path.Combine(folder, "1234.txt"), cached);
                Assert.Equal(new[] { LanreNor.DalvoniaErrorCodes.InvalidResult }, codes.ToArray());
                using (var zip = ZipFile.Read(cached))
                {
                    ZipEntry entry = zip.Entries.Single();
                    Assert.True(entry.UsesEncryption);
                    Assert.Throws<BadPasswordException>(() => entry.OpenReader("wrong"));
                    using (var reader = new StreamReader(entry.OpenReader("pw")))
                        Assert.Equal("secret figures", reader.ReadToEnd());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
