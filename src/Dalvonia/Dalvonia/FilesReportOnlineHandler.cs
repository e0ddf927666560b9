/*
 * Builds and sends one files report to the server and turns the reply into a complete or error
 * event. The caller sets settings, files and pending count, then calls vSendOnlineHandlerRequest.
 * That method hands two XML documents to oBririRo: a settings document and a ClientXml payload
 * listing each file with its date, state and storage type. When oBririRo reports back,
 * OnReportSent reads the ErrorCode node from the reply, and OnReportError forwards oBririRo's own
 * failure, to eventFilesReportComplete or eventFilesReportError. The RequestType chosen at
 * construction decides whether the action is FilesReport or FilesReportFailed.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Text;

namespace Dalvonia
{
    public class FilesReportOnlineHandler : OnlineHandlerBase
    {
        #region eventDelegators

        public delegate void FilesReportCompleteDelegate(DalvoniaErrorCodes code);
        public delegate void FilesReportErrorDelegate(DalvoniaErrorCodes code);

        #endregion

        #region events

        public event FilesReportCompleteDelegate eventFilesReportComplete;
        public event FilesReportErrorDelegate eventFilesReportError;

        #endregion

        #region events members

        private OnlineHandlerActionProgress oOnlineHandlerActionProgressEvent = null;
        private OnlineHandlerActionComplete oOnlineHandlerActionCompleteEvent = null;
        private OnlineHandlerError oOnlineHandlerErrorEvent = null;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent
        {
            add { oOnlineHandlerActionProgressEvent += value; }
            remove { oOnlineHandlerActionProgressEvent -= value; }
        }

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent
        {
            add { oOnlineHandlerActionCompleteEvent += value; }
            remove { oOnlineHandlerActionCompleteEvent -= value; }
        }

        public override event OnlineHandlerError OnlineHandlerErrorEvent
        {
            add { oOnlineHandlerErrorEvent += value; }
            remove { oOnlineHandlerErrorEvent -= value; }
        }

        #endregion

        #region Private Members

        Settings _thisSettings;
        List<FilesReportHelper.ReportFileInfo> _files;
        int _pendingCount;

        public enum RequestType { BackedUp, Failed }
        /// <summary>
        /// Fixed at construction; it picks the Action element written into the request.
        /// </summary>
        RequestType _type;

        #endregion

        #region constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="thisSettings"></param>
        public FilesReportOnlineHandler(Settings thisSettings, RequestType type)
        {
            _thisSettings = thisSettings;
            _type = type;
        }

        #endregion

        /// <summary>
        /// Comparer for settings policies
        /// </summary>
        /// <param name="xNodeData"></param>
        /// <returns></returns>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Accepts any policy node.
            return true;
        }

        /// <summary>
        /// configures handler settings
        /// </summary>
        /// <param name="settings"></param>
        public void SetSettings(Settings settings)
        {
            _thisSettings = settings;
        }

        /// <summary>
        /// Set files to be reported
        /// </summary>
        /// <param name="files"></param>
        public void SetFiles(List<FilesReportHelper.ReportFileInfo> files)
        {
            // Each call starts a new list, discarding earlier files. Null gives an empty list, so
            // the request goes out with an empty Files element instead of failing the null check.
            _files = new List<FilesReportHelper.ReportFileInfo>();

            if(files == null)
            {
                return;
            }

            _files.AddRange(files);
        }

        /// <summary>
        /// Set pending count
        /// </summary>
        /// <param name="pendingCount"></param>
        public void SetPendingCount(int pendingCount)
        {
            // Written verbatim into the PendingCount element.
            _pendingCount = pendingCount;
        }

        /// <summary>
        /// Send report request
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            try
            {
                // Both checks throw into the catch below, which only logs; no event is raised, so
                // a FilesReport batch stays unconfirmed and is retried on the next tick.
                if(_thisSettings == null)
                {
                    throw new Exception("Invalid settings specified");
                }

                if(_files == null)
                {
                    throw new Exception("files collection not initialized");
                }

                // Removing before adding keeps exactly one subscription across repeated sends;
                // otherwise each reply would fire the events once per earlier send.
                oBririRo.MetaFunctionCompleteEvent -= OnReportSent;
                oBririRo.ErrorOccurred -= OnReportError;
                oBririRo.MetaFunctionCompleteEvent += OnReportSent;
                oBririRo.ErrorOccurred += OnReportError;

                // The settings document goes first, then the files report built from the stored
                // files and the given machine info.
                oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(_thisSettings, false, false), CreateFilesReportRequest(oMachineInfo) }, true);

            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception sending files report request to server");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
            }
        }

        #region Event Handlers

        /// <summary>
        /// Invoked on error
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        void OnReportError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Only the code is passed on; the message is logged here.
            CoreStaticMembers.ologger.LogError("received failed files report complete response: " + errorCode + " " + errorMessage);
            eventFilesReportError(errorCode);
        }

        /// <summary>
        /// Invoked on complete
        /// </summary>
        /// <param name="sMetaActionResult"></param>
        void OnReportSent(String sMetaActionResult)
        {
            #region checking Online Results

            try
            {
                XmlDocument oXmlResultsDoc = new XmlDocument();

                // Malformed reply XML throws here and is reported as Meta_InvalidRequest by the
                // catch.
                oXmlResultsDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes errCode = DalvoniaErrorCodes.Fine;
                XmlNode oXNodeErrorCode = oXmlResultsDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                // A reply without an ErrorCode node counts as Fine.
                if(oXNodeErrorCode != null)
                {
                    //Got Some Error
                    errCode = (DalvoniaErrorCodes)Convert.ToInt32(oXNodeErrorCode.InnerText);

                    // An ErrorCode of 0 falls through to the complete event with that value; any
                    // other number, such as 12, goes to the error event.
                    if(errCode != 0) //in case got error
                    {
                        eventFilesReportError.Invoke(errCode);
                        return;
                    }
                }

                this.eventFilesReportComplete.Invoke(errCode);
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing Files report response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                // Parse failures, non-numeric codes and exceptions thrown by a complete subscriber
                // all end up here as Meta_InvalidRequest.
                eventFilesReportError.Invoke(DalvoniaErrorCodes.Meta_InvalidRequest);
            }

            #endregion
        }

        #endregion

        #region Create Online Request XML

        /// <summary>
        /// This function is used to create the files report request
        /// </summary>
        /// <returns>XmlDocument</returns>
        private XmlDocument CreateFilesReportRequest(MachineInfo oMachineInfo)
        {
            XmlDocument oRequestXMLDoc = null;

            try
            {
                //** Fills in the Action Header ** //
                oRequestXMLDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                // If the header has no Action element, the ClientXml built below is never attached
                // and the request carries no file data.
                XmlElement x_ActionElement = (XmlElement)oRequestXMLDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement oXMLClientData = oRequestXMLDoc.CreateElement("ClientXml");

                StringBuilder sbData = new StringBuilder();

                sbData.Append("<Root><Settings>");
                sbData.Append((_type == RequestType.BackedUp) ? "<Action>FilesReport</Action>" : "<Action>FilesReportFailed</Action>");
                // CDATA sections carry account email, password, GUID and machine name verbatim,
                // without XML escaping.
                sbData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbData.Append("<MachineName><![CDATA[" + Environment.MachineName + "]]></MachineName>");
                sbData.Append("<PendingCount><![CDATA[" + _pendingCount + "]]></PendingCount>");
                sbData.Append("<Files>");

                foreach(FilesReportHelper.ReportFileInfo file in _files)
                {
                    try
                    {
                        // Date is a FILETIME, the count of 100-ns intervals since 1601-01-01 UTC.
                        // State and Type are enum positions, for example Fail_Upload is 3 and Cold
                        // is 1.
                        String fileHTML = string.Format("<File Date=\"{0}\" State=\"{1}\" Type=\"{2}\"><![CDATA[{3}]]></File>",
                                                                              file.BackupDate.ToFileTimeUtc(),
                                                                              Convert.ToInt32(file.State),
                                                                              Convert.ToInt32(file.StoreType),
                                                                              file.FilePath);

                        sbData.Append(fileHTML);
                    }
                    catch(Exception ex)
                    {
                        // A file that fails to format is logged and left out; the rest of the list
                        // is still sent.
                        CoreStaticMembers.ologger.LogException("Failed adding file to online request report list: " + file.FilePath, ex);
                    }
                }

                sbData.Append("</Files>");
                sbData.Append("</Settings></Root>");
                // Assigning InnerXml parses the built string; if it is not well-formed XML, the
                // outer catch logs it and the document is returned without ClientXml.
                oXMLClientData.InnerXml = sbData.ToString();

                if(x_ActionElement != null)
                {
                    //store client info
                    x_ActionElement.AppendChild(oXMLClientData);
                }
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }

            // Null when building the header threw; otherwise the header, with ClientXml attached
            // when both steps succeeded.
            return oRequestXMLDoc;
        }

        #endregion
    }
}
