/*
 * Detects renames by pairing newly created files with deleted files recorded by versioning. A pair
 * counts when the two paths differ in exactly one path component (ignoring case), the sizes are
 * equal and the last-write time equals the stored modification date. Each match is removed from
 * both input lists and added to an instance-level result list, and the icon overlay state is
 * carried over to the new path. vDetectRenamedFolder then groups those file renames by parent
 * directory. It reports a whole folder rename when one group covers every file now in the new
 * folder. The static bCancle flag ends the scan early.
 */
using System;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using System.IO;
using Dalvonia.BackupManager;
using System.Threading;

namespace Dalvonia.BackupManager
{
    class RenamedFilesDetector
    {
        //the member bCancle is Public so that the user the should stop the
        //detection of renamed files is posible.
        public static bool   bCancle = false;

        /// <summary>
        /// This list accumulates across calls on the same instance, and lstGetRenamedFilesList
        /// returns it directly, so a later call also returns matches from earlier calls.
        /// </summary>
        List<RenamedPath> lstRenamedFiles = new List<RenamedPath>();

        /// <summary>
        /// Changes both inputs: matched deleted entries are removed in place, and matched created
        /// files are removed from the backup list.
        /// </summary>
        public List<RenamedPath> lstGetRenamedFilesList(List<DeletedFile> lstDeletedFiles, BackupList lstCreatedFiles)
        {            
            FileInfo fiCreatedFile;          
            // The loop walks the list returned by lstGetCopyOfList, while RemoveEntry below
            // changes lstCreatedFiles itself.
            foreach (string sFullPathCreated in lstCreatedFiles.lstGetCopyOfList())
            {
                fiCreatedFile = new FileInfo(sFullPathCreated);

                // Created paths that no longer exist on disk are skipped and left in
                // lstCreatedFiles.
                if (fiCreatedFile.Exists)
                {
                    #region Checking the deleted items in the versioning database
                    //Checking the deleted items in the versioning database
                    for (int i = 0; i < lstDeletedFiles.Count; i++)
                    {
                        DeletedFile df = lstDeletedFiles[i] as DeletedFile;

                        // Only the shape check sees the lowercased path; the component compare
                        // ignores case anyway, and sNewFilePath below keeps the original casing.
                        if (bIsOneSubRootOfPathChanged(df.sFilePath, fiCreatedFile.FullName.ToLower()))
                        {
                            // Size and modification time must both match exactly; the time is
                            // compared as a UTC FILETIME value (100-nanosecond ticks).
                            if (df.lUnCompressedSize == fiCreatedFile.Length)
                            {
                                //Checking Last Modified Time
                                if (df.lModificationDate == fiCreatedFile.LastWriteTime.ToFileTimeUtc())
                                {
                                    RenamedPath rn = new RenamedPath();
                                    rn.sOldFilePath = df.sFilePath;
                                    rn.sNewFilePath = fiCreatedFile.FullName;

                                    lstRenamedFiles.Add(rn);

                                    #region Set Icon Overlay State
                                    if (CoreStaticMembers.oIconOverlayhandler != null)
                                    {
                                        try
                                        {
                                            // Copies the overlay status recorded for the old path
                                            // onto the new path; any failure is swallowed so that
                                            // detection continues.
                                            IconOverLyStatus state = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(rn.sOldFilePath);
                                            CoreStaticMembers.ologger.LogToFile("Renamed files Detected While Scannig  ..... Renamed file .... Old file Path State ::: " + state.ToString(),JalteTra.LogActionStatus.LOG_STATUS_INFO, JalteTra.LogActionType.LOG_TYPE_EVENT);                                            
                                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(rn.sNewFilePath, state);
                                        }
                                        catch (Exception)
                                        {
                                            //eat esception
                                        }
                                    }
                                    #endregion Set Icon Overlay State

                                    CoreStaticMembers.ologger.LogToFile("Renamed files Detected While Scannig ... Old FileName : " + rn.sOldFilePath + " New FileName :" + rn.sNewFilePath,JalteTra.LogActionStatus.LOG_STATUS_INFO, JalteTra.LogActionType.LOG_TYPE_EVENT);

                                    // RemoveAt(i--) keeps the index pointing at the entry that
                                    // slid into this slot. The inner loop keeps going after a
                                    // match, so later deleted entries are still compared with this
                                    // created file.
                                    lstDeletedFiles.RemoveAt(i--);
                                    // Blocks until the backup list's bulk-processing event is
                                    // signalled, and only then removes the entry from that list.
                                    lstCreatedFiles.eventWaitForBulkProcessing.WaitOne();
                                    lstCreatedFiles.RemoveEntry(fiCreatedFile);
                                }
                            }
                            // Sleeps 10 ms after every path-shape match, whether or not size and
                            // time matched, which slows the scan in proportion to the number of
                            // candidates.
                            Thread.Sleep(10);
                        }
                        // Cancellation is checked after each deleted entry. The partial result is
                        // returned, and the removals already made to both inputs remain in effect.
                        if (bCancle == true)
                        {
                            return lstRenamedFiles;
                        }
                    }
                    #endregion
                }
            }
            return lstRenamedFiles;
        }

