/*
 * Wraps a packed integer of file attribute bits and mirrors some of them as boolean properties, so
 * callers can read or toggle single attributes and then read the combined integer back. The
 * integer constructor decodes the bits once into the bool fields. Each setter then updates its
 * bool and sets or clears the matching bit, so the bool and the integer stay in step. Bits with no
 * bool property, such as the media-folder or storage-target bits, are kept untouched inside the
 * integer and come back unchanged from Flags.
 */
using System;
namespace Dalvonia.BackupManager
{
    public class FileFlags
    {
        /// <summary>
        /// Packed attribute bits and the only value Flags returns, including bits that no property
        /// decodes.
        /// </summary>
        private int flags;
        /// <summary>
        /// Cached per-bit booleans, written only by the integer constructor and by each property's
        /// own setter; a direct write to flags would not refresh them.
        /// </summary>
        private bool isFlat, isFolder, isCompressed, isEncrypted, isDeleted,isWebHidden, isWebDeleted;
        private bool isBlockLevel;
        private bool isHasThumb, isSmallThumb, isLargeThumb;
        private bool isBlockSource;
        private bool isRsync;
        private bool isColdStorage;
        private bool isHybrid;

        /// <summary>
        /// Every member except Flat is a distinct single bit, so members combine with | and are
        /// tested with &amp;; for example Compressed | Encrypted is 2 | 4 = 6.
        /// </summary>
        [FlagsAttribute]
        public enum FlagsNumbers
        {
            Flat = 0,
            Folder = 1 << 0,
            Compressed = 1 << 1,
            Encrypted = 1 << 2,
            Deleted = 1 << 3,
            WebHidden = 1 << 4,
            WebDeleted = 1 << 5,
            BlockLevel = 1 << 6,
            HasThumb = 1 << 7,
            SmallThumb = 1 << 8,
            LargeThumb = 1 << 9,
            BlockSource = 1 << 10,
            /// <summary>
            /// CalVersion through Network, and also S3Storage, WebUpload and CESP, have no matching
            /// bool in this class, so their bits live only inside flags.
            /// </summary>
            CalVersion = 1 << 11,
            Desktop = 1 << 12,
            Music = 1 << 13,
            Videos = 1 << 14,
            Pictures = 1 << 15,
            Documents = 1 << 16,
            Network =1<<17,
            ColdStorage =1<<18,
            S3Storage =1<<19,
            WebUpload = 1<<20,
            CESP = 1<< 21,
            HybridEnabled = 1 << 22,
            RSyncDelta = 1 << 23


        }
        /// <summary>
        /// Decodes a stored integer: each line masks one bit, and Convert.ToBoolean turns a
        /// non-zero result into true. Example: flags = 6 makes IsCompressed and IsEncrypted true
        /// and every other masked bool false, while Flags still returns 6.
        /// </summary>
        public FileFlags(int flags)
        {
            this.flags = flags;

            // Goes through the property setter rather than the field; the setter re-applies the
            // Compressed bit that flags already holds, so the integer does not change.
            IsCompressed = Convert.ToBoolean((flags & (int)FlagsNumbers.Compressed));
            isEncrypted = Convert.ToBoolean((flags & (int)FlagsNumbers.Encrypted));
            isWebHidden = Convert.ToBoolean((flags & (int)FlagsNumbers.WebHidden));
            isDeleted = Convert.ToBoolean((flags & (int)FlagsNumbers.Deleted));
            
            isBlockLevel = Convert.ToBoolean((flags & (int)FlagsNumbers.BlockLevel));
            
            isFlat = Convert.ToBoolean((int)FlagsNumbers.Flat);
            isFolder = Convert.ToBoolean((flags & (int)FlagsNumbers.Folder));

            isHasThumb = Convert.ToBoolean((flags & (int)FlagsNumbers.HasThumb));

            isSmallThumb = Convert.ToBoolean((flags & (int)FlagsNumbers.SmallThumb));
            isLargeThumb = Convert.ToBoolean((flags & (int)FlagsNumbers.LargeThumb));
            isBlockSource = Convert.ToBoolean((flags & (int)FlagsNumbers.BlockSource));
            isRsync = Convert.ToBoolean((flags & (int)FlagsNumbers.RSyncDelta));
            isWebDeleted = Convert.ToBoolean((flags & (int)FlagsNumbers.WebDeleted));
            isColdStorage = Convert.ToBoolean((flags & (int)FlagsNumbers.ColdStorage));
            isHybrid = Convert.ToBoolean((flags & (int)FlagsNumbers.HybridEnabled));
        }
        /// <summary>
        /// Starts with no bits set, and the bool fields keep their default false, which matches
        /// flags = 0.
        /// </summary>
        public FileFlags()
        {
            this.flags = 0;
        }
        /// <summary>
        /// Read-only view of the packed value; changes go through the Is setters so the bools and
        /// the bits move together.
        /// </summary>
        public int Flags
        {
            get
            {
                return this.flags;
            }
        }
        /// <summary>
        /// Setter pattern shared by the properties below: OR with the bit sets it, and AND with its
        /// complement clears it. Example: flags = 6 and IsCompressed = false gives 6 &amp; ~2 = 4,
        /// leaving only Encrypted.
        /// </summary>
        public bool IsCompressed
        {
            get
            {
                return isCompressed;    
            }
            set
            {
                isCompressed = value;
                if (isCompressed)
                    flags |= (int)FlagsNumbers.Compressed;
                else
                    flags &= ~(int)FlagsNumbers.Compressed;
            }
        }
        /// <summary>
        /// Maps to bit 18, value 262144, so setting it on flags = 0 gives 262144.
        /// </summary>
        public bool IsColdStorage
        {
            get
            {
                return isColdStorage;
            }
            set
            {
                isColdStorage = value;
                if (isColdStorage)
                    flags |= (int)FlagsNumbers.ColdStorage;
                else
                    flags &= ~(int)FlagsNumbers.ColdStorage;
            }
        }

