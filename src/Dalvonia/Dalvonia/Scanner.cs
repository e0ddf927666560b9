using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    // The scan rules: the paths the user excluded in Data.xml, the engine's own folder, and the global rules
    // (AutoExclude.xml, AutoExcludeEx.xml, Filters.xml, the hybrid and cache folders).
    public class Scanner
    {
        public enum ExcludeRule { File = 0, Folder = 1, kFile = 2, kDirectory = 3, AUTO = File }

        // Filters.xml MaskType "0" excludes the files the mask names, any other value keeps only them
        public enum MaskType { Except = 0, OnlyInclude = 1, SIMPLE = Except, REGEX = OnlyInclude }

        public class GlobalRuleObj
        {
            public string Path;
            public bool IncludeSubDir;
            public ExcludeRule RuleType;
            public MaskType maskType = MaskType.Except;
            public long SizeRule = -1;
            public DateTime TimeRule = DateTime.MinValue;
            private List<string> m_lstMask;
            private Regex m_regexMask;

            public void UpdateMask(string sMask, bool bIsRegEx)
            {
                if (bIsRegEx)
                    m_regexMask = new Regex(sMask, RegexOptions.IgnoreCase);
                else
                    m_lstMask = ScanOptions.GenerateExtensionsList(sMask);
            }

            public bool IsMatch(string sLowerPath, bool bFolder)
            {
                string sRulePath = Path.ToLower().TrimEnd('\\', '/');
                if (sRulePath != "$all$" && sLowerPath != sRulePath)
                {
                    if (!sLowerPath.StartsWith(sRulePath + System.IO.Path.DirectorySeparatorChar))
                        return false;
                    if (!IncludeSubDir && System.IO.Path.GetDirectoryName(sLowerPath) != sRulePath)
                        return false;
                }

                bool bHasMask = m_lstMask != null || m_regexMask != null;
                if (!bHasMask && SizeRule < 0 && TimeRule == DateTime.MinValue)
                    return true;
                if (bFolder)
                    return false;

                if (bHasMask)
                {
                    bool bMaskMatched = m_regexMask != null ? m_regexMask.IsMatch(System.IO.Path.GetFileName(sLowerPath))
                                                            : m_lstMask.Contains(System.IO.Path.GetExtension(sLowerPath));
                    if (bMaskMatched == (maskType == MaskType.Except))
                        return true;
                }
                FileInfo oFileInfo = new FileInfo(sLowerPath);
                if (SizeRule >= 0 && oFileInfo.Exists && oFileInfo.Length >= SizeRule)
                    return true;
                if (TimeRule != DateTime.MinValue && oFileInfo.Exists && oFileInfo.LastWriteTime >= TimeRule)
                    return true;
                return false;
            }
        }

        public class ScanOptions
        {
            public bool m_bAllowNonLocalDrives = true;
            private List<GlobalRuleObj> m_lstExcludedPaths = new List<GlobalRuleObj>();
            private List<GlobalRuleObj> m_lstGlobalRules = new List<GlobalRuleObj>();

            public static List<string> GenerateExtensionsList(string sPattern)
            {
                if (string.IsNullOrEmpty(sPattern))
                    return null;
                return new List<string>(sPattern.Replace("*", "").ToLower().Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
            }

            public void CreateExcludedPathsList()
            {
                Settings oSettings = Settings.GetInstance();
                m_lstExcludedPaths.Clear();
                m_lstExcludedPaths.Add(new GlobalRuleObj() { Path = oSettings._DalvoniaPaths.JobFolder, IncludeSubDir = true, RuleType = ExcludeRule.Folder });
                if (!File.Exists(oSettings._DalvoniaPaths.DataXMLPath))
                    return;
                XmlDocument oDataXML = new XmlDocument();
                oDataXML.XmlResolver = null;
                oDataXML.Load(oSettings._DalvoniaPaths.DataXMLPath);
                foreach (XmlNode oItem in oDataXML.SelectNodes("Data/Item[@exclude='1']"))
                {
                    GlobalRuleObj oRule = new GlobalRuleObj();
                    oRule.Path = oItem.Attributes["path"].Value;
                    oRule.IncludeSubDir = true;
                    oRule.RuleType = oItem.Attributes["type"] != null && oItem.Attributes["type"].Value == "0" ? ExcludeRule.File : ExcludeRule.Folder;
                    if (oItem.Attributes["mask"] != null && oItem.Attributes["mask"].Value != string.Empty)
                        oRule.UpdateMask(oItem.Attributes["mask"].Value, false);
                    m_lstExcludedPaths.Add(oRule);
                }
            }

            public void AddGlobalRules(List<GlobalRuleObj> lstRules)
            {
                m_lstGlobalRules.AddRange(lstRules);
            }

            public bool IsPathExcluded(string sPath, ExcludeRule enumItemKind, bool bCheckGlobalRules)
            {
                string sLowerPath = sPath.ToLower().TrimEnd('\\', '/');
                bool bFolder = enumItemKind == ExcludeRule.kDirectory;
                foreach (GlobalRuleObj oRule in m_lstExcludedPaths)
                {
                    if (oRule.IsMatch(sLowerPath, bFolder))
                        return true;
                }
                if (!m_bAllowNonLocalDrives && LocalDrivesEnumHandler.IsListLoaded && !LocalDrivesEnumHandler.IsDriveLocal(sPath))
                    return true;
                if (bCheckGlobalRules)
                {
                    foreach (GlobalRuleObj oRule in m_lstGlobalRules)
                    {
                        if (oRule.IsMatch(sLowerPath, bFolder))
                            return true;
                    }
                }
                return false;
            }
        }
    }
}
