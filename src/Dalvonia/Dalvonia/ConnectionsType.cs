/*
 * Keeps a bitmask of network connection kinds, mirrored in three bool fields, and checks the
 * machine's live interfaces against the mask held in the settings singleton. The int constructor
 * splits a stored mask into the bools, and the bool setters set or clear the matching bit.
 * bIsConnectionTypeAllowed returns true on the first live kind that the configured mask permits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Dalvonia
{
    public class ConnectionsType
    {
        private bool bLAN;
        private bool bWiFi;
        private bool b3G;
        private int nConnectionsTypes;

        /// <summary>
        /// Each setter keeps its bool and its bit in step: IsWiFi = true on mask 1 gives 3, and
        /// setting it false gives 1 again.
        /// </summary>
        public bool IsLAN { get { return bLAN; } set { bLAN = value; if (bLAN) nConnectionsTypes |= (int)ConnectionsTypeEnum.LAN; else nConnectionsTypes &= ~(int)ConnectionsTypeEnum.LAN; } }
        public bool IsWiFi { get { return bWiFi; } set { bWiFi = value; if (bWiFi) nConnectionsTypes |= (int)ConnectionsTypeEnum.WiFi; else nConnectionsTypes &= ~(int)ConnectionsTypeEnum.WiFi; } }
        public bool Is3G { get { return b3G; } set { b3G = value; if (b3G) nConnectionsTypes |= (int)ConnectionsTypeEnum.PPPoE_3G; else nConnectionsTypes &= ~(int)ConnectionsTypeEnum.PPPoE_3G; } }
        /// <summary>
        /// Setting the mask directly leaves the three bools unchanged, so IsLAN, IsWiFi and Is3G
        /// can disagree with it afterwards.
        /// </summary>
        public int nConnectionsType { get { return nConnectionsTypes; } set { nConnectionsTypes = value; } }

        /// <summary>
        /// Single-bit flags, so kinds combine with |; a mask of 5 means LAN and PPPoE_3G.
        /// </summary>
        public enum ConnectionsTypeEnum
        {
            LAN = 1 << 0,
            WiFi = 1 << 1,
            PPPoE_3G = 1 << 2,
            Unknown = 1 << 3
        }

        public ConnectionsType()
        {
        }

        /// <summary>
        /// Adds one entry per interface that is up, so duplicates can occur; the result is only
        /// Unknown when nothing matched or enumeration threw.
        /// </summary>
        private List<ConnectionsTypeEnum> GetConnectionType()
        {
            List<ConnectionsTypeEnum> lstConnectionTypes = new List<ConnectionsTypeEnum>();
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface netWorkInterface in interfaces)
                {
                    if (netWorkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        // Order matters: a wireless interface counts as WiFi even if its
                        // description mentions 3g, and the Ppp, code 243 and description tests all
                        // run before the Ethernet test.
                        if (netWorkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            lstConnectionTypes.Add(ConnectionsTypeEnum.WiFi);
                        }
                        else if ((netWorkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp) || (((int)netWorkInterface.NetworkInterfaceType).ToString() == "243") ||
                            (netWorkInterface.Description.ToLower().Contains("hspa")) || (netWorkInterface.Description.ToLower().Contains("3g")) ||
                            (netWorkInterface.Description.ToLower().Contains("hsdpa")) || (netWorkInterface.Description.ToLower().Contains("dongle")))
                        {
                            lstConnectionTypes.Add(ConnectionsTypeEnum.PPPoE_3G);
                        }
                        else if (netWorkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            lstConnectionTypes.Add(ConnectionsTypeEnum.LAN);
                        }
                    }
                }
                if (lstConnectionTypes.Count == 0)
                    lstConnectionTypes.Add(ConnectionsTypeEnum.Unknown);
            }
            catch
            {
                lstConnectionTypes.Add(ConnectionsTypeEnum.Unknown);
            }

            return lstConnectionTypes;
        }

        /// <summary>
        /// Unknown is allowed whatever the configured mask says, so an empty or failed interface
        /// scan never blocks; an empty configured mask with only LAN and WiFi up returns false.
        /// </summary>
        public bool bIsConnectionTypeAllowed()
        {
            Settings settings = Settings.GetInstance();
            List<ConnectionsTypeEnum> lstConnectionTypes = GetConnectionType();
            ConnectionsType conTypes = new ConnectionsType(settings._Configurations.AllowedConnectionsTypes);

            foreach (ConnectionsTypeEnum conType in lstConnectionTypes)
            {
                if ((conTypes.Is3G) && (conType == ConnectionsTypeEnum.PPPoE_3G))
                    return true;
                else if ((conTypes.IsLAN) && (conType == ConnectionsTypeEnum.LAN))
                    return true;
                else if ((conTypes.IsWiFi) && (conType == ConnectionsTypeEnum.WiFi))
                    return true;
                else if (conType == ConnectionsTypeEnum.Unknown)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only ORs the bit in; the bool fields are not touched.
        /// </summary>
        public void vAddConnectionType(ConnectionsTypeEnum connectionsType)
        {
            this.nConnectionsTypes |= (int)connectionsType;
        }

        public ConnectionsType(int nConnectionsType)
        {
            nConnectionsTypes = nConnectionsType;
            // Convert.ToBoolean on an int is true for any non-zero value, so mask 6 gives bWiFi
            // and b3G true and bLAN false.
            bLAN = Convert.ToBoolean(nConnectionsType & (int)ConnectionsTypeEnum.LAN);
            bWiFi = Convert.ToBoolean(nConnectionsType & (int)ConnectionsTypeEnum.WiFi);
            b3G = Convert.ToBoolean(nConnectionsType & (int)ConnectionsTypeEnum.PPPoE_3G);
        }

    }
}
