using System;
using System.Windows.Forms;

namespace EvdeRio {
    internal static class Program {
        /// <summary>
        /// --apply-update &lt;pid&gt; &lt;target&gt; &lt;source&gt; replaces the installed launcher; a build
        /// started from versions\ promotes itself over --update-target; otherwise the window opens.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "--apply-update") return SelfUpdater.ApplyUpdate(args);
            int target = Array.IndexOf(args, "--update-target");
            if (SelfUpdater.TryPromoteMaintenanceCopy(target >= 0 && target + 1 < args.Length ? args[target + 1] : null)) return 0;
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
            return 0;
        }
    }
}
