/*
 * Collects folder rules for Windows contacts, Windows Live contacts, and the Windows Mail or
 * Windows Live Mail store. GetWindowsLiveRules calls three builders and joins their lists in a
 * fixed order: contacts, Live contacts, then mail. Each builder adds a rule only for a folder that
 * exists or a registry value that is set. Contacts use an include mask, while the Live contacts
 * and mail stores use an exclude mask for .jrs, .log, .chk and tmp.edb. GetWin8MailAppRules looks
 * in the per-user Packages folder for a store under the communications app package.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia
{
    class WindowsLiveHandler
    {
        /// <summary>
        /// Replaced by a new list on every GetWindowsLiveRules call.
        /// </summary>
        private List<EmailPathInfo> _aWindowsLivePaths;

        /// <summary>
        /// Its in charge of get O.S. registry and read path value of Windows mail/live files
        /// </summary>
        public List<EmailPathInfo> GetWindowsLiveRules()
        {
            _aWindowsLivePaths = new List<EmailPathInfo>();
            List<EmailPathInfo> aWindowsContactsRules = GetWindowsContactsRules();
            List<EmailPathInfo> aWindowsLiveContactsRules = GetWindowsLiveContactsRules();
            List<EmailPathInfo> aWindowsMailRules = GetWindowsMailRules();

            // The combined list keeps the builders' order. An empty result from one builder simply
            // adds nothing.
            if (aWindowsContactsRules.Count > 0) _aWindowsLivePaths.AddRange(aWindowsContactsRules);
            if (aWindowsLiveContactsRules.Count > 0) _aWindowsLivePaths.AddRange(aWindowsLiveContactsRules);
            if (aWindowsMailRules.Count > 0) _aWindowsLivePaths.AddRange(aWindowsMailRules);
            return _aWindowsLivePaths;

        }

        /// <summary>
        /// Its retreive all of the windows contacts from our Desktop path value
        /// </summary>
        private List<EmailPathInfo> GetWindowsContactsRules()
        {
            List<EmailPathInfo> aWindowsPaths = new List<EmailPathInfo>();

            // The contacts folder is the result of GetParentPath for the Desktop with "Contacts"
            // appended directly, and it is added only if that folder exists.
            string stDesktopWin7Path = EmailPathInfo.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            stDesktopWin7Path += "Contacts";

            if (Directory.Exists(stDesktopWin7Path))
            {
                EmailPathInfo epiWindowsContactsDirectory = new EmailPathInfo();
                epiWindowsContactsDirectory.FullPath = EmailPathInfo.AddBS(stDesktopWin7Path);
                epiWindowsContactsDirectory.maskType = EmailPathInfo.MaskType.MaskInclude;
                // The include mask holds several extensions separated by semicolons.
                epiWindowsContactsDirectory.Mask = ".contact;.log;.group;.WindowsLiveContact";
                epiWindowsContactsDirectory.pathType = EmailPathInfo.PathType.TypeFolder;
                aWindowsPaths.Add(epiWindowsContactsDirectory);
            }

            return aWindowsPaths;
        }

        /// <summary>
        /// Its retreive all of the windows live contacts from our local application paths value
        /// </summary>
        private List<EmailPathInfo> GetWindowsLiveContactsRules()
        {
            List<EmailPathInfo> aWindowsPaths = new List<EmailPathInfo>();

            string stWindowLiveContacts = EmailPathInfo.AddBS(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // Two Windows Live contacts locations are checked on their own, so neither, one, or
            // both may be returned.
            string stWLCV11 = stWindowLiveContacts + "Microsoft\\Windows Live Contacts";
            EmailPathInfo epivWLC;
            if (Directory.Exists(stWLCV11))
            {
                epivWLC = new EmailPathInfo();
                epivWLC.FullPath = EmailPathInfo.AddBS(stWLCV11);
                epivWLC.Mask = ".jrs;.log;.chk;tmp.edb";
                // Uses the same exclude list as the mail store rules.
                epivWLC.maskType = EmailPathInfo.MaskType.MaskExclude;
                epivWLC.pathType = EmailPathInfo.PathType.TypeFolder;
                aWindowsPaths.Add(epivWLC);
            }

            string stWLCV10 = stWindowLiveContacts + "Microsoft\\Windows Live\\Contacts";
            if (Directory.Exists(stWLCV10))
            {
                epivWLC = new EmailPathInfo();
                epivWLC.FullPath = EmailPathInfo.AddBS(stWLCV10);
                epivWLC.Mask = ".jrs;.log;.chk;tmp.edb";
                epivWLC.maskType = EmailPathInfo.MaskType.MaskExclude;
                epivWLC.pathType = EmailPathInfo.PathType.TypeFolder;
                aWindowsPaths.Add(epivWLC);
            }

            return aWindowsPaths;
        }

        /// <summary>
        /// Its retreive all of the windows mails from our specified registry path value
        /// </summary>
        private List<EmailPathInfo> GetWindowsMailRules()
        {
            List<EmailPathInfo> aWindowsPaths = new List<EmailPathInfo>();

            string stWindowsMailRegKey = "";
            // Registry failures, such as a Store Root value that is not a string failing the cast,
            // are swallowed. A path already read before the failure is still used.
            try
            {
                Microsoft.Win32.RegistryKey Reg = Microsoft.Win32.Registry.CurrentUser;
                // The Windows Live Mail Store Root is read first. The Windows Mail key is
                // consulted only when that value is missing or empty.
                Microsoft.Win32.RegistryKey OpenKey = Reg.OpenSubKey("Software\\Microsoft\\Windows Live Mail");//Windows Live Apps and Windows Vista
                if (OpenKey != null)
                {
                    stWindowsMailRegKey = (string)OpenKey.GetValue("Store Root", "");
                }

                if (string.IsNullOrEmpty(stWindowsMailRegKey))
                {
                    if (OpenKey != null) OpenKey.Close();
                    OpenKey = Reg.OpenSubKey("Software\\Microsoft\\Windows Mail");//Windows Outlook Express
                    if (OpenKey != null)
                    {
                        // With no default given, GetValue returns null for a missing value, and
                        // the IsNullOrEmpty check below handles that.
                        stWindowsMailRegKey = (string)OpenKey.GetValue("Store Root");
                    }
                }

                if (OpenKey != null) OpenKey.Close();
            }
            catch (Exception)
            {

            }

            if (!string.IsNullOrEmpty(stWindowsMailRegKey))
            {
                EmailPathInfo epiWindowsFile = new EmailPathInfo();
                // The store path from the registry is used as read, with no existence check.
                epiWindowsFile.FullPath = stWindowsMailRegKey;
                epiWindowsFile.pathType = EmailPathInfo.PathType.TypeFolder;
                epiWindowsFile.Mask = ".jrs;.log;.chk;tmp.edb";
                epiWindowsFile.maskType = EmailPathInfo.MaskType.MaskExclude;
                aWindowsPaths.Add(epiWindowsFile);
            }

            return aWindowsPaths;
        }

        /// <summary>
        /// its in charge of getting the windows 8 app mail path
        /// </summary>
        private List<EmailPathInfo> GetWin8MailAppRules()
        {
            List<EmailPathInfo> aWindowsPaths = new List<EmailPathInfo>();
            string stWindowsMailRegKey = string.Empty;

            string winAppMailInDir = string.Empty, pathLocalAppData = string.Empty;
            pathLocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A missing Packages folder makes GetDirectories throw, and the catch turns that into
            // an empty list.
            winAppMailInDir = pathLocalAppData + "\\Packages";
            try
            {
                DirectoryInfo WinAppPacket = new DirectoryInfo(winAppMailInDir);

                //get all directories that start with microsoft.windowscommunicationsapps prefix
                bool isfound = false;
                foreach (var item in WinAppPacket.GetDirectories())
                {
                    // The prefix comparison covers only the prefix's length and is case-sensitive,
                    // so the package name must start with the prefix in lowercase.
                    if (string.Compare(item.Name, 0, "microsoft.windowscommunicationsapps", 0, "microsoft.windowscommunicationsapps".Length) == 0)
                    {
                        // The first matching package that has a LocalState\Indexed\LiveComm
                        // subfolder is used. A match without that subfolder clears the path, and
                        // the search goes on.
                        stWindowsMailRegKey = EmailPathInfo.AddBS(item.FullName) + "LocalState\\Indexed\\LiveComm\\";
                        if (Directory.Exists(stWindowsMailRegKey))
                        {
                            isfound = true;
                            break;
                        }
                        stWindowsMailRegKey = string.Empty;
                        continue;
                    }
                }

                //if we found app windows dir 
                if (isfound && !string.IsNullOrEmpty(stWindowsMailRegKey))
                {
                    EmailPathInfo epiWindowsFile = new EmailPathInfo();
                    epiWindowsFile.FullPath = stWindowsMailRegKey;
                    epiWindowsFile.pathType = EmailPathInfo.PathType.TypeFolder;
                    epiWindowsFile.Mask = ".jrs;.log;.chk;tmp.edb";
                    epiWindowsFile.maskType = EmailPathInfo.MaskType.MaskExclude;
                    aWindowsPaths.Add(epiWindowsFile);
                }

            }
            catch (Exception)
            {
            }

            return aWindowsPaths;
        }


    }
}
