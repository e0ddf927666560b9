/*
 * Runs the restore-options page of the restore wizard. It sets up the location, replace, date
 * range and hybrid controls, and keeps their enabled states in step as the user toggles them. When
 * the user presses Next, it validates the alternate or hybrid folder. For an in-place restore it
 * instead maps the checked items, or the current parent path, to local paths through
 * ValidateOriginalPath and reports an unreachable target with ShowOriginalDestinationRootError. It
 * then fills a RestoreOptions object, prepares the download cache, configures a RestoreWorkers
 * instance, builds the list of items or the chosen version, and hands that list to StartPopulation
 * on a new thread kept in _startRestoreThread.
 */
namespace Dalvonia
{
	using System;
	using System.Collections.Generic;

	using System.Text;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Drawing;
	using System.Resources;
	using System.Threading;
	using System.IO;

	using QuavaNix;
	using GMessageBox;
	using LanreNor;
	using DalvoniaListViewLib;
	using Dalvonia.CommonTypes;
	using Dalvonia.RestoreManager;
	using QuavaNix;

	
	public partial class RestoreForm : Form
	{
		/// <summary>
		/// Toggles the replace-options panel between heights 0 and 200 with an ease-in-ease-out
		/// transition. The panel's Tag string holds the state and is updated after the transition
		/// is started.
		/// </summary>
		private void btnRestoreOptionExpand_Click(object sender, EventArgs e)
		{
			Transitions.Transition _trans = new Transitions.Transition(new Transitions.TransitionType_EaseInEaseOut(300));

			// The cast gives a string-typed operand, so == compares text. A null or unexpected Tag
			// fails the test and takes the expand branch.
			if ((string)panelResOptReplaceExpandable.Tag == "Expanded")
			{
				btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceObject("EXPAND_CONTROL");
				_trans.add(panelResOptReplaceExpandable, "Height", 0);
				_trans.run();
				panelResOptReplaceExpandable.Tag = "Collapsed";

			}
			else
			{
				btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceObject("COLLAPSE_CONTROL");
				_trans.add(panelResOptReplaceExpandable, "Height", 200);
				_trans.run();
				panelResOptReplaceExpandable.Tag = "Expanded";
			}
		}

