using System;
using System.IO;
using System.Collections.Generic;

namespace Dalvonia
{
    /// <summary>
    /// Helper Object that hold Data Info,
    /// </summary>
    public partial class DalvoniaDataManager
    {
        /// <summary>
        /// List of Data Output Options
        /// </summary>
        [FlagsAttribute]
        public enum DalvoniaData
        {
            /// <summary>
            ///  Desktop Data
            /// </summary>
            Data_Desktop = 0x01,
            /// <summary>
            /// Document Data
            /// </summary>
            Data_Documents = 0x02,
            /// <summary>
            /// Email Data
            /// </summary>
            Data_Email = 0x04,
            /// <summary>
            /// Photo Data
            /// </summary>
            Data_Photos = 0x08,
            /// <summary>
            /// Video Data
            /// </summary>
            Data_Videos = 0x010,
            /// <summary>
            /// Music data
            /// </summary>
            Data_Music = 0x020,
            /// <summary>
            /// Office data
            /// </summary>
            Data_Office = 0x040,
            /// <summary>
            /// Browser bookmarks
            /// </summary>
            Data_Bookmarks = 0x080,
            /// <summary>
            /// Financial Data
            /// </summary>
            Data_Financial = 0x0100,
            /// <summary>
            /// Iphone data
            /// </summary>
            Data_iPhone = 0x0200,
            /// <summary>
            /// misc data
            /// </summary>
            Data_Misc = 0x0400,
            /// <summary>
            /// books and pdfs
            /// </summary>
            Data_Books = 0x0800,

            Data_FilesFolders = 0x1000,
            // Names Core.cs uses
            Desktopitems = Data_Desktop, Docs = Data_Documents, Emails = Data_Email, Photos = Data_Photos, Music = Data_Music,
            Office = Data_Office, Bookmarks = Data_Bookmarks, Financial = Data_Financial, Misc = Data_Misc, Books = Data_Books

        }
        /// <summary>
        /// Imp class that Hold On data that 
        /// should be restored
        /// </summary>
        public class ZDataObj
        {
            /// <summary>
            /// Act Like Enum That holds if this object is mask include or exclude
            /// </summary>
            public class ZMask
            {
                /// <summary>
                /// Mask type enum -> exclude / Include
                /// </summary>
                public enum MaskType
                {
                    MaskInclude, 
                    MaskExclude,
                    Includes = MaskInclude
                };
                /// <summary>
                /// Consturctor
                /// </summary>
                public ZMask()
                {
                    stMask = "";
                    type = MaskType.MaskInclude;
                }
                /// <summary>
                /// Mask string
                /// </summary>
                public string stMask;
                public MaskType type;
            }
            /// <summary>
            /// Act like enum that holds if this ZPath is up to 
            /// one file for whole folder
            /// </summary>
            public class ZPath
            {
                /// <summary>
                /// TypeFile =0 : File , 
                /// TypeFolder=1: Folder
                /// </summary>
                public enum PathType
                {
                    TypeFile,
                    TypeFolder,
                    Folder = TypeFolder
                };
                /// <summary>
                /// Constructor 
                /// </summary>
                public ZPath()
                {
                    stPath = "";
                    type = PathType.TypeFile;
                    bIncludeSub = false;
                    bIsSkipWatch = false;
                }
                /// <summary>
                /// define the local path 
                /// </summary>
                public string stPath;
                /// <summary>
                /// the file/ path type
                /// </summary>
                public PathType type;
                /// <summary>
                /// if true :this type is Path and all thefile should be restore
                /// if false: this type File and  restore the file insted of whole
                /// folder
                /// </summary>
                public bool bIncludeSub;
                /// <summary>
                /// if true the path is not watched for changes
                /// </summary>
                public bool bIsSkipWatch;
            }
            /// <summary>
            /// COnstructor 
            /// </summary>
            public ZDataObj()
            {
                DataPaths = new List<ZPath>();
                Mask = new ZMask();
            }
            /// <summary>
            /// vector of Path -> folder/file 
            /// </summary>
            public List<ZPath> DataPaths;
            /// <summary>
            /// used to Filter file/ folder / all paths with specific
            /// extenions
            /// </summary>
            public ZMask Mask;
        }
        /// <summary>
        /// Helper class to Get all Custom Data Object
        /// The Class used for User Definded Paths
        /// </summary>
        public class ColdStorageDataObject
        {
            /// <summary>
            ///  constructor
            /// </summary>
            public ColdStorageDataObject()
            {
                dataObj = new List<ZDataObj>();
            }
            /// <summary>
            /// Data object
            /// </summary>
            public List<ZDataObj> dataObj;
            // Data objects `s name
            private string _name;

            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    _name = value;
                }

            }

            private string _path;

            public string Path
            {
                get
                {
                    return _path;
                }
                set
                {
                    _path = value;
                }

            }

            /// <summary>
            /// DataObject Type 
            /// </summary>
            public DalvoniaData dataType;
        }
    }
}
