/*
 * Sends an ArchiveMachine request for the account and machine described by the given MachineInfo.
 * vSendOnlineHandlerRequest subscribes to oBririRo's completion and error events and passes it a
 * settings document built with a null settings object, followed by the action document. Whichever
 * of those events fires is forwarded to this handler's subscribers, after which both oBririRo
 * subscriptions are removed so later responses do not reach this instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using System.Diagnostics;
using LanreNor;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dalvonia
{
    //~~~~~~~Archive Machine~~~~~~
    public class ArchiveMachine : OnlineHandlerBase
    {
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        /// <summary>
        /// The complete and error events are raised from the oBririRo handlers, which forward
        /// values unchanged.
        /// </summary>
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// getuserinfo xml path
        /// </summary>
        public string sGetUserInfoXMLPath { get; set; }

        /// <summary>
        /// Send actual request
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //register events
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // These handlers stay subscribed until one of them runs and detaches both.
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            //build xdoc xml object
            oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(null, false, false), 
                                                    xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        #region Event Handlers

        //Invoked when error occures during meta function (meta function is sending response workflow to server and back to client)
        //this event handler is added to client when the request is sent
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Subscribers are notified first; if one of them throws, the detach lines below do not
            // run.
            OnlineHandlerErrorEvent(errorCode, errorMessage);

            //Unregistering events
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // Removing through a new delegate works because delegate removal matches on target and
            // method, so the instance added in vSendOnlineHandlerRequest is removed.
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        //Invoked as the response from the Api server is received.
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The raw server result goes to subscribers unparsed before both handlers are
            // detached.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
            //Unregistering events
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }
        #endregion

        #region XML Building Prepare
        /// <summary>
        /// xDocCreateGetUserInfoActionXML
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                // If this throws, null is returned; if a later step throws, the header comes back
                // without ClientXml.
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement elementAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                //prepare client xml
                XmlElement xmlElementClientXml = xDoc.CreateElement("ClientXml");

                StringBuilder xClientXml = new StringBuilder();
                Settings cSettings = Settings.GetInstance();
                FileVersionInfo oFileVersionInfo = FileVersionInfo.GetVersionInfo(cSettings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                // The payload carries only the action name, the account credentials and the
                // machine GUID, each value in CDATA so markup characters survive the InnerXml
                // parse.
                xClientXml.Append("<Root><Settings>");
                xClientXml.Append("<Action>ArchiveMachine</Action>");
                xClientXml.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xClientXml.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                xClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                xClientXml.Append("</Settings></Root>");

                xmlElementClientXml.InnerXml = xClientXml.ToString();
                elementAction.AppendChild(xmlElementClientXml);

            }
            catch (Exception e)
            {
                // Only the exception message is logged, as a failure entry, not the partial
                // payload.
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Error);
            }

            return xDoc;
        }
        #endregion

    }
}