		/// <summary>
		/// Puts every control on the page into its default state and loads its text and images from
		/// resources. The defaults are: original location, replace only newer files, and date range
		/// off. The hybrid option is on only when hybrid backup is configured with a folder. It
		/// also positions the date controls relative to each other's current sizes.
		/// </summary>
		private void IntializeRestoreOptionsPanel()
		{
			//Intialize Expandable panel var
			panelResOptReplaceExpandable.Height = btnRestoreOptionExpand.Height;
			btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceObject("EXPAND_CONTROL");
			panelResOptReplaceExpandable.Tag = "Collapsed";
			// The final height is 0, matching the "Collapsed" Tag, so the first click on the
			// expand button opens the panel.
			panelResOptReplaceExpandable.Height = 0;

			//Intialize Location Options
			rbRestoreOriginal.Checked = true;
			rbRestoreAlternateLocation.Checked = false;
			txtBoxAlteranteLoc.Enabled = false;
			btnBrowse.Enabled = false;
			btnBrowse.BackColor = _ColorButtonDisabled;

			//Intialize Replace Options
			rbNewOnly.Checked = true;
			rbDontReplace.Checked = false;
			rbAlwaysReplace.Checked = false;

			//Date Range
			ckbEnableDateRange.Checked = false;
			// Both ends start ticked but disabled, so turning the date range on in
			// ckbEnableDateRange_CheckedChanged enables both pickers at once.
			ckbRangeFrom.Checked = true;
			ckbRangeTo.Checked = true;
			ckbRangeFrom.Enabled = false;
			ckbRangeTo.Enabled = false;
			// The pickers cannot go past the moment this method ran, so no future date can be
			// chosen.
			dateTimePickFrom.MaxDate = System.DateTime.Now;
			dateTimePickTo.MaxDate = System.DateTime.Now;
			dateTimePickFrom.Enabled = false;
			dateTimePickTo.Enabled = false;

			//Load values style values
			lblRestoreOptionsTitle.Text = GHelper.GetResourceString("RESTORE_TITLE", true);
			LblRestoreOptions.Text = GHelper.GetResourceString("RESTORE_OPTIONS_TITLE", true);
			lblRestoreLocation.Text = GHelper.GetResourceString("RESTORE_LOCATION_TITLE", true);
			rbRestoreOriginal.Text = GHelper.GetResourceString("RESTORE_TO_ORG_RB", true);
			rbRestoreAlternateLocation.Text = GHelper.GetResourceString("RESTORE_TO_ALT_RB", true);
			btnBrowse.Text = GHelper.GetResourceString("RESTORE_BTN_BROWSE", true);

			lblReplaceOptions.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_TITLE", true);
			lblReplaceFileInfo.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_INFO", true);
			rbNewOnly.Text = GHelper.GetResourceString("RESTORE_REPLACE_NEWER_RB", true);
			rbDontReplace.Text = GHelper.GetResourceString("RESTORE_DONT_REPLACE_RB", true);
			rbAlwaysReplace.Text = GHelper.GetResourceString("RESTORE_ALWAYS_REPLACE_RB", true);
			
			btnRestoreOptionsBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
			btnRestoreOptionsBack.Text = GHelper.GetResourceString("BTN_BACK", true);
			RestoreTip.SetToolTip(btnRestoreOptionsBack, GHelper.GetResourceString("BTN_BACK", true));
			
			btnRestoreOptionsNext.Text = GHelper.GetResourceString("BTN_NEXT", true);
			RestoreTip.SetToolTip(btnRestoreOptionsNext, GHelper.GetResourceString("BTN_NEXT", true));
			btnRestoreOptionsNext.Image = (Image)GHelper.GetResourceObject("IMG_NEXT");

			ckbMultiThread.Text = GHelper.GetResourceString("IDS_MULTITHREAD_DOWNLOAD", true);

			lblDateRangeTitle.Text = GHelper.GetResourceString("IDS_RESTORE_RANGE", true);
			ckbEnableDateRange.Text = GHelper.GetResourceString("IDS_ENABLE_RESTORE_RANGE", true);
			ckbRangeFrom.Text = GHelper.GetResourceString("FROM",true );
			ckbRangeTo.Text = GHelper.GetResourceString("TO",true );

			ckbResOptHybrid.Text = GHelper.GetResourceString("IDS_HYBRID_LOCATION", true);
			btnHybridBrowse.Text = GHelper.GetResourceString("RESTORE_BTN_BROWSE", true);

			// The hybrid path is prefilled only when hybrid backup is enabled, and the checkbox is
			// ticked only if that configured folder is non-empty.
			txtResOptHybridPath.Text = Settings.GetInstance()._Configurations.EnbaleHybridBackup ? Settings.GetInstance()._Configurations.HybridBackupFolder : "";
			ckbResOptHybrid.Checked = false;
			if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
			{
				ckbResOptHybrid.Checked = !String.IsNullOrEmpty(Settings.GetInstance()._Configurations.HybridBackupFolder);
			}
			// The chained assignment gives the text box and browse button the checkbox state;
			// ckbResOptHybrid_CheckedChanged repeats the same two lines.
			txtResOptHybridPath.Enabled = btnHybridBrowse.Enabled = ckbResOptHybrid.Checked;
			btnHybridBrowse.BackColor = btnHybridBrowse.Enabled ? _ColorButtonBlue : _ColorButtonDisabled;

			#region Align Date Range Controls

			// Example: if ckbRangeFrom.Right is 80, the From picker starts at 81; the To checkbox
			// starts 40 pixels after that picker's right edge, and the To picker 1 pixel after the
			// checkbox.
			dateTimePickFrom.Left = ckbRangeFrom.Right + 1;
			ckbRangeTo.Left = dateTimePickFrom.Right + 40;
			dateTimePickTo.Left = ckbRangeTo.Right + 1;

			btnBrowse.Top = txtBoxAlteranteLoc.Top;
			#endregion
		}

		private void btnRestoreOptionsBack_Click(object sender, EventArgs e)
		{
			// Only the page changes; the choices made here stay as they are.
			GotoPage(Pages.PageBrowse);
		}

