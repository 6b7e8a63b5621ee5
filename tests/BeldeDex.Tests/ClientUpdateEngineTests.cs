/*
 * Exercises ClientUpdateEngine against the update site that StandIns locates: a full install that
 * runs until the Windows components step, resuming a partial download, falling back to an already
 * installed client when the site lists a package it does not serve, the quick check, and refusal
 * while the game runs from the game folder. Each test works in its own folder from
 * StandIns.NewFolder, and the one test that rewrites site files puts their saved bytes back in a
 * finally block, because every test reads the same site.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvdeRio;
using Xunit;

namespace BeldeDex.Tests {
    public class ClientUpdateEngineTests {
        [Fact]
        public void RunInstallsEveryPackageThenStopsAtTheWindowsStep() {
            string root = StandIns.NewFolder();
            // A file the test expects Run to delete, as checked after the run.
            Directory.CreateDirectory(Path.Combine(root, "cleo"));
            File.WriteAllText(Path.Combine(root, "cleo", "old-voice.asi"), "old");
            // An outdated file is replaced in place (MoveFileEx).
            File.WriteAllBytes(Path.Combine(root, "samp.dll"), new byte[200000]);
            var progress = new List<UpdateProgressInfo>();

            // RunToWindowsStep asserts that Run throws a FileNotFoundException naming DISM, so
            // every step before the Windows one has already run.
            StandIns.RunToWindowsStep(new ClientUpdateEngine(root, StandIns.DataRoot, 0, progress.Add));

            foreach (ManifestPackage package in StandIns.SiteManifest().files) {
                // An archive package is checked by each entry in its installedFiles; a plain file
                // gets a single entry built from the package's own path and sha256, so one loop
                // covers both kinds.
                foreach (InstalledFileEntry file in package.archive ? package.installedFiles : new List<InstalledFileEntry> { new InstalledFileEntry { path = package.path, sha256 = package.sha256 } })
                    Assert.Equal(file.sha256, StandIns.Sha256(Path.Combine(root, file.path)));
            }
            // No download leftovers may remain: neither the cef.7z archive nor the
            // gta3.img.tmp.parts folder.
            Assert.False(File.Exists(Path.Combine(root, "cef.7z")));
            Assert.False(Directory.Exists(Path.Combine(root, "models", "gta3.img.tmp.parts")));
            Assert.False(File.Exists(Path.Combine(root, "cleo", "old-voice.asi")));
            // The last report carries the Windows step's title with Overall at 97, so progress
            // stops short of 100 when Run ends there.
            Assert.Equal("Проверяем компоненты Windows...", progress.Last().Title);
            Assert.Equal(97, progress.Last().Overall);
            // Nothing counts as installed before every step has passed.
            Assert.False(File.Exists(Path.Combine(root, ".sliv-installed-version")));
        }

        [Fact]
        public void RunContinuesAPartialDownloadWithARange() {
            string root = StandIns.NewFolder();
            ManifestPackage sounds = StandIns.SiteManifest().files.Single(p => p.path == "data/sounds.dat");
            string temporary = Path.Combine(root, "data", "sounds.dat.tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(temporary));
            byte[] body = File.ReadAllBytes(Path.Combine(StandIns.Site, "sliv", "files", "data", "sounds.dat"));
            // Keeps the first three quarters of the real file as the partial download; for a
            // 1000-byte file that is 750 bytes in sounds.dat.tmp.
            File.WriteAllBytes(temporary, body.Take(body.Length * 3 / 4).ToArray());
            // The sidecar holds the hash the partial file belongs to; the test expects it to be
            // gone once the download completes.
            File.WriteAllText(temporary + ".expected-sha256", sounds.sha256);
            var progress = new List<UpdateProgressInfo>();

            StandIns.RunToWindowsStep(new ClientUpdateEngine(root, StandIns.DataRoot, 0, progress.Add));

            Assert.Equal(sounds.sha256, StandIns.Sha256(Path.Combine(root, "data", "sounds.dat")));
            // The first progress of that download already counts the three quarters on disk.
            Assert.True(progress.First(p => p.Title.StartsWith("Скачивание:") && p.Title.Contains("sounds.dat")).Current >= 75);
            Assert.False(File.Exists(temporary + ".expected-sha256"));
        }

        [Fact]
        public async Task MissingPackageFallsBackToTheVerifiedInstalledClientOrFails() {
            string installed = StandIns.NewFolder();
            // A completed install of the site's client, which the fallback run later reports as
            // version 3.2.1.
            StandIns.InstallCompleted(installed);
            string sliv = Path.Combine(StandIns.Site, "sliv");
            string[] names = { "obnova.ini", "manifest-chunks.json", "client-version-chunks.json" };
            // Six entries, each of the three names plus its .sig, saved so the finally block can
            // restore the site for later tests.
            var saved = names.SelectMany(n => new[] { n, n + ".sig" }).ToDictionary(n => n, n => File.ReadAllBytes(Path.Combine(sliv, n)));
            try {
                // The site publishes a manifest before the package it lists.
                ClientManifest next = StandIns.SiteManifest();
                next.version = "3.2.2";
                // The site has no data/next.dat to serve, so this listed package cannot be
                // downloaded.
                next.files.Add(new ManifestPackage { path = "data/next.dat", url = "https://updates.example/sliv/files/data/next.dat", size = 10, sha256 = new string('a', 64) });
                string text = EvdeRio.LauncherSecurity.Serializer().Serialize(next);
                // Both manifest files get the same text, and each file is re-signed so that its
                // signature still checks.
                StandIns.WriteSigned(Path.Combine(sliv, "obnova.ini"), text);
                StandIns.WriteSigned(Path.Combine(sliv, "manifest-chunks.json"), text);
                StandIns.WriteSigned(Path.Combine(sliv, "client-version-chunks.json"), "{\"version\":\"3.2.2\"}");

                ClientUpdateEngine empty = new ClientUpdateEngine(StandIns.NewFolder(), StandIns.DataRoot, 0, null);
                // The run on an empty folder goes on another task, and its expected
                // InvalidDataException is awaited at the end.
                Task<InvalidDataException> failure = Task.Run(() => Assert.Throws<InvalidDataException>(() => empty.Run()));
                ClientUpdateEngine fallback = new ClientUpdateEngine(installed, StandIns.DataRoot, 0, null);
                // The installed folder's run completes without throwing and keeps reporting the
                // installed version.
                fallback.Run();
                Assert.Equal("3.2.1", fallback.InstalledVersion);
                Assert.StartsWith("Сайт опубликовал manifest.json раньше файла обновления.", (await failure).Message);
            } finally {
                foreach (var file in saved) File.WriteAllBytes(Path.Combine(sliv, file.Key), file.Value);
            }
        }

        [Fact]
        public void QuickCheckLooksAtTheCefLaunchFiles() {
            string root = StandIns.NewFolder();
            StandIns.InstallCompleted(root);
            Assert.False(new ClientUpdateEngine(root, StandIns.DataRoot, 0, null).NeedsUpdateQuick());

            // Appending one space changes the file's bytes, and that change alone flips the quick
            // check to true.
            File.AppendAllText(Path.Combine(root, "cef", "amazing", "auth-app.html"), " ");
            Assert.True(new ClientUpdateEngine(root, StandIns.DataRoot, 0, null).NeedsUpdateQuick());
        }

        [Fact]
        public void RunIsRefusedWhileTheGameRunsFromTheGameFolder() {
            string root = StandIns.NewFolder();
            File.Copy(Path.Combine(StandIns.Run, "jaldaren.exe"), Path.Combine(root, "jaldaren.exe"));
            var start = new ProcessStartInfo(Path.Combine(root, "jaldaren.exe")) { UseShellExecute = false };
            // This variable is set only in the child's environment, not in the test process.
            start.EnvironmentVariables["JALDAREN_SECONDS"] = "30";
            using (Process game = Process.Start(start)) {
                try {
                    Assert.Equal("jaldaren.exe", GameLauncher.GetRunningProcess(root));
                    // A folder that holds no game gives null: the match is made on the
                    // executable's folder, not on its name.
                    Assert.Null(GameLauncher.GetRunningProcess(StandIns.NewFolder()));
                    var error = Assert.Throws<ClientGameRunningException>(() => new ClientUpdateEngine(root, StandIns.DataRoot, 0, null).Run());
                    Assert.Contains("jaldaren.exe", error.Message);
                } finally {
                    // Killed in finally, so the game never outlives a failed assertion.
                    game.Kill();
                }
            }
        }
    }
}
