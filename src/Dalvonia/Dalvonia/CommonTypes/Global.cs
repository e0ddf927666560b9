/*
 * Gathers the application's folder and file paths, CPU settings and log settings into one object
 * that other code reads through properties. The fields stay unset until nLoadGlobalSettings runs.
 * That method copies each path from the Settings object's _DalvoniaPaths, sets the CPU mode and
 * core count, and builds a new LogSettings. Most path properties have no setter, so calling that
 * method again is the way to refresh them. Failures come back as a return code plus ErrorMessage,
 * not as exceptions.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Principal;

using JalteTra;

namespace Dalvonia.CommonTypes
{
    public class GlobalSettings
    {
        private string sAppDataRootPath;
        private string sTempFolderPath;   
        private LogSettings ologSettings;	        
        /// <summary>
        /// nLoadGlobalSettings never touches this; it changes only through PortNumber.
        /// </summary>
        private int nPortNumber;        
        private string sErrorMessage;
        private string sSettingsFilePath;
        private string sDataXMLFilePath;
        private string sRuleXMLFilePath;
        private string sAutoExcludeXMLFilePath;
        private string sPolicyXMLFilePath;
        private string sSmartSelectionsFilePath;
        private string sBackupCacheFolderPath;
        private string sThumbnailsCacheFolder;
        private string sOnlinePurgeFolderPath;
        private string sDeDupTempFolderPath;
        private string sDataBasePath;
        
        /// <summary>
        /// Stays 0 when Environment.ProcessorCount throws, so readers should treat 0 as unknown.
        /// </summary>
        private int nNumberofCPUCores;
        /// <summary>
        /// Reset to SmartMode on every load, which overwrites any value set earlier through
        /// CPUMode.
        /// </summary>
        private eunmCPUMode _CPUMode;
        private bool _userForceCPUMode;
        
        #region Properties
        
        public string AppDataRootPath
        {
            get { return sAppDataRootPath; }
        }

        public string TempFolderPath
        {
            get { return sTempFolderPath; }
        }

        public LogSettings logSettings
        {
            get { return ologSettings; }
            set { ologSettings = value; }
        }

        public int PortNumber
        {
            get { return nPortNumber; }
            set { nPortNumber = value; }
        }
        
        public string ErrorMessage
        {
            get { return sErrorMessage; }
            set { sErrorMessage = value; }
        }

        public string SettingsFilePath 
        {
            get { return sSettingsFilePath; } 
            set { sSettingsFilePath = value; }
        }

        public string DataXMLFilePath   
        {
            get { return sDataXMLFilePath; }            
        }

        public string RulesXMLFilePath
        {
            get { return sRuleXMLFilePath; }
        }

        public string AutoExcludeXMLFilePath
        {
            get { return sAutoExcludeXMLFilePath; }
        }

        public string PolicyXMLFilePath 
        {
            get { return sPolicyXMLFilePath; } 
        }

        public string SmartSelectionsFilePath
        {
            get { return sSmartSelectionsFilePath; }
        }

        public string BackupCacheFolderPath
        {
            get { return sBackupCacheFolderPath; }
        }

        public string ThumbnailsCacheFolder
        {
            get { return sThumbnailsCacheFolder; }
        }

        public string OnlinePurgeFolderPath
        {
            get { return sOnlinePurgeFolderPath; }
        }

        public string DeDupTempFolderPath
        {
            get { return sDeDupTempFolderPath; }
        }

        public string DataBasePath 
        {
            get { return sDataBasePath; } 
        }
        
        public int NumberofCPUCores
        {
            get { return nNumberofCPUCores; }
        }

        public eunmCPUMode CPUMode
        {
            get { return _CPUMode; }
            set { _CPUMode = value; }
        }

        public bool UserForcedCPUMode
        {
            get { return _userForceCPUMode; }
            set { _userForceCPUMode = value; }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Returns 0 on success and -99 if anything in the outer try throws. On failure
        /// ErrorMessage holds the exception message. Fields assigned before the failing step keep
        /// their new values, and later ones keep their old values. sLogFileName only chooses the
        /// file name inside LogsFolder: passing "ServiceLog.txt" logs to LogsFolder combined with
        /// ServiceLog.txt.
        /// </summary>
        public int nLoadGlobalSettings(string sLogFileName = "MainLog.txt")
        {
            try
            {
                Settings oSettings            = Settings.GetInstance();
                sTempFolderPath               = oSettings._DalvoniaPaths.OnlineTempPath;
                sOnlinePurgeFolderPath        = oSettings._DalvoniaPaths.OnlinePurgeTemp;
                sDataXMLFilePath              = oSettings._DalvoniaPaths.DataXMLPath;
                sPolicyXMLFilePath            = oSettings._DalvoniaPaths.PolicyXMLPath;                
                sRuleXMLFilePath              = oSettings._DalvoniaPaths.RulesXMLPath;
                sAutoExcludeXMLFilePath       = oSettings._DalvoniaPaths.AutoExcludeXMLPath;
                sSmartSelectionsFilePath      = oSettings._DalvoniaPaths.SmartSelectionXMLPath;                
                sBackupCacheFolderPath        = oSettings._DalvoniaPaths.BackupCacheDirectory;
                sThumbnailsCacheFolder        = oSettings._DalvoniaPaths.ThumbsCacheFolderPath;
                sDeDupTempFolderPath          = oSettings._DalvoniaPaths.DeDupTempFolderPath;
                sDataBasePath                 = oSettings._DalvoniaPaths.DBPath;

                _CPUMode = eunmCPUMode.SmartMode;
                // A failure reading the processor count is swallowed here, so it cannot abort the
                // whole load with -99.
                try
                {
                    nNumberofCPUCores = Environment.ProcessorCount;
                }
                catch
                { }
                // A new LogSettings replaces any object assigned earlier through logSettings. Only
                // the logging on/off switch comes from configuration; the other log options are
                // fixed here.
                ologSettings = new LogSettings();
                ologSettings.LoggingEnabled = oSettings._Configurations.EnableLog;
                ologSettings.MinLogLevel = LogActionType.Info;
                // Path.Combine adds the separator itself, so LogsFolder works with or without a
                // trailing one.
                ologSettings.FilePath = Path.Combine(oSettings._DalvoniaPaths.LogsFolder, sLogFileName);
                ologSettings.MultiInstance = true; // Used the console app and the service
                ologSettings.bIsServerLog = true;
                ologSettings.bForceFlush = true;

                // Cleared on success so that a message from an earlier failed load does not
                // linger.
                sErrorMessage = string.Empty;

                return 0;
                
            }
            catch (Exception ex)
            {
                sErrorMessage = ex.Message;
                return -99;
            }   // end of try catch   
            
        }

        #endregion Constructor
    }   // end of class GlobalSettings
}
