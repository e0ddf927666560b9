/*
 * Shared enumerations for hybrid filter kinds, overlay icon states, and the Windows shell
 * change-notification event IDs and flags used with SHChangeNotify.
 */
using System;
using System.IO;
using IconOverlyComm;
using Microsoft.Win32;
using System.Windows.Forms;
using Dalvonia.DataXMlHandler;
using LanreNor;

namespace Dalvonia
{
    public enum HybridFilterType { File, Folder }
    public enum HybridFilterMaskType { Include, Exclude }

    public enum IconOverLyStatus
    {
        OLS_BACKEDUP,
        OLS_NOTBACKEDUP,
        OLS_BACKEDUP_MODIFIED,
        OLS_FOLDER_INCLOUD,
        OLS_COLD_STORAGE,
        NotFound
    }

    /// <summary>
    /// Values are the shell's SHCNE event bits, combined with bitwise OR; SHCNE_ALLEVENTS sets
    /// every bit below the sign bit.
    /// </summary>
    [Flags]
    internal enum HChangeNotifyEventID
    {
        SHCNE_ALLEVENTS = 0x7FFFFFFF,
        SHCNE_ASSOCCHANGED = 0x08000000,
        SHCNE_ATTRIBUTES = 0x00000800,
        SHCNE_CREATE = 0x00000002,
        SHCNE_DELETE = 0x00000004,
        SHCNE_DRIVEADD = 0x00000100,
        SHCNE_DRIVEADDGUI = 0x00010000,
        SHCNE_DRIVEREMOVED = 0x00000080,
        SHCNE_EXTENDED_EVENT = 0x04000000,
        SHCNE_FREESPACE = 0x00040000,
        SHCNE_MEDIAINSERTED = 0x00000020,
        SHCNE_MEDIAREMOVED = 0x00000040,
        SHCNE_MKDIR = 0x00000008,
        SHCNE_NETSHARE = 0x00000200,
        SHCNE_NETUNSHARE = 0x00000400,
        SHCNE_RENAMEFOLDER = 0x00020000,
        SHCNE_RENAMEITEM = 0x00000001,
        SHCNE_RMDIR = 0x00000010,
        SHCNE_SERVERDISCONNECT = 0x00004000,
        SHCNE_UPDATEDIR = 0x00001000,
        SHCNE_UPDATEIMAGE = 0x00008000,
        SHCNE_UPDATEITEM = 0x00002000
    }

    /// <summary>
    /// The low values are distinct type codes, not single bits: SHCNF_DWORD 0x3 equals
    /// PATHA|PRINTERA. Pick one of them and OR only FLUSH or FLUSHNOWAIT onto it.
    /// </summary>
    [Flags]
    public enum HChangeNotifyFlags
    {
        SHCNF_DWORD = 0x0003,
        SHCNF_IDLIST = 0x0000,
        SHCNF_PATHA = 0x0001,
        SHCNF_PATHW = 0x0005,
        SHCNF_PRINTERA = 0x0002,
        SHCNF_PRINTERW = 0x0006,
        SHCNF_FLUSH = 0x1000,
        SHCNF_FLUSHNOWAIT = 0x2000
    }
}
