/*
 * Record of one uploaded file: its name, size, modification time as a number, GUID, flags and
 * cache path.
 */
namespace LanreNor
{
    public class UploadedFileInfo
    {
        public string sFileName;
        public long lFileSize;
        public long lModificationDate;
        public string sFileGUID;
        public long nFileFlags;
        public string sCachePath;
    }
}
