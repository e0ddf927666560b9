using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Timers;
using System.IO;
using System.Threading;
using IconOverlyComm;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class ShellNotifyHandler
    {
        private int nShellNotifyTimeInterval = 30000;
        public int ShellNotifyTimeInterval
        {
            get { return nShellNotifyTimeInterval; }
            set { nShellNotifyTimeInterval = value; }
        }
 
        private bool bIsIconOvelryEngineEnabled = false;
        public bool IsIconOvelryEngineEnabled
        {
            get { return bIsIconOvelryEngineEnabled; }
            set { bIsIconOvelryEngineEnabled = value; }
        }


        private System.Timers.Timer oShellNotifyTimer;

        private bool bIsCallShellNotify;

        public ShellNotifyHandler()
        {
            DicCurrentlyBackedUpFilesParents = new Dictionary<string, string>();
            
            //Everything before vista does not require, Shell notify
            var os = Environment.OSVersion;
            bIsCallShellNotify = (os.Platform == PlatformID.Win32NT) && (os.Version.Major >= 6);


            oShellNotifyTimer = new System.Timers.Timer();
        }

        public void vStartShellNotifyHandler()
        {
            oShellNotifyTimer.Interval = nShellNotifyTimeInterval;
            oShellNotifyTimer.Elapsed += oShellNotifyTimer_Elapsed;
            oShellNotifyTimer.Enabled = true;
        }

        private Dictionary<string, string> DicCurrentlyBackedUpFilesParents;

        public void vAddItem(string sItemPath, bool bRemoveIcon = false)
        {
            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    string key = HashGenerator.sComputeHashForString(sItemPath).ToString();
                    if (!DicCurrentlyBackedUpFilesParents.ContainsKey(key))
                    {
                        DicCurrentlyBackedUpFilesParents.Add(key, sItemPath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vAddItem Exception .... Ex Message " + ex.Message);
            }
        }
        public void vRemoveItem(string sItemPath, bool bRemoveIcon = false)
        {
            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    string key = HashGenerator.sComputeHashForString(sItemPath).ToString();
                    if (DicCurrentlyBackedUpFilesParents.ContainsKey(key))
                    {
                        DicCurrentlyBackedUpFilesParents.Remove(key);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem ::: " + sItemPath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem Exception .... Ex Message " + ex.Message);
            }
        }
        void oShellNotifyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Globalization.CultureInfo oCultureInfo = new System.Globalization.CultureInfo(string.Empty);
            Thread.CurrentThread.CurrentCulture = oCultureInfo;

            oShellNotifyTimer.Enabled = false;

            try
            {
                string[] sItemPath;

                lock (DicCurrentlyBackedUpFilesParents)
                {
                    sItemPath = new string[DicCurrentlyBackedUpFilesParents.Count];

                    DicCurrentlyBackedUpFilesParents.Values.CopyTo(sItemPath, 0);

                    DicCurrentlyBackedUpFilesParents.Clear();
                }


                foreach (string item in sItemPath)
                {
                    List<string> lstAllParents = new List<string>();

                    lstAllParents = lstGetAllParentsonPath(item);

                    if (lstAllParents != null)
                    {
                        foreach (string oPathItem in lstAllParents)
                        {
                            if (CommonTypes.CoreStaticMembers.oIconOverlayhandler != null)
                            {
                                CommonTypes.CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oPathItem, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                            }
                        }
                    }
                    if (bIsCallShellNotify)
                    {
                        IntPtr pItemPath = Marshal.StringToHGlobalAuto(item);
                        try
                        {
                            SHChangeNotify(HChangeNotifyEventID.SHCNE_UPDATEITEM, HChangeNotifyFlags.SHCNF_PATHW | HChangeNotifyFlags.SHCNF_FLUSH, pItemPath, IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pItemPath);
                        }
                    }

                    lock (DicCurrentlyBackedUpFilesParents)
                    {
                        DicCurrentlyBackedUpFilesParents.Remove(HashGenerator.sComputeHashForString(item).ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ oShellNotifyTimer_Elapsed Exception .... Ex Message " + ex.Message);
            }
            finally
            {
                oShellNotifyTimer.Enabled = true;
            }
        }
        public void vStopShellNotifyHandler()
        {
            if (oShellNotifyTimer != null)
            {
                oShellNotifyTimer.Stop();
            }
        }
        private List<String> lstGetAllParentsonPath(string sPath)
        {
            List<string> lstAllParents = new List<string>();

            try
            {
                bool bisRoot = (Path.GetPathRoot(sPath).ToLower() == sPath.ToLower());

                string sCurrentItemToBeTraversed = sPath;

                while (!bisRoot)
                {
                    lstAllParents.Add(sCurrentItemToBeTraversed);

                    sCurrentItemToBeTraversed = Directory.GetParent(sCurrentItemToBeTraversed).FullName;

                    bisRoot = (Path.GetPathRoot(sCurrentItemToBeTraversed).ToLower() == sCurrentItemToBeTraversed.ToLower());
                }

            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ lstGetAllParentsonPath Exceptiion ::: " + ex.Message);
            }

            return lstAllParents;
        }

        #region InterOp Methods

        /// <summary>
        /// Notifies the shell that a file or folder has changed.
        /// </summary>
        /// <param name="wEventId">File system event.</param>
        /// <param name="uFlags">Flags that indicate the meaning of the dwItem1/2 depending on what value the wEventId has.</param>
        /// <param name="dwItem1">First event dependent value.</param>
        /// <param name="dwItem2">Second event dependent value.</param>
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);
        #endregion //InterOp Methods



    }

    public class ShellNotifyItem
    {
        public string sItemPath;
        private bool bRemoveIcon;

        private ShellNotifyItem(string _sItemType, bool _bRemoveIcon)
        {
            this.sItemPath = _sItemType;
            this.bRemoveIcon = _bRemoveIcon;
        }
    }
}
