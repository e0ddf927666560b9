using System.Collections.Generic;
using System.IO;
using System.Xml;
using DordeLix.TormeVel;
using LanreNor;

namespace DordeLix.Sub_Processes
{
    // Watches the items selected in Data.xml on a drive (not the whole drive) with .NET's FileSystemWatcher
    // and hands every change to the event processor.
    public class MonitorLayer
    {
        public static readonly MonitorLayer Instance = new MonitorLayer();
        public TormeVelManager oFiltersManager;
        private Dictionary<string, FileSystemWatcher> m_dicWatchers = new Dictionary<string, FileSystemWatcher>();

        public void MonitorPath(string sRoot)
        {
            XmlDocument oDataXML = new XmlDocument();
            oDataXML.XmlResolver = null;
            oDataXML.Load(Dalvonia.Settings.GetInstance()._DalvoniaPaths.DataXMLPath);
            foreach (XmlNode oItem in oDataXML.SelectNodes("Data/Item[not(@exclude='1')]"))
            {
                string sPath = oItem.Attributes["path"].Value;
                bool bFolder = Directory.Exists(sPath);
                string sWatchDir = bFolder ? sPath : Path.GetDirectoryName(sPath);
                if (Directory.GetDirectoryRoot(sPath).ToLower() != sRoot || !Directory.Exists(sWatchDir))
                    continue;
                lock (m_dicWatchers)
                {
                    FileSystemWatcher oOldWatcher;
                    if (m_dicWatchers.TryGetValue(sPath.ToLower(), out oOldWatcher))
                    {
                        oOldWatcher.Dispose();
                        m_dicWatchers.Remove(sPath.ToLower());
                    }
                    FileSystemWatcher oWatcher = new FileSystemWatcher(sWatchDir);
                    if (!bFolder)
                        oWatcher.Filter = Path.GetFileName(sPath);
                    oWatcher.IncludeSubdirectories = bFolder && oItem.Attributes["includeSub"] != null && oItem.Attributes["includeSub"].Value == "1";
                    oWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                    oWatcher.Created += (sender, e) => FileSystemEventProcessor.Instance.vProcessEvent(new FileSystemEvent(e.FullPath, EventChangeType.CREATED, FileSystemType.UNKNOWN));
                    oWatcher.Changed += (sender, e) => FileSystemEventProcessor.Instance.vProcessEvent(new FileSystemEvent(e.FullPath, EventChangeType.MODIFIED, FileSystemType.UNKNOWN));
                    oWatcher.Renamed += (sender, e) => FileSystemEventProcessor.Instance.vProcessEvent(new FileSystemEvent(e.OldFullPath, e.FullPath, FileSystemType.UNKNOWN));
                    oWatcher.Deleted += (sender, e) => FileSystemEventProcessor.Instance.vProcessEvent(new FileSystemEvent(e.FullPath, sWatchDir));
                    oWatcher.EnableRaisingEvents = true;
                    m_dicWatchers.Add(sPath.ToLower(), oWatcher);
                }
            }
        }

        public void Terminate()
        {
            lock (m_dicWatchers)
            {
                foreach (FileSystemWatcher oWatcher in m_dicWatchers.Values)
                    oWatcher.Dispose();
                m_dicWatchers.Clear();
            }
        }
    }
}
