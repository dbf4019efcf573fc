/*
 * Builds the launcher window and runs one background pass at a time. Each pass fetches the signed
 * release manifest and parses it against the embedded RSA public key. It refuses to continue while
 * the installed game's executable is running, then hands the release to the installer with
 * progress and cancel callbacks. Begin starts a pass on the UI thread, Run does the work on the
 * worker thread, and Complete comes back to the UI thread to store the release and enable Play.
 * The stop flag is the only state the two threads share.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace A3TOW
{
    internal sealed class Window : Form
    {
        readonly Label status, detail;
        readonly ProgressBar bar;
        readonly Button install, play, cancel;
        readonly Installer engine;
        readonly BackgroundWorker worker;
        /// <summary>
        /// Set on the UI thread by Cancel or by closing the window, and read on the worker thread
        /// through the cancel callback given to Install. It is volatile so each read sees the
        /// latest write. Begin resets it to false for every pass.
        /// </summary>
        volatile bool stop;
        /// <summary>
        /// Holds the release from the last pass that finished without error. It is null while a
        /// pass runs or after a failure, and Play will not launch without it.
        /// </summary>
        SignedRelease ready;

        internal Window()
        {
            Text = "A3 TOW New World Launcher";
            ClientSize = new Size(740, 370);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(19, 19, 29);
            ForeColor = Color.FromArgb(228, 217, 191);
            Font = new Font("Segoe UI", 10);

            var title = new Label { Text = "A3 TOW", Font = new Font("Segoe UI", 32, FontStyle.Bold), ForeColor = Color.FromArgb(223, 184, 105), Location = new Point(30, 22), AutoSize = true };
            Controls.Add(title);
            Controls.Add(new Label { Text = "NEW WORLD   /   OFFICIAL LAUNCHER", Location = new Point(34, 85), AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold) });
            status = new Label { Text = "Check for game release", Location = new Point(34, 143), Size = new Size(672, 35), Font = new Font("Segoe UI", 16, FontStyle.Bold) };
            Controls.Add(status);
            detail = new Label { Text = "Secure full installation, updates and repair.", Location = new Point(36, 189), Size = new Size(662, 53), ForeColor = Color.Silver };
            Controls.Add(detail);
            bar = new ProgressBar { Location = new Point(36, 246), Size = new Size(668, 20) };
            Controls.Add(bar);
            install = MakeButton("INSTALL / UPDATE", 36, 285, 195);
            play = MakeButton("PLAY", 246, 285, 145);
            cancel = MakeButton("CANCEL", 406, 285, 130);
            var website = MakeButton("WEBSITE", 551, 285, 153);
            play.Enabled = false;
            cancel.Enabled = false;

            // The installer works under the user's local application data folder and is given the
            // same XML-form RSA key that Run passes to SignedRelease.Parse.
            engine = new Installer(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "A3 TOW New World", "LauncherData"), Trust.PublicKey);
            // ReportProgress throws InvalidOperationException unless WorkerReportsProgress is
            // true.
            worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += Run;
            // Runs on the UI thread. The percentage is clamped because ProgressBar.Value throws
            // outside its default 0–100 range: 130 becomes 100 and -5 becomes 0.
            worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs e) { bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); detail.Text = (string)e.UserState; };
            worker.RunWorkerCompleted += Complete;
            install.Click += delegate { Begin(); };
            cancel.Click += delegate { stop = true; status.Text = "Canceling safely..."; };
            play.Click += delegate { Play(); };
            website.Click += delegate { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://game-site.example/") { UseShellExecute = true }); };
            // The first release check starts by itself once the window is shown.
            Shown += delegate { Begin(); };
            // Closing is refused while a pass runs; the close only sets stop. The user must close
            // again after Complete has run, because Complete does not close the window.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (worker.IsBusy) { stop = true; e.Cancel = true; status.Text = "Canceling safely..."; } };
        }

        Button MakeButton(string text, int x, int y, int width)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 46), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(237, 210, 150), BackColor = Color.FromArgb(38, 38, 49) };
            b.FlatAppearance.BorderColor = Color.FromArgb(132, 106, 57);
            Controls.Add(b);
            return b;
        }

        void Begin()
        {
            // RunWorkerAsync throws InvalidOperationException on a busy worker, so a second click
            // or the Shown event during a pass does nothing.
            if (worker.IsBusy) return;
            stop = false;
            // Clearing ready keeps Play from launching a release from an earlier pass while this
            // one is running.
            ready = null;
            play.Enabled = false;
            install.Enabled = false;
            cancel.Enabled = true;
            bar.Value = 0;
            status.Text = "Checking official release...";
            worker.RunWorkerAsync();
        }

        void Run(object sender, DoWorkEventArgs e)
        {
            // Any exception from fetching or parsing ends the pass, and Complete receives it as
            // e.Error.
            var signed = SignedRelease.Parse(Transport.FetchManifest(), Trust.PublicKey);
            // For an unpublished release nothing is installed; Complete shows the manifest's
            // message instead.
            if (!signed.Data.available) { e.Result = signed; return; }

            var current = engine.Active();
            if (current != null)
            {
                // The running-game check is done only when an installation is already active. It
                // matches processes by the entry file's name without extension, so a target ending
                // in Game.exe finds every process named Game.
                string target = engine.Entry(current.Data);
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
                {
                    using (process)
                    {
                        // A process whose main module path equals the target aborts the pass with
                        // an IOException. If that path cannot be read (Win32Exception), the
                        // process is treated as possibly the game and the pass also aborts.
                        try { if (string.Equals(process.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Close the installed game before updating."); }
                        catch (System.ComponentModel.Win32Exception) { throw new IOException("Close the game before updating."); }
                    }
                }
            }
            // Progress text and percentage travel to the UI thread through ReportProgress. The
            // cancel callback polls stop between steps, so cancelling takes effect only when
            // Install next checks it.
            engine.Install(signed, Transport.FetchFile, delegate(string s, int n) { worker.ReportProgress(n, s); }, delegate { return stop; });
            e.Result = signed;
        }

        void Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            install.Enabled = true;
            cancel.Enabled = false;
            if (e.Error != null)
            {
                // Only an OperationCanceledException counts as a user cancel; every other
                // exception is reported as a stopped download or verification.
                status.Text = e.Error is OperationCanceledException ? "Canceled" : "Download / verification stopped";
                detail.Text = e.Error.Message;
                bar.Value = 0;
                return;
            }
            // A release is stored even when it is unpublished; the check below keeps Play disabled
            // in that case.
            ready = (SignedRelease)e.Result;
            if (!ready.Data.available)
            {
                status.Text = "Game release not published yet";
                detail.Text = string.IsNullOrWhiteSpace(ready.Data.message) ? "Check the official website for the next release." : ready.Data.message;
                bar.Value = 0;
                return;
            }
            status.Text = "Game ready";
            bar.Value = 100;
            play.Enabled = true;
        }

        void Play()
        {
            try
            {
                // Play does nothing before a successful pass or while a new pass is running.
                if (ready == null || !ready.Data.available || worker.IsBusy) return;
                string target = engine.Entry(ready.Data);
                // Looks up the manifest's file record for the entry path, ignoring case, so the
                // executable on disk can be checked against it right before launch.
                FileSpec entry = ready.Data.files.Find(delegate(FileSpec f) { return string.Equals(f.path, ready.Data.entry, StringComparison.OrdinalIgnoreCase); });
                // If the entry has no file record or fails the match, the launch is stopped, and
                // the catch below shows the message asking for a repair.
                Trust.Require(entry != null && Trust.Matches(target, entry), "Game executable failed verification. Use repair.");
                // With UseShellExecute false, the verified file itself is started, with its own
                // folder as the working directory.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false });
                status.Text = "Game launched";
            }
            catch (Exception exception) { status.Text = "Launch stopped"; detail.Text = exception.Message; }
        }
    }
}
