using System;
using Microsoft.Win32;

namespace Dalvonia
{
    public class Platform
    {
        /// <summary>
        /// Checks what operating system the Dalvonia is running on.
        /// </summary>
        /// <returns>Returns True if in Mac Mono, otherwise false.</returns>
        public static Boolean IsMacRunning()
        {
            // True under any Mono runtime, whatever the operating system.
            return Type.GetType("Mono.Runtime") != null;
        }

        public static bool IsWin8()
        {
            // Matches only major version 6 with minor 2 or above. Any other major version returns
            // false.
            if (Environment.OSVersion.Version.Major == 0x6 && Environment.OSVersion.Version.Minor >= 0x2)
                return true;

            return false;
        }
        /// <summary>
        /// Gets path of user profile; files are stored in AppData under user profile
        /// </summary>
        /// <returns>user profile path</returns>
        public static string GetUserProfilePath()
        {
            if (Platform.IsMacRunning())
            {
                // If the variable is unset, null is returned.
                return Environment.GetEnvironmentVariable("HOME");
            }
            else
            {
                return Environment.GetEnvironmentVariable("USERPROFILE");
            }
        }

        public static string GetWinPath()
        {
            if (Platform.IsMacRunning())
            {
                return "/sbin";
            }
            else
            {
                return Environment.GetEnvironmentVariable("windir");
            }
        }
    }
}
