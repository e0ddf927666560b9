/*
 * Sends one machine's status report to the server and turns the reply into one of two events. The
 * caller builds the handler with settings, calls SetStatus, then calls vSendOnlineHandlerRequest.
 * That method pairs a settings document with a report request built from the machine details and
 * the stored status, and hands both to oBririRo. Replies come back through OnReportSent or
 * OnReportError, which raise eventStatusReportComplete or eventStatusReportError.
 */
using System;
using System.Xml;
using System.Text;

using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class StatusReportOnlineHandler : OnlineHandlerBase
    {
        /// <summary>
        /// Fixed at construction; a null value is only caught when a report is sent, and it is
        /// logged there rather than thrown.
        /// </summary>
        private readonly Settings _thisSettings = null;
        /// <summary>
        /// Read when the request is built, so it must be set through SetStatus before sending.
        /// </summary>
        private StatusReport _status = null;

        public StatusReportOnlineHandler(Settings thisSettings)
        {
            _thisSettings = thisSettings;
        }

        public void SetStatus(StatusReport status) { _status = status; }

   

        /// <summary>
        /// Raised only from OnReportSent and always with SUCCESS, since any other parsed code goes
        /// to the error event instead.
        /// </summary>
        public delegate void StatusReportCompleteDelegate(DalvoniaErrorCodes code);
        public event StatusReportCompleteDelegate eventStatusReportComplete;
        /// <summary>
        /// Raised for transport errors, for a non-success code in the reply, for an unparsable
        /// reply, and when a complete-event subscriber throws.
        /// </summary>
        public delegate void StatusReportErrorDelegate(DalvoniaErrorCodes code);
        public event StatusReportErrorDelegate eventStatusReportError;

        //-------------------------------------------------------
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        //-------------------------------------------------------
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Accepts every policy node; the argument is not read.
            return true;
        }
        //-------------------------------------------------------
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Failures here, including both checks, are logged and swallowed, so the caller
            // receives neither status event for them.
            try
            {
                // sanity checks
                if (_thisSettings == null)
                {
                    throw new Exception("Invalid settings specified");
                }
                if (_status == null)
                {
                    throw new Exception("No Status specified");
                }


                // add event delegates
                oBririRo.MetaFunctionCompleteEvent -= OnReportSent;
                oBririRo.ErrorOccurred -= OnReportError;           
                oBririRo.MetaFunctionCompleteEvent += OnReportSent;
                oBririRo.ErrorOccurred += OnReportError;

                // Create & send the request
                XmlDocument[] settingsDocs = new XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(_thisSettings, false, false),
                    CreateReportRequest(oMachineInfo)
                };

                oBririRo.vPrepareActions(settingsDocs,true);
            }
            catch (System.Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception sending status report request to server");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception message: ",ex);
            }
        }

        private void OnReportError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("received failed status report complete response: " + errorCode + " " + errorMessage);

            // Only the code is forwarded; the message is kept in the log alone.
            if (eventStatusReportError != null) 
            { 
                eventStatusReportError(errorCode); 
            }
        }

        private void OnReportSent(string sMetaActionResult)
        {
            try 
            {
                XmlDocument responseDoc = new XmlDocument();
                // Empty or malformed text makes LoadXml throw, and the catch below reports it as
                // INTERNAL_ERROR_STATUS_REPORT_RESPONSE_UNPARSABLE.
                responseDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.SUCCESS;
                // A reply without this node counts as success, and non-numeric text makes
                // Convert.ToInt32 throw into the same catch.
                XmlNode errorNode = responseDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorNode != null)
                {
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorNode.InnerText);
                    if(errorCode != DalvoniaErrorCodes.SUCCESS)
                    {
                        if (eventStatusReportError != null)
                        {
                            eventStatusReportError(errorCode);
                        }
                        return;
                    }
                }
              
                if (eventStatusReportComplete != null)
                {
                    eventStatusReportComplete(errorCode);
                }           
            }
            catch (Exception ex)
            {
                // The try also covers the complete-event call, so an exception from a subscriber
                // ends here and raises the error event after the complete event.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed parsing status report response");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                if (eventStatusReportError != null)
                {
                    eventStatusReportError(DalvoniaErrorCodes.INTERNAL_ERROR_STATUS_REPORT_RESPONSE_UNPARSABLE);
                }
            }
        }

        private XmlDocument CreateReportRequest(MachineInfo oMachineInfo)
        {
            // On failure the value returned is null if xmlDocBuildActionHeader threw, or otherwise
            // the header without ClientXml.
            XmlDocument request = null;
            try
            {
                request = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement Action = (XmlElement)request.SelectSingleNode("OnlineApi/Action");   
                XmlElement ClientXml = request.CreateElement("ClientXml");
                // The payload is built as text and parsed through InnerXml, so it must form
                // well-formed XML or the setter throws.
                StringBuilder strbuild = new StringBuilder();
                strbuild.Append("<Root><Settings>");
                strbuild.Append("<Action>StatusReport</Action>");
                strbuild.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                strbuild.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                strbuild.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                strbuild.Append("<StatusType><![CDATA[" + (int)_status.Type + "]]></StatusType>");              
                // ToFileTime gives a long count of 100-nanosecond intervals since the start of
                // 1601 UTC.
                strbuild.Append("<StatusTimeUTC><![CDATA[" + _status.ReportDateUTC.ToFileTime() + "]]></StatusTimeUTC>");
                // Only the whole-hour part of the offset at the current moment is sent, so +05:30
                // becomes 5 and -03:30 becomes -3.
                strbuild.Append("<TimeZoneOffset><![CDATA[" + _status.TimeZone.GetUtcOffset(DateTime.Now).Hours + "]]></TimeZoneOffset>");            
                strbuild.Append("<BackupRunSizeBytes><![CDATA[" + _status.JobRunSize + "]]></BackupRunSizeBytes>");
                strbuild.Append("<BackupRunCount><![CDATA[" + _status.JobRunCount + "]]></BackupRunCount>");
                strbuild.Append("<BackupRunPendingCount><![CDATA[" + _status.PendingCount + "]]></BackupRunPendingCount>");
                strbuild.Append("<MachineName><![CDATA[" + Environment.MachineName + "]]></MachineName>");                
                strbuild.Append("</Settings></Root>");
                ClientXml.InnerXml = strbuild.ToString();

                // If the header has no OnlineApi/Action element, the payload is not attached and
                // the header is returned without it.
                if (Action != null) Action.AppendChild(ClientXml);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message,ex);
            }
            return request;
        }
    }
}
