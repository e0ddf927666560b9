/*
 * Item kind for scheduling, with TypeFile fixed at 0 and TypeFolder at 1.
 */
using System.Windows.Forms;
using LanreNor;
using Dalvonia.DataXMlHandler;
using Microsoft.Win32.TaskScheduler;

namespace Dalvonia.Scheduler
{
    public enum ItemType { TypeFile = 0, TypeFolder = 1 }
}
