/*
 * Shows a fixed-size setup window where the user picks an install folder and shortcut options,
 * then unpacks a zip archive embedded in the executable as the resource payload.zip into that
 * folder. Clicking Install locks the inputs and hands the folder path to a background thread. That
 * thread extracts each entry, writes shortcuts through the WScript.Shell COM object, and reports
 * progress through UpdateProgress, which marshals onto the UI thread. On success it either starts
 * the installed executable or shows a message, then closes the form; on failure it unlocks the
 * inputs for another attempt.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace QATesterSetup {
    public class SetupForm : Form {
        /// <summary>
        /// These controls are fields because the click handlers and the worker thread read or
        /// change them after construction; purely decorative labels and the header panel stay local
        /// to the constructor.
        /// </summary>
        private TextBox txtPath;
        private CheckBox chkDesktop;
        private CheckBox chkStartMenu;
        private CheckBox chkLaunch;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Button btnInstall;
        private Button btnCancel;
        private Button btnBrowse;

        /// <summary>
        /// Builds the whole layout with absolute pixel positions inside the 560x430 window, so
        /// moving one control usually means shifting its neighbours by hand.
        /// </summary>
        public SetupForm() {
            this.Text = "QA Tester Global v2.0 — Official Alvavel.com Setup Wizard";
            this.Size = new Size(560, 430);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Takes the icon embedded in this setup executable; the empty catch keeps the default
            // form icon if extraction fails.
            try {
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch { }

            // Banner Header
            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 82;
            headerPanel.BackColor = Color.FromArgb(37, 99, 235);
            this.Controls.Add(headerPanel);

            Label titleLabel = new Label();
            titleLabel.Text = "Install QA Tester Global (by Alvavel.com)";
            titleLabel.ForeColor = Color.White;
            titleLabel.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            titleLabel.Location = new Point(22, 16);
            titleLabel.AutoSize = true;
            headerPanel.Controls.Add(titleLabel);

            Label subLabel = new Label();
            subLabel.Text = "Official Software of Alvavel.com • Website QA, Link Checker & Google SEO Auditor";
            subLabel.ForeColor = Color.FromArgb(219, 234, 254);
            subLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            subLabel.Location = new Point(24, 46);
            subLabel.AutoSize = true;
            headerPanel.Controls.Add(subLabel);

            // Content Configuration
            Label lblDir = new Label();
            lblDir.Text = "Installation Folder:";
            lblDir.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblDir.ForeColor = Color.FromArgb(15, 23, 42);
            lblDir.Location = new Point(24, 102);
            lblDir.AutoSize = true;
            this.Controls.Add(lblDir);

            // The default target is a per-user folder under LocalApplicationData\Programs.
            string defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QA Tester Global");
            txtPath = new TextBox();
            txtPath.Text = defaultDir;
            txtPath.Location = new Point(24, 126);
            txtPath.Size = new Size(405, 27);
            this.Controls.Add(txtPath);

            btnBrowse = new Button();
            btnBrowse.Text = "Browse...";
            btnBrowse.Location = new Point(438, 124);
            btnBrowse.Size = new Size(86, 28);
            btnBrowse.BackColor = Color.White;
            btnBrowse.FlatStyle = FlatStyle.System;
            btnBrowse.Click += (s, e) => {
                using (FolderBrowserDialog folderDialog = new FolderBrowserDialog()) {
                    folderDialog.SelectedPath = txtPath.Text;
                    if (folderDialog.ShowDialog() == DialogResult.OK) {
                        // The chosen folder gets a product subfolder appended, so picking D:\Apps
                        // gives D:\Apps\QA Tester Global rather than unpacking straight into
                        // D:\Apps.
                        txtPath.Text = Path.Combine(folderDialog.SelectedPath, "QA Tester Global");
                    }
                }
            };
            this.Controls.Add(btnBrowse);

            // Checkboxes
            chkDesktop = new CheckBox();
            chkDesktop.Text = "Create a Desktop shortcut (QA Tester Global)";
            chkDesktop.Checked = true;
            chkDesktop.Location = new Point(24, 170);
            chkDesktop.AutoSize = true;
            this.Controls.Add(chkDesktop);

            chkStartMenu = new CheckBox();
            chkStartMenu.Text = "Create a Start Menu shortcut";
            chkStartMenu.Checked = true;
            chkStartMenu.Location = new Point(24, 198);
            chkStartMenu.AutoSize = true;
            this.Controls.Add(chkStartMenu);

            chkLaunch = new CheckBox();
            chkLaunch.Text = "Launch QA Tester Global immediately after installation";
            chkLaunch.Checked = true;
            chkLaunch.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            chkLaunch.Location = new Point(24, 226);
            chkLaunch.AutoSize = true;
            this.Controls.Add(chkLaunch);

            // Status and Actions
            lblStatus = new Label();
            lblStatus.Text = "Ready to install. No Python or extra software required.";
            lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblStatus.Location = new Point(24, 268);
            lblStatus.Size = new Size(500, 22);
            this.Controls.Add(lblStatus);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(24, 294);
            progressBar.Size = new Size(500, 22);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            this.Controls.Add(progressBar);

            btnInstall = new Button();
            btnInstall.Text = "Install Now";
            btnInstall.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnInstall.BackColor = Color.FromArgb(22, 163, 74);
            btnInstall.ForeColor = Color.White;
            btnInstall.FlatStyle = FlatStyle.Flat;
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.Location = new Point(304, 336);
            btnInstall.Size = new Size(125, 38);
            btnInstall.Cursor = Cursors.Hand;
            btnInstall.Click += OnInstallClick;
            this.Controls.Add(btnInstall);

            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(438, 336);
            btnCancel.Size = new Size(86, 38);
            btnCancel.BackColor = Color.White;
            btnCancel.Click += (s, e) => this.Close();
            this.Controls.Add(btnCancel);
        }

        private void OnInstallClick(object sender, EventArgs e) {
            // A blank or whitespace-only path makes the click do nothing, leaving every control
            // enabled.
            string targetDir = txtPath.Text.Trim();
            if (string.IsNullOrEmpty(targetDir)) return;

            // Inputs are locked before the thread starts so a second click cannot launch a second
            // extraction into the same folder.
            btnInstall.Enabled = false;
            btnBrowse.Enabled = false;
            txtPath.ReadOnly = true;

            Thread installThread = new Thread(() => {
                RunInstallation(targetDir);
            });
            // As a background thread it does not keep the process alive once the form closes.
            installThread.IsBackground = true;
            installThread.Start();
        }

        /// <summary>
        /// From the worker thread, Invoke blocks until the UI thread has run this same method again
        /// with the same arguments.
        /// </summary>
        private void UpdateProgress(int pct, string msg) {
            if (this.InvokeRequired) {
                this.Invoke((Action)(() => UpdateProgress(pct, msg)));
            } else {
                // Clamped because ProgressBar.Value throws when set outside Minimum..Maximum.
                progressBar.Value = Math.Max(0, Math.Min(100, pct));
                lblStatus.Text = msg;
            }
        }

        /// <summary>
        /// Uses late binding through dynamic on the WScript.Shell COM object; any failure is
        /// swallowed, so a missing shortcut never aborts the installation.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetExe, string workDir, string iconPath) {
            try {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(t);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetExe;
                shortcut.WorkingDirectory = workDir;
                if (File.Exists(iconPath)) {
                    shortcut.IconLocation = iconPath;
                } else {
                    // The ",0" suffix selects the first icon resource inside the target
                    // executable.
                    shortcut.IconLocation = targetExe + ",0";
                }
                shortcut.Description = "QA Tester Global — Automated Website & SEO Inspector";
                shortcut.Save();
            } catch { }
        }

        private void RunInstallation(string targetDir) {
            try {
                UpdateProgress(5, "Preparing target folder...");
                if (!Directory.Exists(targetDir)) {
                    Directory.CreateDirectory(targetDir);
                }

                // The name must match the manifest resource name exactly; a null stream is turned
                // into an exception and handled by the catch below.
                Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
                if (resourceStream == null) {
                    throw new Exception("Embedded application payload not found.");
                }

                using (ZipArchive archive = new ZipArchive(resourceStream, ZipArchiveMode.Read)) {
                    // Max(1, ...) keeps the percentage division from dividing by zero; with an
                    // empty archive the loop never runs anyway.
                    int totalEntries = Math.Max(1, archive.Entries.Count);
                    int extracted = 0;

                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        extracted++;
                        string destinationPath = Path.Combine(targetDir, entry.FullName);
                        string dirName = Path.GetDirectoryName(destinationPath);
                        // Parent folders are created first because ExtractToFile does not create
                        // missing directories.
                        if (!string.IsNullOrEmpty(dirName) && !Directory.Exists(dirName)) {
                            Directory.CreateDirectory(dirName);
                        }
                        
                        // Entries with an empty Name are folder entries whose FullName ends in a
                        // slash, so only their directory is created above.
                        if (!string.IsNullOrEmpty(entry.Name)) {
                            // Passing true overwrites files left by an earlier install.
                            entry.ExtractToFile(destinationPath, true);
                        }

                        // Progress is posted every 15th entry and on the last one, mapping the
                        // extraction onto 10..90 percent; with 90 entries, entry 45 gives 10 +
                        // 45*80/90 = 50 and entry 90 gives 90.
                        if (extracted % 15 == 0 || extracted == totalEntries) {
                            int pct = 10 + (int)((extracted * 80.0) / totalEntries);
                            UpdateProgress(pct, "Installing files... (" + extracted + " / " + totalEntries + ")");
                        }
                    }
                }

                // The shortcuts point at this fixed file name without checking it exists; only the
                // launch step below checks.
                string mainExe = Path.Combine(targetDir, "QA Tester Global.exe");
                // The icon is looked for under _internal\assets first, then assets; the second
                // path is not checked here, since CreateShortcut falls back to the executable's
                // own icon.
                string targetIcon = Path.Combine(targetDir, "_internal", "assets", "app_icon.ico");
                if (!File.Exists(targetIcon)) {
                    targetIcon = Path.Combine(targetDir, "assets", "app_icon.ico");
                }

                UpdateProgress(92, "Creating shortcuts...");
                if (chkDesktop.Checked) {
                    string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string deskShortcut = Path.Combine(desktopDir, "QA Tester Global.lnk");
                    CreateShortcut(deskShortcut, mainExe, targetDir, targetIcon);
                }

                if (chkStartMenu.Checked) {
                    // The Start Menu subfolder sits in the current user's Programs folder and is
                    // created if missing.
                    string smDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QA Tester Global");
                    if (!Directory.Exists(smDir)) {
                        Directory.CreateDirectory(smDir);
                    }
                    string smShortcut = Path.Combine(smDir, "QA Tester Global.lnk");
                    CreateShortcut(smShortcut, mainExe, targetDir, targetIcon);
                }

                UpdateProgress(100, "Installation complete!");

                // Launch, message and Close run on the UI thread; the worker waits here until they
                // finish.
                this.Invoke((Action)(() => {
                    // An unchecked launch box and a missing executable both lead to the success
                    // message instead of a launch.
                    if (chkLaunch.Checked && File.Exists(mainExe)) {
                        ProcessStartInfo psi = new ProcessStartInfo(mainExe);
                        psi.WorkingDirectory = targetDir;
                        Process.Start(psi);
                    } else {
                        MessageBox.Show("QA Tester Global has been installed successfully!", "Installation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    this.Close();
                }));

            } catch (Exception ex) {
                // Any failure from folder creation, a missing payload or extraction ends up here.
                // Install, Browse and the path are unlocked so the user can try again.
                try {
                    this.Invoke((Action)(() => {
                        btnInstall.Enabled = true;
                        btnBrowse.Enabled = true;
                        txtPath.ReadOnly = false;
                        MessageBox.Show("Installation error: " + ex.Message, "Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                } catch (InvalidOperationException) {
                    // Cancel has closed the window while the worker ran, so its Invoke failed and
                    // there is no window left to report to. ObjectDisposedException is one of these.
                }
            }
        }

        /// <summary>
        /// WinForms and the COM-based folder dialog require the main thread to be a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
