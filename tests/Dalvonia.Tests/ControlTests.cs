using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Dalvonia.Tests
{
    // The UI's end of the engine's socket: a listener on a free loopback port that keeps what the engine sends.
    public sealed class UIPeer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder _received = new StringBuilder();
        private TcpClient _client;

        public UIPeer() { _listener.Start(); }

        public string Port => ((IPEndPoint)_listener.LocalEndpoint).Port.ToString();

        public string Received { get { lock (_received) return _received.ToString(); } }

        public void Accept()
        {
            var accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(60000), "the engine did not connect");
            _client = accept.Result;
            new Thread(() =>
            {
                byte[] buffer = new byte[65536];
                try
                {
                    for (int n; (n = _client.GetStream().Read(buffer, 0, buffer.Length)) > 0; )
                        lock (_received) _received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public bool WaitFor(string sText)
        {
            for (int i = 0; i < 360 && !Received.Contains(sText); i++)
                Thread.Sleep(250);
            return Received.Contains(sText);
        }

        public void Send(string sMessage)
        {
            byte[] data = Encoding.ASCII.GetBytes(sMessage);
            _client.GetStream().Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            _client?.Close();
            _listener.Stop();
        }
    }

    // The running engine: controlled over the UI socket, and backing up live changes.
    [Collection("Engine")]
    public class ControlTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;
        public ControlTests(StorageServerFixture server) { _server = server; }

        // Twelve files of 4 MB that do not compress (the upload takes a few seconds); the engine started with the UI's port,
        // back once every file is in the upload cache, or (bWhileCompressing) as the compressor zips the first.
        private static string[] StartWithFilesInTheCache(Engine engine, UIPeer ui, bool bWhileCompressing = false)
        {
            var random = new Random(7);
            string[] files = Enumerable.Range(1, 12).Select(i => engine.Put("docs/f" + i + ".bin",
                new string(Enumerable.Range(0, 4000000).Select(n => (char)('!' + random.Next(90))).ToArray()))).ToArray();
            engine.Start(ui.Port);
            ui.Accept();
            for (int i = 0; i < 360 && !bWhileCompressing && !files.All(f => engine.Log.Contains("Copy Succeded : " + f)); i++)
                Thread.Sleep(250);
            Assert.True(ui.WaitFor(bWhileCompressing ? "Progress IN_PROGRESS" : "Progress UploadFile"), ui.Received);
            return files;
        }

        private static int StoredCount(Engine engine, string[] files) => files.Count(f => File.Exists(engine.Stored(f)));

        // No file reaches the stand-in for a few seconds, and not all of them are there.
        private static int AssertHeld(Engine engine, string[] files)
        {
            Thread.Sleep(1000);
            int nHeld = StoredCount(engine, files);
            Thread.Sleep(4000);
            Assert.Equal(nHeld, StoredCount(engine, files));
            Assert.True(nHeld < files.Length, engine.Log);
            return nHeld;
        }

        [Fact]
        public void PauseHoldsTheUploadAnUnknownWordChangesNothingResumeFinishesItAndClosingTheUIEndsTheEngine()
        {
            using (var engine = new Engine(_server, "docs"))
            using (var ui = new UIPeer())
            {
                string[] files = StartWithFilesInTheCache(engine, ui, true);
                Assert.StartsWith("Activated$PolicyApplied$UserInfoSaved$", ui.Received);

                int nSkip = engine.Log.Length;
                ui.Send("pause$");
                Assert.True(engine.WaitFor("BackupShceduler :::  Pause.... END", nSkip), engine.Log);
                AssertHeld(engine, files);
                ui.Send("hello$");
                AssertHeld(engine, files);

                // resumed and paused again as the compressor works: a zip it cancels at a pause is made again after the resume
                for (int i = 0, nCycle; i < 8; i++)
                {
                    nCycle = engine.Log.Length;
                    ui.Send("resume$");
                    Assert.True(engine.WaitFor("ResumeCurrentBackup.... BEGIN", nCycle), engine.Log);
                    ui.Send("pause$");
                    Assert.True(engine.WaitFor("BackupShceduler :::  Pause.... END", nCycle), engine.Log);
                }
                ui.Send("resume$");
                Assert.True(engine.WaitFor(Engine.Finished, nSkip), engine.Log);
                Assert.Equal(files.Length, StoredCount(engine, files));

                ui.Dispose();
                Assert.True(engine.WaitForExit(30000), engine.Log);
                Assert.Contains("Socket Server is proberly Disconnected", engine.Log);
            }
        }

        [Fact]
        public void CancelStopsTheUploadAndTheEngineWaitsForTheUI()
        {
            using (var engine = new Engine(_server, "docs"))
            using (var ui = new UIPeer())
            {
                string[] files = StartWithFilesInTheCache(engine, ui);

                int nSkip = engine.Log.Length;
                ui.Send("cancel$");
                Assert.True(engine.WaitFor("Stop.... END", nSkip), engine.Log);
                AssertHeld(engine, files);
                Assert.DoesNotContain(Engine.Finished, engine.Log.Substring(nSkip));
                Assert.False(engine.WaitForExit(0));
            }
        }

        [Fact]
        public void WithNoUIListeningOnItsPortTheEngineEnds()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string sPort;
                using (var ui = new UIPeer())
                    sPort = ui.Port;
                engine.Start(sPort);
                Assert.True(engine.WaitForExit(60000), engine.Log);
                Assert.Contains("Socket Server is proberly Disconnected", engine.Log);
                Assert.DoesNotContain("Activated", engine.Log);
            }
        }

        [Fact]
        public void WhileTheEngineWaitsNewAndChangedFilesAreUploadedARenameAndADeleteReachTheServerAndAFileOutsideIsIgnored()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string a = engine.Put("docs/a.txt", "alpha"), b = engine.Put("docs/b.txt", "beta"), d = engine.Put("docs/d.txt", "delta");
                // a folder that is deleted, and one whose name begins with its name
                string e = engine.Put("docs/e/x.txt", "echo"), ee = engine.Put("docs/ee/y.txt", "echo two");
                string b2 = Path.Combine(engine.Data, "docs", "b2.txt");
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                Assert.True(File.Exists(engine.Stored(d)));
                int nSkip = engine.Log.Length;

                string c = engine.Put("docs/c.txt", "gamma");
                engine.Put("docs/a.txt", "alpha changed");
                File.Move(b, b2);
                File.Delete(d);
                Directory.Delete(Path.GetDirectoryName(e), true);
                string outside = engine.Put("other/x.txt", "outside");

                // the rename and the purge go to the server within seconds, the pending files with the next run
                for (int i = 0; i < 120 && (File.Exists(engine.Stored(d)) || !File.Exists(engine.Stored(b2))); i++)
                    Thread.Sleep(250);
                Assert.True(engine.WaitFor("Adding item to DB: " + c, nSkip, 120), engine.Log);
                Assert.True(engine.WaitFor("Adding item to DB: " + a, nSkip, 120), engine.Log);
                Assert.True(engine.WaitFor("Deleted File Event From Watcher : " + Path.GetDirectoryName(e) + Environment.NewLine, nSkip, 120), engine.Log);
                engine.Stop();

                Assert.Equal("gamma", engine.StoredContent(c));
                Assert.Equal("alpha changed", engine.StoredContent(a));
                Assert.Equal("beta", engine.StoredContent(b2));
                Assert.False(File.Exists(engine.Stored(b)));
                Assert.False(File.Exists(engine.Stored(d)));
                Assert.False(File.Exists(engine.Stored(outside)));
                Assert.DoesNotContain(outside, engine.Log);
                Assert.Equal("echo two", engine.StoredContent(ee));
                Assert.Equal(new[] { a, b2, c, ee }, engine.Query("Snapshots.db", "select ItemPath from BackupSnapshot").OrderBy(f => f));
            }
        }
    }
}
