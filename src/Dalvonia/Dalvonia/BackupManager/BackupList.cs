/*
 * Keeps the pending list of files still to be backed up, both in memory and in a database file
 * named pending.db in the data folder. Two dictionaries share the instance lock. One maps an
 * integer index to a lowercased path and its pending reason, and so fixes the processing order.
 * The other maps that path to its BackupItem, which stays null for entries read from disk until a
 * fetch or lookup builds it. LoadFromDisk fills both on a background thread through the database
 * reader, the add, rename and remove methods mirror each change to the database under a static
 * lock, and the Fetch and GetAt methods walk entries in ascending index order with a shared
 * cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dalvonia.CommonTypes;
using System.Threading;
using System.Configuration;

namespace Dalvonia.BackupManager
{
	/// <summary>
	/// Every method here that takes both the instance lock and DBLock takes the instance lock
	/// first; keep that order when adding code so the two locks cannot deadlock each other.
	/// </summary>
	public class BackupList
	{
        /// <summary>
        /// Read only as the starting capacity of both dictionaries in the constructor; field
        /// initializers run before the constructor body, so setting it on an instance afterwards
        /// has no effect.
        /// </summary>
        public int InitialCapacity = 10000;
        /// <summary>
        /// Default size, replaced by the MaxBackuplistEntriesSize app setting when that key is
        /// present.
        /// </summary>
        public int nMaxEntriesSize = 90000;

		private const string pendingDBname = "pending.db";
		/// <summary>
		/// Full path of the pending database, set once in the constructor from the settings' data
		/// folder.
		/// </summary>
		private string _pendingDBPath = "";

		/// <summary>
		/// Index to lowercased path and reason; sorting the keys gives the processing order. New
		/// keys are the largest key plus one, so removals leave gaps that the fetch methods step
		/// over.
		/// </summary>
		Dictionary<int, FileIndexInfo> m_dicIndexToItemPath;
		/// <summary>
		/// Lowercased path to its item. A null value is a placeholder for an entry read from disk;
		/// the fetch and lookup methods replace it with a NotProcessed item on first access.
		/// </summary>
		Dictionary<string, BackupItem> m_dicItemPathToInfo;
		/// <summary>
		/// Cursor key shared by the Fetch methods; it may point at a key that no longer exists,
		/// which FetchNext handles by jumping to the next larger key.
		/// </summary>
		int m_nCurrentIndex; 
        public bool bBackupListLimitReached = false;

        /// <summary>
        /// Once set, AddItemToDB and RemoveItemFromDB return false without touching the database;
        /// Terminate sets it and only DeleteDumpData resets it.
        /// </summary>
        private ManualResetEvent _abortDBOperations = new ManualResetEvent(false);

		/// <summary>
		/// Created lazily by LoadListThread, AddItemToDB or RemoveItemFromDB and set back to null
		/// by Terminate.
		/// </summary>
		private PendingDBManager _dbManager = null;

		/// <summary>
		/// Static, so database access is serialized across all BackupList instances, not just
		/// within one.
		/// </summary>
		private static object DBLock = new object();

        /// <summary>
        /// Starts signaled; vBulkRemove resets it for the length of a bulk removal so AddEntry
        /// callers wait until the removal finishes.
        /// </summary>
        public readonly ManualResetEvent eventWaitForBulkProcessing = new ManualResetEvent(true);
		
		/// <summary>
		/// init backup list
		/// </summary>
		public BackupList()
		{
            if (ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"] != null)
            {
                // A value that is not an integer makes Convert.ToInt32 throw, so construction
                // fails instead of keeping the default.
                nMaxEntriesSize = Convert.ToInt32(ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"].ToString());
            }
            m_dicIndexToItemPath = new Dictionary<int, FileIndexInfo>(InitialCapacity);
            m_dicItemPathToInfo = new Dictionary<string, BackupItem>(InitialCapacity);
			m_nCurrentIndex = 0;

			Settings settings = Settings.GetInstance();
			_pendingDBPath = Path.Combine(settings._DalvoniaPaths.DataFolderPath, pendingDBname);
		}

		public void Terminate()
		{
			CoreStaticMembers.ologger.LogToFile("Terminating Pending DB connection");
			// Set before the null check, so even with no manager later database adds and removes
			// are refused until DeleteDumpData resets the event.
			_abortDBOperations.Set();
			if(_dbManager == null)
				return;

			// The manager is flagged, aborted and disconnected, then dropped; a later database
			// call would build a fresh one, but those calls stay blocked while the abort event is
			// set.
			_dbManager._bTerminated = true;
			_dbManager.Abort();
			_dbManager.DisconnectDB();

			_dbManager = null;
			CoreStaticMembers.ologger.LogToFile("Pending DB connection terminated");
		}

		public bool DumpToDisk()
		{
			lock(DBLock)
			{
				// Only commits what the manager has buffered; with no manager nothing is written,
				// yet the method still returns true.
				if(_dbManager != null)
					_dbManager.ForceCommitTransactions(false);
			}
						
			return true;
		}

		public bool LoadFromDisk()
		{
			// Returns true before loading starts or finishes. A caller that fetches before the
			// worker thread takes the instance lock can still see the old or empty list.
			Thread thLoadFromDisk = new Thread(LoadListThread);
			thLoadFromDisk.Start();

			//no need for joining this
			return true;
		}

		/// <summary>
		/// Handler for the database reader's ReadEvent: records one stored row under its stored
		/// index with a null item as placeholder. A repeated index or path overwrites the earlier
		/// entry instead of throwing, and any exception, such as from a null path, is swallowed so
		/// one bad row does not stop the load.
		/// </summary>
		public void OnReadEvent(string path, int index, PendingReason reason)
		{
			lock(this)
			{
				try
				{
					string lowPath = path.ToLower();
					FileIndexInfo fileIndexInfo = new FileIndexInfo();
					fileIndexInfo.lowPath = lowPath;
					fileIndexInfo.reason = reason;
					m_dicIndexToItemPath[index] = fileIndexInfo;
					m_dicItemPathToInfo[lowPath] = null;
				}
				catch(Exception)
				{
					//EL<EL>
					//Pending list: there is no need to report this to UI
					//EL</EL>
				}
			}
		}

		private void LoadListThread()
		{
			Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
			// The instance lock is held for the whole load, then DBLock, so no add, remove or
			// fetch can run against half-loaded dictionaries.
			lock(this)
			{
				lock(DBLock)
				{
					m_dicIndexToItemPath.Clear();
					m_dicItemPathToInfo.Clear();

					if(_dbManager == null)
					{
						CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
						_dbManager = new PendingDBManager(_pendingDBPath);
					}

					//verify PDB file
					if(!_dbManager.VerifyDB())
					{
 						// A database that fails verification is closed and its file deleted, with
 						// up to ten attempts while it still exists; then a new manager is created
 						// for the same path.
 						_dbManager.Abort();
						_dbManager.DisconnectDB();
						_dbManager = null;
						//this loop is probably unnecessary. Just making sure PDB file is deleted
						int nTimeOut = 0;
						while(File.Exists(_pendingDBPath) && nTimeOut++ < 10)
						{
							File.Delete(_pendingDBPath);
						}

						_dbManager = new PendingDBManager(_pendingDBPath);
					}

					// Removing before adding leaves exactly one OnReadEvent subscription when
					// loads repeat on the same manager, so rows are not recorded twice.
					_dbManager.ReadEvent -= OnReadEvent;
					_dbManager.ReadEvent += OnReadEvent;

					DateTime dtStart = DateTime.Now;
					// ReadFileInfo assigns both dictionaries through its out parameters, replacing
					// the ones cleared above. On false they are cleared, so a failed read leaves
					// an empty list rather than a partial one.
					if(!_dbManager.ReadFileInfo(out m_dicIndexToItemPath, out m_dicItemPathToInfo, this))
					{
						m_dicIndexToItemPath.Clear();
						m_dicItemPathToInfo.Clear();
					}
					CoreStaticMembers.ologger.LogToFile("Time elapsed reading pending DB: " + (DateTime.Now - dtStart).TotalSeconds);
				}
			}
		}

	
		/// <summary>
		/// delete the pending DB file
		/// </summary>
		public void DeleteDumpData()
		{
			
			// Holding DBLock across Terminate and the delete keeps AddItemToDB from recreating the
			// file in between.
			lock(DBLock)
			{
				if(_dbManager != null)
					Terminate();

				// File.Delete does not throw for a missing file, so the loop normally ends after
				// one pass. Each failure waits one second, and after five failures (about five
				// seconds) the loop gives up and leaves the file.
				int nTimeOut = 0;
				do
				{
					try
					{
						File.Delete(_pendingDBPath);
					}
					catch(Exception ex)
					{
						CoreStaticMembers.ologger.LogException("failed deleting pending DB", ex);
						Thread.Sleep(1000);
						nTimeOut++;
					}
				}
                while(File.Exists(_pendingDBPath) && nTimeOut < 5);
				// Reopens database writes; the next AddItemToDB creates a new manager and, since
				// the file is gone, a new database.
				_abortDBOperations.Reset();
			}
            
		}



		/// <summary>
		/// Renames every index entry for the old path in place, keeping its key so the file keeps
		/// its position in fetch order. For each match it deletes the old database row and inserts
		/// the new one. Paths compare lowercased; returns false only when an exception is thrown.
		/// </summary>
		public bool UpateEntryPath(string sNewFilePath, string sOldFilePath, PendingReason reason)
		{
			try
			{
				lock(this)
				{
					// The loop runs over a sorted copy of the keys because the dictionary is
					// changed inside it; enumerating Keys directly while removing would throw.
					int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
					m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
					Array.Sort(arrIndexes);

                    List<int> lstIndexes = new List<int>();

					for(int i = 0; i < arrIndexes.Length; i++)
					{
						if(m_dicIndexToItemPath[arrIndexes[i]].lowPath == sOldFilePath.ToLower())
						{
							m_dicIndexToItemPath.Remove(arrIndexes[i]);

							FileIndexInfo fileIndexInfo = new FileIndexInfo();
							fileIndexInfo.lowPath = sNewFilePath.ToLower();
							fileIndexInfo.reason = reason;
							m_dicIndexToItemPath.Add(arrIndexes[i], fileIndexInfo);

							RemoveItemFromDB(sOldFilePath);
							AddItemToDB(sNewFilePath, reason);
						}
					}

					// The path entry is rebuilt as a fresh NotProcessed item for the new path, so
					// any earlier status or placeholder is dropped.
					if(m_dicItemPathToInfo.ContainsKey(sOldFilePath.ToLower()))
					{
						m_dicItemPathToInfo.Remove(sOldFilePath.ToLower());
						m_dicItemPathToInfo.Add(sNewFilePath.ToLower(), new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sNewFilePath)), BackupItemStatus.NotProcessed));						
					}

					return true;
				}
			}
			catch(Exception)
			{				
				//EL<EL>
				//Pending list: there is no need to report this to UI
				//EL</EL>
				return false;
			}
		}

		#region DB Methods
		/// <summary>
		/// Writes one row under DBLock, creating the manager and the database file on first use.
		/// Returns false if operations are aborted or any step throws; the callers in this class
		/// ignore the result, so the in-memory entry stays either way.
		/// </summary>
		private bool AddItemToDB(string path, PendingReason reason)
		{
			try
			{
				lock(DBLock)
				{
					// WaitOne(0) tests the event without blocking.
					if(_abortDBOperations.WaitOne(0))
						return false;

					if(_dbManager == null)
					{
						CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
						_dbManager = new PendingDBManager(_pendingDBPath);
					}

					if(!File.Exists(_pendingDBPath))
						_dbManager.CreateDB();

					_dbManager.ConnectDB();					
					_dbManager.CheckInitWriters();
					_dbManager.InsertFile(path, reason);
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same pattern as AddItemToDB, but a missing database file counts as success because there
		/// is no row to delete.
		/// </summary>
		private bool RemoveItemFromDB(string path)
		{
			try
			{
				lock(DBLock)
				{
					if(_abortDBOperations.WaitOne(0))
						return false;

					if(_dbManager == null)
					{
						CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
						_dbManager = new PendingDBManager(_pendingDBPath);
					}

					if(!File.Exists(_pendingDBPath))
						return true;

					_dbManager.ConnectDB();					
					_dbManager.CheckInitWriters();
					_dbManager.DeleteFile(path);
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		#endregion

		/// <summary>
		/// Appends a file to the end of the processing order and persists it. Returns true only for
		/// a path not yet listed; a listed path returns false whether or not it was refreshed.
		/// </summary>
		public bool AddEntry(FileSystemInfo fsi, bool bForceNotProcessed = false, PendingReason reason = PendingReason.NotBackedUp) 
		{
			bool bRet = false;
            // Waits here, before taking the instance lock, while vBulkRemove runs, so additions do
            // not interleave with a bulk removal.
            eventWaitForBulkProcessing.WaitOne();
			
			lock(this)
			{
				string lower_path = fsi.FullName.ToLower();
				try
				{
					if(!m_dicItemPathToInfo.ContainsKey(lower_path))
					{
						// The new key is the largest existing key plus one, or 0 for an empty
						// list: keys {0, 3, 7} give 8. Keys freed by removals in the middle are
						// not reused.
						int savedIndex = 0;
						if(m_dicIndexToItemPath.Keys.Count > 0)
						{
							int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
							m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
							Array.Sort(arrIndexes);
							savedIndex = arrIndexes[arrIndexes.GetUpperBound(0)] + 1;
						}

						FileIndexInfo fileInfo = new FileIndexInfo();
						fileInfo.lowPath = lower_path;
						fileInfo.reason = reason;
						m_dicIndexToItemPath.Add(savedIndex, fileInfo);
						m_dicItemPathToInfo.Add(lower_path, new BackupItem(fsi, BackupItemStatus.NotProcessed));
						bRet = true;
					}
					else
					{
						// A placeholder has no stored file info, so a FileInfo for the lowercased
						// path is used for the comparison. Casting fsi throws for anything that is
						// not a FileInfo, and the catch below logs that and returns false.
						var fInfoPathBackup = ((m_dicItemPathToInfo[lower_path] == null) ? new FileInfo(lower_path) : (FileInfo)m_dicItemPathToInfo[lower_path].fsiFile);
						var fInfoCurrentFile = (FileInfo)fsi;
						// Only when timestamp and size both match may bForceNotProcessed requeue
						// the entry.
						if (fInfoCurrentFile.LastWriteTime == fInfoPathBackup.LastWriteTime &&
							fInfoCurrentFile.Length == fInfoPathBackup.Length)
						{
							CoreStaticMembers.ologger.LogToFile("BackupList---Skipping AddEntry : Try to Add Same File Added to BackUpList " + lower_path, JalteTra.LogActionStatus.head, JalteTra.LogActionType.success);
							// Requeue marks the item NotProcessed, building it if it is still a
							// placeholder. Every index entry for this path gets the new reason but
							// keeps its key and so its place in the order.
							if(bForceNotProcessed)
							{
								if(m_dicItemPathToInfo[lower_path] == null)
								{
									m_dicItemPathToInfo[lower_path] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(lower_path)), BackupItemStatus.NotProcessed);
								}
								else
								{
									m_dicItemPathToInfo[lower_path].enumFileStatus = BackupItemStatus.NotProcessed;
								}

								int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
								m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
								Array.Sort(arrIndexes);
								
								string sLowFileName = lower_path.ToLower();

								for(int i = 0 ; i < arrIndexes.Length ; i++)
								{
									if(String.Compare(m_dicIndexToItemPath[arrIndexes[i]].lowPath, sLowFileName, true) == 0)
									{
										var fileInfo = new FileIndexInfo();
										fileInfo.lowPath = lower_path;
										fileInfo.reason = reason;


										m_dicIndexToItemPath[arrIndexes[i]] = fileInfo;
									}
								}
							}
						}
						else
						{
							// A changed file that is already listed is only logged; its stored
							// item and reason stay as they were.
							CoreStaticMembers.ologger.LogToFile("BackupList---AddEntry : Try to Add Same File with Different MDate or Size  to BackUpList " + lower_path, JalteTra.LogActionStatus.head, JalteTra.LogActionType.success);
						}
						bRet = false;
					}
				}
				catch(Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("BackupList---AddEntry Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
					return false;
				}
				// The database write happens still under the instance lock and only after both
				// dictionaries accepted the entry.
				if(bRet)
				{
					AddItemToDB(fsi.FullName, reason);
				}
			}

			if(bRet)
				return true;
			return false;
		}

		/// <summary>
		/// Only collects, and leaves the list unchanged. Each indexed path whose first
		/// sDirectoryPath.Length characters equal sDirectoryPath, ignoring case, is appended to
		/// DeletedFiles in key order; c:\docs matches c:\docs\a.txt. A null DeletedFiles collects
		/// nothing, and errors are swallowed.
		/// </summary>
		public void RemoveDirectoryListing(string sDirectoryPath , ref List<string> DeletedFiles)
		{
			lock(this) 
			{
                try
                {
                    int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
                    Array.Sort(arrIndexes);

                    List<int> lstIndexes = new List<int>();
                    List<string> lstFilesPaths = new List<string>();

                    for (int i = 0; i < arrIndexes.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[arrIndexes[i]].lowPath, 0, sDirectoryPath, 0, sDirectoryPath.Length, true) == 0)
                            if (DeletedFiles != null)
                                DeletedFiles.Add(m_dicIndexToItemPath[arrIndexes[i]].lowPath);
                    }
                }
                catch (Exception) { }
			}
		}

		/// <summary>
		/// Remove the file from the backup list
		/// </summary>
		public void RemoveEntry(FileSystemInfo fsi) 
		{
			lock(this) 
			{
                // vRemoveFromList takes the instance lock again; Monitor locks are reentrant, so
                // the same thread simply re-enters.
                vRemoveFromList(fsi);
			}
		}

        /// <summary>
        /// The instance lock is not held across the loop, so fetches on other threads can run
        /// between single removals; only AddEntry is held off, by the reset event.
        /// </summary>
        public void vBulkRemove(List<string> lstFilesPaths)
        {
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove.... BEGIN REMOVE FILES " , JalteTra.LogActionStatus.head, JalteTra.LogActionType.success);
            eventWaitForBulkProcessing.Reset();
            foreach (string fPath in lstFilesPaths)
            {
                vRemoveFromList(new FileInfo(fPath));
            }
            eventWaitForBulkProcessing.Set();
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove .... END REMOVE FILES ", JalteTra.LogActionStatus.head, JalteTra.LogActionType.success);
        }

        /// <summary>
        /// Removes every index entry and the path entry for the file, ignoring case. The finally
        /// block then deletes its database row even if the in-memory removal threw.
        /// </summary>
        private void vRemoveFromList(FileSystemInfo fsi)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + fsi.FullName, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);

                    // A sorted snapshot lets entries be removed while looping. All matching keys
                    // go, since one path can sit under several indexes, for example after a load
                    // that read duplicate rows.
                    int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
                    Array.Sort(arrIndexes);

                    //delete from dictionary because we want to process the file again
                    string sLowFileName = fsi.FullName.ToLower();
                    for (int i = 0; i < arrIndexes.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[arrIndexes[i]].lowPath, sLowFileName, true) == 0)
                        {
                            m_dicIndexToItemPath.Remove(arrIndexes[i]);
                        }
                    }

                    m_dicItemPathToInfo.Remove(fsi.FullName.ToLower());					
                }
                catch (Exception) { }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + fsi.FullName, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
                    try
                    {
                        RemoveItemFromDB(fsi.FullName);
                    }
                    catch (Exception) { }
                }
            }

        }

		// update items state to not processed
		// for resuming last backup session
		public void vUpdateListToNotProcessedState() 
		{
			lock(this)
			{
                try
                {
                    // Placeholders are skipped; they become NotProcessed anyway when first built.
                    foreach (KeyValuePair<string, BackupItem> kvp in m_dicItemPathToInfo)
                    {
                        if (kvp.Value != null)
                        {
                            kvp.Value.enumFileStatus = BackupItemStatus.NotProcessed;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---vUpdateListToNotProcessedState Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
                }
			}
		}


		public int GetCount()
		{
			// Counts distinct paths, which can be fewer than the index entries when one path sits
			// under several keys.
			int nCount = m_dicItemPathToInfo.Count;

			return nCount;
		}

		/// <summary>
		/// Returns the item with the smallest key, whatever its status, along with that entry's
		/// reason. The cursor moves to that key without advancing. An empty list gives null with
		/// reason NotBackedUp; a key whose path is missing from the path dictionary throws, which
		/// is logged and returns null.
		/// </summary>
		public BackupItem FetchFirstWithReason(out PendingReason reason)
		{
			lock(this) 
			{
				reason = PendingReason.NotBackedUp;
				try
				{
					if(m_dicItemPathToInfo.Count == 0)
						return null;

					int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
					if(arrIndexes.Length > 0)
					{
						m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
						Array.Sort(arrIndexes);
						// GetLowerBound(0) is 0 for this array, so this is the smallest key after
						// sorting.
						m_nCurrentIndex = arrIndexes[arrIndexes.GetLowerBound(0)];
						string sLow = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
						reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;

						if(m_dicItemPathToInfo[sLow] == null)
						{
							m_dicItemPathToInfo[sLow] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sLow)), BackupItemStatus.NotProcessed);
						}
						return m_dicItemPathToInfo[sLow];
					}
				}
				catch(Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("BackupList---FetchFirst Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
					return null;
				}

				return null;
			}
		}

		/// <summary>
		/// Like FetchFirstWithReason without the reason, but returns null when the first item is
		/// not NotProcessed; the cursor still moves to the first key.
		/// </summary>
		public BackupItem FetchFirst()
		{
			lock(this) 
			{			
				try
				{
					if(m_dicItemPathToInfo.Count == 0)
						return null;

                    int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
                    if (arrIndexes.Length > 0)
					{
						m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
						Array.Sort(arrIndexes);
						m_nCurrentIndex = arrIndexes[arrIndexes.GetLowerBound(0)];
						string sLow = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;

						if(m_dicItemPathToInfo[sLow] == null)
						{
							m_dicItemPathToInfo[sLow] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sLow)), BackupItemStatus.NotProcessed);
						}

						if(m_dicItemPathToInfo[sLow].enumFileStatus == BackupItemStatus.NotProcessed)
						{
							return m_dicItemPathToInfo[sLow];
						}
					}

					return null;
				}
				catch(Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("BackupList---FetchFirst Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
					return null;
				}
			}
		}


		/// <summary>
		/// Walks keys in ascending order from the cursor. If the cursor key exists, it returns that
		/// item and advances the cursor by one. If not, it jumps to the next larger key and returns
		/// that item without advancing, so the following call finds that key present.
		/// </summary>
		public BackupItem FetchNextWithReason(out PendingReason reason)
		{
			lock(this) 
			{
				reason = PendingReason.NotBackedUp;
				try
				{
					if(m_dicIndexToItemPath.Keys.Count > 0)
					{
						int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
						m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
						// The pass ends once the cursor is past the largest key: with keys {2, 5,
						// 9} and cursor 10, 9 >= 9 holds, so the cursor returns to 2 and null
						// comes back.
						Array.Sort(arrIndexes);

						// loop until we arrive to the last item in list
						if(m_nCurrentIndex - 1 >= arrIndexes[arrIndexes.GetUpperBound(0)])
						{
							m_nCurrentIndex = arrIndexes[arrIndexes.GetLowerBound(0)];
							return null;
						}
					}

					if(m_dicIndexToItemPath.ContainsKey(m_nCurrentIndex))
					{
						// old behavior. BackupList already contains the fsi_current
						// return the item and increase m_nCurrentIndex
						string sLow = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
						if(m_dicItemPathToInfo[sLow] == null)
						{
							m_dicItemPathToInfo[sLow] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sLow)), BackupItemStatus.NotProcessed);
						}

						reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;
						m_nCurrentIndex++;
						return m_dicItemPathToInfo[sLow];
					}
					else
					{
						// Case:	BackupList doesn't contain the fsi_current anymore,
						//			Maybe it has been removed from the list because it was backed up.
						// Description:	
						//			There is another item in the list with an index bigger than m_nCurrentIndex
						//			we return the item and update m_nCurrentIndex

						int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
						m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
						Array.Sort(arrIndexes);

						//retrieve the item with the next bigger index
						for (int i = 0; i < arrIndexes.Length; i++)
						{
							if (m_nCurrentIndex < arrIndexes[i])
							{
								m_nCurrentIndex = arrIndexes[i];

								string sLow = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
								if (m_dicItemPathToInfo[sLow] == null)
								{
									m_dicItemPathToInfo[sLow] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sLow)), BackupItemStatus.NotProcessed);
								}

								reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;
								return m_dicItemPathToInfo[sLow];
							}
						}
					}
					// Reached when the index dictionary is empty: the end check above is skipped
					// and no key is larger than the cursor.
					return null;
				}
				catch(Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("BackupList---FetchNext Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
					return null;
				}
			}
		}

		/// <summary>
		/// Same cursor walk as FetchNextWithReason without the reason; unlike FetchFirst it returns
		/// items whatever their status.
		/// </summary>
		public BackupItem FetchNext()
		{
			lock(this) 
			{
				try
				{
					if(m_dicIndexToItemPath.Keys.Count > 0)
					{
						int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
						m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
						Array.Sort(arrIndexes);

						// loop until we arrive to the last item in list
                        if (m_nCurrentIndex - 1 >= arrIndexes[arrIndexes.GetUpperBound(0)])
						{
                            m_nCurrentIndex = arrIndexes[arrIndexes.GetLowerBound(0)];
							return null;
						}
					}

					if(m_dicIndexToItemPath.ContainsKey(m_nCurrentIndex))
					{
						// old behavior. BackupList already contains the fsi_current
						// return the item and increase m_nCurrentIndex
						string sLow = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
						m_nCurrentIndex++;
						if(m_dicItemPathToInfo[sLow] == null)
						{
							m_dicItemPathToInfo[sLow] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sLow)), BackupItemStatus.NotProcessed);
						}

                        return m_dicItemPathToInfo[sLow];
					}
					else
					{
						// Case:	BackupList doesn't contain the fsi_current anymore,
						//			Maybe it has been removed from the list because it was backed up.
						// Description:	
						//			There is another item in the list with an index bigger than m_nCurrentIndex
						//			we return the item and update m_nCurrentIndex

						int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
						m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
						Array.Sort(arrIndexes);

						//retrieve the item with the next bigger index
						for (int i = 0; i < arrIndexes.Length; i++)
						{
							if (m_nCurrentIndex < arrIndexes[i])
							{
								m_nCurrentIndex = arrIndexes[i];

								string sLow = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
								if (m_dicItemPathToInfo[sLow] == null)
								{
									m_dicItemPathToInfo[sLow] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sLow)), BackupItemStatus.NotProcessed);
								}

								return m_dicItemPathToInfo[sLow];
							}
						}
					}
					return null;
				}
				catch(Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("BackupList---FetchNext Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
					return null;
				}
			}
		}

		/// <summary>
		/// n is a position in sorted key order, not a key: with keys {2, 5, 9}, n = 1 reads key 5.
		/// Returns null for an out-of-range n or for an item that is not NotProcessed, though
		/// reason is still set in the latter case. The cursor is not moved.
		/// </summary>
		public BackupItem GetAt(int n, out PendingReason reason)
		{
			lock(this) 
			{
				reason = PendingReason.NotBackedUp;
				try
				{
					int[] arrIndexes = new int[m_dicIndexToItemPath.Keys.Count];
					m_dicIndexToItemPath.Keys.CopyTo(arrIndexes, 0);
					Array.Sort(arrIndexes);
					if(n < 0 || n >= arrIndexes.Length)
						return null;
					int nKey = arrIndexes[n];

					lock(this)
					{
						string sLow = m_dicIndexToItemPath[nKey].lowPath;
						if(m_dicItemPathToInfo[sLow] == null)
						{
							m_dicItemPathToInfo[sLow] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sLow)), BackupItemStatus.NotProcessed);
						}
						reason = m_dicIndexToItemPath[nKey].reason;
						return (m_dicItemPathToInfo[sLow].enumFileStatus == BackupItemStatus.NotProcessed ? m_dicItemPathToInfo[sLow] : null);
					}
				}
				catch(Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("BackupList---GetAt Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
					return null;
				}
			}
		}

		/// <summary>
		/// Looks up by lowercased path and turns a placeholder into a NotProcessed item. An
		/// unlisted path makes the indexer throw, which is logged and returns null, so this never
		/// adds to the list.
		/// </summary>
		public BackupItem GetEntry(string sFilePath)
		{
			lock(this) 
			{
				try
				{
					if(m_dicItemPathToInfo[sFilePath.ToLower()] == null)
					{
						m_dicItemPathToInfo[sFilePath.ToLower()] = new BackupItem(new FileInfo(PathHelper.GetWindowsPhysicalPath(sFilePath)), BackupItemStatus.NotProcessed);
					}
                    return m_dicItemPathToInfo[sFilePath.ToLower()];
				}
				catch(Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("BackupList---GetEntry Exc: " + ex.Message, JalteTra.LogActionStatus.head, JalteTra.LogActionType.failed);
					return null;
				}
			}
		}

		public string[] lstGetCopyOfList()
		{
			string[] arrPathCopy;
			lock(this)
			{
				// Copies full paths under the lock, so the returned array does not follow later
				// changes. Order follows the path dictionary, not the index order, and
				// placeholders become full paths through PathHelper without building items.
				arrPathCopy = new string[m_dicItemPathToInfo.Keys.Count];
				int i = 0;
				foreach(KeyValuePair<string, BackupItem> kvp in m_dicItemPathToInfo)
				{
					arrPathCopy[i] = (kvp.Value == null ? new FileInfo(PathHelper.GetWindowsPhysicalPath(kvp.Key)).FullName : kvp.Value.fsiFile.FullName);
					i++;
				}
			}
			return arrPathCopy;
		}
	}
}
