/*
 * Builds and sends a GetUserMachinesInfo request for one machine and relays its outcome.
 * vSendOnlineHandlerRequest hooks the completion and error events of oBririRo. It then passes
 * oBririRo two XML documents in order: a settings document made from the stored Settings, and an
 * action document that carries the account email, password and machine GUID. When oBririRo
 * completes or fails, the result string or the error code and message are raised again through
 * this handler's own events.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using LanreNor;
using static LanreNor.SharedEvents;
using Dalvonia.CommonTypes;


namespace Dalvonia
{
    public class GetUserMachinesInfo : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public string sGetUserInfoXMLPath { get; set; }

        /// <summary>
        /// Starts as the shared Settings instance and is read only when a request is sent, so
        /// SetSettings must run before vSendOnlineHandlerRequest to change what goes into the
        /// settings document.
        /// </summary>
        Settings _Settings = Settings.GetInstance();

        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //Set Event Handler
            oBririRo.MetaFunctionCompleteEvent += new MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // Both handlers are attached before vPrepareActions is called, so the outcome of the
            // two documents passed to it can be relayed by the forwarders below.
            oBririRo.ErrorOccurred += new ErrorDelegate(oBririRo_ErrorOccurred);

            //Do MetaFunction!
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(_Settings, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        #region XML_Handling

        //<Root>
        //  <Settings>
        //    <Action> GetUserMachinesInfo</Action>
        //    <AccountEmail><![CDATA[ Account Email ]]></AccountEmail>
        //    <AccountPassWord><![CDATA[ Account Password ]]></AccountPassWord>
        //    <GUID><![CDATA[ GUID ]]></GUID>
        //    <MachineName><![CDATA[ Machine Name ]]></MachineName>
        //    <IsOneMachine><![CDATA[ IsOneMachine ]]></IsOneMachine>
        //  </Settings>
        //</Root>

        XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            // Failures are logged and swallowed. A null return means the header could not be
            // built. A document without a ClientXml element means a later step, such as parsing
            // the markup, threw.
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionElem = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xElemRoot = xDoc.CreateElement("ClientXml");

                StringBuilder xml = new StringBuilder();

                // Values are wrapped in CDATA so that characters such as < or & in the email or
                // password stay text when InnerXml parses this string.
                xml.Append("<Root>" + "<Settings>");
                xml.Append("<Action>GetUserMachinesInfo</Action>");
                xml.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xml.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                xml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // MachineName and IsOneMachine are always sent as empty sections; only email,
                // password and GUID carry data.
                xml.Append("<MachineName><![CDATA[" + string.Empty + "]]></MachineName>");
                xml.Append("<IsOneMachine><![CDATA[" + string.Empty + "]]></IsOneMachine>");
                xml.Append("</Settings>" + "</Root>");

                // Assigning InnerXml parses the built string into child nodes of ClientXml;
                // malformed markup throws here, before anything is appended to the action element.
                xElemRoot.InnerXml = xml.ToString();
                actionElem.AppendChild(xElemRoot);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ONLINE_OPERATION);
            }
            return xDoc;
        }


        #endregion

    }
}
