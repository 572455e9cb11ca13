/*
 * Tests drive the setup window end to end by running SetupForm.Main on its own STA thread and
 * reading or setting its private controls by reflection. Run starts the program and uses a Windows
 * Forms timer on that thread to find the window and post the test's action to it. The timer then
 * records and accepts each modal window until the setup window closes, and the recorded titles and
 * the form are returned for assertions. Each test gets a fresh temporary folder that is deleted
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QATesterSetup.Tests {
    // Mono crashes when two test classes drive Windows Forms at once, so all UI tests share one
    // collection. Both shortcut boxes are unticked before Install: shortcuts need the Windows shell.
    [Collection("UI")]
    public class SetupFormTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "qasetup-" + Guid.NewGuid().ToString("N"));

        public SetupFormTests() {
            Directory.CreateDirectory(dir);
        }

        public void Dispose() {
            // The recursive delete also removes whatever an install wrote below the folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// If the name matches no private instance field, GetField returns null and the GetValue
        /// call throws, so a misspelt control name fails loudly.
        /// </summary>
        private static T Get<T>(SetupForm form, string field) {
            return (T)typeof(SetupForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Install(SetupForm form, string path, bool launch) {
            Get<TextBox>(form, "txtPath").Text = path;
            Get<CheckBox>(form, "chkDesktop").Checked = false;
            Get<CheckBox>(form, "chkStartMenu").Checked = false;
            Get<CheckBox>(form, "chkLaunch").Checked = launch;
            // drive always runs on the window's thread, so the Install click handler runs there
            // synchronously.
            Get<Button>(form, "btnInstall").PerformClick();
        }

        // Starts the program through SetupForm.Main on an STA thread and hands its window to
        // `drive`. Every modal window that opens (a message box, the folder dialog) has its title
        // recorded and is accepted. With closeAfter at 0 or more, the window is closed once that
        // many modal windows have been seen and none has been open for half a second; otherwise
        // it must close itself.
        private static List<string> Run(Action<SetupForm> drive, int closeAfter, out SetupForm form) {
            List<string> titles = new List<string>();
            SetupForm setup = null;
            Thread thread = new Thread(() => {
                // A Forms timer ticks on the thread whose message loop runs, including the loops
                // of modal dialogs opened on that thread. That is how it can see and accept them.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 100;
                int ticks = 0;
                timer.Tick += (s, e) => {
                    if (setup == null) {
                        // BeginInvoke queues drive on the window's message loop with the form as
                        // its argument, so the tick handler returns before drive runs.
                        setup = Application.OpenForms.OfType<SetupForm>().FirstOrDefault();
                        if (setup != null) setup.BeginInvoke(drive, setup);
                        return;
                    }
                    // Any other open form counts as the modal window. The titles asserted below
                    // show that message boxes appear in OpenForms here.
                    Form modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != setup);
                    if (modal != null) {
                        titles.Add(modal.Text);
                        if (modal.AcceptButton != null) modal.AcceptButton.PerformClick(); else modal.Close();
                    } else if (closeAfter >= 0 && titles.Count >= closeAfter && ++ticks >= 5) {
                        setup.Close();
                    }
                };
                timer.Start();
                // Main returns only after the setup window has closed.
                SetupForm.Main();
                timer.Dispose();
            });
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The 60-second limit turns a window that never closes into a test failure instead of
            // a hang.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the setup window did not close");
            form = setup;
            return titles;
        }

        [Fact]
        public void StartShowsTheWindowReadyToInstall() {
            SetupForm form;
            // closeAfter 0 means no dialog is expected, so the window closes after half a second
            // of idling.
            Run(f => { }, 0, out form);
            Assert.Contains("Setup Wizard", form.Text);
            string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QA Tester Global");
            Assert.Equal(expected, Get<TextBox>(form, "txtPath").Text);
            Assert.True(Get<CheckBox>(form, "chkDesktop").Checked && Get<CheckBox>(form, "chkStartMenu").Checked && Get<CheckBox>(form, "chkLaunch").Checked);
            Assert.StartsWith("Ready to install.", Get<Label>(form, "lblStatus").Text);
        }

        [Fact]
        public void CancelClosesTheWindow() {
            SetupForm form;
            // With -1 only the Cancel click can close the window. If it did not, Join would time
            // out.
            List<string> titles = Run(f => Get<Button>(f, "btnCancel").PerformClick(), -1, out form);
            Assert.Empty(titles);
        }

        [Fact]
        public void BlankFolderDoesNothing() {
            // The directory is snapshotted so the test can show that a whitespace path created
            // nothing relative to it.
            string[] before = Directory.GetFileSystemEntries(Environment.CurrentDirectory);
            SetupForm form;
            List<string> titles = Run(f => Install(f, "   ", false), 0, out form);
            Assert.Empty(titles);
            Assert.True(Get<Button>(form, "btnInstall").Enabled);
            Assert.Equal(0, Get<ProgressBar>(form, "progressBar").Value);
            Assert.Equal(before, Directory.GetFileSystemEntries(Environment.CurrentDirectory));
        }

        [Fact]
        public void BrowseOpensAtTypedFolderAndAppendsProductFolder() {
            SetupForm form;
            List<string> titles = Run(f => {
                Get<TextBox>(f, "txtPath").Text = dir;
                Get<Button>(f, "btnBrowse").PerformClick();
            }, 1, out form);
            Assert.Single(titles);
            Assert.Equal(Path.Combine(dir, "QA Tester Global"), Get<TextBox>(form, "txtPath").Text);
        }

        [Fact]
        public void FolderThatCannotBeMadeShowsErrorAndEnablesInstall() {
            string file = Path.Combine(dir, "file");
            File.WriteAllText(file, "");
            SetupForm form;
            // The parent path is a file, so the subfolder cannot be created and an error box
            // follows.
            List<string> titles = Run(f => Install(f, Path.Combine(file, "sub"), false), 1, out form);
            Assert.Equal(new[] { "Setup Error" }, titles);
            Assert.True(Get<Button>(form, "btnInstall").Enabled);
        }

        [Fact]
        public void InstallWithoutLaunchExtractsPayloadAndShowsSuccess() {
            string target = Path.Combine(dir, "app");
            SetupForm form;
            // The window closes itself after the success message box is accepted.
            List<string> titles = Run(f => Install(f, target, false), -1, out form);
            Assert.Equal(new[] { "Installation Complete" }, titles);
            Assert.True(File.Exists(Path.Combine(target, "QA Tester Global.exe")));
            Assert.Equal(100, Get<ProgressBar>(form, "progressBar").Value);
            Assert.Equal("Installation complete!", Get<Label>(form, "lblStatus").Text);
        }

        /// <summary>
        /// These bind to the C library by name, so this test needs a platform that provides libc.
        /// </summary>
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int target);
        [DllImport("libc")] private static extern int open(string path, int flags, int mode);
        [DllImport("libc")] private static extern int close(int fd);

        [Fact]
        public void InstallWithLaunchStartsTheInstalledProgram() {
            string target = Path.Combine(dir, "app"), output = Path.Combine(dir, "stdout.txt");
            // The installed stand-in prints to the standard output that it inherits: point it at a
            // file (O_WRONLY | O_CREAT | O_TRUNC, mode 0644) while the setup runs.
            int saved = dup(1), fd = open(output, 577, 420);
            // From here, descriptor 1 is the file, and processes started during the setup inherit
            // it.
            dup2(fd, 1);
            List<string> titles;
            try {
                SetupForm form;
                titles = Run(f => Install(f, target, true), -1, out form);
            } finally {
                // Standard output is restored before any assertion, even if Run throws.
                dup2(saved, 1);
                close(fd);
                close(saved);
            }
            // Launching shows no message box at all, and the window closes itself.
            Assert.Empty(titles);
            Assert.True(File.Exists(Path.Combine(target, "QA Tester Global.exe")));
            // The printed directory shows that the program was started with the install folder as
            // its working directory.
            string line = "QA Tester Global stand-in started in " + target;
            // The launched program runs on its own and may write after the setup has closed, so
            // the file is polled for up to 100 × 100 ms = 10 seconds.
            for (int i = 0; i < 100 && !File.ReadAllText(output).Contains(line); i++) Thread.Sleep(100);
            Assert.Contains(line, File.ReadAllText(output));
        }
    }
}
