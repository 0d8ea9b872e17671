/*
 * Gathers Office versions, Outlook data files and CalDav Synchronizer settings when the window
 * loads, then drives two PowerShell scripts: one saves a profile into a folder, and the other
 * restores it from a folder or an unpacked zip. The Save and Restore tabs turn their controls into
 * an argument string and hand it to Run. Run executes the script through ScriptRunner and streams
 * its lines into the coloured log. The third tab reads Outlook calendar and contact folders on a
 * worker thread and exports the ticked ones to CSV or .ics. The versions, dataFiles and pimFolders
 * lists are filled by the Probe calls and read by index from the version combos and the checked
 * list, so their order must match the order of those items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OfficeMigrationAssistant
{
    /// <summary>
    /// One window, two jobs in order: save from the old PC, then restore on the new one.
    ///
    /// Nothing is buried in menus - the whole job is three tabs and a log.
    /// </summary>
    public class MainForm : Form
    {
        TabControl tabs;
        /// <summary>
        /// Every message goes through WriteLine, which colours each line by LogLevel; Run clears it
        /// at the start of each script run.
        /// </summary>
        RichTextBox log;
        /// <summary>
        /// Bold copy of the log font, built once in the constructor and used only for Step lines.
        /// </summary>
        Font logBold;
        ToolStripStatusLabel status;
        StatusStrip statusStrip;
        /// <summary>
        /// A new source is created for every Run, and its token is passed to ScriptRunner.RunAsync.
        /// </summary>
        CancellationTokenSource cancel;

        /// <summary>
        /// Filled once by StartUp. Item i in each version combo is versions[i], and SelectedVersion
        /// depends on that to turn a combo index back into a version.
        /// </summary>
        List<OfficeVersion> versions = new List<OfficeVersion>();
        /// <summary>
        /// Only the sizes are read here: they are summed for the size note, the startup log line
        /// and the large-copy prompt.
        /// </summary>
        List<DataFile> dataFiles = new List<DataFile>();
        /// <summary>
        /// Kept in the same order as the items in pimList, so CheckedOfKind can pair a ticked row
        /// with its folder by index.
        /// </summary>
        List<PimFolder> pimFolders = new List<PimFolder>();

        // Save tab
        TextBox exportDest;
        /// <summary>
        /// DropDownList style, so the user can only pick an item that FillVersions added.
        /// </summary>
        ComboBox exportVersion;
        /// <summary>
        /// All three are in one GroupBox, so only one can be checked at a time; modePim starts
        /// checked.
        /// </summary>
        RadioButton modePim, modeSettings, modeEverything;
        CheckBox exportCloseOffice, exportCerts;
        Label exportSizeNote;
        Button exportStart;

        // Restore tab
        TextBox importSource;
        ComboBox importVersion;
        /// <summary>
        /// importRehearse starts ticked, so the first restore is a -WhatIf run unless the user
        /// unticks it.
        /// </summary>
        CheckBox importRehearse, importCloseOffice, importMount, importCleanHives;
        Button importStart;

        // PIM tab
        CheckedListBox pimList;
        /// <summary>
        /// pimContacts and pimCalendars stay disabled until FindPim finds at least one folder of
        /// the matching kind.
        /// </summary>
        Button pimFind, pimContacts, pimCalendars;
        Label caldavInfo;
        Button caldavSave;

        /// <summary>
        /// Stacks the tab control above a fixed log area and docks a status strip below them.
        /// StartUp waits for Load, so the window handle exists before the worker thread calls
        /// BeginInvoke.
        /// </summary>
        public MainForm()
        {
            Text = "Office Migrator";
            Size = new Size(980, 800);
            MinimumSize = new Size(900, 660);
            StartPosition = FormStartPosition.CenterScreen;
            Font = SystemFonts.MessageBoxFont;

            // Row 0 (the tabs) takes all leftover height. Row 1 (the log) is always 200 pixels
            // high, so resizing the window only grows the tabs.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };
            tabs.TabPages.Add(BuildExportTab());
            tabs.TabPages.Add(BuildImportTab());
            tabs.TabPages.Add(BuildPimTab());

            layout.Controls.Add(tabs, 0, 0);

            var logGroup = new GroupBox { Dock = DockStyle.Fill, Text = "Progress", Padding = new Padding(8) };
            log = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.White,
                Font = new Font("Consolas", 8.75f),
                BorderStyle = BorderStyle.None,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both
            };
            // Built from the log font, so bold lines keep the same face and size as the rest of
            // the log.
            logBold = new Font(log.Font, FontStyle.Bold);
            logGroup.Controls.Add(log);
            layout.Controls.Add(logGroup, 0, 1);

            statusStrip = new StatusStrip();
            status = new ToolStripStatusLabel("Ready") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            statusStrip.Items.Add(status);

            Controls.Add(layout);
            Controls.Add(statusStrip);

            // StartUp runs once, when the form first loads.
            Load += delegate { StartUp(); };
        }

        // ===================================================================================
        // Layout helpers - a label beside its control, and a grey hint underneath.
        // ===================================================================================

        static Label Lbl(string text, int x, int y, int w = 126)
        {
            // Moved 3 pixels down so the label text lines up with a TextBox or ComboBox placed at
            // the same y.
            return new Label { Text = text, Left = x, Top = y + 3, Width = w, AutoSize = false };
        }

        static Label Hint(string text, int x, int y, int w)
        {
            // Grey text with a fixed height of 34, which leaves room for the hint to wrap onto a
            // second line.
            return new Label { Text = text, Left = x, Top = y, Width = w, Height = 34, ForeColor = Color.DimGray };
        }

        // ===================================================================================
        // Save tab
        // ===================================================================================

        TabPage BuildExportTab()
        {
            // Controls are placed with absolute coordinates. y is a running top edge, and each
            // block adds its own height plus a gap before the next one.
            var page = new TabPage("1. Save from this PC") { BackColor = SystemColors.Window, Padding = new Padding(16), AutoScroll = true };
            int y = 16;

            page.Controls.Add(new Label
            {
                Text = "Collects Office settings, signatures, templates, dictionaries, macros, fonts and CalDav Synchronizer configuration from this PC into one folder.",
                Left = 16, Top = y, Width = 870, Height = 34, ForeColor = Color.DimGray
            });
            y += 42;

            page.Controls.Add(Lbl("Save into", 16, y, 126));
            exportDest = new TextBox { Left = 150, Top = y, Width = 580 };
            Button dest = new Button { Text = "Browse...", Left = 740, Top = y - 1, Width = 90 };
            // exportDest only changes if the user confirms a folder; cancelling the dialog leaves
            // the text as it was.
            dest.Click += delegate { PickFolder(exportDest, "Where should the saved settings go?"); };
            page.Controls.Add(exportDest); page.Controls.Add(dest);
            y += 34;

            page.Controls.Add(Lbl("Office version", 16, y, 126));
            exportVersion = new ComboBox { Left = 150, Top = y, Width = 460, DropDownStyle = ComboBoxStyle.DropDownList };
            page.Controls.Add(exportVersion);
            y += 36;

            // What to take ------------------------------------------------------------
            var modes = new GroupBox { Text = "What to take", Left = 16, Top = y, Width = 814, Height = 142 };

            modePim = new RadioButton { Text = "Calendars and contacts only  (recommended - no mail, usually a few MB)", Left = 16, Top = 24, Width = 760, Checked = true };
            modeSettings = new RadioButton { Text = "Settings only - no calendars, contacts or mail", Left = 16, Top = 50, Width = 760 };
            modeEverything = new RadioButton { Text = "Everything, including mail data files", Left = 16, Top = 76, Width = 760 };

            // The text and colour of exportSizeNote are set entirely by UpdateSizeNote, from the
            // selected mode and dataFiles.
            exportSizeNote = new Label { Left = 36, Top = 100, Width = 760, Height = 32, ForeColor = Color.DimGray };
            // All three radio buttons are wired. Switching raises CheckedChanged on both the old
            // and the new button, so the note is redrawn twice, and the final call reads the
            // settled state.
            modeEverything.CheckedChanged += delegate { UpdateSizeNote(); };
            modePim.CheckedChanged += delegate { UpdateSizeNote(); };
            modeSettings.CheckedChanged += delegate { UpdateSizeNote(); };

            modes.Controls.AddRange(new Control[] { modePim, modeSettings, modeEverything, exportSizeNote });
            page.Controls.Add(modes);
            y += 154;

            exportCloseOffice = new CheckBox { Text = "Close Office first (needed to copy templates and macros cleanly)", Left = 16, Top = y, Width = 600, Checked = true };
            page.Controls.Add(exportCloseOffice);
            y += 26;
            exportCerts = new CheckBox { Text = "Also export certificates with private keys (asks for a password)", Left = 16, Top = y, Width = 600 };
            page.Controls.Add(exportCerts);
            y += 36;

            exportStart = new Button { Text = "Save from this PC", Left = 16, Top = y, Width = 190, Height = 34 };
            // Async handler; RunExport resumes on the UI thread after each await, so it can update
            // controls directly.
            exportStart.Click += async delegate { await RunExport(); };
            page.Controls.Add(exportStart);

            return page;
        }

        // ===================================================================================
        // Restore tab
        // ===================================================================================

        TabPage BuildImportTab()
        {
            var page = new TabPage("2. Restore to this PC") { BackColor = SystemColors.Window, Padding = new Padding(16), AutoScroll = true };
            int y = 16;

            page.Controls.Add(new Label
            {
                Text = "Puts a saved folder back onto this PC. Install Office and CalDav Synchronizer first, and start Outlook once so a mail profile exists.",
                Left = 16, Top = y, Width = 870, Height = 34, ForeColor = Color.DimGray
            });
            y += 42;

            page.Controls.Add(Lbl("Saved folder or zip", 16, y, 126));
            importSource = new TextBox { Left = 150, Top = y, Width = 480 };
            Button folder = new Button { Text = "Folder...", Left = 640, Top = y - 1, Width = 90 };
            // The folder dialog sets importSource directly. The zip button instead unpacks first
            // and then fills in the unpacked folder.
            folder.Click += delegate { PickFolder(importSource, "Which saved folder should be restored?"); };
            Button zip = new Button { Text = "Zip...", Left = 740, Top = y - 1, Width = 90 };
            zip.Click += delegate { PickZip(); };
            page.Controls.Add(importSource); page.Controls.Add(folder); page.Controls.Add(zip);
            y += 34;

            page.Controls.Add(Lbl("Office version", 16, y, 126));
            importVersion = new ComboBox { Left = 150, Top = y, Width = 460, DropDownStyle = ComboBoxStyle.DropDownList };
            page.Controls.Add(importVersion);
            y += 40;

            // A rehearsal adds -WhatIf to the restore arguments; see RunImport.
            importRehearse = new CheckBox { Text = "Rehearse only - show what would change, change nothing", Left = 16, Top = y, Width = 600, Checked = true };
            page.Controls.Add(importRehearse);
            y += 26;
            importCloseOffice = new CheckBox { Text = "Close Office first (required for a real restore)", Left = 16, Top = y, Width = 600, Checked = true };
            page.Controls.Add(importCloseOffice);
            y += 26;
            importMount = new CheckBox { Text = "Attach restored data files to Outlook automatically", Left = 16, Top = y, Width = 600, Checked = true };
            page.Controls.Add(importMount);
            y += 24;
            // Indented under the attach checkbox to show that the hint belongs to it.
            page.Controls.Add(Hint("If Outlook asks anything while attaching - profile chooser, password - answer it. It gives up after two minutes rather than hanging.", 36, y, 760));
            y += 38;

            // Starts unticked. Even when ticked, a real restore asks again in RunImport before the
            // cleanup flags are passed.
            importCleanHives = new CheckBox { Text = "Tidy leftover Office versions from the registry (backed up first)", Left = 16, Top = y, Width = 600 };
            page.Controls.Add(importCleanHives);
            y += 24;
            page.Controls.Add(Hint("Only removes entries for Office versions that are no longer installed. Each is exported to the rollback folder first.", 36, y, 760));
            y += 42;

            importStart = new Button { Text = "Restore to this PC", Left = 16, Top = y, Width = 190, Height = 34 };
            importStart.Click += async delegate { await RunImport(); };
            page.Controls.Add(importStart);

            return page;
        }

        // ===================================================================================
        // Contacts, calendars, CalDav
        // ===================================================================================

        TabPage BuildPimTab()
        {
            // In WinForms text, "&&" shows a single ampersand instead of marking a keyboard
            // shortcut.
            var page = new TabPage("Contacts, calendars && CalDav") { BackColor = SystemColors.Window, Padding = new Padding(16), AutoScroll = true };
            int y = 16;

            page.Controls.Add(new Label
            {
                Text = "Export calendars and contacts in formats other systems can read. Every calendar and contact folder is listed, not just the default ones.",
                Left = 16, Top = y, Width = 870, Height = 34, ForeColor = Color.DimGray
            });
            y += 40;

            pimFind = new Button { Text = "Find calendars && contacts", Left = 16, Top = y, Width = 190, Height = 30 };
            pimFind.Click += delegate { FindPim(); };
            page.Controls.Add(pimFind);
            y += 38;

            // CheckOnClick ticks an item with one click. IntegralHeight false keeps the list
            // exactly 180 pixels tall instead of rounding to whole rows.
            pimList = new CheckedListBox
            {
                Left = 16, Top = y, Width = 814, Height = 180,
                Font = new Font("Consolas", 8.75f), CheckOnClick = true, IntegralHeight = false
            };
            page.Controls.Add(pimList);
            y += 190;

            // Both export buttons start disabled; FindPim enables them according to the kinds of
            // folder it finds.
            pimContacts = new Button { Text = "Export contacts to CSV...", Left = 16, Top = y, Width = 190, Height = 30, Enabled = false };
            pimCalendars = new Button { Text = "Export calendars to .ics...", Left = 216, Top = y, Width = 190, Height = 30, Enabled = false };
            pimContacts.Click += delegate { ExportContacts(); };
            pimCalendars.Click += delegate { ExportCalendars(); };
            page.Controls.Add(pimContacts); page.Controls.Add(pimCalendars);
            y += 42;

            var cd = new GroupBox { Text = "CalDav Synchronizer", Left = 16, Top = y, Width = 814, Height = 92 };
            caldavInfo = new Label { Left = 16, Top = 24, Width = 780, Height = 32, ForeColor = Color.DimGray };
            caldavSave = new Button { Text = "Save settings to...", Left = 16, Top = 56, Width = 170, Height = 28 };
            // caldavSave is disabled by ShowCalDavInfo when no configuration folder exists.
            caldavSave.Click += delegate { SaveCalDav(); };
            cd.Controls.AddRange(new Control[] { caldavInfo, caldavSave });
            page.Controls.Add(cd);

            return page;
        }

        // ===================================================================================
        // Startup
        // ===================================================================================

        void StartUp()
        {
            WriteLine(LogLevel.Step, "Office Migrator " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3));

            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Default destination is Documents\OfficeMigration-<machine name>, which the user can
            // change before saving.
            exportDest.Text = Path.Combine(documents, "OfficeMigration-" + Environment.MachineName);

            // The start buttons are disabled before probing starts, so no script can run before
            // versions is filled.
            SetBusy(true, "Looking at this PC...");

            // Both probes are quick but enough to be worth doing off the UI thread.
            var task = new Task(delegate
            {
                // This runs on a thread-pool thread, so it must not touch any control.
                var found = Probe.GetOfficeVersions();
                var files = Probe.GetDataFiles();

                // The results are stored and the controls updated inside BeginInvoke, so all reads
                // and writes of these fields happen on the UI thread.
                BeginInvoke((Action)delegate
                {
                    versions = found; dataFiles = files;
                    FillVersions(exportVersion);
                    FillVersions(importVersion);

                    foreach (var v in versions)
                        WriteLine(v.Installed ? LogLevel.Info : LogLevel.Skip, "  " + v.ToString());

                    double total = dataFiles.Sum(x => x.SizeGb);
                    WriteLine(LogLevel.Info, string.Format("{0} Outlook data file(s) found, {1:N1} GB in total.", dataFiles.Count, total));

                    // Called again here because the Everything note shows the data file total,
                    // which was not known until now.
                    UpdateSizeNote();
                    ShowCalDavInfo();
                    SetBusy(false, "Ready");
                });
            });
            task.Start();
        }

        /// <summary>
        /// Lists every version and selects the last one flagged Recommended. For example, [A, B*,
        /// C*] selects C at index 2, and with no flag it selects index 0. With an empty list the
        /// placeholder is added and selected (Math.Min(0, 0) = 0), and SelectedVersion then returns
        /// null for it.
        /// </summary>
        void FillVersions(ComboBox combo)
        {
            combo.Items.Clear();
            int recommended = 0;
            for (int i = 0; i < versions.Count; i++)
            {
                combo.Items.Add(versions[i].ToString() + (versions[i].Recommended ? "   <-- detected" : ""));
                if (versions[i].Recommended) recommended = i;
            }
            if (combo.Items.Count == 0) combo.Items.Add("No Office found");
            combo.SelectedIndex = Math.Min(recommended, combo.Items.Count - 1);
        }

        string SelectedVersion(ComboBox combo)
        {
            // Returns null for the placeholder row or any index outside versions, which both Run
            // methods treat as "no Office found".
            if (versions.Count == 0 || combo.SelectedIndex < 0 || combo.SelectedIndex >= versions.Count) return null;
            return versions[combo.SelectedIndex].Version;
        }

        void UpdateSizeNote()
        {
            // Returns early if the export tab controls don't exist yet.
            if (exportSizeNote == null) return;

            if (modeEverything != null && modeEverything.Checked)
            {
                double gb = dataFiles.Sum(x => x.SizeGb);
                exportSizeNote.Text = string.Format("About {0:N1} GB of data files will be copied. Make sure the destination has room, and remember mail on a server can be downloaded again.", gb);
                // The note turns red above 5 GB, the same threshold at which RunExport asks for
                // confirmation. For example, 7.3 GB is shown in red and 4.9 GB in grey.
                exportSizeNote.ForeColor = gb > 5 ? Color.Firebrick : Color.DimGray;
            }
            else if (modeSettings != null && modeSettings.Checked)
            {
                exportSizeNote.Text = "No calendars, contacts or mail - settings and customisations only.";
                exportSizeNote.ForeColor = Color.DimGray;
            }
            else
            {
                exportSizeNote.Text = "Calendars and contacts are collected into one small data file. Mail is left behind.";
                exportSizeNote.ForeColor = Color.DimGray;
            }
        }

        /// <summary>
        /// Looks for the configuration under local app data first and roaming second, and disables
        /// the save button if neither exists.
        /// </summary>
        void ShowCalDavInfo()
        {
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalDavSynchronizer");
            string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalDavSynchronizer");
            string folder = Directory.Exists(local) ? local : (Directory.Exists(roaming) ? roaming : null);

            if (folder == null)
            {
                caldavInfo.Text = "No CalDav Synchronizer configuration found on this PC.";
                caldavSave.Enabled = false;
                return;
            }

            int profiles = 0;
            // Counts each "<Options>" tag in every options.xml below the folder. Two files with 2
            // and 1 tags give 3 profiles. If a read fails, the count keeps whatever was added
            // before the failure.
            try { foreach (string f in Directory.GetFiles(folder, "options.xml", SearchOption.AllDirectories)) profiles += System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), "<Options>").Count; }
            catch { }

            caldavInfo.Text = string.Format("{0}\r\n{1} sync profile(s). Passwords are encrypted to this PC and will not travel - re-enter them after restoring.", folder, profiles);
        }

        // ===================================================================================
        // Save
        // ===================================================================================

        async Task RunExport()
        {
            if (string.IsNullOrWhiteSpace(exportDest.Text)) { Warn("Choose where to save first."); return; }

            string version = SelectedVersion(exportVersion);
            if (version == null) { Warn("No Office installation was found on this PC."); return; }

            if (modeEverything.Checked)
            {
                double gb = dataFiles.Sum(x => x.SizeGb);
                // Only Everything mode copies data files, so only it can ask here, and only when
                // the total is over 5 GB. Answering No cancels the save.
                if (gb > 5 && MessageBox.Show(string.Format("This will copy about {0:N1} GB of mail data files.\r\n\r\nContinue?", gb),
                        "Large copy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }

            var args = new System.Text.StringBuilder();
            // The destination is trimmed and passed through ScriptRunner.Quote, so a path with
            // spaces stays one argument.
            args.Append("-Destination ").Append(ScriptRunner.Quote(exportDest.Text.Trim()));
            args.Append(" -OfficeVersion ").Append(version);
            if (exportCloseOffice.Checked) args.Append(" -Force");
            if (exportCerts.Checked) args.Append(" -ExportPersonalCertificates");
            // Mode maps to a flag: Calendars and contacts adds -PimOnly, Settings adds -SkipPst,
            // and Everything adds neither.
            if (modePim.Checked) args.Append(" -PimOnly");
            else if (modeSettings.Checked) args.Append(" -SkipPst");

            int code = await Run("Export-OfficeProfile.ps1", args.ToString(), "Saving from this PC");
            // Only exit code 0 offers to open the folder. Run has already logged the outcome of
            // codes 2 and above.
            if (code == 0)
            {
                WriteLine(LogLevel.Ok, "Finished. Copy the folder to the new PC, then use the Restore tab there.");
                if (MessageBox.Show("Saved. Open the folder now?", "Office Migrator", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    TryOpen(exportDest.Text.Trim());
            }
        }

        // ===================================================================================
        // Restore
        // ===================================================================================

        async Task RunImport()
        {
            // Directory.Exists rejects a typed .zip path; a zip has to go through PickZip, which
            // puts the unpacked folder in this box.
            string source = importSource.Text.Trim();
            if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            {
                Warn("Choose the saved folder (or zip) to restore from.");
                return;
            }

            // Catch the common mistake: pointing at a folder that is not a saved migration.
            if (!File.Exists(Path.Combine(source, "manifest.json")))
            {
                Warn("That folder has no manifest.json, so it is not a saved migration.");
                return;
            }

            string version = SelectedVersion(importVersion);
            if (version == null) { Warn("No Office installation was found on this PC. Install Office first."); return; }

            // Only a real restore asks for confirmation; a rehearsal starts straight away.
            if (!importRehearse.Checked)
            {
                if (MessageBox.Show("This will change Office settings on this PC.\r\n\r\nEverything it overwrites is copied to a rollback folder first.\r\n\r\nContinue?",
                        "Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }

            // The cleanup question is asked only for a real restore. Answering No unticks the box,
            // so the cleanup flags are left out of the arguments below.
            if (importCleanHives.Checked && !importRehearse.Checked)
            {
                if (MessageBox.Show("Also remove Office registry entries left behind by versions that are no longer installed?\r\n\r\nEach one is exported to the rollback folder first, and the log shows how to put it back.",
                        "Tidy leftover Office versions", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    importCleanHives.Checked = false;
            }

            var args = new System.Text.StringBuilder();
            args.Append("-Source ").Append(ScriptRunner.Quote(source));
            args.Append(" -OfficeVersion ").Append(version);
            if (importRehearse.Checked) args.Append(" -WhatIf");
            if (importCloseOffice.Checked) args.Append(" -Force");
            if (!importMount.Checked) args.Append(" -NoMountPst");
            // -AssumeYes is added whenever cleanup is requested. The user was asked above, unless
            // this is a -WhatIf rehearsal.
            if (importCleanHives.Checked) args.Append(" -CleanLegacyOfficeHives -AssumeYes");

            int code = await Run("Import-OfficeProfile.ps1", args.ToString(), importRehearse.Checked ? "Rehearsing the restore" : "Restoring to this PC");
            // Follow-up hints are shown only for exit code 0. Code 2, finished with errors, gets
            // only Run's warning.
            if (code == 0 && importRehearse.Checked)
                WriteLine(LogLevel.Todo, "That was a rehearsal. Untick \"Rehearse only\" to apply it.");
            if (code == 0 && !importRehearse.Checked)
            {
                WriteLine(LogLevel.Todo, "Read POST-IMPORT-CHECKLIST.txt in the saved folder before you finish.");
            }
        }

        // ===================================================================================
        // Contacts, calendars and CalDav
        // ===================================================================================

        void FindPim()
        {
            SetBusy(true, "Reading Outlook folders...");
            pimList.Items.Clear();

            var task = new Task(delegate
            {
                var found = Probe.GetPimFolders();
                BeginInvoke((Action)delegate
                {
                    // pimFolders is replaced and the list refilled in the same order, which keeps
                    // CheckedOfKind's index pairing valid.
                    pimFolders = found;
                    foreach (var f in pimFolders)
                        pimList.Items.Add(f.ToString(), f.Items > 0);

                    // Kinds are compared as exact uppercase strings, "CONTACTS" and "CALENDAR".
                    pimContacts.Enabled = pimFolders.Any(x => x.Kind == "CONTACTS");
                    pimCalendars.Enabled = pimFolders.Any(x => x.Kind == "CALENDAR");

                    WriteLine(LogLevel.Ok, string.Format("Found {0} calendar/contact folder(s).", pimFolders.Count));
                    if (pimFolders.Count == 0) WriteLine(LogLevel.Warn, "Nothing found. Is Outlook installed and set up on this PC?");
                    SetBusy(false, "Ready");
                });
            });
            task.Start();
        }

        /// <summary>
        /// Pairs row i of the list with pimFolders[i] and keeps only ticked rows of the given kind.
        /// The loop stops at the shorter of the two lists.
        /// </summary>
        List<PimFolder> CheckedOfKind(string kind)
        {
            var list = new List<PimFolder>();
            for (int i = 0; i < pimList.Items.Count && i < pimFolders.Count; i++)
                if (pimList.GetItemChecked(i) && pimFolders[i].Kind == kind) list.Add(pimFolders[i]);
            return list;
        }

        void ExportContacts()
        {
            // The export walks the whole store, so it goes on a worker thread.
            var chosen = CheckedOfKind("CONTACTS");
            if (chosen.Count == 0) { Warn("Tick at least one CONTACTS folder in the list."); return; }

            using (var dlg = new SaveFileDialog { Title = "Save contacts as", Filter = "CSV file (*.csv)|*.csv", FileName = "Contacts-" + Environment.MachineName + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                SetBusy(true, "Exporting contacts...");
                // The file name is copied into a local string before the dialog is disposed, and
                // the worker uses only that string.
                string file = dlg.FileName;

                var task = new Task(delegate
                {
                    // A negative result means failure, with the details in
                    // OutlookExport.LastError. Progress messages are sent back to the log through
                    // BeginInvoke.
                    int count = OutlookExport.ContactsToCsv(
                        chosen.Select(x => x.FolderPath),
                        file,
                        message => BeginInvoke((Action)delegate { WriteLine(LogLevel.Info, "  " + message); }));

                    BeginInvoke((Action)delegate
                    {
                        // The null-conditional operator turns a missing LastError into an empty
                        // message instead of an exception.
                        if (count < 0) WriteLine(LogLevel.Error, "Contacts export failed: " + OutlookExport.LastError?.Message);
                        else WriteLine(LogLevel.Ok, string.Format("{0} contact(s) written to {1}", count, file));
                        SetBusy(false, "Ready");
                    });
                });
                // Start returns at once, so the using block disposes the dialog while the export
                // is still running.
                task.Start();
            }
        }

        void ExportCalendars()
        {
            var chosen = CheckedOfKind("CALENDAR");
            if (chosen.Count == 0) { Warn("Tick at least one CALENDAR folder in the list."); return; }

            // AskFolder returns null on cancel, and the export is then abandoned before anything
            // is marked busy.
            string folder = AskFolder("Where should the .ics files go?");
            if (folder == null) return;

            SetBusy(true, "Exporting calendars...");

            var task = new Task(delegate
            {
                // The result is the number of calendar files written, or negative on failure, as
                // with contacts.
                int count = OutlookExport.CalendarsToIcs(
                    chosen.Select(x => x.FolderPath),
                    folder,
                    m => BeginInvoke((Action)delegate { WriteLine(LogLevel.Info, "  " + m); }));

                BeginInvoke((Action)delegate
                {
                    if (count < 0) WriteLine(LogLevel.Error, "Calendar export failed: " + OutlookExport.LastError?.Message);
                    else WriteLine(LogLevel.Ok, string.Format("{0} calendar file(s) written to {1}", count, folder));
                    SetBusy(false, "Ready");
                });
            });
            task.Start();
        }

        /// <summary>
        /// Finds the folder the same way as ShowCalDavInfo. The copy then runs on the UI thread and
        /// goes into a CalDavSynchronizer subfolder of the chosen place.
        /// </summary>
        void SaveCalDav()
        {
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalDavSynchronizer");
            string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalDavSynchronizer");
            string folder = Directory.Exists(local) ? local : (Directory.Exists(roaming) ? roaming : null);
            if (folder == null) { Warn("No CalDav Synchronizer configuration found."); return; }

            string dest = AskFolder("Where should the CalDav settings be saved?");
            if (dest == null) return;

            try
            {
                string target = Path.Combine(dest, "CalDavSynchronizer");
                CopyTree(folder, target);
                WriteLine(LogLevel.Ok, "CalDav settings saved to " + target);
                WriteLine(LogLevel.Todo, "Passwords do not travel - re-enter them on the new PC.");
            }
            catch (Exception ex)
            {
                WriteLine(LogLevel.Error, "Could not save CalDav settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Recreates the tree under dest by swapping the src prefix for dest in each path. For
        /// example, src\profile\options.xml becomes dest\profile\options.xml. Existing files are
        /// overwritten.
        /// </summary>
        static void CopyTree(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                if (dir.EndsWith(@"\reports", StringComparison.OrdinalIgnoreCase)) continue;  // regenerated, not settings
                Directory.CreateDirectory(dir.Replace(src, dest));
            }
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // Every log.txt is left out, and so is every file inside a reports folder.
                if (Path.GetFileName(file).Equals("log.txt", StringComparison.OrdinalIgnoreCase)) continue;
                if (file.IndexOf(@"\reports\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string target = file.Replace(src, dest);
                // Makes sure the parent folder exists, even for paths the directory pass above
                // skipped.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        // ===================================================================================
        // Shared plumbing
        // ===================================================================================

        async Task<int> Run(string script, string args, string what)
        {
            SetBusy(true, what + "...");
            // Clearing the log means it only ever shows the latest run.
            log.Clear();
            WriteLine(LogLevel.Step, what);

            cancel = new CancellationTokenSource();
            // code starts at 1, so an exception during the run is reported through the "did not
            // finish" branch.
            int code = 1;

            try
            {
                // Each line of script output is marshalled to the UI thread and written with the
                // level the runner assigned to it.
                code = await ScriptRunner.RunAsync(
                    ScriptRunner.Extract(script),
                    args,
                    delegate(ScriptLine line) { BeginInvoke((Action)delegate { WriteLine(line.Level, line.Message); }); },
                    false, cancel.Token);
            }
            catch (Exception ex)
            {
                WriteLine(LogLevel.Error, ex.Message);
            }

            if (code == 0) WriteLine(LogLevel.Ok, "Finished with no errors.");
            else if (code == 2) WriteLine(LogLevel.Warn, "Finished, but some things reported errors - read the log above.");
            else WriteLine(LogLevel.Error, "Did not finish. Nothing further was changed.");

            SetBusy(false, "Ready");
            return code;
        }

        /// <summary>
        /// Only the three start buttons and the cursor change. The export and CalDav buttons on the
        /// PIM tab are left as they are.
        /// </summary>
        void SetBusy(bool busy, string message)
        {
            status.Text = message;
            exportStart.Enabled = !busy;
            importStart.Enabled = !busy;
            pimFind.Enabled = !busy;
            Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        }

        /// <summary>
        /// Must be called on the UI thread; worker callers reach it through BeginInvoke. Step lines
        /// are blue and bold, Skip and Raw are grey, and unmatched levels are black.
        /// </summary>
        void WriteLine(LogLevel level, string message)
        {
            Color color;
            switch (level)
            {
                case LogLevel.Ok: color = Color.ForestGreen; break;
                case LogLevel.Warn: color = Color.DarkGoldenrod; break;
                case LogLevel.Error: color = Color.Firebrick; break;
                case LogLevel.Step: color = Color.MediumBlue; break;
                case LogLevel.Skip: color = Color.Gray; break;
                case LogLevel.Todo: color = Color.DarkMagenta; break;
                case LogLevel.Raw: color = Color.Gray; break;
                default: color = Color.Black; break;
            }

            // Puts the caret at the end before setting colour and font, so the appended text uses
            // them.
            log.SelectionStart = log.TextLength;
            log.SelectionColor = color;
            log.SelectionFont = level == LogLevel.Step ? logBold : log.Font;
            log.AppendText(message + Environment.NewLine);
            // Moves the caret past the new text, so ScrollToCaret keeps the latest line in view.
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
        }

        /// <summary>
        /// Blocking message box with an Information icon, used for input problems that stop an
        /// action before it starts.
        /// </summary>
        void Warn(string message)
        {
            MessageBox.Show(this, message, "Office Migrator", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        static void TryOpen(string path)
        {
            // The path is wrapped in quotes so Explorer gets a path with spaces as one argument.
            // Failures are ignored.
            try { System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\""); }
            catch { }
        }

        string AskFolder(string description)
        {
            // Returns the chosen path, or null if the user cancels.
            using (var dlg = new FolderBrowserDialog { Description = description, ShowNewFolderButton = true })
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
        }

        void PickFolder(TextBox target, string description)
        {
            string chosen = AskFolder(description);
            if (chosen != null) target.Text = chosen;
        }

        /// <summary>
        /// Unpacks the zip into a temp folder named after it; Backup.zip goes to
        /// %TEMP%\OfficeMigration-Backup. Any old copy is deleted first, because ExtractToDirectory
        /// throws when a file already exists.
        /// </summary>
        void PickZip()
        {
            using (var dlg = new OpenFileDialog { Title = "Choose the saved zip", Filter = "Zip file (*.zip)|*.zip" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    string folder = Path.Combine(Path.GetTempPath(), "OfficeMigration-" + Path.GetFileNameWithoutExtension(dlg.FileName));
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    SetBusy(true, "Unpacking...");
                    ZipFile.ExtractToDirectory(dlg.FileName, folder);

                    // A zip made by the export script already contains exactly one folder.
                    // Go one level in if the manifest is not at the top.
                    if (!File.Exists(Path.Combine(folder, "manifest.json")))
                    {
                        // Goes one level in only when there is exactly one subfolder and it holds
                        // manifest.json. Otherwise the top folder is kept, and RunImport will
                        // reject it.
                        string[] entries = Directory.GetDirectories(folder);
                        if (entries.Length == 1 && File.Exists(Path.Combine(entries[0], "manifest.json")))
                            folder = entries[0];
                    }

                    // importSource changes only after a successful unpack; on failure it keeps its
                    // previous text.
                    importSource.Text = folder;
                    WriteLine(LogLevel.Ok, "Unpacked to " + folder);
                }
                catch (Exception ex)
                {
                    WriteLine(LogLevel.Error, "Could not unpack: " + ex.Message);
                }
                finally { SetBusy(false, "Ready"); }
            }
        }
    }
}
