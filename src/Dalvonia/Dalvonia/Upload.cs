/*
 * Relays one upload request to the oBririRo object and turns its callbacks into this handler's
 * events. vSendOnlineHandlerRequest subscribes to the callbacks once per instance. It then hands
 * over a settings document and an upload action document, and asks for a synchronous run only for
 * plain backups, not for thumbnail or CSE uploads. The action's directory comes from the custom
 * directory, then the CSE drive plus GUID, then a cache folder, so SetCustomUploadDirectory and
 * SetMachineID must be called before the request to take effect. Progress callbacks carry Base64
 * file names, which are decoded before being reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using LanreNor;
using Dalvonia.CommonTypes;

using System.Security.Policy;
using System.Security.Cryptography;
using JalteTra;

namespace Dalvonia
{
    /// <summary>
    /// Handles a single upload kind chosen at construction; the flags and directory fields below
    /// are read when a request is sent.
    /// </summary>
    class Upload : OnlineHandlerBase
    {
        /// <summary>
        /// Time of the latest progress callback; reads and writes go through LastProgressUpdate,
        /// which locks _lastProgressUpdateLock.
        /// </summary>
        private System.DateTime _lastProgressUpdate = System.DateTime.Now;
        private readonly object _lastProgressUpdateLock = new object();

        /// <summary>
        /// Guards the subscription in vSendOnlineHandlerRequest, so sending several requests from
        /// one instance does not attach the handlers again and raise each event more than once.
        /// </summary>
        private bool bEventsSubscribed;

        public Upload()
        {
        }

        /// <summary>
        /// With both flags false the upload is a plain backup into the backup cache folder. The
        /// GUID is used only when bCSEUpload is true, the GUID is non-empty and no custom directory
        /// is set.
        /// </summary>
        public Upload(bool bThumbsUpload, bool bCSEUpload = false, string sCESDriveGUID = "")
        {
            _bThumbsUpload = bThumbsUpload;
            _bCSEUpload = bCSEUpload;
            _sCESDriveGUID = sCESDriveGUID;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent = null;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent = null;
        public override event OnlineHandlerError OnlineHandlerErrorEvent = null;
        public override event ReportSpeedDelegate ReportSpeedEvent = null;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent = null;
        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent = null;
        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent = null;

        private bool _bThumbsUpload = false;
        private bool _bCSEUpload = false;
        private string _sCESDriveGUID = string.Empty;
        private string _sCustomDirectory = string.Empty;
        private ulong _MachineID = 0;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //subscribe to events
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oBririRo.UploadProgress += oBririRo_UploadProgress;
                oBririRo.UploadComplete += oBririRo_UploadComplete;
                oBririRo.UploadMultiFilesComplete += oBririRo_UploadMultiFilesComplete;
                oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
                oBririRo.WebDeletedFilesCompleteEvent += this.oBririRo_WebDeletedFilesCompleteEvent;
                oBririRo.UserFlagsUpdateEvent += new LanreNor.SharedEvents.UserFlagsUpdate(oBririRo_UserFlagsUpdateEvent);
                oBririRo.ReportSpeedEvent += new LanreNor.SharedEvents.ReportSpeedDelegate(oBririRo_ReportSpeedEvent);
            }
            // The settings document is placed before the upload action document. The flag is true
            // only when neither thumbs nor CSE upload is set: new Upload(false) runs
            // synchronously, while new Upload(true) does not.
            oBririRo.vPrepareActions(new XmlDocument[]
            {
                xDocCreateSettingsXMLforOMCall(),
                xDocCreateUploadActionXML()                
            }, !_bThumbsUpload && !_bCSEUpload);//Synchronous if not backup thumbs
        }

        /// <summary>
        /// Takes precedence over the CSE and cache directories and also turns on ResumeFlag; it
        /// must be set before vSendOnlineHandlerRequest.
        /// </summary>
        public void SetCustomUploadDirectory(string sDirectory)
        {
            _sCustomDirectory = sDirectory;
        }

        /// <summary>
        /// Zero, the initial value, means no MachineID element is written.
        /// </summary>
        public void SetMachineID(ulong machineID)
        {
            _MachineID = machineID;
        }

        /// <summary>
        /// Forwards the new user flags unchanged, and only when a listener is attached.
        /// </summary>
        void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            if (OnlineHandlerUserFlagsUpdatedEvent != null)
            {
                OnlineHandlerUserFlagsUpdatedEvent(nFlags);
            }
        }

        /// <summary>
        /// Passes the reported speed through as is, if anyone listens.
        /// </summary>
        void oBririRo_ReportSpeedEvent(double dSpeedinBytes)
        {
            if (ReportSpeedEvent != null)
            {
                ReportSpeedEvent(dSpeedinBytes);
            }
        }

        void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            this.OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        /// <summary>
        /// Raises the event without a null check, so a listener must be attached before results
        /// arrive; the same holds for the error and web-deleted relays.
        /// </summary>
        void oBririRo_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            this.UploadFilesCompleteEvent(filesName, errorCode);
        }

        /// <summary>
        /// Single-file completion is received but not reported; results reach listeners through
        /// UploadFilesCompleteEvent.
        /// </summary>
        void oBririRo_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
        }
        /// <summary>
        /// Reverses Base64 and reads the bytes as UTF-8. Text that is not valid Base64 makes
        /// FromBase64String throw FormatException, which reaches the caller.
        /// </summary>
        internal static string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes
                = System.Convert.FromBase64String(encodedData);
            string returnValue =
               System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
            return returnValue;
        }
        /// <summary>
        /// The lock makes each read and write of the timestamp a single step with respect to other
        /// threads using this property.
        /// </summary>
        public DateTime LastProgressUpdate
        {
            get
            {
                lock (_lastProgressUpdateLock)
                {
                    return _lastProgressUpdate;
                }
            }
            set
            {
                lock (_lastProgressUpdateLock)
                {
                    _lastProgressUpdate = value;
                }
            }
        }

        /// <summary>
        /// Builds one progress report per callback; the two branches differ only in nFilesCount,
        /// which is 1 or fileCount. Example: 512 of 2048 bytes gives 512.0 / 2048 * 100 = 25. The
        /// cast to double keeps integer division from truncating this to 0, and a totalSize of 0
        /// yields infinity or NaN rather than an exception.
        /// </summary>
        void oBririRo_UploadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID = 0, bool isVerify = false)
        {
            if(fileCount == 1)
            {
                BackupProgressInfo oProgressInfo = new BackupProgressInfo();
                oProgressInfo.sFullFileName = sDecodeFrom64(fileName);//Base64
                oProgressInfo.sFileName = Path.GetFileName(oProgressInfo.sFullFileName);
                // isVerify selects the Verifying state; otherwise the state is BackingUp.
                oProgressInfo.enumProgressState = (isVerify == false) ? BackupProgressState.BackingUp : BackupProgressState.Verifying;
                oProgressInfo.dFileProgressPercentage = ((double)transferred / totalSize) * 100D;
                oProgressInfo.nFilesCount = 1;
                if (OnlineHandlerActionProgressEvent != null)
                {
                    OnlineHandlerActionProgressEvent(oProgressInfo);
                }
            }
            else
            {
                BackupProgressInfo oProgressInfo = new BackupProgressInfo();
                oProgressInfo.sFullFileName = sDecodeFrom64(fileName);//Base64
                oProgressInfo.sFileName = Path.GetFileName(oProgressInfo.sFullFileName);
                oProgressInfo.enumProgressState = (isVerify == false) ? BackupProgressState.BackingUp : BackupProgressState.Verifying;
                oProgressInfo.dFileProgressPercentage = ((double)transferred / totalSize) * 100D;
                oProgressInfo.nFilesCount = fileCount;
                if (OnlineHandlerActionProgressEvent != null)
                {
                    OnlineHandlerActionProgressEvent(oProgressInfo);
                }
            }
                       

            // Stamped after the event is raised, whether or not anyone listened.
            LastProgressUpdate = System.DateTime.Now;
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Policy comparison is not available from this handler; any call throws.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the Upload action from the shared header. Errors are logged and the document is
        /// still returned: null if the header itself failed, or otherwise with whatever was added
        /// before the failure.
        /// </summary>
        private XmlDocument xDocCreateUploadActionXML()
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("Upload", 1, "");

                XmlElement xAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                // Resume is requested for thumbnail uploads and for any custom directory, but not
                // for plain or CSE uploads without one.
                if (_bThumbsUpload || !string.IsNullOrEmpty(_sCustomDirectory))
                {
                    XmlAttribute xFA = xDoc.CreateAttribute("ResumeFlag");
                    xFA.Value = "True";
                    xAction.Attributes.Append(xFA);
                }

                XmlElement xUploadDirectory = xDoc.CreateElement("UploadDirectory");

                // Directory precedence is custom directory first, then the CSE drive joined with
                // the GUID, then the backup or thumbnails cache. For example, a CSE upload with
                // GUID "g" and no custom directory gets Path.Combine(CESDrive, "g").
                if (!string.IsNullOrEmpty(_sCustomDirectory))
                {
                    xUploadDirectory.InnerText = _sCustomDirectory;
                }
                else if (_bCSEUpload && !string.IsNullOrEmpty(_sCESDriveGUID))
                {
                    string sFullPath = Path.Combine(Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESDrive, _sCESDriveGUID);
                    xUploadDirectory.InnerText = sFullPath;
                }
                else
                {
                    xUploadDirectory.InnerText = (_bThumbsUpload == false) ? CoreStaticMembers.oSettings.BackupCacheFolderPath : CoreStaticMembers.oSettings.ThumbnailsCacheFolder;
                }

                // MachineID is appended before UploadDirectory, so when present it comes first in
                // the Action element.
                if (_MachineID != 0)
                {
                    XmlElement xMachineID = xDoc.CreateElement("MachineID");
                    xMachineID.InnerText = _MachineID.ToString();
                    xAction.AppendChild(xMachineID);
                }

                xAction.AppendChild(xUploadDirectory);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Upload --- sCreateUploadActionXML Exception ::: " + ex.Message, LogActionStatus.Fail, LogActionType.CacheProccessing);
            }
            return xDoc;
        }
    }
}
