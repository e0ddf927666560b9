/*
 * Starts background threads that drive online handler objects for upload, remove, purge, rename
 * and deduplication requests, and handles the events those handlers raise. Each start method
 * returns early once bBackupManagerAborted is set, then creates or reuses a handler, subscribes to
 * its events and calls vSendOnlineHandlerRequest with a new MachineInfo on a new thread that runs
 * in the invariant culture. The bShouldStartOM flags are cleared while a handler is being created
 * or run, and set back to true on failure (and, for purge and rename, once the request call
 * returns), so callers can tell when a new start is needed. Completion events feed the backup
 * list, the versioning manager, the files report and the progress totals, while web-deleted paths
 * are written as excluded items into QueueGUI.xml and Queue.xml. Progress callbacks from
 * compression and hybrid upload are turned into BackupProgressInfo events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;

using Ionic.Zlib;

using Microsoft.Win32.TaskScheduler;

using JalteTra;

using Dalvonia.CommonTypes;
using LanreNor;
using Dalvonia.Versioning;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region Methos

        #region Upload Handler

        /// <summary>
        /// Passes an abort of the speed calculation to the current upload handler. The null check
        /// covers calls made before vStartOnlineManagerUploadThread has created one.
        /// </summary>
        private void AbortSpeedCalculation()
        {
            if (oUploadOnlineHandler != null)
            {
                oUploadOnlineHandler.AbortSpeed();
            }
        }

        /// <summary>
        /// Builds a fresh Upload handler on the calling thread and wires its events before the
        /// worker thread starts, so the subscriptions are already in place when the request runs.
        /// Nothing starts when the manager has been aborted or when CES is enabled in settings.
        /// Each call replaces oUploadOnlineHandler, so AbortSpeedCalculation acts on the latest
        /// instance.
        /// </summary>
        private void vStartOnlineManagerUploadThread()
        {
            if (bBackupManagerAborted)
                return;

            if (oSettings._DalvoniaCESConfig.CESEnabled)
                return;

            // Cleared before the thread is created. Only the generic exception path below sets it
            // back to true, which marks that the upload handler must be started again.
            bShouldStartOMForUpload = false;
            oUploadOnlineHandler = new Upload();
            oUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
            oUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
            oUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
            oUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
            oUploadOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
            oUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
            // The user-flags event goes to the same method the deduplication handler uses, so flag
            // updates from either handler reach BackupManagerBackupManagerUserFlagsUpdatedEvent.
            oUploadOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);

            oUploadThread = new Thread(delegate()
            {
                try
                {
                    // A CultureInfo built from an empty name is the invariant culture, so number
                    // and date formatting on this worker thread does not follow the machine's
                    // regional settings.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                    CoreStaticMembers.ologger.LogToFile("Enter vStartOnlineManagerUploadThread ", LogActionStatus.Sucess, LogActionType.InformationEvent);
                    oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (ThreadAbortException)
                {
                }

                catch (Exception Ex)
                {
                    // A thread abort is swallowed without logging and leaves
                    // bShouldStartOMForUpload false. Any other failure is logged and raises the
                    // flag so the upload can be started again.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + Ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
                    bShouldStartOMForUpload = true;
                }

            }
            );

            oUploadThread.Start();
        }

        /// <summary>
        /// Stores the latest speed reported by the upload handler. Each report overwrites the
        /// previous value; no averaging is done.
        /// </summary>
        private void oUploadOnlineHandler_ReportSpeedEvent(double dSpeedinBytes)
        {
            dCalculatedUploadSpeed = dSpeedinBytes;
        }
        #endregion

        #region Remove Handler
        /// <summary>
        /// Unlike the other start methods, this one creates the RemoveFile handler inside the
        /// worker thread and keeps no restart flag, so failures are only logged. Each call
        /// overwrites oRemoveOnlineHandler; when calls overlap, the field holds whichever thread
        /// assigned it last.
        /// </summary>
        public void vStartOnlineManagerRemoveThread(List<string> lstRemovedFiles)
        {
            if (bBackupManagerAborted)
                return;

            new Thread(delegate()
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                    oRemoveOnlineHandler = new RemoveFile(lstRemovedFiles);
                    oRemoveOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oRemoveHandler_OnlineHandlerActionCompleteEvent);
                    oRemoveOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRemoveHandler_OnlineHandlerErrorEvent);
                    oRemoveOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (Exception Ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Remove instance ... Ex.Message " + Ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
                }

            }
            ).Start();

        }

        void oRemoveHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            // Log-only; a successful remove request changes no local state.
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerActionCompleteEvent --- Sucess Remove From Server  " + sXMLResponse, LogActionStatus.Sucess, LogActionType.InformationEvent);
        }

        void oRemoveHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Sucess, LogActionType.InformationEvent);
        }

        /// <summary>
        /// Handles paths reported as deleted by the online handlers. Both queue files are written
        /// before WebDeletedfilesRecievedEvent is raised, so they already hold the new excluded
        /// entries when listeners run. The boolean results of the two writers are ignored, so a
        /// failed write does not stop the event.
        /// </summary>
        public void OnlineHandler_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... BEGIN REMOVE FILES ", LogActionStatus.Sucess, LogActionType.TracingEvent);
            bAddtoQueGUIXML(lstWebDeletedFiles);
            AddToQueueXML(lstWebDeletedFiles);
            WebDeletedfilesRecievedEvent(lstWebDeletedFiles);
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... END REMOVE FILES ", LogActionStatus.Sucess, LogActionType.TracingEvent);
        }
        #endregion

        #region xml read writes;

        /// <summary>
        /// Writes Queue.xml from a new document and never loads earlier content: a Data root with
        /// one Item per given path. Each Item gets type "1" when the converted path ends with a
        /// backslash (a directory) and "0" otherwise, the path without its trailing backslash, and
        /// exclude "1". Example: "/C/Docs/" is converted to "C:\Docs\" and written as type 1, path
        /// "C:\Docs".
        /// </summary>
        private bool AddToQueueXML(List<string> lstPaths)
        {
            string sXML = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "Queue.xml"), sPath;
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                XmlNode rootNode = xmlDoc.CreateElement("Data");

                foreach (string filepath in lstPaths)
                {
                    // A path rejected by sConvertFilePathFromRelative comes back as an empty
                    // string and is still written as an Item with an empty path and type "0".
                    sPath = sConvertFilePathFromRelative(filepath);

                    try
                    {
                        XmlElement itemNode = xmlDoc.CreateElement("Item");
                        XmlAttribute nodeType = xmlDoc.CreateAttribute("type");
                        nodeType.InnerText = (sPath.EndsWith("\\")) ? "1" : "0";
                        itemNode.Attributes.Append(nodeType);
                        XmlAttribute path = xmlDoc.CreateAttribute("path");
                        path.InnerText = sPath.TrimEnd('\\');
                        itemNode.Attributes.Append(path);
                        XmlAttribute exclude = xmlDoc.CreateAttribute("exclude");
                        exclude.InnerText = "1";
                        itemNode.Attributes.Append(exclude);

                        rootNode.AppendChild(itemNode);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one path is logged and skipped, so the remaining paths are
                        // still added.
                        CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sPath + "   Ex.Message ::: " + ex.Message, LogActionStatus.Sucess, LogActionType.TracingEvent);
                    }
                }

                xmlDoc.AppendChild(rootNode);

                // The file is saved only after all items have been appended. An exception here, or
                // in creating the root, goes to the outer catch and the method returns false.
                Settings.SaveXml(xmlDoc, sXML);

                return true;
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + Ex.Message, LogActionStatus.Sucess, LogActionType.TracingEvent);
                return false;
            }
        }
        /// <summary>
        /// Updates QueueGUI.xml and keeps its existing content when the file exists. Items already
        /// present, matched on their path attribute, are marked excluded in place, and unknown
        /// paths are appended as new Items with the same attributes AddToQueueXML writes. When the
        /// file is missing, a new document holding only the given paths is built instead.
        /// </summary>
        private bool bAddtoQueGUIXML(List<string> lstPaths)
        {
            string sXML = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "QueueGUI.xml"), sPath;
            XmlDocument xmlDoc = new XmlDocument();

            if (File.Exists(sXML))
            {
                try
                {
                    xmlDoc.Load(sXML);

                    foreach (string filepath in lstPaths)
                    {
                        sPath = sConvertFilePathFromRelative(filepath);
                        // The path is quoted with XPathLiteral after its trailing backslash is
                        // removed, because that is the form stored in the path attribute:
                        // "C:\Docs\" matches an Item saved as "C:\Docs".
                        string sPathLiteral = Settings.XPathLiteral(sPath.TrimEnd('\\'));

                        try
                        {
                            if (xmlDoc.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]") != null)
                            {
                                XmlNode itemNode = xmlDoc.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]");
                                // XmlAttributeCollection.Append replaces an attribute that has the
                                // same name, so any existing exclude value becomes "1". The item's
                                // type attribute is left as it was.
                                XmlAttribute exclude = xmlDoc.CreateAttribute("exclude");
                                exclude.InnerText = "1";
                                itemNode.Attributes.Append(exclude);
                            }
                            else
                            {
                                // If the loaded document has no Data root, rootNode is null and
                                // AppendChild throws. The inner catch logs this and moves on to
                                // the next path, and the file is still saved.
                                XmlNode rootNode = xmlDoc.SelectSingleNode("Data");
                                XmlElement itemNode = xmlDoc.CreateElement("Item");
                                XmlAttribute nodeType = xmlDoc.CreateAttribute("type");
                                nodeType.InnerText = (sPath.EndsWith("\\")) ? "1" : "0";
                                itemNode.Attributes.Append(nodeType);
                                XmlAttribute path = xmlDoc.CreateAttribute("path");
                                path.InnerText = sPath.TrimEnd('\\');
                                itemNode.Attributes.Append(path);
                                XmlAttribute exclude = xmlDoc.CreateAttribute("exclude");
                                exclude.InnerText = "1";
                                itemNode.Attributes.Append(exclude);

                                rootNode.AppendChild(itemNode);
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sPath + "   Ex.Message ::: " + ex.Message, LogActionStatus.Sucess, LogActionType.TracingEvent);
                        }
                    }

                    // Saved once after the loop. Items that failed one by one are missing, but
                    // every other change is kept.
                    Settings.SaveXml(xmlDoc, sXML);

                    return true;
                }
                catch (Exception Ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + Ex.Message, LogActionStatus.Sucess, LogActionType.TracingEvent);
                    return false;
                }
            }
            else
            {
                try
                {
                    // New-file branch. It uses the same item layout as AddToQueueXML, and the root
                    // is attached to the document only after all items have been added.
                    XmlNode rootNode = xmlDoc.CreateElement("Data");

                    foreach (string filepath in lstPaths)
                    {
                        sPath = sConvertFilePathFromRelative(filepath);

                        try
                        {                           
                            XmlElement itemNode = xmlDoc.CreateElement("Item");
                            XmlAttribute nodeType = xmlDoc.CreateAttribute("type");
                            nodeType.InnerText = (sPath.EndsWith("\\")) ? "1" : "0";
                            itemNode.Attributes.Append(nodeType);
                            XmlAttribute path = xmlDoc.CreateAttribute("path");
                            path.InnerText = sPath.TrimEnd('\\');
                            itemNode.Attributes.Append(path);
                            XmlAttribute exclude = xmlDoc.CreateAttribute("exclude");
                            exclude.InnerText = "1";
                            itemNode.Attributes.Append(exclude);

                            rootNode.AppendChild(itemNode);                           

                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sPath + "   Ex.Message ::: " + ex.Message, LogActionStatus.Sucess, LogActionType.TracingEvent);
                        }
                    }

                    xmlDoc.AppendChild(rootNode);                    
                    Settings.SaveXml(xmlDoc, sXML);

                    return true;

                }
                catch (Exception Ex)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + Ex.Message, LogActionStatus.Sucess, LogActionType.TracingEvent);
                    return false;
                }
            }
        }
        #endregion

        /// <summary>
        /// update status of Removed directories
        /// </summary>
        private void UpdateRemovedDirectoriesOverlay(String sDirectory)
        {

            try
            {
                // Walks every subdirectory below sDirectory depth-first, using an explicit stack
                // instead of recursion. sDirectory itself is not updated, only its descendants.
                // For each subdirectory the overlay status is deleted and the shell notify item is
                // removed, both keyed by the directory's full path, or by its target when it is an
                // accessible reparse point with a non-empty target.
                Stack<string> dirs = new Stack<string>(20);
                dirs.Push(sDirectory);

                while (dirs.Count > 0)
                {
                    string currentDir = dirs.Pop();
                    string[] subDirs;
                    try
                    {
                        // Directories that cannot be listed because access is denied or they are
                        // already gone are skipped, along with everything beneath them. Other
                        // exceptions end the whole walk through the outer catch.
                        subDirs = Directory.GetDirectories(currentDir);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string dir in subDirs)
                    {
                        try
                        {
                            DirectoryInfo info = new DirectoryInfo(dir);
                            //  when using junction always check if junction point is pointing to the same folder
                            if ((info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    //  check if the folder is accessible
                                    if (JunctionPoint.IsReparsePointAccessible(dir))
                                    {
                                        ///  process the current dir instead of the Reparse point
                                        string tempPath = JunctionPoint.GetTarget(dir, true);
                                        // An empty target leaves info on the reparse point itself,
                                        // so the status update below uses the junction's own path.
                                        if (!String.IsNullOrEmpty(tempPath))
                                            info = new DirectoryInfo(tempPath);
                                    }
                                    else
                                        //  if root folder is not accessible just continue
                                        continue;
                                }
                                catch (Exception ex)
                                {
                                    // If resolving the target throws, info still refers to the
                                    // reparse point and processing goes on with its own path.
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + info.FullName, LogActionStatus.Sucess, LogActionType.InformationEvent);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
                                }
                            }

                            //  updaete the status of the file and remove it from the icon overlay list 
                            if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                // Reached only when both static handlers exist. Otherwise the
                                // directory is still traversed, but no status changes.
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(info.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(info.FullName, false);
                            }
                        }
                        catch (Exception Ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + dir, LogActionStatus.Sucess, LogActionType.InformationEvent);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + Ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
                        }
                        // The directory's own path is pushed, not the junction target, so descent
                        // continues through the path as seen from sDirectory. A reparse point
                        // skipped by the continue above is never pushed, while a directory whose
                        // processing threw is still pushed.
                        dirs.Push(dir);
                    }

                }
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.Sucess, LogActionType.InformationEvent);
                CoreStaticMembers.ologger.LogToFile("Exception: " + Ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
            }

        }

        /// <summary>
        /// Turns a slash-separated path into a local path. Leading separators are stripped. If the
        /// first remaining separator is at index 1, the first character is taken as a drive letter;
        /// otherwise the path is treated as a network path and given a double-backslash prefix. A
        /// trailing separator is kept, which the callers use to mark directories. Examples:
        /// "/C/Docs/a.txt" gives "C:\Docs\a.txt"; "srv/share/a.txt" gives "\\srv\share\a.txt".
        /// </summary>
        private string sConvertFilePathFromRelative(string sFilePath)
        {
            string sConvertedPath = sFilePath;
            sConvertedPath = sConvertedPath.Replace('/', Path.DirectorySeparatorChar);
            int nDirSepPos = -1;

            // Repeats while the first separator is at index 0, removing one character per pass. A
            // string made only of separators ends up empty and is rejected.
            do
            {
                nDirSepPos = sConvertedPath.IndexOf(Path.DirectorySeparatorChar);
                if (nDirSepPos == 0)
                {
                    sConvertedPath = sConvertedPath.Remove(0, 1);
                    if (String.IsNullOrEmpty(sConvertedPath))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + sFilePath, LogActionStatus.Sucess, LogActionType.FailureAudit);
                        return String.Empty;
                    }
                }
            }
            while (nDirSepPos == 0);

            // With no separator left there is no drive or server part, so a bare name such as
            // "a.txt" is rejected and returns an empty string, which callers must handle.
            if (nDirSepPos == -1)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + sFilePath, LogActionStatus.Sucess, LogActionType.FailureAudit);
                return String.Empty;
            }
            else if (nDirSepPos == 1)
                sConvertedPath = sConvertedPath.Insert(nDirSepPos, ":");
            else
                sConvertedPath = sConvertedPath.Insert(0, @"\\");

            return sConvertedPath;
        }


        #region ONline Manager Purge handling

        /// <summary>
        /// Each call creates a new Delete handler over lstDeletedFiles. Here the restart flag is
        /// cleared inside the worker and set back to true both when vSendOnlineHandlerRequest
        /// returns and when it throws, so this method leaves it false only while a purge request is
        /// being built or sent.
        /// </summary>
        private void vStartOnlineManagerPurgeThread(List<DeletedFile> lstDeletedFiles)
        {
            if (bBackupManagerAborted)
                return;

            new Thread(delegate()
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                    bShouldStartOMForPurge = false;
                    oPurgeOnlineHandler = new Delete(lstDeletedFiles);
                    oPurgeOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                    oPurgeOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oPurgeOnlineHandler_OnlineHandlerErrorEvent);
                    oPurgeOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    bShouldStartOMForPurge = true;
                }
                catch (Exception Ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Purge instance ... Ex.Message " + Ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
                    bShouldStartOMForPurge = true;
                }
            }
            ).Start();

        }

        #endregion

        #region ONline Manager Rename handling

        /// <summary>
        /// Runs vCallOnlineRename on a new invariant-culture thread. There is no try block around
        /// the thread body itself; exceptions are handled inside vCallOnlineRename.
        /// </summary>
        private void vStartOnlineManagerRenameThread(List<RenamedPath> lstRenamedFiles)
        {
            if (bBackupManagerAborted)
                return;

            new Thread(delegate()
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                vCallOnlineRename(lstRenamedFiles);
            }
            ).Start();

        }

        /// <summary>
        /// Follows the same flag pattern as the purge starter: bShouldStartOMForRename is false
        /// while the Rename handler is created and its request is sent, and true again once the
        /// call returns or throws.
        /// </summary>
        private void vCallOnlineRename(List<RenamedPath> lstRenamedFiles)
        {
            try
            {
                bShouldStartOMForRename = false;
                oRenameOnlineHandler = new Rename(lstRenamedFiles);
                oRenameOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                oRenameOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRenameOnlineHandler_OnlineHandlerErrorEvent);
                oRenameOnlineHandler.OnlineHandleDeleteFilesCompleteEvent += new OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate(oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent);
                oRenameOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                bShouldStartOMForRename = true;
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Rename instance ... Ex.Message " + Ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
                bShouldStartOMForRename = true;
            }
        }

        void oPurgeOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            // Log-only. A purge failure does not change bShouldStartOMForPurge; the worker resets
            // that flag when the request call returns.
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Sucess, LogActionType.InformationEvent);
        }

        void oRenameOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Rename ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Sucess, LogActionType.InformationEvent);
        }

        void oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
        }

        void oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent(Dictionary<string, bool> filesStates)
        {
        }

        #endregion

        #region Online Manager DeDupHandling

        /// <summary>
        /// Creates the GlobalDeDup handler and a 15-second timer only while
        /// bShouldStartOMForCheckDeDup is set. Later calls reuse that handler and just send another
        /// request. Requests from concurrent calls are serialized on ODeDupLockObject.
        /// </summary>
        private void vStartOnlineManagerCheckDeDupThread()
        {
            CoreStaticMembers.ologger.LogToFile("BEGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Sucess, LogActionType.TracingEvent);
            if (bBackupManagerAborted)
                return;

            new Thread(delegate()
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                    if (bShouldStartOMForCheckDeDup)
                    {
                        CoreStaticMembers.ologger.LogToFile("Create CheckDeDup OnlinHandler Object ", LogActionStatus.Sucess, LogActionType.TracingEvent);
                        bShouldStartOMForCheckDeDup = false;
                        oCheckDeDupOnlineHandler = new GlobalDeDup();
                        oCheckDeDupOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oCheckDeDupOnlineHandler_OnlineHandlerActionComplete);
                        oCheckDeDupOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oCheckDeDupOnlineHandler_OnlineHandlerError);
                        // Progress from the deduplication handler is reported through the upload
                        // handler's progress method, so both flows produce the same progress
                        // output.
                        oCheckDeDupOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                        oCheckDeDupOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(oCheckDeDupOnlineHandler_DeDuplicationFailedEvent);
                        oCheckDeDupOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oCheckDeDupOnlineHandler_UploadFilesCompleteEvent);
                        oCheckDeDupOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                        oCheckDeDupOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                        oGlobalDeDupTimer = new System.Timers.Timer();
                        // The interval is in milliseconds, so 15000 raises Elapsed every 15
                        // seconds while the timer stays enabled, since AutoReset defaults to true.
                        oGlobalDeDupTimer.Interval = 15000;
                        oGlobalDeDupTimer.Elapsed += new ElapsedEventHandler(oGlobalDeDupTimer_Elapsed);
                        oGlobalDeDupTimer.Enabled = true;
                    }

                    CoreStaticMembers.ologger.LogToFile("WAITING BIGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Sucess, LogActionType.TracingEvent);
                    lock (ODeDupLockObject)
                    {
                        // Abort is checked again after the lock is taken, because a thread may
                        // have waited here while the manager was aborted. Such a thread returns
                        // without sending.
                        if (bBackupManagerAborted)
                            return;

                        CoreStaticMembers.ologger.LogToFile("WAITING END  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Sucess, LogActionType.TracingEvent);
                        CoreStaticMembers.ologger.LogToFile("Send CheckDeDup Request to OM ", LogActionStatus.Sucess, LogActionType.TracingEvent);
                        oCheckDeDupOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (ThreadAbortException)
                {
                }

                catch (Exception Ex)
                {
                    // Any failure other than a thread abort raises the flag, so the next call
                    // builds a new handler and timer before it sends.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM CheckDeDup instance ... Ex.Message " + Ex.Message, LogActionStatus.Sucess, LogActionType.InformationEvent);
                    bShouldStartOMForCheckDeDup = true;
                }

            }
            ).Start();

        }

        void oCheckDeDupOnlineHandler_UserFlagsUpdateEvent(int nFlags)
        {
            // Forwards flag updates from the upload and deduplication handlers. Nothing is raised
            // when no one subscribes.
            if (BackupManagerBackupManagerUserFlagsUpdatedEvent != null)
                BackupManagerBackupManagerUserFlagsUpdatedEvent(nFlags);
        }

        void oCheckDeDupOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            // Processes the per-file results of a batch. filesName and errorCode are parallel
            // arrays, and errorCode must be at least as long, since errorCode[i] is read for each
            // index. For each file the backup list entry is removed and the versioning manager or
            // thumbnail cleanup runs; successful files are then reported and passed to hybrid
            // backup. After the loop the batch size is added to the run's upload count to compute
            // overall progress.
            CoreStaticMembers.ologger.LogToFile("Begin  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Sucess, LogActionType.TracingEvent);
            for (int i = 0; i < filesName.Length; i++)
            {
                // An abort returns at once, leaving the remaining files unprocessed and this batch
                // missing from the upload count.
                if (bBackupManagerAborted)
                    return;

                // File names arrive encoded and are decoded with Upload.sDecodeFrom64 before any
                // local file operation.
                String srcFilePath = Upload.sDecodeFrom64(filesName[i].sFileName);

                // Blocks until eventWaitForBulkProcessing is signaled, and only then removes the
                // entry from the backup list.
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new System.IO.FileInfo(srcFilePath));
                //Version Manager add item and remove item
                if (Path.GetExtension(filesName[i].sFileGUID) == ".sgsthumb")
                    File.Delete(Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileName(Upload.sDecodeFrom64(filesName[i].sFileGUID))));
                else
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // The version size comes from the local file when it still exists,
                        // otherwise from the size in the result. The modification date is read as
                        // a UTC FILETIME value.
                        CoreStaticMembers.oVersioningManager.AddItem(srcFilePath, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), File.Exists(srcFilePath) ? new FileInfo(srcFilePath).Length : filesName[i].lFileSize, filesName[i].nFileFlags);
                        try
                        {
                            // One semaphore slot is released per versioned file; none is released
                            // for thumbnails or when the versioning manager is null.
                            oDeDupTempLimitSemaphore.Release();
                        }
                        catch (SemaphoreFullException)
                        {
                            //this expetion can happen because this answer can arrive also from instant uploading
                        }
                    }
                    else
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");

                // The report and hybrid backup run only for S_OK results. Files with other codes
                // have still had their backup list entry removed and their version added above.
                if (errorCode[i] == DalvoniaErrorCodes.S_OK)
                {
                    _filesReportManager.AddFile(srcFilePath, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                    try
                    {
                        //DETETE AFTER DEDUP OPTION
                        var settings = Settings.GetInstance();
                        if (settings._Configurations.EnbaleHybridBackup)
                        {
                            // Exceptions from hybrid backup are swallowed, so one failing file
                            // does not stop the rest of the batch.
                            ApplyHybridBackup(filesName[i], srcFilePath, false, false, true, "");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Example: with nPopulatedCount 200 and two batches of 100, the first batch gives 50
            // and the second gives 100, which resets both counters for the next run. The reset
            // happens only when the ratio equals 100 exactly. A zero populated count skips the
            // calculation and leaves dTotalProgress unchanged.
            nUploadedCountPerBackupRun += filesName.Length;

            if (oFilesPopulator.nPopulatedCount > 0)
            {
                dTotalProgress = (double)((double)nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;
                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }
            CoreStaticMembers.ologger.LogToFile("End  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Sucess, LogActionType.TracingEvent);
        }

        #endregion

        #region memberships reporting

        private void _ICompressorBackupPlugin_ReportedSpeedEvent(double dSpeed)
        {
            // Keeps only the latest speed reported by the compressor plugin.
            dCurrentSpeed = (dSpeed);
        }

        private void HybridProgress(string sFileName, double dPercentage, double dWholePercentage)
        {
            // Reports single-file progress in the UPLOADING state. dWholePercentage is accepted
            // but not used.
            BackupProgressInfo oBkPrInfo = new BackupProgressInfo();
            oBkPrInfo.sFullFileName = sFileName;
            oBkPrInfo.sFileName = Path.GetFileName(oBkPrInfo.sFullFileName);
            oBkPrInfo.enumProgressState = BackupProgressState.UPLOADING;
            oBkPrInfo.dFileProgressPercentage = dPercentage;
            oBkPrInfo.nFilesCount = 1;
            BackupManagerProgressEvent(oBkPrInfo);

        }
        private void _ICompressorBackupPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            // Same layout as HybridProgress but with the IN_PROGRESS state, so the two sources can
            // be told apart by enumProgressState.
            BackupProgressInfo oBkPrInfo = new BackupProgressInfo();
            oBkPrInfo.sFullFileName = sFileName;
            oBkPrInfo.sFileName = Path.GetFileName(oBkPrInfo.sFullFileName);
            oBkPrInfo.enumProgressState = BackupProgressState.IN_PROGRESS;
            oBkPrInfo.dFileProgressPercentage = dPercentage;
            oBkPrInfo.nFilesCount = 1;
            BackupManagerProgressEvent(oBkPrInfo);

        }
        #endregion
        #endregion
    }
}
