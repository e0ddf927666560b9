/*
 * Reads several XML configuration documents into in-memory rule sets that drive backup scanning.
 * The constructor loads the policy document, and its Extensions section becomes per-category
 * extension lists. Separate rules documents supply stream types, sharing-violation paths and
 * per-extension backup intervals. vGenerateRulesFromDataXMl turns each Item of the data document
 * into a rule and a data object, and vReadAutoExcludeAndFiltersXMLz gathers exclusion and filter
 * rules from files and settings. MergeRules then folds the rules into one search directory per
 * location, and every directory shares one set of scan options that carries the gathered
 * exclusions, so the readers run before it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
    class DataXMLHandler
    {
        /// <summary>
        /// Policy document loaded once by the constructor; it is read for extension categories and
        /// also handed to the profile data source.
        /// </summary>
        XmlDocument m_policyXML;
        /// <summary>
        /// Rules accumulate here: vGenerateRulesFromDataXMl and vAddCustomFolderRules append
        /// without clearing, and MergeRules consumes them.
        /// </summary>
        List<RuleItem> m_rules;
        /// <summary>
        /// Extensions that vAddCustomFolderRules attaches as exclusions to every custom-folder
        /// rule.
        /// </summary>
        List<string> m_globallyExcludedExt;
        Dalvonia.BackupManager.BackupList m_pBackupList;
        Settings oSettings;
        /// <summary>
        /// Rebuilt on each vGenerateRulesFromDataXMl call, with one entry per Item parsed without
        /// error.
        /// </summary>
        List<DalvoniaDataManager.ZDataObj> zDataobjs;
        /// <summary>
        /// One entry per extension category from the policy Extensions section; when a category
        /// repeats, the first one read is kept.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicFilesTypesExtensions;
        /// <summary>
        /// Stream categories from the StreamRules section of the rules document, keyed by category.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions;
        /// <summary>
        /// Filled by LoadSharingViolationRules with lowercase extensions stripped of wildcards and
        /// spaces; the paths below hold backslash separators.
        /// </summary>
        public List<string> DicSharingViolationExtensions = new List<string>();
        public List<string> SharingViolationPaths = new List<string>();
        public static int nPopulatedCount;
        /// <summary>
        /// Exclusion and filter rules built by vReadAutoExcludeAndFiltersXMLz; MergeRules passes
        /// them to the shared scan options.
        /// </summary>
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();

        /// <summary>
        /// Keyed by the exact location string with the default case-sensitive comparer, so
        /// "C:\Docs" and "c:\docs" are separate entries; never cleared between MergeRules calls.
        /// </summary>
        public Dictionary<string, SearchDir> m_searchDirectories;

        public DataXMLHandler(string sPolicyXMLPath, Dalvonia.BackupManager.BackupList bl)
        {
            m_policyXML = new XmlDocument();
            // With XmlResolver set to null, Load does not fetch external DTDs or entities.
            m_policyXML.XmlResolver = null;
            // A missing or malformed policy file throws here, uncaught, so the handler is never
            // built.
            m_policyXML.Load(sPolicyXMLPath);

            m_rules = new List<RuleItem>();
            m_searchDirectories = new Dictionary<string, SearchDir>();
            m_globallyExcludedExt = new List<string>();
            // Every SearchDir that MergeRules creates receives this backup list.
            m_pBackupList = bl;
            DicFilesTypesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            DicStreamRulesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            oSettings = Settings.GetInstance();
        }

        /// <summary>
        /// Maps each child of the first Extensions element to a category by its Name attribute and
        /// fills the category's list from the semicolon-separated inner text. The result goes into
        /// DicFilesTypesExtensions; nothing happens if the policy has no Extensions element.
        /// </summary>
        public void vReadExtenstionsFromDataXML()
        {
            XmlNodeList oMaskList = m_policyXML.GetElementsByTagName("Extensions");
            if (oMaskList.Count != 0)
            {
                FilesExtensions extensionType;
                foreach (XmlNode oMask in oMaskList[0].ChildNodes)
                {
                    extensionType = new FilesExtensions();
                    // Lowercasing makes the match case-insensitive, so Name="Photo" reaches the
                    // photo case. A child without a Name attribute, or a non-element child such as
                    // a comment whose Attributes is null, throws here, and this method does not
                    // catch it.
                    string strattrVal = oMask.Attributes["Name"].Value.ToLower();
                    switch (strattrVal)
                    {
                        case "office":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.OfficeFiles;
                            // Split keeps empty tokens, so "doc;xls;" passes an empty third
                            // extension to vAddExtension.
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "financial":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.FinancialFiles;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "photo":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Photoes;
                            // Among the policy categories, only photos ask for thumbnails.
                            extensionType.bGenerateThumbnail = true;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "music":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Music;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "video":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Videos;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "misc":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Misc;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "custom":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Custom;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        default:
                            // Exception case unknown FilesExtensionsTypes found in XML or other exception!!!
                            extensionType.enumExtensiontype = FilesExtensionsTypes.NotSet;
                            // An unknown name is logged and the category stays NotSet, and the
                            // check below then skips storing it.
                            CoreStaticMembers.ologger.LogToFile("Invalid Name specified: " + oMask.Attributes["Name"].Value, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ApplicationDataFile);
                            break;
                    }
                    if (extensionType.enumExtensiontype != FilesExtensionsTypes.NotSet)
                    {
                        try
                        {
                            // A second child of the same category makes Add throw; the empty catch
                            // drops it, so the first definition wins.
                            DicFilesTypesExtensions.Add(extensionType.enumExtensiontype, extensionType);
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the SharingViolation section of the rules document. Every non-empty Path child
        /// becomes a normalised path, and the last non-empty Ext child becomes the extension list.
        /// If the rules file is missing, the method returns before clearing, so earlier results
        /// stay; otherwise both lists are rebuilt from scratch.
        /// </summary>
        public void LoadSharingViolationRules()
        {
            if (!File.Exists(oSettings._DalvoniaPaths.RulesXMLPath))
                return;
            XmlDocument rulesxml = new XmlDocument();
            rulesxml.XmlResolver = null;
            rulesxml.Load(oSettings._DalvoniaPaths.RulesXMLPath);
            SharingViolationPaths.Clear();
            DicSharingViolationExtensions.Clear();
            XmlNode node = rulesxml.SelectSingleNode("Rulesxml/Root/SharingViolation");
            if (node != null)
            {
                string extention = "";
                List<string> pathlist = new List<string>();
                foreach (XmlNode item in node.ChildNodes)
                {
                    if (!string.IsNullOrEmpty(item.InnerText))
                    {
                        if (item.Name == "Path")
                        {
                            pathlist.Add(item.InnerText);
                        }
                        else if (item.Name == "Ext")
                        {
                            // Each Ext overwrites the one before, so only the last counts.
                            extention = item.InnerText;
                        }
                    }
                }

                foreach (string path in pathlist)
                {
                    string filteredpath = DataXMLGenerator.GetFilteredPath(path);
                    filteredpath = filteredpath.Replace("//", "/");
                    filteredpath = filteredpath.Replace("/", "\\");
                    filteredpath = filteredpath.Replace("\\\\", "\\");
                    // Paths that filter to an empty string are dropped.
                    if (!string.IsNullOrEmpty(filteredpath))
                    {
                        SharingViolationPaths.Add(filteredpath);
                    }
                }

                if (!string.IsNullOrEmpty(extention))
                {
                    // Example: "*.DOC; *.xls" becomes ".doc; .xls", then ".doc;.xls", and then the
                    // entries ".doc" and ".xls"; a trailing ";" would also add an empty entry.
                    extention = extention.Replace("*", "").ToLower();
                    extention = extention.Replace(" ", "").ToLower();
                    string[] ExtArray = extention.Split(';');
                    DicSharingViolationExtensions.AddRange(ExtArray);
                }
            }

        }

        /// <summary>
        /// Builds DicStreamRulesExtensions from the child elements of Rulesxml/Root/StreamRules,
        /// choosing the category by element name and flagging each one streamable. The settings'
        /// RAW image list is reset at the start of each call. Any failure, such as a missing file,
        /// a missing StreamRules node or a repeated category key, lands in the outer catch. That
        /// catch ends processing at that point and keeps the entries added so far.
        /// </summary>
        public void vLoadStreamRules()
        {
            oSettings.lstRWAImagesExtensions = new List<string>();

            try
            {
                XmlDocument xmlRulesDoc = new XmlDocument();
                xmlRulesDoc.XmlResolver = null;
                xmlRulesDoc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
                XmlNode xmlStreamTypes = xmlRulesDoc.SelectSingleNode("Rulesxml/Root/StreamRules");
                FilesExtensions extensionType;
                foreach (XmlNode oMask in xmlStreamTypes.ChildNodes)
                {
                    extensionType = new FilesExtensions();
                    extensionType.bIsStreamable = true;
                    switch (oMask.Name.ToLower())
                    {
                        case "images":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Photoes;
                            extensionType.bGenerateThumbnail = true;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "music":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Music;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "videos":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.Videos;
                            foreach (string ext in oMask.InnerText.Split(';'))
                                extensionType.vAddExtension(ext);
                            break;
                        case "rawimages":
                            extensionType.enumExtensiontype = FilesExtensionsTypes.RAWImage;
                            extensionType.bGenerateThumbnail = true;
                            foreach (string ext in oMask.InnerText.Split(';'))
                            {
                                extensionType.vAddExtension(ext);
                                // RAW extensions also go into the settings list exactly as split:
                                // untrimmed, and with any empty token from a trailing ";".
                                oSettings.lstRWAImagesExtensions.Add(ext);
                            }
                            break;
                        default:
                            extensionType.enumExtensiontype = FilesExtensionsTypes.NotSet;
                            break;
                    }
                    // Unknown element names are stored under NotSet. A second unknown element, a
                    // repeated name, or a second call on the same object (this dictionary is never
                    // cleared) therefore throws here and stops the loop.
                    DicStreamRulesExtensions.Add(extensionType.enumExtensiontype, extensionType);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For every Rule element in the given document, records a backup interval under its ext
        /// attribute in the versioning manager's special-rules dictionary. Load errors and missing
        /// or non-numeric attributes are not caught; only a duplicate ext is ignored, and the first
        /// one is kept.
        /// </summary>
        public void vFillSpecialRulesExtensions(string sRulesXMLFilePath)
        {            
            XmlDocument xmlRulesDoc = new XmlDocument();
            xmlRulesDoc.XmlResolver = null;
            xmlRulesDoc.Load(sRulesXMLFilePath);
            XmlNodeList xmlRuleTags = xmlRulesDoc.GetElementsByTagName("Rule");
            foreach (XmlNode oRuleTag in xmlRuleTags)
            {
                Dalvonia.Versioning.BackupInterval backupInterval = new Dalvonia.Versioning.BackupInterval();
                // freq must parse as an integer. Example: freq="2" ft="hours" ext=".psd" stores
                // ".psd" with an interval of 2 hours.
                backupInterval.nInterval = Convert.ToInt32(oRuleTag.Attributes["freq"].Value);
                string sIntervalDescription = oRuleTag.Attributes["ft"].Value;
                // Only the exact, case-sensitive value "hours" selects hours; any other ft value,
                // including "Hours", means minutes.
                if (sIntervalDescription == "hours")
                    backupInterval.enumIntervalDesc = Dalvonia.Versioning.IntervalDescription.Hours;
                else
                    backupInterval.enumIntervalDesc = Dalvonia.Versioning.IntervalDescription.Minutes;
                try
                {
                    CoreStaticMembers.oVersioningManager.DicSpecialRulesExetinsions.Add(oRuleTag.Attributes["ext"].Value, backupInterval);
                }
                catch (Exception) { }
            }
        }

        public void vGenerateRulesFromDataXMl()
        {
            try
            {
                XmlDocument oDataXML = new XmlDocument();
                oDataXML.XmlResolver = null;
                oDataXML.Load(oSettings._DalvoniaPaths.DataXMLPath);
                XmlNodeList oItemsList = oDataXML.GetElementsByTagName("Item");
                RuleItem myRuleItem = null;
                ProfileDataSource myProfileDataSource =
                 new XmlProfileDataSource(CoreStaticMembers.oSettings.SmartSelectionsFilePath, m_policyXML);
                // Sets the static source that Profile.Create relies on; it must be assigned before
                // any profile is created, and each later call here replaces it.
                Profile.s_DataSource = myProfileDataSource;

                zDataobjs = new List<DalvoniaDataManager.ZDataObj>();

                foreach (XmlNode oItem in oItemsList)
                {
                    try
                    {
                        DalvoniaDataManager.ZDataObj oDataObj = new DalvoniaDataManager.ZDataObj();
                        List<DalvoniaDataManager.ZDataObj.ZPath> lDataPaths = new List<DalvoniaDataManager.ZDataObj.ZPath>();

                        bool isExcluded = false;
                        // Only exclude="1" marks an item excluded; an absent attribute or any
                        // other value leaves it included.
                        if (oItem.Attributes["exclude"] == null)
                            isExcluded = false;
                        else
                            isExcluded = oItem.Attributes["exclude"].Value == "1" ? true : false;
                        // The path attribute is required; an item without it throws and the catch
                        // below skips it.
                        string sPath1 = oItem.Attributes["path"].Value;
                        myRuleItem = new SingleRuleItem(sPath1, isExcluded);

                        int iMaskType = 0;
                        if (oItem.Attributes["masktype"] != null)
                        {
                            iMaskType = Convert.ToInt32(oItem.Attributes["masktype"].Value);
                            // masktype 1 or 2 means the mask lists excluded extensions, and any
                            // other number means it lists included ones. Example: masktype="0"
                            // mask="doc;txt" includes doc and txt, while masktype="0" mask=""
                            // includes everything. Without masktype no mask is read; with masktype
                            // but no mask attribute, the item throws and is skipped.
                            if (iMaskType == 1 || iMaskType == 2) // not included mask
                            {
                                string sMask = oItem.Attributes["mask"].Value;
                                foreach (string ext in sMask.Split(';'))
                                    myRuleItem.AddExcludedExtension(ext);
                            }
                            else
                            {
                                string sMask = oItem.Attributes["mask"].Value;
                                if (sMask == string.Empty)
                                    myRuleItem.bIncludeAllExtensions = true;
                                else
                                {
                                    foreach (string ext in sMask.Split(';'))
                                        myRuleItem.AddIncludeExtension(ext);
                                }
                            }
                        }

                        int ntype = 0;
                        if (oItem.Attributes["type"] != null)
                            ntype = Convert.ToInt32(oItem.Attributes["type"].Value);


                        DalvoniaDataManager.ZDataObj.ZPath zp = new DalvoniaDataManager.ZDataObj.ZPath();
                        zp.stPath = sPath1;
                        zp.type = (DalvoniaDataManager.ZDataObj.ZPath.PathType)ntype;
                        // Every path from the data document covers its subdirectories.
                        zp.bIncludeSub = true;

                        lDataPaths.Add(zp);

                        oDataObj.DataPaths = lDataPaths;
                        // The data object and the rule are added only after all parsing succeeds,
                        // so a failing item adds neither.
                        zDataobjs.Add(oDataObj);
                        
                        m_rules.Add(myRuleItem);

                    }
                    catch (Exception ex_insideLoop)
                    {
                        // This catch is per item: a bad Item is logged and the loop moves on to
                        // the next one.
                        CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception on one of the DataXML Tags ::: " + ex_insideLoop.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.UnHandledException);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the data document or the data source fails to build; then nothing
                // is parsed, and zDataobjs keeps whatever an earlier call left.
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.UnHandledException);
            }
        }

        /// <summary>
        /// Rebuilds _autoExcludeAndFiltersPaths from up to five sources, in this order: the
        /// auto-exclude file (only when auto-exclude is enabled), the extra auto-exclude file, the
        /// filters file, the hybrid backup folder and the cache folder. Missing files are skipped.
        /// A missing path, type or Path attribute, or a non-numeric includeSub or type, throws out
        /// of the method and leaves the list partly filled.
        /// </summary>
        public void vReadAutoExcludeAndFiltersXMLz()
        {
            // auto exclude
            this._autoExcludeAndFiltersPaths.Clear();

            if (oSettings._Configurations.EnableAutoExclude)
            {
                if (File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPath))
                {
                    XmlDocument excludeAndFiltersDoc = new XmlDocument();
                    excludeAndFiltersDoc.XmlResolver = null;
                    excludeAndFiltersDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);
                    foreach (XmlNode itemNode in excludeAndFiltersDoc.SelectNodes("Data/Item"))
                    {
                        Scanner.GlobalRuleObj myRule = new Scanner.GlobalRuleObj();
                        string pPath = itemNode.Attributes["path"].Value.ToString();
                        if (!string.IsNullOrEmpty(pPath))
                        {
                            myRule.Path = pPath;


                            // Only includeSub="1" sets IncludeSubDir; an absent attribute or any
                            // other number leaves it false.
                            if (itemNode.Attributes["includeSub"] != null)
                                myRule.IncludeSubDir = Convert.ToInt32(itemNode.Attributes["includeSub"].Value.ToString()) == 1;
                            else
                                myRule.IncludeSubDir = false;



                            // type="0" makes a folder rule, and any other number makes a file
                            // rule.
                            myRule.RuleType = Convert.ToInt32(itemNode.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.Folder : Scanner.ExcludeRule.File;

                            try
                            {
                                if (itemNode.Attributes["mask"] != null &&
                                !string.IsNullOrEmpty(itemNode.Attributes["mask"].Value.ToString()))
                                {
                                    // Masks from auto-exclude files are never treated as regular
                                    // expressions; if setting the mask fails, the rule is still
                                    // added.
                                    myRule.UpdateMask(itemNode.Attributes["mask"].Value.ToString(), false);
                                }
                            }
                            catch { }
                            this._autoExcludeAndFiltersPaths.Add(myRule);
                        }
                    }
                }
            }

            // The extra file is read even when auto-exclude is disabled, and it is parsed the same
            // way as the block above.
            if (File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                XmlDocument excludeAndFiltersDoc = new XmlDocument();
                excludeAndFiltersDoc.XmlResolver = null;
                excludeAndFiltersDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                foreach (XmlNode itemNode in excludeAndFiltersDoc.SelectNodes("Data/Item"))
                {
                    Scanner.GlobalRuleObj myRule = new Scanner.GlobalRuleObj();
                    string pPath = itemNode.Attributes["path"].Value.ToString();
                    if (!string.IsNullOrEmpty(pPath))
                    {
                        myRule.Path = pPath;


                        if (itemNode.Attributes["includeSub"] != null)
                            myRule.IncludeSubDir = Convert.ToInt32(itemNode.Attributes["includeSub"].Value.ToString()) == 1;
                        else
                            myRule.IncludeSubDir = false;



                        myRule.RuleType = Convert.ToInt32(itemNode.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.Folder : Scanner.ExcludeRule.File;

                        try
                        {
                            if (itemNode.Attributes["mask"] != null &&
                            !string.IsNullOrEmpty(itemNode.Attributes["mask"].Value.ToString()))
                            {
                                myRule.UpdateMask(itemNode.Attributes["mask"].Value.ToString(), false);
                            }
                        }
                        catch { }
                        this._autoExcludeAndFiltersPaths.Add(myRule);
                    }
                }
            }

            if (File.Exists(oSettings._DalvoniaPaths.FiltersPath))
            {
                XmlDocument excludeAndFiltersDoc = new XmlDocument();
                excludeAndFiltersDoc.XmlResolver = null;
                excludeAndFiltersDoc.Load(oSettings._DalvoniaPaths.FiltersPath);
                foreach (XmlNode itemNode in excludeAndFiltersDoc.SelectNodes("Filters/Filter"))
                {
                    Scanner.GlobalRuleObj myRule = new Scanner.GlobalRuleObj();
                    string sMask = string.Empty;
                    string sMaskType = string.Empty;
                    bool bIsRegEx = false;
                    string sSize = string.Empty;
                    DateTime dtDate = DateTime.MinValue;
                    // Path is the only required attribute of a filter; all the others are
                    // optional.
                    string pPath = itemNode.Attributes["Path"].Value.ToString();
                    // A parse error in this block stops reading at that attribute: values read
                    // before it are kept and the rest keep their defaults. For example, a bad Date
                    // still keeps Mask and Size.
                    try
                    {
                        if (itemNode.Attributes["Mask"] != null)
                            sMask = itemNode.Attributes["Mask"].Value.ToString();

                        if (itemNode.Attributes["MaskType"] != null)
                            sMaskType = itemNode.Attributes["MaskType"].Value.ToString();

                        if (itemNode.Attributes["isRegEx"] != null)
                            bIsRegEx = itemNode.Attributes["isRegEx"].Value.ToString() != "0" ? true : false;

                        // A Size or Date of "0" means no size or date rule.
                        if (itemNode.Attributes["Size"] != null && itemNode.Attributes["Size"].Value != "0")
                            sSize = itemNode.Attributes["Size"].Value.ToString();

                        if (itemNode.Attributes["Date"] != null && itemNode.Attributes["Date"].Value != "0")
                            dtDate = DateTime.FromFileTime(long.Parse(itemNode.Attributes["Date"].Value.ToString()));
                    }
                    catch
                    {

                    }
                    if (!string.IsNullOrEmpty(pPath))
                    {
                        myRule.Path = pPath;
                        // Filter rules always apply to subdirectories and are always file rules.
                        myRule.IncludeSubDir = true;
                        myRule.RuleType = Scanner.ExcludeRule.File;

                        // mask
                        if (!string.IsNullOrEmpty(sMask))
                        {
                            myRule.UpdateMask(sMask, bIsRegEx);
                        }
                        #region mask & maskType
                        if (!string.IsNullOrEmpty(sMaskType))
                        {
                            // MaskType "0" means Except and any other value means OnlyInclude;
                            // without MaskType the rule keeps its default.
                            if (sMaskType == "0")
                            {
                                myRule.maskType = Scanner.MaskType.Except;
                            }
                            else
                            {
                                myRule.maskType = Scanner.MaskType.OnlyInclude;
                            }
                        }
                        #endregion

                        // size rule
                        if (!string.IsNullOrEmpty(sSize))
                        {
                            // Size is stored as read, with no unit conversion; a Size that is not
                            // a whole number throws here, outside the try.
                            myRule.SizeRule = long.Parse(sSize);
                        }

                        // date rule
                        if (dtDate > DateTime.MinValue)
                        {
                            myRule.TimeRule = dtDate;
                        }

                        // adding the rule
                        this._autoExcludeAndFiltersPaths.Add(myRule);
                    }
                }
            }
            // When hybrid backup is enabled and its folder is set, that folder and its
            // subdirectories become a file rule.
            if (this.oSettings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(this.oSettings._Configurations.HybridBackupFolder))
            {
                Scanner.GlobalRuleObj myRule = new Scanner.GlobalRuleObj();
                string pPath = this.oSettings._Configurations.HybridBackupFolder;
                myRule.Path = pPath;
                myRule.IncludeSubDir = true;
                myRule.RuleType = Scanner.ExcludeRule.File;
                this._autoExcludeAndFiltersPaths.Add(myRule);
            }

            if (!string.IsNullOrEmpty(this.oSettings._Configurations.CacheFolder))
            {
                Scanner.GlobalRuleObj myRule = new Scanner.GlobalRuleObj();
                string pPath = this.oSettings._Configurations.CacheFolder;
                // Drops the last path segment so the rule covers the cache folder's parent:
                // "C:\App\Cache" becomes "C:\App". A path ending in a separator, such as
                // "C:\App\Cache\", loses only that separator, and a path without separators is
                // kept as is.
                pPath = pPath.LastIndexOfAny(new char[] { '\\', '/' }) >= 0 ? pPath.Remove(pPath.LastIndexOfAny(new char[] { '\\', '/' })) : pPath;
                myRule.Path = pPath;
                myRule.IncludeSubDir = true;
                myRule.RuleType = Scanner.ExcludeRule.File;
                this._autoExcludeAndFiltersPaths.Add(myRule);
            }

        }
        #region size filter
        /// <summary>
        /// Converts a size in the named unit to bytes using multiples of 1024: 5 "MB" gives 5 ×
        /// 1024 × 1024 = 5,242,880, and 3 "GB" gives 3,221,225,472 because the arithmetic is in
        /// long. Unit names are case-sensitive, and an unknown unit returns size unchanged.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    return size;
                case "KB":
                    return size * 1024;
                case "MB":
                    return size * 1024 * 1024;
                case "GB":
                    return size * 1024 * 1024 * 1024;
            }
            return size;
        }
        #endregion

        #region private void vAddCustomFolderRules(XmlNode xNodeCustomFolder, bool bExcludeRule)
        /// <summary>
        /// Adds one rule per child node whose text names an existing directory or file, excluded or
        /// included according to bExcludeRule. Each rule carries every globally excluded extension;
        /// children naming nothing on disk are skipped without notice.
        /// </summary>
        private void vAddCustomFolderRules(XmlNode xNodeCustomFolder, bool bExcludeRule)
        {
            RuleItem myRuleItem = null;
            foreach (XmlNode xNode in xNodeCustomFolder.ChildNodes)
            {
                if (Directory.Exists(xNode.InnerText) || File.Exists(xNode.InnerText))
                {
                    myRuleItem = new SingleRuleItem(xNode.InnerText, bExcludeRule);
                    foreach (string sExtension in m_globallyExcludedExt)
                        myRuleItem.AddExcludedExtension(sExtension);
                    m_rules.Add(myRuleItem);
                }
            }
        }
        #endregion

        #region public Dictionary<string, SearchDir> GetSearchDirs()
        public Dictionary<string, SearchDir> GetSearchDirs()
        {
            // Returns the live dictionary, not a copy, so it reflects the latest MergeRules call,
            // and changes made by a caller affect this handler.
            return m_searchDirectories;
        }
        #endregion

        private bool IncludeDir(string path)
        {
             return true;
        }

        private bool IncludeExt(string starDotExt)
        {
            return true;
        }

        private bool ExcludeDir(string path)
        {
            return true;
        }

        private bool ExludeExt(string starDotExt)
        {
            return true;
        }

        private bool IsIncluded(string path)
        {

             return true;
        }

        private bool IsExluded(string path)
        {
            return true;
        }

        #region public int MergeRules()
        ///<summary>Merges all rules defined in the XML configuration file into a collection of 
        ///search directories. </summary>
        ///<returns>Number of search directories in the collection.</returns>
        public int MergeRules()
        {
            try
            {
                List<string> lExtensions;
                List<string> lLocations; // contains directories (includes files)
                // A single ScanOptions instance is shared by every search directory, new or
                // existing, together with the global rules added to it below.
                Scanner.ScanOptions oScanOpt = new Scanner.ScanOptions();
                oScanOpt.CreateExcludedPathsList();

                // add the automatically excluded files/ folders
                oScanOpt.AddGlobalRules(this._autoExcludeAndFiltersPaths);

                // Permission to scan non-local drives comes from the online settings.
                oScanOpt.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                // Collects locations whose rule includes all extensions; their include lists are
                // cleared once every rule has been merged.
                List<string> lIncludedExtensionNULL = new List<string>();                
                foreach (RuleItem item in m_rules)
                {
                    lLocations = new List<string>(5);
                    item.QueryLocations(ref lLocations); // puts the dirs in the list

                    // iterate over locations/ dirs..get their attributes...
                    // merge extensions...if these dirs are already in the collection...
                    foreach (string loc in lLocations)
                    {
                        lExtensions = new List<string>(10);
                        List<string> lInclude = new List<string>(10);
                        // The extension lists are queried again for each location, although they
                        // depend only on the rule.
                        item.QueryExcludedExtensions(ref lExtensions);

                        item.QueryIncludedExtensions(ref lInclude); // get the include ext as well

                        // mark the search directory as to include all extensions inside it
                        if (item.bIncludeAllExtensions) 
                            lIncludedExtensionNULL.Add(loc);

                        
                        SearchDir oSearchDir = null;
                        // A location already present, from an earlier rule or an earlier call,
                        // gets the new extensions merged into its entry; otherwise a new SearchDir
                        // is created.
                        if (m_searchDirectories.TryGetValue(loc, out oSearchDir))
                        {
                            oSearchDir.AddExcludedExtensions(ref lExtensions);
                            oSearchDir.AddIncludedExtensions(ref lInclude); // adding the include ext to the search directory                        
                        }
                        else
                        {
                            oSearchDir = new SearchDir(loc, m_pBackupList);                           
                            oSearchDir.AddExcludedExtensions(ref lExtensions);
                            oSearchDir.AddIncludedExtensions(ref lInclude); // adding the include ext to the search directory
                           
                            oSearchDir.oScanOption = oScanOpt;
                            m_searchDirectories.Add(loc, oSearchDir);
                        }
                        // Reassigned for existing entries too, so directories left from a previous
                        // call pick up this call's options.
                        oSearchDir.oScanOption = oScanOpt;
                    }
                    
                }
                // Runs after all merging so that "include all" wins over specific includes. If one
                // rule includes doc for "C:\Docs" and another includes everything there, the
                // included extensions of "C:\Docs" are removed.
                foreach (string path in lIncludedExtensionNULL)
                {
                    // clear the included extensions for this directory because the list of include extensions will be null
                    this.m_searchDirectories[path].RemoveIncludedExtensions();
                    
                }
                // Counts all entries, including those left from earlier calls, since the
                // dictionary is never cleared; -99 signals a logged exception.
                return m_searchDirectories.Count;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- MergeRules Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.UnHandledException);
                return -99;
            }
        }
        
        #endregion
    }
}
