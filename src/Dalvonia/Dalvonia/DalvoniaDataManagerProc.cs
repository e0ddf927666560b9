/*
 * Turns a requested data category into a list of ZDataObj entries, each holding file or folder
 * paths and an extension mask. GetDataObject dispatches on the exact category value. Desktop,
 * documents, email and bookmark entries are built directly from special folders, the email handler
 * and known browser files. Photos, videos, music, office, financial, miscellaneous, books and
 * iPhone entries are read from the editable smart-selection XML through GetSmartDataObjFromXML.
 * That reader takes its mask from the policy held in _SPolicy when IsWebPolicy allows it, so
 * SetPolicy or the policy constructor must run before GetDataObject for the policy to count.
 * Folder tokens in the XML are resolved to real paths by GetSpecialFolderFromID and
 * GetAllUsersFolder.
 */
namespace Dalvonia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Data Object class for easy usage of Dalvonia data objects
    /// </summary>
    /// <remarks>
    /// ZoolData has been depricated and just kept for backward compatibility with
    /// Previous Dalvonia Installers.
    /// When DalvoniaData Datatype is requested from DalvoniaDataManager the
    /// filter returned will be retreived based on the Data type requested from
    /// The smartdata.xml file stored under DalvoniaServices temp location With
    /// respect to Policy.xml received from Web
    /// 
    /// Important:
    /// email and bookmarks profiles are returned from their corresponding location
    /// </remarks>
    public partial class DalvoniaDataManager
    {
        /// <summary>
        /// These folder IDs go through GetAllUsersFolder to Settings.SHGetFolderPath for the shared
        /// Pictures, Documents, Music and Videos folders. On Mac, GetAllUsersFolder ignores them.
        /// </summary>
        const int CSIDL_COMMON_PICTURES = 0x0036;  // C:\Documents and Settings\All Users\Documents\Pictures
        const int CSIDL_COMMON_DOCUMENTS = 0x002e;  // C:\Documents and Settings\All Users\Documents
        const int CSIDL_COMMON_MUSIC = 0x0035;  // C:\Documents and Settings\All Users\Documents\My Music
        const int CSIDL_COMMON_VIDEO = 0x0037;  // C:\Documents and Settings\All Users\Documents\My Videos
        /// <summary>
        /// GetSpecialFolderFromID passes this ID straight to Settings.SHGetFolderPath to resolve
        /// the FOLDERID_Videos token.
        /// </summary>
        const int CSIDL_VIDS = 0x0e;  // C:\Users\<username>\Videos

        /// <summary>
        /// gets Data for specific type
        /// </summary>
        /// <param name="DataType">Data Type</param>
        /// <returns> vector of Data objects</returns>
        public List<ZDataObj> GetDataObject(DalvoniaData DataType, string sForceMask=null)
        {
            // The switch compares the whole value. A combination such as Data_Photos | Data_Music
            // matches no case, so this empty list is returned. Aliases such as Photos and Docs
            // share values with the Data_ names and reach the same cases.
            List<DalvoniaDataManager.ZDataObj> result = new List<ZDataObj>();
            switch (DataType)
            {
                case DalvoniaData.Data_Desktop:
                    result = GetDesktopData();
                    break;
                case DalvoniaData.Data_Documents:
                    result = GetDocumentsData();
                    break;
                case DalvoniaData.Data_Email:
                    result = GetEmailData();
                    break;
                case DalvoniaData.Data_Photos:
                    // sForceMask only reaches the smart-data getters. Desktop, documents, email,
                    // bookmarks, iPhone and books ignore it.
                    result = GetPhotosData(sForceMask);
                    break;
                case DalvoniaData.Data_Videos:
                    result = GetVideosData(sForceMask);
                    break;
                case DalvoniaData.Data_Music:
                    result = GetMusicData(sForceMask);
                    break;
                case DalvoniaData.Data_Office:
                    result = GetOfficeData(sForceMask);
                    break;
                case DalvoniaData.Data_Bookmarks:
                    result = GetBookmarksData();
                    break;
                case DalvoniaData.Data_Financial:
                    result = GetFinancialData(sForceMask);
                    break;
                case DalvoniaData.Data_iPhone:
                    result = GetiPhoneData();
                    break;
                case DalvoniaData.Data_Misc:
                    result = GetMiscData(sForceMask);
                    break;
                case DalvoniaData.Data_Books:
                    result = GetBooksData();
                    break;
                case DalvoniaData.Data_FilesFolders:
                    result = GetFilesFoldersData(sForceMask);
                    break;

            }

            // The result can be null. The smart-data readers return null when the XML file is
            // missing or cannot be read, and Data_FilesFolders always yields null.
            return result;
        }



        /// <summary>
        /// Sets Policy
        /// 
        /// Note: needs to be called before getting the Data Object preferably 
        /// just after registration
        /// </summary>
        /// <param name="sPolicy">policy.xml as XmlDocument object</param>
        public void SetPolicy(XmlDocument sPolicy)
        {

            // This replaces any earlier policy. The policy is read only while
            // GetSmartDataObjFromXML runs, so lists returned before this call are not updated.
            _SPolicy = sPolicy;

        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public DalvoniaDataManager()
        {

        }
        /// <summary>
        /// Overloaded constructor with policy as vector
        /// </summary>
        /// <param name="Policy"></param>
        public DalvoniaDataManager(XmlDocument Policy)
        {
            _SPolicy = Policy;
        }

        /// <summary>
        /// The policy document is searched under /Policy/Extensions/Item for extension masks. While
        /// it is null, IsWebPolicy returns false and masks come from the local XML.
        /// </summary>
        private XmlDocument _SPolicy = null;

        #region tier_1_DataObjects

        /// <summary>
        /// Returns one entry holding the Desktop folder with its whole tree, under the default
        /// ZMask (empty string, include type).
        /// </summary>
        private List<ZDataObj> GetDesktopData()
        {
            ZDataObj data = new ZDataObj();
            DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
            pathh.stPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            pathh.type = ZDataObj.ZPath.PathType.TypeFolder;
            pathh.bIncludeSub = true; // for whole tree ..
            data.DataPaths.Add(pathh);
            return new List<ZDataObj>() { data };
        }

        /// <summary>
        /// Returns a single entry with two folder paths, the user's Documents tree and the shared
        /// Documents tree from GetAllUsersFolder, both under one default mask.
        /// </summary>
        private List<ZDataObj> GetDocumentsData()
        {
            ZDataObj data = new ZDataObj();

            DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
            pathh.stPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            pathh.type = ZDataObj.ZPath.PathType.TypeFolder;
            pathh.bIncludeSub = true; // for whole tree ..
            data.DataPaths.Add(pathh);
            // Public Documents

            DalvoniaDataManager.ZDataObj.ZPath pathh2 = new ZDataObj.ZPath();
            pathh2.stPath = GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS);
            pathh2.type = ZDataObj.ZPath.PathType.TypeFolder;
            pathh2.bIncludeSub = true; // for whole tree ..
            data.DataPaths.Add(pathh2);

            return new List<ZDataObj>() { data };

        }

        /// <summary>
        /// Each rule from GEmailHandler becomes its own ZDataObj with one path, so rules with
        /// different masks never share a filter.
        /// </summary>
        private List<ZDataObj> GetEmailData()
        {
            GEmailHandler lEmailHandler = new GEmailHandler();

            List<EmailPathInfo> ResultList = lEmailHandler.GetEmailRules();
            List<ZDataObj> RetList = new List<ZDataObj>();
            foreach (EmailPathInfo cinfo in ResultList)
            {
                // Rules without a path are dropped instead of producing an entry with an empty
                // path.
                if (string.IsNullOrEmpty(cinfo.FullPath)) continue;
                ZDataObj data = new ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
                pathh.stPath = cinfo.FullPath;
                // Any email path type other than TypeFile maps to a folder, but subfolders are
                // included only for TypeFolder.
                pathh.type = cinfo.pathType == EmailPathInfo.PathType.TypeFile ? ZDataObj.ZPath.PathType.TypeFile : ZDataObj.ZPath.PathType.TypeFolder;
                pathh.bIncludeSub = cinfo.pathType == EmailPathInfo.PathType.TypeFolder;
                data.DataPaths.Add(pathh);
                // parse mask
                if (!string.IsNullOrEmpty(cinfo.Mask))
                {
                    ZDataObj.ZMask dataMask = new ZDataObj.ZMask();
                    dataMask.stMask = cinfo.Mask;
                    dataMask.type = cinfo.maskType == EmailPathInfo.MaskType.MaskInclude ? ZDataObj.ZMask.MaskType.MaskInclude : ZDataObj.ZMask.MaskType.MaskExclude;

                    data.Mask = dataMask;
                }
                RetList.Add(data);
            }
            return RetList;
        }

        /// <summary>
        /// Each browser store found becomes a separate single-path entry. Browsers that are absent
        /// add nothing, so the list may be empty but is never null.
        /// </summary>
        private List<ZDataObj> GetBookmarksData()
        {
            List<ZDataObj> vRet = new List<ZDataObj>();
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // Chrome
            string chromePath = localAppData + "\\Google\\Chrome\\User Data\\Default\\Bookmarks";  //under LocalAppData path

            //check if file exist
            if (File.Exists(chromePath))
            {
                ZDataObj data = new ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
                pathh.stPath = chromePath;
                pathh.bIncludeSub = false;
                pathh.type = ZDataObj.ZPath.PathType.TypeFile;
                // Only the Chrome bookmarks file is flagged to skip change watching. The other
                // browser entries keep the default false.
                pathh.bIsSkipWatch = true;
                data.DataPaths.Add(pathh);
                vRet.Add(data);
            }

            // firefox
            string firefoxPath = appData + "\\Mozilla\\Firefox\\profiles.ini";
            if (File.Exists(firefoxPath))
            {
                // Only the Profile0 section of profiles.ini is read, and its Path value is joined
                // under the Firefox folder. For example, Path=Profiles/abc.default gives
                // ...\Mozilla\Firefox\Profiles/abc.default\places.sqlite.
                IniFile ini = new IniFile(firefoxPath);
                string newPath = appData + "\\Mozilla\\Firefox\\" + ini.IniReadValue("Profile0", "Path") + "\\places.sqlite";
                if (File.Exists(newPath))
                {
                    ZDataObj data = new ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
					// Forward slashes from profiles.ini become the platform separator. On Windows
					// the example above becomes ...\Profiles\abc.default\places.sqlite.
					newPath = newPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                    pathh.stPath = newPath;
                    pathh.bIncludeSub = false;
                    pathh.type = ZDataObj.ZPath.PathType.TypeFile;
                    data.DataPaths.Add(pathh);
                    vRet.Add(data);
                }
            }
            // safari
            string safariPath = appData + "\\Apple Computer\\Safari\\Bookmarks.plist";
            if (File.Exists(safariPath))
            {
                ZDataObj data = new ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
                pathh.stPath = safariPath;
                pathh.bIncludeSub = false;
                pathh.type = ZDataObj.ZPath.PathType.TypeFile;
                data.DataPaths.Add(pathh);
                vRet.Add(data);
            }
            // opera
            string operaPath = appData + "\\Opera\\Opera\\bookmarks.adr";
            if (File.Exists(operaPath))
            {
                ZDataObj data = new ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
                pathh.stPath = operaPath;
                pathh.bIncludeSub = false;
                pathh.type = ZDataObj.ZPath.PathType.TypeFile;
                data.DataPaths.Add(pathh);
                vRet.Add(data);
            }

            // opera new files
            string operaPath2 = Path.Combine(appData, "Opera Software");
            if (Directory.Exists(operaPath2))
            {
                DirectoryInfo dir_operaPath2 = new DirectoryInfo(operaPath2);

                DirectoryInfo[] subDir = dir_operaPath2.GetDirectories();
                // Every subfolder of Opera Software adds three single-file entries: favorites.db,
                // stash.db and Bookmarks. None of these files is checked for existence, unlike the
                // browser files above.
                foreach (DirectoryInfo sub in subDir)
                {

                    // fovarites
                    string favorites = Path.Combine(sub.FullName, "favorites.db");

                    ZDataObj data = new ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
                    pathh.stPath = favorites;
                    pathh.bIncludeSub = false;
                    pathh.type = ZDataObj.ZPath.PathType.TypeFile;
                    data.DataPaths.Add(pathh);
                    vRet.Add(data);
                    // favorite menu bar
                    string favoritesM = Path.Combine(sub.FullName, "stash.db");
                    ZDataObj data1 = new ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath pathh1 = new ZDataObj.ZPath();
                    pathh1.stPath = favoritesM;
                    pathh1.bIncludeSub = false;
                    pathh1.type = ZDataObj.ZPath.PathType.TypeFile;
                    data1.DataPaths.Add(pathh1);
                    vRet.Add(data1);

                    // favorites menu bar
                    string favoritesMb = Path.Combine(sub.FullName, "Bookmarks");

                    ZDataObj data2 = new ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath pathh2 = new ZDataObj.ZPath();
                    pathh2.stPath = favoritesMb;
                    pathh2.bIncludeSub = false;
                    pathh2.type = ZDataObj.ZPath.PathType.TypeFile;
                    data2.DataPaths.Add(pathh2);
                    vRet.Add(data2);
                }
            }

            //IE
            string ieFavorite = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            // The Favorites folder is added with its whole tree when it exists.
            if (Directory.Exists(ieFavorite))
            {
                ZDataObj data = new ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath pathh = new ZDataObj.ZPath();
                pathh.stPath = ieFavorite;
                pathh.bIncludeSub = true; // for whole tree ..
                pathh.type = ZDataObj.ZPath.PathType.TypeFolder;
                data.DataPaths.Add(pathh);
                vRet.Add(data);
            }

            return vRet;
        }

        private List<ZDataObj> GetiPhoneData()
        {
            // Passing false for the online flag and no forced mask means iPhone entries always use
            // the ext mask from the smart-selection XML.
            return GetSmartDataObjFromXML("iPhone", false);

        }

        #endregion tier_1_DataObjects

        #region tier_2_SmartData
        private List<ZDataObj> GetPhotosData(string sForceMask=null)
        {
            // Each tier-2 getter passes its profile name and a forced flag that is true only for a
            // non-empty sForceMask. IsWebPolicy runs first and throws if the machine-info or
            // credential file fails to load.
            return GetSmartDataObjFromXML("Photos", IsWebPolicy(), !string.IsNullOrEmpty(sForceMask), sForceMask);
        }
        private List<ZDataObj> GetVideosData(string sForceMask=null)
        {
            return GetSmartDataObjFromXML("Videos", IsWebPolicy(), !string.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<ZDataObj> GetMusicData(string sForceMask=null)
        {
            return GetSmartDataObjFromXML("Music", IsWebPolicy(), !string.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<ZDataObj> GetOfficeData(string sForceMask=null)
        {
            // Profile names must equal the name attribute in the smart-selection XML exactly,
            // spaces included. Otherwise the lookup yields no node and the reader returns null.
            return GetSmartDataObjFromXML("Office Files", IsWebPolicy(), !string.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<ZDataObj> GetFinancialData(string sForceMask=null)
        {
            return GetSmartDataObjFromXML("Financial Files", IsWebPolicy(), !string.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<ZDataObj> GetMiscData(string sForceMask=null)
        {
            return GetSmartDataObjFromXML("Miscellaneous Files", IsWebPolicy(), !string.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<ZDataObj> GetBooksData(string sForceMask=null)
        {
            return GetSmartDataObjFromXML("eBooks and PDF", IsWebPolicy(), !string.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<ZDataObj> GetFilesFoldersData(string sForceMask=null)
        {
            // Always returns null, so GetDataObject yields null for Data_FilesFolders.
            return null;
        }
        #endregion tier_2_SmartData

        #region helper_functions
        /// <summary>
        /// Check if Policy is set or not
        /// </summary>
        /// <returns>true if policy is set otherwise false</returns>
        private bool IsWebPolicy()
        {
            // IshasPolicy runs before the null check on _SPolicy, so its file load and any
            // exception it throws happen even when no policy was set. The result is true only when
            // the machine flag is set and a policy document is held.
            if (IshasPolicy())
                if (_SPolicy != null)
                    return true;

            return false;
        }

        /// <summary>
        /// Gets value of IsHasPolicy node
        /// </summary>
        /// <returns>true if 1 else false</returns>
        private bool IshasPolicy()
        {
            // Loads the machine-info file, or the temp credentials file when machine info is
            // absent, through Settings.LoadSecureFile with pSettings._MK. It then reports whether
            // MachineInfo/IsHasPolicy holds exactly "1".
            XmlDocument machineInfo = new XmlDocument();
            Settings pSettings = Settings.GetInstance();
            string sXMLData;

            if (File.Exists(pSettings._DalvoniaPaths.MachineInfoPath))
            {
                sXMLData = string.Empty;

                // Both branches load under Settings._machineInfoLock, so two calls of this method
                // never load concurrently.
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(pSettings._DalvoniaPaths.MachineInfoPath, pSettings._MK, ref sXMLData);
                }

                // An empty load is thrown as a failure rather than read as "no policy". Both
                // branches use the same message.
                if (string.IsNullOrEmpty(sXMLData))
                    throw new Exception("Failed to load temp credential file");

                machineInfo.LoadXml(sXMLData);
            }
            else //if bareboneinstaller file is being used
            {
                //  all the machine info data is not needed .. only if logged in or barebone is used we need to access temp cred after jiffy retore finishes
                sXMLData = string.Empty;

                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(pSettings._DalvoniaPaths.TempCredentialsPath, pSettings._MK, ref sXMLData);
                }

                if (string.IsNullOrEmpty(sXMLData))
                    throw new Exception("Failed to load temp credential file");

                machineInfo.LoadXml(sXMLData);
            }

            // Any other text, such as "0" or "true", gives false. A missing node makes the
            // InnerText access throw a NullReferenceException.
            return Convert.ToBoolean(machineInfo.SelectSingleNode(@"MachineInfo/IsHasPolicy").InnerText == "1");
        }
        /// <summary>
        /// Read The Smart Data from xml for iPhone, photos ,videos, music, office , financiual and misc
        /// </summary>
        /// <param name="sProfileName">profile name</param>
        /// <param name="bOnlinePolicy">if online policy is sent this param is set to true</param>
        /// <param name="bForcedMask">if user ask for specified extenion is set to true</param>
        /// <param name="sMask">file extension</param>
        /// <returns>vector of data objects</returns>
        private List<ZDataObj> GetSmartDataObjFromXML(string sProfileName, bool bOnlinePolicy, bool bForcedMask = false, string sMask = null)
        {

            string sSearchPath = string.Empty;
            // Selects the data element whose name attribute equals the profile, for example
            // /smartdata/data[@name='Photos'].
            sSearchPath = "/smartdata/data[@name='" + sProfileName + "']";

            Settings CSettings = Settings.GetInstance();
            string stSmartDataPath = CSettings._DalvoniaPaths.Editable_SmartSelectionXMLPath;


            // A missing smart-selection file returns null, not an empty list. The Load below sits
            // outside the try, so a file that fails to parse throws to the caller.
            if (System.IO.File.Exists(stSmartDataPath) == false)
                return null;

            XmlDocument _Doc = new XmlDocument();
            _Doc.Load(stSmartDataPath);
            List<ZDataObj> vRet = new List<ZDataObj>();
            try
            {

                // Only the first item element of the profile is used. A missing node anywhere in
                // this block causes a null dereference that the catch turns into a null result.
                XmlElement xmlData = (XmlElement)_Doc.SelectSingleNode(sSearchPath);
                XmlElement xmlDataItem =
                    (XmlElement)xmlData.GetElementsByTagName("item")[0];
                string stMask = string.Empty;
                // An online policy takes precedence over a forced mask, and sMask is then ignored.
                // The mask is the text of the policy Item whose Name equals this data element's
                // guihtml attribute.
                if (bOnlinePolicy == true)
                {
                    string sOnlineSearchPath = "/Policy/Extensions/Item[@Name='";
                    sOnlineSearchPath += xmlData.GetAttribute("guihtml");
                    sOnlineSearchPath += "']";
                    stMask = _SPolicy.SelectSingleNode(sOnlineSearchPath).InnerText;

                }
                else
                {
                    // Without a policy, a non-empty forced mask replaces the XML default.
                    // Otherwise the first ext element of the item supplies the mask.
                    if (bForcedMask && !string.IsNullOrEmpty(sMask))
                    {
                        stMask = sMask;
                    }
                    else
                    {
                        XmlElement xmlDataExt =
                       (XmlElement)xmlDataItem.GetElementsByTagName("ext")[0];

                        stMask = xmlDataExt.InnerText;
                    }
                }
                ZDataObj dataObj = new ZDataObj();

                // Each child of the first folders element is one path. A child that is not an
                // element fails the cast, and the whole call returns null.
                foreach (XmlElement dataPath in xmlDataItem.GetElementsByTagName("folders")[0].ChildNodes)
                {
                    // Known FOLDERID tokens are expanded to real paths. Any other text is kept as
                    // a literal path, and empty entries are skipped.
                    string dataPathstr = GetSpecialFolderFromID(dataPath.InnerText);
                    if (string.IsNullOrEmpty(dataPathstr))
                    {
                        bool bSkip = true;
                        string sDataPath = dataPath.InnerText;
                        try
                        {
                            if (!string.IsNullOrEmpty(sDataPath)) bSkip = false;
                        }
                        catch
                        {
                        }
                        if (bSkip)
                        { continue; }
                        dataPathstr = dataPath.InnerText;

                    }
                    DalvoniaDataManager.ZDataObj.ZPath dataObjPath = new ZDataObj.ZPath();
                    dataObjPath.stPath = dataPathstr;
                    // A path counts as a folder with its whole tree if it exists as a directory or
                    // ends in either separator. A folder that does not exist yet must therefore
                    // end in a slash, or it is treated as a single file.
                    if (Directory.Exists(dataPathstr) || dataPathstr.EndsWith("\\") || dataPathstr.EndsWith("/"))
                    {
                        dataObjPath.bIncludeSub = true;
                        dataObjPath.type = ZDataObj.ZPath.PathType.TypeFolder;
                    }
                    else
                    {
                        dataObjPath.bIncludeSub = false;
                        dataObjPath.type = ZDataObj.ZPath.PathType.TypeFile;
                    }

                    dataObj.DataPaths.Add(dataObjPath);
                }

                // All resolved paths share one entry and one include mask. If no path resolved,
                // the returned list is empty rather than null.
                if (dataObj.DataPaths.Count > 0)
                {
                    ZDataObj.ZMask dataMask = new ZDataObj.ZMask();
                    // Wildcards are removed, so a mask of "*.jpg" is stored as ".jpg".
                    dataMask.stMask = stMask.Replace("*", "");
                    dataMask.type = ZDataObj.ZMask.MaskType.MaskInclude;

                    dataObj.Mask = dataMask;

                    vRet.Add(dataObj);
                }
            }
            catch (Exception)
            {
                return null;
            }
            return vRet;
        }
        /// <summary>
        /// Gets Path for all users directory
        /// </summary>
        /// <param name="FolderID">folder ID</param>
        /// <returns>folder path of all users</returns>
        private static string GetAllUsersFolder(int FolderID)
        {
            // On Windows, the folder ID is passed to Settings.SHGetFolderPath with a 259-character
            // buffer. If the call throws, an empty string is returned.
            if (Platform.IsMacRunning() == false)
            {
                try
                {
                    StringBuilder path = new StringBuilder(259);
                    Settings.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, path);
                    return path.ToString();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            else
            {
                // On Mac the ID is ignored and the Shared folder beside the home folder is
                // returned with a trailing separator. For example, a Personal path of /Users/name
                // gives /Users/Shared/.
                return Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName +
                            System.IO.Path.DirectorySeparatorChar +
                            "Shared" +
                            System.IO.Path.DirectorySeparatorChar;
            }
        }
        /// <summary>
        /// Get the system path for a special folder ID
        /// 
        /// This function Get ID --  System Data Path
        /// </summary>
        /// <param name="sID">Id of folders in windows</param>
        /// <returns>  returns the path with the folder ID replaced, empty if not found</returns>
        private string GetSpecialFolderFromID(string sID)
        {

            // The user's videos path is looked up on every call, whatever the token. If the lookup
            // throws, the path stays empty.
            string sVideoPathRet = string.Empty;

            try
            {
                StringBuilder path = new StringBuilder(259);

                Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_VIDS, IntPtr.Zero, 0, path);

                sVideoPathRet = path.ToString();
            }
            catch (Exception)
            {
            }

            // Each test is a case-sensitive prefix compare over the token's exact length, and the
            // token is then replaced in place. Text after the token is kept, so
            // "FOLDERID_Documents\Scans" becomes the Documents path followed by \Scans.
            if (String.Compare(sID, 0, "FOLDERID_Documents", 0, 18, false) == 0)
            {
                return sID.Replace("FOLDERID_Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Desktop", 0, 16, false) == 0)
            {
                return sID.Replace("FOLDERID_Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Pictures", 0, 17, false) == 0)
            {
                return sID.Replace("FOLDERID_Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            }
            else if (String.Compare(sID, 0, "FOLDERID_Music", 0, 14, false) == 0)
            {
                return sID.Replace("FOLDERID_Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            }

            else if (String.Compare(sID, 0, "FOLDERID_Downloads", 0, 18, false) == 0)
            {
                // Downloads is taken as a sibling of the Documents folder, under Documents'
                // parent.
                return sID.Replace("FOLDERID_Downloads", Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName, "Downloads"));
            }

            else if (String.Compare(sID, 0, "FOLDERID_Videos", 0, 15, false) == 0)
            {
                return sID.Replace("FOLDERID_Videos", sVideoPathRet);
            }
            else if (String.Compare(sID, 0, "FOLDERID_RoamingAppData", 0, 23, false) == 0)
            {
                return sID.Replace("FOLDERID_RoamingAppData", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
            else if (String.Compare(sID, 0, "FOLDERID_PublicPictures", 0, 23, false) == 0)
            {
                // Public folders pass through AddBS, so a bare public token resolves to a path
                // ending in a separator. GetSmartDataObjFromXML then classes it as a folder.
                return sID.Replace("FOLDERID_PublicPictures", AddBS(GetAllUsersFolder(CSIDL_COMMON_PICTURES)));
            }
            else if (String.Compare(sID, 0, "FOLDERID_PublicDocuments", 0, 24, false) == 0)
            {
                return sID.Replace("FOLDERID_PublicDocuments", AddBS(GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS)));
            }
            else if (String.Compare(sID, 0, "FOLDERID_PublicMusic", 0, 20, false) == 0)
            {
                return sID.Replace("FOLDERID_PublicMusic", AddBS(GetAllUsersFolder(CSIDL_COMMON_MUSIC)));
            }
            else if (String.Compare(sID, 0, "FOLDERID_PublicVideos", 0, 21, false) == 0)
            {

                return sID.Replace("FOLDERID_PublicVideos", AddBS(GetAllUsersFolder(CSIDL_COMMON_VIDEO)));
            }
            else if (String.Compare(sID, 0, "FOLDERID_ProgramData", 0, 20, false) == 0)
            {
                return sID.Replace("FOLDERID_ProgramData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            else
            {
                // An empty return tells GetSmartDataObjFromXML to use the entry text as a literal
                // path.
                return string.Empty;
            }

        }

        /// <summary>
        /// Converts alternate separators to the platform separator and adds a trailing one when
        /// missing. For example, C:/Users/Public/Pictures becomes C:\Users\Public\Pictures\ on
        /// Windows. Null or empty input is returned unchanged.
        /// </summary>
        private string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath)) return stPath;
            string sRet = stPath;
            sRet = sRet.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            if (!sRet.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                sRet += System.IO.Path.DirectorySeparatorChar;


            return sRet;
        }
        #endregion helper_functions
    }
}
