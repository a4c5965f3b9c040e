/*
 * Shows queued notifications one at a time as balloon tips on the tray icon. AddNotification
 * appends to a shared list and signals an auto-reset event. A one-shot thread-pool wait on that
 * event runs NotificationCycle, which drains the list in order. For each entry it marshals the
 * balloon to the form's UI thread, waits until the balloon is shown and then until it is closed,
 * clicked or replaced, and re-registers the wait when it finishes. The NotifyIcon's balloon events
 * drive those waits through shared reset events. Start must run before anything is queued, and
 * Stop undoes it.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using App;
using ClientSupport;

namespace DUC40
{
    public static class NotificationHandler
    {
        public delegate void AnonymousDelegate();

        /// <summary>
        /// Signalled once per AddNotification; an auto-reset event stays signalled until a
        /// registered wait consumes it.
        /// </summary>
        private static AutoResetEvent m_adviseNotificationAvailable;
        /// <summary>
        /// Set when the balloon being shown should end: on close, on click, when a newer
        /// notification has the same tag, or on Stop.
        /// </summary>
        private static ManualResetEvent m_notificationInvisible;
        /// <summary>
        /// Set while no cycle is running; Stop waits on it.
        /// </summary>
        private static ManualResetEvent m_cycleStopped;
        /// <summary>
        /// Set by the BalloonTipShown event; reset just before each balloon is requested.
        /// </summary>
        private static ManualResetEvent m_balloonTipDisplayed;
        /// <summary>
        /// The current one-shot registration that runs NotificationCycle when a notification is
        /// added.
        /// </summary>
        private static RegisteredWaitHandle m_registeredWaitHandle;

        private static NotifyIcon m_mainNotifyIcon;
        private static bool m_running;
        private static List<Notification> m_notificationList;
        private static DUC40Form m_mainForm;
        private static Notification m_currentNotification;

        public static void Start(NotifyIcon ni, DUC40Form form)
        {
            if (ni == null)
            {
                throw new ArgumentNullException("ni");
            }
            else if (form == null)
            {
                throw new ArgumentNullException("form");
            }

            try
            {
                // A second Start while running is ignored, so event handlers are never attached
                // twice.
                if (!m_running)
                {
                    m_notificationList = new List<Notification>();
                    m_adviseNotificationAvailable = new AutoResetEvent(false);
                    m_notificationInvisible = new ManualResetEvent(false);
                    m_cycleStopped = new ManualResetEvent(true);
                    m_balloonTipDisplayed = new ManualResetEvent(true);
                    m_mainForm = form;
                    m_mainNotifyIcon = ni;
                    m_mainNotifyIcon.BalloonTipClosed += new EventHandler(MainNotifyIcon_BalloonTipClosed);
                    m_mainNotifyIcon.BalloonTipClicked += new EventHandler(MainNotifyIcon_BalloonTipClicked);
                    m_mainNotifyIcon.BalloonTipShown += new EventHandler(MainNotifyIcon_BalloonTipShown);

                    m_running = true;

                    StartNotificationThread();
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        public static void Stop()
        {
            int stopLoopCount = 0;

            try
            {
                if (!m_running)
                {
                    return;
                }

                m_running = false;
                // The wait for new notifications ends with the handler; Start registers it again.
                StopNotificationThread();
                // Releases a cycle blocked in its unlimited wait for the current balloon to end.
                m_notificationInvisible.Set();

                // Waits at most 99 rounds of about 50 ms, roughly 5 seconds, for the cycle to
                // finish. DoEvents lets the cycle's Invoke calls be processed if Stop is called on
                // the UI thread.
                while (++stopLoopCount < 100 && !m_cycleStopped.WaitOne(1, true))
                {
                    Thread.Sleep(50);
                    Application.DoEvents();
                }

                // Queued notifications that were never shown are disposed, so their callbacks are
                // released.
                lock (m_notificationList)
                {
                    foreach (Notification n in new List<Notification>(m_notificationList))
                    {
                        n.Dispose();
                    }

                    m_notificationList.Clear();
                    m_notificationList = null;
                }

                m_adviseNotificationAvailable.Close();
                m_notificationInvisible.Close();
                m_cycleStopped.Close();
                m_balloonTipDisplayed.Close();

                m_adviseNotificationAvailable = null;
                m_notificationInvisible = null;
                m_cycleStopped = null;
                m_balloonTipDisplayed = null;

                m_mainNotifyIcon.BalloonTipClosed -= new EventHandler(MainNotifyIcon_BalloonTipClosed);
                m_mainNotifyIcon.BalloonTipClicked -= new EventHandler(MainNotifyIcon_BalloonTipClicked);
                m_mainNotifyIcon.BalloonTipShown -= new EventHandler(MainNotifyIcon_BalloonTipShown);

                m_mainNotifyIcon = null;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        public static void AddNotification(string titleText, string tipText, ToolTipIcon icon, int timeMs, object tag, EventHandler notificationClicked)
        {
            // Notifications added before Start or after Stop are dropped without error.
            if (!m_running)
            {
                return;
            }

            Notification currentNotification = null;
            try
            {
                Logger.Info("NotificationHandler.AddNotification: " + tipText);
                currentNotification = m_currentNotification;

                lock (m_notificationList)
                {
                    // A tag makes a notification replace any queued one with an equal tag;
                    // untagged ones are never removed this way.
                    if (tag != null)
                    {
                        //remove old notifications with the same tag
                        foreach (Notification n in new List<Notification>(m_notificationList))
                        {
                            if (tag.Equals(n.Tag))
                            {
                                Logger.Info("NotificationHandler.AddNotification: Removing 'old' notification: " + n.Title);
                                m_notificationList.Remove(n);
                                n.Dispose();
                            }
                        }
                    }

                    m_notificationList.Add(new Notification(titleText, tipText, timeMs, icon, tag, notificationClicked));
                }

                // If the balloon on screen has the same tag, it is ended early so the newer text
                // follows it.
                if (tag != null && currentNotification != null && tag.Equals(currentNotification.Tag))
                {
                    Logger.Info("NotificationHandler.AddNotification: Active notification will be killed - because incoming notification is more recent");
                    m_notificationInvisible.Set();
                }

                // If a cycle is running, no wait is registered; the event stays set until the
                // cycle re-registers, which runs one more cycle. That cycle exits at once if the
                // list is already empty.
                m_adviseNotificationAvailable.Set();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        static void NotificationCycle(object state_, bool timedOut_)
        {
            Notification n = null;
            bool aTipWasDisplayed = false;

            try
            {
                Logger.Info("NotificationHandler.NotificationCycle: Starting...");
                // Marks a cycle as running, so Stop waits for it.
                m_cycleStopped.Reset();

                // Unregisters the finished one-shot wait; the finally block registers a new one.
                StopNotificationThread();
                while (m_running && m_notificationList.Count > 0)
                {
                    if (!WindowsMessaging.IsScreenSaverRunning())
                    {
                        // Notifications are shown only once at least 20 seconds have passed since
                        // the screensaver was last seen; any other case logs, waits 1 s, and checks
                        // again.
                        if (DateTime.Now.Subtract(WindowsMessaging.ScreenSaverLastStarted()).TotalSeconds >= 20)
                        {
                            lock (m_notificationList)
                            {
                                // Notifications are shown first in, first out.
                                n = m_notificationList[0];
                                m_notificationList.RemoveAt(0);
                            }

                            aTipWasDisplayed = false;
                            AnonymousDelegate showDelegate = delegate()
                            {
                                try
                                { 
                                    if (!n.AlreadyDisposed)
                                    {
                                        m_mainNotifyIcon.Visible = true;
                                        m_mainNotifyIcon.ShowBalloonTip(n.Timeout, n.Title, n.Tip, n.Icon);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.LogException(e);
                                }
                            };

                            // Hiding and reshowing the icon removes whatever balloon it is
                            // showing.
                            AnonymousDelegate removeDelegate = delegate()
                            {
                                try
                                {
                                    m_mainNotifyIcon.Visible = false;
                                    m_mainNotifyIcon.Visible = true;
                                }
                                catch (Exception e)
                                {
                                    Logger.LogException(e);
                                }
                            };

                            // Both events are reset before the balloon is requested, so a signal
                            // left from the previous balloon cannot end this one at once.
                            m_balloonTipDisplayed.Reset();
                            m_notificationInvisible.Reset();
                            // Invoke blocks this pool thread until the UI thread has run the
                            // delegate.
                            m_mainForm.Invoke(showDelegate);

                            DateTime shownDeadline = DateTime.Now.AddMilliseconds(n.Timeout);
                            while (true)
                            {
                                // Waits for BalloonTipShown for at most the balloon's own timeout,
                                // so the cycle never waits forever on a balloon that Windows did
                                // not show.
                                if (m_balloonTipDisplayed.WaitOne(1, false)) //BalloonTipShown event occurred
                                {
                                    aTipWasDisplayed = true;
                                    break;
                                }
                                else if (!m_running || DateTime.Now > shownDeadline)
                                {
                                    break;
                                }

                                Thread.Sleep(50);
                                Application.DoEvents();
                            }

                            if (aTipWasDisplayed && m_running)
                            {
                                m_currentNotification = n;
                                // An unlimited wait: the balloon stays current until it is closed,
                                // clicked, replaced by a same-tag notification, or Stop is called.
                                if (!m_notificationInvisible.WaitOne(-1, false))
                                {
                                    Logger.Info("NotificationHandler.NotificationCycle: Notifcation failed to compled");
                                }

                                m_mainForm.Invoke(removeDelegate);
                            }
                            else
                            {
                                Logger.Info("NotificationHandler.NotificationCycle: Notification wasn't displayed.");
                            }

                            m_currentNotification = null;
                            // Every dequeued notification is disposed, whether or not it was
                            // shown.
                            n.Dispose();

                            if (m_running)
                            {
                                // Leaves a one-second gap before the next balloon while running.
                                Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            Logger.Info("NotificationHandler.NotificationCycle: Skipping notification, because a screensaver is active");   
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        Logger.Info("NotificationHandler.NotificationCycle: Skipping notification, because a screensaver is active");
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info(e.Message);
            }
            finally
            {
                Logger.Info("NotificationHandler.NotificationCycle: Stopping...");
                // Re-registers for the next notification (a no-op once stopped) before signalling
                // that the cycle has ended.
                StartNotificationThread();
                m_cycleStopped.Set();
            }
        }

        static void StopNotificationThread()
        {
            try
            {
                if (m_registeredWaitHandle != null)
                {
                    m_registeredWaitHandle.Unregister(null);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        static void StartNotificationThread()
        {
            if (!m_running)
            {
                return;
            }

            try
            {
                // Timeout -1 waits without limit, and executeOnlyOnce makes each registration run
                // NotificationCycle once.
                m_registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject(m_adviseNotificationAvailable, NotificationCycle, null, -1, true);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        static void MainNotifyIcon_BalloonTipShown(object sender, EventArgs e)
        {
            if (!m_running)
            {
                return;
            }

            try
            {
                Logger.Info("MainNotifyIcon_BalloonTipShown");
                m_balloonTipDisplayed.Set();
            }
            catch (Exception e2)
            {
                Logger.LogException(e2);
            }
        }

        static void MainNotifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            if (!m_running)
            {
                return;
            }

            try
            {
                Logger.Info("MainNotifyIcon_BalloonTipClosed");
                m_notificationInvisible.Set();
            }
            catch (Exception e2)
            {
                Logger.LogException(e2);
            }
        }

        static void MainNotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (!m_running)
            {
                return;
            }

            Notification n = m_currentNotification;
            try
            {
                Logger.Info("MainNotifyIcon_BalloonTipClicked");
                // Ends the current balloon's wait first, then shows the main window, then runs the
                // clicked notification's own callback.
                m_notificationInvisible.Set();

                m_mainForm.ShowAndRemoveFromSystemTray();
                if (n != null)
                {
                    n.NotificationClicked();
                }
            }
            catch (Exception e2)
            {
                Logger.LogException(e2);
            }
        }
    }
}
