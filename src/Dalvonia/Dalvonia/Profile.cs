/*
 * Holds one selection profile: identity fields, file masks, and the locations those masks apply
 * to. Masks can be added one at a time or parsed from a delimited string, and are read back
 * comma-joined. Locations are handed out by reference. Profile.Create delegates to the static
 * s_DataSource, which must be assigned before the first call.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;

namespace Dalvonia
{
    class Profile
    {
        public int m_id;
        public string m_name;
        public string m_vpath;
        public string m_GUIName;
        public string m_rootpath;
        public string m_PluginName;

        private List<string> m_masks;
        private List<string> m_profileLocations;
        /// <summary>
        /// Shared by every profile; Create dereferences it without a check.
        /// </summary>
        public static ProfileDataSource s_DataSource;

        public Profile(int id, string name, string vpath, string sGUIName, String rootpath, string sPluginName)
        {
            m_id = id;
            m_name = name;
            m_vpath = vpath;
            m_GUIName = sGUIName;
            m_rootpath = rootpath;
            m_PluginName = sPluginName;
            m_masks = new List<string>(10);
            m_profileLocations = new List<string>(5);
        }

        public void AddMask(string mask)
        {
            m_masks.Add(mask);
        }

        public void AddLocation(string location)
        {
            m_profileLocations.Add(location);
        }

        /// <summary>
        /// Splits on space, comma or semicolon and drops empty pieces, so "*.doc, *.txt;;*.pdf"
        /// adds three masks. Masks accumulate; earlier ones are kept.
        /// </summary>
        public void SetMasksString(string sMasks)
        {
            string[] masks = sMasks.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string mask in masks)
            {
                m_masks.Add(mask);
            }
        }

        /// <summary>
        /// Joins with commas, then removes the trailing comma: masks *.doc and *.pdf give
        /// "*.doc,*.pdf", and no masks give an empty string.
        /// </summary>
        public string GetMasksString()
        {
            StringBuilder builder = new StringBuilder();
            m_masks.ForEach((mask) => builder.Append(mask).Append(","));
            if (builder.Length > 0)
                builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        /// <summary>
        /// Replaces the caller's reference with the internal list, so later edits through either
        /// reference change the profile.
        /// </summary>
        public void QueryLocations(ref List<string> locations)
        {
            locations = m_profileLocations;
        }

        public static Profile Create(string name, bool bUsePluginName)
        {
            return s_DataSource.CreateProfile(name, bUsePluginName);
        }
    }

    abstract class ProfileDataSource
    {
        protected XmlDocument m_policyXML;
        public abstract Profile CreateProfile(string name, bool bUsePluginName);
    }
}
