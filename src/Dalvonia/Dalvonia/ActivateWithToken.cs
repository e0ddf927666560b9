/*
 * Builds and sends a token-based sign-up-and-activate request for this machine. Callers first
 * supply a settings object through SetSettings, and a token, policy name and two limits through
 * SetParams, then call vSendOnlineHandlerRequest. That method subscribes to oBririRo's completion
 * and error events and hands it two XML documents: a settings document, then the action document
 * from xDocCreateActivateActionXML. The action document carries the account credentials, the
 * stored parameters, the build number, a MAC address, an IPv4 address and folder paths gathered
 * separately for Mac and non-Mac systems. Results and errors from oBririRo are forwarded unchanged
 * through this handler's own events.
 */
using System;
using System.Xml;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Linq;

using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;

namespace Dalvonia
{
    //call flags == 0;
    internal class ActivateWithToken : OnlineHandlerBase
    {
        /// <summary>
        /// Given to xDocCreateSettingsXMLforOMCall when the request is sent; it stays null unless
        /// SetSettings runs first.
        /// </summary>
        private Settings thisSettings;
        /// <summary>
        /// Token, policy name and both limits go verbatim into the ClientXml payload; if SetParams
        /// has not run, the strings are appended as empty text and the limits go out as 0.
        /// </summary>
        private String _token;
        private String _policyName;
        private UInt64 _instantLimit;
        private UInt64 _coldLimit;

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        /// <summary>
        /// The complete and error events are raised from the oBririRo handlers below, passing the
        /// result string or the error code and message straight through.
        /// </summary>
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Send actual request
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //register events
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // Both handlers are attached before vPrepareActions runs, so they are in place
            // whenever oBririRo reports on this request; the settings document is placed ahead of
            // the action document in the array passed below.
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            //build xdoc xml object
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                                                              xDocCreateActivateActionXML(oMachineInfo) 
                                                            }, true);
        }

        /// <summary>
        /// Stores the settings used for the settings XML; it must be called before
        /// vSendOnlineHandlerRequest to have any effect on the request.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Each value ends up in its own CDATA element, with the limits formatted by
        /// UInt64.ToString, so an instantLimit of 500 becomes
        /// &lt;InstantLimit&gt;&lt;![CDATA[500]]&gt;&lt;/InstantLimit&gt;.
        /// </summary>
        public void SetParams(String token, String policyName, UInt64 instantLimit, UInt64 coldLimit)
        {
            _token = token;
            _policyName = policyName;
            _instantLimit = instantLimit;
            _coldLimit = coldLimit;
        }

        #region Event Handlers

        //Invoked when error occures during meta function (meta function is sending response workflow to server and back to client)
        //this event handler is added to client when the request is being sent
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Forwards oBririRo's error code and message to this handler's subscribers unchanged.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        //Invoked as the response from the Api server is received.
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Passes the raw server result string to subscribers; no parsing happens here.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// Returns true when no file exists at sLockFilePath and false when one does; the file is
        /// only checked for, never read or created.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            // Check if Lockfile exist
            if (!File.Exists(sLockFilePath))
            {
                // Blank account
                return true;
            }
            else // File exist
                return false;
        }
        #endregion

        #region XML Building Prepare
        /// <summary>
        /// xDocCreateActivateActionXML
        /// Creates xml to be sent to the online api
        /// </summary>
        /// <returns></returns>
        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            // Stays null if the header build throws, so callers can receive null; if a later step
            // throws, the header document comes back without a ClientXml element.
            XmlDocument xDoc = null;
            // Declared outside the try so the catch block can log how far the payload got.
            StringBuilder xClientXml = new StringBuilder();
            try
            {
                String actionGuid = Guid.NewGuid().ToString();
                // The header is expected to hold an OnlineApi/Action node, which the next lines
                // look up and append ClientXml to; if it is absent, AppendChild fails and the
                // catch block logs it.
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                Settings cSettings = Settings.GetInstance();
                // The build number comes from the file version of the main executable, whose path
                // is RootDirectory and MainExecName joined by plain concatenation with no
                // separator added.
                FileVersionInfo oFileVersionInfo = FileVersionInfo.GetVersionInfo(cSettings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);
                XmlElement elementAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                //prepare client xml
                XmlElement xmlElementClientXml = xDoc.CreateElement("ClientXml");

                // The payload is assembled as text and parsed later through InnerXml; values are
                // wrapped in CDATA so characters such as < or & in emails, passwords or paths do
                // not break that parse.
                xClientXml.Append("<Root><Settings>");
                xClientXml.Append("<Action>SignupAndActivateByToken</Action>");
                xClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                xClientXml.Append("<Email><![CDATA[" + oMachineInfo.AccountEmail + "]]></Email>");
                xClientXml.Append("<Password><![CDATA[" + oMachineInfo.AccountPassWord + "]]></Password>");
                xClientXml.Append("<AccountToken><![CDATA[" + _token + "]]></AccountToken>");
                xClientXml.Append("<PolicyName><![CDATA[" + _policyName + "]]></PolicyName>");
                xClientXml.Append("<InstantLimit><![CDATA[" + _instantLimit.ToString() + "]]></InstantLimit>");
                xClientXml.Append("<ColdLimit><![CDATA[" + _coldLimit.ToString() + "]]></ColdLimit>");
                xClientXml.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");
                xClientXml.Append("<BuildNumber><![CDATA[" + oFileVersionInfo.FileVersion.ToString() + "]]></BuildNumber>");
                // Empty text if no Ethernet or Wi-Fi adapter is up or the lookup fails; see
                // GetMacAddress.
                xClientXml.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                // The Proxy element carries the first IPv4 address of the host, or empty text.
                xClientXml.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                xClientXml.Append("<Flags>0</Flags>");
                xClientXml.Append("<IsServer><![CDATA[" + (cSettings.IsServerMode() ? "1" : "0") + "]]></IsServer>");

                // On Mac, paths come from Environment.GetFolderPath alone and the OS version from
                // Environment.OSVersion; the other branch adds a shell lookup, public folders and
                // the user profile path.
                if (Platform.IsMacRunning())
                {
                    xClientXml.Append("<IsMac>Mac</IsMac>");

                    xClientXml.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    xClientXml.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    xClientXml.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // The Videos path is formed as a Videos folder inside the parent of the
                    // Personal folder rather than through a special-folder lookup.
                    xClientXml.Append("<VideosPath><![CDATA[" + System.IO.Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).FullName, "Videos") + "]]></VideosPath>");
                    xClientXml.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    xClientXml.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    xClientXml.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    xClientXml.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    xClientXml.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");
                    xClientXml.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                    // The OS version string is sent Base64-encoded through vEncodeTo64.
                    xClientXml.Append("<WinVersion><![CDATA[" + vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    xClientXml.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    xClientXml.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    xClientXml.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    xClientXml.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");

                    // Starts empty so a failed shell lookup still yields an empty VideosPath
                    // element instead of aborting the whole payload.
                    String sVideosPath = string.Empty;
                    try
                    {
                        // SHGetFolderPath fills this 259-character buffer with the CSIDL_VIDS
                        // folder; its return value is not checked, so an unfilled buffer sends
                        // empty text.
                        StringBuilder pszPath = new StringBuilder(259);
                        int myVideosKind = XmlProfileDataSource.CSIDL_VIDS;
                        Settings.SHGetFolderPath(IntPtr.Zero, myVideosKind, IntPtr.Zero, 0, pszPath);
                        sVideosPath = pszPath.ToString();
                    }
                    catch (Exception exVideosPath)
                    {

                    }
                    xClientXml.Append("<VideosPath><![CDATA[" + sVideosPath + "]]></VideosPath>");

                    xClientXml.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    xClientXml.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    xClientXml.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    xClientXml.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    xClientXml.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    //Public folders
                    String pubPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_MUSIC);
                    try
                    {
                        // A public folder is added only when Directory.Exists confirms it, so a
                        // missing folder omits the element entirely; any exception is logged and
                        // the remaining elements are still built.
                        if (Directory.Exists(pubPath))
                            xClientXml.Append("<PublicMusicPath><![CDATA[" + pubPath + "]]></PublicMusicPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public music path: " + pubPath, ex);
                    }

                    // pubPath is reused for each public folder in turn.
                    pubPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_PICTURES);
                    try
                    {
                        if (Directory.Exists(pubPath))
                            xClientXml.Append("<PublicPicturesPath><![CDATA[" + pubPath + "]]></PublicPicturesPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + pubPath, ex);
                    }

                    pubPath = XmlProfileDataSource.GetAllUsersFolder(XmlProfileDataSource.CSIDL_COMMON_VIDEO);
                    try
                    {
                        if (Directory.Exists(pubPath))
                            xClientXml.Append("<PublicVideosPath><![CDATA[" + pubPath + "]]></PublicVideosPath>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public videos path: " + pubPath, ex);
                    }

                    xClientXml.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");
                    xClientXml.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");

                    // custom os info
                    try
                    {
                        // Combines OSInfo name, edition and bitness before encoding, e.g. Name X,
                        // Edition Y, Bits 64 gives "X (Y) 64-bit"; any failure falls back to an
                        // empty WinVersion element.
                        xClientXml.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " (" + OSInfo.Edition + ") " + OSInfo.Bits + "-bit") + "]]></WinVersion>");
                    }
                    catch (Exception exOSInfo)
                    {
                        //Default
                        xClientXml.Append("<WinVersion></WinVersion>");
                    }

                    // ComputerType is always 0, since nGetMachineTypeLaptoporDesktop returns a
                    // constant.
                    xClientXml.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }

                xClientXml.Append("</Settings></Root>");
                // Assigning InnerXml parses the accumulated text; malformed content throws here
                // and is handled by the catch below.
                xmlElementClientXml.InnerXml = xClientXml.ToString();
                elementAction.AppendChild(xmlElementClientXml);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Activate --- sCreateActivateActionXML Exception ::: ", e);
                // The partial payload is logged with Password and AccountToken masked, so
                // <Password><![CDATA[abc]]></Password> becomes <Password>***</Password>;
                // Singleline lets the lazy match cover values containing line breaks.
                CoreStaticMembers.ologger.LogException("Xml so far: " + System.Text.RegularExpressions.Regex.Replace(xClientXml.ToString(), "<(Password|AccountToken)><!\\[CDATA\\[.*?\\]\\]></\\1>", "<$1>***</$1>", System.Text.RegularExpressions.RegexOptions.Singleline));
            }

            return xDoc;
        }


        /// <summary>
        /// Returns the constant 0 in every case.
        /// </summary>
        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        /// <summary>
        /// Encodes the string as UTF-8 bytes and then as Base64, e.g. "Abc" gives "QWJj".
        /// </summary>
        private String vEncodeTo64(String toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Gets the MAC address of ethernet network interface
        /// </summary>
        private string GetMacAddress()
        {
            //Select Ethernet if available
            String macAddress = string.Empty;
            try
            {
                //get all network interfaces
                NetworkInterface[] allNetworkAdapters = NetworkInterface.GetAllNetworkInterfaces();
                // Takes the first adapter, in enumeration order, that is Ethernet or Wireless80211
                // and operationally up; adapters of other types or not up are skipped.
                foreach (NetworkInterface networkAdapter in allNetworkAdapters)
                {
                    if ((networkAdapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                        networkAdapter.OperationalStatus == OperationalStatus.Up) ||
                        (networkAdapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                        networkAdapter.OperationalStatus == OperationalStatus.Up))
                    {
                        macAddress = this.ConvertToMAC(networkAdapter.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure yields empty text instead of propagating the exception.
                macAddress = "";
            }
            return macAddress;
        }
        // convert to MAC
        private string ConvertToMAC(PhysicalAddress address)
        {
            string addressString = string.Empty;

            if (address != null)
            {
                //get physical address
                byte[] bytes = address.GetAddressBytes();
                // Each byte becomes two uppercase hex digits, separated by dashes except after the
                // last; bytes 00 1A 2B give 00-1A-2B, and an empty array gives empty text.
                for (int i = 0; i < bytes.Length; i++)
                {
                    //convert to hex string
                    addressString += bytes[i].ToString("X2");

                    //append dashes
                    if (i != bytes.Length - 1)
                    {
                        addressString += "-";
                    }
                }
            }
            else
            {
                // A null address is reported as "Not Available", distinct from the empty text
                // GetMacAddress returns when no adapter matched.
                addressString = "Not Available";
            }

            //return mac address
            return addressString;
        }


        /// <summary>
        /// Gets the only one IPv4 address 
        /// </summary>
        private string GetIPAddress()
        {
            String ip = string.Empty;
            try
            {
                // Resolves the local host name through DNS and takes the first IPv4 address in the
                // returned list, skipping IPv6 entries.
                IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

                foreach (IPAddress address in addresses)
                {
                    // We're only interested in IPv4 addresses for now
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = address.ToString();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // A DNS failure and a list with no IPv4 entry both leave empty text.
                ip = "";
            }
            return ip;
        }

        #endregion
    }
}
