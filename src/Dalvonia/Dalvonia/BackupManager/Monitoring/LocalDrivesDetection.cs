using System.Collections.Generic;
using System.IO;

namespace Dalvonia.BackupManager.Monitoring
{
    // Splits the machine's drives into local ones (backed up) and network ones (backed up only when the policy allows it).
    public static class LocalDrivesDetection
    {
        public static List<DriveInfo> GetLocalDrives()
        {
            List<DriveInfo> lstLocalDrives = new List<DriveInfo>();
            foreach (DriveInfo oDrive in DriveInfo.GetDrives())
            {
                if (oDrive.DriveType != DriveType.Network && oDrive.DriveType != DriveType.NoRootDirectory)
                    lstLocalDrives.Add(oDrive);
            }
            return lstLocalDrives;
        }

        public static List<string> GetNonLocalDrives()
        {
            List<string> lstNonLocalDrives = new List<string>();
            foreach (DriveInfo oDrive in DriveInfo.GetDrives())
            {
                if (oDrive.DriveType == DriveType.Network)
                    lstNonLocalDrives.Add(oDrive.Name);
            }
            return lstNonLocalDrives;
        }
    }
}