        /// <summary>
        /// Returns folder-level renames first, then the file renames not covered by them; collapsed
        /// entries are removed from lstInputRenamedFiles in place.
        /// </summary>
        public List<RenamedPath> vDetectRenamedFolder(List<RenamedPath> lstInputRenamedFiles)
        {
            List<RenamedPath> lstRenamedPaths = new List<RenamedPath>();
            Dictionary<RenamedPath, List<RenamedPath>> dictResult = new Dictionary<RenamedPath, List<RenamedPath>>();
            
             //For example if input is:
            //C:\RenameFile\New Folder\Archive - Copy (3).zip
            //C:\RenameFile\New Folder\document.txt
            //D:\Rename\New Folder\Image1.jpg
            //D:\Rename\New Folder\Image3.jpg


            //To know if those 4 files belongs to one renamed folder, It splits them by their parent directory

            //reusing RenamedPath class to save space
            //as a result we will have:
            //C:\RenameFile\New Folder  -->  C:\Renamed\Old Folder\Archive - Copy (3).zip
            //C:\RenameFile\New Folder  -->  C:\Renamed\Old Folder\document.txt
            //D:\Rename\New Folder  -->  D:\Renamed\Old Folder\Image1.jpg
            //D:\Rename\New Folder  -->  D:\Renamed\Old Folder\Image3.jpg


            foreach(RenamedPath rnf in lstInputRenamedFiles)
            {
                RenamedPath newRnF=new RenamedPath();

                // The dictionary key pairs the new and old parent directories. RenamedPath
                // equality uses only sNewFilePath, so files in one new folder share a key even if
                // their old folders differ, and the first old parent seen is kept.
                newRnF.sNewFilePath=Directory.GetParent(rnf.sNewFilePath).FullName;
                newRnF.sOldFilePath=Directory.GetParent(rnf.sOldFilePath).FullName;

                if (!dictResult.ContainsKey(newRnF))
                {
                    List<RenamedPath> lst = new List<RenamedPath>();

                    if (!lst.Contains(rnf))//for some reason sometimes it inserts the same item more than once
                    {
                        lst.Add(rnf);
                    }
                    dictResult.Add(newRnF, lst);
                }
                else
                {
                    dictResult[newRnF].Add(rnf);
                }
            }

            string[] currentFiles;
            List<RenamedPath> lstNewParents;
            RenamedPath rp;

            bool bEquals = false;   //flag to save time by escaping the loop if its already false

            foreach (RenamedPath rnfPath in dictResult.Keys)
            {
                // Lists only files directly inside the new folder, not those in subfolders; if
                // that folder no longer exists, GetFiles throws out of this method.
                currentFiles = Directory.GetFiles(rnfPath.sNewFilePath);
                lstNewParents = dictResult[rnfPath];

                bEquals = true;
                // For example, if New Folder holds exactly the two renamed files, the counts are 2
                // and 2 and both paths are found, so the folder collapses. A third, unrenamed file
                // gives counts of 2 and 3, and the files stay as individual renames.
                if (lstNewParents.Count == currentFiles.Length)
                {
                    foreach (string sFile in currentFiles)
                    {
                        rp = lstNewParents.Find(
                            delegate(RenamedPath rpath)
                            {
                                // This is an exact, case-sensitive comparison against the full
                                // paths returned by GetFiles.
                                return rpath.sNewFilePath == sFile;
                            }
                        );
                        if (rp == null)
                        {
                            bEquals = false;
                            break;
                        }
                    }
                }
                else
                {
                    bEquals = false;
                }


                if (bEquals)
                {
                    for (int i = 0; i < lstInputRenamedFiles.Count; i++)
                    {
                        // Contains uses RenamedPath.Equals, so any input entry with the same new
                        // path is removed.
                        if (lstNewParents.Contains(lstInputRenamedFiles[i]))
                        {
                            lstInputRenamedFiles.RemoveAt(i);
                            i--;
                        }
                    }

                    // The key itself is reported, so the whole folder appears as one entry from
                    // its old parent to its new parent.
                    lstRenamedPaths.Add(rnfPath);
                }
            }

            lstRenamedPaths.AddRange(lstInputRenamedFiles);

            //the result will be
            //C:\RenameFile\New Folder  -->  C:\Renamed\Old Folder

            return lstRenamedPaths;
        }


