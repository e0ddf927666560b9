using System.IO;
using Xunit;

namespace Dalvonia.Tests
{
    public class ZPasswordCheckTests
    {
        [Fact]
        public void TheStartCreatesTheFormWhichClosesOffWindowsAndEnds()
        {
            string home = Programs.NewHome();
            try
            {
                // started by the name the restore program's server-authentication link uses
                Assert.Equal(0, Programs.RunWithDisplay(Settings.GetInstance().DalvoniaPWCheckAppName, home));
                string log = File.ReadAllText(Path.Combine(Programs.JobFolder(home), "Logs", "ServerAuthLog.txt"));
                Assert.Contains("Not on Windows (Unix): the password check and the service restart need Windows, closing", log);
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }
    }
}
