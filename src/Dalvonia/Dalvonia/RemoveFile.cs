/*
 * Asks the server to remove a list of paths given at construction. vSendOnlineHandlerRequest
 * subscribes to the shared request object's events and queues a settings document built without
 * settings, followed by a RemoveFiles action. The response text and errors are forwarded unchanged
 * to this handler's own events. bCheckStatus reports readiness by the absence of a lock file.
 */
using System;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Xml;
using System.IO;

namespace Dalvonia
{
    class RemoveFile:OnlineHandlerBase
    {
        /// <summary>
        /// The list passed in is stored by reference, not copied. Changes the caller makes before
        /// the request is built appear in the action.
        /// </summary>
        List<string> _lstRemovedFiles;

        public RemoveFile(List<string> lstRemovedFiles)
        {
            this._lstRemovedFiles = lstRemovedFiles;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // These handlers are added on each call and never removed here.
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            base.oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(null, false, false), 
                xDocCreateSkipFileXML(oMachineInfo) }, true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// Returns true only when no file exists at sLockFilePath. An existing lock file gives
        /// false.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            if (!File.Exists(sLockFilePath))
            {
                return true;
            }
          

            return false;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Adds one Path element per entry, with the path held in a Path attribute so that the XML
        /// attribute encoding escapes it. An empty list gives an action element with no children.
        /// </summary>
        private XmlDocument xDocCreateSkipFileXML(MachineInfo oMachineInfo)
        {

            XmlDocument doc = xmlDocBuildActionHeader("RemoveFiles", 4, "");
            XmlElement elemAction = (XmlElement)doc.SelectSingleNode(@"OnlineApi/Action");
            foreach (string path1 in _lstRemovedFiles)
            {
                XmlElement elemPath = doc.CreateElement(@"Path");
                elemAction.AppendChild(elemPath);
                XmlAttribute atrPath = doc.CreateAttribute(@"Path");
                atrPath.Value = path1;
                elemPath.Attributes.Append(atrPath);
            }
            return doc;
        }

    }
}
