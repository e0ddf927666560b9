/*
 * Starts and stops file-system monitoring and re-raises its change events. vStartWatcher builds
 * one TormeVelManager and loads, in order, the drive list, the filters from the given XML, the
 * selected drives and any auto-exclude filters. It stops at the first load that fails, and
 * otherwise hands that same manager to the MonitorLayer, FileSystemEventProcessor and
 * FileSystemEventExecutor singletons. When the watcher setting is on, it subscribes to the
 * executor's and USB watcher's events and forwards each one through this class's own events.
 * vStartWatcher must run first, because the other public methods rely on the fields it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordeLix.TormeVel;
using DordeLix.Monitor;
using DordeLix.Sub_Processes;
using System.Windows.Forms;

using LanreNor;
using Dalvonia.CommonTypes;

using System.IO;
using Dalvonia;

namespace DordeLix
{
    public class DordeLix : DordeLixEvents
    {
        /// <summary>
        /// Replaced on each vStartWatcher call. It stays null until then, so calling
        /// vAddExcludeFileFilter first throws NullReferenceException.
        /// </summary>
        TormeVelManager oFiltersManager = null;
        /// <summary>
        /// Set only once vStartWatcher gets past every load step. Until then, vHandleDriveChange
        /// ignores messages.
        /// </summary>
        USBDriveDetector oDriveDetector = null;

        public override event FileChangeEventDelegate eventFileChanged;
        public override event FolderChangeEventDelegate eventFolderChanged;
        public override event FileDeletedEventDelegate eventFileDeleted;
        public override event DriveConnectedEventDelegate eventDriveConected;

        private delegate void dAction();

        public void vStartWatcher(string sDataXMLPath,string sAutoExludePath ,bool bForceAddDrives = false)
        {

            CoreStaticMembers.ologger.LogToFile("Start Program ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Start);

            oFiltersManager = new TormeVelManager();

            CoreStaticMembers.ologger.LogToFile("Load Drive List", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Start);

            // Each failed load returns early, so no singleton receives the new manager and no
            // events are hooked up.
            if (!oFiltersManager.bLoadDriveList())
            {
                return;
            }

            List<string> lstErrorFilters = new List<string>();

            CoreStaticMembers.ologger.LogToFile("Load filters from Data.xml located on Run Directory of the exe ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Start);

            if (!oFiltersManager.bLoadFilters(sDataXMLPath,out lstErrorFilters))
            {
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Load Drive List with GUIDz", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Start);

            if (!oFiltersManager.bLoadSelectedDrivesWithGUIDz(bForceAddDrives))
            {
                return;
            }


            Settings oSetting = Settings.GetInstance();
            List<string> lstAutoExcludeFilters = new List<string>();
            if (oSetting._Configurations.EnableAutoExclude)
            {
                CoreStaticMembers.ologger.LogToFile("Load filters from AutoExclude.xml located on Run Directory of the exe ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Start);

                if (!oFiltersManager.bLoadFilters(sAutoExludePath, out lstAutoExcludeFilters))
                {
                    return;
                }
            }

            // The extended auto-exclude file is loaded whenever it exists, even when
            // EnableAutoExclude is off.
            if (File.Exists(oSetting._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                CoreStaticMembers.ologger.LogToFile("Load filters from AutoExcludeEx.xml located on Run Directory of the exe ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Start);

                if (!oFiltersManager.bLoadFilters(oSetting._DalvoniaPaths.AutoExcludeXMLPathEx, out lstAutoExcludeFilters))
                {
                    return;
                }
            }


            // All three singletons get the same manager object, so filters added later through
            // vAddExcludeFileFilter land in that one object.
            MonitorLayer.Instance.oFiltersManager = oFiltersManager;
            oDriveDetector = USBDeviceWatcher.Instance.driveDetector;



            FileSystemEventProcessor.Instance.oFiltersManager = oFiltersManager;
            FileSystemEventExecutor.Instance.oFiltersManager = oFiltersManager;


            // With this setting off, the filters are still loaded and shared, but nothing is
            // subscribed and vMonitorDrives is not called.
            if (Dalvonia.Settings.GetInstance().EnableWatcher())
            {
                FileSystemEventExecutor.Instance.eventFileChanged += new FileChangeEventDelegate(Instance_eventFileChanged);
                FileSystemEventExecutor.Instance.eventFolderChanged += new FolderChangeEventDelegate(Instance_eventFolderChanged);
                FileSystemEventExecutor.Instance.eventFileDeleted += new FileDeletedEventDelegate(Instance_eventFileDeleted);

                USBDeviceWatcher oDeviceWatcher = USBDeviceWatcher.Instance;
                oDeviceWatcher.eventDriveConected += new DriveConnectedEventDelegate(Instance_eventDriveConected);
                // Only the errors from the first bLoadFilters call are passed on here, not the
                // auto-exclude lists.
                oFiltersManager.vMonitorDrives(lstErrorFilters, false);
            }
            
        }

        /// <summary>
        /// Each forwarding handler checks for subscribers first, because raising an event with none
        /// attached would throw. With no subscribers, the event is simply dropped.
        /// </summary>
        void Instance_eventDriveConected(FolderChangeEvent oChangeEventParam)
        {
            if (eventDriveConected != null)
            {
                eventDriveConected(oChangeEventParam);
            }
        }

        void Instance_eventFileDeleted(DeleteChangeEvent oFileDeleteEventParam)
        {
            if (eventFileDeleted != null)
            {
                eventFileDeleted(oFileDeleteEventParam);
            }
        }

        void Instance_eventFolderChanged(FolderChangeEvent oChangeEventParam)
        {
            if (eventFolderChanged != null)
            {
                eventFolderChanged(oChangeEventParam);
            }
        }

        void Instance_eventFileChanged(FileChangeEvent oChangeEventParam)
        {
            if (eventFileChanged != null)
            {
                eventFileChanged(oChangeEventParam);
            }
        }

        void vStartUSBWatcherThread()
        {
        }


        /// <summary>
        /// Only MonitorLayer is told to stop. The subscriptions made in vStartWatcher stay
        /// attached.
        /// </summary>
        public  void vStopWatcher()
        {
            MonitorLayer.Instance.Terminate();
        }

        /// <summary>
        /// The host form passes its device-change window messages here.
        /// </summary>
        public void vHandleDriveChange(ref Message m)
        {
            if(oDriveDetector != null)
                oDriveDetector.vHandleDeviceChangeWindowsMessage(ref m);
        }

        /// <summary>
        /// Adds one lower-cased manual exclusion per path, then sorts the filter list once after
        /// all of them are added.
        /// </summary>
        public void vAddExcludeFileFilter(List<string> lstFilePath)
        {
            GsFilter fltFilter;
            foreach (string sfile in lstFilePath)
            {
                fltFilter = new GsFilter();
                fltFilter.bManualExclude = true;
                fltFilter.enumFilterMode = FilterMode.Ecxlude;
                fltFilter.sItemPath = sfile.ToLower();
                fltFilter.sMasks = new List<string>();
                fltFilter.enumItemType = ItemType.File;

                // A trailing backslash marks a folder that covers its subfolders. For example,
                // "C:\Temp\" becomes "c:\temp". TrimEnd strips every trailing backslash, not just
                // one.
                if (fltFilter.sItemPath.EndsWith(@"\"))
                {
                    fltFilter.sItemPath = fltFilter.sItemPath.TrimEnd(new char[] { '\\' });
                    fltFilter.enumItemType = ItemType.Folder;
                    fltFilter.bIncludeSub = true;
                }

                this.oFiltersManager.vAddSingleFilter(fltFilter);
            }
            this.oFiltersManager.vSortFiltersList();
        }
    }
}
