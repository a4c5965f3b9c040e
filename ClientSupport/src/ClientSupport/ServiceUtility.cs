using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace ClientSupport
{
    // Values 1..7 follow ServiceControllerStatus.
    enum ServiceStatus
    {
        /// <summary>
        /// 0 is not a ServiceControllerStatus value, so it can only mean the query failed.
        /// </summary>
        StatusNotFound = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    // Status, start and stop through the service control manager; create and delete through sc.exe.
    static class ServiceUtility
    {
        static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

        // A service that cannot be queried counts as not found.
        public static ServiceStatus IsRunning(string name)
        {
            try
            {
                // The cast relies on ServiceStatus using the same numbers as
                // ServiceControllerStatus.
                using (ServiceController sc = new ServiceController(name))
                    return (ServiceStatus)(int)sc.Status;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return ServiceStatus.StatusNotFound;
            }
        }

        public static bool IsInstalled(string name)
        {
            return IsRunning(name) != ServiceStatus.StatusNotFound;
        }

        public static void StartService(string name)
        {
            using (ServiceController sc = new ServiceController(name))
            {
                // Nothing is done for a running service. WaitForStatus throws a timeout exception
                // after 30 seconds.
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
                }
            }
        }

        public static void StopService(string name)
        {
            using (ServiceController sc = new ServiceController(name))
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
                }
            }
        }

        // Stops the service, which ends the work it is doing.
        public static void EndServiceTasks(string name)
        {
            StopService(name);
        }

        public static void InstallDUCService(string name, string displayName, string binaryPath, string description)
        {
            // sc.exe needs the space after "binPath=", "DisplayName=" and "start=". Each value is
            // wrapped in quotes.
            RunSc(string.Format("create \"{0}\" binPath= \"{1}\" DisplayName= \"{2}\" start= auto", name, binaryPath, displayName));
            RunSc(string.Format("description \"{0}\" \"{1}\"", name, description));
        }

        public static void UninstallDUCService(string name)
        {
            RunSc(string.Format("delete \"{0}\"", name));
        }

        public static void InstallAndStart(string name, string description, string binaryPath, string displayName)
        {
            InstallDUCService(name, displayName, binaryPath, description);
            // Reached only if both sc.exe calls exited with 0; otherwise RunSc has thrown.
            StartService(name);
        }

        public static void StopAndUninstall(string name)
        {
            // A service that cannot be queried is not stopped, but the delete still runs and
            // throws if sc.exe fails.
            if (IsInstalled(name))
                StopService(name);
            UninstallDUCService(name);
        }

        static void RunSc(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                // A nonzero exit becomes an exception whose message contains the full argument
                // string.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("sc.exe " + arguments + " failed with exit code " + process.ExitCode);
            }
        }
    }
}
