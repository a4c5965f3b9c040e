using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClientSupport;
using DUC40;
using ducapi.Update;
using Xunit;

namespace DUC.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// Runs the message loop until the condition holds or the timeout passes; reaching the
        /// timeout does not throw, so callers assert afterwards.
        /// </summary>
        internal static void Pump(Func<bool> until, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                // The 20 ms sleep between rounds keeps the loop from spinning.
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void QueuedNotificationIsShownAndANewerOneWithTheSameTagReplacesIt()
        {
            using (DUC40Form form = new DUC40Form())
            using (NotifyIcon icon = new NotifyIcon { Icon = DUC40.Properties.Resources.AppIcon(), Visible = true })
            {
                // Reading Handle forces the form's window to exist before the handler starts using
                // the form.
                IntPtr handle = form.Handle;
                int shown = 0;
                icon.BalloonTipShown += delegate { shown++; };
                NotificationHandler.Start(icon, form);
                try
                {
                    // "first" is shown at once, and "third" shares tag "b" with the queued
                    // "second", so it takes that one's place.
                    NotificationHandler.AddNotification("first", "shown at once", ToolTipIcon.Info, 20000, "a", null);
                    NotificationHandler.AddNotification("second", "replaced while queued", ToolTipIcon.Info, 20000, "b", null);
                    NotificationHandler.AddNotification("third", "replaces the second", ToolTipIcon.Info, 20000, "b", null);
                    IEnumerable<Notification> queue = (IEnumerable<Notification>)typeof(NotificationHandler)
                        .GetField("m_notificationList", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                    // Locked while it is read, since the handler may change the list at the same
                    // time.
                    lock (queue)
                        Assert.Equal(new[] { "third" }, queue.Select(n => n.Title).Where(t => t != "first"));
                    Pump(() => shown == 1, 10000);
                    Assert.Equal(1, shown);

                    // One with the tag of the balloon on screen ends it, and the queue moves on.
                    NotificationHandler.AddNotification("first again", "replaces the first", ToolTipIcon.Info, 20000, "a", null);
                    Pump(() => shown == 2, 10000);
                    Assert.Equal(2, shown);
                }
                finally
                {
                    NotificationHandler.Stop();
                }
            }
        }

        // Where balloons are turned off the system never reports one shown: each is given up after
        // its timeout, and the queue moves on.
        [Fact]
        public void ABalloonNeverReportedShownIsGivenUpAndTheQueueMovesOn()
        {
            using (DUC40Form form = new DUC40Form())
            using (NotifyIcon icon = new NotifyIcon { Icon = DUC40.Properties.Resources.AppIcon(), Visible = true })
            {
                IntPtr handle = form.Handle;
                NotificationHandler.Start(icon, form);
                try
                {
                    // Unhooking the handler's own event means no balloon is ever reported shown,
                    // as where balloons are turned off.
                    icon.BalloonTipShown -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler),
                        typeof(NotificationHandler).GetMethod("MainNotifyIcon_BalloonTipShown", BindingFlags.Static | BindingFlags.NonPublic));
                    // A 300 ms timeout each, so both are given up well inside the 10 s wait.
                    NotificationHandler.AddNotification("first", "not shown", ToolTipIcon.Info, 300, "a", null);
                    NotificationHandler.AddNotification("second", "not shown", ToolTipIcon.Info, 300, "b", null);
                    IEnumerable<Notification> queue = (IEnumerable<Notification>)typeof(NotificationHandler)
                        .GetField("m_notificationList", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                    Func<bool> empty = () => { lock (queue) return !queue.Any(); };
                    Pump(empty, 10000);
                    Assert.True(empty());
                }
                finally
                {
                    NotificationHandler.Stop();
                }
            }
        }

        [Fact]
        public void UpdateNewsIsAnnouncedOncePerRunAndOncePerVersion()
        {
            UpdatePaths.RootOverride = TempDir.Create();
            // Status of a recent update to 4.2.0 with 4.3.0 available, which are the two notices
            // counted below.
            new UpdateStatus { InstalledVersion = "4.2.0", UpdatedUtc = DateTime.UtcNow.AddMinutes(-3).ToString("o"), AvailableVersion = "4.3.0" }.Write();
            string logs = TempDir.Create();
            Logger.Initialize(logs, LogLevel.Info);
            using (DUC40Form form = new DUC40Form())
            using (NotifyIcon icon = new NotifyIcon { Icon = DUC40.Properties.Resources.AppIcon() })
            {
                IntPtr handle = form.Handle;
                NotificationHandler.Start(icon, form);
                try
                {
                    MethodInfo check = typeof(DUC40Form).GetMethod("MaybeOfferUpdateCheck", BindingFlags.Instance | BindingFlags.NonPublic);
                    FieldInfo throttle = typeof(DUC40Form).GetField("_nextUpdateStatusCheck", BindingFlags.Instance | BindingFlags.NonPublic);
                    for (int i = 0; i < 3; i++)
                    {
                        // The throttle is cleared each round so that all three calls reach the
                        // check; only the once-only rules can stop the repeats.
                        throttle.SetValue(form, DateTime.MinValue);
                        check.Invoke(form, null);
                    }
                }
                finally
                {
                    NotificationHandler.Stop();
                    Logger.Initialize(logs, LogLevel.None);
                }
            }
            // Each notice must appear exactly once across the three checks.
            string[] added = File.ReadAllLines(Directory.GetFiles(logs).Single()).Where(l => l.Contains("AddNotification: ")).ToArray();
            Assert.Single(added, l => l.EndsWith("Updated to 4.2.0."));
            Assert.Single(added, l => l.Contains("Version 4.3.0 is available."));
        }
    }
}
