/*
 * Walks a root folder, or handles a single root file, and queues files for backup. Each candidate
 * must pass the scan-option path rules, the hidden-file setting and the extension dictionaries.
 * When the versioning manager reports a backup is needed, the file goes to the BackupList. The
 * walk uses an explicit stack instead of recursion, follows junctions with a guard against loops,
 * and sleeps between files unless throttling is waived. oScanOption and the extension filters must
 * be set before StartSearching or bCheckForIncludeCacheFiles. The static flags bEventSent,
 * bIsMainScanner and bCancle are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using JalteTra;

namespace Dalvonia.DataXMlHandler
{
    class SearchDir
    {
        public string m_sRootDirectory;

        /// <summary>
        /// Keys are stored exactly as given, including empty strings, and looked up by exact
        /// case-sensitive match; the bool values are always true and never read.
        /// </summary>
        Dictionary<string, bool> m_excludedExtensions;
        /// <summary>
        /// Keys are lowercased on insert and empty strings are skipped, so lookups are
        /// case-insensitive through the lowercased extension.
        /// </summary>
        Dictionary<string, bool> m_includedExtensions;
        /// <summary>
        /// Keys are lowercased full paths added through AddExcludedChild.
        /// </summary>
        Dictionary<string, bool> m_excludedChilds;


        /// <summary>
        /// IsExcluded dereferences this on every check, so it must be assigned before any search or
        /// cache-file check.
        /// </summary>
        public Scanner.ScanOptions oScanOption;

        BackupList m_pBackupList;
        public delegate void delegateSearchStarting();
        public event delegateSearchStarting eventSearchStarted;

        /// <summary>
        /// Once true, no instance raises eventSearchStarted again, so the event fires at most once
        /// until the flag is cleared.
        /// </summary>
        public static bool bEventSent = false;
        public static bool bIsMainScanner = false;
        /// <summary>
        /// Cancellation is shared by all instances and checked at several points in the walk; each
        /// constructor resets it to false.
        /// </summary>
        public static bool bCancle;

        public SearchDir(string sDir,BackupList bl)
        {
            bool bFolderExists = false;
            try
            {
                if (Directory.Exists(sDir))
                    bFolderExists = true;
            }
            catch (Exception)
            {
            }
            // Only a path that exists as a folder goes through PathHelper.AddBS; a file path or a
            // missing path is kept as given.
            m_sRootDirectory = (bFolderExists) ? PathHelper.AddBS(sDir) : sDir;

            // Those dictionaries contain wild string with no normalization, e.g. “*.doc” or “interestingname.ttt”
            m_includedExtensions = new Dictionary<string, bool>(12);
            m_excludedExtensions = new Dictionary<string, bool>(12);
            m_excludedChilds = new Dictionary<string, bool>(12);

            m_pBackupList = bl;
            bCancle = false;
        }

        public void AddExcludedExtensions(string semiColSeparatedWilds)
        {
            // Each piece is added unmodified, so "*.tmp;*.bak;" adds "*.tmp", "*.bak" and "". A
            // repeated piece makes Dictionary.Add throw; that exception is logged and the
            // remaining pieces are still added.
            string[] wilds = semiColSeparatedWilds.Split(new char[] { ';' });
            foreach (String couple in wilds)
            {
                try
                {
                    m_excludedExtensions.Add(couple, true);
                }
                catch(Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
                }
            }
        }


        public void AddIncludedExtensions(string semiColSeparatedWilds)
        {
            // Pieces are lowercased before insert, so ".JPG;.jpg" adds ".jpg" once and logs the
            // duplicate-key exception for the second.
            string[] wilds = semiColSeparatedWilds.Split(new char[] { ';' });
            foreach (String couple in wilds)
            {
                try
                {
                    //Some empty string (due to input format ';') should not be considered as extention
                    if (!String.IsNullOrEmpty(couple))
                        m_includedExtensions.Add(couple.ToLower(), true);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
                }
            }
        }

        public void AddExcludedExtensions(ref List<String> extensionList)
        {
            // Same rules as the string overload: entries are kept verbatim, empties included, and
            // duplicates are logged and skipped.
            foreach (String couple in extensionList)
            {
                try
                {
                    m_excludedExtensions.Add(couple, true);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
                }
            }
        }

        public void AddIncludedExtensions(ref List<String> extensionList)
        {
            // Same rules as the string overload: empties are skipped, entries lowercased, and
            // duplicates after lowercasing are logged.
            foreach (String couple in extensionList)
            {
                try
                {
                    //Some empty string (due to input format ';') should not be considered as extention
                    if (!String.IsNullOrEmpty(couple))
                        m_includedExtensions.Add(couple.ToLower(), true);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
                }
            }
        }

        public void AddExcludedChild(string childFullPath)
        {
            try
            {
                // The path is lowercased, so paths differing only by case count as duplicates; the
                // duplicate-key exception is logged.
                m_excludedChilds.Add(childFullPath.ToLower(), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedChild Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
        }

        public void RemoveIncludedExtensions()
        {
            // With the dictionary empty, IsExtensionIncluded accepts every extension.
            m_includedExtensions.Clear();
        }

        public void RemoveExcludeExtensions()
        {
            m_excludedExtensions.Clear();
        }

        /// <summary>
        /// Handles a single known path instead of a walk. A file under the root that passes every
        /// filter is counted, handed to ConsumeItem, and queued when a backup is needed; returns
        /// true only in that case.
        /// </summary>
        public bool bCheckForIncludeCacheFiles(string sCacheFile)
        {
            bool bExist = false;
            bool bAdd = false;

            //Check if this file is sitting under one of your search roots, if yes then add it to the backup list.

            bExist = (String.Compare(sCacheFile, 0, m_sRootDirectory, 0, m_sRootDirectory.Length, true) == 0) ? true : false;

            if (bExist)
            {
                // Exclusion rules, excluded extensions and included extensions must all pass, in
                // that order; the extension tested is Path.GetExtension, e.g. ".docx" with its
                // dot.
                if ((!IsExcluded(sCacheFile, false)) && (!IsExtensionExcluded(Path.GetExtension(sCacheFile))) && (IsExtensionIncluded(Path.GetExtension(sCacheFile))))
                {
                    // A pending cancellation returns false before the backup list or counters are
                    // touched.
                    if (bCancle)
                    {
                        return false;
                    }

                    FileInfo oFileInfo = new FileInfo(sCacheFile);
                    // Only files the versioning manager reports as needing backup are queued; the
                    // counter and ConsumeItem below still run for every matching file.
                    if (CoreStaticMembers.oVersioningManager != null && CoreStaticMembers.oVersioningManager.IsBackupNeeded(oFileInfo.FullName))
                    {
                        m_pBackupList.AddEntry(oFileInfo, false, PendingReason.NotBackedUp);
                        // The first queued file across all instances raises eventSearchStarted;
                        // bEventSent stops every later raise.
                        if (eventSearchStarted != null && !bEventSent)
                        {
                            eventSearchStarted();
                            bEventSent = true;
                        }
                    }

                    DataXMLHandler.nPopulatedCount++;

                    CoreStaticMembers.oVersioningManager.ConsumeItem(oFileInfo.FullName);

                    bAdd = true;

                }
            }

            return bAdd;
        }

        /// <summary>
        /// Read filest and folders according rule stored in Xml file ;
        /// </summary>
        /// <param name="bSearchOnly"></param>
        public void StartSearching(bool bSearchOnly=false)
        {
            // With bSearchOnly true, file filters are skipped. Every file found is offered to
            // vAddFileToBackupList without updating nPopulatedCount or calling ConsumeItem.
            // Excluded subfolders are still left out of the walk.
            recursiveSearch(m_sRootDirectory,bSearchOnly);
        }

        /// <summary>
        /// The scan-option rule decides first, and the hidden check can only turn the result to
        /// excluded. If reading the attributes throws, for example for a missing path, the error is
        /// logged and the scan-option result stands.
        /// </summary>
        bool IsExcluded(string sFullItemPath, bool bFolder)
        {
            bool bExcluded = false;

            // check using new scaning rules
            bExcluded = oScanOption.IsPathExcluded(sFullItemPath, (bFolder) ? Scanner.ExcludeRule.kDirectory : Scanner.ExcludeRule.kFile, true);


            //Check for hidden attribute
            try
            {
                Settings oSettings = Settings.GetInstance();
                bool isHidden = (File.GetAttributes(sFullItemPath) & FileAttributes.Hidden) == FileAttributes.Hidden;

                if (isHidden && !oSettings._Configurations.AllowHiddenFiles)
                {
                    bExcluded = true;
                }
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogException("Failed to check file attributes: " + sFullItemPath, exc);
            }

            return bExcluded;
        }

        bool IsExtensionExcluded(string ext)
        {
            // Exact, case-sensitive key lookup against the extension string, e.g. ".tmp".
            if (m_excludedExtensions.ContainsKey(ext)) return true;
            return false;
        }

        bool IsExtensionIncluded(string ext)
        {
            if (m_includedExtensions.Count == 0) return true;   // empty set of extensions means all included;
            // The extension is lowercased to match the lowercased keys, so ".JPG" matches a stored
            // ".jpg".
            if (m_includedExtensions.ContainsKey(ext.ToLower())) return true;
            return false;
        }

        /// <summary>
        /// Applies no filters itself; callers filter first. Queues the entry only when
        /// IsBackupNeeded is true, and raises the start event on the first queued file.
        /// </summary>
        void vAddFileToBackupList(FileSystemInfo oFileInfo)
        {
            if (CoreStaticMembers.oVersioningManager.IsBackupNeeded(oFileInfo.FullName))
            {
                m_pBackupList.AddEntry(oFileInfo, false, PendingReason.NotBackedUp);
                if (eventSearchStarted != null && !bEventSent)
                {
                    eventSearchStarted();
                    bEventSent = true;
                }
            }
        }

        /// <summary>
        /// Depth-first walk driven by a stack: the last subfolder pushed is visited first, and a
        /// failure in one folder only skips that folder.
        /// </summary>
        void recursiveSearch(string curRoot, bool bSearchOnly)
        {
            if (bCancle)
            {
                return;
            }
            CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch START ", LogActionStatus.Failure, LogActionType.Exception);

            try
            {

                #region Stack to replace function recursion
                Stack<string> searchStack = new Stack<string>(20);
                searchStack.Push(curRoot);

                while (searchStack.Count > 0)
                {
                    try
                    {
                        string sCurrDirName = searchStack.Pop();

                        DirectoryInfo di = null;

                        try
                        {
                            di = new DirectoryInfo(sCurrDirName);
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch skipping Iterating Folder :: " + sCurrDirName + "Ex Message : " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
                            continue;
                        }

                        CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Iterating Folder :: " + di.FullName, LogActionStatus.Failure, LogActionType.Exception);



                        // do the process on files of the current directory 
                        if (((di.Attributes & FileAttributes.Directory) <= 0)) //file 
                        {
                            if (!bSearchOnly)
                            {
                                if ((!IsExcluded(di.FullName, false)) && (!IsExtensionExcluded(di.Extension)) && (IsExtensionIncluded(di.Extension)))
                                {
                                    if (bCancle)
                                    {
                                        // Returning here abandons everything still on the stack.
                                        return;
                                    }
                                    FileInfo oFileInfo = null;

                                    oFileInfo = new FileInfo(di.FullName);
                                    vAddFileToBackupList(oFileInfo);

                                    DataXMLHandler.nPopulatedCount++;

                                    CoreStaticMembers.oVersioningManager.ConsumeItem(oFileInfo.FullName);

                                }
                            }
                            else
                            {
                                FileInfo oFileInfo = new FileInfo(di.FullName);
                                vAddFileToBackupList(oFileInfo);
                            }
                            return;
                        }


                        string sDirectory;
                        DirectoryInfo oDir;


                        try
                        {
                            // A folder for which the accessibility check returns false is skipped
                            // entirely, without listing its files or subfolders.
                            if (JunctionPoint.IsReparsePointAccessible(sCurrDirName))
                            {
                                sDirectory = JunctionPoint.GetTarget(sCurrDirName, false); //Return real path
                                if (!string.IsNullOrEmpty(sDirectory))
                                {
                                    oDir = new DirectoryInfo(sDirectory);
                                    //Check if junction pointing to parents of itself, it leads to
                                    //unrecursive search.
                                    if (String.Compare(oDir.FullName, 0, sCurrDirName, 0, oDir.FullName.Length, true) == 0)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch : Junction point pointing to one of  its parents, skip it DirName : " + sCurrDirName + "  JunctionDestination : " + sDirectory, LogActionStatus.Failure, LogActionType.Exception);
                                        continue;
                                    }
                                    sCurrDirName = sDirectory;
                                }

                            }
                            else
                            {
                                //Can not access directory. Maybe the user dont have the permission
                                //no nothing just skip this directory
                                continue;
                            }
                        }
                        catch (Exception e)
                        {
                            // Junction errors are only logged, and the folder is still processed
                            // through di.
                            CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Excpetion when retriving junction point  ::: " + e.Message + di.FullName, LogActionStatus.Failure, LogActionType.Exception);
                        }

                        string[] subDirectories;
                        try
                        {
                            // Subfolders are listed before files, so a denied or vanished folder
                            // is skipped with none of its files handled.
                            subDirectories = Directory.GetDirectories(di.FullName);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            continue;
                        }
                        catch (DirectoryNotFoundException)
                        {
                            continue;
                        }


                        //Do the process to folder file

                        FileInfo[] files = null;
                        try
                        {
                            files = di.GetFiles();
                        }
                        catch (UnauthorizedAccessException)
                        {
                            continue;
                        }
                        catch (DirectoryNotFoundException)
                        {
                            continue;
                        }

                        foreach (FileInfo f in files)
                        {
                            // For a link, the resolved target supplies the extension and the
                            // backup entry. The exclusion test and ConsumeItem still use the
                            // link's own path.
                            string sSymbtargetName = JunctionPoint.GetTarget(f.FullName, false); // Get the real name - FullName return symbolic name
                            FileInfo fTemp = f;
                            if (sSymbtargetName != String.Empty)
                            {
                                fTemp = new FileInfo(sSymbtargetName);
                            }
                            if (!bSearchOnly)
                            {
                                if ((!IsExcluded(f.FullName, false)) && (!IsExtensionExcluded(fTemp.Extension)) && (IsExtensionIncluded(fTemp.Extension)))
                                {
                                    if (bCancle)
                                    {
                                        // Cancellation is checked both before and after queuing,
                                        // so a cancel set while the file is being queued stops the
                                        // walk before it is counted.
                                        return;
                                    }
                                    //Add item to the file list
                                    vAddFileToBackupList(fTemp);

                                    if (bCancle)
                                    {
                                        return;
                                    }

                                    DataXMLHandler.nPopulatedCount++;

                                    CoreStaticMembers.oVersioningManager.ConsumeItem(f.FullName);
                                }
                            }
                            else
                            {
                                vAddFileToBackupList(fTemp);
                            }
                            // Runs after every file in both modes, so throttling scales with the
                            // file count.
                            vThrottle();
                        }

                        foreach (string sSubDir in subDirectories)
                        {
                            // Excluded folders are never pushed, which skips their whole subtree.
                            if (!IsExcluded(sSubDir, true))
                                searchStack.Push(sSubDir);

                        }


                    }
                    catch (Exception e)
                    {
                        // Catches per folder so the loop moves on to the next stacked folder.
                        CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch (contiue Next Direcotry ...) Exception Msg :: ", e);
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch Exception :: ", e);
            }
        }

        /// <summary>
        /// Sleeps 10 ms per file unless turbo mode is on, or a main scanner is scanning on 8 or
        /// more cores. At 10,000 files that adds at least 100 seconds.
        /// </summary>
        void vThrottle()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
            {
                return;
            }

            if (CoreStaticMembers.oSettings.NumberofCPUCores >= 8 && CoreStaticMembers.oCurrentBackupManagerState == BackupManagerStatus.Scanning &&
                bIsMainScanner)
            {
                return;
            }

            System.Threading.Thread.Sleep(10);
        }
    }
}
