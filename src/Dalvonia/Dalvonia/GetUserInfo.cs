/*
 * Asks the online service for the account's user information. It follows the same path as the
 * policy request. Handlers on the shared oBririRo object are attached, then a settings document
 * and a MetaFunction action named GetUserInfo are passed together to vPrepareActions, and
 * completion or error callbacks are forwarded through this class's events. Unlike the policy
 * request, the settings document is built from a Settings object. That object defaults to the
 * instance from Settings.GetInstance and can be replaced through SetSettings.
 */
#region Using directives
using System.Xml;
using System;
using System.Text;
using LanreNor;
using Dalvonia.CommonTypes;

#endregion

namespace Dalvonia
{
    public class GetUserInfo : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath { get; set; }

        /// <summary>
        /// Read only when a request is sent, so SetSettings must be called before
        /// vSendOnlineHandlerRequest for a replacement to be used in that request.
        /// </summary>
        private Settings _Settings = Settings.GetInstance();

        //Customize event - fires whenever a status is changed in the user information request.
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        //Customize event - fires when the user information request is complete.
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        //Customize event - fires when an error occurs during the user information request.
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Both handlers are attached before vPrepareActions, so callbacks raised during that
            // call can reach them.
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // Slot 0 carries the settings built from the current _Settings and slot 1 the
            // GetUserInfo action.
            XmlDocument[] oXmlDocCallActionDocs = new XmlDocument[2];
            oXmlDocCallActionDocs[0] = xDocCreateSettingsXMLforOMCall(_Settings, false, false);
            oXmlDocCallActionDocs[1] = xDocCreateGetUserInfoActionXML(oMachineInfo);
            oBririRo.vPrepareActions(oXmlDocCallActionDocs, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // The event is invoked without a null check, so OnlineHandlerErrorEvent needs a
            // subscriber before the request is sent.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // OnlineHandlerActionCompleteEvent is also raised directly and needs a subscriber
            // before sending.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xmlActionDoc = null;

            try
            {
                // Any exception from here on is logged by the catch, and the method then returns
                // null if the header failed or a document lacking ClientXml otherwise.
                xmlActionDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xNodeActionInner = (XmlElement)xmlActionDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xNodeClientXML = xmlActionDoc.CreateElement("ClientXml");

                StringBuilder stbAction = new StringBuilder();

                stbAction.Append("<Root><Settings>");
                stbAction.Append("<Action>GetUserInfo</Action>");
                // CDATA keeps characters such as < or & in the credentials from being read as
                // markup when InnerXml is parsed.
                stbAction.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                stbAction.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                stbAction.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // MachineName and IsOneMachine are always sent as empty CDATA sections; only the
                // email, password and GUID come from oMachineInfo.
                stbAction.Append("<MachineName><![CDATA[" + String.Empty + "]]></MachineName>");
                stbAction.Append("<IsOneMachine><![CDATA[" + String.Empty + "]]></IsOneMachine>");
                stbAction.Append("</Settings></Root>");

                // InnerXml parses the fragment into child elements Root/Settings beneath
                // ClientXml.
                xNodeClientXML.InnerXml = stbAction.ToString();

                xNodeActionInner.AppendChild(xNodeClientXML);

            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + exp.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Error);
            }
            return xmlActionDoc;
        }
    }
}
