using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelteVel {
    public sealed class InstallResult {
        public readonly List<string> Changed = new List<string>();
        public readonly List<string> Preserved = new List<string>();
        public readonly List<string> Backups = new List<string>();
        public bool DesktopConfirmationPending;
    }

    public sealed class ClaudeApps {
        private const string Skill = "video-understanding";
        private readonly bool code;
        private readonly string desktop;

        public ClaudeApps() { }

        public ClaudeApps(string home, string localAppData) {
            code = Directory.Exists(Path.Combine(home, ".claude"));
            string program = Path.Combine(localAppData, "AnthropicClaude", "claude.exe");
            if (File.Exists(program)) desktop = program;
        }

        public static ClaudeApps Current() {
            return new ClaudeApps(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }

        public bool Any { get { return code || desktop != null; } }

        public string Names {
            get {
                List<string> names = new List<string>();
                if (code) names.Add("Claude Code");
                if (desktop != null) names.Add("Claude Desktop");
                return string.Join(", ", names);
            }
        }

        public static void OpenDesktop(string program, string package) {
            Process.Start(new ProcessStartInfo(program, "\"" + package + "\"") { UseShellExecute = false });
        }

        public static InstallResult Install(string home, string localAppData, bool codex, bool claude, ClaudeApps detected, bool backup, Action<string, string> opener) {
            InstallResult result = new InstallResult();
            byte[] skill;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("midatec.SKILL.md")) {
                using (MemoryStream copy = new MemoryStream()) { stream.CopyTo(copy); skill = copy.ToArray(); }
            }
            string mcp = ChatGptConnection.Service + "/mcp";
            if (codex) {
                string folder = Path.Combine(home, ".codex");
                Write(Path.Combine(folder, "skills", Skill, "SKILL.md"), skill, backup, result);
                string config = Path.Combine(folder, "config.toml");
                string toml = File.Exists(config) ? File.ReadAllText(config) : "";
                string table = "[mcp_servers." + Skill + "]";
                if (Array.Exists(toml.Split('\n'), delegate(string line) { return line.Trim() == table; })) result.Preserved.Add(config + " " + table);
                else {
                    string entry = table + "\nurl = \"" + mcp + "\"\nbearer_token_env_var = \"" + AccountSetup.Variable + "\"\n";
                    Write(config, Encoding.UTF8.GetBytes((toml.Length == 0 ? "" : toml.TrimEnd() + "\n\n") + entry), backup, result);
                }
            }
            if (claude && detected.code) {
                Write(Path.Combine(home, ".claude", "skills", Skill, "SKILL.md"), skill, backup, result);
                string config = Path.Combine(home, ".claude.json");
                JObject root = File.Exists(config) ? JObject.Parse(File.ReadAllText(config)) : new JObject();
                JObject servers = root["mcpServers"] as JObject;
                if (servers == null) { servers = new JObject(); root["mcpServers"] = servers; }
                if (servers[Skill] != null) result.Preserved.Add(config + " mcpServers." + Skill);
                else {
                    servers[Skill] = new JObject(new JProperty("type", "http"), new JProperty("url", mcp), new JProperty("headers", new JObject(new JProperty("Authorization", "Bearer ${" + AccountSetup.Variable + "}"))));
                    Write(config, Encoding.UTF8.GetBytes(root.ToString(Formatting.Indented)), backup, result);
                }
            }
            if (claude && detected.desktop != null) {
                using (MemoryStream zip = new MemoryStream()) {
                    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
                        using (Stream entry = archive.CreateEntry(Skill + "/SKILL.md").Open()) { entry.Write(skill, 0, skill.Length); }
                    }
                    string package = Path.Combine(localAppData, "Midatec", Skill + ".zip");
                    Write(package, zip.ToArray(), backup, result);
                    opener(detected.desktop, package);
                }
                result.DesktopConfirmationPending = true;
            }
            return result;
        }

        private static void Write(string path, byte[] content, bool backup, InstallResult result) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (backup && File.Exists(path)) {
                string copy = path + ".backup-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                File.Copy(path, copy, true);
                result.Backups.Add(copy);
            }
            File.WriteAllBytes(path, content);
            result.Changed.Add(path);
        }
    }
}
