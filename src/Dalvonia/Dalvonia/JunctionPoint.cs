using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvonia
{
    // Junctions and symbolic links (reparse points): on Mono a symbolic link is a reparse point and its target is read with readlink.
    public static class JunctionPoint
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        // A directory or file, a link or not, that can be reached (a link whose target is gone cannot).
        public static bool IsReparsePointAccessible(string path)
        {
            return Directory.Exists(path) || File.Exists(path);
        }

        private static bool IsReparsePoint(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The full path a reparse point leads to, or an empty string when the path is none.
        public static string GetTarget(string path, bool bThrow)
        {
            try
            {
                if (!IsReparsePoint(path))
                    return string.Empty;
                byte[] buffer = new byte[4096];
                int length = readlink(path.TrimEnd(Path.DirectorySeparatorChar), buffer, buffer.Length);
                if (length <= 0)
                    return string.Empty;
                string target = Encoding.UTF8.GetString(buffer, 0, length);
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar)), target));
            }
            catch (Exception)
            {
                if (bThrow)
                    throw;
                return string.Empty;
            }
        }

        public static bool IsJunctionTarget(string path, ref string target)
        {
            if (!IsReparsePoint(path))
                return false;
            target = GetTarget(path, false);
            return true;
        }
    }
}
