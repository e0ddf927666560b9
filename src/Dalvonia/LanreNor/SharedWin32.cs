/*
 * Holds Win32 constants and shlwapi imports for opening a file as a COM IStream. The STGM values
 * are ORed into one mode argument, for example STGM_READWRITE | STGM_SHARE_DENY_WRITE gives 0x22.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LanreNor
{
    public class SharedWin32
	{
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        /* Storage instantiation modes */
        public const UInt32 STGM_READ = 0x00000000;
        /// <summary>
        /// Access modes use the low bits. The four share modes between 0x10 and 0x40 are
        /// alternatives in the next bits, so only one of each group belongs in a mode.
        /// </summary>
        public const UInt32 STGM_WRITE = 0x00000001;
        public const UInt32 STGM_READWRITE = 0x00000002;
        public const UInt32 STGM_SHARE_DENY_NONE = 0x00000040;
        public const UInt32 STGM_SHARE_DENY_READ = 0x00000030;
        public const UInt32 STGM_SHARE_DENY_WRITE = 0x00000020;
        public const UInt32 STGM_SHARE_EXCLUSIVE = 0x00000010;
        public const UInt32 STGM_PRIORITY = 0x00040000;
        public const UInt32 STGM_CREATE = 0x00001000;
        public const UInt32 STGM_CONVERT = 0x00020000;
        /// <summary>
        /// FAILIFTHERE and DIRECT are zero, so they apply whenever CREATE or TRANSACTED is left
        /// out.
        /// </summary>
        public const UInt32 STGM_FAILIFTHERE = 0x00000000;
        public const UInt32 STGM_DIRECT = 0x00000000;
        public const UInt32 STGM_TRANSACTED = 0x00010000;
        public const UInt32 STGM_NOSCRATCH = 0x00100000;
        public const UInt32 STGM_NOSNAPSHOT = 0x00200000;
        public const UInt32 STGM_SIMPLE = 0x08000000;
        public const UInt32 STGM_DIRECT_SWMR = 0x00400000;
        public const UInt32 STGM_DELETEONRELEASE = 0x04000000;	
        #region unmanaged wrapper
        /// <summary>
        /// With PreserveSig false, a failing HRESULT is thrown as an exception instead of being
        /// returned, and the opened stream comes back through the ref argument.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "SHCreateStreamOnFileW", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        public static extern void SHCreateStreamOnFile(
            [MarshalAs(UnmanagedType.LPTStr)]string fileName,
            uint mode,
            ref IStream stream
            );
        /// <summary>
        /// Failure HRESULTs are also thrown here, but the stream is the return value; dwAttributes
        /// can take FILE_ATTRIBUTE_NORMAL.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern IStream SHCreateStreamOnFileEx(
        string pszFile,
        uint grfMode,
        uint dwAttributes,
        bool fCreate,
        IStream pstmTemplate
        );
        #endregion
}
}
