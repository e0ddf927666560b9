using LanreNor;

namespace DordeLix
{
    // What the watcher reports to the engine.
    public abstract class DordeLixEvents
    {
        public delegate void FileChangeEventDelegate(FileChangeEvent oChangeEventParam);
        public delegate void FolderChangeEventDelegate(FolderChangeEvent oChangeEventParam);
        public delegate void FileDeletedEventDelegate(DeleteChangeEvent oFileDeleteEventParam);
        public delegate void DriveConnectedEventDelegate(FolderChangeEvent oChangeEventParam);

        public abstract event FileChangeEventDelegate eventFileChanged;
        public abstract event FolderChangeEventDelegate eventFolderChanged;
        public abstract event FileDeletedEventDelegate eventFileDeleted;
        public abstract event DriveConnectedEventDelegate eventDriveConected;
    }

}
