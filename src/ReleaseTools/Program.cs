/*
 * Parses the command line and calls either the handoff or the background updater with args[1],
 * returning 2 for bad usage, 1 if the call throws, and otherwise the call's own result.
 */
using System;
using Obnerix.Security;
using Resources.StringTables;

namespace ReleaseTools
{
    internal static class Program
    {
        [STAThread]
        public static int Run(string[] args)
        {
            // args[0] must equal one fixed verb, and args[1] is passed on as is.
            if (args == null || args.Length < 2 || args[0] != StringTable.GetString161()) { return 2; }
            try
            {
                bool handoff = false; string language = null, requestId = null;
                // Options start at index 2 and each may appear once; a repeat, an unknown argument
                // or a value option with nothing after it returns 2.
                for (int i = 2; i < args.Length; i++)
                {
                    if (args[i] == StringTable.GetString162() && !handoff) { handoff = true; }
                    else if (args[i] == StringTable.GetString163() && language == null && i + 1 < args.Length)
                    {
                        language = args[++i];
                        // Only two language values are accepted.
                        if (language != StringTable.GetString79() && language != StringTable.GetString81()) { return 2; }
                    }
                    else if (args[i] == StringTable.GetString164() && requestId == null && i + 1 < args.Length) { requestId = args[++i]; }
                    else { return 2; }
                }
                // The language and request id only apply to a handoff, so either one without the
                // handoff flag counts as bad usage.
                if (!handoff && (language != null || requestId != null)) { return 2; }
                return handoff ? Obnerix.Security.AutomaticUpdates.HandoffToRunningInstance(args[1], language, requestId)
                               : Obnerix.Security.AutomaticUpdates.RunBackgroundUpdater(args[1]);
            }
            catch { return 1; }
        }
    }
}
