/*
 * Fetches, page by page, the list of files stored for a machine on the online service and reports
 * them as a dictionary keyed by local path. GetFilesList resets the collected files and the page
 * index, attaches handlers to oBririRo and to a private self-send event, and sends the first
 * request. Each reply is parsed in oBririRo_MetaFunctionCompleteEvent, which converts the File
 * paths to local paths and adds them. While the server sets IsThereMore, the handler advances the
 * index and sends the next request asynchronously through that event. The last page raises
 * eventLMFComplete with the whole set, and parse failures raise OnlineHandlerErrorEvent with
 * InvalidServerResponse.
 */
namespace Dalvonia
{
    using JalteTra;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using Dalvonia.CommonTypes;
    using Dalvonia.Scheduler;
    using LanreNor;
    using Dalvonia.RestoreManager;

    public class LMF : OnlineHandlerBase
    {
        //------------------------------------------------------------------------------
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        //------------------------------------------------------------------------------
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        //------------------------------------------------------------------------------
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// vSendOnlineHandlerRequest calls this with Settings.GetInstance() on every request, so
        /// any value set here beforehand is replaced before it is used.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }
        //------------------------------------------------------------------------------
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            SetSettings(Settings.GetInstance());
                      
            // The action document is built at send time, so it carries the value _Index has at
            // that moment.
            oBririRo.vPrepareActions(new XmlDocument[] {
                xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                xDocCreateListFilesViewsActionXML(oMachineInfo) }, true);
        }

        //------------------------------------------------------------------------------
        private const long _Limit = 1000;
        /// <summary>
        /// Keyed by local path, so a path that repeats within a page or across pages is stored only
        /// once; every value is ItemType.TypeFile.
        /// </summary>
        private readonly Dictionary<string, ItemType> _Files = new Dictionary<string, ItemType>();
        /// <summary>
        /// Counts replies that said more files follow; 0 for the first request, then 1, 2 and so
        /// on. It is sent as Index, with _Limit sent as Limit.
        /// </summary>
        private long _Index = 0;
        /// <summary>
        /// Kept so follow-up page requests can be sent for the same machine; while it is null, no
        /// further page is requested.
        /// </summary>
        MachineInfo _info = null;
        public void GetFilesList(MachineInfo Info)
        {
            // Resetting here means each listing starts from page 0 with an empty set, and clears
            // the dictionary handed out by the previous eventLMFComplete.
            _Files.Clear();
            _info = Info;
            _Index = 0;
            // Removing before adding leaves exactly one subscription per handler, however often
            // GetFilesList is called, so each reply is processed once; removing a handler that is
            // not attached does nothing.
            oBririRo.MetaFunctionCompleteEvent -= this.oBririRo_MetaFunctionCompleteEvent;
            oBririRo.MetaFunctionCompleteEvent += this.oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= this.oBririRo_ErrorOccurred;
            oBririRo.ErrorOccurred += this.oBririRo_ErrorOccurred;
            _delSendReq -= vSendOnlineHandlerRequest;
            _delSendReq += vSendOnlineHandlerRequest;
            // The first page is requested on the caller's thread; later pages are requested
            // through _delSendReq.
            vSendOnlineHandlerRequest(Info);
        }

        

