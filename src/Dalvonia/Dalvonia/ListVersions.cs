/*
 * Asks an online service for the stored versions of one file and hands them back as a list of
 * RestoreVersionInfo. SetSettings and FilePath must be set before vSendOnlineHandlerRequest runs.
 * That method checks both, attaches OnComplete and OnError to oBririRo, and passes it a settings
 * document followed by an action document. The action document carries the account fields, the
 * machine GUID and a hash of the normalized FilePath. OnComplete parses the response text and
 * raises either ListVersionsComplete or OnlineHandlerErrorEvent.
 */
using System;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class ListVersions : OnlineHandlerBase
    {
        /// <summary>
        /// ListVersionsComplete is raised only with a list of at least one entry, because
        /// OnComplete reports an error when nothing could be parsed.
        /// </summary>
        public delegate void ListVersionsCompleteDelegate(List<RestoreVersionInfo> versions);

        /// <summary>
        /// These backing delegates collect handlers through the explicit add and remove accessors
        /// below, so this class can invoke them directly.
        /// </summary>
        private OnlineHandlerActionProgress _actionProgress;
        private OnlineHandlerActionComplete _actionComplete;
        private OnlineHandlerError _actionError;
        private ListVersionsCompleteDelegate _listComplete;

        /// <summary>
        /// Stays null until SetSettings is called, and vSendOnlineHandlerRequest refuses to send
        /// anything while it is null.
        /// </summary>
        private Settings _thisSettings = null;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent
        {
            add { _actionProgress += value; }
            remove { _actionProgress -= value; }
        }

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent
        {
            add { _actionComplete += value; }
            remove { _actionComplete -= value; }
        }
        public override event OnlineHandlerError OnlineHandlerErrorEvent
        {
            add { _actionError += value; }
            remove { _actionError -= value; }
        }

        public event ListVersionsCompleteDelegate ListVersionsComplete
        {
            add { _listComplete += value; }
            remove { _listComplete -= value; }
        }

        /// <summary>
        /// XDocCreateListMachinesActionXML rewrites this property in place, so after a request it
        /// holds the normalized path rather than the caller's original text.
        /// </summary>
        public string FilePath { get; set; }

        public void SetSettings(Settings settings)
        {
            _thisSettings = settings;
        }

        /// <summary>
        /// Both validation failures log and report ZF_OL_ERROR_INVALID_ARGUMENT with an empty
        /// message, and nothing is sent.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //Check if settings were specified
            if (_thisSettings == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid settings specified");
                OnError(DalvoniaErrorCodes.ZF_OL_ERROR_INVALID_ARGUMENT, "");
                return;
            }
            //Verify file path
            if (string.IsNullOrEmpty(FilePath))
            {
                CoreStaticMembers.ologger.LogError("No file specified to get versions for");
                OnError(DalvoniaErrorCodes.ZF_OL_ERROR_INVALID_ARGUMENT, "");
                return;
            }
            //Set the operation complete event handler
            oBririRo.MetaFunctionCompleteEvent += OnComplete;
            oBririRo.ErrorOccurred += OnError;
            //Start the operation by sending appropriate XML
            oBririRo.vPrepareActions(
                new[]
                {
                    xDocCreateSettingsXMLforOMCall(_thisSettings, false, false),
                    XDocCreateListMachinesActionXML(oMachineInfo)
                }, true
                );

        }

        /// <summary>
        /// If no handler is attached, the error is dropped without any further notice.
        /// </summary>
        private void OnError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (_actionError != null)
            {
                _actionError(errorCode, errorMessage);
            }
        }

        /// <summary>
        /// A missing ErrorCode node counts as success. A missing Versions node, no Version children
        /// or no parsable entries each throw, land in the outer catch and become
        /// ZF_OL_ERROR_INVALID_ARGUMENT.
        /// </summary>
        private void OnComplete(string sMetaActionResult)
        {
            var versions = new List<RestoreVersionInfo>();
            try
            {
                //Try to parse result - this should be same for all OnlineManager calls
                var xDoc = new System.Xml.XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                System.Xml.XmlNode eCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (eCode != null)
                {
                    // Non-numeric ErrorCode text makes Convert throw, which also ends in the outer
                    // catch.
                    DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)Convert.ToInt32(eCode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.ZF_OL_ERROR_OK)
                    {
                        OnError(errorCode, "");
                        return;
                    }
                }

                //Check return XML
                var eMessage = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Versions");
                if (eMessage == null)
                {
                    throw new Exception("No Versions node found in result");
                }
                // The XPath is relative, so it matches only direct Version children of the
                // Versions node.
                var versionNodes = eMessage.SelectNodes("Version");
                if (versionNodes == null || versionNodes.Count == 0)
                {
                    throw new Exception("No Versions returned for the file");
                }
                //Create version objects
                foreach (System.Xml.XmlNode version in versionNodes)
                {
                    if (version.Attributes != null)
                    {
                        // Each element is parsed in its own try block, so a missing attribute or a
                        // non-numeric value skips only that version and the others still load.
                        try
                        {
                            var verInfo = new RestoreVersionInfo();
                            verInfo.FileSize = Convert.ToUInt64(version.Attributes.GetNamedItem("Size").Value);
                            verInfo.VersionNumber = Convert.ToInt32(version.Attributes.GetNamedItem("V_Number").Value);
                            // M_Date is read as a Windows file time, and FromFileTime converts it
                            // to local time. A value of 0 or less leaves ModificationDate at its
                            // default.
                            Int64 modification = Convert.ToInt64(version.Attributes.GetNamedItem("M_Date").Value);
                            if (modification > 0)
                            {
                                verInfo.ModificationDate = DateTime.FromFileTime(modification);
                            }
                            versions.Add(verInfo);
                        }
                        catch (Exception exc)
                        {
                            CoreStaticMembers.ologger.LogException("Could not get version info", exc);
                        }
                    }
                }
                // If every element failed, the whole call is reported as an error rather than
                // returning an empty list.
                if (versions.Count == 0)
                {
                    throw new Exception("Could not populate any version info. Possible XML malformation");
                }
                if (_listComplete != null)
                {
                    _listComplete(versions);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception parsing ListVersions XML", ex);
                OnError(DalvoniaErrorCodes.ZF_OL_ERROR_INVALID_ARGUMENT, "");
            }
        }

        /// <summary>
        /// The result is a header document from xmlDocBuildActionHeader with a ClientXml element
        /// appended under OnlineApi/Action. That element holds Root/Settings with the action name,
        /// account email, password, GUID and FILE_HASH. Values are wrapped in CDATA so characters
        /// like &amp; or &lt; in them do not break parsing.
        /// </summary>
        private System.Xml.XmlDocument XDocCreateListMachinesActionXML(MachineInfo oMachineInfo)
        {
            System.Xml.XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                System.Xml.XmlElement eAction = (System.Xml.XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                System.Xml.XmlElement eClientXml = xDoc.CreateElement("ClientXml");
                System.Text.StringBuilder stb = new System.Text.StringBuilder();

                stb.Append(@"<Root><Settings>");
                stb.Append("<Action>ListFileVersions</Action>");
                stb.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                stb.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                stb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                // Example: "Storage\Docs\a.txt\" becomes "Storage/Docs/a.txt/", then
                // "Storage/Docs/a.txt", then "/Docs/a.txt" and finally "Docs/a.txt".
                FilePath = FilePath.Replace('\\', '/');
                FilePath = FilePath.TrimEnd('/');
                if (FilePath.StartsWith("Cold Storage"))
                {
                    FilePath = FilePath.Substring("Cold Storage".Length);
                    FilePath = FilePath.TrimStart('/');
                }
                else if (FilePath.StartsWith("Storage"))
                {
                    FilePath = FilePath.Substring("Storage".Length);
                    FilePath = FilePath.TrimStart('/');
                }

                // Only the hash of the normalized path is sent, not the path text.
                ulong hashID = HashGenerator.sComputeHashForString(FilePath);
                stb.Append("<FILE_HASH><![CDATA[" + hashID + "]]></FILE_HASH>");

                stb.Append(@"</Settings></Root>");
                // Assigning InnerXml parses the string, so malformed content throws into the catch
                // below.
                eClientXml.InnerXml = stb.ToString();
                // If the header has no OnlineApi/Action node, ClientXml is built but never
                // attached.
                if (eAction != null)
                {
                    eAction.AppendChild(eClientXml);
                }
            }
            catch (Exception exc)
            {
                // After an exception the document is still returned, so it is null if the header
                // failed and may lack ClientXml otherwise.
                CoreStaticMembers.ologger.LogToFile(@"ListMachines --- sCreateListMachinesActionXML Exception ::: " + exc.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
            }

            return xDoc;
        }

        /// <summary>
        /// Every policy node is accepted, whatever it contains.
        /// </summary>
        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            return true;
        }

    }
}
