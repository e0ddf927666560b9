using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Dalvonia.Tests
{
    // The engine's other backup jobs, the engine run as a program against the stand-in: block-level files (the policy names
    // .pst a block-level extension), the hybrid local copy, the reports; what they back up comes back through the restore engine.
    [Collection("Engine")]
    public class BackupJobsTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;
        public BackupJobsTests(StorageServerFixture server) { _server = server; }

        // An AppConfig item in the installed engine's Features.xml.
        private static void AppConfig(Engine engine, string name, string value)
        {
            var features = new System.Xml.XmlDocument();
            features.Load(Path.Combine(engine.Install, "Features.xml"));
            var item = (System.Xml.XmlElement)features.SelectSingleNode("Features/Option[@name='AppConfig']").AppendChild(features.CreateElement("Item"));
            item.SetAttribute("name", name);
            item.SetAttribute("value", value);
            features.Save(Path.Combine(engine.Install, "Features.xml"));
        }

        // A large file goes up whole with its rdiff signature kept; a changed copy goes up as a small delta, and then, left alone,
        // not again; the restore merges them.
        [Fact]
        public void AChangedLargeFileGoesUpAsASmallDeltaAndRestoresChanged()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string pst = Path.Combine(engine.Data, "docs", "mail.pst");
                Directory.CreateDirectory(Path.GetDirectoryName(pst));
                var bytes = new byte[6 * 1024 * 1024];
                new Random(1).NextBytes(bytes);
                File.WriteAllBytes(pst, bytes);
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                engine.Stop();
                Assert.True(new FileInfo(engine.Stored(pst)).Length > bytes.Length);

                bytes[1000] ^= 0xff;
                bytes[4000000] ^= 0xff;
                File.WriteAllBytes(pst, bytes);
                int nSkip = engine.Log.Length;
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished, nSkip), engine.Log);
                engine.Stop();
                Assert.True(new FileInfo(engine.Stored(pst) + ".zxd").Length < 100000);

                // left alone, it is not sent again
                nSkip = engine.Log.Length;
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished, nSkip), engine.Log);
                engine.Stop();
                Assert.DoesNotContain("Adding item to DB", engine.Log.Substring(nSkip));

                File.Delete(pst);
                new RestoreTests(_server).Restore(new Dictionary<string, bool> { [RestoreTests.Remote(pst)] = false }, w => w.Options.RL = RestoreOptions.RestoreLocation.RL_ORIGINAL);
                Assert.Equal(bytes, File.ReadAllBytes(pst));
            }
        }

        // The stand-in's policy sets a hybrid folder: each uploaded file is also kept there (and in Hybrid.db), and the restore
        // takes it from there.
        [Fact]
        public void UploadedFilesAreKeptInTheHybridFolderAndRestoredFromThere()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string policy = Path.Combine(_server.Data, "policy.xml"), hybridRoot = _server.Folder();
                File.WriteAllText(policy, File.ReadAllText(policy).Replace("<Settings>", "<Settings><EnableHybrid>1</EnableHybrid><HybridPath>" + hybridRoot + "</HybridPath>"));
                string[] files = { engine.Put("docs/a.txt", "alpha"), engine.Put("docs/sub/b.txt", "beta") };
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                engine.Stop();

                Assert.Equal(files.OrderBy(f => f), engine.Query("Hybrid.db", "select Path from Files").OrderBy(f => f));
                string[] kept = files.Select(f => Directory.GetFiles(hybridRoot, Path.GetFileName(f) + ".zip", SearchOption.AllDirectories).Single()).ToArray();
                string location = kept[0].Substring(0, kept[0].Length - (files[0].TrimStart('/') + ".zip").Length);

                // what the stand-in holds can no longer be restored: the files come from the hybrid folder
                foreach (string file in files)
                {
                    File.WriteAllText(engine.Stored(file), "not a zip");
                    File.Delete(file);
                }
                new RestoreTests(_server).Restore(files.ToDictionary(f => RestoreTests.Remote(f), f => false), w =>
                {
                    w.Options.RL = RestoreOptions.RestoreLocation.RL_ORIGINAL;
                    w.Options.sRestoreHybrid = true;
                    w.Options.sHybridLocation = location;
                });
                Assert.Equal(new[] { "alpha", "beta" }, files.Select(File.ReadAllText));
            }
        }

        // The files report goes out on its timer (here every minute) with the backed-up files; a restore sends its start and
        // stop reports as the restore program does.
        [Fact]
        public void TheStandInGetsTheFilesReportAndARestoresStartAndStopReports()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                AppConfig(engine, "FilesReportInterval", "1");
                string file = engine.Put("docs/a.txt", "alpha"), report = Path.Combine(_server.Data, "FilesReport.xml");
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                for (int i = 0; i < 90 && !File.Exists(report); i++)
                    System.Threading.Thread.Sleep(1000);
                engine.Stop();
                Assert.Contains("<![CDATA[" + file + "]]>", File.ReadAllText(report));

                File.Delete(file);
                var restore = new RestoreTests(_server);
                Action<StatusReport.ReportType> send = type =>
                {
                    var sent = new System.Threading.ManualResetEvent(false);
                    var handler = new StatusReportOnlineHandler(Settings.GetInstance());
                    handler.SetStatus(new StatusReport { Type = type, ReportDateUTC = DateTime.UtcNow });
                    handler.eventStatusReportComplete += code => sent.Set();
                    handler.vSendOnlineHandlerRequest(new Dalvonia.CommonTypes.MachineInfo { AccountEmail = "user@example.com", AccountPassWord = "secret", MachineGUID = "{11111111-2222-3333-4444-555555555555}" });
                    Assert.True(sent.WaitOne(30000));
                };
                send(StatusReport.ReportType.RestoreStarted);
                restore.Restore(new Dictionary<string, bool> { [RestoreTests.Remote(file)] = false }, w => w.Options.RL = RestoreOptions.RestoreLocation.RL_ORIGINAL);
                send(StatusReport.ReportType.RestoreCompleted);
                Assert.Equal("alpha", File.ReadAllText(file));
                Assert.Equal(new[] { "4", "5" }, File.ReadAllLines(Path.Combine(_server.Data, "StatusReport.xml"))
                    .Select(l => System.Xml.Linq.XElement.Parse(l).Element("Settings").Element("StatusType").Value));
            }
        }

        // With streaming on and pictures in the stream rules, each backed-up picture has its small and large thumbnails on the
        // stand-in, and they leave the thumbnails cache.
        [Fact]
        public void ABackedUpPictureHasItsThumbnailsOnTheStandIn()
        {
            using (var engine = new Engine(_server, "pics"))
            {
                AppConfig(engine, "EnableStream", "1");
                File.WriteAllText(Path.Combine(engine.Install, "Rules.xml"), "<Rulesxml><Root><StreamRules><Images>.png;.jpg</Images></StreamRules></Root></Rulesxml>");
                string picture = Path.Combine(engine.Data, "pics", "photo.png"), second = Path.Combine(engine.Data, "pics", "second.jpg");
                Directory.CreateDirectory(Path.GetDirectoryName(picture));
                using (var bitmap = new System.Drawing.Bitmap(1600, 1200))
                    bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
                using (var bitmap = new System.Drawing.Bitmap(1200, 1600))
                    bitmap.Save(second, System.Drawing.Imaging.ImageFormat.Jpeg);
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                engine.Stop();

                // kept apart from the machine's files, which the restore program browses
                string[] stored = Directory.GetFiles(Path.Combine(_server.Data, "thumbs"), "*", SearchOption.AllDirectories);
                Assert.DoesNotContain(Directory.GetFiles(Path.Combine(_server.Data, "store"), "*", SearchOption.AllDirectories), f => f.Contains("ThumbsCache"));
                Assert.True(File.Exists(engine.Stored(picture)));
                Assert.Equal(2, stored.Count(f => f.EndsWith(".Sgsthumb")));
                Assert.Equal(2, stored.Count(f => f.EndsWith(".Lgsthumb")));
                Assert.Empty(Directory.GetFiles(Path.Combine(engine.JobFolder, "Data", "ThumbsCache")));
            }
        }
    }
}
