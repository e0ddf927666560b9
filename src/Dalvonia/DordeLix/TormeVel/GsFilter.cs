using System.Collections.Generic;
using System.IO;

namespace DordeLix.TormeVel
{
    // One watcher rule: an item of Data.xml or AutoExclude[Ex].xml, or a manual exclusion.
    public class GsFilter
    {
        public string sItemPath;
        public bool bIncludeSub;
        public bool bManualExclude;
        public bool bSkipWatch;
        public bool bIsColdStorage;
        public FilterMode enumFilterMode;
        public ItemType enumItemType;
        public int nMaskType;
        public List<string> sMasks = new List<string>();
        public long lSizeMask = -99;   // -99: no size rule
        public long lMDateMask = -99;  // -99: no date rule
    }

    public class SystemDriveInfo
    {
        public string VolumeID;
        public string sDriveletter;
        public DriveInfo oDriveInfo;
        public string sDriveName;
        public bool bIsNetworkDrive;

        public SystemDriveInfo(string sVolumeID, string sDriveLetter, DriveInfo oInfo, string sName, bool bNetworkDrive)
        {
            VolumeID = sVolumeID;
            sDriveletter = sDriveLetter;
            oDriveInfo = oInfo;
            sDriveName = sName;
            bIsNetworkDrive = bNetworkDrive;
        }
    }

    // Deeper rules first; on the same path the exclusion first, so that its mask is seen before the inclusion
    public class DepthComparer : IComparer<GsFilter>
    {
        public int Compare(GsFilter x, GsFilter y)
        {
            int nCompare = new Dalvonia.DepthComparer().Compare(x.sItemPath, y.sItemPath);
            return nCompare != 0 ? nCompare : y.enumFilterMode.CompareTo(x.enumFilterMode);
        }
    }
}
