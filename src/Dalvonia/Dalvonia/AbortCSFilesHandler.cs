/*
 * Asks the cold storage service to abort a list of file ids under the worker's cold storage job,
 * and records the outcome in _abortResult, which callers read through GetAbortResult. Callers must
 * call SetSettings, SetWorker and SetFiles before vSendOnlineHandlerRequest, which throws without
 * settings or a worker and logs and returns without sending when no ids are queued. The request is
 * a settings document followed by an action document, both handed to oBririRo.vPrepareActions. The
 * reply comes back through MetaFunctionCompleteEvent, and failures come back through
 * ErrorOccurred; both handlers write only the result field.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class AbortCSFilesHandler : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Until a reply or error is handled, _abortResult holds its default value 0, which is
        /// AbortSucess, so GetAbortResult reports success before any response arrives.
        /// </summary>
        public enum AbortFilesResult
        {
            AbortSucess,
            AbortFailed
        }

        public delegate void ColdStorageAbortFilesCompleteDelegate(DalvoniaErrorCodes code);
        public event ColdStorageAbortFilesCompleteDelegate eventAbortCSFilesComplete;

        public delegate void ColdStorageAbortFilesErrorDelegate(DalvoniaErrorCodes code);
        public event ColdStorageAbortFilesErrorDelegate eventAbortCSFilesError;

        private delegate void SendRequestDel(MachineInfo info);
        private event SendRequestDel _delSendReq;

        private Settings thisSettings;
        private RestoreWorkers _worker;
        /// <summary>
        /// Ids build up across SetFiles calls and the list is never cleared, so duplicates stay and
        /// every queued id goes into each request.
        /// </summary>
        private List<ulong> _filesToAbort;

        private AbortFilesResult _abortResult;
        public AbortFilesResult GetAbortResult()
        {
            return _abortResult;
        }

        public AbortCSFilesHandler()
        {
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
            _filesToAbort = new List<ulong>();
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }

        public void SetFiles(List<ulong> files)
        {
            // A null list leaves the queued ids unchanged.
            if(files == null)
            {
                return;
            }

            // Appends rather than replaces: SetFiles({1,2}) and then SetFiles({3}) queues 1, 2 and
            // 3.
            _filesToAbort.AddRange(files);
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // These checks run before any handler is registered or anything is sent.
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }

            if (_worker == null)
            {
                throw new Exception("No Worker is specified");
            }

            // Returning here leaves _abortResult unchanged, so a previous or default result is
            // still reported.
            if (_filesToAbort.Count == 0)
            {
                CoreStaticMembers.ologger.LogToFile("No files specified to abort");
                return;
            }

            // Removing before adding keeps one subscription per handler when the request is sent
            // more than once. Delegates compare by target and method, so a new instance removes
            // the earlier one, and removing one that is absent does nothing.
            oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // Sends the settings document first and the AbortFiles action second.
            oBririRo.vPrepareActions(new XmlDocument[]{
                    xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                    xDocCreateCSAbortJobActionXml(oMachineInfo) }, true);
        }

        /// <summary>
        /// The error code and message are dropped; only the failure is recorded.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _abortResult = AbortFilesResult.AbortFailed;
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received cold storage abort files complete response");

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes retCode = DalvoniaErrorCodes.success;
                // A reply without an ErrorCode node counts as success.
                XmlNode nodeRetCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (nodeRetCode != null)
                {
                    // Non-numeric text makes Convert.ToInt32 throw, which is caught below and
                    // recorded as GeneralException.
                    retCode = (DalvoniaErrorCodes)Convert.ToInt32(nodeRetCode.InnerText);
                    if(retCode != DalvoniaErrorCodes.success)
                    {
                        _abortResult = AbortFilesResult.AbortFailed;
                        oBririRo_ErrorOccurred(retCode, "");
                        return;
                    }
                }

                _abortResult = AbortFilesResult.AbortSucess;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing abort files cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                _abortResult = AbortFilesResult.AbortFailed;
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.GeneralException, "");
            }
        }

        private XmlDocument xDocCreateCSAbortJobActionXml(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = null;

            try
            {
                // initialize variables
                string SGUid = Guid.NewGuid().ToString();
                
                // Allocate the xml
                xDocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");
                // If the header has no OnlineApi/Action node, the ClientXml element is built but
                // never attached.
                XmlElement xEoAction = (XmlElement)(xDocAction.SelectSingleNode("OnlineApi/Action"));

                XmlElement xEoUserXml = xDocAction.CreateElement("ClientXml");

                // create the settings
                System.Text.StringBuilder actionSettings = new System.Text.StringBuilder();

                actionSettings.Append("<Root><Settings>");

                actionSettings.Append("<Action>AbortFiles</Action>");
                actionSettings.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                actionSettings.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                actionSettings.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                actionSettings.Append("<JobID><![CDATA[" + _worker.sColdStorageJobID + "]]></JobID>");
                System.Text.StringBuilder sbFilesData = new System.Text.StringBuilder();

                foreach (ulong i in _filesToAbort)
                {
                    // Joins the ids with a pipe separator; for example, {5, 12, 7} becomes
                    // "5|12|7".
                    sbFilesData.Append(sbFilesData.Length == 0 ? i.ToString() : @"|" + i);
                }

                actionSettings.Append("<Files><![CDATA[" + sbFilesData.ToString() + "]]></Files>");                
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
                // After a failure the method still returns the document, which is null if the
                // header was never built and lacks ClientXml if the failure came later.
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
