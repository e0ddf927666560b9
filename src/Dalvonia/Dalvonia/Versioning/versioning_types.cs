/*
 * Backup interval given as a count with a unit of hours or minutes.
 */
using System.Data.SQLite;

namespace Dalvonia.Versioning
{
    public enum IntervalDescription
    {
        Hours = 0,
        Minutes = 1
    }

    public struct BackupInterval
    {
        public int nInterval;
        public IntervalDescription enumIntervalDesc;
    }
}
