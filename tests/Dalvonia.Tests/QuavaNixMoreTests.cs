using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using DalvoniaListViewLib;
using Xunit;

namespace Dalvonia.Tests
{
    // The restore program's other jobs (cold storage, remote restore), with QuavaNixTests' fixture and helpers.
    [Collection("QuavaNix")]
    public class QuavaNixMoreTests
    {
        private readonly QuavaNixFixture _fixture;
        private readonly QuavaNixTests _quavaNixTests;
        public QuavaNixMoreTests(QuavaNixFixture f) { _fixture = f; _quavaNixTests = new QuavaNixTests(f); }

        private static object Get(object o, string name) => QuavaNixTests.Get(o, name);
        private static T Ctl<T>(object o, string name) => QuavaNixTests.Ctl<T>(o, name);
        private static object Call(object o, string name, params object[] args) => QuavaNixTests.Call(o, name, args);
        private static void Until(Func<bool> done, int seconds = 30) => QuavaNixTests.Until(done, seconds);
        private RestoreForm.Pages Page(RestoreForm form) => _quavaNixTests.Page(form);
        private RestoreForm SignedIn(RestoreForm form = null) => _quavaNixTests.SignedIn(form);
        private void Open(RestoreForm form, string name, string expectFirst) => _quavaNixTests.Open(form, name, expectFirst);

        private string ColdJob => Settings.GetInstance()._DalvoniaPaths.CSRestoreJobPath;

