/*
 * Scans the process arguments for Flow's switches and keeps the results in static properties,
 * which each new CommandLine overwrites.
 */
using System;
using System.Linq;

namespace Flow.Core
{
    /// <summary>Flow's switches: /uninstall, /launchsa, /openflowtray, /errorrelaunch (or with '-').</summary>
    public class CommandLine
    {
        public static bool UninstallInProgress { get; private set; }
        public static bool LaunchSaOnStartup { get; private set; }
        public static bool OpenFlowTray { get; private set; }
        public static bool ErrorRelaunch { get; private set; }
        /// <summary>
        /// This one is not set from the arguments; other code sets it.
        /// </summary>
        public static bool FlowAlreadyOpen { get; set; }

        public CommandLine(string[] args)
        {
            UninstallInProgress = HasSwitch(args, "uninstall");
            LaunchSaOnStartup = HasSwitch(args, "launchsa");
            OpenFlowTray = HasSwitch(args, "openflowtray");
            ErrorRelaunch = HasSwitch(args, "errorrelaunch");
        }

        private static bool HasSwitch(string[] args, string name)
        {
            // A switch is a single '/' or '-' followed by the name in any case, so "/Uninstall"
            // and "-LAUNCHSA" match, while "--uninstall" and "/" do not.
            return args.Any(arg => arg.Length > 1 && (arg[0] == '/' || arg[0] == '-') && String.Equals(arg.Substring(1), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
