/*
 * Lists the files and folders stored for one machine at a given path. GetFilesList normalizes the
 * path, resets the paging state and subscribes to the shared request object's events, then sends a
 * settings document and a ListFiles action document. Each response is parsed into FileInfoItem
 * entries that accumulate in _Files. While the server reports more entries, the request is sent
 * again with the next page index. When a response reports no more entries, eventViewFilesComplete
 * receives the whole list. Parse failures and server error codes go to OnlineHandlerErrorEvent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;
using System.IO;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    public class ListFilesForView :OnlineHandlerBase
    {
        /// <summary>
        /// One parsed File entry. FilePath is the browse path joined with the server's Path
        /// attribute, and modDate stays DateTime.MinValue when the server gives no usable time or
        /// the entry is a folder.
        /// </summary>
        public class FileInfoItem
        {
            public string FilePath = string.Empty;
            public Int64 FileSize = 0;
            public DateTime modDate = DateTime.MinValue;
            // this is a merge of  (Dalvonia.BackupManager.FILE_ATTRIBUTE_FLAGS & Dalvonia.BackupManager.FOLDER_FLAGS) flags
            public Dalvonia.BackupManager.FileFlags.FlagsNumbers fileFlags;
        }

        string _PathToBrowse = String.Empty;
        bool _bIsColdStorage;
        /// <summary>
        /// Page size sent as Limit with every request.
        /// </summary>
        Int64 _Limit = 1000;
        /// <summary>
        /// Zero-based page number sent as Index. GetFilesList resets it to 0, and each response
        /// that reports more entries increments it before the next request is built.
        /// </summary>
        Int64 _Index = 0;
        /// <summary>
        /// Holds entries from every page of the current listing. It is cleared only in
        /// GetFilesList, so later pages append to earlier ones.
        /// </summary>
        List<FileInfoItem> _Files = new List<FileInfoItem>();
        MachineInfo _info;
        public delegate void ListViewFilesComplete(DalvoniaErrorCodes code, String sCurrentPath, List<FileInfoItem> items);
        public event ListViewFilesComplete eventViewFilesComplete;

        Settings thisSettings;
        public void SetSettings(Settings settings)
        {
            this.thisSettings = settings;
        }

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        delegate void SendRequestDel(MachineInfo info);

        /// <summary>
        /// Holds vSendOnlineHandlerRequest so that a page after the first can be requested
        /// asynchronously from inside the response handler.
        /// </summary>
        event SendRequestDel _delSendReq;

        /// <summary>
        /// SetSettings must be called first, otherwise this throws. Two documents are queued in
        /// order: the settings document, then the ListFiles action, which reads _Index and
        /// _PathToBrowse when it is built.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (this.thisSettings == null)
            {
                throw new Exception("Invalid Setttings specified");
            }
            base.oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(this.thisSettings, false, false), 
                xDocCreateListFilesViewsActionXML(oMachineInfo) }, true);
        }

        public void GetFilesList(MachineInfo Info, String sPath, bool bIsColdStorage)
        {
            if (String.IsNullOrEmpty(sPath))
            {
                sPath = String.Empty;
            }
            // Colons are removed and backslashes become forward slashes, so "C:\Users\a" becomes
            // "C/Users/a".
            sPath = sPath.Replace(@":", "");
            sPath = sPath.Replace('\\', '/'); 
            this._PathToBrowse = sPath;

            // The flag is set only when the normalized path begins with one of these roots.
            // "C/Storage/x" begins with "C", so it gives false.
            if (sPath.StartsWith("Cold Storage") || sPath.StartsWith("Storage"))
            {
                this._bIsColdStorage = true;
            }
            else
            {
                this._bIsColdStorage = false;
            }
            this._Files.Clear();
            this._info = Info;
            this._Index = 0;
            // Each handler is removed before it is added, so repeated GetFilesList calls on one
            // instance leave exactly one subscription and each response is handled once.
            oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            this._delSendReq -= new SendRequestDel(this.vSendOnlineHandlerRequest);
            this._delSendReq += new SendRequestDel(this.vSendOnlineHandlerRequest);
            this.vSendOnlineHandlerRequest(Info);
            
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(sMetaActionResult);


                DalvoniaErrorCodes responseCode = (DalvoniaErrorCodes)0;
                XmlNode oResponseCode = xmlResponse.SelectSingleNode(@"/OnlineApi/Response/ErrorCode");
                if (oResponseCode != null)
                {
                    responseCode = (DalvoniaErrorCodes)Convert.ToInt32(oResponseCode.InnerText);
                    if (responseCode != 0)
                    {
                        // Parsing continues after the error is raised, so the complete event may
                        // still fire with this nonzero code.
                        OnlineHandlerErrorEvent(responseCode, "");
                    }
                }

                XmlNode files = xmlResponse.SelectSingleNode(@"/OnlineApi/Response/Message/Files");
                bool thereIsAMore = false;
                // If the Files node or its IsThereMore attribute is missing, this throws and the
                // catch below reports XmlParsingError.
                thereIsAMore = Convert.ToBoolean(files.Attributes.GetNamedItem("IsThereMore").Value);
                XmlNodeList fileList = files.SelectNodes(@"File");
                FileInfoItem finfo;
                string givenPath;
                string combinedPath;
                Int64 timestamp;
                foreach (XmlNode node in fileList)
                {
                    finfo = new FileInfoItem();
                    givenPath = node.Attributes.GetNamedItem("Path").Value;
                    // Path.Combine joins with the platform separator, and both separator kinds are
                    // then turned into the alternate one. On Windows, "C/Users" and "a.txt" give
                    // "C/Users\a.txt", which becomes "C/Users/a.txt".
                    combinedPath = Path.Combine(this._PathToBrowse, givenPath);
                    combinedPath = combinedPath.Replace('/', Path.AltDirectorySeparatorChar);
                    combinedPath = combinedPath.Replace('\\', Path.AltDirectorySeparatorChar);
                    finfo.FilePath = combinedPath;
                    if (String.IsNullOrEmpty(finfo.FilePath))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.COMMUNICATION_INFO);
                        continue;
                    }
                    finfo.FileSize = Convert.ToInt64(node.Attributes.GetNamedItem("Size").Value);
                    try
                    {
                        // M_Date is read as a Windows file time and converted to local time. A
                        // missing, non-numeric or out-of-range value falls back to
                        // DateTime.MinValue, and the entry is still kept.
                        timestamp = Convert.ToInt64(node.Attributes.GetNamedItem("M_Date").Value);
                        if (timestamp > 0)
                        {//*re: a timestamp of 0 means no filetime specified (set by server, not found or folder)
                            finfo.modDate = DateTime.FromFileTime(timestamp);
                        }
                    }
                    catch (Exception)
                    {
                        finfo.modDate = DateTime.MinValue;
                    }
                    // A missing Flag or Size attribute is not caught per entry. It aborts the
                    // whole response through the outer catch.
                    finfo.fileFlags = (Dalvonia.BackupManager.FileFlags.FlagsNumbers)Convert.ToInt64(node.Attributes.GetNamedItem("Flag").Value);
                    if ((finfo.fileFlags & FileFlags.FlagsNumbers.Folder) == FileFlags.FlagsNumbers.Folder)
                    {//*re: drop the old date for folders (server send them anyway at this time)
                        finfo.modDate = DateTime.MinValue;
                    }
                    this._Files.Add(finfo);
                }
                // The pending request is invoked asynchronously with the incremented index, and
                // _Files keeps its entries. The complete event fires once, after the last page,
                // with everything gathered.
                if (thereIsAMore && this._info != null)
                {
                    ++this._Index;
                    this._delSendReq.BeginInvoke(this._info, null, null);
                }
                else 
                {
                    eventViewFilesComplete(responseCode, this._PathToBrowse, this._Files);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged together with the raw response and reported as
                // XmlParsingError. The complete event is not raised for this response.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.EXCEPTION);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.EXCEPTION);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.XmlParsingError, "");
            }
            
        }

        /// <summary>
        /// Builds a MetaFunction action whose ClientXml holds the ListFiles settings. On an
        /// exception the error is logged and the document is returned as far as it was built, or
        /// null if the header failed.
        /// </summary>
        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument doc = null;
            try
            {
                doc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement elemAction = (XmlElement)doc.SelectSingleNode(@"OnlineApi/Action");

                XmlElement elemSettings = doc.CreateElement(@"ClientXml");
                StringBuilder stb = new StringBuilder();
                stb.Append(@"<Root><Settings>");
                stb.Append(@"<Action>ListFiles</Action>");
                stb.Append(@"<AccountEmail>" + sCData(oMachineInfo.AccountEmail) + "</AccountEmail>");
                stb.Append(@"<AccountPassWord>" + sCData(oMachineInfo.AccountPassWord) + "</AccountPassWord>");
                stb.Append(@"<GUID>" + sCData(oMachineInfo.MachineGUID) + @"</GUID>");
                // Index and Limit are numbers, so their text cannot contain "]]>" and they are
                // wrapped in CDATA directly.
                stb.Append("<Index><![CDATA["+ _Index +"]]></Index>");
                stb.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");
                stb.Append(@"<Path>" + sCData(this._PathToBrowse) + @"</Path>");
                // A bool concatenated into the string gives "True" or "False".
                stb.Append(@"<IsForColdStorage>" + this._bIsColdStorage + @"</IsForColdStorage>");
                stb.Append(@"</Settings></Root>");
                elemSettings.InnerXml = stb.ToString();
                elemAction.AppendChild(elemSettings);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.EXCEPTION);
            }
            return doc;
        }

        /// <summary>
        /// Wraps a value's string form in CDATA and splits any "]]&gt;" across two sections. For
        /// example, "a]]&gt;b" becomes "&lt;![CDATA[a]]]]&gt;&lt;![CDATA[&gt;b]]&gt;", which reads
        /// back as "a]]&gt;b". A null value gives an empty section.
        /// </summary>
        private static string sCData(object value)
        {
            string text = Convert.ToString(value) ?? String.Empty;
            return "<![CDATA[" + text.Replace("]]>", "]]]]><![CDATA[>") + "]]>";
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
