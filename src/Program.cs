/*
 * Starts the launcher as a single instance per user session, shows any exception that escapes the
 * window in a message box, and declares the file-download delegate type that Transport.FetchFile
 * is passed as.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace A3TOW
{
    internal delegate void Fetch(FileSpec spec, string temp, Action<long> progress, Func<bool> canceled);
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            using (var mutex = new Mutex(false, @"Local\A3TOWPublicLauncherV1"))
            {
                // The Local\ prefix limits the mutex to the current session. WaitOne(0) tests
                // ownership without waiting, so a second launch shows a notice and exits.
                if (!mutex.WaitOne(0)) { MessageBox.Show("A3 TOW Launcher is already running."); return; }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Window());
                }
                catch (Exception e) { MessageBox.Show(e.Message, "A3 TOW Launcher"); }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
