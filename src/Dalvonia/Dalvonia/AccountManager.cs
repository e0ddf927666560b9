/*
 * Runs account requests against the online service for this machine: a repeating liveness ping,
 * user flag checks, a policy lookup, the machine list, the deleted file list and an encryption
 * password upload. Each request method creates an online handler, subscribes private callbacks to
 * its events, loads machine details from disk, pushes them into the shared Settings instance
 * through LoadOnlineSettings, and then sends. Most callbacks parse the XML reply and pass a result
 * code plus a string dictionary to _actionComplete, or only a code to _actionError. The two
 * looping methods, IsAlive and GetUserFlags, watch the shared _abortFlags event, and AbortFlags
 * sets it to end them.
 */
using System;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Threading;
using JalteTra;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;


namespace Dalvonia
{
    public class AccountManager
    {
        #region Private Members

        #region OnlineHandlers

        /// <summary>
        /// Each request method puts a new handler into its field on every call, so a field holds
        /// only the handler from the latest call; IsAlive uses a local handler and leaves
        /// AccountManagerObj alone.
        /// </summary>
        OnlineHandlerBase AccountManagerObj;
        OnlineHandlerBase SendEncryptionPasswordObj;
        OnlineHandlerBase getUserFlagsObj;
        OnlineHandlerBase getDeletedFiles;
        OnlineHandlerBase GetPolicyObj;

        #endregion

        /// <summary>
        /// Written by GetUserFlags before each send and copied as "True" or "False" into the IsOnce
        /// entry of the flags result, so subscribers can tell a one-shot reply from a polling one.
        /// </summary>
        bool _IsOnce;
        #endregion



        private Settings _settingsObj = Settings.GetInstance();

        public event LanreNor.SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event LanreNor.SharedEvents.ActionErrorDelegate _actionError;
        public event SyncCompletedDelegate _syncCompleted;
        /// <summary>
        /// Stop signal for both loops. As a manual-reset event it stays set once set, until
        /// GetUserFlags replaces it with a new unset event.
        /// </summary>
        public ManualResetEvent _abortFlags = new ManualResetEvent(false);

        public AccountManager()
        {
        }

        /// <summary>
        /// Both loops check the event about once a second, so a running loop notices this within
        /// about a second of reaching one of its waits.
        /// </summary>
        public void AbortFlags()
        {
            if (_abortFlags != null)
            {
                _abortFlags.Set();
            }

        }

        /// <summary>
        /// Written by the IsAlive callbacks and read by the loop right after the send returns, to
        /// decide whether to start the six-hour quiet period.
        /// </summary>
        bool _isLastIsAliveSuccess;

        private void OnIsAliveError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            _isLastIsAliveSuccess = false;
        }

