using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DordeLix.Monitor
{
    // Reads the volume arrival and removal notices (WM_DEVICECHANGE) the main window passes on.
    public class USBDriveDetector
    {
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_DEVTYP_VOLUME = 0x00000002;
        const int DBTF_MEDIA = 0x0001;

        [StructLayout(LayoutKind.Sequential)]
        struct DEV_BROADCAST_VOLUME
        {
            public int dbcv_size;
            public int dbcv_devicetype;
            public int dbcv_reserved;
            public int dbcv_unitmask;
            public short dbcv_flags;
        }

        public event DriveDetectorEventHandler DeviceArrived;
        public event DriveDetectorEventHandler DeviceRemoved;

        public void vHandleDeviceChangeWindowsMessage(ref Message m)
        {
            if (m.Msg != WM_DEVICECHANGE || m.LParam == IntPtr.Zero)
                return;
            int nEvent = m.WParam.ToInt32();
            if (nEvent != DBT_DEVICEARRIVAL && nEvent != DBT_DEVICEREMOVECOMPLETE)
                return;
            if (Marshal.ReadInt32(m.LParam, 4) != DBT_DEVTYP_VOLUME)
                return;
            DEV_BROADCAST_VOLUME oVolume = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_VOLUME));
            DriveDetectorEventArgs oArgs = new DriveDetectorEventArgs();
            string sLetters = string.Empty;
            for (int i = 0; i < 26; i++)
            {
                if ((oVolume.dbcv_unitmask & (1 << i)) != 0)
                    sLetters += (char)('A' + i);
            }
            oArgs.ControllerDriveLetter = sLetters.ToCharArray();
            oArgs.bCdRom = (oVolume.dbcv_flags & DBTF_MEDIA) != 0;
            DriveDetectorEventHandler oHandler = nEvent == DBT_DEVICEARRIVAL ? DeviceArrived : DeviceRemoved;
            if (oHandler != null)
                oHandler(this, oArgs);
        }
    }
}
