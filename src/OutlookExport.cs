using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OfficeMigrationAssistant
{
    /// <summary>
    /// Reads contacts and calendars from local accounts through Outlook's own API.
    ///
    /// COM work is done through dynamic calls and the Outlook object is always released;
    /// Outlook is quit afterwards only when this class started it.
    /// </summary>
    public static class OutlookExport
    {
        private const int olContact = 40;
        private const int olFullDetails = 2;

        /// <summary>
        /// Last failure from a run, or null when the run did not fail.
        /// </summary>
        public static Exception LastError;

        /// <summary>
        /// Connects to Outlook, starting it when it is not already running. The caller
        /// releases what is returned, passing the same flag.
        /// </summary>
        private static object GetOutlook(out bool started)
        {
            started = false;
            // Attaching to a running Outlook first means the user's open session is reused and
            // never quit; only a freshly created instance sets started.
            try { return Marshal.GetActiveObject("Outlook.Application"); }
            catch
            {
                Type t = Type.GetTypeFromProgID("Outlook.Application");
                if (t == null)
                    throw new InvalidOperationException(
                        "Outlook is not installed on this PC, so contacts and calendars cannot be read.");
                // Set before CreateInstance returns so Release knows to call Quit on an instance
                // this class owns.
                started = true;
                return Activator.CreateInstance(t);
            }
        }

        /// <summary>
        /// Resolves a folder path such as "\Personal Folders\Calendar" to an Outlook
        /// folder. Stores are matched by their display name.
        /// </summary>
        private static object FolderFromPath(dynamic ns, string folderPath)
        {
            // The first path segment names the store, the rest name nested folders; a leading
            // backslash is optional. "\Personal Folders\Calendar" gives ["Personal Folders",
            // "Calendar"].
            string[] parts = folderPath.TrimStart('\\').Split('\\');
            dynamic store = null;
            foreach (dynamic st in ns.Stores)
            {
                if (string.Equals((string)st.DisplayName, parts[0], StringComparison.OrdinalIgnoreCase))
                { store = st; break; }
            }
            // A path whose store or any folder segment is not found resolves to null, and callers
            // report it and move on.
            if (store == null) return null;

            dynamic folder = store.GetRootFolder();
            for (int i = 1; i < parts.Length; i++)
            {
                dynamic next = null;
                foreach (dynamic sub in folder.Folders)
                {
                    if (string.Equals((string)sub.Name, parts[i], StringComparison.OrdinalIgnoreCase))
                    { next = sub; break; }
                }
                // Folder names are matched case-insensitively; the first match wins when two
                // siblings differ only in case.
                folder = next;
                if (folder == null) return null;
            }
            return folder;
        }

        /// <summary>
        /// Exports the contact items in the given folders to one CSV file.
        /// Returns the number of contacts written, or -1 on failure.
        /// </summary>
        public static int ContactsToCsv(IEnumerable<string> folderPaths, string outputFile,
                                        Action<string> progress)
        {
            LastError = null;
            bool started = false;
            dynamic ol = null;
            int total = 0;

            try
            {
                ol = GetOutlook(out started);
                dynamic ns = ol.GetNamespace("MAPI");
                // Logon with showDialog false reuses the default profile without prompting; with a
                // new instance it is what opens the stores.
                ns.Logon(null, null, false, false);   // resume the mail profile - no dialog

                StringBuilder csv = new StringBuilder();
                csv.AppendLine(string.Join(",", new string[] {
                    "Folder", "Full name", "First name", "Last name", "Company", "Job title",
                    "Email", "Email 2", "Email 3", "Business phone", "Mobile", "Home phone",
                    "Business address", "Home address", "Birthday", "Categories", "Notes" }));

                foreach (string path in folderPaths)
                {
                    dynamic folder = FolderFromPath(ns, path);
                    // An unresolved path is reported and skipped, so one bad path does not stop
                    // the other folders.
                    if (folder == null) { if (progress != null) progress("Could not open " + path); continue; }

                    int inFolder = 0;
                    foreach (dynamic item in folder.Items)
                    {
                        // Reading Class can throw on some items; those keep 0 and are skipped, as
                        // are distribution lists and other non-contact items.
                        int cls = 0;
                        try { cls = (int)item.Class; } catch { }
                        if (cls != olContact) continue;   // skip items that are not contacts

                        csv.AppendLine(string.Join(",",
                            Csv(path),
                            Csv(Str(item, "FullName")),
                            Csv(Str(item, "FirstName")),
                            Csv(Str(item, "LastName")),
                            Csv(Str(item, "CompanyName")),
                            Csv(Str(item, "JobTitle")),
                            Csv(Str(item, "Email1Address")),
                            Csv(Str(item, "Email2Address")),
                            Csv(Str(item, "Email3Address")),
                            Csv(Str(item, "BusinessTelephoneNumber")),
                            Csv(Str(item, "MobileTelephoneNumber")),
                            Csv(Str(item, "HomeTelephoneNumber")),
                            Csv(Str(item, "BusinessAddress")),
                            Csv(Str(item, "HomeAddress")),
                            Csv(DateStr(item, "Birthday")),
                            Csv(Str(item, "Categories")),
                            Csv(Str(item, "Body"))));
                        inFolder++;
                        total++;
                    }
                    if (progress != null) progress(string.Format("{0}: {1} contact(s)", path, inFolder));
                }

                // UTF-8 with a BOM, so the file opens correctly with accents in Excel
                File.WriteAllText(outputFile, csv.ToString(), new UTF8Encoding(true));
                // The file is written only after every folder is read, so a failure part-way
                // leaves no partial CSV.
                return total;
            }
            catch (Exception ex) { LastError = ex; return -1; }
            finally { Release(ol, started); }
        }

        /// <summary>
        /// Writes each calendar folder to its own .ics file.
        /// Returns the number of calendars exported, or -1 on failure.
        /// </summary>
        public static int CalendarsToIcs(IEnumerable<string> folderPaths, string outputFolder,
                                         Action<string> progress)
        {
            LastError = null;
            bool started = false;
            dynamic ol = null;
            int total = 0;

            try
            {
                ol = GetOutlook(out started);
                dynamic ns = ol.GetNamespace("MAPI");
                ns.Logon(null, null, false, false);
                Directory.CreateDirectory(outputFolder);

                foreach (string path in folderPaths)
                {
                    dynamic folder = FolderFromPath(ns, path);
                    if (folder == null) { if (progress != null) progress("Could not open " + path); continue; }

                    // Each calendar has its own try, so one failing export is reported through
                    // progress and the rest still run; only setup failures return -1.
                    try
                    {
                        // The folder's calendar exporter writes the .ics file.
                        dynamic exporter = folder.GetCalendarExporter();
                        // Full details, attachments and private items are included, and the
                        // date range and working-hours filtering are off, so the whole calendar
                        // is exported.
                        exporter.CalendarDetail = olFullDetails;
                        exporter.IncludeWholeCalendar = true;
                        exporter.IncludeAttachments = true;
                        exporter.IncludePrivateDetails = true;
                        exporter.RestrictToWorkingHours = false;

                        // Two paths that reduce to the same safe name write to the same file, and
                        // the later one overwrites the earlier.
                        string outFile = Path.Combine(outputFolder, SafeName(path) + ".ics");
                        exporter.SaveAsICal(outFile);
                        total++;
                        if (progress != null) progress(string.Format("{0} -> {1}", path, Path.GetFileName(outFile)));
                    }
                    catch (Exception ex)
                    {
                        if (progress != null) progress(string.Format("Could not export {0}: {1}", path, ex.Message));
                    }
                }
                return total;
            }
            catch (Exception ex) { LastError = ex; return -1; }
            finally { Release(ol, started); }
        }

        private static void Release(dynamic ol, bool started)
        {
            if (ol == null) return;
            // Quit is called only when this class started Outlook; errors here are swallowed so
            // cleanup never masks the run's result.
            try { if (started) ol.Quit(); } catch { }
            try { Marshal.ReleaseComObject(ol); } catch { }
            // Collecting and waiting for finalizers frees leftover runtime callable wrappers from
            // the dynamic calls, letting a started Outlook process exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>Reads a property that may not be there, without throwing.</summary>
        private static string Str(dynamic item, string prop)
        {
            // Late-bound reflection lets a missing or failing property yield an empty string
            // instead of aborting the whole export.
            try { object v = item.GetType().InvokeMember(prop,
                      System.Reflection.BindingFlags.GetProperty, null, item, null);
                  return v == null ? "" : v.ToString(); }
            catch { return ""; }
        }

        private static string DateStr(dynamic item, string prop)
        {
            try { object v = item.GetType().InvokeMember(prop,
                      System.Reflection.BindingFlags.GetProperty, null, item, null);
                  if (v is DateTime)
                  {
                      DateTime d = (DateTime)v;
                      // A year above 4000 is treated as "no date"; any real birthday prints as
                      // day/month/year with the invariant culture, so 5 March 1980 becomes
                      // "05/03/1980" whatever the PC's locale.
                      if (d.Year > 4000) return "";   // Outlook's "none set" sentinel
                      return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                  }
                  return ""; }
            catch { return ""; }
        }

        /// <summary>CSV-quotes a field, replacing line breaks that a note can carry.</summary>
        private static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Line breaks are flattened to spaces so every contact stays on exactly one CSV row; a
            // two-line note "a\r\nb" is written as "a b".
            string v = value.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // Semicolons are quoted too, so the field stays intact where a spreadsheet splits on
            // ';'; embedded quotes are doubled, turning say "x" into """x""".
            if (v.IndexOfAny(new char[] { ',', '"', ';' }) >= 0)
                return "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }

        private static string SafeName(string folderPath)
        {
            // Backslashes become dashes and invalid file-name characters become underscores; the
            // name is cut to 120 characters, so long paths can collide.
            string n = folderPath.TrimStart('\\').Replace('\\', '-');
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n.Length > 120 ? n.Substring(0, 120) : n;
        }
    }
}
