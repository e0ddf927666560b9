/*
 * Keeps a persistent list of pending file paths, each with a PendingReason, in a SQLite database
 * with a Files table and a Version table. CreateDB builds the schema on a short-lived connection,
 * ConnectDB opens the long-lived connection, and VerifyDB checks it. CheckInitWriters then
 * prepares reusable insert and delete commands in the nested PendingFilesManager and opens a
 * transaction. Every successful write bumps a counter, and at 500 the transaction is committed and
 * reopened; DisconnectDB commits what is left before closing. All instances and the nested class
 * share one static lock, and ReadFileInfo streams the stored rows back to a callback.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using Dalvonia.CommonTypes;
using System.IO;
using System.Diagnostics;
using JalteTra;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Calls should follow CreateDB (when the file is new), ConnectDB, then CheckInitWriters,
    /// because the writers are built on whatever _connection holds at that moment.
    /// </summary>
    class PendingDBManager
    {
        /// <summary>
        /// Static, so every PendingDBManager and PendingFilesManager serialises on this one
        /// monitor. Monitor locks are re-entrant, so nested calls such as VerifyDB to ConnectDB, or
        /// ForceCommitTransactions to EndTransaction, do not deadlock.
        /// </summary>
        public static readonly object LockObj = new object();
        /// <summary>
        /// Number of successful writes allowed in one open transaction before it is committed and a
        /// new one begun.
        /// </summary>
        private const int _maxqueryCount = 500;
        
        /// <summary>
        /// Checked once per row by ReadFileInfo; nothing in this class resets it, so after Abort
        /// every later read stops at its first row.
        /// </summary>
        private ManualResetEvent _abortEvent = new ManualResetEvent(false);
        private PendingFilesManager _filesManager;
        private readonly String _dbPath;
        private SQLiteConnection _connection;
        private bool _bIsConnected;
        public delegate void ReadDelegate(String path, Int32 index, PendingReason reason);
        /// <summary>
        /// Once set, ConnectDB refuses to open a connection, though an already open connection
        /// stays usable.
        /// </summary>
        public bool _bTerminated = false;

        public PendingDBManager(String dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Logs the stack trace seen by the finalizer thread when the instance is collected; it
        /// does not close the connection.
        /// </summary>
        ~PendingDBManager()
        {
            CoreStaticMembers.ologger.LogToFile("Destroying pending db manager instance");
            CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
        }

        /// <summary>
        /// Returns false for an empty path or on any SQLite error. The IF NOT EXISTS clauses let it
        /// run again on an existing file without harm.
        /// </summary>
        public bool CreateDB()
        {
            lock (LockObj)
            {
                if (String.IsNullOrEmpty(_dbPath))
                    return false;

                CoreStaticMembers.ologger.LogToFile("Creating Hybrid DB");
                // Here the flag only tells the catch path whether the temporary connection needs
                // closing; ConnectDB also requires _connection to be non-null, so a true value
                // left here does not make it skip opening its own connection.
                _bIsConnected = false;

                SQLiteConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder
                {
                    { "Data Source", _dbPath }
                };
                var dbConnection = new SQLiteConnection(connectionString.ConnectionString);

                // Both statements run outside any explicit transaction, so each table is committed
                // as soon as it is created.
                try
                {
                    dbConnection.Open();
                    _bIsConnected = true;

                    // create the main Files table and set fileid as the primary key
                    var query = new SQLiteCommand(dbConnection)
                    {
                        CommandText = @"CREATE TABLE IF NOT EXISTS Files (fileID INTEGER PRIMARY KEY, Path TEXT, Reason INTEGER);"
                    };

                    query.ExecuteNonQuery();

                    //create the main Version table
                    query = new SQLiteCommand(dbConnection)
                    {
                        CommandText = @"CREATE TABLE IF NOT EXISTS Version (version INTEGER PRIMARY KEY);"
                    };

                    query.ExecuteNonQuery();

                    dbConnection.Close();

                    return true;
                }
                catch (Exception exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, LogActionStatus.Fail, LogActionType.FileWrite);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + exception.Message, LogActionStatus.Fail, LogActionType.FileWrite);
                }

                // Reached only after an exception; closes the temporary connection if Open had
                // succeeded.
                if (_bIsConnected)
                {
                    dbConnection.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Idempotent: it returns true at once when a connection is already open, and it never
        /// creates the file, so CreateDB must have run first. Any exception, including a failing
        /// Open on a corrupt file, is swallowed and reported as false.
        /// </summary>
        public bool ConnectDB()
        {
            lock (LockObj)
            {
                try
                {
                    if (_bTerminated)
                        return false;

                    if (!File.Exists(_dbPath))
                        return false;

                    //no problem
                    if (_bIsConnected && _connection != null)
                        return true;

                    // Reached only when no usable connection exists; the new connection is kept in
                    // _connection for every later command.
                    CoreStaticMembers.ologger.LogToFile("Creating new hybrid db connection");

                    SQLiteConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder
                    {
                        { "Data Source", _dbPath }
                    };

                    _connection = new SQLiteConnection(connectionString.ConnectionString);
                    _connection.Open();
                    _bIsConnected = true;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Passes when sqlite_master lists at least one table and a query on Version runs; Version
        /// may be empty, so a successful query only proves that the table exists.
        /// </summary>
        public bool VerifyDB()
        {
            lock (LockObj)
            {
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Failed connecting DB, possible malformation");
                    return false;
                }

                CoreStaticMembers.ologger.LogToFile("Checking DB integrity");

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;

                try
                {
                    // Any table counts here, so a database that lacks the Files table still gets
                    // past this check.
                    command = new SQLiteCommand("SELECT * FROM sqlite_master WHERE type='table';", _connection);
                    reader = command.ExecuteReader();

                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check tables query");
                        return false;
                    }

                    if (!reader.HasRows)
                    {
                        CoreStaticMembers.ologger.LogError("Database has no tables.");
                        return false;
                    }

                    // A missing Version table makes ExecuteReader throw, which the catch turns
                    // into false.
                    command = new SQLiteCommand("SELECT * FROM Version;", _connection);
                    reader = command.ExecuteReader();

                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check version query");
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", exception);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// If writers already exist it returns true without starting a transaction, so a second
        /// call does not nest BEGIN statements.
        /// </summary>
        public bool CheckInitWriters()
        {
            lock (LockObj)
            {
                if (_filesManager != null)
                    return true;
                // Uses the current connection. If ConnectDB has not succeeded, _connection is
                // null, no commands get prepared, and later writes fail and return false.
                _filesManager = new PendingFilesManager(_connection);
                ResetQueryCounts();
            }

            // Opens the batch transaction that the 500-write threshold later commits.
            return BeginTransaction();
        }
        /// <summary>
        /// Disposes the prepared commands and drops the writer, so a later CheckInitWriters
        /// prepares fresh ones.
        /// </summary>
        public bool DeInitWriters()
        {
            lock (LockObj)
            {
                if (_filesManager == null)
                    return true;

                _filesManager.DeInitWriters();
                _filesManager = null;
            }

            return true;
        }

        /// <summary>
        /// Runs without taking LockObj itself; the commit and DeInitWriters it calls take the lock
        /// on their own.
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Disconnecting pending DB connection");

                // force commit everything
                if (GetQueryCounts() > 0)
                {
                    // Passes false so no new transaction is begun on a connection that is about to
                    // close.
                    ForceCommitTransactions(false);
                }

                if (_connection != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Closing Pending DB connection");
                    _connection.Close();
                    CoreStaticMembers.ologger.LogToFile("Pending DB connection closed");
                }

                // Comes after Close, so it only disposes command objects and sends nothing to the
                // database.
                DeInitWriters();

                _filesManager = null;

                _bIsConnected = false;
            }
            catch (Exception wex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed disconnecting DB: " + wex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Signals ReadFileInfo, which may be running on another thread, to stop at its next row.
        /// </summary>
        public void Abort()
        {
            _abortEvent.Set();
        }
        /// <summary>
        /// Starts a deferred SQLite transaction on the shared connection; any failure, including a
        /// transaction already open, is reported as false.
        /// </summary>
        public bool BeginTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    var begincommand = new SQLiteCommand("BEGIN", _connection);
                    begincommand.ExecuteNonQuery();
                    begincommand.Dispose();
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// END is SQLite's synonym for COMMIT. The counter is reset only when the commit succeeds,
        /// so after a failed commit the next write tries again.
        /// </summary>
        public bool EndTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    var begincommand = new SQLiteCommand("END", _connection);
                    begincommand.ExecuteNonQuery();
                    begincommand.Dispose();
                    // After the reset the 500-write threshold counts from zero again.
                    ResetQueryCounts();
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Does nothing while no writes are pending, so no empty commit is issued. Otherwise it
        /// commits and, by default, reopens a transaction so the next writes stay batched.
        /// </summary>
        public void ForceCommitTransactions(bool bStartNew = true)
        {
            lock (LockObj)
            {
                if (GetQueryCounts() > 0)
                {
                    EndTransaction();
                    if (bStartNew)
                    {
                        BeginTransaction();
                    }
                }
            }
        }

        /// <summary>
        /// Without a writer the count is 0, which makes every commit check a no-op.
        /// </summary>
        Int32 GetQueryCounts()
        {
            Int32 count = 0;
            if (_filesManager != null)
                count += _filesManager.QueryCount;

            return count;
        }

        void ResetQueryCounts()
        {
            lock (LockObj)
            {
                if (_filesManager != null)
                    _filesManager.ResetCount();
            }
        }

        #region Files

        // Deletes a particular path from the files table
        public bool DeleteFile(String path)
        {
            // A call with only a path resolves to this overload, since C# prefers a candidate that
            // needs no default value, so it deletes the single row whose fileID is the hash of the
            // lower-cased path.
            bool bret;
            lock (LockObj)
            {
                if (_filesManager == null)
                    _filesManager = new PendingFilesManager(_connection);

                bret = _filesManager.DeleteFile(path);
            }

            // Checked after leaving the lock and only for successful writes. For example, the
            // 500th successful write commits and reopens the transaction, and the counter falls
            // back to 0.
            if (bret && GetQueryCounts() >= _maxqueryCount)
            {
                ForceCommitTransactions();
            }

            return bret;
        }

        // Deletes a particular path from the files table
        public bool DeleteFile(String path, bool bIsDirectory = false)
        {
            // Reached only when the flag is passed explicitly; it deletes by a LIKE match on the
            // stored Path instead of by hash.
            bool bret;
            lock (LockObj)
            {
                // A writer created lazily here does not run BEGIN the way CheckInitWriters does.
                if (_filesManager == null)
                    _filesManager = new PendingFilesManager(_connection);

                bret = _filesManager.DeleteFile(path, bIsDirectory);
            }

            if (bret && GetQueryCounts() >= _maxqueryCount)
            {
                ForceCommitTransactions();
            }

            return bret;
        }

        /// <summary>
        /// Upserts one row per path; failures are logged by the writer and returned as false.
        /// </summary>
        public bool InsertFile(String path, PendingReason reason)
        {
            bool bret;
            lock (LockObj)
            {
                if (_filesManager == null)
                    _filesManager = new PendingFilesManager(_connection);

                // Lower-casing before hashing gives the same key to paths that differ only in
                // case, so the INSERT OR REPLACE keeps one row holding the latest casing.
                var key = path.ToLower();
                var hashValue = HashGenerator.uComputeHashForString(key);

                bret = _filesManager.InsertFile(hashValue, path, reason);
            }

            if (bret && GetQueryCounts() >= _maxqueryCount)
            {
                ForceCommitTransactions();
            }

            return bret;
        }

        public event ReadDelegate ReadEvent;
        /// <summary>
        /// Both dictionaries are new and empty on every return path. Rows reach the caller only
        /// through callback.OnReadEvent, which runs while LockObj is held, so the callback must not
        /// wait on another thread that needs this lock.
        /// </summary>
        public bool ReadFileInfo(out Dictionary<int, FileIndexInfo> dicIdxToPath,
            out Dictionary<String, BackupItem> dicPathToItem,
            BackupList callback)
        {
            lock (LockObj)
            {
                dicIdxToPath = new Dictionary<int, FileIndexInfo>();
                dicPathToItem = new Dictionary<string, BackupItem>();

                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand command = null;
                SQLiteDataReader reader = null;

                try
                {
                    command = new SQLiteCommand("SELECT * FROM Files", _connection);
                    reader = command.ExecuteReader();

                    if (reader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                        return false;
                    }

                    Int32 iReadCount = 0;

                    while (reader.Read())
                    {
                        try
                        {
                            // A zero timeout only polls the event; returning here leaves the
                            // finally block to dispose the reader and command.
                            if (_abortEvent.WaitOne(0))
                                return false;

                            var path = reader.GetString(reader.GetOrdinal("Path"));
                            // The cast keeps whatever integer was stored, even one that names no
                            // PendingReason member.
                            var reason = (PendingReason)reader.GetInt32(reader.GetOrdinal("Reason"));

                            // Skipped rows do not advance iReadCount, so indexes passed to the
                            // callback stay consecutive, 0, 1, 2 and so on.
                            if (String.IsNullOrEmpty(path))
                                continue;

                            if (callback != null)
                            {
                                callback.OnReadEvent(path, iReadCount, reason);
                            }

                            iReadCount++;
                        }
                        catch (Exception exception)
                        {
                            // A bad row, for example a NULL Path that makes GetString throw, is
                            // logged and skipped while reading goes on.
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", exception);
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (command != null)
                    {
                        command.Dispose();
                    }
                }
            }

            return true;
        }
        
        // contains queries for files table
        class PendingFilesManager
        {
            /// <summary>
            /// Owns the prepared commands and the write counter for one connection; the outer class
            /// reads and resets the counter to decide when to commit.
            /// </summary>
            private readonly SQLiteConnection _connection;

            SQLiteParameter _fileIdParam;
            SQLiteParameter _pathParam;
            SQLiteParameter _reasonParam;
            SQLiteCommand _insertCommand;

            SQLiteParameter _delfileidParam;
            private SQLiteCommand _deleteCommand;

            SQLiteParameter _delfilepathParam;
            private SQLiteCommand _deletePathCommand;

            /// <summary>
            /// Counts only successful executions and is reset by the outer class after each commit.
            /// </summary>
            private Int32 _queryCount;

            public Int32 QueryCount { get { return _queryCount; } }
            public void ResetCount() { _queryCount = 0; }

            /// <summary>
            /// With a null connection or readOnly set, no commands are prepared, and later writes
            /// fail inside their try blocks and return false.
            /// </summary>
            public PendingFilesManager(SQLiteConnection connection, bool readOnly = false)
            {
                lock (LockObj)
                {
                    if (connection != null)
                    {
                        _connection = connection;
                        if (!readOnly)
                        {
                            InitInsert();
                            InitDelete();
                        }
                    }

                    _queryCount = 0;
                }
            }

            /// <summary>
            /// Runs on the finalizer thread and still takes LockObj, so it can wait on a thread
            /// that holds the lock.
            /// </summary>
            ~PendingFilesManager()
            {
                DeInitWriters();
            }

            public void DeInitWriters()
            {
                DeInitInsert();
                DeInitDelete();
            }

            void DeInitInsert()
            {
                lock (LockObj)
                {
                    try
                    {
                        if (_insertCommand != null)
                        {
                            _insertCommand.Dispose();
                        }
                    }
                    catch (Exception wex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", wex);
                    }
                }
            }
            /// <summary>
            /// The command and its three parameters are created once and only their values change
            /// per call, so each write reuses a single SQL statement.
            /// </summary>
            void InitInsert()
            {
                lock (LockObj)
                {
                    // create the insert query, do it once
                    _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO Files values(@fileID, @Path, @Reason);",
                        _connection);

                    _fileIdParam = _insertCommand.CreateParameter();
                    _fileIdParam.ParameterName = "@fileID";
                    _insertCommand.Parameters.Add(_fileIdParam);

                    _pathParam = _insertCommand.CreateParameter();
                    _pathParam.ParameterName = "@Path";
                    _insertCommand.Parameters.Add(_pathParam);

                    _reasonParam = _insertCommand.CreateParameter();
                    _reasonParam.ParameterName = "@Reason";
                    _insertCommand.Parameters.Add(_reasonParam);
                }
            }

            /// <summary>
            /// The caller supplies the key, so it has to be hashed the same way as in
            /// DeleteFile(String) for deletes to find the row.
            /// </summary>
            public bool InsertFile(ulong key, String path, PendingReason reason)
            {
                lock (LockObj)
                {
                    try
                    {
                        //execute command
                        _fileIdParam.Value = (long)key;
                        // The cast to long keeps the bit pattern in the default unchecked context,
                        // so hashes above long.MaxValue are stored as negative fileIDs; a null
                        // path is stored as an empty string, which ReadFileInfo skips.
                        _pathParam.Value = path ?? "";
                        _reasonParam.Value = (int)reason;
                        // INSERT OR REPLACE overwrites any row with the same fileID, so inserting
                        // a path again only updates its Reason and stored casing.
                        _insertCommand.ExecuteNonQuery();
                        _queryCount++;
                        return true;
                    }
                    catch (Exception exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed inserting into files table", LogActionStatus.Fail, LogActionType.FileWrite);
                        CoreStaticMembers.ologger.LogException("Exception: " + exception.Message, exception);
                    }
                }

                return false;
            }

            void InitDelete()
            {
                lock (LockObj)
                {
                    // Matches one row by its hashed fileID.
                    _deleteCommand = new SQLiteCommand("delete from files where fileID = @fileid;", _connection);
                    _delfileidParam = _deleteCommand.CreateParameter();
                    _delfileidParam.ParameterName = "@fileid";
                    _deleteCommand.Parameters.Add(_delfileidParam);

                    // Declares '!' as the LIKE escape character so that wildcard characters in a
                    // real path are matched literally.
                    _deletePathCommand = new SQLiteCommand("delete from files where Path LIKE @path ESCAPE '!';", _connection);
                    _delfilepathParam = _deletePathCommand.CreateParameter();
                    _delfilepathParam.ParameterName = "@path";
                    _deletePathCommand.Parameters.Add(_delfilepathParam);
                }
            }

            void DeInitDelete()
            {
                lock (LockObj)
                {
                    try
                    {
                        if (_deleteCommand != null)
                        {
                            _deleteCommand.Dispose();
                        }
                    }
                    catch (Exception wex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", wex);
                    }

                    try
                    {
                        if (_deletePathCommand != null)
                        {
                            _deletePathCommand.Dispose();
                        }
                    }
                    catch (Exception wex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", wex);
                    }
                }
            }

            public bool DeleteFile(String path)
            {
                lock (LockObj)
                {
                    try
                    {
                        // Uses the same lower-case and hash steps as the outer InsertFile, so a
                        // path finds its row whatever its case.
                        var key = path.ToLower();
                        var hashValue = HashGenerator.uComputeHashForString(key);

                        _delfileidParam.Value = (long)hashValue;
                        _deleteCommand.ExecuteNonQuery();
                        _queryCount++;
                        return true;
                    }
                    catch (Exception exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", LogActionStatus.Fail, LogActionType.FileWrite);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + exception.Message, LogActionStatus.Fail, LogActionType.FileWrite);
                    }
                }

                return false;
            }

            public bool DeleteFile(String path, bool isDirectory = false)
            {
                lock (LockObj)
                {
                    try
                    {
                        // '!' is escaped first so the escapes added for '%' and '_' are not
                        // doubled. For example, "C:\a_b" becomes "C:\a!_b", and with isDirectory
                        // set it becomes "C:\a!_b%", which deletes every row whose path starts
                        // with that text. SQLite LIKE ignores case for ASCII letters.
                        _delfilepathParam.Value = path.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + (isDirectory ? "%" : "");
                        _deletePathCommand.ExecuteNonQuery();
                        _queryCount++;
                        return true;
                    }
                    catch (Exception exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", LogActionStatus.Fail, LogActionType.FileWrite);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + exception.Message, LogActionStatus.Fail, LogActionType.FileWrite);
                    }

                }

                return false;
            }
        }
        #endregion
    }
}
