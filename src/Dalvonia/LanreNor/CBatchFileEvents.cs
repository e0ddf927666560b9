/*
 * Defines plain holders that describe a deleted folder, a drive change, a file or folder change
 * and a generic file-system event, plus ColdStorageValidator, which decides whether a file counts
 * as cold storage. The validator's constructor reads each Item element of an XML list once.
 * Cold-storage paths go into a path-to-is-folder dictionary, and other kept items become
 * FileFilter objects with optional extension masks. IsColdStorageFile resolves junction targets
 * and checks the path against both collections. If the XML is missing or fails to load, both
 * collections stay null and every file is reported as not cold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LanreNor
{
    /// <summary>
    /// Records a folder removal together with the watched root it was reported under. Its Event is
    /// fixed to DELETED and cannot be set.
    /// </summary>
    public class DeleteChangeEvent
    {
        const EventChangeType _event = EventChangeType.DELETED;

        DirectoryInfo _path;
        public DirectoryInfo Path
        {
            get { return _path; }
            set { _path = value; }
        }


        public EventChangeType Event
        {
            get { return EventChangeType.DELETED; }
        }

   
        DirectoryInfo _watcherPath;
        public DirectoryInfo WatcherPath
        {
            get { return _watcherPath; }
            set { _watcherPath = value; }
        }

        public DeleteChangeEvent(DirectoryInfo path, DirectoryInfo watcherPath)
        {
            _path = path;
            _watcherPath = watcherPath;
        }

    }

    public class DriveChangeEvent
    {

        private DriveChangeType _type;
        public DriveChangeType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        private DriveInfo _info;
        public  DriveInfo Info
        {
            get { return _info; }
            set { _info = value; }
        }

        public DriveChangeEvent(DriveChangeType type, DriveInfo info)
        {
            _type = type;
            _info = info;
        }
    }

    /// <summary>
    /// Describes a file change. NewPath stays null unless the rename constructor or the setter
    /// fills it.
    /// </summary>
    public class FileChangeEvent
    {
        private FileInfo _oldPath;
        public FileInfo OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }


        private FileInfo _newPath;
        public FileInfo NewPath
        {
            get { return _newPath; }
            set { _newPath = value; }
        }

        private EventChangeType _event;
        public EventChangeType Event
        {
            get { return _event; }
            set { _event = value; }
        }

        /// <summary>
        /// Non-rename form: the caller supplies the event kind and NewPath is left null.
        /// </summary>
        public FileChangeEvent(FileInfo oldPath, EventChangeType e)
        {
            _oldPath = oldPath;
            _newPath = null;
            _event = e;
        }
        /// <summary>
        /// Rename form: the event is always RENAMED.
        /// </summary>
        public FileChangeEvent(FileInfo oldPath, FileInfo newPath)
        {
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.RENAMED;
        }
    }

    /// <summary>
    /// String-based event record. The constructor used decides which of the path fields are null.
    /// </summary>
    public class FileSystemEvent
    {
        string _path;
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }


        string _oldPath;
        public string OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }

        string _watchPath;
        public string WatchPath
        {
            get { return _watchPath; }
            set { _watchPath = value; }
        }


        EventChangeType _eventType;
        public EventChangeType EventType
        {
            get { return _eventType; }
            set { _eventType = value; }
        }


        FileSystemType _fileSystemType;
        public FileSystemType FileSystemType
        {
            get { return _fileSystemType; }
            set { _fileSystemType = value; }
        }

        public FileSystemEvent(string path, EventChangeType eventType, FileSystemType fileSystemType)
        {
            _path = path;
            _oldPath = null;
            _watchPath = null;
            _eventType = eventType;
            _fileSystemType = fileSystemType;
        }

        /// <summary>
        /// Rename form: oldPath goes to OldPath and newPath to Path, so Path holds the new
        /// location.
        /// </summary>
        public FileSystemEvent(string oldPath, string newPath, FileSystemType fileSystemType)
        {
            _oldPath = oldPath;
            _path = newPath;
            _watchPath = null;
            _eventType = EventChangeType.RENAMED;
            _fileSystemType = fileSystemType;
        }

        /// <summary>
        /// Deletion form with a watched root: the event is DELETED, the file-system type is UNKNOWN
        /// and OldPath is null.
        /// </summary>
        public FileSystemEvent(string path, string watchPath)
        {
            _path = path;
            _oldPath = null;
            _watchPath = watchPath;
            _eventType = EventChangeType.DELETED;
            _fileSystemType = FileSystemType.UNKNOWN;
        }

    }

    /// <summary>
    /// Folder counterpart of FileChangeEvent, with the same constructor rules.
    /// </summary>
    public class FolderChangeEvent
    {
        private DirectoryInfo _oldPath;
        public DirectoryInfo OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }

        private DirectoryInfo _newPath;
        public DirectoryInfo NewPath
        {
            get { return _newPath; }
            set { _newPath = value; }
        }

        private EventChangeType _event;
        public EventChangeType Event
        {
            get { return _event; }
            set { _event = value; }
        }

        public FolderChangeEvent(DirectoryInfo oldPath, EventChangeType e)
        {
            _oldPath = oldPath;
            _newPath = null;
            _event = e;
        }

        public FolderChangeEvent(DirectoryInfo oldPath, DirectoryInfo newPath)
        {
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.RENAMED;
        }
    }


    /// <summary>
    /// One non-cold-storage item from the XML list. Mask holds lowercase extensions such as ".log",
    /// or is null when the item has no mask; IsColdStorageFile treats a null mask as covering the
    /// whole folder.
    /// </summary>
    public class FileFilter
    {
        public FileFilter()
        { }
        public string Path = string.Empty;
        public bool bIsFolder = false;
        public List<string> Mask = new List<string>();
    }

    public class ColdStorageValidator
    {
        /// <summary>
        /// Normalises a path for prefix comparison: alternate separators become the primary one,
        /// and a trailing separator is added when absent.
        /// </summary>
        private string AddBS(string stPath)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(stPath))
                return stPath;
            string x = stPath; // don't use Path.GetDirectoryName, since it cut invalid paths!

            // clean all slashes
            x = x.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            // put back slash at the end for the proper compare behaviors (C:\blabla will pass C:\blabla)
            if (!x.EndsWith(Path.DirectorySeparatorChar.ToString()))
                x += Path.DirectorySeparatorChar;
            return x;
        }

        /// <summary>
        /// Keys are lowercased paths, and folder keys end in a separator. For a repeated path the
        /// first entry is kept.
        /// </summary>
        Dictionary<string, bool> _ColdStorageDataEntries; // file name or folder path, is folder
        List<FileFilter> _SingleDataFiles; // these files are in sub-folders, must be checked

        /// <summary>
        /// A missing file or a failed XML load returns before the collections are created, which
        /// leaves the validator empty.
        /// </summary>
        public ColdStorageValidator(string DataXmlPath)
        {
            if (string.IsNullOrEmpty(DataXmlPath) || !File.Exists(DataXmlPath))
                return;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With a null resolver, Load does not fetch external resources such as DTDs.
            doc.XmlResolver = null;
            try
            {
                doc.Load(DataXmlPath);
            }
            catch (Exception)
            {
                return;
            }

            _ColdStorageDataEntries = new Dictionary<string, bool>();
            _SingleDataFiles = new List<FileFilter>();

            System.Xml.XmlNodeList nodes = doc.GetElementsByTagName("Item");
            foreach (System.Xml.XmlNode node in nodes)
            {
                // check exclude attrib
                System.Xml.XmlAttribute attExclude =  node.Attributes["exclude"];
                System.Xml.XmlAttribute attMaskType = node.Attributes["masktype"];
                // Items with exclude=1 are skipped when masktype is absent or 0. Excluded items
                // with another mask type are still stored.
                if (attExclude != null)
                {
                    int iMaskType = 0;
                    if (attMaskType != null)
                        iMaskType = Convert.ToInt32(attMaskType.Value);
                    if(Convert.ToInt32(attExclude.Value) == 1 && iMaskType == 0)
                        continue; // this item must not be validated against extension list, since it's excluded
                }
                // read type
                bool bIsFolder = Convert.ToInt32(node.Attributes["type"].Value) == 1;

                // read cold storage bool
                bool bIsColdStorage = false;
                System.Xml.XmlAttribute attIsCS = node.Attributes["IsColdStorage"];
                if (attIsCS != null)
                {
                    bIsColdStorage = Convert.ToInt32(node.Attributes["IsColdStorage"].Value) == 1;
                }


                // read mask
                string stMask = string.Empty;
                // A mask is read only when masktype is present and equals 0. Otherwise stMask
                // stays empty and the item gets a null mask list.
                System.Xml.XmlAttribute attMask = node.Attributes["masktype"];
                if (attMask != null && Convert.ToInt32(attMask.Value) == 0) // check mask type
                {
                    System.Xml.XmlAttribute attM = node.Attributes["mask"];
                    if (attM != null)
                    { 
                        stMask = attM.Value;
                        stMask = stMask.Trim();
                    }
                }

                // read path
                string stPath = node.Attributes["path"].Value.ToLower();

                // Example (Windows): folder "C:\Data" is stored as "c:\data\", so a prefix test
                // against it does not also match "c:\database.txt".
                if (bIsFolder)
                    stPath = AddBS(stPath); // must end with backslash since a file or folder might have the same base name


                #region fill dictionaries
                // Every other item becomes a FileFilter, which can carve exceptions out of a cold
                // folder in IsColdStorageFile.
                if (bIsColdStorage)
                {
                    // we are only interested in the pure CS entries
                    // we need excluded folders to be cut off from the main path, so then will not be passed as a CS
                    if (!_ColdStorageDataEntries.ContainsKey(stPath))
                    {
                        _ColdStorageDataEntries.Add(stPath, bIsFolder);
                    }
                }
                else
                {
                    // we need a more detailed check, couse we have only a part of the whole path, and wildcard is possible
                    FileFilter WholeFilter = new FileFilter();
                    WholeFilter.Path = stPath;
                    WholeFilter.bIsFolder = bIsFolder;
                    WholeFilter.Mask = GenerateExtensionsList(stMask);
                    _SingleDataFiles.Add(WholeFilter);
                }
                #endregion
            }
        }

        #region pattern helpers
        /// <summary>
        /// Example: "*.DOC;*.txt;" loses its asterisks and trailing separator and yields [".doc",
        /// ".txt"]. A null or empty pattern returns null. An empty token from ";;" inside the list
        /// is kept and skipped later.
        /// </summary>
        private List<string> GenerateExtensionsList(string stPattern)
        {
            if (string.IsNullOrEmpty(stPattern))
                return null;

            // for this extension matching, every pattern will be forced to this format *.xxx
            stPattern = stPattern.Replace("*", "");

            // trim trailing 
            stPattern = TrimTrailingSemiColon(stPattern);

            string sPat = stPattern.ToLower();
            string[] X = sPat.Split(';');

            List<string> F = new List<string>(X.Length);
            F.AddRange(X);
            return F;
        }
        private string TrimTrailingSemiColon(string value)
        {
            // Trailing ';' and spaces are counted from the end and cut off with one Substring, the
            // same way as in RegexMaker.
            int nCount = 0;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                char ChToken = value[i];
                if (ChToken != ';' && ChToken != ' ')
                {
                    break;
                }
                nCount++;
            }
            if (nCount > 0)
            {
                return value.Substring(0, value.Length - nCount);
            }
            return value;
        }
        #endregion

        /// <summary>
        /// Returns true when the resolved path equals a cold-storage file entry, or lies under a
        /// cold-storage folder without being covered by any FileFilter.
        /// </summary>
        public bool IsColdStorageFile(string originalFilePath)
        {
            string stFilePath = string.Empty; // will be set to origben target path ( if file is junction point )

            // When the path is not a junction, or its target comes back empty, the original path
            // is used.
            if (Dalvonia.JunctionPoint.IsJunctionTarget(originalFilePath, ref stFilePath)) // in case of junction point detect the target
            {
                if (string.IsNullOrEmpty(stFilePath)) // if error in retrieving the target path, use the original path
                    stFilePath = originalFilePath;

            }
            else // normal file, copy original path
                stFilePath = originalFilePath;

            bool bIsCold = false;

            if (_ColdStorageDataEntries == null)
                return bIsCold;

            #region check whole entry
            
            // bIsCold is never reset, so once any entry marks the file the result stays true. Only
            // an exact file match ends the loop early.
            foreach (KeyValuePair<string, bool> cEntryPair in _ColdStorageDataEntries)
            {
                if (!cEntryPair.Value) // not a folder
                {
                    if(string.Compare(cEntryPair.Key, stFilePath, true) == 0)
                    {
                        bIsCold = true;
                        // no need to go further
                        break;
                    }
                    continue; // skip the inner check
                }
                // Prefix test over the key's length. Because folder keys end with a separator,
                // only paths inside the folder match, and a path shorter than the key compares
                // unequal.
                if (string.Compare(cEntryPair.Key, 0, stFilePath, 0, cEntryPair.Key.Length, true) == 0)
                {
                    bool bIsReallyCS = false;
                    // Every filter is consulted, not only those below this cold folder. Example:
                    // take cold folder "c:\data\" and a filter folder "c:\data\tmp\" masked
                    // [".log"]. Then "c:\data\tmp\a.log" is covered and not marked by this entry,
                    // while "c:\data\tmp\a.txt" is marked cold.
                    foreach (FileFilter cFileEntry in _SingleDataFiles)
                    {
                        if (cFileEntry.bIsFolder)
                        {
                            if (string.Compare(cFileEntry.Path, 0, stFilePath, 0, cFileEntry.Path.Length, true) == 0)
                            {
                                if (cFileEntry.Mask != null && cFileEntry.Mask.Count > 0)
                                {
                                    foreach (string stMask in cFileEntry.Mask)
                                    {
                                        if (string.IsNullOrEmpty(stMask))
                                            continue;

                                        // Path.GetExtension returns the extension with its dot,
                                        // the same form the masks are stored in, and the
                                        // comparison ignores case.
                                        string stExt = Path.GetExtension(stFilePath);
                                        if (string.Compare(stMask, stExt, true) == 0)
                                        {
                                            bIsReallyCS = true;
                                            // This break leaves only the mask loop. Later filters
                                            // are still examined, but they cannot clear
                                            // bIsReallyCS.
                                            break;
                                        }
                                    }
                                }
                                else // no mask, entire folder
                                {
                                    bIsReallyCS = true;
                                    break;
                                }
                            }
                        }
                        else // not a folder, direct comparension
                        {
                            // File filters need a case-insensitive match of the whole path.
                            if (string.Compare(cFileEntry.Path, stFilePath, true) == 0)
                            {
                                bIsReallyCS = true;
                                break;
                            }

                        }
                    }

                    // A file inside the cold folder that no filter covers is marked cold.
                    if (!bIsReallyCS)
                        bIsCold = true;
                }
            }

            #endregion
            return bIsCold;
        }
    }
}
