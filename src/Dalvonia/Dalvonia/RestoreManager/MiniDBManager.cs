/*
 * Records backup snapshot entries in a local SQLite file through the BackupSnapshot table.
 * CreateDB opens its own short-lived connection only to make sure the table exists. ConnectDB
 * opens the connection kept in _connection, which the transaction and insert methods use. The
 * expected order is ConnectDB, BeginTransaction, InitInsert, repeated InsertInDB calls,
 * DeInitInsert, EndTransaction and DisconnectDB. Apart from InitInsert, failures are reported by
 * returning false instead of throwing.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    internal class MiniDBManager
    {
        /// <summary>
        /// Hash is the table's primary key, so inserting an item with an existing hash replaces the
        /// earlier row.
        /// </summary>
        public struct DBItem
        {
            public String Hash;
            public DateTime ModDate;
            public ulong Size;
            public String Path;
            public Int64 Flags;
        }

        private readonly String _dbPath;
        private SQLiteConnection _connection;
        private SQLiteParameter _idParam;
        private SQLiteParameter _dateParam;
        private SQLiteParameter _sizeParam;
        private SQLiteParameter _flagsParam;
        private SQLiteParameter _pathParam;
        private SQLiteCommand _insertCommand;

        public MiniDBManager(String dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// An empty or null path returns false without touching disk. IF NOT EXISTS makes repeat
        /// calls on an existing database harmless.
        /// </summary>
        public Boolean CreateDB()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return false;
            }

            Boolean returnValue = false;
            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
            var connection = new SQLiteConnection(sb.ConnectionString);
            try
            {
                connection.Open();
                // This flag records that the connection was opened, so the failure path after the
                // catch knows to close it.
                returnValue = true;
                
                var createCommand = new SQLiteCommand(connection)
                {
                    CommandText =
                        "CREATE TABLE IF NOT EXISTS BackupSnapshot (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER)",
                };
                createCommand.ExecuteNonQuery();

                connection.Close();
                
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
            }

            if (returnValue)
            {
                connection.Close();
            }

            return false;

        }

        /// <summary>
        /// Any failure, such as a bad path, becomes a false return and the exception is discarded.
        /// </summary>
        public Boolean ConnectDB()
        {
            try
            {
                SQLiteConnectionStringBuilder conBuilder = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
                _connection = new SQLiteConnection(conBuilder.ConnectionString);
                _connection.Open();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// If ConnectDB never ran, the resulting exception is caught and reported as false.
        /// </summary>
        public Boolean DisconnectDB()
        {
            try
            {
                _connection.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// In SQLite, END is a synonym for COMMIT, so every insert between these two calls is
        /// committed together.
        /// </summary>
        public Boolean BeginTransaction()
        {
            try
            {
                var command = new SQLiteCommand("BEGIN", _connection);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Boolean EndTransaction()
        {
            try
            {
                var command = new SQLiteCommand("END", _connection);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one command that InsertInDB reuses, changing only parameter values per row. It
        /// must run after ConnectDB because it binds to _connection. Placeholder order matches the
        /// table's column order.
        /// </summary>
        public Boolean InitInsert()
        {
            _insertCommand = new SQLiteCommand("insert or replace into BackupSnapshot values(@hash,@moddate,@size ,@ItemPath, @flags)", _connection);

            _idParam = _insertCommand.CreateParameter();
            _idParam.ParameterName = "@hash";
            _insertCommand.Parameters.Add(_idParam);

            _dateParam = _insertCommand.CreateParameter();
            _dateParam.ParameterName = "@moddate";
            _insertCommand.Parameters.Add(_dateParam);

            _sizeParam = _insertCommand.CreateParameter();
            _sizeParam.ParameterName = "@size";
            _insertCommand.Parameters.Add(_sizeParam);

            _pathParam = _insertCommand.CreateParameter();
            _pathParam.ParameterName = "@ItemPath";
            _insertCommand.Parameters.Add(_pathParam);

            _flagsParam = _insertCommand.CreateParameter();
            _flagsParam.ParameterName = "@flags";
            _insertCommand.Parameters.Add(_flagsParam);
            return true;
        }
        
        /// <summary>
        /// Exceptions are swallowed, including the one raised when InitInsert was never called.
        /// </summary>
        public void DeInitInsert()
        {
            try
            {
                _insertCommand.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        public Boolean InsertInDB(DBItem item)
        {
            try
            {
                _idParam.Value = item.Hash;
                // The date is bound as a UTC file-time integer. Because the column has TEXT
                // affinity, SQLite stores it as its decimal text, so 1601-01-01 UTC is saved as
                // "0".
                _dateParam.Value = item.ModDate.ToFileTimeUtc();
                _sizeParam.Value = item.Size;
                _pathParam.Value = item.Path;
                _flagsParam.Value = item.Flags;
                _insertCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
            }
            return false;
        }

    }
}