        /// <summary>
        /// A reply counts as success when it has no ErrorCode node or that node holds the
        /// COMMON_ERR_OK value. A different code goes to OnIsAliveError. XML or number parsing that
        /// throws also goes there, as COMMON_ERR_RESPONSE.
        /// </summary>
        private void OnIsAliveComplete(string sMetaActionResult)
        {
            try
            {
                XmlDocument resultDoc = new XmlDocument();
                resultDoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes errCode = DalvoniaErrorCodes.COMMON_ERR_OK;

                XmlNode errnode = resultDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errnode != null)
                {
                    errCode = (DalvoniaErrorCodes)Convert.ToInt32(errnode.InnerText);
                    if (errCode != DalvoniaErrorCodes.COMMON_ERR_OK)
                    {
                        OnIsAliveError(errCode, sMetaActionResult);
                        return;
                    }
                }

                _isLastIsAliveSuccess = true;

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing status report response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                OnIsAliveError(DalvoniaErrorCodes.COMMON_ERR_RESPONSE, sMetaActionResult);
            }
        }

        public void IsAlive()
        {

            // An empty name gives the invariant culture, so number and date formatting on this
            // thread ignores the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            OnlineHandlerBase AccountManagerObj = new IsMachineAlive();
            AccountManagerObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnIsAliveComplete);
            AccountManagerObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnIsAliveError);

            MachineInfo machineInfoObj = new MachineInfo();

            // Loads from disk if either the machine info file or the temporary credentials file
            // exists. Otherwise it continues only if a new MachineInfo already reports online
            // setup loaded, and fails with COMMON_ERR_PARAMETER if not.
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath) || File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                machineInfoObj.bloadMachineInfoFromDisk();
            }
            else if (!machineInfoObj.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                OnIsAliveError(DalvoniaErrorCodes.COMMON_ERR_PARAMETER, "");
                return;
            }

            // The event is recreated only when it is missing. An event already set by AbortFlags
            // is kept, so the loop below sends one request and then stops at its first check.
            if (_abortFlags == null)
            {
                _abortFlags = new ManualResetEvent(false);
            }

            // The loaded account and machine details must reach the shared Settings before the
            // handler sends.
            _settingsObj.LoadOnlineSettings(machineInfoObj.AccountEmail, machineInfoObj.AccountPassWord, machineInfoObj.MachineGUID, machineInfoObj.MachineName, machineInfoObj.SystemAccount, machineInfoObj.EncryptionPassWord);

            DateTime lastSuccessTime = DateTime.MinValue;

            // After a success the next send comes about six hours later: the loop waits five
            // minutes, then idles in one-second steps until six hours have passed. After a failure
            // the next send comes after the five-minute wait.
            while (true)
            {
                try
                {
                    // Before any success lastSuccessTime is MinValue, so this idle branch is
                    // skipped and a request is sent.
                    if ((DateTime.Now - lastSuccessTime).TotalHours < 6 && lastSuccessTime != DateTime.MinValue)
                    {
                        if (_abortFlags.WaitOne(1000))
                        {
                            break;
                        }
                        continue;
                    }

                    CoreStaticMembers.ologger.LogToFile("Send IsALive Request to Server", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

                    // Machine info is read again on every pass, so each ping carries what is on
                    // disk at that moment.
                    machineInfoObj.bloadMachineInfoFromDisk();
                    AccountManagerObj.vSendOnlineHandlerRequest(machineInfoObj);

                    if (_isLastIsAliveSuccess)
                    {
                        lastSuccessTime = DateTime.Now;
                    }

                    if (_abortFlags.WaitOne(0))
                    {
                        break;
                    }

                    DateTime nextRunDateTime = DateTime.Now;

                    // Waits 300 seconds in one-second steps. A stop seen here returns from the
                    // method directly instead of breaking the outer loop.
                    while ((DateTime.Now - nextRunDateTime).TotalSeconds < 300)
                    {
                        if (_abortFlags.WaitOne(1000))
                        {
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception in a pass is logged and the loop goes on with its next pass.
                    CoreStaticMembers.ologger.LogException("Failed sending is alive request", ex);
                }
            }
        }

        /// <summary>
        /// Signature of _syncCompleted, which receives the result code of a flags check the user
        /// asked for.
        /// </summary>
        public delegate void SyncCompletedDelegate(DalvoniaErrorCodes e);

        /// <summary>
        /// Holds isByUserRequest. The first flags callback to run raises _syncCompleted and clears
        /// this, so later polling replies do not raise it again.
        /// </summary>
        public bool NeedVerification = false;
        /// <summary>
        /// IsOnce must hold a boxed bool; the cast throws for null or any other type. True sends
        /// one request and returns, while false keeps polling every 15 minutes until _abortFlags is
        /// set.
        /// </summary>
        public void GetUserFlags(object IsOnce, bool isByUserRequest)
        {

            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            CoreStaticMembers.ologger.LogToFile("ENTER GetUserFlags", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            getUserFlagsObj = new GetUserFlags();
            getUserFlagsObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(getUserFlagsObj_OnlineHandlerActionCompleteEvent);
            getUserFlagsObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(getUserFlagsObj_OnlineHandlerErrorEvent);
            MachineInfo machineInfoObj = new MachineInfo();


            // Same credential-source check as in IsAlive, with failure reported through the flags
            // error callback.
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath) || File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                machineInfoObj.bloadMachineInfoFromDisk();
            }
            else if (!machineInfoObj.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.COMMON_ERR_PARAMETER, "");
                return;
            }

            _settingsObj.LoadOnlineSettings(machineInfoObj.AccountEmail, machineInfoObj.AccountPassWord, machineInfoObj.MachineGUID, machineInfoObj.MachineName, machineInfoObj.SystemAccount, machineInfoObj.EncryptionPassWord);

            NeedVerification = isByUserRequest;


            // The one-shot path returns without touching _abortFlags, so it never waits and cannot
            // be stopped.
            if ((bool)IsOnce)
            {
                _IsOnce = true;
                CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server ONCE", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);
                machineInfoObj.bloadMachineInfoFromDisk();
                getUserFlagsObj.vSendOnlineHandlerRequest(machineInfoObj);
                return;
            }

            // A new unset event replaces the old one, so an AbortFlags call made before this point
            // does not stop polling. Both loops read the field at every check, so from here on
            // they share this new event.
            _abortFlags = new ManualResetEvent(false);
            do
            {
                _IsOnce = false;
                CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);
                machineInfoObj.bloadMachineInfoFromDisk();
                getUserFlagsObj.vSendOnlineHandlerRequest(machineInfoObj);

                int maximumsleepcount = 900; // 15 minutes = 900 seconds = 900 Count

                // Sleeps in one-second steps so a stop is seen within about a second instead of
                // after the full 900.
                for (int i = 0; i < maximumsleepcount; i++)
                {
                    if (_abortFlags.WaitOne(0)) break;

                    Thread.Sleep(1000);
                }
            }
            while (!_abortFlags.WaitOne(0));
        }

        /// <summary>
        /// A failed flags request reaches _syncCompleted only when the user asked for it. It always
        /// reaches _actionComplete, invoked asynchronously, with a null dictionary.
        /// </summary>
        void getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {


            if (NeedVerification)
            {
                NeedVerification = false;
                if (_syncCompleted != null)
                    _syncCompleted(enumErrorCode);
            }
            _actionComplete.BeginInvoke(enumErrorCode, null, null, null);

        }


        /// <summary>
        /// ErrorCode and Message/Flags must both be present. BuildNo and URL are optional and stay
        /// empty strings when missing. The dictionary has the keys Flags, BuildNumber, URL and
        /// IsOnce. With no OnlineApi/Response node, nothing goes to _actionComplete and errCode
        /// stays COMMON_ERR_OK.
        /// </summary>
        void getUserFlagsObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument xdocRes = new XmlDocument();
            xdocRes.LoadXml(sXMLResponse);
            CoreStaticMembers.ologger.LogToFile("Flags Response:" + sXMLResponse);
            DalvoniaErrorCodes errCode = DalvoniaErrorCodes.COMMON_ERR_OK;
            if (xdocRes.SelectSingleNode("OnlineApi/Response") != null)
            {
                try
                {
                    string sBuildNumber = string.Empty;
                    string sURL = string.Empty;
                    errCode = (DalvoniaErrorCodes)int.Parse(xdocRes.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);
                    String sFlags = xdocRes.SelectSingleNode("OnlineApi/Response/Message/Flags").InnerText;
                    try
                    {
                        // SelectSingleNode returns null for a missing node, so InnerText throws
                        // and the empty catch keeps the empty default.
                        sBuildNumber = xdocRes.SelectSingleNode("OnlineApi/Response/Message/root/BuildNo").InnerText;
                    }
                    catch { }
                    try
                    {
                        sURL = xdocRes.SelectSingleNode("OnlineApi/Response/Message/root/URL").InnerText;
                    }
                    catch { }

                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict.Add("Flags", sFlags);
                    dict.Add("BuildNumber", sBuildNumber);
                    dict.Add("URL", sURL);

                    dict.Add("IsOnce", _IsOnce.ToString());

                    CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server Flags:" + sFlags, LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

                    _actionComplete(errCode, dict);
                }

                catch
                {
                    // Reached when a required node is missing, when the code is not an integer, or
                    // when an _actionComplete subscriber throws. This result then reaches only
                    // _syncCompleted.
                    errCode = DalvoniaErrorCodes.COMMON_ERR_RESPONSE;
                }
            }

            // Runs after the response handling, so a user-requested check learns the final code,
            // including COMMON_ERR_RESPONSE after a parse failure.
            if (NeedVerification)
            {
                NeedVerification = false;

                if (_syncCompleted != null)
                    _syncCompleted(errCode);

            }




        }


        /// <summary>
        /// Uses the machine info file, or the temporary credentials when no machine info file
        /// exists. The file is read through Settings.LoadSecureFile with _MK under the shared
        /// machine info lock. Throws if the chosen file gives no content. Returns true only when
        /// MachineInfo/IsHasPolicy holds exactly "1".
        /// </summary>
        public bool IshasPolicy()
        {
            var doc = new XmlDocument();
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                string sMachineInfo = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.MachineInfoPath, _settingsObj._MK, ref sMachineInfo);
                }

                if (string.IsNullOrEmpty(sMachineInfo))
                {
                    throw new Exception("Failed to load temp credential file");
                }

                doc.LoadXml(sMachineInfo);
            }
            else
            {
                string sTempCredentials = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref sTempCredentials);
                }

                if (string.IsNullOrEmpty(sTempCredentials))
                {
                    throw new Exception("Failed to load temp credential file");
                }

                doc.LoadXml(sTempCredentials);
            }
            var node = doc.SelectSingleNode("MachineInfo/IsHasPolicy");
            if (node != null)
            {
                if (node.InnerText == "1")
                    return true;
            }
            return false;

        }


        /// <summary>
        /// Unlike the other request methods, this one does not check for credential files first; it
        /// always loads from disk and sends.
        /// </summary>
        public void GetPolicy()
        {
            GetPolicyObj = new GetPolicy();
            GetPolicyObj.OnlineHandlerActionCompleteEvent += GetPolicyObj_OnlineHandlerActionCompleteEvent;
            GetPolicyObj.OnlineHandlerErrorEvent += GetPolicyObj_OnlineHandlerErrorEvent;
            GetPolicyObj.OnlineHandlerActionProgressEvent += GetPolicyObj_OnlineHandlerActionProgressEvent;

            MachineInfo machineInfoObj = new MachineInfo();
            machineInfoObj.bloadMachineInfoFromDisk();

            _settingsObj.LoadOnlineSettings(machineInfoObj.AccountEmail, machineInfoObj.AccountPassWord, machineInfoObj.MachineGUID, machineInfoObj.MachineName, machineInfoObj.SystemAccount, machineInfoObj.EncryptionPassWord);


            GetPolicyObj.vSendOnlineHandlerRequest(machineInfoObj);

        }

        void GetPolicyObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
            return;
        }

        void GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
        }

        /// <summary>
        /// Only an ErrorCode of 0 gives a result: the outer XML of the whole Policy element under
        /// the key PolicyXML. Other codes and any exception, such as one from a missing node, raise
        /// no event.
        /// </summary>
        void GetPolicyObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument xdocRes = new XmlDocument();
                xdocRes.LoadXml(sXMLResponse);

                int nErrerCode = Convert.ToInt32(xdocRes.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                if (nErrerCode == 0)
                {
                    var sPolicy = xdocRes.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;

                    DalvoniaErrorCodes enumErrerCode = (DalvoniaErrorCodes)nErrerCode;
                    if (enumErrerCode == DalvoniaErrorCodes.COMMON_ERR_OK)
                    {
                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        dict.Add("PolicyXML", sPolicy);
                        _actionComplete(DalvoniaErrorCodes.COMMON_ERR_OK, dict);
                    }
                }


            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Same check, load and send sequence as GetUserFlags; the reply comes back unparsed.
        /// </summary>
        public void GetUserMachinesInfo(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetUserInfo", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            AccountManagerObj = new GetUserMachinesInfo();
            AccountManagerObj.OnlineHandlerActionCompleteEvent += AccountManagerObj_OnlineHandlerActionCompleteEvent;
            AccountManagerObj.OnlineHandlerErrorEvent += AccountManagerObj_OnlineHandlerErrorEvent;
            AccountManagerObj.OnlineHandlerActionProgressEvent += AccountManagerObj_OnlineHandlerActionProgressEvent;

            MachineInfo machineInfoObj = new MachineInfo();


            if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath) || File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                machineInfoObj.bloadMachineInfoFromDisk();
            }
            else if (!machineInfoObj.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserMachinesInfo");
                AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.COMMON_ERR_PARAMETER, "");
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            _settingsObj.LoadOnlineSettings(machineInfoObj.AccountEmail, machineInfoObj.AccountPassWord, machineInfoObj.MachineGUID, machineInfoObj.MachineName, machineInfoObj.SystemAccount, machineInfoObj.EncryptionPassWord);

            CoreStaticMembers.ologger.LogToFile("Send Get User Machine Info Request to Server", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            AccountManagerObj.vSendOnlineHandlerRequest(machineInfoObj);

        }

        void AccountManagerObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// The error callbacks in this class forward only the code; the response XML is not passed
        /// on.
        /// </summary>
        void AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// Passes the whole response XML under the key UserInfo and always reports COMMON_ERR_OK;
        /// the subscriber must read any error code inside it.
        /// </summary>
        void AccountManagerObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("UserInfo", sXMLResponse);
            _actionComplete(DalvoniaErrorCodes.COMMON_ERR_OK, dict);
        }


        public void GetDeletedFiles(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetDeletedFiles", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            getDeletedFiles = new GetDeletedFiles();
            getDeletedFiles.OnlineHandlerActionCompleteEvent += getDeletedFiles_OnlineHandlerActionCompleteEvent;
            getDeletedFiles.OnlineHandlerErrorEvent += getDeletedFiles_OnlineHandlerErrorEvent;
            getDeletedFiles.OnlineHandlerActionProgressEvent += getDeletedFiles_OnlineHandlerActionProgressEvent;

            MachineInfo machineInfoObj = new MachineInfo();


            // Only the machine info file counts here. Temporary credentials alone are not enough,
            // unlike in the other request methods.
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                machineInfoObj.bloadMachineInfoFromDisk();
            }
            else if (!machineInfoObj.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetDeletedFiles");
                getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes.COMMON_ERR_PARAMETER, "");
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            _settingsObj.LoadOnlineSettings(machineInfoObj.AccountEmail, machineInfoObj.AccountPassWord, machineInfoObj.MachineGUID, machineInfoObj.MachineName, machineInfoObj.SystemAccount, machineInfoObj.EncryptionPassWord);

            CoreStaticMembers.ologger.LogToFile("Get Deleted Files Request to Server", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            getDeletedFiles.vSendOnlineHandlerRequest(machineInfoObj);

        }

        void getDeletedFiles_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        void getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// _actionComplete is raised only when a non-empty ErrorCode node exists. The outer XML of
        /// the Files element is added under DeletedFiles when present, so subscribers can get an
        /// empty dictionary.
        /// </summary>
        void getDeletedFiles_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument xdocRes = new XmlDocument();
            xdocRes.LoadXml(sXMLResponse);
            DalvoniaErrorCodes err = DalvoniaErrorCodes.COMMON_ERR_OK;
            XmlNode errorCodeNode = xdocRes.SelectSingleNode("OnlineApi/Response/ErrorCode");
            if (errorCodeNode != null && !string.IsNullOrEmpty(errorCodeNode.InnerXml))
            {
                XmlNode node = xdocRes.SelectSingleNode("OnlineApi/Response/ErrorCode");
                if (node != null)
                {
                    err = (DalvoniaErrorCodes)int.Parse(node.InnerXml);
                }
                Dictionary<string, string> dict = new Dictionary<string, string>();
                XmlNode fileNode = xdocRes.SelectSingleNode("OnlineApi/Response/Message/Files");
                if (fileNode != null)
                {
                    dict.Add("DeletedFiles", fileNode.OuterXml);
                }
                _actionComplete(err, dict);
            }

        }

        public void SendEncryptionPassword(string password)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER SendEncryptionPassword", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            SendEncryptionPasswordObj = new SendEncryptionPassword();
            SendEncryptionPasswordObj.OnlineHandlerActionCompleteEvent += SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent;
            SendEncryptionPasswordObj.OnlineHandlerErrorEvent += SendEncryptionPasswordObj_OnlineHandlerErrorEvent;

            MachineInfo machineInfoObj = new MachineInfo();

            if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath) || File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                machineInfoObj.bloadMachineInfoFromDisk();
            }
            else if (!machineInfoObj.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for SendEncryptionPassword");
                // When setup is missing this is only logged, and no error event is raised.
                return;
            }

            _settingsObj.LoadOnlineSettings(machineInfoObj.AccountEmail, machineInfoObj.AccountPassWord, machineInfoObj.MachineGUID, machineInfoObj.MachineName, machineInfoObj.SystemAccount, machineInfoObj.EncryptionPassWord);

            CoreStaticMembers.ologger.LogToFile("Send Encryption Password Request to Server", LogActionStatus.ACTION_STATUS_INIT, LogActionType.LOG_TYPE_INFORMATION);

            // These are set after LoadOnlineSettings received the stored value, so Settings gets
            // the old password while the request carries the new one with IsCustomEncryption set.
            machineInfoObj.EncryptionPassWord = password;
            machineInfoObj.IsCustomEncryption = true;

            SendEncryptionPasswordObj.vSendOnlineHandlerRequest(machineInfoObj);


        }

        void SendEncryptionPasswordObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// Forwards the reply's ErrorCode with a null dictionary; an empty ErrorCode raises no
        /// event.
        /// </summary>
        void SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument xdocRes = new XmlDocument();
            xdocRes.LoadXml(sXMLResponse);
            if (!string.IsNullOrEmpty(xdocRes.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml))
            {

                DalvoniaErrorCodes err = (DalvoniaErrorCodes)int.Parse(xdocRes.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);
                if (_actionComplete != null)
                {
                    _actionComplete(err, null);
                }
            }

        }

    }
}
