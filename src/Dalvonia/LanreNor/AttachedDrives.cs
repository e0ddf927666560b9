/*
 * Decides, for one drive letter, whether that drive's stored data should be deleted and whether
 * the drive should be scanned. It matches the letter against the OS drive letter, a saved map of
 * volume IDs to letters, the mapped network drives and the drives attached now. The static fields
 * are shared state filled elsewhere, and the method waits on the event until they are loaded. Any
 * exception ends in scan without delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace LanreNor
{
    public class AttachedDrives
    {
        public static Dictionary<string, string> DicCurrentlyAttachedDrives = new Dictionary<string, string>();
        /// <summary>
        /// Starts unsignalled, so callers block until something first sets it. Each call then
        /// consumes the signal and sets it again in finally, which lets one caller through at a
        /// time.
        /// </summary>
        public static AutoResetEvent eventDesirizedDrivelsLoaded = new AutoResetEvent(false);
        public static Dictionary<string, string> DicDeserialzedDrives;
        public static string sOSDriveLetter;
        public static List<string> lstMappedDrives;
        public void bShouldDeletedOrScanFromUSB(string sDriveLetter, out bool bShouldDelete, out bool bShouldScan)
        {
            try
            {
                eventDesirizedDrivelsLoaded.WaitOne();
                if (DicDeserialzedDrives != null)
                {
                    // The right side is not lowercased, so a match needs sOSDriveLetter to be
                    // stored in lowercase.
                    if (sDriveLetter.ToLower() == sOSDriveLetter)
                    {
                        bShouldDelete = true;
                        bShouldScan = true;
                        return;
                    }
                    List<string> lstMatchedID =new List<string>();
                    foreach (string volumeID in DicDeserialzedDrives.Keys)
                    {
                        // The lookup lowercases the key, so it relies on stored keys being
                        // lowercase; a missing key throws into the catch.
                        if (DicDeserialzedDrives[volumeID.ToLower()] == sDriveLetter.ToLower())
                            lstMatchedID.Add(volumeID);
                    }
                    // More than one saved volume had this letter, for example two disks both seen
                    // as E:. Zero or one match sets both delete and scan.
                    if (lstMatchedID.Count > 1)
                    {
                        bShouldDelete = false;
                        string sLstMatchedID = lstMatchedID[0];
                        if (lstMappedDrives.Contains(sDriveLetter.ToLower()))
                        {
                            bShouldDelete = false;
                            bShouldScan = true;//if it's a network drive first lettercomes				
                            return;
                        }
                        //two desirlized volume contain this drive letter, 
						if (DicCurrentlyAttachedDrives[sDriveLetter.ToLower()] == sLstMatchedID) 
							bShouldScan = true;
					    else
							bShouldScan = false;
                    }
                    else
                    {
                        bShouldScan = true;
                        bShouldDelete = true;
                    }
                }
                else
                {
                    bShouldScan = true;
                    bShouldDelete = false;
                }

            }
            catch (Exception ex)
            {
                bShouldScan = true;
                bShouldDelete = false;
            }
            finally
            {
                eventDesirizedDrivelsLoaded.Set();
            }
        }
    }
}
