/*
 * Runs a de-duplication check against the online service and passes on the results of the uploads
 * that follow. The first send attaches six handlers to the shared oBririRo object, guarded by a
 * flag so that later sends reuse them. Each send then passes a settings document and a
 * CheckDeDuplication action naming the local temp folder. Callbacks become this handler's events:
 * de-dup results, queue completion, deleted web files, user flag updates, errors, and upload
 * completion. Upload completion also produces one progress report with a base64-decoded file name.
 */
#region Using directives
using System.Xml;
using System.IO;
using System;
using System.Security.Cryptography;
using System.Text;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Collections.Generic;

#endregion

namespace Dalvonia
{
	class GlobalDeDup : OnlineHandlerBase
	{
		//Customize event - fires whenever a status is changed in the upload file process.
		public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

		//Customize event - fires when the upload process is complete.
		public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

		//Customize event - fires when an error occurs during the upload process.
		public override event OnlineHandlerError OnlineHandlerErrorEvent;

        //Customize event - fires when the de-duplication check reports its files.
        public override event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;


        //Customize event - fires when the upload of files is complete.
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        /// <summary>
        /// Set on the first send and never cleared, so the handlers are attached once per instance;
        /// without it each call would add another copy, and every callback would raise the events
        /// once per send.
        /// </summary>
        private bool bEventsSubscribed = false;

		public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
		{
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oBririRo.FilesDeDuplicationCheck += new SharedEvents.DeDuplicationCheckDelegate(oBririRo_FilesDeDuplicationCheck);
                oBririRo.CheckDeDupQueCompleteEvent += new SharedEvents.CheckDeDpQueComplete(oBririRo_CheckDeDupQueCompleteEvent);
                oBririRo.UploadMultiFilesComplete += new SharedEvents.MultiFilesCompleteDelegate(oBririRo_UploadMultiFilesComplete);
                oBririRo.WebDeletedFilesCompleteEvent += new SharedEvents.WebDeletedFilesComplete(oBririRo_WebDeletedFilesCompleteEvent);
                oBririRo.UserFlagsUpdateEvent += new SharedEvents.UserFlagsUpdate(oBririRo_UserFlagsUpdateEvent);
                oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            }
				

			// Slot 0 holds settings built with null and slot 1 the de-dup action.
			XmlDocument[] oXmlDocCallActionDocs = new XmlDocument[2];
			oXmlDocCallActionDocs[0] = xDocCreateSettingsXMLforOMCall(null, false, false);
			oXmlDocCallActionDocs[1] = xDocCreateDeDupActionXML();
			oBririRo.vPrepareActions(oXmlDocCallActionDocs, true);
		}

        void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            // Forwards the flags value unchanged; like the other forwards here it raises the event
            // directly, so a subscriber must exist first.
            OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }

        void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
             OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        void oBririRo_CheckDeDupQueCompleteEvent()
        {
            // Queue completion carries no data, so it is signalled through the general completion
            // event with the fixed text DeDupQueComplete, which a subscriber can match on.
            OnlineHandlerActionCompleteEvent("DeDupQueComplete");
        }

		void oBririRo_FilesDeDuplicationCheck(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer)
		{
            // Forwards the four parallel arrays unchanged and adds false as the last argument.
            DeDuplicationFailedEvent(filesName, errorCode, sArrFilesGUIDz, sArrFilesIDzFromServer, false);
		}

        /// <summary>
        /// Multi files upload is completed
        /// </summary>
        /// <param name="filesName"></param>
        /// <param name="errorCode"></param>
        void oBririRo_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("oBririRo_UploadMultiFilesComplete - ENTER");
            
            // Subscribers receive the full result arrays before any progress report is raised.
            UploadFilesCompleteEvent(filesName, errorCode);

            // Both branches report only the first file's name with state Uploaded at 100 percent
            // and differ only in nFilesCount; for example, three uploaded files give nFilesCount 3
            // and the name from filesName[0]. At least one entry is needed, since both branches
            // read filesName[0].
            if (filesName.Length == 1)
            {
                BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
                oBackupProgressInfo.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                oBackupProgressInfo.sFileName = System.IO.Path.GetFileName(oBackupProgressInfo.sFullFileName);
                oBackupProgressInfo.enumProgressState = BackupProgressState.Uploaded;
                oBackupProgressInfo.dFileProgressPercentage = 100;
                oBackupProgressInfo.nFilesCount = 1;
                OnlineHandlerActionProgressEvent(oBackupProgressInfo);
            }
            else
            {
                BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
                oBackupProgressInfo.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                oBackupProgressInfo.sFileName = (Path.GetFileName(oBackupProgressInfo.sFullFileName));
                oBackupProgressInfo.enumProgressState = BackupProgressState.Uploaded;
                oBackupProgressInfo.dFileProgressPercentage = 100;
                oBackupProgressInfo.nFilesCount = filesName.Length;
                OnlineHandlerActionProgressEvent.Invoke(oBackupProgressInfo);
            }
        }

        /// <summary>
        /// Decodes previously base64 encoded data.
        /// </summary>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        private string sDecodeFrom64(String encodedData)
        {
           // File names arrive as base64-encoded UTF-8; for example, YS50eHQ= decodes to a.txt.
           // Input that is not valid base64 makes Convert.FromBase64String throw FormatException,
           // which this method does not catch.
           byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
           return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        void oBririRo_UploadComplete(string fileName, bool succeded, LanreNor.DalvoniaErrorCodes errorCode)
        {
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Error code and message are passed through as received.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        private XmlDocument xDocCreateDeDupActionXML()
        {
            XmlDocument xmlActionDoc = null;

            try
            {
                // If this or the following steps throw, the catch logs the error and the method
                // returns null or a header-only document.
                xmlActionDoc = xmlDocBuildActionHeader("CheckDeDuplication", 1, "");

                XmlElement xNodeActionInner = (XmlElement)xmlActionDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xNodeDeDupTempDirDirectory = xmlActionDoc.CreateElement("DeDupTempDirDirectory");
                // InnerText escapes the path as plain text, so characters like & need no CDATA
                // here, unlike the credential fields in the other actions.
                xNodeDeDupTempDirDirectory.InnerText = CoreStaticMembers.oSettings.DeDupTempFolderPath;

                xNodeActionInner.AppendChild(xNodeDeDupTempDirDirectory);

            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("GlobalDeDup --- sCreateDeDupActionXML Exception ::: " + exp.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Error);
            }
            return xmlActionDoc;
        }
	}
}
