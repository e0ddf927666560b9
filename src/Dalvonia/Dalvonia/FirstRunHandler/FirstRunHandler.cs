using System;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using JalteTra;
using LanreNor;

namespace Dalvonia.FirstRunHandler
{
    // The engine's first start (003 Program.cs): activates this machine with the account of onlinesetup.xml, then
    // fetches and applies its policy and saves the user info, through the Activate, GetPolicy and GetUserInfo
    // handlers, keeping what ActivationManager keeps for the same steps (MachineInfo.xml, Policy.xml and Data.xml,
    // UserInfo.xml).
    public class FirstRunHandler
    {
        public delegate void SendMessageDelegate(string sMessage);
        public event SendMessageDelegate SendMessageEvent;

        public Logger ologger;
        public string sSettingsFilePath;

        private const int RequestTimeoutMs = 120000;
        private readonly string _sOnlineSetupPath;
        private readonly Settings _settingsObj = Settings.GetInstance();
        private MachineInfo _machineInfo;

        public FirstRunHandler(string sOnlineSetupPath)
        {
            _sOnlineSetupPath = sOnlineSetupPath;
            // The engine's start creates this before its scheduler loads the settings.
            _settingsObj.LoadFeaturesXML();
            _settingsObj.LoadConfigXML(null);
        }

        // True when this run activated the machine; false when it was activated before, or activation failed.
        public bool bActivateUserMachine()
        {
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                ologger.LogToFile("FirstRunHandler --- machine already activated");
                return false;
            }
            try
            {
                XmlDocument setup = new XmlDocument();
                setup.Load(_sOnlineSetupPath);
                _machineInfo = new MachineInfo();
                _machineInfo.AccountEmail = setup.SelectSingleNode("root/Email").InnerText;
                _machineInfo.AccountPassWord = setup.SelectSingleNode("root/Password").InnerText;
                _machineInfo.vGenerateAuthenticationGUIDz();

                Activate activate = new Activate();
                activate.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _machineInfo.AccountEmail, _machineInfo.AccountPassWord,
                    _machineInfo.MachineGUID, _machineInfo.SystemAccount, _machineInfo.EncryptionPassWord, Settings.DEFAULT_TEMP_CRED_PWD);
                _settingsObj.LoadOnlineSettings(_machineInfo.AccountEmail, _machineInfo.AccountPassWord,
                    _machineInfo.MachineGUID, _machineInfo.MachineName, _machineInfo.SystemAccount, _machineInfo.EncryptionPassWord);

