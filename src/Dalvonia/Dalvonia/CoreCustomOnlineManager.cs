using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;
using Dalvonia.DataXMlHandler;
using System.Security.Cryptography;

namespace Dalvonia
{
    internal class IsMachineAlive : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath { get; set; }

        private OnlineHandlerActionProgress OnlineHandlerActionProgressEvent_;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent
        {
            add
            {
                OnlineHandlerActionProgress d = OnlineHandlerActionProgressEvent_;
                ; OnlineHandlerActionProgress a;
                do
                {
                    a = d;
                    OnlineHandlerActionProgress combined = (OnlineHandlerActionProgress)Delegate.Combine(a, value);
                    d = System.Threading.Interlocked.CompareExchange
                        (ref OnlineHandlerActionProgressEvent_, combined, a);
                }
                while (d != a);
            }
            remove
            {
                OnlineHandlerActionProgress d = OnlineHandlerActionProgressEvent_;
                ; OnlineHandlerActionProgress a;
                do
                {
                    a = d;
                    OnlineHandlerActionProgress removed = (OnlineHandlerActionProgress)Delegate.Remove(a, value);
                    d = System.Threading.Interlocked.CompareExchange
                        (ref OnlineHandlerActionProgressEvent_, removed, a);
                }
                while (d != a);
            }
        }

        private OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent_;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent
        {
            add
            {
                OnlineHandlerActionComplete d = OnlineHandlerActionCompleteEvent_;
                ; OnlineHandlerActionComplete a;
                do
                {
                    a = d;
                    OnlineHandlerActionComplete combined = (OnlineHandlerActionComplete)Delegate.Combine
                        (a, value);
                    d = System.Threading.Interlocked.CompareExchange
                        (ref OnlineHandlerActionCompleteEvent_, combined, a);
                }
                while (d != a);
            }
            remove
            {
                OnlineHandlerActionComplete d = OnlineHandlerActionCompleteEvent_;
                ; OnlineHandlerActionComplete a;
                do
                {
                    a = d;
                    OnlineHandlerActionComplete removed = (OnlineHandlerActionComplete)Delegate.Remove
                        (a, value);
                    d = System.Threading.Interlocked.CompareExchange
                        (ref OnlineHandlerActionCompleteEvent_, removed, a);
                }
                while (d != a);
            }
        }

