/*
 * Runs a windowed launcher, one per install folder, that checks and repairs the client files
 * through UpdateCore and then starts the client executable. Main derives a mutex name from the
 * install folder so that only one launcher per folder runs. When the form is shown, Check runs
 * UpdateCore.Update on a worker thread. Report carries progress back to the UI, and Running tells
 * the updater whether the client is open. The busy flag stops checks from overlapping. Play is
 * enabled only after a check succeeds and no unfinished transaction is left.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public class LauncherWindow : Form
{
    [STAThread] public static void Main()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string id;
        // The path is upper-cased before hashing so that any casing of the same folder gives one
        // name. The first 24 hex characters, which are 12 digest bytes, keep the name short.
        using (SHA256 sha = SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-", "").Substring(0, 24);
        bool created;
        // When created is false, another launcher from this folder already holds the mutex. The
        // using block keeps it owned until Application.Run returns.
        using (Mutex mutex = new Mutex(true, @"Local\EmperorLauncher-" + id, out created))
        {
            if (!created) { MessageBox.Show("Le launcher Emperor est déjà ouvert."); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherWindow());
        }
    }

    private readonly string root;
    private Label status;
    private ProgressBar progress;
    private Button play;
    private Button check;
    private bool busy;
    private bool verified;

    public LauncherWindow()
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        status = new Label();
        progress = new ProgressBar();
        play = new Button();
        check = new Button();
        Text = "Emperor — Launcher";
        ClientSize = new Size(590, 300);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(30, 27, 22);
        ForeColor = Color.FromArgb(245, 233, 204);
        Font = new Font("Segoe UI", 10);

        Label title = new Label { Text = "EMPEROR", Font = new Font("Georgia", 28, FontStyle.Bold), ForeColor = Color.FromArgb(225, 179, 75), Location = new Point(25, 25), AutoSize = true };
        Controls.Add(title);
        Label sub = new Label { Text = "Dofus Retro • Bêta", Location = new Point(28, 80), AutoSize = true };
        Controls.Add(sub);

        status.SetBounds(28, 120, 535, 55); status.Text = "Prêt à vérifier les mises à jour."; Controls.Add(status);
        progress.SetBounds(28, 181, 535, 12); Controls.Add(progress);
        check.SetBounds(28, 221, 250, 45); check.Text = "Vérifier / Réparer"; check.Click += delegate { Check(true); }; Style(check); Controls.Add(check);
        play.SetBounds(302, 221, 260, 45); play.Text = "JOUER"; play.Enabled = false; play.Click += delegate { Play(); }; Style(play); Controls.Add(play);
        Shown += delegate { Check(); };
    }

    private void Style(Button b)
    {
        b.BackColor = Color.FromArgb(172, 128, 42);
        b.ForeColor = Color.White;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
    }

    /// <summary>
    /// Counts a process only if its main module path is this folder's executable, so a client
    /// started from another folder is ignored. A process whose module cannot be read is skipped,
    /// and every Process handle is disposed.
    /// </summary>
    private bool Running()
    {
        foreach (Process p in Process.GetProcessesByName("Emperor"))
        {
            try { if (string.Equals(p.MainModule.FileName, Path.Combine(root, "Emperor.exe"), StringComparison.OrdinalIgnoreCase)) return true; }
            catch { }
            finally { p.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// This is called from the worker thread, so the update goes through BeginInvoke. The value is
    /// clamped to 0–100 because ProgressBar.Value throws outside its range.
    /// </summary>
    private void Report(string text, int percent)
    {
        if (IsDisposed) return;
        BeginInvoke(new Action(delegate { status.Text = text; progress.Value = Math.Max(0, Math.Min(100, percent)); }));
    }

    /// <summary>
    /// The repair button passes full as true, which makes UpdateVerified skip its cache and hash
    /// every file. Code after the await resumes on the UI thread, so controls are set directly.
    /// </summary>
    private async void Check(bool full = false)
    {
        if (busy) return;
        busy = true; verified = false; play.Enabled = false; check.Enabled = false;
        try
        {
            string final = await Task.Run(delegate { return UpdateCore.Update(root, SigningKey.Public, Report, Running, full); });
            status.Text = final; progress.Value = 100; verified = true;
        }
        catch (Exception ex)
        {
            status.Text = "Vérification non terminée : " + ex.Message;
            string log = Path.Combine(root, ".emperor-update", "launcher.log");
            // Logging failures are swallowed so that they cannot replace the message already
            // shown.
            try { File.AppendAllText(log, DateTime.UtcNow.ToString("u") + " " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine); } catch { }
            progress.Value = 0;
        }
        finally
        {
            busy = false; check.Enabled = true;
            // A transaction folder with a journal but no committed file means Apply stopped midway
            // and Recover has not yet rolled it back. If the folder cannot be listed, recovery is
            // assumed, which keeps Play disabled.
            bool recovery = false; string updateRoot = Path.Combine(root, ".emperor-update");
            try { if (Directory.Exists(updateRoot)) foreach (string d in Directory.GetDirectories(updateRoot, "transaction-*")) if (File.Exists(Path.Combine(d, "journal.json")) && !File.Exists(Path.Combine(d, "committed"))) recovery = true; }
            catch { recovery = true; }
            play.Enabled = verified && !recovery && File.Exists(Path.Combine(root, "Emperor.exe"));
            if (recovery) status.Text = "Une mise à jour interrompue doit être restaurée. Ferme le jeu puis relance la vérification.";
        }
    }

    private void Play()
    {
        try
        {
            // This is checked again at click time because the client may have been started after
            // the check. Close ends Application.Run, which releases the mutex in Main.
            if (Running()) { status.Text = "Emperor est déjà ouvert."; return; }
            Process.Start(new ProcessStartInfo(Path.Combine(root, "Emperor.exe")) { WorkingDirectory = root });
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible de lancer Emperor : " + ex.Message, "Emperor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
