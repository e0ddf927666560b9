/*
 * Models selection rules that serialize themselves as Item elements under a caller-supplied XML
 * node. SingleRuleItem covers one file or folder path with its own exclude flag and extension
 * lists. ProfileRuleItem expands a Profile into one folder Item per profile location, carrying the
 * profile's plugin name, id and comma-joined masks. Callers query locations and extensions through
 * ref lists, and the calls behave differently: some fill the caller's list, others swap in the
 * rule's own list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    abstract class RuleItem
    {
        public enum RuleType
        {
            TypeFile,
            TypeFolder,
            TypeUndefined
        }

        protected bool m_bExclude;
        /// <summary>
        /// Written by ProfileRuleItem as the flags attribute.
        /// </summary>
        protected UInt16 m_flags;
        protected List<string> m_excludedExtensions;
        protected List<string> m_IncludeExtensions;
        protected bool m_isColdStorage;
        /// <summary>
        /// Holds a RuleType value as an int, written as the Item's type attribute.
        /// </summary>
        protected int m_type;
        /// <summary>
        /// When set, SingleRuleItem adds skipwatch="1" to its Item.
        /// </summary>
        public bool bSkipWatch = false;
        public bool bIncludeAllExtensions;

        public abstract void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false);
        public abstract void QueryLocations(ref List<string> locations);
        public abstract void QueryExcludedExtensions(ref List<string> extensions);
        public abstract void QueryIncludedExtensions(ref List<string> extensions);
        /// <summary>
        /// The base versions ignore the extension; only SingleRuleItem stores it.
        /// </summary>
        public virtual void AddExcludedExtension(string ext){}
        public virtual void AddIncludeExtension(string ext){}
        public virtual bool IsLocationExcluded()
        {
            return false;
        }
    }

    class SingleRuleItem : RuleItem
    {
        public string m_sItemPath;

        /// <summary>
        /// With TypeUndefined, the Directory attribute bit of the path decides between folder and
        /// file at construction. Otherwise the given type is used. WriteToXML checks the type again
        /// against the file system.
        /// </summary>
        public SingleRuleItem(string itemPath, bool excluded, RuleType ruleType = RuleType.TypeUndefined, bool isColdStorage = false)
        {
            m_sItemPath = itemPath;
            m_bExclude = excluded;
            m_isColdStorage = isColdStorage;
            m_excludedExtensions = new List<string>(20);
            m_IncludeExtensions = new List<string>(20);
            if (ruleType == RuleType.TypeUndefined)
            {
                FileInfo fi = new FileInfo(m_sItemPath);
                FileAttributes attrs = fi.Attributes;
                if ((attrs & FileAttributes.Directory) > 0)
                {
                    m_type = (int)RuleType.TypeFolder;
                }
                else
                {
                    m_type = (int)RuleType.TypeFile;
                }
            }
            else
            {
                m_type = (int)ruleType;
            }
        }

        public override void AddExcludedExtension(string ext)
        {
            m_excludedExtensions.Add(ext);
        }

        public override void AddIncludeExtension(string ext)
        {
            m_IncludeExtensions.Add(ext);
        }

        /// <summary>
        /// Wraps the path in double quotes unless it contains one, then tries single quotes, and
        /// otherwise returns it as is: C:\a b becomes "C:\a b".
        /// </summary>
        private string sCorrectPathtoSave(string sPathToSave)
        {
            if (!sPathToSave.Contains("\""))
            {
                return "\"" + sPathToSave + "\"";
            }
            else if (!sPathToSave.Contains("'"))
            {
                return "'" + sPathToSave + "'";
            }            
            return sPathToSave;
        }

        /// <summary>
        /// Re-detects the type when the path exists as a directory or file; a missing path keeps
        /// the earlier type. It then lets Settings.ValidateColdStorageitem adjust the cold-storage
        /// flag and appends one Item. An exception while the Item is built means nothing is
        /// appended.
        /// </summary>
        public override void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false)
        {
            try
            {
                //check path type
                try
                {
                    if (Directory.Exists(m_sItemPath))
                    {
                        m_type = (int)RuleType.TypeFolder;
                    }
                    else if (File.Exists(m_sItemPath))
                    {
                        m_type = (int)RuleType.TypeFile;
                    }
                }
                catch (Exception)
                { }
                try
                {
                    //check if ColdStorage item
                    m_isColdStorage = Settings.ValidateColdStorageitem(m_isColdStorage);
                }
                catch (Exception)
                { }

                XmlElement item = items.OwnerDocument.CreateElement("Item");
                item.SetAttribute("type", m_type.ToString());                
                item.SetAttribute("path", m_sItemPath);
                if (m_isColdStorage)
                    item.SetAttribute("IsColdStorage", "1");
                // Folder rules always include subfolders.
                if (m_type == (int)RuleType.TypeFolder)
                    item.SetAttribute("includeSub", "1");
                if (m_bExclude)
                    item.SetAttribute("exclude", "1");                
                // When both lists are non-empty, the include branch runs second and overwrites
                // masktype and mask. So excluded .tmp plus included .doc gives masktype 0 and mask
                // ".doc". Several extensions are joined with semicolons.
                if (m_excludedExtensions.Count > 0)
                {
                    item.SetAttribute("masktype", "2");
                    item.SetAttribute("mask", string.Join(";", m_excludedExtensions.ToArray()));
                }
                if (m_IncludeExtensions.Count > 0)
                {
                    item.SetAttribute("masktype", "0");
                    item.SetAttribute("mask", string.Join(";", m_IncludeExtensions.ToArray()));                    
                }
                if (bSkipWatch)
                    item.SetAttribute("skipwatch", "1");                
                items.AppendChild(item);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Empties the caller's list and leaves only this rule's path in it.
        /// </summary>
        public override void QueryLocations(ref List<string> locations)
        {
            locations.Clear();
            locations.Add(m_sItemPath);
        }

        public override bool IsLocationExcluded()
        {
            return m_bExclude;
        }

        /// <summary>
        /// Hands back the rule's own list, so the caller's edits change the rule.
        /// </summary>
        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            extensions = m_excludedExtensions;
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            extensions = m_IncludeExtensions;
        }

        /// <summary>
        /// The default pattern (platformIndependent true) accepts an optional drive or leading
        /// backslash, then backslash-separated segments. Each segment avoids \/:*?"|&lt;&gt; and
        /// does not start or end with a dot or space, except the segments . and .. in the path
        /// part. So C:\Docs\a.txt matches and "a.txt." does not. The other pattern checks a single
        /// name: it rejects PRN, AUX, CLOCK$, NUL, CON, COMn and LPTn (with or without an
        /// extension), names starting with a dot, and control characters or \?*:";|/.
        /// </summary>
        public static bool IsValidFileName(string expression, bool platformIndependent = true)
        {
            string pattern = @"^(?!^(PRN|AUX|CLOCK\$|NUL|CON|COM\d|LPT\d|\..*)(\..+)?$)[^\x00-\x1f\\?*:\"";|/]+$";
            if (platformIndependent)
            {
                pattern = @"^(([a-zA-Z]:|\\)\\)?(((\.)|(\.\.)|([^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?))\\)*[^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?$";
            }
            return Regex.IsMatch(expression, pattern, RegexOptions.CultureInvariant);
        }
    }

    /// <summary>
    /// Wraps a Profile and inherits the base AddExcludedExtension and AddIncludeExtension, which do
    /// nothing.
    /// </summary>
    class ProfileRuleItem : RuleItem
    {
        Profile m_profile;

        public ProfileRuleItem(Profile p)
        {
            m_profile = p;
        }

        /// <summary>
        /// Emits one folder Item (type 1, includeSub 1, masktype 0) per profile location, each with
        /// the same plugin name, id, comma-joined mask and flags. A profile with no locations
        /// appends nothing. An exception stops the loop, and Items already appended stay.
        /// </summary>
        public override void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false)
        {
            try
            {
                List<string> profLocations = new List<string>();
                m_profile.QueryLocations(ref profLocations);
                foreach (string locationItem in profLocations)
                {
                    XmlElement item = items.OwnerDocument.CreateElement("Item");
                    item.SetAttribute("type", "1");
                    item.SetAttribute("path", locationItem);
                    item.SetAttribute("pluginName", m_profile.m_PluginName);
                    item.SetAttribute("pluginId", m_profile.m_id.ToString());
                    item.SetAttribute("additionalInfo", "");
                    item.SetAttribute("includeSub", "1");
                    item.SetAttribute("masktype", "0");
                    item.SetAttribute("mask", m_profile.GetMasksString());
                    item.SetAttribute("flags", m_flags.ToString());                    
                    items.AppendChild(item);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The Clear empties the caller's previous list; the reference then points at the profile's
        /// own list.
        /// </summary>
        public override void QueryLocations(ref List<string> locations)
        {
            locations.Clear();
            m_profile.QueryLocations(ref locations);
        }

        /// <summary>
        /// Profiles carry no excluded extensions, so the caller's list is just emptied.
        /// </summary>
        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            extensions.Clear();
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, adding each piece of the comma-joined
        /// mask string. "*.doc,*.pdf" adds two entries, while a profile with no masks adds one
        /// empty string.
        /// </summary>
        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            string profileMask = m_profile.GetMasksString();
            string[] masks = profileMask.Split(new char[] { ';', ',' });
            foreach (string mask in masks)
            {
                try
                {
                    extensions.Add(mask);
                }
                catch (Exception)
                { }
            }
        }
    }
}
