using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace EvdeRio {
    /// <summary>
    /// Finds a game running from the game folder and starts the client on the locked server.
    /// </summary>
    internal static class GameLauncher {
        private static readonly string[] GameProcesses = { "jaldaren", "gta_sa", "slivhost" };

        /// <summary>
        /// The file name of a game process whose executable lies in the game folder, else null.
        /// </summary>
        internal static string GetRunningProcess(string root) {
            string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string name in GameProcesses) {
                foreach (Process process in Process.GetProcessesByName(name)) {
                    using (process) {
                        try {
                            string path = Path.GetFullPath(process.MainModule.FileName);
                            if (string.Equals(Path.GetDirectoryName(path), folder, StringComparison.OrdinalIgnoreCase)) return Path.GetFileName(path);
                        } catch { }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts jaldaren.exe from the game folder and waits for it. A non-zero exit code leaves a
        /// crash report, whose folder is returned; a normal exit returns null.
        /// </summary>
        internal static string Play(string root, LockedServerEndpoint server) {
            root = Path.GetFullPath(root);
            CrashDiagnostics.Prepare(root);
            DateTime started = DateTime.Now;
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "jaldaren.exe"),
                "-c -h " + server.Ip + " -p " + server.Port.ToString(CultureInfo.InvariantCulture)) { WorkingDirectory = root, UseShellExecute = false };
            using (Process game = Process.Start(info)) {
                LauncherDiagnostics.Write("game", "Started jaldaren.exe for " + server.Project);
                game.WaitForExit();
                if (game.ExitCode == 0) return null;
                return CrashDiagnostics.Capture(root, game.ExitCode, DateTime.Now - started, "Игра завершилась с кодом " + game.ExitCode);
            }
        }
    }
}
