/*
 * Checks SelfUpdater: the check that saves a newer launcher build under versions and starts it,
 * the stamp file that skips a recent check, and the argument check of --apply-update. Started
 * builds are found through the command lines in /proc and killed, so none of them outlives a test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvdeRio;
using Xunit;

namespace BeldeDex.Tests {
    public class SelfUpdaterTests {
        private static string Stamp() {
            return StandIns.AppData("Launcher", "last-successful-launcher-check.txt");
        }

        /// <summary>Ends the processes whose command line names path. A started process names it
        /// only once it runs, so with wait this looks again for up to ten seconds.</summary>
        private static int EndStarted(string path, bool wait = false) {
            int ended = 0;
            // The loop stops at the first look that ends a process; without wait it makes one
            // look, and with wait it makes up to 100 looks 100 ms apart.
            for (int look = 0; ended == 0 && look < (wait ? 100 : 1); look++) {
                if (look > 0) System.Threading.Thread.Sleep(100);
                // Only folders whose names are all digits are process ids.
                foreach (string folder in Directory.GetDirectories("/proc").Where(f => Path.GetFileName(f).All(char.IsDigit))) {
                    // A process that exits or denies access between listing and reading is skipped
                    // by the catches below.
                    try {
                        if (!File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(path)) continue;
                        using (Process process = Process.GetProcessById(int.Parse(Path.GetFileName(folder)))) process.Kill();
                        ended++;
                    } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
                }
            }
            return ended;
        }

        [Fact]
        public void CheckAndStartSavesChecksAndStartsTheNewerBuild() {
            // Deleting the stamp keeps the check from being skipped as recent.
            File.Delete(Stamp());
            string saved = StandIns.AppData("Launcher", "versions", "2.0.142", "BeldeDex.exe");
            string notice = Path.Combine(StandIns.Site, "sliv", "launcher.json");
            try {
                // 2.0.141 is older than the site's 2.0.142, so the check returns true after saving
                // the build whose hash launcher.json lists.
                Assert.True(SelfUpdater.CheckAndStart("2.0.141", null));
                LauncherUpdateDocument remote = LauncherSecurity.Serializer().Deserialize<LauncherUpdateDocument>(File.ReadAllText(notice));
                Assert.Equal(remote.sha256, StandIns.Sha256(saved));
                // Exactly one process must have been started from the saved path.
                Assert.Equal(1, EndStarted(saved, true));
            } finally {
                // Ends the build here too in case an assertion failed before the one above.
                EndStarted(saved);
            }

            // A version with only major and minor parts is saved under versions/x.y.0.
            string published = File.ReadAllText(notice);
            string twoParts = StandIns.AppData("Launcher", "versions", "2.1.0", "BeldeDex.exe");
            try {
                // The version string becomes 2.1 and the file is re-signed, and the build is
                // expected under versions/2.1.0.
                StandIns.WriteSigned(notice, published.Replace("\"2.0.142\"", "\"2.1\""));
                File.Delete(Stamp());
                Assert.True(SelfUpdater.CheckAndStart("2.0.141", null));
                Assert.Equal(1, EndStarted(twoParts, true));
            } finally {
                EndStarted(twoParts);
                // Restores the published notice and its signature for the later checks.
                StandIns.WriteSigned(notice, published);
            }

            File.Delete(Stamp());
            string last = null;
            // When the current version equals the site's, the check returns false, reports that
            // the launcher is up to date, and writes the stamp.
            Assert.False(SelfUpdater.CheckAndStart("2.0.142", (percent, text) => last = text));
            Assert.Equal("Лаунчер актуален — версия 2.0.142", last);
            Assert.True(File.Exists(Stamp()));
        }

        [Fact]
        public void CheckAndStartIsSkippedWhileTheStampIsFresh() {
            Directory.CreateDirectory(Path.GetDirectoryName(Stamp()));
            // A stamp holding the current UTC time in round-trip form counts as fresh: the
            // callback is never called and the check returns false.
            File.WriteAllText(Stamp(), DateTime.UtcNow.ToString("O"));
            bool asked = false;
            Assert.False(SelfUpdater.CheckAndStart("2.0.141", (percent, text) => asked = true));
            Assert.False(asked);
            File.Delete(Stamp());
        }

        [Fact]
        public void ApplyUpdateArgumentsAreCheckedAtTheStart() {
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BeldeDex.exe");
            // Runs the built launcher under mono with --apply-update x y z.
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + launcher + "\" --apply-update x y z") { UseShellExecute = false })) {
                process.WaitForExit();
                // ApplyUpdate exits with code 20 for these arguments.
                Assert.Equal(20, process.ExitCode);
            }
        }
    }
}
