/*
 * Keeps restore progress in a SQLite file across five tables: per-file restore info, delta block
 * items, download chunks, finished items and pending ready items. The caller creates the schema
 * with CreateDB, opens one shared connection with ConnectDB, then calls InitWriters, which builds
 * one nested manager per table around that connection and opens a transaction. Each Insert method
 * upserts a row through its manager's prepared command and, once the managers' combined insert
 * count reaches MAX_COUNT_INSERT, commits and opens a fresh transaction. The Read methods scan one
 * table each and hand every row to the matching public callback, and DisconnectDB or the finalizer
 * commits anything still pending before closing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SQLite;

using JalteTra;

using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using static Dalvonia.RestoreWorkers;

using LanreNor;

// Database legand: [GENRAL_FILE_INFO][DELTA_ITEMS][FINISHED_ITEMS][LAST_READY_ITEMS]
namespace Dalvonia.RestoreManager
{
    /// <summary>
    /// SQLite manager for Restore Data, which currently just include restoredFilesInfo, deltaItemInfo, ...
    /// </summary>
    public class CSDBManager
    {
        #region Public Callbacks
        /// <summary>
        /// Receives one ChunkItems row. Unlike the other callbacks it has no success flag, so a row
        /// that failed part-way through conversion arrives through this same signature with only
        /// the fields read before the failure.
        /// </summary>
        public delegate void ReadChunksItemsCallback(ulong fileID, ulong offsetID, RestoreChunkInfo item); //fileId, OffestId, RestoreChunkInfo
        /// <summary>
        /// Called once per DeltaItems row; deltaKey is the stored BlockItemID, which
        /// InsertDeltaInfo derives from the source key rather than taking from the caller.
        /// </summary>
        public delegate void ReadDeltaItemCallback(ulong sourceKey, ulong deltaKey, bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess); // SourceID, DeltaID, bHasBlock, bIsLinkedRestored, bIsAnyItemFinished, Is Item built successfully?
        /// <summary>
        /// Called once per RestoreFileInfo row; with bSuccess false the item may be only partly
        /// filled.
        /// </summary>
        public delegate void ReadFileInfoCallback(ulong key, RestoreFileInfoItem item, bool bSuccess);// fileKey, FileInfoItem, Is Item built successfully?
        /// <summary>
        /// The finished item carries its table key in ItemPathHash, so no separate key argument is
        /// passed.
        /// </summary>
        public delegate void ReadFinishedItemCallback(FinishedItems item, bool bSuccess); // Finished item, Is Item built successfully?
        /// <summary>
        /// Receives keys of LastReadyItems rows whose Confirmed column is 0; rows marked confirmed
        /// by RemoveCSReadyItem never reach it.
        /// </summary>
        public delegate void ReadyLastReadyItemsCallback(ulong key, bool bSuccess); // Items to check, Is Item built successfully?

        /// <summary>
        /// Each callback must be assigned before its Read method runs. It is invoked inside the
        /// row's own try block, so an exception thrown by the callback is logged like a conversion
        /// error and, for a nonzero key, leads to a second call with bSuccess false.
        /// </summary>
        public ReadFileInfoCallback FInfoCallback = null;
        public ReadDeltaItemCallback DeltaInfCbk = null;
        public ReadChunksItemsCallback ChunksInfCbk = null;
        public ReadFinishedItemCallback FinishedInfoCbk = null;
        public ReadyLastReadyItemsCallback LastReadyItemsCbk = null;

        #endregion

        #region Constructor / Destructor
        /// <summary>
        /// Only stores the path; no file or connection is touched until CreateDB or ConnectDB is
        /// called.
        /// </summary>
        public CSDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Finalizer: commits rows inserted since the last commit without opening a new
        /// transaction, then closes the connection. Any exception is swallowed so that nothing
        /// escapes the finalizer thread.
        /// </summary>
        ~CSDBManager()
        {
            try
            {
                // Commit pending transactions
                if (GetQueryCounts() > 0)
                {
                    // False here keeps the connection out of a new transaction just before it is
                    // closed.
                    ForceCommitTransactions(false);
                }

                // Close DB connection
                DisconnectDB();
            }
            catch (Exception)
            {

            }

        }
        #endregion

        #region Readers / Writers

        #region Create / Open / Close SQL connection

        /// <summary>
        /// Creates the five tables on a short-lived connection of its own, separate from
        /// _connection, and closes it again. Returns false for a null or empty path or any SQLite
        /// failure, which is logged. IF NOT EXISTS lets it run against an existing restore database
        /// without touching stored rows or altering existing table layouts.
        /// </summary>
        public bool CreateDB()
        {
            lock (_lockObj)
            {
                if(string.IsNullOrEmpty(_dbPath))
                    return false;

                // Set only after Open succeeds, so the failure path below closes the connection
                // only when it was actually opened.
                var connDestroyed = false;
                var builder = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
                var conn = new SQLiteConnection(builder.ConnectionString);

                try
                {
                    conn.Open();
                    connDestroyed = true;

                    // Create restoreFileInfo table
                    var createtableCmd = new SQLiteCommand(conn)
                    {
                        CommandText = @"CREATE TABLE IF NOT EXISTS RestoreFileInfo (fileID INTEGER PRIMARY KEY,
                                                                                    RemotePath TEXT,
                                                                                    DownloadURL TEXT,
                                                                                    CSFileID INTEGER,
                                                                                    FileSizeFlat INTEGER,
                                                                                    FileSizeComp INTEGER,
                                                                                    FillSize INTEGER,
                                                                                    Attributes INTEGER,
                                                                                    ModificationDate INTEGER,
                                                                                    Flags INTEGER,
                                                                                    Finished INTEGER,
                                                                                    UseLongPath INTEGER,
                                                                                    IsRanged INTEGER);"
                    };
                    // Column order here is the positional order the FileInfoManager INSERT relies
                    // on, because its VALUES list names no columns; adding or moving a column
                    // means changing both places together.
                    createtableCmd.ExecuteNonQuery();

                    // Create DeltaItem table
                    createtableCmd.CommandText = @"CREATE TABLE IF NOT EXISTS DeltaItems (BlockSourceID INTEGER PRIMARY KEY,
                                                                                          BlockItemID INTEGER,
                                                                                          HasBlock INTEGER,
                                                                                          IsLinkedRestored INTEGER,
                                                                                          IsAnyItemFinished INTEGER);";
                    // BlockSourceID is the primary key, so a second insert for the same source key
                    // replaces the earlier row instead of adding another.
                    createtableCmd.ExecuteNonQuery();

                    // Create ChunkItems table
                    createtableCmd.CommandText = @"CREATE TABLE IF NOT EXISTS ChunkItems (OffsetID INTEGER PRIMARY KEY,
                                                                                          FileID INTEGER,
                                                                                          RangeStart INTEGER,
                                                                                          RangeEnd INTEGER,
                                                                                          DownloadURL TEXT,
                                                                                          Finished INTEGER);";
                    // Rows are keyed by OffsetID alone, so INSERT OR REPLACE with an offset ID
                    // already present overwrites that row even when its FileID differs.
                    createtableCmd.ExecuteNonQuery();
                    
                    // Create Finished Items table
                    createtableCmd.CommandText = @"CREATE TABLE IF NOT EXISTS FinishedItems (FileId INTEGER PRIMARY KEY,
                                                                                             Path TEXT,
                                                                                             IsSuccess INTEGER,
                                                                                             FailErr INTEGER);";
                    // FileId holds the key passed to InsertFinishedItemInfo; ReadFinishedItems
                    // returns it as the item's ItemPathHash.
                    createtableCmd.ExecuteNonQuery();

                    // Create Last Ready Items table
                    createtableCmd.CommandText = @"CREATE TABLE IF NOT EXISTS LastReadyItems (FileID INTEGER PRIMARY KEY,
                                                                                              Confirmed INTEGER);";
                    // Confirmed is 0 for items added by InsertCSReadyItem and 1 after
                    // RemoveCSReadyItem; no code here deletes rows from this table.
                    createtableCmd.ExecuteNonQuery();
                    // Close connection                
                    conn.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    // The failure is logged and the method falls through to close the connection
                    // and return false.
                    CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, LogActionStatus.Failure, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
                }

                if (connDestroyed)
                    conn.Close();
                return false;
            }
        }

        /// <summary>
        /// Establish DB connection
        /// </summary>
        /// <returns></returns>
        public bool ConnectDB()
        {
            // Opens the shared connection used by every manager and Read method; any exception
            // becomes a false return. It must run before InitWriters, because each manager
            // captures _connection when it is constructed.
            lock (_lockObj)
            {
                try
                {
                    var builder = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
                    _connection = new SQLiteConnection(builder.ConnectionString);
                    _connection.Open();
                }
                catch
                {
                    return false;
                }
                return true;
            }

        }

        /// <summary>
        /// Initialize reader and wirter components
        /// </summary>
        /// <returns></returns>
        public bool InitWriters()
        {
            lock (_lockObj)
            {
                // Each manager prepares its INSERT command against the current _connection. If
                // that is null, no command is prepared and every insert through that manager fails
                // inside its try and returns false.
                _fileInfoManager = new FileInfoManager(_connection);
                _deltaInfoManager = new DeltaInfoManager(_connection);
                _finishedManager = new FinishedItemsManager(_connection);
                _csReadyManager = new LastCSReadyItemsManager(_connection);
                _chunksManager = new ChunksManager(_connection);

                // Reset query counts
                ResetQueryCounts();
            }

            // Opens the first batch transaction; inserts then accumulate in it until
            // ForceCommitTransactions ends it. The lock is released before this call and
            // BeginTransaction takes it again itself.
            return BeginTransaction();
        }

        /// <summary>
        /// Disonnect SQLite connection
        /// </summary>
        /// <returns></returns>
        public bool DisconnectDB()
        {
            // Commits rows pending in the open transaction without starting another one, then
            // closes _connection. Returns false if either step throws; the connection field is
            // closed but left set.
            try
            {
                // Flush pending transactions
                if (GetQueryCounts() > 0)
                {
                    // Skipped when no insert has happened since the last commit, so an empty
                    // transaction is simply abandoned by closing.
                    ForceCommitTransactions(false);
                }

                // Disconnect
                lock (_lockObj)
                {
                    // A null connection, as when ConnectDB never ran, is skipped and the method
                    // still returns true.
                    if (_connection != null) { _connection.Close(); }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion

        #region SQL transaction management

        /// <summary>
        /// Begin new SQLite transaction
        /// </summary>
        /// <returns></returns>
        public bool BeginTransaction()
        {
            // Sends a plain BEGIN, which opens a deferred transaction. SQLite refuses BEGIN while
            // a transaction is already open on the connection, and that error surfaces here as a
            // false return.
            lock (_lockObj)
            {
                try
                {
                    // Execute SQL command
                    var cmd = new SQLiteCommand("BEGIN", _connection);
                    // Runs on _connection; before ConnectDB this throws and the method returns
                    // false.
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// End the current SQLite transaction
        /// </summary>
        /// <returns></returns>
        public bool EndTransaction()
        {
            lock (_lockObj)
            {
                try
                {
                    // Execute SQL command
                    var cmd = new SQLiteCommand("END", _connection);
                    // END is SQLite's synonym for COMMIT. Counts are reset only after the commit
                    // succeeds, so after a failed commit they stay high and the next successful
                    // insert triggers another commit attempt.
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();

                    // Reset query counts
                    ResetQueryCounts();
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Force to commit pending SQLite transactions
        /// </summary>
        /// <param name="bStartNew">Start new SQLite transaction after committig the existing ones</param>
        public void ForceCommitTransactions(bool bStartNew = true)
        {
            // Does nothing when no insert has run since the last reset, so the open transaction is
            // kept rather than cycled.
            if (GetQueryCounts() > 0)
            {
                EndTransaction();
                // With false, as from DisconnectDB and the finalizer, no new transaction follows
                // and the connection is left in SQLite's autocommit mode.
                if (bStartNew)
                    BeginTransaction();
            }
        }

        /// <summary>
        /// Sums inserts across the managers that exist; a null manager counts as zero. Example: 120
        /// file rows, 80 delta rows and 50 chunk rows give 250, which reaches MAX_COUNT_INSERT.
        /// </summary>
        private int GetQueryCounts()
        {
            var ret = 0;
            if (_fileInfoManager != null)
                ret += _fileInfoManager.QueryCount;
            if (_deltaInfoManager != null)
                ret += _deltaInfoManager.QueryCount;
            if (_finishedManager != null)
                ret += _finishedManager.QueryCount;
            if (_csReadyManager != null)
                ret += _csReadyManager.QueryCount;
            if (_chunksManager != null)
                ret += _chunksManager.QueryCount;

            return ret;
        }

        /// <summary>
        /// Called after each successful commit and when InitWriters rebuilds the managers, so the
        /// counts track only inserts since the last commit.
        /// </summary>
        private void ResetQueryCounts()
        {
            if (_fileInfoManager != null)
                _fileInfoManager.ResetCount();
            if (_deltaInfoManager != null)
                _deltaInfoManager.ResetCount();
            if (_finishedManager != null)
                _finishedManager.ResetCount();
            if (_csReadyManager != null)
                _csReadyManager.ResetCount();
            if (_chunksManager != null)
                _chunksManager.ResetCount();
        }
        #endregion

        #region Insert Items

        /// <summary>
        /// Insert new Item in DB
        /// </summary>
        /// <param name="key"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool InsertFileInfo(ulong key, RestoreFileInfoItem item)
        {
            // The insert runs under the lock, but the threshold check and commit run after it is
            // released; the transaction methods take the lock again on their own.
            var set = false;
            lock (_lockObj)
            {
                // Lazily creates the manager when InitWriters has not run; this does not begin a
                // transaction, so such inserts run in whatever transaction state the connection is
                // in.
                if (_fileInfoManager == null) _fileInfoManager = new FileInfoManager(_connection);
                set = _fileInfoManager.InsertFileInfo(key, item);
            }

            // Only a successful insert can trigger a commit. Example: counts total 249, this
            // insert makes 250, so the batch is committed, counts drop to 0 and a new transaction
            // is opened.
            if (set && GetQueryCounts() >= MAX_COUNT_INSERT)
                ForceCommitTransactions();

            return set;
        }

        /// <summary>
        /// Same lock, insert and threshold pattern as InsertFileInfo, for DeltaItems.
        /// </summary>
        public bool InsertDeltaInfo(ulong key, DeltaItem item)
        {
            var set = false;
            lock (_lockObj)
            {
                if (_deltaInfoManager == null) _deltaInfoManager = new DeltaInfoManager(_connection);
                // The manager computes the BlockItemID column from key itself; only the item's
                // three flags come from item.
                set = _deltaInfoManager.InsertDeltaItem(key, item);
            }

            if (set && GetQueryCounts() >= MAX_COUNT_INSERT)
                ForceCommitTransactions();

            return set;
        }

        /// <summary>
        /// Same pattern for FinishedItems.
        /// </summary>
        public bool InsertFinishedItemInfo(ulong key, FinishedItems item)
        {
            var set = false;
            lock (_lockObj)
            {
                if (_finishedManager == null) _finishedManager = new FinishedItemsManager(_connection);
                // key becomes the FileId primary key, so inserting the same key again replaces
                // that finished record.
                set = _finishedManager.InsertFinishedItem(key, item);
            }

            if (set && GetQueryCounts() >= MAX_COUNT_INSERT)
                ForceCommitTransactions();

            return set;
        }
        
        /// <summary>
        /// Same pattern for LastReadyItems.
        /// </summary>
        public bool InsertCSReadyItem(ulong key)
        {
            var set = false;
            lock (_lockObj)
            {
                if (_csReadyManager == null) _csReadyManager = new LastCSReadyItemsManager(_connection);
                // Adds the key as unconfirmed (Confirmed 0), which makes it visible to
                // ReadLastReadyItems; an existing row for the key is replaced and reset to
                // unconfirmed.
                set = _csReadyManager.InsertCSReadyItem(key, false); // Not confirmed
            }

            if (set && GetQueryCounts() >= MAX_COUNT_INSERT)
                ForceCommitTransactions();

            return set;
        }

        /// <summary>
        /// Same pattern for ChunkItems; offsetID is the table's sole primary key.
        /// </summary>
        public bool InsertChunkItem(ulong fileID, ulong offsetID, RestoreChunkInfo info)
        {
            var set = false;
            lock (_lockObj)
            {
                if (_chunksManager == null) _chunksManager = new ChunksManager(_connection);
                set = _chunksManager.InserChunkItem(fileID, offsetID, info);
            }

            if (set && GetQueryCounts() >= MAX_COUNT_INSERT)
                ForceCommitTransactions();

            return set;
        }
        #endregion

        #region Remove Items

       
        /// <summary>
        /// Does not delete: it upserts the key with Confirmed 1, which hides it from the Confirmed
        /// = 0 filter in ReadLastReadyItems. A key never inserted before is still written, already
        /// marked confirmed. Counts toward the batch threshold like any insert.
        /// </summary>
        public bool RemoveCSReadyItem(ulong key)
        {
            var set = false;
            lock (_lockObj)
            {
                if (_csReadyManager == null) _csReadyManager = new LastCSReadyItemsManager(_connection, true);
                set = _csReadyManager.InsertCSReadyItem(key, true); // Confirmed
            }

            if (set && GetQueryCounts() >= MAX_COUNT_INSERT)
                ForceCommitTransactions();

            return set;
        }
        #endregion

        #region Read Table Lines
        /// <summary>
        /// Reads every RestoreFileInfo row and hands each to FInfoCallback. A row that fails to
        /// convert is logged and, if its fileID was already read as nonzero, reported with bSuccess
        /// false and a partly filled item; the loop then moves to the next row. Returns false when
        /// the connection is null or the query or loop throws outside a row's own handler.
        /// </summary>
        public bool ReadFileInfo()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader reader = null;
            try
            {
                // execute query
                command = new SQLiteCommand("SELECT * FROM restorefileinfo", _connection);
                // Columns are looked up by name with GetOrdinal, so the column order of SELECT *
                // does not matter to the reading code.
                reader = command.ExecuteReader();

                if (reader == null)
                {
                    // failed
                    CoreStaticMembers.ologger.LogError("Failed executing restorefileinfo read query");
                    return false;
                }

                // Start reading
                while (reader.Read())
                {
                    var tempItem = new RestoreFileInfoItem(false);
                    ulong tempKey = 0;
                    try
                    {
                        // Stored INTEGERs are signed 64-bit; the cast back to ulong restores keys
                        // above long.MaxValue that the writer stored as negative numbers, for
                        // example -1 back to 18446744073709551615.
                        tempKey = (ulong)reader.GetInt64(reader.GetOrdinal("fileID"));
                        // GetString throws on a NULL column; the writers substitute an empty
                        // string for a null path or URL, so their rows hold no NULL text.
                        tempItem.FilePath = reader.GetString(reader.GetOrdinal("RemotePath"));
                        tempItem.DownloadURL = reader.GetString(reader.GetOrdinal("DownloadURL"));
                        tempItem.CSFileID = (ulong)reader.GetInt64(reader.GetOrdinal("CSFileID"));
                        tempItem.FileSizeFlat = (ulong)reader.GetInt64(reader.GetOrdinal("FileSizeFlat"));
                        tempItem.FileSizeCompressed = (ulong)reader.GetInt64(reader.GetOrdinal("FileSizeComp"));
                        tempItem.FileAttributes = reader.GetInt32(reader.GetOrdinal("Attributes"));
                        // ModificationDate holds a Windows file time, 100-nanosecond ticks since
                        // 1601 UTC, written by ToFileTime; FromFileTimeUtc returns it as a UTC
                        // DateTime whatever Kind the original value had.
                        tempItem.ModDate = DateTime.FromFileTimeUtc(reader.GetInt64(reader.GetOrdinal("ModificationDate")));
                        // Flags were stored as the enum's int value widened to long; GetInt32
                        // reads it back as int before the enum cast.
                        tempItem.Flags = (FileFlags.FlagsNumbers)reader.GetInt32(reader.GetOrdinal("Flags"));
                        // Flag columns are written as 1 or 0; any value above zero is read as
                        // true.
                        tempItem.IsRestoreSuccess = (reader.GetInt32(reader.GetOrdinal("Finished")) > 0) ? true : false;
                        tempItem.UseLongPathAsDest = (reader.GetInt32(reader.GetOrdinal("UseLongPath")) > 0) ? true : false;
                        tempItem.IsRangedFile = (reader.GetInt32(reader.GetOrdinal("IsRanged")) > 0) ? true : false;
                        tempItem.FillSize = (ulong)reader.GetInt64(reader.GetOrdinal("FillSize"));

                        // Invoke call back function
                        // CallBack(ulong key, RestoreFileInfoItem item, bool bSuccess)
                        FInfoCallback(tempKey, tempItem, true);

                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading fileinfo");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);                                                                        

                        // A failure before fileID is read leaves tempKey at 0, so that row
                        // produces no callback at all; a row whose stored key is 0 is likewise
                        // silent on failure.
                        if (tempKey > 0)
                            FInfoCallback(tempKey, tempItem, false);
                    }
                    
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from restorefileinfo table");
                CoreStaticMembers.ologger.LogException("Exception message: ",ex);
                // Reached when the query fails or a callback invoked from the row handler throws
                // again; rows already delivered stay delivered.
                return false;
            }
            finally
            {
                // Reader is disposed before its command on every path, including the early return
                // when ExecuteReader gives null.
                if (reader != null) { reader.Dispose(); }
                if (command != null) { command.Dispose(); }
            }
            return true;
        }

        /// <summary>
        /// Same pattern as ReadFileInfo over DeltaItems: one DeltaInfCbk call per row, and a
        /// false-flagged call for a failed row whose source key was read as nonzero.
        /// </summary>
        public bool ReadDeltaItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader reader = null;
            try
            {
                // execute query
                command = new SQLiteCommand("SELECT * FROM deltaitems", _connection);
                reader = command.ExecuteReader();

                if (reader == null)
                {
                    // failed
                    CoreStaticMembers.ologger.LogError("Failed executing deltaitems read query");
                    return false;
                }

                // Start reading
                while (reader.Read())
                {
                    ulong tempSourceKey = 0;
                    ulong tempDeltaKey = 0;
                    bool bTempHasBlock = false;
                    bool bIsLinkedRestored = false;
                    bool bIsAnyItemFinished = false;
                    try
                    {
                        tempSourceKey = (ulong)reader.GetInt64(reader.GetOrdinal("BlockSourceID"));
                        // BlockItemID is the hash InsertDeltaItem computed from the source key's
                        // decimal text, not a value the caller supplied.
                        tempDeltaKey = (ulong)reader.GetInt64(reader.GetOrdinal("BlockItemID"));
                        // These flags were bound from bools by the writer; any stored value above
                        // zero counts as true.
                        bTempHasBlock = (reader.GetInt32(reader.GetOrdinal("HasBlock")) > 0) ? true : false;
                        bIsLinkedRestored = (reader.GetInt32(reader.GetOrdinal("IsLinkedRestored")) > 0) ? true : false;
                        bIsAnyItemFinished = (reader.GetInt32(reader.GetOrdinal("IsAnyItemFinished")) > 0) ? true : false;

                        // Invoke call back function
                        // CallBack(ulong sourceKey, ulong deltaKey, bool bHasBlock, bool isLinkedRestored, bool bIsAnyItemFinished, bool bSuccess)
                        DeltaInfCbk(tempSourceKey, tempDeltaKey, bTempHasBlock, bIsLinkedRestored, bIsAnyItemFinished, true);

                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading deltaitems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                        if (tempSourceKey > 0)
                            DeltaInfCbk(tempSourceKey, tempDeltaKey, bTempHasBlock, bIsLinkedRestored, bIsAnyItemFinished, false);
                    }

                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from deltaitems table");
                CoreStaticMembers.ologger.LogException("Exception message: ",ex);
                return false;
            }
            finally
            {
                if (reader != null) { reader.Dispose(); }
                if (command != null) { command.Dispose(); }
            }
            return true;
        }
        
        /// <summary>
        /// Reads every ChunkItems row into ChunksInfCbk. Because that callback has no success flag,
        /// a row that fails part-way is still passed to it with the fields read so far, provided
        /// its FileID was nonzero.
        /// </summary>
        public bool ReadChunksItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader reader = null;
            try
            {
                // execute query
                command = new SQLiteCommand("SELECT * FROM ChunkItems", _connection);
                reader = command.ExecuteReader();

                if (reader == null)
                {
                    // failed
                    CoreStaticMembers.ologger.LogError("Failed executing ChunkItems read query");
                    return false;
                }

                // Start reading
                while (reader.Read())
                {
                    // Fresh locals per row, so a failed row never carries values over from the
                    // previous one.
                    ulong fileID = 0;
                    ulong offsetID = 0;
                    RestoreChunkInfo tempInfo = new RestoreChunkInfo();
                    try
                    {
                        fileID = (ulong)reader.GetInt64(reader.GetOrdinal("FileID"));
                        offsetID = (ulong)reader.GetInt64(reader.GetOrdinal("offsetID"));
                        tempInfo.RangeStart = (ulong)reader.GetInt64(reader.GetOrdinal("RangeStart"));
                        tempInfo.RangeEnd = (ulong)reader.GetInt64(reader.GetOrdinal("RangeEnd"));
                        tempInfo.DownloadURL = reader.GetString(reader.GetOrdinal("DownloadURL"));
                        tempInfo.IsFinished = (reader.GetInt32(reader.GetOrdinal("Finished")) > 0) ? true : false;

                        // Invoke call back function
                        // void (UInt64 fileID, UInt64 offsetID, RestoreChunkInfo RestoreChunkInfo)
                        ChunksInfCbk(fileID, offsetID, tempInfo);

                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading ChunkItems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                        if (fileID > 0)
                            ChunksInfCbk(fileID, offsetID, tempInfo);
                    }

                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from ChunkItems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                return false;
            }
            finally
            {
                if (reader != null) { reader.Dispose(); }
                if (command != null) { command.Dispose(); }
            }
            return true;
        }

        /// <summary>
        /// Reads every FinishedItems row into FinishedInfoCbk; the FileId column comes back as
        /// ItemPathHash, and a failed row is reported with bSuccess false when that hash was
        /// already read as nonzero.
        /// </summary>
        public bool ReadFinishedItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader reader = null;
            try
            {
                // execute query
                command = new SQLiteCommand("SELECT * FROM finisheditems", _connection);
                reader = command.ExecuteReader();

                if (reader == null)
                {
                    // failed
                    CoreStaticMembers.ologger.LogError("Failed executing finisheditems read query");
                    return false;
                }

                // Start reading
                while (reader.Read())
                {
                    // The hash is the first field set, so it is nonzero in the failure handler
                    // only when reading got past FileId.
                    var tempFinishedItem = new FinishedItems();
                    try
                    {
                        tempFinishedItem.ItemPathHash = (ulong)reader.GetInt64(reader.GetOrdinal("FileId"));
                        tempFinishedItem.ItemPath = reader.GetString(reader.GetOrdinal("Path"));
                        tempFinishedItem.IsSuccess = (reader.GetInt32(reader.GetOrdinal("IsSuccess")) > 0) ? true : false;
                        // FailErr holds the RestoreErrors value as an int; an int not defined in
                        // the enum still casts without error.
                        tempFinishedItem.ErrorCode = (RestoreErrors)reader.GetInt32(reader.GetOrdinal("FailErr"));

                        // Invoke call back function
                        // CallBack(FinishedItems item, bool bSuccess)
                        FinishedInfoCbk(tempFinishedItem, true);

                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading finisheditems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                        if (tempFinishedItem.ItemPathHash > 0)
                            FinishedInfoCbk(tempFinishedItem, false);
                    }

                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from finisheditems table");
                CoreStaticMembers.ologger.LogException("Exception message: ",ex);
                return false;
            }
            finally
            {
                if (reader != null) { reader.Dispose(); }
                if (command != null) { command.Dispose(); }
            }
            return true;
        }

        /// <summary>
        /// Returns only unconfirmed ready items; keys passed to RemoveCSReadyItem have Confirmed 1
        /// and are skipped by the WHERE clause.
        /// </summary>
        public bool ReadLastReadyItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader reader = null;
            try
            {
                // execute query
                command = new SQLiteCommand("SELECT * FROM lastreadyitems WHERE Confirmed = 0;", _connection);
                // A row with an unreadable FileId leaves tempKey at 0 and is logged without a
                // callback.
                reader = command.ExecuteReader();

                if (reader == null)
                {
                    // failed
                    CoreStaticMembers.ologger.LogError("Failed executing lastreadyitems read query");
                    return false;
                }

                // Start reading
                while (reader.Read())
                {
                    ulong tempKey = 0;
                    try
                    {
                        tempKey = (ulong)reader.GetInt64(reader.GetOrdinal("FileId"));

                        // Invoke call back function
                        // CallBack(ulong key, bool bSuccess)
                        LastReadyItemsCbk(tempKey, true);

                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading lastreadyitems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                        if (tempKey > 0)
                            LastReadyItemsCbk(tempKey, false);
                    }

                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from lastreadyitems table");
                CoreStaticMembers.ologger.LogException("Exception message: ",ex);
                return false;
            }
            finally
            {
                if (reader != null) { reader.Dispose(); }
                if (command != null) { command.Dispose(); }
            }
            return true;
        }
        #endregion

        #endregion

        #region Private Objects

        #region Private Classes
        /// <summary>
        /// Owns one prepared INSERT OR REPLACE for ChunkItems whose parameters are overwritten on
        /// each call, and counts successful executions for the outer batch-commit logic. The other
        /// four managers follow this same pattern for their own tables.
        /// </summary>
        private class ChunksManager
        {
            #region Constructors / Destructors
            /// <summary>
            /// With a null connection or readOnly true no insert command is prepared, and
            /// InserChunkItem then fails inside its try and returns false.
            /// </summary>
            public ChunksManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;

                    // Insert mode
                    if (!readOnly)
                        InitInsert();
                }

                // Starts the per-transaction insert count at zero; the outer class resets it after
                // each commit.
                _queryCount = 0;
            }

            /// <summary>
            /// Finalizer releases the prepared command only; the connection is shared and stays
            /// open.
            /// </summary>
            ~ChunksManager()
            {
                DeInitInsert();
            }
            #endregion

            #region Internal Utils
            private int _queryCount;

            public int QueryCount
            {
                get  {  return _queryCount; }
            }

            /// <summary>
            /// Called by the outer class only after a commit succeeds, so the count mirrors rows
            /// pending in the open transaction.
            /// </summary>
            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            #region InsertCommands
            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null) { _insertCommand.Dispose(); }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            private void InitInsert()
            {
                // VALUES is positional, so the placeholder order must match the ChunkItems columns
                // created in CreateDB; the order in which parameters are added below does not
                // matter because they bind by name.
                this._insertCommand = new SQLiteCommand(@"INSERT OR REPLACE INTO ChunkItems values(@OffsetID, @FileID, @RangeStart, @RangeEnd, @DownloadURL, @Finished);", _connection);

                this._fileIdParam = _insertCommand.CreateParameter();
                this._fileIdParam.ParameterName = "@FileID";
                this._insertCommand.Parameters.Add(_fileIdParam);

                this._offsetIDParam = _insertCommand.CreateParameter();
                this._offsetIDParam.ParameterName = "@OffsetID";
                this._insertCommand.Parameters.Add(_offsetIDParam);

                this._rangeStartParam = _insertCommand.CreateParameter();
                this._rangeStartParam.ParameterName = "@RangeStart";
                this._insertCommand.Parameters.Add(_rangeStartParam);

                this._rangeEndParam = _insertCommand.CreateParameter();
                this._rangeEndParam.ParameterName = "@RangeEnd";
                this._insertCommand.Parameters.Add(_rangeEndParam);

                this._downloadURLParam = _insertCommand.CreateParameter();
                this._downloadURLParam.ParameterName = "@DownloadURL";
                this._insertCommand.Parameters.Add(_downloadURLParam);

                this._finishedParam = _insertCommand.CreateParameter();
                this._finishedParam.ParameterName = "@Finished";
                this._insertCommand.Parameters.Add(_finishedParam);
            }

            /// <summary>
            /// Rebinds the shared parameters and executes, so the row joins whatever transaction is
            /// open on the connection. Returns false, with the count unchanged, on any failure.
            /// </summary>
            public bool InserChunkItem(ulong fileId, ulong offsetID, RestoreChunkInfo item)
            {
                
                try
                {
                    // ulong values are stored through a cast to long; values above long.MaxValue
                    // become negative and come back unchanged through the matching cast in
                    // ReadChunksItems.
                    this._fileIdParam.Value = (long)fileId;
                    this._offsetIDParam.Value = (long)offsetID;
                    this._rangeStartParam.Value = (long)item.RangeStart;
                    this._rangeEndParam.Value = (long)item.RangeEnd;
                    // A null URL is stored as an empty string so that GetString in ReadChunksItems
                    // never meets NULL.
                    this._downloadURLParam.Value = item.DownloadURL ?? "";
                    this._finishedParam.Value = item.IsFinished ? 1 : 0;

                    _insertCommand.ExecuteNonQuery();
                    // Counted only after ExecuteNonQuery succeeds, so failed inserts never move
                    // the batch toward a commit.
                    _queryCount++;

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.Failure, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
                }

                return false;
            }
            #endregion

            #region Members
            private readonly SQLiteConnection _connection;

            // Insert Parameters
            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _offsetIDParam;
            private SQLiteParameter _rangeStartParam;
            private SQLiteParameter _rangeEndParam;
            private SQLiteParameter _downloadURLParam;
            private SQLiteParameter _finishedParam;

            // Insert Command
            private SQLiteCommand _insertCommand;
            #endregion
        }

        /// <summary>
        /// Prepared insert for LastReadyItems; the outer class uses this one command both to add
        /// items unconfirmed and to mark them confirmed.
        /// </summary>
        private class LastCSReadyItemsManager
        {
            #region Constructors / Destructors
            public LastCSReadyItemsManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;

                    // Insert mode
                    if (!readOnly)
                        InitInsert();
                }

                _queryCount = 0;
            }

            ~LastCSReadyItemsManager()
            {
                DeInit();
            }
            #endregion

            #region Internal Utils
            private int _queryCount;

            public int QueryCount
            {
                get { return _queryCount; }
            }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            #region InsertCommands
            private void DeInit()
            {
                try
                {
                    if (_insertCommand != null) { _insertCommand.Dispose(); }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            private void InitInsert()
            {
                this._insertCommand = new SQLiteCommand(@"INSERT OR REPLACE INTO LastReadyItems values(@FileId, @Confirmed);", _connection);

                this._insertFileIdParam = _insertCommand.CreateParameter();
                this._insertFileIdParam.ParameterName = "@FileId";
                this._insertCommand.Parameters.Add(_insertFileIdParam);

                this._insertConfirmedParam = _insertCommand.CreateParameter();
                this._insertConfirmedParam.ParameterName = "@Confirmed";
                this._insertCommand.Parameters.Add(_insertConfirmedParam);
            }

            /// <summary>
            /// Confirmed selects the state written; because the insert replaces on FileId, the
            /// latest call for a key decides its state.
            /// </summary>
            public bool InsertCSReadyItem(ulong key, bool Confirmed)
            {
                try
                {
                    this._insertFileIdParam.Value = (long)key;
                    this._insertConfirmedParam.Value = Confirmed ? 1 : 0;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into LastReadyItems table", LogActionStatus.Failure, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
                }

                return false;
            }
            #endregion

            #region Members
            private readonly SQLiteConnection _connection;

            // Insert Parameters
            private SQLiteParameter _insertFileIdParam;
            private SQLiteParameter _insertConfirmedParam;

            // Insert Command
            private SQLiteCommand _insertCommand;
            #endregion
        }

        /// <summary>
        /// Prepared insert for FinishedItems, one row per key, replaced when the same key is
        /// inserted again.
        /// </summary>
        private class FinishedItemsManager
        {
            #region Constructors / Destructors
            public FinishedItemsManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;

                    // Insert mode
                    if (!readOnly)
                        InitInsert();
                }

                _queryCount = 0;
            }

            ~FinishedItemsManager()
            {
                DeInitInsert();
            }

            #endregion

            #region Internal Utils
            private int _queryCount;

            public int QueryCount
            {
                get { return _queryCount; }
            }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            #region InsertCommands
            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null) { _insertCommand.Dispose(); }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            private void InitInsert()
            {
                // Positional VALUES; placeholder order must match the FinishedItems columns
                // created in CreateDB.
                this._insertCommand = new SQLiteCommand(@"INSERT OR REPLACE INTO FinishedItems values(@FileId, @Path, @IsSuccess, @FailErr);", _connection);

                this._fileIdParam = _insertCommand.CreateParameter();
                this._fileIdParam.ParameterName = "@FileId";
                this._insertCommand.Parameters.Add(_fileIdParam);

                this._pathParam = _insertCommand.CreateParameter();
                this._pathParam.ParameterName = "@Path";
                this._insertCommand.Parameters.Add(_pathParam);

                this._isSuccessParam = _insertCommand.CreateParameter();
                this._isSuccessParam.ParameterName = "@IsSuccess";
                this._insertCommand.Parameters.Add(_isSuccessParam);

                this._failErrParam = _insertCommand.CreateParameter();
                this._failErrParam.ParameterName = "@FailErr";
                this._insertCommand.Parameters.Add(_failErrParam);
            }

            /// <summary>
            /// ErrorCode is stored as its int value, IsSuccess as 1 or 0, and a null path as an
            /// empty string.
            /// </summary>
            public bool InsertFinishedItem(ulong key, FinishedItems item)
            {
                try
                {
                    this._fileIdParam.Value = key;
                    this._pathParam.Value = item.ItemPath ?? "";
                    this._isSuccessParam.Value = item.IsSuccess ? 1 : 0;
                    this._failErrParam.Value = (int)item.ErrorCode;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into finishedItems table", LogActionStatus.Failure, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
                }

                return false;
            }
            #endregion

            #region Members
            private readonly SQLiteConnection _connection;

            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _pathParam;
            private SQLiteParameter _isSuccessParam;
            private SQLiteParameter _failErrParam;

            // Insert Command
            private SQLiteCommand _insertCommand;
            #endregion
        }

        /// <summary>
        /// Prepared insert for DeltaItems, keyed by the block source ID.
        /// </summary>
        private class DeltaInfoManager
        {
            #region Constructors / Destructors
            public DeltaInfoManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;

                    // Insert mode
                    if (!readOnly)
                        InitInsert();
                }

                _queryCount = 0;
            }

            ~DeltaInfoManager()
            {
                DeInitInsert();
            }
            #endregion

            #region Internal Utils
            private int _queryCount;

            public int QueryCount
            {
                get  {  return _queryCount; }
            }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null) { _insertCommand.Dispose(); }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            private void InitInsert()
            {
                // Positional VALUES; placeholder order must match the DeltaItems columns created
                // in CreateDB.
                _insertCommand = new SQLiteCommand(@"INSERT OR REPLACE INTO DeltaItems values(@BlockSourceID, @BlockItemID, @HasBlock, @IsLinkedRestored, @IsAnyItemFinished);", _connection);

                this._blockSourceIdParam = _insertCommand.CreateParameter();
                this._blockSourceIdParam.ParameterName = "@BlockSourceID";
                this._insertCommand.Parameters.Add(_blockSourceIdParam);

                this._blockItemIdParam = _insertCommand.CreateParameter();
                this._blockItemIdParam.ParameterName = "@BlockItemID";
                this._insertCommand.Parameters.Add(_blockItemIdParam);

                this._hasBlockParam = _insertCommand.CreateParameter();
                this._hasBlockParam.ParameterName = "@HasBlock";
                this._insertCommand.Parameters.Add(_hasBlockParam);

                this._isLinkedRestoredParam = _insertCommand.CreateParameter();
                this._isLinkedRestoredParam.ParameterName = "@IsLinkedRestored";
                this._insertCommand.Parameters.Add(_isLinkedRestoredParam);

                this._isAnyItemFinishedParam = _insertCommand.CreateParameter();
                this._isAnyItemFinishedParam.ParameterName = "@IsAnyItemFinished";
                this._insertCommand.Parameters.Add(_isAnyItemFinishedParam);
            }

            /// <summary>
            /// Only key and three flags of the item are stored; BlockItemID is derived from key
            /// below.
            /// </summary>
            public bool InsertDeltaItem(ulong key, DeltaItem item)
            {
                try
                {
                    this._blockSourceIdParam.Value = (long)key;
                    // BlockItemID is computed rather than passed in: the key is formatted as
                    // decimal text and hashed, and the unsigned hash is stored through a cast to
                    // long. Example: key 42 is hashed as the string "42".
                    this._blockItemIdParam.Value = (long)Dalvonia.CommonTypes.HashGenerator.uComputeHashForString(key.ToString());
                    // These three values are bound as bools directly, while the other managers
                    // convert their flags to 1 or 0 first.
                    this._hasBlockParam.Value = item.HasBlockItem;
                    this._isLinkedRestoredParam.Value = item.bIsLinkedItemRestoredSuccessfully;
                    this._isAnyItemFinishedParam.Value = item.IsAnyItemFinished;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.Failure, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
                }

                return false;
            }

            #region Members
            private readonly SQLiteConnection _connection;

            // Insert Parameters
            private SQLiteParameter _blockSourceIdParam;
            private SQLiteParameter _blockItemIdParam;
            private SQLiteParameter _hasBlockParam;
            private SQLiteParameter _isLinkedRestoredParam;
            private SQLiteParameter _isAnyItemFinishedParam;

            // Insert Command
            private SQLiteCommand _insertCommand;
            #endregion
        }
        
        /// <summary>
        /// Prepared insert for RestoreFileInfo covering all thirteen columns of the table.
        /// </summary>
        private class FileInfoManager
        {
            #region Constructors / Destructors
            /// <summary>
            /// _queryCount is not assigned here, but an int field starts at 0, so counting begins
            /// at zero as in the other managers.
            /// </summary>
            public FileInfoManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;

                    // Insert mode
                    if (!readOnly)
                        InitInsert();
                }
            }

            ~FileInfoManager()
            {
                DeInitInsert();
            }
            #endregion

            #region Internal Utils
            private int _queryCount;

            public int QueryCount
            {
                get  {  return _queryCount; }
            }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            #region InsertCommands
            private void DeInitInsert()
            {
                try
                {
                    if (_insertCommand != null) { _insertCommand.Dispose(); }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            private void InitInsert()
            {
                // FillSize sits between FileSizeComp and Attributes in both this VALUES list and
                // the table, which keeps the positional insert aligned with CreateDB.
                _insertCommand = new SQLiteCommand(@"INSERT OR REPLACE INTO RestoreFileInfo values(@fileID, @RemotePath, @DownloadURL, @CSFileID, @FileSizeFlat, @FileSizeComp, @FillSize, @Attributes, @ModificationDate, @Flags, @Finished, @UseLongPath, @IsRanged);", _connection);

                this._fileIdParam = _insertCommand.CreateParameter();
                this._fileIdParam.ParameterName = "@fileID";
                this._insertCommand.Parameters.Add(_fileIdParam);

                this._remotePathParam = _insertCommand.CreateParameter();
                this._remotePathParam.ParameterName = "@RemotePath";
                this._insertCommand.Parameters.Add(_remotePathParam);

                this._urlParam = _insertCommand.CreateParameter();
                this._urlParam.ParameterName = "@DownloadURL";
                this._insertCommand.Parameters.Add(_urlParam);

                this._csFileIdParam = _insertCommand.CreateParameter();
                this._csFileIdParam.ParameterName = "@CSFileID";
                this._insertCommand.Parameters.Add(_csFileIdParam);
                
                this._sizeFlatParam = _insertCommand.CreateParameter();
                this._sizeFlatParam.ParameterName = "@FileSizeFlat";
                this._insertCommand.Parameters.Add(_sizeFlatParam);

                this._sizeCompParam = _insertCommand.CreateParameter();
                this._sizeCompParam.ParameterName = "@FileSizeComp";
                this._insertCommand.Parameters.Add(_sizeCompParam);

                this._fillSizeParam = _insertCommand.CreateParameter();
                this._fillSizeParam.ParameterName = "@FillSize";
                this._insertCommand.Parameters.Add(_fillSizeParam);

                this._attParam = _insertCommand.CreateParameter();
                this._attParam.ParameterName = "@Attributes";
                this._insertCommand.Parameters.Add(_attParam);

                this._modDateParam = _insertCommand.CreateParameter();
                this._modDateParam.ParameterName = "@ModificationDate";
                this._insertCommand.Parameters.Add(_modDateParam);

                this._flagsParam = _insertCommand.CreateParameter();
                this._flagsParam.ParameterName = "@Flags";
                this._insertCommand.Parameters.Add(_flagsParam);

                this._finishedParam = _insertCommand.CreateParameter();
                this._finishedParam.ParameterName = "@Finished";
                this._insertCommand.Parameters.Add(_finishedParam);

                this._useLongPathParam = _insertCommand.CreateParameter();
                this._useLongPathParam.ParameterName = "@UseLongPath";
                this._insertCommand.Parameters.Add(_useLongPathParam);

                this._isRangedParam = _insertCommand.CreateParameter();
                this._isRangedParam.ParameterName = "@IsRanged";
                this._insertCommand.Parameters.Add(_isRangedParam);                
            }

            /// <summary>
            /// Overwrites every parameter on each call, so no value from a previous item can leak
            /// into this row.
            /// </summary>
            public bool InsertFileInfo(ulong key, RestoreFileInfoItem item)
            {
                
                try
                {
                    this._fileIdParam.Value = (long)key;
                    // Null path and URL become empty strings so ReadFileInfo's GetString calls
                    // never meet NULL.
                    this._remotePathParam.Value = item.FilePath ?? "";
                    this._urlParam.Value = item.DownloadURL ?? "";
                    this._csFileIdParam.Value = (long)item.CSFileID;
                    this._sizeFlatParam.Value = (long)item.FileSizeFlat;
                    this._sizeCompParam.Value = (long)item.FileSizeCompressed;
                    this._fillSizeParam.Value = (long)item.FillSize;
                    this._attParam.Value = item.FileAttributes;
                    // ToFileTime converts to UTC before producing file-time ticks, so
                    // FromFileTimeUtc later yields the same instant in UTC. A date before 1601
                    // makes ToFileTime throw, which the catch below turns into a false return.
                    this._modDateParam.Value = item.ModDate.ToFileTime();
                    // The enum goes through int first, so the stored value matches the GetInt32
                    // read in ReadFileInfo.
                    this._flagsParam.Value = (long)(int)item.Flags;
                    this._finishedParam.Value = item.IsRestoreSuccess ? 1 : 0;
                    this._useLongPathParam.Value = item.UseLongPathAsDest ? 1 : 0;
                    this._isRangedParam.Value = item.IsRangedFile ? 1 : 0;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                       
                    
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.Failure, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
                }

                return false;
            }
            #endregion

            #region Members
            private readonly SQLiteConnection _connection;

            // Insert Parameters
            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _remotePathParam;
            private SQLiteParameter _urlParam;
            private SQLiteParameter _csFileIdParam;
            private SQLiteParameter _sizeFlatParam;
            private SQLiteParameter _sizeCompParam;
            private SQLiteParameter _fillSizeParam;
            private SQLiteParameter _attParam;
            private SQLiteParameter _modDateParam;
            private SQLiteParameter _flagsParam;
            private SQLiteParameter _finishedParam;
            private SQLiteParameter _useLongPathParam;
            private SQLiteParameter _isRangedParam;

            // Insert Command
            private SQLiteCommand _insertCommand;
            #endregion
        }
        #endregion

        #region Members
        /// <summary>
        /// Combined insert count across all managers at which an insert commits the open
        /// transaction and starts a new one; larger values mean fewer commits but more rows pending
        /// in one uncommitted transaction.
        /// </summary>
        private const int MAX_COUNT_INSERT = 250;
        private readonly string _dbPath;
        /// <summary>
        /// Guards connection setup, transaction commands, manager creation and each insert; the
        /// Read methods do not take it.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Null until InitWriters or the first matching insert creates them; the count and reset
        /// helpers skip null managers.
        /// </summary>
        private FileInfoManager _fileInfoManager;
        private DeltaInfoManager _deltaInfoManager;
        private FinishedItemsManager _finishedManager;
        private LastCSReadyItemsManager _csReadyManager;
        private ChunksManager _chunksManager;
        /// <summary>
        /// Shared by every manager and Read method; set by ConnectDB and closed, but not cleared,
        /// by DisconnectDB.
        /// </summary>
        private SQLiteConnection _connection;
        #endregion

        #endregion
    }
}
