/*
 * Drives an external rdiff executable, found at RSyncExecPath, to build a signature for a file, a
 * delta of the file against that signature, or a patched file from a basis file and a delta.
 * Signature and delta files live in the RSyncTempFolder and RSyncBlocksTemp folders, named from
 * the hash string of the file location, and every method computes those names with the same two
 * helpers. DoRsync picks the step by whether the signature exists: the first call writes the
 * signature, and later calls write a delta. Signature and delta runs block the calling thread
 * until the process exits. The process is kept in a shared field so AbortRSyncOPs, called from
 * another thread, can kill it, while PatchRSync instead polls an abort event.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.DeltaManagers
{

    /// <summary>
    /// An instance holds one process slot, so it tracks only the most recently started run;
    /// overlapping calls on the same instance overwrite each other's process reference.
    /// </summary>
    public class RSyncManager
    {
        /// <summary>
        /// True only between starting a process and its wait returning; AbortRSyncOPs reads it to
        /// decide whether to kill.
        /// </summary>
        private bool _bIsrdiffRunning = false;
        /// <summary>
        /// Most recent process started by CreateSignature, DoRsync or PatchRSync; it stays set
        /// after the process exits, which is why AbortRSyncOPs also checks the running flag.
        /// </summary>
        private Process _rdiffProc = null;
        /// <summary>
        /// FailedRSync is returned on every failure path and SuccessSignatureCreated only from
        /// signature creation. Success comes from delta and patch runs, and GenerateSignature and
        /// GenerateDelta only come from UseRSync as its answer about which step is due.
        /// </summary>
        public enum ErrorCodes
        {
            Success,
            FailedRSync,
            GenerateSignature,
            SuccessSignatureCreated,
            GenerateDelta
        }

        public void AbortRSyncOPs()
        {
            // Does nothing before any run has started, or once the running flag is back to false.
            if (_rdiffProc == null)
                return;
            if (IsrdiffRunning())
                _rdiffProc.Kill();
        }

        public bool IsrdiffRunning()
        {
            return this._bIsrdiffRunning;
        }

        /// <summary>
        /// Static so callers can locate a signature without an instance. The location string is
        /// hashed through sComputeHashForString and given a .sig extension inside RSyncTempFolder,
        /// so the only input to the name is the location text, not the file contents.
        /// </summary>
        public static string GetSignatureFilePath(string sFileLocation)
        {
            Settings oSettings = Settings.GetInstance();
            string sSignFilePath = HashGenerator.sComputeHashForString(sFileLocation).ToString();
            sSignFilePath += ".sig";
            return Path.Combine(oSettings._DalvoniaPaths.RSyncTempFolder, sSignFilePath);
        }

        /// <summary>
        /// Same naming scheme as the signature but with a .zxd extension in RSyncBlocksTemp;
        /// DoRsync writes here and RemoveDeltaResidues deletes from here.
        /// </summary>
        public string GetDeltaFilePath(string sFileLocation)
        {
            Settings oSettings = Settings.GetInstance();
            string sDeltaFilePath = HashGenerator.sComputeHashForString(sFileLocation).ToString();
            sDeltaFilePath += ".zxd";
            return Path.Combine(oSettings._DalvoniaPaths.RSyncBlocksTemp, sDeltaFilePath);
        }


        /// <summary>
        /// Either delta or signature generation should be used, we can't generate both at the same time....
        /// To get updated signature we need to delete the existing one and then regenerate it
        /// </summary>
        /// <param name="sCurrentFilePath"></param>
        /// <returns></returns>
        public ErrorCodes UseRSync(string sCurrentFilePath)
        {
            // Only reports which step DoRsync would take next; it starts no process and changes no
            // files.
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Checking signature for file: " + sCurrentFilePath);
            string SignPath = RSyncManager.GetSignatureFilePath(sCurrentFilePath);
            if (File.Exists(SignPath))
                return ErrorCodes.GenerateDelta;
            else
                return ErrorCodes.GenerateSignature;
        }

        /// <summary>
        /// removes File's signature and delta file from Volumes' RSyncTemp folder if they exist
        /// </summary>
        /// <param name="sFileLocation">File path whose residues are deleted</param>
        /// <param name="removeDeltaOnly">Keep the signature file and delete only the delta file</param>
        public void RemoveDeltaResidues(string sFileLocation , bool removeDeltaOnly)
        {
            string SignPath;
            // When true, only the delta goes and the signature is kept, so the next DoRsync
            // produces a delta rather than a fresh signature; DoRsync itself calls this with true
            // before each delta run.
            if(removeDeltaOnly==false)
            {
                 SignPath = RSyncManager.GetSignatureFilePath(sFileLocation);
                 if (File.Exists(SignPath))
                 {
                     // A delete failure is logged as a warning and swallowed, so the method does
                     // not throw for a locked or read-only file and the delta removal below still
                     // runs.
                     try
                     {
                         File.Delete(SignPath);
                     }
                     catch (Exception ex)
                     {
                         Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + SignPath, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.FileException);
                         Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.FileException);
                     }
                 }
            }
           
            // The delta is removed in both modes.
            string BlocksPath = GetDeltaFilePath(sFileLocation);
            if (File.Exists(BlocksPath))
            {
                try
                {
                    File.Delete(BlocksPath);
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + BlocksPath, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.FileException);
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.FileException);
                }
            }
        }




        private ErrorCodes CreateSignature(string source , out string signaturePath , string VolumePath=null)
        {
            // Stays FailedRSync unless the signature file is found after a clean exit.
            ErrorCodes retErrCode = ErrorCodes.FailedRSync;
            string signatureFullName = GetSignatureFilePath(source);
            // Value for the -c option, mapped from NumberofCPUCores: 1 core gives "0", 2 cores
            // give "1", and any other count, such as 0 or 8, gives "2".
            string threadnumber = "2";

            switch (Dalvonia.CommonTypes.CoreStaticMembers.oSettings.NumberofCPUCores)
            {
                case 1:
                    threadnumber = "0";
                    break;
                case 2:
                    threadnumber = "1";
                    break;
                default:
                    threadnumber = "2";
                    break;
            }
           

            // The tool writes into this folder, so it is created first when absent.
            if(!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder))
            {
                Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder);
            }
            
            // On Mac the format string has no {0}, so the core value is dropped and no -c option
            // is passed. VolumePath, when given, is read instead of source, yet the signature name
            // stays keyed on source, so later lookups by source still find it. Example: 4 cores,
            // no VolumePath, not Mac gives: signature -c 2 "source" "hash.sig path".
            string sArguments = string.Format(Platform.IsMacRunning() ? "signature \"{1}\" \"{2}\"" : "signature -c {0} \"{1}\" \"{2}\"", threadnumber, string.IsNullOrEmpty(VolumePath) ? source : VolumePath, signatureFullName);
            Settings oSetting = Settings.GetInstance();




            //Start new process as process itself
            ProcessStartInfo psi;
            try
            {
                // With shell execute and no redirection, the only results read back are the exit
                // code and the output file on disk.
                psi = new ProcessStartInfo() //no need to setup redirection , everything is in the file output
                {
                    FileName = oSetting._DalvoniaPaths.RSyncExecPath,
                    Arguments = sArguments,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = oSetting._DalvoniaPaths.RootDirectory
                };

                // Process.Start can return null when no new process is started, which is reported
                // as a failure with an empty path.
                _rdiffProc = Process.Start(psi);
                if (_rdiffProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArguments, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    signaturePath = string.Empty;
                    return ErrorCodes.FailedRSync;
                }
                // The flag brackets the blocking wait so AbortRSyncOPs, on another thread, kills
                // only while the run is in progress.
                _bIsrdiffRunning = true;
                _rdiffProc.WaitForExit();
                _bIsrdiffRunning = false;

                // A nonzero exit code is treated as failure even if a signature file was written.
                if (_rdiffProc.ExitCode != 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    signaturePath = string.Empty;
                    return ErrorCodes.FailedRSync;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArguments, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileException);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileException);
                signaturePath = string.Empty;
                return ErrorCodes.FailedRSync;
            }

            // Success is judged by the file existing after a clean exit; the out path is filled
            // with the real path only here.
            if (!string.IsNullOrEmpty(signatureFullName) && File.Exists(signatureFullName))
            {
                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("signature file generated: " + signatureFullName);
                retErrCode = ErrorCodes.SuccessSignatureCreated;
                signaturePath = signatureFullName;
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(signatureFullName) ? "RSync signature completed but output path string got corrupted in memory" : "Rsync signature Completed but no signature file was generated", JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.SignatureGeneration);
                signaturePath = string.Empty;
            }

            return retErrCode;


        }

        


        /// <summary>
        /// Generates the file's signature if none exists, otherwise generates a delta file against the existing signature
        /// </summary>
        /// <returns>
        /// ErrorCodes result of the operation
        /// </returns>
        public ErrorCodes DoRsync(string source, out string Output , string VolumePath = null)
        {
            CoreStaticMembers.ologger.LogToFile("DoRsync.Begin");
            // Validation failures return FailedRSync with an empty Output before any path is
            // computed.
            if (string.IsNullOrEmpty(source))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                CoreStaticMembers.ologger.LogToFile("DoRsync.End");
                Output = string.Empty;
                return ErrorCodes.FailedRSync;
            }


            if (!File.Exists(source))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, File not found: " + source, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                CoreStaticMembers.ologger.LogToFile("DoRsync.End");
                Output = string.Empty;
                return ErrorCodes.FailedRSync;
            }







            //set up file paths for signature and delta files
            string SignatureFile = GetSignatureFilePath(source);


            // First call for a location: with no signature yet, this run only creates it and
            // returns SuccessSignatureCreated with its path in Output; the delta is made on a
            // later call.
            if (!File.Exists(SignatureFile))
            {
                return CreateSignature(source, out Output, VolumePath);
            }

            //generate/update blocks and return its path
            CoreStaticMembers.ologger.LogToFile("Removing old block files");
            
            // Deletes the previous delta so that the File.Exists check after the run reflects this
            // run's output rather than an earlier file.
            RemoveDeltaResidues(source , true);


            
            // Same core mapping as in CreateSignature.
            string threadnumber = "2";

            switch (Dalvonia.CommonTypes.CoreStaticMembers.oSettings.NumberofCPUCores)
            {
                case 1:
                    threadnumber = "0";
                    break;
                case 2:
                    threadnumber = "1";
                    break;
                default:
                    threadnumber = "2";
                    break;
            }


            if(!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp))
            {
                Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp);
            }

            string outputfile = GetDeltaFilePath(source);
            string sArguments = string.Empty;
            // Argument order is signature, new file, delta output. The new file is VolumePath when
            // given, while both file names stay keyed on source. Example: 2 cores on Windows
            // gives: delta -c 1 "sig" "source" "delta".
            sArguments = string.Format(Platform.IsMacRunning() ? "delta \"{1}\" \"{2}\" \"{3}\"" : "delta -c {0} \"{1}\" \"{2}\" \"{3}\"", threadnumber, SignatureFile, string.IsNullOrEmpty(VolumePath) ? source : VolumePath, outputfile);
            Settings oSetting = Settings.GetInstance();
            try
            {
                // Same start, null check and exit-code handling as CreateSignature, but with the
                // delta arguments.
                ProcessStartInfo psi = new ProcessStartInfo() //no need to setup redirection , everything is in the file output
                {
                    FileName = oSetting._DalvoniaPaths.RSyncExecPath,
                    Arguments = sArguments,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = oSetting._DalvoniaPaths.RootDirectory
                };

                _rdiffProc = Process.Start(psi);
                if (_rdiffProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArguments, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    CoreStaticMembers.ologger.LogToFile("Rsync.End");
                    Output = string.Empty;
                    return ErrorCodes.FailedRSync;
                }
                // Blocks the caller until the delta run ends; AbortRSyncOPs from another thread is
                // the only way to cut it short.
                _bIsrdiffRunning = true;
                _rdiffProc.WaitForExit();
                _bIsrdiffRunning = false;

                if (_rdiffProc.ExitCode != 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    CoreStaticMembers.ologger.LogToFile("Rsync.End");
                    Output = string.Empty;
                    return ErrorCodes.FailedRSync;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArguments, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileException);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileException);
                CoreStaticMembers.ologger.LogToFile("Rsync.End");
                Output = string.Empty;
                return ErrorCodes.FailedRSync;
            }


            // A missing delta after a clean exit is only logged. The method still returns Success
            // with an empty Output, so callers must test Output to know whether a delta exists.
            if (!string.IsNullOrEmpty(outputfile) && File.Exists(outputfile))
            {
                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("Delta file generated: " + outputfile);
                Output = outputfile;
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(outputfile) ? "rdiff completed but output delta path string got corrupted in memory" : "rdiff Completed but no delta file was generated", JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.SignatureGeneration);
                Output = string.Empty;
                
            }
            return ErrorCodes.Success;
        }



        /// <summary>
        /// Applies a delta file to the source file and writes the result to the destination file
        /// </summary>
        /// <returns>
        /// ErrorCodes result of the operation
        /// </returns>
        public ErrorCodes PatchRSync(string SourceFile, string DeltaFile, string DestinationFile , ManualResetEvent AbortHandle)
        {
            CoreStaticMembers.ologger.LogToFile("PatchRSync.Begin");
            // Only the source and delta paths are checked; an empty DestinationFile is passed
            // through to the tool.
            if (string.IsNullOrEmpty(SourceFile) || string.IsNullOrEmpty(DeltaFile))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                return ErrorCodes.FailedRSync;
            }

             string sArguments = string.Empty;
            // No -c option and no Mac variant here; argument order is basis file, delta, output
            // file.
            sArguments = string.Format("patch \"{0}\" \"{1}\" \"{2}\"", SourceFile, DeltaFile, DestinationFile);
            Settings oSetting = Settings.GetInstance();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo() //no need to setup redirection , everything is in the file output
                {
                    FileName = oSetting._DalvoniaPaths.RSyncExecPath,
                    Arguments = sArguments,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = oSetting._DalvoniaPaths.RootDirectory
                };
                _rdiffProc = Process.Start(psi);
                if (_rdiffProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArguments, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                    return ErrorCodes.FailedRSync;
                }
                _bIsrdiffRunning = true;

                // Set when the abort event stops the run, so a killed process counts as failure
                // whatever exit code it reports.
                bool bAborted=false;


                // Polls instead of blocking so the abort event can be honoured. Each pass tests
                // the event without waiting, then sleeps 500 ms, so an abort is noticed within
                // about half a second.
                while (!_rdiffProc.HasExited)
                {
                    if (AbortHandle.WaitOne(0))
                    {
                        _rdiffProc.Kill();
                        bAborted = true;
                        break;
                    }

                    Thread.Sleep(500);

                }


                _bIsrdiffRunning = false;

                // A nonzero exit code or an abort both give FailedRSync; the log line shows the
                // exit code even for an abort.
                if (_rdiffProc.ExitCode != 0 || bAborted)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.SignatureGeneration);
                    CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                    return ErrorCodes.FailedRSync;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArguments, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileException);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileException);
                CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                return ErrorCodes.FailedRSync;
            }
            // As in DoRsync, a missing output file is only logged and Success is still returned,
            // so callers that need the patched file must check that it exists.
            if (!string.IsNullOrEmpty(DestinationFile) && File.Exists(DestinationFile))
            {
                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("File generated: " + DestinationFile);
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(DestinationFile) ? "rdiff completed but output block path string got corrupted in memory" : "rdiff Completed but no block file was generated", JalteTra.LogActionStatus.Warning, JalteTra.LogActionType.SignatureGeneration);
            }
            return ErrorCodes.Success;
        }

}
}
