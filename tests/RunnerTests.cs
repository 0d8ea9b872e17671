/*
 * These tests check how ScriptRunner turns a child PowerShell process's output into ScriptLine
 * records and an exit code. They also check that RunSnippet finishes when the child fills its
 * error stream, and how MainForm's private CopyTree copies a folder, reached through reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OfficeMigrationAssistant.Tests
{
    public class RunnerTests
    {
        [Fact]
        public async Task RunAsyncReportsLevelsRawLinesStderrAndTheExitCode()
        {
            using (var pc = new StandInPc())
            {
                // Output lines in the form "[time] LEVEL message" are expected to become Ok or
                // Warn with the prefix removed. Any other stdout line becomes Raw, and stderr
                // becomes Error.
                string script = pc.Write("t.ps1",
                    "Write-Output '[10:00:00] OK    saved'\n" +
                    "Write-Output '[10:00:01] WARN  careful'\n" +
                    "Write-Output 'plain text'\n" +
                    "[Console]::Error.WriteLine('went wrong')\n" +
                    "exit 2\n");
                var lines = new List<ScriptLine>();
                // The lock guards the list in case the callback is called from more than one
                // thread.
                int code = await ScriptRunner.RunAsync(script, "", delegate(ScriptLine l) { lock (lines) lines.Add(l); }, false, CancellationToken.None);

                Assert.Equal(2, code);
                Assert.Contains(lines, l => l.Level == LogLevel.Ok && l.Message == "saved");
                Assert.Contains(lines, l => l.Level == LogLevel.Warn && l.Message == "careful");
                Assert.Contains(lines, l => l.Level == LogLevel.Raw && l.Message == "plain text");
                Assert.Contains(lines, l => l.Level == LogLevel.Error && l.Message == "went wrong");
            }
        }

        [Fact]
        public async Task RunSnippetHandsBackStdoutOfAProbeThatFillsItsErrorStream()
        {
            using (new StandInPc())
            {
                // The snippet writes 200000 characters to stderr before printing 'done', and the
                // result must still be 'done'.
                var run = Task.Run(() => ScriptRunner.RunSnippet("[Console]::Error.Write('x' * 200000)\n'done'\n"));
                // The 60-second race turns a hang into a test failure instead of a stuck test run.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(60000)));
                Assert.Equal("done", (await run).Trim());
            }
        }

        [Fact]
        public void CopyTreeLeavesTheLogOutAndOverwritesAnEarlierCopy()
        {
            using (var pc = new StandInPc())
            {
                pc.Write("caldav/options.xml", "<Options>new</Options>");
                pc.Write("caldav/log.txt", "log");
                pc.Write("caldav/sub/profile.xml", "p");
                pc.Write("copy/options.xml", "<Options>old</Options>");

                // CopyTree is private and looked up by name, so renaming it or changing its
                // parameters breaks this test.
                MethodInfo copyTree = typeof(MainForm).GetMethod("CopyTree", BindingFlags.NonPublic | BindingFlags.Static);
                copyTree.Invoke(null, new object[] { pc.At("caldav"), pc.At("copy") });

                Assert.Equal("<Options>new</Options>", File.ReadAllText(pc.At("copy/options.xml")));
                Assert.True(File.Exists(pc.At("copy/sub/profile.xml")));
                // log.txt is left out, subfolders are copied, and the existing options.xml is
                // overwritten.
                Assert.False(File.Exists(pc.At("copy/log.txt")));
            }
        }
    }
}
