/*
 * Builds XML action requests for an online service and queues each one on oBririRo through
 * vPrepareActions, always after a settings document from xDocCreateSettingsXMLforOMCall. Rename
 * sends old/new path pairs. Delete first writes purge files under the configured purge folder path
 * in batches of 100, then queues a "Purge" action that names that path. SendMachineStatistics
 * queues a MetaFunction action carrying the account and machine identity. Results and errors
 * arrive as oBririRo events, and each handler forwards them to its own events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using JalteTra;
using LanreNor;using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Rename class
    /// </summary>
    class Rename : OnlineHandlerBase
    {
        /// <summary>
        /// Keeps handlers from being attached twice when the same instance sends more than one
        /// request.
        /// </summary>
        bool bEventsSubscribed = false;
        /// <summary>
        /// The caller's list object itself is kept, so changes made to it before a request appear
        /// in that request's XML.
        /// </summary>
        List<BackupManager.RenamedPath> _lstRenamedFiles;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;

        public Rename(List<BackupManager.RenamedPath> lstRenamedFile)
        {
            this._lstRenamedFiles = lstRenamedFile;

        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (this.bEventsSubscribed == false)
            {
                ((SharedEvents)this.oBririRo).RenameFilesComplete += new SharedEvents.RenameFilesCompleteDelegate(oBririRo_RenameFilesComplete);
                this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                bEventsSubscribed = true;
            }

            // The settings document comes first and the Rename action second, in the order they
            // are queued.
            this.oBririRo.vPrepareActions(new XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(null, false, false), this.xdocGenerateRenameGSXML() }, true);

        }


        void oBririRo_RenameFilesComplete(Dictionary<string, bool> filesStates)
        {
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // A subscriber must be attached before an error arrives, since raising an event with
            // no subscribers throws NullReferenceException.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private XmlDocument xdocGenerateRenameGSXML()
        {
            string onlinePurgeFolderPath = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

            // Each renamed item becomes a Path element under the OnlineApi/Action node of this
            // header.
            XmlDocument xeActionHeader = this.xmlDocBuildActionHeader("Rename", 4, "");
            XmlElement xeActionAppender = (XmlElement)xeActionHeader.SelectSingleNode("OnlineApi/Action");
            XmlElement xeGSPath;

            foreach (BackupManager.RenamedPath renameItem in _lstRenamedFiles)
            {
                xeGSPath = xeActionHeader.CreateElement("Path");
                xeActionAppender.AppendChild(xeGSPath);

                XmlAttribute xaNewFileName, xaOldFileName;
                
                xaNewFileName = xeActionHeader.CreateAttribute("NewName");
                xaNewFileName.Value = renameItem.sNewFilePath;
                xeGSPath.Attributes.Append(xaNewFileName);
                
                xaOldFileName = xeActionHeader.CreateAttribute("OldName");
                xaOldFileName.Value = renameItem.sOldFilePath;
                // Putting OldName right after NewName gives each element the form Path NewName="…"
                // OldName="…".
                xeGSPath.Attributes.InsertAfter(xaOldFileName, xaNewFileName);

            }

            // InnerText holds only text content, and attribute values are not part of it, so the
            // path pairs do not appear in this log line.
            CoreStaticMembers.ologger.LogToFile("Rename request: " + xeActionHeader.InnerText);

            return xeActionHeader;
        }
        
    }

    class Delete : OnlineHandlerBase
    {
        /// <summary>
        /// Ensures the completion and error handlers are attached only once per instance.
        /// </summary>
        bool bEventsSubscribed = false;
        List<Dalvonia.Versioning.DeletedFile> _lstDeletedFiles;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;

        

        public Delete(List<Dalvonia.Versioning.DeletedFile> lstDeletedFile)
        {
            this._lstDeletedFiles = lstDeletedFile;

        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (this.bEventsSubscribed == false)
            {
                ((SharedEvents)this.oBririRo).DeleteFilesComplete += new SharedEvents.DeleteFilesCompleteDelegate(oBririRo_DeleteFilesComplete);
                this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                bEventsSubscribed = true;
            }

            // The purge files must be on disk before the Purge action that points at their
            // location is queued.
            vGeneratePurgeGSXMLz();
            this.oBririRo.vPrepareActions(new XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(null, false, false), this.xDocCreateDeleteActionXML() }, true);
            
        }


        void oBririRo_DeleteFilesComplete(Dictionary<string, bool> filesStates)
        {
            // BeginInvoke runs the subscriber on a thread-pool thread, so this callback returns
            // without waiting for it.
            OnlineHandleDeleteFilesCompleteEvent.BeginInvoke(filesStates, null, null);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }


        private XmlDocument xDocCreateDeleteActionXML()
        {
            // Stays null if building the header throws; if a later step throws, the document is
            // returned without its PurgeFilesDirectory element. Either way the exception is only
            // logged.
            XmlDocument xdocActionDoc = null;
            try
            {
                xdocActionDoc = this.xmlDocBuildActionHeader("Purge", 1, "");
                XmlElement xeActionAppender = (XmlElement)xdocActionDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement xePurgeXMLPath = xdocActionDoc.CreateElement("PurgeFilesDirectory");
                // The server is given the same configured path the purge files were saved under.
                xePurgeXMLPath.InnerText = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

                xeActionAppender.AppendChild(xePurgeXMLPath);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Upload --- xDocCreateDeleteActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.R);
            }
            return xdocActionDoc;

        }

        /// <summary>
        /// Genetes purge file on client side
        /// </summary>
        private void vGeneratePurgeGSXML(List<Dalvonia.Versioning.DeletedFile> lstDeletedFiles)
        {
            string onlinePurgeFolderPath = CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

            // Each deleted file becomes a Path element whose text is its path hash, with its
            // attributes added below.
            XmlDocument xeActionHeader = this.xmlDocBuildActionHeader("delete", 4, "");
            XmlElement xeActionAppender = (XmlElement)xeActionHeader.SelectSingleNode("OnlineApi/Action");

            foreach (Dalvonia.Versioning.DeletedFile deletedFileItem in lstDeletedFiles)
            {
                string pathHash = deletedFileItem.sPathHash;
                XmlElement xeGSPath = xeActionHeader.CreateElement("Path");
                xeGSPath.InnerText = pathHash;

                xeActionAppender.AppendChild(xeGSPath);

                XmlAttribute xaAttrDirToo, xaAttrFileHash, xaAttrFileCost, xaUncompressedSize, xaCompressedSize;

                xaAttrDirToo = xeActionHeader.CreateAttribute("recursive");
                // bool.ToString gives "False", so every entry is sent as non-recursive.
                xaAttrDirToo.Value = false.ToString();
                xeGSPath.Attributes.Append(xaAttrDirToo);

                xaAttrFileHash = xeActionHeader.CreateAttribute("FileHash");
                xaAttrFileHash.Value = deletedFileItem.sFileHash;
                // The InsertAfter chain fixes the attribute order: recursive, FileHash, FileCost,
                // UncompressedSize, CompressedSize.
                xeGSPath.Attributes.InsertAfter(xaAttrFileHash, xaAttrDirToo);

                xaAttrFileCost = xeActionHeader.CreateAttribute("FileCost");
                xaAttrFileCost.Value = deletedFileItem.lFileCost.ToString();
                xeGSPath.Attributes.InsertAfter(xaAttrFileCost, xaAttrFileHash);

                xaUncompressedSize = xeActionHeader.CreateAttribute("UncompressedSize");
                xaUncompressedSize.Value = deletedFileItem.lUnCompressedSize.ToString();
                xeGSPath.Attributes.InsertAfter(xaUncompressedSize, xaAttrFileCost);

                xaCompressedSize = xeActionHeader.CreateAttribute("CompressedSize");
                xaCompressedSize.Value = deletedFileItem.lCompressedSize.ToString();
                xeGSPath.Attributes.InsertAfter(xaCompressedSize, xaUncompressedSize);
            }
            // The name is built by plain concatenation, not Path.Combine, so a setting of C:\Purge
            // yields C:\Purge_<guid>.PurgeGSXMl. A fresh GUID per call keeps the batch files from
            // overwriting each other.
            Settings.SaveXml(xeActionHeader, onlinePurgeFolderPath + "_" + Guid.NewGuid().ToString() + ".PurgeGSXMl");
        }
        /// <summary>
        /// Handles creating of purge gs xml in 100 parts to solve some online problems.....
        /// </summary>
        private void vGeneratePurgeGSXMLz()
        {
            const int iNumberOfFilesInOneSplit = 100;
            // Lists shorter than 100 go out as a single file, and an empty list still writes one
            // file with no Path elements. A list of exactly 100 takes the batch path below.
            if (iNumberOfFilesInOneSplit > _lstDeletedFiles.Count)
            {
                vGeneratePurgeGSXML(_lstDeletedFiles);
                return;
            }

            // With 250 files: iRound is 2, giving batches 0–99 and 100–199, and the 50 files left
            // over trigger the remainder step.
            int iRound = _lstDeletedFiles.Count / iNumberOfFilesInOneSplit;
            bool bCheckIfRemain = _lstDeletedFiles.Count % iNumberOfFilesInOneSplit == 0 ? false : true;

            // i is declared outside the loop because the remainder step uses its final value,
            // iRound, to find where the leftover files start.
            int i = 0;
            for (i = 0; i < iRound; i++)
            {
                List<Dalvonia.Versioning.DeletedFile> lstTempSplit = new List<Dalvonia.Versioning.DeletedFile>();
                for (int j = 0; j < iNumberOfFilesInOneSplit; j++)
                {
                    lstTempSplit.Add(_lstDeletedFiles[j + i * iNumberOfFilesInOneSplit]);
                }
                this.vGeneratePurgeGSXML(lstTempSplit);
            }

            if (bCheckIfRemain)
            {
                List<Dalvonia.Versioning.DeletedFile> lstRemainParts = new List<Dalvonia.Versioning.DeletedFile>();
                for (int i3 = 0; i3 < _lstDeletedFiles.Count % iNumberOfFilesInOneSplit; i3++)
                {
                    // With 250 files, i ends at 2, so the leftover batch reads indexes 200 through
                    // 249.
                    lstRemainParts.Add(_lstDeletedFiles[iNumberOfFilesInOneSplit * i + i3]);
                }

                this.vGeneratePurgeGSXML(lstRemainParts);
            }

        }

    }

    class SendMachineStatistics : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Handlers are attached on every call, since this class has no subscription flag.
            this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            this.oBririRo.vPrepareActions(new XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(null, false, false),
                this.xdocCreateSendMachineStatisticsActionXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The raw result string from the MetaFunction call is passed through unchanged.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        private XmlDocument xdocCreateSendMachineStatisticsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdocActionDoc = null;
            try
            {
                string sRandomGuid = Guid.NewGuid().ToString();
                xdocActionDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xeActionAppender = (XmlElement)xdocActionDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xeClientXml = xdocActionDoc.CreateElement("ClientXml");

                StringBuilder sb = new StringBuilder();
                // The client XML is built as a string and parsed below through InnerXml. The CDATA
                // sections let characters such as < and & appear in the email, password and GUID
                // without escaping.
                sb.Append("<Root><Settings>");

                sb.Append("<Action>SendMachineStatistics</Action>");
                sb.Append("<Username><![CDATA[" + oMachineInfo.AccountEmail + "]]></Username>");
                sb.Append("<Password><![CDATA[" + oMachineInfo.AccountPassWord + "]]></Password>");
                sb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sb.Append("<EnableStreaming>1</EnableStreaming>");
                sb.Append("<CustomEnc>0</CustomEnc>");
                
                
                sb.Append("</Settings></Root>");
                // A value containing "]]>" would end its CDATA section early and make this parse
                // throw. The catch then returns the document without a ClientXml element.
                xeClientXml.InnerXml = sb.ToString();

                xeActionAppender.AppendChild(xeClientXml);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Getolicy --- sCreateSendMachineStatisticsActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.R);
            }
            // Returns null if the header itself could not be built.
            return xdocActionDoc;

        }
    }
}
