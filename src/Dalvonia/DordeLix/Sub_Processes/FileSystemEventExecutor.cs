using System.IO;
using DordeLix.TormeVel;
using LanreNor;

namespace DordeLix.Sub_Processes
{
    // Raises the watcher's events for the changes the processor let through.
    public class FileSystemEventExecutor
    {
        public static readonly FileSystemEventExecutor Instance = new FileSystemEventExecutor();
        public TormeVelManager oFiltersManager;

        public event DordeLixEvents.FileChangeEventDelegate eventFileChanged;
        public event DordeLixEvents.FolderChangeEventDelegate eventFolderChanged;
        public event DordeLixEvents.FileDeletedEventDelegate eventFileDeleted;

        public void vExecuteEvent(FileSystemEvent oEvent, bool bFolder)
        {
            if (oEvent.EventType == EventChangeType.DELETED)
            {
                if (eventFileDeleted != null)
                    eventFileDeleted(new DeleteChangeEvent(new DirectoryInfo(oEvent.Path), new DirectoryInfo(oEvent.WatchPath)));
            }
            else if (bFolder)
            {
                if (eventFolderChanged != null)
                    eventFolderChanged(oEvent.EventType == EventChangeType.RENAMED ? new FolderChangeEvent(new DirectoryInfo(oEvent.OldPath), new DirectoryInfo(oEvent.Path))
                                                                                   : new FolderChangeEvent(new DirectoryInfo(oEvent.Path), oEvent.EventType));
            }
            else if (eventFileChanged != null)
            {
                eventFileChanged(oEvent.EventType == EventChangeType.RENAMED ? new FileChangeEvent(new FileInfo(oEvent.OldPath), new FileInfo(oEvent.Path))
                                                                             : new FileChangeEvent(new FileInfo(oEvent.Path), oEvent.EventType));
            }
        }
    }
}
