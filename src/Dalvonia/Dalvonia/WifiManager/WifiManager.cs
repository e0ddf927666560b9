/*
 * Decides whether backup may run on the current network connection. The constructor loads the SSID
 * safelist from settings once. IsSSIDAllowed then checks the allowed connection type, the
 * allow-all switch and an empty list, and whether a Wi-Fi adapter is up. Last, it compares the
 * connected wireless interface's SSID against that list, ignoring case. AllowAllWifi and
 * WifiSafelist are read on each call, but the parsed list is not, so a changed safelist needs a
 * new instance.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using NativeWifi;
using Dalvonia.CommonTypes;

namespace Dalvonia.WifiManager
{
    class WifiManager
    {
        readonly List<string> _ssids = new List<string>();

        public WifiManager()
        {
            LoadSSIDList();
        }

        private void LoadSSIDList()
        {
            Settings.Settings sett = Settings.Settings.GetInstance();
            string strOriginalSSIDs = sett._Configurations.WifiSafelist;
            if (string.IsNullOrEmpty(strOriginalSSIDs))
            {
                return;
            }
            strOriginalSSIDs = strOriginalSSIDs.Trim();
            strOriginalSSIDs = strOriginalSSIDs.Replace(",", ";");
            // Example: " Home, Office;Lab" becomes "Home; Office;Lab" and splits into three
            // entries, trimmed below to Home, Office and Lab; "A;;B" also yields an empty entry.
            string[] strsplitSSIDs = strOriginalSSIDs.Split(new char[] { ';' });

            _ssids.AddRange(Array.ConvertAll(strsplitSSIDs, s => s.Trim()));

        }

        /// <summary>
        /// True when any interface that is up is 802.11. If enumeration throws, the error is logged
        /// and false is returned, which makes IsSSIDAllowed allow the backup.
        /// </summary>
        private bool IsWifi()
        {
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface nif in interfaces)
                {
                    if (nif.OperationalStatus == OperationalStatus.Up && nif.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                            return true;
                }
            }
            catch(Exception exp)
            {
                //LOg failure to get to the type of network connection
                CoreStaticMembers.ologger.LogException("Failed parsing connection type: " + exp.Message);
            }
            
            return false;
        }

        private string GetWifiSSID()
        {
            WlanClient wClient = new WlanClient();
            foreach (WlanClient.WlanInterface wlanIface in wClient.Interfaces)
            {
                if (wlanIface.CurrentConnection.isState == Wlan.WlanInterfaceState.Connected)
                {
                    Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                    // Decodes SSIDLength bytes as ASCII, so bytes above 0x7F become '?'. Only the
                    // first connected interface counts, and exceptions from the WLAN calls reach
                    // the caller.
                    return new String(System.Text.Encoding.ASCII.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength));
                }
            }

            return string.Empty;
        }

        public bool IsSSIDAllowed()
        {
            Settings.Settings settings = Settings.Settings.GetInstance();
            ConnectionsType oconnectype = new ConnectionsType();
            if (!oconnectype.bIsConnectionTypeAllowed())
            {
                return false;
            }
            //if settings enabled.. then let all ssids
            if (settings._Configurations.AllowAllWifi ||
                string.IsNullOrEmpty(settings._Configurations.WifiSafelist))
            {
                return true;
            }
            
            // if wifi type is not active.. do not compare
            if (!IsWifi())
            {
                return true;
            }

            // compare to list of allowed ssids
            string str = GetWifiSSID();
            if (string.IsNullOrEmpty(str))
            {
                //log failure to get ssid and allow connection anyway
                CoreStaticMembers.ologger.LogError("Failed getting network SSID, allowing connection");
                return true;
            }

            foreach (string ssids in _ssids)
            {
                // Case-insensitive match; empty list entries cannot match because an empty SSID
                // already returned above.
                if (string.Compare(ssids, str, true) == 0)
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("Backup is allowed for SSID: {0}", str));
                    return true;
                }
            }

            CoreStaticMembers.ologger.LogToFile(string.Format("Backup is not allowed for SSID: {0}", str));
            return false;
        }
    }
}
