using System.Collections.Generic;
using System.IO;
using DordeLix.TormeVel;
using LanreNor;

namespace DordeLix.Sub_Processes
{
    // Keeps the filters in step with renames and deletions and lets through only the changes the filters include.
    public class FileSystemEventProcessor
    {
        public static readonly FileSystemEventProcessor Instance = new FileSystemEventProcessor();
        public TormeVelManager oFiltersManager;

        public void vProcessEvent(FileSystemEvent oEvent)
        {
            bool bFolder = oEvent.EventType != EventChangeType.DELETED && Directory.Exists(oEvent.Path);
            if (bFolder && oEvent.EventType == EventChangeType.MODIFIED)
                return;
            if (oEvent.EventType == EventChangeType.RENAMED)
                oFiltersManager.vUpdateFileFilterPath(oEvent.Path, oEvent.OldPath, bFolder);

            List<GsFilter> lstMatchedFilters;
            string sJunctionPath;
            InclusionType enumInclusion = oFiltersManager.enumCheckForInclusion(oEvent.Path, out lstMatchedFilters, out sJunctionPath, oEvent.EventType == EventChangeType.RENAMED, bFolder);

            if (oEvent.EventType == EventChangeType.DELETED)
                oFiltersManager.vDeleteFileFilterPath(oEvent.Path);
            if (enumInclusion == InclusionType.Included)
                FileSystemEventExecutor.Instance.vExecuteEvent(oEvent, bFolder);
        }
    }
}