                XmlDocument response = xSendRequest(activate, "Activate");
                if (response == null)
                {
                    activate.vDeleteTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath);
                    return false;
                }
                vSaveUserInfo(response);
                _machineInfo.vSaveMachineInfo();
                vSendMessage("Activated");
                return true;
            }
            catch (Exception ex)
            {
                ologger.LogException("FirstRunHandler --- bActivateUserMachine", ex);
                return false;
            }
        }

        // Fetches the machine's policy and applies it as ActivationManager does (Config.xml, Policy.xml, Data.xml); the machine
        // is then fully activated.
        public bool bGetGroupPolicy()
        {
            try
            {
                XmlDocument response = xSendRequest(new GetPolicy(), "GetMachinePolicy");
                XmlNode policyNode = response == null ? null : response.SelectSingleNode("OnlineApi/Response/Message/Policy");
                if (policyNode == null)
                {
                    return false;
                }
                XmlDocument policyDoc = new XmlDocument();
                policyDoc.XmlResolver = null;
                policyDoc.LoadXml(policyNode.OuterXml);
                if (!new Policy().ApplyPolicy(policyDoc))
                {
                    ologger.LogError("FirstRunHandler --- the policy could not be applied");
                    return false;
                }
                _machineInfo.bIsHasPolicy = true;
                _machineInfo.vSaveMachineInfo();
                vSendMessage("PolicyApplied");
                return _settingsObj.SetState(Settings.ActivationState.OnlineDetailsVerified);
            }
            catch (Exception ex)
            {
                ologger.LogException("FirstRunHandler --- bGetGroupPolicy", ex);
                return false;
            }
        }

        public bool bGetUserInfo()
        {
            XmlDocument response = xSendRequest(new GetUserInfo(), "GetUserInfo");
            if (response == null)
            {
                return false;
            }
            vSaveUserInfo(response);
            vSendMessage("UserInfoSaved");
            return true;
        }

        // Sends the handler's request for this machine; the response, or null (logged) when the server refused or failed.
        private XmlDocument xSendRequest(OnlineHandlerBase handler, string sAction)
        {
            string sResult = null;
            DalvoniaErrorCodes error = DalvoniaErrorCodes.Success;
            ManualResetEvent done = new ManualResetEvent(false);
            handler.OnlineHandlerActionCompleteEvent += delegate(string sXMLResponse) { sResult = sXMLResponse; done.Set(); };
            handler.OnlineHandlerErrorEvent += delegate(DalvoniaErrorCodes enumErrorCode, string sXMLResponse) { error = enumErrorCode; done.Set(); };
            handler.OnlineHandlerActionProgressEvent += delegate(BackupProgressInfo oProgressInfo) { };
            handler.vSendOnlineHandlerRequest(_machineInfo);

            if (!done.WaitOne(RequestTimeoutMs))
            {
                ologger.LogError("FirstRunHandler --- " + sAction + ": no answer from the server");
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            if (sResult != null)
            {
                doc.LoadXml(sResult);
                error = (DalvoniaErrorCodes)Convert.ToInt32(doc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
            }
            if (error != DalvoniaErrorCodes.Success)
            {
                ologger.LogError("FirstRunHandler --- " + sAction + " refused by the server: " + error);
                return null;
            }
            return doc;
        }

        // The quotas and plan of root/User, Plan, Account and Machines/Machine into UserInfo.xml, as ActivationManager reads them.
        private void vSaveUserInfo(XmlDocument response)
        {
            XmlNode root = response.SelectSingleNode("OnlineApi/Response/Message/root");
            if (root == null || root.SelectSingleNode("User") == null)
            {
                return;
            }
            OnlineSettings online = _settingsObj._OnlineSettings;
            online.UsedSpaceUser = UInt64.Parse(root.SelectSingleNode("User/UsedSpace").InnerText);
            online.TotalSpaceUser = UInt64.Parse(root.SelectSingleNode("User/Capacity").InnerText);
            online.IsAdmin = bool.Parse(root.SelectSingleNode("User/IsAdmin").InnerText);
            online.IsTrial = root.SelectSingleNode("Plan/SubFreq").InnerText == "0";
            online.planType = (OnlineSettings.PlanType)int.Parse(root.SelectSingleNode("Plan/Type").InnerText);
            online.TotalSpaceAccount = UInt64.Parse(root.SelectSingleNode("Plan/Capacity").InnerText);
            online.UsedSpaceAccount = UInt64.Parse(root.SelectSingleNode("Account/UsedSpace").InnerText);
            XmlNode regEndDateNode = root.SelectSingleNode("Account/RegEndDate");
            online.registrationEndDate = (regEndDateNode != null) ? DateTime.FromFileTimeUtc(Convert.ToInt64(regEndDateNode.InnerText)) : DateTime.MaxValue;
            online.UsedSpaceMachine = UInt64.Parse(root.SelectSingleNode("Machines/Machine/UsedSpace").InnerText);
            online.TotalSpaceMachine = UInt64.Parse(root.SelectSingleNode("Machines/Machine/Capacity").InnerText);
            _settingsObj.SaveUserInfo();
        }

        private void vSendMessage(string sMessage)
        {
            if (SendMessageEvent != null)
            {
                SendMessageEvent(sMessage);
            }
        }
    }
}
