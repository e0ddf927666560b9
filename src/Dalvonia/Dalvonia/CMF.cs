/*
 * Sends one CMF request for a machine to the online service and reports the numeric error code the
 * server sends back. vSendOnlineHandlerRequest subscribes to oBririRo's completion and error
 * events, then hands it two XML documents: a settings document built with no settings object, and
 * an action document carrying the machine's account email, password and GUID. When the reply
 * arrives, the ErrorCode under /OnlineApi/Response goes out through CMFComplete. An error raised
 * by oBririRo instead goes to OnlineHandlerErrorEvent and removes both subscriptions.
 */
namespace Dalvonia
{
    using System;
    using System.Xml;
    using Dalvonia.CommonTypes;
    using LanreNor;

    //------------------------------------------------------------------------------
    internal class CMF : OnlineHandlerBase
    {
        public delegate void ReauthConfirmCompleteDelegate(DalvoniaErrorCodes code);
        /// <summary>
        /// Raised once for each reply: with the server's code when the reply has an ErrorCode node,
        /// and with InvalidServerResponse when it does not.
        /// </summary>
        public event ReauthConfirmCompleteDelegate CMFComplete;

        /// <summary>
        /// Of the three overridden events, only OnlineHandlerErrorEvent is raised in this class.
        /// </summary>
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        public String sGetUserInfoXMLPath
        {
            get;
            set;
        }

        //------------------------------------------------------------------------------
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // The handlers are attached before vPrepareActions is called, so a reply or error
            // raised while that call runs is already handled.
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            // The settings document goes first and the CMF action second; the settings builder
            // gets null settings and both flags false.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        //------------------------------------------------------------------------------
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: " + errorCode + " " + errorMessage);
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            // The handlers are detached only after an error; the success handler below leaves them
            // attached.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        //------------------------------------------------------------------------------
        void oBririRo_MetaFunctionCompleteEvent(String sMetaActionResult)
        {
            XmlDocument xDocRestoreInfo = new XmlDocument();
            // LoadXml throws XmlException on a malformed reply, and nothing here catches it.
            xDocRestoreInfo.LoadXml(sMetaActionResult);

            DalvoniaErrorCodes code = 0;

            // Any ErrorCode node ends the call through CMFComplete, including a success value. For
            // example, <ErrorCode>0</ErrorCode> gives CMFComplete((DalvoniaErrorCodes)0), and
            // non-numeric text makes Convert.ToInt32 throw FormatException.
            XmlNode temp = xDocRestoreInfo.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            if (temp != null)
            {
                code = (DalvoniaErrorCodes) Convert.ToInt32(temp.InnerText);
                CMFComplete(code);
                return;
            }
            CoreStaticMembers.ologger.LogError("No error code specified in response from online manager");
            CMFComplete(DalvoniaErrorCodes.InvalidServerResponse);
        }
        //------------------------------------------------------------------------------
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // CMF has no policy comparison, so any call throws.
            throw new NotSupportedException();
        }
        //------------------------------------------------------------------------------
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            // On any exception the method logs it and returns whatever it built so far: null if
            // the header failed, or a header without ClientXml if a later step failed.
            XmlDocument xDocOperationXmlPostBody = null;
            try
            {
                xDocOperationXmlPostBody = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xElementActionNode = (XmlElement)xDocOperationXmlPostBody.SelectSingleNode("OnlineApi/Action");
                if (xElementActionNode == null)
                {
                    throw new Exception("Failed getting action node");
                }

                XmlElement xElementClientXml = xDocOperationXmlPostBody.CreateElement("ClientXml");

                // Build XML snippet of required CLIENT info
                System.Text.StringBuilder sbldrClientInfoXml = new System.Text.StringBuilder();
                sbldrClientInfoXml.Append("<Root><Settings>");
                sbldrClientInfoXml.Append("<Action>CMF</Action>");
                // CDATA lets characters such as < and & in the values pass through without being
                // parsed as markup.
                sbldrClientInfoXml.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbldrClientInfoXml.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbldrClientInfoXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbldrClientInfoXml.Append("</Settings></Root>");

                // Setting InnerXml parses the string into real child nodes of ClientXml within the
                // same document.
                xElementClientXml.InnerXml = sbldrClientInfoXml.ToString();
                xElementActionNode.AppendChild(xElementClientXml);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ReauthConfirm --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.INTERNAL);
            }
            return xDocOperationXmlPostBody;
        }
    }
}