        // Clicks the button of the open message box whose text contains the given text; returns the box's text.
        private string Answer(string button)
        {
            string text = null;
            Until(() => _fixture.Ui(() =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name.Contains("MessageBox"));
                Button b = box?.Controls.OfType<Button>().FirstOrDefault(c => c.Text.Replace("&", "") == button);
                if (b == null)
                    return false;
                text = Get(box, "msgbox_text") as string;
                b.PerformClick();
                return true;
            }), 10);
            return text;
        }

        // A file kept in cold storage (home/docs/cold.txt) that the stand-in makes ready the given seconds after the job starts.
        private void ColdFile(int seconds)
        {
            Directory.CreateDirectory(Path.Combine(_fixture.Data, "store", "Cold Storage", "home", "docs"));
            File.WriteAllText(Path.Combine(_fixture.Data, "store", "Cold Storage", "home", "docs", "cold.txt"), "frozen");
            File.WriteAllText(Path.Combine(_fixture.Data, "colddelay.txt"), seconds.ToString());
        }

        private void NoColdFiles()
        {
            Directory.Delete(Path.Combine(_fixture.Data, "store", "Cold Storage"), true);
            File.Delete(Path.Combine(_fixture.Data, "colddelay.txt"));
        }

        // Restores Cold Storage/home/docs/cold.txt to target and waits until the job waits for the server (its list timer runs).
        private void StartColdRestore(RestoreForm form, string target, bool alwaysReplace = false, bool waitForServer = true)
        {
            Open(form, "Cold Storage", "home");
            Open(form, "home", "docs");
            Open(form, "docs", "cold.txt");
            _fixture.Ui(() =>
            {
                Ctl<MyListView>(form, "myListView1").Items[0].Checked = true;
                Ctl<Button>(form, "btnRestoreViewNext").PerformClick();
                Ctl<RadioButton>(form, "rbRestoreAlternateLocation").Checked = true;
                Ctl<TextBox>(form, "txtBoxAlteranteLoc").Text = target;
                Ctl<RadioButton>(form, "rbAlwaysReplace").Checked = alwaysReplace;
                Ctl<Button>(form, "btnRestoreOptionsNext").PerformClick();
            });
            if (waitForServer)
                Until(() => (bool)Call(form, "IsColdStorageListTimerRunning"));
        }

        // target/cold.txt, read-only: a file that can't be replaced.
        private static void ReadOnlyFile(string target)
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "cold.txt"), "old");
            File.SetAttributes(Path.Combine(target, "cold.txt"), FileAttributes.ReadOnly);
        }

        // The program's window of the given type, once it shows.
        private T Shown<T>(int seconds = 30) where T : Form
        {
            T window = null;
            Until(() => (window = _fixture.Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(w => w.Visible))) != null, seconds);
            return window;
        }

        // The unrestorable-items dialog the job opens: it lists target/cold.txt with its reason.
        private QuavaNix.NonRestorableItemsDialog Unrestorable(string target)
        {
            var dialog = Shown<QuavaNix.NonRestorableItemsDialog>();
            Until(() => _fixture.Ui(() => Ctl<DataGridView>(dialog, "NonRestorableList").Rows.Count) == 1);
            Assert.Equal(new object[] { Path.Combine(target, "cold.txt"), GHelper.GetResourceString("IDS_ERR_RESTORE_DEST_ACCS") },
                _fixture.Ui(() => Ctl<DataGridView>(dialog, "NonRestorableList").Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray()));
            return dialog;
        }

        // The program started again with -CR after the first run ended (its window's close at ApplicationExitCall, as when Windows shuts down).
        private QuavaNix.RestoreTray ContinueWithCR()
        {
            _fixture.UseStandIn();
            // and a new process would not hold the connections the first run's ended threads left open
            System.Net.ServicePointManager.FindServicePoint(new Uri(_fixture.Url)).ConnectionLimit = 64;
            return _fixture.Ui(() => { var t = new QuavaNix.RestoreTray(new[] { "-CR" }); t.Show(); return t; });
        }

        // The continued job ends with cold.txt restored; Done ends the job on the server and removes it here.
        private void Finished(QuavaNix.RestoreTray tray, string target)
        {
            RestoreForm form = _fixture.Ui(() => (RestoreForm)Get(tray, "_mainUi"));
            Until(() => Page(form) == RestoreForm.Pages.PageFinish, 60);
            Assert.Equal("frozen", File.ReadAllText(Path.Combine(target, "cold.txt")));
            _fixture.Post(() => Ctl<Button>(form, "btnFinish").PerformClick());
            Until(() => !Directory.Exists(ColdJob));
            _fixture.Exit(() => tray.ExitApp(false));
        }

        [Fact]
        public void SkipSelectionSkipsAnUnrestorableItemAndSkipAllAsksFirst()
        {
            ColdFile(0);
            string target = Path.Combine(_fixture.Home, "skip");
            ReadOnlyFile(target);
            RestoreForm form = SignedIn();
            try
            {
                StartColdRestore(form, target, true, false);
                QuavaNix.NonRestorableItemsDialog dialog = Unrestorable(target);
                _fixture.Post(() => Ctl<Button>(dialog, "btnSkipAll").PerformClick());
                Assert.Equal(GHelper.GetResourceString("IDS_WAR_RESTORE_SKIP_ALL"), Answer("No"));
                Assert.True(_fixture.Ui(() => dialog.Visible));

                _fixture.Ui(() => { Ctl<DataGridView>(dialog, "NonRestorableList").Rows[0].Selected = true; Ctl<Button>(dialog, "btnSkipSelection").PerformClick(); });
                Until(() => !_fixture.Ui(() => dialog.Visible));
                Until(() => Page(form) == RestoreForm.Pages.PageFinish, 60);
                Assert.Equal("old", File.ReadAllText(Path.Combine(target, "cold.txt")));
            }
            finally
            {
                File.SetAttributes(Path.Combine(target, "cold.txt"), FileAttributes.Normal);
                _fixture.Ui(() => form.Dispose());
                NoColdFiles();
            }
        }

        // The population skips on the server what it can't restore; a job that continues checks its items again.
        [Fact]
        public void AnItemThatCannotBeRestoredWhenTheJobContinuesIsRestoredOnRetryOnceItsDestinationIsWritable()
        {
            ColdFile(2);
            string target = Path.Combine(_fixture.Home, "retry");
            try
            {
                RestoreForm form = SignedIn();
                StartColdRestore(form, target, true);
                _fixture.Ui(() => { form.ForceCloseUI(false); form.Dispose(); });
                ReadOnlyFile(target);
                Thread.Sleep(2500);
                QuavaNix.RestoreTray tray = ContinueWithCR();
                QuavaNix.NonRestorableItemsDialog dialog = Unrestorable(target);
                Action retry = () =>
                {
                    _fixture.Ui(() => Ctl<Button>(dialog, "btnRetry").PerformClick());
                    Until(() => !_fixture.Ui(() => ((Thread)Get(dialog, "_retryThread")).IsAlive));
                };
                retry();
                Assert.Equal(1, _fixture.Ui(() => Ctl<DataGridView>(dialog, "NonRestorableList").Rows.Count));

                File.SetAttributes(Path.Combine(target, "cold.txt"), FileAttributes.Normal);
                retry();
                Until(() => !_fixture.Ui(() => dialog.Visible));
                Finished(tray, target);
            }
            finally
            {
                if (File.Exists(Path.Combine(target, "cold.txt")))
                    File.SetAttributes(Path.Combine(target, "cold.txt"), FileAttributes.Normal);
                NoColdFiles();
            }
        }

        [Fact]
        public void AColdStorageRestoreContinuesWithCRAfterTheProgramClosedAndFinishesWhenTheItemsAreReady()
        {
            ColdFile(6);
            string target = Path.Combine(_fixture.Home, "cold");
            try
            {
                RestoreForm form = SignedIn();
                StartColdRestore(form, target);
                Assert.Equal(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT"), _fixture.Ui(() => Ctl<Label>(form, "lblFileNameStatus").Text));

                // the program ends (as when Windows shuts down: the window's close at ApplicationExitCall): the job stays
                _fixture.Ui(() => { form.ForceCloseUI(false); form.Dispose(); });
                Assert.True(File.Exists(Path.Combine(ColdJob, "RestoreInfo.xml")));
                Assert.False(File.Exists(Path.Combine(target, "cold.txt")));

                Thread.Sleep(6000);
                QuavaNix.RestoreTray tray = ContinueWithCR();
                Finished(tray, target);
            }
            finally
            {
                NoColdFiles();
            }
        }

        [Fact]
        public void AbortingAColdStorageRestoreAsksFirstThenAbortsTheJobOnTheServer()
        {
            ColdFile(600);
            RestoreForm form = SignedIn();
            try
            {
                StartColdRestore(form, Path.Combine(_fixture.Home, "never"));
                _fixture.Post(() => Ctl<Button>(form, "btnAbortRestore").PerformClick());
                Assert.Equal(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true), Answer("Yes"));
                Until(() => File.Exists(Path.Combine(_fixture.Data, "abortedjobs.txt")) && !Directory.Exists(ColdJob));
                Until(() => Page(form) == RestoreForm.Pages.PageFinish);
            }
            finally
            {
                _fixture.Ui(() => form.Dispose());
                NoColdFiles();
            }
        }

        [Fact]
        public void ARemoteRestoreRequestedThroughTheAccountRunsWithRRWithoutTheWizard()
        {
            string target = Path.Combine(_fixture.Home, "remote");
            File.WriteAllText(Path.Combine(_fixture.Data, "remoterestore.xml"), "<root><MachineInfo><GUID>remote-guid</GUID><Flags>0</Flags><EncryptionPassword>remote key</EncryptionPassword></MachineInfo>"
                + "<Items><Item Path=\"home/docs/b.txt\" IsFolder=\"false\"/><Item Path=\"home/docs/sub\" IsFolder=\"true\"/></Items><ParentPath>home/docs</ParentPath>"
                + "<RestoreLocation>1</RestoreLocation><AlternativePath>" + target + "</AlternativePath><ReplaceOption>1</ReplaceOption></root>");
            var machine = new MachineInfo { AccountEmail = "user@example.com", AccountPassWord = "secret", MachineGUID = "remote-guid" };
            machine.vSaveMachineInfo();

            // the engine asks the account for the requested restore and writes its job file
            var request = new GetRemoteRestoreParams();
            var written = new ManualResetEvent(false);
            Settings.GetInstance().LoadOnlineSettings(machine.AccountEmail, machine.AccountPassWord, machine.MachineGUID, "", "", "");
            request.SetSettings(Settings.GetInstance());
            string error = null;
            request.RemoteRestoreComplete += () => written.Set();
            request.RemoteRestoreError += code => { error = code.ToString(); written.Set(); };
            request.OnlineHandlerErrorEvent += (code, message) => { error = code + " " + message; written.Set(); };
            request.vSendOnlineHandlerRequest(machine);
            Assert.True(written.WaitOne(20000));
            Assert.Null(error);
            // the job file keeps the encryption password, but not as plain text
            Assert.DoesNotContain("remote key", File.ReadAllText(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath));

            QuavaNix.RestoreTray tray = _fixture.Ui(() => { var t = new QuavaNix.RestoreTray(new[] { "-RR" }); t.Show(); return t; });
            RestoreForm form = _fixture.Ui(() => (RestoreForm)Get(tray, "_mainUi"));
            Until(() => Page(form) == RestoreForm.Pages.PageFinish, 60);
            Assert.False(_fixture.Ui(() => form.Visible));
            Assert.Equal("bravo file content", File.ReadAllText(Path.Combine(target, "b.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(target, "sub", "c.txt")));
            Assert.Equal("remote key", Get(Get(form, "_restoreWorker"), "EncryptionPassword"));
            Assert.False(File.Exists(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath));
            File.Delete(Settings.GetInstance()._DalvoniaPaths.MachineInfoPath);
            _fixture.Exit(() => tray.ExitApp(false));
        }

        // The cold-storage job's check for ready items fails while the stand-in is out of reach: the error message offers Retry.
        [Fact]
        public void AServerErrorShowsItsMessageAndRetryRestoresOnceTheServerIsBack()
        {
            ColdFile(4);
            string offline = Path.Combine(_fixture.Data, "offline.txt"), target = Path.Combine(_fixture.Home, "error");
            RestoreForm form = SignedIn();
            try
            {
                StartColdRestore(form, target);
                File.WriteAllText(offline, "");
                // what the list timer does when it elapses
                Call(form, "ColdStorageCheckListElapsed", null, null);
                var message = Shown<Dalvonia.Forms.SimpleErrorMessage>(90);
                Assert.Equal(GHelper.GetResourceString("IDS_ERR_GENERAL", true), _fixture.Ui(() => message.GetLastData()));
                // the check goes on past the message (with the shipped Features.xml: a setting it lacks ended the program here)
                Until(() => (bool)Call(form, "IsColdStorageListTimerRunning"), 10);
                Assert.False(File.Exists(Path.Combine(target, "cold.txt")));

                // the server is back and has the item ready
                File.Delete(offline);
                Thread.Sleep(4500);
                _fixture.Ui(() => Ctl<Button>(message, "btnRetry").PerformClick());
                Until(() => Page(form) == RestoreForm.Pages.PageFinish, 60);
                Assert.False(_fixture.Ui(() => message.Visible));
                Assert.Equal("frozen", File.ReadAllText(Path.Combine(target, "cold.txt")));
            }
            finally
            {
                File.Delete(offline);
                _fixture.Ui(() => form.Dispose());
                NoColdFiles();
            }
        }

        [Fact]
        public void ARestoreByDateRangeBringsBackOnlyTheFilesInsideTheRange()
        {
            string old = Path.Combine(_fixture.Data, "store", "0", "home", "docs", "a.txt"), target = Path.Combine(_fixture.Home, "range");
            DateTime kept = File.GetLastWriteTime(old);
            File.SetLastWriteTime(old, new DateTime(2020, 1, 1));
            RestoreForm form = SignedIn();
            try
            {
                Open(form, "home", "docs");
                Open(form, "docs", "a.txt");
                _fixture.Ui(() =>
                {
                    foreach (ListViewItem i in Ctl<MyListView>(form, "myListView1").Items)
                        i.Checked = i.Text == "a.txt" || i.Text == "b.txt";
                    Ctl<Button>(form, "btnRestoreViewNext").PerformClick();
                    Ctl<RadioButton>(form, "rbRestoreAlternateLocation").Checked = true;
                    Ctl<TextBox>(form, "txtBoxAlteranteLoc").Text = target;
                    Ctl<CheckBox>(form, "ckbEnableDateRange").Checked = true;
                    Ctl<CheckBox>(form, "ckbRangeFrom").Checked = true;
                    DateTimePicker from = Ctl<DateTimePicker>(form, "dateTimePickFrom");
                    from.Value = new DateTime(2024, 9, 25);
                    // the whole date shows (the longest day and month names): each part as Mono paints it ends inside the date area
                    from.Refresh();
                    Assert.All((object[])Get(from, "part_data"), part => Assert.InRange(((System.Drawing.RectangleF)Get(part, "drawing_rectangle")).Right, 0,
                        ((System.Drawing.Rectangle)typeof(DateTimePicker).GetProperty("date_area_rect", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(from)).Right));
                    from.Value = new DateTime(2024, 1, 1);
                    Ctl<Button>(form, "btnRestoreOptionsNext").PerformClick();
                });
                Until(() => Page(form) == RestoreForm.Pages.PageFinish, 60);
                Assert.Equal("bravo file content", File.ReadAllText(Path.Combine(target, "b.txt")));
                Assert.False(File.Exists(Path.Combine(target, "a.txt")));
            }
            finally
            {
                File.SetLastWriteTime(old, kept);
                _fixture.Ui(() => form.Dispose());
            }
        }
    }
}
