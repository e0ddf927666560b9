using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.BackupManager
{
    // Walks the search directories of the selection rules into the pending list, on its own thread.
    // MrePopulaterStart is set once the first file is pending and again at the end (also when nothing is found);
    // clearing MrePauseEvent holds the walk before the next search directory.
    class FilesPopulator
    {
        public delegate void PopulatorCompleted(int nPopulationCount);
        public event PopulatorCompleted PopulatorCompletedEvent;

        public ManualResetEvent MrePopulaterStart = new ManualResetEvent(false);
        public ManualResetEvent MrePauseEvent = new ManualResetEvent(true);
        public int nPopulatedCount;
        public DataXMLHandler m_currentIncludeHandler;
        private BackupList m_backupList;

        public FilesPopulator(DataXMLHandler currentIncludeHandler, BackupList backupList)
        {
            m_currentIncludeHandler = currentIncludeHandler;
            m_backupList = backupList;
        }

        public void Start(bool bIsMainScanner = true)
        {
            SearchDir.bCancle = false;
            SearchDir.bEventSent = false;
            SearchDir.bIsMainScanner = bIsMainScanner;
            Thread oPopulatorThread = new Thread(Populate);
            oPopulatorThread.IsBackground = true;
            oPopulatorThread.Start();
        }

        public void Cancel()
        {
            SearchDir.bCancle = true;
            MrePauseEvent.Set();
        }

        private void Populate()
        {
            CoreStaticMembers.ologger.LogToFile("FilesPopulator --- scanning " + m_currentIncludeHandler.GetSearchDirs().Count + " search directories");
            DataXMLHandler.nPopulatedCount = 0;
            foreach (SearchDir oSearchDir in m_currentIncludeHandler.GetSearchDirs().Values)
            {
                MrePauseEvent.WaitOne();
                if (SearchDir.bCancle)
                    break;
                oSearchDir.eventSearchStarted += FirstFileFound;
                oSearchDir.StartSearching();
                oSearchDir.eventSearchStarted -= FirstFileFound;
            }
            nPopulatedCount = m_backupList.GetCount();
            CoreStaticMembers.ologger.LogToFile("FilesPopulator --- scanned " + DataXMLHandler.nPopulatedCount + " files, pending " + nPopulatedCount);
            MrePopulaterStart.Set();
            if (!SearchDir.bCancle && PopulatorCompletedEvent != null)
                PopulatorCompletedEvent(nPopulatedCount);
        }

        private void FirstFileFound()
        {
            MrePopulaterStart.Set();
        }
    }
}
