/*
 * Rule items describe what to back up and turn that into "Item" XML elements. They also report
 * their locations and extension filters through ref-list queries. SignleDirRuleItem covers one
 * file or folder path, classified once in its constructor, with its own included and excluded
 * extension lists. ProfileRuleItem wraps a Profile and takes its locations and masks from it,
 * writing one XML element per profile location.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Dalvonia.CommonTypes;
using JalteTra;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Base Class, items 
    /// </summary>
    abstract class RuleItem
    {
        protected bool m_bExclude;
        /// <summary>
        /// Written as the "flags" attribute by ProfileRuleItem.WriteToXML.
        /// </summary>
        protected ushort m_flags;
        protected List<string> m_excludedExtensions;
        protected List<string> m_IncludedExtensions;
        /// <summary>
        /// Path kind written as the "type" attribute: 0 file, 1 directory, 2 path not found when
        /// SignleDirRuleItem was built.
        /// </summary>
        protected ushort m_type;

        public bool bIncludeAllExtensions;
        
        /// <summary>
        /// Writing different rule implmentations into a XMLElement ;
        /// </summary>
        /// <param name="items"></param>
        public abstract void WriteToXML(ref XmlElement items);
        public abstract void QueryLocations(ref List<string> locations);
        public abstract void QueryExcludedExtensions(ref List<string> extensions);
        public abstract void QueryIncludedExtensions(ref List<string> extensions);

        /// <summary>
        /// The base versions ignore the extension, so adding extensions to a ProfileRuleItem has no
        /// effect.
        /// </summary>
        public virtual void AddExcludedExtension(string ext) { ; }
        public virtual void AddIncludeExtension(string ext) { ; }

        /// <summary>
        /// Only SignleDirRuleItem overrides this; profile items always report not excluded.
        /// </summary>
        public virtual bool IsLocationExcluded()
        {
            return false;
        }
    }

    class SignleDirRuleItem : RuleItem
    {
        string m_sDir;

        /// <summary>
        /// Classifies the path once at construction; later changes on disk are not reflected in
        /// m_type.
        /// </summary>
        public SignleDirRuleItem(string directory, bool excluded)
        {
            m_sDir = directory;
            m_bExclude = excluded;

            m_excludedExtensions = new List<string>(20);
            m_IncludedExtensions = new List<string>(20);

            FileAttributes attrfile ;
            // A folder is only recognised when the path ends with a backslash: "C:\Docs\" gives
            // type 1, but "C:\Docs" fails Directory.Exists here and File.Exists (false for
            // folders) below, so it gets type 2.
            if (m_sDir.EndsWith("\\") && Directory.Exists(m_sDir))
            {
                attrfile = new DirectoryInfo(m_sDir).Attributes;
            }
            else if (File.Exists(m_sDir))
            {
                attrfile = new FileInfo(m_sDir).Attributes;
            }
            else
            {
                //Item is not found
                m_type = 2;
                // Returns before the attribute test, leaving m_type at 2.
                return;
            }
            if (((attrfile & FileAttributes.Directory) > 0))
            {
                m_type = 1; // directory
            }
            else
            {
                m_type = 0; // file
            }
        }

        public override void AddExcludedExtension(string ext)
        {
            m_excludedExtensions.Add(ext);
        }

        public override void AddIncludeExtension(string ext)
        {
            m_IncludedExtensions.Add(ext);
        }

        public override void WriteToXML(ref XmlElement items)
        {
            try
            {
                XmlElement eleExclude = items.OwnerDocument.CreateElement("Item");
                eleExclude.SetAttribute("type", m_type.ToString());
                eleExclude.SetAttribute("path", m_sDir);
                // Subfolder inclusion is written only for directory items, never for files or
                // missing paths.
                if (m_type == 1)
                    eleExclude.SetAttribute("includeSub", "1");

                if (m_bExclude) eleExclude.SetAttribute("exclude", "1");

                // Only the excluded extensions are serialised, joined by commas, e.g. [".tmp",
                // ".bak"] gives mask ".tmp,.bak" with masktype 2; included extensions are not
                // written.
                if (m_excludedExtensions.Count > 0)
                {
                    eleExclude.SetAttribute("masktype", "2");
                    eleExclude.SetAttribute("mask", String.Join(",", m_excludedExtensions.ToArray()));
                }

                items.AppendChild(eleExclude);

            }
            catch (Exception e)
            {
                // On an exception before AppendChild the element is not added, and the failure is
                // only logged.
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            // The caller's list is emptied first, so it ends holding exactly this one path.
            locations.Clear();
            locations.Add(m_sDir);
        }

        public override bool IsLocationExcluded()
        {
            return this.m_bExclude;
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Hands back a reference to the item's own list, so changes the caller makes to it
            // change this rule's exclusions.
            extensions = m_excludedExtensions;
        }


        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            extensions = m_IncludedExtensions;
        }
    }

    class ProfileRuleItem : RuleItem
    {
        Profile m_profile;

        public ProfileRuleItem(Profile p)
        {
            m_profile = p;
        }

        /// <summary>
        /// Emits one "Item" per profile location, each typed as a directory with subfolders
        /// included, masktype 0 and the profile's full mask string.
        /// </summary>
        public override void WriteToXML(ref XmlElement items)
        {
            try
            {
                List<string> locations = new List<string>();

                m_profile.QueryLocations(ref locations);

                foreach (string loc in locations)
                {
                    XmlElement item2 = items.OwnerDocument.CreateElement("Item");
                    item2.SetAttribute("type", "1");
                    item2.SetAttribute("path", loc);
                    item2.SetAttribute("pluginName", m_profile.m_PluginName);
                    item2.SetAttribute("pluginId", m_profile.m_id.ToString());
                    item2.SetAttribute("additionalInfo", "");
                    item2.SetAttribute("includeSub", "1");
                    item2.SetAttribute("masktype", "0");
                    item2.SetAttribute("mask", m_profile.GetMasksString());
                    item2.SetAttribute("flags", m_flags.ToString());

                    items.AppendChild(item2);
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            locations.Clear();
            m_profile.QueryLocations(ref locations); //return location of this profile. no more than one location per profile 
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Leaves the caller's list empty, since profile items have no excluded extensions.
            extensions.Clear(); // profile cannot have excluded extensions ;
        }

        /// <summary>
        /// Unlike the other queries this appends without clearing. The mask string is split on both
        /// ';' and ',', so "*.jpg;*.png,*.gif" adds three entries, and "a;;b" also adds an empty
        /// string between them.
        /// </summary>
        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            string masks;
            masks = m_profile.GetMasksString();
            string[] totalMasks = masks.Split(new char[] { ';', ',' }); 

            foreach (String s in totalMasks)
            {
               try
               {
                   extensions.Add(s);
               }
               catch (Exception e)
               {
                   CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- QueryIncludedExtensions Exception :: " + e.Message, LogActionStatus.Failure, LogActionType.Exception);
               }
            }
        }
    }
}
