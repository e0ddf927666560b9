using System.Collections.Generic;
using System.IO;
using Dalvonia.DataXMlHandler;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Xml;

namespace Dalvonia.BackupManager
{
    internal delegate void ReportProgress(string sFileName, double dPercentage,double dWholePercentage);
    internal delegate void ReportSpeed(double dSpeed);
    internal delegate void FileProcessingCompleted(string sFileName, DalvoniaErrorCodes enumResultErrorCode,bool bIsBlockLevelFile = false);
    internal delegate void BakupPluginErrorOcurred(DalvoniaErrorCodes enumErrorCode, string sErrorMessage);
    internal interface IBackupPlugin
    {        
        //is called to process file backup either to restore where it should be or backup to where it should go to cloud

        string vProcessFile(System.IO.FileSystemInfo fsiSourceFile, string sDestinationPath, bool bGenerateMetaData,
                            out bool bAborted,
                            LanreNor.ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData,
                            out bool bAborted,
                            LanreNor.ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData,
                            out bool bAborted,
                            LanreNor.ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData,out bool bAborted,
                            LanreNor.ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        //sets plugin settings as a set//converts them from settsings file .. readble strings
        bool bSetSettings(XmlDocument xdocSettings);
        
        //pause
        void vPause();
        
        //resume via this method
        void vResume();

        void ThMonitor();

        //abort specific file if its processed in plugin, if not, ignore the method
        void vAbortFile(string sFilePath);

        string Hash{get;}

        string SmallThumbnailHash { get; set; }

        string LargeThumbnailHash { get; set; }

        //event is called when the plugins calculates the speed
        event ReportSpeed ReportedSpeedEvent;

        //event is called when plugins completed any percentage of a file
        event ReportProgress ReportedProgressEvent;

        //envnet is called when the file is processed completely and returns the error code resulted
        event FileProcessingCompleted FileProcessingCompletedEvent;

        event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        // ---  Pipe advanced features -----

        bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage,
                                    CompressorFileInfo ExtraFileInfo = null);
        
        Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set;  }
    }
}

namespace Dalvonia
{
    public enum CSEStatus { Stopped = 0, Running = 1, Finalizing = 2}
}
