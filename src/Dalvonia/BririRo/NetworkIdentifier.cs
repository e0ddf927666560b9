/*
 * Identifies the current network by the hardware address of the default IPv4 gateway and keeps,
 * per network, the highest transfer speed seen, saved as XML at the settings path. The constructor
 * loads saved records into a dictionary keyed by MAC string. GetAndUpdateNetworkSpeed then finds
 * the gateway with GetDefaultGateway, resolves its MAC through an ARP request in GetMacAddress,
 * and compares the caller's speed with the stored record. Every change to the dictionary is
 * written back at once by SaveNetworks, while the dictionary's own lock is held.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;

namespace BririRo
{
    class NetworkIdentifier
    {
        /// <summary>
        /// Win32 ARP call. A zero return means success, and the adapter's address is written into
        /// macAddress while macAddressLength is updated in place.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(uint destIP, uint srcIP,
                             byte[] macAddress, ref uint macAddressLength);

        /// <summary>
        /// Returns the 6-byte hardware address for an IPv4 address, or null when the ARP call
        /// returns nonzero or anything throws, so callers only need a null check.
        /// </summary>
        public static byte[] GetMacAddress(IPAddress address)
        {
            byte[] mac = new byte[6];
            try
            {                
                uint macAddrLen = (uint)mac.Length;
                byte[] addr = address.GetAddressBytes();
                uint lilEndianDestIp = ((uint)addr[3] << 24)
                                     + ((uint)addr[2] << 16)
                                     + ((uint)addr[1] << 8)
                                     + ((uint)addr[0]);

                if (SendARP(lilEndianDestIp, 0, mac, ref macAddrLen) != 0)
                {
                    mac = null;
                }
            }
            catch (Exception ex)
            {
                mac = null;
            }

            return mac;
        }

        /// <summary>
        /// Walks adapters in the order the system lists them and returns the first IPv4 gateway of
        /// the first adapter that is up; returns null when there is none. An exception on one
        /// adapter only skips that adapter.
        /// </summary>
        public IPAddress GetDefaultGateway()
        {            
            IPAddress result = null;
            try{
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in adapters)
                {
                    try
                    {
                        if (adapter.OperationalStatus != OperationalStatus.Up)
                        {
                            continue;
                        }
                        GatewayIPAddressInformationCollection addresses = adapter.GetIPProperties().GatewayAddresses;
                        foreach (GatewayIPAddressInformation address in addresses)
                        {
                            if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                continue;
                            }
                            result = address.Address;
                            // The inner break stops at the first IPv4 gateway, and the check below
                            // then ends the adapter loop as well.
                            break;
                        }

                        if (result != null)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }catch(Exception ex){}


            return result;            
        }

        static DateTime LastIPCheck = DateTime.MinValue;
        string _currentAddress = null;
        /// <summary>
        /// Returns the gateway MAC as BitConverter text, hex pairs joined by hyphens such as
        /// "00-1A-2B-3C-4D-5E", or "" when there is no gateway or ARP fails. On success it also
        /// caches the text and stamps LastIPCheck.
        /// </summary>
        private string GetCurrentMAC()
        {            
            IPAddress gatewayIp = GetDefaultGateway();
            if (gatewayIp == null)
            {
                return "";
            }
            byte[] currMacAddr = GetMacAddress(gatewayIp);

            if (currMacAddr == null)
            {
                return "";
            }

            _currentAddress = BitConverter.ToString(currMacAddr);
            LastIPCheck = DateTime.Now;
            
            if (_currentAddress == null)
            {
                return "";
            }
            return _currentAddress.ToString();
        }

        /// <summary>
        /// Network records keyed by gateway MAC text; the same object serves as the lock in
        /// GetAndUpdateNetworkSpeed.
        /// </summary>
        Dictionary<string, NetworkInfo> _networks;
        /// <summary>
        /// Always replaces _networks with an empty dictionary first, so it is non-null even when
        /// the file is missing or cannot be read. When MACs repeat in the file, the first record
        /// wins.
        /// </summary>
        void LoadNetworks()
        {
            Dalvonia.Settings configSettings = Dalvonia.Settings.GetInstance();
            _networks = new Dictionary<string,NetworkInfo>();
            List<NetworkInfo> networks = new List<NetworkInfo>();
            if (!File.Exists(configSettings._DalvoniaPaths.NetworkInfoPath))
            {
                return;
            }
            try
            {
                XmlSerializer si = new XmlSerializer(networks.GetType());
                using (StreamReader sr = new StreamReader(configSettings._DalvoniaPaths.NetworkInfoPath))
                {
                    networks = (List<NetworkInfo>)si.Deserialize(sr);                    
                    foreach (NetworkInfo ni in networks)
                    {
                        if (!_networks.ContainsKey(ni.MAC))
                        {
                            _networks.Add(ni.MAC, ni);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public NetworkIdentifier()
        {            
            LoadNetworks();        
        }

        /// <summary>
        /// Returns the speed to use for the current network. With no MAC it returns the input
        /// unchanged; a new MAC stores the input; otherwise the stored best is kept. For example,
        /// stored 500 with input 300 returns 500, and input 800 raises the record to 800 and
        /// returns it.
        /// </summary>
        public long GetAndUpdateNetworkSpeed(long currentSpeed)
        {            
            string currentMac = GetCurrentMAC();

            if (string.IsNullOrEmpty(currentMac))
            {                
                return currentSpeed;
            }
            
            long actualSpeed = currentSpeed;

            lock (_networks)
            {
                if (!_networks.ContainsKey(currentMac))
                {
                    NetworkInfo newInfo = new NetworkInfo() { LastReset = DateTime.Now, MAC = currentMac, SPDBYTES = currentSpeed };
                    _networks[currentMac] = newInfo;
                    SaveNetworks();                                        
                }
                else
                {
                    NetworkInfo ni = _networks[currentMac];

                    ulong limit = Dalvonia.Settings.GetInstance()._OnlineSettings.GetForcedCapSpeedinBytes();
                    // for unlimited line every week reset the since this line it varies ( wire less, dial up,...)
                    if (((DateTime.Now - ni.LastReset).TotalDays >= 7) && (limit == 0))
                    {                        
                        ni.SPDBYTES = currentSpeed;
                        ni.LastReset = DateTime.Now;                        
                        _networks[ni.MAC] = ni;
                        SaveNetworks();                        
                    }
                    else if (currentSpeed > ni.SPDBYTES)
                    {                        
                        ni.SPDBYTES = currentSpeed;                        
                        _networks[ni.MAC] = ni;                        
                        SaveNetworks();
                    }
                    else
                    {
                        actualSpeed = ni.SPDBYTES;
                    }
                }
            }

            return actualSpeed;
        }

        /// <summary>
        /// Writes every record as one list, overwriting the whole file. Write errors are swallowed,
        /// so the in-memory dictionary can then differ from the file.
        /// </summary>
        private void SaveNetworks()
        {
            Dalvonia.Settings configSettings = Dalvonia.Settings.GetInstance();
            try
            {
                List<NetworkInfo> networks = new List<NetworkInfo>(_networks.Values);
                XmlSerializer si = new XmlSerializer(networks.GetType());
                using (StreamWriter sr = new StreamWriter(configSettings._DalvoniaPaths.NetworkInfoPath))
                {
                    si.Serialize(sr, networks);
                }
            }
            catch (Exception ex)
            {                
            }
        }
    }
}
