using System;
using Microsoft.Win32;

namespace LanreNor
{
    // The operating system the client reports to the server (WinVersion): product name and edition from the
    // Windows registry where there is one, else the name the runtime gives; and 32 or 64 bits.
    public static class OSInfo
    {
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static string Name
        {
            get { return (Environment.OSVersion.Platform == PlatformID.Win32NT ? Registry.GetValue(CurrentVersionKey, "ProductName", null) as string : null) ?? Environment.OSVersion.VersionString; }
        }

        public static string Edition
        {
            get { return (Environment.OSVersion.Platform == PlatformID.Win32NT ? Registry.GetValue(CurrentVersionKey, "EditionID", null) as string : null) ?? Environment.OSVersion.Platform.ToString(); }
        }

        public static int Bits
        {
            get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
        }
    }
}
