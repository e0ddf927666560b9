using System;
using System.IO;
using System.Security.Cryptography;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    // The stream thumbnails of a picture (stream rules of Data.xml): a small and a large JPEG made with the online
    // manager's ThumbnailsGenerator into the thumbnails cache the thumbs upload sends, named by their SHA-256 hash.
    internal class ThumbnailsManager
    {
        public string sSmallThumbHash = string.Empty;
        public string sLargeThumbHash = string.Empty;
        private readonly string _sFilePath;

        public ThumbnailsManager(string sFilePath)
        {
            _sFilePath = sFilePath;
        }

        public void vGenerateThumbs()
        {
            sSmallThumbHash = sGenerateThumb(".Sgsthumb", 160, 40);
            sLargeThumbHash = sGenerateThumb(".Lgsthumb", 1024, 60);
        }

        private string sGenerateThumb(string sExtension, int nSize, long lQuality)
        {
            string sFolder = CoreStaticMembers.oSettings.ThumbnailsCacheFolder;
            string sTemp = Path.Combine(sFolder, Guid.NewGuid().ToString("N") + sExtension);
            try
            {
                Directory.CreateDirectory(sFolder);
                new BririRo.ThumbnailsGenerator().vGenerateThumbnail(_sFilePath, sTemp, nSize, nSize, lQuality, null);
                string sHash;
                using (SHA256 sha256 = SHA256.Create())
                using (FileStream fs = File.OpenRead(sTemp))
                    sHash = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLower();
                string sThumb = Path.Combine(sFolder, sHash + sExtension);
                if (File.Exists(sThumb))
                    File.Delete(sTemp);
                else
                    File.Move(sTemp, sThumb);
                // the thumbs upload sends what a .GSxml describes (IsThumbnail)
                FilesHashGenerator.vWriteGSXml(sThumb + ".GSxml", sThumb, new FileInfo(sThumb), sHash, 0, true, string.Empty, string.Empty, -1);
                return sHash;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ThumbnailsManager --- no thumbnail for " + _sFilePath + " : " + ex.Message);
                return string.Empty;
            }
        }
    }
}
