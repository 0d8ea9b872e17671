using System.Linq;
using Xunit;

namespace OfficeMigrationAssistant.Tests
{
    public class ProbeTests
    {
        [Fact]
        public void VersionsMarkTheOnlyInstalledOneAndShowLeftoversAsNotInstalled()
        {
            using (var pc = new StandInPc())
            {
                Assert.Empty(Probe.GetOfficeVersions());

                pc.Installed("16.0");
                // A key under HKCU with no InstallRoot is reported, but not as installed.
                pc.Key("HKCU/Software/Microsoft/Office/15.0/Common");
                var found = Probe.GetOfficeVersions();

                // Versions are listed in ascending order, so the leftover 15.0 comes first.
                Assert.Equal(new[] { "15.0", "16.0" }, found.Select(v => v.Version));
                Assert.False(found[0].Installed);
                Assert.False(found[0].Recommended);
                // The only installed version is the one recommended.
                Assert.True(found[1].Installed && found[1].Recommended);
            }
        }

        [Fact]
        public void AmongSeveralInstalledTheCurVerMatchIsRecommendedElseTheNewest()
        {
            using (var pc = new StandInPc())
            {
                pc.Installed("14.0");
                pc.Installed("15.0");
                pc.Installed("16.0");
                // With no CurVer, the newest of the three installed versions is recommended.
                Assert.Equal("16.0", Probe.GetOfficeVersions().Single(v => v.Recommended).Version);

                // The default value Outlook.Application.15 is expected to match version 15.0,
                // which then takes the recommendation from 16.0.
                pc.Key("HKCR/Outlook.Application/CurVer", "{\"(default)\":\"Outlook.Application.15\"}");
                Assert.Equal("15.0", Probe.GetOfficeVersions().Single(v => v.Recommended).Version);
            }
        }

        [Fact]
        public void DataFilesHaveSizesCountsAndMinusOneWhenOutlookHasThemClosed()
        {
            using (var pc = new StandInPc())
            {
                // The .ost is passed first to Outlook below, so it becomes the account's delivery
                // store.
                string ost = pc.Store("home/.local/share/Microsoft/Outlook/me.ost", "me",
                    StandInPc.Folder("Calendar", 1, 3), StandInPc.Folder("Contacts", 2, 2));
                string pst = pc.Store("home/Documents/Outlook Files/Personal.pst", "Personal", StandInPc.Folder("Contacts", 2, 4));
                string closed = pc.Store("home/Documents/Outlook Files/Archive.pst", "Archive");
                // Archive.pst is not in the profile, so Outlook does not have it open.
                pc.Outlook(ost, pst);

                var files = Probe.GetDataFiles();

                // The count of 3 includes the closed Archive.pst, which is found on disk although
                // it is not in the profile.
                Assert.Equal(3, files.Count);
                var account = files.Single(f => f.Path == ost);
                Assert.Equal(new System.IO.FileInfo(ost).Length, account.SizeBytes);
                Assert.True(account.IsAccountStore);
                Assert.Equal(3, account.CalendarItems);
                Assert.Equal(2, account.ContactItems);
                var personal = files.Single(f => f.Path == pst);
                Assert.False(personal.IsAccountStore);
                // Personal has no calendar folder and is expected to report -1 rather than 0.
                Assert.Equal(-1, personal.CalendarItems);
                Assert.Equal(4, personal.ContactItems);
                var archive = files.Single(f => f.Path == closed);
                // Nothing inside the closed file can be read, so its contents are marked unknown.
                Assert.False(archive.ContentsKnown);
            }
        }

        [Fact]
        public void PimFoldersListEveryCalendarAndContactsFolderButNotOneNestedInACalendar()
        {
            using (var pc = new StandInPc())
            {
                // Team is a 5-item calendar nested in a calendar, and Suppliers is a 3-item
                // contacts folder under the mail folder Projects.
                string pst = pc.Store("home/Documents/Outlook Files/Personal.pst", "Personal",
                    StandInPc.Folder("Calendar", 1, 2, StandInPc.Folder("Team", 1, 5)),
                    StandInPc.Folder("Projects", 0, 0, StandInPc.Folder("Suppliers", 2, 3)));
                pc.Outlook(pst);

                var folders = Probe.GetPimFolders();

                // Only two folders are expected. Calendar counts its own 2 items, so Team's 5 are
                // not added and Team is not listed. Suppliers is found through a parent folder
                // that is neither calendar nor contacts.
                Assert.Equal(new[] { "CALENDAR 2 \\\\Personal\\Calendar", "CONTACTS 3 \\\\Personal\\Projects\\Suppliers" },
                    folders.Select(f => f.Kind + " " + f.Items + " " + f.FolderPath));
                Assert.All(folders, f => Assert.Equal("Personal", f.StoreName));
            }
        }
    }
}
