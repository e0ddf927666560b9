using System.Text;
using System.Runtime.InteropServices;

namespace Dalvonia
{
   public  class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;    // the ini file path
        }

        public void IniWriteValue(string Section, string Key, string Value)    // write the data into ini file
        {

            WritePrivateProfileString(Section, Key, Value, path);    //writing into the sections of file settings

        }

        public string IniReadValue(string Section, string Key)    // reading the data from ini file
        {
            // Reads are capped at 255 characters, so longer values come back truncated.
            StringBuilder temp = new StringBuilder(255);    

            // A missing section or key yields the empty default, not null.
            int lenght = GetPrivateProfileString(Section, Key, "", temp, 255, path); // getting the data from the sections defined

            return temp.ToString();
        }
    }
}
