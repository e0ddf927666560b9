/*
 * Holds a named profile: an id, display and path names, a plugin name, a list of file masks and a
 * list of locations. Create builds profiles through the static s_DataSource, which
 * vGenerateRulesFromDataXMl assigns, so that call must come first.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dalvonia.DataXMlHandler
{
    class Profile
    {
        
        private List<string> m_masks;
        private List<string> m_profileLocations;
        public int m_id;
        public string m_name; //Specific prfiles like Media, Music, Pictures, etc...
        public string m_vpath; // Translate the real path ex. People
        public string m_GUIName;
        public string m_rootpath;
        public string m_PluginName;
        public static ProfileDataSource s_DataSource;

        public Profile(int id, string name, string vpath, string sGUIName, string rootpath, string sPluginName)
        {
            m_id = id;
            m_name = name;
            m_vpath = vpath; //"My Docs/My Pictures"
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

        // comma or space or ;-separated string that represents masks
        public void SetMasksString(string sMasks)
        {
            // Empty tokens are dropped, so "*.jpg, *.png;;*.gif" adds three masks, appended after
            // any masks already present.
            string[] sTokens =
                sMasks.Split(new char[] { ' ', ',', ';' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string sToken in sTokens)
            {
                m_masks.Add(sToken);
            }
        }

        public string GetMasksString()
        {
            StringBuilder maskTokens = new StringBuilder();
            m_masks.ForEach(delegate(string mask)
            {
                maskTokens.Append(mask);
                maskTokens.Append(",");
            });
            // Removes the trailing comma; with no masks the result is empty.
            if (maskTokens.Length > 0)
                maskTokens.Remove(maskTokens.Length - 1, 1);
            return maskTokens.ToString();
        }

        public void QueryLocations(ref List<string> locations)
        {
            // Hands back the profile's own list in place of the caller's, so changes made through
            // it alter this profile.
            locations = m_profileLocations;
        }
        #region public static Profile Create(string name, bool bUsePluginName)
        public static Profile Create(string name, bool bUsePluginName)
        {
            return s_DataSource.CreateProfile(name, bUsePluginName);
        }
        #endregion
    }
}