        /// <summary>
        /// Folder is bit 0, so a folder entry makes the packed value odd.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return isFolder;
            }
            set 
            {
                isFolder = value;
                if (isFolder)
                    flags |= (int)FlagsNumbers.Folder;
                else
                    flags &= ~(int)FlagsNumbers.Folder;
            }
        }
        public bool IsFlat
        {
            get
            {
                return isFlat;
            }
            set 
            {
                isFlat = value;
                if (isFlat)
                    flags |= (int)FlagsNumbers.Flat;
                else
                    flags &= ~(int)FlagsNumbers.Flat;
            }
        }
        public bool IsEncrypted
        {
            get
            {
                return isEncrypted;
            }
            set
            {
                isEncrypted = value;
                if (isEncrypted)
                    flags |= (int)FlagsNumbers.Encrypted;
                else
                    flags &= ~(int)FlagsNumbers.Encrypted;
            }
        }
        public bool IsWebHidden
        {
            get
            {
                return isWebHidden;
            }
            set
            {
                isWebHidden = value;
                if (isWebHidden)
                    flags |= (int)FlagsNumbers.WebHidden;
                else
                    flags &= ~(int)FlagsNumbers.WebHidden;
            }
        }
        public bool IsDeleted
        {
            get
            {
                return isDeleted;
            }
            set
            {
                isDeleted = value;
                if(isDeleted)
                    flags |=(int)FlagsNumbers.Deleted;
                else
                    flags &=~(int)FlagsNumbers.Deleted;
            }
        }
        public bool IsBlockLevel
        {
            get
            {
                return isBlockLevel;
            }
            set
            {
                isBlockLevel = value;
                if (isBlockLevel)
                    flags |= (int)FlagsNumbers.BlockLevel;
                else
                    flags &= ~(int)FlagsNumbers.BlockLevel;
            }    
        }
        /// <summary>
        /// HasThumb, SmallThumb and LargeThumb are independent bits, and no setter here ties them
        /// to one another, so callers must keep them consistent.
        /// </summary>
        public bool IsHasThumb
        {
            get
            {
                return isHasThumb;
            }
            set
            {
                isHasThumb = value;
                if (isHasThumb)
                    flags |= (int)FlagsNumbers.HasThumb;
                else
                    flags &= ~(int)FlagsNumbers.HasThumb;
            }
        }
        public bool IsLargeThumb
        {
            get
            {
                return isLargeThumb;
            }
            set
            {
                isLargeThumb = value;
                if (isLargeThumb)
                    flags |= (int)FlagsNumbers.LargeThumb;
                else
                    flags &= ~(int)FlagsNumbers.LargeThumb;
            }
        }
        public bool IsSmallThumb
        {
            get
            {
                return isSmallThumb;
            }
            set
            {
                isSmallThumb = value;
                if (isSmallThumb)
                    flags |= (int)FlagsNumbers.SmallThumb;
                else
                    flags &= ~(int)FlagsNumbers.SmallThumb;
            }
        }
        /// <summary>
        /// Maps to RSyncDelta, bit 23 (value 8388608), held in the field named isRsync.
        /// </summary>
        public bool IsRSync
        {
            get
            {
                return this.isRsync;
            }
            set
            {
                isRsync = value;
                if (isRsync)
                    flags |= (int)FlagsNumbers.RSyncDelta;
                else
                    flags &= ~(int)FlagsNumbers.RSyncDelta;
            }
        }
        public bool IsBlockSource
        {
            get
            {
                return isBlockSource;
            }
            set
            {
                isBlockSource = value;
                if (isBlockSource)
                    flags |= (int)FlagsNumbers.BlockSource;
                else
                    flags &= ~(int)FlagsNumbers.BlockSource;
            }
        }

        public bool IsWebDeleted
        {
            get
            {
                return isWebDeleted;
            }
            set
            {
                isWebDeleted = value;
                if (isWebDeleted)
                    flags |= (int)FlagsNumbers.WebDeleted;
                else
                    flags &= ~(int)FlagsNumbers.WebDeleted;
            }
        }
        /// <summary>
        /// Maps to HybridEnabled, bit 22 (value 4194304).
        /// </summary>
        public bool IsHybrid
        {
            get 
            {
                return this.isHybrid;       
            }
            set
            {
                this.isHybrid = value;
                if (isHybrid)
                    flags |= (int)FlagsNumbers.HybridEnabled;
                else
                    flags &= ~(int)FlagsNumbers.HybridEnabled;
            }
        }
    }

}
