/*
 * Holds a file version's modification date, size and version numbers and formats them for display.
 * Size formats the byte count through GHelper.SizeFormat, and ModDate builds a zero-padded 12-hour
 * timestamp whose field order follows the EditionMode preset setting.
 */
using System;
using Dalvonia;

namespace QuavaNix.Restore
{
    public struct ViewInfo
    {
        
        public DateTime ModificationDate { get; set; }
        public ulong FileSize { get; set; }
        public string VersionNumber { get; set; }
        public int OriginalVnum { get; set; }
        public string Size
        {
            get
            {
                return GHelper.SizeFormat(FileSize);
            }
        }
        public string ModDate
        {
            get
            {
                // The edition mode is read from preset settings on every call; a null value
                // converts to 0, which selects the month/day/year layout.
                var editionMode = Convert.ToInt32((string)Settings.GetInstance().GetValue("AppConfig:EditionMode",
                                                                                      Settings.SettingsType.
                                                                                         PRESET_SETTINGS));
            
                // 24-hour to 12-hour conversion: hour 0 becomes 12 AM, 12 stays 12 PM, 15 becomes
                // 3 PM.
                var hour = ModificationDate.Hour;
                var split = "AM";

                if (hour == 0)
                    hour = 12;
                else if (hour >= 12)
                {
                    hour %= 12;
                    split = "PM";
                    if (hour == 0)
                        hour = 12;
                }
                var day = ModificationDate.Day;
                // Each numeric field below 10 gets a leading zero, e.g. 5 becomes "05"; the year
                // is not padded.
                var dayText = System.Convert.ToString(string.Format(day < 10 ? "0{0}" : "{0}", day));
                var month = ModificationDate.Month ;
                var monthText = System.Convert.ToString(string.Format(month < 10 ? "0{0}" : "{0}", month));
                var yearText = System.Convert.ToString(string.Format("{0}", ModificationDate.Year));
                var hourText = System.Convert.ToString(string.Format(hour < 10 ? "0{0}" : "{0}", hour));
                var minuteText = System.Convert.ToString(string.Format(ModificationDate.Minute < 10 ? "0{0}" : "{0}", ModificationDate.Minute));
                var secText = System.Convert.ToString(string.Format(ModificationDate.Second < 10 ? "0{0}" : "{0}", ModificationDate.Second));

                // A non-zero edition mode gives year/month/day with the marker before the time,
                // e.g. "PM 03:07:09"; zero gives month/day/year with the time first, e.g.
                // "03:07:09 PM".
                if (editionMode != 0)
                {
                    return string.Format("{0}/{1}/{2} {3} {4}:{5}:{6}", yearText, monthText, dayText, split, hourText, minuteText, secText);
                }
                return string.Format("{0}/{1}/{2} {3}:{4}:{5} {6}", monthText, dayText, yearText, hourText, minuteText, secText, split);
            }
        }
    }
}
