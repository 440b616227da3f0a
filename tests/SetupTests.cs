using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelteVel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteVel.Tests {
    public sealed class SetupTests : IDisposable {
        private const string KeyVariable = "VIDEO_UNDERSTANDING_API_KEY";
        private readonly string home = Folder();
        private readonly string local = Folder();

        public SetupTests() {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Directory.CreateDirectory(Path.Combine(home, ".codex"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
            Environment.SetEnvironmentVariable(KeyVariable, null);
            Environment.SetEnvironmentVariable("VIDEO_UNDERSTANDING_URL", null);
        }

        public void Dispose() { Environment.SetEnvironmentVariable(KeyVariable, null); Environment.SetEnvironmentVariable("VIDEO_UNDERSTANDING_URL", null); }

        [Fact]
        public void WindowSwitchesLanguageDetectsAppsAndEnablesInstallWhenACardIsTicked() {
            PlaceClaudeDesktop();
            using (SetupForm form = Open()) {
                AppCard codex = Field<AppCard>(form, "codex"), claude = Field<AppCard>(form, "claude");
                Button install = Field<Button>(form, "install");
                Field<ComboBox>(form, "language").SelectedIndex = 5;
                Assert.Equal("Midatec — Videoanalyse installieren", form.Text);
                Assert.Equal("Einstellungsordner gefunden", codex.Hint);
                Field<ComboBox>(form, "language").SelectedIndex = 1;
                Assert.Contains("Claude Desktop", claude.Hint);
                Assert.True(claude.Enabled);
                Assert.False(install.Enabled);
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(codex, new object[] { EventArgs.Empty });
                Assert.True(install.Enabled);
                Assert.Equal("Ready to install", Field<Label>(form, "statusTitle").Text);
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(codex, new object[] { new KeyEventArgs(Keys.Space) });
                Assert.False(install.Enabled);
                Directory.Delete(Path.Combine(home, ".codex"));
                Field<ComboBox>(form, "language").SelectedIndex = 0;
                Assert.Equal("직접 선택", codex.Hint);
            }
        }

        [Fact]
        public void InstallsWithTheExistingKeyAndHandsThePackageToClaudeDesktop() {
            string desktop = PlaceClaudeDesktop();
            Environment.SetEnvironmentVariable(KeyVariable, "key-from-environment");
            using (SetupForm form = Open()) {
                Field<AppCard>(form, "codex").Checked = true; Field<AppCard>(form, "claude").Checked = true;
                Field<Button>(form, "install").PerformClick();
                Assert.Equal("Confirm installation in Claude", Field<Label>(form, "statusTitle").Text);
                string config = Path.Combine(home, ".codex", "config.toml"), package = Path.Combine(local, "Midatec", "video-understanding.zip");
                Assert.Contains("bearer_token_env_var = \"VIDEO_UNDERSTANDING_API_KEY\"", File.ReadAllText(config));
                Assert.True(File.Exists(Path.Combine(home, ".codex", "skills", "video-understanding", "SKILL.md")));
                Assert.Contains(config, Field<string>(form, "detailText"));
                string opened = Path.Combine(Path.GetDirectoryName(desktop), "opened.txt");
                Until(delegate { return File.Exists(opened); });
                Assert.Equal(package, File.ReadAllText(opened).Trim());
            }
        }

        [Fact]
        public void SignsInThroughTheBrowserTheFirstTimeAndFindsTheSavedKeyAgain() {
            using (AccountService service = new AccountService()) {
                Environment.SetEnvironmentVariable("VIDEO_UNDERSTANDING_URL", service.Url);
                using (SetupForm form = Open()) {
                    Field<AppCard>(form, "codex").Checked = true;
                    Field<Button>(form, "install").PerformClick();
                    Assert.Equal("Sign in in your browser", Field<Label>(form, "statusTitle").Text);
                    Until(delegate { return Field<string>(form, "detailText").Contains("http://"); });
                    string detail = Field<string>(form, "detailText");
                    using (WebClient browser = new WebClient()) { browser.DownloadString(detail.Substring(detail.IndexOf("http://")).Trim()); }
                    Until(delegate { return Field<Label>(form, "statusTitle").Text == "Installation complete"; });
                    Assert.StartsWith("Signed in: account connection saved.", Field<string>(form, "detailText"));
                    string key = Environment.GetEnvironmentVariable(KeyVariable);
                    Assert.StartsWith("vu_", key);
                    Assert.Equal(key, AccountSetup.ExistingKey(home, null, null));
                    Assert.Contains(service.Url + "/mcp", File.ReadAllText(Path.Combine(home, ".codex", "config.toml")));
                }
            }
        }

        [Fact]
        public void ShowsTheFailureAndChangesNothingWhenTheServiceCannotBeReached() {
            Environment.SetEnvironmentVariable("VIDEO_UNDERSTANDING_URL", "http://127.0.0.1:" + FreePort());
            using (SetupForm form = Open()) {
                Field<AppCard>(form, "codex").Checked = true;
                Field<Button>(form, "install").PerformClick();
                Until(delegate { return Field<Label>(form, "statusTitle").Text == "Installation could not finish"; });
                Assert.Contains("Sign-in did not complete", Field<string>(form, "detailText"));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(home, ".codex")));
            }
        }

        [Fact]
        public void InstallKeepsOtherSettingsThenPreservesConnectionsAndBacksUpWhatItOverwrites() {
            Directory.CreateDirectory(Path.Combine(home, ".claude"));
            PlaceClaudeDesktop();
            string toml = Path.Combine(home, ".codex", "config.toml"), json = Path.Combine(home, ".claude.json");
            File.WriteAllText(toml, "model = \"o3\"\n"); File.WriteAllText(json, "{\"theme\": \"dark\"}");
            string handed = null;
            ClaudeApps detected = new ClaudeApps(home, local);
            InstallResult first = ClaudeApps.Install(home, local, true, true, detected, true, delegate(string program, string package) { handed = package; });
            Assert.Contains("model = \"o3\"", File.ReadAllText(toml));
            Assert.Contains("\"theme\": \"dark\"", File.ReadAllText(json));
            Assert.Contains("\"Authorization\": \"Bearer ${VIDEO_UNDERSTANDING_API_KEY}\"", File.ReadAllText(json));
            Assert.Equal(2, first.Backups.Count);
            Assert.Empty(first.Preserved);
            Assert.True(first.DesktopConfirmationPending);
            using (ZipArchive zip = ZipFile.OpenRead(handed)) { Assert.NotNull(zip.GetEntry("video-understanding/SKILL.md")); }
            InstallResult second = ClaudeApps.Install(home, local, true, true, detected, true, delegate { });
            Assert.Equal(2, second.Preserved.Count);
            Assert.DoesNotContain(toml, second.Changed); Assert.DoesNotContain(json, second.Changed);
            Assert.Equal(3, second.Backups.Count);
            Assert.True(File.Exists(second.Backups[0]));
        }

        [Fact]
        public void ExistingKeyPrefersTheEnvironmentThenTheSavedCredential() {
            Assert.Null(AccountSetup.ExistingKey(home, null, ""));
            AccountSetup.SaveCredential(home, new SignedInAccount { ApiKey = "saved", Account = "a" }, DateTime.UtcNow);
            Assert.Equal("saved", AccountSetup.ExistingKey(home, "", null));
            Assert.Equal("user", AccountSetup.ExistingKey(home, "", "user"));
            Assert.Equal("process", AccountSetup.ExistingKey(home, "process", "user"));
        }

        [Fact]
        public void SignInFailsOnAnUnknownSessionOnCancelAndOnExpiry() {
            DateTime now = new DateTime(2026, 1, 1);
            SetupPost start = delegate(string path, string body) { return "{\"session\": \"unknown\", \"url\": \"u\", \"interval\": 1, \"expires_in\": 5}"; };
            using (AccountService service = new AccountService()) {
                Environment.SetEnvironmentVariable("VIDEO_UNDERSTANDING_URL", service.Url);
                SetupPost forward = delegate(string path, string body) { return path.EndsWith("/poll") ? ChatGptConnection.Post(path, body) : start(path, body); };
                Exception error = Assert.Throws<InvalidOperationException>(delegate { AccountSetup.SignIn(forward, delegate { }, delegate { return false; }, delegate { return now; }, delegate { }); });
                Assert.Contains("Unknown or expired", error.Message);
            }
            SetupPost pending = delegate(string path, string body) { return path.EndsWith("/poll") ? "{\"status\": \"pending\"}" : start(path, body); };
            Assert.Throws<OperationCanceledException>(delegate { AccountSetup.SignIn(pending, delegate { }, delegate { return true; }, delegate { return now; }, delegate { }); });
            Assert.Throws<TimeoutException>(delegate { AccountSetup.SignIn(pending, delegate { }, delegate { return false; }, delegate { return now; }, delegate(int ms) { now = now.AddMilliseconds(ms); }); });
        }

        private SetupForm Open() {
            SetupForm form = new SetupForm();
            typeof(SetupForm).GetField("home", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, home);
            form.Show();
            Field<ComboBox>(form, "language").SelectedIndex = 1;
            return form;
        }

        private string PlaceClaudeDesktop() {
            string program = Path.Combine(local, "AnthropicClaude", "claude.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            File.Copy(Path.Combine(Root(), "stubs", "claude.exe"), program);
            return program;
        }

        private static T Field<T>(SetupForm form, string name) {
            return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Until(Func<bool> done) {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!done()) { Assert.True(DateTime.UtcNow < end, "timed out"); Application.DoEvents(); Thread.Sleep(20); }
        }

        private static string Folder() {
            string path = Path.Combine(Path.GetTempPath(), "midatec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private static string Root() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        private static int FreePort() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return port;
        }

        private sealed class AccountService : IDisposable {
            private readonly Process process;
            public readonly string Url;

            public AccountService() {
                int port = FreePort();
                process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root(), "stubs", "account_service.py") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
                process.StandardOutput.ReadLine();
                Url = "http://127.0.0.1:" + port;
            }

            public void Dispose() { process.Kill(); process.Dispose(); }
        }
    }
}
