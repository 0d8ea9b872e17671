using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace OfficeMigrationAssistant.Tests
{
    public class ExportTests
    {
        static StandInPc OldPc()
        {
            var pc = new StandInPc();
            pc.Installed("16.0");
            pc.Key("HKCU/Software/Microsoft/Office/16.0/Outlook/Preferences", "{\"Signature\":\"Work\",\"ShowReminders\":1}");
            pc.Write("home/.config/Microsoft/Signatures/Work.htm", "<p>Regards</p>");
            return pc;
        }

        [Fact]
        public void SettingsOnlySaveWritesManifestSignaturesRegistryAndZip()
        {
            using (var pc = OldPc())
            {
                var lines = new List<ScriptLine>();
                string dest = pc.At("saved");
                // -SkipPst keeps data files out of the save, so the manifest is expected to record
                // SettingsOnly.
                int code = StandInPc.Run("Export-OfficeProfile.ps1", "-Destination " + ScriptRunner.Quote(dest) + " -OfficeVersion 16.0 -Force -SkipPst", lines);

                Assert.Equal(0, code);
                Assert.DoesNotContain(lines, l => l.Level == LogLevel.Error);
                string manifest = File.ReadAllText(Path.Combine(dest, "manifest.json"));
                Assert.Contains("SettingsOnly", manifest);
                // This is JSON escaping: the C# literal gives two backslashes in the file text,
                // which JSON reads as one, so the stored target is %APPDATA%\Microsoft\Signatures.
                Assert.Contains("%APPDATA%\\\\Microsoft\\\\Signatures", manifest);
                // The copy sits under Settings/APPDATA, keyed by the variable name rather than the
                // real folder path.
                Assert.Equal("<p>Regards</p>", File.ReadAllText(Path.Combine(dest, "Settings/APPDATA/Microsoft/Signatures/Work.htm")));
                string reg = File.ReadAllText(Path.Combine(dest, "Registry/Office-16.0.reg"));
                Assert.Contains("[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\16.0\\Outlook\\Preferences]", reg);
                Assert.Contains("\"ShowReminders\"=dword:00000001", reg);
                // The zip is written beside the folder as dest + ".zip", and every entry must sit
                // under the folder's own name.
                using (var zip = ZipFile.OpenRead(dest + ".zip"))
                    Assert.All(zip.Entries, e => Assert.StartsWith("saved/", e.FullName));
            }
        }

        [Fact]
        public void PimOnlySaveCollectsEveryCalendarAndContactsFolderIntoOneDataFile()
        {
            using (var pc = OldPc())
            {
                // Folder(name, type, items, subfolders) uses type 1 for calendar and type 2 for
                // contacts. Inbox is mail, Team is a calendar nested in Calendar, and Suppliers is
                // a contacts folder inside the mail folder Projects.
                string pst = pc.Store("home/Documents/Outlook Files/Personal.pst", "Personal",
                    StandInPc.Folder("Inbox", 0, 4),
                    StandInPc.Folder("Calendar", 1, 2, StandInPc.Folder("Team", 1, 1)),
                    StandInPc.Folder("Projects", 0, 0, StandInPc.Folder("Suppliers", 2, 3)));
                // Outlook is registered with this store as its only data file, which is also the
                // account's store.
                pc.Outlook(pst);

                var lines = new List<ScriptLine>();
                string dest = pc.At("saved");
                Assert.Equal(0, StandInPc.Run("Export-OfficeProfile.ps1", "-Destination " + ScriptRunner.Quote(dest) + " -OfficeVersion 16.0 -PimOnly", lines));

                // The output must hold Team and Suppliers but nothing from Inbox.
                string data = File.ReadAllText(Path.Combine(dest, "Outlook/Calendars-and-contacts.pst"));
                Assert.Contains("\"Team\"", data);
                Assert.Contains("\"Suppliers\"", data);
                Assert.DoesNotContain("Inbox", data);
                Assert.Contains("Calendars-and-contacts.pst", File.ReadAllText(Path.Combine(dest, "manifest.json")));
                // The source store itself is not copied; only the combined file is written.
                Assert.False(File.Exists(Path.Combine(dest, "Outlook/Personal.pst")));
            }
        }

        [Fact]
        public void CertificatesWithoutAPasswordAreSkippedWithExitTwo()
        {
            using (var pc = OldPc())
            {
                var lines = new List<ScriptLine>();
                int code = StandInPc.Run("Export-OfficeProfile.ps1", "-Destination " + ScriptRunner.Quote(pc.At("saved")) + " -OfficeVersion 16.0 -SkipPst -ExportPersonalCertificates", lines);

                // Exit code 2 together with a warning means the run finished, but the certificates
                // were left out and no .pfx was written.
                Assert.Equal(2, code);
                Assert.Contains(lines, l => l.Level == LogLevel.Warn && l.Message.Contains("certificates were skipped"));
                Assert.False(File.Exists(pc.At("saved/Certificates.pfx")));
            }
        }
    }
}
