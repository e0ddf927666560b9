/*
 * Turns a policy XML into an in-memory list of backup rules and writes that list out as a Data
 * XML. It also edits Item entries, found by their path, in the exclude, queue and data XML files.
 * The constructor loads the policy. vParsePolicy walks the policy's first Data element and its
 * Filters and FiltersCS elements, and hands each recognised tag to a helper; the helpers expand
 * categories, custom items or path filters into SingleRuleItem objects appended to m_rules.
 * vGenerateDataXML must run after parsing, since it only serialises what m_rules holds at that
 * moment. The remaining public methods each load a file, find an Item by its path attribute
 * through an XPath literal, change or add it, and save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using JalteTra;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;


namespace Dalvonia
{
    /// <summary>
    /// Holds the state for one parse-and-generate pass. m_rules and m_globallyExcludedExt only
    /// grow, because nothing in this class clears them, so parsing twice with one instance adds
    /// every rule a second time.
    /// </summary>
    public class DataXMLGenerator
    {
        /// <summary>
        /// Rules in the order they were added; vGenerateDataXML writes them to the output in this
        /// same order.
        /// </summary>
        private List<RuleItem> m_rules;
        /// <summary>
        /// Policy document read in the constructor. It stays empty when the constructor is told not
        /// to load it, and then vParsePolicy finds no Data, Filters or FiltersCS element and adds
        /// nothing.
        /// </summary>
        private XmlDocument m_policyXML;
        /// <summary>
        /// Filled only from GlobalExclude entries. Rule builders copy this list into each rule at
        /// the moment the rule is made, so a GlobalExclude tag only affects rules built after it in
        /// the policy.
        /// </summary>
        private List<string> m_globallyExcludedExt; // specify which extensions should be globally exclude from any profile
        /// <summary>
        /// Built with the EnableLog configuration value and the file name GSLog.txt; every method
        /// here reports its warnings through it.
        /// </summary>
        private JalteTra.Logger ologger;
        /// <summary>
        /// Shared settings instance that supplies the file paths this class reads and writes.
        /// </summary>
        private Settings oSettings;
        /// <summary>
        /// The policy is loaded outside any try block, so a missing or malformed policy file throws
        /// from the constructor instead of being logged. Pass false to get an instance used only
        /// for the exclude, queue and data file editing methods.
        /// </summary>
        public DataXMLGenerator(bool bLoadPolicy = true)
        {
            oSettings = Settings.GetInstance();
            ologger = new JalteTra.Logger("DataXMLHandler", new JalteTra.LogSettings(oSettings._Configurations.EnableLog, JalteTra.LogActionType.File, "GSLog.txt", false, false, false));
            m_policyXML = new XmlDocument();
            if (bLoadPolicy)
                m_policyXML.Load(oSettings._DalvoniaPaths.PolicyXMLPath);
            m_rules = new List<RuleItem>();
            m_globallyExcludedExt  =  new List<string>();
        }



        /// <summary>
        /// Builds m_rules in three passes: the children of the first Data element, then of the
        /// first Filters element, then of the first FiltersCS element. A failure on one Data child
        /// is logged with its tag name, and only that child is skipped. An exception that escapes
        /// the setup or the Filters loops ends the whole parse and leaves the rules already added
        /// in place.
        /// </summary>
        public void vParsePolicy()
        {
            try
            {
                XmlNodeList xDataRules = m_policyXML.GetElementsByTagName("Data");
                // Sets the shared static data source on Profile before any tag is handled. Profile
                // code called during and after parsing then reads smart selections from the
                // SmartSelectionXMLPath file together with this policy document.
                ProfileDataSource smartSelectionDb = new XmlProfileDataSource(oSettings._DalvoniaPaths.SmartSelectionXMLPath, m_policyXML);
                Profile.s_DataSource = smartSelectionDb;

                // GetElementsByTagName searches the whole tree, so only the first Data element is
                // used, wherever it sits, and later ones are ignored.
                if (xDataRules.Count > 0)
                {
                    XmlNode xParentDataRule = xDataRules[0];
                    if (xParentDataRule.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode xCurRule in xParentDataRule.ChildNodes)
                        {
                            try
                            {
                                RuleItem curRuleItem = null;
                                string ruleName = xCurRule.Name;
                                // Tag names are matched ignoring case, so GlobalExclude and
                                // globalexclude are handled the same way.
                                if (ruleName.Equals("GlobalExclude", StringComparison.OrdinalIgnoreCase))
                                {
                                    string sExclude = xCurRule.InnerText;
                                    // Entries are separated by semicolons, and empty pieces are
                                    // skipped: the text tmp;;bak; yields tmp and bak. Entries are
                                    // stored exactly as written, with no trimming and no handling
                                    // of a leading dot.
                                    string[] sSplits = sExclude.Split(';');         // Split specified globally-excluded extensions
                                    foreach (string xExclude in sSplits)
                                    {
                                        if (String.IsNullOrEmpty(xExclude))
                                            continue;
                                        try
                                        {
                                            m_globallyExcludedExt.Add(xExclude);
                                        }
                                        catch (Exception) // if exception skip this rule
                                        {
                                        }
                                    }
                                }
                                else if (ruleName.Equals("CSSS", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        // The text is read as a decimal integer and cast to the
                                        // data category flags; text that is not a number throws
                                        // and the empty catch drops the tag. All set flags are
                                        // expanded at once into rules marked as cold storage,
                                        // unlike the per-category tags below, whose rules are not
                                        // marked that way.
                                        if (!string.IsNullOrEmpty(xCurRule.InnerText))
                                        AddColdSmartSelections((DalvoniaDataManager.DalvoniaData)(Convert.ToInt32(string.IsNullOrEmpty(xCurRule.InnerText) ? "0" : xCurRule.InnerText)), false);
                                    }
                                    catch (Exception) // if exception skip this rule
                                    {
                                    }

                                }
                                else if (ruleName.Equals("CustomItems", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        // A CSSS child inside CustomItems works like a top-level
                                        // CSSS tag. vAddCustomItemRules then skips that child, so
                                        // it is never read as a path.
                                        XmlNode xCSSSNode = xCurRule.SelectSingleNode("CSSS");
                                        if (xCSSSNode != null)
                                            AddColdSmartSelections((DalvoniaDataManager.DalvoniaData)(Convert.ToInt32(string.IsNullOrEmpty(xCSSSNode.InnerText) ? "0" : xCSSSNode.InnerText)), false);
                                    }
                                    catch (Exception) // if exception skip this rule
                                    {
                                    }

                                    // Runs even when the CSSS child failed to parse, because that
                                    // failure is caught in its own block.
                                    vAddCustomItemRules(xCurRule, false);
                                }
                                else if (ruleName.Equals("CustomExcludeItems", StringComparison.OrdinalIgnoreCase))
                                {
                                }
                                else
                                {
                                    // Every other tag is an on/off switch whose text must parse as
                                    // a 16-bit integer: zero disables it and any other value
                                    // enables it. For example <desktop>1</desktop> adds the
                                    // desktop category. <desktop>yes</desktop> or an empty tag
                                    // throws, and the catch below logs it.
                                    bool enableRule = Convert.ToInt16(xCurRule.InnerText) == 0 ? false : true;
                                    if (!enableRule)
                                        continue;
                                    // An enabled dr, iPhone or unrecognised tag passes the switch
                                    // check but adds no rules.
                                    if (ruleName.Equals("dr", StringComparison.OrdinalIgnoreCase))
                                    {
                                    }
                                    else if (ruleName.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Each enabled category tag expands into one rule per path
                                        // that the data manager lists for that category, with the
                                        // global extensions added as excluded extensions.
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Desktop);
                                    }
                                    else if (ruleName.Equals("mail", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Email);
                                    }
                                    else if (ruleName.Equals("documents", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Documents);
                                    }
                                    else if (ruleName.Equals("bookmarks", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Bookmarks);
                                    }
                                    else if (ruleName.Equals("Photos", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Photos);
                                    }
                                    else if (ruleName.Equals("Music", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Music);
                                    }
                                    else if (ruleName.Equals("Videos", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Videos);
                                    }
                                    else if (ruleName.Equals("Office", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Office);
                                    }
                                    else if (ruleName.Equals("Financial", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Financial);
                                    }
                                    else if (ruleName.Equals("Books", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Books);
                                    }
                                    else if (ruleName.Equals("Miscellaneous", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData.Data_Misc);
                                    }
                                    else if (ruleName.Equals("iPhone", StringComparison.OrdinalIgnoreCase))
                                    {
                                    }
                                    else if (ruleName.Equals("BlackBerry", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Whatever this tag does comes from Profile.Create itself;
                                        // no rule is added here.
                                        Profile curProfile = Profile.Create("Blackberry", false);
                                    }
                                    else
                                    {
                                    }
                                }
                                if (curRuleItem != null)
                                    m_rules.Add(curRuleItem);
                            }
                            catch (Exception ex)
                            {
                                // Logged as a warning, after which the loop continues with the
                                // next sibling tag.
                                ologger.LogToFile("DataXMLHandler --- parseplociy Exception when parsing curTag  ::: " + xCurRule.Name + "Exception Message ::: " + ex.Message, LogActionStatus.Warning, LogActionType.NotSpecified);
                            }

                        }
                    }
                }
                    // Load individual filter rules
                XmlNodeList xCustomFiltersRules = m_policyXML.GetElementsByTagName("Filters");
                // Filters children become ordinary rules and FiltersCS children become
                // cold-storage rules. Both go through AddCustomPolicyFilter, which logs and skips
                // its own bad nodes.
                if (xCustomFiltersRules.Count > 0)
                {
                    XmlNode xCustomFilterParent = xCustomFiltersRules[0];
                    if (xCustomFilterParent.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode xCurFilter in xCustomFilterParent.ChildNodes)
                        {
                            AddCustomPolicyFilter(xCurFilter, false);
                        }
                    }
                }
                // Load individual cold filter rules
                xCustomFiltersRules = m_policyXML.GetElementsByTagName("FiltersCS");
                if (xCustomFiltersRules.Count > 0)
                {
                    XmlNode xCustomFilterParent = xCustomFiltersRules[0];
                    if (xCustomFilterParent.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode xCurFilter in xCustomFilterParent.ChildNodes)
                        {
                            AddCustomPolicyFilter(xCurFilter, false, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-tag handler, such as building the data
                // source; rules added before the failure stay in m_rules.
                ologger.LogToFile("DataXMLHandler --- parseplociy Exception ::: " + ex.Message, LogActionStatus.Warning, LogActionType.NotSpecified);
            }

        }

        /// <summary>
        /// Serialises m_rules into a new document with a single Data root, saves it to sPathToSave
        /// and returns true. Any exception is logged and false is returned. With an empty m_rules
        /// it still writes a file holding an empty Data element.
        /// </summary>
        public bool vGenerateDataXML(string sPathToSave)
        {
            try
            {
                System.Xml.XmlDocument doc = new XmlDocument();
                System.Xml.XmlElement eDataRule = doc.CreateElement("Data");
                foreach (RuleItem item in m_rules)
                {
                    // Each rule appends its own elements to the Data element. This call passes
                    // false, while vAddExcludeFile passes true for its entries.
                    item.WriteToXML(ref eDataRule, false);
                }
                doc.AppendChild(eDataRule);
                Settings.SaveXml(doc, sPathToSave);
                return true;
            }
            catch (System.Exception ex)
            {
                ologger.LogToFile("DataXMLHandler --- GenerateDataXML Exception ::: " + ex.Message, LogActionStatus.Warning, LogActionType.NotSpecified);
                return false;
            }
        }

        #region Custom Exclude
        /// <summary>
        /// Adds each given path to the auto-exclude file as an Item written by SingleRuleItem,
        /// skipping paths that are already listed by their path attribute. A missing file is first
        /// created with an empty Data root and saved, so the file exists even if a later step
        /// fails. Any exception is logged and the method returns without the final save, so paths
        /// added earlier in the same call are not written.
        /// </summary>
        public void vAddExcludeFile(List<string> lstFilePaths)
        {

            try
            {
                XmlDocument doXML = new XmlDocument();
                if (File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))  // auto exclude file is already created
                {
                    doXML.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
                else
                {
                    XmlElement eDataRule = doXML.CreateElement("Data");
                    doXML.AppendChild(eDataRule);
                    Settings.SaveXml(doXML, oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
                }

                foreach (string curStPath in lstFilePaths)
                {
                    XmlElement eDataRule = doXML.DocumentElement;
                    // Every path is stored as an excluded entry of undefined type that is not cold
                    // storage.
                    RuleItem newItem = new SingleRuleItem(curStPath, true, RuleItem.RuleType.TypeUndefined, false);
                    // check if the path exist before saving it again;
                    XmlNode UpdateItem = doXML.SelectSingleNode("/Data/Item[@path =  " + Settings.XPathLiteral(curStPath) + "]  ");
                    // The path is embedded through Settings.XPathLiteral, and XPath string
                    // equality is exact and case-sensitive, so C:\A and c:\a count as different
                    // entries. A match means the path is already listed, and nothing is written
                    // for it.
                    if (UpdateItem == null)
                    {
                        newItem.WriteToXML(ref eDataRule, true);
                    }
                }
                // Saved once after the loop, even when every path was already present.
                Settings.SaveXml(doXML, oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);
            }
            catch (Exception ex)
            {
                ologger.LogToFile("DataXMLGenerator --------  vAddExcludeFile Exception ::: " + ex.Message, LogActionStatus.Warning, LogActionType.NotSpecified);
            }
        }

        /// <summary>
        /// Wraps the path in whichever quote character it does not contain. C:\Bob's files comes
        /// back enclosed in double quotes. A path with a double quote but no apostrophe is enclosed
        /// in apostrophes. A path holding both kinds is returned without quotes.
        /// </summary>
        string sCorrectPathtoSave(string sPathToSave) // unused
        {
            // correct the path to be save in the xml, for when there is a mixture of single and double quotes, we need to substitute the opposite quote
            if (!sPathToSave.Contains("\""))
                return "\"" + sPathToSave + "\"";
            else if (!sPathToSave.Contains("'"))
                return "'" + sPathToSave + "'";
            else
                return sPathToSave;
        }

        /// <summary>
        /// Removes the first Item whose path attribute equals sFilePath from the file at
        /// AutoExcludeXMLPath, and saves only when one was removed. Nothing here catches
        /// exceptions, so a missing or malformed file throws to the caller.
        /// </summary>
        public void vRemoveExcludeFile(string sFilePath)
        {
            XmlDocument doXML = new XmlDocument();
            doXML.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);
            XmlElement eDataRule = doXML.DocumentElement;
            RuleItem newItem = new SingleRuleItem(sFilePath, true, RuleItem.RuleType.TypeUndefined, false);
            // check if the path exist before saving it again;
            XmlNode UpdateItem = doXML.SelectSingleNode("/Data/Item[@path = " + Settings.XPathLiteral(sFilePath) + "]");
            if (UpdateItem != null)
            {
                UpdateItem.ParentNode.RemoveChild(UpdateItem);
                Settings.SaveXml(doXML, oSettings._DalvoniaPaths.AutoExcludeXMLPath);
            }
        }
        #endregion
        /// <summary>
        /// Records an item in QueueGUI.xml in the job folder. An Item matching oldPath gets
        /// newPath, plus exclude set to 1 when bExclude is true. With no match, a new Item for
        /// newPath is appended. With no Data root, the file is written fresh with just that Item. A
        /// null or empty newPath or oldPath makes the call do nothing, and errors other than an
        /// XmlException on load reach the caller.
        /// </summary>
        public void UpdateQueueGUIXML(string newPath, string oldPath, bool bExclude, bool isFolder)
        {
            if (String.IsNullOrEmpty(newPath) || String.IsNullOrEmpty(oldPath))
                return;
            // Gets the same settings singleton as the oSettings field; the local name hides the
            // field inside this method.
            Settings oSettings = Settings.GetInstance();
            String sQueueGUIPath = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
            XmlDocument doXML = new XmlDocument();
            bool bXMLexist = File.Exists(sQueueGUIPath);
            if (bXMLexist == true)
            {
                // A file that cannot be parsed is not rethrown. The lookup below then finds
                // nothing, and if no Data element is found the file is rebuilt by the block after
                // this one.
                try { doXML.Load(sQueueGUIPath); } catch (XmlException) { }
                string sPath = Settings.XPathLiteral(oldPath);
                XmlNode x = doXML.SelectSingleNode("Data/Item[@path=" + sPath + "]");
                if (x != null)
                {
                    // The exclude attribute is only ever added here. When bExclude is false, an
                    // existing exclude attribute is left as it was.
                    if (bExclude)
                    {
                        XmlAttribute att = doXML.CreateAttribute("exclude");
                        att.InnerText = "1";
                        if (x.Attributes != null) x.Attributes.Append(att);
                    }
                    if (x.Attributes != null)
                    {
                        // The element was matched through its path attribute, so the attribute is
                        // present and can be renamed in place.
                        XmlAttribute xPath = x.Attributes["path"];
                        xPath.Value = newPath;
                    }
                }
                else
                {
                    // Without a Data element nothing is appended here. Clearing bXMLexist sends
                    // control to the rebuild block below, which runs after the save that follows.
                    XmlNode xData = doXML.SelectSingleNode("Data");
                    if (xData == null)
                        bXMLexist = false;
                    else
                    {

                        // For a folder with bExclude set, the new element reads <Item type="1"
                        // includeSub="1" path="newPath" exclude="1"/>; a plain file gets only
                        // type="0" and path.
                        XmlElement xItem = doXML.CreateElement("Item");
                        XmlAttribute att = doXML.CreateAttribute("type");
                        att.InnerText = isFolder ? "1" : "0";       // default is file if not exist.
                        xItem.Attributes.Append(att);
                        if (isFolder)   // add include sub folder
                        {
                            XmlAttribute xAttInclude = doXML.CreateAttribute("includeSub");
                            xAttInclude.InnerText = "1";
                            xItem.Attributes.Append(xAttInclude);
                        }
                        XmlAttribute attPath = doXML.CreateAttribute("path");
                        attPath.InnerText = newPath;
                        xItem.Attributes.Append(attPath);
                        if (bExclude)
                        {
                            XmlAttribute attExclude = doXML.CreateAttribute("exclude");
                            attExclude.InnerText = "1";
                            xItem.Attributes.Append(attExclude);
                        }
                        xData.AppendChild(xItem);
                    }
                }
                // Saves whatever the loaded branch produced, including the case where no Data
                // element was found.
                Settings.SaveXml(doXML, sQueueGUIPath);
            }
            // Runs when the file was missing or had no Data element, and builds the same Item
            // layout as the branch above under a new Data root.
            if (!bXMLexist)
            {
                XmlNode xData = doXML.CreateElement("Data");
                doXML.AppendChild(xData);
                XmlElement xItem = doXML.CreateElement("Item");
                XmlAttribute att = doXML.CreateAttribute("type");
                att.InnerText = isFolder ? "1" : "0";       // default is file if not exist.
                xItem.Attributes.Append(att);
                if (isFolder)   // add include sub folder
                {
                    XmlAttribute xAttInclude = doXML.CreateAttribute("includeSub");
                    xAttInclude.InnerText = "1";
                    xItem.Attributes.Append(xAttInclude);
                }
                XmlAttribute attPath = doXML.CreateAttribute("path");
                attPath.InnerText = newPath;
                xItem.Attributes.Append(attPath);
                if (bExclude)
                {
                    XmlAttribute attExclude = doXML.CreateAttribute("exclude");
                    attExclude.InnerText = "1";
                    xItem.Attributes.Append(attExclude);
                }
                xData.AppendChild(xItem);
                Settings.SaveXml(doXML, sQueueGUIPath);
            }

        }
        /// <summary>
        /// Renames the first Item in the Data XML whose path equals sOldFilePath to sNewFilePath
        /// and saves. When no Item matches, the file is left untouched. Load and save errors are
        /// not caught.
        /// </summary>
        public void vUpdateDataXML(string sNewFilePath, string sOldFilePath, bool bExclude)
        {
            XmlDocument doXML = new XmlDocument();
            doXML.Load(oSettings._DalvoniaPaths.DataXMLPath);
            XmlElement eDataRule = doXML.DocumentElement;
            RuleItem newItem = new SingleRuleItem(sNewFilePath, bExclude, RuleItem.RuleType.TypeUndefined, false);
            // check if the path exist before saving it again;
            XmlNode UpdateItem = doXML.SelectSingleNode("/Data/Item[@path = " + Settings.XPathLiteral(sOldFilePath) + "]");
            if (UpdateItem != null)
            {
                // Only the path attribute changes; type and any other attributes keep their
                // values.
                UpdateItem.Attributes["path"].InnerText = sNewFilePath;
                Settings.SaveXml(doXML, oSettings._DalvoniaPaths.DataXMLPath);
            }
        }
        public static string RemoveBS(string Path)
        {
            while (Path.EndsWith(@"\") || Path.EndsWith("/"))
                Path = Path.TrimEnd(@"\/".ToCharArray());
            return Path;
        }


        static string AddBS(String stPath)
        {
            if (String.IsNullOrEmpty(stPath))
                return stPath;
            string t = stPath;
            t = t.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!t.EndsWith(Path.DirectorySeparatorChar.ToString()))
                t += Path.DirectorySeparatorChar;
            return t;
        }


        /// <summary>
        /// Expands a leading FOLDERID_ token into a folder of the current user. Strings without the
        /// prefix, and unknown tokens, come back unchanged. An empty result means the folder could
        /// not be resolved, and AddCustomPolicyFilter then skips the rule. The branch is chosen
        /// with StartsWith, and Replace substitutes every occurrence of the token in the string.
        /// </summary>
        public static string GetFilteredPath(string sFilter)
        {
            if (sFilter.StartsWith("FOLDERID_"))
            {

                if (sFilter.StartsWith("FOLDERID_Contacts"))
                {
                    // Built from EmailPathInfo.GetParentPath of the Desktop folder with Contacts
                    // appended, then given a trailing separator.
                    string clcContactsFolder = EmailPathInfo.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    clcContactsFolder += "Contacts";
                    clcContactsFolder = AddBS(clcContactsFolder);
                    sFilter = sFilter.Replace("FOLDERID_Contacts", clcContactsFolder);
                }
                else if (sFilter.StartsWith("FOLDERID_Documents"))
                {
                    // Environment.SpecialFolder.Personal is the user's documents folder.
                    string uMyDocsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    uMyDocsPath = AddBS(uMyDocsPath);
                    sFilter = sFilter.Replace("FOLDERID_Documents", uMyDocsPath);

                }
                else if (sFilter.StartsWith("FOLDERID_Desktop"))
                {
                    string clclDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                    clclDesktopPath = AddBS(clclDesktopPath);
                    sFilter = sFilter.Replace("FOLDERID_Desktop", clclDesktopPath);

                }


                else if (sFilter.StartsWith("FOLDERID_Downloads"))
                {


                    // When Platform.IsMacRunning is true, Downloads is taken as the Downloads
                    // folder under the personal folder, without a native lookup.
                    if (Platform.IsMacRunning())
                        return sFilter.Replace("FOLDERID_Downloads", AddBS(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Downloads")));
                    // A major OS version of 5 or lower yields an empty string, so the filter is
                    // dropped; higher versions query the known-folder API.
                    if (Environment.OSVersion.Version.Major <= 5)
                    {
                        return "";
                    }

                    Guid downloadFolderGUID = new Guid("374DE290-123F-4565-9164-39C4925E467B");    // Downloads GUID


                    IntPtr pszPath;

                    // A zero return means success. The string is copied out of the returned buffer
                    // before FreeCoTaskMem releases it, and a non-zero result yields an empty
                    // string.
                    if (Settings.SHGetKnownFolderPath(downloadFolderGUID, 0, IntPtr.Zero, out pszPath) == 0)
                    {
                        String downloadsFolderPath = Marshal.PtrToStringUni(pszPath);
                        downloadsFolderPath = AddBS(downloadsFolderPath);
                        Marshal.FreeCoTaskMem(pszPath);
                        if (String.IsNullOrEmpty(downloadsFolderPath))
                        {
                            return "";
                        }
                        sFilter = sFilter.Replace("FOLDERID_Downloads", downloadsFolderPath);
                    }
                    else
                    {
                        return "";
                    }
                    // Collapses doubled forward slashes after the substitution; backslashes are
                    // left as they are.
                    sFilter = sFilter.Replace("//", "/");
                }
                else if (sFilter.StartsWith("FOLDERID_Favorites"))
                {
                    string clcFavoritesPath = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                    clcFavoritesPath = AddBS(clcFavoritesPath);
                    sFilter = sFilter.Replace("FOLDERID_Favorites", clcFavoritesPath);
                }
                else if (sFilter.StartsWith("FOLDERID_USERPROFILE"))
                {
                    string UserProfile = Environment.GetEnvironmentVariable("userprofile");
                    if (!string.IsNullOrEmpty(UserProfile))
                    {
                        UserProfile = RemoveBS(UserProfile);
                        sFilter = sFilter.Replace("FOLDERID_USERPROFILE", UserProfile);
                    }
                }
                  
                else if (sFilter.StartsWith("FOLDERID_Music"))
                {

                    string app = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

                    app = AddBS(app);
                    sFilter = sFilter.Replace("FOLDERID_Music", app);

                }

                else if (sFilter.StartsWith("FOLDERID_Pictures"))
                {
                    string app = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    app = AddBS(app);
                    sFilter = sFilter.Replace("FOLDERID_Pictures", app);

                }

                else if (sFilter.StartsWith("FOLDERID_Videos"))
                {

                    string clcFavoritesPath = string.Empty;
                    try
                    {
                        StringBuilder path = new StringBuilder(259);
                        // MyVideos is passed as a CSIDL value, which Environment.SpecialFolder
                        // values match. Success is judged only by whether the buffer comes back
                        // non-empty, and unlike the other branches no trailing separator is added.
                        Settings.SHGetFolderPath(IntPtr.Zero, (int)Environment.SpecialFolder.MyVideos, IntPtr.Zero, 0, path);
                        clcFavoritesPath = path.ToString();
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                    if (String.IsNullOrEmpty(clcFavoritesPath))
                    {
                        return "";
                    }
                    sFilter = sFilter.Replace("FOLDERID_Videos", clcFavoritesPath);

                }
            }
            return sFilter;


        }
        #region ADD RULES
        /// <summary>
        /// Turns one Filters or FiltersCS child into a single include rule. It reads the Path
        /// attribute, converts separators, expands FOLDERID_ tokens, and uses the Type attribute to
        /// choose file or folder. Nodes without a readable Path, the value $ALL$, and paths that
        /// expand to an empty string add nothing.
        /// </summary>
        void AddCustomPolicyFilter(XmlNode xNodeFilter, bool bExcludeRule, bool isColdStorage = false)
        {
            RuleItem curRuleItem = null;
            string stPath = string.Empty;

            try
            {
                // Attribute names are case-sensitive here, so a lowercase path attribute counts as
                // missing and the node is skipped with a warning.
                stPath = xNodeFilter.Attributes["Path"].Value;

                if (stPath == "$ALL$")
                {
                    return;
                }

                stPath = stPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                stPath = stPath.Replace("//", "/");

                stPath = GetFilteredPath(stPath);
                // An empty expansion means the folder is unavailable, for example Downloads when
                // the known-folder lookup fails, so the filter is dropped without logging.
                if (string.IsNullOrEmpty(stPath))
                    return;
                // Converted again after expansion, because the inserted folder text can contain
                // separators of the other kind.
                stPath = stPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                ologger.LogToFile("Adding Item: " + stPath);

            }
            catch (Exception)
            {
                ologger.LogToFile("Failed to read Path from filters node", LogActionStatus.Warning, LogActionType.NotSpecified);
                return;   // Ignore invalid node
            }

            bool bIsFolder = false;
            try
            {
                // Only the exact text 1 makes a folder. Any other value makes a file, and so does
                // a missing Type attribute, which also logs a warning.
                bIsFolder = xNodeFilter.Attributes["Type"].Value == "1" ? true : false;
            }
            catch (Exception)
            {
                ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Warning, LogActionType.NotSpecified);
            }

            if (bIsFolder) // validate that the path is in correct folder format
            {
                // Folder rules end with a separator, so C:\Data becomes C:\Data\ on Windows.
                stPath = AddBS(stPath); 
            }

            // Filter rules are include rules and do not receive the global excluded extensions.
            curRuleItem = new SingleRuleItem(stPath, false, bIsFolder ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, isColdStorage);
            m_rules.Add(curRuleItem);
        }


        /// <summary>
        /// Builds a cold-storage rule from each child's text. A child counts as a folder when its
        /// text ends with two backslashes after // is turned into two backslashes, or when a
        /// directory with that exact text exists. For example C:/Archive// becomes C:/Archive\\ and
        /// is a folder. Folder rules get the global excluded extensions; file rules do not.
        /// </summary>
        void vAddColdStorageRules(XmlNode xColdStorageNode)
        {
            RuleItem curRuleItem = null;
            bool isColdStorage = false;
            foreach (XmlNode xStorageRule in xColdStorageNode.ChildNodes)
            {


                string defineItem = xStorageRule.InnerText.Replace("//", "\\\\");
                ologger.LogToFile("Adding Item: " + defineItem, LogActionStatus.Warning, LogActionType.Folder);
                bool isFolder = defineItem.EndsWith(@"\\");
                isColdStorage = true;
                if (isFolder || Directory.Exists(xStorageRule.InnerText)) // <Class>\\ is folder,  <Class>\ is a file;
                {
                    // The rule keeps the child's original text, not the converted form used for
                    // the folder test.
                    curRuleItem = new SingleRuleItem(xStorageRule.InnerText, false, RuleItem.RuleType.TypeFolder, isColdStorage); // ignore any extensions specified, as there are not supported          
                    foreach (string exclude in m_globallyExcludedExt)
                    {
                        curRuleItem.AddExcludedExtension(exclude);
                    }
                    m_rules.Add(curRuleItem);
                }
                else
                {
                    curRuleItem = new SingleRuleItem(xStorageRule.InnerText, false, RuleItem.RuleType.TypeFile, isColdStorage);
                    m_rules.Add(curRuleItem);
                }
            }
        }       // currently not in use as the Cold Storage is not implementetd

        /// <summary>
        /// Adds cold-storage rules for every category flag set in dataTypes, in a fixed order from
        /// bookmarks to videos. Each path of each data object gives one rule, a folder when the
        /// path includes subfolders and a file otherwise, carrying the object's mask as an included
        /// or excluded extension. A value with the Desktop and Music bits adds the desktop rules,
        /// then the music rules. Global excluded extensions are not added, and categories without a
        /// branch below, such as Data_Misc, add nothing.
        /// </summary>
        void AddColdSmartSelections(DalvoniaDataManager.DalvoniaData dataTypes, bool bExcludeRule)
        {
            DalvoniaDataManager dalvoniaData = new DalvoniaDataManager();
            List<DalvoniaDataManager.ZDataObj> lstDataObjs;

            #region Easy BookMarks
            // A flag counts as set only when all of its bits are present in dataTypes.
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Bookmarks) == DalvoniaDataManager.DalvoniaData.Data_Bookmarks)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Bookmarks, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        // Bookmark rules are always created as include rules, while the categories
                        // below mark a rule as excluding when the object's mask is an exclude
                        // mask.
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, false, path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Books
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Books) == DalvoniaDataManager.DalvoniaData.Data_Books)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Books, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        // The rule's exclude flag follows the mask type, and the mask itself is
                        // also recorded as an included or excluded extension.
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Desktop
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Desktop) == DalvoniaDataManager.DalvoniaData.Data_Desktop)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Desktop, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Documents
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Documents) == DalvoniaDataManager.DalvoniaData.Data_Documents)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Documents, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Email
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Email) == DalvoniaDataManager.DalvoniaData.Data_Email)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Email, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Financial
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Financial) == DalvoniaDataManager.DalvoniaData.Data_Financial)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Financial, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Music
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Music) == DalvoniaDataManager.DalvoniaData.Data_Music)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Music, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Office
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Office) == DalvoniaDataManager.DalvoniaData.Data_Office)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Office, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Photos
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Photos) == DalvoniaDataManager.DalvoniaData.Data_Photos)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Photos, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
            #region Easy Videos
            if ((dataTypes & DalvoniaDataManager.DalvoniaData.Data_Videos) == DalvoniaDataManager.DalvoniaData.Data_Videos)
            {
                lstDataObjs = dalvoniaData.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Videos, null);
                foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObjs)
                {
                    DalvoniaDataManager.ZDataObj curObj = dataObj;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in curObj.DataPaths)
                    {
                        DalvoniaDataManager.ZDataObj.ZPath path = p;
                        SingleRuleItem curRuleItem = new SingleRuleItem(path.stPath, curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude,
                                                                        path.bIncludeSub ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, true);
                        if (curObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                        {
                            curRuleItem.AddIncludeExtension(curObj.Mask.stMask);
                        }
                        else
                        {
                            curRuleItem.AddExcludedExtension(curObj.Mask.stMask);
                        }
                        m_rules.Add(curRuleItem);
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Creates one rule per child of a CustomItems node, skipping the CSSS child. Folder or
        /// file is first guessed from a trailing double backslash in the text. A matching Item in
        /// the Data XML then overrides that guess through its type attribute. Last, a directory
        /// existing at the raw text forces a folder. itemCS children become cold-storage rules, and
        /// all other child names do not.
        /// </summary>
        void vAddCustomItemRules(XmlNode xNodeCustomItem, bool bExcludeRule)
        {
            RuleItem curRuleItem = null;
            bool isColdStorage = false;
            foreach (XmlNode xStorageRule in xNodeCustomItem.ChildNodes)
            {
                if (xStorageRule.Name == "CSSS")
                {
                    continue;
                }


                // Doubled forward slashes are turned into two backslashes first, so C:/Work// and
                // C:\Work\\ are both taken as folders.
                string defineItem = xStorageRule.InnerText.Replace("//", "\\\\");
                ologger.LogToFile("Adding Item: " + defineItem, LogActionStatus.Warning, LogActionType.Folder);
                bool isFolder = defineItem.EndsWith(@"\\");
                // The Data XML is reloaded for every child, so each lookup sees the file as it is
                // on disk at that moment.
                XmlDocument doXML = new XmlDocument();
                // Any failure in this block, such as a missing Data XML or a matched Item without
                // a type attribute, is ignored, and the suffix-based guess stands.
                try
                {
                    doXML.Load(oSettings._DalvoniaPaths.DataXMLPath);

                    // The item is looked up both as written and with a trailing separator, since
                    // folders may be stored with one: text C:\Work also finds an Item whose path
                    // is C:\Work\.
                    string folderItem = Settings.XPathLiteral(defineItem + System.IO.Path.DirectorySeparatorChar);
                    defineItem = Settings.XPathLiteral(defineItem);
                    bool bNotFound = !doXML.HasChildNodes
                        || ((doXML.SelectSingleNode("Data/Item[@path=" + defineItem + "]") == null)
                        &&  (doXML.SelectSingleNode("Data/Item[@path=" + folderItem + "]") == null));
                    if (!bNotFound)
                    {
                        // An exact match wins over the trailing-separator variant. A type of 0
                        // means file, and any other value means folder.
                        if (doXML.SelectSingleNode("Data/Item[@path=" + defineItem + "]") != null)
                        {
                            XmlNode UpdateItem = doXML.SelectSingleNode("Data/Item[@path=" + defineItem + "]");
                            if (UpdateItem != null)
                                isFolder = UpdateItem.Attributes["type"].Value != "0";
                        }
                        else
                        {
                            isFolder = doXML.SelectSingleNode("Data/Item[@path=" + folderItem + "]").Attributes["type"].Value != "0";
                        }
                    }
                }
                catch { }

                // Only a child named exactly itemCS is cold storage.
                isColdStorage = xStorageRule.Name == "itemCS";

                // Directory.Exists checks the raw text, so an existing directory becomes a folder
                // rule even when the Data XML marks the item as a file.
                if (isFolder || Directory.Exists(xStorageRule.InnerText)) // <Class>\\ is folder,  <Class>\ is a file;
				{
                    curRuleItem = new SingleRuleItem(xStorageRule.InnerText, bExcludeRule, RuleItem.RuleType.TypeFolder, isColdStorage); // ignore any extensions specified, as there are not supported          
                    // Only folder rules get the global excluded extensions; file rules below do
                    // not.
                    foreach (string exclude in m_globallyExcludedExt)
                    {
                        curRuleItem.AddExcludedExtension(exclude);
                    }
                    m_rules.Add(curRuleItem);
                }
                else
                {
                    curRuleItem = new SingleRuleItem(xStorageRule.InnerText, bExcludeRule, RuleItem.RuleType.TypeFile, isColdStorage);
                    m_rules.Add(curRuleItem);
                }
            }
        }

        /// <summary>
        /// Returns true when either the App Paths entry or its Wow6432Node counterpart has a
        /// default string value. ReadRegistery looks only in the current user's hive.
        /// </summary>
        bool IsOutlookInstalled()
        {
            if (ReadRegistery(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE", "") != null ||
                ReadRegistery(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE", "") != null)  // x64 bit operation
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Each element is cast to SingleRuleItem, so any other type throws InvalidCastException at
        /// that element, after the earlier elements were already added.
        /// </summary>
        void AddMultiRules(ArrayList multiRules)
        {
            foreach (SingleRuleItem rule in multiRules)
            {
                m_rules.Add(rule);
            }
        }
        /// <summary>
        /// Builds one rule per path of every data object in the category. Each rule has an
        /// undefined type, the object's mask as an included or excluded extension, then every
        /// global excluded extension, and bSkipWatch when the path asks for it. Rules are gathered
        /// first and added together, so an exception while building leaves m_rules unchanged for
        /// this category and reaches the per-tag catch in vParsePolicy.
        /// </summary>
        private void AddSmartSelectionRule(DalvoniaDataManager.DalvoniaData DataType,bool ColdStorage = false)
        {
            ArrayList rule = new ArrayList();
            // Create new datarule object from SmartSelections
            RuleItem newDataRule;

            DalvoniaDataManager bririRo = new DalvoniaDataManager();
            List<DalvoniaDataManager.ZDataObj> dataObjs = bririRo.GetDataObject(DataType, null);
            foreach (DalvoniaDataManager.ZDataObj dataObj in dataObjs)
            {
                foreach (DalvoniaDataManager.ZDataObj.ZPath path in dataObj.DataPaths)
                {
                    // Type stays undefined here, whereas AddColdSmartSelections picks file or
                    // folder from bIncludeSub.
                    newDataRule = new SingleRuleItem(path.stPath, false, RuleItem.RuleType.TypeUndefined, ColdStorage);
                    if (dataObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                    {
                        newDataRule.AddIncludeExtension(dataObj.Mask.stMask);
                    }
                    else
                    {
                        newDataRule.AddExcludedExtension(dataObj.Mask.stMask);
                    }
                    foreach (string exclude in m_globallyExcludedExt)
                    {
                        newDataRule.AddExcludedExtension(exclude);
                    }
                    // bSkipWatch is set only when the path requests it; otherwise the rule keeps
                    // the default it was created with.
                    if (path.bIsSkipWatch)
                        newDataRule.bSkipWatch = true;
                    rule.Add(newDataRule);
                }
            }
            AddMultiRules(rule);
        }
        #endregion

        #region HelperFunctions
        // for outlook
        string ReadRegistery(string Application, string KeyName)
        {
            // Open registery.
            RegistryKey rk = Registry.CurrentUser;

            // Open a subKey as read-only.
            RegistryKey sk1 = rk.OpenSubKey(Application);

            // If the RegistrySubKey doesn't exist -> (null).
            if (sk1 == null)
            {
                // A missing subkey gives null, which IsOutlookInstalled reads as not installed.
                return null;
            }
            else
            {
                // The value name is uppercased before the lookup; an empty name stays empty and
                // reads the key's default value. A value that is not a string fails the cast and
                // also returns null.
                try
                {
                    // If the key exist.
                    return (string)sk1.GetValue(KeyName.ToUpper());
                }
                catch (Exception)
                {
                    // If key doesn't exist.
                    return null;
                }
            }
        }


        #endregion
    }
}
