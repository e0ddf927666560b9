using System.IO;
using Xunit;

namespace Dalvonia.Tests
{
    public class FreeCacheTests
    {
        private static string Put(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void CofEmptiesTheCachesOfTheDriveAndTheJobFolder()
        {
            string home = Programs.NewHome();
            string cache = Path.Combine("/", "_DalvoniaCache", "cof-" + Path.GetFileName(home));
            string inBackupCache = Put(Path.Combine(cache, "BackupCache", "sub", "a.zip"));
            string inDedup = Put(Path.Combine(cache, "DeDupTemp", "b"));
            string kept = Put(Path.Combine(cache, "Other", "c"));
            string jobData = Path.Combine(Programs.JobFolder(home), "Data");
            string inJobThumbs = Put(Path.Combine(jobData, "ThumbsCache", "t.jpg"));
            string inJobBackupCache = Put(Path.Combine(jobData, "BackupCache", "d.zip"));
            try
            {
                Assert.Equal(0, Programs.Run("FreeCache.exe", home, "-cof"));
                Assert.False(File.Exists(inBackupCache) || Directory.Exists(Path.Combine(cache, "BackupCache", "sub")));
                Assert.False(File.Exists(inDedup));
                Assert.False(File.Exists(inJobThumbs));
                Assert.False(File.Exists(inJobBackupCache));
                Assert.True(File.Exists(kept));
                Assert.True(Directory.Exists(Path.Combine(cache, "BackupCache")));
            }
            finally
            {
                Directory.Delete(cache, true);
            }
        }

        [Fact]
        public void ClrRemovesTheCacheFolderAndNoArgumentDoesNothing()
        {
            string home = Programs.NewHome();
            string file = Put(Path.Combine("/", "_DalvoniaCache", "clr", "BackupCache", "a.zip"));

            Assert.Equal(0, Programs.Run("FreeCache.exe", home));
            Assert.True(File.Exists(file));

            Assert.Equal(0, Programs.Run("FreeCache.exe", home, "-clr"));
            Assert.False(Directory.Exists(Path.Combine("/", "_DalvoniaCache")));
        }
    }
}
