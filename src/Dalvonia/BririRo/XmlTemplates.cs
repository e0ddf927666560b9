/*
 * Holds composite format strings for the XML messages of an OnlineApi protocol, with numbered
 * placeholders as listed in each summary. Each full message carries a GUID plus a Response element
 * whose type attribute names the event and whose id attribute takes {1}. UploadFileComplete and
 * CheckDeDuplicationFailed are not whole messages but single File elements. Their formatted
 * results are joined and passed as {2} to CompleteHeader or CheckDeDuplicationFailedHeader.
 */
using System;

namespace BririRo
{
    /// <summary>
    /// Most values land inside CDATA sections, so &lt; and &amp; need no escaping there, but a
    /// value containing ]]&gt; would close the section early. Attribute values such as id, Speed,
    /// Count and isVerify sit unescaped inside single quotes, so they must hold no quote or &lt;.
    /// The Message slot {2} in UploadFileComplete is inserted raw and so must already be XML markup
    /// or empty. For example, String.Format(QueueComplete, "g1", 7) yields
    /// &lt;OnlineApi&gt;&lt;GUID&gt;&lt;![CDATA[g1]]&gt;&lt;/GUID&gt;&lt;Response
    /// type='QueueComplete' id='7'&gt;&lt;/Response&gt;&lt;/OnlineApi&gt;.
    /// </summary>
    class XmlTemplates
    {
        /// <summary>
        /// {0} Guid
        /// {1} Id 
        /// {2} Speed 
        /// {3} Count    
        /// {4} isVerify
        /// {5} FilePath
        /// {6} CompletedSize 
        /// {7} TotalSize 
        /// {8} SystemFile
        /// </summary>
        public static string UploadProgress = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='UploadProgress' id='{1}' Speed='{2}' Count='{3}' isVerify='{4}'><File><Path><![CDATA[{5}]]></Path><CompletedSize><![CDATA[{6}]]></CompletedSize><TotalSize><![CDATA[{7}]]></TotalSize><SystemFile><![CDATA[{8}]]></SystemFile></File></Response></OnlineApi>";
    
        /// <summary>
        /// {0} Guid
        /// {1} Id 
        /// {2} ProcessId
        /// </summary>
        public static string StartupInfo = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='StartupInfo' id='{1}'><ProcessId><![CDATA[{2}]]></ProcessId></Response></OnlineApi>";
        
        /// <summary>
        /// {0} Guid
        /// {1} Id
        /// {2} Files
        /// </summary>
        public static string CompleteHeader = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='UploadComplete' id='{1}'>{2}</Response></OnlineApi>";

        /// <summary>
        /// {0} Path
        /// {1} FileGUID
        /// {2} Message
        /// {3} Success
        /// {4} ErrorCode
        /// {5} Flags
        /// {6} SystemFile
        /// {7} FileSize
        /// {8} MDate
        /// {9} CachePath
        /// </summary>
        public static string UploadFileComplete = "<File><Path><![CDATA[{0}]]></Path><FileGUID><![CDATA[{1}]]></FileGUID>{2}<Success><![CDATA[{3}]]></Success><ErrorCode><![CDATA[{4}]]></ErrorCode><Flags><![CDATA[{5}]]></Flags><SystemFile><![CDATA[{6}]]></SystemFile><FileSize><![CDATA[{7}]]></FileSize><MDate><![CDATA[{8}]]></MDate><CachePath><![CDATA[{9}]]></CachePath></File>";

        /// <summary>
        /// {0} Guid
        /// {1} Id
        /// {2} DownloadSpeed
        /// {3} UploadSpeed
        /// </summary>
        public static string SpeedInfo = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='SpeedInfo' id='{1}'><DownloadSpeed><![CDATA[{2}]]></DownloadSpeed><UploadSpeed><![CDATA[{3}]]></UploadSpeed></Response></OnlineApi>";

       
        /// <summary>
        /// {0} Guid
        /// {1} Id
        /// </summary>
        public static string QueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='QueueComplete' id='{1}'></Response></OnlineApi>";
       
        /// <summary>
        /// {0} Path
        /// {1} FileGUID
        /// {2} SourceFolder 
        /// {3} ErrorCode
        /// {4} FileId
        /// </summary>
        public static string CheckDeDuplicationFailed = "<File><Path><![CDATA[{0}]]></Path><FileGUID><![CDATA[{1}]]></FileGUID> <SourceFolder><![CDATA[{2}]]></SourceFolder> <ErrorCode><![CDATA[{3}]]></ErrorCode><FileID><![CDATA[{4}]]></FileID></File>";

        /// <summary>
        /// {0} Guid   
        /// {1} Id                  
        /// {2} Files                   
        /// </summary>
        public static string CheckDeDuplicationFailedHeader = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='CheckDeDuplicationFailed' id='{1}'>{2}</Response></OnlineApi>";
        
        /// <summary>
        /// {0} Guid
        /// {1} Id
        /// </summary>
        public static string CheckDeDupQueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='DedupQueueComplete' id='{1}'></Response></OnlineApi>";

        /// <summary>
        /// {0} Guid
        /// {1} Id        
        /// {2} Success
        /// {3} From Start            
        /// {4} For Update run
        /// </summary>
        public static string RemoteSyncComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='RemoteSyncComplete' id='{1}'><Success><![CDATA[{2}]]></Success><FromStart><![CDATA[{3}]]></FromStart><UpdateRun><![CDATA[{4}]]></UpdateRun></Response></OnlineApi>";

        }
    }
