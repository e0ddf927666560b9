using System;

namespace DordeLix.Monitor
{
    /// <summary>
    /// ControllerDriveLetter has no initializer, so it stays null until whoever raises the event
    /// assigns it.
    /// </summary>
    public class DriveDetectorEventArgs : EventArgs
    {
        public  char[] ControllerDriveLetter;	//	Drive letters affected by the device change
        public bool bCdRom; //true if the Removable device is a CDROM or Flash Card drive
    }
}
