/*
 * Keeps an in-memory cache of backed-up files in step with a SQLite snapshot table, and decides
 * from that cache whether each file needs backing up. The cache is keyed by a 64-bit hash of the
 * full path. The same hash, written as decimal text, is the primary key of the table. Loading from
 * the table and copying the cache into another database file both run on a BackgroundWorker,
 * coordinated by two ManualResetEvents. Item methods keep the database row and both dictionaries
 * (the cache and the previous-snapshot set) consistent: add, backup check, delete, rename and bulk
 * remove. Along the way they push icon-overlay and shell-notify updates, and they maintain
 * per-path timestamps for files that are watched manually.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Globalization;

using LanreNor;

using System.Data.SQLite;
using System.Data.Common;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

#endregion

namespace Dalvonia.Versioning
{
    /// <summary>
    /// SQLite-backed VersioningManager that owns a single connection, m_dbConn. Every item query
    /// and update runs on that connection, and the two in-memory dictionaries inherited from the
    /// base class mirror its rows.
    /// </summary>
    public class DBVersioningManager : VersioningManager
    {
        #region Public Data

        //DO NOT CHANGE this table name, table must have the keyword (snapshot)
        static string s_sSnapshotTableName = "BackupSnapshot";

        /// <summary>
        /// holds whether this type of versioning was created 
        /// or did it exist before and is just loaded
        /// </summary>
        public bool m_bIsOK;

        /// <summary>
        ///  SerializeInto and DeserializeFrom background worker
        /// </summary>
        BackgroundWorker BackgroundSerializeDeserialize;
        /// <summary>
        /// Raised only while loading rows in SerializeDeserialize. It is invoked asynchronously
        /// with the current cache count, at most about once per second.
        /// </summary>
        public override event LoadCounterDelegate LoadCounterEvent;
        /// <summary>
        /// Tells SerializeDeserialize which branch to run. SerializeInto queues PROCESS_SERIALIZE
        /// and DeserializeFrom queues PROCESS_DESERIALIZE.
        /// </summary>
        private enum ProcessingType
        {
            PROCESS_SERIALIZE = 0,
            PROCESS_DESERIALIZE = 1
        }
        /// <summary>
        /// Boxed as the RunWorkerAsync argument and unboxed from DoWorkEventArgs.Argument in
        /// SerializeDeserialize. It carries the target database file and the job kind.
        /// </summary>
        private struct WorkerData
        {
            public String m_DBFileName;
            public ProcessingType m_type;
        }
        #endregion Public Data
        /// <summary>
        /// holds whether version queries should stop and processing should
        /// return immediately
        /// </summary>
        private System.Threading.ManualResetEvent m_evtStopRequested = new ManualResetEvent(false);
        /// <summary>
        /// Starts signaled, so WaitTillProcessingFinish and StopProcessing return at once when no
        /// job has been started. SerializeInto and DeserializeFrom reset it, together with
        /// m_evtStopRequested, before queuing work. Both the DoWork handler and the completion
        /// handler set it again. m_evtStopRequested is polled with WaitOne(0) after each row, so it
        /// acts as a cancel flag.
        /// </summary>
        private System.Threading.ManualResetEvent m_evtProcessingCompleted = new ManualResetEvent(true);

        /// <summary>
        /// the one and only connection the DB
        /// all queries and operations should be done on it
        /// </summary>
        private SQLiteConnection m_dbConn;

        #region Constructors/Destructors

        /// <summary>
        /// Opens the snapshot database named by DBFile. When DBCreated is false, it also makes sure
        /// the snapshot table exists. m_bIsOK is assigned only by that table-creation call or by
        /// the SQLite error path, so when DBCreated is true and opening succeeds it keeps its
        /// default value of false.
        /// </summary>
        public DBVersioningManager(string DBFile, bool DBCreated)
        {
            if (!File.Exists(DBFile))
                bIsDBFileExists = true;
            // Builds the connection string with the builder rather than by string concatenation,
            // so a path containing characters such as ';' is escaped properly.
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.Add("Data Source", DBFile);

            try
            {
                m_dbConn = new SQLiteConnection(builder.ConnectionString);
                m_dbConn.Open();

                // CREATE TABLE IF NOT EXISTS leaves an existing table and its rows untouched.
                // Calling this on a database that already has the table therefore just returns
                // true.
                if (!DBCreated)
                    m_bIsOK = CreateSnapshotsTable(DBVersioningManager.s_sSnapshotTableName);
            }
            catch (SQLiteException e)
            {
                // Only SQLiteException is caught here. If the SQLiteConnection constructor itself
                // throws, m_dbConn stays null. Every later method then works on that null
                // connection.
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DBVersioningManager Exception ::: " + e.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
                m_bIsOK = false;
            }
        }

        /// <summary>
        /// Finalizer: empties both dictionaries under their locks and closes the connection. Any
        /// exception is logged, not rethrown, because an exception escaping a finalizer would end
        /// the process.
        /// </summary>
        ~DBVersioningManager()
        {
            try
            {
                lock (m_dicBackedUpSnapshotPrev)
                {
                    m_dicBackedUpSnapshotPrev.Clear();
                }
                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Clear();
                }
                // The null check covers the case where the constructor failed before m_dbConn was
                // assigned.
                if (m_dbConn != null)
                {
                    m_dbConn.Close();
                }
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + e.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + ex.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
            }
        }

        /// <summary>
        /// Explicit shutdown. It does the same clearing as the finalizer, then closes m_dbConn.
        /// After this call, any method that reaches the database will fail on the closed
        /// connection.
        /// </summary>
        public override void vTerminateDBVersioningManager()
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- Terminating theDBVersioningManager", JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
            try
            {
                lock (m_dicBackedUpSnapshotPrev)
                {
                    m_dicBackedUpSnapshotPrev.Clear();
                }
                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Clear();
                }
                m_dbConn.Close();
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~vTerminateDBVersioningManager Exception ::: " + e.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);

            }
        }

        #endregion

        #region Versioning Manager Interface Implementation

        /////////////////////////////////////////////////////////////////////////////
        // Name:                                                                   //
        // -----                                                                   //
        //                                                                    
        //      ForceUpdateManualWatchEntry                            //
        //                                                                         //
        // Description:                                                            //
        // ------------                                                            //
        //                                                                         //
        //      Updates the time of a watch entry to now                           //
        /////////////////////////////////////////////////////////////////////////////

        public override void ForceUpdateManualWatchEntry(string filePath)
        {
            // Silently ignores an empty path, or a watch dictionary that does not exist yet.
            if (string.IsNullOrEmpty(filePath) || DicManuallyWatchedFiles == null) return;

            try
            {
                // Watch keys are stored in lower case, so lookups lower-case the path too. Only an
                // entry that is already present gets its time refreshed. No new watch entry is
                // ever created here.
                if (DicManuallyWatchedFiles.ContainsKey(filePath.ToLower()))
                    DicManuallyWatchedFiles[filePath.ToLower()] = DateTime.Now;
            }
            catch (Exception)
            {
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        // Name:                                                                   //
        // -----                                                                   //
        //                                                                         //
        //      AddItem                             //
        //                                                                         //
        // Description:                                                            //
        // ------------                                                            //
        //                                                                         //
        //      Adds file to snapshot                                              //                                                              // 
        /////////////////////////////////////////////////////////////////////////////
        public override bool AddItem(string sFullItemPath, DateTime ModDate, long ulItemSize, long fileFlags)
        {
            CoreStaticMembers.ologger.LogToFile("Adding item to DB: " + sFullItemPath);
            // The hash of the exact path string is the key for the cache, the previous-snapshot
            // dictionary and the table's hash column. A path spelled differently, for example with
            // other casing, produces a different key, unless the hash function normalises it.
            ulong ulPathHash = HashGenerator.sComputeHashForString(sFullItemPath);
            VersioningInfo vi = new VersioningInfo();

            // A cached hash means the row is assumed to exist already, so the update branch runs.
            // Otherwise a new row is written.
            if (m_dicCachedDBRecords.TryGetValue(ulPathHash, out vi))
            {
                //update record
                vi.m_sItemFullPath = sFullItemPath;
                vi.m_ModDate = ModDate;
                vi.m_llSize = ulItemSize;
                vi.m_flags = fileFlags;
                // The cache is updated before the SQL runs. If the SQL fails, the cache keeps the
                // new values while the method returns false.
                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords[ulPathHash] = vi;
                }
                try
                {
                    // This UPDATE sets only moddate, size and flags. The stored ItemPath column
                    // keeps its previous value, even though the cache now holds sFullItemPath.
                    SQLiteCommand Command = new SQLiteCommand(
                        String.Format("UPDATE {0} SET moddate = @moddate, size = @size, flags = @flags where hash = @hash", DBVersioningManager.s_sSnapshotTableName), m_dbConn);
                    Command.Parameters.AddWithValue("@hash", ulPathHash.ToString());
                    // The modification date is stored as a UTC FILETIME: a count of 100-nanosecond
                    // intervals since 1601-01-01. Readers turn it back with
                    // DateTime.FromFileTimeUtc, so the round trip preserves every tick.
                    Command.Parameters.AddWithValue("@moddate", ModDate.ToFileTimeUtc());
                    Command.Parameters.AddWithValue("@size", ulItemSize);
                    Command.Parameters.AddWithValue("@flags", fileFlags);
                    Command.ExecuteNonQuery();
                    // Overlay status follows the file's flags: a cold-storage flag shows the
                    // cold-storage icon, anything else shows backed-up. Errors here are swallowed
                    // so that a shell problem never changes the method's result.
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        try
                        {
                            FileFlags fFlags = new FileFlags((int)fileFlags);
                            if (fFlags.IsColdStorage)
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            else
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            // Notifies the parent folder, so that the shell refreshes the icons of
                            // that directory's listing.
                            if (CoreStaticMembers.oShellNotifyHandler != null)
                                CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(sFullItemPath).FullName, false);
                        }
                        catch { }
                    }
                    // Returned only after ExecuteNonQuery succeeds. The number of affected rows is
                    // not checked, so an UPDATE that matched no row still returns true.
                    return true;
                }
                catch (SQLiteException e)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + e.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);

                    return false;
                }
                finally
                {
                    // The finally block runs after either return. A watched file therefore gets
                    // its time set to now whether or not the database write succeeded, and its
                    // next backup is held back for the full interval.
                    if (DicManuallyWatchedFiles.ContainsKey(sFullItemPath.ToLower()))
                        DicManuallyWatchedFiles[sFullItemPath.ToLower()] = DateTime.Now;
                }
            }
            else
            {
                //add new record
                vi = new VersioningInfo();
                vi.m_sItemFullPath = sFullItemPath;
                vi.m_ModDate = ModDate;
                vi.m_llSize = ulItemSize;
                vi.m_flags = fileFlags;
                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords[ulPathHash] = vi;
                }
                try
                {
                    // Positional VALUES rely on the column order that CreateSnapshotsTable uses:
                    // hash, moddate, size, ItemPath, flags. Because this is INSERT OR REPLACE, an
                    // uncached row with the same hash is overwritten rather than causing a key
                    // error.
                    SQLiteCommand Command = new SQLiteCommand(
                        String.Format("insert or replace into {0} values(@hash,@moddate,@size ,@ItemPath, @flags)", DBVersioningManager.s_sSnapshotTableName), m_dbConn);
                    Command.Parameters.AddWithValue("@hash", ulPathHash.ToString());
                    Command.Parameters.AddWithValue("@moddate", ModDate.ToFileTimeUtc());
                    Command.Parameters.AddWithValue("@size", ulItemSize);
                    Command.Parameters.AddWithValue("@ItemPath", sFullItemPath);
                    Command.Parameters.AddWithValue("@flags", fileFlags);
                    Command.ExecuteNonQuery();
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        try
                        {
                            FileFlags fFlags = new FileFlags((int)fileFlags);
                            if (fFlags.IsColdStorage)
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            else
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            if (CoreStaticMembers.oShellNotifyHandler != null)
                                CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(sFullItemPath).FullName, false);
                        }
                        catch { }
                    }
                    return true;
                }
                catch (SQLiteException e)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + e.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);

                    return false;
                }
                finally
                {
                    if (DicManuallyWatchedFiles.ContainsKey(sFullItemPath.ToLower()))
                        DicManuallyWatchedFiles[sFullItemPath.ToLower()] = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Decides whether a file needs backing up by comparing the file on disk with its cached
        /// record. Along the way it updates the overlay icons and the created or modified counters,
        /// and it registers special-rule extensions for manual watching.
        /// </summary>
        public override bool IsBackupNeeded(string sFullItemPath)
        {
            FileInfo oFI = new FileInfo(sFullItemPath);
            ulong ulPathHash = HashGenerator.sComputeHashForString(sFullItemPath);
            // FileInfo.Extension includes the leading dot, so both the forced block-level list and
            // the special-rules dictionary must use keys in that dotted form for a match.
            bool bIsBlockForcedExtenstion = Settings.GetInstance().GetForcedBlockLevelExts().Contains(oFI.Extension);
            if (DicSpecialRulesExetinsions.ContainsKey(oFI.Extension) || bIsBlockForcedExtenstion)
            {
                try
                {

                    // A new watch entry gets DateTime.MinValue. bBackupManuallyWatchedFile treats
                    // that value as "never backed up" and lets the first backup through at once.
                    // Failures while adding the entry, such as a duplicate key from another
                    // thread, are ignored.
                    if (!DicManuallyWatchedFiles.ContainsKey(oFI.FullName.ToLower()))
                        DicManuallyWatchedFiles.Add(oFI.FullName.ToLower(), DateTime.MinValue);

                }
                catch (Exception)
                {
                }
            }
            VersioningInfo vi = new VersioningInfo();
            // A file counts as changed when either its UTC last-write time or its length differs
            // from the cached record. Any difference in ticks is enough. For example, a stored
            // time of 10:00:00.0000001 against 10:00:00.0000000 on disk counts as modified.
            if (m_dicCachedDBRecords.TryGetValue(ulPathHash, out vi))
            {
                //change in modification date or file size
                //return true, check the catch up needed
                if (oFI.LastWriteTimeUtc != vi.m_ModDate ||
                    oFI.Length != vi.m_llSize)
                {
                    // The counter is raised, and the icon set to backed-up-but-modified, before
                    // the manual-watch check. A modified file that is being deferred is still
                    // counted and still shows as modified.
                    nModifedFilesCount++;
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                        CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oFI.FullName, IconOverLyStatus.OLS_BACKEDUP_MODIFIED);
                    // For a file under manual watch, this returns false until its interval has
                    // passed. A file with no watch entry always passes.
                    if (!bBackupManuallyWatchedFile(oFI))
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", oFI.FullName));
                        return false;
                    }
                    return true;
                }
                else
                {
                    //no change, continue to next file
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        // For an unchanged file, the icon is refreshed from the cached flags,
                        // using the same cold-storage/backed-up choice as AddItem, and the method
                        // reports no backup needed.
                        try
                        {
                            FileFlags fFlags = new FileFlags((int)vi.m_flags);
                            if (fFlags.IsColdStorage)
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(vi.m_sItemFullPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            else
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(vi.m_sItemFullPath, IconOverLyStatus.OLS_BACKEDUP);
                            if (CoreStaticMembers.oShellNotifyHandler != null)
                                CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(vi.m_sItemFullPath).FullName, false);
                        }
                        catch { }
                    }
                    return false;
                }
            }
            else
            {
                // A path missing from the cache counts as a new file. The not-backed-up icon is
                // set only when both the overlay handler and the shell handler exist.
                nCreatedFilesCount++;
                if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                {
                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oFI.FullName, IconOverLyStatus.OLS_NOTBACKEDUP);
                    CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(oFI.FullName).FullName, false);
                }
                //no such item in db, continue to catch up
                if (!bBackupManuallyWatchedFile(oFI))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", oFI.FullName));
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Lighter overload used with a FileInfo the caller already holds. It does the same
        /// date-and-size comparison and counter updates, but touches no icons and skips the
        /// manual-watch gate, so every new or changed file returns true.
        /// </summary>
        public override bool IsBackupNeeded(ref FileInfo fi)
        {
            ulong ulPathHash = HashGenerator.sComputeHashForString(fi.FullName);
            VersioningInfo vi = new VersioningInfo();

            if (m_dicCachedDBRecords.TryGetValue(ulPathHash, out vi))
            {
                //change in modification date or file size
                //return true, check the catch up needed
                if (fi.LastWriteTimeUtc != vi.m_ModDate ||
                    fi.Length != vi.m_llSize)
                {
                    nModifedFilesCount++;
                    return true;
                }
                else
                {
                    //no change, continue to next file
                    return false;
                }
            }
            else
            {
                nCreatedFilesCount++;
                return true;
            }
        }

        /// <summary>
        /// Queues a background copy of the whole cache into the database file sFileName and returns
        /// at once. Callers wait with WaitTillProcessingFinish, or cancel with StopProcessing.
        /// </summary>
        public override bool SerializeInto(string sFileName)
        {
            try
            {
                BackgroundSerializeDeserialize = new BackgroundWorker();
                BackgroundSerializeDeserialize.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OnVersioningProcessor_DoWork);
                BackgroundSerializeDeserialize.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnVersioningProcessor_Completed);
                WorkerData wd;
                wd.m_DBFileName = sFileName;
                wd.m_type = ProcessingType.PROCESS_SERIALIZE;
                // Both events are reset before RunWorkerAsync. A stop request left over from an
                // earlier cancel therefore does not abort the new job, and waiters block until
                // this job signals completion.
                m_evtStopRequested.Reset();
                m_evtProcessingCompleted.Reset();
                BackgroundSerializeDeserialize.RunWorkerAsync(wd);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeInto Exception ::: " + ex.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
            }
            // Returns true even when setting up the worker threw. A failure shows only in the log.
            return true;
        }

        /// <summary>
        /// Queues a background load of the snapshot rows into both dictionaries and returns at
        /// once. The loading progress is reported through LoadCounterEvent.
        /// </summary>
        public override bool DeserializeFrom(string sFileName)
        {
            try
            {
                BackgroundSerializeDeserialize = new BackgroundWorker();
                BackgroundSerializeDeserialize.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OnVersioningProcessor_DoWork);
                BackgroundSerializeDeserialize.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnVersioningProcessor_Completed);
                WorkerData wd;
                wd.m_DBFileName = sFileName;
                wd.m_type = ProcessingType.PROCESS_DESERIALIZE;
                m_evtStopRequested.Reset();
                m_evtProcessingCompleted.Reset();
                BackgroundSerializeDeserialize.RunWorkerAsync(wd);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DeserializeFrom Exception ::: " + ex.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
            }
            return true;
        }

        #endregion

        //
        // all used functions
        //
        private bool CreateSnapshotsTable(string sTableName)
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable",
                JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
            try
            {
                SQLiteCommand Command = new SQLiteCommand(m_dbConn);
                // The column order here defines the ordinals that the readers use (0 hash, 1
                // moddate, 2 size, 3 ItemPath, 4 flags) and the positional INSERTs in AddItem and
                // SerializeDeserialize. moddate has TEXT affinity, so SQLite stores the FILETIME
                // number as text, and readers fetch it with GetString before converting.
                string sCommand = String.Format("CREATE TABLE IF NOT EXISTS {0} (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER)", sTableName);
                Command.CommandText = sCommand;
                Command.ExecuteNonQuery();
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable Exception ::: " + e.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);

                return false;
            }
            return true;
        }

        /// <summary>
        /// SerializeInto and DeserializeFrom background functions
        /// </summary>
        private void OnVersioningProcessor_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs the worker thread with the invariant culture. The number-to-string and
            // string-to-number conversions of hashes and dates then behave the same whatever the
            // user's regional settings are.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("");
            e.Result = SerializeDeserialize(e);
            // Set here, before the completion handler runs on its own thread. A waiter is released
            // as soon as the work itself has ended.
            m_evtProcessingCompleted.Set();
        }

        /// <summary>
        /// Returns, keyed by path hash, every row whose flags include the value 64. It reads the
        /// database directly, not the cache.
        /// </summary>
        public override int GetBlockLevelFiles(out Dictionary<ulong, VersioningInfo> result)
        {
            
            result = new Dictionary<ulong, VersioningInfo>();

            //get all common flags -- it may be mixed with other flags!
            string sCommand = String.Format("SELECT * FROM {0} where ((flags & 64) = 64);", s_sSnapshotTableName);
            // The bit test keeps any flags value with the 64 bit set. For example, flags 65 gives
            // 65 & 64 = 64 and is included, while flags 63 gives 0 and is skipped.
            SQLiteCommand command = new SQLiteCommand(sCommand, m_dbConn);
            SQLiteDataReader r = command.ExecuteReader();
            while (r.Read())
            {
                //
                // add all items to hash table
                // hash | moddate | size | filepath
                try
                {
                    VersioningInfo vi = new VersioningInfo();
                    // A row whose hash or date text fails to parse is skipped silently. result
                    // then holds only the rows that parsed.
                    ulong ulHashCode = Convert.ToUInt64(r.GetString(0));
                    vi.m_sItemFullPath = r.GetString(3);
                    vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(r.GetString(1)));
                    vi.m_llSize = r.GetInt64(2);
                    vi.m_flags = r.GetInt64(4);

                    result[ulHashCode] = vi;
                }
                catch (Exception)
                {

                }
            }

            // The return value is always 0. The data comes back only through result.
            return 0;
        }
        /// <summary>
        /// Worker body for both background jobs. It always returns 1. Errors are logged, and in the
        /// load branch they are logged per row so that the other rows still load.
        /// </summary>
        private int SerializeDeserialize(DoWorkEventArgs e)
        {
            WorkerData argument = (WorkerData)e.Argument;

            SQLiteConnection con = null;
            SQLiteDataReader reader = null;


            //The BackgroundWorker class offers a facility to check whether the main thread has sent a cancel request.
            bool bCancelled = false;

            // do not use the default connection
            // because this is called from another thread
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            // This file name is used only by the serialize branch. The deserialize branch reads
            // through m_dbConn instead.
            builder.Add("Data Source", argument.m_DBFileName);

            try
            {
                switch (argument.m_type)
                {
                    case ProcessingType.PROCESS_SERIALIZE:
                        {
                            con = new SQLiteConnection(builder.ConnectionString);
                            con.Open();
                            // All inserts run in one transaction. This makes the bulk copy a
                            // single commit, and a cancel can discard it completely.
                            using (SQLiteTransaction transaction = con.BeginTransaction())
                            {
                                using (SQLiteCommand command = new SQLiteCommand(con))
                                {
                                    SQLiteParameter hash = new SQLiteParameter("@hash");
                                    SQLiteParameter moddate = new SQLiteParameter("@moddate");
                                    SQLiteParameter size = new SQLiteParameter("@size");
                                    SQLiteParameter path = new SQLiteParameter("@ItemPath");
                                    SQLiteParameter flags = new SQLiteParameter("@flags");

                                    // Plain INSERT: the target table must already exist in
                                    // sFileName. A row whose hash is already present fails on the
                                    // primary key, and that failure ends the whole copy through
                                    // the outer catch.
                                    command.CommandText =
                                        String.Format("INSERT INTO {0} VALUES(@hash,@moddate,@size,@ItemPath,@flags)", DBVersioningManager.s_sSnapshotTableName);

                                    command.Parameters.Add(hash);
                                    command.Parameters.Add(moddate);
                                    command.Parameters.Add(size);
                                    command.Parameters.Add(path);
                                    command.Parameters.Add(flags);

                                    VersioningInfo vi;
                                    // The cache lock is held for the whole copy. AddItem, the
                                    // rename and delete handlers and the loader all wait until it
                                    // finishes or is cancelled.
                                    lock (m_dicCachedDBRecords)
                                    {
                                    foreach (ulong hashValue in m_dicCachedDBRecords.Keys)
                                    {
                                        vi = m_dicCachedDBRecords[hashValue];
                                        hash.Value = hashValue.ToString();
                                        moddate.Value = vi.m_ModDate.ToFileTimeUtc();
                                        size.Value = vi.m_llSize;
                                        path.Value = vi.m_sItemFullPath;
                                        flags.Value = vi.m_flags;
                                        command.ExecuteNonQuery();
                                        // Cancellation is checked after each row has been
                                        // inserted. For example, a stop raised while row 500 is
                                        // being written ends the loop after that row, and the
                                        // rollback below discards all 500.
                                        if (m_evtStopRequested.WaitOne(0))
                                        {
                                            bCancelled = true;
                                            break;
                                        }
                                    }
                                    }
                                }
                                // The transaction is rolled back on cancel and committed
                                // otherwise, so the target file ends up with either every cached
                                // row or none of them from this run.
                                if (bCancelled)
                                    transaction.Rollback();
                                else
                                    transaction.Commit();
                            }
                            break;
                        }

                    case ProcessingType.PROCESS_DESERIALIZE:
                        // load DB records to memory
                        string sDeserializeCommand = String.Format("SELECT * FROM {0}", s_sSnapshotTableName);
                        // Rows come from the instance connection m_dbConn, that is, the database
                        // opened in the constructor.
                        SQLiteCommand deserializeCommand = new SQLiteCommand(sDeserializeCommand, m_dbConn);
                        reader = deserializeCommand.ExecuteReader();
                        VersioningInfo veritem = null;
                        DateTime dtDeserializing = DateTime.MinValue;
                        ulong hashcode;

                        while (reader.Read())
                        {
                            try
                            {
                                veritem = new VersioningInfo();
                                hashcode = Convert.ToUInt64(reader.GetString(0));
                                veritem.m_sItemFullPath = reader.GetString(3);
                                veritem.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(reader.GetString(1)));
                                veritem.m_llSize = reader.GetInt64(2);
                                veritem.m_flags = reader.GetInt64(4);

                                lock (m_dicBackedUpSnapshotPrev)
                                {
                                    // Each row is put into both dictionaries.
                                    // m_dicBackedUpSnapshotPrev holds the loaded set that
                                    // HandleDeletedItems later checks against the disk, and
                                    // m_dicCachedDBRecords is the working cache. Indexer
                                    // assignment means a repeated hash simply overwrites the
                                    // earlier entry.
                                    m_dicBackedUpSnapshotPrev[hashcode] = veritem;
                                }
                                lock (m_dicCachedDBRecords)
                                {
                                    m_dicCachedDBRecords[hashcode] = veritem;
                                }

                                // Throttles the progress event. The first row always fires it.
                                // After that it fires only when more than one second has passed
                                // since the last one, so a 10-second load produces about ten
                                // updates.
                                if (dtDeserializing == DateTime.MinValue ||
                                    (DateTime.Now - dtDeserializing).TotalSeconds > 1.0)
                                {
                                    if (LoadCounterEvent != null)
                                        LoadCounterEvent.BeginInvoke(m_dicCachedDBRecords.Count, null, null);
                                    dtDeserializing = DateTime.Now;
                                }

                                // Cancel is polled once per row without blocking. Rows loaded
                                // before the stop stay in both dictionaries.
                                if (m_evtStopRequested.WaitOne(0/*timeout in milliseconds*/))
                                {
                                    bCancelled = true;
                                    break;
                                }

                                veritem = null;
                            }
                            catch (Exception ex)
                            {
                                // A row that fails to parse is logged and skipped, and the loop
                                // moves on to the next row.
                                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception (continue loading other DB records ) ::: " + ex.Message, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
            }
            finally
            {
                // Closes only what this method created: the load branch's reader and the serialize
                // branch's connection. m_dbConn itself is left open.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (con != null)
                    con.Close();
            }

            // The DoWork handler stores this value as the worker's Result.
            return 1;

        }

        /// <summary>
        /// All three outcome branches are empty. In every case the handler only sets the completion
        /// event again.
        /// </summary>
        private void OnVersioningProcessor_Completed(object sender,
                        RunWorkerCompletedEventArgs e)
        {

            // The background process is complete. We need to inspect
            // our response to see if an error occurred, a cancel was
            // requested or if we completed successfully.
            if (e.Error != null)
            {
            }
            else if (e.Cancelled)
            {
            }
            else
            {
                //All good.
            }

            m_evtProcessingCompleted.Set();
        }
        /// <summary>
        /// Asks the running job to stop, then blocks until its completion event is set. With no job
        /// running, the event is already set and the call returns at once.
        /// </summary>
        public override bool StopProcessing()
        {
            m_evtStopRequested.Set();

            // Wait for the processing to finish
            m_evtProcessingCompleted.WaitOne();
            return true;
        }
        /// <summary>
        /// Blocks until the current background job has finished, or returns at once if none is
        /// running.
        /// </summary>
        public override void WaitTillProcessingFinish()
        {
            m_evtProcessingCompleted.WaitOne();
        }
        /// <summary>
        /// Builds a DeletedFile for every entry still in the previous-snapshot dictionary, without
        /// checking the disk and without changing any state. The size is passed twice, and the hash
        /// is the plain path hash as a decimal string.
        /// </summary>
        public override List<DeletedFile> GetDeletedItems()
        {
            List<DeletedFile> p_lsDeletedItems = new List<DeletedFile>();
            VersioningInfo p_vi = new VersioningInfo();

            lock (m_dicBackedUpSnapshotPrev)
            {
            foreach (ulong p_hashValue in m_dicBackedUpSnapshotPrev.Keys)
            {
                p_vi = m_dicBackedUpSnapshotPrev[p_hashValue];

                p_lsDeletedItems.Add(new DeletedFile(p_vi.m_sItemFullPath,
                                                    p_hashValue.ToString(),
                                                    p_vi.m_llSize,
                                                    p_vi.m_llSize,
                                                    "",
                                                    0,
                                                    p_vi.m_ModDate.ToFileTimeUtc(),
                                                    p_vi.m_flags));
            }
            }
            return p_lsDeletedItems;
        }
        /// <summary>
        /// Finds previous-snapshot entries whose files no longer exist on disk, deletes their rows,
        /// and returns them as DeletedFile items. It returns null if an exception escapes.
        /// </summary>
        public override List<DeletedFile> HandleDeletedItems()
        {
            AttachedDrives oDrive = new AttachedDrives();
            CoreStaticMembers.ologger.LogToFile("VersioningManager ----  HandleDeletedItems ... m_dicBackedUpSnapshotPrev.Count = " + m_dicBackedUpSnapshotPrev.Count, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTODEBUG);
            try
            {
                List<DeletedFile> lsDeletedItems = new List<DeletedFile>();
                List<ulong> lsDeletedHashes = new List<ulong>();
                VersioningInfo vi = new VersioningInfo();
                lock (m_dicBackedUpSnapshotPrev)
                {
                foreach (ulong hashValue in m_dicBackedUpSnapshotPrev.Keys)
                {
                    vi = m_dicBackedUpSnapshotPrev[hashValue];
                    // Only missing files are considered. Files still present are left in the
                    // previous-snapshot dictionary.
                    if (!System.IO.File.Exists(vi.m_sItemFullPath))
                    {
                        #region USB special condition

                        //Checks that if the file which was in usb is not in connceted USBs, then do not mark it as delete.
                        string sDriveRoot = Directory.GetDirectoryRoot(vi.m_sItemFullPath);
                        // If the drive root itself is not present (for example, a removed drive),
                        // the entry is skipped entirely and stays in both the table and the
                        // dictionaries.
                        if (Directory.Exists(sDriveRoot))
                        {
                            AttachedDrives oAttachedDrive = new AttachedDrives();

                            bool bIsFileFromInActiveUSB;
                            bool bShouldScanFromUSB1;
                            // Only when AttachedDrives reports the file as belonging to an active
                            // drive is the row deleted. Otherwise the missing file is just logged.
                            oAttachedDrive.bShouldDeletedOrScanFromUSB(sDriveRoot.ToLower(), out bIsFileFromInActiveUSB, out bShouldScanFromUSB1);
                            if (!bIsFileFromInActiveUSB)
                            {
                                CoreStaticMembers.ologger.LogToFile("Should NOT Delete the following Path form USB ", JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTODEBUG);
                            }
                            else
                            {
                                #endregion
                                // item is deleted ! handle it
                                SQLiteCommand command = new SQLiteCommand(
                                    String.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), m_dbConn);
                                command.Parameters.AddWithValue("@hash", hashValue.ToString());
                                // The in-memory removal and the result entry depend on the DELETE
                                // affecting at least one row. A row that is already gone leaves
                                // the dictionaries unchanged.
                                int nItemDeleted = command.ExecuteNonQuery();
                                if (nItemDeleted > 0)
                                {
                                    // The DeletedFile hash is computed from the normalised path
                                    // produced by FixNetworkPathPath. It is not the table key
                                    // computed from the raw path.
                                    lsDeletedItems.Add(new DeletedFile(vi.m_sItemFullPath, HashGenerator.sComputeHashForString(FixNetworkPathPath(vi.m_sItemFullPath)).ToString(),
                                                            vi.m_llSize, vi.m_llSize, "", 0, vi.m_ModDate.ToFileTimeUtc(), vi.m_flags));
                                    lsDeletedHashes.Add(hashValue);
                                }
                            }
                        }
                    }
                }
                }

                // Removal waits until after the loop, because removing a key from a Dictionary
                // while its Keys are being enumerated would throw.
                foreach (ulong ulDeletedHash in lsDeletedHashes)
                {
                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        m_dicBackedUpSnapshotPrev.Remove(ulDeletedHash);
                    }
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(ulDeletedHash);
                    }
                }
                return lsDeletedItems;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
                return null;
            }
        }
        /// <summary>
        /// Applies each file rename in turn. Any exception is logged and stops the remaining
        /// renames in the list.
        /// </summary>
        public override void HandleRenamedItems(List<RenamedPath> lsRenamedFiles)
        {
            try
            {
                foreach (RenamedPath p_lsItem in lsRenamedFiles)
                {
                    // false selects the single-file branch, so every entry in the list must be a
                    // full file path.
                    HandleRenamedItems(p_lsItem.sOldFilePath, p_lsItem.sNewFilePath, false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
            }
        }

        /// <summary>
        /// Moves the database rows and cache entries from old-path hashes to new-path hashes. This
        /// is done for one file, or for every cached file under a renamed folder.
        /// </summary>
        public override void HandleRenamedItems(string sOldPath, string sNewPath, bool bFolderRename)
        {
            if (!bFolderRename)
            {
                ulong ulOldPathHashValue = HashGenerator.sComputeHashForString(sOldPath);
                ulong ulNewPathHashValue = HashGenerator.sComputeHashForString(sNewPath);

                //input should be full path
                VersioningInfo p_vi = new VersioningInfo();
                // Only a path that is already cached is renamed. An unknown old path is just
                // logged, and nothing else is touched.
                if (m_dicCachedDBRecords.TryGetValue(ulOldPathHashValue, out p_vi))
                {
                    vUpdateRenameFileOnDB(ulOldPathHashValue.ToString(), ulNewPathHashValue.ToString(), sNewPath);
                    //update in-memory dictionary
                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        m_dicBackedUpSnapshotPrev.Remove(ulOldPathHashValue);
                    }
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(ulOldPathHashValue);
                    }
                    p_vi.m_sItemFullPath = sNewPath;
                    lock (m_dicCachedDBRecords)
                    {
                        // Dictionary.Add throws if the new hash is already cached. The row and the
                        // old key have already been changed at that point, and the exception goes
                        // to the caller.
                        m_dicCachedDBRecords.Add(ulNewPathHashValue, p_vi);
                    }
                }
                else
                {
                    // old path does not exists in serialized dictionary
                    // this path should be file path
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems : Old File Path does not exists on Serialized Dictionary" + sOldPath, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);

                    return;
                }
            }
            else
            {
                //for renaming folders, needs better performance
                List<ulong> lstFilesToBeRemoved = new List<ulong>();
                // Collects the new entries separately, so that the cache itself is not changed
                // while it is being scanned. The capacity of 10000 only pre-sizes the dictionary.
                Dictionary<ulong, VersioningInfo> dAddToSnap = new Dictionary<ulong, VersioningInfo>(10000);
                //get snapshot
                Dictionary<ulong, VersioningInfo> dSnapShot;
                lock (m_dicCachedDBRecords)
                {
                    // Works on a copy taken under the lock. The scan then does not hold the cache
                    // lock, and later changes cannot break the enumeration.
                    dSnapShot = new Dictionary<ulong, VersioningInfo>(m_dicCachedDBRecords);
                }
                foreach (VersioningInfo ofi in dSnapShot.Values)
                {
                    string sNewFullPath = String.Empty;
                    // Matches files under the old folder by case-insensitive prefix plus a
                    // separator at the boundary. With sOldPath "C:\a", "C:\a\b\f.txt" matches
                    // because character 4 is '\'. "C:\ab\f.txt" does not, because character 4 is
                    // 'b', unless sOldPath itself ends with a separator.
                    if (String.Compare(Directory.GetParent(ofi.m_sItemFullPath).FullName, 0,
                                 sOldPath, 0, sOldPath.Length, true) == 0 &&
                        ofi.m_sItemFullPath.Length > sOldPath.Length &&
                        (ofi.m_sItemFullPath[sOldPath.Length] == '\\' || ofi.m_sItemFullPath[sOldPath.Length] == Path.DirectorySeparatorChar ||
                         sOldPath.EndsWith("\\") || sOldPath.EndsWith(Path.DirectorySeparatorChar.ToString())))
                    {
                        // rename path    
                        string sRemainingPath = ofi.m_sItemFullPath.Remove(0, sOldPath.Length).TrimStart('\\', Path.DirectorySeparatorChar);
                        // Continuing the example: the prefix is stripped, leaving "b\f.txt" once
                        // the leading separators are trimmed. With sNewPath "D:\x", this combines
                        // to "D:\x\b\f.txt".
                        sNewFullPath = Path.Combine(sNewPath, sRemainingPath);

                        ulong ulOldPathHashValue = HashGenerator.sComputeHashForString(ofi.m_sItemFullPath);
                        ulong ulNewPathHashValue = HashGenerator.sComputeHashForString(sNewFullPath);

                        // Each file's row is updated right away, while the cache changes wait
                        // until the scan has finished.
                        vUpdateRenameFileOnDB(ulOldPathHashValue.ToString(), ulNewPathHashValue.ToString(), sNewFullPath);
                        //update in-memory dictionary
                        lock (m_dicBackedUpSnapshotPrev)
                        {
                            m_dicBackedUpSnapshotPrev.Remove(ulOldPathHashValue);
                        }
                        // Old keys are queued and removed after the scan. Only the
                        // previous-snapshot entry is dropped immediately, because the loop is not
                        // iterating over that dictionary.
                        lstFilesToBeRemoved.Add(ulOldPathHashValue);

                        VersioningInfo p_vi = new VersioningInfo();
                        p_vi.m_sItemFullPath = sNewFullPath;
                        p_vi.m_ModDate = ofi.m_ModDate;
                        p_vi.m_llSize = ofi.m_llSize;
                        p_vi.m_flags = ofi.m_flags;
                        dAddToSnap.Add(ulNewPathHashValue, p_vi);
                    }
                }

                // Old keys are removed before the new ones are added. A file whose new hash equals
                // another file's old hash is therefore freed first.
                foreach (ulong s in lstFilesToBeRemoved)
                {
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(s);
                    }
                }
                // Uses Add, so a new hash that is already cached makes this throw partway through
                // the batch.
                foreach (ulong d in dAddToSnap.Keys)
                {
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Add(d, dAddToSnap[d]);
                    }
                }
            }
        }
        /// <summary>
        /// Rewrites a row's path and primary key in place. If no row has the old hash, the
        /// statement changes nothing.
        /// </summary>
        private void vUpdateRenameFileOnDB(string sOldPathHash, string sNewPathHash, string sNewNamepath)
        {
            SQLiteCommand dbCommand = new SQLiteCommand(
                String.Format("UPDATE {0} SET ItemPath = @ItemPath , hash = @Newhash  where hash = @hash", s_sSnapshotTableName), m_dbConn);
            dbCommand.Parameters.AddWithValue("@hash", sOldPathHash);
            dbCommand.Parameters.AddWithValue("@ItemPath", sNewNamepath);
            dbCommand.Parameters.AddWithValue("@Newhash", sNewPathHash);
            dbCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Deletes the rows for a list of paths inside one explicit transaction, and drops the
        /// matching entries from both dictionaries.
        /// </summary>
        public override void RemoveMultiItems(List<string> Paths)
        {
            bool bDoRollback = false;
            try
            {
                // BEGIN and END are sent as plain statements. Every delete in the loop then joins
                // one transaction instead of committing one at a time.
                SQLiteCommand dbCommand = new SQLiteCommand("BEGIN", m_dbConn);
                dbCommand.ExecuteNonQuery();
                dbCommand.Dispose();
                // Records that BEGIN succeeded. Only then does the error path try to close the
                // transaction.
                bDoRollback = true;

                // Create the command...
                dbCommand = new SQLiteCommand(
                  String.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), m_dbConn);
                // One prepared DELETE is reused, and only the parameter value changes per path.
                SQLiteParameter param = dbCommand.CreateParameter();
                param.ParameterName = "@hash";   // Named parameter
                dbCommand.Parameters.Add(param);

                ulong ulPathHash;
                foreach (string path in Paths)
                {
                    ulPathHash = HashGenerator.sComputeHashForString(path); ;

                    // Set the parameter value and execute the command.
                    param.Value = ulPathHash.ToString();
                    // A path with no row deletes nothing and raises no error. The dictionary
                    // removals that follow also tolerate missing keys.
                    dbCommand.ExecuteNonQuery();
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(ulPathHash);
                    }

                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        if (m_dicBackedUpSnapshotPrev.ContainsKey(ulPathHash))
                            m_dicBackedUpSnapshotPrev.Remove(ulPathHash);
                    }
                }
                dbCommand.Dispose();

                // In SQLite, END is a synonym for COMMIT.
                dbCommand = new SQLiteCommand("END", m_dbConn);
                dbCommand.ExecuteNonQuery();
                dbCommand.Dispose();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
                // On failure the open transaction is closed with END as well, so the connection is
                // not left in an open transaction. A failure there is only logged.
                if (bDoRollback)
                {
                    try
                    {
                        SQLiteCommand dbCommand = new SQLiteCommand("END", m_dbConn);
                        dbCommand.ExecuteNonQuery();
                        dbCommand.Dispose();
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes one cached path's row and returns its DeletedFile. This happens when the file is
        /// gone from disk, or unconditionally when bRemove is true. It returns null when the path
        /// is not cached, the file still exists without bRemove, or an error occurs.
        /// </summary>
        public override DeletedFile HandleDeletedItems(string sPath, bool bRemove)
        {
            DeletedFile p_lsDeletedItems = new DeletedFile();
            ulong hashValue = HashGenerator.sComputeHashForString(sPath);
            VersioningInfo p_vi = new VersioningInfo();
            // Only cached paths are handled. A path that exists only in the table returns null and
            // keeps its row.
            if (m_dicCachedDBRecords.TryGetValue(hashValue, out p_vi))
            {
                try
                {
                    // The existence check uses the cached full path, not sPath. bRemove skips the
                    // check, so a file that still exists can be removed.
                    if (!File.Exists(p_vi.m_sItemFullPath) || bRemove)  //for special case BlockLevelBackup Files!
                    {
                        SQLiteCommand command = new SQLiteCommand(
                            String.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), m_dbConn);
                        command.Parameters.AddWithValue("@hash", hashValue.ToString());
                        command.ExecuteNonQuery();

                        // Like the bulk handler, the reported hash is taken from the normalised
                        // path, while the row was deleted by the raw-path hash.
                        p_lsDeletedItems.sPathHash = HashGenerator.sComputeHashForString(FixNetworkPathPath(sPath)).ToString();
                        p_lsDeletedItems.sFilePath = hashValue.ToString();
                        p_lsDeletedItems.lFileCost = 0;
                        p_lsDeletedItems.lCompressedSize = p_vi.m_llSize;
                        p_lsDeletedItems.lUnCompressedSize = p_vi.m_llSize;
                        p_lsDeletedItems.lModificationDate = p_vi.m_ModDate.ToFileTimeUtc();
                        // This final assignment leaves sFilePath holding the cached full path.
                        p_lsDeletedItems.sFilePath = p_vi.m_sItemFullPath;
                        p_lsDeletedItems.lFileFLags = p_vi.m_flags;

                        // remove path from in-memory dictionaries
                        lock (m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(hashValue);
                        }
                        lock (m_dicBackedUpSnapshotPrev)
                        {
                            if (m_dicBackedUpSnapshotPrev.ContainsKey(hashValue))
                                m_dicBackedUpSnapshotPrev.Remove(hashValue);
                        }
                        // Returned only after the row and both dictionary entries have been
                        // removed.
                        return p_lsDeletedItems;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, JalteTra.LogActionStatus.R_FAILURE, JalteTra.LogActionType.F_LOGTOFILE);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Turns a path into a slash form for hashing. "\\server\share\a.txt" becomes
        /// "NETWORK/server/share/a.txt", and "C:\dir\f.txt" becomes "C/dir/f.txt".
        /// </summary>
        private string FixNetworkPathPath(string path)
        {
            return (path.Replace(@"\\", "NETWORK/").Replace(@"//", "NETWORK/").Replace(@"\", "/").Replace(":", ""));
        }

        /// <summary>
        /// Gate for manually watched files. It returns true when the file is not watched, was never
        /// stamped, or its watch interval has passed since the last stamp.
        /// </summary>
        public override bool bBackupManuallyWatchedFile(FileInfo oFileInfo)
        {
            if (DicManuallyWatchedFiles.ContainsKey(oFileInfo.FullName.ToLower()))
            {
                bool bIsInMinutes = false;
                //check the time to watch
                BackupInterval structNeededInterval;

                // An extension without a special rule (for example, one that is only on the forced
                // block-level list) falls back to a 24-hour interval.
                bool bSpecialException = DicSpecialRulesExetinsions.TryGetValue(oFileInfo.Extension, out structNeededInterval);
                if (!bSpecialException)
                {
                    structNeededInterval.enumIntervalDesc = IntervalDescription.Hours;
                    structNeededInterval.nInterval = 24;
                }
                if (structNeededInterval.enumIntervalDesc == IntervalDescription.Minutes)
                {
                    bIsInMinutes = true;
                }
                // MinValue is the "never backed up" marker set by IsBackupNeeded, so the first
                // backup of a watched file is allowed at once.
                if (DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()] == DateTime.MinValue)
                    return true;
                double dFileCanSyncWithin;
                if (bIsInMinutes)
                {
                    TimeSpan tSpan = DateTime.Now - DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()];
                    dFileCanSyncWithin = tSpan.TotalMinutes;
                }

                else
                    dFileCanSyncWithin = (DateTime.Now - DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()]).TotalHours;

                // Elapsed time is measured in the rule's unit. With the 24-hour default, a stamp
                // 30 hours old gives 30 >= 24, so the file can be backed up. A 15-minute rule with
                // only 10 minutes elapsed returns false.
                if (dFileCanSyncWithin >= structNeededInterval.nInterval)
                    return true;
                else
                    return false;
            }
            else
            {
                // Files that are not manually watched are never held back by this check.
                return true;
            }
        }
    }
}
