using System;
using System.IO;
using System.Collections.Generic;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    // Where a restored item goes (its original place or the alternate folder) and whether it has to be downloaded
    // under the replace option.
    public class VerifyRestoreRequirements
    {
        // "C/Users/a/b.txt" (the server's path: no colon, forward slashes) -> "C:\Users\a\b.txt"; off Windows "/home/a/b.txt".
        public static string GetLocalPathFromRemotePath(string sRemotePath)
        {
            if (String.IsNullOrEmpty(sRemotePath))
                return String.Empty;

            string sPath = sRemotePath.Replace('\\', '/').Trim('/');
            if (Platform.IsMacRunning())
                return "/" + sPath;

            if (sPath.Length == 1 || (sPath.Length > 1 && sPath[1] == '/'))
                return sPath.Substring(0, 1) + ":\\" + (sPath.Length > 2 ? sPath.Substring(2).Replace('/', '\\') : String.Empty);

            return @"\\" + sPath.Replace('/', '\\'); // a network share
        }

        public static bool IsLocalDrive(string sLocalPath)
        {
            if (String.IsNullOrEmpty(sLocalPath) || sLocalPath.StartsWith(@"\\"))
                return false;

            try
            {
                string sRoot = Path.GetPathRoot(sLocalPath);
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (String.Compare(drive.Name, sRoot, StringComparison.OrdinalIgnoreCase) == 0)
                        return drive.DriveType != DriveType.Network;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed checking drive of: " + sLocalPath, ex);
            }
            return false;
        }

        // A mapped drive or folder that is not there: true when it can be reached (again).
        public static bool TryReconnectDrive(string sLocalDrive)
        {
            return Directory.Exists(sLocalDrive);
        }

        public static bool BuildRestoreDestiantion(ref RestoreFileInfoItem item, RestoreOptions options)
        {
            if (item == null || String.IsNullOrEmpty(item.FilePath))
                return false;

            string sRoot;
            string sDestination;
            if (options.RL == RestoreOptions.RestoreLocation.RL_ALTERNATIVE)
            {
                if (String.IsNullOrEmpty(options.sAlternativeLocation))
                    return false;

                // keep the folders under the folder the user restored from
                string sRelative = item.FilePath.Replace('\\', '/').Replace(":", "").Trim('/');
                string sParent = options.sCurrentViewParentPath.Replace('\\', '/').Replace(":", "").Trim('/');
                if (sParent.Length > 0 && sRelative.StartsWith(sParent + "/", StringComparison.OrdinalIgnoreCase))
                    sRelative = sRelative.Substring(sParent.Length + 1);

                sRoot = options.sAlternativeLocation;
                sDestination = Path.Combine(sRoot, sRelative.Replace('/', Path.DirectorySeparatorChar));
            }
            else
            {
                sDestination = GetLocalPathFromRemotePath(item.FilePath);
                if (String.IsNullOrEmpty(sDestination))
                    return false;

                // the machine's own folders (desktop, documents...) may stand elsewhere on this machine
                foreach (KeyValuePair<RestoreOptions.MachinePaths, string> kv in options.RestoreMachinePaths)
                {
                    string sCurrent;
                    if (String.IsNullOrEmpty(kv.Value) || !options.CurrentMachinePaths.TryGetValue(kv.Key, out sCurrent) || String.IsNullOrEmpty(sCurrent))
                        continue;

                    string sOld = PathHelper.AddBS(kv.Value);
                    if (sDestination.StartsWith(sOld, StringComparison.OrdinalIgnoreCase))
                    {
                        sDestination = PathHelper.AddBS(sCurrent) + sDestination.Substring(sOld.Length);
                        break;
                    }
                }
                sRoot = Path.GetPathRoot(sDestination);
            }

            item.UseLongPathAsDest = sDestination.Length >= CoreStaticMembers.MAX_PATH;
            if (item.UseLongPathAsDest)
                sDestination = Path.Combine(sRoot, CoreStaticMembers.LONG_PATH_FOLDER_NAME, Path.GetFileName(sDestination));

            item.RestoreLocation = sDestination;
            return true;
        }

        // true when the item has to be downloaded; false with bSkippable when its destination can't be written.
        public bool IsNeedDownloadItem(ref RestoreFileInfoItem item, RestoreOptions options, ref bool bSkippable, bool bSkipCacheCheck = false)
        {
            bSkippable = false;
            if (!BuildRestoreDestiantion(ref item, options) || !IsLocationAccessible(item.RestoreLocation, false))
            {
                bSkippable = true;
                return false;
            }

            if (!File.Exists(item.RestoreLocation))
                return true;

            switch (options.RO)
            {
                case RestoreOptions.ReplaceOptions.RO_ALWAYS_REPLACE:
                    return true;
                case RestoreOptions.ReplaceOptions.RO_REPLACE_NEWER:
                    return File.GetLastWriteTimeUtc(item.RestoreLocation) < item.ModDate.ToUniversalTime();
                default:
                    return false;
            }
        }

        // Whether files can be written at the location (a folder, or a file's folder); the first existing parent decides.
        public bool IsLocationAccessible(string sLocation, bool bIsFolder)
        {
            if (String.IsNullOrEmpty(sLocation))
                return false;

            try
            {
                string sFolder = bIsFolder ? sLocation : Path.GetDirectoryName(sLocation);
                while (!String.IsNullOrEmpty(sFolder) && !Directory.Exists(sFolder))
                    sFolder = Path.GetDirectoryName(sFolder);
                if (String.IsNullOrEmpty(sFolder))
                    return false;

                if (!bIsFolder && File.Exists(sLocation) && (File.GetAttributes(sLocation) & FileAttributes.ReadOnly) != 0)
                    return false;

                using (new FileStream(Path.Combine(sFolder, Guid.NewGuid().ToString() + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Location is not accessible: " + sLocation + " " + ex.Message);
                return false;
            }
        }
    }
}
