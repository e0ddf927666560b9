/*
 * Sends a machine-listing request through the inherited oBririRo object and reports the outcome
 * through the handler's error and completion events. Callers must call SetSettings, and may call
 * SetToken, before vSendOnlineHandlerRequest. That method builds a settings document and an action
 * document and hands both to vPrepareActions. When oBririRo reports completion, the response XML
 * is checked for a nonzero ErrorCode before the raw result is passed on.
 */
using System;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class ListMachines:OnlineHandlerBase
    {
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        Settings thisSettings;
        /// <summary>
        /// An empty or null token selects the plain ListMachines action and leaves out
        /// AccountToken.
        /// </summary>
        string _token;

        public void SetToken(string token)
        {
            _token = token;
        }
        
        public void SetSettings(Settings settings)
        {
            this.thisSettings = settings;
        }
        
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Only the settings are required; a missing token is allowed.
            if (this.thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }
            
            // Removing the handlers before adding them means repeated requests leave one
            // subscription each, so a single response raises a single event.
            this.oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            this.oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.ForceSettings();
            // The settings document comes before the action document in the array.
            base.oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(this.thisSettings, false, false), 
                xDocCreateListMachinesActionXML(oMachineInfo) }, true);

        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // A response with no ErrorCode node counts as success.
            try
            {
                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(sMetaActionResult);


                //Check if we have an Exception (error code different than 0) 
                DalvoniaErrorCodes responseCode = (DalvoniaErrorCodes)0;
                XmlNode oResponseCode = xmlResponse.SelectSingleNode(@"/OnlineApi/Response/ErrorCode");
                if (oResponseCode != null)
                {
                    // For example, "0" falls through to completion, while "17" raises the error
                    // event with an empty message. Non-numeric text throws here and ends up as
                    // XmlParsingError.
                    responseCode = (DalvoniaErrorCodes)Convert.ToInt32(oResponseCode.InnerText);
                    if (responseCode != 0)
                    {
                        OnlineHandlerErrorEvent(responseCode, "");
                        return;
                    }
                }

                // This raise sits inside the try, so an exception from a completion subscriber is
                // also reported as XmlParsingError.
                OnlineHandlerActionCompleteEvent(sMetaActionResult);

            }
            catch (Exception)
            {
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.XmlParsingError, "");
            }
            
        }

        private XmlDocument xDocCreateListMachinesActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument doc = null;
            try
            {
                // Credentials are written into a ClientXml element under OnlineApi/Action.
                doc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement elemAction = (XmlElement)doc.SelectSingleNode(@"OnlineApi/Action");

                XmlElement elemSettings = doc.CreateElement(@"ClientXml");
                StringBuilder stb = new StringBuilder();
                stb.Append(@"<Root><Settings>");
                if (String.IsNullOrEmpty(_token))
                {
                    stb.Append(@"<Action>ListMachines</Action>");
                }
                else
                {
                    stb.Append(@"<Action>ListMachinesWithToken</Action>");
                }
                // Each value is wrapped by sCData, so markup characters in credentials stay
                // literal text when InnerXml parses the string.
                stb.Append(@"<AccountEmail>" + sCData(oMachineInfo.AccountEmail) + @"</AccountEmail>");
                stb.Append(@"<AccountPassWord>" + sCData(oMachineInfo.AccountPassWord) + @"</AccountPassWord>");
                if (!String.IsNullOrEmpty(_token))
                {
                    stb.Append(@"<AccountToken>" + sCData(_token) + @"</AccountToken>");
                }
                stb.Append(@"</Settings></Root>");
                elemSettings.InnerXml = stb.ToString();
                // If the header has no Action node, ClientXml is built but never attached.
                if (elemAction != null)
                {
                    elemAction.AppendChild(elemSettings);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. The document is returned as far as it was built, or
                // null if the header could not be created.
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.EXCEPTION);
            }
            return doc;
        }

        /// <summary>
        /// A null value becomes empty. Each "]]&gt;" is split across two CDATA sections: "a]]&gt;b"
        /// becomes "&lt;![CDATA[a]]]]&gt;&lt;![CDATA[&gt;b]]&gt;", which reads back as "a]]&gt;b".
        /// </summary>
        private static string sCData(object value)
        {
            string text = Convert.ToString(value) ?? String.Empty;
            return "<![CDATA[" + text.Replace("]]>", "]]]]><![CDATA[>") + "]]>";
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Every policy node is accepted without inspection.
            return true;
        }
    }
}
