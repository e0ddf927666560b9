using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using DalvoniaListViewLib;
using Xunit;

namespace Dalvonia.Tests
{
    // The restore window driven in this process on a UI thread of its own, on an Xvfb display of its own, against the storage
    // stand-in holding a backed-up machine: home/docs/{a.txt, b.txt, gone.txt (deleted), sub/c.txt}, uploaded as the engine's
    // upload stores them (zipped, in the slot 0/).
    public class QuavaNixFixture : IDisposable
    {
        public readonly string Home = Programs.NewHome(), Data, Url;
        private Process _server;
        private Control _invoker;
        private volatile int _runs;

        public QuavaNixFixture()
        {
            Data = Path.Combine(Home, "server");
            Directory.CreateDirectory(Path.Combine(Home, "src", "sub"));
            Directory.CreateDirectory(Data);
            foreach (string f in Directory.GetFiles(Path.Combine(Programs.Dir, "StorageServerData")))
                File.Copy(f, Path.Combine(Data, Path.GetFileName(f)));
            Put("a.txt", "alpha file");
            Put("b.txt", "bravo file content");
            Put("gone.txt", "deleted one");
            Put("sub/c.txt", "inner");
            File.WriteAllText(Path.Combine(Data, "deleted.txt"), "home/docs/gone.txt\n");

            int port = FreePort();
            StartServer(port);
            Url = "http://127.0.0.1:" + port + "/";
            int display = 100 + port % 400;
            // WinForms keeps the display open until this process ends (it dies if the display goes first): a watcher ends it then
            Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + display + " -screen 0 1280x800x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardError = true });
            Process.Start(new ProcessStartInfo("sh", "-c \"while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill " + xvfb.Id + "\"") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
            Environment.SetEnvironmentVariable("HOME", Home);
            Thread.Sleep(1000);

            // what QuavaNixMain.Main does first: the engine's settings and logger, with the stand-in's address
            Settings.GetInstance().LoadFeaturesXML();
            UseStandIn();
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings("RestoreLog.txt");
            CoreStaticMembers.ologger = new JalteTra.Logger("QuavaNixTests", CoreStaticMembers.oSettings.logSettings);
            RestoreTests.Upload(Url, Directory.CreateDirectory(Path.Combine(Home, "cache")).FullName, Directory.CreateDirectory(Path.Combine(Home, "temp")).FullName, null,
                new[] { "a.txt", "b.txt", "gone.txt", "sub/c.txt" }.ToDictionary(f => Path.Combine(Home, "src", f), f => "home/docs/" + f));
            // the stand-in stops and starts again between the backup and its restores, as a user's does
            _server.Kill();
            _server.WaitForExit();
            StartServer(port);

            StartUi();
        }

        // One UI thread with a message loop; the tray's Exit ends the loop (Application.Exit, closing the thread's forms as it
        // ends), which then runs again on the same thread.
        private void StartUi()
        {
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                _invoker = new Control();
                _invoker.CreateControl();
                ready.Set();
                for (; ; )
                    try { Application.Run(); _runs++; }
                    // Mono: an X event that reaches a window the last run disposed throws out of the loop, which a program's
                    // own process never runs again; left alone, the thread ends and every later call here waits for it forever
                    catch (ObjectDisposedException e) { Console.WriteLine(e); }
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
        }

        private void StartServer(int port)
        {
            _server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Programs.Dir, "StorageServer.exe") + "\" " + port + " \"" + Data + "\"") { UseShellExecute = false });
            QuavaNixTests.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 20);
        }

        private void Put(string rel, string text) => File.WriteAllText(Path.Combine(Home, "src", rel), text);

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Settings' server is this stand-in (a remote or cold-storage restore reloads the configuration, whose server is Features.xml's).
        public void UseStandIn() => Settings.GetInstance()._Configurations.OnlineServiceURL = Url;

        // The call on the UI thread; one that does not return within a minute fails, where Invoke would wait forever.
        public T Ui<T>(Func<T> f)
        {
            if (!_invoker.InvokeRequired)
                return f();
            IAsyncResult call = _invoker.BeginInvoke(f);
            if (!call.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(1)))
                throw new TimeoutException("the UI thread did not run the call");
            return (T)_invoker.EndInvoke(call);
        }
        public void Ui(Action a) => Ui<object>(() => { a(); return null; });

        // Ends the program as the given call does (the tray's Exit) and waits until the loop runs again.
        public void Exit(Action exit)
        {
            int runs = _runs;
            Post(exit);
            QuavaNixTests.Until(() => _runs > runs, 20);
        }

        // Clicks without waiting for the handler (it may open a modal message box).
        public void Post(Action a) => _invoker.BeginInvoke(a);

        public void Dispose()
        {
            _server.Kill();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }

    // The restore window's tests share one fixture (one UI thread, display and stand-in) and run with no other test.
    [CollectionDefinition("QuavaNix", DisableParallelization = true)]
    public class QuavaNixCollection : ICollectionFixture<QuavaNixFixture> { }

    [Collection("QuavaNix")]
    public class QuavaNixTests
    {
        private readonly QuavaNixFixture _fixture;
        public QuavaNixTests(QuavaNixFixture f) { _fixture = f; }

        internal static object Get(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(o);
        internal static T Ctl<T>(object o, string name) => (T)Get(o, name);
        internal static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);

        internal static void Until(Func<bool> done, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        internal RestoreForm.Pages Page(RestoreForm form) => _fixture.Ui(() => (RestoreForm.Pages)Get(form, "_CurrentPage"));

        // The open message box's text, after it is closed; null when none opens.
        private string CloseMessageBox()
        {
            string text = null;
            Until(() => _fixture.Ui(() =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name.Contains("MessageBox"));
                if (box == null)
                    return false;
                text = string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + " " + Get(box, "msgbox_text");
                box.Close();
                return true;
            }), 10);
            return text;
        }

        internal RestoreForm SignedIn(RestoreForm form = null)
        {
            _fixture.UseStandIn();
            form = form ?? _fixture.Ui(() => { var r = new RestoreForm(); r.Show(); return r; });
            _fixture.Ui(() =>
            {
                Ctl<TextBox>(form, "txtUserName").Text = "user@example.com";
                Ctl<TextBox>(form, "txtPassword").Text = "secret";
                Ctl<Button>(form, "btnLogin").PerformClick();
            });
            Until(() => Page(form) == RestoreForm.Pages.PageBrowse && _fixture.Ui(() => Ctl<MyListView>(form, "myListView1").Items.Count) > 0);
            return form;
        }

        private string[] Names(RestoreForm form) =>
            _fixture.Ui(() => Ctl<MyListView>(form, "myListView1").Items.Cast<MyListViewItem>().Select(i => i.Text).ToArray());

        internal void Open(RestoreForm form, string name, string expectFirst)
        {
            _fixture.Ui(() =>
            {
                MyListView list = Ctl<MyListView>(form, "myListView1");
                list.Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;
                Call(form, "myListView1_DoubleClick", list, EventArgs.Empty);
            });
            Until(() => Names(form).Contains(expectFirst));
        }

        [Fact]
        public void TheWindowOpensOnSignInRefusesAnEmptyOrWrongPasswordAndListsTheMachines()
        {
            RestoreForm form = _fixture.Ui(() => { var r = new RestoreForm(); r.Show(); return r; });
            try
            {
                Assert.Equal(RestoreForm.Pages.PageAuth, Page(form));
                Assert.True(_fixture.Ui(() => Ctl<Panel>(form, "panelAuth").Visible));

                _fixture.Ui(() => Ctl<TextBox>(form, "txtUserName").Text = "user@example.com");
                _fixture.Post(() => Ctl<Button>(form, "btnLogin").PerformClick());
                Assert.Contains(GHelper.GetResourceString("ERR_INVALID_PASSWORD"), CloseMessageBox());

                _fixture.Ui(() => Ctl<TextBox>(form, "txtPassword").Text = "wrong");
                _fixture.Post(() => Ctl<Button>(form, "btnLogin").PerformClick());
                Assert.Contains(GHelper.GetResourceString("ERR_INVALID_PASSWORD"), CloseMessageBox());
                Assert.Equal(RestoreForm.Pages.PageAuth, Page(form));

                _fixture.Ui(() => { Ctl<TextBox>(form, "txtPassword").Text = "secret"; Ctl<Button>(form, "btnLogin").PerformClick(); });
                Until(() => Page(form) == RestoreForm.Pages.PageBrowse);
                Until(() => _fixture.Ui(() => Ctl<ComboBox>(form, "MachinesCBox").Items.Count) == 1);
                Assert.Equal("test-pc", _fixture.Ui(() => Ctl<ComboBox>(form, "MachinesCBox").Text));
            }
            finally
            {
                _fixture.Ui(() => form.Dispose());
            }
        }

        [Fact]
        public void BrowsingOpensFoldersGoesBackByTheBreadcrumbAndShowsDeletedFilesOnRequest()
        {
            RestoreForm form = SignedIn();
            try
            {
                Assert.Equal(new[] { "home" }, Names(form));
                Open(form, "home", "docs");
                Open(form, "docs", "a.txt");
                Assert.Equal(new[] { "sub", "a.txt", "b.txt" }, Names(form));
                _fixture.Ui(() =>
                {
                    MyListViewItem b = Ctl<MyListView>(form, "myListView1").Items.Cast<MyListViewItem>().First(i => i.Text == "b.txt");
                    Assert.Equal(GHelper.SizeFormat(18), b.SubItems[1].Text);
                    Assert.Equal(File.GetLastWriteTime(Path.Combine(_fixture.Home, "src", "b.txt")).ToString("g"), b.SubItems[2].Text);
                });

                _fixture.Ui(() => Ctl<CheckBox>(form, "ckbShowDeleted").Checked = true);
                Assert.Contains("gone.txt", Names(form));

                // back by the breadcrumb's "home"
                _fixture.Ui(() => Call(form, "lnklbl_Click", Ctl<Panel>(form, "panelNavServer").Controls.Cast<Control>().First(c => c.Text == "home"), EventArgs.Empty));
                Until(() => Names(form).SequenceEqual(new[] { "docs" }));
            }
            finally
            {
                _fixture.Ui(() => form.Dispose());
            }
        }

        // Checks the named items of docs, restores them to target (always replace) with the server out of reach for 5 s from
        // Next, and waits for the finish page; true if the restore waited for the server meanwhile.
        private bool Restore(RestoreForm form, string target, params string[] names)
        {
            string offline = Path.Combine(_fixture.Data, "offline.txt");
            Open(form, "home", "docs");
            Open(form, "docs", "a.txt");
            _fixture.Ui(() =>
            {
                foreach (ListViewItem i in Ctl<MyListView>(form, "myListView1").Items)
                    i.Checked = names.Contains(i.Text);
                Ctl<Button>(form, "btnRestoreViewNext").PerformClick();
                Ctl<RadioButton>(form, "rbRestoreAlternateLocation").Checked = true;
                Ctl<TextBox>(form, "txtBoxAlteranteLoc").Text = target;
                Ctl<Button>(form, "btnRestoreOptionExpand").PerformClick();
                Ctl<RadioButton>(form, "rbAlwaysReplace").Checked = true;
                File.WriteAllText(offline, "");
                Ctl<Button>(form, "btnRestoreOptionsNext").PerformClick();
            });
            Thread.Sleep(5000);
            bool waited = Page(form) == RestoreForm.Pages.PageProgress;
            File.Delete(offline);
            Until(() => Page(form) == RestoreForm.Pages.PageFinish, 60);
            return waited;
        }

        [Fact]
        public void TwoFilesAndAFolderRestoreToAnAlternateFolderReplacingWhatIsThere()
        {
            string target = Path.Combine(_fixture.Home, "restored");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "a.txt"), "an older a");
            RestoreForm form = SignedIn();
            try
            {
                Assert.True(Restore(form, target, "a.txt", "b.txt", "sub"));

                // the checked items land in the alternate folder, the folder with its contents
                Assert.Equal("alpha file", File.ReadAllText(Path.Combine(target, "a.txt")));
                Assert.Equal("bravo file content", File.ReadAllText(Path.Combine(target, "b.txt")));
                Assert.Equal("inner", File.ReadAllText(Path.Combine(target, "sub", "c.txt")));
                Assert.Equal(string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "3/3"), _fixture.Ui(() => Ctl<Label>(form, "lblRestoreFinishedRestored").Text));
                Assert.Equal(string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), 0), _fixture.Ui(() => Ctl<Label>(form, "lblRestoreFinishedFailed").Text));

                string log = Settings.GetInstance()._DalvoniaPaths.DataFolderPath + "RestoreLog.htm";
                File.Delete(log);
                _fixture.Ui(() => Ctl<Button>(form, "btnShowLog").PerformClick());
                Assert.Contains("c.txt", File.ReadAllText(log));
            }
            finally
            {
                _fixture.Ui(() => form.Dispose());
            }
        }

        [Fact]
        public void TheTrayMenuShowsTheRestoresProgressAndExitClosesTheProgram()
        {
            QuavaNix.RestoreTray tray = _fixture.Ui(() => { var t = new QuavaNix.RestoreTray(new string[0]); t.Show(); return t; });
            RestoreForm form = _fixture.Ui(() => (RestoreForm)Get(tray, "_mainUi"));
            Restore(SignedIn(form), Path.Combine(_fixture.Home, "tray"), "b.txt");

            string[] menu = _fixture.Ui(() =>
            {
                var strip = (ContextMenuStrip)Get(tray, "_trayMenu");
                Call(tray, "InitMenuEntries", strip, new System.ComponentModel.CancelEventArgs());
                return strip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
            });
            Assert.Contains(GHelper.GetResourceString("IDS_LBL_RESTORE_PROGRESS") + ": 100%", menu);
            Assert.Contains(GHelper.GetResourceString("LBL_RESTORED_TITLE") + " 1/1", menu);
            Assert.Contains(GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE") + " " + GHelper.SizeFormat(18) + "/" + GHelper.SizeFormat(18), menu);

            // an animation frame left on the tray icon goes back to the normal icon, set from the tray's thread only (two threads
            // setting it free the same image twice): not while that thread is busy, once it is free
            var trayIcon = (NotifyIcon)Get(tray, "_trayIcon");
            var frame = ((System.Drawing.Icon[])Get(tray, "_aAnimateIcons"))[0];
            Assert.Same(frame, _fixture.Ui(() => { trayIcon.Icon = frame; Thread.Sleep(1500); return trayIcon.Icon; }));
            Until(() => _fixture.Ui(() => trayIcon.Icon) == Get(tray, "_NormalIcon"), 5);

            _fixture.Exit(() => ((ContextMenuStrip)Get(tray, "_trayMenu")).Items.Cast<ToolStripItem>().Last().PerformClick());
            Until(() => tray.IsDisposed && form.IsDisposed, 20);
        }

        [Fact]
        public void ARemoteRestoreWithoutItsJobFileEndsTheProgram()
        {
            string home = Programs.NewHome();
            try
            {
                Assert.Equal(0, Programs.RunWithDisplay("QuavaNix.exe", home, "-RR"));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }
    }
}
