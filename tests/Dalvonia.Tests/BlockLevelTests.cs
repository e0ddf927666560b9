using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Dalvonia.Tests
{
    // Block-level backup by the engine run as a program (the policy names .pst a block-level extension): a large file goes up
    // whole with its rdiff signature kept, a changed copy goes up as a small delta, and the restore engine merges them back.
    public class BlockLevelTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;
        public BlockLevelTests(StorageServerFixture server) { _server = server; }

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

                File.Delete(pst);
                new RestoreTests(_server).Restore(new Dictionary<string, bool> { [RestoreTests.Remote(pst)] = false }, w => w.Options.RL = RestoreOptions.RestoreLocation.RL_ORIGINAL);
                Assert.Equal(bytes, File.ReadAllBytes(pst));
            }
        }
    }
}
