/*
 * Loads the local and non-local drive lists on a background thread and answers whether a path's
 * root is a local drive. LoadLocalDrivesList sets IsEnumerating and starts EnumList. EnumList
 * fills both lists, clears IsEnumerating and sets IsListLoaded when at least one local drive was
 * found. IsDriveLocal reads LocalDrivesList without waiting, so callers should check IsEnumerating
 * or IsListLoaded first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dalvonia.BackupManager.Monitoring;
using System.IO;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace Dalvonia.CommonTypes
{
    public static class LocalDrivesEnumHandler
    {
        public static List<DriveInfo> LocalDrivesList;
        public static List<string> NonLocalDrivesList;
        public static bool IsListLoaded;
        public static bool IsEnumerating;

        public static void LoadLocalDrivesList()
        {
            IsEnumerating = true;
            Thread oThread = new Thread(LocalDrivesEnumHandler.EnumList);
            oThread.Start();
        }

        private static void EnumList()
        {
            // An empty culture name gives the invariant culture for this worker thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            lock ((object)IsEnumerating)
            {
                LocalDrivesList = LocalDrivesDetection.GetLocalDrives();
                NonLocalDrivesList = LocalDrivesDetection.GetNonLocalDrives();
                IsEnumerating = false;
                IsListLoaded = LocalDrivesList.Count > 0;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "uncertantity of the exceptions that will be thrown")]        
        public static  bool IsDriveLocal(string path)
        {
            string sRoot=string.Empty;
            
            try
            {
                sRoot=Path.GetPathRoot(path);

                foreach (DriveInfo item in LocalDrivesList)
                {
                    // Compares case-insensitively with DriveInfo.Name, such as "C:\". A relative
                    // path has an empty root and a UNC root has no drive letter, so neither
                    // matches. A list still null before loading throws into the catch, and the
                    // method returns false.
                    if (string.Compare(sRoot, item.Name, true) == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {                
            }
            return false;
        }
    }
}
