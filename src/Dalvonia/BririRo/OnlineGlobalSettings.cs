/*
 * Holds the global transfer settings read from an OnlineApi XML document. nLoadGloabalSettings
 * fills the fields from nodes under OnlineApi/Action/Global. It builds the plugin DLL path and
 * class name from the Client element's Name attribute, appends ChunkSize, BufferSize and
 * TempDirPath elements to that Client element, and keeps its outer XML as PluginSettings. It
 * returns 99 on success and -99 on any failure. Most properties are read-only, so their values
 * come only from a load.
 */
using System;
using System.Xml;
using System.IO;
namespace BririRo
{
    public class OnlineGlobalSettings
    {
        private string sPipeName;       
        private int nMaxTransfer;
        private string sTempDirectoryPath;
        private string sStatePath;
        private string sLongPathFolder;
        private string sMergeFolder;
        private int nChunkSize;
        /// <summary>
        /// Default used only if no load runs, since a successful load sets it to 16384.
        /// </summary>
        private int nStreamingBufferSize = 4096;
        private int nMaxDownloadFileSize;
        private int nMaxDownloadedFilesPerGroup;
        private int nMaxUploadFileSize;
        private int nMaxUploadedFilesPerGroup;
        private int nMinUpdateRate;
        private int nMaxNameLength;
        /// <summary>
        /// Kept unless the document has a PortNumber node.
        /// </summary>
        private int nPortNumber=8001;
        private double dMaxSpeed;
        private bool bThrottlingEnabled;
        /// <summary>
        /// Placeholders filled during load; for example, an assembly in C:\App and Client Name
        /// "Foo" give C:\App\Foo.dll, and then class Timeline.Online.Foo.
        /// </summary>
        private string sPluginName=@"%DIR%" + Path.DirectorySeparatorChar + @"%Name%.dll";
        private string sClassName="Timeline.Online.%Name%";
        private string sPluginSettings;
     
        public string PipeName
        {
            get { return sPipeName; } 
        }
           
        public int MaxTransfer
        {
            get{return nMaxTransfer;}
        }

        public string TempDirectoryPath
        {
            get{return sTempDirectoryPath;}
        }

        public string StatePath
        {
            get { return sStatePath; }
        }

        public string LongPathFolder
        {
            get { return sLongPathFolder; }
        }

        public string MergeFolder
        {
            get { return sMergeFolder; }
        }

        public int ChunkSize
        {
            get{return nChunkSize;}
        }
        
        public int MaxDownloadFileSize
        {
            get{return nMaxDownloadFileSize;}
        }

        public int MaxDownloadedFilesPerGroup
        {
            get{return nMaxDownloadedFilesPerGroup;}
        }

        public int MaxUploadFileSize
        {
            get{return nMaxUploadFileSize;}
        }

        public int MaxUploadedFilesPerGroup
        {
            get{return nMaxUploadedFilesPerGroup;}
        }
        
        public int MinUpdateRate
        {
            get { return nMinUpdateRate; }
        }

        public int MaxNameLength
        {
            get { return nMaxNameLength; }
        }

        public double MaxSpeed
        {
            get { return dMaxSpeed; }
        }

        public bool ThrottlingEnabled
        {
            get { return bThrottlingEnabled; }
        }

        public string PluginName
        {
            get { return sPluginName; }
        }

        public string ClassName
        {
            get { return sClassName; }
        }

        public string PluginSettings
        {
            get { return sPluginSettings; }
        }

        public int StreamingBufferSize
        {
            get { return nStreamingBufferSize; }
            set { nStreamingBufferSize = value; }
        }

        public int PortNumber
        {
            get { return nPortNumber; }
            set { nPortNumber = value; }
        }


