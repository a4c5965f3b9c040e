using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App;
using ClientSupport;
using DUC40;
using DUC40.Forms;
using Microsoft.Win32;
using Xunit;

namespace DUC.Tests
{
    public class PreferencesFormTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static T Find<T>(Form form, string name) where T : Control
        {
            // Nested controls are searched too; an unknown name throws here and fails the test.
            return (T)form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void OptionsAreSavedAndShownAgain()
        {
            // The scope is set before the current values are read, so the values restored at the
            // end belong to the same scope.
            RegistrySettings.SetScope(SettingsType.Application);
            bool alternative = RegistrySettings.GetUseAlternativeRemoteIPDetect(), remote = RegistrySettings.GetDetectIpRemotely();
            int level = RegistrySettings.GetLoggingLevel();
            // These start opposite to what the form sets below, so each assertion proves the form
            // changed a stored value.
            RegistrySettings.SetUseAlternativeRemoteIPDetect(false);
            RegistrySettings.SetDetectIpRemotely(true);
            RegistrySettings.SetLoggingLevel(0);
            using (PreferencesForm prefs = new PreferencesForm())
            {
                prefs.Show();
                Find<CheckBox>(prefs, "cbUseAlternativeIpDetect").Checked = true;
                Find<RadioButton>(prefs, "rbDetectLocally").Checked = true;
                Find<CheckBox>(prefs, "cbEnableLogging").Checked = true;
                Find<ComboBox>(prefs, "cbLogLevel").SelectedIndex = 2;
                // Closing the form must be what stores the options, since the registry is read
                // straight after.
                prefs.Close();
            }
            // The stored level is one above the combo index: index 2 is saved as 3.
            Assert.Equal(3, RegistrySettings.GetLoggingLevel());
            // This form is never shown, so its constructor must already load the stored options.
            using (PreferencesForm prefs = new PreferencesForm())
            {
                Assert.True(Find<CheckBox>(prefs, "cbUseAlternativeIpDetect").Checked);
                Assert.True(Find<RadioButton>(prefs, "rbDetectLocally").Checked);
                Assert.True(Find<CheckBox>(prefs, "cbEnableLogging").Checked);
                Assert.Equal(2, Find<ComboBox>(prefs, "cbLogLevel").SelectedIndex);
            }
            // Logging was switched on through the form, so the logger is turned off before the
            // saved values go back.
            Logger.SetLevel(LogLevel.None);
            RegistrySettings.SetLoggingLevel(level);
            RegistrySettings.SetDetectIpRemotely(remote);
            RegistrySettings.SetUseAlternativeRemoteIPDetect(alternative);
        }

        [Fact]
        public void StartAtLogonWritesAndRemovesTheRunValue()
        {
            // Windows always has this key; Mono's registry starts empty.
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            using (PreferencesForm prefs = new PreferencesForm())
            {
                CheckBox autoStart = Find<CheckBox>(prefs, "cbAppAutoStart");
                autoStart.Checked = true;
                // The Run value is written as soon as the box is checked, with the form still
                // open.
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.EndsWith("TalroVex.exe\" /minimize", (string)run.GetValue("TalroVexDUCv1"));
                autoStart.Checked = false;
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Null(run.GetValue("TalroVexDUCv1"));
            }
        }
    }

    public class PasswordVerifyFormTests
    {
        static DialogResult Verify(string password)
        {
            using (PasswordVerifyForm form = new PasswordVerifyForm())
            {
                form.Show();
                form.Controls.Find("_txtPassword", true)[0].Text = password;
                ((Button)form.Controls.Find("_btOk", true)[0]).PerformClick();
                // The result is read before the form is disposed by the using block.
                return form.DialogResult;
            }
        }

        [Fact]
        public void OnlyTheStoredSettingsPasswordPasses()
        {
            string saved = RegistrySettings.GetSettingsPassword();
            RegistrySettings.SetSettingsPassword("s3cret");
            try
            {
                Assert.Equal(DialogResult.Cancel, Verify("wrong"));
                Assert.Equal(DialogResult.OK, Verify("s3cret"));
            }
            finally
            {
                // A missing password reads as null and is restored as an empty string.
                RegistrySettings.SetSettingsPassword(saved ?? string.Empty);
            }
        }
    }

    public class SwitchTests
    {
        static int RunTray(string args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalroVex.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                // A switch that hangs fails after 60 s instead of stalling the test run.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void ServiceStopWithNoServiceLeavesTheExitCodeAtZero()
        {
            // With no service to stop, /servicestop still returns 0.
            Assert.Equal(0, RunTray("/servicestop"));
        }

        [Fact]
        public void WaitForFilesReturnsOnceNothingIsHeldOpen()
        {
            string dir = TempDir.Create();
            // The file exists but nothing holds it open, so the wait ends at once.
            File.WriteAllText(Path.Combine(dir, "TalroVex.exe"), "old");
            Assert.Equal(0, RunTray("/waitforfiles \"" + dir + "\""));
        }

        [Fact]
        public void WaitForFileHandlesWaitsWhileAFileIsHeldOpen()
        {
            string dir = TempDir.Create();
            string file = Path.Combine(dir, "ClientSupport.dll");
            File.WriteAllText(file, "old");
            using (FileStream held = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // While the handle is held, a 600 ms wait gives up and returns false.
                Assert.False(ProcessUtils.WaitForFileHandles(dir, TimeSpan.FromMilliseconds(600)));
                // Released after 300 ms on another thread, well inside the 5 s allowed below.
                new Thread(() => { Thread.Sleep(300); held.Dispose(); }).Start();
                Assert.True(ProcessUtils.WaitForFileHandles(dir, TimeSpan.FromSeconds(5)));
            }
        }
    }