        //------------------------------------------------------------------------------
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Errors from oBririRo are passed on unchanged, and no further page is requested after
            // one.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private delegate void SendRequestDel(MachineInfo info);
        /// <summary>
        /// Used only to fire the next page request with BeginInvoke, so it runs apart from the
        /// reply handler.
        /// </summary>
        private event SendRequestDel _delSendReq;
        //------------------------------------------------------------------------------
        void oBririRo_MetaFunctionCompleteEvent(String sMetaActionResult)
        {
            try
            {
                XmlDocument xDocListMachinesResult = new XmlDocument();
                xDocListMachinesResult.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes err = 0;
                XmlNode xn = xDocListMachinesResult.SelectSingleNode(@"/OnlineApi/Response/ErrorCode");
                if (xn != null)
                {
                    err = (DalvoniaErrorCodes)Convert.ToInt32(xn.InnerText);
                    // A non-zero code is reported at once, but parsing still goes on, and err is
                    // also passed to eventLMFComplete if this turns out to be the last page. err
                    // holds only the current page's code.
                    if (err != 0)
                    {
                       
                        OnlineHandlerErrorEvent(err, "");
                    }
                }
                XmlNode FilesNode = xDocListMachinesResult.SelectSingleNode(@"/OnlineApi/Response/Message/Files");
                if (FilesNode == null)
                {
                    // This and the other throws inside the outer try end in the catch below, which
                    // reports InvalidServerResponse.
                    throw new Exception("No Files tag specified in response");
                }
                if (FilesNode.Attributes == null)
                {
                    throw new Exception("No attributes found in Files tag in response");
                }
               
                bool IsThereMore = false;
                // A missing IsThereMore attribute makes GetNamedItem return null and .Value throw.
                // Convert.ToBoolean accepts "true" or "false" in any case and throws on any other
                // text.
                IsThereMore = Convert.ToBoolean(FilesNode.Attributes.GetNamedItem("IsThereMore").Value);
             
                // A page with no File children gives an empty list, which adds nothing and still
                // reaches the paging check.
                XmlNodeList xFiles = FilesNode.SelectNodes("File");
                if (xFiles == null)
                {
                    throw new Exception("No Files tag specified in response");
                }

                foreach (XmlNode node in xFiles)
                {
                    // Each entry has its own try, so one bad File node is logged and skipped while
                    // the rest of the page is still read.
                    try
                    {
                        if (node.Attributes == null)
                        {
                            CoreStaticMembers.ologger.LogError("No attribute in File node");
                            continue;
                        }
                        string path = node.Attributes.GetNamedItem("Path").Value;
                        // The server's remote path is mapped to a local path; a null or empty
                        // result is logged and the entry is skipped.
                        path = VerifyRestoreRequirements.GetLocalPathFromRemotePath(path);
						if (string.IsNullOrEmpty(path))
						{
							CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry", JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.PROCESS_PATHS);
							continue;
						}
                        // Index assignment rather than Add, so a duplicate path overwrites the
                        // entry instead of throwing.
                        _Files[path] = ItemType.TypeFile;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("LMF, failed reading path", ex);
                    }
                }
                // For example, a first reply with IsThereMore="true" raises _Index to 1 and
                // requests Index 1. When that reply says "false", eventLMFComplete gets the files
                // from both pages.
                if (IsThereMore == true && _info != null)
                {
                    _Index++;
                    // BeginInvoke runs vSendOnlineHandlerRequest on a thread-pool thread, and the
                    // return skips completion until a page arrives without more files.
                    _delSendReq.BeginInvoke(_info, null, null);
                    return;
                }
                // The dictionary passed here is the same instance that the next GetFilesList call
                // clears.
                eventLMFComplete(err, _Files);
            }
            catch (Exception ex)
            {
                // Files gathered on earlier pages are not reported on this path; only the error
                // event is raised.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.Failure, LogActionType.INTERNAL);
                CoreStaticMembers.ologger.LogToFile("Returned xml: " + sMetaActionResult, LogActionStatus.Failure, LogActionType.INTERNAL);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.InvalidServerResponse, "");
            }        
        }
        //------------------------------------------------------------------------------
        public delegate void LMFComplete(DalvoniaErrorCodes code, Dictionary<string, ItemType> items);
        public event LMFComplete eventLMFComplete;
        //------------------------------------------------------------------------------
        private Settings thisSettings;
      
       
        #region XMLOps
        //------------------------------------------------------------------------------
        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocOperationXmlPostBody = null;
            try
            {
                // If building the header or the body fails, the exception is logged, and the
                // method returns null or a header without ClientXml.
                xDocOperationXmlPostBody = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xmlElementAction = (XmlElement)xDocOperationXmlPostBody.SelectSingleNode("OnlineApi/Action");
                if (xmlElementAction == null)
                {
                    throw new Exception("No Action tag in master XML");
                }

                XmlElement xElementClientXml = xDocOperationXmlPostBody.CreateElement("ClientXml");
                // Build XML snippet of required CLIENT info
                System.Text.StringBuilder sbldrClientInfoXml = new System.Text.StringBuilder();
                sbldrClientInfoXml.Append("<Root><Settings>");
                sbldrClientInfoXml.Append("<Action>LMF</Action>");

                sbldrClientInfoXml.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbldrClientInfoXml.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbldrClientInfoXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Index and Limit together select the page the server should return.
                sbldrClientInfoXml.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                sbldrClientInfoXml.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");
              
                sbldrClientInfoXml.Append("</Settings></Root>");

                xElementClientXml.InnerXml = sbldrClientInfoXml.ToString();
                xmlElementAction.AppendChild(xElementClientXml);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.INTERNAL);
            }
            return xDocOperationXmlPostBody;
        }
        //------------------------------------------------------------------------------
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // LMF accepts every policy node without comparing it.
            return true;
        }
      
        #endregion
    }
}
