using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OfficeMigrationAssistant {

public enum LogLevel { Info, Ok, Warn, Error, Step, Skip, Todo, Raw }

public class ScriptLine {
    public LogLevel Level;              // severity the script reported
    public string Message;              // the text after the severity tag
    public string Raw;                  // the line exactly as it was printed
}

public static class ScriptRunner {
    // Where the scripts are unpacked for running.
    public static string ScriptFolder {
        get {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OfficeMigrationAssistant", "scripts");
        }
    }

    // Lifts an embedded script out of the exe into the script folder.
    public static string Extract(string resourceName) {
        Directory.CreateDirectory(ScriptFolder);
        string path = System.IO.Path.Combine(ScriptFolder, resourceName);
        using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
            if (src == null) throw new FileNotFoundException("Embedded script missing: " + resourceName);
            using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write)) src.CopyTo(dst);
        }
        return path;
    }

    // PowerShell single-quote string literal, escaping any embedded quote.
    public static string Quote(string value) {
        if (value == null) return "''";
        return "'" + value.Replace("'", "''") + "'";
    }

    // Runs a script and reports every line as it arrives. The returned task's
    // result is the script's exit code.
    public static Task<int> RunAsync(string scriptPath, string arguments,
                                     Action<ScriptLine> onLine, bool elevated,
                                     CancellationToken cancel) {
        return Task.Run<int>(delegate {
            string psArgs = string.Format(
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{0}\" {1}",
                scriptPath, arguments);

            // Arguments are pasted into the command line as-is, so callers must quote values
            // themselves, e.g. with Quote.
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", psArgs);
            // The runas verb needs shell execute, which rules out redirection, so the elevated
            // branch gets a visible window and no captured lines.
            psi.UseShellExecute = elevated;
            psi.CreateNoWindow = !elevated;
            psi.WindowStyle = elevated ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
            // Captured piping (and its UTF-8 decoding) is only possible
            // without UseShellExecute, so an elevated run is not captured.
            psi.RedirectStandardOutput = !elevated;
            psi.RedirectStandardError = !elevated;
            // Encodings must be null when not redirecting; setting them with shell execute makes
            // Start throw.
            psi.StandardOutputEncoding = elevated ? null : Encoding.UTF8;
            psi.StandardErrorEncoding = elevated ? null : Encoding.UTF8;
            if (elevated) psi.Verb = "runas";

            using (Process p = new Process()) {
                p.StartInfo = psi;
                p.EnableRaisingEvents = true;

                if (!elevated) {
                    // Handlers run on thread-pool threads, so onLine may be called concurrently
                    // from stdout and stderr and must marshal to the UI itself.
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                        if (e.Data != null) onLine(Parse(e.Data));
                    };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                        // Every stderr line is reported as Error, whatever its content.
                        if (e.Data != null) onLine(new ScriptLine { Level = LogLevel.Error, Message = e.Data, Raw = e.Data });
                    };
                }

                try { p.Start(); }
                catch (System.ComponentModel.Win32Exception ex) {
                    // 1223 is the elevation prompt being declined, not a failure.
                    onLine(new ScriptLine {
                        Level = LogLevel.Error,
                        Message = ex.NativeErrorCode == 1223
                            ? "Elevation was declined, so the task did not run."
                            : "Could not start PowerShell: " + ex.Message
                    });
                    // Start failures return 1, the same as a cancel, so callers cannot tell these
                    // apart by exit code.
                    return 1;
                }

                if (!elevated) {
                    // Reading starts only after Start; calling these before Start throws.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                }

                // Polls instead of blocking on WaitForExit so cancel can still
                // fire; the script is killed outright if the user asks for that.
                while (!p.WaitForExit(250)) {
                    if (cancel.IsCancellationRequested) {
                        // Kill can throw if the process already exited between the poll and the
                        // kill, which is ignored.
                        try { p.Kill(); } catch { }
                        onLine(new ScriptLine { Level = LogLevel.Warn, Message = "Stopped at your request." });
                        // The cancel result is 1, not the script's own exit code.
                        return 1;
                    }
                }
                // Blocks until the async readers have drained both streams.
                p.WaitForExit();
                // For an elevated run this is still the script's exit code, but no line was
                // reported along the way.
                return p.ExitCode;
            }
        });
    }

    // Line scripts print: time, a padded severity, then the message. Anything
    // else comes through as Raw.
    static readonly Regex LogLine = new Regex(
        @"^\[(?<time>\d{2}:\d{2}:\d{2})\]\s(?<level>INFO|OK|WARN|ERROR|STEP|SKIP|TODO)\s+(?<msg>.*)$",
        RegexOptions.Compiled);

    static ScriptLine Parse(string raw) {
        Match m = LogLine.Match(raw);
        if (!m.Success) return new ScriptLine { Level = LogLevel.Raw, Message = raw, Raw = raw };

        LogLevel level;
        switch (m.Groups["level"].Value) {
            case "OK": level = LogLevel.Ok; break;
            case "WARN": level = LogLevel.Warn; break;
            case "ERROR": level = LogLevel.Error; break;
            case "STEP": level = LogLevel.Step; break;
            case "SKIP": level = LogLevel.Skip; break;
            case "TODO": level = LogLevel.Todo; break;
            // Only INFO reaches here, since the regex admits no other tag.
            default: level = LogLevel.Info; break;
        }
        return new ScriptLine { Level = level, Message = m.Groups["msg"].Value, Raw = raw };
    }

    // Runs a read-only probe script and hands back its stdout. Always
    // non-elevated and always silent; the caller parses the lines itself.
    public static string RunSnippet(string snippet, int timeoutSeconds = 120) {
        string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "oma_probe_" + Guid.NewGuid().ToString("N") + ".ps1");
        // Written without a BOM so PowerShell reads the script text as UTF-8 without a stray
        // leading character.
        File.WriteAllText(tempPath, snippet, new UTF8Encoding(false));
        try {
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + tempPath + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            // Stderr is redirected and drained unread, so a probe writing a lot to it cannot stall
            // on a full pipe.
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi)) {
                // Both streams are read in the background, so the timeout below runs from the start
                // even for a probe that hangs with stdout open.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                // A killed probe still returns whatever it printed before, so callers get partial
                // output, not an error.
                if (!p.WaitForExit(timeoutSeconds * 1000)) { try { p.Kill(); } catch { } }
                return output.Result;
            }
        } finally { try { File.Delete(tempPath); } catch { } }
    }
}

}
