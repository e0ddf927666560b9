/*
 * Holds the per-machine account and identity values and moves them between memory and an XML
 * document with a MachineInfo root element. The document is read and written through
 * Settings.LoadSecureFile and Settings.SaveSecureFile using the settings' _MK. The constructor
 * seeds the email and password from onlinesetup.xml when that file exists and loads, and records
 * the current user and machine name. vGenerateAuthenticationGUIDz creates a new machine GUID, and
 * vSaveMachineInfo writes the values to the MachineInfo path. bloadMachineInfoFromDisk reads them
 * back, using the temporary credentials path when the main file is absent. Each file read and
 * write is done while holding Settings._machineInfoLock.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Principal;
using System.Security.AccessControl;

namespace Dalvonia.CommonTypes
{
    public class MachineInfo
    {
        /// <summary>
        /// Fixed at construction from MachineInfoPath. vSaveMachineInfo always writes here, and the
        /// loaders try this path first.
        /// </summary>
        private string sMachineInfoDiskFileName;
        private Settings oSettings;
        /// <summary>
        /// True only when onlinesetup.xml existed and LoadOnlineSetupXML returned true during
        /// construction.
        /// </summary>
        public bool bIsOnlineSetupLoaded;
        /// <summary>
        /// Set by vGenerateAuthenticationGUIDz; nothing in this class clears it.
        /// </summary>
        public bool bIsAuthenticationGUIDzCreated;
        private string sAccountPassWord;
        private string sFullName;
        /// <summary>
        /// Neither vSaveMachineInfo nor bloadMachineInfoFromDisk stores or restores this value.
        /// </summary>
        private FlagsNumbers _flags;
        private string sAccountEmail;
        private string _activationCode;
        private string sMachineGUID;
        private string sEncryptionPassWord;
        private bool bIsCustomEncryption;
        private bool _bIsHasPolicy;
        private Settings.ActivationState _ActState;
        private bool _IsBackupPaused;
        private string sSystemAccount;
        private string sMachineName;

        #region Properties
        public string AccountPassWord  { get { return sAccountPassWord; }  set { sAccountPassWord = value; } }
        public string FullName         { get { return sFullName; }          set { sFullName = value; } }
        public FlagsNumbers Flags      { get { return _flags; }             set { _flags = value; } }
        public string AccountEmail     { get { return sAccountEmail; }      set { sAccountEmail = value; } }
        public string ActivationCode { get { return _activationCode; } set { _activationCode = value; } }
        public string MachineGUID      { get { return sMachineGUID; }       set { sMachineGUID = value; } }
        public string EncryptionPassWord { get { return sEncryptionPassWord; } set { sEncryptionPassWord = value; } }
        public bool IsCustomEncryption { get { return bIsCustomEncryption; } set { bIsCustomEncryption = value; } }
        public bool bIsHasPolicy { get { return _bIsHasPolicy; } set { _bIsHasPolicy = value; } }
        public Settings.ActivationState ActState { get { return _ActState; }  set { _ActState = value; } }
        public bool IsBackupPaused { get { return _IsBackupPaused; } set { _IsBackupPaused = value; } }
        public bool IsPasswordPreHashed { get; set; }
        public string SystemAccount { get { return sSystemAccount; } set { sSystemAccount = value; } }
        public string MachineName { get { return sMachineName; } set { sMachineName = value; } }
        #endregion Properties

        #region Constructor
        public MachineInfo()
        {
            oSettings = Settings.GetInstance();
            sMachineInfoDiskFileName = oSettings._DalvoniaPaths.MachineInfoPath;
            string root = oSettings._DalvoniaPaths.RootDirectory;
            char sep = System.IO.Path.DirectorySeparatorChar;

            // The onlinesetup.xml path is built from RootDirectory and the platform separator. If
            // the file is missing or fails to load, AccountEmail and AccountPassWord stay null.
            if (System.IO.File.Exists(root + sep + "onlinesetup.xml"))
            {
                if (oSettings.LoadOnlineSetupXML())
                {
                    sAccountEmail = oSettings.GetValue("Email", Settings.SettingsType.OnlineSetup).ToString();
                    sAccountPassWord = oSettings.GetValue("Password", Settings.SettingsType.OnlineSetup).ToString();
                    bIsOnlineSetupLoaded = true;
                }
                else
                {
                    bIsOnlineSetupLoaded = false;
                }
            }
            else
            {
                bIsOnlineSetupLoaded = false;
            }
            // Taken from the current process on every construction. bloadMachineInfoFromDisk later
            // replaces both with the stored values.
            sSystemAccount = Environment.UserName;
            sMachineName = Environment.MachineName;
            IsPasswordPreHashed = false;
        }
        #endregion Constructor

        #region enums

        /// <summary>
        /// Each value is a distinct power of two, so several can be combined in one number. For
        /// example, AllowCustomEncryption | IsCustomEncryption gives 3.
        /// </summary>
        public enum FlagsNumbers
        {
            AllowCustomEncryption = 1,
            IsCustomEncryption = 2,
            IsSoftwarePolicy = 4,
            IsPolicyUpdated = 8,
            IsAccountUpdated = 16,
            IsEnableStreaming = 32,
            IsServer = 64,
            IsHasDeleted = 128
        }

        public enum MachineStatus
        {
            Active = 0,
            Suspend = 1,
            Archive = 2,
            PendingActivate = 3,
            PendingDelete = 4,
            Deleted = 5
        }

        #endregion enums

        #region Functions

        /// <summary>
        /// Produces a 32-character uppercase hex id with no hyphens:
        /// 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes 3F2504E04F8911D39A0C0305E82C3301. It also
        /// clears EncryptionPassWord and turns on custom encryption. Nothing reaches disk until
        /// vSaveMachineInfo runs.
        /// </summary>
        public void vGenerateAuthenticationGUIDz()
        {
            sMachineGUID = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
            sEncryptionPassWord = "";
            bIsCustomEncryption = true;
            sSystemAccount = Environment.UserName;
            bIsAuthenticationGUIDzCreated = true;
        }

        /// <summary>
        /// Rewrites only the EncryptionPassWord element. It loads the existing XML, edits that one
        /// node and saves the result back to the same file, so the other stored values are kept. It
        /// targets MachineInfoPath when that file exists and TempCredentialsPath otherwise, so it
        /// also works before the first vSaveMachineInfo. An empty load or a missing
        /// EncryptionPassWord node throws to the caller. The in-memory EncryptionPassWord is left
        /// unchanged.
        /// </summary>
        public void vSaveEncryptionPassword(string password)
        {
            lock (Settings._machineInfoLock)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();

                    /// Get the current machine info filename                    
                    string mCredentialsXml = string.Empty;
                    string sFilePath = File.Exists(oSettings._DalvoniaPaths.MachineInfoPath) ? oSettings._DalvoniaPaths.MachineInfoPath : oSettings._DalvoniaPaths.TempCredentialsPath;
                    // Monitor locks are re-entrant, so taking _machineInfoLock again on the same
                    // thread does not block.
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(sFilePath, oSettings._MK, ref mCredentialsXml);
                    }
                    if (string.IsNullOrEmpty(mCredentialsXml))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    doc.LoadXml(mCredentialsXml);
                    doc.SelectSingleNode("MachineInfo/EncryptionPassWord").InnerText = password;
                    Settings.SaveSecureFile(sFilePath, oSettings._MK, doc.InnerXml);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds a fresh document from the current properties and overwrites the MachineInfo file
        /// without reading the old one first. Boolean values are stored as 0 or 1, which is what
        /// bloadMachineInfoFromDisk parses. Any exception is caught and dropped, so the caller gets
        /// no sign that a save failed.
        /// </summary>
        public void vSaveMachineInfo()
        {
            lock (Settings._machineInfoLock)
            {
                try
                {
                    XmlDocument writer = new XmlDocument();
                    XmlNode docNode = writer.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                    writer.AppendChild(docNode);

                    XmlElement nodeMachineInfo = writer.CreateElement("MachineInfo");
                    writer.AppendChild(nodeMachineInfo);

                    XmlElement nodeMachineInfoIsBackupPaused = writer.CreateElement("IsBackupPaused");
                    nodeMachineInfoIsBackupPaused.InnerText = Convert.ToInt32(IsBackupPaused).ToString();
                    nodeMachineInfo.AppendChild(nodeMachineInfoIsBackupPaused);

                    XmlElement nodeMachineInfoIsHasPolicy = writer.CreateElement("IsHasPolicy");
                    nodeMachineInfoIsHasPolicy.InnerText = Convert.ToInt32(bIsHasPolicy).ToString();
                    nodeMachineInfo.AppendChild(nodeMachineInfoIsHasPolicy);

                    // State is written from the constant ActivationState.Not, not from ActState.
                    // After a save, the next load therefore sets ActState to Not.
                    XmlElement nodeMachineInfoActState = writer.CreateElement("State");
                    nodeMachineInfoActState.InnerText = Convert.ToInt32(Settings.ActivationState.Not).ToString();
                    nodeMachineInfo.AppendChild(nodeMachineInfoActState);

                    XmlElement nodeMachineInfoMachineGUID = writer.CreateElement("MachineGUID");
                    nodeMachineInfoMachineGUID.InnerText = MachineGUID;
                    nodeMachineInfo.AppendChild(nodeMachineInfoMachineGUID);

                    XmlElement nodeMachineInfoEncryptionPassWord = writer.CreateElement("EncryptionPassWord");
                    nodeMachineInfoEncryptionPassWord.InnerText = EncryptionPassWord;
                    nodeMachineInfo.AppendChild(nodeMachineInfoEncryptionPassWord);

                    XmlElement nodeMachineInfoAccountPassWord = writer.CreateElement("AccountPassWord");
                    nodeMachineInfoAccountPassWord.InnerText = AccountPassWord;
                    nodeMachineInfo.AppendChild(nodeMachineInfoAccountPassWord);

                    XmlElement nodeMachineInfoAccountEmail = writer.CreateElement("AccountEmail");
                    nodeMachineInfoAccountEmail.InnerText = AccountEmail;
                    nodeMachineInfo.AppendChild(nodeMachineInfoAccountEmail);

                    XmlElement nodeMachineInfoSystemAccount = writer.CreateElement("SystemAccount");
                    nodeMachineInfoSystemAccount.InnerText = sSystemAccount;
                    nodeMachineInfo.AppendChild(nodeMachineInfoSystemAccount);

                    XmlElement nodeMachineInfoMachineName = writer.CreateElement("MachineName");
                    nodeMachineInfoMachineName.InnerText = MachineName;
                    nodeMachineInfo.AppendChild(nodeMachineInfoMachineName);

                    XmlElement nodeMachineInfoFullName = writer.CreateElement("FullName");
                    nodeMachineInfoFullName.InnerText = FullName;
                    nodeMachineInfo.AppendChild(nodeMachineInfoFullName);

                    XmlElement nodeMachineInfoIsPasswordHash = writer.CreateElement("IsPasswordHashed");
                    // Written as the literal text 1 or 0; the loader accepts only the exact text 1
                    // as true.
                    nodeMachineInfoIsPasswordHash.InnerText = IsPasswordPreHashed ? "1" : "0";
                    nodeMachineInfo.AppendChild(nodeMachineInfoIsPasswordHash);

                    // ActivationCode is appended last, inside its own try, so a failure here still
                    // lets the file be saved.
                    try
                    {
                        XmlElement nodeActivationCode = writer.CreateElement("ActivationCode");
                        nodeActivationCode.InnerText = _activationCode;
                        nodeMachineInfo.AppendChild(nodeActivationCode);
                    }
                    catch (Exception)
                    {
                    }

                    Settings.SaveSecureFile(sMachineInfoDiskFileName, oSettings._MK, writer.InnerXml);
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Returns true once every required element has been read. It returns false on any failure:
        /// an empty load from either path, a missing required element (its InnerText throws on the
        /// null node), or non-numeric flag text. The required elements are IsHasPolicy,
        /// IsBackupPaused, MachineGUID, EncryptionPassWord, AccountPassWord, AccountEmail,
        /// SystemAccount and MachineName. Fields assigned before the failing element keep their new
        /// values.
        /// </summary>
        public bool bloadMachineInfoFromDisk()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                
                if (System.IO.File.Exists(sMachineInfoDiskFileName))
                {
                    string mCredentialsXml = string.Empty;
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(sMachineInfoDiskFileName, oSettings._MK, ref mCredentialsXml);
                    }
                    if (string.IsNullOrEmpty(mCredentialsXml))
                    {
                        throw new Exception("Failed to load main credential file");
                    }
                    doc.LoadXml(mCredentialsXml);
                }
                else
                {
                    string mCredentialsXml = string.Empty;
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(oSettings._DalvoniaPaths.TempCredentialsPath, oSettings._MK, ref mCredentialsXml);
                    }
                    if (string.IsNullOrEmpty(mCredentialsXml))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    doc.LoadXml(mCredentialsXml);
                }

                /// Load the status, if it fails it will set the defaults, which is not active
                try
                {
                    // A missing or non-numeric State element falls back to Suspended. A number
                    // with no matching enum name is still cast and kept.
                    ActState = (Settings.ActivationState)Convert.ToInt32(doc.SelectSingleNode("MachineInfo/State").InnerText);
                }
                catch (Exception)
                {
                    ActState = Settings.ActivationState.Suspended;
                }
               
                // Any nonzero number counts as true, so 2 reads as true. Non-numeric text throws
                // and makes the whole load return false.
                bIsHasPolicy = (Convert.ToInt32(doc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText) == 0) ? false : true;
                IsBackupPaused = (Convert.ToInt32(doc.SelectSingleNode("MachineInfo/IsBackupPaused").InnerText) == 0) ? false : true;

                sMachineGUID = doc.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                sEncryptionPassWord = doc.SelectSingleNode("MachineInfo/EncryptionPassWord").InnerText;

                sAccountPassWord = doc.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;

                sAccountEmail = doc.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                sSystemAccount = doc.SelectSingleNode("MachineInfo/SystemAccount").InnerText;
                sMachineName = doc.SelectSingleNode("MachineInfo/MachineName").InnerText;
                try
                {
                    // Optional element; when it is absent, the previous ActivationCode is kept.
                    _activationCode = doc.SelectSingleNode("MachineInfo/ActivationCode").InnerText;
                }
                catch (Exception)
                {
                }
                try
                {
                    // Only the exact text 1 gives true; a missing element gives false.
                    IsPasswordPreHashed = doc.SelectSingleNode("MachineInfo/IsPasswordHashed").InnerText == "1" ? true : false;
                }
                catch(Exception)
                {
                    IsPasswordPreHashed = false;
                }

                try
                {
                    // Optional element; when it is absent, the previous FullName is kept.
                    sFullName = doc.SelectSingleNode("MachineInfo/FullName").InnerText;
                }
                catch { };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion Functions

    }
}
