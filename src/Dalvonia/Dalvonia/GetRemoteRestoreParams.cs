/*
 * Requests the parameters of a pending remote restore from the online API and turns the reply into
 * a marker file saved through Settings.SaveSecureFile. vSendOnlineHandlerRequest subscribes to
 * oBririRo's completion and error events and then queues two request documents. When the meta
 * function completes, oBririRo_MetaFunctionCompleteEvent checks the response XML and parses it
 * into a private RemoteRestoreInfo. Missing required nodes raise RemoteRestoreError, and missing
 * optional nodes fall back to defaults. The filled object is written by CreateRemoteRestoreMarker,
 * and only after that does RemoteRestoreComplete fire; transport errors go to
 * OnlineHandlerErrorEvent instead.
 */
namespace Dalvonia
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;

    using Dalvonia;
    using Dalvonia.CommonTypes;

    using static RestoreOptions;

    #endregion

    /**
    *
    * Contains all parameteres required to request a remote restore session
    *
    **/
    public class GetRemoteRestoreParams : OnlineHandlerBase
    {
        /// <summary>
        /// These three base-class events are overridden here, but only OnlineHandlerErrorEvent is
        /// raised in this class, from oBririRo_ErrorOccurred; progress and completion are reported
        /// through RemoteRestoreComplete and RemoteRestoreError instead.
        /// </summary>
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Carries no data: the parsed parameters leave this class only through the marker file
        /// written just before the event is raised.
        /// </summary>
        public delegate void RemoteRestoreCompleteDelegate();

        public event RemoteRestoreCompleteDelegate RemoteRestoreComplete;

        /// <summary>
        /// Raised for a rejected or unparseable response, with either the server's non-zero
        /// ErrorCode or ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS.
        /// </summary>
        public delegate void RemoteRestoreErrorDelegate(LanreNor.DalvoniaErrorCodes code);

        public event RemoteRestoreErrorDelegate RemoteRestoreError;

        /// <summary>
        /// Starts as the shared instance and can be replaced by SetSettings; it is only used to
        /// build the settings document sent by vSendOnlineHandlerRequest.
        /// </summary>
        private Settings _Settings = Settings.GetInstance();

        public string sGetUserInfoXMLPath { get; set; }

        /// <summary>
        /// One entry to restore, copied from the Path and IsFolder attributes of a response Item
        /// element.
        /// </summary>
        private class RemoteFileInfo
        {
            public string Path;
            public bool IsFolder;

            public RemoteFileInfo()
            {
                Path = string.Empty;
                IsFolder = false;
            }
        }

        /// <summary>
        /// Collects every value parsed from the response; when an optional node is absent, the
        /// constructor's defaults are what reach the marker.
        /// </summary>
        private class RemoteRestoreInfo
        {
            /// <summary>
            /// Folder locations read from the MachineInfo/Paths attributes; as a struct its string
            /// fields start null, and any field not reached during parsing stays null.
            /// </summary>
            public struct MachinePaths
            {
                public string Desktop;
                public string Documents;
                public string Music;
                public string Pictures;
                public string Videos;
                // new values
                public string Windows;
                public string ProgramData;
                public string ProgramFiles64;
                public string ProgramFiles86;
            }

            /// <summary>
            /// Never empty once the marker is written, because the parser rejects a response that
            /// yields no usable Item.
            /// </summary>
            public List<RemoteFileInfo> PathsToRestore;

            public RestoreLocation RestoreLocationType;
            public ReplaceOptions ReplaceOption;
            public MachinePaths PredefinedMachinePaths;

            public string AlternativePath;

            public string MachineGUID;
            public string EncryptionPassword;
            public string ParentPath;

            /// <summary>
            /// -1 together with VersionRestore false means that no specific file version was
            /// requested.
            /// </summary>
            public int FileVersion;
            public int MachineFlags;

            public bool VersionRestore;
            public bool MultiThreadedDownload;
            public bool RangeRestore;
            public bool IsRestoreDeletedFiles;

            /// <summary>
            /// DateTime.MinValue marks an unset bound; the marker writes such a bound as -1.
            /// </summary>
            public DateTime RangeStart;
            public DateTime RangeEnd;

            public RemoteRestoreInfo()
            {
                PathsToRestore = new List<RemoteFileInfo>();

                RestoreLocationType = RestoreLocation.RL_ORIGINAL;
                ReplaceOption = ReplaceOptions.RO_DONT_REPLACE;

                AlternativePath = ParentPath = MachineGUID = string.Empty;

                FileVersion = -1;
                MachineFlags = 0;

                VersionRestore = MultiThreadedDownload = RangeRestore = IsRestoreDeletedFiles = false;

                RangeStart = RangeEnd = DateTime.MinValue;

                PredefinedMachinePaths = new MachinePaths();
            }
        }

        /// <summary>
        /// Affects only the request built in vSendOnlineHandlerRequest; CreateRemoteRestoreMarker
        /// reads Settings.GetInstance() itself.
        /// </summary>
        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }

        /**
         * after calling this we call oBririRo.vPrepareActions
         * 
         * the 2nd parameter of vPrepareAction should be true!
         * so that it could be get from OnlineApi/Response
         */
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Both handlers are attached before vPrepareActions runs, so a completion or error
            // raised while it runs is still handled.
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            
            // Two documents are sent in this order: the settings document built from _Settings
            // with both flags false, then the RemoteRestore action that carries the account
            // credentials and machine GUID.
            oBririRo.vPrepareActions(
                new XmlDocument[]
                {
                    xDocCreateSettingsXMLforOMCall(_Settings, false, false),
                    xDocCreateGetUserInfoActionXML(oMachineInfo)
                },
                true); // this MUST be TRUE
        }

        /// <summary>
        /// Passes transport-level errors unchanged to the base-class error event; problems with the
        /// response content go to RemoteRestoreError instead.
        /// </summary>
        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Validates the response in a fixed order and returns at the first fatal problem. Required
        /// are a zero or absent ErrorCode, MachineInfo with a non-empty GUID, Items with at least
        /// one usable path, RestoreLocation, ReplaceOption, and AlternativePath when the location
        /// is alternative. Any other node that is missing or malformed is logged and defaulted.
        /// Every exception that escapes the inner handlers ends in the outer catch as
        /// ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sMetaActionResult);

                // A response without an ErrorCode node counts as success; non-numeric text makes
                // Convert.ToInt32 throw into the outer catch.
                XmlNode errorCode = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorCode != null)
                {
                    LanreNor.DalvoniaErrorCodes code = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(errorCode.InnerText);
                    if (code != LanreNor.DalvoniaErrorCodes.ERR_NONE)
                    {
                        this.RemoteRestoreError(code);
                        return;
                    }
                }

                // The GUID check below would also fail without this node; checking it separately
                // gives a distinct log message.
                XmlNode machineInfo = doc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo");
                if (machineInfo == null)
                {
                    CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo node is missing");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                // An empty GUID is rejected the same way as a missing one, because the marker
                // needs it to identify the machine.
                XmlNode machineGUID = doc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/GUID");
                if (machineGUID == null || string.IsNullOrEmpty(machineGUID.InnerText))
                {
                    CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo GUID node is missing");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                RemoteRestoreInfo remoteInfo = new RemoteRestoreInfo();
                remoteInfo.MachineGUID = machineGUID.InnerText;

                // Optional; when absent, EncryptionPassword keeps the value the constructor gave
                // it, which is none.
                XmlNode encPasswd = doc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/EncryptionPassword");
                if (encPasswd != null)
                {
                    remoteInfo.EncryptionPassword = encPasswd.InnerText;
                }
                
                // A non-numeric Flags value is logged and MachineFlags stays 0; the restore still
                // goes ahead.
                XmlNode flags = doc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/Flags");
                if (flags != null)
                {
                    try
                    {
                        remoteInfo.MachineFlags = Convert.ToInt32(flags.InnerText);
                    }
                    catch (Exception flagsGetEx)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing machine flags", flagsGetEx);
                    }
                }

                // Machine paths are optional: failures are logged and never reported as errors.
                // GetNamedItem returns null for a missing attribute, so .Value throws there.
                // Fields assigned before that point keep their values and the rest stay null. For
                // example, with no Windows attribute, Desktop through Videos are set while
                // Windows, ProgramData and both ProgramFiles fields remain null.
                XmlNode machinePaths = doc.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/Paths");
                try
                {
                    if (machinePaths != null)
                    {
                        if (machinePaths.Attributes != null)
                        {
                            remoteInfo.PredefinedMachinePaths.Desktop = machinePaths.Attributes.GetNamedItem("Desktop").Value;
                            remoteInfo.PredefinedMachinePaths.Documents = machinePaths.Attributes.GetNamedItem("Documents").Value;
                            remoteInfo.PredefinedMachinePaths.Music = machinePaths.Attributes.GetNamedItem("Music").Value;
                            remoteInfo.PredefinedMachinePaths.Pictures = machinePaths.Attributes.GetNamedItem("Pictures").Value;
                            remoteInfo.PredefinedMachinePaths.Videos = machinePaths.Attributes.GetNamedItem("Videos").Value;
                            remoteInfo.PredefinedMachinePaths.Windows = machinePaths.Attributes.GetNamedItem("Windows").Value;
                            remoteInfo.PredefinedMachinePaths.ProgramData = machinePaths.Attributes.GetNamedItem("ProgramData").Value;
                            // The response names these attributes ProgramFilesx64 and
                            // ProgramFilesx86, which differ from the names written to the marker.
                            remoteInfo.PredefinedMachinePaths.ProgramFiles64 = machinePaths.Attributes.GetNamedItem("ProgramFilesx64").Value;
                            remoteInfo.PredefinedMachinePaths.ProgramFiles86 = machinePaths.Attributes.GetNamedItem("ProgramFilesx86").Value;
                        }
                        else
                        {
                            throw new Exception("Invalid or no machine paths specified");
                        }
                    }
                    else
                    {
                        throw new Exception("Invalid or no machine paths specified");
                    }
                }
                catch (Exception getMachPathsEx)
                {
                    CoreStaticMembers.ologger.LogException("Failed parsing machine paths: " + getMachPathsEx.Message, getMachPathsEx);
                }

                // Items is required; without it there is nothing to restore.
                XmlNode items = doc.SelectSingleNode("/OnlineApi/Response/Message/root/Items");
                if (items == null)
                {
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - Items node is missing");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                XmlNodeList itemList = items.SelectNodes("Item");
                if (itemList == null)
                {
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - No Item node in response");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                // Each Item is parsed in its own try block, so one bad Item does not reject the
                // others. A missing Path or IsFolder attribute throws and skips that Item. So does
                // an IsFolder text that Convert.ToBoolean cannot read, since it accepts only
                // "True" or "False" in any letter case.
                foreach (XmlNode item in itemList)
                {
                    try
                    {
                        if (item.Attributes != null)
                        {
                            string path = item.Attributes.GetNamedItem("Path").Value;
                            bool isFolder = Convert.ToBoolean(item.Attributes.GetNamedItem("IsFolder").Value);

                            // An Item with an empty Path is dropped without a log entry.
                            if (!string.IsNullOrEmpty(path))
                            {
                                RemoteFileInfo info = new RemoteFileInfo() { Path = path, IsFolder = isFolder };
                                remoteInfo.PathsToRestore.Add(info);
                            }
                        }
                    }
                    catch (Exception itemAppendEx)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing node information", itemAppendEx);
                    }
                }

                // This catches both an Items node with no Item children and one whose every Item
                // was skipped above.
                if (remoteInfo.PathsToRestore.Count == 0)
                {
                    CoreStaticMembers.ologger.LogError("No paths specified for restore");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                // Optional; an empty ParentPath is what the log message below describes as a root
                // selection.
                XmlNode parentPath = doc.SelectSingleNode("/OnlineApi/Response/Message/root/ParentPath");
                if (parentPath != null)
                {
                    remoteInfo.ParentPath = parentPath.InnerText;
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("No parent path tag found in XML, assuming root selection");
                    remoteInfo.ParentPath = string.Empty;
                }

                // Required; its absence rejects the whole request.
                XmlNode restoreLocation = doc.SelectSingleNode("/OnlineApi/Response/Message/root/RestoreLocation");
                if (restoreLocation == null)
                {
                    CoreStaticMembers.ologger.LogError("Location type not specified");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                try
                {
                    // The integer is cast without checking that it names a defined RestoreLocation
                    // member; only non-numeric text fails here.
                    remoteInfo.RestoreLocationType = (RestoreLocation)Convert.ToInt32(restoreLocation.InnerText);
                }
                catch (Exception locEx)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no location type specified", locEx);
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                // AlternativePath is required only for RL_ALTERNATIVE. For any other location
                // type, a present node is still stored, and the empty default is kept otherwise.
                XmlNode alternativePath = doc.SelectSingleNode("/OnlineApi/Response/Message/root/AlternativePath");
                if ( (alternativePath == null || string.IsNullOrEmpty(alternativePath.InnerText))
                    && remoteInfo.RestoreLocationType == RestoreLocation.RL_ALTERNATIVE)
                {
                    CoreStaticMembers.ologger.LogException("No alternative location specified");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }
                else
                {
                    if (alternativePath != null)
                    {
                        remoteInfo.AlternativePath = alternativePath.InnerText;
                    }
                }

                // Required like RestoreLocation; the parsed value is cast the same unchecked way.
                XmlNode replaceOption = doc.SelectSingleNode("/OnlineApi/Response/Message/root/ReplaceOption");
                if (replaceOption == null)
                {
                    CoreStaticMembers.ologger.LogException("No file replacement option specified");
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                try
                {
                    remoteInfo.ReplaceOption = (ReplaceOptions)Convert.ToInt32(replaceOption.InnerText);
                }
                catch (Exception locEx)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no file replace option specified", locEx);
                    this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
                    return;
                }

                // A numeric FileVersion switches on version restore. A malformed one falls back to
                // -1 with VersionRestore false instead of failing the request.
                XmlNode fileVersion = doc.SelectSingleNode("/OnlineApi/Response/Message/root/FileVersion");
                if (fileVersion != null)
                {
                    try
                    {
                        remoteInfo.FileVersion = Convert.ToInt32(fileVersion.InnerText);
                        remoteInfo.VersionRestore = true;
                    }
                    catch (Exception versionParseEx)
                    {
                        CoreStaticMembers.ologger.LogException("Could not parse version information, will revert to latest version", versionParseEx);
                        remoteInfo.FileVersion = -1;
                        remoteInfo.VersionRestore = false;
                    }
                }
                else
                {
                    remoteInfo.FileVersion = -1;
                    remoteInfo.VersionRestore = false;
                }

                // A missing or unreadable value means single-threaded download; neither case
                // rejects the request.
                XmlNode multiThreadOption = doc.SelectSingleNode("/OnlineApi/Response/Message/root/MultiThreadedRestore");
                if (multiThreadOption == null)
                {
                    CoreStaticMembers.ologger.LogError("No multi-thread option specified, reverting to single thread");
                    remoteInfo.MultiThreadedDownload = false;
                }
                else
                {
                    try
                    {
                        remoteInfo.MultiThreadedDownload = Convert.ToBoolean(multiThreadOption.InnerText);
                    }
                    catch (Exception multiThreadParseEx)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing multi thread options value. Reverting to single threaded download", multiThreadParseEx);
                        remoteInfo.MultiThreadedDownload = false;
                    }
                }

                // The response's IsShowDeleted node sets IsRestoreDeletedFiles; unreadable text
                // silently becomes false, and a missing node keeps the default false.
                XmlNode restoreDeleted = doc.SelectSingleNode("/OnlineApi/Response/Message/root/IsShowDeleted");
                if (restoreDeleted != null)
                {
                    try
                    {
                        remoteInfo.IsRestoreDeletedFiles = Convert.ToBoolean(restoreDeleted.InnerText);
                    }
                    catch (Exception)
                    {
                        remoteInfo.IsRestoreDeletedFiles = false;
                    }
                }

                // Stays true unless the IsRangeRestore node is missing. Its Convert.ToBoolean, and
                // the Convert.ToInt64 calls on the bounds, have no local catch, so bad text there
                // rejects the request through the outer catch.
                bool rangeParamFound = true;
                XmlNode rangeOption = doc.SelectSingleNode("/OnlineApi/Response/Message/root/IsRangeRestore");
                if (rangeOption != null)
                {
                    remoteInfo.RangeRestore = Convert.ToBoolean(rangeOption.InnerText);
                    if (remoteInfo.RangeRestore)
                    {
                        XmlNode rangeStart = doc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeStart");
                        if (rangeStart != null)
                        {
                            // The bound is a Windows file time: a count of 100-nanosecond
                            // intervals since 1601-01-01 UTC.
                            long fileTime = Convert.ToInt64(rangeStart.InnerText);

                            // Zero or a negative value means an unset bound. For example,
                            // RangeStart 0 with a positive RangeEnd keeps the range restore, with
                            // an open start.
                            if (fileTime > 0)
                            {                           
                                remoteInfo.RangeStart = DateTime.FromFileTimeUtc(fileTime);
                            }
                            else
                            {
                                remoteInfo.RangeStart = DateTime.MinValue;
                            }
                        }

                        XmlNode rangeEnd = doc.SelectSingleNode("/OnlineApi/Response/Message/root/RangeEnd");
                        if (rangeEnd != null)
                        {
                            long fileTime = Convert.ToInt64(rangeEnd.InnerText);

                            if (fileTime > 0)
                            {
                                remoteInfo.RangeEnd = DateTime.FromFileTimeUtc(fileTime);
                            }
                            else
                            {
                                remoteInfo.RangeEnd = DateTime.MinValue;
                            }
                        }

                        // A range restore with neither bound set falls back to a normal restore
                        // rather than failing.
                        if (remoteInfo.RangeStart == DateTime.MinValue && remoteInfo.RangeEnd == DateTime.MinValue)
                        {
                            CoreStaticMembers.ologger.LogError("No start or end date is specified for date range restore. Reverting to normal restore");
                            remoteInfo.RangeRestore = false;
                        }
                    }
                    else
                    {
                        // An explicit false clears any bounds, so the marker writes -1 for both.
                        remoteInfo.RangeStart = remoteInfo.RangeEnd = DateTime.MinValue;
                    }
                }
                else
                {
                    rangeParamFound = false;
                }

                // Runs only when the IsRangeRestore tag itself is missing, and gives the same
                // result as an explicit false.
                if (!rangeParamFound)
                {
                    CoreStaticMembers.ologger.LogError("No range restore option tag was found in response. Assuming a full range restore");
                    remoteInfo.RangeRestore = false;
                    remoteInfo.RangeStart = DateTime.MinValue;
                    remoteInfo.RangeEnd = DateTime.MinValue;
                }

                // The marker is written before RemoteRestoreComplete is raised, so listeners are
                // notified only after the file is saved. An exception while writing it is caught
                // below and reported as RemoteRestoreError.
                CreateRemoteRestoreMarker(remoteInfo);

                RemoteRestoreComplete();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing remote restore response", ex);
                this.RemoteRestoreError(LanreNor.DalvoniaErrorCodes.ERR_ONLINE_API_REMOTE_RESTORE_INVALID_PARAMS);
            }
        }

        /// <summary>
        /// Creates an XML file which marks the app in remote restore mode
        /// </summary>
        private void CreateRemoteRestoreMarker(RemoteRestoreInfo remoteInfo)
        {
            // Uses the shared instance, not _Settings, for both the file path and the key passed
            // to SaveSecureFile.
            Settings settings = Settings.GetInstance();

            // Removing any earlier marker first means that if building or saving below throws, no
            // older marker is left behind.
            if (System.IO.File.Exists(settings._DalvoniaPaths.RemoteRestoreInfoPath))
            {
                System.IO.File.Delete(settings._DalvoniaPaths.RemoteRestoreInfoPath);
            }

            XmlDocument doc = new XmlDocument();

            // Several marker element names differ from the response nodes they come from: PW,
            // LocationType, ReplaceType, AlternativeLocation, MultiThread, RestoreDeleted and
            // RangeRestore. Code that reads the marker must use these names.
            XmlNode restoreInfo = doc.CreateElement("RemoteRestore");

            XmlElement machineGUID = doc.CreateElement("GUID");
            machineGUID.InnerText = remoteInfo.MachineGUID;
            restoreInfo.AppendChild(machineGUID);

            XmlElement encPW = doc.CreateElement("PW");
            encPW.InnerText = remoteInfo.EncryptionPassword;
            restoreInfo.AppendChild(encPW);

            XmlElement flags = doc.CreateElement("Flags");
            flags.InnerText = remoteInfo.MachineFlags.ToString();
            restoreInfo.AppendChild(flags);

            XmlElement locationType = doc.CreateElement("LocationType");
            // Enums are stored as their integer values, the same form in which they arrived in the
            // response.
            locationType.InnerText = ((int)remoteInfo.RestoreLocationType).ToString();
            restoreInfo.AppendChild(locationType);

            XmlElement parentPath = doc.CreateElement("ParentPath");
            parentPath.InnerText = remoteInfo.ParentPath;
            restoreInfo.AppendChild(parentPath);

            XmlElement replaceOption = doc.CreateElement("ReplaceType");
            replaceOption.InnerText = ((int)remoteInfo.ReplaceOption).ToString();
            restoreInfo.AppendChild(replaceOption);

            XmlElement altPath = doc.CreateElement("AlternativeLocation");
            altPath.InnerText = remoteInfo.AlternativePath;
            restoreInfo.AppendChild(altPath);

            XmlElement versionRestore = doc.CreateElement("VersionRestore");
            // bool.ToString writes "True" or "False", which Convert.ToBoolean reads back when the
            // marker is loaded.
            versionRestore.InnerText = remoteInfo.VersionRestore.ToString();
            restoreInfo.AppendChild(versionRestore);

            XmlElement version = doc.CreateElement("FileVersion");
            version.InnerText = remoteInfo.FileVersion.ToString();
            restoreInfo.AppendChild(version);

            XmlElement multiThread = doc.CreateElement("MultiThread");
            multiThread.InnerText = remoteInfo.MultiThreadedDownload.ToString();
            restoreInfo.AppendChild(multiThread);

            XmlElement restoreDeleted = doc.CreateElement("RestoreDeleted");
            restoreDeleted.InnerText = remoteInfo.IsRestoreDeletedFiles.ToString();
            restoreInfo.AppendChild(restoreDeleted);

            XmlElement restoreRange = doc.CreateElement("RangeRestore");
            restoreRange.InnerText = remoteInfo.RangeRestore.ToString();
            restoreInfo.AppendChild(restoreRange);

            // A bound set from DateTime.FromFileTimeUtc(f) has Kind Utc, so ToFileTime returns the
            // same f. An unset bound (MinValue) is written as -1.
            XmlElement rangeStart = doc.CreateElement("RangeStart");
            rangeStart.InnerText = remoteInfo.RangeStart > DateTime.MinValue ?
                remoteInfo.RangeStart.ToFileTime().ToString() : "-1";
            restoreInfo.AppendChild(rangeStart);

            XmlElement rangeEnd = doc.CreateElement("RangeEnd");
            rangeEnd.InnerText = remoteInfo.RangeEnd > DateTime.MinValue ?
                remoteInfo.RangeEnd.ToFileTime().ToString() : "-1";
            restoreInfo.AppendChild(rangeEnd);

            // Stored as attributes of a single element, like the response's Paths node, even where
            // a field is null.
            XmlElement machinePaths = doc.CreateElement("MachinePaths");
            // insert attributes
            XmlAttribute desktop = doc.CreateAttribute("Desktop");
            desktop.InnerText = remoteInfo.PredefinedMachinePaths.Desktop;
            machinePaths.Attributes.Append(desktop);
            XmlAttribute documents = doc.CreateAttribute("Documents");
            documents.InnerText = remoteInfo.PredefinedMachinePaths.Documents;
            machinePaths.Attributes.Append(documents);
            XmlAttribute music = doc.CreateAttribute("Music");
            music.InnerText = remoteInfo.PredefinedMachinePaths.Music;
            machinePaths.Attributes.Append(music);
            XmlAttribute pictures = doc.CreateAttribute("Pictures");
            pictures.InnerText = remoteInfo.PredefinedMachinePaths.Pictures;
            machinePaths.Attributes.Append(pictures);
            XmlAttribute videos = doc.CreateAttribute("Videos");
            videos.InnerText = remoteInfo.PredefinedMachinePaths.Videos;
            machinePaths.Attributes.Append(videos);
            // new values
            XmlAttribute windows = doc.CreateAttribute("Windows");
            windows.InnerText = remoteInfo.PredefinedMachinePaths.Windows;
            machinePaths.Attributes.Append(windows);
            // These three attribute names (ProgData, ProgFiles86, ProgFiles64) differ from both
            // the response attribute names and the MachinePaths field names.
            XmlAttribute progData = doc.CreateAttribute("ProgData");
            progData.InnerText = remoteInfo.PredefinedMachinePaths.ProgramData;
            machinePaths.Attributes.Append(progData);
            XmlAttribute progFiles86 = doc.CreateAttribute("ProgFiles86");
            progFiles86.InnerText = remoteInfo.PredefinedMachinePaths.ProgramFiles86;
            machinePaths.Attributes.Append(progFiles86);
            XmlAttribute progFiles64 = doc.CreateAttribute("ProgFiles64");
            progFiles64.InnerText = remoteInfo.PredefinedMachinePaths.ProgramFiles64;
            machinePaths.Attributes.Append(progFiles64);

            restoreInfo.AppendChild(machinePaths);

            // Items are written in the order they were accepted, with IsFolder as "True" or
            // "False".
            XmlNode items = doc.CreateElement("Items");
            foreach (RemoteFileInfo finfo in remoteInfo.PathsToRestore)
            {
                XmlElement item = doc.CreateElement("Item");

                XmlAttribute atrPath = doc.CreateAttribute("Path");
                XmlAttribute atrIsFolder = doc.CreateAttribute("IsFolder");

                atrPath.InnerText = finfo.Path;
                atrIsFolder.InnerText = finfo.IsFolder.ToString();

                item.Attributes.Append(atrPath);
                item.Attributes.Append(atrIsFolder);

                items.AppendChild(item);
            }
            restoreInfo.AppendChild(items);

            // The root element is added last; no XML declaration is created, so InnerXml starts
            // directly with the RemoteRestore element.
            doc.AppendChild(restoreInfo);

            // The serialized XML is handed to Settings.SaveSecureFile together with settings._MK;
            // the marker's format and location both come from this settings instance.
            Settings.SaveSecureFile(settings._DalvoniaPaths.RemoteRestoreInfoPath, settings._MK, doc.InnerXml);
        }

        /// <summary>
        /// Builds the action document that asks the server for the remote restore parameters. If
        /// xmlDocBuildActionHeader throws, the method logs the error and returns null; later
        /// failures return the header without ClientXml.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xApiBase = null;

            try
            {
                xApiBase = xmlDocBuildActionHeader("MetaFunction", 1, "");

                // When the header has no OnlineApi/Action node, the ClientXml element is built but
                // never attached, and the header is returned as it is.
                XmlElement oActionElm = (XmlElement)xApiBase.SelectSingleNode("OnlineApi/Action");

                // Create an element for the client xml
                XmlElement oClientXmlElm = xApiBase.CreateElement("ClientXml");

                // Create the client xml that will contain the entire Settings XML
                StringBuilder sbSettingsXml = new StringBuilder();
                // The Action value RemoteRestore selects what the server returns; the reply is
                // parsed in oBririRo_MetaFunctionCompleteEvent.
                sbSettingsXml.Append("<Root><Settings>");
                sbSettingsXml.Append("<Action>RemoteRestore</Action>");
                // Values are inserted into CDATA sections without escaping. A value that contains
                // the CDATA terminator "]]>" makes the InnerXml assignment throw, and the catch
                // below logs it and returns the document without ClientXml.
                sbSettingsXml.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbSettingsXml.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbSettingsXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbSettingsXml.Append("</Settings></Root>");
                oClientXmlElm.InnerXml = sbSettingsXml.ToString();

                // Add Client XML to the root element
                if (oActionElm != null)
                    oActionElm.AppendChild(oClientXmlElm);
            }
            catch (Exception ex)
            {
                // Error - Log
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileAccess);
            }

            // The caller puts this document into the vPrepareActions array as it is, including a
            // null or partial result.
            return xApiBase;
        }
    }
}
