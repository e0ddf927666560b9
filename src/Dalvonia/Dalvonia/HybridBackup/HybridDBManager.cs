/*
 * Keeps a SQLite table of backed-up file records (ID, path, insert time, size, flags) and groups
 * writes into transactions. HybridDBManager owns the connection that ConnectDB opens, and a nested
 * FilesManager holds prepared insert and delete commands bound to that connection. The public
 * InsertFile and DeleteFile calls create the FilesManager on first use and count each successful
 * statement; at 20 they end the open transaction and begin another. CheckInitWriters builds the
 * writers and issues BEGIN, and DisconnectDB commits pending work before closing. Every member
 * serializes on the static LockObj, which all instances share.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using Dalvonia.CommonTypes;

namespace Dalvonia.HybridBackup
{
	internal class HybridDBManager
	{
		/// <summary>
		/// Shared by all instances and by FilesManager. C# lock is reentrant, so public methods
		/// that call each other while holding it do not deadlock.
		/// </summary>
		public static readonly object LockObj = new object();

		/// <summary>
		/// Prepares each command once and reuses it, changing only parameter values per call. It
		/// counts successful statements so the outer class can decide when to commit.
		/// </summary>
		private class FilesManager
		{
			private readonly SQLiteConnection _connection;

			private SQLiteParameter _fileIdParam;
			private SQLiteParameter _pathParam;
			private SQLiteParameter _insertDateParam;
			private SQLiteParameter _sizeParam;
			private SQLiteParameter _flagsParam;
			private SQLiteCommand _insertCommand;

			private SQLiteParameter _delfileidParam;
			private SQLiteCommand _deleteCommand;

			private SQLiteParameter _delfilepathParam;
			private SQLiteCommand _deletePathCommand;

			/// <summary>
			/// Incremented only after a statement succeeds, and cleared by ResetCount.
			/// </summary>
			private int _queryCount;

			public int QueryCount
			{
				get { return _queryCount; }
			}

			public void ResetCount()
			{
				_queryCount = 0;
			}

			/// <summary>
			/// With a null connection or readOnly set, no commands are prepared. Insert and delete
			/// calls then throw inside their try blocks, log, and return false.
			/// </summary>
			public FilesManager(SQLiteConnection connection, bool readOnly = false)
			{
				lock (HybridDBManager.LockObj)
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

			~FilesManager()
			{
				DeInitWriters();
			}

			public void DeInitWriters()
			{
				DeInitInsert();
				DeInitDelete();
			}

			/// <summary>
			/// Disposal errors are logged and swallowed so that teardown goes on to the delete
			/// commands.
			/// </summary>
			private void DeInitInsert()
			{
				lock (HybridDBManager.LockObj)
				{
					try
					{
						if (_insertCommand != null)
						{
							_insertCommand.Dispose();
						}
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
					}
				}
			}

			private void InitInsert()
			{
				lock (HybridDBManager.LockObj)
				{
					// The values are positional, so they rely on the column order CreateDB
					// defines. Because fileID is INTEGER PRIMARY KEY, inserting an existing key
					// replaces that row rather than failing.
					_insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO Files values(@fileID, @Path, @InsertDate, @Size, @Flags);",
													   _connection);

					_fileIdParam = _insertCommand.CreateParameter();
					_fileIdParam.ParameterName = "@fileID";
					_insertCommand.Parameters.Add(_fileIdParam);

					_pathParam = _insertCommand.CreateParameter();
					_pathParam.ParameterName = "@Path";
					_insertCommand.Parameters.Add(_pathParam);

					_insertDateParam = _insertCommand.CreateParameter();
					_insertDateParam.ParameterName = "@InsertDate";
					_insertCommand.Parameters.Add(_insertDateParam);

					_sizeParam = _insertCommand.CreateParameter();
					_sizeParam.ParameterName = "@Size";
					_insertCommand.Parameters.Add(_sizeParam);

					_flagsParam = _insertCommand.CreateParameter();
					_flagsParam.ParameterName = "@Flags";
					_insertCommand.Parameters.Add(_flagsParam);
				}
			}

			public bool InsertFile(ulong key, string path, ulong size, int flags)
			{
				lock (HybridDBManager.LockObj)
				{
					try
					{
						// SQLite integers are signed 64-bit, so keys above long.MaxValue wrap:
						// 2^64-1 is stored as -1. ReadFileInfo casts back to ulong, which restores
						// the original value.
						_fileIdParam.Value = (long)key;
						// A null path is stored as an empty string, so rows written here never
						// hold NULL in Path.
						_pathParam.Value = path ?? "";
						// Stored as UTC file time (100-ns ticks since 1601); ReadFileInfo converts
						// it back with FromFileTimeUtc.
						_insertDateParam.Value = DateTime.Now.ToFileTimeUtc();
						_sizeParam.Value = (long)size;
						_flagsParam.Value = flags;

						_insertCommand.ExecuteNonQuery();
						_queryCount++;
						return true;
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogToFile("Failed inserting into files table",
															JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
						CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail,
															JalteTra.LogActionType.Error);
					}
				}
				return false;
			}

			/// <summary>
			/// Prepares two deletes: one matches fileID exactly, the other matches Path with GLOB.
			/// GLOB is case-sensitive and treats *, ? and [ as pattern characters.
			/// </summary>
			private void InitDelete()
			{
				lock (HybridDBManager.LockObj)
				{
					// delete command;
					_deleteCommand = new SQLiteCommand("delete from files where fileID = @fileid;", _connection);
					_delfileidParam = _deleteCommand.CreateParameter();
					_delfileidParam.ParameterName = "@fileid";
					_deleteCommand.Parameters.Add(_delfileidParam);

					// delete path comand;
					_deletePathCommand = new SQLiteCommand("delete from files where Path GLOB @path;", _connection);

					_delfilepathParam = _deletePathCommand.CreateParameter();
					_delfilepathParam.ParameterName = "@path";
					_deletePathCommand.Parameters.Add(_delfilepathParam);
				}
			}

			private void DeInitDelete()
			{
				lock (HybridDBManager.LockObj)
				{
					try
					{
						if (_deleteCommand != null)
						{
							_deleteCommand.Dispose();
						}
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
					}

					try
					{
						if (_deletePathCommand != null)
						{
							_deletePathCommand.Dispose();
						}
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
					}
				}
			}

			public bool DeleteFile(ulong key)
			{
				lock (HybridDBManager.LockObj)
				{
					try
					{
						_delfileidParam.Value = (long)key;
						_deleteCommand.ExecuteNonQuery();
						_queryCount++;
						return true;
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogToFile("Failed deleting from files table",
															JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
						CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail,
															JalteTra.LogActionType.Error);
					}
				}
				return false;
			}

			public bool DeleteFile(string path, bool isDirectory = false)
			{
				lock (HybridDBManager.LockObj)
				{
					try
					{
						// Each GLOB special character is wrapped in brackets so it matches
						// literally. "[" is replaced first so the brackets added by the later
						// replacements are not escaped again. For example, "C:\a*b\" with
						// isDirectory becomes "C:\a[*]b\*" and deletes every path that starts with
						// "C:\a*b\". Without isDirectory, only the exact path is deleted.
						_delfilepathParam.Value = (path ?? "").Replace("[", "[[]").Replace("*", "[*]").Replace("?", "[?]") + (isDirectory ? "*" : "");
						_deletePathCommand.ExecuteNonQuery();
						_queryCount++;
						return true;
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogToFile("Failed deleting from files table",
															JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
						CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail,
															JalteTra.LogActionType.Error);
					}
				}
				return false;
			}

			private static readonly object FileLock = new object();
		}

		/// <summary>
		/// One Files row. FileID and FileSize hold the unsigned reinterpretation of the stored
		/// signed values.
		/// </summary>
		public struct HybridFileInfo
		{
			public UInt64 FileID;
			public string Path;
			public UInt64 FileSize;
			public DateTime InsertDate;
			public int Flags;
		}

		private FilesManager _filesManager;
		private readonly string _dbPath;
		private SQLiteConnection _connection;

		private bool _bIsConnected;

		public HybridDBManager(string dbPath)
		{
			_dbPath = dbPath;
		}

		/// <summary>
		/// Uses its own short-lived connection to create the Files table if it is missing, then
		/// closes it; _connection is left untouched. A null or empty path returns false without
		/// logging.
		/// </summary>
		public bool CreateDB()
		{
			lock (LockObj)
			{
				if (String.IsNullOrEmpty(_dbPath))
				{
					return false;
				}

				CoreStaticMembers.ologger.LogToFile("Creating Hybrid DB");
				_bIsConnected = false;
				var connectionStringBuilder = new SQLiteConnectionStringBuilder
				                              {
				                              	{"Data Source", _dbPath},
				                              };
				SQLiteConnection sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);

				try
				{
					sqliteConnection.Open();
					_bIsConnected = true;

					SQLiteCommand query =
						new SQLiteCommand(sqliteConnection)
						{
							CommandText =
								"CREATE TABLE IF NOT EXISTS Files (fileID INTEGER PRIMARY KEY,                                            Path TEXT,                                            InsertDate INTEGER,                                            Size INTEGER,                                            Flags INTEGER                                            );"
						};
					query.ExecuteNonQuery();
					sqliteConnection.Close();

					return true;
				}
				catch (Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
					CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
				}

				// The flag is true only if Open succeeded, so Close runs only on a connection that
				// was actually opened.
				if (_bIsConnected)
				{
					sqliteConnection.Close();
				}

				return false;
			}
		}

		/// <summary>
		/// Returns at once if a connection already exists. Otherwise it opens a new one, and any
		/// exception yields false.
		/// </summary>
		public bool ConnectDB()
		{
			lock (LockObj)
			{
				try
				{
					// Both are checked because CreateDB leaves the flag true after closing its
					// temporary connection while _connection may still be null.
					if (_bIsConnected && _connection != null)
					{
						return true;
					}
					CoreStaticMembers.ologger.LogToFile("Creating new hybrid db connection");
					var connectionStringBuilder = new SQLiteConnectionStringBuilder
					                              {
					                              	{"Data Source", _dbPath},
					                              };
					_connection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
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
		/// Requires ConnectDB first, since the writers bind to _connection as it is now. If writers
		/// already exist, it returns true without issuing BEGIN.
		/// </summary>
		public bool CheckInitWriters()
		{
			lock (LockObj)
			{
				if (_filesManager != null)
				{
					return true;
				}
				_filesManager = new FilesManager(_connection);
				ResetQueryCounts();
			}
			return BeginTransaction();
		}

		/// <summary>
		/// Drops the writers together with their pending count, so GetQueryCounts reads 0 until new
		/// writers are created.
		/// </summary>
		public bool DeInitWriters()
		{
			lock (LockObj)
			{
				if (_filesManager == null)
				{
					return true;
				}
				_filesManager.DeInitWriters();
				_filesManager = null;
			}
			return true;
		}

		/// <summary>
		/// The commit runs before the writers are torn down, because the pending count lives in
		/// FilesManager and the END needs the connection still open. No new transaction is started.
		/// </summary>
		public bool DisconnectDB()
		{
			try
			{
				// commit pending changes;
				if (GetQueryCounts() > 0)
				{
					ForceCommitTransactions(false);
				}

				// db connection lock;
				lock (LockObj)
				{
					if (_connection != null)
					{
						_connection.Close();
					}

					DeInitWriters();
					_filesManager = null;

					_bIsConnected = false;
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		public bool BeginTransaction()
		{
			lock (LockObj)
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
		}

		/// <summary>
		/// In SQLite, END commits the transaction. The count is reset only when END succeeds, so
		/// after a failure it stays at or above the threshold and the next write attempts the
		/// commit again.
		/// </summary>
		public bool EndTransaction()
		{
			lock (LockObj)
			{
				try
				{
					var command = new SQLiteCommand("END", _connection);
					command.ExecuteNonQuery();
					command.Dispose();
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
		/// Does nothing when no counted statements are pending. For example, GetTotalSize calling
		/// it right after a commit issues neither END nor BEGIN.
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
		/// Returns 0 when there are no writers.
		/// </summary>
		private int GetQueryCounts()
		{
			int iRsult = 0;
			if (_filesManager != null)
			{
				iRsult += _filesManager.QueryCount;
			}

			return iRsult;
		}

		private void ResetQueryCounts()
		{
			lock (LockObj)
			{
				if (_filesManager != null)
				{
					_filesManager.ResetCount();
				}
			}
		}

		/// <summary>
		/// Unlike CheckInitWriters, this lazy creation issues no BEGIN. After the 20th counted
		/// statement, the batch is committed and a new transaction begins.
		/// </summary>
		public bool DeleteFile(ulong key)
		{
			bool bResult;
			lock (LockObj)
			{
				if (_filesManager == null)
				{
					_filesManager = new FilesManager(_connection);
				}

				bResult = _filesManager.DeleteFile(key);
			}

			if (bResult)
			{
				if (GetQueryCounts() >= 20)
				{
					ForceCommitTransactions(true);
				}
				return true;
			}
			return false;
		}

		public bool DeleteFile(string path, bool bIsDirectory = false)
		{
			bool bResult;
			lock (LockObj)
			{
				if (_filesManager == null)
				{
					_filesManager = new FilesManager(_connection);
				}

				bResult = _filesManager.DeleteFile(path, bIsDirectory);
			}

			if (bResult)
			{
				if (GetQueryCounts() >= 20)
				{
					ForceCommitTransactions(true);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Makes up to five attempts. After each failure it rebuilds the writers and sleeps for one
		/// second while still holding LockObj, so five failures block other database callers for
		/// about five seconds before returning false.
		/// </summary>
		public bool InsertFile(ulong key, string path, ulong size, int flags)
		{
			bool bResult;
			lock (LockObj)
			{
				if (_filesManager == null)
				{
					_filesManager = new FilesManager(_connection);
				}

				int iRetryInsert = 0;
				do
				{
					bResult = _filesManager.InsertFile(key, path, size, flags);
					if (!bResult)
					{
						// The rebuild replaces FilesManager, so statements counted before the
						// failure no longer count toward the commit threshold. CheckInitWriters'
						// result is not checked here.
						DeInitWriters();
						CheckInitWriters();
						iRetryInsert++;
						System.Threading.Thread.Sleep(1000);
					}
				}
				while (!bResult && iRetryInsert < 5);
			}

			if (bResult)
			{
				if (GetQueryCounts() >= 20)
				{
					ForceCommitTransactions(true);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Commits pending writes and begins a new transaction before running the query. Only a
		/// failure to connect or to execute the query returns false. If reading the value fails,
		/// the error is logged and the method still returns true with totalSize 0.
		/// </summary>
		public bool GetTotalSize(out ulong totalSize)
		{
			lock (LockObj)
			{
				totalSize = 0;

				if (!ConnectDB())
				{
					CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
					return false;
				}

				ForceCommitTransactions(true);

				SQLiteCommand sqliteCommand = null;
				SQLiteDataReader sqliteReader = null;

				try
				{
					sqliteCommand = new SQLiteCommand("SELECT sum(Size) as totalSize FROM Files", _connection);
					sqliteReader = sqliteCommand.ExecuteReader();
					if (sqliteReader == null)
					{
						CoreStaticMembers.ologger.LogError("Failed executing totalSize query");
						return false;
					}

					if (sqliteReader.Read())
					{
						try
						{
							totalSize = (UInt64)sqliteReader.GetInt64(sqliteReader.GetOrdinal("totalSize"));
						}
						catch (Exception exInReader)
						{
							CoreStaticMembers.ologger.LogException("Exception reading from Files table");
							CoreStaticMembers.ologger.LogException("Exception message: ", exInReader);
						}
					}
				}
				catch (Exception ex)
				{
					CoreStaticMembers.ologger.LogException("Exception reading from Files table");
					CoreStaticMembers.ologger.LogException("Exception message: ", ex);
					return false;
				}
				finally
				{
					if (sqliteReader != null)
					{
						sqliteReader.Dispose();
					}
					if (sqliteCommand != null)
					{
						sqliteCommand.Dispose();
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Reads every row, oldest first, into a map keyed by insert time, and sums the sizes. A
		/// row that fails to parse is logged and skipped; it adds nothing to the total, because the
		/// sum is updated only after all fields are read.
		/// </summary>
		public bool ReadFileInfo(out SortedDictionary<DateTime,HybridFileInfo> filesList, out UInt64 totalFilesSize)
		{
			lock (LockObj)
			{
				filesList = new SortedDictionary<DateTime,HybridFileInfo>(new DateComparer());
				totalFilesSize = 0ul;

				if (!ConnectDB())
				{
					CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
					return false;
				}

				SQLiteCommand sqliteCommand = null;
				SQLiteDataReader sqliteReader = null;

				try
				{
					sqliteCommand = new SQLiteCommand("SELECT * FROM Files ORDER BY InsertDate ASC;", _connection);
					sqliteReader = sqliteCommand.ExecuteReader();
					if (sqliteReader == null)
					{
						CoreStaticMembers.ologger.LogError("Failed executing Files read query");
						return false;
					}

					while (sqliteReader.Read())
					{
						var info = new HybridFileInfo();
						try
						{
							info.FileID = (ulong)sqliteReader.GetInt64(sqliteReader.GetOrdinal("fileID"));
							info.Path = sqliteReader.GetString(sqliteReader.GetOrdinal("Path"));
							info.InsertDate = DateTime.FromFileTimeUtc(sqliteReader.GetInt64(sqliteReader.GetOrdinal("InsertDate")));
							info.FileSize = (ulong) sqliteReader.GetInt64(sqliteReader.GetOrdinal("Size"));
							info.Flags = sqliteReader.GetInt32(sqliteReader.GetOrdinal("Flags"));

							totalFilesSize += info.FileSize;

							DateTime listKey = info.InsertDate;
							// Duplicate times would overwrite each other, so the key is bumped one
							// tick at a time until it is free. For example, three rows at time T
							// get the keys T, T+1 and T+2 ticks, in query order.
							while (filesList.ContainsKey(listKey))
							{
								listKey = listKey.AddTicks(1);
							}
							filesList[listKey] = info;
						}
						catch (Exception exInReader)
						{
							CoreStaticMembers.ologger.LogException("Exception while reading Files");
							CoreStaticMembers.ologger.LogException("Exception Message: ", exInReader);
						}
					}
				}
				catch (Exception ex)
				{
					CoreStaticMembers.ologger.LogException("Exception reading from Files table");
					CoreStaticMembers.ologger.LogException("Exception message: ", ex);
					return false;
				}
				finally
				{
					if (sqliteReader != null)
					{
						sqliteReader.Dispose();
					}
					if (sqliteCommand != null)
					{
						sqliteCommand.Dispose();
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Orders by ticks ascending, the same result as DateTime's own comparison.
		/// </summary>
		class DateComparer : IComparer<DateTime>
		{
			public int Compare(DateTime x, DateTime y)
			{
				if (x > y) return 1;
				if (x < y) return -1;
				else return 0;
			}
		}
	}
}
