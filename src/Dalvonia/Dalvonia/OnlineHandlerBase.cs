using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LanreNor;
using JalteTra;
using Dalvonia.CommonTypes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Net;
using System.Threading;
using System.Timers;

using System.Linq;
using Microsoft.Win32;

namespace Dalvonia
{
    public abstract class OnlineHandlerBase : SharedEvents
    {
        #region Events
        /// <summary>
        /// OnlineHandlerActionCompleteEvent, fired when a requested online action is completed, passing the response XML.
        /// </summary>
        /// <param name="sXMLResponse">response XML.</param>
        public delegate void OnlineHandlerActionComplete(string sXMLResponse);
        public virtual event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        /// <summary>
        /// OnlineHandlerActionProgressEvent fired during Each File Upload or Download, passing the file GUID and the uploaded or downloaded size.
        /// </summary>
        /// <param name="fileInfo">the BackupProgressInfo.</param>
        public delegate void OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo);
        public virtual event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        
        /// <summary>
        /// OnlineHandlerError, fired when an error occurs, passing the error code and the response XML string.
        /// </summary>
        /// <param name="enumErrorCode">the error code.</param>
        /// <param name="sXMLResponse">the response XML.</param>
        public delegate void OnlineHandlerError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse);
        public virtual event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// OnlineHandlerDeDuplicationCheckFailedDelegate, fired when an error is reported by server regarding the file deduplication, 
        /// i.e. the file hashes are not identical for the specified guid by all backup sets.
        /// </summary>
        /// <param name="filesName">list of files associated with guids.</param>
        /// <param name="errorCode">list of error codes per file.</param>
        public delegate void DeDuplicationCheckFailedDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer,bool bIsRecovery = false);
        public virtual event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;

        /// <summary>
        /// OnlineHandlerUploadFilesCompleteDelegate, fired when the upload action is complete, 
        /// passing the uploaded files list and their errors.
        /// </summary>
        /// <param name="filesName">the uploaded files list.</param>
        /// <param name="errorCode">the uploaded files error codes list.</param>
        public delegate void UploadFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);
        public virtual event UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        /// <summary>
        /// OnlineHandleDeleteFilesCompleteDelegate, fired when online delete action is complete, passing files guids and success state bool.
        /// </summary>
        /// <param name="filesName">dictionary of files Guids and the success state of each.</param>
        public delegate void OnlineHandleDeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public virtual event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;

        /// <summary>
        /// OnlineHandleRenameFilesCompleteDelegate, fired when online rename action is complete, passing files guids and success state bool.
        /// </summary>
        /// <param name="filesName">dictionary of files Guids and the success state of each.</param>
        public delegate void OnlineHandleRenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public virtual event OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;

        /// <summary>
        /// OnlineHandlerWebDeletedFilesCompleteDelegate, fired when a web consumer deletes backup files, passing the deleted files list.
        /// </summary>
        /// <param name="lstDeletedFiles"></param>
        public delegate void OnlineHandlerWebDeletedFilesCompleteDelegate(List<string> lstDeletedFiles);
        public virtual event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        /// <summary>
        /// OnlineHandlerUserFlagsCompletedDelegate, fired when a web consumer changes the options flags, passing the updated number flags.
        /// </summary>
        /// <param name="nFlags"></param>
        public delegate void OnlineHandlerUserFlagsUpdated(int nFlags);
        public virtual event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        public delegate void ReportSpeedDelegate(double dSpeedinBytes);
        public virtual event ReportSpeedDelegate ReportSpeedEvent;

        #endregion

        #region Abstract Methods
        /// <summary>
        /// Abstract method, used to handle online actions received from the OnlineManager.exe process, by inherited subclasses.
        /// </summary>
        /// <param name="oMachineInfo">the MachineInfo object.</param>
        public abstract void vSendOnlineHandlerRequest(MachineInfo oMachineInfo);

        public virtual bool bComparePolicy(XmlNode xNodeData) { return true; }
        #endregion Abstract Methods
        public OnlineHandlerBase()
        {
            // Critical change to fix serialization of exception messages!
            // This fix is needed to ensure that messages won't be truncated
            HttpWebRequest.DefaultMaximumErrorResponseLength = 1048576;
            oBririRo = new BririRo.DalvoniaOnlineManager();
            
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            Console.WriteLine("Error While Activation  " + errorMessage);
        }

        void OnComplete(string userInfoXML)
        {
            Console.WriteLine(userInfoXML);
        }
        #region Protected Members
        protected BririRo.DalvoniaOnlineManager oBririRo;


        #endregion Protected Members

        #region Public Methods

        public virtual void vDeleteTempCredentialsFile(string sLockFilePath)
        {
            try
            {
                File.Delete(sLockFilePath);
            }
            catch { }
        }

        public virtual string GetSavedOldMachineGUID(string sPath)
        {
            if (string.IsNullOrEmpty(sPath))
            {
                throw new Exception("File path specified is incorrect");
            }
            if (!File.Exists(sPath))
            {
                CoreStaticMembers.ologger.LogError("Specified path does not exist....");
                return string.Empty;
            }

            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            xd.Load(sPath);
            XmlNode xn = xd.SelectSingleNode("OldGUID/GUID");
            if (xn != null)
            {
                return xn.InnerText;
            }
            return string.Empty;
        }

        public virtual void GenerateOldMachineGUIDRef(string sPath,string sOldGUID)
        {
            if (string.IsNullOrEmpty(sPath) || string.IsNullOrEmpty(sOldGUID))
            {
                CoreStaticMembers.ologger.LogError(string.Format("Invalid path or GUID specified..... Path:{0} , GUID:{1}", sPath, sOldGUID));
                throw new Exception("Invalid Parameters specified");
            }
            XmlDocument oXmlDoc = new XmlDocument();
            XmlElement root = oXmlDoc.CreateElement("OldGUID");
            oXmlDoc.AppendChild(root);

            XmlElement elMachineInfo = oXmlDoc.CreateElement("GUID");
            elMachineInfo.InnerText = sOldGUID;
            root.AppendChild(elMachineInfo);

            Settings oSettings = Settings.GetInstance();

            Settings.SaveSecureFile(sPath, oSettings._MK, oXmlDoc.OuterXml);
        }

        public virtual void vCreateTempCredentialsFile(string sLockFilePath, string AccountEmail, string AccountPassWord, string MachineGUID, string SystemAccount, string encryptionPassWord,string ActivationCode="")
        {
            lock (Settings._machineInfoLock)
            {
                XmlDocument oXmlDoc = new XmlDocument();
                XmlElement root = oXmlDoc.CreateElement("MachineInfo");
                oXmlDoc.AppendChild(root);

                XmlElement elIsBackupPaused = oXmlDoc.CreateElement("IsBackupPaused");
                elIsBackupPaused.InnerText = "0";
                root.AppendChild(elIsBackupPaused);

                XmlElement elMachineState = oXmlDoc.CreateElement("State");
                elMachineState.InnerText = ((int)Settings.ActivationState.PreActivated).ToString();
                root.AppendChild(elMachineState);

                XmlElement elMachineHasPolicy = oXmlDoc.CreateElement("IsHasPolicy");
                elMachineHasPolicy.InnerText = Convert.ToInt32(false).ToString();
                root.AppendChild(elMachineHasPolicy);

                XmlElement elMachineEmail = oXmlDoc.CreateElement("AccountEmail");
                elMachineEmail.InnerText = AccountEmail;
                root.AppendChild(elMachineEmail);

                XmlElement elMachinePass = oXmlDoc.CreateElement("AccountPassWord");
                elMachinePass.InnerText = AccountPassWord;
                root.AppendChild(elMachinePass);

                XmlElement elActivationCode = oXmlDoc.CreateElement("ActivationCode");
                elActivationCode.InnerText = ActivationCode;
                root.AppendChild(elActivationCode);

                XmlElement elMachineGuid = oXmlDoc.CreateElement("MachineGUID");
                elMachineGuid.InnerText = MachineGUID;
                root.AppendChild(elMachineGuid);

                XmlElement elMSystemAccount = oXmlDoc.CreateElement("SystemAccount");
                elMSystemAccount.InnerText = SystemAccount;
                root.AppendChild(elMSystemAccount);

                XmlElement elMachineName = oXmlDoc.CreateElement("MachineName");
                elMachineName.InnerText = "";
                root.AppendChild(elMachineName);

                XmlElement elMachineEncryptionpass = oXmlDoc.CreateElement("EncryptionPassWord");
                elMachineEncryptionpass.InnerText = encryptionPassWord;
                root.AppendChild(elMachineEncryptionpass);

                //! encypt the data appended
                Settings oSettings = Settings.GetInstance();
                Settings.SaveSecureFile(sLockFilePath, oSettings._MK, oXmlDoc.OuterXml);
            }
        }

        public virtual void vCreateLockFile(string sLockFilePath)
        {
            File.Create(sLockFilePath).Dispose();
        }

        #region MachineInfo_LockFile

        public virtual bool bCheckStatus(string sLockFilePath)
        {
            return true;
        }

        #endregion MachineInfo_LockFile
        #region PauseResumeAbort
        public virtual void vPause()
        {
            oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(),
                xDocCreatePauseActionXML()
            }, true);
        }

        public virtual void vResume()
        {
            oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(),
                xDocCreateResumeActionXML()
            }, true);
        }

        public virtual void vAbrot()
        {
            oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(),
                xDocCreateAbortActionXML()
            }, true);
        }

        public virtual void vDownloadAbort(bool bSleep = true)
        {
            oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(),
                xDocCreateAbortActionXML(true)
            }, true);

            if (bSleep)
                Thread.Sleep(3000);
        }

        public void AbortSpeed()
        {
            try
            {
                if (oBririRo != null)
                {
                    oBririRo.AbortSpeed();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                
            }
        }

        public virtual void vAbortFile(List<string> lstAbortedFilePaths)
        {

            CoreStaticMembers.ologger.LogToFile("OnlineHandler :::  vAbrotFile.... BEGIN REMOVE FILES ", LogActionStatus.DEBUG, LogActionType.ONLINE);
            try
            {
                #region send Pause
                
                CoreStaticMembers.ologger.LogToFile("Send Online Pause Action ...", LogActionStatus.DEBUG, LogActionType.ONLINE);
                oBririRo.vPrepareActions(
                    new XmlDocument[] 
                    { 
                        xDocCreateSettingsXMLforOMCall(),
                        xDocCreatePauseActionXML()
                    }, 
                true);
                #endregion
                foreach (string sPath in lstAbortedFilePaths)
                {
                    #region Backup Cache
                    ulong hash = HashGenerator.sComputeHashForString(sPath);
                    string sHashFileName = hash.ToString();
                    CoreStaticMembers.ologger.LogToFile("Delete From Backup cache ...", LogActionStatus.DEBUG, LogActionType.ONLINE);
                    try
                    {
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory + sHashFileName + Path.GetExtension(sPath) + ".gsxml");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.DEBUG, LogActionType.ONLINE);
                    }
                    try
                    {
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory + sHashFileName + System.IO.Path.GetExtension(sPath));
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.DEBUG, LogActionType.ONLINE);
                    }
                    #endregion

                    #region DeDup
                    CoreStaticMembers.ologger.LogToFile("Delete From DeDup Temp ...", LogActionStatus.DEBUG, LogActionType.ONLINE);
                    try
                    {
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath + sHashFileName + Path.GetExtension(sPath));
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.DEBUG, LogActionType.ONLINE);
                    }
                    try
                    {
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath + sHashFileName + Path.GetExtension(sPath) + ".gsxml");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.DEBUG, LogActionType.ONLINE);
                    }
                    #endregion

                    #region Online
                    try
                    {
                        this.oBririRo.AbortFile(sPath);
                    }
                    catch (Exception)
                    {
                    }
                    #endregion
                }

                #region send Resume
                
                CoreStaticMembers.ologger.LogToFile("Send Online Resume Action ...", LogActionStatus.DEBUG, LogActionType.ONLINE);
                oBririRo.vPrepareActions(
                    new XmlDocument[] 
                    { 
                        xDocCreateSettingsXMLforOMCall(),
                        xDocCreateResumeActionXML()
                    }, 
                true);
                #endregion
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.DEBUG, LogActionType.ONLINE);
            }
            CoreStaticMembers.ologger.LogToFile("OnlineHandler :::  vAbrotFile.... END REMOVE FILES ", LogActionStatus.DEBUG, LogActionType.ONLINE);
        }
        #endregion PauseResumeAbort
        #endregion Public Methods

        #region Backups Policy		
        #region Send Request(s)(

        protected XmlDocument xDocCreateSettingsXMLforOMCall(Settings AppSettings = null, bool bUseSignupService = false, bool bIsDownload = false)
        {
            XmlDocument xml = new XmlDocument();
            Settings oSettings = Settings.GetInstance();
            OnlineSettings SettingToUse;
            if (AppSettings == null)
            {
                SettingToUse = oSettings._OnlineSettings;
            }else{
                SettingToUse = AppSettings._OnlineSettings;
            }

            xml = xmlDocBuildActionHeader("Settings", 1);

            XmlNode xActionNode = xml.SelectSingleNode("OnlineApi/Action");

            // Global Settings
            XmlNode olGlobalSettings = xml.CreateElement("Global");
            // Max Transfer
            XmlNode olMaxTransfer = xml.CreateElement("MaxTransfer");

            if (!bIsDownload) //upload
            {
                bool bAllowMultiThreads = (oSettings._Configurations.EnableMultiThreadedUpload && (!oSettings._Configurations.IsThrottleEnabledNow || oSettings._Configurations.ThrottleSpeedBytes == -1));
                olMaxTransfer.InnerText = bAllowMultiThreads ? SettingToUse.MaxTransfer.ToString() : "1";
            }
            else
            {
                int nDownloadMaxThread = oSettings.GetDownloadThreadsCount(); 
                olMaxTransfer.InnerText =nDownloadMaxThread.ToString();  
                CoreStaticMembers.ologger.LogToFile("Allowed Download Threads: " + nDownloadMaxThread.ToString());
            }

            olGlobalSettings.AppendChild(olMaxTransfer);

            // here is to add sys temp path as a root dir to create sub dirs inside it
            try
            {
                XmlNode olTempDir = xml.CreateElement("TempDir");
                olTempDir.InnerText = Settings.GetInstance()._DalvoniaPaths.OnlineTempPath;
                olGlobalSettings.AppendChild(olTempDir);
            }
            catch
            {
                // there were no permissions to access system temp dir files
            }

            //Chunk Size
            XmlNode olChunkSize = xml.CreateElement("ChunkSize");
            olChunkSize.InnerText = SettingToUse.ChunkSize.ToString();
            olGlobalSettings.AppendChild(olChunkSize);

            // Max-Download-File-Size
            XmlNode olMaxDownloadFileSize = xml.CreateElement("MaxDownloadFileSize");
            olMaxDownloadFileSize.InnerText = SettingToUse.MaxDownloadFileSize.ToString();
            olGlobalSettings.AppendChild(olMaxDownloadFileSize);

            // Max-Downloaded-Files-Per-Group
            XmlNode olMaxDownloadedFilesPerGroup = xml.CreateElement("MaxDownloadedFilesPerGroup");
            olMaxDownloadedFilesPerGroup.InnerText = SettingToUse.MaxDownloadedFilesPerGroup.ToString();
            olGlobalSettings.AppendChild(olMaxDownloadedFilesPerGroup);
            
            // Max-Upload-File-Size
            XmlNode olMaxUploadFileSize = xml.CreateElement("MaxUploadFileSize");
            olMaxUploadFileSize.InnerText = SettingToUse.MaxUploadFileSize.ToString();
            olGlobalSettings.AppendChild(olMaxUploadFileSize);
            
            // Max-Uploaded-Files-Per-Group
            XmlNode olMaxUploadedFilesPerGroup = xml.CreateElement("MaxUploadedFilesPerGroup");
            olMaxUploadedFilesPerGroup.InnerText = SettingToUse.MaxUploadedFilesPerGroup.ToString();
            olGlobalSettings.AppendChild(olMaxUploadedFilesPerGroup);

            // Min-Update-Rate
            XmlNode olMinUpdateRate = xml.CreateElement("MinUpdateRate");
            olMinUpdateRate.InnerText = SettingToUse.MinUpdateRate.ToString();
            olGlobalSettings.AppendChild(olMinUpdateRate);

            // Buffer-Size
            XmlNode olBufferSize = xml.CreateElement("BufferSize");
            olBufferSize.InnerText = SettingToUse.BufferSize.ToString();
            olGlobalSettings.AppendChild(olBufferSize);
            
            // Max-Name-Length
            XmlNode olMaxNameLength = xml.CreateElement("MaxNameLength");
            olMaxNameLength.InnerText = SettingToUse.MaxNameLength.ToString();
            olGlobalSettings.AppendChild(olMaxNameLength);

            // Long-Path-Folder
            XmlNode olLongPathFolder = xml.CreateElement("LongPathFolder");
            olLongPathFolder.InnerText = SettingToUse.LongPathFolder.ToString();
            olGlobalSettings.AppendChild(olLongPathFolder);
            
            // Merge-Folder
            XmlNode olMergeFolder = xml.CreateElement("MergeFolder");
            olMergeFolder.InnerText = SettingToUse.MergeFolder.ToString();
            olGlobalSettings.AppendChild(olMergeFolder);

            // Backup Throttle, and Throttle-Rate
            XmlNode olThrottle = xml.CreateElement("Throttle");
            olThrottle.InnerText = SettingToUse.Throttle.ToString();
            olGlobalSettings.AppendChild(olThrottle);

            XmlNode olThrottleSpeed = xml.CreateElement("MaxSpeed");
            olThrottleSpeed.InnerText = SettingToUse.MaxSpeed.ToString();
            olGlobalSettings.AppendChild(olThrottleSpeed);
            
            // Log-Enabled
            XmlNode olLogEnabled = xml.CreateElement("LogEnabled");
            olLogEnabled.InnerText = SettingToUse.LogEnabled.ToString();
            olGlobalSettings.AppendChild(olLogEnabled);

            // Log-Level
            XmlNode olLogLevel = xml.CreateElement("LogLevel");
            olLogLevel.InnerText = SettingToUse.LogLevel.ToString();
            olGlobalSettings.AppendChild(olLogLevel);

            // Log-Path
            XmlNode olLogPath = xml.CreateElement("LogPath");
            olLogPath.InnerText = SettingToUse.LogPath.ToString();
            olGlobalSettings.AppendChild(olLogPath);
            
            
            // Append Global Settings
            xActionNode.AppendChild(olGlobalSettings);

            // Client Settings
            XmlNode olClient = xml.CreateElement("Client");
            XmlAttribute olClient_Name = xml.CreateAttribute("Name");
            olClient_Name.Value = SettingToUse.ClientName;
            olClient.Attributes.Append(olClient_Name);

            if (bUseSignupService)
            {
                XmlNode olServerPageName_Signup = xml.CreateElement("ServerPageName");
                olServerPageName_Signup.InnerText = SettingToUse.SignupServerURL.ToString();
                olClient.AppendChild(olServerPageName_Signup);
            }
            else
            {
                XmlNode olServerPageName = xml.CreateElement("ServerPageName");
                olServerPageName.InnerText = oSettings._Configurations.OnlineServiceURL;
                olClient.AppendChild(olServerPageName);
            }

            XmlNode olUploadFileMaxSize = xml.CreateElement("UploadFileMaxSize");
            olUploadFileMaxSize.InnerText = SettingToUse.MaxUploadFileSize.ToString();
            olClient.AppendChild(olUploadFileMaxSize);

            XmlNode olDownloadFileMaxSize = xml.CreateElement("DownloadFileMaxSize");
            olDownloadFileMaxSize.InnerText = SettingToUse.MaxDownloadFileSize.ToString();
            olClient.AppendChild(olDownloadFileMaxSize);

            XmlNode olMaxFilesToUpload = xml.CreateElement("MaxFilesToUpload");
            olMaxFilesToUpload.InnerText = SettingToUse.MaxUploadedFilesPerGroup.ToString();
            olClient.AppendChild(olMaxFilesToUpload);

            XmlNode olUsername = xml.CreateElement("Username");
            olUsername.InnerText = SettingToUse.Email;
            olClient.AppendChild(olUsername);

            XmlNode olPassword = xml.CreateElement("Password");
            olPassword.InnerText = SettingToUse.Password;
            olClient.AppendChild(olPassword);

            XmlNode olGUID = xml.CreateElement("GUID");
            olGUID.InnerText = SettingToUse.MachineGUID;
            olClient.AppendChild(olGUID);

            XmlNode olSystemAccount = xml.CreateElement("SystemAccount");
            olSystemAccount.InnerText = SettingToUse.SystemAccount;
            olClient.AppendChild(olSystemAccount);

            XmlNode olMachineName = xml.CreateElement("MachineName");
            olMachineName.InnerText = SettingToUse.MachineName;
            olClient.AppendChild(olMachineName);

            xActionNode.AppendChild(olClient);

            return xml;

        }

        private XmlDocument xDocCreatePauseActionXML()
        {
            XmlDocument xActionXml = null;
            try
            {
                xActionXml = xmlDocBuildActionHeader("Pause", 1);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreatePauseActionXML Exception ::: " + ex.Message, LogActionStatus.DEBUG, LogActionType.GUI);
            }
            return xActionXml;

        }

        private XmlDocument xDocCreateResumeActionXML()
        {
            XmlDocument xActionXml = null;
            try
            {
                xActionXml = xmlDocBuildActionHeader("Resume", 1);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreateResumeActionXML Exception ::: " + ex.Message, LogActionStatus.DEBUG, LogActionType.GUI);
            }
            return xActionXml;

        }

        private XmlDocument xDocCreateAbortActionXML(bool bDownloadAbort = false)
        {
            XmlDocument xActionXml = null;
            try
            {
                if (!bDownloadAbort)
                {
                    xActionXml = xmlDocBuildActionHeader("Abort", 1);
                }
                else
                {
                    xActionXml = xmlDocBuildActionHeader("AbortDownload", 1);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreateAbortActionXML Exception ::: " + ex.Message, LogActionStatus.DEBUG, LogActionType.GUI);
            }
            return xActionXml;

        }

        protected XmlDocument xmlDocBuildActionHeader(string sResoponseName, int nID, string sInstantGUID = "")
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xDeclaration = xmlDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            xmlDoc.AppendChild(xDeclaration);

            XmlElement elOnlineApi = xmlDoc.CreateElement("OnlineApi");
            xmlDoc.AppendChild(elOnlineApi);

            XmlElement elGUID = xmlDoc.CreateElement("GUID");
            elGUID.InnerText = sInstantGUID;
            elOnlineApi.AppendChild(elGUID);

            XmlElement elAction = xmlDoc.CreateElement("Action");
            XmlAttribute attType = xmlDoc.CreateAttribute("type");
            attType.Value = sResoponseName;
            elAction.Attributes.Append(attType);

            XmlAttribute attID = xmlDoc.CreateAttribute("id");
            attID.Value = nID.ToString();
            elAction.Attributes.InsertAfter(attID, attType);
            elOnlineApi.AppendChild(elAction);

            return xmlDoc;
        }
        #endregion Send Request(s)
        #endregion Backups Policy
    }
}
