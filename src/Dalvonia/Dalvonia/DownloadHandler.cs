/*
 * Runs a batch download through oBririRo. DoDownload checks and stores the file list, then
 * vSendOnlineHandlerRequest sets the download thread count and subscribes to oBririRo's
 * completion, error, progress and speed events. It then hands oBririRo a settings document and a
 * Download action document that lists every file. oBririRo's callbacks are translated and
 * re-raised to this class's own subscribers under one shared lock. SetSettings must be called
 * before a request is sent, or the request throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;
using static Dalvonia.RestoreWorkers;

namespace Dalvonia
{
    public class DownloadHandler : OnlineHandlerBase
    {
        /// <summary>
        /// The bNeedCopy argument is passed as true on both the success and the failure path in
        /// this class.
        /// </summary>
        public delegate void DownloadCompleteDelegate( DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy);
        public delegate void DownloadErrorDelegate( DalvoniaErrorCodes code);
        public delegate void DownloadProgressDelegate( string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong FileID);

        public event DownloadCompleteDelegate eventDownloadComplete;
        public event DownloadProgressDelegate eventDownloadProgress;
        public event DownloadErrorDelegate eventDownloadError;


        #region OnlineHandler Variables
        private MachineInfo _info;
        private List<DownloadFileInfo> _DownloadList;
        #endregion

        
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event ReportSpeedDelegate ReportSpeedEvent;

        private Settings thisSettings = null;
        public bool MultiThreadedDownload { get; set; }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        #region Core

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            // When MultiThreadedDownload is false, the thread count is set to 0 rather than to the
            // configured value.
            thisSettings.SetDownloadThreadCount(MultiThreadedDownload ? thisSettings.GetDownloadThreadsCountFromSettings() : 0);
            oBririRo.ProgressDownloadSingleComplete += new LanreNor.SharedEvents.ProgressDownloadSingleCompleteDelegate(oBririRo_ProgressDownloadSingleComplete);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.DownloadProgress += new LanreNor.SharedEvents.FileProgressDelegate(oBririRo_DownloadProgress);
            oBririRo.ReportSpeedEvent += new LanreNor.SharedEvents.ReportSpeedDelegate(oBririRo_ReportSpeedEvent);

            // The settings document comes first and the file list second, and the file list is
            // built from _DownloadList, so DoDownload must have stored that list before this runs.
            oBririRo.vPrepareActions(new XmlDocument[2]{
                this.xDocCreateSettingsXMLforOMCall(thisSettings, false, true),
                this.xDocCreateListFilesDownloadActionXML(oMachineInfo)
            }, true);

        }

        /// <summary>
        /// Serializes every forwarded event, so subscribers never receive two of this handler's
        /// callbacks at the same time, even when oBririRo downloads on several threads.
        /// </summary>
        private readonly object _globalLock = new object();
        /// <summary>
        /// Collapses the result to two cases: ErrorSharedLib_OK becomes REERR_OK, and any other
        /// code becomes REERR_DownloadFailed. The fileName and succeded arguments are ignored.
        /// Exceptions thrown by subscribers are swallowed.
        /// </summary>
        void oBririRo_ProgressDownloadSingleComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode, ulong lFiledID)
        {
            try
            {
                lock (_globalLock)
                {
                    if (this.eventDownloadComplete != null)
                    {
                        if (errorCode == DalvoniaErrorCodes.ErrorSharedLib_OK)
                            this.eventDownloadComplete(errorCode, lFiledID, RestoreErrors.REERR_OK, true);
                        else
                            this.eventDownloadComplete(errorCode, lFiledID, RestoreErrors.REERR_DownloadFailed, true);
                    }
                }
            }
            catch (Exception)
            { }

        }

        /// <summary>
        /// Passes the speed through unchanged and swallows any exception a subscriber throws.
        /// </summary>
        void oBririRo_ReportSpeedEvent(double dSpeedinBytes)
        {
            try
            {
                lock (_globalLock)
                {
                    if (this.ReportSpeedEvent != null)
                        this.ReportSpeedEvent(dSpeedinBytes);
                }
            }
            catch (Exception)
            { }
        }

        #endregion

        #region Variables
        public XmlDocument xdocDownloadAction { get; set; }
        #endregion 

        #region Functions

        /// <summary>
        /// A null or empty list, or a null Info, is reported through the error path with
        /// ErrorSharedLib_InvalidArguments, and nothing is sent.
        /// </summary>
        public void DoDownload(MachineInfo Info, List<DownloadFileInfo> downloadList)
        {
            if (downloadList == null || downloadList.Count == 0 || Info == null)
            {
                this.oBririRo_ErrorOccurred(DalvoniaErrorCodes.ErrorSharedLib_InvalidArguments, "Invalid argument specified to download");
                return;
            }
            // Both fields must be set before the request is sent, because the action XML reads
            // _DownloadList while it is being built.
            this._info = Info;
            this._DownloadList = downloadList;

            this.vSendOnlineHandlerRequest(Info);
       }

        /// <summary>
        /// The isverify flag is dropped, so verification progress and download progress reach
        /// subscribers in the same form.
        /// </summary>
        void oBririRo_DownloadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isverify)
        {
           try
            {

                    lock (_globalLock)
                    {
                        if (this.eventDownloadProgress != null)
                            this.eventDownloadProgress(fileName, transferred, totalSize, fileCount, UploadedBuffer, lFileID);
                    }
            }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Writes the message to the log before raising eventDownloadError with only the code.
        /// Unlike the other forwarders, this has no try block, so a subscriber's exception
        /// propagates to the caller. DoDownload also calls it directly when its arguments are
        /// invalid.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            lock (_globalLock)
            {
                CoreStaticMembers.ologger.LogToFile("Download error: " + errorMessage, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.REPORT_EVENT);
                if (this.eventDownloadError != null)
                {
                    this.eventDownloadError(errorCode);
                }
            }
        }

        void oBririRo_DownloadCompleteEvent(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
        }

        /// <summary>
        /// Adds one File element per list entry under OnlineApi/Action. For example, fileID 42 with
        /// size 1024 yields FiledID 42 and FileSize 1024, alongside Source and Destination.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = null;
            try
            {                
                string guid = Guid.NewGuid().ToString();
                xDocAction = xmlDocBuildActionHeader("Download", 1, "");
                XmlElement XMLAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");

                foreach (DownloadFileInfo info in this._DownloadList)
                {
                    StringBuilder sbFile = new StringBuilder();
                    string src = info.sURL;
                    // The URL and destination are wrapped in CDATA, so characters such as & or <
                    // are not parsed as markup when InnerXml is assigned.
                    sbFile.Append("<Source><![CDATA[" + src + "]]></Source>");
                    sbFile.Append("<Destination><![CDATA[" + info.sDownloadDestination + "]]></Destination>");
                    sbFile.Append("<FiledID>" + info.fileID + "</FiledID>");
                    sbFile.Append("<FileSize>" + info.size + "</FileSize>");

                    XmlElement ffFile = xDocAction.CreateElement("File");
                    ffFile.InnerXml = sbFile.ToString();

                    XMLAction.AppendChild(ffFile);
                }
            }
            catch (Exception e)
            {
                // After an exception, the method returns whatever was built so far: null if the
                // header failed, or a document holding only the files added before the failure.
                CoreStaticMembers.ologger.LogToFile("DownloadFiles --- xDocCreateListFilesDownloadActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.UPDATE);
            }
            return xDocAction;
        }

        /// <summary>
        /// Returns true for any node, including null.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
        #endregion

    }

}
