using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    // Starts the storage stand-in (StorageServer.exe) on a free loopback port with a copy of its sample data folder.
    public class StorageServerFixture : IDisposable
    {
        public readonly string Url, Data;
        private readonly Process _server;
        private readonly List<string> _folders = new List<string>();

        // A fresh temporary folder, removed with the fixture.
        public string Folder()
        {
            string folder = Programs.NewHome();
            lock (_folders) _folders.Add(folder);
            return folder;
        }

        public StorageServerFixture()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Data = Folder();
            foreach (string f in Directory.GetFiles(Path.Combine(Programs.Dir, "StorageServerData")))
                File.Copy(f, Path.Combine(Data, Path.GetFileName(f)));
            _server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Programs.Dir, "StorageServer.exe") + "\" " + port + " \"" + Data + "\"") { UseShellExecute = false });
            Url = "http://127.0.0.1:" + port + "/";
            // The engine loads Features.xml (and so its job folder) at start; here under a HOME of the test's own.
            Environment.SetEnvironmentVariable("HOME", Folder());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Dalvonia.Settings.GetInstance().LoadFeaturesXML();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            _server.Kill();
            foreach (string folder in _folders)
                try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    public class OnlineTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;
        public OnlineTests(StorageServerFixture server) { _server = server; }

        private XmlDocument Settings(string password, string temp) => Doc(
            "<OnlineApi><GUID/><Action type='Settings' id='1'><Global><MaxTransfer>2</MaxTransfer><TempDir>" + temp + "</TempDir><ChunkSize>1048576</ChunkSize>"
            + "<MaxDownloadFileSize>1048576</MaxDownloadFileSize><MaxDownloadedFilesPerGroup>5</MaxDownloadedFilesPerGroup><MaxUploadFileSize>1048576</MaxUploadFileSize>"
            + "<MaxUploadedFilesPerGroup>5</MaxUploadedFilesPerGroup><MinUpdateRate>1</MinUpdateRate><LongPathFolder/><MergeFolder/></Global>"
            + "<Client Name='XspHandler'><ServerPageName>" + _server.Url + "</ServerPageName><Username>user@example.com</Username><Password>" + password + "</Password>"
            + "<GUID>{11111111-2222-3333-4444-555555555555}</GUID><MachineName>test-pc</MachineName><MaxFilesToUpload>5</MaxFilesToUpload></Client></Action></OnlineApi>");

        private static XmlDocument Doc(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        // Writes data files and their .GSxml descriptions (as 003's FilesCopier does) into a cache folder.
        private static void Cache(string folder, string name, byte[] data, string hash = "")
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            File.WriteAllText(path + ".GSxml", "<?xml version='1.0' encoding='utf-8'?><OnlineApi><GSXml><SourcePath>" + path + "</SourcePath><DestinationPath>0/" + name
                + "</DestinationPath><IsSystemFile>False</IsSystemFile><IsThumbnail>False</IsThumbnail><UploadSize>" + data.Length + "</UploadSize><FileCost>" + data.Length
                + "</FileCost><FileHash>" + hash + "</FileHash><FileModificationDate>0</FileModificationDate><Flags>0</Flags><CallbackPath>" + path + "</CallbackPath></GSXml></OnlineApi>");
        }

        [Fact]
        public void MetaFunctionListMachinesReturnsTheServersMachines()
        {
            var om = new BririRo.DalvoniaOnlineManager();
            string result = null;
            om.MetaFunctionCompleteEvent += xml => result = xml;
            om.vPrepareActions(new[] { Settings("secret", _server.Folder()), Doc("<OnlineApi><GUID/><Action type='MetaFunction' id='1'><ClientXml><Root><Settings><Action>ListMachines</Action>"
                + "<AccountEmail><![CDATA[user@example.com]]></AccountEmail><AccountPassWord><![CDATA[secret]]></AccountPassWord></Settings></Root></ClientXml></Action></OnlineApi>") }, false);

            XmlDocument response = Doc(result);
            Assert.Equal("0", response.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
            Assert.Equal("test-pc", response.SelectSingleNode("OnlineApi/Response/Message/Machines/Machine/@ComputerName").Value);
        }

        [Fact]
        public void UploadStoresTheCachedFilesAndDownloadWritesThemBack()
        {
            string cache = _server.Folder(), restore = _server.Folder();
            var rnd = new Random(1);
            var files = new Dictionary<string, byte[]> { ["big.bin"] = new byte[9 * 1024 * 1024 + 123], ["a.txt"] = new byte[1000], ["b.txt"] = new byte[2000], ["c.txt"] = new byte[3] };
            foreach (var f in files) { rnd.NextBytes(f.Value); Cache(cache, f.Key, f.Value); }

            var om = new BririRo.DalvoniaOnlineManager();
            var uploaded = new List<string>();
            om.UploadMultiFilesComplete += (infos, codes) => { lock (uploaded) uploaded.AddRange(infos.Where((x, i) => codes[i] == DalvoniaErrorCodes.Success).Select(x => Path.GetFileName(Encoding.UTF8.GetString(Convert.FromBase64String(x.sFileName))))); };
            om.vPrepareActions(new[] { Settings("secret", _server.Folder()), Doc("<OnlineApi><GUID/><Action type='Upload' id='1'><UploadDirectory>" + cache + "</UploadDirectory></Action></OnlineApi>") }, false);

            Assert.Equal(files.Keys.OrderBy(x => x), uploaded.OrderBy(x => x));
            foreach (var f in files)
                Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(_server.Data, "store", "0", f.Key)));
            Assert.Empty(Directory.GetFiles(cache));

            var download = new StringBuilder("<OnlineApi><GUID/><Action type='Download' id='1'>");
            foreach (var f in files)
                download.Append("<File><Source>" + _server.Url + "files/0/" + f.Key + "</Source><Destination>" + Path.Combine(restore, f.Key) + "</Destination><FiledID>1</FiledID><FileSize>" + f.Value.Length + "</FileSize></File>");
            var downloader = new BririRo.DalvoniaOnlineManager();
            int done = 0;
            var allDone = new ManualResetEvent(false);
            downloader.DownloadProgress += (n, a, b, c, d, e, v) => { };
            downloader.ProgressDownloadSingleComplete += (name, ok, code, id) => { if (ok && Interlocked.Increment(ref done) == files.Count) allDone.Set(); };
            var downloading = new Thread(() => downloader.vPrepareActions(new[] { Settings("secret", _server.Folder()), Doc(download.Append("</Action></OnlineApi>").ToString()) }, true)) { IsBackground = true };
            downloading.Start();

            Assert.True(allDone.WaitOne(60000));
            foreach (var f in files)
                Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(restore, f.Key)));
            // The download loop waits for more files until the engine aborts it.
            downloader.vPrepareActions(new[] { Doc("<OnlineApi><GUID/><Action type='Abort' id='1'/></OnlineApi>") }, false);
            Assert.True(downloading.Join(10000));
        }

        [Fact]
        public void DeleteRemovesTheStoredFileAndRaisesDeleteFilesComplete()
        {
            string stored = Path.Combine(_server.Data, "store", "0", "d.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            File.WriteAllText(stored, "x");
            var om = new BririRo.DalvoniaOnlineManager();
            Dictionary<string, bool> deleted = null;
            om.DeleteFilesComplete += files => deleted = files;
            om.vPrepareActions(new[] { Settings("secret", _server.Folder()), Doc("<OnlineApi><GUID/><Action type='delete' id='1'><Path FileHash='' FileCost='1' UncompressedSize='1' CompressedSize='1'>0/d.txt</Path></Action></OnlineApi>") }, false);

            Assert.True(deleted["0/d.txt"]);
            Assert.False(File.Exists(stored));
        }

        [Fact]
        public void CheckDeDuplicationCompletesTheFilesTheServerHolds()
        {
            byte[] held = Encoding.UTF8.GetBytes("held content");
            string stored = Path.Combine(_server.Data, "store", "0", "held.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            File.WriteAllBytes(stored, held);
            string dedup = _server.Folder();
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(held)).Replace("-", "").ToLowerInvariant();
            Cache(dedup, "copy.txt", held, hash);
            Cache(dedup, "new.txt", new byte[] { 1, 2 }, "0123");

            var om = new BririRo.DalvoniaOnlineManager();
            var completed = new List<string>();
            bool queueComplete = false;
            om.UploadMultiFilesComplete += (infos, codes) => completed.AddRange(infos.Select(x => Path.GetFileName(Encoding.UTF8.GetString(Convert.FromBase64String(x.sFileName)))));
            om.CheckDeDupQueCompleteEvent += () => queueComplete = true;
            om.vPrepareActions(new[] { Settings("secret", _server.Folder()), Doc("<OnlineApi><GUID/><Action type='CheckDeDuplication' id='1'><DeDupTempDirDirectory>" + dedup + "</DeDupTempDirDirectory></Action></OnlineApi>") }, false);

            Assert.Equal(new[] { "copy.txt" }, completed);
            Assert.True(queueComplete);
            Assert.True(File.Exists(Path.Combine(dedup, "new.txt._GSxml")));
        }

        [Fact]
        public void AWrongPasswordEndsInErrorOccurred()
        {
            string cache = _server.Folder();
            Cache(cache, "x.txt", new byte[10]);
            var om = new BririRo.DalvoniaOnlineManager();
            var error = new ManualResetEvent(false);
            DalvoniaErrorCodes code = DalvoniaErrorCodes.Success;
            om.ErrorOccurred += (c, m) => { code = c; error.Set(); };
            new Thread(() => om.vPrepareActions(new[] { Settings("wrong", _server.Folder()), Doc("<OnlineApi><GUID/><Action type='Upload' id='1'><UploadDirectory>" + cache + "</UploadDirectory></Action></OnlineApi>") }, false)) { IsBackground = true }.Start();

            Assert.True(error.WaitOne(30000));
            Assert.Equal(DalvoniaErrorCodes.InvalidPassword, code);
            Assert.False(File.Exists(Path.Combine(_server.Data, "store", "0", "x.txt")));
        }
    }
}