        /// <summary>
        /// True only when both paths have the same separator count and exactly one component
        /// differs, ignoring case. For example, C:\A\Old\f.txt against c:\a\New\f.txt has one
        /// difference and returns true; identical paths have zero differences and return false.
        /// </summary>
        bool bIsOneSubRootOfPathChanged(string sOldPath, string sNewPath)
        {
            if (nCountSlashes(sOldPath) != nCountSlashes(sNewPath))
            {
                return false;
            }

            // RemoveEmptyEntries drops the empty pieces produced by doubled or leading separators.
            string[] arrOldSubRoots = sOldPath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] arrNewSubRoots = sNewPath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            int nCounter = 0;
            for (int i = 0; i < arrOldSubRoots.Length; i++)
            {
                if (!arrOldSubRoots[i].Equals(arrNewSubRoots[i], StringComparison.OrdinalIgnoreCase))
                {
                    nCounter++;
                    if (nCounter > 1)
                    {
                        return false;
                    }
                }
            }

            if(nCounter==1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts '/' and '\' after trimming leading backslashes and skips the last character, so a
        /// trailing separator is not counted. For example, \\server\share\f is trimmed to
        /// server\share\f and counts 2.
        /// </summary>
        int nCountSlashes(string sPath)
        {
            int ncounter = 0;
            // Both entries in the trim array are backslashes, so leading forward slashes are kept
            // and counted.
            sPath = sPath.TrimStart(new char[] { '\\', '\\' });

            for (int i = 0; i < sPath.Length - 1; i++)
            {
                if (sPath[i] == '/' || sPath[i] == '\\')
                {
                    ncounter++;
                }
            }

            return ncounter;
        }
    }

    /// <summary>
    /// Holds a rename with its first and last detection times and a hit count. The two computed
    /// properties measure from local DateTime.Now and truncate to whole seconds.
    /// </summary>
    public class RenameObject
    {
        public RenamedPath renamedPath{get;set;}
        public DateTime lastRenameTime{get;set;}
        public int HitsDetected{get;set;}
        public DateTime firstRenameTime {get;set;}

        public int SecondsSinceFirstRename
        {
            get { return (int)(DateTime.Now - firstRenameTime).TotalSeconds; }
        }

        public int SecondsSinceLastRename
        {
            get { return (int)(DateTime.Now - lastRenameTime).TotalSeconds; }
        }
    }

    /// <summary>
    /// Equality and hashing depend only on sNewFilePath, so two entries with the same new path but
    /// different old paths are equal. This drives the dictionary grouping and the Contains calls in
    /// vDetectRenamedFolder.
    /// </summary>
    public class RenamedPath
    {
        public string sOldFilePath;
        public string sNewFilePath;

        public override int GetHashCode()
        {
            // A null new path hashes to 0, and Equals treats two entries with null new paths as
            // equal.
            if (sNewFilePath == null)
            {
                return 0;
            }
            else
            {
               return sNewFilePath.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            RenamedPath othrRnf = obj as RenamedPath;
            return (othrRnf!=null && othrRnf.sNewFilePath == this.sNewFilePath);
        }
    }
}
