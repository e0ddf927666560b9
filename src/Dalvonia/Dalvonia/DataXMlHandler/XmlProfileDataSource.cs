/*
 * Profile source backed by two XML files: a smart-selections definition and a policy document,
 * both loaded in the constructor. The constructor also fills a static map from FOLDERID_ alias
 * names to real folder paths for the current user and for shared folders. CreateProfile looks up a
 * profile's id and display name in the smart-selections XML. It then fills the profile's masks and
 * locations from DalvoniaDataManager.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using Dalvonia.CommonTypes;
using JalteTra;

namespace Dalvonia.DataXMlHandler
{
    class XmlProfileDataSource : ProfileDataSource
    {
        XmlDocument m_SmartSelectionsXML;
        /// <summary>
        /// Static, so shared by all instances; each new instance replaces it with a freshly built
        /// map.
        /// </summary>
        public static Dictionary<string, string> m_mapLocAliasToActual;


        public XmlProfileDataSource(string policyXMLFile, string smartSelectionsDefFile)
        {
            #region smartSelection
            m_SmartSelectionsXML = new XmlDocument();
            // Load exceptions are not caught, so a missing or malformed file makes construction
            // fail.
            m_SmartSelectionsXML.Load(smartSelectionsDefFile);
            #endregion

            #region policyXML
            m_policyXML = new XmlDocument();
            m_policyXML.Load(policyXMLFile);
            #endregion

            InitLocationValues();
        }
        /// <summary>
        /// CSIDL folder identifiers passed to SHGetFolderPath by GetAllUsersFolder and
        /// InitLocationValues.
        /// </summary>
        public const int CSIDL_COMMON_PICTURES = 0x0036;
        public const int CSIDL_COMMON_DOCUMENTS = 0x002e;
        public const int CSIDL_COMMON_MUSIC = 0x0035;
        public const int CSIDL_COMMON_VIDEO = 0x0037;
        public const int CSIDL_VIDS = 0x0e;

        /// <summary>
        /// On Windows, asks SHGetFolderPath for the folder and returns an empty string if the call
        /// throws. On Mac, FolderID is ignored and every call returns the parent of the Personal
        /// folder with "Users/Shared/" appended.
        /// </summary>
        public static string GetAllUsersFolder(int FolderID)
        { 
            string strFolderPath;
            if (!Platform.IsMacRunning())
            {
                try
                {

                    StringBuilder strBuffer = new StringBuilder(259);
                    Settings.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, strBuffer);
                    strFolderPath = strBuffer.ToString();
                }
                catch (Exception)
                {
                    strFolderPath = String.Empty;
                }
            }
            else
            {
                return Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName
                    + Path.DirectorySeparatorChar + "Users" + Path.DirectorySeparatorChar + "Shared" + Path.DirectorySeparatorChar;
            }

            return strFolderPath;
        }
        /// <summary>
        /// Any exception stops filling at that point; it is logged and the map keeps only the
        /// entries added before it.
        /// </summary>
        void InitLocationValues()
        {
            try
            {
                m_mapLocAliasToActual = new Dictionary<string, string>(12);

                m_mapLocAliasToActual["FOLDERID_Documents"] = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
                m_mapLocAliasToActual["FOLDERID_Desktop"] = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory));
                m_mapLocAliasToActual["FOLDERID_Pictures"] = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures));
                m_mapLocAliasToActual["FOLDERID_Music"] = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic));
                m_mapLocAliasToActual["FOLDERID_Downloads"] = Path.Combine(Directory.GetParent((Environment.GetEnvironmentVariable("USERPROFILE"))).FullName, "Downloads");

                string sMyVideoPath = string.Empty;
                // If the call throws, the Videos entry is set to an empty string.
                try
                {
                    StringBuilder strBuffer = new StringBuilder(259);
                    Settings.SHGetFolderPath(IntPtr.Zero, XmlProfileDataSource.CSIDL_VIDS, IntPtr.Zero, 0, strBuffer);
                    sMyVideoPath = strBuffer.ToString();

                }
                catch (Exception)
                {
                }

                
                if (!Platform.IsMacRunning())
                {
                     m_mapLocAliasToActual["FOLDERID_Videos"] = sMyVideoPath;
                }
                else
                {
                    m_mapLocAliasToActual["FOLDERID_Videos"] = sMyVideoPath;
                }

                m_mapLocAliasToActual["FOLDERID_RoamingAppData"] = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));

                DirectoryInfo diMyMusicPath = new DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic));
                DirectoryInfo diMyPicturesPath = new DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures));

                // Each shared-folder path goes through PathHelper.AddBS; an empty result from
                // GetAllUsersFolder is passed to it unchanged.
                m_mapLocAliasToActual["FOLDERID_PublicPictures"] = (PathHelper.AddBS(GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_PICTURES)));
                m_mapLocAliasToActual["FOLDERID_PublicDocuments"] = (PathHelper.AddBS(GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_DOCUMENTS)));
                m_mapLocAliasToActual["FOLDERID_PublicMusic"] = (PathHelper.AddBS(XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_MUSIC)));
                m_mapLocAliasToActual["FOLDERID_PublicVideos"] = (PathHelper.AddBS(XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_VIDEO)));



                m_mapLocAliasToActual["FOLDERID_ProgramData"] = (PathHelper.AddBS(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData)));

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- InitLocationValues Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
        }

        public override Profile CreateProfile(string sProfileUniqueName, bool bUsePluginName)
        {
            // Builds an XPath that matches the name on either the pluginname or the name
            // attribute, e.g. "Photos" without plugin name gives /smartdata/data[@name='Photos'].
            string sMatch = string.Empty;
            //Find the configuration in the smart selections definition (by name or by plugin name).
            if (bUsePluginName)
                sMatch += "/smartdata/data[@pluginname='";
            else
                sMatch += "/smartdata/data[@name='";
            sMatch += sProfileUniqueName; sMatch += "']";

            try
            {
                // With no match this is null and the next line throws. That exception, like a
                // non-numeric sid, is caught below, so CreateProfile returns null.
                XmlElement itemElement = (XmlElement)m_SmartSelectionsXML.SelectSingleNode(sMatch);
                string profileID = itemElement.GetAttribute("sid");
                int nID = Int32.Parse(profileID);

                // The display name is the text of the first "name" under the first "item" element.
                XmlElement displayElement = (XmlElement)itemElement.GetElementsByTagName("item")[0];
                string sDisplayName = displayElement.GetElementsByTagName("name")[0].InnerText;

                string sPlugName = itemElement.GetAttribute("pluginname");

                Profile newProfile = new Profile(nID, sProfileUniqueName, "", sDisplayName, "", sPlugName);

                DalvoniaDataManager dalvoniaDataMgr = new DalvoniaDataManager();

                // The same string is parsed as a DalvoniaData member name even when it was matched
                // as a plugin name. Enum.Parse is case-sensitive here, and a string that names no
                // member throws, so null is returned.
                List<DalvoniaDataManager.ZDataObj> oData = (List<DalvoniaDataManager.ZDataObj>)dalvoniaDataMgr.GetDataObject((DalvoniaDataManager.DalvoniaData)Enum.Parse(typeof(DalvoniaDataManager.DalvoniaData), sProfileUniqueName), null);
				// suppose to be one always.

                foreach (DalvoniaDataManager.ZDataObj oDataObj in oData)
                {
                    // Called in order for each returned object, while AddLocation adds the paths
                    // of every object.
                    newProfile.SetMasksString(oDataObj.Mask.stMask);

                    foreach (DalvoniaDataManager.ZDataObj.ZPath pathObj in oDataObj.DataPaths)
                    {
                        newProfile.AddLocation(pathObj.stPath);
                    }
                }

                return newProfile;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- CreateProfile Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
            }

            return null;
        }
    }
}
