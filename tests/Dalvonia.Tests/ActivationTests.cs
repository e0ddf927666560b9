using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using JalteTra;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    // A client installed in a folder of its own (Dalvonia.dll, its Features.xml pointing at the storage stand-in,
    // onlinesetup.xml) and run in an AppDomain of its own: Settings is one per domain, and the job folder
    // (~/.config/Zenmevio/Dalvonia/Jobs/<PathsGUID>) gets a PathsGUID of its own.
    public sealed class ClientInstall : IDisposable
    {
        public readonly string Root, JobFolder;
        public readonly Client Client;
        private readonly AppDomain _domain;

        public ClientInstall(string serverUrl, string password)
        {
            Root = Programs.NewHome();
            foreach (string dll in Directory.GetFiles(Programs.Dir, "*.dll"))
                File.Copy(dll, Path.Combine(Root, Path.GetFileName(dll)));
            // The engine's exe beside the dll: its file version is the BuildNumber the requests carry.
            File.Copy(Path.Combine(Programs.Dir, "DalvoniaCore.exe"), Path.Combine(Root, "DalvoniaCore.exe"));
            string guid = "{" + Guid.NewGuid() + "}";
            var features = new XmlDocument();
            features.Load(Path.Combine(Programs.Dir, "Features.xml"));
            features.SelectSingleNode("Features/Option/Item[@name='PathsGUID']/@value").Value = guid;
            features.SelectSingleNode("Features/Option/Item[@name='ServerPageName']/@value").Value = serverUrl;
            features.Save(Path.Combine(Root, "Features.xml"));
            File.WriteAllText(Path.Combine(Root, "onlinesetup.xml"), "<root><Email>user@example.com</Email><Password>" + password + "</Password><Name>Test</Name></root>");
            // The installed templates the activation copies into the job folder: those that ship beside the engine.
            foreach (string file in new[] { "SmartSelection.xml", "AutoExclude.xml", "Rules.xml" })
                File.Copy(Path.Combine(Programs.Dir, file), Path.Combine(Root, file));
            JobFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenmevio", "Dalvonia", "Jobs", guid);
            _domain = AppDomain.CreateDomain("client", null, new AppDomainSetup { ApplicationBase = Root + Path.DirectorySeparatorChar });
            Client = (Client)_domain.CreateInstanceAndUnwrap(typeof(Client).Assembly.FullName, typeof(Client).FullName);
        }

        // Another program of this install (same folder, same job folder): an object of the tests in a domain of its own.
        public T Create<T>()
        {
            // SQLite's native library once per process (two copies of it, one per domain, end the test host): the one in the
            // tests' folder, which the tests' own domain loads.
            File.WriteAllText(Path.Combine(Root, "System.Data.SQLite.dll.config"), "<configuration><dllmap dll=\"SQLite.Interop.dll\" target=\"" + Path.Combine(Programs.Dir, "SQLite.Interop.dll") + "\"/></configuration>");
            AppDomain domain = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = Root + Path.DirectorySeparatorChar });
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public void Dispose()
        {
            // The programs' domains stay: their engine threads do not end.
            try { AppDomain.Unload(_domain); } catch (CannotUnloadAppDomainException) { }
            // and may still write there while it is deleted
            try { Directory.Delete(Root, true); } catch (IOException) { }
            try { Directory.Delete(JobFolder, true); } catch (IOException) { }
        }
    }

    // Runs inside the client's domain, as the engine joins the classes.
    public class Client : MarshalByRefObject
    {
        private Logger _log;

        public string LogPath => _log._settings.FilePath;

        // 003 Program.cs: FirstRunHandler on onlinesetup.xml; then the policy and the user info when it activated.
        public bool[] FirstRun()
        {
            var first = new FirstRunHandler.FirstRunHandler(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlinesetup.xml"));
            CoreStaticMembers.ologger = _log = new Logger("DalvoniaCore", new LogSettings(true, LogActionType.Info, Path.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "MainLog.txt"), true, true, true));
            first.ologger = _log;
            bool activated = first.bActivateUserMachine();
            return activated ? new[] { true, first.bGetGroupPolicy(), first.bGetUserInfo() } : new[] { false };
        }

        // ActivationManager as the setup window makes it; the codes its events give (errors negative).
        private ActivationManager Manager(List<int> codes)
        {
            Settings settings = Settings.GetInstance();
            settings.LoadFeaturesXML();
            settings.LoadConfigXML(null);
            CoreStaticMembers.ologger = _log = new Logger("DalvoniaCore", new LogSettings(true, LogActionType.Info, Path.Combine(settings._DalvoniaPaths.LogsFolder, "MainLog.txt"), true, true, true));
            var manager = new ActivationManager();
            manager._actionComplete += (code, values) => codes.Add((int)code);
            manager._actionError += (code, values) => codes.Add(-(int)code);
            return manager;
        }

        // ActivationManager as the setup window drives it: the account's machines, then activation as a new machine.
        public int[] ListMachinesThenActivate(string password)
        {
            var codes = new List<int>();
            var manager = Manager(codes);
            manager.ListMachines("user@example.com", password);
            manager.Activate(new Dictionary<string, string> { { "Email", "user@example.com" }, { "Password", password }, { "ActCode", "" } });
            return codes.ToArray();
        }

        // Its sign-up of a new account (SignupAndActivate), or with an account token (SignupAndActivateByToken).
        public int[] SignUp(string email, string password, string token)
        {
            var codes = new List<int>();
            if (token == null)
                Manager(codes).Signup(new Dictionary<string, string> { { "Email", email }, { "Password", password }, { "Name", "New" } });
            else
                Manager(codes).ActivateWithToken(email, password, token, "", 0, 0);
            return codes.ToArray();
        }

        public string MachineGUID()
        {
            var info = new MachineInfo();
            return info.bloadMachineInfoFromDisk() ? info.MachineGUID : null;
        }

        // The machine's capacity as UserInfo.xml keeps it.
        public ulong SavedMachineCapacity()
        {
            Settings saved = Settings.CreateNewInstance();
            saved.LoadFeaturesXML();
            saved.LoadUserInfo();
            return saved._OnlineSettings.TotalSpaceMachine;
        }

        // The account's registration (trial) end date as UserInfo.xml keeps it.
        public DateTime SavedRegistrationEndDate()
        {
            Settings saved = Settings.CreateNewInstance();
            saved.LoadFeaturesXML();
            saved.LoadUserInfo();
            return saved._OnlineSettings.registrationEndDate;
        }

        public Settings.ActivationState State()
        {
            Settings.GetInstance().LoadState();
            return Settings.GetInstance()._State;
        }

        public Dictionary<string, string> UserFlags()
        {
            var account = new AccountManager();
            Dictionary<string, string> result = null;
            account._actionComplete += (code, values) => result = values;
            account.GetUserFlags(true, false);
            return result;
        }

        // One round of the is-alive loop, then the loop is stopped; whether the server answered it.
        public bool IsAlive()
        {
            var account = new AccountManager();
            var loop = new Thread(account.IsAlive);
            loop.Start();
            var answered = typeof(AccountManager).GetField("_isLastIsAliveSuccess", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            for (int i = 0; i < 300 && !(bool)answered.GetValue(account); i++)
                Thread.Sleep(100);
            account.AbortFlags();
            loop.Join();
            return (bool)answered.GetValue(account);
        }
    }

    public class ActivationTests : IClassFixture<StorageServerFixture>
    {
        private readonly StorageServerFixture _server;

        public ActivationTests(StorageServerFixture server)
        {
            _server = server;
            File.WriteAllText(Path.Combine(_server.Data, "policy.xml"), "<Policy><Settings><Compression>1</Compression><GameMode>0</GameMode><AllowPause>1</AllowPause>"
                + "<AllowHiddenFiles>0</AllowHiddenFiles><AllowBackupMarkers>0</AllowBackupMarkers><AllowBatteryMode>1</AllowBatteryMode><EnableCMInclude>0</EnableCMInclude>"
                + "<EnableCMExclude>0</EnableCMExclude><RunBackupNow>0</RunBackupNow><ThrottleEnabled>0</ThrottleEnabled><EnableTimedThrottling>0</EnableTimedThrottling>"
                + "<ThrottleSpeedBytes>0</ThrottleSpeedBytes><ThrottleStartTime>0</ThrottleStartTime><ThrottleEndTime>0</ThrottleEndTime><BlockLevelExt>.pst</BlockLevelExt>"
                + "<EnableBackupInterval>1</EnableBackupInterval><BackupInterval>240</BackupInterval><EnableContextMenu>0</EnableContextMenu></Settings>"
                + "<Data><desktop>1</desktop><documents>0</documents></Data></Policy>");
        }

        [Fact]
        public void FirstRunActivatesTheMachineAppliesItsPolicyAndSavesTheUserInfo()
        {
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                Assert.Equal(new[] { true, true, true }, install.Client.FirstRun());

                string guid = install.Client.MachineGUID();
                Assert.False(string.IsNullOrEmpty(guid));
                Assert.Equal(Settings.ActivationState.FullyActivated, install.Client.State());
                Assert.False(File.Exists(Path.Combine(install.JobFolder, "TempMachineInfo.xml")));
                // the stand-in now lists the machine
                Assert.Contains("GUID=\"" + guid + "\"", File.ReadAllText(Path.Combine(_server.Data, "machines.xml")));

                var policy = new XmlDocument();
                policy.Load(Path.Combine(install.JobFolder, "Policy.xml"));
                Assert.Equal("1", policy.SelectSingleNode("Policy/Data/desktop").InnerText);
                var data = new XmlDocument();
                data.Load(Path.Combine(install.JobFolder, "Data.xml"));
                Assert.Contains(data.SelectNodes("Data/Item/@path").Cast<XmlNode>(), n => n.Value.TrimEnd('/').EndsWith("Desktop"));
                Assert.Contains("<BackupInterval>240</BackupInterval>", File.ReadAllText(Path.Combine(install.JobFolder, "Config.xml")));

                Assert.Equal(5368709120UL, install.Client.SavedMachineCapacity());
                // the stand-in's trial ends in 30 days
                Assert.InRange(install.Client.SavedRegistrationEndDate(), DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));
            }
        }

        [Fact]
        public void FirstRunAppliesAPolicyWithoutSettingsWithTheDefaultSettings()
        {
            File.WriteAllText(Path.Combine(_server.Data, "policy.xml"), "<Policy><Data><desktop>1</desktop><documents>0</documents></Data></Policy>");
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                Assert.Equal(new[] { true, true, true }, install.Client.FirstRun());

                var policy = new XmlDocument();
                policy.Load(Path.Combine(install.JobFolder, "Policy.xml"));
                Assert.NotNull(policy.SelectSingleNode("Policy/Settings/Compression"));
                Assert.Equal("1", policy.SelectSingleNode("Policy/Data/desktop").InnerText);
            }
        }

        [Fact]
        public void FirstRunWithAWrongPasswordActivatesNothingAndLogsTheRefusal()
        {
            using (var install = new ClientInstall(_server.Url, "wrong"))
            {
                Assert.Equal(new[] { false }, install.Client.FirstRun());

                Assert.False(File.Exists(Path.Combine(install.JobFolder, "MachineInfo.xml")));
                Assert.False(File.Exists(Path.Combine(install.JobFolder, "TempMachineInfo.xml")));
                Assert.Contains("Activate refused by the server: InvalidPassword", File.ReadAllText(install.Client.LogPath));
            }
        }

        [Fact]
        public void ActivationManagerListsTheAccountsMachinesAndActivatesANewOne()
        {
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                // The listed machine's key is never this machine's off Windows, so it activates as a new machine; the
                // stand-in's activation carries no policy, so data selection comes next.
                Assert.Equal(new[] { (int)DalvoniaErrorCodes.Online_NewMachine, (int)DalvoniaErrorCodes.Online_PendingDataSelection },
                    install.Client.ListMachinesThenActivate("secret"));
                Assert.False(string.IsNullOrEmpty(install.Client.MachineGUID()));
                Assert.Equal(Settings.ActivationState.PendingDataSelection, install.Client.State());
                // No policy from the server: Policy.xml holds the default settings only.
                var policy = new XmlDocument();
                policy.Load(Path.Combine(install.JobFolder, "Policy.xml"));
                Assert.NotNull(policy.SelectSingleNode("Policy/Settings/Compression"));
                Assert.Null(policy.SelectSingleNode("Policy/Data"));
                Assert.True(File.Exists(Path.Combine(install.JobFolder, "AutoExclude.xml")));
            }
        }

        // Sets attributes of user@example.com's entry in the stand-in's accounts.xml.
        private void Account(params string[] nameValues)
        {
            var accounts = new XmlDocument();
            accounts.Load(Path.Combine(_server.Data, "accounts.xml"));
            var account = (XmlElement)accounts.SelectSingleNode("Accounts/Account[@Email='user@example.com']");
            for (int i = 0; i < nameValues.Length; i += 2)
                account.SetAttribute(nameValues[i], nameValues[i + 1]);
            accounts.Save(Path.Combine(_server.Data, "accounts.xml"));
        }

        [Fact]
        public void ActivationManagerSignsUpANewAccountAndActivatesButNotAnEmailInUse()
        {
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                Assert.Equal(new[] { (int)DalvoniaErrorCodes.UsedEmail }, install.Client.SignUp("user@example.com", "other", null));

                Assert.Equal(new[] { (int)DalvoniaErrorCodes.Online_PendingDataSelection }, install.Client.SignUp("new@example.com", "new-secret", null));
                Assert.Contains("Email=\"new@example.com\" Password=\"new-secret\"", File.ReadAllText(Path.Combine(_server.Data, "accounts.xml")));
                Assert.Contains("GUID=\"" + install.Client.MachineGUID() + "\"", File.ReadAllText(Path.Combine(_server.Data, "machines.xml")));
            }
        }

        [Fact]
        public void ActivationManagerSignsUpWithAKnownAccountTokenOnly()
        {
            Account("Token", "token-1");
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                // no preset account (onlinesetup.xml): the token's sign-up takes the email and password given
                File.Delete(Path.Combine(install.Root, "onlinesetup.xml"));
                Assert.Equal(new[] { (int)DalvoniaErrorCodes.AuthenticationError }, install.Client.SignUp("token@example.com", "token-secret", "token-2"));
                Assert.Equal(new[] { (int)DalvoniaErrorCodes.Online_PendingDataSelection }, install.Client.SignUp("token@example.com", "token-secret", "token-1"));
                Assert.Contains("Email=\"token@example.com\" Password=\"token-secret\"", File.ReadAllText(Path.Combine(_server.Data, "accounts.xml")));
            }
        }

        [Fact]
        public void AccountManagerGetsTheUserFlagsAndTheIsAliveAnswerOfTheActivatedMachine()
        {
            using (var install = new ClientInstall(_server.Url, "secret"))
            {
                Assert.True(install.Client.FirstRun()[0]);

                // the account's entry gives the flags and the newer build's number and URL
                Account("Flags", "33", "BuildNo", "2.1.0.7", "URL", _server.Url + "files/Setup.exe");
                Dictionary<string, string> flags = install.Client.UserFlags();
                Assert.Equal(new[] { "33", "2.1.0.7", _server.Url + "files/Setup.exe" }, new[] { flags["Flags"], flags["BuildNumber"], flags["URL"] });
                Assert.Equal("True", flags["IsOnce"]);
                Assert.True(install.Client.IsAlive());
            }
        }
    }
}
