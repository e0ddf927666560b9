using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    // The restore engine (003): files go to the storage stand-in the way the engine's upload sends them (a cache folder of
    // .GSxml-described files, zipped on the way), then come back through the engine the way the restore program drives it.
    // one at a time: the restore engine works in the test process (one settings instance, one download cache), and the engine
    // run as a program marks the drive / it watches (BackupTests, BackupJobsTests): the engine tests share this collection
    [Collection("Engine")]
    public class RestoreTests : IClassFixture<StorageServerFixture>
    {
        const string Email = "user@example.com", Password = "secret", MachineGuid = "{11111111-2222-3333-4444-555555555555}";
        static readonly DateTime Then = new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc);
        private readonly StorageServerFixture _server;
        private readonly Settings _settings = Settings.GetInstance();

        public RestoreTests(StorageServerFixture server)
        {
            _server = server;
            // the restore program's start: its log
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new JalteTra.Logger("QuavaNix", new JalteTra.LogSettings(true, JalteTra.LogActionType.Info, Path.Combine(_settings._DalvoniaPaths.LogsFolder, "RestoreLog.txt"), true, false, true));
            _settings.LoadOnlineSettings(Email, Password, MachineGuid, "test-pc", "", "");
            _settings._Configurations.OnlineServiceURL = server.Url;
        }

        // The server's path of a local one, as the engine's FilesCopier names it (without its "0/" storage slot).
        internal static string Remote(string path) => path.Replace('\\', '/').Replace(":", "").TrimStart('/');

        private void Backup(string encryptionPassword, params string[] files) =>
            Upload(_server.Url, _server.Folder(), _server.Folder(), encryptionPassword, files.ToDictionary(f => f, Remote));

        // Each file into a cache folder beside its .GSxml (compressed, and encrypted when a password is given), then the online
        // manager uploads the folder, one file at a time: the upload zips each file on the way (with the password), into the
        // slot 0/ under its server path (file -> path).
        internal static void Upload(string url, string cache, string temp, string encryptionPassword, Dictionary<string, string> files)
        {
            foreach (string file in files.Keys)
            {
                string copy = Path.Combine(cache, Guid.NewGuid().ToString("N"));
                File.Copy(file, copy);
                File.WriteAllText(copy + ".GSxml", "<?xml version='1.0' encoding='utf-8'?><OnlineApi><GSXml><SourcePath>" + copy + "</SourcePath><DestinationPath>0/" + files[file]
                    + "</DestinationPath><UploadSize>" + new FileInfo(file).Length + "</UploadSize><UncompressedSize>" + new FileInfo(file).Length + "</UncompressedSize><FileModificationDate>"
                    + File.GetLastWriteTimeUtc(file).ToFileTimeUtc() + "</FileModificationDate><Flags>" + (encryptionPassword == null ? 2 : 6) + "</Flags><FileAttributes>"
                    + (int)File.GetAttributes(file) + "</FileAttributes><CSEPWD>" + encryptionPassword + "</CSEPWD><CallbackPath>" + copy + "</CallbackPath></GSXml></OnlineApi>");
            }
            var settings = new XmlDocument();
            settings.LoadXml("<OnlineApi><GUID/><Action type='Settings' id='1'><Global><MaxTransfer>2</MaxTransfer><TempDir>" + temp + "</TempDir><ChunkSize>1048576</ChunkSize><MaxDownloadFileSize>0</MaxDownloadFileSize>"
                + "<MaxDownloadedFilesPerGroup>5</MaxDownloadedFilesPerGroup><MaxUploadFileSize>1</MaxUploadFileSize><MaxUploadedFilesPerGroup>5</MaxUploadedFilesPerGroup><MinUpdateRate>1</MinUpdateRate>"
                + "<LongPathFolder/><MergeFolder/></Global><Client Name='XspHandler'><ServerPageName>" + url + "</ServerPageName><Username>" + Email + "</Username><Password>" + Password
                + "</Password><GUID>" + MachineGuid + "</GUID><MachineName>test-pc</MachineName><MaxFilesToUpload>5</MaxFilesToUpload></Client></Action></OnlineApi>");
            var upload = new XmlDocument();
            upload.LoadXml("<OnlineApi><GUID/><Action type='Upload' id='1'><UploadDirectory>" + cache + "</UploadDirectory></Action></OnlineApi>");
            new BririRo.DalvoniaOnlineManager().vPrepareActions(new[] { settings, upload }, false);
            Assert.Empty(Directory.GetFiles(cache));
        }

        private static string NewFile(string folder, string name, string text, DateTime modified)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, modified);
            return path;
        }

        // The restore program's steps: list the chosen items into a RestoreWorkers job (files or, for a date range, their
        // versions), download each file that has to be restored by its URL, then copy (unzip) it to its destination.
        private static DalvoniaErrorCodes List(RestoreWorkers worker, MachineInfo info, Dictionary<string, bool> items)
        {
            DalvoniaErrorCodes listed = DalvoniaErrorCodes.InternalError;
            if (worker.EnableDateRange)
            {
                var versions = new ListVersionsForDownload();
                versions.SetSettings(Settings.GetInstance());
                versions.eventDownloadListFilesComplete += (code, w) => listed = code;
                versions.eventDownloadListFilesProgress += n => { };
                versions.eventDownloadListFilesError += code => listed = code;
                versions.GetVersionsList(info, items, worker);
            }
            else
            {
                var files = new ListFilesForDownload();
                files.SetSettings(Settings.GetInstance());
                files.eventDownloadListFilesComplete += (code, w) => listed = code;
                files.eventDownloadListFilesProgress += n => { };
                files.eventDownloadListFilesError += code => listed = code;
                files.GetFilesList(info, items, worker);
            }
            return listed;
        }

        internal RestoreWorkers Restore(Dictionary<string, bool> items, Action<RestoreWorkers> setOptions)
        {
            var info = new MachineInfo { AccountEmail = Email, AccountPassWord = Password, MachineGUID = MachineGuid };
            var worker = new RestoreWorkers();
            worker.SetMachineInfo(info);
            worker.Options.sDownloadCacheFolder = PathHelper.AddBS(Path.Combine(_settings._DalvoniaPaths.JobFolder, "DownloadCache"));
            Directory.CreateDirectory(worker.Options.sDownloadCacheFolder);
            setOptions(worker);
            int pending = 0;
            var copied = new ManualResetEvent(false);
            worker.eventWorkerCopyComplete += (id, ok, err) =>
            {
                // as the program's copy-complete: the second of a block-level base and delta to be copied queues their merge
                RestoreFileInfoItem piece = worker.GetItemInRestoreListByID(id);
                RestoreWorkers.DeltaItem delta = piece.IsBlockFile || piece.IsBlockSource ? worker.GetItemFromDeltaListByID(Dalvonia.CommonTypes.HashGenerator.uComputeHashForString(piece.FilePath)) : null;
                if (delta != null && delta.IsAnyItemFinished && delta.bIsLinkedItemRestoredSuccessfully && ok)
                    worker.AddItemToDeltaQueue(delta);
                else
                {
                    if (delta != null)
                    {
                        delta.IsAnyItemFinished = true;
                        delta.bIsLinkedItemRestoredSuccessfully = ok;
                    }
                    if (Interlocked.Decrement(ref pending) == 0) copied.Set();
                }
            };
            worker.eventWorkerCopyProgress += (id, total, done) => { };
            worker.eventWorkerXDeltaComplete += (id, ok, err) => { if (Interlocked.Decrement(ref pending) == 0) copied.Set(); };
            worker.eventWorkerCopyChunkComplete += (id, ok, err) => { };
            Assert.Equal(DalvoniaErrorCodes.Success, List(worker, info, items));

            var downloads = new List<RestoreWorkers.DownloadFileInfo>();
            var hybrid = new List<ulong>();
            foreach (ulong key in worker.GetRestoreListKeys())
            {
                RestoreFileInfoItem item = worker.GetItemInRestoreListByID(key);
                if (worker.VerifyFileDownload(ref item) != RestoreWorkers.DownloadVerificationError.Success)
                    continue;
                item.TempCacheLocation = worker.Options.sDownloadCacheFolder + key;
                // as the restore program lists them: a block-level base or delta also goes to a delta cache of its own, where the merge reads it
                if (item.IsBlockFile || item.IsBlockSource)
                {
                    item.TempDeltaRepository = worker.Options.sDownloadCacheFolder + "DeltaCache/" + key;
                    ulong deltaKey = Dalvonia.CommonTypes.HashGenerator.uComputeHashForString(item.FilePath);
                    RestoreWorkers.DeltaItem delta = worker.GetItemFromDeltaListByID(deltaKey);
                    RestoreFileInfoItem piece = item.IsBlockSource ? delta.BlockSourceItem : delta.BLockItem;
                    piece.TempDeltaRepository = item.TempDeltaRepository;
                    piece.TempCacheLocation = item.TempCacheLocation;
                    worker.AddOrUpdateItemInDeltaList(deltaKey, delta, true);
                }
                // and "restore from hybrid location": the hybrid copy of the same date is copied from where it is, not downloaded
                string local = worker.Options.sRestoreHybrid ? worker.GetHybridPath(item) : "";
                bool fromHybrid = File.Exists(local) && Math.Abs((new FileInfo(local).LastWriteTime - item.ModDate).TotalSeconds) <= 300;
                if (fromHybrid)
                {
                    item.TempCacheLocation = local;
                    item.DeleteAfterCopy = false;
                    hybrid.Add(key);
                }
                worker.AddOrUpdateItemInRestoreList(key, item);
                if (!fromHybrid)
                    downloads.Add(new RestoreWorkers.DownloadFileInfo { sURL = item.DownloadURL, fileID = key, size = item.FileSizeCompressed, sDownloadDestination = item.TempCacheLocation });
            }
            pending = downloads.Count + hybrid.Count;
            foreach (ulong key in hybrid)
                worker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = worker.GetItemInRestoreListByID(key) });
            if (hybrid.Count > 0 && downloads.Count == 0)
                Assert.True(copied.WaitOne(60000));
            if (downloads.Count > 0)
            {
                var handler = new DownloadHandler();
                handler.SetSettings(_settings);
                handler.eventDownloadComplete += (code, id, err, copy) => worker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = worker.GetItemInRestoreListByID(id) });
                handler.eventDownloadProgress += (name, done, total, count, buffer, id) => { };
                handler.eventDownloadError += code => { };
                handler.DoDownload(info, downloads);
                Assert.True(copied.WaitOne(60000));
            }
            worker.AbortWorker();
            if (Directory.Exists(worker.Options.sDownloadCacheFolder))
                Directory.Delete(worker.Options.sDownloadCacheFolder, true);
            return worker;
        }

        [Fact]
        public void TwoFilesAndAFolderComeBackToTheirOriginalPlace()
        {
            string src = _server.Folder();
            string[] files = { NewFile(src, "a.txt", "alpha", Then), NewFile(src, "b.txt", "beta", Then.AddDays(1)), NewFile(src, "dir/c.txt", "gamma", Then), NewFile(src, "dir/sub/d.txt", "delta", Then) };
            Backup(null, files);
            string[] texts = files.Select(File.ReadAllText).ToArray();
            DateTime[] times = files.Select(File.GetLastWriteTimeUtc).ToArray();
            foreach (string f in files) File.Delete(f);

            Restore(new Dictionary<string, bool> { [Remote(files[0])] = false, [Remote(files[1])] = false, [Remote(Path.Combine(src, "dir"))] = true },
                w => w.Options.RL = RestoreOptions.RestoreLocation.RL_ORIGINAL);

            Assert.Equal(texts, files.Select(File.ReadAllText));
            Assert.Equal(times, files.Select(File.GetLastWriteTimeUtc));
        }

        [Fact]
        public void AnAlternateFolderKeepsOrReplacesWhatIsThereByTheReplaceOption()
        {
            string src = _server.Folder(), alt = _server.Folder();
            string[] files = { NewFile(src, "a.txt", "alpha", Then), NewFile(src, "b.txt", "beta", Then), NewFile(src, "dir/c.txt", "gamma", Then) };
            Backup(null, files);
            string older = NewFile(alt, "a.txt", "old a", Then.AddDays(-1)), newer = NewFile(alt, "b.txt", "new b", Then.AddDays(1));
            var items = new Dictionary<string, bool> { [Remote(files[0])] = false, [Remote(files[1])] = false, [Remote(Path.Combine(src, "dir"))] = true };
            Action<RestoreWorkers> To(RestoreOptions.ReplaceOptions replace) => w =>
            {
                w.Options.RL = RestoreOptions.RestoreLocation.RL_ALTERNATIVE;
                w.Options.sAlternativeLocation = alt;
                w.Options.sCurrentViewParentPath = Remote(src);
                w.Options.RO = replace;
            };

            Restore(items, To(RestoreOptions.ReplaceOptions.RO_DONT_REPLACE));
            Assert.Equal(new[] { "old a", "new b", "gamma" }, new[] { older, newer, Path.Combine(alt, "dir", "c.txt") }.Select(File.ReadAllText));

            Restore(items, To(RestoreOptions.ReplaceOptions.RO_REPLACE_NEWER));
            Assert.Equal(new[] { "alpha", "new b" }, new[] { older, newer }.Select(File.ReadAllText));
            Assert.Equal(Then, File.GetLastWriteTimeUtc(older));
        }

        [Fact]
        public void ADateRangeBringsBackTheVersionOfThatTime()
        {
            string file = NewFile(_server.Folder(), "report.txt", "first draft", Then);
            Backup(null, file);
            NewFile(Path.GetDirectoryName(file), "report.txt", "final text", Then.AddDays(30));
            Backup(null, file);
            File.Delete(file);

            // the file's versions, as the account lists them: the older one, then the current one
            var list = new ListVersions { FilePath = Remote(file) };
            var listed = new ManualResetEvent(false);
            List<RestoreVersionInfo> versions = null;
            list.SetSettings(_settings);
            list.ListVersionsComplete += v => { versions = v; listed.Set(); };
            list.OnlineHandlerErrorEvent += (code, message) => listed.Set();
            list.vSendOnlineHandlerRequest(new MachineInfo { AccountEmail = Email, AccountPassWord = Password, MachineGUID = MachineGuid });
            Assert.True(listed.WaitOne(20000));
            Assert.Equal(new[] { Then, Then.AddDays(30) }, versions.Select(v => v.ModificationDate.ToUniversalTime()));
            Assert.Equal(new[] { 1, 2 }, versions.Select(v => v.VersionNumber));

            Restore(new Dictionary<string, bool> { [Remote(file)] = false }, w =>
            {
                w.EnableDateRange = true;
                w.DateRangeStart = Then.AddDays(-1).ToLocalTime();
                w.DateRangeEnd = Then.AddDays(1).ToLocalTime();
            });

            Assert.Equal("first draft", File.ReadAllText(file));

            // the account's version restore (V_Number): the version that ListVersions numbers 1
            File.Delete(file);
            Restore(new Dictionary<string, bool> { [Remote(file)] = false }, w => { w.IsVersionRestore = true; w.FileVersion = 1; });
            Assert.Equal("first draft", File.ReadAllText(file));
        }

        [Fact]
        public void AnEncryptedBackupRestoresWithItsPassword()
        {
            string file = NewFile(_server.Folder(), "plan.txt", "the plan", Then);
            Backup("pass phrase", file);
            File.Delete(file);

            Restore(new Dictionary<string, bool> { [Remote(file)] = false }, w => w.EncryptionPassword = "pass phrase");

            Assert.Equal("the plan", File.ReadAllText(file));
        }

        [Fact]
        public void ADestinationPastTheLongestPathGoesBesideWhatIsInTheLongPathFolder()
        {
            string src = _server.Folder(), alt = _server.Folder();
            string file = NewFile(src, new string('d', 120) + "/" + new string('e', 120) + "/deep.txt", "deep", Then);
            Backup(null, file);
            string there = NewFile(alt, CoreStaticMembers.LONG_PATH_FOLDER_NAME + "/deep.txt", "there", Then);

            Restore(new Dictionary<string, bool> { [Remote(file)] = false }, w =>
            {
                w.Options.RL = RestoreOptions.RestoreLocation.RL_ALTERNATIVE;
                w.Options.sAlternativeLocation = alt;
                w.Options.sCurrentViewParentPath = Remote(src);
                w.Options.RO = RestoreOptions.ReplaceOptions.RO_ALWAYS_REPLACE;
            });

            Assert.Equal("there", File.ReadAllText(there));
            Assert.Equal(new[] { "deep", "there" }, Directory.GetFiles(Path.GetDirectoryName(there)).Select(File.ReadAllText).OrderBy(t => t));
        }

        [Fact]
        public void AListTheServerRefusesEndsWithItsError()
        {
            var worker = new RestoreWorkers();
            var info = new MachineInfo { AccountEmail = Email, AccountPassWord = "wrong", MachineGUID = MachineGuid };

            Assert.Equal(DalvoniaErrorCodes.InvalidPassword, List(worker, info, new Dictionary<string, bool> { ["tmp/x.txt"] = false }));
            worker.AbortWorker();
        }
    }
}
