using System;
using System.IO;
using System.Windows.Forms;
using GMessageBox;

namespace Dalvonia
{
    // The helpers the restore program (011) and the password-check program (010) share.
    public static class GHelper
    {
        #region Resorces functions
        //function to use dalvonia resource manager
        //(callers pass a second argument whose meaning the repo does not give; the text is returned as it stands)
        public static string GetResourceString(string sStringName, bool flag = false)
        {
            System.Resources.ResourceManager resManager = null;

            // Load the resource manager
            if (!DalvoniaResource.GetResInstance(ref resManager))
                throw new Exception("Failed to load resource file");

            return resManager.GetString(sStringName);
        }

        //function to get an object from the resource file
        public static object GetResourceObject(string sObjectName)
        {
            System.Resources.ResourceManager objResImgs = null;

            // Load the resource manager
            if (!DalvoniaResource.GetResInstance(ref objResImgs))
                throw new Exception("Failed to load resource file");

            return objResImgs.GetObject(sObjectName);
        }

        //returns the  appropriate font string depending on the operating system
        public static string GetFont()
        {
        try
        {
            if (Environment.OSVersion.Version.Major >= 6)
                return GHelper.GetResourceString("SEVEN_FONT", true);
            else
                return GHelper.GetResourceString("XP_FONT", true);
        }
        catch
        {
            return GHelper.GetResourceString("XP_FONT", true);
        }
        }
        #endregion

        public static string AddBS(string stPath)
        {
            if (String.IsNullOrEmpty(stPath))
                return stPath;
            if (!stPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                stPath = stPath + Path.DirectorySeparatorChar;
            return stPath;
        }

        public static DialogResult GMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return MsgBox.Show(text, caption, buttons, icon, defaultButton);
        }

        //a byte count as the restore window shows it: B, KB, MB, GB or TB
        public static string SizeFormat(ulong size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return unit == 0 ? String.Format("{0} {1}", size, units[0]) : String.Format("{0:0.##} {1}", value, units[unit]);
        }

        //bytes per second
        public static string SpeedFormat(ulong speed)
        {
            return SizeFormat(speed) + "/s";
        }
    }
}
