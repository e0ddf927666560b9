using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;

namespace QuavaNix
{
    // The restore window's browser: the account's machines (ListMachines) and a machine's backed-up folders (ListFilesForView).
    public class BrowserManage
    {
        public class MachineItem
        {
            public string GUID = string.Empty;
            public string ComputerName = string.Empty;
            public Dictionary<RestoreOptions.MachinePaths, string> MachinePaths = new Dictionary<RestoreOptions.MachinePaths, string>();
        }

        public delegate void MachinesListCompleteDelegate(List<MachineItem> machines);
        public delegate void FilesListCompleteDelegate(object[] args);
        public delegate void MachinesListErrorDelegate(DalvoniaErrorCodes code);
        public delegate void FilesListErrorDelegate(DalvoniaErrorCodes code);

        public event MachinesListCompleteDelegate eventListMachineComplete;
        public event FilesListCompleteDelegate eventListFilesComplete;
        public event MachinesListErrorDelegate eventMachinesListError;
        public event FilesListErrorDelegate eventListFilesError;

        private OnlineHandlerBase _current;

        public void ListMachines(GetFilesAndFolders.UserInfo user)
        {
            ListMachines handler = new ListMachines();
            _current = handler;
            handler.SetSettings(OnlineSettings(user));
            handler.OnlineHandlerErrorEvent += (code, msg) => eventMachinesListError(code);
            handler.OnlineHandlerActionCompleteEvent += xml =>
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                List<MachineItem> machines = new List<MachineItem>();
                foreach (XmlNode node in doc.SelectNodes("/OnlineApi/Response/Message/Machines/Machine"))
                {
                    XmlNode guid = node.Attributes.GetNamedItem("GUID");
                    XmlNode name = node.Attributes.GetNamedItem("ComputerName");
                    if (guid == null || string.IsNullOrEmpty(guid.InnerText))
                        continue;
                    machines.Add(new MachineItem { GUID = guid.InnerText, ComputerName = name != null ? name.InnerText : guid.InnerText });
                }
                eventListMachineComplete(machines);
            };
            MachineInfo info = new MachineInfo();
            info.AccountEmail = user.UserName;
            info.AccountPassWord = user.Password;
            handler.vSendOnlineHandlerRequest(info);
        }

        public void ListFiles(GetFilesAndFolders.UserInfo user, string path)
        {
            ListFilesForView handler = new ListFilesForView();
            _current = handler;
            string guid = user.GUID;
            handler.SetSettings(OnlineSettings(user));
            handler.OnlineHandlerErrorEvent += (code, msg) => eventListFilesError(code);
            handler.eventViewFilesComplete += (code, sPath, items) =>
            {
                if (code != 0)
                    return;
                eventListFilesComplete(new object[] { sPath, items, guid });
            };
            MachineInfo info = new MachineInfo();
            info.AccountEmail = user.UserName;
            info.AccountPassWord = user.Password;
            info.MachineGUID = guid;
            handler.GetFilesList(info, path, false);
        }

        //the online settings of the account (as the activation's ListMachines loads them)
        private static Settings OnlineSettings(GetFilesAndFolders.UserInfo user)
        {
            Settings settings = Settings.GetInstance();
            settings.LoadOnlineSettings(user.UserName, user.Password, user.GUID, null, null, null);
            return settings;
        }

        public void Abort()
        {
            if (_current != null)
                _current.vAbrot();
        }
    }
}
