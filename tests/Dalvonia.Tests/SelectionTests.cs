using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.Versioning;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    // What gets backed up: a policy turned into Data.xml, the scan into the pending list, the versioning database, the watcher.
    // The job folder's files are put under a temp folder; the engine's classes are joined as BackupScheduler/BackupManager join them.
    // They point the Settings singleton's paths elsewhere for a while: no other test runs meanwhile.
    [CollectionDefinition("Settings paths", DisableParallelization = true)]
    public class SettingsPathsCollection { }

    [Collection("Settings paths")]
    public class SelectionTests : IDisposable
    {
        private readonly string m_root, m_dirA, m_dirB, m_other, m_guidFile;
        private readonly bool m_guidFileExisted;
        private readonly DalvoniaPaths m_savedPaths;

        public SelectionTests()
        {
            m_root = Programs.NewHome();
            string job = Path.Combine(m_root, "job");
            Directory.CreateDirectory(Path.Combine(job, "Data"));
            Settings oSettings = Settings.GetInstance();
            if (oSettings._DalvoniaPaths.DriveGUIDFileName == null)
                Assert.True(oSettings.LoadFeaturesXML());
            m_savedPaths = oSettings._DalvoniaPaths;
            oSettings._DalvoniaPaths.JobFolder = job;
            oSettings._DalvoniaPaths.DataXMLPath = Path.Combine(job, "Data.xml");
            oSettings._DalvoniaPaths.PolicyXMLPath = Path.Combine(job, "Policy.xml");
            oSettings._DalvoniaPaths.SmartSelectionXMLPath = Path.Combine(job, "SmartSelection.xml");
            oSettings._DalvoniaPaths.RulesXMLPath = Path.Combine(job, "Rules.xml");
            oSettings._DalvoniaPaths.AutoExcludeXMLPath = Path.Combine(job, "AutoExclude.xml");
            oSettings._DalvoniaPaths.AutoExcludeXMLPathEx = Path.Combine(job, "AutoExcludeEx.xml");
            oSettings._DalvoniaPaths.FiltersPath = Path.Combine(job, "Filters.xml");
            oSettings._DalvoniaPaths.DataFolderPath = Path.Combine(job, "Data");
            oSettings._DalvoniaPaths.DBPath = Path.Combine(job, "Data", "Snapshots.db");
            oSettings._DalvoniaPaths.DrivesInfoFilePath = Path.Combine(job, "DriveInfo.dat");
            oSettings._DalvoniaPaths.LogsFolder = Path.Combine(job, "Logs");
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings();
            CoreStaticMembers.ologger = new JalteTra.Logger("SelectionTests", CoreStaticMembers.oSettings.logSettings);
            m_guidFile = Path.Combine("/", string.Format(oSettings._DalvoniaPaths.DriveGUIDFileName, "Dalvonia"));
            m_guidFileExisted = File.Exists(m_guidFile);

            m_dirA = Path.Combine(m_root, "docs");
            m_dirB = Path.Combine(m_root, "photos");
            m_other = Path.Combine(m_root, "other");
            Put(Path.Combine(m_dirA, "a.txt"), "a");
            Put(Path.Combine(m_dirA, "sub", "b.doc"), "bb");
            Put(Path.Combine(m_dirA, "c.tmp"), "ccc");
            Put(Path.Combine(m_dirA, "sub", "g.bak"), "ggggggg");
            Put(Path.Combine(m_dirB, "d.txt"), "dddd");
            Put(Path.Combine(m_dirB, "e.tmp"), "eeeee");
            Put(Path.Combine(m_other, "f.txt"), "ffffff");
            // docs is a custom item (it gets the global exclude mask), photos a policy filter (no mask)
            File.WriteAllText(oSettings._DalvoniaPaths.PolicyXMLPath,
                "<Policy><Data><GlobalExclude>.tmp;.bak</GlobalExclude><CustomItems><item>" + m_dirA + "</item></CustomItems></Data>" +
                "<Filters><Filter Path=\"" + m_dirB + "\" Type=\"1\"/></Filters></Policy>");
            DataXMLGenerator oGenerator = new DataXMLGenerator(true);
            oGenerator.vParsePolicy();
            Assert.True(oGenerator.vGenerateDataXML(oSettings._DalvoniaPaths.DataXMLPath));
        }

        public void Dispose()
        {
            global::DordeLix.Sub_Processes.MonitorLayer.Instance.Terminate();
            if (CoreStaticMembers.oVersioningManager != null)
                CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
            CoreStaticMembers.oVersioningManager = null;
            if (!m_guidFileExisted && File.Exists(m_guidFile))
                File.Delete(m_guidFile);
            Directory.Delete(m_root, true);
            Settings.GetInstance()._DalvoniaPaths = m_savedPaths;
        }

        private static void Put(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // BackupScheduler.InitializeAndStartBackup, then BackupManager.Start(ScanType.Reset) as far as the populator
        private BackupList Scan()
        {
            if (CoreStaticMembers.oVersioningManager != null)
                CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
            bool bDBCreated = File.Exists(CoreStaticMembers.oSettings.DataBasePath);
            CoreStaticMembers.oVersioningManager = new DBVersioningManager(CoreStaticMembers.oSettings.DataBasePath, bDBCreated);
            CoreStaticMembers.oVersioningManager.DeserializeFrom(CoreStaticMembers.oSettings.DataBasePath);
            CoreStaticMembers.oVersioningManager.WaitTillProcessingFinish();

            BackupList oBackupList = new BackupList();
            DataXMLHandler oIncludeHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, oBackupList);
            oIncludeHandler.vGenerateRulesFromDataXMl();
            oIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
            oIncludeHandler.MergeRules();
            oBackupList.DeleteDumpData();

            FilesPopulator oPopulator = new FilesPopulator(oIncludeHandler, oBackupList);
            ManualResetEvent evtDone = new ManualResetEvent(false);
            oPopulator.PopulatorCompletedEvent += nCount => evtDone.Set();
            oPopulator.Start();
            Assert.True(evtDone.WaitOne(60000));
            Assert.True(oPopulator.MrePopulaterStart.WaitOne(0));
            Assert.Equal(oBackupList.GetCount(), oPopulator.nPopulatedCount);
            return oBackupList;
        }

        private string[] Pending(BackupList oBackupList)
        {
            return oBackupList.lstGetCopyOfList().Select(p => p.Substring(m_root.Length + 1)).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void PolicyGivesDataXmlWhoseRulesTheScannerFollows()
        {
            BackupList oBackupList = Scan();
            Assert.Equal(new[] { "docs/a.txt", "docs/sub/b.doc", "photos/d.txt", "photos/e.tmp" }, Pending(oBackupList));
            oBackupList.Terminate();
        }

        [Fact]
        public void VersioningTellsUnchangedChangedNewRenamedAndDeletedFiles()
        {
            // the engine starts the watcher with the scan; it loads the drives the deletion check waits for
            new global::DordeLix.DordeLix().vStartWatcher(Settings.GetInstance()._DalvoniaPaths.DataXMLPath, Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPath);
            BackupList oBackupList = Scan();
            foreach (string sPath in oBackupList.lstGetCopyOfList())
            {
                FileInfo fi = new FileInfo(sPath);
                Assert.True(CoreStaticMembers.oVersioningManager.AddItem(fi.FullName, fi.LastWriteTimeUtc, fi.Length, 0));
            }
            oBackupList.Terminate();

            oBackupList = Scan();
            Assert.Empty(Pending(oBackupList));
            Assert.Empty(CoreStaticMembers.oVersioningManager.GetDeletedItems());
            oBackupList.Terminate();

            File.AppendAllText(Path.Combine(m_dirA, "a.txt"), " changed");
            Put(Path.Combine(m_dirB, "new.txt"), "new file");
            File.Move(Path.Combine(m_dirA, "sub", "b.doc"), Path.Combine(m_dirA, "sub", "b2.doc"));
            // moved into another folder under another name: not a rename (two parts of its path changed)
            File.Move(Path.Combine(m_dirB, "d.txt"), Path.Combine(m_dirA, "d2.txt"));

            oBackupList = Scan();
            VersioningManager oVersioning = CoreStaticMembers.oVersioningManager;
            Assert.Equal(new[] { "docs/a.txt", "docs/d2.txt", "docs/sub/b2.doc", "photos/new.txt" }, Pending(oBackupList));
            Assert.Equal(1, oVersioning.nModifedFilesCount);
            List<RenamedPath> lstRenamed = new RenamedFilesDetector().lstGetRenamedFilesList(oVersioning.GetDeletedItems(), oBackupList);
            Assert.Equal(Path.Combine(m_dirA, "sub", "b.doc") + " -> " + Path.Combine(m_dirA, "sub", "b2.doc"),
                         string.Join(";", lstRenamed.Select(r => r.sOldFilePath + " -> " + r.sNewFilePath)));
            Assert.Equal(new[] { "docs/a.txt", "docs/d2.txt", "photos/new.txt" }, Pending(oBackupList));
            oVersioning.HandleRenamedItems(lstRenamed);
            Assert.Equal(new[] { Path.Combine(m_dirB, "d.txt") }, oVersioning.HandleDeletedItems().Select(d => d.sFilePath));
            oBackupList.Terminate();
        }

        [Fact]
        public void AFolderRenameMovesItsOwnFilesInTheVersioningAndNotThoseOfAFolderNamedAlike()
        {
            Put(Path.Combine(m_dirA, "sub2", "x.txt"), "x");
            BackupList oBackupList = Scan();
            foreach (string sPath in oBackupList.lstGetCopyOfList())
            {
                FileInfo fi = new FileInfo(sPath);
                Assert.True(CoreStaticMembers.oVersioningManager.AddItem(fi.FullName, fi.LastWriteTimeUtc, fi.Length, 0));
            }
            oBackupList.Terminate();

            // as BackupManager hands on the watcher's folder rename
            CoreStaticMembers.oVersioningManager.HandleRenamedItems(Path.Combine(m_dirA, "sub"), Path.Combine(m_dirA, "renamed"), true);
            Assert.Equal(new[] { "docs/a.txt", "docs/renamed/b.doc", "docs/sub2/x.txt", "photos/d.txt", "photos/e.tmp" },
                CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Values.Select(v => v.m_sItemFullPath.Substring(m_root.Length + 1)).OrderBy(p => p));
        }

        // Starts the watcher as BackupManager.Start does, writes the files and returns what it reported once the last one is seen
        private string[] Watch(params string[] arrPaths)
        {
            List<string> lstReported = new List<string>();
            global::DordeLix.DordeLix oWatcher = new global::DordeLix.DordeLix();
            oWatcher.eventFileChanged += e => { lock (lstReported) lstReported.Add(e.OldPath.FullName); };
            oWatcher.vStartWatcher(Settings.GetInstance()._DalvoniaPaths.DataXMLPath, Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPath);
            foreach (string sPath in arrPaths)
                Put(sPath, Path.GetFileName(sPath));
            for (int i = 0; i < 100 && !lstReported.Contains(arrPaths.Last()); i++)
                Thread.Sleep(100);
            Thread.Sleep(500);
            oWatcher.vStopWatcher();
            lock (lstReported)
                return lstReported.Distinct().ToArray();
        }

        [Fact]
        public void WatcherReportsOnlyFilesTheSelectionIncludes()
        {
            string sSelected = Path.Combine(m_dirA, "sub", "new.txt");
            Assert.Equal(new[] { sSelected }, Watch(Path.Combine(m_dirA, "x.tmp"), Path.Combine(m_other, "y.txt"), sSelected));
        }

        [Fact]
        public void ManualExclusionIsNeitherScannedNorWatched()
        {
            string sSub = Path.Combine(m_dirA, "sub");
            new DataXMLGenerator(false).vAddExcludeFile(new List<string> { sSub + Path.DirectorySeparatorChar });
            BackupList oBackupList = Scan();
            Assert.Equal(new[] { "docs/a.txt", "photos/d.txt", "photos/e.tmp" }, Pending(oBackupList));
            oBackupList.Terminate();

            string sKept = Path.Combine(m_dirA, "kept.txt");
            Assert.Equal(new[] { sKept }, Watch(Path.Combine(sSub, "excluded.txt"), sKept));
        }

        [Fact]
        public void TheCacheFolderIsNotScannedAndTheWatcherStillWorks()
        {
            string sCache = Path.Combine(m_dirA, "cache");
            string sSaved = Settings.GetInstance()._Configurations.CacheFolder;
            Settings.GetInstance()._Configurations.CacheFolder = sCache + Path.DirectorySeparatorChar;
            try
            {
                Put(Path.Combine(sCache, "BackupCache", "z.txt"), "z");
                BackupList oBackupList = Scan();
                Assert.Equal(new[] { "docs/a.txt", "docs/sub/b.doc", "photos/d.txt", "photos/e.tmp" }, Pending(oBackupList));
                oBackupList.Terminate();

                string sSelected = Path.Combine(m_dirA, "new.txt");
                Assert.Equal(new[] { sSelected }, Watch(sSelected));
            }
            finally
            {
                Settings.GetInstance()._Configurations.CacheFolder = sSaved;
            }
        }
    }
}
