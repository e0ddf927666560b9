/*
 * Loads, derives and saves settings through one shared Settings object. These cover feature
 * defaults flattened into a static Section:Name dictionary, the per-job folder paths built from
 * them, the editable configuration, account and quota info, activation state, branding and
 * server-mode checks. Order matters: the constructor reads branding, then LoadFeaturesXML fills
 * the feature dictionary and sets the paths. Only after that can LoadConfigXML, LoadUserInfo,
 * LoadState and the other loaders find their files or fall back to feature values. Sensitive files
 * pass through SaveSecureFile and LoadSecureFile, which keep the XML text as one AES-256 encrypted
 * zip entry keyed by a SecureString field; plain XML goes through SaveXml. Most loaders catch
 * their own errors and fall back to defaults, so a bad file usually shows up as default values
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Xml;
using System.Threading;
using Ionic.Zip;

namespace Dalvonia
{
    /// <summary>
    /// Sealed, with a private constructor, so GetInstance and CreateNewInstance are the only ways
    /// to get an object. Paths and configuration holders are instance fields. The feature and
    /// online-setup dictionaries, the online log name and all locks are static, so every instance,
    /// including one from CreateNewInstance, reads and replaces the same feature data.
    /// </summary>
    public sealed class Settings
    {
        #region Fields

        #region Constants
        /// <summary>
        /// Encrypted form of the feature file, looked up in the application base directory.
        /// LoadFeaturesXML and the feature branch of LoadConfigXML both try this name first with
        /// the _FK key, and fall back to the plain FeaturesName copy only when it cannot be opened,
        /// decrypted or yields empty text.
        /// </summary>
        public const string FeaturesNameEnc="Features.xml.enc";
        public const string DPK = "dpk.enc";
        public const string RPK = "rpk.enc";

        /// <summary>
        /// Plain-text feature file in the application base directory. It is used when the encrypted
        /// copy is absent or unreadable; if this one is missing too, XmlDocument.Load throws and
        /// the caller reports failure.
        /// </summary>
        public const string FeaturesName = "Features.xml";
        public const string DEFAULT_TEMP_CRED_PWD = "";
        /// <summary>
        /// MachineInfoFileName and TempMachineInfoFileName are both joined to the job folder.
        /// LoadState prefers the temporary file when both exist. SetState copies the data into the
        /// final file once the state becomes FullyActivated, and then deletes the temporary one.
        /// </summary>
        public const string MachineInfoFileName = "MachineInfo.xml";
        public const string TempMachineInfoFileName = "TempMachineInfo.xml";
        /// <summary>
        /// Joined to the job folder as UserInfoPath. SaveUserInfo writes it encrypted with _MK, and
        /// LoadUserInfo reads it back, also accepting a plain XML copy when decryption fails.
        /// </summary>
        public const string UserInfoFileName = "UserInfo.xml";
        public const string CESConfigFileName = "CESConfig.xml";
        /// <summary>
        /// The hybrid and archive config files are written as plain XML through SaveXml, unlike the
        /// user, machine and CES files, which are encrypted.
        /// </summary>
        public const string HybridConfigFileName = "HyConf.xml";
        public const string HybridFiltersFileName = "HyFilters.xml";
        public const string ArchiveConfigFileName = "ArchConf.xml";
        public const string DalvoniaCSRestoreDBName = "CSRestore.db";
        public const string DalvoniaCSRestoreXmlName = "RestoreInfo.xml";
        
        /// <summary>
        /// Folder names in this group are appended to the job's Data folder by LoadFeaturesXML, or
        /// to Configurations.CacheFolder by UpdatePaths when a cache folder is set. Both places use
        /// the same names, so a cache keeps its layout when it is moved.
        /// </summary>
        public  const string BackupCacheDirectoryName="BackupCache";
        public const string ThumbsCacheFolderName = "ThumbsCache";
        public const string DeDupTempFolderName = "DeDupTemp";
        public  const string OnlineTempPathName="OnlineTemp";
        public  const string xDeltaTempFolderName = "XDTemp";
        public const string RSyncTempFolderName = "SigSync";
        public  const string RAWImagesCachName="RAWTemp";
        public  const string VSSCacheName="VSSCache";
        public  const string CESTempFolderName="CSETemp";
        public const string CESSignTempName = "CSESignTemp";
        /// <summary>
        /// DeltaBlocksTempName is nested inside both the xDelta temp folder and the RSync temp
        /// folder, so the same name appears under two different parents.
        /// </summary>
        public const string DeltaBlocksTempName = "BLTemp";
        /// <summary>
        /// Marker created in the job folder by BuildHybridPath whenever a hybrid destination cannot
        /// be built or written to, in addition to its false return value. Nothing in this class
        /// deletes it.
        /// </summary>
        public const string hybridFailedLock = "hfail.lock";

        public const long MinBlSize = 5242880;//5mb

        //branding related constants
        public const string COMPANY_NAME_GENERIC = "CloudBackup";
        public const string PRODUCT_NAME_GENERIC = "{5C79C017-0261-45D2-96AD-DEFD3E256D46}";
        public const string COMPANY_NAME = "Zenmevio";
        public const string PRODUCT_NAME = "Dalvonia";
        /// <summary>
        /// File and folder names searched for in those two locations: the server logon config
        /// (decrypted with _SK), the server activation lock, the user exit lock, the branding
        /// options document and the branding images folder.
        /// </summary>
        public const string LOG_ON_CONFIG_FILE = "params.genc";
        public const string SERVER_ACTIVATION_LOCK = "SrvAct.genc";
        public const string USER_EXIT_LOCK = "SrvExit.bin";
        public const string BRAND_OPTIONS = "gbrd.genc";
        public const string BRAND_IMAGES = "Images";

        #endregion

        #region Exec Names
        /// <summary>
        /// Executable names start with the defaults set in the constructor, and LoadBrandingVars
        /// may replace them from the branding file. MainExecName and QuavaNixAppName are also
        /// copied into the branding object when replaced.
        /// </summary>
        public string  MainExecName;
        public string  QuavaNixAppName;
        public string DalvoniaLauncherAppName;
        public string DalvoniaPWCheckAppName;
        public string DalvoniaServiceExeName;
        /// <summary>
        /// The cache and hybrid folder names are derived from the branded product name in
        /// LoadBrandingVars. HybridFolderName is the first segment BuildHybridPath appends to a
        /// chosen hybrid destination, so changing it alters where new hybrid folders are created.
        /// </summary>
        public string DalvoniaCacheDirName;
        public string HybridFolderName;

        public List<string> lstRWAImagesExtensions;
        public string SysTrayAppWindowName;
        #endregion
        
        #region Settings Info                
        /// <summary>
        /// Configuration holders created once in the constructor. The loaders set their members in
        /// place rather than replacing the objects, so a reference obtained earlier keeps seeing
        /// reloaded values.
        /// </summary>
        public Configurations _Configurations;
        public OnlineSettings _OnlineSettings;
        public BrandingVars _brandingVars;
        public DalvoniaPaths _DalvoniaPaths;
        /// <summary>
        /// Keyed by position. LoadServers writes indices 0, 1, 2 and so on from the SRVn feature
        /// keys. When no SRVn key exists, ServerPageName becomes entry 0.
        /// </summary>
        public Dictionary<int, ServerInfo> Servers;
        public DalvoniaErrors _DalvoniaErrors;
        public CESConfig _DalvoniaCESConfig;
        public HybridConfig hybridConfig;
        public ArchiveConfig archiveConfig;
        #endregion

        #region Applcation state
        /// <summary>
        /// Values 0 through 9 are the distinct states. The names after Deactivated are aliases
        /// sharing those numbers: Suspended, Not and Not_Activated all equal NotActivated (3), and
        /// PolicyFetched equals PendingSettings (2). Once stored as a number they cannot be told
        /// apart. The integer is what LoadState and SetState keep in the State node of the machine
        /// info XML.
        /// </summary>
        public enum ActivationState
        {
            FullyActivated = 0x00,
            PendingDataSelection = 0x01,
            PendingSettings = 0x02,
            NotActivated = 0x03,
            StateError = 0x04,
            PendingDataSelectionEx=0x05,
            PendingSettingsEx=0x06,
            PendingMigration=0x07,
            PreActivated=0x08,
            Deactivated=0x09,
            Not_Activated=NotActivated,
            Not=NotActivated,
            Suspended=NotActivated,
            Status=PendingDataSelection,
            TextPass=PendingDataSelectionEx,
            PolicyFetched=PendingSettings,
            OnlineDetailsVerified=FullyActivated
        }
        /// <summary>
        /// Starts as NotActivated. LoadState sets it from the persisted number, and SetState sets
        /// it after a successful save. The field is public, so callers can also assign it directly
        /// without touching the file.
        /// </summary>
        public ActivationState _State = ActivationState.NotActivated;        
        public enum ActivationOptionsExitCodes
	    {
            Error = -0x01,
            RestoreAndContinueSeccess = 0x00,
            GeneralSuccess = 0x01
		    
	    }
        /// <summary>
        /// Only two lookups exist behind these names: OnlineSetup (1) and FeaturesSetting (2).
        /// Every alias except Local resolves to FeaturesSetting, and Local resolves to OnlineSetup.
        /// GetValue has no branch for ConfigSettings (3), so passing it returns null instead of an
        /// empty string.
        /// </summary>
        public enum SettingsType
        {
            OnlineSetup = 1,
            FeaturesSetting = 2,
            ConfigSettings = 3,
            // Names callers use: Section:Key lookups in Features, or the onlinesetup keys
            AppConfig = FeaturesSetting,
            PolicySettings = FeaturesSetting,
            Registry = FeaturesSetting,
            Default = FeaturesSetting,
            DalvoniaIConfig = FeaturesSetting,
            Config = FeaturesSetting,
            Xml = FeaturesSetting,
            XML = FeaturesSetting,
            User_Setting = FeaturesSetting,
            String = FeaturesSetting,
            Settings = FeaturesSetting,
            PRESET_SETTINGS = FeaturesSetting,
            LOCAL_ACTIVATION = FeaturesSetting,
            Local = OnlineSetup
        }
        /// <summary>
        /// Kept as a string so paths can be joined with +. The constructor assigns it again from
        /// the same platform separator.
        /// </summary>
        private string OSSepChar = System.IO.Path.DirectorySeparatorChar.ToString();
        #endregion

        #region Features data
        /// <summary>
        /// Static, so a change through SetOnlineLogFileName is visible to every instance.
        /// </summary>
        static string OnlineLogFileName = "OnlineLog.txt";
        /// <summary>
        /// Holds feature values keyed as "Section:Name" and filled by LoadFeaturesXML. The field is
        /// replaced by a freshly parsed dictionary only after the whole parse succeeds, so a failed
        /// parse leaves the previous contents visible to GetValue.
        /// </summary>
        private static Dictionary<string, object> _FeaturesSetting = new Dictionary<string, object>();
        /// <summary>
        /// Holds online setup values keyed by bare element name. LoadOnlineSetupXML fills it, and
        /// it is read through GetValue with SettingsType.OnlineSetup or Local.
        /// </summary>
        private static Dictionary<string, object> _OnlineSetup = new Dictionary<string, object>();
        #endregion

        #region Critical Section
        /// <summary>
        /// Guards only the creation of the singleton in GetInstance.
        /// </summary>
        private static object syncRoot = new object();
        private static object _lockObj = new object();
        /// <summary>
        /// Chunk size in bytes for copying data into and out of encrypted zip entries;
        /// SaveSecureFile also passes it as the FileStream buffer size. With 2048, a 5000-byte
        /// payload is copied in chunks of 2048, 2048 and 904 bytes.
        /// </summary>
        static int _nCopyBufferSize =2048;
        /// <summary>
        /// Per-file locks: _featuresLock for reading the encrypted feature file, _userInfoLock for
        /// user info, _cesSettingsLock for the CES config and _machineInfoLock for the machine info
        /// files. Monitor is re-entrant, so the nested Enter calls on the same lock inside these
        /// methods do not block the thread that already holds it.
        /// </summary>
        public static object _featuresLock = new object();
        public static object _userInfoLock = new object();
        public static object _cesSettingsLock = new object();
        public static object _machineInfoLock = new object();
        #endregion

        #region Server check
        /// <summary>
        /// _bServerInit records that InitServerCheck has run, and _bLastServerAndSameUser caches
        /// its answer. _bServerModeCheckInit and _bServerMode are set by IsServerMode.
        /// </summary>
        public bool _bServerInit;
        public bool _bLastServerAndSameUser;
        public bool _bServerMode;
        public bool _bServerModeCheckInit;
        #endregion

        #region Secure keys

        /// <summary>
        /// Volatile so that the unlocked first test in GetInstance sees a reference only after
        /// another thread has finished constructing the object.
        /// </summary>
        static volatile Settings uniqueInstance = null;
        /// <summary>
        /// Passwords for the encrypted files: _FK for the feature file, _MK for the machine,
        /// temporary machine, user and CES files, and _SK for the server logon config.
        /// InitSecureKeys fills all five in the constructor. SecureStringToString turns a key back
        /// into a plain password each time a file is opened or written.
        /// </summary>
        public SecureString _FK, _MK, _SK, _DK, _RK;
        #endregion

        #endregion

        #region Methdods
        [DllImport("shell32.dll")]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder,
              IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath);

        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath(
                     [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
                     uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        /// <summary>
        /// Writes the current user's name, in the format given by nameFormat, into userName. It
        /// returns nonzero on success. userNameSize is the buffer capacity in characters on input
        /// and the written length on output. InitServerCheck calls it with a 1024-character buffer.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetUserNameEx(int nameFormat, System.Text.StringBuilder userName, ref uint userNameSize);

        /// <summary>
        /// Numbers passed as nameFormat to GetUserNameEx. They follow the Win32
        /// EXTENDED_NAME_FORMAT numbering, which is why 4, 5 and 11 are absent.
        /// </summary>
        private enum EXTENDED_NAME_FORMAT
        {
            NameUnknown = 0,
            NameFullyQualifiedDN = 1,
            NameSamCompatible = 2,
            NameDisplay = 3,
            NameUniqueId = 6,
            NameCanonical = 7,
            NameUserPrincipal = 8,
            NameCanonicalEx = 9,
            NameServicePrincipal = 10,
            NameDnsDomain = 12
        }

        public static string GetOnlineLogFileName()
        {
            return OnlineLogFileName;
        }
        
        /// <summary>
        /// Null or empty input is ignored, so the previous name stays in effect.
        /// </summary>
        public static void SetOnlineLogFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;
            OnlineLogFileName = fileName;
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists. The
        /// inner test stops a thread that waited on syncRoot from building a second instance. The
        /// first call runs the constructor, which reads the branding file, so it may do file I/O.
        /// </summary>
        public static Settings GetInstance()
        {
            if (uniqueInstance == null)
            {
                lock (syncRoot)
                {
                    if (uniqueInstance == null)
                        uniqueInstance = new Settings();
                }
            }

            return uniqueInstance;
        }

        /// <summary>
        /// Builds an independent object with its own paths and configuration holders and fresh
        /// keys. It still shares the static feature and online-setup dictionaries, the log name and
        /// the locks with the singleton.
        /// </summary>
        public static Settings CreateNewInstance()
        {
            return new Settings();
        }

        /// <summary>
        /// Sets default executable and folder names, creates empty configuration holders, fills the
        /// secure keys and then tries to load branding. Branding errors are swallowed, so
        /// construction does not fail on a missing or malformed branding file. The job paths stay
        /// unset until LoadFeaturesXML runs.
        /// </summary>
        private Settings()
        {
            #region Init Variables

            MainExecName = "DalvoniaCore.exe";
            QuavaNixAppName = "QuavaNix.exe";
            DalvoniaLauncherAppName = "DalvoniaLauncher.exe";
            DalvoniaPWCheckAppName = "ZPasswordCheck.exe";
            DalvoniaServiceExeName = "DalvoniaService.exe";
            DalvoniaCacheDirName = "_DalvoniaCache";
            HybridFolderName = "_DalvoniaHybrid";
            _State = ActivationState.NotActivated;
            SysTrayAppWindowName = string.Empty;
            _Configurations = new Configurations();
            _OnlineSettings = new OnlineSettings();
            _brandingVars = new BrandingVars();
            _DalvoniaPaths = new DalvoniaPaths();
            Servers = new Dictionary<int, ServerInfo>();
            _DalvoniaErrors = new DalvoniaErrors();
            _DalvoniaCESConfig = new CESConfig();
            hybridConfig = new HybridConfig();
            archiveConfig = new ArchiveConfig();
            #endregion

            #region Load Data
            char osSepChar = System.IO.Path.DirectorySeparatorChar;
            OSSepChar = osSepChar.ToString();
            // The keys are nulled and then immediately rebuilt by InitSecureKeys, so after
            // construction all five hold new SecureString objects.
            _FK = null;
            _MK = null;
            _SK = null;
            _DK = null;
            _RK = null;
            _bServerInit = false;
            _bLastServerAndSameUser = false;
            _bServerMode = false;
            _bServerModeCheckInit = false;
            // Same value as the field initializer; SetDownloadThreadCount changes it later.
            _downloadThreadsCount = 1;
            InitSecureKeys();
            
            try
            {
                // Branding has to be loaded before LoadFeaturesXML, which replaces the data
                // company and product path segments with the branded names when IsBranded is true.
                bool bBranded = LoadBrandingVars();
            }
            catch (Exception eGen)
            {
            }
			
#endregion
        }

        #region Forced SSL marker
        /// <summary>
        /// checks for the existence of forceSSL marker file.
        /// </summary>
        /// <returns>true if exist otherwise false</returns>
        public bool IsForcedSSL()
        {
            // The marker expires one day after LastForcedSSL. Once 24 hours or more have passed,
            // the file is deleted and false is returned whether or not it existed. With
            // LastForcedSSL still at DateTime.MinValue, the difference is hundreds of thousands of
            // days, so a leftover marker is removed and SSL is not forced. Within the day, the
            // answer is just whether the file exists.
            if ((DateTime.UtcNow - _Configurations.LastForcedSSL).TotalDays >= 1)
            {
                try
                {
                    // A delete failure is ignored; the result is still false because the one-day
                    // window has passed.
                    File.Delete(_DalvoniaPaths.ForceSSLMarker);
                }
                catch (Exception fexc)
                {
                }
                return false;
            }
            return File.Exists(_DalvoniaPaths.ForceSSLMarker);
        }

        /// <summary>
        /// creates ForceSSL marker file.
        /// </summary>
        public void CreateForcedSSLMarker()
        {
            // Writes the marker file into the job folder and restarts the one-day window that
            // IsForcedSSL checks. A write failure is swallowed, but the timestamp is still updated
            // and saved.
            try
            {
                // Before LoadFeaturesXML has set the job paths, the marker path is empty. No file
                // is written then, but the code after the catch still records the time.
                if (string.IsNullOrEmpty(_DalvoniaPaths.ForceSSLMarker)) return;
                // The FileStream from File.Create is closed before the StreamWriter opens the same
                // path, because File.Create opens the file without sharing. The writer, with
                // append false, then replaces the content with the fixed marker text.
                File.Create(_DalvoniaPaths.ForceSSLMarker).Close();
                TextWriter tw = new StreamWriter(_DalvoniaPaths.ForceSSLMarker, false);
                tw.WriteLine("HGU#I!@LMMNLP^v#3");
                tw.Close();
            }
            catch (Exception fexc)
            {
            }
            // The time is persisted by SaveConfig as the LSSSLF node and read back by
            // LoadConfigXML into LastForcedSSL.
            _Configurations.LastForcedSSL = DateTime.UtcNow;
            SaveConfig();
        }

        #endregion

        #region Secure Keys
        /// <summary>
        /// Each key is built one character at a time, because SecureString accepts content only
        /// through AppendChar. The objects stay writable after this.
        /// </summary>
        private void InitSecureKeys()
        {
            #region Features DPK/Key
            _FK = new SecureString();
            foreach (char c in "FK_PLACEHOLDER") _FK.AppendChar(c);
            #endregion

            #region Features MK/Key
            _MK = new SecureString();
            foreach (char c in "MK_PLACEHOLDER") _MK.AppendChar(c);
            #endregion

            #region Features SK
            _SK = new SecureString();
            foreach (char c in "SK_PLACEHOLDER") _SK.AppendChar(c);
            #endregion

            #region Features DK
            _DK = new SecureString();
            foreach (char c in "DK_PLACEHOLDER") _DK.AppendChar(c);
            #endregion

            #region Features RK
            _RK = new SecureString();
            foreach (char c in "RK_PLACEHOLDER") _RK.AppendChar(c);
            #endregion
        }
        /// <summary>
        /// Copies the secret into an unmanaged BSTR, builds a managed string from it and frees the
        /// BSTR in finally, so the unmanaged copy is released even if the conversion throws. The
        /// returned value is an ordinary managed string that callers pass to the zip library as the
        /// password.
        /// </summary>
        private static string SecureStringToString(SecureString value)
        {
            IntPtr ptr = Marshal.SecureStringToBSTR(value);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.FreeBSTR(ptr);
            }
        }

        /// <summary>
        /// UTF-8 via GetBytes adds no byte-order mark, so "é" becomes the two bytes C3 A9 and plain
        /// ASCII text keeps one byte per character.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Stores data as the only entry of a WinZip AES-256 encrypted zip at filePath, with the
        /// password taken from key. It returns false without touching the file when the key, path
        /// or data is null or empty, so empty XML cannot be saved this way. The entry is named
        /// after the file itself, and LoadSecureFile reads the first entry back with the same key.
        /// </summary>
        public static bool SaveSecureFile(string filePath, SecureString key, string data)
        {
            // check key
            if (key == null || key.Length == 0 || string.IsNullOrEmpty(filePath))
                return false;
        
            // check data
            if (string.IsNullOrEmpty(data))
                return false;

            FileAttributes fAttrib;
            // Hidden or read-only attributes would make FileMode.Create fail on an existing file,
            // so both are cleared first and other attributes are kept. Errors here are ignored,
            // and the write attempt below reports any real problem.
            if (File.Exists(filePath))
            {
                try
                {
                    fAttrib = File.GetAttributes(filePath);
                    if ((fAttrib & FileAttributes.Hidden) == FileAttributes.Hidden || (fAttrib & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        fAttrib = (FileAttributes)fAttrib & ~FileAttributes.ReadOnly;
                        fAttrib = (FileAttributes)fAttrib & ~FileAttributes.Hidden;
                        File.SetAttributes(filePath, fAttrib);
                    }
                }
                catch (Exception attribExc)
                {

                }
            }

            ZipOutputStream zos = null;
            bool bSuccess = false;
            int nTryNo = 0;
            // Each attempt rebuilds the file from the start. A failed attempt sleeps 500 ms.
            // Attempts run while nTryNo is 0 through 20, so there are up to 21 tries and about
            // 10.5 seconds of sleeping before the method returns false.
            do
            {
                try
                {
                    MemoryStream msdata = new MemoryStream();
                    byte[] dataByteArr = System.Text.Encoding.UTF8.GetBytes(data);
                    msdata.Write(dataByteArr, 0, dataByteArr.Length);
                    // FileMode.Create truncates an existing file at the start of every attempt.
                    // FileShare.ReadWrite lets other handles open the file while it is being
                    // written.
                    FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                    zos = new ZipOutputStream(fs, false);
                    // Zip64, compression and encryption are set before PutNextEntry because the
                    // output stream applies its current settings to each entry it starts.
                    zos.EnableZip64 = Zip64Option.Always;
                    zos.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                    zos.Encryption = EncryptionAlgorithm.WinZipAes256;

                    //add entry to the secure file
                    zos.Password = SecureStringToString(key);
                    zos.PutNextEntry(Path.GetFileName(filePath));
                    byte[] buff = new byte[_nCopyBufferSize];
                    int count = 0;

                    // The memory stream is rewound because the earlier Write left its position at
                    // the end. Without this, the copy loop would read nothing and write an empty
                    // entry.
                    msdata.Seek(0, SeekOrigin.Begin);
                    while ((count = msdata.Read(buff, 0, _nCopyBufferSize)) > 0)
                    {
                        zos.Write(buff, 0, count);
                        zos.Flush();
                        buff = new byte[_nCopyBufferSize];
                    }

                    // The zip stream was created with leaveOpen false, so closing it finishes the
                    // archive and also closes the file stream. The later fs.Close is a repeat, and
                    // its errors are swallowed.
                    bSuccess = true;
                    if(zos!=null)
                        try { zos.Close(); }
                        catch { }
                    if(msdata!=null)
                        try { msdata.Close(); }
                        catch { }
                    if(fs!=null)
                        try { fs.Close(); }
                        catch { }
                }
                catch (Exception ecrypt)
                {
                    
                    // Any exception in an attempt, such as a locked file or an invalid password,
                    // counts as one failed try.
                    bSuccess = false;
                    Thread.Sleep(500);
                    nTryNo++;
                    
                }
            } while (!bSuccess && nTryNo <= 20);

            if (!bSuccess)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the server configuration with the _SK key. Output is changed only when the read
        /// succeeds with non-empty text.
        /// </summary>
        public bool LoadServerConfigFile(string filePath, ref string Output)
        {
            return LoadSecureFile(filePath, _SK, ref Output);
        }
        /// <summary>
        /// Opens the zip at filePath, decrypts its first entry with the password from key and
        /// returns the UTF-8 text in Output. It returns false and leaves Output unchanged when the
        /// key or path is missing, the file does not exist, all attempts fail or the decrypted text
        /// is empty.
        /// </summary>
        public static bool LoadSecureFile(string filePath, SecureString key, ref string Output)
        {
            // check  input data
            if (key == null || key.Length == 0 || string.IsNullOrEmpty(filePath))
                return false;

            // check file existence
            if (!File.Exists(filePath))
                return false;

            Ionic.Crc.CrcCalculatorStream crcStream=null;
            bool bSuccess = false;
            int nTryNo = 0;
            string strEx = string.Empty;
            string outData = string.Empty;
            // Up to five attempts with no delay between them. A wrong key, a locked file or a
            // damaged archive all land in the catch and count as one try each.
            do
            {
                try
                {
                    using (ZipFile zipData = ZipFile.Read(filePath))
                    {
                        // Only the first entry is read, matching SaveSecureFile, which writes a
                        // single entry.
                        ZipEntry e = zipData[0];
                        // OpenReader with a password returns a stream that decrypts and
                        // decompresses the entry as it is read. The using block disposes it, and
                        // the following Close runs on an already disposed stream.
                        using (crcStream = e.OpenReader(SecureStringToString(key)))
                        {
                            byte[] buff = new byte[_nCopyBufferSize];
                            int count = 0;
                            Int64 totalBytesRead = 0;
                            MemoryStream msOut = new MemoryStream();
                            while ((count = crcStream.Read(buff, 0, buff.Length)) > 0)
                            {
                                msOut.Write(buff, 0, count);
                                totalBytesRead += count;
                                buff = new byte[_nCopyBufferSize];
                            }
                            // Decoded as UTF-8, the encoding SaveSecureFile used when writing.
                            outData = Encoding.UTF8.GetString(msOut.ToArray());
                        }
                        if (crcStream != null)
                            crcStream.Close();
                        bSuccess = true;
                    }
                }
                catch (Exception UnZEx)
                {
                    bSuccess = false;
                    nTryNo++;
                    strEx=UnZEx.Message;
                }
            } while (!bSuccess && nTryNo <5);

            // Empty text counts as failure even when decryption worked, so a true result always
            // comes with a non-empty Output.
            if (!bSuccess || outData.Length <= 0)
                return false;

            Output = outData;
            return true;
        }

        /// <summary>
        /// Thumbnails are wanted only when streaming is enabled and the image is no larger than
        /// thumbSizeBytes. The size is cast to ulong, so a negative value such as -1 becomes
        /// 18446744073709551615 and is rejected. With the 41943040-byte default, an image of
        /// exactly that size passes and one byte more does not.
        /// </summary>
        public static bool NeedGenerateThumb(Int64 imageSize)
        {
            if (!GetInstance()._Configurations.EnableStream)
                return false;

            if ((ulong)imageSize > GetInstance()._Configurations.thumbSizeBytes)
                return false;

            return true;
        }

        static Int64 _maximumImageSizeToThumb;
        public static Int64 MaximumImageSizeToThumb
        {
            get { return Settings._maximumImageSizeToThumb; }
            set { Settings._maximumImageSizeToThumb = value; }
        }
        

        #endregion
       
        /// <summary>
        /// Loads the feature file, flattens it into the shared feature dictionary, then derives the
        /// per-job paths from three of its values and creates the working folders. Any exception
        /// returns false. Because the dictionary is assigned only after a complete parse, a parse
        /// error keeps the old values, while an error later leaves some paths already updated.
        /// </summary>
        public bool LoadFeaturesXML()
        {
            try
            {
                string rootPath = AppDomain.CurrentDomain.BaseDirectory;
                string strXml = string.Empty;
                bool bSuccess = false;
                // The lock covers only reading the encrypted archive, so two threads do not open
                // it at once. Parsing happens outside the lock.
                lock (_featuresLock)
                {
                    bSuccess = LoadSecureFile(rootPath + OSSepChar + FeaturesNameEnc, _FK, ref strXml);
                }
                XmlDocument doc = new XmlDocument();
                // When the encrypted copy is missing, cannot be decrypted or yields empty text,
                // the plain file beside the executable is used instead.
                if (bSuccess)
                {
                    doc.LoadXml(strXml);
                }
                else
                {
                    doc.Load(rootPath + OSSepChar + FeaturesName);
                }

                // The document is serialized and parsed again, and each /Features/Option element
                // is handed to ParseSubXML as its own XML. A repeated Section:Name pair throws
                // from Dictionary.Add and aborts the whole load before the assignment below.
                string xmlXX = doc.OuterXml;
                Dictionary<string, object> parsedXML = new Dictionary<string, object>();
                XmlDocument docx = new XmlDocument();
                docx.LoadXml(xmlXX);
                XmlNodeList xmlNList = docx.SelectNodes("/Features/Option");
                foreach (XmlNode node in xmlNList)
                {
                    ParseSubXML(node.OuterXml, ref parsedXML);
                }
                _FeaturesSetting = parsedXML;

                string AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // These lookups already see the dictionary assigned above. A missing key returns
                // an empty string, which collapses that folder level in the job path.
                string strDataCompanyName = (string)GetValue("AppConfig:DataCompanyName", Settings.SettingsType.FeaturesSetting);
                string strDataProductName = (string)GetValue("AppConfig:DataProductName", Settings.SettingsType.FeaturesSetting);
                string strPathsGUID = (string)GetValue("AppConfig:PathsGUID", Settings.SettingsType.FeaturesSetting);

                // Branding overrides only the company and product segments; the PathsGUID segment
                // always comes from the feature file.
                if (this._brandingVars.IsBranded)
                {
                    if (!string.IsNullOrEmpty(_brandingVars.CompanyName)) strDataCompanyName = _brandingVars.CompanyName;
                    if (!string.IsNullOrEmpty(_brandingVars.ProductName)) strDataProductName = _brandingVars.ProductName;
                }

                _DalvoniaPaths.JobFolder = AppDataFolder + OSSepChar + strDataCompanyName + OSSepChar + strDataProductName + OSSepChar + "Jobs" + OSSepChar + strPathsGUID + OSSepChar;
                _DalvoniaPaths.DataFolderPath = _DalvoniaPaths.JobFolder + OSSepChar + "Data" + OSSepChar;
                _DalvoniaPaths.RootDirectory = rootPath;
                _DalvoniaPaths.DataXMLPath = _DalvoniaPaths.JobFolder + "Data.xml";
                _DalvoniaPaths.PolicyXMLPath = _DalvoniaPaths.JobFolder + "Policy.xml";
                _DalvoniaPaths.RulesXMLPath = _DalvoniaPaths.JobFolder + "Rules.xml";
                _DalvoniaPaths.FiltersPath = _DalvoniaPaths.JobFolder + "Filters.xml";
                _DalvoniaPaths.BackupRunSettingXMLFilePath = _DalvoniaPaths.JobFolder + "BackupRunSettings.xml";
                _DalvoniaPaths.DalvoniaErrorManagment = _DalvoniaPaths.JobFolder + "BackupErrors.xml";
                // The launcher path uses the branded launcher name when LoadBrandingVars replaced
                // it, because branding loads in the constructor before this runs.
                _DalvoniaPaths.DalvoniaLauncherPath = _DalvoniaPaths.RootDirectory + DalvoniaLauncherAppName;
                _DalvoniaPaths.OvelayStateXMLPath = _DalvoniaPaths.JobFolder + "Overlay.dat";
                _DalvoniaPaths.DrivesInfoFilePath = _DalvoniaPaths.JobFolder + "DriveInfo.dat";
                _DalvoniaPaths.LastCrashDate = _DalvoniaPaths.JobFolder + "LastCrash.dat";
                string strGUID = string.Empty;
                strGUID = (string)GetValue("AppConfig:DriveGUIDFileName", Settings.SettingsType.FeaturesSetting);
                // An empty DriveGUIDFileName, including a missing key, selects the built-in
                // default file name.
                _DalvoniaPaths.DriveGUIDFileName = strGUID == string.Empty ? ".Dalvonia_DONotDelete.GUID" : strGUID;
                _DalvoniaPaths.OnlinePurgeTemp = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "OnlinePurge" + OSSepChar;
                _DalvoniaPaths.MachineInfoPath = _DalvoniaPaths.JobFolder + MachineInfoFileName;
                _DalvoniaPaths.TempCredentialsPath = _DalvoniaPaths.JobFolder + TempMachineInfoFileName;
                _DalvoniaPaths.CESConfigPath = _DalvoniaPaths.JobFolder + CESConfigFileName;
                _DalvoniaPaths.HybridConfigFile = _DalvoniaPaths.JobFolder + HybridConfigFileName;
                _DalvoniaPaths.HybridFiltersPath = _DalvoniaPaths.JobFolder + HybridFiltersFileName;
                _DalvoniaPaths.ArchiveConfigFile = _DalvoniaPaths.JobFolder + ArchiveConfigFileName;
                _DalvoniaPaths.ArchiveTempPath = _DalvoniaPaths.JobFolder + "ZTemp";
                _DalvoniaPaths.AutoExcludeXMLPath = _DalvoniaPaths.JobFolder + "AutoExclude.xml";
                _DalvoniaPaths.AutoExcludeXMLPathEx = _DalvoniaPaths.JobFolder + "AutoExcludeEx.xml";
                _DalvoniaPaths.RenameAutoExclude = _DalvoniaPaths.JobFolder + "RenEx.xml";
                _DalvoniaPaths.ForceSSLMarker = _DalvoniaPaths.JobFolder + "EncStm.bin";
                // SmartSelection exists twice: the shipped copy in the install directory and an
                // editable copy in the job folder.
                _DalvoniaPaths.SmartSelectionXMLPath = _DalvoniaPaths.RootDirectory + "SmartSelection.xml";
                _DalvoniaPaths.Editable_SmartSelectionXMLPath = _DalvoniaPaths.JobFolder + "SmartSelection.xml";
                _DalvoniaPaths.ConfigPath = _DalvoniaPaths.JobFolder + "Config.xml";
                
                _DalvoniaPaths.UserInfoPath = _DalvoniaPaths.JobFolder + UserInfoFileName;
                _DalvoniaPaths.DataSelectionPath = _DalvoniaPaths.JobFolder + "DataSelection.xml";
                _DalvoniaPaths.DataSelectionFreePath = _DalvoniaPaths.JobFolder + "DataSelectionCSTree.xml";
                _DalvoniaPaths.LogsFolder = _DalvoniaPaths.JobFolder + "Logs" + OSSepChar;
                _DalvoniaPaths.DBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "Snapshots.db";
                _DalvoniaPaths.HybridDBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "Hybrid.db";
                // These three paths are built with Path.Combine on the Data folder; the others
                // here are concatenated with OSSepChar.
                _DalvoniaPaths.BackupStatusReportsPath = Path.Combine(_DalvoniaPaths.DataFolderPath, "_bkrep.xml");
                _DalvoniaPaths.NetworkInfoPath = Path.Combine(_DalvoniaPaths.DataFolderPath, "net.xml");
                _DalvoniaPaths.RemoteRestoreInfoPath = Path.Combine(_DalvoniaPaths.DataFolderPath, "remres.xml");
                // The cache and temp folders start under Data. UpdatePaths later moves them under
                // Configurations.CacheFolder when one is set, so other code must read them from
                // the paths object instead of rebuilding them.
                _DalvoniaPaths.BackupCacheDirectory = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + BackupCacheDirectoryName + OSSepChar;
                _DalvoniaPaths.ThumbsCacheFolderPath=_DalvoniaPaths.JobFolder+"Data"+OSSepChar+ThumbsCacheFolderName+OSSepChar;
                _DalvoniaPaths.DeDupTempFolderPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + DeDupTempFolderName + OSSepChar;
                _DalvoniaPaths.OnlineTempPath= _DalvoniaPaths.JobFolder+"Data"+OSSepChar+OnlineTempPathName+OSSepChar;
                _DalvoniaPaths.xDeltaTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + xDeltaTempFolderName + OSSepChar;
                _DalvoniaPaths.RSyncTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + RSyncTempFolderName + OSSepChar;
                _DalvoniaPaths.RAWImagesCach = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + RAWImagesCachName + OSSepChar;
                _DalvoniaPaths.VSSCache=_DalvoniaPaths.JobFolder+"Data"+OSSepChar+VSSCacheName+OSSepChar;
                _DalvoniaPaths.CESTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + CESTempFolderName + OSSepChar;
                _DalvoniaPaths.CESSignTemp = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + CESSignTempName + OSSepChar;
                // Block temp folders are built from their parent temp folders, so they must be
                // assigned after xDeltaTempFolder and RSyncTempFolder.
                _DalvoniaPaths.xDeltaBlocksTemp = _DalvoniaPaths.xDeltaTempFolder + OSSepChar + DeltaBlocksTempName + OSSepChar;
                _DalvoniaPaths.RSyncBlocksTemp = _DalvoniaPaths.RSyncTempFolder + OSSepChar + DeltaBlocksTempName + OSSepChar;
                // When Platform.IsMacRunning returns true, the delta tools are taken from
                // /usr/bin; otherwise the executables next to the application are used.
                _DalvoniaPaths.xDeltaExecPath = Platform.IsMacRunning() ? "/usr/bin/xdelta3" : _DalvoniaPaths.RootDirectory + "xdelta3.exe";
                _DalvoniaPaths.RSyncExecPath = Platform.IsMacRunning() ? "/usr/bin/rdiff" : _DalvoniaPaths.RootDirectory + "rdiff.exe";
                _DalvoniaPaths.dcRawExePath = _DalvoniaPaths.RootDirectory + "dcraw.exe";
                _DalvoniaPaths.OldMachineGUIDRef = _DalvoniaPaths.JobFolder + "OldGUID.xml";
                _DalvoniaPaths.CSRestoreJobPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "CSRestore" + OSSepChar;

                // CreateDirectory also creates missing parents and does nothing for folders that
                // already exist, so repeated loads do not fail here.
                Directory.CreateDirectory(_DalvoniaPaths.JobFolder);
                Directory.CreateDirectory(_DalvoniaPaths.DeDupTempFolderPath);
                Directory.CreateDirectory(_DalvoniaPaths.ThumbsCacheFolderPath);
                Directory.CreateDirectory(_DalvoniaPaths.OnlineTempPath);
                Directory.CreateDirectory(_DalvoniaPaths.BackupCacheDirectory);
                Directory.CreateDirectory(_DalvoniaPaths.OnlineTempPath);
                Directory.CreateDirectory(_DalvoniaPaths.RAWImagesCach);
                Directory.CreateDirectory(_DalvoniaPaths.CESTempFolder);
                Directory.CreateDirectory(_DalvoniaPaths.CESSignTemp);
                Directory.CreateDirectory(_DalvoniaPaths.VSSCache);
                Directory.CreateDirectory(_DalvoniaPaths.OnlinePurgeTemp);
                Directory.CreateDirectory(_DalvoniaPaths.xDeltaTempFolder);
                Directory.CreateDirectory(_DalvoniaPaths.xDeltaBlocksTemp);
                Directory.CreateDirectory(_DalvoniaPaths.RSyncTempFolder);
                Directory.CreateDirectory(_DalvoniaPaths.RSyncBlocksTemp);
                Directory.CreateDirectory(_DalvoniaPaths.LogsFolder);
                // Servers are rebuilt from the dictionary just loaded. Entries are overwritten by
                // index, and indexes beyond the new list are not removed.
                LoadServers();
                return true;
            }
            catch(Exception eGen)
            {
                return false;
            }
        }

        public void LoadServers()
        {
            int i = 0;
            while (true)
            {
                string key = string.Format("Servers:SRV{0}", i);
                string strServer = (string)GetValue(key, Settings.SettingsType.FeaturesSetting);
                if (string.IsNullOrEmpty(strServer))
                {
                    break;
                }
                int idx = strServer.IndexOf('|');


                string strX = idx != -1 ? strServer.Remove(idx, strServer.Length - idx) : strServer;
                string strSRCID = idx != -1 ? strServer.Remove(0, idx+1) : "";


                ServerInfo sX = new ServerInfo();
                sX.ServerURL = strX;
                sX.SourceID = strSRCID;
                Servers[i] = sX;
                i++;
            }

            // The fallback applies only when Servers is still empty, so a list left by an earlier
            // load suppresses it.
            if (Servers.Count == 0)
            {
                string strDefault = (string)GetValue("AppConfig:ServerPageName", Settings.SettingsType.FeaturesSetting);
                if (!string.IsNullOrEmpty(strDefault)) 
                    Servers[0] = new ServerInfo() { ServerURL = strDefault, SourceID = "" };
            }
        }

        /// <summary>
        /// A file named xwatch.bin in the job folder switches the watcher off; its content is not
        /// read.
        /// </summary>
        public bool EnableWatcher()
        {
            return !File.Exists(Path.Combine(_DalvoniaPaths.JobFolder, "xwatch.bin"));
        }
        /// <summary>
        /// A file named xol.bin in the job folder switches the overlay off; its content is not
        /// read.
        /// </summary>
        public bool EnableOverlay()
        {
            return !File.Exists(Path.Combine(_DalvoniaPaths.JobFolder, "xol.bin"));
        }
        /// <summary>
        /// Restores the last time each account, user or machine error occurred, from the errors
        /// file in the job folder. Values are stored as UTC FILETIME ticks, with 0 meaning never.
        /// When the file does not exist, a new one is written with every listed node at 0, and the
        /// in-memory values are left untouched. Unexpected errors return false.
        /// </summary>
        public bool LoadErrorsXML()
        {
            try
            {
                XmlDocument doc;
                if (File.Exists(_DalvoniaPaths.DalvoniaErrorManagment))
                {
                    doc = new XmlDocument();
                    doc.Load(_DalvoniaPaths.DalvoniaErrorManagment);
                    // Nodes read without their own try are required. If one is missing,
                    // SelectSingleNode returns null, InnerText throws and the method returns
                    // false; fields read before it are already updated.
                    Int64 nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastAccountExpired").InnerText);
                    // Only positive tick counts are converted. 0 or a negative value becomes
                    // DateTime.MinValue, which is the sentinel SaveDalvoniaErrors turns back into
                    // "0".
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastAccountExpired = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastAccountExpired = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastAccountSuspended").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastAccountSuspended = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastAccountSuspended = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastAccountQuotaExceeded").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastAccountQuotaExceeded = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastAccountQuotaExceeded = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastUserSuspended").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastUserSuspended = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastUserSuspended = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastInvalidUsername").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastInvalidUsername = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastInvalidUsername = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastInvalidPassword").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastInvalidPassword = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastInvalidPassword = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastUserQuotaExceeded").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastUserQuotaExceeded = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastUserQuotaExceeded = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastMachineSuspended").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastMachineSuspended = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastMachineSuspended = DateTime.MinValue;

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastMachineArchived").InnerText);

                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastMachineArchived = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastMachineArchived = DateTime.MinValue;

                    // These nodes are optional: each has its own try, so a file without them still
                    // loads and the field keeps its previous value.
                    try
                    {
                        nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastColdStorageExceeded").InnerText);
                        if (nTotFileTime > 0)
                        {
                            _DalvoniaErrors.LastColdStorageExceeded = DateTime.FromFileTimeUtc(nTotFileTime);
                        }
                        else _DalvoniaErrors.LastColdStorageExceeded = DateTime.MinValue;
                    }
                    catch { }

                    try
                    {
                        nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastServerAuthCheck").InnerText);
                        if (nTotFileTime > 0)
                        {
                            _DalvoniaErrors.LastServerAuthCheck = DateTime.FromFileTimeUtc(nTotFileTime);
                        }
                        else _DalvoniaErrors.LastServerAuthCheck = DateTime.MinValue;
                    }
                    catch { }

                    nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastMachineDeleted").InnerText);
                    if (nTotFileTime > 0)
                    {
                        _DalvoniaErrors.LastMachineDeleted = DateTime.FromFileTimeUtc(nTotFileTime);
                    }
                    else _DalvoniaErrors.LastMachineDeleted = DateTime.MinValue;

                    try
                    {
                        nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastLowSpaceInstantError").InnerText);
                        if (nTotFileTime > 0)
                        {
                            _DalvoniaErrors.LastLowSpaceInstantError = DateTime.FromFileTimeUtc(nTotFileTime);
                        }
                        else _DalvoniaErrors.LastLowSpaceInstantError = DateTime.MinValue;
                    }
                    catch { }
                    
                    try
                    {
                        nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastLowSpaceColdError").InnerText);
                        if (nTotFileTime > 0)
                        {
                            _DalvoniaErrors.LastLowSpaceColdError = DateTime.FromFileTimeUtc(nTotFileTime);
                        }
                        else _DalvoniaErrors.LastLowSpaceColdError = DateTime.MinValue;
                    }
                    catch { }

                    try
                    {
                        nTotFileTime = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastCESDiskFull").InnerText);
                        if (nTotFileTime > 0)
                        {
                            _DalvoniaErrors.LastCESDiskFull = DateTime.FromFileTimeUtc(nTotFileTime);
                        }
                        else _DalvoniaErrors.LastCESDiskFull = DateTime.MinValue;
                    }
                    catch { }

                }
                else
                {
                    // The default document holds zeros, so the next call takes the read branch.
                    // Optional nodes that are not written here are skipped by their try blocks on
                    // that read.
                    doc = new XmlDocument();
                    XmlNode nodeErrors = doc.CreateElement("DalvoniaErrors");

                    XmlElement elemErr = doc.CreateElement("LastAccountExpired");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastAccountSuspended");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastAccountQuotaExceeded");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastUserSuspended");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastInvalidUsername");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastInvalidPassword");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastUserQuotaExceeded");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastMachineSuspended");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastMachineArchived");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastMachineDeleted");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastLowSpaceInstantError");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    elemErr = doc.CreateElement("LastLowSpaceColdError");
                    elemErr.InnerText = "0";
                    nodeErrors.AppendChild(elemErr);

                    doc.AppendChild(nodeErrors);
                    SaveXml(doc, _DalvoniaPaths.DalvoniaErrorManagment);
                }
                return true;
            }
            catch (Exception xEgen)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes doc to path after clearing hidden and read-only attributes, so an existing file
        /// can be replaced. Null or empty arguments are ignored and save errors are swallowed, so
        /// callers cannot tell whether the write happened.
        /// </summary>
        public static void SaveXml(XmlDocument doc, string path)
        {
            if (string.IsNullOrEmpty(path) || doc == null) return;
            if (File.Exists(path))
            {
                try
                {
                    FileAttributes fAttrib = File.GetAttributes(path);
                    if ((fAttrib & FileAttributes.Hidden) == FileAttributes.Hidden || (fAttrib & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        fAttrib = (FileAttributes)fAttrib & ~FileAttributes.ReadOnly;
                        fAttrib = (FileAttributes)fAttrib & ~FileAttributes.Hidden;
                        File.SetAttributes(path, fAttrib);
                    }
                }
                catch (Exception attribExc)
                {

                }
            }

            try
            {
                doc.Save(path);
            }
            catch (Exception saveExc)
            {
                //ignore
            }
        }

        /// <summary>
        /// Rebuilds the whole errors file from the in-memory timestamps as UTC FILETIME ticks,
        /// writing "0" for DateTime.MinValue so LoadErrorsXML reads it back as never. Because the
        /// file is regenerated each time, only the nodes written here remain in it.
        /// </summary>
        public void SaveDalvoniaErrors()
        {
            
            XmlDocument doc = new XmlDocument();
            XmlNode nodeErrors = doc.CreateElement("DalvoniaErrors");
            
            XmlElement elemErr = doc.CreateElement("LastAccountExpired");
            elemErr.InnerText = _DalvoniaErrors.LastAccountExpired != DateTime.MinValue ? _DalvoniaErrors.LastAccountExpired.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastAccountSuspended");
            elemErr.InnerText = _DalvoniaErrors.LastAccountSuspended != DateTime.MinValue ? _DalvoniaErrors.LastAccountSuspended.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastAccountQuotaExceeded");
            elemErr.InnerText = _DalvoniaErrors.LastAccountQuotaExceeded != DateTime.MinValue ? _DalvoniaErrors.LastAccountQuotaExceeded.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastUserSuspended");
            elemErr.InnerText = _DalvoniaErrors.LastUserSuspended != DateTime.MinValue ? _DalvoniaErrors.LastUserSuspended.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastInvalidUsername");
            elemErr.InnerText = _DalvoniaErrors.LastInvalidUsername != DateTime.MinValue ? _DalvoniaErrors.LastInvalidUsername.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastInvalidPassword");
            elemErr.InnerText = _DalvoniaErrors.LastInvalidPassword != DateTime.MinValue ? _DalvoniaErrors.LastInvalidPassword.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastUserQuotaExceeded");
            elemErr.InnerText = _DalvoniaErrors.LastUserQuotaExceeded != DateTime.MinValue ? _DalvoniaErrors.LastUserQuotaExceeded.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastMachineSuspended");
            elemErr.InnerText = _DalvoniaErrors.LastMachineSuspended != DateTime.MinValue ? _DalvoniaErrors.LastMachineSuspended.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            elemErr = doc.CreateElement("LastMachineArchived");
            elemErr.InnerText = _DalvoniaErrors.LastMachineArchived != DateTime.MinValue ? _DalvoniaErrors.LastMachineArchived.ToFileTimeUtc().ToString() : "0";
            nodeErrors.AppendChild(elemErr);

            // These entries are wrapped in try so that a value ToFileTimeUtc cannot convert, such
            // as a date before 1601 other than MinValue, does not stop the rest of the file from
            // being written.
            try
            {
                elemErr = doc.CreateElement("LastColdStorageExceeded");
                elemErr.InnerText = _DalvoniaErrors.LastColdStorageExceeded != DateTime.MinValue ? _DalvoniaErrors.LastColdStorageExceeded.ToFileTimeUtc().ToString() : "0";
                nodeErrors.AppendChild(elemErr);
            }
            catch { }

            try
            {
                elemErr = doc.CreateElement("LastServerAuthCheck");
                elemErr.InnerText = _DalvoniaErrors.LastServerAuthCheck != DateTime.MinValue ? _DalvoniaErrors.LastServerAuthCheck.ToFileTimeUtc().ToString() : "0";
                nodeErrors.AppendChild(elemErr);
            }
            catch { }

            try
            {
                elemErr = doc.CreateElement("LastMachineDeleted");
                elemErr.InnerText = _DalvoniaErrors.LastMachineDeleted != DateTime.MinValue ? _DalvoniaErrors.LastMachineDeleted.ToFileTimeUtc().ToString() : "0";
                nodeErrors.AppendChild(elemErr);
            }
            catch { }
            
            try
            {
                elemErr = doc.CreateElement("LastLowSpaceInstantError");
                elemErr.InnerText = _DalvoniaErrors.LastLowSpaceInstantError != DateTime.MinValue ? _DalvoniaErrors.LastLowSpaceInstantError.ToFileTimeUtc().ToString() : "0";
                nodeErrors.AppendChild(elemErr);
            }
            catch { }

            try
            {
                elemErr = doc.CreateElement("LastCESDiskFull");
                elemErr.InnerText = _DalvoniaErrors.LastCESDiskFull != DateTime.MinValue ? _DalvoniaErrors.LastCESDiskFull.ToFileTimeUtc().ToString() : "0";
                nodeErrors.AppendChild(elemErr);
            }
            catch { }


            doc.AppendChild(nodeErrors);
            SaveXml(doc, _DalvoniaPaths.DalvoniaErrorManagment);
        }

        /// <summary>
        /// Moves the cache and temp folders under the user-chosen CacheFolder, keeping their names:
        /// for CacheFolder D:\Cache, the backup cache becomes D:\Cache\BackupCache\. Only the path
        /// strings change; no folder is created here. With an empty CacheFolder, the Data-folder
        /// paths from LoadFeaturesXML stay in use.
        /// </summary>
        public void UpdatePaths()
        {
            if (!string.IsNullOrEmpty(_Configurations.CacheFolder))
            {
                _DalvoniaPaths.BackupCacheDirectory = Path.Combine(_Configurations.CacheFolder, BackupCacheDirectoryName) + OSSepChar;
                _DalvoniaPaths.ThumbsCacheFolderPath = Path.Combine(_Configurations.CacheFolder, ThumbsCacheFolderName) + OSSepChar;
                _DalvoniaPaths.DeDupTempFolderPath = Path.Combine(_Configurations.CacheFolder, DeDupTempFolderName) + OSSepChar;
                _DalvoniaPaths.OnlineTempPath = Path.Combine(_Configurations.CacheFolder, OnlineTempPathName) + OSSepChar;
                _DalvoniaPaths.xDeltaTempFolder = Path.Combine(_Configurations.CacheFolder, xDeltaTempFolderName) + OSSepChar;
                _DalvoniaPaths.RSyncTempFolder = Path.Combine(_Configurations.CacheFolder, RSyncTempFolderName) + OSSepChar;
                _DalvoniaPaths.RAWImagesCach = Path.Combine(_Configurations.CacheFolder, RAWImagesCachName) + OSSepChar;
                _DalvoniaPaths.VSSCache = Path.Combine(_Configurations.CacheFolder, VSSCacheName) + OSSepChar;
                _DalvoniaPaths.CESTempFolder = Path.Combine(_Configurations.CacheFolder, CESTempFolderName) + OSSepChar;
                _DalvoniaPaths.CESSignTemp = Path.Combine(_Configurations.CacheFolder, CESSignTempName) + OSSepChar;
                // These derive from the relocated delta folders, so they must stay after the lines
                // that set xDeltaTempFolder and RSyncTempFolder.
                _DalvoniaPaths.xDeltaBlocksTemp = Path.Combine(_DalvoniaPaths.xDeltaTempFolder, DeltaBlocksTempName) + OSSepChar;
                _DalvoniaPaths.RSyncBlocksTemp = Path.Combine(_DalvoniaPaths.RSyncTempFolder, DeltaBlocksTempName) + OSSepChar;
            }
        }

        /// <summary>
        /// Reads branding names and options from the document found by GetBrandOptionsPath and
        /// marks the instance as branded. It returns false without changes when the file is absent.
        /// A missing or empty node keeps the current value, and an exception on one node resets
        /// only that field. A failure to load the document clears the company and product names and
        /// IsBranded.
        /// </summary>
        public bool LoadBrandingVars()
        {
            string BrandOptionsPath = GetBrandOptionsPath();
            if (!File.Exists(BrandOptionsPath)) return false;

            try
            {
                XmlDocument BrandingDoc = new XmlDocument();
                BrandingDoc.Load(BrandOptionsPath);

                XmlNode node;
                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/CompanyName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) _brandingVars.CompanyName = node.InnerText;
                }
                catch (Exception eGen)
                {
                    _brandingVars.CompanyName = string.Empty;
                }

                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/ProductName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) _brandingVars.ProductName = node.InnerText;
                }
                catch (Exception eGen)
                {
                    _brandingVars.ProductName = string.Empty;
                }

                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/ResellerID");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) _brandingVars.ResellerID = node.InnerText;
                }
                catch (Exception eGen)
                {
                    _brandingVars.ResellerID = string.Empty;
                }

                try
                {
                    // The branded main executable name replaces MainExecName and is also recorded
                    // in the branding object.
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/MainExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                    {
                        MainExecName = node.InnerText;
                        _brandingVars.ProductExeName = node.InnerText;
                    }
                }
                catch (Exception eGen)
                {
                    MainExecName = "DalvoniaCore.exe";
                }

                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/RestoreExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                    {
                        QuavaNixAppName = node.InnerText;
                        _brandingVars.RestoreExeName = node.InnerText;
                    }
                }
                catch (Exception eGen)
                {
                    QuavaNixAppName = "QuavaNix.exe";
                }

                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/RestoreExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) QuavaNixAppName = node.InnerText;
                }
                catch (Exception eGen)
                {
                    QuavaNixAppName = "QuavaNix.exe";
                }

                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/LauncherExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) DalvoniaLauncherAppName = node.InnerText;
                }
                catch (Exception eGen)
                {
                    DalvoniaLauncherAppName = "DalvoniaLauncher.exe";
                }

                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/PWCheckExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) DalvoniaPWCheckAppName = node.InnerText;
                }
                catch (Exception eGen)
                {
                    DalvoniaPWCheckAppName = "ZPasswordCheck.exe";
                }

                try
                {
                    node = BrandingDoc.SelectSingleNode("Brand/Vars/ServiceExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) DalvoniaServiceExeName = node.InnerText;
                }
                catch (Exception eGen)
                {
                    DalvoniaServiceExeName = "DalvoniaService.exe";
                }

                // Folder names get an underscore prefix and a suffix from the product name, so
                // product P1 gives _P1Cache and _P1Hybrid. A product named exactly Cache or Hybrid
                // gets _Cache or _Hybrid instead of _CacheCache or _HybridHybrid. The comparison
                // is case-sensitive.
                if (!string.IsNullOrEmpty(_brandingVars.ProductName))
                {
                    DalvoniaCacheDirName = string.Compare(_brandingVars.ProductName, "Cache") == 0 ? "_Cache" : string.Format("_{0}Cache", _brandingVars.ProductName);
                    HybridFolderName = string.Compare(_brandingVars.ProductName, "Hybrid") == 0 ? "_Hybrid" : string.Format("_{0}Hybrid", _brandingVars.ProductName);
                }

                try
                {
                    // BrandType is stored as an integer and cast to the enum. A missing node or
                    // non-numeric text selects FullyBranded; a number outside the enum is kept as
                    // is, because the cast does not check the range.
                    node = BrandingDoc.SelectSingleNode("Brand/Config/BrandType");
                    if (node != null)
                    {
                        _brandingVars.brandType = (BrandingVars.BrandType)Convert.ToInt32(node.InnerText);
                    }
                    else
                    {
                        _brandingVars.brandType = BrandingVars.BrandType.FullyBranded;
                    }
                }
                catch (Exception eGen)
                {
                    _brandingVars.brandType = BrandingVars.BrandType.FullyBranded;
                }

                try
                {
                    // A present but empty BrandLinkId node sets an empty id; a missing node leaves
                    // the previous value.
                    node = BrandingDoc.SelectSingleNode("Brand/Config/BrandLinkId");
                    if (node != null)
                    {
                        _brandingVars.BrandLinkId = node.InnerText;
                    }
                }
                catch (Exception eGen)
                {
                    _brandingVars.BrandLinkId = string.Empty;
                }

                // Reaching this line only requires the document to load, so a branding file with
                // none of the nodes still marks the instance as branded.
                _brandingVars.IsBranded = true;
                return true;
            }
            catch(Exception eGen)
            {
                _brandingVars.CompanyName = string.Empty;
                _brandingVars.ProductName = string.Empty;
                _brandingVars.IsBranded = false;
                return false;
            }
        }

        /// <summary>
        /// Fills Configurations from one of three sources and writes the result back through
        /// SaveConfig. An existing Config.xml wins unless isForceFromXML or bResetSettings is set.
        /// Otherwise, an empty XML argument selects the feature defaults and a non-empty one is
        /// parsed as a Settings document from the server. Any exception restarts the method once
        /// with bResetSettings true and no XML, rebuilding from the feature defaults; an error on
        /// that pass returns false.
        /// </summary>
        public bool LoadConfigXML(string XML,bool isForceFromXML=false,bool bResetSettings=false)
        {
            try
            {
                XmlDocument doc;
                if (File.Exists(_DalvoniaPaths.ConfigPath) && !isForceFromXML && !bResetSettings)
                {
                    doc = new XmlDocument();
                    doc.Load(_DalvoniaPaths.ConfigPath);
                    // In Config.xml only "0" counts as false, so "1", "true" or any other text
                    // reads as true. Nodes read without a try, like this one, are required: a
                    // missing node throws and sends the load into the reset path, which discards
                    // the file's values.
                    _Configurations.Compression = doc.SelectSingleNode("Config/Compression").InnerText == "0" ? false : true;
                    _Configurations.Gamemode = doc.SelectSingleNode("Config/GameMode").InnerText == "0" ? false : true;
                    _Configurations.EnablePause = doc.SelectSingleNode("Config/AllowPause").InnerText == "0" ? false : true;
                    try
                    {
                        _Configurations.EnableSSL = doc.SelectSingleNode("Config/EnableSSL").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.EnableSSL = false;
                    }
                    // A missing or non-numeric MaxSpeedBytes gives 0.
                    XmlNode nodeMaxSpeed;
                    try
                    {
                        nodeMaxSpeed = doc.SelectSingleNode("Config/MaxSpeedBytes");
                        if (nodeMaxSpeed != null)
                            _Configurations.nUploadSpeedMax = (ulong)Convert.ToInt64(nodeMaxSpeed.InnerText);
                        else
                        {
                            _Configurations.nUploadSpeedMax = 0;
                        }                    
                    }
                    catch
                    {
                        _Configurations.nUploadSpeedMax = 0;
                    }
                    
                    try
                    {
                        _Configurations.ShowExitMessage = doc.SelectSingleNode("Config/ShowExitMessage").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.ShowExitMessage = true;
                    }

                    try
                    {
                        _Configurations.ShowBackgroundRunInfoBalloon = doc.SelectSingleNode("Config/ShowBackgroundRunInfoBalloon").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.ShowBackgroundRunInfoBalloon = true;
                    }

                    try
                    {
                        _Configurations.EnableMultiThreadedUpload = doc.SelectSingleNode("Config/EnableMultiThreadedUpload").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.EnableMultiThreadedUpload = false;
                    }
                    // The node name EnbaleHybridBackup is spelled exactly as SaveConfig writes it;
                    // renaming only one side breaks the round trip.
                    try
                    {
                        _Configurations.EnbaleHybridBackup = doc.SelectSingleNode("Config/EnbaleHybridBackup").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.EnbaleHybridBackup = false;
                    }
                    try
                    {
                        _Configurations.EnableHybridFilters = doc.SelectSingleNode("Config/EnableHybridFilters").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.EnableHybridFilters = false;
                    }
                    try
                    {
                        _Configurations.LimitHybridBackupSize = doc.SelectSingleNode("Config/LimitHybridBackupSize").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.LimitHybridBackupSize = false;
                    }

                    try
                    {
                        _Configurations.EnableAppExit = doc.SelectSingleNode("Config/AllowAppExit").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.EnableAppExit = true;
                    }
                    // AllowHiddenFiles and ShowHiddenFiles keep their current values when the node
                    // is missing, whereas most other optional flags reset to a fixed default.
                    try
                    {
                        _Configurations.AllowHiddenFiles = doc.SelectSingleNode("Config/AllowHiddenFiles").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        _Configurations.ShowHiddenFiles = doc.SelectSingleNode("Config/ShowHiddenFiles").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                    }
                    _Configurations.AllowBackupMarkers = doc.SelectSingleNode("Config/AllowBackupMarkers").InnerText == "0" ? false : true;
                    _Configurations.AllowBatteryMode = doc.SelectSingleNode("Config/AllowBatteryMode").InnerText == "0" ? false : true;
                    // When EnableContextMenu is missing, DisableContextMenu is read and inverted:
                    // "0" there means enabled, anything else disabled. If both are missing, the
                    // exception thrown inside the catch escapes to the reset path.
                    try
                    {
                        _Configurations.EnableContextMenu = doc.SelectSingleNode("Config/EnableContextMenu").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.EnableContextMenu = (doc.SelectSingleNode("Config/DisableContextMenu").InnerText == "0" ? false : true) ? false : true;
                    }
                    try
                    {
                        _Configurations.EnableAddFiles = doc.SelectSingleNode("Config/EnableCMInclude").InnerText == "0" ? false : true;
                    }
                    catch (Exception incExc)
                    {
                        _Configurations.EnableAddFiles = false;
                    }

                    try
                    {
                        _Configurations.EnablePassCode = doc.SelectSingleNode("Config/EPC").InnerText == "0" ? false : true;
                    }
                    catch (Exception epcExc)
                    {
                        _Configurations.EnablePassCode = false;
                    }

                    try
                    {
                        _Configurations.EnableSharing = doc.SelectSingleNode("Config/EnableSharing").InnerText == "0" ? false : true;
                    }
                    catch (Exception epcExc)
                    {
                        _Configurations.EnableSharing = true;
                    }

                    try
                    {
                        _Configurations.EnableUninstall = doc.SelectSingleNode("Config/EnableUninstall").InnerText == "0" ? false : true;
                    }
                    catch (Exception eexc)
                    {
                        _Configurations.EnableUninstall = true;
                    }

                    // PC holds the passcode as SaveConfig wrote it; a missing node clears it.
                    try
                    {
                        _Configurations.PassCode = doc.SelectSingleNode("Config/PC").InnerText;
                    }
                    catch (Exception epcExc)
                    {
                        _Configurations.PassCode = "";
                    }
                    // These flags are required: any one missing throws into the reset path.
                    _Configurations.EnableRemoveFiles = doc.SelectSingleNode("Config/EnableCMExclude").InnerText == "0" ? false : true;
                    _Configurations.EnableRunBackupNow = doc.SelectSingleNode("Config/RunBackupNow").InnerText == "0" ? false : true;
                    _Configurations.ThrottleEnabled = doc.SelectSingleNode("Config/ThrottleEnabled").InnerText == "0" ? false : true;
                    _Configurations.IsThrottleEnabledNow = doc.SelectSingleNode("Config/IsThrottleEnabledNow").InnerText == "0" ? false : true;
                    _Configurations.EnableTimedThrottling = doc.SelectSingleNode("Config/EnableTimedThrottling").InnerText == "0" ? false : true;
                    _Configurations.EnableLog = doc.SelectSingleNode("Config/EnableLog").InnerText == "0" ? false : true;
                    _Configurations.EnableAutoExclude = doc.SelectSingleNode("Config/EnableAutoExclude").InnerText == "0" ? false : true;
                    _Configurations.EnableStream = doc.SelectSingleNode("Config/EnableStream").InnerText == "0" ? false : true;
                    _Configurations.EnableColdStorage = doc.SelectSingleNode("Config/EnableColdStorage").InnerText == "0" ? false : true;

                    // int.Parse throws on a missing node or non-numeric text, which also triggers
                    // the reset path.
                    _Configurations.ThrottleSpeedBytes = int.Parse(doc.SelectSingleNode("Config/ThrottleSpeedBytes").InnerText);
                    _Configurations.ThrottleStartTime = int.Parse(doc.SelectSingleNode("Config/ThrottleStartTime").InnerText);
                    _Configurations.ThrottleEndTime = int.Parse(doc.SelectSingleNode("Config/ThrottleEndTime").InnerText);

                    // BlockLevelExt is required, but ForcedVssExt is optional and defaults to an
                    // empty string.
                    _Configurations.BlockLevelExt = doc.SelectSingleNode("Config/BlockLevelExt").InnerText;
                    try
                    {
                        _Configurations.ForcedVssExt = doc.SelectSingleNode("Config/ForcedVssExt").InnerText;
                    }
                    catch (Exception vx)
                    {
                        _Configurations.ForcedVssExt = "";
                    }
                    
                    // A blank or missing ServicePageName falls back to the ServerPageName feature.
                    // If that is empty too, the check further down throws and the reset path runs.
                    try
                    {
                        _Configurations.OnlineServiceURL = doc.SelectSingleNode("Config/ServicePageName").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
                        {
                            _Configurations.OnlineServiceURL = GetValue("AppConfig:ServerPageName", Settings.SettingsType.FeaturesSetting).ToString();
                        }
                    }
                    catch
                    {
                        _Configurations.OnlineServiceURL = GetValue("AppConfig:ServerPageName", Settings.SettingsType.FeaturesSetting).ToString();                    
                    }
                    try
                    {
                        _Configurations.ExceptionsLogServiceURL = doc.SelectSingleNode("Config/ExceptionsLogServiceURL").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.ExceptionsLogServiceURL))
                        {
                            _Configurations.ExceptionsLogServiceURL = GetValue("AppConfig:ExceptionsLogServiceURL", Settings.SettingsType.FeaturesSetting).ToString();
                        }
                    }
                    catch
                    {
                        _Configurations.ExceptionsLogServiceURL = GetValue("AppConfig:ExceptionsLogServiceURL", Settings.SettingsType.FeaturesSetting).ToString();
                    }
                    // An empty CacheFolder keeps the Data-folder caches. A non-empty one makes the
                    // end of this method call UpdatePaths.
                    try
                    {
                        _Configurations.CacheFolder = doc.SelectSingleNode("Config/CacheFolder").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.CacheFolder))
                        {
                            _Configurations.CacheFolder = "";
                        }
                    }
                    catch
                    {
                        _Configurations.CacheFolder = "";
                    }
                    try
                    {
                        _Configurations.HybridBackupFolder = doc.SelectSingleNode("Config/HybridBackupFolder").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.HybridBackupFolder))
                        {
                            _Configurations.HybridBackupFolder = "";
                        }
                    }
                    catch
                    {
                        _Configurations.HybridBackupFolder = "";
                    }
                    // A blank or missing LinkSourceID falls back to the feature value, which is an
                    // empty string if that key is also missing.
                    try
                    {
                        _Configurations.LinkSourceID = doc.SelectSingleNode("Config/LinkSourceID").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.LinkSourceID))
                        {
                            _Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", Settings.SettingsType.FeaturesSetting);                            
                        }
                    }
                    catch
                    {
                        _Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", Settings.SettingsType.FeaturesSetting);                        
                    }
                    
                    
                    try
                    {
                        _Configurations.AllowAllWifi = doc.SelectSingleNode("Config/AllowAllWifi").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.AllowAllWifi = true;
                    }

                    try
                    {
                        _Configurations.IsOldVersion = doc.SelectSingleNode("Config/IsOldVersion").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.IsOldVersion = false;
                    }


                    // An empty or missing Wi-Fi safe list forces AllowAllWifi to true, overriding
                    // the AllowAllWifi node read above.
                    try
                    {
                        _Configurations.WifiSafelist = doc.SelectSingleNode("Config/WifiSafelist").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.WifiSafelist))
                        {
                            _Configurations.AllowAllWifi = true;
                        }
                    }
                    catch
                    {
                        _Configurations.WifiSafelist = string.Empty;
                        _Configurations.AllowAllWifi = true;
                    }

                    if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
                    {
                        throw new Exception("Failed reading server URL");
                    }
                    // Schedule start, end and days are read only when interval backups are off.
                    // With intervals on, they keep their previous values, and SaveConfig writes
                    // those back unchanged.
                    _Configurations.EnableBackupInterval = doc.SelectSingleNode("Config/EnableBackupInterval").InnerText == "0" ? false : true;
                    _Configurations.BackupInterval = int.Parse(doc.SelectSingleNode("Config/BackupInterval").InnerText);

                    if (!_Configurations.EnableBackupInterval)
                    {
                        _Configurations.ScheduleStartTime = int.Parse(doc.SelectSingleNode("Config/ScheduleStartTime").InnerText);
                        _Configurations.ScheduleEndTime = int.Parse(doc.SelectSingleNode("Config/ScheduleEndTime").InnerText);
                        _Configurations.ScheduleDays = int.Parse(doc.SelectSingleNode("Config/ScheduleDays").InnerText);
                    }
                    
                    // Fixed defaults used below: connection types 7, full scan every 1440 minutes
                    // (24 × 60), thumbnails up to 41943040 bytes (40 × 1024 × 1024), a 100 GB
                    // hybrid limit and a five-minute start delay.
                    try
                    {
                        _Configurations.AllowedConnectionsTypes = int.Parse(doc.SelectSingleNode("Config/AllowedConnectionsTypes").InnerText);
                    }
                    catch
                    {
                        _Configurations.AllowedConnectionsTypes = 7;
                    }

                    try
                    {
                        _Configurations.FullScanInterval = int.Parse(doc.SelectSingleNode("Config/FullScanInterval").InnerText);
                    }
                    catch
                    {
                        _Configurations.FullScanInterval = 24 * 60;
                    }

                    try
                    {
                        _Configurations.thumbSizeBytes = ulong.Parse(doc.SelectSingleNode("Config/MaxThumbImageBytes").InnerText);
                    }
                    catch (Exception e)
                    {
                        _Configurations.thumbSizeBytes = (40 * 1024 * 1024);
                    }

                    try
                    {
                        _Configurations.HybridSizeinGB = int.Parse(doc.SelectSingleNode("Config/HybridSizeinGB").InnerText);
                    }
                    catch
                    {
                        _Configurations.HybridSizeinGB = 100;
                    }
                    try
                    {
                        _Configurations.DelayStartMinutes = int.Parse(doc.SelectSingleNode("Config/DelayStartMinutes").InnerText);
                    }
                    catch
                    {
                        _Configurations.DelayStartMinutes = 5;
                    }
                    try
                    {
                        _Configurations.EnableRAWProcessing = doc.SelectSingleNode("Config/EnableRAWProcessing").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.EnableRAWProcessing = true;
                    }
                    try
                    {
                        _Configurations.IsColdSmartSelection = doc.SelectSingleNode("Config/IsColdSmartSelection").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.IsColdSmartSelection = false;
                    }
                    try
                    {
                        _Configurations.ShowNoConfigToast = doc.SelectSingleNode("Config/ShowNoConfigToast").InnerText == "0" ? false : true;
                    }
                    catch
                    {
                        _Configurations.ShowNoConfigToast = true;
                    }

                    // Timestamps are UTC FILETIME ticks. A missing node or bad text gives
                    // DateTime.MinValue, but a stored "0" converts to the FILETIME origin at the
                    // start of 1601 rather than to MinValue.
                    XmlNode nodeTExpPopup;
                    try
                    {
                        nodeTExpPopup = doc.SelectSingleNode("Config/LastTrialExpiredPopupShown");
                        _Configurations.LastTrialExpiredPopupShown = nodeTExpPopup != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeTExpPopup.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastTrialExpiredPopupShown = DateTime.MinValue;
                    }

                    try
                    {
                        nodeTExpPopup = doc.SelectSingleNode("Config/UpdateLevel");
                        // UpdateLevel is stored as an integer and cast to the enum; a missing node
                        // or bad text means Regular.
                        _Configurations.updateLevel = nodeTExpPopup != null ? (Configurations.UpdateLevel)Convert.ToInt32(nodeTExpPopup.InnerText) : Configurations.UpdateLevel.Regular;
                    }
                    catch
                    {
                        _Configurations.updateLevel = Configurations.UpdateLevel.Regular;
                    }
                    
                    try
                    {
                        // The short node names map as follows, matching SaveConfig: LSCA is
                        // LastFailedClientAccess, LSOVR is LastOldVersionFlagReceived, LSUC is
                        // LastUpdateCheck and LSSSLF is LastForcedSSL.
                        nodeTExpPopup = doc.SelectSingleNode("Config/LSCA");
                        _Configurations.LastFailedClientAccess = nodeTExpPopup != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeTExpPopup.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastFailedClientAccess = DateTime.MinValue;
                    }
                    
                    try
                    {
                        nodeTExpPopup = doc.SelectSingleNode("Config/LSOVR");
                        _Configurations.LastOldVersionFlagReceived = nodeTExpPopup != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeTExpPopup.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastOldVersionFlagReceived = DateTime.MinValue;
                    }

                    try
                    {
                        nodeTExpPopup = doc.SelectSingleNode("Config/LSUC");
                        _Configurations.LastUpdateCheck = nodeTExpPopup != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeTExpPopup.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastUpdateCheck = DateTime.MinValue;
                    }

                    try
                    {
                        nodeTExpPopup = doc.SelectSingleNode("Config/LSSSLF");
                        _Configurations.LastForcedSSL = nodeTExpPopup != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeTExpPopup.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastForcedSSL = DateTime.MinValue;
                    }


                    // "0" is mapped to "-1", and FromFileTimeUtc throws on negative ticks. So both
                    // "0" and the "-1" that SaveConfig writes for MinValue end in the catch and
                    // give DateTime.MinValue.
                    try
                    {
                        nodeTExpPopup = doc.SelectSingleNode("Config/LastSuccessScan");
                        string strLastScan = "-1";
                        if (nodeTExpPopup != null)
                        {
                            strLastScan = nodeTExpPopup.InnerText;
                            if (strLastScan == "0") strLastScan = "-1";
                        }
                        
                        _Configurations.LastSuccessScan = nodeTExpPopup != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(strLastScan)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastSuccessScan = DateTime.MinValue;   
                    }
                    // Without a StorageType node, the type is chosen from the account totals
                    // loaded by LoadUserInfo: instant and cold when both totals are set, instant
                    // only when only the instant total is set, cold only when only the cold total
                    // is set. When both are zero, the value is unchanged.
                    try
                    {
                        _Configurations.StorageType = int.Parse(doc.SelectSingleNode("Config/StorageType").InnerText);
                    }
                    catch
                    {
                        if (_OnlineSettings.TotalSpaceAccount > 0 && _OnlineSettings.TotalColdStorageAccount != 0)
                            _Configurations.StorageType = int.Parse(StorageType.InstantAndColdStorage.ToString());
                        else if (_OnlineSettings.TotalSpaceAccount > 0 && _OnlineSettings.TotalColdStorageAccount == 0)
                            _Configurations.StorageType = int.Parse(StorageType.InstantStorage.ToString());
                        else if (_OnlineSettings.TotalSpaceAccount <= 0 && _OnlineSettings.TotalColdStorageAccount != 0)
                            _Configurations.StorageType = int.Parse(StorageType.ColdStorage.ToString());
                    }
                    try
                    {
                        // Any positive integer enables CES notifications, and a missing or
                        // non-numeric node enables them too.
                        _Configurations.ShowCESNotification = int.Parse(doc.SelectSingleNode("Config/ShowCESNotification").InnerText) > 0;
                    }
                    catch (Exception)
                    {
                        _Configurations.ShowCESNotification = true;
                    }

                    _Configurations.OnlineServiceURL = _Configurations.EnableSSL ? _Configurations.OnlineServiceURL.Replace("http://", "https://") :
                        _Configurations.OnlineServiceURL.Replace("https://", "http://");
                    _Configurations.ExceptionsLogServiceURL = _Configurations.EnableSSL ? _Configurations.ExceptionsLogServiceURL.Replace("http://", "https://") :
                        _Configurations.ExceptionsLogServiceURL.Replace("https://", "http://");
                    // Saving right after loading writes back the defaults filled in above, so
                    // optional nodes missing from the file are present from then on.
                    SaveConfig();
                }
                else
                {
                    //load from feature
                    string rootPath = AppDomain.CurrentDomain.BaseDirectory;
                    string strXml = string.Empty;
                    bool bSuccess = false;
                    // Feature-default branch, also taken by the reset pass. Its values come from
                    // GetValue, so LoadFeaturesXML must already have filled the feature
                    // dictionary. Failing to load the feature file here throws and ends the load.
                    if (string.IsNullOrEmpty(XML))
                    {
                        lock(_featuresLock)
                        {
                            bSuccess = LoadSecureFile(rootPath + OSSepChar + FeaturesNameEnc, _FK, ref strXml);                            
                        }
                        doc = new XmlDocument();
                        if (bSuccess)
                        {
                            doc.LoadXml(strXml);
                        }
                        else
                        {
                            doc.Load(rootPath + OSSepChar + FeaturesName);
                        }
                        
                        // GetValue returns an empty string for a missing key. Flags compared with
                        // "0" therefore read a missing key as true, while the flags below compared
                        // with "1", such as EnableSSL, read it as false.
                        _Configurations.Compression = GetValue("AppConfig:Compression", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.Gamemode = GetValue("AppConfig:GameMode", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.EnablePause = GetValue("AppConfig:AllowPause", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.AllowHiddenFiles = GetValue("AppConfig:AllowHiddenFiles", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.ShowHiddenFiles = GetValue("AppConfig:ShowHiddenFiles", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.AllowBackupMarkers = GetValue("AppConfig:AllowBackupMarkers", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.AllowBatteryMode = GetValue("AppConfig:AllowBatteryMode", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;

                        try
                        {
                            _Configurations.EnableSSL = GetValue("AppConfig:EnableSSL", Settings.SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
                        }
                        catch
                        {
                            _Configurations.EnableSSL = false;
                        }

                        try
                        {
                            _Configurations.EnableMultiThreadedUpload = GetValue("AppConfig:EnableMultiThreadedUpload", Settings.SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
                        }
                        catch
                        {
                            _Configurations.EnableMultiThreadedUpload = false;
                        }

                        try
                        {
                            _Configurations.EnbaleHybridBackup = GetValue("AppConfig:EnbaleHybridBackup", Settings.SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
                        }
                        catch
                        {
                            _Configurations.EnbaleHybridBackup = false;
                        }
                        // Hybrid filters always start disabled when settings come from the feature
                        // defaults.
                        _Configurations.EnableHybridFilters = false;
                        try
                        {
                            _Configurations.LimitHybridBackupSize = GetValue("AppConfig:LimitHybridBackupSize", Settings.SettingsType.FeaturesSetting).ToString() == "1" ? true : false;
                        }
                        catch
                        {
                            _Configurations.LimitHybridBackupSize = false;
                        }
                        
                        try
                        {
                            _Configurations.EnableAppExit = GetValue("AppConfig:AllowAppExit", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableAppExit = true;
                        }
                        try
                        {
                            _Configurations.EnableContextMenu = GetValue("AppConfig:EnableContextMenu", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableContextMenu = (GetValue("AppConfig:DisableContextMenu", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true) ? false : true;
                        }
                        _Configurations.EnableAddFiles = GetValue("AppConfig:EnableCMInclude", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.EnableRemoveFiles = GetValue("AppConfig:EnableCMExclude", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.EnableRunBackupNow = GetValue("AppConfig:RunBackupNow", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;

                        _Configurations.ThrottleEnabled = GetValue("AppConfig:ThrottleEnabled", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.EnableTimedThrottling = GetValue("AppConfig:EnableTimedThrottling", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        // Throttling is active right away only when it is enabled and not
                        // time-based. Enabled with timing gives false here, enabled without timing
                        // gives true, and disabled gives false.
                        if (_Configurations.ThrottleEnabled)
                        {
                            if (_Configurations.EnableTimedThrottling)
                            {
                                _Configurations.IsThrottleEnabledNow = false;
                            }
                            else
                            {
                                _Configurations.IsThrottleEnabledNow = true;
                            }
                        }
                        else
                        {
                            _Configurations.IsThrottleEnabledNow = false;
                        }
                        try
                        {
                            _Configurations.EnableLog = GetValue("AppConfig:EnableLog", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableLog = false;
                        }
                        try
                        {
                            _Configurations.EnableAutoExclude = GetValue("AppConfig:EnableAutoExclude", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableAutoExclude = false;
                        }
                        try
                        {
                            _Configurations.EnableStream = GetValue("AppConfig:EnableStream", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableStream = false;
                        }
                        try
                        {
                            _Configurations.EnableColdStorage = GetValue("AppConfig:EnableColdStorage", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableColdStorage = false;
                        }

                        // A missing numeric key reaches int.Parse as an empty string and throws.
                        // On the reset pass, that ends the method with false.
                        _Configurations.ThrottleSpeedBytes = int.Parse(GetValue("AppConfig:ThrottleSpeedBytes", Settings.SettingsType.FeaturesSetting).ToString());
                        _Configurations.ThrottleStartTime = int.Parse(GetValue("AppConfig:ThrottleStartTime", Settings.SettingsType.FeaturesSetting).ToString());
                        _Configurations.ThrottleEndTime = int.Parse(GetValue("AppConfig:ThrottleEndTime", Settings.SettingsType.FeaturesSetting).ToString());
                        _Configurations.BlockLevelExt = GetValue("AppConfig:BlockLevelExt", Settings.SettingsType.FeaturesSetting).ToString();
                        try
                        {
                            _Configurations.ForcedVssExt = GetValue("AppConfig:ForcedVssExt", Settings.SettingsType.FeaturesSetting).ToString();
                        }
                        catch (Exception vx)
                        {
                            _Configurations.ForcedVssExt = "";
                        }
                        _Configurations.OnlineServiceURL = GetValue("AppConfig:ServerPageName", Settings.SettingsType.FeaturesSetting).ToString();
                        _Configurations.ExceptionsLogServiceURL = GetValue("AppConfig:ExceptionsLogServiceURL", Settings.SettingsType.FeaturesSetting).ToString();
                        _Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", Settings.SettingsType.FeaturesSetting);
                        // This branch does not take the Wi-Fi, version, cache or hybrid folder
                        // settings from the features: they start empty, with all networks allowed.
                        _Configurations.WifiSafelist = "";
                        _Configurations.AllowAllWifi = true;
                        _Configurations.IsOldVersion = false;
                        _Configurations.CacheFolder = string.Empty;
                        _Configurations.HybridBackupFolder = string.Empty;

                        // A configuration without a server URL is rejected. On the first pass this
                        // falls back to the reset path; on the reset pass it returns false.
                        if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
                        {
                            throw new Exception("Failed reading server URL");
                        }
                        _Configurations.EnableBackupInterval = GetValue("AppConfig:EnableBackupInterval", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        _Configurations.BackupInterval = int.Parse(GetValue("AppConfig:BackupInterval", Settings.SettingsType.FeaturesSetting).ToString());
                        
                        if (!_Configurations.EnableBackupInterval)
                        {
                            _Configurations.ScheduleStartTime = int.Parse(GetValue("AppConfig:ScheduleStartTime", Settings.SettingsType.FeaturesSetting).ToString());
                            _Configurations.ScheduleEndTime = int.Parse(GetValue("AppConfig:ScheduleEndTime", Settings.SettingsType.FeaturesSetting).ToString());
                            _Configurations.ScheduleDays = int.Parse(GetValue("AppConfig:ScheduleDays", Settings.SettingsType.FeaturesSetting).ToString());
                        }

                        try
                        {
                            _Configurations.AllowedConnectionsTypes = int.Parse(GetValue("AppConfig:AllowedConnectionsTypes", Settings.SettingsType.FeaturesSetting).ToString());
                        }
                        catch
                        {
                            _Configurations.AllowedConnectionsTypes = 7;
                        }
                        try
                        {
                            _Configurations.FullScanInterval = int.Parse(GetValue("AppConfig:FullScanInterval", Settings.SettingsType.FeaturesSetting).ToString());
                        }
                        catch
                        {
                            _Configurations.FullScanInterval = 24 * 60;
                        }
                        try
                        {
                            _Configurations.thumbSizeBytes = ulong.Parse(GetValue("AppConfig:MaxThumbImageBytes", Settings.SettingsType.FeaturesSetting).ToString());
                        }
                        catch
                        {
                            //40MB default
                            _Configurations.thumbSizeBytes = (40 * 1024 * 1024);
                        }
                        try
                        {
                            _Configurations.HybridSizeinGB = int.Parse(GetValue("AppConfig:HybridSizeinGB", Settings.SettingsType.FeaturesSetting).ToString());
                        }
                        catch
                        {
                            _Configurations.HybridSizeinGB = 100;
                        }
                        try
                        {
                            _Configurations.DelayStartMinutes = int.Parse(GetValue("AppConfig:DelayStartMinutes", Settings.SettingsType.FeaturesSetting).ToString());
                        }
                        catch
                        {
                            _Configurations.DelayStartMinutes = 5;
                        }
                        try
                        {
                            _Configurations.EnableRAWProcessing = GetValue("AppConfig:EnableRAWProcessing", Settings.SettingsType.FeaturesSetting).ToString() == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableRAWProcessing = true;
                        }

                        _Configurations.ShowExitMessage = true;
                        _Configurations.ShowBackgroundRunInfoBalloon = true;

                        _Configurations.OnlineServiceURL = _Configurations.EnableSSL ? _Configurations.OnlineServiceURL.Replace("http://", "https://") :
                        _Configurations.OnlineServiceURL.Replace("https://", "http://");
                        _Configurations.ExceptionsLogServiceURL = _Configurations.EnableSSL ? _Configurations.ExceptionsLogServiceURL.Replace("http://", "https://") :
                        _Configurations.ExceptionsLogServiceURL.Replace("https://", "http://");
                        // Client-protection options are fixed here: passcode off and cleared,
                        // sharing and uninstall allowed.
                        _Configurations.ShowNoConfigToast = true;
                        _Configurations.EnablePassCode = false;
                        _Configurations.EnableSharing = true;
                        _Configurations.EnableUninstall = true;
                        _Configurations.PassCode = "";
                        SaveConfig();
                    }
                    else
                    {
                        // Server branch: XML is a Settings document, parsed directly.
                        // OnlineServiceURL is not taken from it; only its current scheme is
                        // adjusted further down.
                        doc = new XmlDocument();
                        doc.LoadXml(XML);
                        

                        try
                        {
                            _Configurations.EnablePassCode = doc.SelectSingleNode("Settings/EnableClientPasscode").InnerText == "0" ? false : true;
                        }
                        catch (Exception epcExc)
                        {
                            _Configurations.EnablePassCode = false;
                        }
                    

                        // These four flags are required in the server document. A missing one
                        // throws into the reset path, which discards the whole server document and
                        // rebuilds from the feature defaults.
                        _Configurations.Compression = doc.SelectSingleNode("Settings/Compression").InnerText == "0" ? false : true;
                        _Configurations.Gamemode = doc.SelectSingleNode("Settings/GameMode").InnerText == "0" ? false : true;
                        _Configurations.EnablePause = doc.SelectSingleNode("Settings/AllowPause").InnerText == "0" ? false : true;
                        _Configurations.AllowHiddenFiles = doc.SelectSingleNode("Settings/AllowHiddenFiles").InnerText == "0" ? false : true;

                        try
                        {
                       
                        _Configurations.EnableAppExit = doc.SelectSingleNode("Settings/AllowAppExit").InnerText == "0" ? false : true;
                        }
                        catch (Exception exit)
                        {
                            _Configurations.EnableAppExit = true;
                        }
                        try
                        {
                            _Configurations.EnableSSL = doc.SelectSingleNode("Settings/EnableSSL").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableSSL = false;
                        }
                        try
                        {
                            _Configurations.ShowExitMessage = doc.SelectSingleNode("Settings/ShowExitMessage").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.ShowExitMessage = true;
                        }
                        try
                        {
                            _Configurations.ShowBackgroundRunInfoBalloon = doc.SelectSingleNode("Settings/ShowBackgroundRunInfoBalloon").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.ShowBackgroundRunInfoBalloon = true;
                        }
                        try
                        {
                            _Configurations.EnableMultiThreadedUpload = doc.SelectSingleNode("Settings/EnableMultiThreadedUpload").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableMultiThreadedUpload = false;
                        }
                        
                        try
                        {
                            _Configurations.ShowHiddenFiles = doc.SelectSingleNode("Settings/ShowHiddenFiles").InnerText == "0" ? false : true;
                        }
                        catch (Exception ex)
                        {

                        }

                        // A missing AllowAllWifi keeps the current value, but a missing
                        // WifiSafelist clears the list and allows all networks.
                        try
                        {
                            _Configurations.AllowAllWifi = doc.SelectSingleNode("Settings/AllowAllWifi").InnerText == "0" ? false : true;
                        }
                        catch (Exception ex)
                        {

                        }

                        try
                        {
                            _Configurations.WifiSafelist = doc.SelectSingleNode("Settings/WifiSafelist").InnerText;
                        }
                        catch (Exception ex)
                        {
                            _Configurations.WifiSafelist = "";
                            _Configurations.AllowAllWifi = true;
                        }
                        
                        _Configurations.AllowBackupMarkers = doc.SelectSingleNode("Settings/AllowBackupMarkers").InnerText == "0" ? false : true;
                        _Configurations.AllowBatteryMode = doc.SelectSingleNode("Settings/AllowBatteryMode").InnerText == "0" ? false : true;
                        
                        try
                        {
                            _Configurations.EnableContextMenu = doc.SelectSingleNode("Settings/EnableContextMenu").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableContextMenu = (doc.SelectSingleNode("Settings/DisableContextMenu").InnerText == "0" ? false : true) ? false : true;
                        }
                        _Configurations.EnableAddFiles = doc.SelectSingleNode("Settings/EnableCMInclude").InnerText == "0" ? false : true;
                        _Configurations.EnableRemoveFiles = doc.SelectSingleNode("Settings/EnableCMExclude").InnerText == "0" ? false : true;

                        try
                        {
                            _Configurations.EnablePassCode = doc.SelectSingleNode("Settings/EnableClientPasscode").InnerText == "0" ? false : true;
                        }
                        catch (Exception epcExc)
                        {
                            _Configurations.EnablePassCode = false;
                        }

                        try
                        {
                            // The server's EnableClientSharing and EnableUninstallingDalvonia
                            // nodes feed EnableSharing and EnableUninstall, which SaveConfig
                            // stores under the shorter names EnableSharing and EnableUninstall.
                            _Configurations.EnableSharing = doc.SelectSingleNode("Settings/EnableClientSharing").InnerText == "0" ? false : true;
                        }
                        catch (Exception epcExc)
                        {
                            _Configurations.EnableSharing = true;
                        }

                        try
                        {
                            _Configurations.EnableUninstall = doc.SelectSingleNode("Settings/EnableUninstallingDalvonia").InnerText == "0" ? false : true;
                        }
                        catch (Exception eexc)
                        {
                            _Configurations.EnableUninstall = true;
                        }

                        try
                        {
                            // The plain passcode from the server is stored only as its SHA-256
                            // Base64 hash, so Config.xml holds the hash in the PC node.
                            _Configurations.PassCode = GetSHA(doc.SelectSingleNode("Settings/ClientPasscode").InnerText);
                        }
                        catch (Exception epcExc)
                        {
                            _Configurations.PassCode = "";
                        }

                        _Configurations.EnableRunBackupNow = doc.SelectSingleNode("Settings/RunBackupNow").InnerText == "0" ? false : true;
                        _Configurations.ThrottleEnabled = doc.SelectSingleNode("Settings/ThrottleEnabled").InnerText == "0" ? false : true;
                        _Configurations.EnableTimedThrottling = doc.SelectSingleNode("Settings/EnableTimedThrottling").InnerText == "0" ? false : true;
                        if (_Configurations.ThrottleEnabled)
                        {
                            if (_Configurations.EnableTimedThrottling)
                            {
                                _Configurations.IsThrottleEnabledNow = false;
                            }
                            else
                            {
                                _Configurations.IsThrottleEnabledNow = true;
                            }
                        }
                        else
                        {
                            _Configurations.IsThrottleEnabledNow = false;
                        }
                        try
                        {
                            _Configurations.EnableLog = doc.SelectSingleNode("Settings/EnableLog").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            
                        }
                        try
                        {
                            _Configurations.EnableAutoExclude = doc.SelectSingleNode("Settings/EnableAutoExclude").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableAutoExclude = true;
                        }

                        try
                        {
                            // The server's GenerateImage node sets EnableStream, which
                            // NeedGenerateThumb checks before making thumbnails.
                            _Configurations.EnableStream = doc.SelectSingleNode("Settings/GenerateImage").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableStream = true;
                        }
                        try
                        {
                            _Configurations.EnableColdStorage = doc.SelectSingleNode("Settings/EnableColdStorage").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableColdStorage = false;
                        }

                        _Configurations.ThrottleSpeedBytes = int.Parse(doc.SelectSingleNode("Settings/ThrottleSpeedBytes").InnerText);
                        _Configurations.ThrottleStartTime = int.Parse(doc.SelectSingleNode("Settings/ThrottleStartTime").InnerText);
                        _Configurations.ThrottleEndTime = int.Parse(doc.SelectSingleNode("Settings/ThrottleEndTime").InnerText);
                        _Configurations.BlockLevelExt = doc.SelectSingleNode("Settings/BlockLevelExt").InnerText;
                        try
                        {
                            _Configurations.ForcedVssExt = doc.SelectSingleNode("Settings/ForcedVssExt").InnerText;
                        }
                        catch (Exception vx)
                        {
                            _Configurations.ForcedVssExt = "";
                        }

                        try
                        {
                            _Configurations.CacheFolder = doc.SelectSingleNode("Settings/CacheFolder").InnerText;
                        }
                        catch
                        {
                            _Configurations.CacheFolder = string.Empty;
                        }

                        _Configurations.EnableBackupInterval = doc.SelectSingleNode("Settings/EnableBackupInterval").InnerText == "0" ? false : true;
                        _Configurations.BackupInterval = int.Parse(doc.SelectSingleNode("Settings/BackupInterval").InnerText);

                        if (!_Configurations.EnableBackupInterval)
                        {
                            _Configurations.ScheduleStartTime = int.Parse(doc.SelectSingleNode("Settings/ScheduleStartTime").InnerText);
                            // A missing ScheduleEndTime becomes -1, while a missing start time or
                            // days value throws into the reset path.
                            try
                            {
                                _Configurations.ScheduleEndTime = int.Parse(doc.SelectSingleNode("Settings/ScheduleEndTime").InnerText);
                            }
                            catch (Exception belloExc)
                            {
                                _Configurations.ScheduleEndTime = -1;
                            }
                            _Configurations.ScheduleDays = int.Parse(doc.SelectSingleNode("Settings/ScheduleDays").InnerText);
                        }

                        try
                        {
                            _Configurations.AllowedConnectionsTypes = int.Parse(doc.SelectSingleNode("Settings/AllowedConnectionsTypes").InnerText);
                        }
                        catch
                        {
                            _Configurations.AllowedConnectionsTypes = 7;
                        }

                        // The server node EnableHybrid feeds EnbaleHybridBackup; a missing node
                        // turns hybrid backup off.
                        try
                        {
                            _Configurations.EnbaleHybridBackup = doc.SelectSingleNode("Settings/EnableHybrid").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnbaleHybridBackup = false;
                        }
                        try
                        {
                            _Configurations.EnableHybridFilters = doc.SelectSingleNode("Settings/EnableHybridFilters").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableHybridFilters = false;
                        }

                        try
                        {
							// The server's hybrid base folder is normalized: alternate separators
							// become the platform separator, doubled separators collapse, and a
							// UNC prefix is restored after collapsing. For \\srv\\share,
							// collapsing gives \srv\share, the leading backslash is trimmed and \\
							// is put back, giving \\srv\share.
							string currentBhPath = doc.SelectSingleNode("Settings/HybridPath").InnerText;
                            currentBhPath = currentBhPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                            currentBhPath = currentBhPath.Replace("//", "/");
                            currentBhPath = DataXMLGenerator.GetFilteredPath(currentBhPath);
                            bool bIsUNC = currentBhPath.StartsWith("\\");
                            currentBhPath = currentBhPath.Replace("//", "/");
                            currentBhPath = currentBhPath.Replace("\\\\", "\\");
                            if (bIsUNC)
                            {
                                currentBhPath = currentBhPath.TrimStart(new char[] { '\\' });
                                currentBhPath = string.Format("\\\\{0}", currentBhPath);
                            }

                            // The stored HybridBackupFolder is the base folder plus three levels
                            // added by BuildHybridPath (HybridFolderName, machine name, user
                            // name), so three GetParent calls recover the base. For example,
                            // D:\B\_P1Hybrid\PC1\bob gives D:\B.
                            string expectedBhPath = "";

                            if (!string.IsNullOrEmpty(_Configurations.HybridBackupFolder))
                            {
                                try
                                {
                                    expectedBhPath = _Configurations.HybridBackupFolder;
                                    bool bIsUNCX = expectedBhPath.StartsWith("\\");
                                    DirectoryInfo dInfo = Directory.GetParent(expectedBhPath);
                                    dInfo = Directory.GetParent(dInfo.FullName);
                                    dInfo = Directory.GetParent(dInfo.FullName);
                                    expectedBhPath = dInfo.FullName;
                                    expectedBhPath = expectedBhPath.Replace("//", "/");
                                    expectedBhPath = expectedBhPath.Replace("\\\\", "\\");
                                    if (bIsUNCX)
                                    {
                                        expectedBhPath = expectedBhPath.TrimStart(new char[] { '\\' });
                                        expectedBhPath = string.Format("\\\\{0}", expectedBhPath);
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            
                            if (!string.IsNullOrEmpty(expectedBhPath))
                            {
                                // Trailing separators are trimmed on both sides so that D:\B and
                                // D:\B\ compare equal.
                                expectedBhPath = expectedBhPath.TrimEnd(new char[] { '\\', '/' });
                            }
                            
                            if (!string.IsNullOrEmpty(currentBhPath))
                            {
                                currentBhPath = currentBhPath.TrimEnd(new char[] { '\\', '/' });
                            }

                            // A case-insensitive match means the base folder is unchanged, and the
                            // existing hybrid folder, including any (n) suffix BuildHybridPath
                            // added, is kept. Only a different base builds a new folder.
                            if (string.Compare(expectedBhPath, currentBhPath, true) != 0)
                            {
                                _Configurations.HybridBackupFolder = currentBhPath;
                                string HybridPath = "";
                                // When the new folder cannot be built or written, hybrid backup is
                                // switched off.
                                if (!BuildHybridPath(_Configurations.HybridBackupFolder, out HybridPath) || string.IsNullOrEmpty(HybridPath))
                                {
                                    _Configurations.EnbaleHybridBackup = false;
                                    _Configurations.HybridBackupFolder = "";
                                }
                                _Configurations.HybridBackupFolder = HybridPath;
                            }
                        }
                        catch
                        {
                            _Configurations.HybridBackupFolder = string.Empty;
                        }

                        try
                        {
                            _Configurations.LimitHybridBackupSize = doc.SelectSingleNode("Settings/HybridHasLimit").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.LimitHybridBackupSize = false;
                        }
                        try
                        {
                            // The server node names differ from those in Config.xml:
                            // HybridHasLimit feeds LimitHybridBackupSize and LimitHybridSize feeds
                            // HybridSizeinGB.
                            _Configurations.HybridSizeinGB = int.Parse(doc.SelectSingleNode("Settings/LimitHybridSize").InnerText);
                        }
                        catch
                        {
                            _Configurations.HybridSizeinGB = 100;
                        }

                        try
                        {
                            _Configurations.DelayStartMinutes = int.Parse(doc.SelectSingleNode("Settings/DelayStartMinutes").InnerText);
                        }
                        catch
                        {
                            _Configurations.DelayStartMinutes = 5;
                        }
                        try
                        {
                            _Configurations.EnableRAWProcessing = doc.SelectSingleNode("Settings/EnableRAWProcessing").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _Configurations.EnableRAWProcessing = true;
                        }
                        try
                        {
                            _Configurations.FullScanInterval = int.Parse(doc.SelectSingleNode("Settings/FullScanInterval").InnerText);
                            // Zero or negative intervals are replaced with the 1440-minute
                            // default; a zero thumbnail limit likewise becomes 41943040 bytes.
                            if (!(_Configurations.FullScanInterval > 0))
                                _Configurations.FullScanInterval = 24 * 60;
                        }
                        catch
                        {
                            _Configurations.FullScanInterval = 24 * 60;
                        }
                        try
                        {
                            _Configurations.thumbSizeBytes = ulong.Parse(doc.SelectSingleNode("Settings/MaxImgSize").InnerText);
                            if(_Configurations.thumbSizeBytes==0)
                                _Configurations.thumbSizeBytes = (40 * 1024*1024);
                        }
                        catch
                        {
                            //40MB default
                            _Configurations.thumbSizeBytes = (40*1024 * 1024);
                        }


                        _Configurations.OnlineServiceURL = _Configurations.EnableSSL ? _Configurations.OnlineServiceURL.Replace("http://", "https://") :
                            _Configurations.OnlineServiceURL.Replace("https://", "http://");
                        _Configurations.ExceptionsLogServiceURL = _Configurations.EnableSSL ? _Configurations.ExceptionsLogServiceURL.Replace("http://", "https://") :
                            _Configurations.ExceptionsLogServiceURL.Replace("https://", "http://");

                        // With a passcode in force, the individual permission flags are
                        // overridden. Adding files and sharing follow EnableContextMenu, and exit,
                        // pause, remove, run-now and uninstall are all allowed.
                        if (_Configurations.EnablePassCode && !string.IsNullOrEmpty(_Configurations.PassCode))
                        {
                            _Configurations.EnableAddFiles = _Configurations.EnableContextMenu;
                            _Configurations.EnableSharing = _Configurations.EnableContextMenu;
                            _Configurations.EnableAppExit = true;
                            _Configurations.EnablePause = true;
                            _Configurations.EnableRemoveFiles = true;
                            _Configurations.EnableRunBackupNow = true;
                            _Configurations.EnableUninstall = true;
                        }
                        SaveConfig();
                    }
                    
                }

                // Runs after all three branches, so a saved or received cache folder relocates the
                // temp paths right after loading.
                if (!string.IsNullOrEmpty(_Configurations.CacheFolder))
                {
                    UpdatePaths();
                }
                return true;
            }
            catch
            {
                // The retry passes bResetSettings true, which forces the feature branch and also
                // stops further recursion; an error on that pass returns false.
                if(!bResetSettings) return LoadConfigXML("", false, true);
                return false;
            }
        }
        /// <summary>
        /// Deletes the files and subfolders of DirectoryPath but keeps the folder itself. A missing
        /// folder is a no-op, and items that cannot be deleted are skipped so the rest are still
        /// removed.
        /// </summary>
        public static void EmptyDirectory(string DirectoryPath)
        {
            if (!System.IO.Directory.Exists(DirectoryPath))
                return;
            DirectoryInfo dInfo = new DirectoryInfo(DirectoryPath);
            foreach (FileInfo fInfo in dInfo.GetFiles())
            {
                try { fInfo.Delete(); }
                catch (Exception eGen) { };
            }
            foreach (DirectoryInfo dInfoSub in dInfo.GetDirectories())
            {
                try { dInfoSub.Delete(true); }
                catch (Exception eGen) { };
            }
        }

        
        /// <summary>
        /// Builds newFolder\HybridFolderName\MachineName\UserName, creates it and checks that it
        /// can be written by creating and deleting dummy.txt. On success it returns true with the
        /// path in HybridFolder; otherwise it creates hfail.lock in the job folder and returns
        /// false with HybridFolder empty.
        /// </summary>
        public static bool BuildHybridPath(string newFolder, out string HybridFolder)
        {
            HybridFolder = string.Empty;
            // The lock path depends on the singleton's JobFolder, so LoadFeaturesXML must have run
            // before this is called.
            string strh = Path.Combine(GetInstance()._DalvoniaPaths.JobFolder, hybridFailedLock); 

            newFolder = Path.Combine(newFolder, GetInstance().HybridFolderName);
            newFolder = Path.Combine(newFolder, Environment.MachineName);
            newFolder = Path.Combine(newFolder, Environment.UserName);

            newFolder = newFolder.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            newFolder = newFolder.Replace("//", "/");
            // An empty result from DataXMLGenerator.GetFilteredPath is treated as an unusable
            // destination.
            newFolder = DataXMLGenerator.GetFilteredPath(newFolder);
            if (string.IsNullOrEmpty(newFolder))
            {
                if (!File.Exists(strh))
                {
                    File.Create(strh).Dispose();
                }
                return false;
            }
            if (!Directory.Exists(newFolder))
            {
                try
                {
                    Directory.CreateDirectory(newFolder);
                    // Creating and checking a probe file confirms that write access works, not
                    // just that the folder exists.
                    FileStream fsWrt = File.Create(Path.Combine(newFolder, "dummy.txt"));
                    if (!File.Exists(Path.Combine(newFolder, "dummy.txt"))) throw new Exception("Could not write into specified directory");
                    fsWrt.Close();
                    File.Delete(Path.Combine(newFolder, "dummy.txt"));
                }
                catch (Exception eWrite)
                {
                    if (!File.Exists(strh))
                    {
                        File.Create(strh).Dispose();
                    }
                    return false;
                }
            }
            else
            {
                // When the folder already exists, a sibling is created by appending (n) with the
                // first free n: if bob and bob(0) exist, the result is bob(1). In this branch the
                // existing folder is not reused.
                int nCou = 0;
                string strDalvoniaHybrid = newFolder;
                strDalvoniaHybrid = strDalvoniaHybrid.TrimEnd(new char[] { '\\', '/' });
                do
                {
                    newFolder = strDalvoniaHybrid + "(" + nCou.ToString() + ")";
                    nCou++;
                } while (Directory.Exists(newFolder));

                // A creation error is ignored here; the write probe that follows fails on a
                // missing folder and reports it.
                try
                {
                    Directory.CreateDirectory(newFolder);
                }
                catch { }
                try
                {
                    FileStream fsWrt = File.Create(Path.Combine(newFolder, "dummy.txt"));
                    if (!File.Exists(Path.Combine(newFolder, "dummy.txt"))) throw new Exception("Could not write into specified directory");
                    if (fsWrt != null) fsWrt.Close();
                    File.Delete(Path.Combine(newFolder, "dummy.txt"));
                }
                catch (Exception eWrite)
                {
                    if (!File.Exists(strh))
                    {
                        File.Create(strh).Dispose();
                    }
                    return false;
                }
            }
            HybridFolder = newFolder;
            return true;
        }
        /// <summary>
        /// Loads onlinesetup.xml from the folder of the executing assembly, which can differ from
        /// the application base directory used for the feature file. Each child of the root element
        /// is stored by name in the online-setup dictionary. A missing file, bad XML or a repeated
        /// child name returns false and keeps the previous dictionary.
        /// </summary>
        public bool LoadOnlineSetupXML()
        {
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                XmlDocument doc = new XmlDocument();
                doc.Load(path + OSSepChar + "onlinesetup.xml");
                string xml = doc.OuterXml;
                Dictionary<string, object> parsedXML = new Dictionary<string, object>();
                XmlDocument docx = new XmlDocument();
                docx.LoadXml(xml);
                XmlNodeList xmlNList = docx.SelectNodes("/root");
                foreach (XmlNode node in xmlNList)
                {
                    ParseSubOnlineSetupXML(node.OuterXml, ref parsedXML);
                }
                _OnlineSetup = parsedXML;

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Copies transfer limits and service URLs from the feature dictionary, then stores the
        /// supplied account details. Numeric and boolean keys are parsed strictly: a missing key
        /// gives an empty string, which int.Parse and bool.Parse reject. The method then returns
        /// false with the earlier fields already assigned. bool.Parse accepts only true or false in
        /// any letter case, not 1 or 0.
        /// </summary>
        public bool LoadOnlineSettings(string email, string password, string machineGUID, string machineName, string systemAccount, string encryptionPassword)
        {
            try
            {
                #region FeaturesData

                _OnlineSettings.ClientName = (string)GetValue("AppConfig:ClientName", Settings.SettingsType.FeaturesSetting);
                _OnlineSettings.ServerURL = (string)GetValue("AppConfig:ServerPageName", Settings.SettingsType.FeaturesSetting);
                _OnlineSettings.SignupServerURL = (string)GetValue("AppConfig:SignupServerPageName", Settings.SettingsType.FeaturesSetting);
                _OnlineSettings.BufferSize = int.Parse(GetValue("AppConfig:BufferSize", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.ChunkSize = Int64.Parse(GetValue("AppConfig:ChunkSize", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.LogEnabled = bool.Parse(GetValue("AppConfig:LogEnabled", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.LogLevel = int.Parse(GetValue("AppConfig:LogLevel", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.LogPath = (string)GetValue("AppConfig:LogPath", Settings.SettingsType.FeaturesSetting);
                _OnlineSettings.LongPathFolder = (string)GetValue("AppConfig:LongPathFolder", Settings.SettingsType.FeaturesSetting);
                _OnlineSettings.MaxDownloadedFilesPerGroup = int.Parse(GetValue("AppConfig:MaxFileDownloadPerGroup", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.MaxDownloadFileSize = long.Parse(GetValue("AppConfig:DownloadMaxSize", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.MaxNameLength = int.Parse(GetValue("AppConfig:MaxNameLength", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.MaxSpeed = long.Parse(GetValue("AppConfig:MaxSpeed", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.MaxTransfer = int.Parse(GetValue("AppConfig:MaxTransfer", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.MaxUploadedFilesPerGroup = int.Parse(GetValue("AppConfig:MaxFileUploadPerGroup", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.MaxUploadFileSize = long.Parse(GetValue("AppConfig:UploadMaxSize", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.MergeFolder = (string)GetValue("AppConfig:MergeFolder", Settings.SettingsType.FeaturesSetting);
                _OnlineSettings.MinUpdateRate = int.Parse(GetValue("AppConfig:MinUpdateRate", Settings.SettingsType.FeaturesSetting).ToString());
                _OnlineSettings.TempDir = (string)GetValue("AppConfig:TempDir", Settings.SettingsType.FeaturesSetting);
                _OnlineSettings.Throttle = bool.Parse(GetValue("AppConfig:Throttle", Settings.SettingsType.FeaturesSetting).ToString());

                #endregion

                _OnlineSettings.Email = email;
                _OnlineSettings.Password = password;
                _OnlineSettings.MachineGUID = machineGUID;
                _OnlineSettings.MachineName = machineName;
                _OnlineSettings.SystemAccount = systemAccount;
                // The encryption password is kept together with its SHA-256 Base64 hash; an empty
                // or null one sets both to null.
                if (!string.IsNullOrEmpty(encryptionPassword))
                {
                    _OnlineSettings.EncryptionPassword = encryptionPassword;
                    _OnlineSettings.HashedEncryptionPassword = GetSHA(encryptionPassword);
                }
                else
                {
                    _OnlineSettings.EncryptionPassword = null;
                    _OnlineSettings.HashedEncryptionPassword = null;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the shipped SmartSelection.xml in the install directory, or an empty string when
        /// it is absent; the editable copy in the job folder is not checked here.
        /// </summary>
        public string GetSmartSelectionRootPath()
        {
            string rootPath = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(rootPath + OSSepChar + "SmartSelection.xml"))
                return rootPath + OSSepChar + "SmartSelection.xml";
            return string.Empty;
        }
        /// <summary>
        /// Maps each child element of the given node to its inner text, keyed by the bare element
        /// name. A repeated name throws from Dictionary.Add and aborts LoadOnlineSetupXML.
        /// </summary>
        private void ParseSubOnlineSetupXML(string XML, ref Dictionary<string, object> ParsedXML)
        {
            string segName = string.Empty;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XML);
            XmlNode subMainNode = doc.FirstChild;

            if (subMainNode.Attributes["name"] != null)
            {
                segName = subMainNode.Attributes["name"].Value;
            }

            foreach (XmlNode node in doc.SelectNodes(subMainNode.Name + "/*"))
            {
                ParsedXML.Add(node.Name, node.InnerText);
            }
        }
        /// <summary>
        /// Turns one Option element into Section:Name entries. For Option name="AppConfig" with a
        /// child carrying name="ServerPageName" value="x", the key is AppConfig:ServerPageName and
        /// the value is x. An Option without a name gives keys starting with a colon. A child
        /// missing either attribute throws NullReferenceException, and a repeated key throws from
        /// Dictionary.Add.
        /// </summary>
        private void ParseSubXML(string XML, ref Dictionary<string, object> ParsedXML)
        {
            string segName = string.Empty;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XML);
            XmlNode subMainNode = doc.FirstChild;

            if (subMainNode.Attributes["name"] != null)
            {
                segName = subMainNode.Attributes["name"].Value;
            }

            foreach (XmlNode node in doc.SelectNodes(subMainNode.Name + "/*"))
            {
                ParsedXML.Add(segName + ":" + node.Attributes["name"].Value, node.Attributes["value"].Value);
            }
        }


        /// <summary>
        /// Joins the user's forced VSS extensions with the InternalVssExtensions feature, removes
        /// '*' and spaces, lowercases and splits on ';'. For example, "*.PST; *.Mdb" plus ".vhd"
        /// becomes .pst, .mdb and .vhd. An empty user list still gets a ';' before the feature
        /// value, so the result then starts with an empty string.
        /// </summary>
        public List<string> GetForcedVSSExts()
        {
            string FinalVssExts = _Configurations.ForcedVssExt;
            try
            {
                string strEx = (string)GetValue("AppConfig:InternalVssExtensions", Settings.SettingsType.FeaturesSetting);
                FinalVssExts += FinalVssExts.EndsWith(";") ? strEx : ";" + strEx;
                

            }
            catch (Exception vex)
            {
            }
            FinalVssExts = FinalVssExts.Replace("*", "");
            FinalVssExts = FinalVssExts.ToLower();
            FinalVssExts = FinalVssExts.Replace(" ", "");
            FinalVssExts = FinalVssExts.ToLower();
            string[] extensions = FinalVssExts.Split(new char[] { ';' });
            List<string> listOfExts = new List<string>(extensions);
            return listOfExts;
        }

        /// <summary>
        /// Uses the same normalization for block-level extensions. When BlockLevelExt is null, the
        /// list is just .pst; an empty string is not null and gives a list with one empty entry.
        /// </summary>
        public List<string> GetForcedBlockLevelExts()
        {
            if (_Configurations.BlockLevelExt != null)
            {
                string BLExts=_Configurations.BlockLevelExt;
                BLExts = BLExts.Replace("*", "");
                BLExts = BLExts.ToLower();
                BLExts = BLExts.Replace(" ", "");
                BLExts = BLExts.ToLower();
                string[] extensions = BLExts.Split(new char[] { ';' });
                List<string> listOfExts = new List<string>(extensions);
                return listOfExts;
            }
            else
            {
                List<string> listOfExts = new List<string>(new string[] {".pst"});
                return listOfExts;
            }
        }

        public void ReloadConfig(string Key)
        {
        }
        /// <summary>
        /// Reads ForceCaps:CAP1, CAP2 and so on from the features until the first empty value, each
        /// shaped minSize|maxCap. "1048576|524288" maps key 1048576 to 524288. A repeated minSize
        /// keeps the later value, and a malformed entry is skipped without ending the scan. Keys
        /// are ordered by the DescendCompare comparer.
        /// </summary>
        public SortedDictionary<UInt64, UInt64> LoadDefaultForceCaps()
        {
            SortedDictionary<UInt64, UInt64> ForcedCap = new SortedDictionary<UInt64, UInt64>(new DescendCompare());
            int i = 1;
            string arr = string.Empty;
            do
            {
                // GetValue returns an empty string for a missing CAPn, and that empty value is
                // what ends the loop.
                arr = (string)GetValue(string.Format("ForceCaps:CAP{0}", i), Settings.SettingsType.FeaturesSetting);
                if (arr.Length > 0)
                {
                    try
                    {
                        string[] values = arr.Split(new char[] { '|' });
                        UInt64 minSize = Convert.ToUInt64(values[0]);
                        UInt64 MaxCap = Convert.ToUInt64(values[1]);
                        ForcedCap[minSize] = MaxCap;
                    }
                    catch (Exception eGen)
                    {
                    }
                    i++;
                }
            } while (arr.Length > 0);
            return ForcedCap;
        }
        /// <summary>
        /// Adjusts a cold-storage flag to the storage the account has. A cold request with no cold
        /// quota but some instant quota becomes false. An instant request with no instant quota but
        /// some cold quota becomes true. Every other case, including both quotas zero, returns the
        /// flag unchanged.
        /// </summary>
        public static bool ValidateColdStorageitem(bool bIsColdStorage)
        {
           
            if (bIsColdStorage)
            {
                if (GetInstance()._OnlineSettings.TotalColdStorageAccount == 0)
                {
                    if (GetInstance()._OnlineSettings.TotalSpaceAccount != 0)
                        return false;
                }
            }
            else
            {
                if (GetInstance()._OnlineSettings.TotalSpaceAccount == 0)
                {
                    if (GetInstance()._OnlineSettings.TotalColdStorageAccount != 0)
                        return true;
                }
            }
            return bIsColdStorage;
        }
        /// <summary>
        /// Loads account flags, quotas and forced caps from the user info file under _userInfoLock.
        /// It first tries to decrypt the file with _MK, then reads it as plain XML. Every field is
        /// optional: a missing node keeps the current value or uses a feature or fixed default.
        /// Without a file, only the forced caps are reset to the feature defaults.
        /// </summary>
        public void LoadUserInfo()
        {
            XmlDocument doc;
            object s;
            System.Threading.Monitor.Enter(s = _userInfoLock);
            try
            {
                if (File.Exists(_DalvoniaPaths.UserInfoPath))
                {
                    doc = new XmlDocument();
                    try
                    {
                        try
                        {
                            string strCred = string.Empty;
                            object t;
                            System.Threading.Monitor.Enter(t = _userInfoLock);
                            try
                            {
                                LoadSecureFile(_DalvoniaPaths.UserInfoPath, _MK, ref strCred);
                            }
                            finally  { System.Threading.Monitor.Exit(t); }
                            // An empty result means decryption failed. Throwing here moves on to
                            // reading the same file as plain XML; if that also fails, the outer
                            // catch skips every field.
                            if (string.IsNullOrEmpty(strCred))
                            {
                                throw new Exception("Failed to load temp credential file");
                            }
                            doc.LoadXml(strCred);
                        }
                        catch (Exception loadExc)
                        {
                            doc.Load(_DalvoniaPaths.UserInfoPath);
                        }

                        try
                        {
                            _OnlineSettings.IsAdmin = doc.SelectSingleNode("UserInfo/IsAdmin").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                        }
                        try
                        {
                            // A missing AllowNonLocalDrives falls back to the feature value, which
                            // counts as true only when it is exactly "1".
                            _OnlineSettings.AllowNonLocalDrivesBackup = (doc.SelectSingleNode("UserInfo/AllowNonLocalDrives").InnerText == "0" ? false : true) ? true : false;
                        }
                        catch
                        {
                            string strX = (string)GetValue("AppConfig:AllowNonLocalDrivesBackup", Settings.SettingsType.FeaturesSetting);
                            _OnlineSettings.AllowNonLocalDrivesBackup = (!string.IsNullOrEmpty(strX) && strX == "1") ? true : false;
                        }

                        try
                        {
                            _OnlineSettings.AllowCustomEncryption = doc.SelectSingleNode("UserInfo/AllowCustomEncryption").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            // A missing AllowCustomEncryption falls back to its feature. There, an
                            // empty value means true and any value other than "1" means false.
                            string strX = (string)GetValue("AppConfig:AllowCustomEncryption", Settings.SettingsType.FeaturesSetting);
                            _OnlineSettings.AllowCustomEncryption = string.IsNullOrEmpty(strX) ? true : (strX == "1" ? true : false);
                        }
                        XmlNode regNode = doc.SelectSingleNode("UserInfo/RegEndDate");
                        try
                        {
                            // A missing or unreadable RegEndDate becomes DateTime.MaxValue; stored
                            // values are UTC FILETIME ticks.
                            _OnlineSettings.registrationEndDate = regNode != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(regNode.InnerText)) : DateTime.MaxValue;
                        }
                        catch (Exception eGen)
                        {
                            _OnlineSettings.registrationEndDate = DateTime.MaxValue;
                        }
                        try
                        {
                            _OnlineSettings.IsTrial = doc.SelectSingleNode("UserInfo/IsTrial").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _OnlineSettings.IsTrial = false;
                        }
                        try
                        {
                            _OnlineSettings.IsFreeAccount = doc.SelectSingleNode("UserInfo/IsFreeAccount").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _OnlineSettings.IsFreeAccount = false;
                        }

                        try
                        {
                            _OnlineSettings.IsPremiumAccount = doc.SelectSingleNode("UserInfo/IsPremium").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _OnlineSettings.IsPremiumAccount = false;
                        }
                        try
                        {
                            _OnlineSettings.IsColdStorageShown = doc.SelectSingleNode("UserInfo/IsColdStorageShown").InnerText == "0" ? false : true;
                        }
                        catch
                        {
                            _OnlineSettings.IsColdStorageShown = false;
                        }
                        try
                        {
                            // Quota fields are unsigned. A missing node, a negative number or
                            // non-numeric text keeps the previous value, because the conversion
                            // throws into an empty catch.
                            _OnlineSettings.TotalColdStorageUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalColdStorageUser").InnerText);
                        }
                        catch { }

                        try
                        {
                            _OnlineSettings.UsedColdStorageUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedColdStorageUser").InnerText);
                        }
                        catch { }

                        try
                        {
                            _OnlineSettings.TotalColdStorageAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalColdStorageAccount").InnerText);
                        }
                        catch (Exception clse)
                        {
                            
                        }
                        try
                        {
                            _OnlineSettings.UsedColdStorageAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedColdStorageAccount").InnerText);
                        }
                        catch { }
                        
                        
                        try
                        {
                            _OnlineSettings.TotalColdStorageMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalColdStorageMachine").InnerText);
                        }
                        catch { }

                        try
                        {
                            _OnlineSettings.UsedColdStorageMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedColdStorageMachine").InnerText);
                        }
                        catch { }
                        
                        
                        try
                        {
                            _OnlineSettings.TotalSpaceAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalSpaceAccount").InnerText);

                        }
                        catch
                        {
                        }
                        try
                        {
                            _OnlineSettings.TotalSpaceUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalSpaceUser").InnerText);

                        }
                        catch
                        {
                        }
                        


                        try
                        {
                            _OnlineSettings.UsedSpaceAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedSpaceAccount").InnerText);
                        }
                        catch
                        {
                        }


                        try
                        {
                            _OnlineSettings.UsedSpaceMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedSpaceMachine").InnerText);
                        }
                        catch
                        {
                        }

                        try
                        {
                            _OnlineSettings.TotalSpaceMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalSpaceMachine").InnerText);
                        }
                        catch
                        {
                        }
                        

                        try
                        {
                            _OnlineSettings.UsedSpaceUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedSpaceUser").InnerText);
                        }
                        catch
                        {
                        }

                        try
                        {
                            _OnlineSettings.planType = (OnlineSettings.PlanType)Convert.ToInt32(doc.SelectSingleNode("UserInfo/PlanType").InnerText);
                        }
                        catch (Exception promtExc)
                        {
                            
                        }

                        try
                        {
                            // When the file has a ForceCaps element, CAP1, CAP2 and so on are read
                            // until the first missing index and merged into the existing
                            // dictionary under its lock, so keys absent from the file remain.
                            // Without the element, the dictionary is replaced by
                            // LoadDefaultForceCaps. A malformed CAPn is skipped but the scan
                            // continues.
                            XmlNode node = doc.SelectSingleNode("UserInfo/ForceCaps");
                            if (node != null)
                            {
                                lock (_OnlineSettings.ForcedCaps)
                                {
                                    int nIdx = 1;
                                    do
                                    {
                                        node = doc.SelectSingleNode(string.Format("UserInfo/ForceCaps/CAP{0}",nIdx));
                                        if (node != null)
                                        {
                                            try
                                            {
                                                if (!string.IsNullOrEmpty(node.InnerText))
                                                {
                                                    string[] values = node.InnerText.Split(new char[] { '|' });
                                                    UInt64 minSize = Convert.ToUInt64(values[0]);
                                                    UInt64 MaxCap = Convert.ToUInt64(values[1]);
                                                    _OnlineSettings.ForcedCaps[minSize] = MaxCap;
                                                }
                                            }
                                            catch (Exception eGen) { }
                                            nIdx++;
                                        }

                                    } while (node != null);
                                }
                            }
                            else
                            {
                                _OnlineSettings.ForcedCaps = LoadDefaultForceCaps();
                            }
                        }
                        catch (Exception eGen)
                        {
                        }
                    }
                    catch (Exception promtExc)
                    {

                    }
                }
                else
                {
                    try
                    {
                        _OnlineSettings.ForcedCaps = LoadDefaultForceCaps();
                    }
                    catch (Exception promtExc)
                    {

                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(s);
            }
        }
        /// <summary>
        /// Writes every account field as a UserInfo document encrypted with _MK, holding
        /// _userInfoLock for the whole build and write. Booleans become "1" or "0", quotas their
        /// decimal text and RegEndDate UTC FILETIME ticks, the forms LoadUserInfo parses.
        /// </summary>
        public void SaveUserInfo()
        {
            XmlDocument doc;
            object u;
            System.Threading.Monitor.Enter(u = _userInfoLock);
            try
            {
                doc = new XmlDocument();
                XmlNode nodeUserinfo = doc.CreateElement("UserInfo");

                XmlElement elemUserInfo = doc.CreateElement("IsAdmin");
                elemUserInfo.InnerText = _OnlineSettings.IsAdmin ? "1" : "0";
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("AllowNonLocalDrives");
                elemUserInfo.InnerText = _OnlineSettings.AllowNonLocalDrivesBackup ? "1" : "0";
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("AllowCustomEncryption");
                elemUserInfo.InnerText = _OnlineSettings.AllowCustomEncryption ? "1" : "0";
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("PlanType");
                elemUserInfo.InnerText = Convert.ToInt32(_OnlineSettings.planType).ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("IsTrial");
                elemUserInfo.InnerText = _OnlineSettings.IsTrial ? "1" : "0";
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("RegEndDate");
                elemUserInfo.InnerText = _OnlineSettings.registrationEndDate.ToFileTimeUtc().ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("IsFreeAccount");
                elemUserInfo.InnerText = _OnlineSettings.IsFreeAccount ? "1" : "0";
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("IsPremium");
                elemUserInfo.InnerText = _OnlineSettings.IsPremiumAccount ? "1" : "0";
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("IsColdStorageShown");
                elemUserInfo.InnerText = _OnlineSettings.IsColdStorageShown ? "1" : "0";
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("TotalColdStorageMachine");
                elemUserInfo.InnerText = _OnlineSettings.TotalColdStorageMachine.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("UsedColdStorageMachine");
                elemUserInfo.InnerText = _OnlineSettings.UsedColdStorageMachine.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("TotalColdStorageUser");
                elemUserInfo.InnerText = _OnlineSettings.TotalColdStorageUser.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("UsedColdStorageUser");
                elemUserInfo.InnerText = _OnlineSettings.UsedColdStorageUser.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("TotalColdStorageAccount");
                elemUserInfo.InnerText = _OnlineSettings.TotalColdStorageAccount.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("UsedColdStorageAccount");
                elemUserInfo.InnerText = _OnlineSettings.UsedColdStorageAccount.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("TotalSpaceMachine");
                elemUserInfo.InnerText = _OnlineSettings.TotalSpaceMachine.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("UsedSpaceMachine");
                elemUserInfo.InnerText = _OnlineSettings.UsedSpaceMachine.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("TotalSpaceUser");
                elemUserInfo.InnerText = _OnlineSettings.TotalSpaceUser.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("UsedSpaceUser");
                elemUserInfo.InnerText = _OnlineSettings.UsedSpaceUser.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("TotalSpaceAccount");
                elemUserInfo.InnerText = _OnlineSettings.TotalSpaceAccount.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                elemUserInfo = doc.CreateElement("UsedSpaceAccount");
                elemUserInfo.InnerText = _OnlineSettings.UsedSpaceAccount.ToString();
                nodeUserinfo.AppendChild(elemUserInfo);

                // ForcedCaps is written in the dictionary's enumeration order as CAP1 to CAPn
                // without gaps, which is the contiguous numbering LoadUserInfo scans for. Locking
                // it keeps the enumeration consistent only against other code that locks the same
                // dictionary.
                lock (_OnlineSettings.ForcedCaps)
                {
                    XmlNode nodeCat = doc.CreateElement("ForceCaps");
                    int i = 1;
                    foreach (KeyValuePair<ulong, ulong> keyPair in _OnlineSettings.ForcedCaps)
                    {
                        XmlElement elemCaps = doc.CreateElement(string.Format("CAP{0}",i));
                        string strValue = string.Format("{0}|{1}", keyPair.Key, keyPair.Value);
                        elemCaps.InnerText = strValue;
                        nodeCat.AppendChild(elemCaps);
                        i++;
                    }
                    nodeUserinfo.AppendChild(nodeCat);
                }

                doc.AppendChild(nodeUserinfo);
                SaveSecureFile(_DalvoniaPaths.UserInfoPath, _MK, doc.InnerXml);
                
            }
            finally
            {
                System.Threading.Monitor.Exit(u);
            }
        }

        /// <summary>
        /// Serializes the whole Configurations object into Config.xml through SaveXml, using the
        /// node names that the existing-file branch of LoadConfigXML reads back. Booleans become
        /// "1" or "0", and dates become UTC FILETIME ticks with 0 for MinValue, except
        /// LastSuccessScan, which uses -1.
        /// </summary>
        public void SaveConfig()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode nodeConfig = doc.CreateElement("Config");
            XmlElement elemCompression = doc.CreateElement("Compression");
            elemCompression.InnerText = _Configurations.Compression ? "1" : "0";
            nodeConfig.AppendChild(elemCompression);

            XmlElement elemGameMode = doc.CreateElement("GameMode");
            elemGameMode.InnerText = _Configurations.Gamemode ? "1" : "0";
            nodeConfig.AppendChild(elemGameMode);

            XmlElement elemEnableSSL = doc.CreateElement("EnableSSL");
            elemEnableSSL.InnerText = _Configurations.EnableSSL ? "1" : "0";
            nodeConfig.AppendChild(elemEnableSSL);

            

            XmlElement elemShowExitMessage = doc.CreateElement("ShowExitMessage");
            elemShowExitMessage.InnerText = _Configurations.ShowExitMessage ? "1" : "0";
            nodeConfig.AppendChild(elemShowExitMessage); 

            XmlElement elemShowBackgroundInfo = doc.CreateElement("ShowBackgroundRunInfoBalloon");
            elemShowBackgroundInfo.InnerText = _Configurations.ShowBackgroundRunInfoBalloon ? "1" : "0";
            nodeConfig.AppendChild(elemShowBackgroundInfo); 

            XmlElement elemEnableMultiThreadedUpload = doc.CreateElement("EnableMultiThreadedUpload");
            elemEnableMultiThreadedUpload.InnerText = _Configurations.EnableMultiThreadedUpload ? "1" : "0";
            nodeConfig.AppendChild(elemEnableMultiThreadedUpload);

            XmlElement elemEnbaleHybridBackup = doc.CreateElement("EnbaleHybridBackup");
            elemEnbaleHybridBackup.InnerText = _Configurations.EnbaleHybridBackup ? "1" : "0";
            nodeConfig.AppendChild(elemEnbaleHybridBackup);

            XmlElement elemEnableHybridFilters = doc.CreateElement("EnableHybridFilters");
            elemEnableHybridFilters.InnerText = _Configurations.EnableHybridFilters ? "1" : "0";
            nodeConfig.AppendChild(elemEnableHybridFilters);

            XmlElement elemLimitHybridBackupSize = doc.CreateElement("LimitHybridBackupSize");
            elemLimitHybridBackupSize.InnerText = _Configurations.LimitHybridBackupSize ? "1" : "0";
            nodeConfig.AppendChild(elemLimitHybridBackupSize);


            // CDPMode is always written empty, and LoadConfigXML does not read it back.
            XmlElement elemCDPMode = doc.CreateElement("CDPMode");
            elemCDPMode.InnerText = "";
            nodeConfig.AppendChild(elemCDPMode);

            XmlElement elemAllowPause = doc.CreateElement("AllowPause");
            elemAllowPause.InnerText = _Configurations.EnablePause ? "1" : "0";
            nodeConfig.AppendChild(elemAllowPause);
            
            XmlElement elemAllowAppExit = doc.CreateElement("AllowAppExit");
            elemAllowAppExit.InnerText = _Configurations.EnableAppExit ? "1" : "0";
            nodeConfig.AppendChild(elemAllowAppExit);

            XmlElement elemEnableLog = doc.CreateElement("EnableLog");
            elemEnableLog.InnerText = _Configurations.EnableLog ? "1" : "0";
            nodeConfig.AppendChild(elemEnableLog);

            XmlElement elemEnableAutoExclude = doc.CreateElement("EnableAutoExclude");
            elemEnableAutoExclude.InnerText = _Configurations.EnableAutoExclude ? "1" : "0";
            nodeConfig.AppendChild(elemEnableAutoExclude);

            XmlElement elemEnableStream = doc.CreateElement("EnableStream");
            elemEnableStream.InnerText = _Configurations.EnableStream ? "1" : "0";
            nodeConfig.AppendChild(elemEnableStream);

            XmlElement elemEnableColdStorage = doc.CreateElement("EnableColdStorage");
            elemEnableColdStorage.InnerText = _Configurations.EnableColdStorage ? "1" : "0";
            nodeConfig.AppendChild(elemEnableColdStorage);

            // StorageType is saved as its integer text and read back with int.Parse.
            XmlElement elemStorageType = doc.CreateElement("StorageType");
            elemStorageType.InnerText = _Configurations.StorageType.ToString();
            nodeConfig.AppendChild(elemStorageType);

            XmlElement elemAllowHiddenFiles = doc.CreateElement("AllowHiddenFiles");
            elemAllowHiddenFiles.InnerText = _Configurations.AllowHiddenFiles ? "1" : "0";
            nodeConfig.AppendChild(elemAllowHiddenFiles);

            XmlElement elemShowHiddenFiles = doc.CreateElement("ShowHiddenFiles");
            elemShowHiddenFiles.InnerText = _Configurations.ShowHiddenFiles ? "1" : "0";
            nodeConfig.AppendChild(elemShowHiddenFiles);

            XmlElement elemAllowBackupMarkers = doc.CreateElement("AllowBackupMarkers");
            elemAllowBackupMarkers.InnerText = _Configurations.AllowBackupMarkers ? "1" : "0";
            nodeConfig.AppendChild(elemAllowBackupMarkers);

            XmlElement elemAllowBatteryMode = doc.CreateElement("AllowBatteryMode");
            elemAllowBatteryMode.InnerText = _Configurations.AllowBatteryMode ? "1" : "0";
            nodeConfig.AppendChild(elemAllowBatteryMode);

            XmlElement elemEnableContextMenu = doc.CreateElement("EnableContextMenu");
            elemEnableContextMenu.InnerText = _Configurations.EnableContextMenu ? "1" : "0";
            nodeConfig.AppendChild(elemEnableContextMenu);

            XmlElement elemEnableAddFiles = doc.CreateElement("EnableCMInclude");
            elemEnableAddFiles.InnerText = _Configurations.EnableAddFiles ? "1" : "0";
            nodeConfig.AppendChild(elemEnableAddFiles);
            
            XmlElement elemEnableRemoveFiles = doc.CreateElement("EnableCMExclude");
            elemEnableRemoveFiles.InnerText = _Configurations.EnableRemoveFiles ? "1" : "0";
            nodeConfig.AppendChild(elemEnableRemoveFiles);

            XmlElement elemEnableRunBackupNow = doc.CreateElement("RunBackupNow");
            elemEnableRunBackupNow.InnerText = _Configurations.EnableRunBackupNow ? "1" : "0";
            nodeConfig.AppendChild(elemEnableRunBackupNow);

            // BlockLevelExt and ForcedVssExt must be non-null here; ToString on null throws before
            // SaveXml is reached and nothing is written.
            XmlElement elemBlockLevelExt = doc.CreateElement("BlockLevelExt");
            elemBlockLevelExt.InnerText = _Configurations.BlockLevelExt.ToString();
            nodeConfig.AppendChild(elemBlockLevelExt);

            XmlElement elemForcedVssExt = doc.CreateElement("ForcedVssExt");
            elemForcedVssExt.InnerText = _Configurations.ForcedVssExt.ToString();
            nodeConfig.AppendChild(elemForcedVssExt);

            // The URL is saved after its scheme has been adjusted to EnableSSL, so the stored text
            // already carries the chosen http or https prefix.
            XmlElement elemServicePageName = doc.CreateElement("ServicePageName");
            elemServicePageName.InnerText = _Configurations.OnlineServiceURL;
            nodeConfig.AppendChild(elemServicePageName);

            XmlElement elemExceptionsLogServiceURL = doc.CreateElement("ExceptionsLogServiceURL");
            elemExceptionsLogServiceURL.InnerText = _Configurations.ExceptionsLogServiceURL;
            nodeConfig.AppendChild(elemExceptionsLogServiceURL);


            XmlElement elemCacheFolder = doc.CreateElement("CacheFolder");
            elemCacheFolder.InnerText = _Configurations.CacheFolder;
            nodeConfig.AppendChild(elemCacheFolder);

            XmlElement elemHybridBackupFolder = doc.CreateElement("HybridBackupFolder");
            elemHybridBackupFolder.InnerText = _Configurations.HybridBackupFolder;
            nodeConfig.AppendChild(elemHybridBackupFolder);

            XmlElement elemLinkSourceID = doc.CreateElement("LinkSourceID");
            elemLinkSourceID.InnerText = _Configurations.LinkSourceID;
            nodeConfig.AppendChild(elemLinkSourceID);


            XmlElement elemWifiSafeList = doc.CreateElement("WifiSafelist");
            elemWifiSafeList.InnerText = _Configurations.WifiSafelist;
            nodeConfig.AppendChild(elemWifiSafeList);

            XmlElement elemOldVersion = doc.CreateElement("IsOldVersion");
            elemOldVersion.InnerText = _Configurations.IsOldVersion?"1":"0";
            nodeConfig.AppendChild(elemOldVersion);

            XmlElement elemAllowAllWifi = doc.CreateElement("AllowAllWifi");
            elemAllowAllWifi.InnerText = _Configurations.AllowAllWifi ? "1" : "0";
            nodeConfig.AppendChild(elemAllowAllWifi);

            XmlElement elemThrottleEnabled = doc.CreateElement("ThrottleEnabled");
            elemThrottleEnabled.InnerText = _Configurations.ThrottleEnabled ? "1" : "0";
            nodeConfig.AppendChild(elemThrottleEnabled);


            // IsThrottleEnabledNow is saved as well, so the existing-file branch restores it
            // directly instead of deriving it from the throttle flags.
            XmlElement elemIsThrottleEnabledNow = doc.CreateElement("IsThrottleEnabledNow");
            elemIsThrottleEnabledNow.InnerText = _Configurations.IsThrottleEnabledNow ? "1" : "0";
            nodeConfig.AppendChild(elemIsThrottleEnabledNow);

            XmlElement elemThrottleSpeedBytes = doc.CreateElement("ThrottleSpeedBytes");
            elemThrottleSpeedBytes.InnerText = _Configurations.ThrottleSpeedBytes.ToString();
            nodeConfig.AppendChild(elemThrottleSpeedBytes);

            XmlElement elemEnableTimedThrottling = doc.CreateElement("EnableTimedThrottling");
            elemEnableTimedThrottling.InnerText = _Configurations.EnableTimedThrottling ? "1" : "0";
            nodeConfig.AppendChild(elemEnableTimedThrottling);

            XmlElement elemThrottleStartTime = doc.CreateElement("ThrottleStartTime");
            elemThrottleStartTime.InnerText = _Configurations.ThrottleStartTime.ToString();
            nodeConfig.AppendChild(elemThrottleStartTime);


            XmlElement elemThrottleEndTime = doc.CreateElement("ThrottleEndTime");
            elemThrottleEndTime.InnerText = _Configurations.ThrottleEndTime.ToString();
            nodeConfig.AppendChild(elemThrottleEndTime);

            XmlElement elemEnableBackupInterval = doc.CreateElement("EnableBackupInterval");
            elemEnableBackupInterval.InnerText = _Configurations.EnableBackupInterval ? "1" : "0";
            nodeConfig.AppendChild(elemEnableBackupInterval);

            XmlElement elemBackupInterval = doc.CreateElement("BackupInterval");
            elemBackupInterval.InnerText = _Configurations.BackupInterval.ToString();
            nodeConfig.AppendChild(elemBackupInterval);

            
            XmlElement elemScheduleStartTime = doc.CreateElement("ScheduleStartTime");
            elemScheduleStartTime.InnerText = _Configurations.ScheduleStartTime.ToString();
            nodeConfig.AppendChild(elemScheduleStartTime);

            XmlElement elemScheduleEndTime = doc.CreateElement("ScheduleEndTime");
            elemScheduleEndTime.InnerText = _Configurations.ScheduleEndTime.ToString();
            nodeConfig.AppendChild(elemScheduleEndTime);

            XmlElement elemScheduleDays = doc.CreateElement("ScheduleDays");
            elemScheduleDays.InnerText = _Configurations.ScheduleDays.ToString();
            nodeConfig.AppendChild(elemScheduleDays);

            XmlElement elemAllowedConnectionsTypes = doc.CreateElement("AllowedConnectionsTypes");
            elemAllowedConnectionsTypes.InnerText = _Configurations.AllowedConnectionsTypes.ToString();
            nodeConfig.AppendChild(elemAllowedConnectionsTypes);
            

            XmlElement elemFullScanInterval = doc.CreateElement("FullScanInterval");
            elemFullScanInterval.InnerText = _Configurations.FullScanInterval.ToString();
            nodeConfig.AppendChild(elemFullScanInterval);

            XmlElement elemThumbSizeBytes = doc.CreateElement("MaxThumbImageBytes");
            elemThumbSizeBytes.InnerText = _Configurations.thumbSizeBytes.ToString();
            nodeConfig.AppendChild(elemThumbSizeBytes);

            XmlElement elemHybridSizeinGB = doc.CreateElement("HybridSizeinGB");
            elemHybridSizeinGB.InnerText = _Configurations.HybridSizeinGB.ToString();
            nodeConfig.AppendChild(elemHybridSizeinGB);

            XmlElement elemDelayStartMinutes = doc.CreateElement("DelayStartMinutes");
            elemDelayStartMinutes.InnerText = _Configurations.DelayStartMinutes.ToString();
            nodeConfig.AppendChild(elemDelayStartMinutes);

            

            XmlElement elemEnableRAWProcessing = doc.CreateElement("EnableRAWProcessing");
            elemEnableRAWProcessing.InnerText = _Configurations.EnableRAWProcessing ? "1" : "0";
            nodeConfig.AppendChild(elemEnableRAWProcessing);

            
            XmlElement elemIsColdSmartSelection = doc.CreateElement("IsColdSmartSelection");
            elemIsColdSmartSelection.InnerText = _Configurations.IsColdSmartSelection ? "1" : "0";
            nodeConfig.AppendChild(elemIsColdSmartSelection);
            

            XmlElement elemShowNoConfigToast = doc.CreateElement("ShowNoConfigToast");
            elemShowNoConfigToast.InnerText = _Configurations.ShowNoConfigToast ? "1" : "0";
            nodeConfig.AppendChild(elemShowNoConfigToast);

            XmlElement elemLastTrialExpiredPopupShown = doc.CreateElement("LastTrialExpiredPopupShown");
            elemLastTrialExpiredPopupShown.InnerText = _Configurations.LastTrialExpiredPopupShown != DateTime.MinValue ?      
                _Configurations.LastTrialExpiredPopupShown.ToFileTimeUtc().ToString() : (0.ToString());
            nodeConfig.AppendChild(elemLastTrialExpiredPopupShown);

            XmlElement elemUpdateLevel = doc.CreateElement("UpdateLevel");
            elemUpdateLevel.InnerText = ((int)_Configurations.updateLevel).ToString();
            nodeConfig.AppendChild(elemUpdateLevel);

            XmlElement elemLastFailedClientAccess = doc.CreateElement("LSCA");
            elemLastFailedClientAccess.InnerText = _Configurations.LastFailedClientAccess != DateTime.MinValue ? _Configurations.LastFailedClientAccess.ToFileTimeUtc().ToString() : (0.ToString());
            nodeConfig.AppendChild(elemLastFailedClientAccess); 
            
            XmlElement elemLastOldVersionFlagReceived = doc.CreateElement("LSOVR");
            elemLastOldVersionFlagReceived.InnerText = _Configurations.LastOldVersionFlagReceived != DateTime.MinValue ? _Configurations.LastOldVersionFlagReceived.ToFileTimeUtc().ToString() : (0.ToString());
            nodeConfig.AppendChild(elemLastOldVersionFlagReceived); 
            
            XmlElement elemLastUpdateCheck = doc.CreateElement("LSUC");
            elemLastUpdateCheck.InnerText = _Configurations.LastUpdateCheck != DateTime.MinValue ? _Configurations.LastUpdateCheck.ToFileTimeUtc().ToString() : (0.ToString());
            nodeConfig.AppendChild(elemLastUpdateCheck);

            XmlElement elemLastForcedSSL = doc.CreateElement("LSSSLF");
            elemLastForcedSSL.InnerText = _Configurations.LastForcedSSL != DateTime.MinValue ? _Configurations.LastForcedSSL.ToFileTimeUtc().ToString() : (0.ToString());
            nodeConfig.AppendChild(elemLastForcedSSL);

            XmlElement elemLastSuccessScan = doc.CreateElement("LastSuccessScan");
            // -1 is written for MinValue so that LoadConfigXML's negative-tick path turns it back
            // into MinValue.
            elemLastSuccessScan.InnerText = _Configurations.LastSuccessScan != DateTime.MinValue ? _Configurations.LastSuccessScan.ToFileTimeUtc().ToString() : ((-1).ToString());
            nodeConfig.AppendChild(elemLastSuccessScan);


            XmlElement elemShowCESNotification = doc.CreateElement("ShowCESNotification");
            elemShowCESNotification.InnerText = _Configurations.ShowCESNotification ? "1" : "0";
            nodeConfig.AppendChild(elemShowCESNotification);

            XmlElement elemMaxSpeedBytes = doc.CreateElement("MaxSpeedBytes");
            elemMaxSpeedBytes.InnerText = _Configurations.nUploadSpeedMax.ToString();
            nodeConfig.AppendChild(elemMaxSpeedBytes);

            XmlElement elemEPC = doc.CreateElement("EPC");
            elemEPC.InnerText = _Configurations.EnablePassCode ? "1" : "0";
            nodeConfig.AppendChild(elemEPC);

            XmlElement elemEnableSharing = doc.CreateElement("EnableSharing");
            elemEnableSharing.InnerText = _Configurations.EnableSharing ? "1" : "0";
            nodeConfig.AppendChild(elemEnableSharing);

            XmlElement elemEnableUninstall = doc.CreateElement("EnableUninstall");
            elemEnableUninstall.InnerText = _Configurations.EnableUninstall ? "1" : "0";
            nodeConfig.AppendChild(elemEnableUninstall);

            // PC holds whatever PassCode contains; when it came from the server, it is the SHA-256
            // Base64 hash made by GetSHA.
            XmlElement elemPC= doc.CreateElement("PC");
            elemPC.InnerText = _Configurations.PassCode;
            nodeConfig.AppendChild(elemPC);


            doc.AppendChild(nodeConfig);
            SaveXml(doc, _DalvoniaPaths.ConfigPath);
        }
        /// <summary>
        /// True only when DisplayMobileApps parses to exactly 1. A missing key gives an empty
        /// string, Convert.ToInt32 throws on it, and the answer is false.
        /// </summary>
        public bool IsShowMobileApps()
        {
            bool res = false;
            try
            {
                res = Convert.ToInt32((string)GetValue("AppConfig:DisplayMobileApps", Settings.SettingsType.FeaturesSetting)) == 1;
            }
            catch(Exception ex)
            {
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Looks Key up in the dictionary chosen by settingType and returns its text. A missing key
        /// returns an empty string instead of throwing. ConfigSettings, the one value without a
        /// branch, returns null, and callers that call ToString on the result then throw.
        /// </summary>
        public string GetValue(string Key, Settings.SettingsType settingType = SettingsType.FeaturesSetting)
        {
            switch (settingType)
            {
                case SettingsType.OnlineSetup:
                    {
                        try
                        {
                            return _OnlineSetup[Key].ToString();
                        }
                        catch
                        {
                            return string.Empty;
                        }
                    }
                case SettingsType.FeaturesSetting:
                    {
                        try
                        {
                            return _FeaturesSetting[Key].ToString();
                        }
                        catch
                        {
                            return string.Empty;
                        }
                    }
            }
            return null;
        }
        public void SetValue(string Key, string Value, Settings.SettingsType settingType)
        {
        }

        /// <summary>
        /// Writes the CES configuration as an encrypted Config document with _MK under
        /// _cesSettingsLock. Booleans are written by ToString as "True" or "False", which
        /// LoadCESSettings compares case-insensitively with "true". Errors, including a null drive
        /// or password, are swallowed.
        /// </summary>
        public void SaveCESSettings()
        {
            XmlDocument doc;

            object u;
            System.Threading.Monitor.Enter(u = _cesSettingsLock);
            try
            {
                doc = new XmlDocument();
                XmlNode nodeUserinfo = doc.CreateElement("Config");
                XmlElement CESConfigured = doc.CreateElement("CESConfigured");
                CESConfigured.InnerText = _DalvoniaCESConfig.CESConfigured.ToString();
                nodeUserinfo.AppendChild(CESConfigured);
                XmlElement CESEnabled = doc.CreateElement("CESEnabled");
                CESEnabled.InnerText = _DalvoniaCESConfig.CESEnabled.ToString();
                nodeUserinfo.AppendChild(CESEnabled);
                XmlElement CESDrive = doc.CreateElement("CESDrive");
                CESDrive.InnerText = _DalvoniaCESConfig.CESDrive.ToString();
                nodeUserinfo.AppendChild(CESDrive);
                XmlElement CESPass = doc.CreateElement("CESPass");
                CESPass.InnerText = _DalvoniaCESConfig.CESPass.ToString();
                nodeUserinfo.AppendChild(CESPass);
                doc.AppendChild(nodeUserinfo);
                SaveSecureFile(_DalvoniaPaths.CESConfigPath, _MK, doc.InnerXml);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                System.Threading.Monitor.Exit(u);
            }
        }

        /// <summary>
        /// Decrypts the CES config with _MK and reads the flags, drive and password. A missing
        /// file, failed decryption, or a missing drive or password node resets all four fields, so
        /// a partly valid file cannot leave CES configured without a drive.
        /// </summary>
        public void LoadCESSettings()
        {
            XmlDocument doc;
            object u;
            System.Threading.Monitor.Enter(u = _cesSettingsLock);
            try
            {
                if (File.Exists(_DalvoniaPaths.CESConfigPath))
                {
                    doc = new XmlDocument();
                    try
                    {
                        string strCred = string.Empty;
                        object t;
                        System.Threading.Monitor.Enter(t = _cesSettingsLock);
                        try
                        {
                            LoadSecureFile(_DalvoniaPaths.CESConfigPath, _MK, ref strCred);
                        }
                        finally  { System.Threading.Monitor.Exit(t); }
                        if (string.IsNullOrEmpty(strCred))
                        {
                            throw new Exception("Failed to load temp credential file");
                        }
                        doc.LoadXml(strCred);


                        try
                        {
                            // Anything other than "true" in any letter case, such as "1", reads as
                            // false.
                            XmlNode node = doc.SelectSingleNode("Config/CESConfigured");
                            if (node != null) _DalvoniaCESConfig.CESConfigured = string.Compare(node.InnerText, "true", true) == 0;
                            else
                            {
                                _DalvoniaCESConfig.CESConfigured = false;
                            }
                        }
                        catch
                        {
                            _DalvoniaCESConfig.CESConfigured = false;
                        }

                        try
                        {
                            XmlNode node = doc.SelectSingleNode("Config/CESEnabled");
                            if (node != null) _DalvoniaCESConfig.CESEnabled = string.Compare(node.InnerText, "true", true) == 0;
                            else
                            {
                                _DalvoniaCESConfig.CESEnabled = false;
                            }
                        }
                        catch
                        {
                            _DalvoniaCESConfig.CESEnabled = false;
                        }


                        // The drive is checked after the flags, so a missing drive also clears the
                        // two flags just read.
                        try
                        {
                            XmlNode node = doc.SelectSingleNode("Config/CESDrive");
                            if (node != null) _DalvoniaCESConfig.CESDrive = node.InnerText;
                            else
                            {
                                throw new Exception("invalid drive value in xml");
                            }
                        }
                        catch
                        {
                            _DalvoniaCESConfig.CESDrive = string.Empty;
                            _DalvoniaCESConfig.CESPass = string.Empty;
                            _DalvoniaCESConfig.CESConfigured = false;
                            _DalvoniaCESConfig.CESEnabled = false;
                        }

                        try
                        {
                            XmlNode node = doc.SelectSingleNode("Config/CESPass");
                            if (node != null) _DalvoniaCESConfig.CESPass = node.InnerText;
                            else
                            {
                                throw new Exception("invalid password value in xml");
                            }
                        }
                        catch
                        {

                            _DalvoniaCESConfig.CESDrive = string.Empty;
                            _DalvoniaCESConfig.CESPass = string.Empty;
                            _DalvoniaCESConfig.CESConfigured = false;
                            _DalvoniaCESConfig.CESEnabled = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _DalvoniaCESConfig.CESDrive = string.Empty;
                        _DalvoniaCESConfig.CESPass = string.Empty;
                        _DalvoniaCESConfig.CESConfigured = false;
                        _DalvoniaCESConfig.CESEnabled = false;
                    }
                }
                else
                {
                    _DalvoniaCESConfig.CESDrive = string.Empty;
                    _DalvoniaCESConfig.CESPass = string.Empty;
                    _DalvoniaCESConfig.CESConfigured = false;
                    _DalvoniaCESConfig.CESEnabled = false;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(u);
            }
        }

        /// <summary>
        /// Stores the last purge date as local-time FILETIME ticks (ToFileTime), matching
        /// FromFileTime in LoadHybridConfig, unlike the UTC ticks used elsewhere in this class.
        /// DateTime.MinValue cannot be converted, so nothing is written until a real date is set.
        /// </summary>
        public void SaveHybridConfig()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode nodeConfig = doc.CreateElement("Config");
                XmlElement elemLastPurgetDate = doc.CreateElement("LastPurgeDate");
                elemLastPurgetDate.InnerText = hybridConfig.lastPurgeDate.ToFileTime().ToString();
                nodeConfig.AppendChild(elemLastPurgetDate);
                doc.AppendChild(nodeConfig);
                SaveXml(doc, _DalvoniaPaths.HybridConfigFile);
            }
            catch (Exception exc)
            {
            }

        }

        /// <summary>
        /// A missing file, missing node or unreadable value gives DateTime.MinValue.
        /// </summary>
        public void LoadHybridConfig()
        {
            if (File.Exists(_DalvoniaPaths.HybridConfigFile))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(_DalvoniaPaths.HybridConfigFile);
                    try
                    {
                        XmlNode node = doc.SelectSingleNode("Config/LastPurgeDate");
                        hybridConfig.lastPurgeDate = node != null ? DateTime.FromFileTime(Convert.ToInt64(node.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        hybridConfig.lastPurgeDate = DateTime.MinValue;
                    }
                }
                catch (Exception exc)
                {
                    hybridConfig.lastPurgeDate = DateTime.MinValue;
                }
            }
            else
            {
                hybridConfig.lastPurgeDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Same local-time FILETIME scheme as the hybrid config, for the last archive upload date;
        /// MinValue likewise throws inside the try and nothing is saved.
        /// </summary>
        public void SaveArchiveConfig()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode nodeConfig = doc.CreateElement("Config");
                XmlElement elemLastArchieveUploadDate = doc.CreateElement("LastArchiveDate");
                elemLastArchieveUploadDate.InnerText = archiveConfig.lastArchiveUploadDate.ToFileTime().ToString();
                nodeConfig.AppendChild(elemLastArchieveUploadDate);
                doc.AppendChild(nodeConfig);
                SaveXml(doc, _DalvoniaPaths.ArchiveConfigFile);
            }
            catch (Exception exc)
            {
            }

        }

        /// <summary>
        /// A missing file, missing node or unreadable value gives DateTime.MinValue.
        /// </summary>
        public void LoadArchiveConfig()
        {
            if (File.Exists(_DalvoniaPaths.ArchiveConfigFile))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(_DalvoniaPaths.ArchiveConfigFile);
                    try
                    {
                        XmlNode node = doc.SelectSingleNode("Config/LastArchiveDate");
                        archiveConfig.lastArchiveUploadDate = node != null ? DateTime.FromFileTime(Convert.ToInt64(node.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
                    }
                }
                catch (Exception exc)
                {
                    archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
                }
            }
            else
            {
                archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Reads the activation state number from the temporary machine info file if it exists,
        /// otherwise from the final one, decrypting with _MK under _machineInfoLock. Without either
        /// file, the state becomes NotActivated. Any read or parse error leaves _State as it was.
        /// The cast does not check the range, so a stored 7 becomes PendingMigration and a stored
        /// 42 becomes an unnamed value.
        /// </summary>
        public void LoadState()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                string strCred;
                object u;
                if (File.Exists(_DalvoniaPaths.TempCredentialsPath))
                {
                    strCred = string.Empty;
                    System.Threading.Monitor.Enter(u = _machineInfoLock);
                    try
                    {
                        LoadSecureFile(_DalvoniaPaths.TempCredentialsPath, _MK, ref strCred);
                    }
                    finally  { System.Threading.Monitor.Exit(u); }
                    if (string.IsNullOrEmpty(strCred))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    doc.LoadXml(strCred);
                    _State = (ActivationState)Convert.ToInt32(doc.SelectSingleNode("MachineInfo/State").InnerText);
                }
                else if (File.Exists(_DalvoniaPaths.MachineInfoPath))
                {
                    strCred = string.Empty;
                    System.Threading.Monitor.Enter(u = _machineInfoLock);
                    try
                    {
                        LoadSecureFile(_DalvoniaPaths.MachineInfoPath, _MK, ref strCred);
                    }
                    finally  { System.Threading.Monitor.Exit(u); }
                    if (string.IsNullOrEmpty(strCred))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    doc.LoadXml(strCred);
                    _State = (ActivationState)Convert.ToInt32(doc.SelectSingleNode("MachineInfo/State").InnerText);
                }
                else
                {
                    _State = ActivationState.NotActivated;
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Writes a new state into the encrypted machine info. FullyActivated is saved into the
        /// final file, taking content from that file or else the temporary one, and then the
        /// temporary file is deleted. Any other state is written only into the temporary file,
        /// which must exist. _State changes only after the save succeeds, and any failure returns
        /// false.
        /// </summary>
        public bool SetState(ActivationState state)
        {
            XmlDocument doc;
            
            object u;
            System.Threading.Monitor.Enter(u = _machineInfoLock);
            try
            {
                doc = new XmlDocument();
                object t;
                if (state == ActivationState.FullyActivated)
                {
                    string strCred = string.Empty;
                    if (File.Exists(_DalvoniaPaths.MachineInfoPath))
                    {
                        System.Threading.Monitor.Enter(t = _machineInfoLock);
                        try
                        {
                            LoadSecureFile(_DalvoniaPaths.MachineInfoPath, _MK, ref strCred);
                        }
                        finally  { System.Threading.Monitor.Exit(t); }
                        if (string.IsNullOrEmpty(strCred))
                        {
                            throw new Exception("Failed to load temp credential file");
                        }
                        doc.LoadXml(strCred);
                        doc.SelectSingleNode("MachineInfo/State").InnerText = Convert.ToInt32(state).ToString();
                        
                        string email = doc.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                        string password = doc.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;
                        string machineGuid = doc.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                    }
                    else
                    {
                        if (File.Exists(_DalvoniaPaths.TempCredentialsPath))
                        {
                            System.Threading.Monitor.Enter(t = _machineInfoLock);
                            try
                            {
                                LoadSecureFile(_DalvoniaPaths.TempCredentialsPath, _MK, ref strCred);
                            }
                            finally  { System.Threading.Monitor.Exit(t); }
                            if (string.IsNullOrEmpty(strCred))
                            {
                                throw new Exception("Failed to load temp credential file");
                            }
                            doc.LoadXml(strCred);
                            doc.SelectSingleNode("MachineInfo/State").InnerText = Convert.ToInt32(state).ToString();
                            
                            string email = doc.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                            string password = doc.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;
                            string machineGuid = doc.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                        }
                    }
                    // When neither file existed, doc is empty and its InnerXml is an empty string,
                    // which SaveSecureFile rejects; activating without machine info therefore
                    // fails here.
                    if (!SaveSecureFile(_DalvoniaPaths.MachineInfoPath, _MK, doc.InnerXml))
                    {
                        throw new Exception("Failed to save credential file");
                    }
                    // The temporary file is removed only after the final file was saved, so a
                    // failed save leaves the temporary data in place for LoadState.
                    if (File.Exists(_DalvoniaPaths.TempCredentialsPath))
                    {
                        try
                        {
                            File.Delete(_DalvoniaPaths.TempCredentialsPath);
                        }
                        catch { }
                    }
                }
                else
                {
                    if (File.Exists(_DalvoniaPaths.TempCredentialsPath))
                    {
                        string strCred = string.Empty;
                        System.Threading.Monitor.Enter(t = _machineInfoLock);
                        try
                        {
                            LoadSecureFile(_DalvoniaPaths.TempCredentialsPath, _MK, ref strCred);
                        }
                        finally  { System.Threading.Monitor.Exit(t); }
                        if (string.IsNullOrEmpty(strCred))
                        {
                            throw new Exception("Failed to load temp credential file");
                        }
                        doc.LoadXml(strCred);
                        doc.SelectSingleNode("MachineInfo/State").InnerText = Convert.ToInt32(state).ToString();
                        if (!SaveSecureFile(_DalvoniaPaths.TempCredentialsPath, _MK, doc.InnerXml))
                        {
                            throw new Exception("Failed to save credential file");
                        }
                    }
                    else
                    {
                        // Intermediate states need the temporary file: without it, nothing is
                        // written and the method returns false.
                        throw new Exception("No Machine info file found, Temp or Final");
                    }
                }
                _State = state;
            }
            catch
            {
                return false;
            }
            finally
            {
                System.Threading.Monitor.Exit(u);
            }
            return true;
        }
        /// <summary>
        /// Hashes the ASCII bytes of text with SHA-256 and encodes them as Base64; the 32 hash
        /// bytes always give a 44-character string ending in '='. A null text throws, and the
        /// exception is rethrown.
        /// </summary>
        public static string GetSHA(string text)
        {
            try
            {
                SHA256 _Sha256 = SHA256.Create();

                byte[] HashedBytes = _Sha256.ComputeHash((System.Text.Encoding.ASCII.GetBytes(text)));
                return Convert.ToBase64String(HashedBytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetServerRunFile()
        {
            return Path.Combine(_DalvoniaPaths.JobFolder, "ServerRun");
        }
        /// <summary>
        /// Server mode is on for any EnableServerMode value other than "0", including a missing
        /// key, which GetValue returns as an empty string.
        /// </summary>
        public bool IsServerMode()
        {
            _bServerModeCheckInit = true;
            string strForceCheck = (string)GetValue("AppConfig:EnableServerMode", Settings.SettingsType.FeaturesSetting);
            bool bEnableServerMode = (strForceCheck != "0");
            if (bEnableServerMode)
            {
                _bServerMode = true;
            }
            else
            {
                _bServerMode = false;
            }

            return _bServerMode;
        }
        /// <summary>
        /// The user check runs only once per instance; later calls return the cached answer even if
        /// the logon config changes.
        /// </summary>
        public bool IsServerAndSameUser()
        {
            if (!_bServerInit)
            {
                InitServerCheck();
            }
            return _bLastServerAndSameUser;
        }
        /// <summary>
        /// Decrypts the server logon config with _SK and returns the text of the last User child of
        /// its root element. It returns an empty string when the file, decryption, XML or User node
        /// is missing.
        /// </summary>
        public string GetServerInstallerName()
        {
            string strCred=string.Empty;
            string serverConfigPath = GetServerConfigPath();
            if (string.IsNullOrEmpty(serverConfigPath) || !File.Exists(serverConfigPath))
            {
                return string.Empty;
            }
            else
            {
                if (LoadSecureFile(serverConfigPath, _SK, ref strCred))
                {
                    if (string.IsNullOrEmpty(strCred))
                    {                        
                        return string.Empty;
                    }
                    try
                    {
                        XmlDocument serverDoc = new XmlDocument();
                        serverDoc.LoadXml(strCred);

                        string strLogOnUser = string.Empty;
                        string strLogOnDomain = string.Empty;

                        XmlNode rootNode = serverDoc.DocumentElement;
                        if (rootNode == null)
                        {
                            return string.Empty;
                        }
                        foreach (XmlNode node in rootNode.ChildNodes)
                        {
                            if (node.Name == "User")
                            {
                                strLogOnUser = node.InnerText;
                            }
                            else if (node.Name == "Domain")
                            {
                                strLogOnDomain = node.InnerText;
                            }
                        }
                        if (string.IsNullOrEmpty(strLogOnUser))
                        {
                            return string.Empty;
                        }
                        
                        return strLogOnUser;
                    }
                    catch
                    {
                    }
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Decides whether the current Windows user is the user named in the server logon config.
        /// The config user, qualified with its domain when needed, is compared case-insensitively
        /// with the current user's principal name, with the SAM-compatible name as fallback. A
        /// missing file, failed decryption, missing User node or mismatch leaves the cached answer
        /// false.
        /// </summary>
        private void InitServerCheck()
        {
            // The flag is set first, so even an early return counts as a completed check and is
            // not retried by IsServerAndSameUser.
            _bServerInit = true;
            string strCred = string.Empty;
            string serverConfigPath = GetServerConfigPath();
            if (string.IsNullOrEmpty(serverConfigPath) || !File.Exists(serverConfigPath))
            {
                _bLastServerAndSameUser = false;
            }
            else
            {
                if (LoadSecureFile(serverConfigPath, _SK, ref strCred))
                {
                    if (string.IsNullOrEmpty(strCred))
                    {
                        _bLastServerAndSameUser = false;
                    }
                    else
                    {
                        try
                        {
                            XmlDocument serverDoc = new XmlDocument();
                            serverDoc.LoadXml(strCred);

                            string strLogOnUser = string.Empty;
                            string strLogOnDomain = string.Empty;

                            XmlNode rootNode = serverDoc.DocumentElement;
                            if (rootNode == null)
                            {
                                _bLastServerAndSameUser = false;
                                return;
                            }
                            foreach (XmlNode node in rootNode.ChildNodes)
                            {
                                if (node.Name == "User")
                                {
                                    strLogOnUser = node.InnerText;
                                }
                                else if (node.Name == "Domain")
                                {
                                    strLogOnDomain = node.InnerText;
                                }
                            }
                            if (string.IsNullOrEmpty(strLogOnUser))
                            {
                                _bLastServerAndSameUser = false;
                                return;
                            }

                            // Example: User bob with Domain CORP becomes bob@CORP, while bob@corp
                            // or CORP/bob is kept as written.
                            if (!string.IsNullOrEmpty(strLogOnDomain) && (!strLogOnUser.Contains("@") && !strLogOnUser.Contains("/")))
                            {
                                strLogOnUser = strLogOnUser + "@" + strLogOnDomain;
                            }

                            
                            // The buffer holds 1024 characters. The same StringBuilder and size
                            // variable are reused by the fallback call.
                            System.Text.StringBuilder sUse = new System.Text.StringBuilder(1024);
                            uint secondTest = (uint)sUse.Capacity;
                            string strUce = string.Empty;

                            // try NameUserPrincipal first, then fall back to NameSamCompatible
                            if (0 != GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameUserPrincipal, sUse, ref secondTest))
                            {
                                strUce = sUse.ToString();
                                if (!string.IsNullOrEmpty(strUce))
                                {
                                    if (string.Compare(strLogOnUser, strUce, true) == 0)
                                    {
                                        _bLastServerAndSameUser = true;
                                        return;
                                    }
                                    _bLastServerAndSameUser = false;
                                    return;
                                }
                                else if (0 != GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible, sUse, ref secondTest))
                                {
                                    strUce = sUse.ToString();
                                    if (strUce.Contains(@"\"))
                                    {
                                        string[] userAndDomain = strUce.Split(new char[] { '\\' });
                                        if (strLogOnUser.Contains("@"))
                                            strUce = userAndDomain[1] + "@" + userAndDomain[0];
                                        else
                                            strUce = userAndDomain[1];
                                    }
                                    if (!string.IsNullOrEmpty(strUce))
                                    {
                                        if (string.Compare(strLogOnUser, strUce, true) == 0)
                                        {
                                            _bLastServerAndSameUser = true;
                                            return;
                                        }
                                        _bLastServerAndSameUser = false;
                                        return;
                                    }
                                    else
                                    {
                                        _bLastServerAndSameUser = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    _bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            // Reached when the principal-name call returned zero. The buffer is
                            // read anyway, and if it is empty the SAM-compatible lookup is tried.
                            strUce = sUse.ToString();
                            if (!string.IsNullOrEmpty(strUce))
                            {
                                if (string.Compare(strLogOnUser, strUce, true) == 0)
                                {
                                    _bLastServerAndSameUser = true;
                                    return;
                                }
                                _bLastServerAndSameUser = false;
                                return;
                            }
                            else if (0 != GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible, sUse, ref secondTest))
                            {
                                strUce = sUse.ToString();
                                if (strUce.Contains(@"\"))
                                {
                                    string[] userAndDomain = strUce.Split(new char[] { '\\' });
                                    if (strLogOnUser.Contains("@"))
                                        strUce = userAndDomain[1] + "@" + userAndDomain[0];
                                    else
                                        strUce = userAndDomain[1];
                                }
                                if (!string.IsNullOrEmpty(strUce))
                                {
                                    if (string.Compare(strLogOnUser, strUce, true) == 0)
                                    {
                                        _bLastServerAndSameUser = true;
                                        return;
                                    }
                                    _bLastServerAndSameUser = false;
                                    return;
                                }
                                else
                                {
                                    _bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            else
                            {
                                _bLastServerAndSameUser = false;
                                return;
                            }

                        }
                        catch
                        {
                            _bLastServerAndSameUser = false;
                        }
                    }
                }
                else
                {
                    _bLastServerAndSameUser = false;
                }
            }
        }
        /// <summary>
        /// Looks for the logon config under CommonApplicationData, first in the generic company and
        /// product folders and then in the branded ones. When neither file exists, the generic path
        /// is returned, so callers still check existence, as InitServerCheck does.
        /// </summary>
        public string GetServerConfigPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string configPath = Path.Combine(path, COMPANY_NAME_GENERIC);
            
            configPath = Path.Combine(configPath, PRODUCT_NAME_GENERIC);
            configPath = Path.Combine(configPath, LOG_ON_CONFIG_FILE);

            if (!File.Exists(configPath))
            {
                string configPathTemp = configPath;
                configPath = Path.Combine(path, COMPANY_NAME);
                configPath = Path.Combine(configPath, PRODUCT_NAME);
                configPath = Path.Combine(configPath, LOG_ON_CONFIG_FILE);
                if (!File.Exists(configPath))
                {
                    configPath = configPathTemp;
                }
            }
            return configPath;
        }
        /// <summary>
        /// Same generic-then-branded search for the user exit lock. Being static, it works before
        /// any instance exists.
        /// </summary>
        public static string GetExitConfigPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string configPath = Path.Combine(path, COMPANY_NAME_GENERIC);
            configPath = Path.Combine(configPath, PRODUCT_NAME_GENERIC);
            configPath = Path.Combine(configPath, USER_EXIT_LOCK);
            if (!File.Exists(configPath))
            {
                string configPathTemp = configPath;
                configPath = Path.Combine(path, COMPANY_NAME);
                configPath = Path.Combine(configPath, PRODUCT_NAME);
                configPath = Path.Combine(configPath, USER_EXIT_LOCK);
                if (!File.Exists(configPath))
                {
                    configPath = configPathTemp;
                }
            }
            return configPath;
        }

        /// <summary>
        /// Same generic-then-branded search for the server activation lock file.
        /// </summary>
        public string GetServerActivationLockPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string configPath = Path.Combine(path, COMPANY_NAME_GENERIC);
            configPath = Path.Combine(configPath, PRODUCT_NAME_GENERIC);
            configPath = Path.Combine(configPath, SERVER_ACTIVATION_LOCK);
            if (!File.Exists(configPath))
            {
                string configPathTemp = configPath;
                configPath = Path.Combine(path, COMPANY_NAME);
                configPath = Path.Combine(configPath, PRODUCT_NAME);
                configPath = Path.Combine(configPath, SERVER_ACTIVATION_LOCK);
                if (!File.Exists(configPath))
                {
                    configPath = configPathTemp;
                }
            }
            return configPath;
        }
        /// <summary>
        /// Same search for the branding options file. The constructor reaches it through
        /// LoadBrandingVars, before any job path exists.
        /// </summary>
        public string GetBrandOptionsPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string configPath = Path.Combine(path, COMPANY_NAME_GENERIC);
            configPath = Path.Combine(configPath, PRODUCT_NAME_GENERIC);
            configPath = Path.Combine(configPath, BRAND_OPTIONS);
            if (!File.Exists(configPath))
            {
                string configPathTemp = configPath;
                configPath = Path.Combine(path, COMPANY_NAME);
                configPath = Path.Combine(configPath, PRODUCT_NAME);
                configPath = Path.Combine(configPath, BRAND_OPTIONS);
                if (!File.Exists(configPath))
                {
                    configPath = configPathTemp;
                }
            }
            return configPath;
        }

        /// <summary>
        /// Same search for the branding images, tested with Directory.Exists because the target is
        /// a folder.
        /// </summary>
        public string GetBrandImagesPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string configPath = Path.Combine(path, COMPANY_NAME_GENERIC);
            configPath = Path.Combine(configPath, PRODUCT_NAME_GENERIC);
            configPath = Path.Combine(configPath, BRAND_IMAGES);
            if (!Directory.Exists(configPath))
            {
                string configPathTemp = configPath;
                configPath = Path.Combine(path, COMPANY_NAME);
                configPath = Path.Combine(configPath, PRODUCT_NAME);
                configPath = Path.Combine(configPath, BRAND_IMAGES);
                if (!Directory.Exists(configPath))
                {
                    configPath = configPathTemp;
                }
            }
            return configPath;
        }
        int _downloadThreadsCount = 1;
        public int GetDownloadThreadsCount()
        {
            return _downloadThreadsCount;
        }
        /// <summary>
        /// Scales the per-core value by the processor count: 3 per core on 4 processors gives 12
        /// threads, and 0 means a single thread.
        /// </summary>
        public void SetDownloadThreadCount(int countPerCore)
        {
            if (countPerCore == 0)
            {
                _downloadThreadsCount = 1;
            }
            else
                _downloadThreadsCount = Environment.ProcessorCount * countPerCore;
        }
        /// <summary>
        /// Reads MaxDownloadThreadsPerCore from the features and returns 5 when the key is missing,
        /// empty or not an integer. SetDownloadThreadCount multiplies its argument by the processor
        /// count.
        /// </summary>
        public int GetDownloadThreadsCountFromSettings()
        {
            string strDownloadThreadsCount = (string)GetValue("AppConfig:MaxDownloadThreadsPerCore", Settings.SettingsType.FeaturesSetting);
            int downloadThreadsCount = 5;
            if (!string.IsNullOrEmpty(strDownloadThreadsCount))
            {
             
                try
                {
                    downloadThreadsCount = Int32.Parse(strDownloadThreadsCount);
                }
                catch (Exception eX)
                {
                    downloadThreadsCount = 5;
                }
            }
            return downloadThreadsCount;
        }

        /// <summary>
        /// Quotes a string for use inside an XPath expression. Text without apostrophes is wrapped
        /// in single quotes, and text without double quotes in double quotes. When both occur,
        /// XPath 1.0 offers no escape, so the text is split at each double quote and rebuilt with
        /// concat, inserting '"' for every double quote.
        /// </summary>
        public static string XPathLiteral(string value)
        {
            if (!value.Contains("'"))
            {
                return "\'" + value + "\'";
            }
            else
            {
                if (!value.Contains("\""))
                {
                    
                    return "\"" + value + "\"";
                }
                else
                {
                    // Example: a'b"c splits into a'b and c and becomes concat("a'b", '"', "c"). An
                    // empty part from a leading double quote is skipped, so "x' becomes
                    // concat('"', "x'").
                    StringBuilder resultBuilder = new StringBuilder();                    
                    resultBuilder.Append("concat(");
                    string[] substrings = value.Split(new Char[] { '"'});
                    for (int i = 0; i < substrings.Length; i++)
                    {
                        // The separator is needed before the quote literal only when something was
                        // already appended at this step or before it, which keeps the output free
                        // of a leading comma.
                        bool needSeparator = (i > 0);
                        if (substrings[i] != "")
                        {
                            if (i > 0)
                            {
                                resultBuilder.Append(", ");
                            }
                            resultBuilder.Append("\"");
                            resultBuilder.Append(substrings[i]);
                            resultBuilder.Append("\"");
                            needSeparator = true;
                        }

                        if (i < substrings.Length - 1)
                        {
                            if (needSeparator)
                            {
                                resultBuilder.Append(", ");
                            }
                            resultBuilder.Append("'\"'");
                        }
                    }
                    resultBuilder.Append(")");
                    return resultBuilder.ToString();
                }
            }
        }
        #endregion
    }
}
