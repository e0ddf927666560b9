/*
 * Helpers for file-system paths: restoring on-disk letter casing, normalising trailing separators,
 * emptying a directory and summing its size. GetWindowsPhysicalPath asks the Windows short-path
 * and long-path APIs for the canonical name. When that fails or throws, it falls back to
 * rebuilding the casing from directory listings. That rebuild walks up from the file to the drive
 * root and reads each name back from its parent's listing. EmptyDirectory logs through the shared
 * logger and carries on after a failed delete, while DirSize turns errors into zero or partial
 * totals.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace Dalvonia
{
    using Dalvonia.CommonTypes;

    public class PathHelper
    {
        #region Dll Imports
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint GetLongPathName(string ShortPath, StringBuilder sb, int buffer);

        [DllImport("kernel32.dll")]
        static extern uint GetShortPathName(string longpath, StringBuilder sb, int buffer);
        #endregion

        #region Path Manipulation Helpers

        /// <summary>
        /// This function converts low-cased or messy-cased file and path name into
        /// Windows physical name, such as uppercased properly cased names
        /// </summary>
        public static string GetWindowsPhysicalPath(string path)
        {
            // Accepts qualified paths such as "c:/temp/upper/lower.txt"

            string tempPath = path;

            try
            {
                // Get the "short" windows 8.3 path format
                StringBuilder sb = new StringBuilder(255);
                // Converting to the short form and back again makes Windows return each component
                // with its stored casing.
                GetShortPathName(path, sb, sb.Capacity);
                path = sb.ToString();

                // Get long path from short path
                uint length = GetLongPathName(path, sb, sb.Capacity);

                // A result that fits inside the buffer is complete; a return of capacity or more
                // is the size the buffer needs.
                if (length > 0 && length < sb.Capacity)
                {
                    // Capitalize the first character since Windows file paths start with
                    // a drive and a caps path as in C:\
                    if (sb.Length > 0) sb[0] = char.ToUpper(sb[0]);

                    return sb.ToString(0, (int)length);
                }
                else
                {
                    // Zero means the API call failed, so the directory-listing fallback below is
                    // used.
                    if (length > 0)
                    {
                        // buffer wasn't large enough - try again
                        sb = new StringBuilder((int)length);
                        length = GetLongPathName(path, sb, sb.Capacity);

                        sb[0] = char.ToUpper(sb[0]);
                        return sb.ToString(0, (int)length);
                    }
                    else
                    {
                        // Failed to get path - fix capitalization from the directory listing
                        path = GetProperFilePathCapitalization(tempPath);
                        return path;
                    }
                }

            }
            catch (Exception)
            {
                // Any exception from the interop calls also falls back to rebuilding the casing
                // from directory listings.
                path = GetProperFilePathCapitalization(tempPath);                
                return path;
            }
        }

        /// <summary>
        /// Rebuilds a directory path with on-disk casing by recursing to the root and taking each
        /// child name from its parent's listing, e.g. "c:\temp" becomes "C:\" combined with the
        /// listed "Temp". It returns an empty string when the directory does not exist or any step
        /// throws.
        /// </summary>
        private static string GetProperDirectoryCapitalization(DirectoryInfo dirInfo)
        {
            try
            {
                if (dirInfo == null || !System.IO.Directory.Exists(dirInfo.FullName)) { return string.Empty; }

                DirectoryInfo parentDirInfo = dirInfo.Parent;
                // The root has no parent, so its whole name is uppercased, which turns "c:\" into
                // "C:\".
                if (null == parentDirInfo) { return dirInfo.FullName.ToUpperInvariant(); }

                return Path.Combine(GetProperDirectoryCapitalization(parentDirInfo), parentDirInfo.GetDirectories(dirInfo.Name)[0].Name);
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Takes the file name's casing from its directory listing and joins it to the rebuilt
        /// directory path. A file that does not exist, or any exception, returns the input
        /// unchanged.
        /// </summary>
        private static string GetProperFilePathCapitalization(string filename)
        {
            try
            {
                if (!File.Exists(filename)) { return filename; }

                FileInfo fileInfo = new FileInfo(filename);

                DirectoryInfo dirInfo = fileInfo.Directory;
                if (null != dirInfo)
                    return Path.Combine(GetProperDirectoryCapitalization(dirInfo), dirInfo.GetFiles(fileInfo.Name)[0].Name);
            }
            catch (Exception)
            {
            }

            return filename;
        }

        /// <summary>
        /// Add back-slash to end of input path if missing.
        /// Also replace all alt seperator with the default.
        /// </summary>
        public static string AddBS(string stPath)
        {
            // Null and empty input are returned as they are.
            if (string.IsNullOrEmpty(stPath)) { return stPath; }

            // Replace AltDirectorySeparator
            string result = stPath;
            result = result.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            // After this step "c:/temp" becomes "c:\temp\" on Windows, and a path already ending
            // in a separator is not given a second one.
            if (!result.EndsWith(Path.DirectorySeparatorChar.ToString()))
                result = result + Path.DirectorySeparatorChar;

            return result;
        }
        /// <summary>
        /// Strips every trailing forward and back slash, so "c:\temp\\/" becomes "c:\temp"; the
        /// argument must not be null.
        /// </summary>
        public static string RemoveBS(string Path)
        {
            while (Path.EndsWith("\\") || Path.EndsWith("/"))
            {
                Path = Path.TrimEnd(new char[] { '\\', '/' });
            }
            return Path;
        }

        /// <summary>
        /// Deletes the directory's files and then its subdirectories recursively, while keeping the
        /// directory itself. A missing directory is a no-op, and each failed delete is logged and
        /// skipped.
        /// </summary>
        public static void EmptyDirectory(string DirectoryPath)
        {

            if (!Directory.Exists(DirectoryPath))
            {
                return;
            }

            DirectoryInfo dir = new DirectoryInfo(DirectoryPath);

            foreach (FileInfo file in dir.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Failed Deleting file: " + file.Name);
                    CoreStaticMembers.ologger.LogException("Exception: ", exc);
                }
            }

            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                try
                {
                    subDir.Delete(true);
                }
                catch (Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Failed Deleting Directory: " + subDir.Name);
                    CoreStaticMembers.ologger.LogException("Exception: ", exc);
                }
            }
        }

        /// <summary>
        /// Recursively sums file lengths under the directory, e.g. a 100-byte file plus a subfolder
        /// holding 50 bytes gives 150.
        /// </summary>
        public static ulong DirSize(string sDir)
        {
            #region get dir size
            DirectoryInfo di = null;
            try
            {
                di = new DirectoryInfo(sDir);
            }
            catch (Exception)
            {
                return 0;
            }

            ulong iSize = 0;

            FileInfo[] fileInfos;
            // If files cannot be listed the whole directory counts as 0; if subdirectories cannot
            // be listed only the file total is returned.
            try { fileInfos = di.GetFiles(); }
            catch (Exception) { return 0; }
            foreach (FileInfo fileInfo in fileInfos)
            {
                iSize += (ulong)fileInfo.Length;
            }

            DirectoryInfo[] dirInfos;
            try { dirInfos = di.GetDirectories(); }
            catch (Exception) { return iSize; }
            foreach (DirectoryInfo dirInfo in dirInfos)
            {
                iSize += DirSize(dirInfo.FullName);
            }
            return iSize;
            #endregion
        }
        #endregion
    }

}
