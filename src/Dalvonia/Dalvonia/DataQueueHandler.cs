/*
 * Drains queued include and exclude requests into the stored backup selection. AddQueueItem
 * renames Queue.xml to a .tmp copy and has LoadFilters parse its Item elements into GsFilter lists
 * keyed by lowercased drive root, through AddSingleFilter and then vSortFiltersList. When
 * non-local drives are not allowed, it drops include requests on other drives, marks them excluded
 * in QueueGUI.xml and raises NonAllowedDriveNotification. The remaining filters go through
 * MergeXmls, which rewrites the data XML, the auto-exclude XML and cold storage entries in the
 * policy XML. The documents are then saved and the backup manager is told to reload rules and
 * filters, take the added or removed items and restart its watcher, and the pass repeats while a
 * fresh Queue.xml appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DordeLix.TormeVel;
using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Holds the backup manager that AddQueueItem reports to. An instance built without one can
    /// still raise NonAllowedDriveNotification, but AddQueueItem then only logs and returns.
    /// </summary>
    public class DataQueueHandler
    {
        /// <summary>
        /// Captured once at construction and used for the file paths that AddQueueItem reads and
        /// writes; the static methods call Settings.GetInstance on their own instead of using this
        /// field.
        /// </summary>
        Settings _settings = Settings.GetInstance();
        /// <summary>
        /// Stays null with the parameterless constructor. AddQueueItem checks it before touching
        /// the queue, so without a manager the queue file is left where it is.
        /// </summary>
        private DalvoniaBackupManager _backupManager = null;

        /// <summary>
        /// Use this constructor when AddQueueItem is expected to apply queued changes, because only
        /// the manager passed here gets the reload, add, remove and watcher-restart calls.
        /// </summary>
        public DataQueueHandler(DalvoniaBackupManager Manager)
        {
            _backupManager = Manager;
        }

        /// <summary>
        /// Leaves the manager null, so AddQueueItem logs a failure and returns without reading or
        /// deleting Queue.xml.
        /// </summary>
        public DataQueueHandler()
        {
            this._backupManager = null;
        }

        public delegate void NonAllowedDriveNotificationDelegate();
        /// <summary>
        /// Raised with no arguments from AddQueueItem, on the thread that runs it, once per pass in
        /// which at least one include request sat on a drive that is not allowed.
        /// </summary>
        public event NonAllowedDriveNotificationDelegate NonAllowedDriveNotification;

        /// <summary>
        /// Discards all pending queued changes by deleting Queue.xml from the job folder.
        /// File.Delete does not throw when the file is already gone, so an empty queue needs no
        /// check. A .tmp copy that AddQueueItem is processing is not touched.
        /// </summary>
        public static void RemoveUnAuthorizedChanges()
        {
            Settings _settings = Settings.GetInstance();
            // This is the same Queue.xml location that AddQueueItem reads from.
            string QueueFile = PathHelper.AddBS(_settings._DalvoniaPaths.JobFolder) + "Queue.xml";
            System.IO.File.Delete(QueueFile);
        }

        /// <summary>
        /// Returns true at once when the setting allows non-local drives. Otherwise the path's root
        /// must equal, ignoring case, the Name of a drive in
        /// LocalDrivesEnumHandler.LocalDrivesList. For example, c:\ matches a drive named C:\,
        /// while a UNC root such as \\server\share matches none and gives false. AddQueueItem loads
        /// the list before calling this.
        /// </summary>
        private bool IsDriveAllowed(string path)
        {
            if (Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup)
            {
                return true;
            }
            try
            {
                // The keys that AddQueueItem passes are already drive roots built by
                // AddSingleFilter, so GetPathRoot returns them in the same
                // drive-letter-and-backslash form as DriveInfo.Name for local drives.
                string driveLetter = Path.GetPathRoot(path);

                foreach (DriveInfo drive in LocalDrivesEnumHandler.LocalDrivesList)
                {
                    if (string.Compare(driveLetter, drive.Name, true) == 0)
                    {
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            // Reached when no local drive name matches the root, and also after any exception
            // while reading the root or the list, so such paths count as not allowed.
            return false;
        }

        /// <summary>
        /// Needs Queue.xml to exist and a backup manager to be set. If either check fails, the
        /// method returns with only a log entry, before the try block, so the finally deletion
        /// below never runs and no file is removed.
        /// </summary>
        public void AddQueueItem()
        {
            string QueueFilePath = PathHelper.AddBS(_settings._DalvoniaPaths.JobFolder) + "Queue.xml";

            if (!File.Exists(QueueFilePath))
            {
                CoreStaticMembers.ologger.LogToFile("Could not find file: " + QueueFilePath);
                return;
            }

            if (_backupManager == null)
            {
                CoreStaticMembers.ologger.LogToFile("null backup manager specified", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.internal_app);
                return;
            }

            _backupManager.GetBackupManagerStatus();

            try
            {
                // The do-while processes the first file unconditionally. The check at the bottom
                // repeats the pass only if Queue.xml exists when the pass ends, for example
                // because a new queue was written while the renamed copy was being processed.
                do
                {
                    //make copy of the queue file and read from it incase new queue file is to be written by 
                    //the shell while parsing queue filters
                    string tmpFile = string.Empty;

                    try
                    {
                        // Renaming first lets a writer create a new Queue.xml while this pass
                        // reads the old one. File.Move throws if the .tmp name already exists or
                        // the file is locked. In that case the pass reads Queue.xml in place, and
                        // tmpFile points at it, so the deletes further down remove the live queue
                        // file itself.
                        File.Move(QueueFilePath, QueueFilePath + ".tmp");
                        tmpFile = QueueFilePath + ".tmp";
                    }
                    catch
                    {
                        tmpFile = QueueFilePath;
                    }

                    Dictionary<string, List<GsFilter>> QueueFilters = new Dictionary<string, List<GsFilter>>();
                    // The return value is not checked. If the file cannot be loaded, the
                    // dictionary stays empty and the pass ends in the Count == 0 branch, which
                    // deletes the file. If an item fails midway, the filters added before it are
                    // kept, the lists stay unsorted, and they are still merged.
                    LoadFilters(tmpFile, ref QueueFilters);

                    //first remove excluded items from UI
                    if (!Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup)
                    {
                        // IsDriveAllowed needs the drive list, so enumeration is started if the
                        // list is not loaded yet. This thread then polls every 200 ms and stops
                        // waiting once the list is loaded or enumeration is no longer running,
                        // whichever comes first.
                        if (!LocalDrivesEnumHandler.IsListLoaded)
                        {
                            LocalDrivesEnumHandler.LoadLocalDrivesList();
                            while ((!LocalDrivesEnumHandler.IsListLoaded) && (LocalDrivesEnumHandler.IsEnumerating))
                            {
                                Thread.Sleep(200);
                            }
                        }

                        List<string> excludedItems = new List<string>();

                        // The keys are copied because entries are removed from QueueFilters inside
                        // the loop, which would break enumeration over the live Keys collection.
                        List<string> sPaths = new List<string>(QueueFilters.Keys);
                        bool match = false;

                        foreach (string spath in sPaths)
                        {
                            List<GsFilter> paths = QueueFilters[spath];
                            // Each key is a lowercased root such as c:\, so one call decides for
                            // every filter under that root.
                            if (!IsDriveAllowed(spath))
                            {
                                bool removedItem = false;
                                // Only include filters are reported. If a root has at least one,
                                // the whole key is removed, exclude filters with it, while a root
                                // holding only exclude filters stays and is still merged. Example:
                                // on a barred drive d:, queue items include d:\a\ and exclude
                                // d:\a\b\; both are dropped and only d:\a\ is reported.
                                foreach (GsFilter filter in paths)
                                {
                                    if (filter.enumFilterMode == FilterMode.Include)
                                    {
                                        match = true;
                                        excludedItems.Add(filter.sItemPath);
                                        removedItem = true;
                                    }
                                }

                                if (removedItem)
                                {
                                    QueueFilters.Remove(spath);
                                }

                            }
                        }

                        // match is never reset inside the loop, so the event fires at most once
                        // per pass and only when a handler is attached.
                        if (match)
                        {
                            if (this.NonAllowedDriveNotification != null)
                            {
                                this.NonAllowedDriveNotification();
                            }
                        }

                        // QueueGUI.xml is changed only when it already exists. Each reported path
                        // is quoted for XPath with Settings.XPathLiteral and must equal,
                        // case-sensitively, the path attribute of a Data/Item. Folder paths are in
                        // the form that PathHelper.AddBS gave them in LoadFilters, so the stored
                        // GUI path has to match that form. Only the first matching Item is marked.
                        string QueueGUIFilters = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                        XmlDocument QueueGUIDoc = new XmlDocument();
                        if (File.Exists(QueueGUIFilters))
                        {
                            QueueGUIDoc.Load(QueueGUIFilters);
                            foreach (string path in excludedItems)
                            {
                                if (!string.IsNullOrEmpty(path))
                                {
                                    string finalPath = Settings.XPathLiteral(path);
                                    XmlNode node = QueueGUIDoc.SelectSingleNode("Data/Item[@path=" + finalPath + "]");
                                    if (node != null)
                                    {
                                        XmlAttribute excludeAttrib = QueueGUIDoc.CreateAttribute("exclude");
                                        excludeAttrib.InnerText = "1";
                                        // Appending an attribute named exclude replaces any
                                        // exclude attribute already on the node, so a repeated
                                        // pass still leaves a single exclude="1".
                                        node.Attributes.Append(excludeAttrib);
                                    }
                                }
                            }
                            // The document is saved even when no node matched, which rewrites the
                            // file without changes.
                            Settings.SaveXml(QueueGUIDoc, QueueGUIFilters);
                        }
                    }


                    #region move excluded filters to exclude xml
                    // Either document stays null when its file does not exist. MergeXmls then
                    // creates and saves the file itself and hands a loaded document back through
                    // the ref parameter, so both can be saved below.
                    XmlDocument DataDoc = null;
                    if (File.Exists(_settings._DalvoniaPaths.DataXMLPath))
                    {
                        DataDoc = new XmlDocument();
                        DataDoc.Load(_settings._DalvoniaPaths.DataXMLPath);
                    }
                    XmlDocument ExcludeDoc = null;
                    if (File.Exists(_settings._DalvoniaPaths.AutoExcludeXMLPathEx))
                    {
                        ExcludeDoc = new XmlDocument();
                        ExcludeDoc.Load(_settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                    }

                    // Nothing is merged, saved or reported when no filters are left, for instance
                    // when every root was dropped as a barred drive.
                    if (QueueFilters.Count > 0)
                    {
                        MergeXmls(ref DataDoc, ref ExcludeDoc, QueueFilters);

                        if (DataDoc != null)
                        {
                            // Only documents that exist at this point are saved, whether they came
                            // from disk or were created by MergeXmls.
                            Settings.SaveXml(DataDoc, _settings._DalvoniaPaths.DataXMLPath);
                        }

                        if (ExcludeDoc != null)
                        {
                            Settings.SaveXml(ExcludeDoc, _settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                        }

                        // The queue copy is deleted only after both documents are saved. A failed
                        // delete is logged and the pass goes on to notify the manager.
                        try
                        {
                            File.Delete(tmpFile);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to delete Queue file: " + tmpFile, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                        }

                        if (_backupManager != null)
                        {
                            //get excluded entries and call backup manager about it otherwise the filters wont take effect
                            Dictionary<string, Dalvonia.Scheduler.ItemType> RemoveEntries = new Dictionary<string, Dalvonia.Scheduler.ItemType>();

                            // RemoveEntries uses the Scheduler item type and AddEntries the
                            // BackupManager one, matching what RemoveItems and AddQueueItems take.
                            // Dictionary.Add throws on a path already present, so the same path
                            // queued twice with the same mode ends the whole run in the outer
                            // catch, after the XML files were saved. A mask type 2 item puts its
                            // path into both dictionaries, because LoadFilters split it into an
                            // include and an exclude.
                            Dictionary<string, Dalvonia.BackupManager.ItemType> AddEntries = new Dictionary<string, BackupManager.ItemType>();

                            foreach (string path in QueueFilters.Keys)
                            {
                                foreach (GsFilter filter in QueueFilters[path])
                                {
                                    // Exclude filters become removals. The item type is File for
                                    // file filters and Folder for every other type value; the same
                                    // mapping is used for additions.
                                    if (filter.enumFilterMode == FilterMode.Ecxlude)
                                    {
                                        RemoveEntries.Add(filter.sItemPath, filter.enumItemType == DordeLix.TormeVel.ItemType.File ? Dalvonia.Scheduler.ItemType.TypeFile : Dalvonia.Scheduler.ItemType.TypeFolder);
                                    }
                                    else
                                    {
                                        // Include filters, the include half of a mask type 2 split
                                        // among them, become additions.
                                        AddEntries.Add(filter.sItemPath, filter.enumItemType == DordeLix.TormeVel.ItemType.File ? BackupManager.ItemType.TypeFile : BackupManager.ItemType.TypeFolder);
                                    }
                                }
                            }


                            CoreStaticMembers.ologger.LogToFile("Reloading cold storage rules");
                            // Cold storage rules are reloaded before any add or remove call, on
                            // every pass that had filters.
                            _backupManager.ReloadColdStorageRules();
                            CoreStaticMembers.ologger.LogToFile("Cold storage rules reloaded");
                            bool reloadedFilters = false;
                            // Filters are reloaded before the new items are handed to
                            // AddQueueItems. reloadedFilters keeps the block below from reloading
                            // them a second time.
                            if (AddEntries.Count > 0)
                            {
                                _backupManager.ReloadFilters();
                                reloadedFilters = true;
                                _backupManager.AddQueueItems(AddEntries);
                            }

                            if (RemoveEntries.Count > 0)
                            {
                                _backupManager.RemoveItems(RemoveEntries, false, true);
                            }

                            // The watcher is restarted whenever anything was added or removed.
                            // When the pass had only removals, the filter reload happens here,
                            // after RemoveItems and after the restart.
                            if (RemoveEntries.Count > 0 || AddEntries.Count > 0)
                            {
                                _backupManager.RestartWatcher(true);
                                if (!reloadedFilters)
                                {
                                    _backupManager.ReloadFilters();
                                }
                            }
                        }

                    }
                    #endregion   

                    // No filters means an empty or unreadable file, or one whose roots were all
                    // dropped, and the file is deleted without merging. If that delete fails,
                    // break leaves the loop instead of processing the same file again.
                    if (QueueFilters.Count == 0)
                    {
                        try
                        {
                            File.Delete(tmpFile);
                        }
                        catch
                        {
                            // break skips the loop condition, and the finally block then tries the
                            // deletion once more.
                            break;
                        }
                    }
                } while (File.Exists(QueueFilePath));
            }
            catch (Exception ex)
            {
                // Any exception ends all processing, including one thrown by MergeXmls on an Item
                // without a path or type attribute or a duplicate path in the entry dictionaries.
                // Files already saved keep their changes.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing added/removed items", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
            }
            finally
            {
                // Runs however the loop ended. The .tmp copy is removed, and Queue.xml is deleted
                // instead only if that delete throws. File.Delete does not throw for a missing
                // .tmp, so normally Queue.xml is not touched here. An exception from the inner
                // delete leaves this method.
                try
                {
                    File.Delete(QueueFilePath + ".tmp");
                }
                catch
                {
                    File.Delete(QueueFilePath);
                }
            }
        }

        #region delete parse removed items (not used now from gui)

        /// <summary>
        /// Returns true when Path starts with PresumedParent, ignoring case, by comparing only the
        /// first PresumedParent.Length characters. For example, c:\data\ against C:\Data\a.txt
        /// gives true, and without a trailing backslash c:\data also matches c:\database. A Path
        /// shorter than the parent compares unequal and gives false.
        /// </summary>
        private bool IsParentAdded(string Path, string PresumedParent)
        {
            if (string.Compare(Path, 0, PresumedParent, 0, PresumedParent.Length, true) == 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Adds every subfolder below sDirectory to RemovedFiles as a folder entry, recursively;
        /// files themselves are not added. The same dictionary is passed down through the
        /// recursion, and each failure is logged and skips only the folder where it happened.
        /// </summary>
        private void RemovePendingFilesInDirectory(string sDirectory, ref Dictionary<string, Dalvonia.Scheduler.ItemType> RemovedFiles)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(sDirectory);

                foreach (DirectoryInfo subDirectory in directory.GetDirectories())
                {
                    try
                    {
                        DirectoryInfo subPath = subDirectory;
                        // A reparse point is followed to its target. An inaccessible one is
                        // skipped entirely, and a resolved target replaces the link. If resolving
                        // returns nothing or throws, the link path itself is recorded and walked.
                        if ((subDirectory.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        {
                            try
                            {
                                if (JunctionPoint.IsReparsePointAccessible(subDirectory.FullName))
                                {
                                    string target = JunctionPoint.GetTarget(subDirectory.FullName, true);
                                    if (!string.IsNullOrEmpty(target))
                                        subPath = new DirectoryInfo(target);
                                }
                                else
                                    continue;
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + subDirectory.FullName, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                            }
                        }
                        // Add throws when the path is already present, for example when a junction
                        // leads back to a folder already collected. The catch below logs this, and
                        // the recursion stops on that branch, so a cycle is not walked again.
                        RemovedFiles.Add(subPath.FullName, Dalvonia.Scheduler.ItemType.TypeFolder);
                        // After a link was followed, the recursion continues from the target, so
                        // folders beneath it are recorded under the target's path, not the link's.
                        RemovePendingFilesInDirectory(subPath.FullName, ref RemovedFiles);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + subDirectory.FullName, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                    }
                }
            }
            catch (Exception ex)
            {
                // When sDirectory itself cannot be listed, the failure is logged and nothing below
                // it is added.
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
            }
        }

        #endregion

        #region Xml parsing

        /// <summary>
        /// Applies each queued filter to the data XML, which holds included items, and to the
        /// exclude XML. Both are passed by ref because a missing document is created, saved to its
        /// settings path and reloaded into the parameter. With bCheckCMStates false both modes
        /// apply; with true, EnableAddFiles and EnableRemoveFiles gate include and exclude filters,
        /// and a gated filter is skipped entirely. Filters with an empty path are ignored.
        /// </summary>
        public static void MergeXmls(ref XmlDocument xDataXml, ref XmlDocument xExcludeXml, Dictionary<string, List<GsFilter>> QueueFilters, bool bCheckCMStates = false)
        {
            Settings settings = Settings.GetInstance();
            bool bAddFilter = true;
            bool bRemoveFilter = true;

            if (bCheckCMStates)
            {
                bAddFilter = settings._Configurations.EnableAddFiles;
                bRemoveFilter = settings._Configurations.EnableRemoveFiles;
            }

            foreach (string sItemName in QueueFilters.Keys)
            {

                foreach (GsFilter Filter in QueueFilters[sItemName])
                {
                    if (string.IsNullOrEmpty(Filter.sItemPath))
                    {
                        continue;
                    }
                    // An include replaces the existing data entries at or below its path with one
                    // new Item. It then deletes the exclude entries at or below the same path, so
                    // a later include undoes earlier exclusions there.
                    if (Filter.enumFilterMode == FilterMode.Include && bAddFilter != false)//check if finalizing filter compensate removal of excluded filter
                    {
                        bool bFinalizing = true; //check is finalization or acompensation before adding to target filter

                        #region find in data
                        if (xDataXml != null)
                        {
                            System.Xml.XmlNodeList ItemNodeList = xDataXml.GetElementsByTagName("Item");

                            // GetElementsByTagName returns a live list, so the loop runs
                            // backwards: removing node i leaves the lower indices unchanged. A
                            // node that lacks a path or type attribute throws out of MergeXmls.
                            for (int i = ItemNodeList.Count - 1; i >= 0; i--)
                            {
                                string path = ItemNodeList[i].Attributes["path"].Value;

                                string ItemType = ItemNodeList[i].Attributes["type"].Value;

                                if (ItemType == "1")
                                {
                                    // Folder entries (type 1) go through PathHelper.AddBS, as
                                    // LoadFilters does for folder filters, so both sides of the
                                    // comparison take the same form.
                                    path = PathHelper.AddBS(path);
                                }

                                string IsColdStorage = "0";
                                // A missing IsColdStorage attribute throws on .Value, and the
                                // value falls back to "0".
                                try
                                {
                                    IsColdStorage = ItemNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                { }

                                bool match = false;
                                if (Filter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                {
                                    match = (string.Compare(path, Filter.sItemPath, true) == 0);
                                }
                                else
                                {
                                    // A folder filter uses a prefix match on its own length.
                                    // Example: filter c:\data\ (8 characters) matches
                                    // C:\Data\a.txt and c:\data\sub\, but not a file c:\dat, which
                                    // compares fewer characters and differs. A file filter needs
                                    // the exact path, ignoring case.
                                    match = (string.Compare(path, 0, Filter.sItemPath, 0, Filter.sItemPath.Length, true) == 0);
                                }

                                if (match)
                                {
                                    // bFinalizing is set to true above and never changed, so every
                                    // matching entry is removed here.
                                    if (bFinalizing)
                                    {
                                        ItemNodeList[i].ParentNode.RemoveChild(ItemNodeList[i]);

                                        //update custom
                                        try
                                        {
                                            // When the removed entry was cold storage, its itemCS
                                            // entry with the same path (ignoring case) under
                                            // Policy/Data/CustomItems is removed as well, and the
                                            // policy file is saved after each removal. Errors here
                                            // are swallowed, so the data change goes ahead even if
                                            // the policy update fails.
                                            if (IsColdStorage == "1")
                                            {
                                                XmlDocument xPolicyDoc = new XmlDocument();
                                                if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                                {
                                                    xPolicyDoc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                    XmlNode customItemsNode = xPolicyDoc.SelectSingleNode("Policy/Data/CustomItems");

                                                    if (customItemsNode != null)
                                                    {
                                                        XmlNodeList cNodes = customItemsNode.SelectNodes("itemCS");

                                                        for (int cIt = cNodes.Count - 1; cIt >= 0; cIt--)
                                                        {
                                                            XmlNode cNode = cNodes[cIt];
                                                            string cPath = cNode.InnerText;
                                                            if ((string.Compare(cPath, path, true) == 0) && !string.IsNullOrEmpty(cPath))
                                                            {
                                                                cNode.ParentNode.RemoveChild(cNode);
                                                                Settings.SaveXml(xPolicyDoc, settings._DalvoniaPaths.PolicyXMLPath);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        { }
                                    }
                                }
                            }

                            // After the removals, one Item is appended for the filter. It gets
                            // type 0 for files and 1 otherwise, includeSub="1" for folders, and
                            // IsColdStorage="1" when the queue item carried ColdStorage="1". A
                            // document without a root element throws here, and the failure is only
                            // logged.
                            if (bFinalizing)
                            {
                                try
                                {
                                    //create new filter node
                                    XmlElement newPath = xDataXml.CreateElement("Item");
                                    newPath.SetAttribute("type", Filter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                    newPath.SetAttribute("path", Filter.sItemPath);
                                    if (Filter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                    {
                                        newPath.SetAttribute("includeSub", "1");
                                    }

                                    if (Filter.bIsColdStorage)
                                    {
                                        newPath.SetAttribute("IsColdStorage", "1");
                                    }

                                    xDataXml.DocumentElement.AppendChild(newPath);

                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                                }
                            }
                        }
                        else
                        {
                            // With no data document, a new one holding a Data root and this single
                            // Item is written to DataXMLPath and loaded back into xDataXml. Later
                            // filters in the same call then merge into it, and the caller saves
                            // it. This Item gets no IsColdStorage attribute.
                            XmlDocument newDataDoc = new XmlDocument();
                            XmlElement newDataEle = newDataDoc.CreateElement("Data"); // Root Node
                            try
                            {
                                //create new filter node
                                XmlElement newPath = newDataDoc.CreateElement("Item");
                                newPath.SetAttribute("type", Filter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                newPath.SetAttribute("path", Filter.sItemPath);
                                if (Filter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                {
                                    newPath.SetAttribute("includeSub", "1");
                                }
                                newDataEle.AppendChild(newPath);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                            }
                            newDataDoc.AppendChild(newDataEle);
                            Settings.SaveXml(newDataDoc, settings._DalvoniaPaths.DataXMLPath);
                            xDataXml = new XmlDocument();
                            xDataXml.Load(settings._DalvoniaPaths.DataXMLPath);
                        }

                        // Exclude entries at or below the included path are deleted, with the same
                        // matching and policy cleanup as for data entries; no new exclude entry is
                        // written.
                        if (xExcludeXml != null)
                        {
                            System.Xml.XmlNodeList ItemNodeList = xExcludeXml.GetElementsByTagName("Item");

                            for (int i = ItemNodeList.Count - 1; i >= 0; i--)
                            {
                                string path = ItemNodeList[i].Attributes["path"].Value;

                                string ItemType = ItemNodeList[i].Attributes["type"].Value;

                                if (ItemType == "1")
                                {
                                    path = PathHelper.AddBS(path);
                                }

                                string IsColdStorage = "0";
                                try
                                {
                                    IsColdStorage = ItemNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                { }

                                bool match = false;
                                if (Filter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                {
                                    match = (string.Compare(path, Filter.sItemPath, true) == 0);
                                }
                                else
                                {
                                    match = (string.Compare(path, 0, Filter.sItemPath, 0, Filter.sItemPath.Length, true) == 0);
                                }

                                if (match)
                                {
                                    ItemNodeList[i].ParentNode.RemoveChild(ItemNodeList[i]);

                                    //update custom
                                    try
                                    {
                                        if (IsColdStorage == "1")
                                        {
                                            XmlDocument xPolicyDoc = new XmlDocument();
                                            if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                xPolicyDoc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode customItemsNode = xPolicyDoc.SelectSingleNode("Policy/Data/CustomItems");

                                                if (customItemsNode != null)
                                                {
                                                    XmlNodeList cNodes = customItemsNode.SelectNodes("itemCS");

                                                    for (int cIt = cNodes.Count - 1; cIt >= 0; cIt--)
                                                    {
                                                        XmlNode cNode = cNodes[cIt];
                                                        string cPath = cNode.InnerText;
                                                        if ((string.Compare(cPath, path, true) == 0) && !string.IsNullOrEmpty(cPath))
                                                        {
                                                            cNode.ParentNode.RemoveChild(cNode);
                                                            Settings.SaveXml(xPolicyDoc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    { }
                                }
                            }
                        }
                        #endregion
                    }
                    else if (Filter.enumFilterMode != FilterMode.Include && bRemoveFilter)
                    {
                        // An exclude filter rewrites the matching exclude entries as entries
                        // marked exclude="1", creating the exclude document if needed. It then
                        // deletes the matching entries from the data XML and adds nothing there.
                        if (xExcludeXml != null)
                        {
                            System.Xml.XmlNodeList ItemNodeList = xExcludeXml.GetElementsByTagName("Item");
                            bool itemModified = false;//don't add filter if it was previously included in exclude
                            for (int i = ItemNodeList.Count - 1; i >= 0; i--)
                            {
                                string path = ItemNodeList[i].Attributes["path"].Value;

                                string ItemType = ItemNodeList[i].Attributes["type"].Value;

                                if (ItemType == "1")
                                {
                                    path = PathHelper.AddBS(path);
                                }

                                string IsColdStorage = "0";
                                try
                                {
                                    IsColdStorage = ItemNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception ex)
                                { }

                                bool match = false;
                                if (Filter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                {
                                    match = (string.Compare(path, Filter.sItemPath, true) == 0);
                                }
                                else
                                {
                                    match = (string.Compare(path, 0, Filter.sItemPath, 0, Filter.sItemPath.Length, true) == 0);
                                }

                                if (match)
                                {
                                    // Each matching entry is replaced by a fresh exclude Item for
                                    // the filter's own path. Two stored entries under c:\data\ and
                                    // an exclude on c:\data\ therefore leave two identical
                                    // c:\data\ entries. Appended nodes sit past the loop's current
                                    // index and are not revisited.
                                    ItemNodeList[i].ParentNode.RemoveChild(ItemNodeList[i]);

                                    try
                                    {
                                        //create new filter node
                                        XmlElement newPath = xExcludeXml.CreateElement("Item");
                                        newPath.SetAttribute("type", Filter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                        newPath.SetAttribute("path", Filter.sItemPath);
                                        // exclude="1" is what LoadFilters reads back as a manual
                                        // exclude.
                                        newPath.SetAttribute("exclude", "1");
                                        if (Filter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                        {
                                            newPath.SetAttribute("includeSub", "1");
                                        }

                                        xExcludeXml.DocumentElement.AppendChild(newPath);

                                        itemModified = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                                    }

                                    try
                                    {
                                        // The cleanup uses the IsColdStorage value of the removed
                                        // exclude entry, the same way as for data entries.
                                        if (IsColdStorage == "1")
                                        {
                                            XmlDocument xPolicyDoc = new XmlDocument();
                                            if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                xPolicyDoc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode customItemsNode = xPolicyDoc.SelectSingleNode("Policy/Data/CustomItems");

                                                if (customItemsNode != null)
                                                {
                                                    XmlNodeList cNodes = customItemsNode.SelectNodes("itemCS");

                                                    for (int cIt = cNodes.Count - 1; cIt >= 0; cIt--)
                                                    {
                                                        XmlNode cNode = cNodes[cIt];
                                                        string cPath = cNode.InnerText;
                                                        if ((string.Compare(cPath, path, true) == 0) && !string.IsNullOrEmpty(cPath))
                                                        {
                                                            cNode.ParentNode.RemoveChild(cNode);
                                                            Settings.SaveXml(xPolicyDoc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    { }
                                }
                            }

                            //check if added to exclude
                            if (!itemModified)
                            {
                                // No stored exclude matched, so one exclude Item is appended: type
                                // 0 or 1, the filter path, exclude="1", and includeSub="1" for
                                // folders.
                                try
                                {
                                    //create new filter node
                                    XmlElement newPath = xExcludeXml.CreateElement("Item");
                                    newPath.SetAttribute("type", Filter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                    newPath.SetAttribute("path", Filter.sItemPath);
                                    newPath.SetAttribute("exclude", "1");
                                    if (Filter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                    {
                                        newPath.SetAttribute("includeSub", "1");
                                    }

                                    xExcludeXml.DocumentElement.AppendChild(newPath);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                                }
                            }
                        }
                        else
                        {
                            // Without an exclude document, a new one with a Data root and this
                            // Item is saved to AutoExcludeXMLPathEx and reloaded into xExcludeXml,
                            // so later filters merge into it and the caller saves it.
                            XmlDocument newExcludeDoc = new XmlDocument();
                            XmlElement newExcludeEle = newExcludeDoc.CreateElement("Data"); // Root Node
                            try
                            {
                                //create new filter node
                                XmlElement newPath = newExcludeDoc.CreateElement("Item");
                                newPath.SetAttribute("type", Filter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                newPath.SetAttribute("path", Filter.sItemPath);
                                newPath.SetAttribute("exclude", "1");
                                if (Filter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                {
                                    newPath.SetAttribute("includeSub", "1");
                                }
                                newExcludeEle.AppendChild(newPath);

                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                            }
                            newExcludeDoc.AppendChild(newExcludeEle);
                            Settings.SaveXml(newExcludeDoc, settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                            xExcludeXml = new XmlDocument();
                            xExcludeXml.Load(settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                        }

                        #region look from target filter and move to exclude

                        // Included entries at or below the excluded path are removed, so the data
                        // XML no longer lists what is now excluded. Cold storage entries are
                        // cleaned from the policy file as in the include branch.
                        if (xDataXml != null)
                        {
                            System.Xml.XmlNodeList ItemNodeList = xDataXml.GetElementsByTagName("Item");

                            for (int i = ItemNodeList.Count - 1; i >= 0; i--)
                            {
                                string path = ItemNodeList[i].Attributes["path"].Value;

                                string ItemType = ItemNodeList[i].Attributes["type"].Value;

                                if (ItemType == "1")
                                {
                                    path = PathHelper.AddBS(path);
                                }

                                string IsColdStorage = "0";
                                try
                                {
                                    IsColdStorage = ItemNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                { }

                                bool match = false;
                                if (Filter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                {
                                    match = (string.Compare(path, Filter.sItemPath, true) == 0);
                                }
                                else
                                {
                                    match = (string.Compare(path, 0, Filter.sItemPath, 0, Filter.sItemPath.Length, true) == 0);
                                }

                                if (match)
                                {
                                    ItemNodeList[i].ParentNode.RemoveChild(ItemNodeList[i]);

                                    //update custom
                                    try
                                    {
                                        if (IsColdStorage == "1")
                                        {
                                            XmlDocument xPolicyDoc = new XmlDocument();
                                            if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                xPolicyDoc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode customItemsNode = xPolicyDoc.SelectSingleNode("Policy/Data/CustomItems");

                                                if (customItemsNode != null)
                                                {
                                                    XmlNodeList cNodes = customItemsNode.SelectNodes("itemCS");

                                                    for (int cIt = cNodes.Count - 1; cIt >= 0; cIt--)
                                                    {
                                                        XmlNode cNode = cNodes[cIt];
                                                        string cPath = cNode.InnerText;
                                                        if ((string.Compare(cPath, path, true) == 0) && !string.IsNullOrEmpty(cPath))
                                                        {
                                                            cNode.ParentNode.RemoveChild(cNode);
                                                            Settings.SaveXml(xPolicyDoc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    { }
                                }
                            }
                        }

                        #endregion
                    }
                }
            }
        }

        /// <summary>
        /// Files the filter under the lowercased root of its path, creating the list for a new
        /// root; for example C:\Users\docs\ goes under c:\. If the root cannot be determined, the
        /// failure is logged and the filter is dropped, and an empty root drops it too. The
        /// dictionary instance is the lock object, the same one vSortFiltersList locks, and the
        /// nested lock is re-entrant for the same thread.
        /// </summary>
        public static void AddSingleFilter(GsFilter Filter, ref Dictionary<string, List<GsFilter>> DicFilters)
        {
            string Root = string.Empty;
            try
            {
                Root = Directory.GetDirectoryRoot(Filter.sItemPath).ToLower();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get root directory for item: " + Filter.sItemPath, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.manager);
                return;
            }
            if (Root != string.Empty)
            {
                string key = Root;
                lock (DicFilters)
                {
                    if (DicFilters.ContainsKey(key))
                    {
                        DicFilters[key].Add(Filter);
                    }
                    else
                    {
                        List<GsFilter> lsSuppPaths = new List<GsFilter>();
                        lsSuppPaths.Add(Filter);

                        lock (DicFilters)
                        {
                            if (DicFilters.ContainsKey(key))
                            {
                                DicFilters[key].Add(Filter);
                            }
                            else
                            {
                                DicFilters.Add(key, lsSuppPaths);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses an XML file of Item elements into filtersList, adding to whatever it already
        /// holds, and returns true only when every Item parsed and the lists were sorted. It
        /// returns false when the file cannot be loaded or a value fails to convert; filters added
        /// before such a failure stay in the dictionary.
        /// </summary>
        public static bool LoadFilters(string sXmLFilePath, ref Dictionary<string, List<GsFilter>> filtersList)
        {
            long Mask_MDate;
            long Mask_Size;
            string finalName = string.Empty;
            #region LOADING FILTERS
            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                try
                {
                    // A missing or malformed file is logged and gives false with filtersList
                    // unchanged.
                    xmlDoc.Load(sXmLFilePath);
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.general);
                    return false;
                }

                System.Xml.XmlNode BackupFolderTag = xmlDoc.GetElementsByTagName("BackupFolderName").Item(0);
                if (BackupFolderTag != null)
                {
                    finalName = BackupFolderTag.InnerText;
                }
                else
                {
                    finalName = string.Empty;
                }


                // The document-wide SizeMask and MDateMask are defaults for items without their
                // own sizemask or mdatemask, and each falls back to -99 when absent. A non-numeric
                // value throws, and the load returns false before any item is added.
                System.Xml.XmlNode SizeMask = xmlDoc.GetElementsByTagName("SizeMask").Item(0);
                if (SizeMask != null)
                {
                    Mask_Size = System.Convert.ToInt64(SizeMask.InnerText);
                }
                else
                {
                    Mask_Size = (-99);
                }

                System.Xml.XmlNode MDateMask = xmlDoc.GetElementsByTagName("MDateMask").Item(0);
                if (MDateMask != null)
                {
                    Mask_MDate = System.Convert.ToInt64(MDateMask.InnerText);
                }
                else
                {
                    Mask_MDate = (-99);
                }

                System.Xml.XmlNodeList lsNodes = xmlDoc.GetElementsByTagName("Item");

                GsFilter Filter;
                bool itemExcluded = false;
                foreach (System.Xml.XmlNode Node in lsNodes)
                {
                    itemExcluded = false;//check if the item was found under exclude but migrated to add to e.g. custom/CS state
                    Filter = new GsFilter();

                    // Every Item needs path and type attributes; a missing one throws and ends the
                    // load with false.
                    Filter.sItemPath = Node.Attributes["path"].Value;

                    System.Xml.XmlAttribute includeSub = Node.Attributes["includeSub"];
                    // includeSub="1" turns on bIncludeSub, any other integer turns it off, and a
                    // non-integer throws.
                    if (includeSub != null)
                        Filter.bIncludeSub = System.Convert.ToInt32(includeSub.Value) == 1 ? true : false;
                    else
                        Filter.bIncludeSub = false;

                    // exclude="1" makes a manual exclude. Any other integer, or no attribute at
                    // all, means include, and a non-integer value throws.
                    System.Xml.XmlAttribute ExcludeAttrib = Node.Attributes["exclude"];
                    if (ExcludeAttrib != null)
                    {
                        if (System.Convert.ToInt32(ExcludeAttrib.Value) == 1)
                        {
                            Filter.enumFilterMode = FilterMode.Ecxlude;
                            Filter.bManualExclude = true;
                            itemExcluded = true;
                        }
                        else Filter.enumFilterMode = FilterMode.Include;
                    }
                    else Filter.enumFilterMode = FilterMode.Include;


                    // type is cast straight to ItemType. Folders then have their path passed
                    // through PathHelper.AddBS, the same form MergeXmls gives stored folder
                    // entries.
                    Filter.enumItemType = (DordeLix.TormeVel.ItemType)System.Convert.ToInt32(Node.Attributes["type"].Value);
                    if (Filter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                    {
                        Filter.sItemPath = PathHelper.AddBS(Filter.sItemPath);
                    }

                    // Check if Mask exists with this item
                    System.Xml.XmlAttribute MaskType = Node.Attributes["masktype"];
                    // masktype defaults to 0 when absent.
                    if (MaskType != null)
                        Filter.nMaskType = System.Convert.ToInt32(MaskType.Value);
                    else
                        Filter.nMaskType = (int)0;

                    System.Xml.XmlAttribute Masks = Node.Attributes["mask"];
                    if (Masks != null)
                    {
                        char[] lsSeparators = { ';' };
                        // Masks are split on ';' with empty parts dropped, so "*.tmp;;*.log" gives
                        // two masks.
                        string[] lsMasks = Masks.Value.Split(lsSeparators, System.StringSplitOptions.RemoveEmptyEntries);
                        Filter.sMasks = new System.Collections.Generic.List<string>(lsMasks);
                    }
                    else Filter.sMasks = new System.Collections.Generic.List<string>();

                    // An item-level sizemask or mdatemask overrides the document defaults read
                    // above.
                    System.Xml.XmlAttribute SizeMaskAttri = Node.Attributes["sizemask"];
                    if (SizeMaskAttri != null)

                        Filter.lSizeMask = System.Convert.ToInt64(SizeMaskAttri.Value);

                    else Filter.lSizeMask = Mask_Size;

                    System.Xml.XmlAttribute MDateAttri = Node.Attributes["mdatemask"];
                    if (MDateAttri != null)
                        Filter.lMDateMask = System.Convert.ToInt64(MDateAttri.Value);
                    else Filter.lMDateMask = Mask_MDate;

                    System.Xml.XmlAttribute SkipWatcher = Node.Attributes["skipwatch"];
                    if (SkipWatcher != null)

                        Filter.bSkipWatch = System.Convert.ToInt32(SkipWatcher.Value) == 1 ? true : false;

                    else Filter.bSkipWatch = false;

                    System.Xml.XmlAttribute ColdStorageAttrib = Node.Attributes["ColdStorage"];
                    if (ColdStorageAttrib != null)
                        Filter.bIsColdStorage = System.Convert.ToInt32(ColdStorageAttrib.Value) == 1 ? true : false;
                    else
                        Filter.bIsColdStorage = false;

                    // An included item with mask type 2 and at least one mask becomes two filters
                    // on the same path: an include copy without masks, and the original turned
                    // into a manual exclude that keeps the masks. Example: folder c:\data\ with
                    // mask *.tmp yields include c:\data\ and exclude c:\data\ with *.tmp.
                    // bSkipWatch and bIsColdStorage are not copied to the include copy.
                    if ((Filter.nMaskType == 2) && Filter.sMasks.Count > 0 && !itemExcluded)
                    {
                        GsFilter filterEx = new GsFilter();
                        filterEx.bIncludeSub = Filter.bIncludeSub;
                        filterEx.bManualExclude = Filter.bManualExclude;
                        filterEx.enumFilterMode = Filter.enumFilterMode;
                        filterEx.enumItemType = Filter.enumItemType;
                        filterEx.nMaskType = Filter.nMaskType;
                        filterEx.sMasks = Filter.sMasks;
                        filterEx.sItemPath = Filter.sItemPath;
                        filterEx.lSizeMask = Filter.lSizeMask;
                        filterEx.lMDateMask = Filter.lMDateMask;

                        Filter.enumFilterMode = FilterMode.Ecxlude;
                        Filter.bManualExclude = true;
                        // Until this line both filters share one mask list; giving the copy a new
                        // list leaves the exclude's masks intact.
                        filterEx.sMasks = new List<string>();

                        filterEx.enumFilterMode = FilterMode.Include;

                        AddSingleFilter(filterEx, ref filtersList);
                    }

                    // In a split, the include copy was added just before this, so within the
                    // root's list the include precedes the exclude until sorting.
                    AddSingleFilter(Filter, ref filtersList);
                }

                // Sorting runs only after every item parsed; an exception skips it.
                vSortFiltersList(ref filtersList);
                return true;
            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.general);
                return false;
            }
            #endregion
        }

        /// <summary>
        /// Sorts the List depending on comparison the appropriate comaprer
        /// </summary>
        /// <param name="DicFilters"></param>
        public static void vSortFiltersList(ref Dictionary<string, List<GsFilter>> DicFilters)
        {
            // Takes the same dictionary lock as AddSingleFilter and sorts each root's list in
            // place with DepthComparer; the keys are left as they are.
            lock (DicFilters)
            {
                foreach (List<GsFilter> Filters in DicFilters.Values)
                {
                    Filters.Sort(new DordeLix.TormeVel.DepthComparer());
                }
            }
        }
        #endregion
    }
}
