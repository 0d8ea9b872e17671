/*
 * Starts the WinForms app once per session. A named mutex in the Local namespace is held for the
 * whole Application.Run, so a second launch shows a notice and exits. Unhandled exceptions, on the
 * UI thread or elsewhere, are shown in an error box.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace OfficeMigrationAssistant {
    internal static class Program {
        const string MutexName = "Local\\OfficeMigrationAssistant.SingleInstance";

        [STAThread]
        static void Main() {
            bool createdNew;
            using (Mutex mutex = new Mutex(true, MutexName, out createdNew)) {
                if (!createdNew) {
                    MessageBox.Show("Office Migrator is already running.", "Office Migrator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { ShowCrash(e.Exception); };
                // ExceptionObject need not be an Exception. The cast then yields null, and
                // ShowCrash shows Unknown error.
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { ShowCrash(e.ExceptionObject as Exception); };
                Application.Run(new MainForm());
            }
        }

        static void ShowCrash(Exception ex) {
            MessageBox.Show("Something went wrong:\r\n\r\n" + (ex == null ? "Unknown error" : ex.ToString()), "Office Migrator", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