        private OnlineHandlerError OnlineHandlerErrorEvent_;
        public override event OnlineHandlerError OnlineHandlerErrorEvent
        {
            add
            {
                OnlineHandlerError d = OnlineHandlerErrorEvent_;
                ; OnlineHandlerError a;
                do
                {
                    a = d;
                    OnlineHandlerError combined = (OnlineHandlerError)Delegate.Combine(a, value);
                    d = System.Threading.Interlocked.CompareExchange
                        (ref OnlineHandlerErrorEvent_, combined, a);
                }
                while (d != a);
            }
            remove
            {
                OnlineHandlerError d = OnlineHandlerErrorEvent_;
                ; OnlineHandlerError a;
                do
                {
                    a = d;
                    OnlineHandlerError removed = (OnlineHandlerError)Delegate.Remove(a, value);
                    d = System.Threading.Interlocked.CompareExchange
                        (ref OnlineHandlerErrorEvent_, removed, a);
                }
                while (d != a);
            }
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false,false),
                xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: " + errorCode
                + " " + errorMessage);
            OnlineHandlerErrorEvent_(errorCode, errorMessage);
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent_(sMetaActionResult);
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xElemOnlineApi = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement xClientElem = xDoc.CreateElement("ClientXml");

                StringBuilder sbBuffer = new StringBuilder();
                Settings appSettings = Settings.GetInstance();
                FileVersionInfo mainExecInfo = FileVersionInfo.GetVersionInfo(appSettings._DalvoniaPaths.RootDirectory 
                    + Settings.GetInstance().MainExecName);

                sbBuffer.Append("<Root><Settings>");
                sbBuffer.Append("<Action>IsMachineAlive</Action>");
                sbBuffer.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbBuffer.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbBuffer.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");             
                sbBuffer.Append("</Settings></Root>");

                xClientElem.InnerXml = sbBuffer.ToString();
                xElemOnlineApi.AppendChild(xClientElem);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("IsMachineAlive --- sCreateGetUserInfoActionXML Exception ::: "
                    + e.Message, JalteTra.LogActionStatus.error, JalteTra.LogActionType.Read);
            }
            return xDoc;
        }
    }

    internal class Signup : OnlineHandlerBase
    {
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent +=
                        new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred +=
                       new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false,false),
                xDocCreateActivateActionXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        private string GetPWHash(string password)
        {
            string sHash = string.Empty;
            string sByteHex = string.Empty;
            byte[] hashBytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(password));
            foreach (byte b in hashBytes)
            {
                sByteHex = b.ToString("X");
                sHash = sHash + (sByteHex.Length == 1 ? "0" : "") + sByteHex;
            }
            return sHash;
        }

        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                String sGuid = Guid.NewGuid().ToString();
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                Settings appSettings = Settings.GetInstance();
                FileVersionInfo mainExecInfo = FileVersionInfo.GetVersionInfo(appSettings._DalvoniaPaths.RootDirectory 
                    + Settings.GetInstance().MainExecName);
                XmlElement xElemOnlineApi = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement xClientElem = xDoc.CreateElement("ClientXml");

                StringBuilder sbBuffer = new StringBuilder();

                String resellerID = Settings.GetInstance()._brandingVars.ResellerID;
                int zz_OffsetMinutes = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                sbBuffer.Append("<Root><Settings>");
                sbBuffer.Append("<Action>SignupAndActivate</Action>");
                sbBuffer.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbBuffer.Append("<Email><![CDATA[" + oMachineInfo.AccountEmail + "]]></Email>");
                sbBuffer.Append("<Password><![CDATA[" + oMachineInfo.AccountPassWord + "]]></Password>");
                sbBuffer.Append("<Name><![CDATA[" + oMachineInfo.FullName + "]]></Name>");
                sbBuffer.Append("<IsReseller><![CDATA[" + !String.IsNullOrEmpty(resellerID) + "]]></IsReseller>");
                sbBuffer.Append("<ResellerID><![CDATA[" + resellerID + "]]></ResellerID>");
                sbBuffer.Append("<TimeZone><![CDATA[" + zz_OffsetMinutes.ToString() + "]]></TimeZone>");
                sbBuffer.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");
                sbBuffer.Append("<BuildNumber><![CDATA[" + mainExecInfo.FileVersion.ToString() + "]]></BuildNumber>");
                sbBuffer.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                sbBuffer.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                sbBuffer.Append("<Flags>0</Flags>");
                      
                    sbBuffer.Append("<IsServer><![CDATA[" + (appSettings.IsServerMode() ? "1" : "0")  + "]]></IsServer>");
                
                if (Platform.IsMacRunning())
                {
                    sbBuffer.Append("<IsMac>" + "Mac" + "</IsMac>");
                    sbBuffer.Append("<DesktopPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbBuffer.Append("<DocumentsPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbBuffer.Append("<PicturesPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    sbBuffer.Append("<VideosPath><![CDATA["
                        + Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName, "Videos") + "]]></VideosPath>");
                    sbBuffer.Append("<MusicPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    sbBuffer.Append("<ProgramDataPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbBuffer.Append("<ProgramFilesX86Path><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbBuffer.Append("<ProgramFilesX64Path><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbBuffer.Append("<WindowsPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    sbBuffer.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    sbBuffer.Append("<WinVersion><![CDATA[" + this.vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    sbBuffer.Append("<ComputerType><![CDATA[" + this.nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    sbBuffer.Append("<DesktopPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbBuffer.Append("<DocumentsPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbBuffer.Append("<PicturesPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");

                    String sVideosPath = String.Empty;
                    try
                    {
                        const int nFolder = 14;
                        StringBuilder path = new StringBuilder(259);
                        Settings.SHGetFolderPath(IntPtr.Zero, nFolder, IntPtr.Zero,
                                                 0u, path);
                        sVideosPath = path.ToString();
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }
                    sbBuffer.Append("<VideosPath><![CDATA["
                        + sVideosPath + "]]></VideosPath>");
                    
                    sbBuffer.Append("<MusicPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    sbBuffer.Append("<ProgramDataPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbBuffer.Append("<ProgramFilesX86Path><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbBuffer.Append("<ProgramFilesX64Path><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbBuffer.Append("<WindowsPath><![CDATA["
                        + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    
                    String allUserPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_MUSIC);

                    try
                    {
                        if (Directory.Exists(allUserPath))
                        {
                            sbBuffer.Append("<PublicMusicPath><![CDATA[" + allUserPath + "]]></PublicMusicPath>");
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public music path: " + allUserPath, ex);
                    }
                    allUserPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_PICTURES);

                    try
                    {
                        if (Directory.Exists(allUserPath))
                        {
                            sbBuffer.Append("<PublicPicturesPath><![CDATA[" + allUserPath + "]]></PublicPicturesPath>");
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + allUserPath, ex);
                    }
                    allUserPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_VIDEO);

                    try
                    {
                        if (Directory.Exists(allUserPath))
                        {
                            sbBuffer.Append("<PublicVideosPath><![CDATA[" + allUserPath + "]]></PublicVideosPath>");
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public videos path: " + allUserPath, ex);
                    }

                    var userprofilepath = Platform.GetUserProfilePath();
                    sbBuffer.Append("<UserProfilePath><![CDATA[" + userprofilepath + "]]></UserProfilePath>");

                    sbBuffer.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    try
                    {
                        sbBuffer.Append("<WinVersion><![CDATA[" + this.vEncodeTo64(LanreNor.OSInfo.Name 
                            + " (" + LanreNor.OSInfo.Edition + ") " + LanreNor.OSInfo.Bits.ToString()
                            + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        sbBuffer.Append("<WinVersion></WinVersion>");
                    }

                    sbBuffer.Append("<ComputerType><![CDATA[" + this.nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }

                sbBuffer.Append("</Settings></Root>");

                xClientElem.InnerXml = sbBuffer.ToString();
                xElemOnlineApi.AppendChild(xClientElem);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: "
                    + e.Message, JalteTra.LogActionStatus.error, JalteTra.LogActionType.Read);
            }
            return xDoc;
        }

        public override bool bCheckStatus(String sLockFilePath)
        {
            if (!File.Exists(sLockFilePath))
            {
                return true;
            }
            return false;
        }

        private int nGetMachineTypeLaptoporDesktop()
        {
            int nType = 0;

            return nType;
        }

        private string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes
                  = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue
                  = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;

        }

        private string GetMacAddress()
        {
            string sMacAddress = string.Empty;
            try
            {
                // get all the network interfaces
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                // find the first Ethernet interface which is UP
                foreach (NetworkInterface adapter in nics)
                {
                    if ((adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                        adapter.OperationalStatus == OperationalStatus.Up) ||
                        (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                        adapter.OperationalStatus == OperationalStatus.Up))
                    {
                        sMacAddress = ConvertToMAC(adapter.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception)
            {
                sMacAddress = "";
            }
            return sMacAddress;
        }

        private string ConvertToMAC(PhysicalAddress address)
        {
            string macAddress = string.Empty;
            if (address != null)
            {
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    macAddress += bytes[i].ToString("X2");
                    if (i != bytes.Length - 1)
                    {
                        macAddress += "-";
                    }
                }
            }
            else
            {
                macAddress = "Not Available";
            }
            return macAddress;
        }

        private string GetIPAddress()
        {
            string ipAddress = string.Empty;
            try
            {
                IPAddress[] hostIPs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

                foreach (IPAddress item in hostIPs)
                {
                    if (item.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = item.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                ipAddress = "";
            }
            return ipAddress;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;
    }

}
