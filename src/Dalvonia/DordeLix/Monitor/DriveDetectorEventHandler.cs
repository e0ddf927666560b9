/*
 * Delegate type for drive-change handlers that take a sender and DriveDetectorEventArgs.
 */
namespace DordeLix.Monitor
{
    public delegate void DriveDetectorEventHandler(object sender, DriveDetectorEventArgs e);
}