        /// <summary>
        /// Nodes read with a direct InnerText call are required: if one is missing, a
        /// NullReferenceException is caught and -99 is returned. Numeric text that does not parse
        /// fails the same way. Fields assigned before the failure keep their new values.
        /// </summary>
        public  int nLoadGloabalSettings(XmlDocument xdocSettings)
        {
            int nRetVal = 0x00;
            //Getting the pipe name

            try
            {
                this.sPipeName = xdocSettings.SelectSingleNode("OnlineApi/GUID").InnerText.Trim();
                // getting max transfer speed
                this.nMaxTransfer = Convert.ToInt32(xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxTransfer").InnerText.Trim());
                // Gettting temp folders
                this.sTempDirectoryPath = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/TempDir").InnerText.Trim();
                // The state path always matches the temp directory; there is no separate node for
                // it.
                this.sStatePath = this.sTempDirectoryPath;
                // Getting Packet Size
                this.nChunkSize = Convert.ToInt32(xdocSettings.SelectSingleNode("OnlineApi/Action/Global/ChunkSize").InnerText.Trim());
                // Overrides both the field default and any value set through StreamingBufferSize
                // before the load.
                this.nStreamingBufferSize = 16384;

                this.nMaxDownloadFileSize = Convert.ToInt32(xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxDownloadFileSize").InnerText.Trim());

                this.nMaxDownloadedFilesPerGroup = Convert.ToInt32(xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxDownloadedFilesPerGroup").InnerText.Trim());

                this.nMaxUploadFileSize = Convert.ToInt32(xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxUploadFileSize").InnerText.Trim());

                this.nMaxUploadedFilesPerGroup = Convert.ToInt32(xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxUploadedFilesPerGroup").InnerText.Trim());

                // Optional; if absent, the previous value (0 on a first load) stays.
                XmlNode xnMinUpdateRate = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MinUpdateRate");
                if (xnMinUpdateRate != null)
                {
                    this.nMinUpdateRate = Convert.ToInt32(xnMinUpdateRate.InnerText.Trim());
                }

                XmlNode xnMaxNameLength = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxNameLength");
                // Absent means 0.
                this.nMaxNameLength = xnMaxNameLength == null ? 0 : Convert.ToInt32(xnMaxNameLength.InnerText.Trim());

                // Get Long Paths Folder
                this.sLongPathFolder = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/LongPathFolder").InnerText.Trim();
                // Get Merge Folder
                this.sMergeFolder = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MergeFolder").InnerText.Trim();


                XmlNode xnThrottle = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/Throttle");
                if (xnThrottle != null)
                {
                    // Convert.ToBoolean accepts only "true" or "false" after trimming; any other
                    // text throws and the load returns -99.
                    this.bThrottlingEnabled = Convert.ToBoolean(xnThrottle.InnerText.Trim().ToLower());
                }
                else
                {
                    this.bThrottlingEnabled = false;
                }

                XmlNode xnMaxSpeed = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxSpeed");
                // MaxSpeed is read only when throttling is on; otherwise dMaxSpeed keeps its
                // earlier value, 0 on a first load.
                if ((xnMaxSpeed != null) && (this.bThrottlingEnabled))
                {
                    this.dMaxSpeed = Convert.ToDouble(xnMaxSpeed.InnerText.Trim());
                }

                XmlNode xnPortNumber = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/PortNumber");
                if (xnPortNumber != null)
                {
                    this.nPortNumber = Convert.ToInt32(xnPortNumber.InnerText.Trim());
                }
                       

                // Needs the Client element with a Name attribute; otherwise this throws and the
                // load fails. The template is overwritten in place, so the placeholders are gone
                // after this line.
                this.sPluginName = this.sPluginName.Replace("%DIR%", Path.GetDirectoryName(GetType().Assembly.Location)).Replace("%Name%", xdocSettings.SelectSingleNode("OnlineApi/Action/Client").Attributes["Name"].Value.Trim());
                // The class name uses the DLL file name without its extension, which is the Client
                // Name after trimming.
                this.sClassName = this.sClassName.Replace("%Name%", Path.GetFileNameWithoutExtension(this.sPluginName));

                XmlNode xnSettings = xdocSettings.SelectSingleNode("OnlineApi/Action/Client");

                // A Client element with empty text fails the load with -99 before PluginSettings
                // is set.
                if (xnSettings.InnerText != string.Empty)
                {
                    // These appends change the caller's XmlDocument, and they must come before the
                    // OuterXml read below so the plugin sees chunk size, buffer size and temp
                    // path.
                    XmlNode xnChunkSize = xdocSettings.CreateElement("ChunkSize");
                    xnChunkSize.InnerText = nChunkSize.ToString();
                    xnSettings.AppendChild(xnChunkSize);


                    XmlNode xnBufferSize = xdocSettings.CreateElement("BufferSize");
                    xnBufferSize.InnerText = this.nStreamingBufferSize.ToString();
                    xnSettings.AppendChild(xnBufferSize);


                    XmlNode xnTempDirPath = xdocSettings.CreateElement("TempDirPath");
                    xnTempDirPath.InnerText = this.TempDirectoryPath;
                    xnSettings.AppendChild(xnTempDirPath);
                }
                else {

                    return -99;
                }

                this.sPluginSettings = xdocSettings.SelectSingleNode("OnlineApi/Action/Client").OuterXml;
                // 99 is the success code; callers compare against it and -99.
                nRetVal = 99;

            }
        catch(Exception)
            {
                nRetVal = -99;
            
            }

                return nRetVal;
               
        }
    }
}
