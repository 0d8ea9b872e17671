using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

// The tests share one process environment (PATH, the user folders, the stand-in PC), so they run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfficeMigrationAssistant.Tests
{
    /// <summary>
    /// A stand-in PC made for one test in a temporary folder: user folders under home/, registry and
    /// Outlook profile under pc/. The probes and scripts find it through the environment, and
    /// powershell.exe through stubs/ put first on PATH.
    /// </summary>
    public class StandInPc : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "oma-test-" + Guid.NewGuid().ToString("N"));

        public StandInPc()
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs + ":")) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            Environment.SetEnvironmentVariable("USERPROFILE", At("home"));
            Environment.SetEnvironmentVariable("APPDATA", At("home/.config"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", At("home/.local/share"));
            Environment.SetEnvironmentVariable("OMA_STANDIN_PC", At("pc"));
            Environment.SetEnvironmentVariable("OMA_STANDIN_PASSWORD", null);
            Directory.CreateDirectory(At("pc"));
        }

        public string At(string relative) { return Path.Combine(Root, relative); }

        public string Write(string relative, string text)
        {
            string file = At(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        // A registry key of the stand-in PC, e.g. Key("HKCU/Software/x", "{\"Name\":\"value\"}").
        public void Key(string key, string valuesJson = "{}")
        {
            Write("pc/registry/" + key + "/.values.json", valuesJson);
        }

        // An Office version whose InstallRoot points at a folder with outlook.exe.
        public void Installed(string version)
        {
            string folder = At("pc/Office" + version);
            Write("pc/Office" + version + "/outlook.exe", "");
            Key("HKLM/SOFTWARE/Microsoft/Office/" + version + "/Outlook/InstallRoot", "{\"Path\":\"" + folder + "\"}");
        }

        // A stand-in Outlook data file; folders as made by Folder.
        public string Store(string relative, string displayName, params string[] folders)
        {
            return Write(relative, "{\"DisplayName\":\"" + displayName + "\",\"Folders\":[" + string.Join(",", folders) + "]}");
        }

        public static string Folder(string name, int type, int items, params string[] folders)
        {
            var list = new List<string>();
            for (int i = 0; i < items; i++) list.Add("{\"Subject\":\"" + name + " " + i + "\"}");
            return "{\"Name\":\"" + name + "\",\"Type\":" + type + ",\"Items\":[" + string.Join(",", list)
                + "],\"Folders\":[" + string.Join(",", folders) + "]}";
        }

        // Outlook registered and its profile holding these data files; the first is the account's.
        public void Outlook(params string[] stores)
        {
            Key("HKCR/Outlook.Application");
            Write("pc/outlook.json", "{\"Stores\":[\"" + string.Join("\",\"", stores) + "\"],\"Accounts\":[{\"DisplayName\":\"me\",\"DeliveryStore\":\"" + stores[0] + "\"}]}");
        }

        // Runs an embedded script as MainForm.Run does and collects its lines.
        public static int Run(string script, string arguments, List<ScriptLine> lines)
        {
            return ScriptRunner.RunAsync(ScriptRunner.Extract(script), arguments,
                delegate(ScriptLine line) { lock (lines) lines.Add(line); }, false, CancellationToken.None).Result;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
