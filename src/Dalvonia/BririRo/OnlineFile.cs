/*
 * Carries the description of one file in an online transfer: names and paths, sizes and offsets,
 * hashes, flags, and the action and status enums. Each property reads and writes its own private
 * field with no checks, so any value, including null or negative numbers, is stored as given. The
 * class is [Serializable], so binary serialization carries all fields, while XmlSerializer writes
 * the public properties except the two marked XmlIgnore. Sorting through IComparable orders files
 * by FileSize.
 */
using System;
using System.Windows;

using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalvonia;

namespace BririRo
{
    [Serializable]    
    public class OnlineFile : IComparable
    {
        /// <summary>
        /// String fields without an initializer start as null; those initialized to string.Empty
        /// below start as "".
        /// </summary>
        string sFileName;
        string sFileSource;
        bool bThumbnail;
        string sCallBackPath;
        long nFileOffset;
        long lFileCost;
        long lFileUnCompressedSize;
        long lFileCompressedSize;
        bool bDisableMerge;
        long lFileSize;
        long lFileModifcationDate;
        /// <summary>
        /// Starts as "" rather than null, so readers get an empty text until a date is set.
        /// </summary>
        string sModificationDate = string.Empty;
        string sFileDestination;
        ulong lFiledID;
        string sSQLQuery;
        string sSmallThumbHash;
        string sLargeThumbHash;
        string sExifInfostringsAsXML;
        string sFileHash = string.Empty;
        string sSubFilesNames = string.Empty;
        uint sFileFlags;
        uint nFilesAttributes;
        bool bIsSystemFile;
        OnlineAction enumOnlineAction;
        OnlineFileStatus enumFileStatus;
        bool bIsDalvoniaDataArchive;
        string sVsspath;


        /// <summary>
        /// A plain pass-through, like every property here: no trimming, validation or change
        /// notification.
        /// </summary>
        public string FileName
        {
            set { sFileName = value; }
            get { return sFileName; }
        }

        public string ModificationDate
        {
            set { sModificationDate = value; }
            get { return sModificationDate; }
        }

        public string FileSource
        {
            set { sFileSource = value; }
            get { return sFileSource; }
        }

        public bool IsThumbnailFile
        {
            set { bThumbnail = value; }
            get { return bThumbnail; }
        }

        public string CallBackPath
        {
            set { sCallBackPath = value; }
            get { return sCallBackPath; }
        }
        /// <summary>
        /// Offset and the size and cost properties below are independent longs; setting one never
        /// updates another.
        /// </summary>
        public long FileOffset
        {
            set { nFileOffset = value; }
            get{ return nFileOffset;}
        }

        public long FileCost
        {
            set { lFileCost=value;}
            get{return lFileCost;}
        }

        public long FileUnCompressedSize
        {
            set { lFileUnCompressedSize = value; }
            get { return lFileUnCompressedSize; }
        }

        public long FileCompressedSize
        {
            set { lFileCompressedSize = value; }
            get { return lFileCompressedSize; }
        }

        public bool DisableMerge
        {
            set { bDisableMerge = value; }
            get { return bDisableMerge; }
        }
        
        public long FileSize
        {
            set { lFileSize=value;}
            get { return lFileSize; }
        }

        /// <summary>
        /// Null until assigned.
        /// </summary>
        public string FileDestination
        {
            set { sFileDestination = value; }
            get { return sFileDestination; }
        }

        /// <summary>
        /// Unsigned, so values cannot be negative; this property is spelled FiledID.
        /// </summary>
        public ulong FiledID
        {
            set { lFiledID = value; }
            get { return lFiledID; }
        }

        public string SQLQuery
        {
            set { sSQLQuery = value; }
            get { return sSQLQuery; }
        }

        public string SmallThumbHash
        {
            set { sSmallThumbHash = value; }
            get { return sSmallThumbHash; }
        }

        public string LargeThumbHash
        {
            set { sLargeThumbHash = value; }
            get { return sLargeThumbHash; }
        }

        public string ExifInfostringsAsXML
        {
            set { sExifInfostringsAsXML = value; }
            get { return sExifInfostringsAsXML; }
        }

        /// <summary>
        /// Starts as "", so an unset hash reads as empty text rather than null.
        /// </summary>
        public string FileHash
        {
            set { sFileHash = value; }
            get { return sFileHash; }
        }

        /// <summary>
        /// Starts as ""; the class does not split or parse it.
        /// </summary>
        public string SubFilesNames
        {
            set { sSubFilesNames = value; }
            get { return sSubFilesNames; }
        }

        public uint FileFlags
        {
            set { sFileFlags = value; }
            get { return sFileFlags; }
        }

        public uint FilesAttributes
        {
            set { nFilesAttributes = value; }
            get { return nFilesAttributes; }
        }

        public bool IsSystemFile
        {
            set { bIsSystemFile = value; }
            get { return bIsSystemFile; }
        }

        /// <summary>
        /// Until set, this holds the enum's zero value, as does FileStatus.
        /// </summary>
        public OnlineAction OnlineAction
        {
            set { enumOnlineAction = value; }
            get { return enumOnlineAction; }
        }
     
        public OnlineFileStatus FileStatus
        {
            set { enumFileStatus = value; }
            get { return enumFileStatus; }
        }

        /// <summary>
        /// Numeric date kept in its own field; it is not linked to the text ModificationDate, so
        /// the two can disagree.
        /// </summary>
        public long FileModifcationDate
        {
            set { lFileModifcationDate = value; }
            get { return lFileModifcationDate; }
        }

        /// <summary>
        /// Both start as "". Being fields of a [Serializable] type, they travel with binary
        /// serialization even though XML skips their properties.
        /// </summary>
        string sCSEEncPWD = string.Empty;
        string sCSEGGUID = string.Empty;

        /// <summary>
        /// Left out of XML output, so an XML round trip leaves this at its "" default.
        /// </summary>
        [XmlIgnore]
        public string CSEEncPWD
        {
            get { return sCSEEncPWD; }
            set { sCSEEncPWD = value; }
        }

        [XmlIgnore]
        public string CSEGGUID
        {
            get { return sCSEGGUID; }
            set { sCSEGGUID = value; }
        }
        public bool IsDalvoniaDataArchive
        {
            get { return bIsDalvoniaDataArchive; }
            set { bIsDalvoniaDataArchive = value; }
        }
        string _sMachineKey = string.Empty;
        /// <summary>
        /// Starts as "" and, unlike the CSE values, is included in XML output.
        /// </summary>
        public string MachineKey
        {
            get { return _sMachineKey; }
            set { _sMachineKey = value; }
        }
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public string VSSPath
        {
            get { return sVsspath; }
            set { sVsspath = value; }
        }
        /// <summary>
        /// Orders by FileSize, ascending: sizes 100 and 250 give a negative result. A
        /// non-OnlineFile argument throws InvalidCastException, and null throws when its FileSize
        /// is read.
        /// </summary>
        int IComparable.CompareTo(Object obj)
        {
            OnlineFile n = (OnlineFile)obj;
            int rc;
            rc = (FileSize.CompareTo(n.FileSize));
            if (rc == 0)
              {
                rc = (FileSize.CompareTo(n.FileSize));
              }
            return(rc);

        }

      }

}
