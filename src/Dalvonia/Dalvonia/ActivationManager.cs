/*
 * Drives the client's account activation. It checks whether this computer is already activated,
 * lists the machines on an account, and activates or signs up through online handler objects. Each
 * outcome reaches the UI through _actionComplete or _actionError as a DalvoniaErrorCodes value,
 * sometimes with a dictionary of strings. The list and token-activation methods try each
 * configured server in turn and save the first one whose send reports no error through the
 * handler's error callback. The activation response handler copies quota and plan figures into the
 * shared Settings, then either applies a server policy and its Windows scheduled tasks, or writes
 * default policy and rule files and moves the state to data selection. Every public entry point
 * replaces machineInfo, and the completion handler later saves that instance, so a response is
 * tied to the request started last.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32.TaskScheduler;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using System.Linq;
using static Dalvonia.OnlineSettings;
using Dalvonia.Scheduler;
using JalteTra;
using LanreNor;
using Ionic.Zip;
using System.Net.NetworkInformation;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;

namespace Dalvonia
{
    /// <summary>
    /// Holds per-request state: the active online handler, the machine info being sent, and the
    /// last error each handler reported. Every public call overwrites these fields, so two flows
    /// run on one instance would share them.
    /// </summary>
    public class ActivationManager
    {

        /// <summary>
        /// Settings singleton shared with the rest of the program; online credentials, the server
        /// URL and the activation state written here are visible to every other user of it.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// Holds the Activate or Signup handler created by the latest call; GetActivationState also
        /// replaces it with a bare Activate just to query the status.
        /// </summary>
        private OnlineHandlerBase ActivationgObj = null;
        /// <summary>
        /// Handler for token activation; ActivateWithToken builds a new one with fresh event
        /// subscriptions on each call.
        /// </summary>
        private ActivateWithToken ActTok = null;
        /// <summary>
        /// Rebuilt by each list call, so its three events are bound to the request object of that
        /// call.
        /// </summary>
        private ListMachines ListMachinesObj = null;
        /// <summary>
        /// Machine data of the request in flight. The activation completion handler saves this
        /// instance when a policy arrives, so it must be the one set by the call whose response is
        /// being handled.
        /// </summary>
        private MachineInfo machineInfo = null;


        /// <summary>
        /// Raised with a result code and, for some codes, a dictionary of string values for the UI.
        /// Activation responses that carry a server error code are reported here, not through
        /// _actionError.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        /// <summary>
        /// Raised for request-level failures: empty input, an empty server list, a failed
        /// machine-list parse, or the error left over after the server loop.
        /// </summary>
        public event SharedEvents.ActionErrorDelegate _actionError;

        /// <summary>
        /// Written only by OnListMachinesError. The list methods reset it before each server
        /// attempt and test it right after the send, so an error counts only if it is reported
        /// before vSendOnlineHandlerRequest returns.
        /// </summary>
        private DalvoniaErrorCodes LastListMachineError = DalvoniaErrorCodes.NoErrors;
        /// <summary>
        /// Plays the same role for ActivateWithToken and is written by
        /// ActivationgObj_OnlineHandlerErrorEvent. Activate and Signup also write it through that
        /// handler but never read it.
        /// </summary>
        private DalvoniaErrorCodes LastActError = DalvoniaErrorCodes.NoErrors;

        /// <summary>
        /// Decides which setup screen comes next and reports it through _actionComplete without
        /// contacting a server. A false result from bCheckStatus is the activated case: machine
        /// info is loaded and pushed into the online settings. Otherwise the local credentials pick
        /// the step. With none at all, the code falls back to the saved machine state. With saved
        /// credentials, the current Settings state leads to data selection, settings, or account
        /// verification.
        /// </summary>
        public void GetActivationState(object ErrorCode)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetActivationState", LogActionStatus.Start, LogActionType.Other);

            // ToString is called directly on each value, so a null from GetValue for any of these
            // keys would throw here.
            string uname = _settingsObj.GetValue("Email", Settings.SettingsType.Local).ToString();
            string pass = _settingsObj.GetValue("Password", Settings.SettingsType.Local).ToString();
            string name = _settingsObj.GetValue("Name", Settings.SettingsType.Local).ToString();

            ActivationgObj = new Activate();
            // The path passed is the machine info file; only a false result is treated as
            // activated.
            if (!((Activate)ActivationgObj).bCheckStatus(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                CoreStaticMembers.ologger.LogToFile("User is Activated", LogActionStatus.Start, LogActionType.Other);

                machineInfo = new MachineInfo();
                machineInfo.bloadMachineInfoFromDisk();
                // Copies the account, GUID, name, system account and encryption password from disk
                // into the online settings, so later requests use the stored identity.
                _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord);
                if (_actionComplete != null)
                    _actionComplete.Invoke(DalvoniaErrorCodes.Online_UserActivated, null);

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("User is NOT Activated", LogActionStatus.Start, LogActionType.Other);

                // Both email and password empty means no setup was entered locally. If just one is
                // empty, the else branch ends with ActivationModule_GeneralError unless the state
                // already points to a later step.
                if (string.IsNullOrEmpty(uname) && string.IsNullOrEmpty(pass))
                {
                    CoreStaticMembers.ologger.LogToFile("Error Code: MissingOnlineSetup", LogActionStatus.Start, LogActionType.Other);

                    // Counts as activated when the machine info file loads and its ActState is
                    // anything other than Not_Activated; a file that fails to load counts as not
                    // activated.
                    bool isActivated = false;
                    MachineInfo machInf = new MachineInfo();
                    if (machInf.bloadMachineInfoFromDisk())
                    {
                        isActivated = (machInf.ActState == Settings.ActivationState.Not_Activated) ? false : true;
                    }

                    if (isActivated)
                    {
                        // Status on the disk record, or TextPass in the in-memory Settings state,
                        // resumes at data selection; the return skips the MissingSetup report
                        // below.
                        if (machInf.ActState == Settings.ActivationState.Status || _settingsObj._State == Settings.ActivationState.TextPass)
                        {
                            if (_actionComplete != null)
                                _actionComplete.Invoke(DalvoniaErrorCodes.Online_PendingDataSelection, null);
                            return;
                        }
                        // A disk record in PendingSettings resumes at the settings step.
                        if (machInf.ActState == Settings.ActivationState.PendingSettings)
                        {
                            if (_actionComplete != null)
                                _actionComplete.Invoke(DalvoniaErrorCodes.Online_PendingSettingsState, null);
                            return;
                        }
                    }
                    
                    // Reached when nothing was saved, or when the saved state is activated but
                    // past both pending steps. For example, ActState OnlineDetailsVerified with a
                    // Settings state other than TextPass ends here with CoreModule_MissingSetup.
                    if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.CoreModule_MissingSetup, null);
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Error Code: Success", LogActionStatus.Start, LogActionType.Other);



                    // An empty dictionary is passed with the two pending-step events; it is filled
                    // only for the verification step.
                    Dictionary<string, string> _actParams = new Dictionary<string, string>();
                    XmlDocument _xDoc = new XmlDocument();

                    // The Settings state takes priority over the credentials: with state Status or
                    // TextPass, data selection is shown even if the email or the password is
                    // missing.
                    if (_settingsObj._State == Settings.ActivationState.Status || _settingsObj._State == Settings.ActivationState.TextPass)
                    {
                        CoreStaticMembers.ologger.LogToFile("Show Data Selection Panel", LogActionStatus.Start, LogActionType.Other);

                        if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.Online_PendingDataSelection, _actParams);
                        return;
                    }
                    else if (_settingsObj._State == Settings.ActivationState.PendingSettings)
                    {
                        CoreStaticMembers.ologger.LogToFile("Show Settings Panel", LogActionStatus.Start, LogActionType.Other);

                        if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.Online_PendingSettingsState, _actParams);
                        return;
                    }
                    else if (string.IsNullOrEmpty(uname) || string.IsNullOrEmpty(pass))
                    {
                        if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.ActivationModule_GeneralError, null);
                        return;
                    }

                    // The verification screen receives the locally saved name, email and password
                    // under these three keys.
                    _actParams.Add("Name", name);
                    _actParams.Add("Email", uname);
                    _actParams.Add("Password", pass);

                    CoreStaticMembers.ologger.LogToFile("Show Verify Your Account Panel", LogActionStatus.Start, LogActionType.Other);

                    // Reached only when both email and password are present and the state is none
                    // of Status, TextPass or PendingSettings.
                    if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.Online_PendingAccountVerification, _actParams);

                }
            }

        }

        /// <summary>
        /// Builds a fresh MachineInfo and lets it store the password. This replaces the machineInfo
        /// field, so a response handled after this call would save this new instance instead of the
        /// request's.
        /// </summary>
        public void SetEncryptionPassword(string password)
        {
            machineInfo = new MachineInfo();
            machineInfo.vSaveEncryptionPassword(password);
        }

        /// <summary>
        /// Handles a ListMachines response. A server error code is recorded for the retry loop and
        /// stops processing. Otherwise the account limits and the machine list are turned into a
        /// dictionary. _actionComplete is then raised with Online_MachineExists when an active
        /// machine with a data URL has a key matching this computer, or with Online_NewMachine
        /// otherwise.
        /// </summary>
        private void OnListMachinesComplete(string sXMLResponse)
        {
            try
            {
                XmlDocument responseDoc = new XmlDocument();
                // A null XmlResolver stops the parser from fetching external DTDs or entities
                // referenced by the response.
                responseDoc.XmlResolver = null;
                responseDoc.LoadXml(sXMLResponse);

                // A missing ErrorCode node is treated the same as NoErrors.
                XmlNode errorNode = responseDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorNode != null)
                {
                    DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorNode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.NoErrors)
                    {
                        // No event is raised here. The caller's server loop sees
                        // LastListMachineError, moves to the next server, and reports the error
                        // only if no server succeeds.
                        OnListMachinesError(errorCode, string.Empty);
                        return;
                    }
                }

                // Each attribute is parsed in its own try, so a missing or malformed one only
                // falls back to its default (the PlanType default, or zero for the capacity and
                // counts) without affecting the others. A null from GetNamedItem ends in an
                // exception that is caught the same way.
                MiniUserInfo userInfo = new MiniUserInfo();
                XmlNode accountNode = responseDoc.SelectSingleNode("/OnlineApi/Response/Message/Machines/Account");
                if (accountNode != null && accountNode.Attributes != null)
                {
                    try
                    {
                        int planType = Convert.ToInt32(accountNode.Attributes.GetNamedItem("PlanType").InnerText);
                        userInfo.PlanType = (PlanType)planType;
                    }
                    catch (Exception)
                    {
                        userInfo.PlanType = default(PlanType);
                    }

                    try
                    {
                        string coldCap = accountNode.Attributes.GetNamedItem("AccountColdCapacity").InnerText;
                        // "-1" marks an unlimited cold capacity and becomes UInt64.MaxValue. Any
                        // other value must parse as an unsigned number: "1073741824" stays as it
                        // is, while "-5" throws and becomes 0.
                        userInfo.ColdCap = coldCap == "-1" ? UInt64.MaxValue : Convert.ToUInt64(coldCap);
                    }
                    catch (Exception)
                    {
                        userInfo.ColdCap = 0;
                    }

                    try
                    {
                        string usedComputers = accountNode.Attributes.GetNamedItem("UsedComputers").InnerText;
                        userInfo.UsedComputers = Convert.ToInt32(usedComputers);
                    }
                    catch (Exception)
                    {
                        userInfo.UsedComputers = 0;
                    }

                    try
                    {
                        string computersCapacity = accountNode.Attributes.GetNamedItem("ComputersCapacity").InnerText;
                        userInfo.ComputersCapacity = Convert.ToInt32(computersCapacity);
                    }
                    catch (Exception)
                    {
                        userInfo.ComputersCapacity = 0;
                    }
                }

                // Read once before the loop; keyFromRegistry decides below whether machine keys
                // are compared with this registry value or with a key built from each machine's
                // GUID.
                bool keyFromRegistry = false;
                ulong registryMachineKey = BackupDataArchiveManager.ReadMachineKeyFromRegistry(out keyFromRegistry);

                XmlNode machinesNode = responseDoc.SelectSingleNode("/OnlineApi/Response/Message/Machines");
                if (machinesNode != null)
                {
                    XmlNodeList machineNodes = machinesNode.SelectNodes("Machine");
                    bool machineFound = false;
                    bool defaultMachineSet = false;

                    // These four account values are sent even when no machine matches.
                    Dictionary<string, string> machineParams = new Dictionary<string, string>();
                    machineParams["PlanType"] = ((int)userInfo.PlanType).ToString();
                    machineParams["ColdCap"] = userInfo.ColdCap.ToString();
                    machineParams["UsedComputers"] = userInfo.UsedComputers.ToString();
                    machineParams["ComputersCapacity"] = userInfo.ComputersCapacity.ToString();

                    // An empty Machines element gives no loop iterations, and therefore
                    // Online_NewMachine with only the account values.
                    if (machineNodes != null)
                    {
                        // Walks the list from last to first. The default machine (the def keys) is
                        // the first eligible node visited, replaced by any later-visited node
                        // whose LastActivityDate is earlier than every date seen so far. Example:
                        // nodes A (date 300), B (date 100) and C (unreadable date) in document
                        // order. C becomes the default first, B replaces it as older, and A is
                        // newer than B, so B stays the default.
                        DateTime oldestActivity = DateTime.MaxValue;
                        for (int i = machineNodes.Count - 1; i >= 0; i--)
                        {
                            XmlNode machineNode = machineNodes[i];
                            if (machineNode.Attributes == null) continue;

                            XmlNode guidNode = machineNode.Attributes.GetNamedItem("GUID");
                            // Nodes without a GUID are ignored entirely, both for the default and
                            // for the match.
                            if (guidNode == null || string.IsNullOrEmpty(guidNode.InnerText)) continue;

                            XmlNode statusNode = machineNode.Attributes.GetNamedItem("Status");
                            if (string.IsNullOrEmpty(statusNode.InnerText)) continue;

                            MachineInfo.MachineStatus status = MachineInfo.MachineStatus.Active;
                            try
                            {
                                status = (MachineInfo.MachineStatus)Convert.ToInt32(statusNode.InnerText);
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            // Archived and deleted machines never become the default or a match.
                            // Other non-active statuses can still become the default but are
                            // skipped for matching below.
                            if (status == MachineInfo.MachineStatus.Archive || status == MachineInfo.MachineStatus.Deleted) continue;

                            XmlNode computerNameNode = machineNode.Attributes.GetNamedItem("ComputerName");
                            XmlNode usedSpaceNode = machineNode.Attributes.GetNamedItem("UsedSpace");
                            XmlNode coldUsedSpaceNode = machineNode.Attributes.GetNamedItem("ColdUsedSpace");
                            XmlNode lastActivityNode = machineNode.Attributes.GetNamedItem("LastActivityDate");

                            bool isOlder = false;
                            try
                            {
                                // LastActivityDate is a Windows FILETIME count read as local time.
                                // A missing node or a bad number makes isOlder false, so such a
                                // node becomes the default only if none was set yet.
                                DateTime lastActivity = DateTime.FromFileTime(Convert.ToInt64(lastActivityNode.InnerText));
                                if (lastActivity < oldestActivity)
                                {
                                    isOlder = true;
                                    oldestActivity = lastActivity;
                                }
                            }
                            catch (Exception)
                            {
                                isOlder = false;
                            }

                            // All five def keys are overwritten together, so they always describe
                            // a single machine.
                            if (!defaultMachineSet || isOlder)
                            {
                                machineParams["defGUID"] = guidNode.InnerText;
                                machineParams["defCompName"] = computerNameNode != null ? computerNameNode.InnerText : "";
                                machineParams["defBackupSize"] = usedSpaceNode != null ? usedSpaceNode.InnerText : "";
                                machineParams["defBackupSizeCold"] = coldUsedSpaceNode != null ? coldUsedSpaceNode.InnerText : "";
                                machineParams["defLastActivity"] = lastActivityNode != null ? lastActivityNode.InnerText : "";
                                defaultMachineSet = true;
                            }

                            // Only active machines can match; inactive ones were still considered
                            // for the default above.
                            if (status != MachineInfo.MachineStatus.Active) continue;

                            XmlNode dataUrlNode = machineNode.Attributes.GetNamedItem("DataURL");
                            // A match needs a non-empty DataURL and MachineKey; without either,
                            // the machine can still be the default.
                            if (dataUrlNode == null || string.IsNullOrEmpty(dataUrlNode.InnerText)) continue;

                            XmlNode machineKeyNode = machineNode.Attributes.GetNamedItem("MachineKey");
                            if (machineKeyNode == null || string.IsNullOrEmpty(machineKeyNode.InnerText)) continue;

                            // The key text is parsed as a signed 64-bit number and reinterpreted
                            // as unsigned, so "-1" becomes 18446744073709551615. Text above
                            // Int64.MaxValue throws and lands in the outer catch.
                            ulong machineKey = (ulong)Convert.ToInt64(machineKeyNode.InnerText);
                            ulong builtMachineKey = BackupDataArchiveManager.BuildMachineKey(guidNode.InnerText);
                            // With a key from the registry, the server key must equal it; without
                            // one, it must equal the key built from this node's GUID.
                            if (keyFromRegistry ? machineKey != registryMachineKey : machineKey != builtMachineKey) continue;

                            // The first match stops the loop, so machines listed earlier in the
                            // document are never visited and cannot affect the default machine
                            // details.
                            machineFound = true;
                            machineParams["DataURL"] = dataUrlNode.InnerText;
                            // The keys without the def prefix describe the matched machine and are
                            // present only with Online_MachineExists.
                            machineParams["GUID"] = guidNode.InnerText;
                            machineParams["ComputerName"] = computerNameNode != null ? computerNameNode.InnerText : "";
                            machineParams["BackupSize"] = usedSpaceNode != null ? usedSpaceNode.InnerText : "";
                            machineParams["BackupSizeCold"] = coldUsedSpaceNode != null ? coldUsedSpaceNode.InnerText : "";
                            machineParams["LastActivity"] = lastActivityNode != null ? lastActivityNode.InnerText : "";
                            break;
                        }
                    }

                    if (_actionComplete != null)
                        _actionComplete.Invoke(machineFound ? DalvoniaErrorCodes.Online_MachineExists : DalvoniaErrorCodes.Online_NewMachine, machineParams);
                }
                else
                {
                    // No Machines element at all gives Online_NewMachine with no dictionary, so
                    // the account limits are not passed on.
                    if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.Online_NewMachine, null);
                }
            }
            catch (Exception _e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed parsing machines list... Activating new machine", LogActionStatus.Start, LogActionType.Exception);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + _e.Message, LogActionStatus.Start, LogActionType.Exception);

                // A parse failure is raised on _actionError but carries Online_NewMachine,
                // matching the logged message about activating a new machine.
                if (_actionError != null) _actionError.Invoke(DalvoniaErrorCodes.Online_NewMachine, null);
            }
        }

        private void OnListMachinesProgress(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Only stores the code; the list methods read it after each send to decide whether to try
        /// the next server.
        /// </summary>
        private void OnListMachinesError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            LastListMachineError = enumErrorCode;
        }

        /// <summary>
        /// Lists the account's machines using a token, trying each configured server in the order
        /// the Servers collection enumerates them until one reports no error. That server's URL and
        /// LinkSourceID are then saved to the config. The machine result arrives through
        /// OnListMachinesComplete; only the error left after the loop is raised here.
        /// </summary>
        public void ListMachinesWithToken(string username, string password, string token)
        {
            // A CultureInfo with an empty name is the invariant culture, so number and date
            // formatting on this thread does not depend on the user's regional settings.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER List Machines", LogActionStatus.Start, LogActionType.Other);

            // All three values are required; an empty one raises ActivationModule_GeneralError and
            // nothing is sent.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(token))
            {
                CoreStaticMembers.ologger.LogToFile("Empty email and/or password received", LogActionStatus.Start, LogActionType.Error);

                if (_actionError != null) _actionError.Invoke(DalvoniaErrorCodes.ActivationModule_GeneralError, null);
                return;
            }

            machineInfo = new MachineInfo();
            machineInfo.AccountEmail = username;
            machineInfo.AccountPassWord = password;
            ListMachinesObj = new ListMachines();
            ListMachinesObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnListMachinesComplete);
            ListMachinesObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnListMachinesError);
            ListMachinesObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(OnListMachinesProgress);

            // With no servers this reports the error, and the loop below does not run.
            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError.Invoke(DalvoniaErrorCodes.ActivationModule_GeneralError, null);
            }
            foreach (KeyValuePair<int, ServerInfo> pair in _settingsObj.Servers)
            {
                // Entries without a ServerURL are skipped without touching LastListMachineError.
                if ((object)pair.Value == null || string.IsNullOrEmpty(pair.Value.ServerURL)) continue;

                // Cleared before each attempt, so an error from a previous server does not count
                // against this one.
                LastListMachineError = DalvoniaErrorCodes.NoErrors;

                // Online settings are loaded with only the credentials; the GUID, name, system
                // account and encryption password are passed as null.
                _settingsObj.LoadOnlineSettings(username, password, null, null, null, null);

                // The request goes to the URL held in the configuration, so the URL is set before
                // SetSettings and the send.
                _settingsObj._Configurations.OnlineServiceURL = pair.Value.ServerURL;
                ListMachinesObj.SetSettings(_settingsObj);
                ListMachinesObj.SetToken(token);
                ListMachinesObj.vSendOnlineHandlerRequest(machineInfo);

                if (LastListMachineError == DalvoniaErrorCodes.NoErrors)
                {
                    // The URL is set again together with LinkSourceID before saving, so the saved
                    // config names the server that answered without an error.
                    _settingsObj._Configurations.OnlineServiceURL = pair.Value.ServerURL;
                    _settingsObj._Configurations.LinkSourceID = pair.Value.SourceID;

                    _settingsObj.SaveConfig();
                    break;
                }
            }

            // Raised only when the last server attempted failed; a success breaks out of the loop
            // with LastListMachineError at NoErrors.
            if ((int)LastListMachineError != 0 && (object)_actionError != null)
                _actionError.Invoke(LastListMachineError, null);
        }

        /// <summary>
        /// Uses the same server loop as ListMachinesWithToken but authenticates by username and
        /// password only. An optional activation code is stored on the machine info, and no token
        /// is used. An empty username or password raises ActivationModule_GeneralError.
        /// </summary>
        public void ListMachines(string username, string password, string activationCode = "")
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER List Machines", LogActionStatus.Start, LogActionType.Other);

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                CoreStaticMembers.ologger.LogToFile("Empty email and/or password received", LogActionStatus.Start, LogActionType.Error);

                if (_actionError != null) _actionError.Invoke(DalvoniaErrorCodes.ActivationModule_GeneralError, null);
                return;
            }

            machineInfo = new MachineInfo();
            machineInfo.AccountEmail = username;
            machineInfo.AccountPassWord = password;
            // The default is an empty string, so ActivationCode is always assigned, possibly to
            // empty.
            machineInfo.ActivationCode = activationCode;
            ListMachinesObj = new ListMachines();
            ListMachinesObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnListMachinesComplete);
            ListMachinesObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnListMachinesError);
            ListMachinesObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(OnListMachinesProgress);

            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError.Invoke(DalvoniaErrorCodes.ActivationModule_GeneralError, null);
            }
            foreach (KeyValuePair<int, ServerInfo> pair in _settingsObj.Servers)
            {
                if ((object)pair.Value == null || string.IsNullOrEmpty(pair.Value.ServerURL)) continue;

                LastListMachineError = DalvoniaErrorCodes.NoErrors;

                _settingsObj.LoadOnlineSettings(username, password, null, null, null, null);

                _settingsObj._Configurations.OnlineServiceURL = pair.Value.ServerURL;

                ListMachinesObj.SetSettings(_settingsObj);
                // Unlike ListMachinesWithToken, no token is set on the request.
                ListMachinesObj.vSendOnlineHandlerRequest(machineInfo);

                if (LastListMachineError == DalvoniaErrorCodes.NoErrors)
                {
                    _settingsObj._Configurations.OnlineServiceURL = pair.Value.ServerURL;
                    _settingsObj._Configurations.LinkSourceID = pair.Value.SourceID;

                    _settingsObj.SaveConfig();
                    break;
                }
            }

            if ((int)LastListMachineError != 0 && (object)_actionError != null)
                _actionError.Invoke(LastListMachineError, null);
        }

        /// <summary>
        /// Starts a password activation through an Activate handler. param must be a
        /// Dictionary&lt;string,string&gt; holding the keys Email, Password and ActCode, since the
        /// indexer throws KeyNotFoundException for a missing key; a null param uses the temp
        /// credentials file instead. The credentials are written to the temp file and loaded into
        /// the online settings before the request is sent. The outcome arrives through
        /// ActivationgObj_OnlineHandlerActionCompleteEvent.
        /// </summary>
        public void Activate(object param)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER Activate", LogActionStatus.Start, LogActionType.Other);

            ActivationgObj = new Activate();
            ActivationgObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActivationgObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(ActivationgObj_OnlineHandlerErrorEvent);
            ActivationgObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(ActivationgObj_OnlineHandlerActionProgressEvent);

            machineInfo = new MachineInfo();
            if (param != null)
            {

                // A param of any other type throws InvalidCastException here.
                Dictionary<string, string> paramsDic = (Dictionary<string, string>)param;

                // An empty email throws out of this method, since nothing here catches the
                // exception.
                if (!string.IsNullOrEmpty(paramsDic["Email"]))
                {
                    machineInfo.AccountEmail = paramsDic["Email"];

                }
                else
                    throw new Exception("Invalid or NO Email specified for activation");

                if (!string.IsNullOrEmpty(paramsDic["Password"]))
                    machineInfo.AccountPassWord = paramsDic["Password"];
                else
                {

                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    // Called directly, the handler only sets LastActError; no event reaches the UI
                    // from this point, and the method continues.
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ActivationModule_InvalidParametersSpecified, "");
                }

                // An empty ActCode leaves ActivationCode unset.
                if (!string.IsNullOrEmpty(paramsDic["ActCode"]))
                    machineInfo.ActivationCode = paramsDic["ActCode"];
            }
            else
            {
                // With no param, the temp credentials file written by an earlier attempt is
                // loaded.
                if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
                    machineInfo.bloadMachineInfoFromDisk();
                else
                {

                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ActivationModule_InvalidParametersSpecified, "");
                }

            }
            // Runs before the temp file is written, so whatever it sets on machineInfo is included
            // in that file and in the online settings.
            machineInfo.vGenerateAuthenticationGUIDz();

            // Written with Settings.DEFAULT_TEMP_CRED_PWD. A later call with a null param reloads
            // it through bloadMachineInfoFromDisk, and the no-policy response path rewrites it.
            ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                        machineInfo.AccountEmail,
                                        machineInfo.AccountPassWord,
                                        machineInfo.MachineGUID,
                                        machineInfo.SystemAccount,
                                        machineInfo.EncryptionPassWord,
                                        Settings.DEFAULT_TEMP_CRED_PWD);

            CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.Start, LogActionType.Other);

            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord);



            CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", LogActionStatus.Start, LogActionType.Other);

            // A single attempt against the currently configured URL; unlike ActivateWithToken, no
            // server loop or LastActError check follows.
            ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
        }

        /// <summary>
        /// Activates with a token, a policy name, and instant and cold limits. When machineInfo
        /// reports no loaded online setup, the arguments supply the credentials and the password is
        /// flagged as pre-hashed; otherwise the temp credentials file is loaded. The request is
        /// then sent to each configured server until one reports no error, and that server is
        /// saved.
        /// </summary>
        public void ActivateWithToken(string email, string password, string token, string policyName, ulong instantLimit, ulong coldLimit)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER ActivateWithToken", LogActionStatus.Start, LogActionType.Other);

            ActTok = new ActivateWithToken();
            ActTok.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActTok.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(ActivationgObj_OnlineHandlerErrorEvent);
            ActTok.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(ActivationgObj_OnlineHandlerActionProgressEvent);

            machineInfo = new MachineInfo();
            // bIsOnlineSetupLoaded is read right after construction, so it reflects what the
            // MachineInfo constructor found, not anything set by this call.
            if (!machineInfo.bIsOnlineSetupLoaded)
            {
                if (!string.IsNullOrEmpty(email))
                {
                    machineInfo.AccountEmail = email;

                }
                else
                    throw new Exception("Invalid or NO Email specified for activation");

                if (!string.IsNullOrEmpty(password))
                    machineInfo.AccountPassWord = password;
                else
                {

                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ActivationModule_InvalidParametersSpecified, "");
                }

                if (string.IsNullOrEmpty(token))
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Token specified for activation");
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ActivationModule_InvalidParametersSpecified, "");
                }

                // Marks the supplied password as already hashed, and the email doubles as the full
                // name.
                machineInfo.IsPasswordPreHashed = true;
                machineInfo.FullName = email;
            }
            else
            {
                // Reached when the online setup is already loaded; the email and password
                // arguments are then not used, though the token is still sent through SetParams.
                if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
                    machineInfo.bloadMachineInfoFromDisk();
                else
                {

                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ActivationModule_InvalidParametersSpecified, "");
                }
            }
            machineInfo.vGenerateAuthenticationGUIDz();

            ActTok.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                        machineInfo.AccountEmail,
                                        machineInfo.AccountPassWord,
                                        machineInfo.MachineGUID,
                                        machineInfo.SystemAccount,
                                        machineInfo.EncryptionPassWord,
                                        Settings.DEFAULT_TEMP_CRED_PWD);

            // Each usable server gets the full setup in order: credentials into the online
            // settings, token parameters, the URL, then the send.
            foreach (KeyValuePair<int, ServerInfo> pair in _settingsObj.Servers)
            {
                if ((object)pair.Value == null || string.IsNullOrEmpty(pair.Value.ServerURL)) continue;

                // Reset per server, so only the error reported during this attempt decides whether
                // to try the next one.
                LastActError = DalvoniaErrorCodes.NoErrors;
                CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.Start, LogActionType.Other);

                _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                    machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord);

                // SetParams runs inside the loop, so every server attempt carries the same token,
                // policy name and limits.
                ActTok.SetParams(token, policyName, instantLimit, coldLimit);

                _settingsObj._Configurations.OnlineServiceURL = pair.Value.ServerURL;

                ActTok.SetSettings(_settingsObj);
                CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", LogActionStatus.Start, LogActionType.Other);

                ActTok.vSendOnlineHandlerRequest(machineInfo);

                // NoErrors here means no error event arrived during the send; this server's URL
                // and LinkSourceID are then saved.
                if (LastActError == DalvoniaErrorCodes.NoErrors)
                {
                    _settingsObj._Configurations.OnlineServiceURL = pair.Value.ServerURL;
                    _settingsObj._Configurations.LinkSourceID = pair.Value.SourceID;
                    _settingsObj.SaveConfig();
                    break;
                }
            }

            // Raised only when the last server attempted reported an error.
            if ((int)LastActError != 0 && (object)_actionError != null)
                _actionError.Invoke(LastActError, null);
        }

        /// <summary>
        /// Creates an account through a Signup handler. Unlike Activate, every missing value
        /// throws: param needs a non-empty Email, Password and Name, and a null param needs the
        /// temp credentials file. The response goes to the same completion handler as activation,
        /// so a successful signup is processed as an activation result.
        /// </summary>
        public void Signup(object param)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER Activate", LogActionStatus.Start, LogActionType.Other);

            ActivationgObj = new Signup();
            ActivationgObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActivationgObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(ActivationgObj_OnlineHandlerErrorEvent);
            ActivationgObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(ActivationgObj_OnlineHandlerActionProgressEvent);


            // Replaced before validation, so a throw below still leaves machineInfo as a fresh,
            // empty object.
            machineInfo = new MachineInfo();
            if (param != null)
            {
                Dictionary<string, string> paramsDic = (Dictionary<string, string>)param;

                if (!string.IsNullOrEmpty(paramsDic["Email"]))
                {
                    machineInfo.AccountEmail = paramsDic["Email"];
                }
                else
                    throw new Exception("Invalid or NO Email specified for Signup");

                if (!string.IsNullOrEmpty(paramsDic["Password"]))
                    machineInfo.AccountPassWord = paramsDic["Password"];
                else
                {
                    throw new Exception("Invalid or NO password specified for Signup");
                }

                if (!string.IsNullOrEmpty(paramsDic["Name"]))
                {
                    machineInfo.FullName = paramsDic["Name"];
                }
                else
                    throw new Exception("Invalid or NO Full Name specified for Signup");
            }
            else
            {
                if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
                    machineInfo.bloadMachineInfoFromDisk();
                else
                {
                    // Thrown before any file or setting is written.
                    throw new Exception("Invalid or NO Parameters specified for activation");
                }
            }

            machineInfo.vGenerateAuthenticationGUIDz();

            ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                        machineInfo.AccountEmail,
                                        machineInfo.AccountPassWord,
                                        machineInfo.MachineGUID,
                                        machineInfo.SystemAccount,
                                        machineInfo.EncryptionPassWord,
                                        Settings.DEFAULT_TEMP_CRED_PWD);

            CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.Start, LogActionType.Other);

            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord);



            CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", LogActionStatus.Start, LogActionType.Other);

            // A single attempt at the configured URL, the same as Activate.
            ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
        }

        void ActivationgObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Shared by Activate, ActivateWithToken and Signup; it only stores the code, which the
        /// token server loop reads.
        /// </summary>
        void ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            LastActError = enumErrorCode;
        }

        /// <summary>
        /// Processes a response to Activate, ActivateWithToken or Signup. With NoErrors, it copies
        /// the user, account, plan and machine figures from the response into the online settings,
        /// sets the storage type and saves the config. Then either a Policy element under the
        /// machine is applied, with scheduled tasks, passcode and uninstall lock, ending in
        /// OnlineDetailsVerified; or default policy and rule files are written and the state
        /// becomes Status. Any exception ends in ActivationModule_GeneralError on _actionComplete.
        /// </summary>
        void ActivationgObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("ENTER ActivationgObj_OnlineHandlerActionCompleteEvent", LogActionStatus.Start, LogActionType.Other);

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(sXMLResponse);

                // A missing ErrorCode node throws here and becomes ActivationModule_GeneralError
                // through the catch below.
                int errCode = Convert.ToInt32(doc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                DalvoniaErrorCodes err = (DalvoniaErrorCodes)errCode;

                CoreStaticMembers.ologger.LogToFile("Activation Error Code: " + err.ToString(), LogActionStatus.Start, LogActionType.Other);

                // Any other code, including server errors, skips every settings update.
                if (err == DalvoniaErrorCodes.NoErrors)
                {
                    #region USER INFO LOGIC

                    // Set when any block of figures parses, and decides whether SaveUserInfo runs.
                    bool userinfoFlag = false;
                    if (doc.SelectSingleNode("OnlineApi/Response/Message/root/User") != null)
                    {
                        // One try covers the whole User block, so a failure in any field keeps the
                        // fields set before it, skips the rest, and leaves userinfoFlag unset by
                        // this block.
                        try
                        {
                            _settingsObj._OnlineSettings.UsedSpaceUser = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/User/UsedSpace").InnerText);
                            _settingsObj._OnlineSettings.TotalSpaceUser = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/User/Capacity").InnerText);

                            _settingsObj._OnlineSettings.UsedColdStorageUser = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/User/ColdUsedSpace").InnerText);
                            _settingsObj._OnlineSettings.TotalColdStorageUser = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/User/ColdCapacity").InnerText);

                            // bool.Parse accepts only "true" or "false" in any letter case, so a
                            // value such as "1" throws and ends the User block.
                            _settingsObj._OnlineSettings.IsAdmin = bool.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/User/IsAdmin").InnerText);

                            XmlNode allowNonLocalDrivesNode = doc.SelectSingleNode("OnlineApi/Response/Message/root/User/AllowNonLocalDrives");
                            try
                            {
                                _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup = bool.Parse(allowNonLocalDrivesNode.InnerText);
                            }
                            catch (Exception)
                            {
                                // Without a readable server value, the app config decides: only
                                // "1" enables it, so a missing setting disables backup of
                                // non-local drives.
                                string _t = (string)_settingsObj.GetValue("AppConfig:AllowNonLocalDrivesBackup", Settings.SettingsType.AppConfig);
                                _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup = !string.IsNullOrEmpty(_t) && _t == "1";
                            }
                            // The local drive list is loaded only when non-local drives are
                            // allowed.
                            if (_settingsObj._OnlineSettings.AllowNonLocalDrivesBackup)
                            {
                                LocalDrivesEnumHandler.LoadLocalDrivesList();
                            }

                            XmlNode allowCustomEncryptionNode = doc.SelectSingleNode("OnlineApi/Response/Message/root/User/AllowCustomEncryption");
                            try
                            {
                                _settingsObj._OnlineSettings.AllowCustomEncryption = bool.Parse(allowCustomEncryptionNode.InnerText);
                            }
                            catch (Exception)
                            {
                                string _t = (string)_settingsObj.GetValue("AppConfig:AllowCustomEncryption", Settings.SettingsType.AppConfig);
                                // This fallback is the reverse of the one above: a missing or
                                // empty setting enables custom encryption, and only a value other
                                // than "1" disables it.
                                _settingsObj._OnlineSettings.AllowCustomEncryption = string.IsNullOrEmpty(_t) || _t == "1";
                            }

                            // A SubFreq of "0" marks a trial; a missing Plan/SubFreq node throws
                            // and ends the User block.
                            if (doc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/SubFreq").InnerText == "0")
                            {
                                _settingsObj._OnlineSettings.IsTrial = true;
                            }
                            else
                            {
                                _settingsObj._OnlineSettings.IsTrial = false;
                            }

                            XmlNode regEndDateNode = doc.SelectSingleNode("OnlineApi/Response/Message/root/Account/RegEndDate");
                            try
                            {
                                // RegEndDate is a FILETIME read as UTC; a missing node or a bad
                                // number means no end date, stored as DateTime.MaxValue.
                                _settingsObj._OnlineSettings.registrationEndDate = (regEndDateNode != null) ? DateTime.FromFileTimeUtc(Convert.ToInt64(regEndDateNode.InnerText)) : DateTime.MaxValue;
                            }
                            catch (Exception)
                            {
                                _settingsObj._OnlineSettings.registrationEndDate = DateTime.MaxValue;
                            }

                            XmlNode planTypeNode = doc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Type");
                            if (planTypeNode != null)
                            {
                                // A parse failure here also ends the User block, after
                                // registrationEndDate has been set.
                                int plTypeVal = int.Parse(planTypeNode.InnerText);
                                _settingsObj._OnlineSettings.planType = (PlanType)plTypeVal;
                            }

                            userinfoFlag = true;
                        }
                        catch
                        {
                        }
                    }

                    // The account figures are parsed independently, so a bad ColdUsedSpace does
                    // not undo UsedSpace.
                    if (doc.SelectSingleNode("OnlineApi/Response/Message/root/Account") != null)
                    {
                        try
                        {
                            _settingsObj._OnlineSettings.UsedSpaceAccount = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UsedSpace").InnerText);
                            userinfoFlag = true;
                        }
                        catch
                        {
                        }

                        try
                        {
                            _settingsObj._OnlineSettings.UsedColdStorageAccount = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/Account/ColdUsedSpace").InnerText);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (doc.SelectSingleNode("OnlineApi/Response/Message/root/Plan") != null)
                    {
                        try
                        {
                            _settingsObj._OnlineSettings.TotalSpaceAccount = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Capacity").InnerText);
                            userinfoFlag = true;
                        }
                        catch
                        {
                        }

                        try
                        {
                            XmlNode coldTotSpaceNode = doc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/ColdCapacity");
                            if (coldTotSpaceNode != null)
                            {
                                // "-1" means unlimited and becomes UInt64.MaxValue, which also
                                // makes the cold capacity count as present in the storage type
                                // choice below.
                                _settingsObj._OnlineSettings.TotalColdStorageAccount = coldTotSpaceNode.InnerText == "-1" ? UInt64.MaxValue : UInt64.Parse(coldTotSpaceNode.InnerText);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            XmlNode planTypeNode = doc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Type");
                            if (planTypeNode != null)
                            {
                                int loadFlag = int.Parse(planTypeNode.InnerText);
                                XmlNode isPremNode;
                                // TotalSpaceAccount is unsigned, so <= 0 means exactly 0.
                                // Plan/Type 0 with zero capacity is a free account, which is
                                // premium only when IsPremium is a positive integer. Example: Type
                                // 0, Capacity 0 and IsPremium "1" give free and premium; Capacity
                                // 500 gives neither.
                                if (loadFlag == 0 && _settingsObj._OnlineSettings.TotalSpaceAccount <= 0)
                                {
                                    _settingsObj._OnlineSettings.IsFreeAccount = true;
                                    isPremNode = doc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/IsPremium");
                                    if (isPremNode != null)
                                    {
                                        int isPrem = string.IsNullOrEmpty(isPremNode.InnerText) ? 0 : int.Parse(isPremNode.InnerText);
                                        _settingsObj._OnlineSettings.IsPremiumAccount = (isPrem > 0);
                                    }
                                    else
                                    {
                                        _settingsObj._OnlineSettings.IsPremiumAccount = false;
                                    }
                                }
                                else
                                {
                                    _settingsObj._OnlineSettings.IsFreeAccount = false;
                                    _settingsObj._OnlineSettings.IsPremiumAccount = false;
                                }

                                // The interval is kept once the state is PendingSettings,
                                // PolicyFetched or OnlineDetailsVerified, so a later response does
                                // not overwrite it.
                                bool keepBackupInterval = (_settingsObj._State == Settings.ActivationState.PendingSettings || _settingsObj._State == Settings.ActivationState.PolicyFetched || _settingsObj._State == Settings.ActivationState.OnlineDetailsVerified);
                                // Free non-premium accounts get throttling switched on and, unless
                                // the interval is kept, a BackupInterval of 720.
                                if (_settingsObj._OnlineSettings.IsFreeAccount && !_settingsObj._OnlineSettings.IsPremiumAccount)
                                {
                                    if (!keepBackupInterval)
                                    {
                                        _settingsObj._Configurations.BackupInterval = 720;
                                    }
                                    _settingsObj._Configurations.ThrottleEnabled = true;
                                    _settingsObj._Configurations.IsThrottleEnabledNow = true;
                                    long tspeed = 131072;
                                    try
                                    {
                                        // Convert.ToInt32 of a null value returns 0, which the
                                        // check below turns back into the default, and a
                                        // non-numeric string throws and leaves the default.
                                        // Example: "0" or a missing setting gives 131072, while
                                        // "262144" gives 262144.
                                        tspeed = Convert.ToInt32(_settingsObj.GetValue("AppConfig:DefaultThrottleSpeedFree", Settings.SettingsType.AppConfig));
                                    }
                                    catch (Exception) { }
                                    if (tspeed <= 0)
                                    {
                                        tspeed = 131072;
                                    }
                                    _settingsObj._Configurations.ThrottleSpeedBytes = (int)tspeed;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // In each try, a failure on the second value keeps the first one set but skips
                    // userinfoFlag for that try.
                    if (doc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine") != null)
                    {
                        try
                        {
                            _settingsObj._OnlineSettings.UsedSpaceMachine = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/UsedSpace").InnerText);
                            _settingsObj._OnlineSettings.UsedColdStorageMachine = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/ColdUsedSpace").InnerText);

                            userinfoFlag = true;
                        }
                        catch
                        {
                        }
                        try
                        {
                            _settingsObj._OnlineSettings.TotalSpaceMachine = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Capacity").InnerText);
                            _settingsObj._OnlineSettings.TotalColdStorageMachine = UInt64.Parse(doc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/ColdCapacity").InnerText);

                            userinfoFlag = true;
                        }
                        catch
                        {
                        }
                    }

                    // The storage type follows which account capacities are non-zero: both give 3,
                    // only TotalSpaceAccount gives 1, only the cold capacity gives 2, and neither
                    // leaves the configured value unchanged. Example: Capacity 500 with
                    // ColdCapacity "-1" gives 3.
                    if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount > 0)
                    {
                        _settingsObj._Configurations.StorageType = 3;
                    }
                    else if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount <= 0)
                    {
                        _settingsObj._Configurations.StorageType = 1;
                    }
                    else if (_settingsObj._OnlineSettings.TotalSpaceAccount <= 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount > 0)
                    {
                        _settingsObj._Configurations.StorageType = 2;
                    }

                    // The config is saved even when no figures were parsed; the user info is saved
                    // only when some were.
                    _settingsObj.SaveConfig();
                    if (userinfoFlag)
                    {
                        _settingsObj.SaveUserInfo();
                    }

                    #endregion

                    #region POLICY LOGIC

                    // SelectSingleNode takes the Policy under the first Machine element; its
                    // presence decides between the policy path and the no-policy path.
                    if (doc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Policy") != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("User Has Policy from server", LogActionStatus.Start, LogActionType.Other);

                        XmlDocument tempDoc = new XmlDocument();
                        tempDoc.XmlResolver = null;
                        // The Policy element is loaded into its own document, so its paths start
                        // at Policy, as the Policy/Settings queries below expect.
                        tempDoc.LoadXml(doc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Policy").OuterXml);
                        Policy p_policy = new Policy();
                        p_policy.ApplyPolicy(tempDoc);
                        // Runs after ApplyPolicy, so it uses the AllowBackupMarkers and
                        // EnableContextMenu values held in the configuration at that point.
                        Policy.ApplyOnRegistry(_settingsObj._Configurations.AllowBackupMarkers, _settingsObj._Configurations.EnableContextMenu);

                        string BackupStartTaskName = _settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.AppConfig).ToString();
                        string BackupEndTaskName = _settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.AppConfig).ToString();
                        string ThrottleStartTaskName = _settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.AppConfig).ToString();
                        string ThrottleEndTaskName = _settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.AppConfig).ToString();
                        // Branded builds use task names with "Dalvonia" replaced by the product
                        // name, so the removals below target the branded names.
                        if (_settingsObj._brandingVars.IsBranded)
                        {
                            BackupStartTaskName = BackupStartTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            BackupEndTaskName = BackupEndTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            ThrottleStartTaskName = ThrottleStartTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            ThrottleEndTaskName = ThrottleEndTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                        }

                        // Timed throttling sets both the start and end throttle tasks; in every
                        // other case both throttle tasks are removed by name.
                        if (_settingsObj._Configurations.ThrottleEnabled)
                        {
                            if (_settingsObj._Configurations.EnableTimedThrottling)
                            {
                                WindowsTaskScheduler.StartThrottleInstance.vSetWindowsThrottleScheduler(true);
                                WindowsTaskScheduler.EndThrottleInstance.vSetWindowsThrottleScheduler(false);
                            }
                            else
                            {
                                WindowsTaskScheduler.StartBackupInstance.vRemoveTask(ThrottleStartTaskName);
                                WindowsTaskScheduler.StartBackupInstance.vRemoveTask(ThrottleEndTaskName);
                            }
                        }
                        else
                        {
                            WindowsTaskScheduler.StartBackupInstance.vRemoveTask(ThrottleStartTaskName);
                            WindowsTaskScheduler.StartBackupInstance.vRemoveTask(ThrottleEndTaskName);
                        }

                        // Interval backups remove both scheduled backup tasks. Otherwise the start
                        // task is always set, and the end task is set only when ScheduleEndTime is
                        // zero or more, or removed if not.
                        if (_settingsObj._Configurations.EnableBackupInterval)
                        {
                            WindowsTaskScheduler.StartBackupInstance.vRemoveTask(BackupStartTaskName);
                            WindowsTaskScheduler.EndBackupInstance.vRemoveTask(BackupEndTaskName);
                        }
                        else
                        {
                            if (_settingsObj._Configurations.ScheduleEndTime >= 0)
                            {
                                // The end task is set with false and the start task with true, the
                                // same pattern as the throttle tasks above.
                                WindowsTaskScheduler.EndBackupInstance.vSetWindowsScheduler(false);
                            }
                            else
                            {
                                WindowsTaskScheduler.EndBackupInstance.vRemoveTask(BackupEndTaskName);
                            }
                            WindowsTaskScheduler.StartBackupInstance.vSetWindowsScheduler(true);
                        }

                        // Saves the machineInfo field, so the response must belong to the call
                        // that last replaced it.
                        machineInfo.bIsHasPolicy = true;
                        CoreStaticMembers.ologger.LogToFile("Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent)");
                        machineInfo.vSaveMachineInfo();

                        try
                        {
                            XmlNode passCodeEnableNode = tempDoc.SelectSingleNode("Policy/Settings/EnableClientPasscode");
                            // Only an enabled passcode changes anything: a non-empty
                            // ClientPasscode creates the entry, and an empty or missing one
                            // removes it. When the flag is not "1", the existing entry is left as
                            // it is.
                            if (passCodeEnableNode != null && passCodeEnableNode.InnerText == "1")
                            {
                                XmlNode passCodeNode = tempDoc.SelectSingleNode("Policy/Settings/ClientPasscode");
                                if (passCodeNode != null && !string.IsNullOrEmpty(passCodeNode.InnerText))
                                {
                                    Policy.CreatePassCodeEntry(passCodeNode.InnerText);
                                }
                                else
                                {
                                    Policy.RemovePassCodeEntry();
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            XmlNode uninstallLockNode = tempDoc.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
                            if (uninstallLockNode != null)
                            {
                                // "0" means uninstalling is not allowed and creates the lock; any
                                // other value removes it, and a missing node changes nothing.
                                if (uninstallLockNode.InnerText == "0")
                                {
                                    Policy.CreateUninstallLock();
                                }
                                else
                                {
                                    Policy.RemoveUninstallLock();
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            XmlNode forceSetupTextPass = tempDoc.SelectSingleNode("Policy/Settings/AllowEncryptionPassword");
                            // With "1" the flow stops for encryption password setup, returning
                            // before the state is set to OnlineDetailsVerified and before
                            // CoreModule_ActivatedSuccess is raised.
                            if (forceSetupTextPass != null && forceSetupTextPass.InnerText == "1")
                            {
                                if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.Online_MissingTextPassSetup, null);
                                return;
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // A false result from SetState throws, and the catch below turns it into
                        // ActivationModule_GeneralError.
                        if (_settingsObj.SetState(Settings.ActivationState.OnlineDetailsVerified))
                        {
                            if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.CoreModule_ActivatedSuccess, null);
                        }
                        else
                        {
                            throw new Exception("Failed to set Fully Activated state");
                        }
                    }
                    #endregion

                    #region NO POLICY

                    else
                    {
                        // The temp credentials file is read and rewritten under
                        // Settings._machineInfoLock. The inner lock on the same object does not
                        // block, since a C# lock can be re-entered by the thread that already
                        // holds it.
                        lock (Settings._machineInfoLock)
                        {
                            CoreStaticMembers.ologger.LogToFile("User Has NO Policy from server", LogActionStatus.Start, LogActionType.Other);
                            XmlDocument mInfoDoc = new XmlDocument();
                            string tempCred = string.Empty;

                            CoreStaticMembers.ologger.LogToFile("Loading temp credential files", LogActionStatus.Start, LogActionType.Other);
                            lock (Settings._machineInfoLock)
                            {
                                // Read with _settingsObj._MK; an empty result throws and ends the
                                // flow in ActivationModule_GeneralError.
                                Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref tempCred);
                            }
                            if (string.IsNullOrEmpty(tempCred))
                            {
                                throw new Exception("Failed to load temp credential file");
                            }
                            CoreStaticMembers.ologger.LogToFile("setting temp credential files", LogActionStatus.Start, LogActionType.Other);
                            mInfoDoc.LoadXml(tempCred);
                            // Marks the stored credentials as having no policy; a file without a
                            // MachineInfo/IsHasPolicy node throws here.
                            mInfoDoc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText = "0";
                            CoreStaticMembers.ologger.LogToFile("Saving temp credential files", LogActionStatus.Start, LogActionType.Other);
                            Settings.SaveSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, mInfoDoc.InnerXml);
                        }

                        CoreStaticMembers.ologger.LogToFile("Writing Dummy Policy files", LogActionStatus.Start, LogActionType.Other);
                        // Overwrites the policy file with an empty Policy element before
                        // ApplySettingsonPolicy runs.
                        TextWriter policyWriter = new StreamWriter(_settingsObj._DalvoniaPaths.PolicyXMLPath, false);
                        policyWriter.WriteLine("<Policy></Policy>");
                        policyWriter.Close();

                        CoreStaticMembers.ologger.LogToFile("Applying Policy settings", LogActionStatus.Start, LogActionType.Other);

                        Policy _p_policy = new Policy();
                        _p_policy.ApplySettingsonPolicy();

                        CoreStaticMembers.ologger.LogToFile("Copying Auto Exclude", LogActionStatus.Start, LogActionType.Other);
                        // RootDirectory is joined by plain concatenation, so it must end with a
                        // path separator; each copy overwrites its target.
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml", _settingsObj._DalvoniaPaths.AutoExcludeXMLPath, true);

                        CoreStaticMembers.ologger.LogToFile("Copying Rules", LogActionStatus.Start, LogActionType.Other);
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath, true);

                        CoreStaticMembers.ologger.LogToFile("Copying Smart Selection", LogActionStatus.Start, LogActionType.Other);
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "SmartSelection.xml", _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml", true);

                        XmlDocument autoExcludeRuleDoc = new XmlDocument();

                        CoreStaticMembers.ologger.LogToFile("Loading Auto Exclude from root", LogActionStatus.Start, LogActionType.Other);
                        autoExcludeRuleDoc.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");

                        CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude from template", LogActionStatus.Start, LogActionType.Other);
                        // The template is loaded from the root copy, and the output path is the
                        // same file the copy above just wrote.
                        _p_policy.GenerateAutoExcludeXML(autoExcludeRuleDoc, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);

                        CoreStaticMembers.ologger.LogToFile("Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent), Settings state: PendingDataSelection");

                        // Status is the state GetActivationState reads as pending data selection,
                        // matching the event raised next.
                        if (_settingsObj.SetState(Settings.ActivationState.Status))
                        {
                            if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.Online_PendingDataSelection, null);
                        }
                        else
                        {
                            throw new Exception("Failed to set Pending Data selection state");
                        }
                    }
                    #endregion
                }
                else
                {
                    // Server errors come back on _actionComplete with the server's own code, not
                    // on _actionError.
                    if (_actionComplete != null) _actionComplete.Invoke(err, null);
                }
            }
            catch (Exception _e)
            {
                CoreStaticMembers.ologger.LogToFile("Activation :: " + _e.Message, LogActionStatus.Start, LogActionType.Other);

                if (_actionComplete != null) _actionComplete.Invoke(DalvoniaErrorCodes.ActivationModule_GeneralError, null);
            }
        }
        
        /// <summary>
        /// Writes a COFMileStone value of "1" once, under this product's uninstall key in
        /// HKEY_LOCAL_MACHINE. It does nothing on macOS, without a loadable machine info file, or
        /// without an account email, and it leaves an existing value unchanged. Registry failures
        /// are logged, not thrown.
        /// </summary>
        public static void WriteCOFMileStone()
        {
            if (Platform.IsMacRunning())
            {
                return;
            }

            MachineInfo machInf = new MachineInfo();
            if (!machInf.bloadMachineInfoFromDisk())
            {
                return;
            }
            if (string.IsNullOrEmpty(machInf.AccountEmail))
            {
                return;
            }

            // Called for its side effects; the returned instance is discarded.
            Settings.GetInstance();

            string appId = "Dalvonia2";
            try
            {
                Microsoft.Win32.RegistryKey uninstallKey = null;

                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;

                // Opened writable because a value may be set. Writing under HKEY_LOCAL_MACHINE
                // normally needs administrator rights, and a refusal throws into the catch below.
                uninstallKey = rk.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + appId, true);
                if (uninstallKey == null)
                {
                    // Created when missing, so the marker can be written on a machine that lacks
                    // the key.
                    uninstallKey = rk.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + appId);
                    if (uninstallKey == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed creating uninstall key in registry");
                        return;
                    }
                }
                
                object value = uninstallKey.GetValue("COFMileStone");
                // Only a missing value is written; any existing value is kept, whatever it holds.
                if (value == null)
                {
                    uninstallKey.SetValue("COFMileStone", "1");
                }

                if (uninstallKey != null)
                {
                    uninstallKey.Close();
                }
            }
            catch (Exception _e)
            {
                // Any registry exception, including a denied write, is only logged, so callers
                // never see it.
                CoreStaticMembers.ologger.LogException("Exception while saving COFMileStone in registry");
                CoreStaticMembers.ologger.LogException("Exception Message: ", _e);
            }
        }
    }
}
