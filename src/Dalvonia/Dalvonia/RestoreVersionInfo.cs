/*
 * Holds the number, modification date and size of one file version.
 */
using System;

namespace Dalvonia
{
    public class RestoreVersionInfo
    {
        public int VersionNumber { get; set; }
        public DateTime ModificationDate { get; set; }
        public ulong FileSize { get; set; }
    }
}
