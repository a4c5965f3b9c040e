/*
 * Entry point that turns command-line switches into a dictionary and passes six named values to
 * UpdateApplier2, returning Apply's exit code. Without --apply it prints usage and returns 1, and
 * any exception escaping construction or Apply becomes exit code 3.
 */
using System;
using System.Collections.Generic;

namespace UpdateApplier
{
    internal static class CommandLine
    {
        // Usage (spawned by the service):
        //   norvalor.exe --apply --install "<dir>" --staging "<dir>" --backup "<dir>"
        //                  --version <to> --from <from> --token <guid>
        private static int Main(string[] args)
        {
            var opts = ParseArgs(args);
            if (!opts.ContainsKey("apply"))
            {
                Console.WriteLine("norvalor - DNSto.me DUC update applier (invoked by the service).");
                Console.WriteLine("Usage: --apply --install <dir> --staging <dir> --backup <dir> " +
                                  "--version <v> --from <v> --token <guid>");
                return 1;
            }

            try
            {
                var applier = new UpdateApplier2(
                    Get(opts, "install"),
                    Get(opts, "staging"),
                    Get(opts, "backup"),
                    Get(opts, "version"),
                    Get(opts, "from"),
                    Get(opts, "token"));
                return applier.Apply();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("applier fatal: " + ex);
                return 3;
            }
        }

        internal static Dictionary<string, string> ParseArgs(string[] args)
        {
            // Keys compare case-insensitively, so --Install and --install share one slot, and a
            // repeated switch keeps its last value.
            var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    string key = args[i].Substring(2);
                    // A switch takes the next argument as its value only when that argument does
                    // not start with "--"; otherwise it gets "true". For example, [--apply,
                    // --install, C:\x] yields apply=true and install=C:\x, while a stray argument
                    // that is neither a switch nor a value is skipped.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                        opts[key] = args[++i];
                    else
                        opts[key] = "true";
                }
            }
            return opts;
        }

        private static string Get(this Dictionary<string, string> opts, string key)
        {
            string value;
            // A missing key yields null instead of throwing, so an omitted switch reaches
            // UpdateApplier2 as a null field.
            if (!opts.TryGetValue(key, out value)) return null;
            return value;
        }
    }
}
