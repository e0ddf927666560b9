/*
 * Describes one file to be restored: where it comes from, where it goes, its sizes, attributes and
 * storage flags. It can also hold a thread-safe table of byte-range chunks keyed by offset. Every
 * chunk operation locks the same object, so chunks can be added, read or cleared from several
 * threads.
 */
using System;
using System.Collections.Generic;

namespace Dalvonia
{
    using Dalvonia.BackupManager;

    using FileFlags = Dalvonia.BackupManager.FileFlags;

    

    public class RestoreFileInfoItem
    {
        public const string ColdStoragePath = "Cold Storage", StoragePath = "Storage";

        public string FilePath;
        public string DownloadURL;
        public string RestoreLocation;
        public string TempCacheLocation;
        public string TempDeltaRepository;

        public ulong CSFileID;
        public ulong FileSizeFlat;
        public ulong FileSizeCompressed;
        public ulong FillSize;
        public int FileAttributes;
        public DateTime ModDate;
        public FileFlags.FlagsNumbers Flags;

        public bool IsRestoreSuccess;
        public bool UseLongPathAsDest;
        public bool IsRangedFile;
        public bool DeleteAfterCopy;
        public bool FakeComplete;

        private Dictionary<ulong, RestoreChunkInfo> _fileChunks;
        private readonly object _offsetLock;

        /// <summary>
        /// Each Is property tests one bit of Flags, so it is true whenever that bit is set,
        /// whatever other bits are set too.
        /// </summary>
        public bool IsBlockFile { get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.BlockLevel); } }
        public bool IsBlockSource { get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.BlockSource); } }
        public bool IsFileCompressed { get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.Compressed); } }
        public bool IsFileEncrypted { get { return Convert.ToBoolean(Flags & FileFlags.FlagsNumbers.Encrypted); } }

        public RestoreFileInfoItem(bool bInit = false)
        {
            FilePath = string.Empty;
            DownloadURL = string.Empty;
            RestoreLocation = string.Empty;
            TempCacheLocation = string.Empty;
            TempDeltaRepository = string.Empty;

            FileSizeFlat = 0;
            FileSizeCompressed = 0;
            FillSize = 0;
            FileAttributes = 0;
            ModDate = DateTime.MinValue;
            Flags = FileFlags.FlagsNumbers.Flat;
            CSFileID = 0;

            IsRestoreSuccess = false;
            UseLongPathAsDest = false;
            IsRangedFile = false;
            // Removing the cached copy after it is copied is the default.
            DeleteAfterCopy = true; //default
            _fileChunks = null;
            _offsetLock = new object();
        }

        #region Chunks manipulation

        /// <summary>
        /// Stores the chunk under offsetId and replaces any earlier entry with the same key.
        /// Zero-size chunks are ignored, and the table is created only on the first valid add.
        /// </summary>
        public void AddOrUpdateChunkInfo(ulong offsetId, RestoreChunkInfo info)
        {
            lock (_offsetLock)
            {
                if (!info.IsValid) { return; }

                if (_fileChunks == null)
                {
                    _fileChunks = new Dictionary<ulong, RestoreChunkInfo>();
                }
                _fileChunks[offsetId] = info;
                
            }
        }

        /// <summary>
        /// An unknown offset, or no table at all, gives a default chunk, whose IsValid is false.
        /// </summary>
        public RestoreChunkInfo GetChunkInfoFromId(ulong offsetId)
        {
            lock (_offsetLock)
            {
                if (null != _fileChunks && _fileChunks.ContainsKey(offsetId))
                {
                    RestoreChunkInfo info;
                    _fileChunks.TryGetValue(offsetId, out info);

                    return info;
                }
            }

            return new RestoreChunkInfo();
        }

        public void ClearChunks()
        {
            lock (_offsetLock)
            {
                
                // The table is emptied but kept, so later adds reuse it.
                if (null != _fileChunks)
                {
                    _fileChunks.Clear();
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Byte range of one chunk, e.g. RangeStart 100 and RangeEnd 400 give RangeSize 300; a zero
    /// size makes it invalid.
    /// </summary>
    public struct RestoreChunkInfo
    {
        public ulong RangeStart;
        public ulong RangeEnd;
        public bool IsFinished;
        public string DownloadURL;
        public string TempCacheLocation;

        public ulong RangeSize { get { return RangeEnd - RangeStart; } }
        public bool IsValid { get { return RangeSize != 0; } }

    }
}
