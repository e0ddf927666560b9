using System;
using System.Runtime.InteropServices;

namespace Dalvonia
{
    // The WM_COPYDATA payload a second instance sends the running restore program.
    public class MessageHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
    }
}
