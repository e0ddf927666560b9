using System;

namespace BririRo
{
    // The online manager's action kinds, queue states and bookkeeping records.
    public enum OnlineAction { settings, MetaFunction, Upload, Download, Delete, ListFiles, CreateUser, Resume, UploadFiles }

    public enum OnlineFileStatus { Pending, inQueue, Processing, OnlineFilePendingUpload }

    public struct ProgressInfo
    {
        public uint LastTransferred;
        public DateTime TimeStart;
    }

    public class NetworkInfo
    {
        public string MAC;
        public long SPDBYTES;
        public DateTime LastReset;
    }
}
