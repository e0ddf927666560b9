using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Dalvonia.Tests
{
    public class LiveChangeTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;
        public LiveChangeTests(StorageServerFixture server) { _server = server; }

        [Fact]
        public void WhileTheEngineWaitsNewAndChangedFilesAreUploadedARenameAndADeleteReachTheServerAndAFileOutsideIsIgnored()
        {
            using (var engine = new Engine(_server, "docs"))
            {
                string a = engine.Put("docs/a.txt", "alpha"), b = engine.Put("docs/b.txt", "beta"), d = engine.Put("docs/d.txt", "delta");
                string b2 = Path.Combine(engine.Data, "docs", "b2.txt");
                engine.Start();
                Assert.True(engine.WaitFor(Engine.Finished), engine.Log);
                Assert.True(File.Exists(engine.Stored(d)));
                int nSkip = engine.Log.Length;

                string c = engine.Put("docs/c.txt", "gamma");
                engine.Put("docs/a.txt", "alpha changed");
                File.Move(b, b2);
                File.Delete(d);
                string outside = engine.Put("other/x.txt", "outside");

                // the rename and the purge go to the server within seconds, the pending files with the next run
                for (int i = 0; i < 120 && (File.Exists(engine.Stored(d)) || !File.Exists(engine.Stored(b2))); i++)
                    Thread.Sleep(250);
                Assert.True(engine.WaitFor("Adding item to DB: " + c, nSkip, 120), engine.Log);
                Assert.True(engine.WaitFor("Adding item to DB: " + a, nSkip, 120), engine.Log);
                engine.Stop();

                Assert.Equal("gamma", engine.StoredContent(c));
                Assert.Equal("alpha changed", engine.StoredContent(a));
                Assert.Equal("beta", engine.StoredContent(b2));
                Assert.False(File.Exists(engine.Stored(b)));
                Assert.False(File.Exists(engine.Stored(d)));
                Assert.False(File.Exists(engine.Stored(outside)));
                Assert.DoesNotContain(outside, engine.Log);
                Assert.Equal(new[] { a, b2, c }, engine.Query("Snapshots.db", "select ItemPath from BackupSnapshot").OrderBy(f => f));
            }
        }
    }
}
