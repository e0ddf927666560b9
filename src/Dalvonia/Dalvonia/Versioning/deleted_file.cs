/*
 * A plain record of one deleted file: path, path hash, compressed and uncompressed sizes, content
 * hash, cost, modification time and flags. It is filled either field by field after the empty
 * constructor or all at once.
 */
using System.Data.SQLite;

namespace Dalvonia.Versioning
{
    public class DeletedFile
    {
        public string sFilePath;
        public string sPathHash;
        public long lCompressedSize;
        public long lUnCompressedSize;
        public string sFileHash;
        public long lFileCost;
        public long lModificationDate;
        public long lFileFLags;

        public DeletedFile()
        {
            
        }
        /// <summary>
        /// The last parameter, flags, goes into lFileFLags; every other argument maps to the field
        /// with the matching name.
        /// </summary>
        public DeletedFile(string _sFilePath, string _sPathHash, long _lCompressedSize, long _lUnCompressedSize,
            string _sFileHash, long _lFileCost, long _lModificationDate, long flags)
        {
            this.sFilePath = _sFilePath;
            this.sPathHash = _sPathHash;
            this.lCompressedSize = _lCompressedSize;
            this.lUnCompressedSize = _lUnCompressedSize;
            this.sFileHash = _sFileHash;
            this.lFileCost = _lFileCost;
            this.lModificationDate = _lModificationDate;
            this.lFileFLags = flags;
        }
    }
}
