/*
 * Decides whether the current Windows user may run the application when the installation is in
 * server mode, by comparing that user with installer credentials kept in a server params file.
 * IsServerAndSameUser is the entry point: it asks IsServerMode for the mode and, on the first call
 * only, runs InitServerCheck. InitServerCheck leaves its verdict in the shared Settings instance,
 * so later calls just read it back. The check reads User, Domain, SID and Pass from the file and
 * writes back a SID the file lacked through SaveServerCredentials. It then matches first by SID
 * and then by name, in user principal form and after that in SAM form.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Xml;
using System.IO;

namespace Dalvonia
{
    /// <summary>
    /// Holds no state of its own besides the log event. Every result goes into the Settings
    /// singleton, so separate ServerCheck objects share one cached verdict.
    /// </summary>
    internal class ServerCheck
    {

        #region Process User Informations

        /// <summary>
        /// Name formats for GetUserNameEx. Only NameUserPrincipal and NameSamCompatible are used
        /// below, cast to int at the call.
        /// </summary>
        private enum EXTENDED_NAME_FORMAT : int
        {
            NameUnknown = 0x00000000,
            NameFullyQualifiedDN = 0x00000001,
            NameSamCompatible = 0x00000002,
            NameDisplay = 0x00000003,
            NameUniqueId = 0x00000006,
            NameCanonical = 0x00000007,
            NameUserPrincipal = 0x00000008,
            NameCanonicalEx = 0x00000009,
            NameServicePrincipal = 0x0000000a,
            NameDnsDomain = 0x0000000c,
        }

        

        /// <summary>
        /// A nonzero return means the name was written into userName. userNameSize goes in as the
        /// buffer size in characters and is updated by the call. SetLastError lets
        /// Marshal.GetLastWin32Error report the code after a failure.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetUserNameEx(int nameFormat, System.Text.StringBuilder userName,
        ref uint userNameSize);

        #endregion


        #region Logging

        /// <summary>
        /// Each message reaches subscribers with its type and status. Every status passed in this
        /// class is StatusOk; the type alone tells debug, error and fatal apart.
        /// </summary>
        public delegate void LogDelegate(string msg, JalteTra.LogActionType type, JalteTra.LogActionStatus stat);
        public event LogDelegate logEvent;

        /// <summary>
        /// Logging function will fire event logEvent if subscribed
        /// </summary>
        /// <param name="sMessage"></param>
        /// <param name="type"></param>
        /// <param name="stat"></param>
        private void LogToFile(string sMessage, JalteTra.LogActionType type = JalteTra.LogActionType.LogTypeDebug, JalteTra.LogActionStatus stat = JalteTra.LogActionStatus.StatusOk)
       {
            // Nothing is written here directly; with no subscriber attached, every message is
            // dropped.
            if (logEvent != null)
              logEvent(sMessage, type, stat);
        }

        #endregion

        /// <summary>
        /// default constructor
        /// </summary>
        public ServerCheck() { }

        /// <summary>
        /// Checks whether this installation is not a server mode, or the server username and current user username is same
        /// </summary>
        /// <returns>true: it is not a server mode OR it is a server mode but usernames are the same
        /// false: it is a server mode and usernames are not the same
        /// </returns>
        public bool IsServerAndSameUser()
        {
            Settings st = Settings.GetInstance();

            // Outside server mode the credentials check is skipped entirely and the answer is
            // always true, even though no params file is read.
            if (!IsServerMode())
                return true;

            //always check server if it is not already checked before in one of the separate methods call
            if (!st._bServerInit)
            {
                LogToFile("Checking installer credentials for the first time",
                    JalteTra.LogActionType.LogTypeDebug,
                    JalteTra.LogActionStatus.StatusOk);
                // InitServerCheck sets _bServerInit before doing any work, so it runs once per
                // Settings instance even when it fails. A refusal then stays cached until that
                // flag is cleared.
                InitServerCheck();
            }

            // This is the verdict InitServerCheck stored, whether it was computed during this call
            // or an earlier one.
            return st._bLastServerAndSameUser;
        }


        
        /// <summary>
        /// Check if this installation is a server mode
        /// </summary>
        /// <returns>true: if it set to be server mode
        /// false: if client mode
        /// </returns>
        public bool IsServerMode()
        {
            
            // The setting is read again on every call; unlike the user check, the mode is not
            // cached here.
            Settings st = Settings.GetInstance();
            // Records on the shared Settings that the mode has been read, alongside the value
            // stored two lines below.
            st._bServerModeCheckInit = true;
            string sEnableServer = (string)st.GetValue("AppConfig:EnableServerMode", Settings.SettingsType.Settings);
            // Only the exact string "0" means client mode. Any other value turns server mode on,
            // and a null from GetValue counts as server mode too.
            st._bServerMode = (sEnableServer != "0");

            return st._bServerMode;
        }

        /// <summary>
        /// Returns the installer user name from the server params file and passes the stored SID
        /// out through SID. No path, a missing file, a failed load, empty text, no root element or
        /// a parse error each give an empty string. SID is filled only once parsing gets as far as
        /// reading the elements.
        /// </summary>
        public string GetServerInstallerName(out string SID)
        {
            LogToFile("Getting installer username",
                JalteTra.LogActionType.LogTypeDebug,
                JalteTra.LogActionStatus.StatusOk);
            
            Settings st = Settings.GetInstance();
            string xmlCreden = string.Empty;
            string strInstallerUsername = string.Empty;
            string strInstallerDomain = string.Empty;
            string strInstallerSID = string.Empty;
            // The same path is used by InitServerCheck and SaveServerCredentials, so all three
            // work on one file.
            string credenPath = st.GetServerConfigPath();
            // An out parameter must be assigned on every return path, including the early
            // failures, so it starts empty here.
            SID = "";

            //check if params file does not exist
            if (string.IsNullOrEmpty(credenPath) || !System.IO.File.Exists(credenPath))
            {
                // The message tells an unknown path apart from a known path whose file is missing.
                string errStr = (string.IsNullOrEmpty(credenPath)) ?
                    "Failed to get server params path" :
                    string.Format("Server params File: \"{0}\" does not exist", credenPath);

                LogToFile(errStr, JalteTra.LogActionType.LogTypeError, JalteTra.LogActionStatus.StatusOk);

                // Returns before the file is touched, with SID still empty.
                return string.Empty;
            }
            else
            {
                LogToFile((string.Format("Server params path: {0}", credenPath)),
                   JalteTra.LogActionType.LogTypeDebug,
                   JalteTra.LogActionStatus.StatusOk);

            }

            //but exists
            LogToFile("loading server params file",
                JalteTra.LogActionType.LogTypeDebug,
                JalteTra.LogActionStatus.StatusOk);

            // A true result hands the file text back in xmlCreden through the ref parameter. A
            // false result goes to the final else and ends in an empty return.
            if (st.LoadServerConfigFile(credenPath, ref xmlCreden))
            {
                LogToFile("params file has been loaded successfully",
                    JalteTra.LogActionType.LogTypeDebug, 
                    JalteTra.LogActionStatus.StatusOk);

                // A load can report success and still give empty text, which is treated as no
                // installer on record.
                if (string.IsNullOrEmpty(xmlCreden))
                {
                    LogToFile("server params file is empty",
                        JalteTra.LogActionType.LogTypeError,
                        JalteTra.LogActionStatus.StatusOk);

                    return string.Empty;
                }

                try
                {
                    XmlDocument doc = new XmlDocument();
                    // LoadXml throws on malformed text. The catch below logs the error at debug
                    // level, and the method then reaches the final empty return.
                    doc.LoadXml(xmlCreden);

                    XmlNode node = doc.DocumentElement;

                    if (node == null)
                    {
                        LogToFile("could not find param file xml root",
                            JalteTra.LogActionType.LogTypeError,
                            JalteTra.LogActionStatus.StatusOk);

                        return string.Empty;
                    }
                    // Only direct children of the root are read, matched by exact, case-sensitive
                    // element name. Unknown elements are skipped, and an element that appears
                    // twice keeps its last value.
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.Name == "User")
                            strInstallerUsername = child.InnerText;
                        else if (child.Name == "Domain")
                            strInstallerDomain = child.InnerText;
                        else if (child.Name.CompareTo("SID") == 0)
                            strInstallerSID = child.InnerText;
                    }

                    LogToFile(string.Format("Saved username=\"{0}\" \n Saved Domain=\"{1}\"", strInstallerUsername, strInstallerDomain),
                        JalteTra.LogActionType.LogTypeDebug,
                        JalteTra.LogActionStatus.StatusOk);

                    LogToFile("Saved SID: " + strInstallerSID,
                        JalteTra.LogActionType.LogTypeDebug,
                        JalteTra.LogActionStatus.StatusOk);

                    // The SID is handed back even when the user name is empty, so a caller can get
                    // a SID alongside an empty return value.
                    SID = strInstallerSID;

                    if (string.IsNullOrEmpty(strInstallerUsername))
                        return string.Empty;
                    else
                        return strInstallerUsername;

                }
                catch (Exception e)
                {
                    // Any parse failure is logged at debug level, not error level, and ends in the
                    // shared empty return below.
                    LogToFile("failed reading parameters from server params file",
                        JalteTra.LogActionType.LogTypeDebug,
                        JalteTra.LogActionStatus.StatusOk);

                    LogToFile("exception: " + e.Message,
                        JalteTra.LogActionType.LogTypeDebug,
                        JalteTra.LogActionStatus.StatusOk);
                }
                

            }
            //failed loading encrypted file
            else
            {
                LogToFile("Failed to load encrypted params file",
                    JalteTra.LogActionType.LogTypeDebug,
                    JalteTra.LogActionStatus.StatusOk);
            }

            // Reached after a failed load or a caught exception. Parsing that succeeds always
            // returns from inside the try.
            return string.Empty;
        }

        /// <summary>
        /// Builds a Credential XML document holding the user, password, domain and SID, and saves
        /// it through Settings.SaveSecureFile with the Settings _SK value. InitServerCheck calls it
        /// to rewrite a params file that had no SID.
        /// </summary>
        public void SaveServerCredentials(string sUser, string sPass, string sDomain, string sSID)
        {
            string path = Settings.GetInstance().GetServerConfigPath();
            // Without a path nothing is written, and the caller gets no sign of it beyond the log
            // message.
            if (string.IsNullOrEmpty(path))
            {
                LogToFile("Failed getting server credentials path",
                    JalteTra.LogActionType.LogTypeDebug,
                    JalteTra.LogActionStatus.StatusOk);
                return;
            }

            // Creates the parent folder when it is missing so the save has somewhere to write. A
            // path with no folder part gives an empty dir, and this step is skipped.
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            XmlDocument pDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = pDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            pDoc.AppendChild(xmldecl);

            // These element names under one root are the ones both readers look for. The readers
            // never check the root's own name.
            XmlElement pRoot = pDoc.CreateElement("Credential");
            pDoc.AppendChild(pRoot);

            XmlElement pElm = pDoc.CreateElement("User");
            // Setting InnerText escapes XML special characters, so values containing < or & still
            // parse when read back.
            pElm.InnerText = sUser;
            pRoot.AppendChild(pElm);

            pElm = pDoc.CreateElement("Pass");
            pElm.InnerText = sPass;
            pRoot.AppendChild(pElm);
            

            pElm = pDoc.CreateElement("Domain");
            pElm.InnerText = sDomain;
            pRoot.AppendChild(pElm);

            pElm = pDoc.CreateElement("SID");
            pElm.InnerText = sSID;
            pRoot.AppendChild(pElm);

            // OuterXml includes the declaration, so the saved text is the whole document.
            string strXML = pDoc.OuterXml;

            // Any exception from the save reaches the caller. InitServerCheck ignores such an
            // exception.
            Settings.SaveSecureFile(path, Settings.GetInstance()._SK, strXML);
        }

        /// <summary>
        /// Runs the one-time credentials check. It loads the params file, reads the installer's
        /// user, domain, SID and password, and compares them with the logged-on user first by SID
        /// and then by case-insensitive name. The principal-name form is tried first, and the SAM
        /// form is the fallback. Every path assigns Settings._bLastServerAndSameUser. A missing or
        /// empty file, no root, neither name nor SID, failed name lookups or an exception all set
        /// it to false.
        /// </summary>
        private void InitServerCheck()
        {
            LogToFile("Starting server credentials check",
                JalteTra.LogActionType.LogTypeDebug,
                JalteTra.LogActionStatus.StatusOk);

            // Flagging the check as done before any work means IsServerAndSameUser will not retry
            // it after an early return below.
            Settings st = Settings.GetInstance();
            
            //set server init
            st._bServerInit = true;

            string credenPath = st.GetServerConfigPath();

            //check if params file does not exist
            if (string.IsNullOrEmpty(credenPath) || !System.IO.File.Exists(credenPath))
            {
                string errStr = (string.IsNullOrEmpty(credenPath)) ? 
                    "Failed to get server params path" : 
                    string.Format("Server params File: \"{0}\" does not exist", credenPath);

                LogToFile(errStr, JalteTra.LogActionType.LogTypeError, JalteTra.LogActionStatus.StatusOk);

                // With no file there is nothing to match, so server mode refuses this user.
                st._bLastServerAndSameUser = false;
                return;
            }
	        
            //but exists
            string xmlCreden = string.Empty;

            LogToFile("loading server params file: " + credenPath,
                JalteTra.LogActionType.LogTypeDebug,
                JalteTra.LogActionStatus.StatusOk);

            // Same load as in GetServerInstallerName. False skips to the final else, which refuses
            // the user.
            if (st.LoadServerConfigFile(credenPath, ref xmlCreden))
            {
                LogToFile("server params file loaded successfully",
                      JalteTra.LogActionType.LogTypeDebug,
                      JalteTra.LogActionStatus.StatusOk);

                if (string.IsNullOrEmpty(xmlCreden))
                {
                    LogToFile("params file seems to be empty",
                      JalteTra.LogActionType.LogTypeError,
                      JalteTra.LogActionStatus.StatusOk);

                    // An empty file is a refusal, just like a missing one.
                    st._bLastServerAndSameUser = false;
                    return;
                }

                try
                {
                    XmlDocument doc = new XmlDocument();
                    // A parse error here is caught by the outer catch, which logs it at fatal
                    // level and refuses the user.
                    doc.LoadXml(xmlCreden);

                    XmlNode node = doc.DocumentElement;
                    string sUsername = string.Empty;
                    string sDomain = string.Empty;
                    string strStoredSID = "";
                    // The password is read only so that the file can be rewritten in full with a
                    // SID further down. It plays no part in the comparison.
                    string strInstallerInitialPass = "";
                    if (node == null)
                    {
                        LogToFile("params file does not have a root element and seems malformed",
                            JalteTra.LogActionType.LogTypeError,
                            JalteTra.LogActionStatus.StatusOk);

                        st._bLastServerAndSameUser = false;
                        return;
                    }

                    // Uses the same child-element matching as GetServerInstallerName, with Pass
                    // added.
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.Name == "User")
                            sUsername = child.InnerText;
                        else if (child.Name == "Domain")
                            sDomain = child.InnerText;
                        else if (child.Name.CompareTo("SID") == 0)
                            strStoredSID = child.InnerText;
                        else if (child.Name.CompareTo("Pass") == 0)
                            strInstallerInitialPass = child.InnerText;
                    }

                    LogToFile("Saved Username: " + sUsername,
                        JalteTra.LogActionType.LogTypeDebug,
                        JalteTra.LogActionStatus.StatusOk);

                    LogToFile("Saved Domain: " + sDomain,
                        JalteTra.LogActionType.LogTypeDebug,
                        JalteTra.LogActionStatus.StatusOk);

                    LogToFile("Saved SID: " + strStoredSID,
                        JalteTra.LogActionType.LogTypeDebug,
                        JalteTra.LogActionStatus.StatusOk);

                    #region Create SID for installer user (old installations)

                    //First check installer credentials and params saved in params file
                    //in old versions of installation, server params did not have sid, saved, 
                    //so we have to check it here again and save such data again to params file
                    if (string.IsNullOrEmpty(strStoredSID))
                    {
                        //create user principle name, username@domain
                        string accountName = string.IsNullOrEmpty(sDomain) ? sUsername : string.Format("{0}@{1}", sUsername, sDomain);

                        // A lookup failure is only logged. The check goes on with an empty SID and
                        // then depends on the name comparison alone.
                        try
                        {
                            strStoredSID = WindowsAccountManager.GetAccountSid(accountName);
                        }
                        catch (Exception excp)
                        {
                            LogToFile("Exception getting installer SID: " + excp.Message,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);
                        }

                        LogToFile("Installer SID: " + strStoredSID,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);

                        //if found sid, save the credentials to encrypted params file again 
                        //in order to update params file and add sid parameter to it
                        if(!string.IsNullOrEmpty(strStoredSID) && 
                            !string.IsNullOrEmpty(sUsername) && 
                            !string.IsNullOrEmpty(strInstallerInitialPass))
                        {
                            try
                            {
                                // Rewriting needs the password too, because SaveServerCredentials
                                // replaces the whole file. A failed save is ignored, and the SID
                                // found here is still used for the rest of this check.
                                SaveServerCredentials(sUsername, strInstallerInitialPass, sDomain, strStoredSID);
                            }
                            catch(Exception)
                            {
                            }
                        }
                            

                    }
                    #endregion//sid created

                    // With neither a name nor a SID there is nothing to compare, so the user is
                    // refused.
                    if (string.IsNullOrEmpty(sUsername) && string.IsNullOrEmpty(strStoredSID))
                    {
                        LogToFile("Saved username and SID are empty",
                        JalteTra.LogActionType.LogTypeError,
                        JalteTra.LogActionStatus.StatusOk);

                        st._bLastServerAndSameUser = false;
                        return;
                    }
                    if (!string.IsNullOrEmpty(sDomain))
                    {
                        if (!sUsername.Contains("@") && !sUsername.Contains("/"))
                        {
                            sUsername = sUsername + "@" + sDomain;
                            LogToFile("Fully qualified username= "+ sUsername,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);
                        }
                    }
                   
                    // The one buffer and its size variable are reused by every GetUserNameEx call
                    // below.
                    StringBuilder fullName = new StringBuilder(1024);
                    uint fullNameSize = (uint)fullName.Capacity;

                    string sFullyQualifiedName = string.Empty;
                    //varify if the fully qualified Name of Principal exists

                    #region UserPrincipal Name

                    LogToFile("Getting current logged on user [NameUserPrincipal] username",
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);
                    if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameUserPrincipal,
                        fullName, ref fullNameSize) != 0)
                    {
                        sFullyQualifiedName = fullName.ToString();

                        LogToFile("Current logged on user username: " + sFullyQualifiedName,
                            JalteTra.LogActionType.LogTypeDebug,
                            JalteTra.LogActionStatus.StatusOk);

                        string strCurrentlyOnUserSID = "";
                        try
                        {
                            // The current user's SID is looked up from the name just retrieved. An
                            // exception is logged and leaves the SID empty, so only names get
                            // compared.
                            strCurrentlyOnUserSID = WindowsAccountManager.GetAccountSid(sFullyQualifiedName);
                        }
                        catch (Exception excp)
                        {
                            LogToFile("Exception getting current user sid: " + excp.Message,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);
                        }
                        
                        LogToFile("Currently logged on SID: " + strCurrentlyOnUserSID,
                            JalteTra.LogActionType.LogTypeDebug,
                            JalteTra.LogActionStatus.StatusOk);

                        // SIDs are compared only when both are known. A SID mismatch is not final;
                        // it falls through to the name comparison.
                        if (!string.IsNullOrEmpty(strStoredSID) && !string.IsNullOrEmpty(strCurrentlyOnUserSID))
                        {
                            LogToFile("Installer SID: " + strStoredSID,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);
                            LogToFile("Current SID: " + strCurrentlyOnUserSID,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);

                            // CompareTo gives 0 only when both SID strings are equal, so a match
                            // here decides the check at once.
                            if (strCurrentlyOnUserSID.CompareTo(strStoredSID) == 0)
                            {
                                LogToFile("SIDs match and application can run normally",
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                st._bLastServerAndSameUser = true;
                                return;
                            }
                        }
                        // An empty principal name counts as a failed lookup and moves on to the
                        // SAM form.
                        if (!string.IsNullOrEmpty(sFullyQualifiedName))
                        {
                            LogToFile(string.Format("Comparing {0} with {1}",sUsername,sFullyQualifiedName),
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);

                            if (string.Compare(sUsername, sFullyQualifiedName, true) == 0)
                            {
                                LogToFile("usernames match, application can run on this session",
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                st._bLastServerAndSameUser = true;
                                return;
                            }
                            else
                            {
                                LogToFile("usernames do not match",
                                    JalteTra.LogActionType.LogTypeError,
                                    JalteTra.LogActionStatus.StatusOk);

                                st._bLastServerAndSameUser = false;
                                return;
                            }
                        }
                        else
                        {
                            LogToFile("Failed getting [NameUserPrincipal]", 
                                JalteTra.LogActionType.LogTypeError, 
                                JalteTra.LogActionStatus.StatusOk);

                            LogToFile("last Windows error: " +
                                Marshal.GetLastWin32Error().ToString(), 
                                JalteTra.LogActionType.LogTypeError, 
                                JalteTra.LogActionStatus.StatusOk);
                            
                            
                            #region Try with another formats

                            //try with standard formats
                            LogToFile("Getting current logged on user [NameSamCompatible] username",
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);

                            if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible,
                                fullName, ref fullNameSize) != 0)
                            {
                                LogToFile("NameSamCompatible was fetched successfully",
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                sFullyQualifiedName = fullName.ToString();

                                // The SAM name is reshaped to the form of the stored name. With @
                                // in the stored name, "CORP\admin" becomes "admin@CORP"; otherwise
                                // only "admin" is kept.
                                if (sFullyQualifiedName.Contains(@"\"))
                                {
                                    LogToFile("modifying domain\\username structure",
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);

                                    string[] splitNames = sFullyQualifiedName.Split('\\');
                                    if (sUsername.Contains("@"))
                                    {
                                        sFullyQualifiedName = splitNames[1] + "@" + splitNames[0];

                                    }//usernameE is domainname\username 
                                    else
                                    {
                                        sFullyQualifiedName = splitNames[1];
                                    }

                                }

                                LogToFile("Currently logged on username: " + sFullyQualifiedName,
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                // SID lookup on the reshaped name, with the same
                                // catch-and-continue handling as the principal-name path.
                                string thisSID = "";
                                try
                                {
                                    thisSID = WindowsAccountManager.GetAccountSid(sFullyQualifiedName);
                                }
                                catch (Exception excp)
                                {
                                    LogToFile("Exception getting current user sid: " + excp.Message,
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);
                                }
                                
                                LogToFile("Currently logged on SID: " + thisSID,
                                   JalteTra.LogActionType.LogTypeDebug,
                                   JalteTra.LogActionStatus.StatusOk);

                                // Same order as before: a SID match wins at once, and otherwise
                                // the case-insensitive name comparison decides.
                                if (!string.IsNullOrEmpty(strStoredSID) && !string.IsNullOrEmpty(thisSID))
                                {
                                    LogToFile("Installer SID: " + strStoredSID,
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);
                                    LogToFile("Current SID: " + thisSID,
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);

                                    if (thisSID.CompareTo(strStoredSID) == 0)
                                    {
                                        LogToFile("SIDs match and application can run normally",
                                            JalteTra.LogActionType.LogTypeDebug,
                                            JalteTra.LogActionStatus.StatusOk);

                                        st._bLastServerAndSameUser = true;
                                        return;
                                    }
                                }
                                if (!string.IsNullOrEmpty(sFullyQualifiedName))
                                {
                                    LogToFile(string.Format("comparing {0} with {1}", sUsername, sFullyQualifiedName),
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);

                                    if (string.Compare(sUsername, sFullyQualifiedName, true) == 0)
                                    {
                                        LogToFile("usernames match and application can run normally",
                                            JalteTra.LogActionType.LogTypeDebug,
                                            JalteTra.LogActionStatus.StatusOk);

                                        st._bLastServerAndSameUser = true;
                                        return;
                                    }
                                    else
                                    {
                                        LogToFile("usernames do not match",
                                            JalteTra.LogActionType.LogTypeError,
                                            JalteTra.LogActionStatus.StatusOk);

                                        st._bLastServerAndSameUser = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    LogToFile("NameSamCompatible is empty", 
                                        JalteTra.LogActionType.LogTypeError, 
                                        JalteTra.LogActionStatus.StatusOk);

                                    // An empty SAM name leaves nothing to compare, so the user is
                                    // refused.
                                    st._bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            else
                            {
                                LogToFile("Failed getting NameSamCompatible",
                                    JalteTra.LogActionType.LogTypeError, 
                                    JalteTra.LogActionStatus.StatusOk);

                                LogToFile("last Windows error: " + 
                                    Marshal.GetLastWin32Error().ToString(),
                                    JalteTra.LogActionType.LogTypeDebug, 
                                    JalteTra.LogActionStatus.StatusOk);

                                // Both name forms failed, so the user is refused.
                                st._bLastServerAndSameUser = false;
                                return;
                            }
                            
                            #endregion//Try with another formats
                        }
                    }
                    #endregion //Userprincipal
                    else //NameUserPrincipal not exists
                    {
                        // Reached when the principal-name call returns zero. Whatever the buffer
                        // holds is taken as the name and put through the same SID and name tests.
                        sFullyQualifiedName = fullName.ToString();

                        string thisSID = "";
                        try
                        {
                            thisSID = WindowsAccountManager.GetAccountSid(sFullyQualifiedName);
                        }
                        catch (Exception excp)
                        {
                            LogToFile("Exception getting current user sid: " + excp.Message,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);
                        }

                        LogToFile("Currently logged on SID: " + thisSID,
                            JalteTra.LogActionType.LogTypeDebug,
                            JalteTra.LogActionStatus.StatusOk);

                        // As in the other branches, the SIDs are compared only when both are
                        // non-empty, and a mismatch falls through to the name test.
                        if (!string.IsNullOrEmpty(strStoredSID) && !string.IsNullOrEmpty(thisSID))
                        {
                            LogToFile("Installer SID: " + strStoredSID,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);

                            LogToFile("Current SID: " + thisSID,
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);

                            if (thisSID.CompareTo(strStoredSID) == 0)
                            {
                                LogToFile("SIDs match and application can run normally",
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                st._bLastServerAndSameUser = true;
                                return;
                            }
                        }

                        if (!string.IsNullOrEmpty(sFullyQualifiedName))
                        {

                            // Unlike the other branches, this comparison stores its result without
                            // logging it first.
                            if (string.Compare(sUsername, sFullyQualifiedName, true) == 0)
                            {
                                st._bLastServerAndSameUser = true;
                                return;
                            }
                            else
                            {
                                st._bLastServerAndSameUser = false;
                                return;
                            }
                        }
                        else
                        {
                            // An empty buffer leads to the same SAM-form fallback as the
                            // principal-name path above.
                            LogToFile("Failed getting [NameUserPrincipal]", 
                                JalteTra.LogActionType.LogTypeError, 
                                JalteTra.LogActionStatus.StatusOk);

                            LogToFile("last Windows error: " +
                                Marshal.GetLastWin32Error().ToString(),
                                JalteTra.LogActionType.LogTypeError, 
                                JalteTra.LogActionStatus.StatusOk);

                            #region Try with another option
                            LogToFile("Getting current logged on user [NameSamCompatible] username",
                                JalteTra.LogActionType.LogTypeDebug,
                                JalteTra.LogActionStatus.StatusOk);

                            // Same buffer and size variable as the first call.
                            if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible,
                                fullName, ref fullNameSize) != 0)
                            {
                                LogToFile("NameSamCompatible was successfully fetched",
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                sFullyQualifiedName = fullName.ToString();

                                if (sFullyQualifiedName.Contains(@"\"))
                                {
                                    LogToFile("modifying domain\\username structure",
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);

                                    string[] splitNames = sFullyQualifiedName.Split('\\');
                                    // The same reshaping as above: "CORP\admin" becomes
                                    // "admin@CORP" when the stored name contains @, and "admin"
                                    // otherwise.
                                    if (sUsername.Contains("@"))
                                    {
                                        sFullyQualifiedName = splitNames[1] + "@" + splitNames[0];
                                    }
                                    else
                                    {
                                        sFullyQualifiedName = splitNames[1];
                                    }

                                }

                                LogToFile("Currently logged on username: " + sFullyQualifiedName,
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                string samSID = "";
                                try
                                {
                                    samSID = WindowsAccountManager.GetAccountSid(sFullyQualifiedName);
                                }
                                catch (Exception excp)
                                {
                                    LogToFile("Exception getting current user sid: " + excp.Message,
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);
                                }

                                LogToFile("Currently logged on SID: " + samSID,
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                if (!string.IsNullOrEmpty(strStoredSID) && !string.IsNullOrEmpty(samSID))
                                {
                                    LogToFile("Installer SID: " + strStoredSID,
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);
                                    LogToFile("Current SID: " + samSID,
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);

                                    // A SID match here allows the user regardless of how the names
                                    // are spelled.
                                    if (samSID.CompareTo(strStoredSID) == 0)
                                    {
                                        LogToFile("SIDs match and application can run normally",
                                            JalteTra.LogActionType.LogTypeDebug,
                                            JalteTra.LogActionStatus.StatusOk);

                                        st._bLastServerAndSameUser = true;
                                        return;
                                    }
                                }

                                if (!string.IsNullOrEmpty(sFullyQualifiedName))
                                {
                                    LogToFile(string.Format("comparing {0} with {1}", sUsername, sFullyQualifiedName),
                                        JalteTra.LogActionType.LogTypeDebug,
                                        JalteTra.LogActionStatus.StatusOk);

                                    // A case-insensitive name match is the last chance to allow
                                    // the user on this path.
                                    if (string.Compare(sUsername, sFullyQualifiedName, true) == 0)
                                    {
                                        LogToFile("usernames match and application can run normally",
                                            JalteTra.LogActionType.LogTypeDebug,
                                            JalteTra.LogActionStatus.StatusOk);

                                        st._bLastServerAndSameUser = true;
                                        return;
                                    }
                                    else
                                    {
                                        LogToFile("usernames do not match",
                                          JalteTra.LogActionType.LogTypeError,
                                          JalteTra.LogActionStatus.StatusOk);

                                        st._bLastServerAndSameUser = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    LogToFile("NameSamCompatible is empty",
                                        JalteTra.LogActionType.LogTypeError,
                                        JalteTra.LogActionStatus.StatusOk);

                                    st._bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            else
                            {
                                LogToFile("Failed getting NameSamCompatible", 
                                    JalteTra.LogActionType.LogTypeError, 
                                    JalteTra.LogActionStatus.StatusOk);

                                LogToFile("last Windows error: " +
                                    Marshal.GetLastWin32Error().ToString(), 
                                    JalteTra.LogActionType.LogTypeDebug,
                                    JalteTra.LogActionStatus.StatusOk);

                                // This path does not return early. Control runs on to the end of
                                // the method with the verdict already false.
                                st._bLastServerAndSameUser = false;
                            }

                            #endregion
                        }
                    }
                }
                catch(Exception exp)
                {
                    // Any exception during parsing or comparison ends the check with a refusal,
                    // logged at fatal level.
                    LogToFile("exception while getting current user credentials",
                        JalteTra.LogActionType.LogTypeFatal,
                        JalteTra.LogActionStatus.StatusOk);
                    
                    LogToFile("Exception: " + exp.Message,
                        JalteTra.LogActionType.LogTypeFatal,
                        JalteTra.LogActionStatus.StatusOk);

                    st._bLastServerAndSameUser = false;
                }
                
            }
            else
            {
                // A failed load is logged only at debug level, unlike the missing-file case, and
                // the user is refused.
                LogToFile("Failed loading params file", JalteTra.LogActionType.LogTypeDebug, JalteTra.LogActionStatus.StatusOk);

                st._bLastServerAndSameUser = false;
            }

        }
    }
}
