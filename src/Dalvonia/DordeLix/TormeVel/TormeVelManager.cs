/*
 * Keeps per-drive include and exclude filter lists read from an XML file, and decides for a given
 * path whether it is included, manually excluded or auto excluded. Each drive is identified by a
 * GUID stored in a hidden file at its root. A map from GUID to drive letter is saved with
 * BinaryFormatter and published to the static AttachedDrives state. bLoadFilters fills DicFilters
 * and, when it loads the data XML path, lstIncludedDrives. bLoadSelectedDrivesWithGUIDz then walks
 * that list, assigns GUIDs, signals the loaded event and writes the map back.
 * enumCheckForInclusion walks the depth-sorted filters, while the rename and delete handlers keep
 * filter paths and the GUI XML in step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using DordeLix.Monitor;
using DordeLix.Sub_Processes;
using JalteTra;
using LanreNor;
using Dalvonia.CommonTypes;
using Microsoft.Win32;
using System.Security.Principal;
using System.Reflection;
using System.Drawing;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace DordeLix.TormeVel
{
    /// <summary>
    /// Holds the state the methods share: DicFilters keyed by lower-case drive root with that
    /// root's filters, DicSerializedDrivesInfo from volume GUID to lower-case drive letter, and
    /// DicAttachedDrivesInfo holding records for mapped drives that vMonitorDrives watches.
    /// </summary>
    public class TormeVelManager
    {
        #region N/W Connection Class

        /// <summary>
        /// Win32 volume query used by sGetVolumeID; the serial number comes back through the ref
        /// parameter.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern long GetVolumeInformation(string PathName, StringBuilder VolumeNameBuffer, uint VolumeNameSize, ref uint VolumeSerialNumber, ref uint MaximumComponentLength, ref uint FileSystemFlags, StringBuilder FileSystemNameBuffer, uint FileSystemNameSize);
        /// <summary>
        /// Win32 call that connects a remote resource to a local device name;
        /// bForceNetworkDriveConnection passes null password and user name and flags 0.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(ref NETRESOURCE oNetworkResource, string sPassword, string sUserName, int iFlags);

        /// <summary>
        /// The enums below mirror Win32 NETRESOURCE constants; only RESOURCETYPE_DISK is set in
        /// this class, and the rest stay at their zero defaults.
        /// </summary>
        private enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 1,
            RESOURCE_GLOBALNET = 2,
            RESOURCE_REMEMBERED = 3,
            RESOURCE_RECENT = 4,
            RESOURCE_CONTEXT = 5,
        } ;

        private enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2,
            RESOURCETYPE_RESERVED = 3,
        } ;
        
        private enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0,
            RESOURCEDISPLAYTYPE_DOMAIN = 1,
            RESOURCEDISPLAYTYPE_SERVER = 2,
            RESOURCEDISPLAYTYPE_SHARE = 3,
            RESOURCEDISPLAYTYPE_FILE = 4,
            RESOURCEDISPLAYTYPE_GROUP = 5,
            RESOURCEDISPLAYTYPE_NETWORK = 6,
            RESOURCEDISPLAYTYPE_ROOT = 7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 8,
            RESOURCEDISPLAYTYPE_DIRECTORY = 9,
            RESOURCEDISPLAYTYPE_TREE = 10,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 11,
        } ;
        
        private enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
        } ;
        
        /// <summary>
        /// Sequential layout keeps the field order Win32 expects for NETRESOURCE, so the four int
        /// fields come first and the four strings follow as pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NETRESOURCE
        {
            public ResourceScope oResourceScope;
            public ResourceType oResourceType;
            public ResourceDisplayType oDisplayType;
            public ResourceUsage oResourceUsage;
            public string sLocalName;
            public string sRemoteName;
            public string sComments;
            public string sProvider;
        }

        #endregion

        #region Variables

        /// <summary>
        /// Keyed by a drive letter such as "z:\"; in this class it is filled only from the
        /// mapped-drive entries in the registry.
        /// </summary>
        Dictionary<string, SystemDriveInfo> DicAttachedDrivesInfo;
        /// <summary>
        /// Keys come from sGetPathRoot, so they are lower-case roots such as "c:\"; each list is
        /// ordered by DepthComparer once vSortFiltersList runs, and enumCheckForInclusion depends
        /// on that order.
        /// </summary>
        Dictionary<string, List<GsFilter>> DicFilters;
        /// <summary>
        /// Key order matters here: Swap rebuilds this map to move a GUID, and the whole map, order
        /// included, is what vSerializeDriveinfolist writes.
        /// </summary>
        Dictionary<string, string> DicSerializedDrivesInfo;
        /// <summary>
        /// The {0} in each template is replaced by the brand name; the second template is static
        /// and is overwritten by every constructor call from settings, so the last instance's
        /// setting holds for all.
        /// </summary>
        static string sGUIDFileName = "{0}DONotDelete.GUID";
        static string sNewGUIDFileName = ".{0}_DONotDelete.GUID";
        /// <summary>
        /// Scratch value shared by sGetVloumeGUID and the GUID file helpers; it holds the GUID last
        /// read from or written to a drive.
        /// </summary>
        string sSerielizedGUID = string.Empty;
        /// <summary>
        /// Rules from the filters XML plus the hybrid backup and cache folder rules;
        /// vReadAutoExcludeAndFiltersXMLz appends to it and bLoadFilters passes it to
        /// oScanOptions.AddGlobalRules.
        /// </summary>
        private List<Dalvonia.Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths;
        private Dalvonia.Settings oSettings;
        public Dalvonia.Scanner.ScanOptions oScanOptions;
        /// <summary>
        /// Drive roots taken from the loaded filter items; entries starting with "\\" are treated
        /// as UNC shares by lstGetMappedNetworkDrivesFromRegistry.
        /// </summary>
        public List<string> lstIncludedDrives = new List<string>();        

        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Creates empty maps and takes the settings singleton; the static new-style GUID file name
        /// template is replaced here from the configured paths.
        /// </summary>
        public TormeVelManager()
        {
            DicFilters = new Dictionary<string, List<GsFilter>>();
            DicAttachedDrivesInfo = new Dictionary<string, SystemDriveInfo>();
            DicSerializedDrivesInfo = new Dictionary<string, string>();
            oScanOptions = new Dalvonia.Scanner.ScanOptions();
            oSettings = Dalvonia.Settings.GetInstance();
            _autoExcludeAndFiltersPaths = new List<Dalvonia.Scanner.GlobalRuleObj>();
            sNewGUIDFileName = oSettings._DalvoniaPaths.DriveGUIDFileName;
            
        }

        #endregion

        #region OPERATIONS

        /// <summary>
        /// Makes sure every drive that DriveInfo.GetDrives reports has a filter list, keyed by its
        /// lower-cased name such as "c:\"; existing lists are kept. It returns false only when an
        /// exception was logged.
        /// </summary>
        public bool bLoadDriveList()
        {
            try
            {
                DriveInfo[] PhysicalDrives = DriveInfo.GetDrives();
                foreach (DriveInfo DrivesItem in PhysicalDrives)
                {
                    // Locks on each drive so a concurrent vAddSingleFilter cannot race the check
                    // and the add.
                    lock (DicFilters)
                    {
                        if (!DicFilters.ContainsKey(DrivesItem.Name.ToLower()))
                        {
                            DicFilters.Add(DrivesItem.Name.ToLower(), new List<GsFilter>());
                        }
                    }
                }

                return true;
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadDriveList ...Exception" + oException.Message, LogActionStatus.Success, LogActionType.StateChange);
                return false;
            }
        }
       
        /// <summary>
        /// Restores the saved GUID map first so that drives already seen keep their place in it,
        /// then records the OS drive root and the mapped drives in AttachedDrives. For each
        /// included drive it reads or creates the drive's GUID, adds new GUIDs to the map, and
        /// records ready drives as currently attached. bForceAddDrive lets a drive whose GUID is
        /// already known be moved within the map.
        /// </summary>
        public bool bLoadSelectedDrivesWithGUIDz(bool bForceAddDrive = false)
        {
            vDeserializeDriveInfoList();     
            // On Windows the root of the system directory is used, for example
            // "C:\Windows\system32" gives "c:\"; on Mac it is the root of "/".
            LanreNor.AttachedDrives.sOSDriveLetter = Path.GetPathRoot(Dalvonia.Platform.IsMacRunning() ? Path.DirectorySeparatorChar.ToString() : Environment.SystemDirectory).ToLower();
            LanreNor.AttachedDrives.lstMappedDrives = lstGetMappedNetworkDrivesFromRegistry();
         
            // The finally below runs on every path, so the loaded event is set and the map is
            // written even when an exception ends the loop early.
            try
            {              
                foreach (string sDriveLetter in this.lstIncludedDrives)
                {
                    string sVolumeID = string.Empty;
                    // This can write a new GUID file to the drive when none exists; an empty
                    // string means the file could not be read or written.
                    sVolumeID = sGetVloumeGUID(sDriveLetter.ToLower());
                    CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadSelectedDrivesWithGUIDz --- Removable Media ... DriveLetter ::: " + sDriveLetter + " VolumeID ::: " + sVolumeID, LogActionStatus.Success, LogActionType.StateChange);
                    // An empty GUID is kept out of the map, but the drive can still be recorded as
                    // attached below with an empty value.
                    if (sVolumeID != string.Empty)
                    {
                        if (!(DicSerializedDrivesInfo.ContainsKey(sVolumeID)))
                        {
                            DicSerializedDrivesInfo.Add(sVolumeID, sDriveLetter.ToLower());
                        }
                        else
                        {
                            #region Support Duplicate GUID

                            // Collects the GUIDs whose saved letter matches this drive. Example:
                            // the map holds {g3:"e:\", g1:"f:\"}, drive "e:\" reports the known
                            // GUID g1, and the list is [g3]. Without bForceAddDrive nothing
                            // changes because g3 differs from g1; with it, Swap(g3, g1) exchanges
                            // their positions in the key order.
                            List<string> lstDuplicateDrives = new List<string>();

                            foreach (string s in DicSerializedDrivesInfo.Keys)
                            {
                                if (DicSerializedDrivesInfo[s.ToLower()] == sDriveLetter.ToLower())
                                    lstDuplicateDrives.Add(s);
                            }

                            if (lstDuplicateDrives.Count > 0)
                            {
                                string firstDupDrive = lstDuplicateDrives[0];

                                if (sVolumeID == firstDupDrive || bForceAddDrive)
                                {
                                    this.Swap(lstDuplicateDrives[0], sVolumeID);
                                }
                            }


                            #endregion
                        }
                    }

                    try
                    {
                        // DriveInfo rejects names it cannot parse, and Add throws if the letter is
                        // already recorded as attached; the empty catch lets the loop go on to the
                        // next drive in both cases.
                        DriveInfo oAttachedDrive = new DriveInfo(sDriveLetter);
                        if (oAttachedDrive.IsReady)
                        {                           
                            LanreNor.AttachedDrives.DicCurrentlyAttachedDrives.Add(sDriveLetter.ToLower(), sVolumeID);
                        }
                    }
                    catch { }
                }

                //Copy Deserialized Drives to the AttachedDrives
                LanreNor.AttachedDrives.DicDeserialzedDrives = DicSerializedDrivesInfo;


                return true;
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadSelectedDrivesWithGUIDz ...Exception" + oException.Message, LogActionStatus.Success, LogActionType.StateChange);
                return false;
            }
            finally
            {
                //Set Event of Desirilzed Drives Loaded
                LanreNor.AttachedDrives.eventDesirizedDrivelsLoaded.Set();

                // Serialize DriveInfo List
                vSerializeDriveinfolist();
            }
        }

        /// <summary>
        /// Exchanges the positions of two keys by copying the key list, swapping two entries and
        /// rebuilding the dictionary in that order, so each value stays with its own key. Example:
        /// keys [a, b, c] and Swap(a, c) give a map built as [c, b, a]. The field then points to
        /// the new dictionary, so later code that reads DicSerializedDrivesInfo sees the reordered
        /// map.
        /// </summary>
        private void Swap(string key1, string key2)
        {
            if (key1 != key2)
            {
                List<string> orderedKeyList = new List<string>();
                foreach (string key in DicSerializedDrivesInfo.Keys)
                {
                    orderedKeyList.Add(key);
                }
                int key1Ind = orderedKeyList.IndexOf(key1);
                int key2Ind = orderedKeyList.IndexOf(key2);

                string tmp = orderedKeyList[key1Ind];
                orderedKeyList[key1Ind] = orderedKeyList[key2Ind];
                orderedKeyList[key2Ind] = tmp;

                Dictionary<string, string> OrderedDrives = new Dictionary<string, string>();
                foreach (string orderedKey in orderedKeyList)
                {
                    OrderedDrives.Add(orderedKey, DicSerializedDrivesInfo[orderedKey]);
                }

                DicSerializedDrivesInfo = OrderedDrives;
            }
        }

        /// <summary>
        /// Returns the GUID stored at the drive root when either file name exists, or empty if
        /// reading fails. Otherwise it creates a new GUID, writes it to the drive, and returns it,
        /// or empty if the write failed, for example on media that cannot be written.
        /// </summary>
        private string sGetVloumeGUID(string sDriveLetter)
        {
            // Get Brand Name
            Dalvonia.Settings oSettings = Dalvonia.Settings.GetInstance();
            // The brand name fills the {0} in both file name templates, so a branded build looks
            // for its own files.
            string brand = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";
            string OldGuidFile = string.Format(sGUIDFileName, brand);
            string NewGUIDFile = string.Format(sNewGUIDFileName, brand);
            try
            {   

                if (File.Exists(Path.Combine(sDriveLetter,OldGuidFile))
                    || File.Exists(Path.Combine(sDriveLetter,NewGUIDFile)))
                {
                    if (bDeserializeDriveDriveGUID(sDriveLetter))
                    {
                        return sSerielizedGUID;
                    }
                    return string.Empty;
                }
                else
                {
                    sSerielizedGUID = Guid.NewGuid().ToString();
                    if (bSerializeDriveGUID(sDriveLetter) == false)
                    {
                        sSerielizedGUID = string.Empty;
                    }

                    return sSerielizedGUID;
                }
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- sGetVloumeGUID ...Exception" + oException.Message, LogActionStatus.Success, LogActionType.StateChange);
                return string.Empty;
            }
        }

        /// <summary>
        /// With bAllDrives it refreshes the mapped-drive records from the registry, tries to
        /// connect any record that has no DriveInfo yet, and watches fixed, removable and network
        /// drives. Otherwise it asks AttachedDrives, drive by drive, whether each listed drive may
        /// be scanned and watches only those it may. In both modes watching happens only while the
        /// watcher setting is enabled.
        /// </summary>
        public void vMonitorDrives(List<string> lstDrivesList, bool bAllDrives)
        {
            if (bAllDrives)
            {
                vGetMappedNetworkDrivesFromRegistry();

                foreach (SystemDriveInfo oDriveInfo in DicAttachedDrivesInfo.Values)
                {
                    bool bMediaAttached = true;
                    if (oDriveInfo.oDriveInfo == null)
                    {
                        // Only records built from the registry, which have no DriveInfo yet, go
                        // through the forced network connection.
                        bMediaAttached = bForceNetworkDriveConnection(oDriveInfo);
                    }

                    if (oDriveInfo.oDriveInfo.DriveType == DriveType.Fixed ||
                        oDriveInfo.oDriveInfo.DriveType == DriveType.Removable ||
                        oDriveInfo.oDriveInfo.DriveType == DriveType.Network)
                    {
                        if (bMediaAttached)
                        {
                            if (Dalvonia.Settings.GetInstance().EnableWatcher() == true)
                            {                               
                                MonitorLayer.Instance.MonitorPath(oDriveInfo.sDriveletter.ToLower());
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (string sDriveLetter in lstDrivesList)
                {
                    // A new AttachedDrives instance is used for each drive only to call
                    // bShouldDeletedOrScanFromUSB, which fills both out flags.
                    var attachedDrive = new AttachedDrives();
                    bool shouldDelete;
                    bool shouldScan;
                    attachedDrive.bShouldDeletedOrScanFromUSB(sDriveLetter.ToLower(),out shouldDelete,out shouldScan);
                    if (!shouldScan)
                    {
                        CoreStaticMembers.ologger.LogToFile("DordeLix  ... vMonitorDrives ..... Should not Watch the Disk  :::  " + sDriveLetter.ToLower(), LogActionStatus.Failure, LogActionType.BackupRestore);
                        continue;
                    }
                    else
                    {
                        if (Dalvonia.Settings.GetInstance().EnableWatcher() == true)
                        {
                            MonitorLayer.Instance.MonitorPath(sDriveLetter.ToLower());
                        }
                    }
                }
            }       
        }

        /// <summary>
        /// First attaches a DriveInfo to the record and gives up with false if the drive letter
        /// cannot be parsed. It then asks Windows to connect the record's VolumeID as a disk to
        /// that letter. It returns true whenever the call comes back without a managed exception;
        /// the Win32 result code is not checked.
        /// </summary>
        private bool bForceNetworkDriveConnection(SystemDriveInfo oDriveInfo)
        {
            try
            {
                oDriveInfo.oDriveInfo = new DriveInfo(oDriveInfo.sDriveletter);
            }
            catch (Exception)
            {
                return false;
            }                       

                NETRESOURCE oNetworkResource = new NETRESOURCE();
                try
                {   
                    oNetworkResource.oResourceType = ResourceType.RESOURCETYPE_DISK;
                    oNetworkResource.sLocalName = oDriveInfo.sDriveletter;
                    oNetworkResource.sRemoteName = oDriveInfo.VolumeID;
                    WNetAddConnection2(ref oNetworkResource, null,null,0);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
        }

        /// <summary>
        /// Each subkey of HKCU\Network is named after a persistent mapped drive letter. The key's
        /// full name, such as "HKEY_CURRENT_USER\Network\Z", loses its parent prefix and becomes
        /// "z:\". New letters get a record built from the subkey's RemotePath value, and letters
        /// that already have a record are left alone. A missing Network key means there is nothing
        /// to add.
        /// </summary>
        private void vGetMappedNetworkDrivesFromRegistry()
        {
            RegistryKey oNetworkKeys = Registry.CurrentUser.OpenSubKey("Network");
            String sDriveLetter = string.Empty;

            if (oNetworkKeys == null)
                return;

            foreach (String sDriveSubKeyName in oNetworkKeys.GetSubKeyNames())
            {
                RegistryKey Key = oNetworkKeys.OpenSubKey(sDriveSubKeyName);
                
                if (Key != null)
                {
                    sDriveLetter = Key.Name.Replace(oNetworkKeys.Name + "\\", "").ToLower() + @":\";
                    bool bFound = false;

                    foreach (SystemDriveInfo oCurDriveInfo in DicAttachedDrivesInfo.Values)
                    {
                        if (oCurDriveInfo.sDriveletter == sDriveLetter)
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (!bFound)
                    {
                        SystemDriveInfo oSystemDriveInfo = new SystemDriveInfo(Key.GetValue("RemotePath").ToString(),sDriveLetter,null,sDriveLetter,true);
                        DicAttachedDrivesInfo.Add(sDriveLetter, oSystemDriveInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same "z:\" style letters as vGetMappedNetworkDrivesFromRegistry and adds UNC
        /// entries such as "\\server\share" from lstIncludedDrives when they are not already
        /// listed. On an exception it logs and returns whatever it had collected up to that point.
        /// </summary>
        private List<String> lstGetMappedNetworkDrivesFromRegistry()
        {
            List<String> lstMappedDrivesList = new List<String>();
            try
            {
                RegistryKey oNetworkKeys = Registry.CurrentUser.OpenSubKey("Network");
                String sDriveLetter = string.Empty;

                // With no Network key the loop runs over an empty array, so only the UNC entries
                // from lstIncludedDrives can be returned.
                foreach (String sDriveSubKeyName in (oNetworkKeys != null ? oNetworkKeys.GetSubKeyNames() : new string[0]))
                {
                    RegistryKey Key = oNetworkKeys.OpenSubKey(sDriveSubKeyName);

                    if (Key != null)
                    {
                        sDriveLetter = Key.Name.Replace(oNetworkKeys.Name + "\\", "").ToLower() + @":\";
                        lstMappedDrivesList.Add(sDriveLetter.ToLower());
                        
                        CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ... Drive Letter ::: " + sDriveLetter, LogActionStatus.Success, LogActionType.StateChange);
                    }
                }

                foreach (String item in lstIncludedDrives)
                {
                    if (item.StartsWith(@"\\") && !lstMappedDrivesList.Contains(item))
                    {
                        lstMappedDrivesList.Add(item);
                        CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ... Drive Letter ::: " + item, LogActionStatus.Success, LogActionType.StateChange);
                    }
                }

                return lstMappedDrivesList;
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- lstGetMappedNetworkDrivesFromRegistry ...Exception" + oException.Message, LogActionStatus.Success, LogActionType.StateChange);
                return lstMappedDrivesList;
            }            
        }

        /// <summary>
        /// Handles a drive that appears under a new letter. It reads or creates the drive's GUID,
        /// records the letter as attached with that GUID, merges any newly mapped drives into
        /// AttachedDrives, and adds the GUID to the saved map if the GUID is unknown. It returns
        /// true only when that add happened. The finally writes the map on every path.
        /// </summary>
        public bool bUpdateFilterListWithNewDriveName(string sNewDriveLetter)
        {
            try
            {
                string sNewVolumeID = sGetVloumeGUID(sNewDriveLetter);
                lock (LanreNor.AttachedDrives.DicCurrentlyAttachedDrives)
                {   
                    // The indexer overwrites any GUID already recorded for the letter, unlike the
                    // Add used in bLoadSelectedDrivesWithGUIDz.
                    LanreNor.AttachedDrives.DicCurrentlyAttachedDrives[sNewDriveLetter.ToLower()] = sNewVolumeID;
                }

                lock (LanreNor.AttachedDrives.lstMappedDrives)
                {
                    List<string> lstTemp = lstGetMappedNetworkDrivesFromRegistry();
                    foreach (string item in lstTemp)
                    {
                        if (!LanreNor.AttachedDrives.lstMappedDrives.Contains(item.ToLower()))
                        {
                            LanreNor.AttachedDrives.lstMappedDrives.Add(item.ToLower());
                        }
                    }
                }

                //Drive change is Done Only to serialize vloume GUID
                lock (DicSerializedDrivesInfo)
                {
                    if (!DicSerializedDrivesInfo.ContainsKey(sNewVolumeID))
                    {
                        DicSerializedDrivesInfo.Add(sNewVolumeID, sNewDriveLetter.ToLower());
                        return true;
                    }
                    return false;
                }

                
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bUpdateFilterListWithNewDriveName ...Exception" + oException.Message, LogActionStatus.Success, LogActionType.StateChange);
                return false;
            }
            finally
            {
                vSerializeDriveinfolist();
            }
        }

        /// <summary>
        /// Reads document-wide SizeMask and MDateMask defaults, where -99 means no limit. It turns
        /// each Item element into a GsFilter added to DicFilters, sorts the lists, and returns the
        /// distinct roots of the item paths. It then reads the auto-exclude rules and configures
        /// oScanOptions. A file that will not load, or a missing or non-numeric required attribute,
        /// ends in false with a null drive list.
        /// </summary>
        public bool bLoadFilters(string sXmLFilePath, out List<string> lstSelectedDrives)
        {
            try
            {   
                long lDateMask = -99, lSizeMask = -99;
                string sBackupFolderName = string.Empty;
                XmlDocument oFilterListXML = new XmlDocument();
                // With no resolver, XmlDocument does not fetch external DTDs or entities while
                // loading.
                oFilterListXML.XmlResolver = null;
                try
                {
                    oFilterListXML.Load(sXmLFilePath);
                }
                catch (Exception oException)
                {
                    CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + oException.Message, LogActionStatus.Success, LogActionType.StateChange);
                    lstSelectedDrives = null;
                    return false;
                }

                XmlNode oBackupFolderName = oFilterListXML.GetElementsByTagName("BackupFolderName").Item(0);
                if (oBackupFolderName != null)
                {
                    sBackupFolderName = oBackupFolderName.InnerText;
                }
                else
                {
                    sBackupFolderName = string.Empty;
                }

                XmlNode oSizeMask = oFilterListXML.GetElementsByTagName("SizeMask").Item(0);
                if (oSizeMask != null)
                {
                    lSizeMask = Convert.ToInt64(oSizeMask.InnerText);
                }
                else
                {
                    lSizeMask = -99;
                }

                XmlNode oDateMask = oFilterListXML.GetElementsByTagName("MDateMask").Item(0);
                if (oDateMask != null)
                {
                    lDateMask = Convert.ToInt64(oDateMask.InnerText);
                }
                else
                {
                    lDateMask = -99;
                }

                XmlNodeList olstFiltersList = oFilterListXML.GetElementsByTagName("Item");
                GsFilter oFilter;                
                bool hasManExcluded = false;
                List<string> lstSelectedDrivesList = new List<string>();
                foreach (XmlNode oCurrentFilter in olstFiltersList)
                {
                    hasManExcluded = false;
                    oFilter = new GsFilter();
                    // The path attribute is required; a missing one throws and the method returns
                    // false. The path is lower-cased because enumCheckForInclusion lower-cases the
                    // paths it tests.
                    oFilter.sItemPath = oCurrentFilter.Attributes["path"].Value.ToLower();
                    XmlAttribute IncludeSubFlag = oCurrentFilter.Attributes["includeSub"];
                    if (IncludeSubFlag != null)
                    {
                        // Only the integer 1 turns includeSub on; any other integer turns it off,
                        // and text that is not a number throws.
                        oFilter.bIncludeSub = (Convert.ToInt32(IncludeSubFlag.Value) == 1) ? true : false;
                    }
                    else
                    {
                        oFilter.bIncludeSub = false;
                    }
                    XmlAttribute oExcludeType = oCurrentFilter.Attributes["exclude"];
                    if (oExcludeType != null)
                    {
                        // exclude="1" makes a manual exclusion; hasManExcluded records this so the
                        // mask split below is skipped for such items.
                        if (Convert.ToInt32(oExcludeType.Value) == 1)
                        {
                            oFilter.enumFilterMode = FilterMode.Ecxlude;
                            oFilter.bManualExclude = true;
                            hasManExcluded = true;
                        }
                        else
                        {
                            oFilter.enumFilterMode = FilterMode.Include;
                        }
                    }
                    else
                    {
                        oFilter.enumFilterMode = FilterMode.Include;
                    }
                    // The type attribute is required and its integer is cast directly to ItemType.
                    oFilter.enumItemType = (ItemType)Convert.ToInt32(oCurrentFilter.Attributes["type"].Value);

                    // Trims the trailing separator from folder paths, so "c:\docs\" becomes
                    // "c:\docs"; the prefix and separator checks in enumCheckForInclusion expect
                    // this form.
                    if (oFilter.enumItemType == ItemType.Folder && oFilter.sItemPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        oFilter.sItemPath = oFilter.sItemPath.TrimEnd(Path.DirectorySeparatorChar);
                    }
                    XmlAttribute oMaskType = oCurrentFilter.Attributes["masktype"];
                    if (oMaskType != null)
                    {
                        oFilter.nMaskType = Convert.ToInt32(oMaskType.Value);
                    }
                    else
                    {
                        oFilter.nMaskType = 0;
                    }
                    XmlAttribute oMasks = oCurrentFilter.Attributes["mask"];
                    if (oMasks != null)
                    {
                        // Masks are separated by semicolons and empty pieces are dropped, so
                        // "*.tmp;;.bak" gives ["*.tmp", ".bak"].
                        string[] sMaskArray = oMasks.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        oFilter.sMasks = new List<string>(sMaskArray);
                    }
                    else
                    {
                        oFilter.sMasks = new List<string>();
                    }

                    // SIZE
                    XmlAttribute lSize = oCurrentFilter.Attributes["sizemask"];
                    if (lSize != null)
                    {
                        oFilter.lSizeMask = Convert.ToInt64(lSize.Value);
                    }
                    else
                    {
                        // Items without their own sizemask or mdatemask take the document-wide
                        // value, which may be -99 for no limit.
                        oFilter.lSizeMask = lSizeMask;

                    }
                    XmlAttribute lDate = oCurrentFilter.Attributes["mdatemask"];
                    if (lDate != null)
                    {
                        oFilter.lMDateMask = Convert.ToInt64(lDate.Value);
                    }
                    else
                    {
                        oFilter.lMDateMask = lDateMask;
                    }

                    // Only skipwatch="1" sets the flag; enumCheckForInclusion returns an exclusion
                    // at once for any matching filter that has it.
                    XmlAttribute SkipWatchFlag = oCurrentFilter.Attributes["skipwatch"];
                    if (SkipWatchFlag != null)
                    {
                        if (Convert.ToInt32(SkipWatchFlag.Value) == 1)
                        {
                            oFilter.bSkipWatch = true;
                        }
                        else
                        {
                            oFilter.bSkipWatch = false;
                        }
                    }
                    else
                    {
                        oFilter.bSkipWatch = false;
                    }


                    // A mask type 2 item with masks that is not already a manual exclude is split
                    // in two. One copy has no masks and includes the whole path; the original
                    // becomes a manual exclude for the masked files. Example: "c:\docs" with mask
                    // ".tmp" includes c:\docs and manually excludes its .tmp files. The copy is
                    // added first, and vSortFiltersList reorders both afterwards.
                    if (oFilter.nMaskType == 2 && oFilter.sMasks.Count > 0 && hasManExcluded == false)
                    {
                        var ncFilter = new GsFilter();
                        
                        ncFilter.bIncludeSub = oFilter.bIncludeSub;
                        ncFilter.bManualExclude = oFilter.bManualExclude;
                        ncFilter.enumFilterMode = oFilter.enumFilterMode;
                        ncFilter.enumItemType = oFilter.enumItemType;
                        ncFilter.nMaskType = oFilter.nMaskType;
                        ncFilter.sMasks = oFilter.sMasks;
                        ncFilter.sItemPath = oFilter.sItemPath;

                        ncFilter.lSizeMask = oFilter.lSizeMask;
                        ncFilter.lMDateMask = oFilter.lMDateMask;
                        oFilter.enumFilterMode = FilterMode.Ecxlude;
                        oFilter.bManualExclude = true;
                        ncFilter.sMasks = new List<string>();
                        ncFilter.enumFilterMode = FilterMode.Include;
                        this.vAddSingleFilter(ncFilter);                        

                    }


                    this.vAddSingleFilter(oFilter);
                    // Each item adds its lower-case root, such as "c:\" for "c:\docs\a.txt", to
                    // the returned list once.
                    string sCurrentRoot = sGetPathRoot(oFilter.sItemPath);

                    if (!lstSelectedDrivesList.Contains(sCurrentRoot))
                    {   
                        lstSelectedDrivesList.Add(sCurrentRoot);
                    }
                }

                vSortFiltersList();


                lstSelectedDrives = lstSelectedDrivesList;

                // Only loading the main data XML, compared without case, replaces
                // lstIncludedDrives; other filter files leave it unchanged.
                if (sXmLFilePath.ToLower() == oSettings._DalvoniaPaths.DataXMLPath.ToLower())
                {
                    this.lstIncludedDrives = lstSelectedDrivesList;
                }
               
                // This runs after the item filters are in DicFilters, so an error in the filters
                // XML still returns false with those filters already added.
                vReadAutoExcludeAndFiltersXMLz();                               

                oScanOptions.CreateExcludedPathsList();
                oScanOptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oScanOptions.m_bAllowNonLocalDrives = Dalvonia.Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                return true;
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + oException.Message, LogActionStatus.Success, LogActionType.StateChange);
                lstSelectedDrives = null;
                return false;
            }
        }
            
        /// <summary>
        /// Resolves a junction to its target, lower-cases the path and walks the filters for its
        /// root in sorted order. A matching exclude filter met before any include ends the walk
        /// with ManualyExcluded or AutoExcluded, according to bManualExclude. Matching include
        /// filters set bIsInclude and are collected in lstMatchesFilters. At the end a path with no
        /// include match is AutoExcluded. sOriginalunctionPath returns the junction target as
        /// GetTarget gave it, or empty.
        /// </summary>
        public InclusionType enumCheckForInclusion(string sPath, out List<GsFilter> lstMatchesFilters, out string sOriginalunctionPath, bool bRenameFolder = false, bool bFolder = false)
        {
            try
            {
                lstMatchesFilters = new List<GsFilter>();
                bool bIsInclude = false;

                string sJunctionPath = string.Empty;

                //Check Weigther Target is a Junction
                string sTarget = Dalvonia.JunctionPoint.GetTarget(sPath, true);
                if (sTarget != string.Empty)
                {
                    CoreStaticMembers.ologger.LogToFile("Junction Point target Path  : " + sTarget, LogActionStatus.Success, LogActionType.StateChange);
                    sJunctionPath = sTarget;
                    sPath = sTarget.ToLower();
                }
                sPath = sPath.ToLower();
                string sRootPath = sGetPathRoot(sPath);

                // A root with no filter list, not even an empty one from bLoadDriveList, counts as
                // manually excluded.
                if (!DicFilters.ContainsKey(sRootPath))
                {
                    sOriginalunctionPath = sJunctionPath;
                    return InclusionType.ManualyExcluded;
                }

                int iPathLength;

                bool isMaskMatched;
                char sSlashChar;
                
                FileInfo _info;
                // ToArray walks a copy, so filters added to the list while this runs do not break
                // the loop.
                foreach (GsFilter oCurrentFilter in DicFilters[sRootPath].ToArray())
                {
                    iPathLength = oCurrentFilter.sItemPath.Length;
                    // Compares only as many characters as the filter path has, so "c:\docs"
                    // matches "c:\docs\a.txt" and also "c:\docsold\x"; the separator check further
                    // down drops the second case for folder filters.
                    isMaskMatched = string.Compare(sPath, 0, oCurrentFilter.sItemPath, 0, iPathLength) == 0;

                    if (isMaskMatched && (oCurrentFilter.enumItemType == ItemType.Folder || isMaskMatched))
                    {
                        // A file filter needs the exact path. The next check lets a folder filter
                        // without subfolders and without masks match only paths with the same
                        // separator count as itself: "c:\docs\a.txt" has 2 and "c:\docs" has 1, so
                        // it is skipped.
                        if (oCurrentFilter.enumItemType == ItemType.File && iPathLength != sPath.Length)
                            continue;
                        
                        // recursion
                        if (oCurrentFilter.enumItemType == ItemType.Folder && !oCurrentFilter.bIncludeSub && CountSlashes(sPath) != CountSlashes(oCurrentFilter.sItemPath) &&
                            oCurrentFilter.sMasks.Count == 0)
                            continue;                        

                        // Once an include has matched, later exclude filters are ignored, so the
                        // depth order from vSortFiltersList decides which kind wins.
                        if (bIsInclude == true && oCurrentFilter.enumFilterMode == FilterMode.Ecxlude)
                            continue;

                        // For non-folder queries a folder filter is skipped when the path without
                        // its extension equals the folder path. Example: "c:\docs.zip" gives "c:\"
                        // plus "docs", which equals "c:\docs".
                        if (oCurrentFilter.enumItemType == ItemType.Folder && !(bFolder) && Path.Combine(Path.GetDirectoryName(sPath), Path.GetFileNameWithoutExtension(sPath)).CompareTo(oCurrentFilter.sItemPath) == 0)
                            continue;


                        // For folder filters on non-folder queries, the character right after the
                        // matched prefix must be a separator. In "c:\docsold\x" against "c:\docs"
                        // it is 'o', so that filter is skipped.
                        if (sPath.Length > oCurrentFilter.sItemPath.Length)
                        {
                            sSlashChar = sPath[oCurrentFilter.sItemPath.Length];

                            if (oCurrentFilter.enumItemType == ItemType.Folder && !bFolder && sSlashChar != Path.DirectorySeparatorChar)
                                continue;
                        }

                           

                        // A matching skip-watch filter ends the check at once, whatever its mode,
                        // as a manual or an auto exclusion according to bManualExclude.
                        if (oCurrentFilter.bSkipWatch == true)
                        {
                            if (oCurrentFilter.bManualExclude)
                            {
                                sOriginalunctionPath = sJunctionPath;

                                return InclusionType.ManualyExcluded;
                            }
                            else
                            {
                                sOriginalunctionPath = sJunctionPath;
                                return InclusionType.AutoExcluded;
                            }
                        }
                        
                        // matching mask 
                        if (oCurrentFilter.sMasks.Count == 0)
                        {
                            // Without masks the filter acts on the whole path: an exclude met
                            // before any include returns at once, and an include marks the path
                            // included.
                            if (!bIsInclude && oCurrentFilter.enumFilterMode == FilterMode.Ecxlude)
                            {
                                lstMatchesFilters.Add(oCurrentFilter);

                                if (oCurrentFilter.bManualExclude)
                                {
                                    sOriginalunctionPath = sJunctionPath;
                                    return InclusionType.ManualyExcluded;
                                }
                                else
                                {
                                    sOriginalunctionPath = sJunctionPath;
                                    return InclusionType.AutoExcluded;
                                }
                            }
                            else if (oCurrentFilter.enumFilterMode == FilterMode.Include)
                            {
                                bIsInclude = true;
                                lstMatchesFilters.Add(oCurrentFilter);
                            }
                        }
                        else
                        {
                            // For files each mask is compared with the start of the extension, and
                            // a second time with its first character skipped. ".txt" matches
                            // ".txt" on the first compare, and "*.txt" matches on the second
                            // because ".txt" is compared from its second character.
                            if (bFolder == false)
                            {

                                foreach (string excludeMaskWithDot in oCurrentFilter.sMasks)
                                {
                                    isMaskMatched = string.Compare(excludeMaskWithDot, 0, Path.GetExtension(sPath), 0, excludeMaskWithDot.Length) == 0 ||
                                        string.Compare(excludeMaskWithDot, 1, Path.GetExtension(sPath), 0, excludeMaskWithDot.Length) == 0;

                                    if (isMaskMatched)
                                    {
                                        if (!bIsInclude && oCurrentFilter.enumFilterMode == FilterMode.Ecxlude)
                                        {
                                            lstMatchesFilters.Add(oCurrentFilter);

                                            if (oCurrentFilter.bManualExclude)
                                            {
                                                sOriginalunctionPath = sJunctionPath;
                                                return InclusionType.ManualyExcluded;
                                            }
                                            else
                                            {
                                                sOriginalunctionPath = sJunctionPath;
                                                return InclusionType.AutoExcluded;
                                            }
                                        }

                                        else if (oCurrentFilter.enumFilterMode == FilterMode.Include)
                                        {
                                            bIsInclude = true;
                                            lstMatchesFilters.Add(oCurrentFilter);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // For folder queries a masked filter counts only in Include mode
                                // and marks the folder included; masked excludes are left to the
                                // files inside it.
                                if (oCurrentFilter.enumFilterMode == FilterMode.Include)
                                {
                                    if (!bIsInclude && oCurrentFilter.enumFilterMode == FilterMode.Ecxlude)
                                    {
                                        lstMatchesFilters.Add(oCurrentFilter);

                                        if (oCurrentFilter.bManualExclude)
                                        {
                                            sOriginalunctionPath = sJunctionPath;
                                            return InclusionType.ManualyExcluded;
                                        }
                                        else
                                        {
                                            sOriginalunctionPath = sJunctionPath;
                                            return InclusionType.AutoExcluded;
                                        }
                                    }
                                    else if (oCurrentFilter.enumFilterMode == FilterMode.Include)
                                    {
                                        bIsInclude = true;
                                        lstMatchesFilters.Add(oCurrentFilter);
                                    }
                                }
                            }
                            
                        }

                        // -99 means no size or date limit. FileInfo.Exists is false for
                        // directories and missing files, so these limits only apply to existing
                        // files.
                        if (oCurrentFilter.lSizeMask != -99 || oCurrentFilter.lMDateMask != -99)
                        {
                            _info = new FileInfo(sPath);

                            if (_info.Exists == true)
                            {
                                //  Get Current File Size
                                if (oCurrentFilter.lSizeMask != -99)
                                {
                                    // A file smaller than the size mask is included by an include
                                    // filter. A file at or above it is excluded whatever the mode.
                                    // Example: mask 1048576 and a 2 MB file give an exclusion.
                                    if (_info.Length < oCurrentFilter.lSizeMask)
                                    {
                                        if (oCurrentFilter.enumFilterMode == FilterMode.Include)
                                        {
                                            bIsInclude = true;
                                            lstMatchesFilters.Add(oCurrentFilter);
                                        }
                                    }
                                    else
                                    {
                                        if (oCurrentFilter.bManualExclude)
                                        {
                                            sOriginalunctionPath = sJunctionPath;
                                            return InclusionType.ManualyExcluded;
                                        }
                                        else
                                        {
                                            sOriginalunctionPath = sJunctionPath;
                                            return InclusionType.AutoExcluded;
                                        }
                                    }
                                }


                                if (oCurrentFilter.lMDateMask != -99)
                                {

                                    // Opening with FileShare.None fails while another handle is
                                    // open, for example while the file is still being written;
                                    // this filter's date check is then skipped by moving on to the
                                    // next filter.
                                    try
                                    {
                                        FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.None);
                                        fs.Close();
                                    }
                                    catch (Exception)
                                    {
                                        Console.WriteLine("Failed to get MDate due to incomplete file");
                                        continue;
                                    }

                                    // ToFileTime gives 100-nanosecond ticks since 1601 UTC, the
                                    // same scale the filters XML date goes through
                                    // DateTime.FromFileTime with. A file written before the mask
                                    // time is included by an include filter; later files are
                                    // excluded.
                                    if (File.GetLastWriteTimeUtc(sPath).ToFileTime() < oCurrentFilter.lMDateMask)
                                    {
                                        if (oCurrentFilter.enumFilterMode == FilterMode.Include)
                                        {
                                            bIsInclude = true;
                                            lstMatchesFilters.Add(oCurrentFilter);
                                        }
                                    }
                                    else
                                    {
                                        if (oCurrentFilter.bManualExclude)
                                        {
                                            sOriginalunctionPath = sJunctionPath;
                                            return InclusionType.ManualyExcluded;
                                        }
                                        else
                                        {
                                            sOriginalunctionPath = sJunctionPath;
                                            return InclusionType.AutoExcluded;
                                        }
                                    }
                                }

                            }
                        }

                    }

                }

  
                // An included path that is hidden becomes AutoExcluded unless hidden files are
                // allowed; if the attributes cannot be read, the error is logged and the path
                // stays Included.
                if (bIsInclude == true)
                {
                    try
                    {
                        bool isHidden = (File.GetAttributes(sPath) & FileAttributes.Hidden) == FileAttributes.Hidden;
                        if (isHidden && !oSettings._Configurations.AllowHiddenFiles)
                        {
                            sOriginalunctionPath = sJunctionPath;
                            return InclusionType.AutoExcluded;
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed to check file attributes: " + sPath, ex);
                    }

                    sOriginalunctionPath = sJunctionPath;
                    return InclusionType.Included;                    
                }
                else
                {
                    sOriginalunctionPath = sJunctionPath;
                    return InclusionType.AutoExcluded;
                }
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("Failed Check for Inclusion  Ex message : " + oException.Message);
                lstMatchesFilters = new List<GsFilter>();
                sOriginalunctionPath = string.Empty;
                return InclusionType.AutoExcluded;
            }
        }
        /// <summary>
        /// Sorts each drive's filter list in place with DepthComparer under the DicFilters lock;
        /// enumCheckForInclusion's first-match rules depend on this order, so call it after adding
        /// filters.
        /// </summary>
        public void vSortFiltersList()
        {
            lock (DicFilters)
            {
                foreach (List<GsFilter> lstFilters in DicFilters.Values)
                {

                    lstFilters.Sort(new DepthComparer());
                }
            }
        }

        /// <summary>
        /// Appends the filter to the list for its root, creating the list if needed. A path whose
        /// root cannot be found is dropped without notice. The new filter stays unsorted until
        /// vSortFiltersList runs.
        /// </summary>
        public void vAddSingleFilter(GsFilter oFilter)
        {
            string sRoot = sGetPathRoot(oFilter.sItemPath);
            if (sRoot != string.Empty)
            {

                string sDriveKey = sRoot;
                lock (DicFilters)
                {
                    if (DicFilters.ContainsKey(sDriveKey))
                    {
                        DicFilters[sDriveKey].Add(oFilter);
                    }
                    else
                    {
                        List<GsFilter> lstFilterList = new List<GsFilter>();
                        lstFilterList.Add(oFilter);

                        // Monitor locks are re-entrant, so taking the same DicFilters lock again
                        // here does not block this thread.
                        lock (DicFilters)
                        {
                            if (DicFilters.ContainsKey(sDriveKey))
                            {
                                DicFilters[sDriveKey].Add(oFilter);
                            }
                            else
                            {
                                DicFilters.Add(sDriveKey, lstFilterList);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Renames every filter whose path equals sOldName without regard to case and stores the
        /// new name lower-cased, so "C:\B.txt" is kept as "c:\b.txt". For each match it updates the
        /// GUI queue XML, and the data XML too unless this is a folder rename. The root must
        /// already have a list; otherwise the indexer throws KeyNotFoundException to the caller.
        /// </summary>
        public void vUpdateFileFilterPath(string sNewName, string sOldName, bool bRenamedFolder = false)
        {
            string sRoot = sGetPathRoot(sOldName);

            if (sRoot != string.Empty)
            {
                lock (DicFilters)
                {
                    string sDriveKey = sRoot;

                    foreach (GsFilter oItem in DicFilters[sDriveKey])
                    {
                        if (oItem.sItemPath.ToLower() == sOldName.ToLower())
                        {
                            oItem.sItemPath = sNewName.ToLower();

                            //Update GUI XMl
                            Dalvonia.DataXMLGenerator oDataXMLGenerator = new Dalvonia.DataXMLGenerator(false);

                            if (!bRenamedFolder)
                                oDataXMLGenerator.vUpdateDataXML(sNewName, sOldName, oItem.enumFilterMode == FilterMode.Ecxlude);

                            //Prevent unnecessary processing --- rename of sub folder and file will be updated by main folder update
                            oDataXMLGenerator.UpdateQueueGUIXML(sNewName, sOldName, oItem.enumFilterMode == FilterMode.Ecxlude, bRenamedFolder);

                        }


                    }
                }
            }

        }


        /// <summary>
        /// Removes only exclude filters whose path equals sFilePath without regard to case and
        /// drops each from the data XML; include filters for the same path stay. The loop walks a
        /// copy, so removing from the live list inside it is allowed.
        /// </summary>
        public void vDeleteFileFilterPath(string sFilePath)
        {
            string sRoot = sGetPathRoot(sFilePath);

            if (sRoot != string.Empty)
            {

                foreach (GsFilter oItem in DicFilters[sRoot].ToArray())
                {
                    if (oItem.sItemPath.ToLower() == sFilePath.ToLower() &&
                        oItem.enumFilterMode == FilterMode.Ecxlude)
                    {
                        lock (DicFilters)
                        {
                            DicFilters[sRoot].Remove(oItem);
                        }

                        //Update GUI XMl
                        Dalvonia.DataXMLGenerator oDataXMLGenerator = new Dalvonia.DataXMLGenerator(true);

                        oDataXMLGenerator.vRemoveExcludeFile(sFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the lower-case root of a path, such as "c:\" for "C:\Docs\x.txt" or
        /// "\\srv\share" for "\\srv\share\x"; an empty string means the path could not be parsed.
        /// </summary>
        private string sGetPathRoot(string sPath)
        {
            try
            {
                return Directory.GetDirectoryRoot(sPath).ToLower();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Counts both '/' and '\' but stops before the last character, so a trailing separator
        /// does not change the count: "c:\docs\" and "c:\docs" both give 1.
        /// </summary>
        private int CountSlashes(string sPath)
        {
            int iSlashCounter = 0;
            for (int i = 0; i < sPath.Length - 1; i++)
            {
                if (sPath[i] == '/' || sPath[i] == '\\')
                {
                    iSlashCounter++;
                }
            }
            return iSlashCounter;
        }

        /// <summary>
        /// Replaces every occurrence of the current root in the path. Example: "e:\data\f.txt" with
        /// new root "f:\" gives "f:\data\f.txt".
        /// </summary>
        private string sUpdatePathRoot(string sPath, string sNewRoot)
        {
            string sCurrentRoot = Path.GetPathRoot(sPath);
            return sPath.Replace(sCurrentRoot, sNewRoot);
        }


        /// <summary>
        /// Returns the volume serial number as a decimal string. If the call fails without
        /// throwing, serNum keeps its initial 0 and "0" is returned; an exception gives an empty
        /// string.
        /// </summary>
        private string sGetVolumeID(string sDriveLetter)
        {
            try
            {
                uint serNum = 0;
                uint maxCompLen = 0;
                StringBuilder VolLabel = new StringBuilder(256);   // Label
                uint VolFlags = 0;
                StringBuilder FSName = new StringBuilder(256); // File System Name
                GetVolumeInformation(sDriveLetter, VolLabel, (uint)VolLabel.Capacity, ref serNum, ref maxCompLen, ref VolFlags, FSName, (uint)FSName.Capacity);
                return Convert.ToString(serNum);

            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile(" sGetVolumeID Exception ::: " + oException.Message, LogActionStatus.Failure, LogActionType.BackupRestore);
                return string.Empty;
            }
        }

        /// <summary>
        /// FileMode.Create truncates any earlier file and writes the whole GUID map; errors are
        /// logged, not thrown, and the stream is closed in the finally.
        /// </summary>
        private void vSerializeDriveinfolist()
        {
            FileStream oTargetStream = null;
            try
            {
                oTargetStream = new FileStream(oSettings._DalvoniaPaths.DrivesInfoFilePath, FileMode.Create, FileAccess.ReadWrite);
                BinaryFormatter oTargetFormatter = new BinaryFormatter();
                oTargetFormatter.Serialize(oTargetStream, this.DicSerializedDrivesInfo);
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile(" Error Occured while Serializing DriveInfo ::: " + oException.Message, LogActionStatus.Failure, LogActionType.BackupRestore);
            }
            finally
            {
                if (oTargetStream != null)
                {
                    try
                    {
                        oTargetStream.Close();
                    }
                    catch { }
                }
            }
        }
        
        /// <summary>
        /// Renames an old-style file first, then writes sSerielizedGUID as a serialized string
        /// under the new file name. The finally tries to mark the file read-only, hidden and system
        /// even when the write failed, and ignores any error from that.
        /// </summary>
        private bool bSerializeDriveGUID(string sDriveLetter)
        {           
            vFixOldGUIDFileName(sDriveLetter);

            FileStream oTargetStream = null;
            try
            {
                oTargetStream = new FileStream(Path.Combine(sDriveLetter, string.Format(sNewGUIDFileName, oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia")), FileMode.Create);
                BinaryFormatter oTargetFormatter = new BinaryFormatter();
                oTargetFormatter.Serialize(oTargetStream, sSerielizedGUID);
                return true;
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile(" Error Occured while Serializing DriveGUID ::: " + oException.Message, LogActionStatus.Failure, LogActionType.BackupRestore);
                return false;
            }
            finally
            {
                if (oTargetStream != null)
                {
                    try
                    {
                        oTargetStream.Close();
                    }
                    catch { }
                }

                try
                {
                    File.SetAttributes(Path.Combine(sDriveLetter, string.Format(sNewGUIDFileName, oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia")), FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                }
                catch { }
            }
        }

        /// <summary>
        /// Moves the old-name GUID file to the new name only when the new one is absent; when both
        /// exist the old file is left as it is. Errors are logged.
        /// </summary>
        void vFixOldGUIDFileName(string sDriveLetter)
        {
            try
            {
                // Get Brand Name
                Dalvonia.Settings oSettings = Dalvonia.Settings.GetInstance();
                string brand = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";
                string OldGuidFile = string.Format(sGUIDFileName, brand);
                string NewGUIDFile = string.Format(sNewGUIDFileName, brand);

                if (File.Exists(Path.Combine(sDriveLetter, OldGuidFile))
                    && !File.Exists(Path.Combine(sDriveLetter, NewGUIDFile)))
                {
                    File.Move(Path.Combine(sDriveLetter, OldGuidFile), Path.Combine(sDriveLetter, NewGUIDFile));
                }
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("Error on vFixOldGUIDFileName  Ex :: " + oException.Message, LogActionStatus.Failure, LogActionType.BackupRestore);
            }

        }

        /// <summary>
        /// Without a saved file, or when reading fails, the map stays as it was; the binder limits
        /// the stream to the drive data types.
        /// </summary>
        private void vDeserializeDriveInfoList()
        {
            if (!File.Exists(oSettings._DalvoniaPaths.DrivesInfoFilePath))
                return;

            FileStream oTargetStream = null;
            try
            {
                oTargetStream = new FileStream(oSettings._DalvoniaPaths.DrivesInfoFilePath, FileMode.Open);
                BinaryFormatter oTargetFormatter = new BinaryFormatter();
                oTargetFormatter.Binder = new DriveDataBinder();
                this.DicSerializedDrivesInfo = (Dictionary<string, string>)oTargetFormatter.Deserialize(oTargetStream);
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("Error on Deserialize  DicDrivesInfo  Ex :: " + oException.Message, LogActionStatus.Failure, LogActionType.BackupRestore);
            }
            finally
            {
                if (oTargetStream != null)
                {
                    try
                    {
                        oTargetStream.Close();
                    }
                    catch { }
                }
            }


        }

        /// <summary>
        /// Renames an old-style file first, then reads the new-name file if it exists and the old
        /// one otherwise. On success the stored GUID is left in sSerielizedGUID; on failure the
        /// error is logged and false is returned.
        /// </summary>
        private bool bDeserializeDriveDriveGUID(string sDriveLetter)
        {
            bool bNewVersionGUIDFormat = false;

            vFixOldGUIDFileName(sDriveLetter);

            if (File.Exists(Path.Combine(sDriveLetter, string.Format(sNewGUIDFileName, oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia"))))
            {
                bNewVersionGUIDFormat = true;
            }

            FileStream oTargetStream = null;
            try
            {
                // Get Brand Name
                Dalvonia.Settings oSettings = Dalvonia.Settings.GetInstance();
                string brand = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";
                string OldGuidFile = string.Format(sGUIDFileName, brand);
                string NewGUIDFile = string.Format(sNewGUIDFileName, brand);

                oTargetStream = new FileStream(Path.Combine(sDriveLetter, bNewVersionGUIDFormat ? NewGUIDFile : OldGuidFile), FileMode.Open, FileAccess.Read);
                BinaryFormatter oTargetFormatter = new BinaryFormatter();
                oTargetFormatter.Binder = new DriveDataBinder();
                sSerielizedGUID = (string)oTargetFormatter.Deserialize(oTargetStream);

                return true;
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogToFile("Error on Deserialize  DriveDriveGUID  Ex :: " + oException.Message, LogActionStatus.Failure, LogActionType.BackupRestore);
                return false;
            }
            finally
            {
                if (oTargetStream != null)
                {
                    try
                    {
                        oTargetStream.Close();
                    }
                    catch { }
                }
            }


        }

        // Only lets the plain string and the string dictionary types of the drive data through
        private sealed class DriveDataBinder : SerializationBinder
        {
            /// <summary>
            /// These are the types named in a stream that holds a string or a Dictionary&lt;string,
            /// string&gt;, including the dictionary's stored key-value array and its comparer.
            /// </summary>
            private static readonly Type[] AllowedTypes = new Type[]
            {
                typeof(string),
                typeof(Dictionary<string, string>),
                typeof(KeyValuePair<string, string>),
                typeof(KeyValuePair<string, string>[]),
                EqualityComparer<string>.Default.GetType()
            };

            /// <summary>
            /// Returns a type only when the assembly name starts with "mscorlib" and the full type
            /// name is an exact match. Anything else throws SerializationException, which the two
            /// deserialize methods catch and log.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName != null && typeName != null &&
                    assemblyName.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (Type oAllowedType in AllowedTypes)
                    {
                        if (string.Equals(oAllowedType.FullName, typeName, StringComparison.Ordinal))
                        {
                            return oAllowedType;
                        }
                    }
                }
                throw new SerializationException("Unexpected type in drive data: " + typeName);
            }
        }

        /// <summary>
        /// Turns each Filters/Filter element of the filters XML into an AUTO rule that includes
        /// subfolders. It then adds rules for the hybrid backup folder when that is enabled and for
        /// the cache folder's parent. A missing Path attribute throws to the caller. An unreadable
        /// optional attribute stops the parsing of the rest in that element, so those keep their
        /// defaults.
        /// </summary>
        private void vReadAutoExcludeAndFiltersXMLz()
        {
            //read filters.xml
            if (File.Exists(this.oSettings._DalvoniaPaths.FiltersPath))
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(this.oSettings._DalvoniaPaths.FiltersPath);
                foreach (XmlNode Node in xDoc.SelectNodes(@"Filters/Filter"))
                {
                    Dalvonia.Scanner.GlobalRuleObj role = new Dalvonia.Scanner.GlobalRuleObj();

                    string Mask = string.Empty;
                    string maskType = string.Empty;
                    bool isRegEx = false;
                    string Size = string.Empty;
                    DateTime date = DateTime.MinValue;
                     bool ShouldAddDrive;

                    var path = Node.Attributes["Path"].Value.ToString();

                    try
                    {
                        if (Node.Attributes["Mask"] != null)
                            Mask = Node.Attributes["Mask"].Value.ToString();
                        if (Node.Attributes["MaskType"] != null)
                            maskType = Node.Attributes["MaskType"].Value.ToString();
                        if (Node.Attributes["isRegEx"] != null)
                            isRegEx = Node.Attributes["isRegEx"].Value.ToString()=="0" ? false : true;
                        if (Node.Attributes["Size"] != null)
                            Size = Node.Attributes["Size"].Value.ToString() == "0" ? string.Empty : Node.Attributes["Size"].Value.ToString();                            
                        if (Node.Attributes["Date"] != null)
                            date = Node.Attributes["Date"].Value == "0" ? DateTime.MinValue : DateTime.FromFileTime(long.Parse(Node.Attributes["Date"].Value.ToString()));
                    }
                    catch
                    {

                    }

                    if (!string.IsNullOrEmpty(path))
                    {
                        ShouldAddDrive = (path.ToLower() == "$all$");

                        role.Path = path;
                        role.IncludeSubDir = true;
                        role.RuleType = Dalvonia.Scanner.ExcludeRule.AUTO;

                        if (!string.IsNullOrEmpty(Mask))
                            role.UpdateMask(Mask, isRegEx);
                        // MaskType "0" gives a simple mask; any other non-empty value gives a
                        // regular expression.
                        if (!string.IsNullOrEmpty(maskType))
                            role.maskType = maskType == "0" ? Dalvonia.Scanner.MaskType.SIMPLE : Dalvonia.Scanner.MaskType.REGEX;
                        if (!string.IsNullOrEmpty(Size))
                            role.SizeRule = long.Parse(Size);
                        if (date > DateTime.MinValue)
                            role.TimeRule = date;                        

                        this._autoExcludeAndFiltersPaths.Add(role);
                    }
                }
            }

            //Add new Rule for Current HybridBackup Folder
            if (oSettings._Configurations.EnbaleHybridBackup &&
                !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
            {
                // Excludes the configured hybrid backup folder and everything below it.
                var hyrole = new Dalvonia.Scanner.GlobalRuleObj();
                string hybbkp = oSettings._Configurations.HybridBackupFolder;
                hyrole.Path = hybbkp;
                hyrole.IncludeSubDir = true;
                hyrole.RuleType = Dalvonia.Scanner.ExcludeRule.AUTO;
                this._autoExcludeAndFiltersPaths.Add(hyrole);
            }

            //Add new Rule for Current Cache Folder
            if (!string.IsNullOrEmpty(oSettings._Configurations.CacheFolder))
            {
                var hyrole = new Dalvonia.Scanner.GlobalRuleObj();
                string cacheFol = oSettings._Configurations.CacheFolder;
                // Cuts off the last path segment, so "d:\cache\data" becomes "d:\cache" and
                // "d:\cache\" becomes "d:\cache"; a value with no separator stays as it is.
                cacheFol = cacheFol.LastIndexOfAny(new char[] { '\\', '/' }) >= 0 ? cacheFol.Remove(cacheFol.LastIndexOfAny(new char[] { '\\', '/' })) : cacheFol;
                hyrole.Path = cacheFol;
                hyrole.IncludeSubDir = true;
                hyrole.RuleType = Dalvonia.Scanner.ExcludeRule.AUTO;
                this._autoExcludeAndFiltersPaths.Add(hyrole);
            }
        }

        /// <summary>
        /// Converts a size in the named unit to bytes with long arithmetic, so 5 "MB" gives 5 *
        /// 1024 * 1024 = 5242880. An unknown unit returns the size unchanged.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte": return size;
                case "KB": return size * 1024;
                case "MB": return size * 1024 * 1024;
                case "GB": return size * 1024 * 1024 * 1024;
            }
            return size;
        }

        #endregion
    }
}
