/*
 * Serializable record that ties a volume ID and volume GUID to the drive letter it was seen under;
 * the constructor just assigns its three arguments.
 */
using System;

namespace LanreNor
{
    [Serializable]
    public class GDriveInfo
    {
        public GDriveInfo(string _VolumeID, string _sDriveLetter,string _VolumeGUID)
        {
            VolumeID = _VolumeID;
            sDriveletter = _sDriveLetter;
            VolumeGUID = _VolumeGUID;
        }
        public string VolumeID;
        public string VolumeGUID;
        public string sDriveletter;
    }
}
