/*
 * Reads the persisted update state at startup and settles it. Phases that mean files may be half
 * swapped are undone from the backup, a Healthy state is cleared as committed, and any other phase
 * is left untouched. Exceptions are passed to the optional log callback and reported as Nothing.
 */
using System;

namespace ducapi.Update
{
    public static class UpdateRecovery
    {
        public enum Outcome
        {
            Nothing = 0,
            RolledBack = 1,
            Committed = 2,
        }

        // Run at startup: an update interrupted mid-way is rolled back, a committed one is cleared.
        public static Outcome RecoverIfNeeded(Action<string> log = null)
        {
            UpdateState state = UpdateStateStore.Read();
            // No stored state means there is no update to settle.
            if (state == null)
                return Outcome.Nothing;

            try
            {
                switch (state.Phase)
                {
                    case UpdatePhase.Swapping:
                    case UpdatePhase.ServiceRestarting:
                    case UpdatePhase.RollingBack:
                        if (log != null)
                            log(string.Format("[SelfUpdate] Startup guard: incomplete update (phase={0}); rolling back to {1}.", state.Phase, state.FromVersion));
                        // Restores using the recorded install folder, backup folder and list of
                        // replaced names. Names with no saved copy are skipped, so files that were
                        // new in the update stay.
                        FileSwapper.Rollback(state.InstallDir, state.BackupDir, state.ReplacedFiles);
                        state.Phase = UpdatePhase.RolledBack;
                        state.LastError = "Recovered at service start after an interrupted update.";
                        // The RolledBack phase and error text are written before the state is
                        // cleared.
                        UpdateStateStore.Write(state);
                        UpdateStateStore.Clear();
                        return Outcome.RolledBack;

                    case UpdatePhase.Healthy:
                        UpdateStateStore.Clear();
                        return Outcome.Committed;

                    // Any other phase keeps its stored state, and no files are touched.
                    default:
                        return Outcome.Nothing;
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                    log("[SelfUpdate] Startup guard failed: " + ex.Message);
                return Outcome.Nothing;
            }
        }
    }
}
