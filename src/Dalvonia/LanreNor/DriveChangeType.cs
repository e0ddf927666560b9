/*
 * Tells whether a drive was attached (DRIVE_IN, zero) or removed.
 */
namespace LanreNor
{
    public enum DriveChangeType
    {
        DRIVE_IN = 0,
        DRIVE_OUT
    }
}
