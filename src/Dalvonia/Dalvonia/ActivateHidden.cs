using System;
using System.Diagnostics;
using System.Text;
using LanreNor;
using System.Xml;
using Dalvonia.CommonTypes;
using System.Net;
using System.IO;
using System.Net.Sockets;

namespace Dalvonia
{
    class Activate : OnlineHandlerBase
    {
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            oBririRo.vPrepareActions(new[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateActivateActionXML(oMachineInfo), }, true);
        }

        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }
        
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent.Invoke(errorCode,errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent.Invoke(sMetaActionResult);
        }

        public override bool bCheckStatus(string sLockFilePath)
        {
            if (!System.IO.File.Exists(sLockFilePath))
                return true;
            else
                return false;
        }



        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdocRoot = null; ;

            StringBuilder sbClientDataXML = new StringBuilder();

            try
            {
                string sClientFileName = Guid.NewGuid().ToString();

                xdocRoot = xmlDocBuildActionHeader("MetaFunction", 1, "");
                
                Settings currentSettings = Settings.GetInstance();

                // add biuld number 
                FileVersionInfo fileBuildNo = FileVersionInfo.GetVersionInfo(currentSettings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                XmlElement elePolicieRoot = (XmlElement)xdocRoot.SelectSingleNode("OnlineApi/Action");

                XmlElement eleClientData = xdocRoot.CreateElement("ClientXml");

                sbClientDataXML.Append("<Root><Settings>");
                
                sbClientDataXML.Append("<Action>Activate</Action>");

                sbClientDataXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                sbClientDataXML.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");

                if (Settings.GetInstance().IsServerMode())
                {
                    sbClientDataXML.Append("<ActivationCode><![CDATA[" + oMachineInfo.ActivationCode + "]]></ActivationCode>");
                }


                sbClientDataXML.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");

                sbClientDataXML.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");

                sbClientDataXML.Append("<BuildNumber><![CDATA[" + fileBuildNo.FileVersion.ToString() + "]]></BuildNumber>");

                sbClientDataXML.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");

                sbClientDataXML.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
              
                sbClientDataXML.Append("<Flags>0</Flags>");

                sbClientDataXML.Append("<IsServer><![CDATA[" + (Settings.GetInstance().IsServerMode() ? "1" : "0") + "]]></IsServer>");

                if (Platform.IsMacRunning())
                {
                    #region Mac

                    sbClientDataXML.Append("<IsMac>Mac</IsMac>");

                    string sDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    sbClientDataXML.Append("<DesktopPath><![CDATA[" + sDesktopPath + "]]></DesktopPath>");

                    string sDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    sbClientDataXML.Append("<DocumentsPath><![CDATA[" + sDocumentsPath + "]]></DocumentsPath>");

                    string sPicturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    sbClientDataXML.Append("<PicturesPath><![CDATA[" + sPicturesPath + "]]></PicturesPath>");

                    string sVideosPath = System.IO.Path.Combine(System.IO.Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName, "Videos");
                    sbClientDataXML.Append("<VideosPath><![CDATA[" + sVideosPath + "]]></VideosPath>");

                    string sMusicPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                    sbClientDataXML.Append("<MusicPath><![CDATA[" + sMusicPath + "]]></MusicPath>");

                    string sAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    sbClientDataXML.Append("<ProgramDataPath><![CDATA[" + sAppDataPath + "]]></ProgramDataPath>");

                    string sProgramFilesX86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    sbClientDataXML.Append("<ProgramFilesX86Path><![CDATA[" + sProgramFilesX86Path + "]]></ProgramFilesX86Path>");

                    String sProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    sbClientDataXML.Append("<ProgramFilesX64Path><![CDATA[" + sProgramFilesPath + "]]></ProgramFilesX64Path>");

                    string sWindowspath = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    sbClientDataXML.Append("<WindowsPath><![CDATA[" + sWindowspath + "]]></WindowsPath>");

                    sbClientDataXML.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");

                    sbClientDataXML.Append("<WinVersion><![CDATA[" + vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");

                    sbClientDataXML.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");

                    #endregion
                }
                else
                {
                    #region Windows

                    string sDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    sbClientDataXML.Append("<DesktopPath><![CDATA[" + sDesktopPath + "]]></DesktopPath>");

                    string sDocumentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    sbClientDataXML.Append("<DocumentsPath><![CDATA[" + sDocumentPath + "]]></DocumentsPath>");

                    string sPicturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    sbClientDataXML.Append("<PicturesPath><![CDATA[" + sPicturesPath + "]]></PicturesPath>");

                    //Vista and above all have video folder with CLSID {18989B1D-99B5-455B-841C-AB7C74E4DDFC}. Below that old version only has this path in the share folder 'Public\Videos'
                    string sVideosPath = string.Empty;
                    try
                    {
                        StringBuilder path = new StringBuilder(259);
                        const Int32 CSIDL_MYVIDEO = 0x000e;
                        
                        Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_MYVIDEO, IntPtr.Zero, 0, path);
                        sVideosPath = path.ToString();
                    }
                    catch (Exception ex) { }

                    sbClientDataXML.Append("<VideosPath><![CDATA[" + sVideosPath + "]]></VideosPath>");

                    string sMusicPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                    sbClientDataXML.Append("<MusicPath><![CDATA[" + sMusicPath + "]]></MusicPath>");

                    string sProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    sbClientDataXML.Append("<ProgramDataPath><![CDATA[" + sProgramDataPath + "]]></ProgramDataPath>");

                    string sProgramFilesX86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    sbClientDataXML.Append("<ProgramFilesX86Path><![CDATA[" + sProgramFilesX86Path + "]]></ProgramFilesX86Path>");

                    String sProgramFilesX64Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    sbClientDataXML.Append("<ProgramFilesX64Path><![CDATA[" + sProgramFilesX64Path + "]]></ProgramFilesX64Path>");

                    string sWindowspath = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    sbClientDataXML.Append("<WindowsPath><![CDATA[" + sWindowspath + "]]></WindowsPath>");
                                        
                    //-------------------------public music path-----------------------------
                    string sPublicMusicPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_MUSIC);
                    try
                    {
                        if (System.IO.Directory.Exists(sPublicMusicPath))
                            sbClientDataXML.Append("<PublicMusicPath><![CDATA[" + sPublicMusicPath + "]]></PublicMusicPath>");
                    }
                    catch (System.Exception ex) 
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public music path: " + sPublicMusicPath, ex);
                    }
                    //-------------------------public picture path-----------------------------
                    string sPublicPicturesPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_PICTURES);
                    try
                    {
                        if (System.IO.Directory.Exists(sPublicPicturesPath))
                            sbClientDataXML.Append("<PublicPicturesPath><![CDATA[" + sPublicPicturesPath + "]]></PublicPicturesPath>");
                    }
                    catch (System.Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + sPublicPicturesPath, ex);
                    }
                    //-------------------------public video path-----------------------------
                    string sPublicVideosPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_VIDEO);
                    try
                    {
                        if (System.IO.Directory.Exists(sPublicVideosPath))
                            sbClientDataXML.Append("<PublicVideosPath><![CDATA[" + sPublicVideosPath + "]]></PublicVideosPath>");
                    }
                    catch (System.Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public videos path: " + sPublicVideosPath, ex);
                    }

                    sbClientDataXML.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");

                    sbClientDataXML.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");

                    try
                    {
                        sbClientDataXML.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " (" + OSInfo.Edition + ") " + OSInfo.Bits + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        sbClientDataXML.Append("<WinVersion></WinVersion>");
                    }

                    sbClientDataXML.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");

                    #endregion
                }

                sbClientDataXML.Append("</Settings></Root>");

                eleClientData.InnerXml = sbClientDataXML.ToString();
                
                elePolicieRoot.AppendChild(eleClientData);

                
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Activate --- sCreateActivateActionXML Exception ::: ", ex);
                string sXmlSoFar = System.Text.RegularExpressions.Regex.Replace(sbClientDataXML.ToString(), "<(AccountPassWord|ActivationCode)>.*?</\\1>", "<$1>***</$1>", System.Text.RegularExpressions.RegexOptions.Singleline);
                CoreStaticMembers.ologger.LogException("Xml so far: " + sXmlSoFar);
            }

            return xdocRoot;
        }

        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        private string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.ASCIIEncoding.UTF8.GetBytes(toEncode);
            string returnValue = Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        private string GetMacAddress()
        {
            string sMacAddress = string.Empty;

            try
            {
                System.Net.NetworkInformation.NetworkInterface[] oAllNetworkDevices = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (System.Net.NetworkInformation.NetworkInterface adapter in oAllNetworkDevices)
                {
                    if (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet && adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        || adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 && adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        )
                    {
                        sMacAddress = ConvertToMAC(adapter.GetPhysicalAddress());

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                sMacAddress = "";
            }

            return sMacAddress;
        }

        private string ConvertToMAC(System.Net.NetworkInformation.PhysicalAddress address)
        {
            string sPhysicalAddress = string.Empty;

            if (address != null)
            {
                byte[] saPhysicalAddress = address.GetAddressBytes();

                for (int i = 0; i < saPhysicalAddress.Length; i++)
                {
                    sPhysicalAddress += saPhysicalAddress[i].ToString("X2");
                    if (i != saPhysicalAddress.Length - 1)
                        sPhysicalAddress += "-";
                }
            }
            else
                sPhysicalAddress = "Not Available";

            return sPhysicalAddress;
        }

        private string GetIPAddress()
        {
            string sIPAddress = string.Empty;

            try
            {
                IPAddress[] oIPAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                foreach (IPAddress address in oIPAddress)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        sIPAddress = address.ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                sIPAddress = "";
            }

            return sIPAddress;
        }
    }
}
