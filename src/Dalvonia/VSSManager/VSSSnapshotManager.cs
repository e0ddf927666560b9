using System;
using System.IO;
using System.Timers;
using System.Threading;
using Dalvonia;
using System.Collections.Generic;
using Alphaleonis.Win32.Vss;

using System.Runtime.InteropServices;

namespace VSSManager
{
	public class VSSSnapshotManager
	{
		public event CreatingVSSSnapshot CreatingVssSnapshtEvent;

		public delegate void CreatingVSSSnapshot();

		public void SetLog(JalteTra.Logger log)
		{
			_logger = log;
		}

		private void WriteLog(string message)
		{
			if (_logger != null)
				_logger.LogToFile(message);
		}

		private void WriteLogError(string message)
		{
			if (_logger != null)
				_logger.LogError(message);
		}

		private void WriteLogException(string message, Exception ex = null)
		{
			if (_logger != null)
				_logger.LogException(message);
		}

		public static VSSSnapshotManager GetInstance()
		{
			if (_vssManager == null)
				_vssManager = new VSSSnapshotManager();

			return _vssManager;
		}
		private const Int32 _retryCount = 2;		
		private Guid _GSnapshotSet = Guid.Empty;

		private IVssImplementation _VssImpl;
		private IVssBackupComponents _VssBComp;

		private DateTime _snapshotCreationDate = DateTime.MinValue;
		
		// Dictionary of drive letters and guids, in the case where a guid is empty
		// then that drive letter wasn't added to the snapshot set, else it was added
		private Dictionary<String, Guid> _aAddedVolumes = new Dictionary<String, Guid>();
		private Int32 snapshotValidationMins = 60;

		private Boolean _bSnapshotValid = false;
		private Boolean _bSnapshotInUse = false;
		private Int32 snapshotCreationTries = 0;
		private static VSSSnapshotManager _vssManager;
		private object _disposeLock = new object();
		private JalteTra.Logger _logger;
		private Int64 minSpaceLimit = 1073741824;
		private VSSSnapshotManager() 
		{
			Settings settings = Settings.GetInstance();

			try
			{
				snapshotValidationMins = Convert.ToInt32((string)settings.GetValue("AppConfig:SnapshotValidationMins",
					Settings.SettingsType.Registry));

				snapshotCreationTries = 0;
			}
			catch (Exception)
			{
				snapshotValidationMins = 60;
			}
		}
		private void WaitForSnapshotEndUse()
		{
			while (_bSnapshotInUse)
				Thread.Sleep(100);
		}

		private DateTime _snapshotCreationTime = DateTime.MinValue;

