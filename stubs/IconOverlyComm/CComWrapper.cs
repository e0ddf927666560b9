// Stands in for the shell icon-overlay COM server (IconOverlyComm.dll) that Explorer's overlay handler reads on Windows:
// it keeps each file's overlay status in memory and saves them to the state file.
using System.Collections.Generic;
using System.IO;

namespace IconOverlyComm
{
    public class CComWrapper
    {
        private readonly string m_sStateFilePath;
        private readonly Dictionary<string, int> m_dicStatus = new Dictionary<string, int>();

        public CComWrapper(string sStateFilePath)
        {
            m_sStateFilePath = sStateFilePath;
            if (File.Exists(sStateFilePath))
            {
                foreach (string sLine in File.ReadAllLines(sStateFilePath))
                {
                    int nTab = sLine.IndexOf('\t');
                    if (nTab > 0)
                        m_dicStatus[sLine.Substring(nTab + 1)] = int.Parse(sLine.Substring(0, nTab));
                }
            }
        }

        public void UpdateFileStatus(string sFilePath, int nStatus) { lock (m_dicStatus) m_dicStatus[sFilePath.ToLower()] = nStatus; }

        public int GetFileStatus(string sFilePath)
        {
            lock (m_dicStatus)
                return m_dicStatus[sFilePath.ToLower()];
        }

        public void RemoveFileInfo(string sFilePath) { lock (m_dicStatus) m_dicStatus.Remove(sFilePath.ToLower()); }

        public void Reset() { lock (m_dicStatus) m_dicStatus.Clear(); }

        public void SaveOverlayToDisk()
        {
            List<string> lstLines = new List<string>();
            lock (m_dicStatus)
            {
                foreach (KeyValuePair<string, int> kvp in m_dicStatus)
                    lstLines.Add(kvp.Value + "\t" + kvp.Key);
            }
            File.WriteAllLines(m_sStateFilePath, lstLines.ToArray());
        }

        public void Stop() { SaveOverlayToDisk(); }
    }
}