    public class SpinnerTests
    {
        // Disposed with its window or on its own, the spinner stops its timer and is released; a
        // larger spoke count draws every spoke.
        [Fact]
        public void TheSpinnerIsReleasedWhenDisposedAndDrawsEverySpokeOfALargerCount()
        {
            CircleProgressAnimControl spinner = new CircleProgressAnimControl();
            using (Form form = new Form())
            {
                form.Controls.Add(spinner);
                spinner.Enabled = true;
            }
            Assert.False(spinner.Enabled);
            CircleProgressAnimControl alone = new CircleProgressAnimControl();
            alone.Dispose();
            Assert.True(alone.IsDisposed);

            using (CircleProgressAnimControl larger = new CircleProgressAnimControl { Spokes = 12 })
            using (Bitmap canvas = new Bitmap(40, 40))
            using (Graphics g = Graphics.FromImage(canvas))
            {
                larger.PaintThis(g, new Rectangle(0, 0, 40, 40));
                // The twelfth spoke points right from the centre (20, 19).
                Assert.NotEqual(0, canvas.GetPixel(27, 19).A);
            }
        }
    }

    public class MainWindowTests
    {
        // Registered, Load opens no registration dialog; unregistered, it opens the first one.
        static void WithWindow(bool registered, bool startHidden, Action<DUC40Form> run)
        {
            string id = RegistrySettings.GetClientId(), key = RegistrySettings.GetClientKey();
            RegistrySettings.SetClientId(registered ? "0123456789ab" : string.Empty);
            RegistrySettings.SetClientKey(registered ? "0123456789abcdef" : string.Empty);
            DUC40Form form = new MainApplicationContext(startHidden).MainWindow;
            try
            {
                run(form);
            }
            finally
            {
                // This runs in finally so the window and its context are torn down even when an
                // assertion fails.
                form.ShutdownApplication();
                RegistrySettings.SetClientId(id ?? string.Empty);
                RegistrySettings.SetClientKey(key ?? string.Empty);
            }
        }

        [Fact]
        public void StartedHiddenTheWindowStaysShownAfterAHideAndAShow()
        {
            WithWindow(true, true, form =>
            {
                form.Show();
                // Started hidden, the window must hide itself again within 10 s of this Show.
                NotificationTests.Pump(() => !form.Visible, 10000);
                Assert.False(form.Visible);
                form.Close();
                form.ShowAndRemoveFromSystemTray();
                // The wait ends early only if the window hides itself again, which would fail the
                // next assertion.
                NotificationTests.Pump(() => !form.Visible, 2000);
                Assert.True(form.Visible);
            });
        }

        // The client's callbacks during Load's dialogs (the first registration) come on worker
        // threads and must be sent to the window's thread.
        [Fact]
        public void DuringLoadAWorkerThreadIsToldToInvoke()
        {
            WithWindow(true, false, form =>
            {
                bool invokeRequired = false;
                form.Load += (sender, e) =>
                {
                    // The thread is joined inside Load, so the value is set before Show returns.
                    Thread worker = new Thread(() => invokeRequired = form.InvokeRequired);
                    worker.Start();
                    worker.Join();
                };
                form.Show();
                Assert.True(invokeRequired);
            });
        }

        // The first registration's callbacks add the alerts and notices it fetches while Load's
        // dialog is open; cancelling that dialog still ends the program.
        [Fact]
        public void DuringTheFirstRegistrationNotificationsAreTakenAndCancellingExits()
        {
            // The private field name must match NotificationHandler exactly, or GetValue below
            // throws.
            FieldInfo running = typeof(NotificationHandler).GetField("m_running", BindingFlags.Static | BindingFlags.NonPublic);
            bool runningDuringRegistration = false;
            // A Forms timer ticks on the window's thread, so it still runs while Load's modal
            // dialog is open.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    LoginForm login = Application.OpenForms.OfType<LoginForm>().FirstOrDefault();
                    if (login != null)
                    {
                        // Stopped first so only the first LoginForm found is handled.
                        timer.Stop();
                        runningDuringRegistration = (bool)running.GetValue(null);
                        // Past the confirmation box, as its Yes would be.
                        typeof(LoginForm).GetField("loginRequired", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(login, false);
                        login.Close();
                    }
                };
                timer.Start();
                WithWindow(false, false, form =>
                {
                    form.Show();
                    // Show returns after the cancelled registration has ended the program and
                    // disposed the window.
                    Assert.True(form.IsDisposed);
                });
            }
            Assert.True(runningDuringRegistration);
            // Once the program has ended, the handler is no longer running.
            Assert.False((bool)running.GetValue(null));
        }
    }
}
