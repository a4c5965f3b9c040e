/*
 * Applies a staged update while recording progress in a persisted state record. It shuts down the
 * tray program and the service, backs up and replaces install files from staging, then restarts
 * the service and checks its health. On success it deletes staging, records the new installed
 * version and relaunches the tray. On a failed check or an exception it restores the backups,
 * records the error and restarts the service. Apply returns 0 for a healthy commit, 2 after a
 * health-failure rollback and 3 after an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using ClientSupport;
using ducapi;
using ducapi.Update;

namespace UpdateApplier
{
    internal sealed class UpdateApplier2
    {
        /// <summary>
        /// The Global prefix makes the mutex visible across sessions, and CloseTray treats its
        /// disappearance as proof that the tray has exited.
        /// </summary>
        private const string MutexName = "Global\\dnstomeducmutex";

        private readonly string _install;
        private readonly string _staging;
        private readonly string _backup;
        private readonly string _version;
        private readonly string _from;
        private readonly string _token;

        public UpdateApplier2(string install, string staging, string backup, string version, string from, string token)
        {
            _install = install; _staging = staging; _backup = backup;
            _version = version; _from = from; _token = token;
        }

        private static void Log(string msg)
        {
            try
            {
                UpdatePaths.EnsureRoot();
                File.AppendAllText(UpdatePaths.UpdateLog,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
            }
            catch { /* never let logging break the update flow */ }
        }

        public int Apply()
        {
            Log("[Applier] Apply " + _from + " -> " + _version + " (install=" + _install + ").");
            // Stays null if a failure comes before ReplaceFiles returns; Revert then falls back to
            // the list saved in the state record.
            string[] replaced = null;
            var s = new UpdateState
            {
                Phase = UpdatePhase.Swapping, TargetVersion = _version, FromVersion = _from,
                InstallDir = _install, StagingDir = _staging, BackupDir = _backup,
                Token = _token, StartedUtc = DateTime.UtcNow.ToString("o")
            };
            // The state record is written before any file is touched and again at each phase
            // change, so the stored phase names the step in progress.
            UpdateStateStore.Write(s);

            try
            {
                CloseTray();                           // ask tray to exit + wait its mutex
                StopService();
                FileSwapper.BackupFiles(_install, _staging, _backup);
                replaced = FileSwapper.ReplaceFiles(_install, _staging);
                s.ReplacedFiles = replaced;

                s.Phase = UpdatePhase.ServiceRestarting;
                UpdateStateStore.Write(s);
                Log(string.Format("[Applier] Replaced {0} file(s); starting service for health check.", replaced.Length));

                StartService();
                if (HealthCheck())
                {
                    s.Phase = UpdatePhase.Healthy;
                    UpdateStateStore.Write(s);
                    // On success the order is: mark Healthy, delete staging, record the new
                    // version, relaunch the tray, and only then clear the state record.
                    StageCleanup();
                    WriteStatus(null);
                    RelaunchTrayMinimized();
                    UpdateStateStore.Clear();
                    Log("[Applier] Commit " + _version + ": healthy. Done.");
                    return 0;
                }

                Log("[Applier] HEALTH FAILED; reverting.");
                Revert(replaced, "New version failed its health check.");
                return 2;
            }
            catch (Exception ex)
            {
                Log("[Applier] ERROR: " + ex);
                // Revert is guarded on its own, so a failed restore is logged and Apply still
                // returns 3.
                try { Revert(replaced, "Applier exception: " + ex.Message); }
                catch (Exception rex) { Log("[Applier] revert failed: " + rex.Message); }
                return 3;
            }
        }

        // --- stop / start ---

        private void CloseTray()
        {
            // Does nothing when the tray executable is absent. Otherwise it launches a tray
            // instance with /close in the user's session, then polls the mutex every 300 ms for up
            // to 12 s and proceeds whether or not the tray exited.
            string trayExe = Path.Combine(_install, "TalroVex.exe");
            if (File.Exists(trayExe))
            {
                SessionLauncher.LaunchInSession(trayExe, "/close", Log);
                Log("[Applier] Requested tray close; waiting on " + MutexName + ".");
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 12000)
                {
                    try
                    {
                        // OpenExisting succeeds while any process still holds a handle to the
                        // mutex and throws WaitHandleCannotBeOpenedException once none does; any
                        // other exception, such as denied access, ends the wait at once.
                        using (Mutex.OpenExisting(MutexName)) { }
                        Thread.Sleep(300);   // mutex still held: tray hasn't released YET
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        Log(string.Format("[Applier] Tray closed after {0}ms.", sw.ElapsedMilliseconds));
                        return;             // tray exited
                    }
                    catch { return; }
                }
                Log("[Applier] WARN tray did not release its mutex in time; proceeding.");
            }
        }

        private void StopService()
        {
            // Stop and start are both skipped when the service is not installed, so the file swap
            // still proceeds without it.
            if (ServiceUtility.IsInstalled(ServiceConstants.ServiceName))
            {
                ServiceUtility.StopService(ServiceConstants.ServiceName);
                Log("[Applier] Service " + ServiceConstants.ServiceName + " stopped.");
            }
        }

        private void StartService()
        {
            if (ServiceUtility.IsInstalled(ServiceConstants.ServiceName))
            {
                ServiceUtility.StartService(ServiceConstants.ServiceName);
                Log("[Applier] Service start requested.");
            }
        }

        // --- health ---

        private bool HealthCheck()
        {
            // Polls the status every 500 ms for up to 20 s; an exception from ServiceController,
            // for example for a missing service, stops polling with running still false.
            var sw = Stopwatch.StartNew();
            bool running = false;
            while (sw.ElapsedMilliseconds < 20000)
            {
                try
                {
                    using (var sc = new ServiceController(ServiceConstants.ServiceName))
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running) { running = true; break; }
                    }
                }
                catch { break; }
                Thread.Sleep(500);
            }
            if (!running) { Log("[Applier] Health: service did not reach Running."); return false; }

            // The installed talrovexsvc must carry the target version before we declare success.
            try
            {
                // If the version cannot be read, the catch returns running, which is true at that
                // point, so the check passes on service status alone.
                var fvi = FileVersionInfo.GetVersionInfo(Path.Combine(_install, ServiceConstants.ExecutableFileName));
                string pv = fvi.ProductVersion;
                bool match = pv != null && pv.StartsWith(_version, StringComparison.OrdinalIgnoreCase);
                Log("[Applier] Health: service running; talrovexsvc ProductVersion=" + pv +
                          " (target " + _version + ") -> " + (match ? "OK" : "MISMATCH") + ".");
                return match;
            }
            catch (Exception ex) { Log("[Applier] Health: version read failed: " + ex.Message); return running; }
        }

        // --- revert ---

        private void Revert(string[] replaced, string reason)
        {
            // When no stored state can be read, a fresh record holding only the directories is
            // used, so the rollback phases are still written.
            var s = UpdateStateStore.Read() ?? new UpdateState { InstallDir = _install, BackupDir = _backup };
            s.Phase = UpdatePhase.RollingBack;
            s.LastError = reason;
            UpdateStateStore.Write(s);

            StopService();                                     // stop the NEW service before restoring
            // The caller's list takes priority; the stored list is used only when the failure came
            // before ReplaceFiles returned.
            FileSwapper.Rollback(_install, _backup, replaced ?? s.ReplacedFiles);
            StartService();                                    // OLD bits again

            s.Phase = UpdatePhase.RolledBack;
            UpdateStateStore.Write(s);
            WriteStatus(reason);
            RelaunchTrayMinimized();
            UpdateStateStore.Clear();
            Log("[Applier] Rollback complete; running " + _from + ".");
        }

        // --- shared closings ---

        private void RelaunchTrayMinimized()
        {
            string trayExe = Path.Combine(_install, "TalroVex.exe");
            if (File.Exists(trayExe))
                SessionLauncher.LaunchInSession(trayExe, "/MINIMIZE", Log);
        }

        private void StageCleanup()
        {
            // The recursive delete runs only after Healthy is recorded, so any failure here is
            // ignored and may leave files behind.
            try { if (Directory.Exists(_staging)) Directory.Delete(_staging, true); } catch { }
        }

        private void WriteStatus(string errorOrNull)
        {
            try
            {
                // Reading the existing status keeps the fields not set here. A null errorOrNull
                // means success and sets the version and timestamp; otherwise only the error is
                // written.
                var cur = UpdateStatus.Read() ?? new UpdateStatus();
                if (errorOrNull == null)
                {
                    cur.InstalledVersion = _version;
                    cur.UpdatedUtc = DateTime.UtcNow.ToString("o");
                    cur.LastUpdateError = null;
                }
                else
                {
                    cur.LastUpdateError = errorOrNull;       // installed stays = _from (rollback target)
                }
                cur.Write();
            }
            catch (Exception ex) { Log("[Applier] status write failed: " + ex.Message); }
        }
    }
}
