/*
 * Holds the settings for one restore item that the copy thread fills in and that CopyFile and
 * CopyChunk read: source and destination paths, the zip password, sizes, a chunk's byte range, and
 * the date and attributes applied to the restored file. During a copy only two values change.
 * FillSize grows by each chunk's byte count and is copied back to the restore item afterwards.
 * FileSource is switched to the reassembled cache file once all chunks are in.
 */
using System;

namespace Dalvonia
{
    internal partial class RestoreCopyManager
    {
        public class CopyFileInfo
        {
            string _FileSource;
            string _FileDestination;
            string _EncryptionPassword;    // only if file is encrypted
            
            ulong _FileId;
            /// <summary>
            /// Passed back through eventCopyChunkComplete after each chunk so the listener can
            /// match the result to the chunk it belongs to; zero for non-ranged items.
            /// </summary>
            ulong _offsetId;
            ulong _TotalSize;
            /// <summary>
            /// StartRange is the byte offset CopyChunk seeks to in the reassembly file before
            /// writing the chunk; EndRange is only logged.
            /// </summary>
            ulong _StartRange;
            ulong _EndRange;

            ulong _CompSize;
            /// <summary>
            /// Bytes of the ranged file already written to the reassembly file; the file counts as
            /// complete only when this equals _CompSize exactly, e.g. chunks of 4, 4 and 2 MiB
            /// complete a 10 MiB file only after the third.
            /// </summary>
            ulong _FillSize;

            bool _IsCompressed;
            bool _isEncrypted;
            bool _isRangedFile;

            /// <summary>
            /// Kept as an int and cast to System.IO.FileAttributes when applied to the restored
            /// file.
            /// </summary>
            int _FileAttributes;
            DateTime _ModificationDate;

            public CopyFileInfo()
            {
                FileSource = String.Empty;
                FileDestination = string.Empty;
                EncryptionPassword = string.Empty;
                IsCompressed = false;
                IsEncrypted = false;
                IsRangedFile = false;
                FileAttributes = 0;
                // Placeholder only; the copy thread replaces it with the item's modification date
                // before it is passed to File.SetLastWriteTimeUtc.
                ModificationDate = DateTime.Now;
                FileId = 0;
                TotalSize = 0;
                StartRange = 0;
                EndRange = 0;
                CompressedSize = 0;
                _offsetId = 0;
                _FillSize = 0;
            }

            public string FileSource
            {
                get { return _FileSource; }
                set { _FileSource = value; }
            }

            public string FileDestination
            {
                get { return _FileDestination; }
                set { _FileDestination = value; }
            }

            public string EncryptionPassword
            {
                get { return _EncryptionPassword; }
                set { _EncryptionPassword = value; }
            }

            public bool IsCompressed
            {
                get { return _IsCompressed; }
                set { _IsCompressed = value; }
            }

            public bool IsEncrypted
            {
                get { return _isEncrypted; }
                set { _isEncrypted = value; }
            }

            public int FileAttributes
            {
                get { return _FileAttributes; }
                set { _FileAttributes = value; }
            }

            public DateTime ModificationDate
            {
                get { return _ModificationDate; }
                set { _ModificationDate = value; }
            }

            public ulong FileId
            {
                get { return _FileId; }
                set { _FileId = value; }
            }

            public ulong OffsetID
            {
                get { return _offsetId; }
                set { _offsetId = value; }
            }

            public ulong TotalSize
            {
                get { return _TotalSize; }
                set { _TotalSize = value; }
            }

            public ulong CompressedSize
            {
                get { return _CompSize; }
                set { _CompSize = value; }
            }

            /// <summary>
            /// used for ranged files
            /// </summary>
            public ulong StartRange
            {
                get { return _StartRange; }
                set { _StartRange = value; }
            }

            public ulong EndRange
            {
                get { return _EndRange; }
                set { _EndRange = value; }
            }

            public ulong FillSize
            {
                get { return _FillSize; }
                set { _FillSize = value; }
            }

            public bool IsRangedFile
            {
                get { return _isRangedFile;  }
                set { _isRangedFile = value; }
            }
        }
    }
}
