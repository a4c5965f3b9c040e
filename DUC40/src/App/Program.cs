/*
 * Entry point for the tray client and its command-line tasks. Main hooks the process-wide and
 * UI-thread exception handlers, which log through ErrorLogger, then passes control to MainProcess.
 * MainProcess picks one mode from the arguments: waiting on a file's handles, stopping the
 * service's tasks, installing or uninstalling the service, closing running copies, or normal
 * startup. Normal startup runs only in the copy that gets the named mutex. A later copy asks the
 * running one to show itself by broadcasting a registered window message, whose id is kept in
 * ShowMessageId or CloseMessageId for the message filter.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using ClientSupport;

namespace App
{
    static class Program
    {
        private static string instanceMutexName = "7B3E9A14-2C8D-4F51-A6B0-9E1D4C7F2A88";
        private static string stopMessageName = "1F6A2D48-5C93-4E70-B2A1-8D3F0C5E9B41";
        private static string maxingMessageName = "62B76D75-5839-4201-A93F-379B85C32B3F";

        /// <summary>
        /// Set in StartApplication from the message names, so they are only valid after that has
        /// run.
        /// </summary>
        public static int ShowMessageId;
        public static int CloseMessageId;

        /// <summary>
        /// Kept in a static field so the mutex stays open, and this copy stays the single instance,
        /// for the life of the process.
        /// </summary>
        static Mutex instanceMutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any of these command modes suppresses error dialogs, since they are run without a
            // user watching.
            bool isServiceStart = Array.Exists(args ?? new string[0], delegate(string arg)
            {
                return arg.Equals("/servicestop", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/close", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/waitforfiles", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/serviceinstall", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/serviceuninstall", StringComparison.OrdinalIgnoreCase);
            });

            // Exceptions on non-UI threads are only logged, with no dialog, since the runtime ends
            // the process after this event.
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) { ErrorLogger.LogStartupError(e.ExceptionObject as Exception, false); };
            try
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // With CatchException, an exception on the UI thread reaches this handler instead
                // of the default error dialog. The process then exits with code 1 instead of
                // running on in an unknown state.
                Application.ThreadException += new ThreadExceptionEventHandler(delegate(object sender, ThreadExceptionEventArgs e)
                {
                    ErrorLogger.LogStartupError(e.Exception, !isServiceStart);
                    Environment.Exit(1);
                });

                MainProcess(args);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogStartupError(ex, !isServiceStart);
            }
        }

        /// <summary>
        /// Kept out of line so the types it uses are resolved when this method is first compiled,
        /// which happens inside Main's try. A missing assembly is then caught and logged there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void MainProcess(string[] args)
        {
            #region Wait for files

            // This mode needs exactly two arguments: the flag and a path, which is made absolute
            // before waiting up to 30 seconds.
            if (args != null && args.Length == 2 &&
                args[0].Equals("/waitforfiles", StringComparison.OrdinalIgnoreCase))
            {
                ProcessUtils.WaitForFileHandles(System.IO.Path.GetFullPath(args[1]), TimeSpan.FromSeconds(30));
                return;
            }

            #endregion

            #region /servicestop

            if (Array.Exists(args ?? new string[0], delegate (string arg)
            {
                return arg.Equals("/servicestop", StringComparison.OrdinalIgnoreCase);
            }))
            {
                // Exit code 10 means the service was found and its tasks were ended; a missing
                // service leaves the code at 0.
                if (ServiceUtility.IsRunning(ServiceConstants.ServiceName) != ServiceStatus.StatusNotFound)
                {
                    ServiceUtility.EndServiceTasks(ServiceConstants.ServiceName);
                    Environment.ExitCode = 10;
                }

                return;
            }

            #endregion

            #region Service install/uninstall

            bool installService = false;
            bool uninstallService = false;
            bool startHidden = false;
            bool closeExisting = false;

            if (args != null)
            {
                // Only the first recognised flag counts: "/MINIMIZE /serviceinstall" only starts
                // hidden and never installs.
                foreach (string arg in args)
                {
                    if (String.Equals(arg, "/MINIMIZE", StringComparison.OrdinalIgnoreCase))
                    {
                        startHidden = true;
                        break;
                    }
                    else if (String.Equals(arg, "/close", StringComparison.OrdinalIgnoreCase))
                    {
                        closeExisting = true;
                        break;
                    }
                    else if (String.Equals(arg, "/serviceinstall", StringComparison.OrdinalIgnoreCase))
                    {
                        installService = true;
                        break;
                    }
                    else if (String.Equals(arg, "/serviceuninstall", StringComparison.OrdinalIgnoreCase))
                    {
                        uninstallService = true;
                        break;
                    }
                }
            }

            // Install, uninstall and normal startup are exclusive branches, so a service command
            // never goes on to open the window.
            if (installService)
            {
                try
                {
                    // The service is pointed at the executable in this assembly's own folder.
                    ServiceUtility.InstallDUCService(ServiceConstants.ServiceName, ServiceConstants.DisplayName,
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + ServiceConstants.ExecutableFileName,
                        ServiceConstants.ServiceDescription);
                }
                catch (Exception e)
                {
                    ErrorLogger.LogStartupError(e, false);
                }
            }
            else if (uninstallService)
            {
                try
                {
                    ServiceUtility.UninstallDUCService(ServiceConstants.ServiceName);
                }
                catch (Exception e)
                {
                    ErrorLogger.LogStartupError(e, false);
                }
            }

            #endregion

            #region Normal startup (or signal existing instance)

            else if (StartApplication(closeExisting))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                RegistrySettings.SetScope(SettingsType.Application);
                // The logger uses the same folder as ErrorLogger's first choice, and its level
                // comes from the application-scoped registry settings selected just above.
                Logger.Initialize(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DNSto.me", "DUC", "logs"), (LogLevel)RegistrySettings.GetLoggingLevel());
                ServerSettings.LoadHostFromSettings();

                // Blocks until the main form closes and the message loop ends; only then is the
                // logger stopped.
                Application.Run(new MainApplicationContext(startHidden));

                Logger.Stop();
            }

            #endregion
        }

        // Returns true only when this process owns the mutex.
        private static bool StartApplication(bool closeExisting)
        {
            // Created without taking ownership; ownership is only tried further down, so a
            // "/close" run never holds it.
            instanceMutex = new Mutex(false, instanceMutexName);

            // Both ids are computed before either branch, because the close and show broadcasts
            // below both need them.
            ShowMessageId = WindowsMessaging.hash(maxingMessageName);
            CloseMessageId = WindowsMessaging.hash(stopMessageName);

            if (closeExisting)
            {
                int currentProcessId = Process.GetCurrentProcess().Id;
                // The list of running copies, minus this one, is taken before broadcasting, so the
                // wait covers exactly the copies that were told to close.
                Process[] targetProcesses = Process.GetProcessesByName("TalroVex").Where(delegate (Process process)
                {
                    return process.Id != currentProcessId;
                }).ToArray();
                BroadcastRecipients closeRecipients = BroadcastRecipients.BSM_APPLICATIONS;
                WindowsMessaging.BroadcastSystemMessage(BroadcastFlags.BSF_POSTMESSAGE | BroadcastFlags.BSF_IGNORECURRENTTASK, ref closeRecipients, Convert.ToUInt32(CloseMessageId), IntPtr.Zero, IntPtr.Zero);
                // The closing copy waits up to 30 seconds and then returns false, so it never
                // starts a UI of its own.
                ProcessUtils.WaitForProcessesToExit(targetProcesses, TimeSpan.FromSeconds(30));
                return false;
            }

            // A 1 ms wait returns at once if another copy holds the mutex. An abandoned mutex
            // counts as acquired: the wait raises an exception, and this copy holds it then.
            bool acquired;
            try
            {
                acquired = instanceMutex.WaitOne(1, true);
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }
            if (acquired)
            {
                return true;
            }
            else
            {
                BroadcastRecipients recipients = BroadcastRecipients.BSM_APPLICATIONS;
                // The running copy's message filter answers this by showing its window. The
                // broadcast is posted, not sent, so this copy does not wait for a reply before
                // exiting.
                WindowsMessaging.BroadcastSystemMessage(BroadcastFlags.BSF_POSTMESSAGE | BroadcastFlags.BSF_IGNORECURRENTTASK, ref recipients, Convert.ToUInt32(ShowMessageId), IntPtr.Zero, IntPtr.Zero);

                return false;
            }
        }
    }
}
