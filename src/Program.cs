/*
 * Shows a small fixed window and, once it is on screen, runs the update on a background thread.
 * Updater.Update reports status text and percentages, which are passed back to the UI thread with
 * BeginInvoke. The game certificate is then installed, a warning appears if old releases remain,
 * and the game executable starts from its own folder. Any exception skips the launch and is shown
 * as an error, and the window closes either way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The launcher window: once shown, it updates the game on a background thread, installs the game
/// certificate and starts the game, then closes. Any error is shown and the game is not started.
/// </summary>
internal sealed class LauncherForm : Form
{
    private readonly Label statusLabel = new Label { Dock = DockStyle.Top, Height = 30 };
    private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top };

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new LauncherForm());
    }

    public LauncherForm()
    {
        Text = "Femur Launcher";
        ClientSize = new Size(400, 60);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(progressBar);
        Controls.Add(statusLabel);
        // Starting the worker from Shown means the window handle exists, so BeginInvoke and Invoke
        // in Run have a target. As a background thread it does not keep the process alive.
        Shown += delegate { new Thread(Run) { IsBackground = true }.Start(); };
    }

    private void Run()
    {
        try
        {
            Release release = Updater.Update(
                delegate(string text) { BeginInvoke((Action)delegate { statusLabel.Text = text; }); },
                delegate(int pct) { BeginInvoke((Action)delegate { progressBar.Value = pct; }); });
            Updater.InstallGameCertificate();
            if (release.CleanupPending)
                Show("Old game versions could not all be removed.", MessageBoxIcon.Warning);
            string game = Updater.GamePath(release);
            Process.Start(new ProcessStartInfo(game) { WorkingDirectory = Path.GetDirectoryName(game), UseShellExecute = false });
        }
        catch (Exception e)
        {
            Show(e.Message, MessageBoxIcon.Error);
        }
        BeginInvoke((Action)Close);
    }

    private void Show(string message, MessageBoxIcon icon)
    {
        // Invoke blocks the worker until the box is dismissed, so the Close queued at the end of
        // Run cannot run while a message is still open.
        Invoke((Action)delegate { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, icon); });
    }
}
