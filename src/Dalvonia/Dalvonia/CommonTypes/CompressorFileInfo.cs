/*
 * A plain field holder describing one file handed to compression: the source file system entry,
 * original path, volume source, a custom extension, block-level flags and a file cost with a flag
 * to use it.
 */
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace Dalvonia.CommonTypes
{
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    internal class CompressorFileInfo
    {
        #region CompressorFileInfo
        
        //Note: This class variables are by design, No confusion just for faster implementation.
        public FileSystemInfo SourceFileInfo = null;
        
        /// <summary>
        /// The path fields default to null, while sCustomExtension defaults to an empty string, and
        /// every flag and the cost start as false or 0.
        /// </summary>
        public string sOriginalFilePath = null;
        public string sVolumeSource = null;
        public string sCustomExtension = string.Empty;

        public bool bIsBlockLevel=false;
        public bool bIsBlockLevelRSync = false;
        public bool bIsBlockSource = false;
        public bool bUseThisFileCost = false;
        public long nFileCost = 0;

        public CompressorFileInfo()
        {
        }

        #endregion
    }
}
