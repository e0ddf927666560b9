using System;
using System.Text;
using System.IO;
using LanreNor;
using Dalvonia.DataXMlHandler;
using System.Xml;
using System.Diagnostics;
using System.Net;
using Dalvonia;
using Dalvonia.CommonTypes;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dalvonia
{
    public class MigrateMachine : OnlineHandlerBase
    {
        #region Events
       
        private event OnlineHandlerActionProgress m_OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent
        {
            add { m_OnlineHandlerActionProgressEvent += value; }
            remove { m_OnlineHandlerActionProgressEvent -= value; }
        }

        private event OnlineHandlerActionComplete m_OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent
        {
            add { m_OnlineHandlerActionCompleteEvent += value; }
            remove { m_OnlineHandlerActionCompleteEvent -= value; }
        }

        private event OnlineHandlerError m_OnlineHandlerErrorEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent
        {
            add { m_OnlineHandlerErrorEvent += value; }
            remove { m_OnlineHandlerErrorEvent -= value; }
        }
        #endregion Events

        #region Variables
        public string OldMachineGUID { set; get; }
        #endregion Variables

        #region Public Functions
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false),
                       xDocCreateActivateActionXML(oMachineInfo)}, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            m_OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            m_OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        public override bool bCheckStatus(string sLockFilePath)
        {
            if (!File.Exists(sLockFilePath))
                return true;
            return false;
        }
        #endregion Public Functions

        #region Utils
        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocMetaAction = null;
            try
            {
                if (string.IsNullOrEmpty(OldMachineGUID))
                    throw new Exception("New Machine GUID is null or not specified\nA new GUID must be specified before calling the MigrateMachine API");

                xDocMetaAction = xmlDocBuildActionHeader("MetaFunction", 1, "");

                Settings oSettings = Settings.GetInstance();
                FileVersionInfo vInfo = FileVersionInfo.GetVersionInfo(oSettings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);
                XmlElement xElementAction = (XmlElement)xDocMetaAction.SelectSingleNode("OnlineApi/Action");

                XmlElement xMachineInfoElement = xDocMetaAction.CreateElement("ClientXml");
                StringBuilder sbActivateSetting = new StringBuilder();
                sbActivateSetting.Append("<Root><Settings>");
                sbActivateSetting.Append("<Action>MigrateMachine</Action>");
                sbActivateSetting.Append("<GUID><![CDATA[" + OldMachineGUID + "]]></GUID>");
                sbActivateSetting.Append("<NewGUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></NewGUID>");
                sbActivateSetting.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbActivateSetting.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbActivateSetting.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");

                sbActivateSetting.Append("<BuildNumber><![CDATA[" + vInfo.FileVersion.ToString() + "]]></BuildNumber>");
                sbActivateSetting.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                sbActivateSetting.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                sbActivateSetting.Append("<Flags>0</Flags>");
                sbActivateSetting.Append("<IsServer><![CDATA[" + (oSettings.IsServerMode() ? ("1") : ("0")) + "]]></IsServer>");

                if (Platform.IsMacRunning())
                {
                    sbActivateSetting.Append("<IsMac>Mac</IsMac>");
                    sbActivateSetting.Append("<DesktopPath><![CDATA[" + System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbActivateSetting.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbActivateSetting.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    sbActivateSetting.Append("<VideosPath><![CDATA[" + Path.Combine(new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).Parent.FullName, "Videos") + "]]></VideosPath>");
                    sbActivateSetting.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    sbActivateSetting.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbActivateSetting.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbActivateSetting.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbActivateSetting.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    sbActivateSetting.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    sbActivateSetting.Append("<WinVersion><![CDATA[" + vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    sbActivateSetting.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    sbActivateSetting.Append("<DesktopPath><![CDATA[" + System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbActivateSetting.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbActivateSetting.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    String sVideo = String.Empty;
                    try {
                        StringBuilder sb = new StringBuilder(259);
                        int nFolder = XmlProfileDataSource.CSIDL_VIDS;
                        Settings.SHGetFolderPath(IntPtr.Zero, nFolder, IntPtr.Zero, 0, sb);
                        sVideo = sb.ToString();
                    } catch (Exception) { }
                    sbActivateSetting.Append("<VideosPath><![CDATA[" + sVideo + "]]></VideosPath>");
                    sbActivateSetting.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    sbActivateSetting.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbActivateSetting.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbActivateSetting.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbActivateSetting.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    string sPublicMusic = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_MUSIC);
                    try
                    {
                        if (Directory.Exists(sPublicMusic))
                            sbActivateSetting.Append("<PublicMusicPath><![CDATA[" + sPublicMusic + "]]></PublicMusicPath>");
                    }
                    catch (Exception ex) { CoreStaticMembers.ologger.LogException("Invalid public music path: " + sPublicMusic, ex); }

                    string sPublicPicture = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_PICTURES);
                    try
                    {
                        if (Directory.Exists(sPublicPicture))
                            sbActivateSetting.Append("<PublicPicturesPath><![CDATA[" + sPublicPicture + "]]></PublicPicturesPath>");
                    }
                    catch (Exception ex) { CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + sPublicPicture, ex); }

                    string sPublicVideo = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_VIDEO);
                    try
                    {
                        if (Directory.Exists(sPublicVideo))
                            sbActivateSetting.Append("<PublicVideosPath><![CDATA[" + sPublicVideo + "]]></PublicVideosPath>");
                    }
                    catch (Exception ex) { CoreStaticMembers.ologger.LogException("Invalid public videos path: " + sPublicVideo, ex); }

                    sbActivateSetting.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");
                    sbActivateSetting.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    try
                    {
                        sbActivateSetting.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " (" +
                            OSInfo.Edition + ") " + OSInfo.Bits.ToString() + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        sbActivateSetting.Append("<WinVersion></WinVersion>");
                    }
                    sbActivateSetting.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }

                sbActivateSetting.Append("</Settings></Root>");

                xMachineInfoElement.InnerXml = sbActivateSetting.ToString();
                xElementAction.AppendChild(xMachineInfoElement);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.NETWORK_REQ);
                throw;
            }
            return xDocMetaAction;
        }

        /// <summary>
        /// Get Type of Machine: Is it laptop or desktop
        /// 0 == Desktop
        /// 1 == Laptop
        /// 2 == Portable
        /// 3 == Tablet
        /// </summary>
        /// <returns></returns>
        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        private string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        private string GetMacAddress()
        {
            string sMacAddress = string.Empty;
            try
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in adapters)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet && adapter.OperationalStatus == OperationalStatus.Up ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && adapter.OperationalStatus == OperationalStatus.Up)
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
            string sMacAddress = string.Empty;
            if (address != null)
            {
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    sMacAddress += bytes[i].ToString("X2");
                    if (i != bytes.Length - 1)
                    {
                        sMacAddress += "-";
                    }
                }
            }
            else
            {
                sMacAddress = "Not Available";
            }

            return sMacAddress;
        }

        private string GetIPAddress()
        {
            string sIPAddress = string.Empty;
            try
            {
                IPAddress[] ipa = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                foreach (IPAddress ip in ipa)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        sIPAddress = ip.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                sIPAddress = "";
            }
            return sIPAddress;
        }
        #endregion Utils
    }
}
