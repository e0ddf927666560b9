/*
 * Decides for each file whether an upload must read it through a volume shadow copy, may read it
 * directly, or should skip it. Inputs are the forced extensions from Settings, the
 * sharing-violation rules in the rules XML, and trial opens of the file. A single instance is
 * created lazily by GetInstance; Destroy drops it so the next GetInstance reloads everything, and
 * ReloadRules refreshes the current instance in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvonia;
using System.IO;

namespace Timeline.Online
{
    class VssChecker
    {

        public enum AccessMode
        {
            Read,
            Write,
            ReadWrite
        }

        public enum VSSError
        {
            DoNotUseVSS, // It's ok to use non-vss
            ForceVSS,    // MUST USE VSS for this file
            SkipFile     // Can't upload this file (EF, or busy)
        }
        /// <summary>
        /// Lazily created singleton, set by GetInstance and cleared by Destroy.
        /// </summary>
        private static VssChecker _VssChecker = null;
        private List<string> aForcedVSSExtensions = new List<string>();


        /// <summary>
        /// Lowercase extensions with a leading dot, such as ".pst", matched against
        /// FileInfo.Extension.
        /// </summary>
        public List<string> DicSharingViolationExtensions = new List<string>();
        public List<string> SharingViolationPaths = new List<string>();

        public static VssChecker GetInstance()
        {
            if (_VssChecker == null)
            {
                _VssChecker = new VssChecker();
            }
            return _VssChecker;
        }

        public static void Destroy()
        {
            _VssChecker = null;
        }

        /// <summary>
        /// Any exception from loading settings or the rules XML propagates out of GetInstance, and
        /// no instance is stored.
        /// </summary>
        private VssChecker()
        {
            aForcedVSSExtensions = Settings.GetInstance().GetForcedVSSExts();

            LoadSharingViolationRules();
        }

        public void ReloadRules()
        {
            aForcedVSSExtensions = Settings.GetInstance().GetForcedVSSExts();

            LoadSharingViolationRules();
        }

        private void LoadSharingViolationRules()
        {
            System.Xml.XmlDocument dr = new System.Xml.XmlDocument();
            // With no resolver, loading fetches no external DTDs or entities.
            dr.XmlResolver = null;
            dr.Load(Settings.GetInstance()._DalvoniaPaths.RulesXMLPath);

            // Cleared before the section lookup, so a missing SharingViolation section leaves both
            // lists empty.
            SharingViolationPaths.Clear();
            DicSharingViolationExtensions.Clear();

            System.Xml.XmlNode root = dr.SelectSingleNode("Rulesxml/Root/SharingViolation");

            if (root == null)
                return;

            String sharingViolationExtensions = "";
            List<String> sharingViolationPaths = new List<string>();

            foreach (System.Xml.XmlNode child in root.ChildNodes)
            {
                if (string.IsNullOrEmpty(child.InnerText))
                    continue;

                if (child.Name.CompareTo("Path") == 0)
                {
                    sharingViolationPaths.Add(child.InnerText);
                }
                else if (child.Name.CompareTo("Ext") == 0)
                {
                    // Each Ext element replaces the previous one, so only the last non-empty Ext
                    // is used.
                    sharingViolationExtensions = child.InnerText;
                }
            }

            foreach (String path in sharingViolationPaths)
            {
                string filteredPath = DataXMLGenerator.GetFilteredPath(path);
                filteredPath = filteredPath.Replace("//", "/");
                filteredPath = filteredPath.Replace("/", "\\");
                filteredPath = filteredPath.Replace("\\\\", "\\");

                if (string.IsNullOrEmpty(filteredPath))
                    continue;

                SharingViolationPaths.Add(filteredPath);
            }

            if (!string.IsNullOrEmpty(sharingViolationExtensions))
            {
                // Turns "*.pst; *.OST" into ".pst;.ost", then splits it into ".pst" and ".ost".
                sharingViolationExtensions = sharingViolationExtensions.Replace("*", "").ToLower();
                sharingViolationExtensions = sharingViolationExtensions.Replace(" ", "").ToLower();

                String[] exts = sharingViolationExtensions.Split(new char[] { ';' });
                DicSharingViolationExtensions.AddRange(exts);
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins: a forced extension gives ForceVSS, and a
        /// read/write open gives DoNotUseVSS. Next comes the skip rule, then readability. For
        /// example, a file listed by a Path rule that cannot be opened for write, is not read-only,
        /// and was written ten minutes ago is skipped. The same file written two hours ago is read
        /// directly if it can be opened for reading.
        /// </summary>
        public VssChecker.VSSError EnableVSSForFile(string path)
        {            
            FileInfo fi = new FileInfo(path);

            string ext = fi.Extension.ToLower();
            if (!string.IsNullOrEmpty(ext))
            {
                // List.Contains compares exactly, so settings entries must be lowercase with the
                // leading dot to match.
                if (aForcedVSSExtensions.Contains(ext))
                    return VSSError.ForceVSS;
            }

            // If the file can be fully accessed (R/W) there is no need for VSS
            bool accessibleReadWrite = IsFileAccessible(path, AccessMode.ReadWrite);
            if (accessibleReadWrite)
                return VSSError.DoNotUseVSS;

            // Is it read-only, or can it be opened for writing?
            bool hiddenOrReadOnly = true;
            // True when the file has the read-only attribute or can be opened for writing; only
            // when both are false can the skip rule apply.
            hiddenOrReadOnly = ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) || IsFileAccessible(path, AccessMode.Write);

            // If the file is locked for writing, matches a sharing violation rule and was modified within the last hour, skip it
            if (!hiddenOrReadOnly && IsFileSharingViolation(path) && IsFileModifiedWithin(path, 3600))
            {
                return VSSError.SkipFile;
            }

            // Force VSS for any files that are not readable
            if (IsFileAccessible(path, AccessMode.Read))
                return VSSError.DoNotUseVSS;
                        
            return VSSError.ForceVSS;
        }

        /// <summary>
        /// Uses local time; a last-write time in the future gives a negative age, which counts as
        /// within the window.
        /// </summary>
        public bool IsFileModifiedWithin(string path, uint seconds)
        {
            FileInfo fi = new FileInfo(path);
            TimeSpan fileAge = DateTime.Now - fi.LastWriteTime;

            return (fileAge.TotalSeconds <= seconds);
        }

        /// <summary>
        /// Matches by extension, or by a case-insensitive prefix comparison over the full length of
        /// each rule path.
        /// </summary>
        public bool IsFileSharingViolation(string path)
        {
            FileInfo fi = new FileInfo(path);

            if (DicSharingViolationExtensions.Contains(fi.Extension.ToLower()))
                return true;

            foreach (String spath in SharingViolationPaths)
            {
                if (string.Compare(spath, 0, path, 0, spath.Length, true) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// File.Open with only a FileAccess opens with no sharing, so any other open handle makes
        /// it fail. Any failure, including a missing file, returns false, and the stream is closed
        /// at once.
        /// </summary>
        public bool IsFileAccessible(string path, AccessMode mode)
        {
            try
            {
                FileAccess fileAccess = FileAccess.Read;
                switch (mode)
                {
                    case AccessMode.Read:
                        fileAccess = FileAccess.Read; break;
                    case AccessMode.Write:
                        fileAccess = FileAccess.Write; break;
                    case AccessMode.ReadWrite:
                        fileAccess = FileAccess.ReadWrite; break;
                }

                try
                {
                    using (FileStream stream = System.IO.File.Open(path, FileMode.Open, fileAccess))
                    {                       
                    }

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
            }
            
            return false;

        }
    }
}
