/*
 * Creates Profile objects from a smart-selections XML definition file and from DalvoniaDataManager
 * data. The constructor loads the definition file if it exists, keeps the policy document, and
 * fills a static map from FOLDERID_* aliases to real folders on this machine. CreateProfile finds
 * the matching data element by name or by plugin name, and builds the Profile from its sid and its
 * first item name. It then adds masks and paths from the data-manager entry whose enum name equals
 * the profile name. Any failure along the way yields null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Ionic.Zip;
using System.Net.NetworkInformation;

namespace Dalvonia
{
    class XmlProfileDataSource : ProfileDataSource
    {
        public const int CSIDL_COMMON_PICTURES = 0x0036;
        public const int CSIDL_COMMON_MUSIC = 0x0035;
        public const int CSIDL_COMMON_VIDEO = 0x0037;
        const int CSIDL_COMMON_DOCUMENTS = 0x002e;

        public const int CSIDL_VIDS = 0x000e;
        XmlDocument m_SmartSelectionsXML;
        /// <summary>
        /// Static and rebuilt by every constructor, so the most recently created data source
        /// defines the map for all readers.
        /// </summary>
        public static Dictionary<string, string> m_mapLocAliasToActual;

        public XmlProfileDataSource(string smartSelectionsDefFile, XmlDocument xDocPolicy)
        {
            m_SmartSelectionsXML = new XmlDocument();
            if (File.Exists(smartSelectionsDefFile))
                m_SmartSelectionsXML.Load(smartSelectionsDefFile);
            m_policyXML = xDocPolicy;
            InitLocationValues();
        }

        /// <summary>
        /// Off the Mac, passes FolderID to Settings.SHGetFolderPath with a 259-char buffer and
        /// returns the buffer text, or empty on an exception. On the Mac, FolderID is ignored: the
        /// result is the parent of the Personal folder plus Shared and a separator, e.g.
        /// /Users/x/Documents gives /Users/x/Shared/.
        /// </summary>
        public static string GetAllUsersFolder(int FolderID)
        {
            if (!Platform.IsMacRunning())
            {
                try
                {
                    StringBuilder sb = new StringBuilder(259);
                    int hr = Settings.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, sb);
                    return sb.ToString();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }

            string sProgramFiles = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName + Path.DirectorySeparatorChar + "Shared" + Path.DirectorySeparatorChar;

            return sProgramFiles;
        }

        private void InitLocationValues()
        {
            m_mapLocAliasToActual = new Dictionary<string, string>(12);

            m_mapLocAliasToActual["FOLDERID_Documents"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            m_mapLocAliasToActual["FOLDERID_Desktop"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            m_mapLocAliasToActual["FOLDERID_Pictures"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            m_mapLocAliasToActual["FOLDERID_Music"] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

            // Path.Combine throws ArgumentNullException when USERPROFILE is unset; the Downloads
            // alias then maps to an empty string.
            try
            {
                m_mapLocAliasToActual["FOLDERID_Downloads"] =
                    Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"),
                                 "Downloads");
            }
            catch (Exception)
            {
                m_mapLocAliasToActual["FOLDERID_Downloads"] = string.Empty;
            }
            string sVideos = string.Empty;
            // Any exception here leaves the Videos alias as an empty string.
            try
            {
                int MAX_PATH = 259;

                StringBuilder sb = new StringBuilder(MAX_PATH);
                int hr = Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_VIDS, IntPtr.Zero, 0, sb);
                sVideos = sb.ToString();
            }
            catch (Exception)
            {
            }

            if (!Platform.IsMacRunning())
            {
                m_mapLocAliasToActual["FOLDERID_Videos"] = sVideos;
            }
            else
            {
                m_mapLocAliasToActual["FOLDERID_Videos"] = sVideos;
            }

            m_mapLocAliasToActual["FOLDERID_RoamingAppData"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Public folders and ProgramData get a trailing separator through the local AddBS; the
            // per-user entries above do not.
            m_mapLocAliasToActual["FOLDERID_PublicPictures"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_PICTURES));
            m_mapLocAliasToActual["FOLDERID_PublicDocuments"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS));
            m_mapLocAliasToActual["FOLDERID_PublicMusic"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_MUSIC));
            m_mapLocAliasToActual["FOLDERID_PublicVideos"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_VIDEO));
            m_mapLocAliasToActual["FOLDERID_ProgramData"] = AddBS(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        /// <summary>
        /// Unlike EmailPathInfo.AddBS, this first turns alternate separators into the platform one.
        /// On Windows, C:/Users/Public becomes C:\Users\Public\.
        /// </summary>
        private string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath)) return stPath;
            string res = stPath;
            res = res.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!res.EndsWith(Path.DirectorySeparatorChar.ToString()))
                res += Path.DirectorySeparatorChar;
            return res;
        }

        public override Profile CreateProfile(string sProfileUniqueName, bool bUsePluginName)
        {
            string sXPath = string.Empty;
            if (bUsePluginName)
                sXPath = "/smartdata/data[@pluginname='";
            else
                sXPath = "/smartdata/data[@name='";
            sXPath += Settings.XPathLiteral(sProfileUniqueName);
            sXPath += "']";
            try
            {
                XmlElement xSmartData = (XmlElement)m_SmartSelectionsXML.SelectSingleNode(sXPath);
                string sGroupID = xSmartData.GetAttribute("sid");
                int iXSelectionID = Int32.Parse(sGroupID);
                XmlElement xItem = (XmlElement)xSmartData.GetElementsByTagName("item")[0];
                string sName = xItem.GetElementsByTagName("name")[0].InnerText;
                string sPluginName = xSmartData.GetAttribute("pluginname");
                // vpath and rootpath stay empty; the GUI name comes from the first item's name
                // element.
                Profile newProfile = new Profile(iXSelectionID, sProfileUniqueName, string.Empty, sName, string.Empty, sPluginName);
                DalvoniaDataManager ZDataMng = new DalvoniaDataManager();
                // Enum.Parse is case-sensitive and is given the unique name even when the XML node
                // was found by plugin name.
                List<DalvoniaDataManager.ZDataObj> ZDataObjList =
                    ZDataMng.GetDataObject((DalvoniaDataManager.DalvoniaData)Enum.Parse(typeof(DalvoniaDataManager.DalvoniaData), sProfileUniqueName), null);
                // Masks from every data object are appended to the same profile, and each of its
                // paths becomes a location.
                foreach (DalvoniaDataManager.ZDataObj zObj in ZDataObjList)
                {
                    newProfile.SetMasksString(zObj.Mask.stMask);
                    foreach (DalvoniaDataManager.ZDataObj.ZPath zPath in zObj.DataPaths)
                    {
                        newProfile.AddLocation(zPath.stPath);
                    }
                }
                return newProfile;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