		// Create Snapshot set for drives that exist in the dictionary, a drive is added
		// to the dictionary when a volume path is requested for it
		private bool CreateVSSSnapshot()
		{
			WriteLog("Creating VSS snapshot set");

			if (_bSnapshotValid)
			{
				WriteLog("Snapshot set already created, using existing");
				return true;
			}

			if (snapshotCreationTries > 2 && _snapshotCreationTime + new TimeSpan(0, 0, snapshotValidationMins, 0) >= DateTime.Now && _snapshotCreationTime != DateTime.MinValue)
			{
				return false;
			}

			if (snapshotCreationTries > 2)
				snapshotCreationTries = 0;

			if (_VssBComp != null)
				DisposeSnapshot();

			try
			{
				WriteLog("Begin creating VSS snapshot set");

				if (CreatingVssSnapshtEvent != null)
					CreatingVssSnapshtEvent();

				_VssImpl = Alphaleonis.Win32.Vss.VssUtils.LoadImplementation();

				_VssBComp = _VssImpl.CreateVssBackupComponents();
				_VssBComp.InitializeForBackup(null);
				_VssBComp.SetBackupState(false, true, VssBackupType.Full, false);

				using (IVssAsyncResult vssAsyncResult = _VssBComp.BeginGatherWriterMetadata(null, null))
				{
					bool result = vssAsyncResult.AsyncWaitHandle.WaitOne(120000);
					if (!result)
						throw new ExternalException("Gether VSS Meta data wait time out");
				}


				{
					int tryCount = 0;
					bool startSnapshotSetSuccess = false;
					EventWaitHandle eventWaitHandle = null;
					do
					{
						try
						{
							string abortMutexName = (string)Dalvonia.Settings.GetInstance().GetValue("mutexs:GUID_VSS_ABORT_MUTEX", Dalvonia.Settings.SettingsType.Registry);

							if (!String.IsNullOrEmpty(abortMutexName))
							{
								try
								{
									eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, abortMutexName);
								}
								catch (Exception)
								{
								}
							}

							_GSnapshotSet = _VssBComp.StartSnapshotSet();
							startSnapshotSetSuccess = true;
						}
						catch (VssSnapshotSetInProgressException snapshotInProgressException)
						{
							if (tryCount + 1 < _retryCount)
							{
								// in case of VssSnapshotInProgressException exception we let it try again
								// but after waiting 10 seconds
								int retryCount = 10;
								do
								{
									if (eventWaitHandle != null)
									{
										// abort if service has stopped
										if (eventWaitHandle.WaitOne(0))
										{
											eventWaitHandle.Close();
											throw new Exception(snapshotInProgressException.Message);
										}
									}

									Thread.Sleep(1000);
									retryCount--;
								} while (retryCount > 0);
							}
							else
							{
								if (eventWaitHandle != null)
									eventWaitHandle.Close();

								throw new Exception(snapshotInProgressException.Message);
							}
						}
						catch (Exception exception)
						{
							if (eventWaitHandle != null)
								eventWaitHandle.Close();

							throw new Exception(exception.Message);
						}

						tryCount++;

					} while (tryCount < _retryCount && !startSnapshotSetSuccess);

					if (eventWaitHandle != null)
						eventWaitHandle.Close();
				}
			}
			catch (ExternalException exVSS)
			{
				WriteLogException("Failed to create VSS snapshot set", exVSS);
				WriteLogException("Exception: " + exVSS.Message, exVSS);
				try
				{
					DisposeSnapshot();
				}
				catch (Exception)
				{
				}
				return false;

			}
			catch (Exception ex)
			{
				WriteLogException("Failed to create VSS snapshot set", ex);
				WriteLogException("Exception: " + ex.Message, ex);
				try
				{
					DisposeSnapshot();
				}
				catch (Exception)
				{
				}
				return false;
			}

			_bSnapshotValid = true;
			return true;
		}


		void Dispose()
		{
			try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);

                WriteLog("Disposing Snapshot Set");

				if (_VssBComp != null)
				{
					try
					{
						WriteLog("Deleting snapshot set");
						_VssBComp.DeleteSnapshotSet(_GSnapshotSet, true);
					}
					catch(Exception exModifySnapShotProp)
					{
						WriteLogException("Failed deleting VSS snapshot");
						WriteLogException("Exception message: ", exModifySnapShotProp);
					}

					try
					{
						WriteLog("Aborting snapshot manager");
						_VssBComp.AbortBackup();
					}
					catch(Exception exAbortBackup)
					{
						WriteLogException("Failed aborting VSS backup");
						WriteLogException("Exception message: ", exAbortBackup);
					}
				
					try
					{
						WriteLog("Deleting snapshot set");
						_VssBComp.DeleteSnapshotSet(_GSnapshotSet, true);
					}
					catch(Exception exModifySnapShotProp)
					{
						WriteLogException("Failed deleting VSS snapshot");
						WriteLogException("Exception message: ", exModifySnapShotProp);
					}
				
					try
					{
						WriteLog("Disposing snapshot manager");
						_VssBComp.Dispose();
					}
                    catch(Exception exDispose)
                    {
                        WriteLogException("Failed disposing VSS snapshot");
                        WriteLogException("Exception message: ", exDispose);
                    }

				}

