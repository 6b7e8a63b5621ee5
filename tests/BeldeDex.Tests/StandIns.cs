using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using EvdeRio;
using Xunit;

// The tests share the stand-in site, the launcher's data folder and its settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeDex.Tests {
    /// <summary>
    /// Where stubs/setup.sh left the stand-ins, and what the tests do with them.
    /// </summary>
    internal static class StandIns {
        internal static readonly string Stubs;
        internal static readonly string Run;
        internal static readonly string Site;
        internal static readonly string DataRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-data");

        static StandIns() {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            Stubs = Path.Combine(folder, "stubs");
            Run = Path.Combine(Stubs, ".run");
            Site = Path.Combine(Run, "site");
            // LocalApplicationData (launcher log, settings, versions, check stamp) goes to a fresh folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        }

        internal static string NewFolder() {
            string path = Path.Combine(Path.GetTempPath(), "beldedex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static string AppData(params string[] parts) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio", Path.Combine(parts));
        }

        /// <summary>Writes a file and signs it with the stand-in publisher's key.</summary>
        internal static void WriteSigned(string path, string text) {
            File.WriteAllText(path, text, new UTF8Encoding(false));
            Wait(Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Stubs, "publish.sh") + "\" sign \"" + path + "\"") { UseShellExecute = false }));
        }

        internal static void Wait(Process process) {
            using (process) {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        internal static ClientManifest SiteManifest() {
            return LauncherSecurity.Serializer().Deserialize<ClientManifest>(File.ReadAllText(Path.Combine(Site, "sliv", "obnova.ini")));
        }

        internal static string Sha256(string path) {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Runs the update; on this host it ends at the DirectPlay step, which needs Windows' DISM.
        /// </summary>
        internal static void RunToWindowsStep(ClientUpdateEngine engine) {
            FileNotFoundException error = Assert.Throws<FileNotFoundException>(() => engine.Run());
            Assert.Contains("DISM", error.Message);
        }

        /// <summary>Installs the site's client into root as a completed install on Windows leaves it.</summary>
        internal static void InstallCompleted(string root) {
            RunToWindowsStep(new ClientUpdateEngine(root, DataRoot, 0, null));
            File.Copy(Path.Combine(Site, "sliv", "obnova.ini"), Path.Combine(root, "obnova.ini"));
            File.Copy(Path.Combine(Site, "sliv", "obnova.ini.sig"), Path.Combine(root, "obnova.ini.sig"));
            File.WriteAllText(Path.Combine(root, ".sliv-installed-version"), SiteManifest().version);
        }
    }
}
