/*
 * Handles the transfer side of an online transfer manager. Timer callbacks restart work after
 * connection or session failures and report an error once internal-exception retries run out. A
 * throttle sleeps the transfer thread when the byte count since the last reset exceeds the allowed
 * speed, and helpers average upload and download speed samples. Other helpers build an image
 * thumbnail, hash it with SHA-256, and write a .gsxml sidecar that describes it as a pending
 * upload. Download callbacks update shared file lists and offsets under locks, then report
 * progress or completion as XML through vSendPipeMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Tar;
using ChunkSizeCalculator;
using JalteTra;
using System.Security.AccessControl;
using System.Security.Principal;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Fires when the resume timer elapses. It switches the timer off before calling
        /// vProcessResumeAction, so another tick comes only if something enables the timer again.
        /// After an internal exception it allows ten resume attempts, then gives up and sends an
        /// Error response.
        /// </summary>
        private void oConnectionResumeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A CultureInfo built from an empty name is the invariant culture. Numbers and text
            // formatted on this timer thread therefore do not depend on the machine's regional
            // settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            
            // Once an abort has been requested, a tick does nothing and leaves the timer state as
            // it is.
            if (bAbort)
                return;
            if (bIsInternalException)
            {
                nInternalExceptionRetryCount++;
                // The counter is increased before the test, so ticks 1 to 10 retry and tick 11
                // takes the error branch.
                if (nInternalExceptionRetryCount <= 10)
                {
                    ologger.LogToFile("3 minutes timer 3 minutes timer 3 minutes timer 3 minutes timer 3 minutes timer 3 minutes timer ... nInternalExceptionRetryCount : " + nInternalExceptionRetryCount.ToString(), LogActionStatus.Others, LogActionType.Save);
                    oConnectionResumeTimer.Enabled = false;
                    vProcessResumeAction();
                }
                else
                {                    
                    ologger.LogToFile("stopping 3 minutes timer for internal exception  ...   nInternalExceptionRetryCount : " + nInternalExceptionRetryCount.ToString(), LogActionStatus.Others, LogActionType.Save);
                    // The count goes back to zero so that a later internal exception starts again
                    // with a full set of ten retries.
                    nInternalExceptionRetryCount = 0;
                    oConnectionResumeTimer.Enabled = false;
                    // The Error response has the shape <OnlineApi><GUID/><Response type="Error"
                    // id="…"><ErrorCode/><Message/></Response></OnlineApi>, built on the skeleton
                    // from xmlDocBuildResponse.
                    XmlDocument xmlDoc = xmlDocBuildResponse("Error", sGUID,nID);

                    XmlElement xmlResponse = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
                    XmlElement errorEle = xmlDoc.CreateElement("ErrorCode");
                    errorEle.InnerText = Convert.ToInt32(DalvoniaErrorCodes.InternalException).ToString();
                    xmlResponse.AppendChild(errorEle);
                    XmlElement messageEle = xmlDoc.CreateElement("Message");
                    // Uses the last recorded exception text when there is one, and otherwise falls
                    // back to the enum member's name.
                    messageEle.InnerText = String.IsNullOrEmpty(sLastInternalExceptionMessage) ? DalvoniaErrorCodes.InternalException.ToString() : sLastInternalExceptionMessage;
                    xmlResponse.AppendChild(messageEle);
                    
                    vSendPipeMessage(xmlDoc.OuterXml, true);
                }
            }
            else
            {
                ologger.LogToFile("60 seconds timer 60 seconds timer 60 seconds timer 60 seconds timer 60 seconds timer 60 seconds timer ", LogActionStatus.Others, LogActionType.Save);
                oConnectionResumeTimer.Enabled = false;
                vProcessResumeAction();
            }
        }

        /// <summary>
        /// Session-failure counterpart of the connection timer, with no retry limit. It switches
        /// the timer off, logs under the ReLogin action type and resumes.
        /// </summary>
        private void oInvalidSessionResumeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            ologger.LogToFile("30 min timer 30 min timer 30 min timer 30 min timer 30 min timer 30 min timer ", LogActionStatus.Others, LogActionType.ReLogin);
            oInvalidSessionResumeTimer.Enabled = false;
            vProcessResumeAction();
        }

        #region << Bandwidth Throttling >>        

        /// <summary>
        /// Throttles the transfer by sleeping the calling thread. _byteCount counts bytes added by
        /// the progress callback since _start, and elapsed is in milliseconds, so the first ratio
        /// is bytes per second. The thread sleeps until that ratio would fall to Speed. Example:
        /// 500000 bytes in 2000 ms gives 250000 per second. With Speed 100000 the target time is
        /// 500000*1000/100000 = 5000 ms, so the thread sleeps 3000 ms and then resets.
        /// </summary>
        private void ThMonitor(int bufferSizeInBytes, int Speed)
        {
            // A non-positive speed or buffer size means no throttling, so the method returns
            // straight away.
            if (Speed <= 0 || bufferSizeInBytes <= 0) return;
            long elapsed = CurrentMilliseconds - _start;
            if (elapsed > 0)
            {
                double kByteBySecond = (double)(_byteCount * 1000L) / elapsed;
                if (kByteBySecond > Speed)
                {
                    // The division runs in integer arithmetic because _byteCount*1000L is a long
                    // and Speed is an int. The fraction of a millisecond is dropped before the
                    // result becomes a double.
                    double estimatedTime = _byteCount * 1000L / Speed;                    
                    int wait = (int)(estimatedTime - elapsed);
                    if (wait > 10000)
                    {
                        // this section should be triggered for the throttling change from OFF to ON
                        // as we dont lose bytes during speed change this block should do the reset only
                        // No NAP should be counted anymore.
                        Reset();
                        return;
                    }
                    // Waits of 1 ms or less are skipped, and so is the reset, so the counters keep
                    // accumulating.
                    if (wait > 1)
                    {
                        try
                        {
                            Thread.Sleep(wait);
                            ologger.LogToFile("NAP time ::: " + wait.ToString(), LogActionStatus.Others, LogActionType.Save);
                        }
                        catch (ThreadAbortException)
                        {
                        }
                        // The reset after a nap starts a new measuring window. Reset only takes
                        // effect if more than one second has passed since _start.
                        Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Starts a new throttling window by zeroing the byte count and moving _start to now. It
        /// does nothing when the current window is 1000 ms old or less, so short windows keep their
        /// bytes.
        /// </summary>
        protected void Reset()
        {
            long elapsed = CurrentMilliseconds - _start;            
            if (elapsed > 1000)
            {
                System.Threading.Interlocked.Exchange(ref _byteCount, 0);
                System.Threading.Interlocked.Exchange(ref _start, CurrentMilliseconds);
            }
        }

        /// <summary>
        /// Estimates upload speed from queued samples. The samples are added to the persistent
        /// speedList, which is sorted and cut to a window around its middle. A slice in the centre
        /// of that window is averaged, and the average is passed through
        /// _identefier.GetAndUpdateNetworkSpeed. The value that call returns is what this method
        /// returns.
        /// </summary>
        private double dCalculateUploadSpeed()
        {
            double dspeed;
            ulong speed;
            lock (qUploadTimes)
            {
                dspeed = 0;
                speed = 0;
                var tempList = new List<double>(qUploadTimes.ToArray());
                // speedList is a field, so samples from earlier calls stay and each call adds the
                // whole current queue again. qUploadTimes is not emptied here.
                speedList.AddRange(tempList);
                // With fewer samples than the limit, 0 is passed to GetAndUpdateNetworkSpeed and
                // its result is returned unchanged.
                if (speedList.Count < SpeedSamplePopulationLimit)//network speed is not avaliable
                    return _identefier.GetAndUpdateNetworkSpeed(0);
                speedList.Sort(new SpeedComparer());
                //middle 50 elements is enough
                if (speedList.Count > SpeedSamplePopulationLimit)
                {

                    // The window runs from middle minus half the limit to middle plus half,
                    // inclusive. Example: 120 samples with a limit of 50 give a middle of 60 and
                    // keep indexes 35 to 85, which is 51 values. Those values replace speedList
                    // for later calls.
                    int middleIndex = speedList.Count / 2;
                    int startIndex = middleIndex - (SpeedSamplePopulationLimit / 2);
                    startIndex = startIndex < 0 ? 0 : startIndex;
                    int endIndex = middleIndex + (SpeedSamplePopulationLimit / 2);
                    endIndex = endIndex > (speedList.Count - 1) ? speedList.Count - 1 : endIndex;
                    var middleList = new List<double>();
                    for (int j = startIndex; j <= endIndex; j++)
                    {
                        middleList.Add(speedList[j]);
                    }
                    speedList.Clear();
                    speedList.AddRange(middleList);
                    speedList.Sort(new SpeedComparer());
                }
                var count = SpeedSamplePopulationLimit;
                double i;
                var realCouunt = 0;
                // Averages only the centre of the first count entries. With a limit of 50,
                // minusItemCount is 20, so indexes 20 to 29 are used and 10 samples are averaged.
                var minusItemCount = (int)(count * 0.4);
                for (i = minusItemCount; i < (count - minusItemCount); i++)
                {
                    // The sample is counted before it is read. A non-positive value skipped while
                    // throttling is off, or an index that throws, still adds to the divisor.
                    realCouunt++;
                    try
                    {
                        double sp = speedList[(int)i];
                        if (oSettings.ThrottlingEnabled == false)
                        {
                            if (sp > 0)
                                dspeed += sp;
                        }
                        else
                            dspeed += sp;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (realCouunt > 0)
                    speed = (ulong)(dspeed / realCouunt);
                // The average is truncated to a whole number before being passed on, and the
                // result is truncated again to ulong.
                speed = (ulong)_identefier.GetAndUpdateNetworkSpeed((long)speed);
                return speed;
            }
        }

        /// <summary>
        /// Averages every queued download sample. When throttling is off, non-positive samples add
        /// nothing to the sum but still count in the divisor. After averaging, the oldest samples
        /// are dropped until at most nine remain.
        /// </summary>
        private double dCalculateDownloadSpeed()
        {
            double dspeed;
            lock (qDownloadTimes)
            {
                dspeed = 0;
                foreach (double speed in qDownloadTimes.ToArray())
                {
                    var sp = (double)speed;
                    if (oSettings.ThrottlingEnabled == false)
                    {
                        if (sp > 0)
                            dspeed += sp;
                    }
                    else
                        dspeed += sp;
                }
                dspeed /= qDownloadTimes.Count;
                // Queue.Dequeue removes the oldest sample first, so the samples kept are the most
                // recent ones.
                while (qDownloadTimes.Count >= 10)
                {
                    qDownloadTimes.Dequeue();
                }
                return dspeed;
            }
        }

        #endregion

        /// <summary>
        /// Tells the other end of the pipe this process's ID, formatted with sGUID and nID into the
        /// StartupInfo template. Any failure is logged and not thrown.
        /// </summary>
        public void vSendStartUpInfo()
        {
            try
            {
                ologger.LogToFile("BEGIN GET ProcessID", LogActionStatus.Succeeded, LogActionType.Load);
                int intProcessId = Process.GetCurrentProcess().Id;
                ologger.LogToFile("END GET ProcessID", LogActionStatus.Succeeded, LogActionType.Load);
                ologger.LogToFile("Sending StartupInfo to the Service :: Process ID ::  " + intProcessId, LogActionStatus.Succeeded, LogActionType.Load);
                vSendPipeMessage(string.Format(XmlTemplates.StartupInfo, sGUID, nID,intProcessId), true);
            }
            catch (Exception exp)
            {
                ologger.LogToFile("Exception while trying to send StartupInfo to the Service :: EX Message :: " + exp.Message, LogActionStatus.Succeeded, LogActionType.Load);
            }
        }

        private bool ThumbnailCallback()
        {
            return false;
        }

        /// <summary>
        /// Builds a thumbnail at the local path plus the remote path's extension. It returns null
        /// when that file already exists or generation throws. Otherwise it returns an OnlineFile
        /// made from the new thumbnail's hash and the original modification date.
        /// </summary>
        private OnlineFile oGenerateImageThumbnail(string sLocalImagePath, string sRemoteImagePath, int nHight, int nWidth, string sOrigianlFileModifcationDate, object oExifOrientationType)
        {
            ologger.LogToFile("BEGIN oGenerateImageThumbnail FUNCITON for the file :::" + sRemoteImagePath, LogActionStatus.Others, LogActionType.Resume);

            if (File.Exists(sLocalImagePath + Path.GetExtension(sRemoteImagePath)))
            {
                ologger.LogToFile("return from oGenerateImageThumbnail FUNCITON for the file :::" + sRemoteImagePath + "since it is exists", LogActionStatus.Others, LogActionType.Resume);
                return null;
            }

            string destinationPath = sLocalImagePath + Path.GetExtension(sRemoteImagePath);

            try
            {
                ThumbnailsGenerator generator = new ThumbnailsGenerator();
                // The string comparison is case-sensitive. Only the exact extension ".Sgsthumb"
                // passes 40 instead of 60 as the fifth argument.
                if (Path.GetExtension(sRemoteImagePath) == ".Sgsthumb")
                {
                    generator.vGenerateThumbnail(sLocalImagePath, destinationPath, nHight, nWidth, 40, oExifOrientationType);
                }
                else
                {
                    generator.vGenerateThumbnail(sLocalImagePath, destinationPath, nHight, nWidth, 60, oExifOrientationType);
                }
            }
            catch (Exception exp)
            {
                ologger.LogToFile("Error on oGenerateImageThumbnail  ex message  " + exp.Message, LogActionStatus.Others, LogActionType.Resume);
                return null;
            }
            ologger.LogToFile(" END oGenerateImageThumbnail FUNCITON for the file :::" + sRemoteImagePath, LogActionStatus.Others, LogActionType.Resume);

            return oGenerateThumbnailGSXML(destinationPath, sRemoteImagePath, sGenerateHash(destinationPath), sOrigianlFileModifcationDate);
        }

        /// <summary>
        /// Returns the SHA-256 of the file as lowercase hex. Each byte is padded to two characters,
        /// so 0x0A becomes "0a" and a full hash is 64 characters. On any failure it returns the
        /// empty string, and the exception is only logged.
        /// </summary>
        private string sGenerateHash(string sFilePath)
        {
            string sHashHdd = string.Empty;
            string sHex = string.Empty;
            FileStream sourceFile = null;
            try
            {
                byte[] contentBytes = File.ReadAllBytes(sFilePath);
                sourceFile = new FileStream(sFilePath, FileMode.Open, FileAccess.Read);
                byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(sourceFile);
                foreach (byte b in hash)
                {
                    sHex = b.ToString("X").ToLower();
                    // ToString("X") writes bytes below 16 as a single digit. The leading "0" keeps
                    // every byte two characters wide.
                    sHashHdd += (sHex.Length == 1 ? "0" : "") + sHex;
                }
            }
            catch (Exception exp)
            {
                ologger.LogToFile("Exception while generating Hash for the file " + sFilePath + "  ex message  " + exp.Message, LogActionStatus.Others, LogActionType.Resume);
            }
            finally
            {
                // The stream is closed in finally, so the file handle is released even when
                // reading or hashing throws.
                if (sourceFile != null)
                    sourceFile.Close();
            }
            return sHashHdd;
        }

        /// <summary>
        /// Writes sSource + ".gsxml" containing OnlineApi/GSXml with source, destination, flags,
        /// size, cost, hash, date and callback path. It returns a matching OnlineFile set to
        /// Pending upload at offset 0. It returns null on any exception, including a missing source
        /// file.
        /// </summary>
        private OnlineFile oGenerateThumbnailGSXML(string sSource, string sDestination, string sFileHash, string sOriginalFileModifcationDate)
        {
            ologger.LogToFile("BEGIN oGenerateThumbnailGSXML FUNCITON", LogActionStatus.Others, LogActionType.Resume);
            OnlineFile oFile = new OnlineFile();
            try
            {
                // FileName and FileSource hold the lowercased path. The SourcePath element keeps
                // the path in its original case.
                oFile.FileName = sSource.ToLower();
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xmlDocDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(xmlDocDeclaration);
                // ensure we have our root node...
                XmlElement rootElement = xmlDoc.CreateElement("OnlineApi");
                // ... and add it to the document...
                xmlDoc.AppendChild(rootElement);
                XmlElement gsXMLElement = xmlDoc.CreateElement("GSXml");

                rootElement.AppendChild(gsXMLElement);

                XmlElement pathSourceElement = null;
                pathSourceElement = xmlDoc.CreateElement("SourcePath");
                pathSourceElement.InnerText = sSource;
                gsXMLElement.AppendChild(pathSourceElement);
                oFile.FileSource = oFile.FileName;
                XmlElement pathDestinationElement = xmlDoc.CreateElement("DestinationPath");
                pathDestinationElement.InnerText = sDestination;
                gsXMLElement.AppendChild(pathDestinationElement);
                oFile.FileDestination = sDestination;

                XmlElement isSystemElement = xmlDoc.CreateElement("IsSystemFile");
                isSystemElement.InnerText = "False";
                gsXMLElement.AppendChild(isSystemElement);
                oFile.IsSystemFile = false;
                oFile.IsDalvoniaDataArchive = false;
                oFile.MachineKey = String.Empty;

                XmlElement isMetaElement = xmlDoc.CreateElement("IsThumbnail");
                isMetaElement.InnerText = "True";
                gsXMLElement.AppendChild(isMetaElement);
                oFile.IsThumbnailFile = true;

                // Both UploadSize and FileCost are the thumbnail's length on disk, because no
                // compression step happens here.
                oFile.FileCompressedSize = new FileInfo(sSource).Length;
                XmlElement pathCompressElement = xmlDoc.CreateElement("UploadSize");
                pathCompressElement.InnerText = oFile.FileCompressedSize.ToString();
                gsXMLElement.AppendChild(pathCompressElement);

                oFile.FileCost = oFile.FileCompressedSize;
                XmlElement pathCostElement = xmlDoc.CreateElement("FileCost");
                pathCostElement.InnerText = oFile.FileCost.ToString();
                gsXMLElement.AppendChild(pathCostElement);

                oFile.FileHash = sFileHash;
                XmlElement pathHashElement = xmlDoc.CreateElement("FileHash");
                pathHashElement.InnerText = sFileHash;
                gsXMLElement.AppendChild(pathHashElement);

                oFile.ModificationDate = sOriginalFileModifcationDate;
                XmlElement pathModificationDate = xmlDoc.CreateElement("ModificationDate");
                pathModificationDate.InnerText = sOriginalFileModifcationDate;
                gsXMLElement.AppendChild(pathModificationDate);

                XmlElement callBackPath = xmlDoc.CreateElement("CallbackPath");
                // The XML gets a callback path derived from the source, while the returned
                // object's CallBackPath is left empty.
                callBackPath.InnerText = sSource + "_CallbackPath";
                gsXMLElement.AppendChild(callBackPath);
                oFile.CallBackPath = string.Empty;

                // The sidecar is saved before the status fields are set. If saving throws, the
                // caller gets null rather than a partly filled object.
                Dalvonia.Settings.SaveXml(xmlDoc, sSource + ".gsxml");
                ologger.LogToFile("END oGenerateThumbnailGSXML FUNCITON", LogActionStatus.Others, LogActionType.Resume);
                oFile.FileOffset = 0;
                oFile.FileStatus = OnlineFileStatus.Pending;
                oFile.OnlineAction = OnlineAction.Upload;
                return oFile;
            }
            catch (Exception exp)
            {
                ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON ex message ::: " + exp.Message, LogActionStatus.Others, LogActionType.Resume);
                return null;
            }
        }
        
        /// <summary>
        /// Builds the common response skeleton: an XML declaration and an OnlineApi root holding a
        /// GUID element and a Response element with a type attribute and then an id attribute.
        /// Callers locate the Response element with the path "OnlineApi/Response" and add their
        /// children to it.
        /// </summary>
        private XmlDocument xmlDocBuildResponse(string sResoponseName, string sGUID, int nID)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            doc.AppendChild(docNode);

            XmlElement eleRootElemet = doc.CreateElement("OnlineApi");
            doc.AppendChild(eleRootElemet);

            XmlElement eleGUID = doc.CreateElement("GUID");
            eleGUID.InnerText = sGUID;
            eleRootElemet.AppendChild(eleGUID);

            XmlElement eleResponse = doc.CreateElement("Response");

            XmlAttribute attResponseName = doc.CreateAttribute("type");
            attResponseName.Value = sResoponseName;
            eleResponse.Attributes.Append(attResponseName);

            XmlAttribute attResponseId = doc.CreateAttribute("id");
            attResponseId.Value = nID.ToString();
            eleResponse.Attributes.InsertAfter(attResponseId, attResponseName);

            eleRootElemet.AppendChild(eleResponse);
            return doc;
        }

        /// <summary>
        /// Runs when a download ends. fileName may list several paths separated by "|", for example
        /// "a|b|" gives "a" and "b". For each path it writes a File entry, removes the file from
        /// the tracking collections and subtracts its size from TotalDownloadedSize. The finally
        /// block always releases a semaphore slot, may signal completion, sends the message and
        /// removes the current thread from the running set.
        /// </summary>
        private void onlineObject_DownloadComplete(string fileName, bool Succeded, LanreNor.DalvoniaErrorCodes errorCode,long lFileSizeFromServer)
        {
            XmlDocument xmlDoc = null;
            string sBackToWorkerCompleteResponse = string.Empty;
            try
            {
                #region << Clear progressed file path >>
                if (sDownloadProgressedFilePath == fileName)
                    sDownloadProgressedFilePath = string.Empty;
                #endregion

                #region << Remove file from DownloadProgres table >>                
                lock (_DownloadProgressTable)
                {
                    _DownloadProgressTable.Remove(fileName);
                }
                #endregion

                xmlDoc = xmlDocBuildResponse("DownloadComplete", sGUID, nID);
                XmlElement xmlResponse = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
               
                foreach (string sCurrentFile in fileName.TrimEnd('|').Split('|'))
                {                    
                    XmlElement eleFile = xmlDoc.CreateElement("File");
                    xmlResponse.AppendChild(eleFile);
              
                    XmlElement elePath = xmlDoc.CreateElement("Path");
                    elePath.InnerText = sCurrentFile;
                    eleFile.AppendChild(elePath);

                    XmlElement eleSuccess = xmlDoc.CreateElement("Success");
                    eleSuccess.InnerText = Succeded.ToString();
                    eleFile.AppendChild(eleSuccess);

                    XmlElement eleErrorCode = xmlDoc.CreateElement("ErrorCode");
                    eleErrorCode.InnerText = Convert.ToInt32(errorCode).ToString();
                    eleFile.AppendChild(eleErrorCode);

                    #region << add to resume process files>>
                    OnlineFile oDfile = null;
                    if (lstActionFiles.TryGetValue(sCurrentFile, out oDfile))
                    {
                        // lstActionFiles is changed under oLockObject. The link list also takes
                        // its own lock, which is the lock the progress callback uses for that
                        // list.
                        lock (oLockObject)
                        {
                            lstActionFiles.Remove(sCurrentFile);
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(oDfile) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                {
                                    lstFilesToBeDownloiadedFromLink.Remove(oDfile);
                                }
                            }
                        }
                        // Interlocked keeps the running total consistent while several download
                        // threads finish at once.
                        System.Threading.Interlocked.Add(ref TotalDownloadedSize, -oDfile.FileSize);
                    }
                    #endregion 

                    // A path that is not tracked ends the method from inside try. The finally
                    // block still runs, but sBackToWorkerCompleteResponse is still empty at that
                    // point, so that empty string is what gets sent.
                    if (oDfile == null)
                        return;
                } // foreach ends here                
                
                sBackToWorkerCompleteResponse = xmlDoc.OuterXml;
            }
            catch (Exception ex)
            {
                if (ologger != null)
                    ologger.LogToFile("Error creating the upload complete message! Continuing to next file.... EX ::::" + ex.Message, LogActionStatus.Others, LogActionType.ReLogin);
            }
            finally
            {
                try
                {
                    // A release that would exceed the semaphore's maximum throws
                    // SemaphoreFullException. That exception is ignored so the rest of the cleanup
                    // still runs.
                    oDownLoadSemaphore.Release();
                }
                catch (SemaphoreFullException) { }
                // The waiting thread is signalled when no linked files remain, or at any time when
                // bDownloadAppended is set.
                if (lstFilesToBeDownloiadedFromLink.Count == 0 || bDownloadAppended) // If all files have been downloaded, Signal the thread
                {
                    DownloadOperationCompletedSignal.Set();
                }
                vSendPipeMessage(sBackToWorkerCompleteResponse, true);
                lock (oCurrentlyRunnigActionThreads)
                {
                    oCurrentlyRunnigActionThreads.Remove(System.Threading.Thread.CurrentThread);
                }          
            }
        }

        /// <summary>
        /// Deletes the two per-file state files kept in the online temp folder. Their names are the
        /// hash of the file path with "_Remaing.dat" and "_CompressedFileInfo.xml" appended.
        /// File.Delete does not throw for a missing file, and any other error is ignored.
        /// </summary>
        public static void vDeleteStateFilesOnComplete(string sFilePath)
        {
            string sRemainingStatePath = Path.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.OnlineTempPath, HashGenerator.sComputeHashForString(sFilePath) + "_Remaing.dat");
            string sCompressedInfo = Dalvonia.Settings.GetInstance()._DalvoniaPaths.OnlineTempPath + Path.DirectorySeparatorChar + HashGenerator.sComputeHashForString(sFilePath) + "_CompressedFileInfo.xml";
            ologger.LogToFile("Remaining File Path: " + sRemainingStatePath);
            ologger.LogToFile("State Path: " + sCompressedInfo);
            try
            {
                File.Delete(sRemainingStatePath);
                File.Delete(sCompressedInfo);
            }
            catch (Exception)
            {
                //no problem
            }
        }

        /// <summary>
        /// Runs for each transferred buffer. The bytes are first added to the throttling counters
        /// that ThMonitor reads. Under oDownloadProgressLock, the resume offset is saved at chunk
        /// boundaries. A progress message is sent no more often than once per MinUpdateRate
        /// milliseconds.
        /// </summary>
        private void onlineObject_DownloadProgress(string fileName, long downloaded, long totalSize, int downloadCount, long TransferredBuffer,bool isVerify)
        {
            #region << Bandwidth Throttling >>
            
            System.Threading.Interlocked.Add(ref actualDownloaded,TransferredBuffer);           
            // _byteCount is the throttle's counter. Reset zeroes it from another code path, so the
            // update uses Interlocked.
            System.Threading.Interlocked.Add(ref _byteCount, TransferredBuffer);
            #endregion 

            lock (oDownloadProgressLock)
            {            
                OnlineFile oFileFromDownloadList = null;
                if (lstActionFiles.TryGetValue(fileName, out oFileFromDownloadList))
                {
                    int calculatedChunkSize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)oFileFromDownloadList.FileUnCompressedSize);
                    // The offset is saved only when downloaded is a whole number of chunks. With a
                    // 1048576-byte chunk, 3145728 bytes are saved (3 chunks) and 3000000 bytes are
                    // not.
                    if (downloaded % calculatedChunkSize == 0)
                    {
                        lock (lstActionFiles)
                        {
                            oFileFromDownloadList.FileStatus = OnlineFileStatus.Processing;
                            oFileFromDownloadList.FileOffset = Convert.ToInt64(downloaded);
                        }

                        lock (lstFilesToBeDownloiadedFromLink)
                        {
                            // IndexOf finds the entry in the list that matches the tracked file,
                            // and its status and offset are updated to match. A resume then starts
                            // from the same offset whichever collection it reads.
                            lstFilesToBeDownloiadedFromLink[lstFilesToBeDownloiadedFromLink.IndexOf(oFileFromDownloadList)].FileStatus = OnlineFileStatus.Processing;
                            lstFilesToBeDownloiadedFromLink[lstFilesToBeDownloiadedFromLink.IndexOf(oFileFromDownloadList)].FileOffset = Convert.ToInt64(downloaded);
                        }
                    }
                }

                TimeSpan ts = DateTime.UtcNow - _lastUpdate;
                // Duration() makes both spans non-negative. With MinUpdateRate 500, a callback 200
                // ms after the last message returns without sending anything.
                if (ts.Duration() < new TimeSpan(0, 0, 0, 0, oSettings.MinUpdateRate).Duration())
                    return;

                // The timestamp is updated only when a message will be sent, so skipped callbacks
                // do not push the next message back.
                _lastUpdate = DateTime.UtcNow;

                fileName = fileName.Trim();
                double dspeed = 0;
                long downloadedBytes = 0;
                long dozeens = 0;
                long totalBytes = 0;
                string cur_file = String.Empty;
                downloadedBytes = downloaded;
                cur_file = fileName;
                dozeens = downloadCount;
                totalBytes = totalSize;
                XmlDocument xmlDoc = xmlDocBuildResponse("DownloadProgress", sGUID, nID);
               
                XmlElement xmlResponse = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
                XmlAttribute attSpeed = xmlDoc.CreateAttribute("Speed");
                // dspeed is never changed after it is set to zero, so the Speed attribute is
                // always "0".
                attSpeed.Value = dspeed.ToString();
                xmlResponse.Attributes.Append(attSpeed);

                XmlAttribute attCount = xmlDoc.CreateAttribute("Count");
                attCount.Value = dozeens.ToString();
                xmlResponse.Attributes.InsertAfter(attCount, attSpeed);
                
                XmlElement eleFile = xmlDoc.CreateElement("File");
                xmlResponse.AppendChild(eleFile);

                XmlElement elePath = xmlDoc.CreateElement("Path");
                elePath.InnerText = cur_file;
                eleFile.AppendChild(elePath);

                XmlElement eleComplatedSize = xmlDoc.CreateElement("CompletedSize");
                eleComplatedSize.InnerText = downloadedBytes.ToString();
                eleFile.AppendChild(eleComplatedSize);

                XmlElement eleTotalSize = xmlDoc.CreateElement("TotalSize");
                // totalBytes was copied from totalSize, so this element carries totalSize whatever
                // the MaxTransfer setting is.
                eleTotalSize.InnerText = (oSettings.MaxTransfer > 1 ? totalBytes : totalSize).ToString();
                eleFile.AppendChild(eleTotalSize);

                vSendPipeMessage(xmlDoc.OuterXml, true);
            }
        }
    }
}