				_aAddedVolumes.Clear();
				_bSnapshotValid = false;
			}
			catch (Exception ex)
			{
				WriteLogException("Failed to Dispose Snapshot set gracefully", ex);
			}
		}
        
		public void DisposeSnapshot()
		{
			lock (_disposeLock)
			{
				Thread dispThread = new Thread(new ThreadStart(Dispose));

				dispThread.Start();

				if (!dispThread.Join(120000))
				{
					WriteLogException("Disposing snapshot timed-out, possible VSS service is hanging");
					dispThread.Abort();
				}
			}
		}

		public void StartSnapshotUse()
		{
			WriteLog("Setting InUse flag");

			_bSnapshotInUse = true;
		}

		public void EndSnapshotUse()
		{
			WriteLog("Resetting InUse flag");

			_bSnapshotInUse = false;
		}

		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			DisposeSnapshot();
		}

		// Will create a snapshot set which may include other drives besides
		// the drive of the requested sFileName, it will also possibly create snapshots for more drives than the already existing drives in the snapshot set,
		// further volume path requests don't require a re-creation of the snapshot set if the requested drives fall within the ones already
		// created..
		public bool GetVssVolumePath(string sFileName, ref string sVolumePath)
		{
			if (CreateVSSSnapshot())
			{
				string sVolumeName = null;
				string sSlashedVolumeName = null;
				Guid GSnap = Guid.Empty;
				VssSnapshotProperties snapIDSetProps = null;
				int createVolumeSnapshotAttempts = 0;
				int recreateSnapshotSetAttempts = 0;
				if(_snapshotCreationTime == DateTime.MinValue)
					_snapshotCreationTime = DateTime.Now;
				while (true)
				{
					try
					{
						createVolumeSnapshotAttempts++;  // done to avoid an infinite loop of creations..
						if (createVolumeSnapshotAttempts > 2) //2 try's for vss..
							throw new ExternalException("Failed to create VSS snapshot.. retried 2 times. File: " + sFileName);   // drop, as we didn't manage to do a shadow copy..!

						FileInfo fi = new FileInfo(sFileName);
						sVolumeName = fi.Directory.Root.Name;     // here we have, e.g.: "C:\"
						string lowerSlashedVolumeName = sVolumeName.ToLower();

						bool isSmallVolumeFound = false;

						// Buffer for guid, to allow us to reassign guid's when required
						Guid volumeGuid = Guid.Empty;

						bool getSnapshotSetProperties = false;

						if (_aAddedVolumes.Count > 0)
						{
							// try to get guid for this volume, if volume had been added before,
							// a volume is added when a volume path request is made..

							if (_aAddedVolumes.TryGetValue(lowerSlashedVolumeName, out volumeGuid))
							{
								if (volumeGuid != Guid.Empty)
								{
									getSnapshotSetProperties = true;
									GSnap = volumeGuid;
								}
								else
								{
									isSmallVolumeFound = true;
								}
							}
							else
							{
								// try to add the volume to the snapshot set, a volume path request was made for
								// a drive that is not in the snapshot set, reasons could be
								// 1. Drive only appeared at a later stage.
								// 2. The snapshot set was created without containing this drive.
								try
								{
									if (_VssBComp.IsVolumeSupported(lowerSlashedVolumeName) == false)
									{
										sVolumePath = "";
										return false;
									}

									try
									{
										DriveInfo dInfo = new DriveInfo(lowerSlashedVolumeName);

										if (dInfo.AvailableFreeSpace < minSpaceLimit)
										{
											sVolumePath = "";
											return false;
										}
									}
									catch (Exception ex)
									{
										WriteLogException("COuld not determine drive free space, will not create shadow copy: " + lowerSlashedVolumeName ?? "", ex);
									}

									isSmallVolumeFound = true;
								}
								catch (Exception ex)
								{
									WriteLogException("Could not determine if drive is VSS supported: " + lowerSlashedVolumeName ?? "", ex);
									sVolumePath = "";
									return false;
								}

							}
						}

						if (isSmallVolumeFound)
						{
							WriteLog("Need to create a new snapshot set, the requested path volume was not created before");
							WriteLog("New Drive Added: " + lowerSlashedVolumeName);
							try
							{
								DisposeSnapshot();
								// Recreate snapshot with the new drive to be included in the snapshot set
								if(CreateVSSSnapshot())
								{
									_snapshotCreationTime = DateTime.Now;
								}
							}
							catch (Exception exceptSnapAddToSet)
							{
								_bSnapshotValid = false;

								WriteLogException("Failed creating a new snapshot set", exceptSnapAddToSet);
								sVolumePath = "";
								return false;
							}
							continue;
						}


						if (getSnapshotSetProperties == false)
						{
							DriveInfo[] drives = DriveInfo.GetDrives();

							foreach (DriveInfo genitem in drives)
							{
								try
								{
									if(genitem.IsReady == false)
										continue;

									if (_VssBComp.IsVolumeSupported(genitem.Name) == false)
										continue;

									if(genitem.AvailableFreeSpace < minSpaceLimit)
										continue;

									GSnap = _VssBComp.AddToSnapshotSet(genitem.Name);

									_aAddedVolumes[genitem.Name.ToLower()] = GSnap;
								}
								catch (Exception ex)
								{
									WriteLogException("Failed creating volume for drive: " + genitem.Name, ex);
								}
							}

							using (var vssAsyncResult = _VssBComp.BeginPrepareForBackup(null, null))
							{
								bool result = vssAsyncResult.AsyncWaitHandle.WaitOne(120000);
								if (!result)
								{
									_bSnapshotValid = false;
									throw new ExternalException("VSS Begin Prepare For Backup Timed out");
								}
							}

							using (var vssAsyncResult = _VssBComp.BeginDoSnapshotSet(null, null))
							{
								bool result = vssAsyncResult.AsyncWaitHandle.WaitOne(120000);
								if (!result)
								{
									_bSnapshotValid = false;
									throw new ExternalException("VSS Begin Do Snapshot Set Timed out");
								}
							}

							// If we managed to create a volume (add snapshot of volume), check to see if that volume was added to the
							// snapshot set, if it was - then we cool with that..
							bool snapIDSetCreated = false;
							if (_aAddedVolumes.TryGetValue(lowerSlashedVolumeName, out volumeGuid))
							{
								if (volumeGuid != Guid.Empty)
								{
									GSnap = volumeGuid;
									snapIDSetCreated = true;
								}
							}

							// If we could not get Snapshot id for volume from the Snapshot set
							// then we fail, no choice - cannot continue
							if (!snapIDSetCreated)
							{
								sVolumePath = string.Empty;
								return false;
							}
						}

						try
						{
							snapIDSetProps = _VssBComp.GetSnapshotProperties(GSnap);
							if (snapIDSetProps == null)
							{
								// Probably some inconsistency is causing this issue
								// must validate and correct at next attempt
								_aAddedVolumes[lowerSlashedVolumeName] = Guid.Empty;
								continue;
							}
						}
						catch
						{
							// Probably some inconsistency is causing this issue
							// must validate and correct at next attempt
							_aAddedVolumes[lowerSlashedVolumeName] = Guid.Empty;
							continue;
						}

						// Get new volume path..
						sSlashedVolumeName = sFileName.Replace(sVolumeName, snapIDSetProps.SnapshotDeviceObject + @"\");                       // here we get: e.g.: "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\somefolder\somefile.ext"

						sVolumePath = sSlashedVolumeName;
						WriteLog("Original Path: " + sFileName);
						WriteLog("VSS Volume Path: " + sVolumePath);

						return true;
					}
					catch (ExternalException exVSS)
					{
						WriteLogException("Failed getting VSS volume path", exVSS);
						sVolumePath = string.Empty;
						return false;
					}

					catch (Exception ex)
					{
						WriteLogException("Failed getting VSS volume path", ex);
						if (_snapshotCreationTime + new TimeSpan(0, 0, snapshotValidationMins, 0) >= DateTime.Now || _snapshotCreationTime == DateTime.MinValue)
						{
							if (recreateSnapshotSetAttempts == 0)
							{
								// Try to recreate the snapshot set
								WriteLog("Probably something wrong with the snapshot set, recreating...");
								DisposeSnapshot();
								if(CreateVSSSnapshot())
								{
									_snapshotCreationTime = DateTime.Now;
								}
								recreateSnapshotSetAttempts++;
								createVolumeSnapshotAttempts = 0;
								continue;
							}
						}

						sVolumePath = string.Empty;
						return false;
					}
				}
			}
			else
			{
				WriteLogError("Failed getting VSS volume path due to snapshot creation failure");
				sVolumePath = string.Empty;
				snapshotCreationTries++;
				return false;
			}
		}
	}
}
