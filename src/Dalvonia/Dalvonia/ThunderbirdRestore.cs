/*
 * Builds folder rules for Outlook data from the current user's registry. FindVersion finds the
 * highest numeric subkey under the Office key, then steps down until a matching Outlook subkey
 * opens. GetOutlookPSTPaths lists the mail profiles for that version, and ReadProfileData reads a
 * file path from each profile's subkeys, keeping only files that exist. GetOutlookRules makes one
 * .pst include rule per distinct parent folder, then adds fixed rules for .nk2 files in the
 * roaming and local Outlook folders and for .dat files in their RoamCache subfolders. Every call
 * starts again from an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalvonia
{
    class OutlookHandler
    {
        /// <summary>
        /// Holds the rules from the latest GetOutlookRules call, which assigns it a new list before
        /// filling it.
        /// </summary>
        private List<EmailPathInfo> _aOutlookRules;

        /// <summary>
        /// Its in charge of get O.S. registry and read path value of Outlook PST files
        /// </summary>
        public List<EmailPathInfo> GetOutlookRules()
        {
            // A new list per call, so repeated calls don't pile up rules. When FindVersion fails,
            // this empty list is what gets returned.
            _aOutlookRules = new List<EmailPathInfo>();

            int nOLVersion = 0;
            string stOutlookRegKey = "";
            
            // No rules at all, not even the fixed .nk2 and .dat rules, are produced unless
            // FindVersion finds a version of 8 or higher whose Outlook key opens.
            if (FindVersion(ref nOLVersion, ref stOutlookRegKey))
            {
                List<string> aOLPSTFiles = GetOutlookPSTPaths(nOLVersion, stOutlookRegKey);

                //create path objects
                List<string> aTempPath = new List<string>();
                foreach (string stItem in aOLPSTFiles)
                {
                    string stParentItem = "";
                    // A PST file adds its containing folder and an existing folder is used as it
                    // is. A path that no longer exists on disk is skipped.
                    if (File.Exists(stItem))
                    {
                        stParentItem = Directory.GetParent(stItem).ToString();
                    }
                    else if (Directory.Exists(stItem))
                    {
                        stParentItem = stItem;
                    }
                    else
                    {
                        continue;
                    }

                    // Duplicates are found case-insensitively by storing lowercased folder names
                    // in aTempPath. For example, files in C:\Mail and c:\mail give one rule, which
                    // keeps the casing of the first path seen.
                    if (!aTempPath.Contains(stParentItem.ToLower()))
                    {
                        EmailPathInfo epi = new EmailPathInfo();
                        epi.FullPath = EmailPathInfo.AddBS(stParentItem);
                        epi.pathType = EmailPathInfo.PathType.TypeFolder;
                        epi.Mask = ".pst";
                        epi.maskType = EmailPathInfo.MaskType.MaskInclude;
                        aTempPath.Add(stParentItem.ToLower());

                        _aOutlookRules.Add(epi);
                    }
                }

                //add Autocomplete Email Entries from temp folder
                string pathLocalDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string pathRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // Unlike the PST folders, these Outlook and RoamCache folders are added without
                // checking that they exist.
                string LocalRoamingOutlook = Path.Combine(pathLocalDataRoaming, "Microsoft\\Outlook");
                string RoamingOutlook = Path.Combine(pathRoaming, "Microsoft\\Outlook");

                string LocalRoamingOutlookRoamCache = Path.Combine(LocalRoamingOutlook, "RoamCache");
                string RoamingOutlookRoamCache = Path.Combine(RoamingOutlook, "RoamCache"); 

                // The .nk2 mask is applied to both the roaming and the local Outlook folder.
                EmailPathInfo epiRoamingOutlook = new EmailPathInfo { FullPath = RoamingOutlook, Mask = ".nk2", maskType = EmailPathInfo.MaskType.MaskInclude, pathType = EmailPathInfo.PathType.TypeFolder };
                _aOutlookRules.Add(epiRoamingOutlook);

                EmailPathInfo epiLocalRoamingOutlook = new EmailPathInfo { FullPath = LocalRoamingOutlook, Mask = ".nk2", maskType = EmailPathInfo.MaskType.MaskInclude, pathType = EmailPathInfo.PathType.TypeFolder };
                _aOutlookRules.Add(epiLocalRoamingOutlook);

                // Both RoamCache folders get the same .dat include rule.
                EmailPathInfo epiLocalOutlookRoamCache = new EmailPathInfo { FullPath = RoamingOutlookRoamCache, Mask = ".dat", maskType = EmailPathInfo.MaskType.MaskInclude, pathType = EmailPathInfo.PathType.TypeFolder };
                _aOutlookRules.Add(epiLocalOutlookRoamCache);
                
                EmailPathInfo epiRoamOutlookRoamCache = new EmailPathInfo { FullPath = LocalRoamingOutlookRoamCache, Mask = ".dat", maskType = EmailPathInfo.MaskType.MaskInclude, pathType = EmailPathInfo.PathType.TypeFolder };
                _aOutlookRules.Add(epiRoamOutlookRoamCache);

            }

            return _aOutlookRules;
        }

        private List<string> GetOutlookPSTPaths(int nOLVersion, string stOutlookKey)
        {
            List<string> aPSTPaths = new List<string>();

            // Version 15 and above keep profiles under the versioned Office key; for example, 16
            // gives Software\Microsoft\Office\16.0\Outlook\Profiles. Older versions use the
            // Windows Messaging Subsystem key.
            string stProfilesRegKey = nOLVersion >= 15 ? string.Format("Software\\Microsoft\\Office\\{0}.0\\Outlook\\Profiles", nOLVersion) : "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles";

            Microsoft.Win32.RegistryKey Reg = Microsoft.Win32.Registry.CurrentUser;
            Microsoft.Win32.RegistryKey OpenKey = Reg.OpenSubKey(stProfilesRegKey);
            string[] astKey = null;

            // If the profiles key is missing, astKey stays null and an empty list is returned. The
            // key is closed before the loop because each profile is later opened again by its full
            // path.
            if (OpenKey != null)
            {
                astKey = OpenKey.GetSubKeyNames();
                OpenKey.Close();
            }

            if (astKey != null)
            {
                foreach (string item in astKey)
                {
                    string stProfileRegKey = EmailPathInfo.AddBS(stProfilesRegKey);
                    stProfileRegKey += item;
                    // Each profile's key path is built from the profiles key plus the subkey name.
                    // ReadProfileData appends to the same aPSTPaths list for every profile.
                    ReadProfileData(ref aPSTPaths, stProfileRegKey, nOLVersion);
                }
            }

            return aPSTPaths;
        }

        /// <summary>
        /// Read profile registry path
        /// </summary>
        /// <param name="aPSTPaths">list that will be added path objects</param>
        /// <param name="stProfileRegKey">registry path to the mail profile</param>
        /// <param name="nOLVersion">version of the Outlook</param>
        private void ReadProfileData(ref List<string> aPSTPaths, string stProfileRegKey, int nOLVersion)
        {
            Microsoft.Win32.RegistryKey Reg = Microsoft.Win32.Registry.CurrentUser;
            Microsoft.Win32.RegistryKey OpenKey = Reg.OpenSubKey(stProfileRegKey);

            if (OpenKey != null)
            {
                // OpenKey is reused: it is closed and then reassigned to each child key in turn.
                // After the first pass, the handle closed at the top of the loop is the previous
                // child, not the profile key.
                string[] astKeyNames = OpenKey.GetSubKeyNames();
                if (astKeyNames != null)
                {
                    foreach (string stItem in astKeyNames)
                    {
                        // An exception for one subkey is swallowed so the rest can still be read.
                        // One example is a value that is not binary, which fails the byte[] cast.
                        try
                        {
                            string stKey = stProfileRegKey;
                            stKey = EmailPathInfo.AddBS(stKey);
                            stKey += stItem;
                            stKey = EmailPathInfo.AddBS(stKey);

                            OpenKey.Close();
                            OpenKey = Reg.OpenSubKey(stKey);

                            if (OpenKey != null)
                            {
                                // For versions up to 10, value 001e6700 is decoded with the system
                                // default ANSI code page. Later versions read value 001f6700 and
                                // decode it as UTF-16.
                                if (nOLVersion <= 10)
                                {
                                    string stPSTPath = "";
                                    byte[] aData = (byte[])OpenKey.GetValue("001e6700", (object)null);
                                    if (aData != null)
                                    {
                                        stPSTPath = Encoding.Default.GetString(aData);
                                        if (!string.IsNullOrEmpty(stPSTPath))
                                        {
                                            // The stored string carries null characters. Every
                                            // '\0' is removed, not only the terminator; for
                                            // example, "C:\a.pst\0" becomes "C:\a.pst".
                                            int nIndexTerminatingCharacter = stPSTPath.IndexOf('\0');
                                            if (nIndexTerminatingCharacter != -1)
                                            {
                                                stPSTPath = stPSTPath.Replace("\0", "");
                                            }

                                            // Only paths to files that exist at this moment are
                                            // kept.
                                            if (File.Exists(stPSTPath))
                                            {
                                                aPSTPaths.Add(stPSTPath);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    string stPSTPath = "";
                                    byte[] aData = (byte[])OpenKey.GetValue("001f6700", (object)null);
                                    if (aData != null)
                                    {
                                        stPSTPath = Encoding.Unicode.GetString(aData);
                                        if (!string.IsNullOrEmpty(stPSTPath))
                                        {
                                            // Same null stripping as the ANSI branch. A UTF-16
                                            // terminator decodes to a single '\0', which is
                                            // removed here.
                                            int nIndexTerminatingCharacter = stPSTPath.IndexOf('\0');
                                            if (nIndexTerminatingCharacter != -1)
                                            {
                                                stPSTPath = stPSTPath.Replace("\0", "");
                                            }

                                            if (File.Exists(stPSTPath))
                                            {
                                                aPSTPaths.Add(stPSTPath);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Closes whichever handle OpenKey holds last: the profile key, or the last child
                // key that opened.
                if (OpenKey != null)
                {
                    OpenKey.Close();
                }
            }
        }

        /// <summary>
        /// its finding the Outlook registry path
        /// </summary>
        /// <param name="nVersion">version of the Outlook</param>
        /// <param name="stOLKey">outlook registry path</param>
        private bool FindVersion(ref int nVersion, ref string stOLKey)
        {
            // Starting from 0 lets any parsed subkey version replace it. stOLKey is assigned only
            // when the method returns true.
            nVersion = 0;

            string stOutlookRegKey = "Software\\Microsoft\\Office";
            Microsoft.Win32.RegistryKey Reg = Microsoft.Win32.Registry.CurrentUser;
            Microsoft.Win32.RegistryKey OpenKey = Reg.OpenSubKey(stOutlookRegKey);
            string[] astKey = null;
            if (OpenKey != null)
            {
                astKey = OpenKey.GetSubKeyNames();
            }
            else //try Windows x64
            {
                // The Wow6432Node path is tried, under the current user hive, only when the plain
                // Office key can't be opened.
                stOutlookRegKey = "SOFTWARE\\Wow6432Node\\Microsoft\\Office";
                OpenKey = Reg.OpenSubKey(stOutlookRegKey);
                if (OpenKey != null)
                {
                    astKey = OpenKey.GetSubKeyNames();
                }
            }
            

            if (OpenKey != null)
                OpenKey.Close();

            if (astKey != null && astKey.Length > 0)
            {
                string tmpRegKey;
                if (astKey.Length > 0)
                {
                    tmpRegKey = stOutlookRegKey;
                    tmpRegKey = EmailPathInfo.AddBS(tmpRegKey);

                    foreach (string item in astKey)
                    {
                        try
                        {
                            string stTmpValue = item;
                            // Subkey names are cut at the first dot and parsed; for example,
                            // "16.0" gives 16. A name such as "Common" makes Convert.ToInt32
                            // throw, and the empty catch skips it.
                            int nIndexOfDot = stTmpValue.IndexOf('.');
                            if (nIndexOfDot != -1)
                            {
                                stTmpValue = stTmpValue.Remove(nIndexOfDot, stTmpValue.Length - nIndexOfDot);
                            }

                            int nTmpVerNo = 0;
                            nTmpVerNo = Convert.ToInt32(stTmpValue);

                            if (nTmpVerNo > nVersion)
                                nVersion = nTmpVerNo;
                            
                        }
                        catch
                        {

                        }
                    }

                    //set registry key up
                    
                    if (nVersion < 8)
                    {
                        // Below 8 includes the case where no subkey name parsed, which leaves
                        // nVersion at 0.
                        return false;
                    }

                    // Appends the "n.0\Outlook" suffix for the current version and tries to open
                    // the key. On failure, the version drops by one and the key is rebuilt from
                    // the base. For example, if subkeys 16.0 and 15.0 exist but only 15.0 has
                    // Outlook, 16 fails, 15 opens, and nVersion ends as 15.
                    while(true)
                    {

                        switch (nVersion)
                        {
                            case 8:
                                tmpRegKey += "8.0\\Outlook";
                                break;

                            case 9:
                                tmpRegKey += "9.0\\Outlook";
                                break;

                            case 10:
                                tmpRegKey += "10.0\\Outlook";
                                break;

                            case 11:
                                tmpRegKey += "11.0\\Outlook";
                                break;

                            case 12:
                                tmpRegKey += "12.0\\Outlook";
                                break;

                            case 13:
                                tmpRegKey += "13.0\\Outlook";
                                break;

                            case 14:
                                tmpRegKey += "14.0\\Outlook";
                                break;

                            case 15:
                                tmpRegKey += "15.0\\Outlook";
                                break;

                            case 16:
                                tmpRegKey += "16.0\\Outlook";
                                break;
                        }

                        OpenKey = Reg.OpenSubKey(tmpRegKey);
                        if (OpenKey == null) //if OpenKey is null because of wrong tmpRegKey value
                        {
                            // The search stops once the version falls below 8, so a chain of
                            // failures ends with false rather than looping.
                            nVersion = nVersion - 1;
                            if (nVersion < 8)
                            {
                                return false;
                            }

                            tmpRegKey = EmailPathInfo.AddBS(stOutlookRegKey);
                            continue;
                        }

                        break;
                    }
                    
                }
                else
                {
                    return false;
                }

                if (string.IsNullOrEmpty(tmpRegKey))
                {
                    return false;
                }

                // On success, nVersion is the version whose key opened and stOLKey is that key's
                // path.
                stOLKey = tmpRegKey;
                return true;
            }

            // Reached when neither Office key could be read or the key had no subkeys.
            return false;
        }

    }
}
