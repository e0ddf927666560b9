/*
 * Defines EmailPathInfo, the record each mail handler returns. It holds a path, whether that path
 * names a file or a folder, and a mask with include or exclude meaning; by default it is an
 * included file with an empty path and mask. Static helpers next to it normalize path endings,
 * find parent folders, flatten registry byte values into strings and check for the Windows 8
 * version range.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Permissions;
using System.Xml.XPath;
using Ionic.Zip;


namespace Dalvonia
{
    public class EmailPathInfo
    {
        public string FullPath;
        public PathType pathType;
        public MaskType maskType;
        public string Mask;

        public EmailPathInfo()
        {
            FullPath = string.Empty;
            pathType = PathType.TypeFile;
            maskType = MaskType.MaskInclude;
            Mask = string.Empty;
        }

        public enum MaskType
        {
            MaskInclude,
            MaskExclude
        }
        public enum PathType
        {
            TypeFile,
            TypeFolder
        }

        /// <summary>
        /// Returns the parent directory with a trailing backslash: C:\A\b.txt gives C:\A\. A root
        /// such as C:\ has no parent, so the input comes back unchanged.
        /// </summary>
        public static string GetParentPath(string stPath)
        {
            if (string.IsNullOrEmpty(stPath)) return stPath;
            DirectoryInfo parent = System.IO.Directory.GetParent(stPath);
            string stResult = parent == null ? string.Empty : parent.ToString();
            if (string.IsNullOrEmpty(stResult))
            {
                return stPath;
            }
            return AddBS(stResult);
        }

        public static string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath)) return stPath;
            if (!stPath.EndsWith("\\")) stPath += "\\";
            return stPath;
        }

        /// <summary>
        /// Drops every zero byte and maps each other byte one-to-one to a char. So UTF-16 ASCII
        /// bytes 'A',0,'B',0 read as "AB", and bytes above 0x7F become Latin-1 code points.
        /// </summary>
        public static string ReadBinaryReg(byte[] bytes)
        {
            string data = "";
            if (bytes != null && bytes.Length > 0)
            {
                foreach (byte b in bytes)
                {
                    if (b == 0x00)
                    {

                    }
                    else
                        data += (char)b;
                }
            }
            return data;
        }

        /// <summary>
        /// True only for major 6 with minor above 1, i.e. 6.2 and 6.3; 6.1 and 10.0 return false.
        /// </summary>
        public static bool IsWin8()
        {
            OperatingSystem os = Environment.OSVersion;
            Version ver = os.Version;
            if (ver.Major == 6 && ver.Minor > 1)
            {
                return true;
            }
            return false;
        }
    }    
}
