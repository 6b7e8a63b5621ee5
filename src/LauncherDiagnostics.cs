/*
 * Appends timestamped, stage-tagged lines to launcher.log in a folder under the user's local
 * application data, swallowing every failure so logging can never break the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvdeRio {
    internal static class LauncherDiagnostics {
        private static readonly object Gate = new object();

        internal static void Write(string stage, string message) {
            try {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio");
                Directory.CreateDirectory(root);
                var text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + stage + "] " + (message ?? string.Empty) + Environment.NewLine;
                // The lock keeps concurrent callers in this process from interleaving appends, and
                // UTF8Encoding(false) writes no byte-order mark.
                lock (Gate) { File.AppendAllText(Path.Combine(root, "launcher.log"), text, new UTF8Encoding(false)); }
            } catch { }
        }
    }
}
