/*
 * Builds an XML request from a user's login details and declares a plain record for file and
 * folder entries. UserInfo carries the user's name, password, GUID and encryption settings.
 * GetXMLNode passes a UserInfo to CreateListRequest, which writes the name, password and GUID
 * under Root/Settings and returns the serialized text.
 */
using System;
using System.Xml;

namespace Dalvonia
{
    public class GetFilesAndFolders
    {
        public class UserInfo
        {
            /// <summary>
            /// The string fields start as String.Empty, so an instance with nothing set still
            /// produces empty elements in the request.
            /// </summary>
            private string _UserName = String.Empty;
            private string _Password = String.Empty;
            private string _GUID = String.Empty;
            private string _EncryptionPassword = String.Empty;
            private bool _bIsEncrypted;
            private Dalvonia.CommonTypes.MachineInfo.FlagsNumbers _machineFlags;

            public string UserName
            {
                get { return _UserName; }
                set { _UserName = value; }
            }
            public string Password
            {
                get { return _Password; }
                set { _Password = value; }
            }
            public string GUID
            {
                get { return _GUID; }
                set { _GUID = value; }
            }
            public bool IsEncrypted
            {
                get { return _bIsEncrypted; }
                set { _bIsEncrypted = value; }
            }
            public string EncryptionPassword
            {
                get { return _EncryptionPassword; }
                set { _EncryptionPassword = value; }
            }

            public Dalvonia.CommonTypes.MachineInfo.FlagsNumbers MachineFlags
            {
                get { return _machineFlags; }
                set { _machineFlags = value; }
            }

            /// <summary>
            /// Only the four strings are reset; IsEncrypted and MachineFlags keep their values, so
            /// a reused instance must reset those separately.
            /// </summary>
            public void Clear()
            {
                this.UserName = String.Empty;
                this.Password = String.Empty;
                this.GUID = String.Empty;
                this.EncryptionPassword = String.Empty;
            }
        }
        public XmlNode GetXMLNode(string path, string NexMarker, UserInfo Info)
        {

            // Any exception raised while building the request is caught here and becomes a null
            // return instead of propagating.
            try
            {


                string strreq = CreateListRequest(Info);

                XmlNode nNode = null;


                return nNode;
            }
            catch (Exception)
            {
                return null;
            }
        }



        /// <summary>
        /// Produces text such as &lt;?xml version="1.0"
        /// encoding="UTF-8"?&gt;&lt;Root&gt;&lt;Settings&gt;&lt;Username&gt;…&lt;/Username&gt;&lt;Password&gt;…&lt;/Password&gt;&lt;GUID&gt;…&lt;/GUID&gt;&lt;TimeStamp&gt;…&lt;/TimeStamp&gt;&lt;/Settings&gt;&lt;/Root&gt;,
        /// with children in the order they are appended.
        /// </summary>
        private string CreateListRequest(UserInfo Info)
        {
            XmlDocument XD = new XmlDocument();
            XmlNode XDec = XD.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The declaration must be appended before Root, because XmlDocument accepts a
            // declaration only as its first node.
            XD.AppendChild(XDec);
            XmlElement e1 = XD.CreateElement("Root");

            XmlElement e2 = XD.CreateElement("Settings");

            XmlElement e5 = XD.CreateElement("Username");
            e5.InnerText = Info.UserName;
            e2.AppendChild(e5);

            XmlElement e6 = XD.CreateElement("Password");
            e6.InnerText = Info.Password;

            e2.AppendChild(e6);

            XmlElement e7 = XD.CreateElement("GUID");
            e7.InnerText = Info.GUID;
            e2.AppendChild(e7);
            XmlElement e8 = XD.CreateElement("TimeStamp");
            e8.InnerText = "1333031258";

            e2.AppendChild(e8);
            

            e1.AppendChild(e2);
            // Root becomes the single document element; appending a second element here would
            // throw.
            XD.AppendChild(e1);
            return XD.OuterXml;
        }


        
       
        
        
        
    }

    /// <summary>
    /// A plain data record with no logic: each field is set and read directly by code in the same
    /// assembly.
    /// </summary>
    class Files
    {
        internal string Name;
        internal string Text;
        internal DateTime ModificationDate;
        internal string Type;
        internal ulong Size;
        internal Boolean IsFile;
        internal Boolean IsDesktop;
        internal Boolean IsDocuments;
        internal Boolean IsPhotos;
        internal Boolean IsVideos;
        internal Boolean IsMusic;
        internal Boolean IsNetwork;
        internal Boolean IsColdStorage;
        internal Boolean IsColdStorageRoot;
        internal Boolean IsDeleted;
        internal string FilePath;
    }
}
