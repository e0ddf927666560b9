/*
 * Backs up the app's settings and database files to a server as one zip archive, and restores them
 * from a downloaded archive. On the backup path, ArchiveBackupData copies known files into a temp
 * folder, zips them, writes a .GSxml metadata file next to the zip, and passes that folder to
 * Upload. On the restore path, RestoreData downloads the archive on a worker thread and waits on
 * three events: done, retry and abort. It then extracts the archive into the job and data folders
 * and checks that the three required entries were present. Both paths use the ArchiveTempPath
 * folder, and the abort event is checked at several points on each path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Net;
using System.Globalization;
using Ionic.Zip;
using Microsoft.Win32;

using LanreNor;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia.ContinueBackupManager
{
    /// <summary>
    /// One instance keeps state across a call, such as the events, the download thread and the
    /// upload handler, so each instance should run one restore or one archive at a time.
    /// </summary>
    public class BackupDataArchiveManager
    {
        /// <summary>
        /// Buffer size in bytes for the archive output FileStream: 1048576 bytes, which is 1 MiB.
        /// </summary>
        private const int BUFFER_SIZE = 1048576;

        /// <summary>
        /// Lets only one thread at a time run CreateDataArchive on this instance.
        /// </summary>
        private readonly object _archiveLock = new object();

        /// <summary>
        /// Called with the error code that the download handler reports during a restore.
        /// </summary>
        public delegate void RestoreDataErrorDelegate(DalvoniaErrorCodes code);

        /// <summary>
        /// Called with a whole percentage from 0 to 100, as computed in OnProgressEvent.
        /// </summary>
        public delegate void RestoreDataProgressDelegate(int percentageDone);

        /// <summary>
        /// Address of the archive that RestoreData downloads; it is also the target of the HEAD
        /// request in GetArchiveSize and the input to the file ID hash.
        /// </summary>
        public string BackupDataURL
        {
            get;
            set;
        }

        /// <summary>
        /// Passed to DownloadHandler.DoDownload when a restore download starts.
        /// </summary>
        public MachineInfo MachineInfo
        {
            get;
            set;
        }

        #region Member Variables

        /// <summary>
        /// Result of the last RestoreData call: true only if the download succeeded, nothing was
        /// aborted, and extraction and the integrity check passed.
        /// </summary>
        private bool _bOperationSuccess;
        /// <summary>
        /// Set by OnDownloadComplete or OnErrorEvent on the download thread, then read by
        /// RestoreData after the completion event fires.
        /// </summary>
        private bool _bDownloadSuccess;

        /// <summary>
        /// Content-Length from GetArchiveSize, or 0 when it could not be read.
        /// </summary>
        private ulong _archiveSize;
        /// <summary>
        /// Last code reported by either download callback.
        /// </summary>
        private DalvoniaErrorCodes _lastErrorCode;

        /// <summary>
        /// Set by the download callbacks; it is index 0 in RestoreData's WaitAny, so a completed or
        /// failed download ends the wait.
        /// </summary>
        private ManualResetEvent _downloadCompleteEvent;
        /// <summary>
        /// Set by RetryDownload; it is index 1 in the wait, and RestoreData resets it before
        /// starting the next attempt.
        /// </summary>
        private ManualResetEvent _retryDownloadEvent;
        /// <summary>
        /// Set by AbortArchive and never reset. OperationAborted polls it, and it is index 2 in the
        /// wait. It only exists after RestoreData has started.
        /// </summary>
        private ManualResetEvent _abortEvent;

        /// <summary>
        /// Created fresh by each DoDownload call, so it always refers to the most recent attempt;
        /// RestoreData uses it to stop that attempt.
        /// </summary>
        private DownloadHandler _downloadHandler;

        private Thread _downloadThread;

        /// <summary>
        /// Created by SendArchiveToServer; AbortArchive uses it to stop an upload that is running.
        /// </summary>
        private Upload _uploadHandler;

        #endregion Member Variables

        #region Events

        public event RestoreDataProgressDelegate ProgressEvent;

        public event RestoreDataErrorDelegate ErrorEvent;

        /// <summary>
        /// Runs on the download thread. It logs, notifies ErrorEvent subscribers, marks the
        /// download as failed, and signals the completion event so the waiting RestoreData wakes
        /// up.
        /// </summary>
        public void OnErrorEvent(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Error downloading Archive: " + code + "");

            _lastErrorCode = code;

            RestoreDataErrorDelegate errorHandler = ErrorEvent;
            if (errorHandler != null)
            {
                errorHandler(code);
            }

            _bDownloadSuccess = false;
            _lastErrorCode = code;

            if (_downloadCompleteEvent != null)
            {
                _downloadCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Turns byte counts into a percentage. For example, 250 of 1000 bytes gives (250/1000)*100
        /// = 25. The other parameters are ignored.
        /// </summary>
        public void OnProgressEvent(string fileName,
                                    long transferred,
                                    long totalSize,
                                    int fileCount,
                                    long uploadedBuffer,
                                    ulong fileID)
        {
            RestoreDataProgressDelegate progressHandler = ProgressEvent;
            // A totalSize of 0 or less raises no event, which prevents a division by zero and a
            // meaningless percentage.
            if (progressHandler != null && totalSize > 0)
            {
                progressHandler((int)(((double)transferred / totalSize) * 100));
            }
        }

        /// <summary>
        /// Download handler callback. Only SERVER_NO_ERROR counts as success; any other code leaves
        /// _bDownloadSuccess false, and the event is signalled either way.
        /// </summary>
        public void OnDownloadComplete(DalvoniaErrorCodes code,
                                       ulong fileID,
                                       RestoreErrors error,
                                       bool bNeedCopy)
        {
            CoreStaticMembers.ologger.LogToFile("Download Completed: " + code + "");

            _bDownloadSuccess = code == DalvoniaErrorCodes.SERVER_NO_ERROR;
            _lastErrorCode = code;

            if (_downloadCompleteEvent != null)
            {
                _downloadCompleteEvent.Set();
            }
        }

        #endregion Events

        #region Download and Restore methods

        /// <summary>
        /// Does nothing until RestoreData has created the events. Otherwise it wakes RestoreData at
        /// index 1, which aborts the current attempt and starts a new download thread.
        /// </summary>
        public void RetryDownload()
        {
            if (_retryDownloadEvent != null)
            {
                _retryDownloadEvent.Set();
            }
        }

        /// <summary>
        /// Stops both paths. The abort event ends a restore wait and is checked before archiving
        /// and uploading. vAbrot stops an upload that is already running. Before the first
        /// RestoreData call, only the upload part has any effect.
        /// </summary>
        public void AbortArchive()
        {
            if (_abortEvent != null)
            {
                _abortEvent.Set();
            }

            if (_uploadHandler != null)
            {
                _uploadHandler.vAbrot();
            }
        }

        /// <summary>
        /// A non-blocking check: WaitOne(0) returns at once with the event's state. It is false if
        /// the abort event was never created.
        /// </summary>
        public bool OperationAborted()
        {
            return _abortEvent != null && _abortEvent.WaitOne(0);
        }

        /// <summary>
        /// Bit flags for the required entries found during extraction. For example, if only
        /// Config.xml and machineinfo.xml are found, the value is 1|4 = 5, and the check fails
        /// because bit 2 is missing.
        /// </summary>
        [Flags]
        private enum ArchiveIntegrity
        {
            None = 0,
            ConfigExist = 1,
            SnapshotsExist = 2,
            MacInfExist = 4
        }

        /// <summary>
        /// This method will download backup data archive from server and decompresses it if necessary
        /// </summary>
        public bool RestoreData()
        {
            // With no URL, it returns false before any folder is touched or any thread is started.
            if (string.IsNullOrEmpty(BackupDataURL))
            {
                CoreStaticMembers.ologger.LogError("Invalid or no URL specified for backup data");
                return false;
            }

            // HEAD request result. 0 means the size is unknown, and it is passed to the download
            // as is.
            _archiveSize = GetArchiveSize();

            string destination = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;

            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }
            // Empties the temp folder so the new download starts in an empty folder. This also
            // removes anything that CreateDataArchive left in its subfolder.
            PathHelper.EmptyDirectory(destination);

            destination = Path.Combine(destination, "ZArchive.zip");

            // New events for each restore, all non-signalled, so signals from an earlier call do
            // not carry over.
            _downloadCompleteEvent = new ManualResetEvent(false);
            _retryDownloadEvent = new ManualResetEvent(false);
            _abortEvent = new ManualResetEvent(false);

            bool bRetryDownload = false;

            do
            {
                // Each attempt gets a new thread that runs DoDownload, and the target file is the
                // same ZArchive.zip each time.
                _downloadThread = new Thread(delegate() { DoDownload(BackupDataURL, destination, _archiveSize); });
                _downloadThread.Start();

                // WaitAny returns the lowest index that is signalled. If completion and abort are
                // both set, 0 wins. Abort is still noticed later through OperationAborted.
                int index = WaitHandle.WaitAny(new WaitHandle[] { _downloadCompleteEvent, _retryDownloadEvent, _abortEvent });

                switch (index)
                {
                    case 0:
                        bRetryDownload = false;
                        break;

                    case 1:
                        bRetryDownload = true;
                        // Cleared before looping so the next WaitAny does not return at once for
                        // the same request.
                        _retryDownloadEvent.Reset();
                        break;

                    case 2:
                        bRetryDownload = false;
                        break;
                }

                if (_downloadHandler != null)
                {
                    // Runs after every wait outcome, including success, so the handler is told to
                    // stop before the thread is checked.
                    _downloadHandler.vDownloadAbort(true);
                }

                if (_downloadThread != null && _downloadThread.IsAlive)
                {
                    // A thread still running after the handler is told to stop is aborted and
                    // joined, so no attempt outlives its iteration.
                    _downloadThread.Abort();
                    _downloadThread.Join();
                }
            } while (bRetryDownload);

            // Uses short-circuit evaluation: extraction only runs if the download succeeded and no
            // abort was requested.
            _bOperationSuccess = _bDownloadSuccess && !OperationAborted() && ExtractBackupArchive(destination);

            return _bOperationSuccess;
        }

        /// <summary>
        /// Runs on the worker thread started by RestoreData. It sets the invariant culture, hooks
        /// the three callbacks that signal RestoreData, and requests a single file, not a
        /// multi-threaded download.
        /// </summary>
        private void DoDownload(string sourceURL, string destination, ulong size)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            _downloadHandler = new DownloadHandler();
            _downloadHandler.MultiThreadedDownload = false;
            _downloadHandler.SetSettings(Settings.GetInstance());
            _downloadHandler.eventDownloadComplete += OnDownloadComplete;
            _downloadHandler.eventDownloadProgress += OnProgressEvent;
            _downloadHandler.eventDownloadError += OnErrorEvent;

            List<RestoreWorkers.DownloadFileInfo> files = new List<RestoreWorkers.DownloadFileInfo>();
            RestoreWorkers.DownloadFileInfo fileInfo = new RestoreWorkers.DownloadFileInfo();

            // The file ID is a hash of the URL, so every attempt for the same URL uses the same
            // ID.
            fileInfo.fileID = HashGenerator.uComputeHashForString(sourceURL);
            fileInfo.sDownloadDestination = destination;
            fileInfo.size = size;
            fileInfo.sURL = sourceURL;

            files.Add(fileInfo);

            _downloadHandler.DoDownload(MachineInfo, files);
        }

        /// <summary>
        /// Extracts each entry to the job folder, or to the data folder for the two .db files. It
        /// retries the whole archive up to 10 times. It then empties the temp folder, requires
        /// Config.xml, machineinfo.xml and Snapshots.db, and deletes what it extracted if anything
        /// failed.
        /// </summary>
        private bool ExtractBackupArchive(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return false;
            }

            // Not cleared between retries, so it collects every path from all attempts; the
            // cleanup loop below checks File.Exists, so a path listed twice is harmless.
            var archivedFiles = new List<string>();

            // Also kept across retries, so a flag found in a failed attempt still counts later.
            ArchiveIntegrity archiveIntegrity = ArchiveIntegrity.None;

            bool result;
            int currentRetry = 0;
            do
            {
                try
                {
                    using (var archive = ZipFile.Read(sourcePath))
                    {
                        foreach (ZipEntry file in archive)
                        {
                            string path = Settings.GetInstance()._DalvoniaPaths.JobFolder;

                            // Names are compared ignoring case, so "Snapshots.db" and "Hybrid.db"
                            // in the archive match here and go to DataFolderPath, which is created
                            // if needed.
                            if (string.Compare(file.FileName, "snapshots.db", true) == 0 || string.Compare(file.FileName, "hybrid.db", true) == 0)
                            {
                                path = Settings.GetInstance()._DalvoniaPaths.DataFolderPath;
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }
                            }

                            // Entries whose path would resolve outside the target folder are
                            // skipped. They do not add an integrity flag and are not extracted.
                            if (!IsEntryInsideFolder(path, file.FileName))
                            {
                                CoreStaticMembers.ologger.LogError("Skipping archive entry outside of target folder: " + file.FileName);
                                continue;
                            }

                            if (string.Compare(file.FileName, "Snapshots.db", true) == 0)
                            {
                                archiveIntegrity |= ArchiveIntegrity.SnapshotsExist;
                            }
                            else if (string.Compare(file.FileName, "Config.xml", true) == 0)
                            {
                                archiveIntegrity |= ArchiveIntegrity.ConfigExist;
                            }
                            else if (string.Compare(file.FileName, "machineinfo.xml", true) == 0)
                            {
                                archiveIntegrity |= ArchiveIntegrity.MacInfExist;
                            }

                            // The path is added before Extract runs, so a file left half written
                            // by a failed extract is still deleted below.
                            CoreStaticMembers.ologger.LogToFile("Extracting: " + path + "\\" + file.FileName);

                            archivedFiles.Add(Path.Combine(path, file.FileName));

                            // Entries whose names contain subfolders are extracted into matching
                            // subfolders under the target. Existing files are overwritten.
                            file.Extract(path, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }

                    result = true;
                }
                catch (Exception ex)
                {
                    result = false;
                    // The loop ends after ten failed attempts, leaving result false.
                    currentRetry++;
                    CoreStaticMembers.ologger.LogException("Failed extracting data from Backup Archive");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    CoreStaticMembers.ologger.LogToFile("Retry Count: " + currentRetry);
                }

            } while (!result && currentRetry < 10);

            //we dont need the temp dir any more, so we'll empty it
            try
            {
                // The downloaded zip is no longer needed after extraction. Any error here is
                // ignored so it cannot change the result.
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception)
            {
            }

            if (result)
            {
                // All three flags must be present. For example, a value of 3 (ConfigExist |
                // SnapshotsExist) fails because MacInfExist (4) is missing.
                if ((archiveIntegrity & ArchiveIntegrity.ConfigExist) != ArchiveIntegrity.ConfigExist ||
                    (archiveIntegrity & ArchiveIntegrity.MacInfExist) != ArchiveIntegrity.MacInfExist ||
                    (archiveIntegrity & ArchiveIntegrity.SnapshotsExist) != ArchiveIntegrity.SnapshotsExist)
                {
                    CoreStaticMembers.ologger.LogError("Data archive did not pass integrity check, current integrity level: " + archiveIntegrity);
                    result = false;
                }
            }

            // On any failure, each extracted file is deleted with up to 10 attempts. Errors are
            // logged, and the loop ends early once the file is gone.
            if (result == false)
            {
                //we failed to extract, so we need to clear all files we extracted
                foreach (var filePath in archivedFiles)
                {
                    //try to delete our extracted file 10 times, this is because there might be a file sharing conflict
                    //due to program freeze if extracting takes too long
                    for (int i = 0; File.Exists(filePath) && i < 10; i++)
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Failed to delete archived file: " + filePath, e);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves both paths to full form and checks the prefix, ignoring case. The added
        /// separator stops a sibling folder from matching. For example, with base C:\Jobs, the
        /// entry ..\x.txt resolves to C:\x.txt, which does not start with C:\Jobs\, so it returns
        /// false. C:\JobsOld\a also fails.
        /// </summary>
        private static bool IsEntryInsideFolder(string baseFolder, string entryName)
        {
            string basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string targetPath = Path.GetFullPath(Path.Combine(baseFolder, entryName));
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        #endregion Download and Restore methods

        #region Archive and Send methods

        /// <summary>
        /// The lock makes a second call on this instance wait until the first archive-and-upload
        /// finishes.
        /// </summary>
        public void ArchiveBackupData()
        {
            lock (_archiveLock)
            {
                CreateDataArchive();
            }
        }

        /// <summary>
        /// The steps run in order: prepare an empty temp subfolder, copy files in, zip them, then
        /// upload unless aborted. Each failure logs and returns early, and no result is given to
        /// the caller.
        /// </summary>
        private void CreateDataArchive()
        {
            string tmpPath = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;

            if (string.IsNullOrEmpty(tmpPath))
            {
                CoreStaticMembers.ologger.LogToFile("Failed getting temp path");
                return;
            }

            // The folder name is the branded product name plus "Data", or "DalvoniaData" when the
            // build is not branded.
            string dirName = Settings.GetInstance()._brandingVars.IsBranded ? Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            dirName += "Data";

            tmpPath = Path.Combine(tmpPath, dirName);

            if (Directory.Exists(tmpPath))
            {
                PathHelper.EmptyDirectory(tmpPath);
            }
            else
            {
                Directory.CreateDirectory(tmpPath);
            }

            // Checked again after create or empty, so a folder that still does not exist stops the
            // archive here.
            if (!Directory.Exists(tmpPath))
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating temp directory");

                return;
            }

            if (!CopyAppData(tmpPath))
            {
                CoreStaticMembers.ologger.LogError("Failed copying backup files to temp directory");
                return;
            }

            string archivePath;
            // The zip is written to a ZArchive subfolder of tmpPath. Only top-level files are
            // collected, so the zip never includes itself.
            if (!CreateBackupArchive(tmpPath, out archivePath) || string.IsNullOrEmpty(archivePath))
            {
                CoreStaticMembers.ologger.LogError("Failed creating archive of app data");
                return;
            }

            //if we're here, our file was created normally

            if (!OperationAborted())
            {
                UploadArchive(archivePath);
            }
        }

        /// <summary>
        /// Reads the value saved by SaveMachineKeyInRegistry from the current user's GZMK key.
        /// Result is false when the value is missing, is not a valid ulong, or is 0, and the method
        /// then returns 0.
        /// </summary>
        public static ulong ReadMachineKeyFromRegistry(out bool Result)
        {
            string MachineKey_Str = Policy.ReadRegistery(Registry.CurrentUser,
                                                         @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK",
                                                         "MachineKey");

            ulong MachineKey = 0;

            if (!string.IsNullOrEmpty(MachineKey_Str))
            {
                try
                {
                    MachineKey = Convert.ToUInt64(MachineKey_Str);
                }
                catch (Exception)
                {
                    MachineKey = 0;
                }
            }

            Result = (MachineKey == 0) ? false : true;

            return MachineKey;
        }

        /// <summary>
        /// Creates the key first and only writes if that succeeds. A key of 0 is also written, and
        /// ReadMachineKeyFromRegistry later treats it as failure.
        /// </summary>
        public static void SaveMachineKeyInRegistry(ulong MachineKey)
        {
            bool bop = Policy.CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");

            if (bop)
            {
                bool Result = Policy.WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "MachineKey", MachineKey.ToString());
                CoreStaticMembers.ologger.LogToFile("Machine Key written to registry: " + (Result ? "Success" : "Failed"));
            }
        }

        /// <summary>
        /// Hashes the user name, the machine GUID, and the Windows InstallDate and ProductId values
        /// joined in that order. Because the user name is part of it, two users on one machine get
        /// different keys. It returns 0 if the GUID or either registry value is empty.
        /// </summary>
        public static ulong BuildMachineKey(string machineGUID)
        {
            if (string.IsNullOrEmpty(machineGUID))
            {
                return 0;
            }

            string InstallDate = Policy.ReadRegistery(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate");
            string ProductId = Policy.ReadRegistery(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId");

            if (String.IsNullOrEmpty(InstallDate) || String.IsNullOrEmpty(ProductId))
            {
                return 0;
            }

            string MachineKey_Str = Environment.UserName + machineGUID + InstallDate + ProductId;

            ulong MachineKey = HashGenerator.uComputeHashForString(MachineKey_Str);

            return MachineKey;
        }

        /// <summary>
        /// Copies the app's files into the folder under fixed names. The archive entries and the
        /// restore-side checks depend on these names.
        /// </summary>
        private bool CopyAppData(string destinationDirectory)
        {
            Settings settings = Settings.GetInstance();

            try
            {
                // MachineInfo.xml, Snapshots.db, Config.xml, Data.xml and Policy.xml are copied
                // without an existence check, and any copy failure returns false.
                File.Copy(settings._DalvoniaPaths.MachineInfoPath, Path.Combine(destinationDirectory, "MachineInfo.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying MachineInfo.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                File.Copy(settings._DalvoniaPaths.DBPath, Path.Combine(destinationDirectory, "Snapshots.db"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying snapshots.db");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                // Hybrid.db is optional: it is copied only if it exists, and a failure is logged
                // and skipped.
                if (File.Exists(settings._DalvoniaPaths.HybridDBPath))
                {
                    File.Copy(settings._DalvoniaPaths.HybridDBPath, Path.Combine(destinationDirectory, "Hybrid.db"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Hybrid.db");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            try
            {
                File.Copy(settings._DalvoniaPaths.ConfigPath, Path.Combine(destinationDirectory, "Config.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Config.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                File.Copy(settings._DalvoniaPaths.DataXMLPath, Path.Combine(destinationDirectory, "Data.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Data.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                File.Copy(settings._DalvoniaPaths.PolicyXMLPath, Path.Combine(destinationDirectory, "Policy.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Policy.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                // DataSelection, DataSelectionCSTree, AutoExclude, AutoExcludeEx and Filters are
                // copied only if they exist, but a failed copy still stops the whole archive.
                if (File.Exists(settings._DalvoniaPaths.DataSelectionPath))
                {
                    File.Copy(settings._DalvoniaPaths.DataSelectionPath, Path.Combine(destinationDirectory, "DataSelection.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                if (File.Exists(settings._DalvoniaPaths.DataSelectionFreePath))
                {
                    File.Copy(settings._DalvoniaPaths.DataSelectionFreePath, Path.Combine(destinationDirectory, "DataSelectionCSTree.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                if (File.Exists(settings._DalvoniaPaths.AutoExcludeXMLPath))
                {
                    File.Copy(settings._DalvoniaPaths.AutoExcludeXMLPath, Path.Combine(destinationDirectory, "AutoExclude.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExclude.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                if (File.Exists(settings._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    File.Copy(settings._DalvoniaPaths.AutoExcludeXMLPathEx, Path.Combine(destinationDirectory, "AutoExcludeEx.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExcludeEx.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                if (File.Exists(settings._DalvoniaPaths.FiltersPath))
                {
                    File.Copy(settings._DalvoniaPaths.FiltersPath, Path.Combine(destinationDirectory, "Filters.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Filters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            try
            {
                // From here to the end, each file is copied only if it exists. A failure is logged
                // and skipped, and the method still returns true.
                if (File.Exists(settings._DalvoniaPaths.Editable_SmartSelectionXMLPath))
                {
                    File.Copy(settings._DalvoniaPaths.Editable_SmartSelectionXMLPath, Path.Combine(destinationDirectory, "SmartSelection.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SmartSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            string qGUIName;
            try
            {
                qGUIName = Path.Combine(settings._DalvoniaPaths.JobFolder, "QueueGUI.xml");

                if (File.Exists(qGUIName))
                {
                    File.Copy(qGUIName, Path.Combine(destinationDirectory, "QueueGUI.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying QueueGUI.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            try
            {
                if (File.Exists(settings._DalvoniaPaths.CESConfigPath))
                {
                    File.Copy(settings._DalvoniaPaths.CESConfigPath, Path.Combine(destinationDirectory, "CESConfig.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying CESConfig.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            try
            {
                if (File.Exists(settings._DalvoniaPaths.OvelayStateXMLPath))
                {
                    File.Copy(settings._DalvoniaPaths.OvelayStateXMLPath, Path.Combine(destinationDirectory, "Overlay.dat"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Overlay.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            try
            {
                if (File.Exists(settings._DalvoniaPaths.DrivesInfoFilePath))
                {
                    File.Copy(settings._DalvoniaPaths.DrivesInfoFilePath, Path.Combine(destinationDirectory, "DriveInfo.dat"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DriveInfo.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            string harddrivePath;
            try
            {
                harddrivePath = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelection_MissingDrives.xml");
                if (File.Exists(harddrivePath))
                {
                    File.Copy(harddrivePath, Path.Combine(destinationDirectory, "DataSelection_MissingDrives.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            string unCache;
            try
            {
                unCache = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelection_MissingUNC.xml");
                if (File.Exists(unCache))
                {
                    File.Copy(unCache, Path.Combine(destinationDirectory, "DataSelection_MissingUNC.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            string cesUNC;
            try
            {
                cesUNC = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingUNC.xml");
                if (File.Exists(cesUNC))
                {
                    File.Copy(cesUNC, Path.Combine(destinationDirectory, "DataSelectionCSTree_MissingUNC.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            string cesHD;
            try
            {
                cesHD = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingDrives.xml");
                if (File.Exists(cesHD))
                {
                    File.Copy(cesHD, Path.Combine(destinationDirectory, "DataSelectionCSTree_MissingDrives.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            string hyFiltersCopy;
            try
            {
                hyFiltersCopy = settings._DalvoniaPaths.HybridFiltersPath;
                if (File.Exists(hyFiltersCopy))
                {
                    File.Copy(hyFiltersCopy, Path.Combine(destinationDirectory, "HyFilters.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying HyFilters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            return true;
        }

        /// <summary>
        /// The metadata file must exist before the upload, because the whole folder that holds the
        /// zip and its .GSxml is handed to Upload. Any failure is logged and returns false.
        /// </summary>
        private bool UploadArchive(string archivePath)
        {
            try
            {
                if (!GenerateSystemMetaData(archivePath))
                {
                    throw new Exception("Failed Generating Meta File");
                }

                SendArchiveToServer(Path.GetDirectoryName(archivePath));
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception uploading Dalvonia system archive");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }

            return true;
        }

        private void SendArchiveToServer(string archiveDirectory)
        {
            // A new handler is made for each upload and stored so AbortArchive can stop it. The
            // three callbacks clean up the temp folder or record the upload time.
            _uploadHandler = new Upload(false, true, archiveDirectory);
            _uploadHandler.OnlineHandlerErrorEvent += OnUploadError;
            _uploadHandler.UploadFilesCompleteEvent += OnUploadComplete;
            _uploadHandler.UploadProgress += OnUploadProgress;

            //this is important, because we call this method before we start backup, which will set real CBBPath
            _uploadHandler.SetCustomUploadDirectory(archiveDirectory);
            _uploadHandler.vSendOnlineHandlerRequest(new MachineInfo());
        }

        /// <summary>
        /// Logs the error and empties the temp folder; the upload date is not saved.
        /// </summary>
        private void OnUploadError(DalvoniaErrorCodes enumErrorCode, string sXmlResponse)
        {
            CoreStaticMembers.ologger.LogError("Error uploading backup data Archive: " + enumErrorCode);

            //we dont need the temp dir any more, so we'll empty it
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception)
            {
            }
        }

        private void OnUploadProgress(string fileName,
                                      long transferred,
                                      long totalSize,
                                      int fileCount,
                                      long UploadedBuffer,
                                      ulong lFileID,
                                      bool isVerify)
        {
        }

        /// <summary>
        /// upon completion, saves the time archive was successfully uploaded
        /// </summary>
        private void OnUploadComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            // Only the first code in the array is checked. The time is saved only when that code
            // is SERVER_NO_ERROR, and the temp folder is emptied in every case.
            if (errorCode.Length > 0 && errorCode[0] == DalvoniaErrorCodes.SERVER_NO_ERROR)
            {
                //operation was successful completed, we save that time

                Settings.GetInstance().archiveConfig.lastArchiveUploadDate = DateTime.Now;

                Settings.GetInstance().SaveArchiveConfig();
            }

            //we dont need the temp dir any more, so we'll empty it
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds an OnlineApi/GSXml document describing the zip and saves it as archivePath +
        /// ".GSxml". Any exception is logged and returns false, which makes UploadArchive stop.
        /// </summary>
        private bool GenerateSystemMetaData(string archivePath)
        {
            try
            {
                var fileFlags = new FileFlags();

                XmlDocument doc = new XmlDocument();

                XmlNode docNode = doc.CreateXmlDeclaration("1.0", "utf-8", null);

                doc.AppendChild(docNode);

                XmlElement rootE = doc.CreateElement("OnlineApi");
                doc.AppendChild(rootE);

                XmlElement SubRootE = doc.CreateElement("GSXml");
                rootE.AppendChild(SubRootE);

                XmlElement sElement = null;

                sElement = doc.CreateElement("SourcePath");
                string sPath = archivePath;
                sElement.InnerText = sPath;
                SubRootE.AppendChild(sElement);

                XmlElement DestinationElement = doc.CreateElement("DestinationPath");
                // Backslashes become slashes and colons are removed. For example, C:\Temp\a.zip
                // becomes C/Temp/a.zip.
                DestinationElement.InnerText = archivePath.Replace(@"\", "/")
                    .Replace(":", "");
                SubRootE.AppendChild(DestinationElement);

                XmlElement IsSystemFileElement = doc.CreateElement("IsSystemFile");
                IsSystemFileElement.InnerText = "True";
                SubRootE.AppendChild(IsSystemFileElement);

                XmlElement IsThumbnailElement = doc.CreateElement("IsThumbnail");
                IsThumbnailElement.InnerText = "False";
                SubRootE.AppendChild(IsThumbnailElement);

                FileInfo fi = new FileInfo(archivePath);

                XmlElement UploadSizeElement = doc.CreateElement("UploadSize");
                UploadSizeElement.InnerText = fi.Length.ToString();
                SubRootE.AppendChild(UploadSizeElement);

                XmlElement FileCostElement = doc.CreateElement("FileCost");
                FileCostElement.InnerText = "0";
                SubRootE.AppendChild(FileCostElement);

                XmlElement UncompressedSizeElement = doc.CreateElement("UncompressedSize");
                UncompressedSizeElement.InnerText = "0";
                SubRootE.AppendChild(UncompressedSizeElement);

                XmlNode DisableMergeElement = doc.CreateElement("DisableMerge");
                DisableMergeElement.InnerText = "True";
                SubRootE.AppendChild(DisableMergeElement);

                XmlElement FileHashElement = doc.CreateElement("FileHash");
                FileHashElement.InnerText = String.Empty;
                SubRootE.AppendChild(FileHashElement);

                XmlElement FileModificationDateElement = doc.CreateElement("FileModificationDate");
                // The last write time as a Windows FILETIME, written as a decimal number.
                FileModificationDateElement.InnerText = fi.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                SubRootE.AppendChild(FileModificationDateElement);

                XmlElement FileAttributesElement = doc.CreateElement("FileAttributes");
                FileAttributesElement.InnerText = Convert.ToInt32(fi.Attributes).ToString();
                SubRootE.AppendChild(FileAttributesElement);

                XmlElement CallbackPathElement = doc.CreateElement("CallbackPath");
                CallbackPathElement.InnerText = archivePath;
                SubRootE.AppendChild(CallbackPathElement);

                XmlElement IsDalvoniaDataArchivElement = doc.CreateElement("IsDalvoniaDataArchive");
                IsDalvoniaDataArchivElement.InnerText = "True";
                SubRootE.AppendChild(IsDalvoniaDataArchivElement);

                // Loads machine info from disk, builds the key from its GUID, and saves it to the
                // registry before writing it into the document.
                MachineInfo receivedInfo = new MachineInfo();
                receivedInfo.bloadMachineInfoFromDisk();
                ulong MachineKey = BuildMachineKey(receivedInfo.MachineGUID);
                SaveMachineKeyInRegistry(MachineKey);

                XmlElement MachineKeyElement = doc.CreateElement("MachineKey");
                // The key is written as a signed long. For example, ulong 18446744073709551615
                // becomes "-1".
                MachineKeyElement.InnerText = ((long)MachineKey).ToString();
                SubRootE.AppendChild(MachineKeyElement);

                XmlElement FlagsElement = doc.CreateElement("Flags");
                FlagsElement.InnerText = fileFlags.Flags.ToString();
                SubRootE.AppendChild(FlagsElement);

                Settings.SaveXml(doc, archivePath + ".GSxml");
                return true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + archivePath + e.Message, JalteTra.LogActionStatus.FAILED, JalteTra.LogActionType.BACKUP);
                return false;
            }
        }

        #endregion Archive and Send methods

        #region Archive methods

        /// <summary>
        /// Empties or creates tmpPath\ZArchive, then zips the files directly in sourceFolder into
        /// ZArchive.zip. The out path is set before zipping, even if zipping fails.
        /// </summary>
        private bool CreateBackupArchive(string sourceFolder, out string destination)
        {
            string destinationDir = Path.Combine(sourceFolder, "ZArchive");

            //if destination path already exists, we clear it
            if (Directory.Exists(destinationDir))
            {
                PathHelper.EmptyDirectory(destinationDir);
            }

            Directory.CreateDirectory(destinationDir);
            destinationDir = Path.Combine(destinationDir, "ZArchive.zip");

            destination = destinationDir;
            string[] files = Directory.GetFiles(sourceFolder);

            return AddFilesToArchive(files, destination);
        }

        /// <summary>
        /// The name is lowercased before matching, so case does not matter. Hybrid.db, Policy.xml
        /// and the optional selection files are not critical.
        /// </summary>
        private static bool IsCriticalFile(string fileName)
        {
            string sFileName = fileName.ToLower();

            switch (sFileName)
            {
                case "machineinfo.xml":
                case "snapshots.db":
                case "data.xml":
                case "filters.xml":
                case "config.xml":
                case "autoexclude.xml":
                case "autoexcludeex.xml":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false for an empty file list or an empty destination. Each file is added at the
        /// archive root, which is why extraction can compare entry names directly with "Config.xml"
        /// and the others.
        /// </summary>
        private bool AddFilesToArchive(string[] fileSource, string destinationFile)
        {
            if (fileSource.Length == 0 || string.IsNullOrEmpty(destinationFile))
            {
                return false;
            }

            FileStream stream = null;

            try
            {
                using (var archive = new ZipFile())
                {
                    stream = new
                        FileStream(destinationFile,
                                   FileMode.OpenOrCreate,
                                   FileAccess.ReadWrite,
                                   FileShare.ReadWrite,
                                   BUFFER_SIZE);

                    archive.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;

                    foreach (string sFilePath in fileSource)
                    {
                        // When aborted, the loop stops and the files added so far are still saved.
                        // CreateDataArchive then checks OperationAborted and skips the upload.
                        if (OperationAborted())
                        {
                            break;
                        }

                        try
                        {
                            archive.AddFile(sFilePath, "");
                        }
                        catch (Exception)
                        {
                            // A file that cannot be added is left out of the archive. Only a
                            // critical file turns this into a failure of the whole archive.
                            string sFileName = Path.GetFileName(sFilePath);

                            // if the file is critical to server, thro the exception
                            // otherwise, we would ignore the file
                            // the file will not get into the archive!
                            if (IsCriticalFile(sFileName))
                            {
                                throw new Exception(string.Format("Unable to add critical file \"{0}\" to archive", sFileName));
                            }
                        }
                    }

                    archive.Save(stream);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed adding entry to backup archive: " + fileSource);
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                // The stream is closed on both the failure path and the success path.
                if (stream != null)
                {
                    stream.Close();
                }
                return false;
            }

            if (stream != null)
            {
                stream.Close();
            }

            return true;
        }

        #endregion Archive methods

        #region Util methods

        /// <summary>
        /// Gets the size of a file by sending a connection request
        /// </summary>
        /// <returns>0 on failure, size of archive on success</returns>
        private ulong GetArchiveSize()
        {
            // Sends a HEAD request and reads Content-Length, so the size is known before
            // downloading. Any exception returns 0.
            try
            {
                var webRequest = WebRequest.Create(BackupDataURL);
                webRequest.Method = "HEAD";

                using (var webResponse = webRequest.GetResponse())
                {
                    int fileSize;
                    // Parsed as Int32, so a length above 2147483647, or any length of 0 or less,
                    // gives 0.
                    if (Int32.TryParse(webResponse.Headers.Get("Content-Length"), out fileSize) && fileSize > 0)
                    {
                        return (ulong)fileSize;
                    }

                    webResponse.Close();
                }
            }
            catch (Exception)
            {
            }

            return 0;
        }

        #endregion Util methods
    }
}
