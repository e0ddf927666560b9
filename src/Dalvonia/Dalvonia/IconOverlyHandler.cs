using System;
using System.Collections.Generic;
using System.Security.Principal;
using IconOverlyComm;
using System.Data.SQLite;

namespace Dalvonia
{
    public class IconOverlyHandler
    {
        private string sErrorMessage;
        public string ErrorMessage
        {
            get { return sErrorMessage; }
            set { sErrorMessage = value; }
        }

        private object lockObject = new object();

        private IconOverlyComm.CComWrapper oWrapper;

        public IconOverlyHandler()
        {
        }

        public void vStartIconOvelyEngine(string sStateFilePath)
        {
            try
            {
                oWrapper = new IconOverlyComm.CComWrapper(sStateFilePath);
            }
            catch (System.Exception ex)
            {
                ErrorMessage = ex.Message;
                CommonTypes.CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStartIconOvelyEngine ..... EX message :::" + ex.Message);
            }
        }

        public bool bSetIconStatus(string sFilePath, IconOverLyStatus enumStatus)
        {
            lock (lockObject)
            {
                try
                {    
                    oWrapper.UpdateFileStatus(sFilePath, (int)enumStatus);
                    return true;                    
                }
                catch (System.Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
        }

        public bool bDeleteStatus(string sFilePath)
        {
            lock (lockObject)
            {
                try
                {
                    oWrapper.RemoveFileInfo(sFilePath);
                    return true;
                }
                catch (System.Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
        }

        public bool bResetOvelryaEngine()
        {
            lock (lockObject)
            {
                try
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("START bResetOvelryaEngine");

                    oWrapper.Reset();

                    CommonTypes.CoreStaticMembers.ologger.LogToFile("END bResetOvelryaEngine");

                    return true;
                }
                catch (System.Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
        }


        public IconOverLyStatus enumGetFileStatus(string sFilePath)
        {
            try
            {
                IconOverLyStatus enumStatus = (IconOverLyStatus)oWrapper.GetFileStatus(sFilePath);
                return enumStatus;
            }
            catch (System.Exception ex)
            {
                ErrorMessage = ex.Message;
                return IconOverLyStatus.NotFound;
            }
        }

        public void vSaveOverLayStateToDisk()
        {
            try
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("START vSaveOverLayStateToDisk");

                oWrapper.SaveOverlayToDisk();

                CommonTypes.CoreStaticMembers.ologger.LogToFile("END vSaveOverLayStateToDisk");
            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vSaveOverLayStateToDisk ..... EX message :::" + ex.Message);
                ErrorMessage = ex.Message;
            }
        }

        public void vStopOvelrayEngine()
        {
            try
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("START vStopOvelrayEngine");

                oWrapper.Stop();

                CommonTypes.CoreStaticMembers.ologger.LogToFile("END vStopOvelrayEngine");

            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStopOvelrayEngine ..... EX message :::" + ex.Message);
                ErrorMessage = ex.Message;
            }
        }

        public void UpdateRemovedDirectoriesOverlay(string sNewDirectoryName, ref List<string> lstFilesPaths)
        {
            try
            {
                System.IO.DirectoryInfo oCurrentDir = new System.IO.DirectoryInfo(sNewDirectoryName);

                foreach (System.IO.DirectoryInfo subdir in oCurrentDir.GetDirectories())
                {
                    try
                    {
                        var subdirActual = subdir;

                        if ((subdir.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
                        {
                            try
                            {
                                if (!JunctionPoint.IsReparsePointAccessible(subdir.FullName)) continue;
                                var actualDirPath = JunctionPoint.GetTarget(subdir.FullName, true);
                                if (!string.IsNullOrEmpty(actualDirPath))
                                    subdirActual = new System.IO.DirectoryInfo(actualDirPath);
                                string sTargetPath = subdirActual.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                                string sCurrentPath = oCurrentDir.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                                if (sCurrentPath.StartsWith(sTargetPath, StringComparison.OrdinalIgnoreCase)) continue;
                            }
                            catch (Exception ex)
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + subdir.FullName, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
                            }

                        }

                        if (CommonTypes.CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            CommonTypes.CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(subdirActual.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                        }

                        UpdateRemovedDirectoriesOverlay(subdirActual.FullName, ref lstFilesPaths);
                    }
                    catch (System.Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + subdir.FullName, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
                    }

                }

                System.IO.FileInfo[] oSubFiles = oCurrentDir.GetFiles();
                foreach (System.IO.FileInfo file in oSubFiles)
                {
                    try
                    {
                        lstFilesPaths.Add(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to Update Ovelrya for  file: " + file.FullName, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
                    }
                }

            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sNewDirectoryName, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.SYNC);
            }
        }
    }

}
