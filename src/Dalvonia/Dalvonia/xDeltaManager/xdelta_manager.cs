/*
 * Runs the external xdelta executable to build block files for changed files and to rebuild files
 * from a base plus a block. Base and block names come from a hash of the original path plus its
 * extension, placed in two temp folders, so the same path always maps to the same pair. DoxDelta
 * needs an existing base and a versioning-cache entry, clears the old block, then encodes and
 * waits. MergeDeltaFiles decodes while polling an abort event. _xDProc and _bIsXdeltaRunning hold
 * the current run, which lets AbortXDeltaOPs kill it from another thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.xDeltaManager
{
    public class xdeltaManager
    {
        /// <summary>
        /// ErrFailFindBase means no usable base copy or cache record; ErrStartNewVersion means the
        /// file has grown too far past its base, as IsUseXdeltaOnFile measures it.
        /// </summary>
        public enum ErrorCodes
        {
            ErrSuccess = 0,
            ErrFailedxDelta,
            ErrFailFindBase,
            ErrStartNewVersion
        };

        /// <summary>
        /// Set only around the wait in DoxDelta and the poll loop in MergeDeltaFiles;
        /// AbortXDeltaOPs reads it to decide whether to kill.
        /// </summary>
        bool _bIsXdeltaRunning = false;
        /// <summary>
        /// Keeps the last started process even after it exits; each new run replaces it.
        /// </summary>
        Process _xDProc = null;

        /// <summary>
        /// Appends a backslash unless the path is null, empty or already ends with one; for example
        /// "C:\Temp" becomes "C:\Temp\".
        /// </summary>
        static string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
            {
                return stPath;
            }

            if (!stPath.EndsWith("\\"))
            {
                stPath += "\\";
            }

            return stPath;
        }

        /// <summary>
        /// Does nothing when no process was ever started, or when the flag says none is running, so
        /// a process kept from an earlier finished run is left alone.
        /// </summary>
        public void AbortXDeltaOPs()
        {
            if (_xDProc == null)
            {
                return;
            }

            if (IsXdeltaRunning())
            {
                _xDProc.Kill();
            }
        }

        public bool IsXdeltaRunning()
        {
            return _bIsXdeltaRunning;
        }

        /// <summary>
        /// Example: for C:\Docs\report.docx the result is the xDelta temp folder, with a backslash
        /// added if missing, followed by the hash's decimal digits and ".docx".
        /// </summary>
        public static string GetBaseFilePath(string sFileLocation)
        {
            Settings settings = Settings.GetInstance();
            string fileName = HashGenerator.sComputeHashForString(sFileLocation).ToString();
            fileName += Path.GetExtension(sFileLocation);
            return AddBS(settings._DalvoniaPaths.xDeltaTempFolder) + fileName;
        }

        /// <summary>
        /// Unlike GetBaseFilePath, this uses the block folder setting as is, so the setting must
        /// already end with a separator for the name to land inside that folder.
        /// </summary>
        public string GetBlockFilePath(string sFileLocation)
        {
            Settings settings = Settings.GetInstance();
            string fileName = HashGenerator.sComputeHashForString(sFileLocation).ToString();
            fileName += Path.GetExtension(sFileLocation);
            return settings._DalvoniaPaths.xDeltaBlocksTemp + fileName;
        }

        /// <summary>
        /// Returns ErrFailFindBase when no base exists yet; otherwise it compares file sizes, not
        /// contents. A missing current file makes Length throw instead of returning a code.
        /// </summary>
        public ErrorCodes IsUseXdeltaOnFile(string sCurrentFilePath)
        {
            CoreStaticMembers.ologger.LogToFile("Comparing current file size to base size in temp");
            string strbaseFilePath = xdeltaManager.GetBaseFilePath(sCurrentFilePath);
            
            //xDelta not used before on this file
            if (!File.Exists(strbaseFilePath))
            {
                return ErrorCodes.ErrFailFindBase;
            }

            FileInfo fBasefile = new FileInfo(strbaseFilePath);

            FileInfo fCurrentFile = new FileInfo(sCurrentFilePath);

            // Sizes become float, which is exact only up to 16,777,216 bytes; beyond that the 60%
            // test works on rounded values.
            float fBaseSize = fBasefile.Length;
            float fCurrentFileSize = fCurrentFile.Length;
            float fDelta = fCurrentFileSize - fBaseSize;
            float f60PercentOfBase = 0.60f * fBaseSize;

            // Example: base 1,000,000 bytes and current 1,700,000 give a delta of 700,000 ≥
            // 600,000, so ErrStartNewVersion; current 1,500,000 gives 500,000, so ErrSuccess. A
            // smaller current file gives a negative delta and success, and a zero-byte base makes
            // every size start a new version.
            if (fDelta >= f60PercentOfBase)
            {
                CoreStaticMembers.ologger.LogToFile("Block size is getting closer to original file size.. need to replace base file");
                CoreStaticMembers.ologger.LogToFile("Base file size = " + fBaseSize.ToString() + " bytes");
                // The value logged as the block size is the current file's size.
                CoreStaticMembers.ologger.LogToFile("Block file size = " + fCurrentFileSize.ToString() + " bytes");
                CoreStaticMembers.ologger.LogToFile("DoxDelta.End");
                return ErrorCodes.ErrStartNewVersion;
            }

            return ErrorCodes.ErrSuccess;
        }

        /// <summary>
        /// Deletes the block file, and also the base when bRemoveBlockOnly is false. A failed
        /// delete is only logged as a warning and never thrown, so callers get no failure signal.
        /// </summary>
        public void RemoveDeltaResidues(string sFileLocation, bool bRemoveBlockOnly)
        {
            //Remove base.
            if (bRemoveBlockOnly == false)
            {
                string strFilePath = xdeltaManager.GetBaseFilePath(sFileLocation);
                if (File.Exists(strFilePath))
                {
                    try
                    {
                        File.Delete(strFilePath);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + strFilePath, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Error);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Error);
                    }
                }
            }

            string strNewblockfile = this.GetBlockFilePath(sFileLocation);
            if (File.Exists(strNewblockfile))
            {
                try
                {
                    File.Delete(strNewblockfile);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + strNewblockfile, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Error);
                }
            }
        }

        //Execute xDelta to generate block file.
        public ErrorCodes DoxDelta(string sOriginalLocation, out string sBlockFile, string sVolumePath = null)
        {
            // Every early return sets sBlockFile to empty and returns a failure code; the out
            // value is the only sign of a usable block, as the end of the method shows.
            CoreStaticMembers.ologger.LogToFile("DoxDelta.Begin");
            //Check if original file exists
            if (string.IsNullOrEmpty(sOriginalLocation))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                CoreStaticMembers.ologger.LogToFile("DoxDelta.End");
                sBlockFile = string.Empty;
                return ErrorCodes.ErrFailedxDelta;
            }

            if (File.Exists(sOriginalLocation) == false)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, File not found: " + sOriginalLocation, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                CoreStaticMembers.ologger.LogToFile("DoxDelta.End");
                sBlockFile = string.Empty;
                return ErrorCodes.ErrFailedxDelta;
            }

            // make sure base file exists in xDelta Temp
            ulong ulPathHash = HashGenerator.sComputeHashForString(sOriginalLocation);
            bool bFileBackedup = false;
            // Without a versioning manager bFileBackedup stays false, so the method always returns
            // ErrFailFindBase.
            if (CoreStaticMembers.oVersioningManager != null)
            {
                bFileBackedup = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulPathHash);
            }
            
            string strBaseFile = xdeltaManager.GetBaseFilePath(sOriginalLocation);

            // if file not already backed up or the base file is missing.. then allow creating 1 base 
            if (!File.Exists(strBaseFile) || !bFileBackedup)
            {
                if (!bFileBackedup)
                {
                    CoreStaticMembers.ologger.LogToFile("File has never been backed up before as its not found in DB");
                }
                CoreStaticMembers.ologger.LogToFile("Base file not found in xDelta Temp: " + strBaseFile, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                CoreStaticMembers.ologger.LogToFile("DoxDelta.End");
                sBlockFile = string.Empty;
                return ErrorCodes.ErrFailFindBase;
            }

            //Remove old block files if they exist
            CoreStaticMembers.ologger.LogToFile("Removing old block files");
            // Clears only the previous block and keeps the base, so the File.Exists check after
            // the run can only see output from this run.
            RemoveDeltaResidues(sOriginalLocation,true);

            string strCommandLineCPUMode = "";
            // On Mac icpu is 0, so no option is added. Only core counts 1 and 2 add -G:1 or -G:2;
            // any other count leaves the option empty.
            int icpu = Platform.IsMacRunning() ? 0 : CoreStaticMembers.oSettings.NumberofCPUCores;
            switch (icpu)
            {
                case 1:
                    strCommandLineCPUMode = "-G:1";
                    break;
                case 2:
                    strCommandLineCPUMode = "-G:2";
                    break;
            }
            //repository path
            string strNewBlockFile = GetBlockFilePath(sOriginalLocation);
            
            string strCommandline = String.Empty;
            // With sVolumePath set, xdelta reads its input from that path, while the base and
            // block names still come from sOriginalLocation. In the arguments, -e encodes and -s
            // names the base as source, followed by the input and the output.
            if (string.IsNullOrEmpty(sVolumePath))
            {
                strCommandline = String.Format
                    ("-e {0} -s \"{1}\" \"{2}\" \"{3}\"", strCommandLineCPUMode, strBaseFile, sOriginalLocation, strNewBlockFile);
            }
            else
            {
                strCommandline = String.Format
                    ("-e {0} -s \"{1}\" \"{2}\" \"{3}\"", strCommandLineCPUMode, strBaseFile, sVolumePath, strNewBlockFile);
            }

            Settings settings = Settings.GetInstance();
            try
            {
                ProcessStartInfo pInfo = new ProcessStartInfo();
                pInfo.FileName = settings._DalvoniaPaths.xDeltaExecPath;
                pInfo.Arguments = strCommandline;
                pInfo.CreateNoWindow = true;
                pInfo.UseShellExecute = true;
                pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pInfo.WorkingDirectory = settings._DalvoniaPaths.RootDirectory;
                // Process.Start throws if the executable cannot be started; the catch below turns
                // that into ErrFailedxDelta.
                _xDProc = Process.Start(pInfo);
                if (_xDProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running xdelta3.exe with params: " + strCommandline, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                    CoreStaticMembers.ologger.LogToFile("DoxDelta.End");
                    sBlockFile = string.Empty;
                    return ErrorCodes.ErrFailedxDelta;
                }

                _bIsXdeltaRunning = true;
                // Waits with no timeout; only AbortXDeltaOPs from another thread can end it early,
                // and the exit-code check then decides the result.
                _xDProc.WaitForExit();
                _bIsXdeltaRunning = false;

                // Any non-zero exit code is a failure; a partial block file is not removed here.
                if (_xDProc.ExitCode != 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: " + _xDProc.ExitCode.ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                    CoreStaticMembers.ologger.LogToFile("DoxDelta.End");
                    sBlockFile = string.Empty;
                    return ErrorCodes.ErrFailedxDelta;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running xdelta3.exe with params: " + strCommandline, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("DoxDelta.End");
                sBlockFile = string.Empty;
                return ErrorCodes.ErrFailedxDelta;
            }

            //just do a final check on output block file and make sure its valid
            if (!string.IsNullOrEmpty(strNewBlockFile) && File.Exists(strNewBlockFile))
            {
                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("Block file generated: " + strNewBlockFile);
                sBlockFile = strNewBlockFile;
            }
            else
            {
                if (string.IsNullOrEmpty(strNewBlockFile))
                {
                    CoreStaticMembers.ologger.LogToFile("xDelta completed but output block path string got corrupted in memory", JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Failed);
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("xDelta Completed but no block file was generated", JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Failed);
                }
                sBlockFile = string.Empty;
            }

            return ErrorCodes.ErrSuccess;
        }

        //Restore by merging Base file + delta file into destination file
        public ErrorCodes MergeDeltaFiles(string SourceFile, string DeltaFile, string DestinationFile,System.Threading.ManualResetEvent AbortHandle)
        {
            // SourceFile is the base and DeltaFile the block; xdelta -d writes their merge to
            // DestinationFile. Only the two inputs are checked up front.
            CoreStaticMembers.ologger.LogToFile("MergeDeltaFiles.Begin");

            //Check if the input paths are specified
            if (string.IsNullOrEmpty(SourceFile) || string.IsNullOrEmpty(DeltaFile))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);                
                CoreStaticMembers.ologger.LogToFile("MergeDeltaFiles.End");
                return ErrorCodes.ErrFailedxDelta;
            }

            string strCommandline = string.Empty;
            strCommandline = String.Format
                ("-d -s \"{0}\" \"{1}\" \"{2}\"", SourceFile, DeltaFile, DestinationFile);

            Settings settings = Settings.GetInstance();
            try
            {
                ProcessStartInfo pInfo = new ProcessStartInfo();
                pInfo.FileName = settings._DalvoniaPaths.xDeltaExecPath;
                pInfo.Arguments = strCommandline;
                pInfo.CreateNoWindow = true;
                pInfo.UseShellExecute = true;
                pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pInfo.WorkingDirectory = settings._DalvoniaPaths.RootDirectory;
                _xDProc = Process.Start(pInfo);
                if (_xDProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running xdelta3.exe with params: " + strCommandline, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                    CoreStaticMembers.ologger.LogToFile("MergeDeltaFiles.End");
                    return ErrorCodes.ErrFailedxDelta;
                }

                _bIsXdeltaRunning = true;
                bool bAborted = false;
                while (_xDProc.HasExited == false)
                {
                    // WaitOne(0) tests the abort event without blocking. The loop checks it and
                    // the process state every 500 ms, so an abort takes effect within about half a
                    // second.
                    if (AbortHandle.WaitOne(0))
                    {
                        // After Kill the process may not have exited yet. Reading ExitCode below
                        // then throws, and the catch returns ErrFailedxDelta, the same result as
                        // the bAborted test.
                        _xDProc.Kill();
                        bAborted = true;
                        break;
                    }

                    System.Threading.Thread.Sleep(500);
                }
                _bIsXdeltaRunning = false;

                // An abort counts as failure even when the exit code is 0.
                if (_xDProc.ExitCode != 0 || bAborted)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: " + _xDProc.ExitCode.ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Failed);
                    CoreStaticMembers.ologger.LogToFile("MergeDeltaFiles.End");
                    return ErrorCodes.ErrFailedxDelta;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running xdelta3.exe with params: " + strCommandline, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("MergeDeltaFiles.End");
                return ErrorCodes.ErrFailedxDelta;
            }

            //just do a final check on output file and make sure its valid
            if (!string.IsNullOrEmpty(DestinationFile) && File.Exists(DestinationFile))
            {
                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("File generated: " + DestinationFile);
            }
            else
            {
                if (string.IsNullOrEmpty(DestinationFile))
                {
                    CoreStaticMembers.ologger.LogToFile("xDelta completed but output block path string got corrupted in memory", JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Failed);
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("xDelta Completed but no block file was generated", JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.Failed);
                }             
            }

            return ErrorCodes.ErrSuccess;
        }
    }
}
