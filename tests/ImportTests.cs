/*
 * These tests run Import-OfficeProfile.ps1 on a folder that NewPc lays out under saved/ as if it
 * had been exported from Office 15.0, and restore it onto a PC with Office 16.0 installed. They
 * cover a rehearsal with -WhatIf, a real restore, removal of a leftover 14.0 key, and a refusal
 * while a process named OUTLOOK is running. Import fixes the source folder and target version, so
 * only the switches vary between tests. Rollback finds the backup folder, where the tests check
 * that replaced files and keys were kept.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace OfficeMigrationAssistant.Tests
{
    public class ImportTests
    {
        // A new PC with Office 16.0, an Office 14.0 leftover, an earlier signature and Outlook with
        // no data files; and a folder saved from Office 15.0 on the old PC.
        static StandInPc NewPc()
        {
            var pc = new StandInPc();
            pc.Installed("16.0");
            // This "Old" value is what the restore replaces and the rollback backup must keep.
            pc.Key("HKCU/Software/Microsoft/Office/16.0/Outlook/Preferences", "{\"Signature\":\"Old\"}");
            // The 14.0 key has no InstallRoot under HKLM, so Probe treats it as a leftover and not
            // as an installed version.
            pc.Key("HKCU/Software/Microsoft/Office/14.0/Word", "{\"Leftover\":\"yes\"}");
            pc.Key("HKCR/Outlook.Application");
            pc.Write("home/.config/Microsoft/Signatures/Work.htm", "<p>old</p>");

            pc.Write("saved/Settings/APPDATA/Microsoft/Signatures/Work.htm", "<p>new</p>");
            // The .reg text uses CRLF line ends and a key under Office\15.0, which the restore
            // must move to 16.0.
            pc.Write("saved/Registry/Office-15.0.reg", "Windows Registry Editor Version 5.00\r\n\r\n" +
                "[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\15.0\\Outlook\\Preferences]\r\n\"Signature\"=\"Work\"\r\n");
            pc.Store("saved/Outlook/Calendars-and-contacts.pst", "Calendars-and-contacts", StandInPc.Folder("Calendar", 1, 2));
            // Each item's Path is relative to saved/. Kind chooses how the item is restored:
            // settings files go back to Target, the registry file to Key, and the data file into
            // Outlook.
            pc.Write("saved/manifest.json", "{\"Computer\":\"OLD\",\"OfficeVersion\":\"15.0\",\"Mode\":\"PimOnly\",\"Items\":[" +
                "{\"Kind\":\"Settings\",\"Name\":\"Outlook signatures\",\"Path\":\"Settings/APPDATA/Microsoft/Signatures\",\"Target\":\"%APPDATA%\\\\Microsoft\\\\Signatures\"}," +
                "{\"Kind\":\"Registry\",\"Name\":\"Office settings\",\"Path\":\"Registry/Office-15.0.reg\",\"Key\":\"HKCU\\\\Software\\\\Microsoft\\\\Office\\\\15.0\",\"Version\":\"15.0\"}," +
                "{\"Kind\":\"DataFile\",\"Name\":\"Calendars and contacts\",\"Path\":\"Outlook/Calendars-and-contacts.pst\"}]}");
            return pc;
        }

        static int Import(StandInPc pc, string switches, List<ScriptLine> lines)
        {
            // -OfficeVersion 16.0 is the target version, which differs from the 15.0 recorded in
            // the manifest.
            return StandInPc.Run("Import-OfficeProfile.ps1", "-Source " + ScriptRunner.Quote(pc.At("saved")) + " -OfficeVersion 16.0 " + switches, lines);
        }

        static string Rollback(StandInPc pc)
        {
            // Single throws unless exactly one rollback folder exists, so a test that imports
            // twice must delete the first run's folder.
            return Directory.GetDirectories(pc.At("home/.local/share/OfficeMigrationAssistant/Rollback")).Single();
        }

        [Fact]
        public void RehearsalSaysWhatItWouldDoAndChangesNothing()
        {
            using (var pc = NewPc())
            {
                var lines = new List<ScriptLine>();
                // Even with every switch that permits changes, -WhatIf must only report what it
                // would do and return 0.
                Assert.Equal(0, Import(pc, "-WhatIf -Force -CleanLegacyOfficeHives -AssumeYes", lines));

                Assert.Contains(lines, l => l.Message.Contains("Would import Office settings into HKCU\\Software\\Microsoft\\Office\\16.0"));
                Assert.Contains(lines, l => l.Message.Contains("Office\\14.0 (would be backed up, then removed)"));
                Assert.Equal("<p>old</p>", File.ReadAllText(pc.At("home/.config/Microsoft/Signatures/Work.htm")));
                Assert.Contains("Old", File.ReadAllText(pc.At("pc/registry/HKCU/Software/Microsoft/Office/16.0/Outlook/Preferences/.values.json")));
                Assert.True(Directory.Exists(pc.At("pc/registry/HKCU/Software/Microsoft/Office/14.0")));
                // If the application folder is absent, no rollback backup was taken.
                Assert.False(Directory.Exists(pc.At("home/.local/share/OfficeMigrationAssistant")));
                Assert.False(File.Exists(pc.At("home/Documents/Outlook Files/Calendars-and-contacts.pst")));
                // No pc/outlook.json means no data file was added to the Outlook profile.
                Assert.False(File.Exists(pc.At("pc/outlook.json")));
                Assert.False(File.Exists(pc.At("saved/POST-IMPORT-CHECKLIST.txt")));
            }
        }

        [Fact]
        public void RestoreOntoAnotherVersionRenamesTheKeyKeepsWhatItReplacedAndAttachesTheDataFile()
        {
            using (var pc = NewPc())
            {
                var lines = new List<ScriptLine>();
                Assert.Equal(0, Import(pc, "-Force", lines));

                Assert.Equal("<p>new</p>", File.ReadAllText(pc.At("home/.config/Microsoft/Signatures/Work.htm")));
                // The value from the 15.0 file now sits under the 16.0 key, and the 15.0 key
                // itself is never created.
                Assert.Contains("\"Work\"", File.ReadAllText(pc.At("pc/registry/HKCU/Software/Microsoft/Office/16.0/Outlook/Preferences/.values.json")));
                Assert.False(Directory.Exists(pc.At("pc/registry/HKCU/Software/Microsoft/Office/15.0")));
                string rollback = Rollback(pc);
                Assert.Equal("<p>old</p>", File.ReadAllText(Path.Combine(rollback, "Files/APPDATA/Microsoft/Signatures/Work.htm")));
                // The backup file is named after the key path with backslashes turned into
                // hyphens: HKCU\Software\Microsoft\Office\16.0 becomes
                // HKCU-Software-Microsoft-Office-16.0.reg.
                Assert.Contains("\"Signature\"=\"Old\"", File.ReadAllText(Path.Combine(rollback, "Registry/HKCU-Software-Microsoft-Office-16.0.reg")));
                Assert.Contains(pc.At("home/Documents/Outlook Files/Calendars-and-contacts.pst"), File.ReadAllText(pc.At("pc/outlook.json")));
                Assert.Contains("Calendars-and-contacts.pst", File.ReadAllText(pc.At("saved/POST-IMPORT-CHECKLIST.txt")));
                // The C# literal is \\Calendars-and-contacts\Calendar: the store's display name
                // followed by the folder, with the 2 items saved in NewPc.
                Assert.Contains(Probe.GetPimFolders(), f => f.FolderPath == "\\\\Calendars-and-contacts\\Calendar" && f.Items == 2);
                // Without -CleanLegacyOfficeHives the leftover stays.
                Assert.True(Directory.Exists(pc.At("pc/registry/HKCU/Software/Microsoft/Office/14.0")));
            }
        }

        [Fact]
        public void LeftoverVersionIsListedWithoutAssumeYesAndRemovedOnlyAfterItsBackup()
        {
            using (var pc = NewPc())
            {
                var lines = new List<ScriptLine>();
                // Without -AssumeYes the 14.0 key is only listed and stays. -NoMountPst keeps the
                // data file out of the profile.
                Assert.Equal(0, Import(pc, "-Force -NoMountPst -CleanLegacyOfficeHives", lines));
                Assert.True(Directory.Exists(pc.At("pc/registry/HKCU/Software/Microsoft/Office/14.0")));
                // Deleting the first run's folders leaves the second run's rollback folder as the
                // only one, which Rollback requires.
                Directory.Delete(pc.At("home/.local/share/OfficeMigrationAssistant"), true);

                Assert.Equal(0, Import(pc, "-Force -NoMountPst -CleanLegacyOfficeHives -AssumeYes", lines));
                Assert.False(Directory.Exists(pc.At("pc/registry/HKCU/Software/Microsoft/Office/14.0")));
                Assert.True(Directory.Exists(pc.At("pc/registry/HKCU/Software/Microsoft/Office/16.0")));
                // The backup holds the Word subkey and its value, so the key was saved before it
                // was removed. The 16.0 key, which is installed, is kept.
                string backup = File.ReadAllText(Path.Combine(Rollback(pc), "Registry/HKCU-Software-Microsoft-Office-14.0.reg"));
                Assert.Contains("[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\14.0\\Word]", backup);
                Assert.Contains("\"Leftover\"=\"yes\"", backup);
            }
        }

        [Fact]
        public void RealRestoreRefusesWhileOutlookRunsWithoutForce()
        {
            using (var pc = NewPc())
            {
                string outlook = pc.At("OUTLOOK");
                // A copy of /bin/sleep named OUTLOOK gives a running process with that name for 60
                // seconds. This relies on a Unix host.
                File.Copy("/bin/sleep", outlook);
                Process.Start("chmod", "+x " + outlook).WaitForExit();
                using (Process running = Process.Start(outlook, "60"))
                {
                    var lines = new List<ScriptLine>();
                    // Without -Force the import must exit with 1. The finally block kills the
                    // process even when the assertion fails, so it does not outlive the test.
                    try { Assert.Equal(1, Import(pc, "", lines)); }
                    finally { running.Kill(); }

                    Assert.Contains(lines, l => l.Level == LogLevel.Error && l.Message.Contains("required for a real restore"));
                    // The signature is unchanged, so nothing was restored before the refusal.
                    Assert.Equal("<p>old</p>", File.ReadAllText(pc.At("home/.config/Microsoft/Signatures/Work.htm")));
                }
            }
        }
    }
}
