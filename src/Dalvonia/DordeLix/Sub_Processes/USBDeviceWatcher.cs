using System.IO;
using DordeLix.Monitor;
using LanreNor;

namespace DordeLix.Sub_Processes
{
    // A volume attached while the watcher runs: its GUID marker is read or written, its selected items watched, and the engine told.
    public class USBDeviceWatcher
    {
        public static readonly USBDeviceWatcher Instance = new USBDeviceWatcher();
        public USBDriveDetector driveDetector = new USBDriveDetector();
        public event DordeLixEvents.DriveConnectedEventDelegate eventDriveConected;

        private USBDeviceWatcher()
        {
            driveDetector.DeviceArrived += OnDeviceArrived;
        }

        private void OnDeviceArrived(object sender, DriveDetectorEventArgs e)
        {
            foreach (char cDriveLetter in e.ControllerDriveLetter)
            {
                string sRoot = (cDriveLetter + @":\").ToLower();
                if (MonitorLayer.Instance.oFiltersManager != null)
                {
                    MonitorLayer.Instance.oFiltersManager.bUpdateFilterListWithNewDriveName(sRoot);
                    MonitorLayer.Instance.MonitorPath(sRoot);
                }
                if (eventDriveConected != null)
                    eventDriveConected(new FolderChangeEvent(new DirectoryInfo(sRoot), EventChangeType.CREATED));
            }
        }
    }
}
