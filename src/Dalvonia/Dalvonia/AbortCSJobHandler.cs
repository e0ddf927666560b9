/*
 * Asks the cold storage service to abort the worker's whole cold storage job, and reports the
 * outcome through eventAbortCSJobComplete or eventAbortCSJobError. Callers set the settings and
 * worker first, then call vSendOnlineHandlerRequest. That method registers response handlers on
 * oBririRo and sends a settings document followed by an AbortJob action document. The service
 * reply is parsed for /OnlineApi/Response/ErrorCode, and any failure, whether an error code, a
 * parse exception or an oBririRo error, goes to the error event.
 */
using System;
using System.Xml;

using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class AbortCSJobHandler : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public delegate void ColdStorageAbortJobCompleteDelegate(DalvoniaErrorCodes code);
        public event ColdStorageAbortJobCompleteDelegate eventAbortCSJobComplete;

        public delegate void ColdStorageAbortJobErrorDelegate(DalvoniaErrorCodes code);
        public event ColdStorageAbortJobErrorDelegate eventAbortCSJobError;

        private delegate void SendRequestDel(MachineInfo info);
        private event SendRequestDel _delSendReq;

        private Settings thisSettings;
        /// <summary>
        /// The worker supplies sColdStorageJobID, the only job-specific value in the request.
        /// </summary>
        private RestoreWorkers _worker;

        public AbortCSJobHandler()
        {
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            try
            {
                // Because these throws are caught and logged below, a missing setting or worker
                // raises neither event, and the caller hears nothing.
                if (thisSettings == null)
                {
                    throw new Exception("Invalid settings specified");
                }

                if (_worker == null)
                {
                    throw new Exception("No Worker is specified");
                }

                // Removing before adding keeps one subscription per handler, so a repeated send
                // does not fire the events twice for a single reply.
                oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
                oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

                oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
                oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

                // Sends the settings document first and the AbortJob action second.
                oBririRo.vPrepareActions(new XmlDocument[]{
                    xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                    xDocCreateCSAbortJobActionXml(oMachineInfo) }, true);
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception sending abort request to server");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
            }
        }

        /// <summary>
        /// Forwards only the code; the message text is dropped.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            eventAbortCSJobError(errorCode);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received abort job complete response");

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes retCode = DalvoniaErrorCodes.success;
                XmlNode nodeRetCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                // A reply without an ErrorCode node is reported as complete with the success code.
                if (nodeRetCode != null)
                {
                    // Non-numeric text makes Convert.ToInt32 throw, and the catch below reports it
                    // as GeneralException.
                    retCode = (DalvoniaErrorCodes)Convert.ToInt32(nodeRetCode.InnerText);
                    if(retCode != DalvoniaErrorCodes.success)
                    {
                        // An error reply raises only the error event and returns before the
                        // complete event.
                        eventAbortCSJobError(retCode);
                        return;
                    }
                }

                eventAbortCSJobComplete(retCode);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing abort cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                eventAbortCSJobError(DalvoniaErrorCodes.GeneralException);
            }
        }

        /// <summary>
        /// Builds the action document: the account email, password and machine GUID from
        /// oMachineInfo and the worker's job id, each wrapped in CDATA inside Root/Settings under
        /// the ClientXml element.
        /// </summary>
        private XmlDocument xDocCreateCSAbortJobActionXml(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = null;

            try
            {
                // initialize variables
                string SGUid = Guid.NewGuid().ToString();
                
                // Allocate the xml
                xDocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");
                // If the header has no OnlineApi/Action node, ClientXml is built but never
                // attached.
                XmlElement xEoAction = (XmlElement)(xDocAction.SelectSingleNode("OnlineApi/Action"));

                XmlElement xEoUserXml = xDocAction.CreateElement("ClientXml");

                // create the settings
                System.Text.StringBuilder actionSettings = new System.Text.StringBuilder();

                actionSettings.Append("<Root><Settings>");

                actionSettings.Append("<Action>AbortJob</Action>");
                actionSettings.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                actionSettings.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                actionSettings.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                actionSettings.Append("<JobID><![CDATA[" + _worker.sColdStorageJobID + "]]></JobID>");                
                actionSettings.Append("</Settings></Root>");

                // Setting InnerXml parses the string, so a value containing "]]>" ends its CDATA
                // section early and can make parsing throw into the catch below.
                xEoUserXml.InnerXml = actionSettings.ToString();

                if (xEoAction != null)
                {
                    xEoAction.AppendChild(xEoUserXml); //insert userXML
                }
            }
            catch (Exception ex)
            {
                // After logging, the document is still returned, which is null if the header was
                // never built.
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message,
                                LogActionStatus.Fail, LogActionType.FileAccess);
            }

            return xDocAction;
        }

        /// <summary>
        /// Accepts any node and always returns true.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
