/*
 * Builds path rules for the Outlook Express store and the address book file from the current
 * user's registry. GetOutlookExpressRules first runs ReadIdentities, which walks each identity
 * under HKCU\Identities and calls ReadIdentityData for it. That method picks the highest-numbered
 * Outlook Express version key and, when it holds a non-empty Store Root, fills the shared
 * store-root and Folders.dbx fields. These fields are overwritten as each identity is read, so the
 * rules reflect the state left by the last identity processed. The address book file path is read
 * on its own and added as a file rule.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Dalvonia
{
    class OEHandler
    {
        /// <summary>
        /// Default User ID value of the Identities key; null when the value is absent.
        /// </summary>
        string defaultGUID = string.Empty;
        /// <summary>
        /// Identities whose Outlook Express data was read successfully, filled by ReadIdentities.
        /// </summary>
        List<IdentityObj> IdentitiesList = new List<IdentityObj>();

        /// <summary>
        /// State written by ReadIdentityData and read by GetOutlookExpressRules, so ReadIdentities
        /// must run first.
        /// </summary>
        int _nOutlookVersion = 0;
        string _sOutlookRegPath = "";
        string _sOutlookStoreRoot = "";
        string _sOEDbxFolders = "";

        public List<EmailPathInfo> GetOutlookExpressRules()
        {
            List<EmailPathInfo> retList = new List<EmailPathInfo>();
            ReadIdentities();

            // Non-empty only after an identity read found a Store Root. Two rules are then
            // emitted: the store folder itself, with a trailing backslash, and the Folders.dbx
            // file inside it.
            if (!string.IsNullOrEmpty(_sOutlookStoreRoot))
            {
                EmailPathInfo epi = new EmailPathInfo();
                epi.FullPath = EmailPathInfo.AddBS(_sOutlookStoreRoot);
                epi.Mask = "";
                epi.maskType = EmailPathInfo.MaskType.MaskExclude;
                epi.pathType = EmailPathInfo.PathType.TypeFolder;
                retList.Add(epi);

                EmailPathInfo epi1 = new EmailPathInfo();
                epi1.FullPath = _sOEDbxFolders;
                epi1.Mask = "";
                epi1.maskType = EmailPathInfo.MaskType.MaskExclude;
                epi1.pathType = EmailPathInfo.PathType.TypeFile;
                retList.Add(epi1);
            }

            // GetWabLocation returns an empty string rather than null when neither address book
            // key exists, so no rule is added in that case.
            string wabLocation = GetWabLocation();
            if (!string.IsNullOrEmpty(wabLocation))
            {
                EmailPathInfo epi = new EmailPathInfo();
                epi.FullPath = wabLocation;
                epi.Mask = "";
                epi.maskType = EmailPathInfo.MaskType.MaskExclude;
                epi.pathType = EmailPathInfo.PathType.TypeFile;
                retList.Add(epi);
            }
            return retList;
        }

        /// <summary>
        /// Opens HKCU\Identities read-only and records its Default User ID. Each subkey name is
        /// treated as an identity GUID: its Username is read, and the identity is kept only if
        /// ReadIdentityData succeeds. Returns early when the key is missing or has no subkeys.
        /// </summary>
        void ReadIdentities()
        {
            string sRegPath = "Identities";
            RegistryKey k_currUser = Registry.CurrentUser;

            RegistryKey k_Identisites = k_currUser.OpenSubKey(sRegPath, false);

            if (k_Identisites == null)
                return;

            defaultGUID = (string)k_Identisites.GetValue("Default User ID", null);

            string[] iGuidList = null;
            iGuidList = k_Identisites.GetSubKeyNames();
            if (iGuidList == null || iGuidList.Length == 0)
            {
                k_Identisites.Close();
                return;
            }

            foreach (string iGuid in iGuidList)
            {
                string userName;
                string userPath = sRegPath;
                userPath += "\\";
                userPath += iGuid;

                RegistryKey iGuidKey = k_currUser.OpenSubKey(userPath);
                if (iGuidKey != null)
                {
                    userName = (string)iGuidKey.GetValue("Username", "");

                    IdentityObj identity = new IdentityObj();
                    identity.GUID = iGuid;
                    identity.Name = userName;

                    // Besides deciding whether the identity is kept, this call rewrites the shared
                    // store fields.
                    if (ReadIdentityData(iGuid))
                    {
                        IdentitiesList.Add(identity);
                    }
                    iGuidKey.Close();
                }
            }            
        }

        /// <summary>
        /// Looks under Identities\&lt;GUID&gt;\Software\Microsoft\Outlook Express and picks the
        /// subkey with the largest integer major version. It succeeds only if that version is at
        /// least 5 and its Store Root value is non-empty. On success it expands environment
        /// variables in the store root and derives the Folders.dbx path. Returns false for a null
        /// or empty GUID or for missing keys.
        /// </summary>
        bool ReadIdentityData(string GUID)
        {
            if (string.IsNullOrEmpty(GUID)) return false;

            string sRegPath = "Identities";
            string usersRegPath = sRegPath + "\\" + GUID + "\\Software\\Microsoft\\Outlook Express";

            RegistryKey k_currUser = Registry.CurrentUser;
            RegistryKey k_identities = k_currUser.OpenSubKey(usersRegPath);

            bool bReadResult = false;

            if (k_identities != null)
            {
                string[] outlookVersions = k_identities.GetSubKeyNames();
                // Reset for each identity, so one identity's version does not carry over to the
                // next.
                _nOutlookVersion = 0;
                string sMaxVersion = string.Empty;
                if (outlookVersions != null && outlookVersions.Length > 0)
                {
                    foreach (string sversion in outlookVersions)
                    {
                        //try remove all after dot
                        string sOutlookVersion = sversion;
                        // Only the part before the first dot is parsed: subkey "5.0" yields 5, and
                        // "6.2.1" yields 6.
                        int posOfDot = sOutlookVersion.IndexOf('.');
                        if (posOfDot != -1)
                        {
                            sOutlookVersion = sOutlookVersion.Remove(posOfDot, sOutlookVersion.Length - posOfDot);
                        }

                        // Names that do not parse leave nVersion at 0, so they never beat the
                        // current maximum.
                        int nVersion = 0;
                        try
                        {
                            nVersion = Convert.ToInt32(sOutlookVersion);
                        }
                        catch { }

                        // Strict greater-than keeps the first subkey seen for a major version:
                        // with "5.0" listed before "5.1", both give 5 and sMaxVersion stays "5.0".
                        if (nVersion > _nOutlookVersion)
                        {
                            sMaxVersion = sversion;
                            _nOutlookVersion = nVersion;
                        }
                    }

                    // Rejects versions below 5, including the 0 left when no subkey name parses.
                    if (_nOutlookVersion < 5)
                    {
                        bReadResult = false;
                    }
                    else
                    {
                        usersRegPath += "\\";
                        usersRegPath += sMaxVersion;
                        // Full path of the chosen key, e.g.
                        // Identities\<GUID>\Software\Microsoft\Outlook Express\5.0.
                        _sOutlookRegPath = usersRegPath;
                        RegistryKey k_Outlook = k_currUser.OpenSubKey(_sOutlookRegPath);
                        if (k_Outlook != null)
                        {
                            // The cast gives null when Store Root is missing, and the emptiness
                            // check then leaves the result false.
                            _sOutlookStoreRoot = (string)k_Outlook.GetValue("Store Root");

                            if (!string.IsNullOrEmpty(_sOutlookStoreRoot))
                            {
                                bReadResult = true;
                            }
                            k_Outlook.Close();
                        }
                    }
                }
                k_identities.Close();
            }

            if (bReadResult)
            {
                // Turns any %VAR% references stored in the registry value into real directory
                // text.
                _sOutlookStoreRoot = Environment.ExpandEnvironmentVariables(_sOutlookStoreRoot);

                // Example: a store root of C:\Store becomes C:\Store\Folders.dbx; AddBS adds the
                // backslash only when it is missing.
                _sOEDbxFolders = _sOutlookStoreRoot;
                _sOEDbxFolders = EmailPathInfo.AddBS(_sOEDbxFolders);
                _sOEDbxFolders += "Folders.dbx";
            }
            return bReadResult;
        }

        /// <summary>
        /// Reads the default value of the WAB5 key, and falls back to WAB4 only when the WAB5 key
        /// itself is absent. A missing default value gives null, which becomes an empty string
        /// before expansion, so the result is never null.
        /// </summary>
        string GetWabLocation()
        {
            RegistryKey k_currUser = Registry.CurrentUser;
            string sresult = string.Empty;
            RegistryKey k_Outlook = k_currUser.OpenSubKey("Software\\Microsoft\\WAB\\WAB5\\Wab File Name");
            if (k_Outlook != null)
            {
                sresult = (string)k_Outlook.GetValue("");
                k_Outlook.Close();                
            }
            else
            {
                k_Outlook = k_currUser.OpenSubKey("Software\\Microsoft\\WAB\\WAB4\\Wab File Name");
                if (k_Outlook != null)
                {
                    sresult = (string)k_Outlook.GetValue("");
                    k_Outlook.Close();
                }
            }
            sresult = Environment.ExpandEnvironmentVariables(sresult ?? string.Empty);
            return sresult;
        }

        /// <summary>
        /// Name and GUID of one identity; Name is empty when the Username value is absent.
        /// </summary>
        class IdentityObj
        {
            public string Name;
            public string GUID;
        }
    }
}
