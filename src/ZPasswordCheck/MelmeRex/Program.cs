using System;
using System.Windows.Forms;

namespace MelmeRex
{
    // ZPasswordCheck.exe: the window the restore program's server-authentication error opens.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new DalvoniaServerAuth());
        }
    }
}
