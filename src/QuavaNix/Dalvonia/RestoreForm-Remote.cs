using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        // Remote restore (-RR): the job file that GetRemoteRestoreParams writes (RemoteRestoreInfoPath) gives the machine, the
        // items and the options; the restore starts from it as the options page's Next does, without the wizard.
        private bool StartRemoteRestore()
        {
            string path = _settingsObj._DalvoniaPaths.RemoteRestoreInfoPath;
            if (_UserInfo == null || !File.Exists(path))
                return false;
            string xml = string.Empty;
            Settings.LoadSecureFile(path, _settingsObj._MK, ref xml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode job = doc.SelectSingleNode("RemoteRestore");
            Func<string, string> value = name => job[name] == null ? "" : job[name].InnerText;
            CoreStaticMembers.ologger.LogToFile("Starting the remote restore of machine " + value("GUID"));

            RestoreOptions restoreOptions = new RestoreOptions();
            restoreOptions.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(value("LocationType"));
            restoreOptions.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(value("ReplaceType"));
            restoreOptions.sAlternativeLocation = value("AlternativeLocation");
            restoreOptions.sCurrentViewParentPath = value("ParentPath");
            restoreOptions.sDownloadCacheFolder = PathHelper.AddBS(PathHelper.AddBS(_settingsObj._DalvoniaPaths.JobFolder) + "DownloadCache");
            Directory.CreateDirectory(restoreOptions.sDownloadCacheFolder);
            PathHelper.EmptyDirectory(restoreOptions.sDownloadCacheFolder);

            _restoreWorker = new RestoreWorkers();
            _restoreWorker.Options = restoreOptions;
            MachineInfo machine = new MachineInfo();
            machine.AccountEmail = _UserInfo.UserName;
            machine.AccountPassWord = _UserInfo.Password;
            machine.MachineGUID = value("GUID");
            machine.Flags = (MachineInfo.FlagsNumbers)Convert.ToInt32(value("Flags"));
            _restoreWorker.SetMachineInfo(machine);
            _restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(CopyComplete);
            _restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(CopyProgress);
            _restoreWorker.eventWorkerXDeltaComplete += new RestoreWorkers.WorkerXDeltaCompleteDelegate(XDeltaComplete);
            _restoreWorker.eventWorkerCopyChunkComplete += new RestoreWorkers.WorkerCopyChunkCompleteDelegate(CopyChunkComplete);
            if (!string.IsNullOrEmpty(value("PW")))
            {
                _restoreWorker.IsCustomEncrypted = true;
                _restoreWorker.EncryptionPassword = value("PW");
            }
            _restoreWorker.bRestoreDeletedFiles = Convert.ToBoolean(value("RestoreDeleted"));
            _restoreWorker.MultiThreadedDownload = Convert.ToBoolean(value("MultiThread"));
            if (Convert.ToBoolean(value("RangeRestore")))
            {
                long from = Convert.ToInt64(value("RangeStart")), to = Convert.ToInt64(value("RangeEnd"));
                _restoreWorker.EnableDateRange = true;
                _restoreWorker.DateRangeStart = from > 0 ? DateTime.FromFileTime(from) : DateTime.MinValue;
                _restoreWorker.DateRangeEnd = to > 0 ? DateTime.FromFileTime(to) : DateTime.MaxValue;
            }
            if (Convert.ToBoolean(value("VersionRestore")))
            {
                _restoreWorker.IsVersionRestore = true;
                _restoreWorker.FileVersion = Convert.ToInt32(value("FileVersion"));
            }

            FillCurrentMachinePaths(ref _restoreWorker.Options.CurrentMachinePaths);
            string[] attributes = { "Desktop", "Documents", "Music", "Pictures", "ProgData", "ProgFiles64", "ProgFiles86", "Videos", "Windows" };
            RestoreOptions.MachinePaths[] keys = { RestoreOptions.MachinePaths.PathDesktop, RestoreOptions.MachinePaths.PathDocuments, RestoreOptions.MachinePaths.PathMusic,
                RestoreOptions.MachinePaths.PathPictures, RestoreOptions.MachinePaths.PathProgramData, RestoreOptions.MachinePaths.PathProgFiles64,
                RestoreOptions.MachinePaths.PathProgFiles86, RestoreOptions.MachinePaths.PathVideos, RestoreOptions.MachinePaths.PathWindows };
            XmlElement machinePaths = (XmlElement)job.SelectSingleNode("MachinePaths");
            for (int i = 0; machinePaths != null && i < keys.Length; i++)
                if (machinePaths.GetAttribute(attributes[i]).Length > 0)
                    _restoreWorker.Options.RestoreMachinePaths[keys[i]] = machinePaths.GetAttribute(attributes[i]);

            Dictionary<string, bool> filesToPopulate = new Dictionary<string, bool>();
            foreach (XmlElement item in job.SelectNodes("Items/Item"))
            {
                string itemPath = item.GetAttribute("Path");
                if (itemPath.StartsWith("Cold Storage") || itemPath.StartsWith("Storage"))
                    _restoreWorker.bIsColdStorageRestore = true;
                filesToPopulate[itemPath] = Convert.ToBoolean(item.GetAttribute("IsFolder"));
            }
            if (filesToPopulate.Count == 0)
                return false;

            if (_restoreWorker.bIsColdStorageRestore)
                InitCSDB();
            GotoPage(Pages.PageProgress);
            _startRestoreThread = new Thread(() => StartPopulation(filesToPopulate));
            _startRestoreThread.Start();
            return true;
        }
    }
}