		/// <summary>
		/// Shows a warning naming the drive or share that could not be reached. When called off the
		/// UI thread, it re-invokes itself through a cached delegate and returns. Invoke waits, so
		/// the caller resumes after the message box closes on the form's thread.
		/// </summary>
		private void ShowOriginalDestinationRootError(string RootDrive)
		{
			if (this.InvokeRequired)
			{
				if (_delRootError == null)
				{
					_delRootError = new ShowOriginalDestinationRootErrorDelegate(ShowOriginalDestinationRootError);
				}

				this.Invoke(_delRootError, new object[] { RootDrive });
				return;
			}

			//Remove the sub folders from a UNC root path
			string sUNCRoot = System.IO.Path.GetPathRoot(RootDrive);
			if (!String.IsNullOrEmpty(sUNCRoot) && sUNCRoot.Length > 1)
			{
				RootDrive = sUNCRoot;
			}

			GHelper.GMessageBox(String.Format(GHelper.GetResourceString("IDS_ERR_RESTORE_DRIVE_NOT_FOUND", true), RootDrive), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Turns a remote backup path into the local path it would restore to and checks that the
		/// target is reachable. It strips a leading NETWORK, then a Cold Storage or Storage prefix,
		/// each with the one character after it. An empty remainder is a top-level container and
		/// succeeds with an empty LocalPath. On failure, LocalPath holds the drive, root or path to
		/// report, or is empty when no local path could be worked out.
		/// </summary>
		private bool ValidateOriginalPath(string RemotePath, out string LocalPath)
		{
			//Remote path examples
			//Cold Storage
			//Cold Storage/e/
			//e
			//e/Cold Storage/
			//e/Cold Storage/Program Files (x86)/Microsoft Visual Studio 9.0/
			//NETWORK

			if (RemotePath.StartsWith("NETWORK"))
			{
				// Example: "NETWORK/e/Docs" becomes "/e/Docs", and dropping the first character
				// gives "e/Docs".
				RemotePath = RemotePath.Replace("NETWORK", "");
				//Remove the separator if exists
				if (!String.IsNullOrEmpty(RemotePath))
				{
					RemotePath = RemotePath.Remove(0, 1);
				}
			}

			if (RemotePath.StartsWith("Cold Storage"))
			{
				// Example: "Cold Storage/e/" becomes "/e/" and then "e/", while "Cold Storage"
				// alone becomes empty and passes the check below.
				RemotePath = RemotePath.Remove(0, "Cold Storage".Length);
				//Remove the separator if exists
				if (!String.IsNullOrEmpty(RemotePath))
				{
					RemotePath = RemotePath.Remove(0, 1);
				}
			}
			else if 
				(
					RemotePath.StartsWith("Storage")
				)
			{
				RemotePath = RemotePath.Remove(0, "Storage".Length);
				//Remove the separator if exists
				if (!String.IsNullOrEmpty(RemotePath))
				{
					RemotePath = RemotePath.Remove(0, 1);
				}
				
			}
				
			// Nothing remains that maps to this machine, so there is nothing to check.
			if (String.IsNullOrEmpty(RemotePath))
			{
				LocalPath = String.Empty;
				return true;
			}

			string sLocalPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(RemotePath);

			//the local machine folder could not be figured out
			if (String.IsNullOrEmpty(sLocalPath))
			{
				LocalPath = String.Empty;
				return false;
			}

			// For a local drive, only the drive root is checked: a drive that is not ready, such
			// as an empty removable drive, fails. So does a root that DriveInfo rejects with an
			// exception. Both report the drive letter.
			if (VerifyRestoreRequirements.IsLocalDrive(sLocalPath))
			{
				//check if the drive exists
				string sDriveLetter = System.IO.Path.GetPathRoot(sLocalPath);

				try
				{
					DriveInfo info = new DriveInfo(sDriveLetter);
					if (!info.IsReady)
					{
						LocalPath = sDriveLetter;
						return false;
					}
				}
				catch (Exception)
				{
					LocalPath = sDriveLetter;
					return false;
				}
			}
			else
			{
				// A UNC target is checked only at its share root, which is created if missing.
				// When creation throws, the exception is logged and the root is reported; deeper
				// folders are not checked.
				if (Win32.PathIsUNC(sLocalPath))
				{
					//check the root first
					string sUNCRoot = System.IO.Path.GetPathRoot(sLocalPath);
					if (String.IsNullOrEmpty(sUNCRoot))
					{
						sUNCRoot = sLocalPath;
					}

					if (!System.IO.Directory.Exists(sUNCRoot))
					{
						try
						{
							System.IO.Directory.CreateDirectory(sUNCRoot);
						}
						catch (Exception e)
						{
							CoreStaticMembers.ologger.LogToFile(@"Failed to verify UNC destination: " + sUNCRoot, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Detect);
							CoreStaticMembers.ologger.LogToFile(@"Exception: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Detect);
							LocalPath = sUNCRoot;
							return false;
						}
					}

					LocalPath = sLocalPath;
					return true;
				}
				else
				{
					//this is a directory not a drive 'probably'
					string sLocalDrive = System.IO.Path.GetDirectoryName(sLocalPath);

					//if this is empty use the current local path
					if (String.IsNullOrEmpty(sLocalDrive))
					{
						sLocalDrive = sLocalPath;
					}

					try
					{
						sLocalDrive = PathHelper.AddBS(sLocalDrive);
						if (!VerifyRestoreRequirements.TryReconnectDrive(sLocalDrive))
						{
							LocalPath = sLocalPath;
							return false;
						}
					}
					catch (Exception e)
					{
						CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + sLocalPath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Detect);
						CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Detect);
						LocalPath = sLocalPath;
						return false;
					}
				}
			}

			// Reached only for local drives whose root is ready.
			LocalPath = sLocalPath;
			return true;
		}

		/// <summary>
		/// Checks before an in-place restore that every destination is reachable, showing the error
		/// itself for the first one that is not. At the top level of the browse view, it checks
		/// each checked item, skipping the NETWORK, Cold Storage and Storage containers
		/// case-insensitively. Inside a folder, it checks only _sCurrentParentPath. It returns
		/// false on the first failure so the caller stops.
		/// </summary>
		private bool IsAllDrivesExist()
		{
			//for each item in listview if the item needs to be restored then check if its drives are ready

			if (String.IsNullOrEmpty(_sCurrentParentPath))
			{
				foreach (MyListViewItem item in _ThisForm.myListView1.Items)
				{
					
					if (item.CheckState == CheckState.Checked && 
						String.Compare(item.ItemPath, "NETWORK", true) != 0 &&
						String.Compare(item.ItemPath, "Cold Storage", true) != 0 &&
						String.Compare(item.ItemPath, "Storage", true) != 0)
					{
						string sLocalPath;
						// When ValidateOriginalPath leaves LocalPath empty because no local
						// mapping was found, the message falls back to the remote item path.
						if (!this.ValidateOriginalPath(item.ItemPath, out sLocalPath))
						{
							//show error
							this.ShowOriginalDestinationRootError(String.IsNullOrEmpty(sLocalPath) ? item.ItemPath : sLocalPath);
							
							//return
							return false;
						}
					}
				}
			}
			else
			{

				string sLocalPath = String.Empty;

				if (!this.ValidateOriginalPath(_sCurrentParentPath, out sLocalPath))
				{
					//show error
					this.ShowOriginalDestinationRootError(String.IsNullOrEmpty(sLocalPath) ? _sCurrentParentPath : sLocalPath);

					//return
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Adds this machine's special folders to Paths, keyed by RestoreOptions.MachinePaths. Each
		/// entry has its own try block, so a failure, including a duplicate key from Add, leaves
		/// only that key out and the remaining entries are still added.
		/// </summary>
		private void FillCurrentMachinePaths(ref Dictionary<RestoreOptions.MachinePaths, string> Paths)
		{
			try
			{
				Paths.Add(RestoreOptions.MachinePaths.Desktop, System.Environment.GetFolderPath( System.Environment.SpecialFolder.Desktop ));
			}
			catch
			{ }

			try
			{
				Paths.Add(RestoreOptions.MachinePaths.My_Documents, System.Environment.GetFolderPath( System.Environment.SpecialFolder.Personal ));
			}
			catch
			{ }

			try
			{
				Paths.Add(RestoreOptions.MachinePaths.My_Pictures, System.Environment.GetFolderPath( System.Environment.SpecialFolder.MyPictures ));
			}
			catch
			{ }

			try
			{
				Paths.Add(RestoreOptions.MachinePaths.My_Music, System.Environment.GetFolderPath( System.Environment.SpecialFolder.MyMusic ));
			}
			catch
			{ }

			try
			{
				Paths.Add(RestoreOptions.MachinePaths.Common_Application_Data, System.Environment.GetFolderPath( System.Environment.SpecialFolder.CommonApplicationData ));
			}
			catch
			{ }

			try
			{
				Paths.Add(RestoreOptions.MachinePaths.Program_Files, System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
			}
			catch
			{ }

			try
			{
				// The ProgramFiles(x86) variable exists on 64-bit Windows. When it is missing or
				// empty, the ordinary Program Files folder is stored, so the key gets a value
				// either way.
				string sProgramFilesX86 = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				Paths.Add(RestoreOptions.MachinePaths.Program_FilesEX86, String.IsNullOrEmpty(sProgramFilesX86) ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) : sProgramFilesX86);
			}
			catch
			{ }

			try
			{
				Paths.Add(RestoreOptions.MachinePaths.System_32, System.Environment.GetFolderPath( System.Environment.SpecialFolder.System ));
			}
			catch
			{ }

			try
			{
				// This entry is filled through SHGetFolderPath via Settings, writing into a
				// StringBuilder buffer, rather than through Environment.GetFolderPath like the
				// entries above.
				StringBuilder sb = new StringBuilder(259);
				int csidl = 14;
				Settings.SHGetFolderPath(IntPtr.Zero, csidl, IntPtr.Zero, 0, sb);
				string sResult = sb.ToString();

				Paths.Add(RestoreOptions.MachinePaths.PathVideos, sResult);
			}
			catch (Exception)
			{}
		}

		/// <summary>
		/// Points the hybrid restore at the hybrid folder itself. If currentPath is missing,
		/// already names that folder, or has no child of that name, currentPath is returned
		/// unchanged; otherwise the matching child's full path is returned. The name is
		/// _DalvoniaHybrid, or for branded builds _Hybrid when ProductName is exactly Hybrid and
		/// _&lt;ProductName&gt;Hybrid otherwise. Example: ProductName "X" gives "_XHybrid". Names
		/// are compared ignoring case.
		/// </summary>
		private string UpdateHybridLocation(string currentPath)
		{
			if (! System.IO.Directory.Exists(currentPath))
			{
				return currentPath;
			}

			string sBrandedHybridFolderName = "_DalvoniaHybrid";	
			BrandingVars branding = _settingsObj._brandingVars;
			if (branding.IsBranded)
			{
				sBrandedHybridFolderName = String.Compare(branding.ProductName, "Hybrid") == 0 ? "_Hybrid" : String.Format("_{0}Hybrid", branding.ProductName);	
			}
			
			DirectoryInfo di = new DirectoryInfo(currentPath);

			if (String.Compare(di.Name, sBrandedHybridFolderName, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.IgnoreCase) == 0)
			{
				return currentPath;
			}

			//get all sub folders
			DirectoryInfo[] children = di.GetDirectories();

			//looking for Hybrid folder in it the sub folders
			foreach (DirectoryInfo sub_info in children)
			{
				//found Hybrid folder
				if (String.Compare(sub_info.Name, sBrandedHybridFolderName, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.IgnoreCase) == 0)
				{
					// Example: "D:\Backup\" holding a "_DalvoniaHybrid" child returns
					// "D:\Backup\_DalvoniaHybrid".
					return sub_info.FullName;
				}
			}

			return currentPath;
		}

		/// <summary>
		/// Input and drive checks run before any page change, so a failed check leaves the user on
		/// this page with a message. The page switches to progress only once the worker is
		/// configured, and the background population starts last.
		/// </summary>
		private void btnRestoreOptionsNext_Click(object sender, EventArgs e)
		{
			// A second click while the earlier StartPopulation thread is still alive is logged and
			// ignored.
			if (_startRestoreThread != null && _startRestoreThread.IsAlive)
			{
				CoreStaticMembers.ologger.LogToFile("Restore thread already running", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Restore);
				return;
			}

			//if the file is version file
			if (IsVersionRestore && _fileVersion == null)
			{
				//log error which is that the user managed to press next button even though file version is empty 
				CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
				//Back to browse page

				this.GotoPage(Pages.PageBrowse);

				//return
				return;
			}

			// A version restore needs both a _fileVersion and its SelectedFile; if either is
			// missing, the click is logged and the user is sent back to browse.
			if (IsVersionRestore && _fileVersion != null && String.IsNullOrEmpty(_fileVersion.SelectedFile))
			{
				//log error which is that the user managed to press next button even though file version is empty 
				CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
				//Back to browse page

				this.GotoPage(Pages.PageBrowse);

				//return
				return;
			}
			
			//validate the location checked alternative location
			if (rbRestoreAlternateLocation.Checked)
			{ 
				//if empty
				if (String.IsNullOrEmpty(txtBoxAlteranteLoc.Text))
				{
					//GetResourceString is done in order to keep it synchronized with the rest code
					string sErrDesPath = GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR", true);
					GHelper.GMessageBox(sErrDesPath, GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					txtBoxAlteranteLoc.Focus();
					return;
				}

				//if the path is long
				if (txtBoxAlteranteLoc.Text.Length > CoreStaticMembers.MAX_PATH)
				{
					//GetResourceString is done in order to keep it synchronized with the rest code
					string sErrDesPath = GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR", true);
					// A path longer than CoreStaticMembers.MAX_PATH gets the same message as an
					// empty one.
					GHelper.GMessageBox(sErrDesPath, GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					txtBoxAlteranteLoc.Focus();
					return;
				}

				VerifyRestoreRequirements _objVeriRestoreFunctions = new VerifyRestoreRequirements();
				// This access check runs only once the text is known to be non-empty and within
				// length.
				if (_objVeriRestoreFunctions.IsLocationAccessible(txtBoxAlteranteLoc.Text, true) == false)
				{
					//GetResourceString is done in order to keep it synchronized with the rest code
					string sErrDesPath = GHelper.GetResourceString("RESTORE_CANT_ACCESS_DIRECTORY", true);
					GHelper.GMessageBox(sErrDesPath, GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					txtBoxAlteranteLoc.Focus();
					return;
				}
			}

			//hybrid backup
			if (ckbResOptHybrid.Checked)
			{
				if (String.IsNullOrEmpty(txtResOptHybridPath.Text))
				{
					GHelper.GMessageBox(GHelper.GetResourceString("IDS_HYBRID_RESTORE_LOCATION_ERROR", true), GHelper.GetResourceString("APP_TITLE", true),
							MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					txtResOptHybridPath.Focus();
					return;
				}
				else
				{
					try
					{
						if (!System.IO.Directory.Exists(txtResOptHybridPath.Text))
						{
							// The throw sends a missing folder into the same catch that shows the
							// hybrid location error.
							throw new Exception("Hybrid directory does not exist");
						}

					}
					catch (Exception)
					{
						GHelper.GMessageBox(GHelper.GetResourceString("IDS_HYBRID_RESTORE_LOCATION_ERROR", true), GHelper.GetResourceString("APP_TITLE", true),
							MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
						txtResOptHybridPath.Focus();
						return;
					}
				}
			}



			//Collect restore settings to an instance of RestoreOptions class
			RestoreOptions restoreOptions = new RestoreOptions();
			// The options carry the current browse folder so the worker knows where the checked
			// items sit.
			restoreOptions.sCurrentViewParentPath = _sCurrentParentPath;
			//Restore location
			if (rbRestoreOriginal.Checked)
			{
				//If restore as is make sure drives are ready first
				if (!this.IsAllDrivesExist())
				{
					// IsAllDrivesExist has already shown the error for the unreachable target.
					return;
				}
				restoreOptions.RL = RestoreOptions.RestoreLocation.RestoreOriginal;
			}
			else
			{
				restoreOptions.RL = RestoreOptions.RestoreLocation.RestoreAlternate;
				restoreOptions.sAlternativeLocation = txtBoxAlteranteLoc.Text;

				//Strip the first path( cold storage since its equal to root)
				if(restoreOptions.sCurrentViewParentPath.StartsWith("Cold Storage/"))
				{
					// Example: "Cold Storage/e/Docs" becomes "e/Docs", so that container level is
					// not recreated under the alternate folder.
					restoreOptions.sCurrentViewParentPath = restoreOptions.sCurrentViewParentPath.Remove(0, "Cold Storage/".Length);
				}
			}
			//Restore File replace options
			if (rbNewOnly.Checked)
			{
				restoreOptions.RO = RestoreOptions.ReplaceOptions.RestoreOnlyNewDest;
			}
			else if (rbDontReplace.Checked)
			{
				restoreOptions.RO = RestoreOptions.ReplaceOptions.DontReplace;
			}
			else
			{
				// AlwaysReplace is used whenever neither of the first two radio buttons is
				// checked.
				restoreOptions.RO = RestoreOptions.ReplaceOptions.AlwaysReplace;
			}

			restoreOptions.sDownloadCacheFolder = _settingsObj._DalvoniaPaths.JobFolder;
			restoreOptions.sDownloadCacheFolder = PathHelper.AddBS(restoreOptions.sDownloadCacheFolder);
			restoreOptions.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
			if (ckbResOptHybrid.Checked)
			{
				restoreOptions.sHybridLocation = UpdateHybridLocation(txtResOptHybridPath.Text);
				// Forward slashes become backslashes, e.g. "D:/Backup/_DalvoniaHybrid" becomes
				// "D:\Backup\_DalvoniaHybrid".
				restoreOptions.sHybridLocation = restoreOptions.sHybridLocation.Replace('/', '\\');
			}

			restoreOptions.sRestoreHybrid = ckbResOptHybrid.Checked;

			if (!System.IO.Directory.Exists(restoreOptions.sDownloadCacheFolder))
			{
				System.IO.Directory.CreateDirectory(restoreOptions.sDownloadCacheFolder);
			}

			// The cache is emptied for a fresh restore and kept as it is when ContinueOldCSRestore
			// is set.
			if (!ContinueOldCSRestore)
				PathHelper.EmptyDirectory(restoreOptions.sDownloadCacheFolder);

			//Start restore job based on restore options
			_restoreWorker = new RestoreWorkers();
			_restoreWorker.Options = restoreOptions;

			// The worker gets the signed-in account, machine id and flags copied from _UserInfo.
			MachineInfo _prevMachineInfo = new MachineInfo();
			_prevMachineInfo.AccountEmail = _UserInfo.UserName;
			_prevMachineInfo.AccountPassWord = _UserInfo.Password;
			_prevMachineInfo.MachineGUID = _UserInfo.GUID;
			_prevMachineInfo.Flags = _UserInfo.MachineFlags;
			 
			Settings tmpSettings = Settings.CreateNewInstance();
			tmpSettings.LoadOnlineSettings(_prevMachineInfo.AccountEmail, _prevMachineInfo.AccountPassWord, _prevMachineInfo.MachineGUID, "", "", "");

			_restoreWorker.SetMachineInfo(_prevMachineInfo);
			// The handlers are attached before the population thread starts, so every event the
			// worker raises reaches the form.
			_restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(CopyComplete);
			_restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(CopyProgress);
			_restoreWorker.eventWorkerXDeltaComplete += new RestoreWorkers.WorkerXDeltaCompleteDelegate(XDeltaComplete);
			_restoreWorker.eventWorkerCopyChunkComplete += new RestoreWorkers.WorkerCopyChunkCompleteDelegate(CopyChunkComplete);

			if (_UserInfo.IsEncrypted)
			{
				_restoreWorker.IsCustomEncrypted = true;
				_restoreWorker.EncryptionPassword = _UserInfo.EncryptionPassword;				
			}

			// Only a fully checked box counts; Indeterminate is treated as off.
			_restoreWorker.bRestoreDeletedFiles = ckbShowDeleted.CheckState == CheckState.Checked;
			
			// With nothing checked and no version chosen, the user goes back to browse. Otherwise
			// the progress page is shown now, before the item list is built.
			if (!_ThisForm.IsAnyItemCheckedInView() && !IsVersionRestore)
			{
				this.GotoPage(Pages.PageBrowse);
				GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED", true), GHelper.GetResourceString("APP_TITLE", true), 
					MessageBoxButtons.OK, MessageBoxIcon.None ,MessageBoxDefaultButton.Button1);
				return;
			}		
			else
			{
				this.GotoPage(Pages.PageProgress);
			}
			
			//fill current machine paths
			FillCurrentMachinePaths(ref _restoreWorker.Options.CurrentMachinePaths);

			// Add throws on a duplicate key, so the first value for each key is kept and later
			// ones are skipped.
			foreach (KeyValuePair<RestoreOptions.MachinePaths, string> kv in _CurrentMachine.MachinePaths)
			{
				try
				{
					_restoreWorker.Options.RestoreMachinePaths.Add(kv.Key, kv.Value);
				}
				catch (Exception)
				{ }
			}


			#region Adding_to_Files_Table
			//add items to files table
			Dictionary<string, bool> filesToPopulate = new Dictionary<string, bool>();
			
			// filesToPopulate maps each checked path to whether it is a folder; duplicate paths
			// are dropped by the empty catch. Any one checked item under Cold Storage or Storage
			// puts the whole job in cold storage mode.
			if (!IsVersionRestore)
			{
				foreach (MyListViewItem item in _ThisForm.myListView1.Items)
				{
					//only checked items will be parsed
					if (item.CheckState == CheckState.Checked)
					{
						//if item is cold storage or a child of a cs folder
						if (item.ItemPath.StartsWith("Cold Storage") ||
							item.ItemPath.StartsWith("Storage"))
						{
							this._restoreWorker.bIsColdStorageRestore = true;
						}
						try
						{
							filesToPopulate.Add(item.ItemPath, item.IsFolder);
						}
						catch
						{ }
					}
				}

				if (ckbEnableDateRange.Checked)
				{
					_restoreWorker.EnableDateRange = true;
					// An unticked end is left open: From ticked with To unticked gives a range
					// from the From date up to DateTime.MaxValue.
					_restoreWorker.DateRangeStart = ckbRangeFrom.Checked ? dateTimePickFrom.Value : DateTime.MinValue;
					_restoreWorker.DateRangeEnd = ckbRangeTo.Checked ? dateTimePickTo.Value : DateTime.MaxValue;
				}
				_restoreWorker.MultiThreadedDownload = ckbMultiThread.Checked;
			}
			else
			{
				//if the file is under cs or a child of cs
				if (_fileVersion.SelectedFile.StartsWith("Cold Storage") ||
					_fileVersion.SelectedFile.StartsWith("Storage"))
				{
					_restoreWorker.bIsColdStorageRestore = true;
				}


				// A version restore always sends a single file, marked as not a folder.
				_restoreWorker.IsVersionRestore = true;
				_restoreWorker.FileVersion = _fileVersion.VersionNumber;
				filesToPopulate.Add(_fileVersion.SelectedFile, false);
			}

			// An empty list returns to browse instead of starting a thread with nothing to do.
			if (filesToPopulate.Count == 0)
			{
				this.GotoPage(Pages.PageBrowse);
				return;
			}

			#endregion

			if(_restoreWorker.bIsColdStorageRestore)
			{
				// The cold storage database is set up here, before the population thread starts.
				InitCSDB();
			}

			ThreadStart _tStart = delegate()
			{
				StartPopulation(filesToPopulate);
			};
			// The thread is kept in _startRestoreThread so the guard at the top of this handler
			// can see a restore still running.
			_startRestoreThread = new Thread(_tStart);
			_startRestoreThread.Start();
		}

		/// <summary>
		/// Creates or opens the cold storage restore database, asking for a fresh one unless
		/// ContinueOldCSRestore is set, and then opens its writers. Each failure is logged, and the
		/// method returns normally either way.
		/// </summary>
		private void InitCSDB()
		{
			//create cs db, create/clean it if not there before proceeding
			if (!_restoreWorker.InitCSRestoreJob(!this.ContinueOldCSRestore))
			{
				//Log error
				CoreStaticMembers.ologger.LogError("Failed to create or open CS restore DB");
			}

			//OPEN CS DB FOR WRITING AND MAKE SURE DB is not already opened
			if (!_restoreWorker.InitCSRestoreDBForWriting())
			{
				//Log error
				CoreStaticMembers.ologger.LogError("Failed to open data base writers");
			}
		}
		
		/// <summary>
		/// The dialog opens at the current text when there is any. Its result is not checked: any
		/// non-empty SelectedPath, including the prefilled one after a cancel, is written back
		/// through PathHelper.AddBS.
		/// </summary>
		private void btnBrowse_Click(object sender, EventArgs e)
		{
			folderBrowserDialog1.ShowNewFolderButton = true;
			folderBrowserDialog1.Description = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
			if (!String.IsNullOrEmpty(this.txtBoxAlteranteLoc.Text))
			{
				folderBrowserDialog1.SelectedPath = this.txtBoxAlteranteLoc.Text;
			}
			folderBrowserDialog1.ShowDialog();
			if (!String.IsNullOrEmpty(folderBrowserDialog1.SelectedPath))
			{
				txtBoxAlteranteLoc.Text = PathHelper.AddBS(folderBrowserDialog1.SelectedPath);
			}
		}

		/// <summary>
		/// Keeps the alternate radio button, text box and browse button opposite to
		/// rbRestoreOriginal whichever way it changes.
		/// </summary>
		private void rbRestoreOriginalCheckChanged(object sender, EventArgs args)
		{
			if (rbRestoreOriginal.Checked == true)
			{
				rbRestoreAlternateLocation.Checked = false;
				txtBoxAlteranteLoc.Enabled = false;
				btnBrowse.Enabled = false;
				btnBrowse.BackColor = _ColorButtonDisabled;
			}
			else
			{
				rbRestoreAlternateLocation.Checked = true;
				txtBoxAlteranteLoc.Enabled = true;
				btnBrowse.Enabled = true;
				btnBrowse.BackColor = _ColorButtonBlue;
			}
		}

		/// <summary>
		/// Turning the range on enables both end checkboxes, but each picker is enabled only if its
		/// end is ticked; turning it off disables all four controls.
		/// </summary>
		private void ckbEnableDateRange_CheckedChanged(object sender, EventArgs e)
		{
			ckbRangeFrom.Enabled = ckbEnableDateRange.Checked;
			ckbRangeTo.Enabled = ckbEnableDateRange.Checked;
			dateTimePickFrom.Enabled = ckbEnableDateRange.Checked && ckbRangeFrom.Checked;
			dateTimePickTo.Enabled = ckbEnableDateRange.Checked && ckbRangeTo.Checked;
		}

		private void ckbRangeFrom_CheckedChanged(object sender, EventArgs e)
		{
			// The end checkbox is enabled only while the date range is on, so the picker follows
			// it only within that state.
			dateTimePickFrom.Enabled = ckbRangeFrom.Checked;
		}

		private void ckbRangeTo_CheckedChanged(object sender, EventArgs e)
		{
			dateTimePickTo.Enabled = ckbRangeTo.Checked;
		}

		private void btnHybridBrowse_Click(object sender, EventArgs e)
		{
			folderBrowserDialog1.ShowNewFolderButton = true;
			folderBrowserDialog1.Description = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
			if (!String.IsNullOrEmpty(this.txtResOptHybridPath.Text))
			{
				folderBrowserDialog1.SelectedPath = this.txtResOptHybridPath.Text;
			}
			folderBrowserDialog1.ShowDialog();
			if (!String.IsNullOrEmpty(folderBrowserDialog1.SelectedPath))
			{
				this.txtResOptHybridPath.Text = PathHelper.AddBS(folderBrowserDialog1.SelectedPath);
			}
		}

		private void ckbResOptHybrid_CheckedChanged(object sender, EventArgs e)
		{
			// Same rule as in IntializeRestoreOptionsPanel: the text box and browse button follow
			// the checkbox, and the button colour shows whether it is enabled.
			txtResOptHybridPath.Enabled = btnHybridBrowse.Enabled = ckbResOptHybrid.Checked;
			btnHybridBrowse.BackColor = btnHybridBrowse.Enabled ? _ColorButtonBlue : _ColorButtonDisabled;
		}

		#region LOG REPORT VERIFY

		/// <summary>
		/// Counts successful status reports: the first ERROR_SUCCESS marks the start report as sent
		/// and each later one marks the stop report; other codes are ignored.
		/// </summary>
		private void OnStatusReportSuccess(DalvoniaErrorCodes code)
		{
			switch (code)
			{
				case DalvoniaErrorCodes.ERROR_SUCCESS:
					if (!this._startReportSent)
					{
						this._startReportSent = true;
					}
					else
					{
						this._stopReportSent = true;
					}

					break;

			}
		}


		private void OnStatusReportFailed(DalvoniaErrorCodes code)
		{
		}

		#endregion
	}

}
