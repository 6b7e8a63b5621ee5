/*
 * Keeps the launcher current in stages that run as separate processes. CheckAndStart, at most once
 * per fifteen minutes after a finished check, fetches a signed version document, downloads a newer
 * executable, verifies its size and SHA-256, and stores it in a per-version folder under local
 * application data. It then starts that copy with the running launcher's path.
 * TryPromoteMaintenanceCopy acts only inside such a copy: it copies itself to a helper executable
 * and starts it with an apply-update flag, its own process id, the install target and its own
 * path. ApplyUpdate, running in the helper, waits for that process to exit, swaps the file in with
 * a backup and launches it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace EvdeRio {
    internal static class SelfUpdater {
        /// <summary>
        /// Returns true only when a helper process was started; any failure is logged and returns
        /// false. A null or blank explicitTarget means the target comes from the parent launcher or
        /// else from the game folder.
        /// </summary>
        internal static bool TryPromoteMaintenanceCopy(string explicitTarget = null) {
            try {
                string currentPath = Path.GetFullPath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                string updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio", "Launcher", "versions") + Path.DirectorySeparatorChar;
                // The trailing separator on updateRoot makes a sibling folder whose name merely
                // starts with "versions" fail this test.
                if (!currentPath.StartsWith(updateRoot, StringComparison.OrdinalIgnoreCase)) return false;
                string target = string.IsNullOrWhiteSpace(explicitTarget) ? TryGetParentLauncherPath(currentPath) : Path.GetFullPath(explicitTarget);
                var installLocations = new System.Collections.Generic.List<string>();
                string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio", "launcher-settings.json");
                // A missing or unreadable settings file is ignored, leaving only the default
                // folder as a candidate.
                if (File.Exists(settingsPath)) {
                    try {
                        var settings = LauncherSecurity.Serializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(settingsPath));
                        object savedPath;
                        if (settings != null && settings.TryGetValue("gamePath", out savedPath) && savedPath != null)
                            installLocations.Add(Convert.ToString(savedPath, System.Globalization.CultureInfo.InvariantCulture));
                    } catch { }
                }
                // The default folder is tried after the saved path.
                installLocations.Add(@"C:\JaldarenStudio");
                // A folder counts as the game root only if jaldaren.exe exists in it. The first
                // such candidate wins, in the order they were added.
                if (string.IsNullOrWhiteSpace(target)) {
                    string gameRoot = null;
                    foreach (string candidate in installLocations) {
                        if (string.IsNullOrWhiteSpace(candidate)) continue;
                        string normalizedCandidate;
                        try { normalizedCandidate = Path.GetFullPath(candidate.Trim()); } catch { continue; }
                        if (File.Exists(Path.Combine(normalizedCandidate, "jaldaren.exe"))) { gameRoot = normalizedCandidate; break; }
                    }
                    if (string.IsNullOrWhiteSpace(gameRoot)) return false;
                    target = Path.Combine(gameRoot, "BeldeDex.exe");
                }
                // Nothing to promote when this copy already is the target file.
                if (string.Equals(target, currentPath, StringComparison.OrdinalIgnoreCase)) return false;
                string helperDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio", "Launcher", "helpers");
                Directory.CreateDirectory(helperDirectory);
                // The helper name includes this process id, so separate runs do not collide; an
                // existing file of that name is overwritten.
                string helperPath = Path.Combine(helperDirectory, "BeldeDex-update-" + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".exe");
                File.Copy(currentPath, helperPath, true);
                // The four arguments match what ApplyUpdate expects: the flag, this process id to
                // wait for, the target to replace and this executable as the source.
                ProcessStartInfo promotion = new ProcessStartInfo(helperPath) { WorkingDirectory = helperDirectory, UseShellExecute = false, Arguments = "--apply-update " + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + QuoteArgument(target) + " " + QuoteArgument(currentPath) };
                Process.Start(promotion);
                LauncherDiagnostics.Write("launcher-promote", "Promoting maintenance copy to " + target);
                return true;
            } catch (Exception ex) {
                LauncherDiagnostics.Write("launcher-promote", ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        private static string TryGetParentLauncherPath(string current) {
            try {
                int parentId = 0;
                // WMI's Win32_Process is queried because Process exposes no parent id; only the
                // first row is read.
                using (System.Management.ManagementObjectSearcher search = new System.Management.ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId=" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                using (System.Management.ManagementObjectCollection values = search.Get())
                    foreach (System.Management.ManagementObject value in values) { parentId = Convert.ToInt32(value["ParentProcessId"], System.Globalization.CultureInfo.InvariantCulture); break; }
                // Still 0 when the query returned no row.
                if (parentId <= 0) return null;
                using (System.Diagnostics.Process parent = System.Diagnostics.Process.GetProcessById(parentId)) {
                    string parentPath = Path.GetFullPath(parent.MainModule.FileName);
                    string parentName = Path.GetFileName(parentPath);
                    // The parent is accepted only if its file exists, it is not this executable,
                    // and its name contains "BeldeDex". Any other parent gives null.
                    if (File.Exists(parentPath) && !string.Equals(parentPath, current, StringComparison.OrdinalIgnoreCase) && parentName.IndexOf("BeldeDex", StringComparison.OrdinalIgnoreCase) >= 0) return parentPath;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash; null gives
        /// an empty quoted string.
        /// </summary>
        private static string QuoteArgument(string value) {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static string CheckStampPath() {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio", "Launcher");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "last-successful-launcher-check.txt");
        }

        private static bool RecentlyChecked() {
            try {
                string stamp = CheckStampPath();
                // The stamp's last write time decides, not its contents: written 10 minutes ago
                // skips the check, 16 minutes ago runs it. Any error counts as not checked.
                return File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromMinutes(15);
            } catch { return false; }
        }

        private static void MarkChecked() {
            // A failed write is ignored; the next start simply checks again.
            try { File.WriteAllText(CheckStampPath(), DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture), new System.Text.UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Returns true only when a verified newer copy has been started; every failure returns
        /// false, so the current launcher keeps running.
        /// </summary>
        internal static bool CheckAndStart(string currentVersion, Action<int,string> progress) {
            if (RecentlyChecked()) return false;
            try {
                if (progress != null) progress(5, "Получаем подписанную версию...");
                byte[] jsonBytes; string signature; string error;
                // The ticks value makes each request URL unique.
                string url = "https://launcher-updates.example/sliv/launcher.json?launcher=" + Uri.EscapeDataString(currentVersion) + "&check=" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A failed download or signature check returns without writing the stamp, so the
                // next start tries again.
                if (!LauncherSecurity.TryDownloadSigned(url, out jsonBytes, out signature, out error, 15000)) {
                    if (progress != null) progress(100, "Проверка недоступна — открываем лаунчер");
                    return false;
                }
                LauncherUpdateDocument remote = LauncherSecurity.Serializer().Deserialize<LauncherUpdateDocument>(System.Text.Encoding.UTF8.GetString(jsonBytes));
                // Each of these ends with a stamp: no document, an untrusted download URL, a
                // declared size under 256 KiB (262,144 bytes), or a version that is not newer.
                if (remote == null || !LauncherSecurity.TrustedHttpsUrl(remote.url) || remote.size < 256L * 1024L || !IsNewer(remote.version, currentVersion)) {
                    MarkChecked();
                    if (progress != null) progress(100, "Лаунчер актуален — версия " + currentVersion);
                    return false;
                }
                if (progress != null) progress(20, "Найдена версия лаунчера " + remote.version);
                Version newVersion;
                // IsNewer already parsed the string; this parse yields the Version object for the
                // folder name.
                if (!Version.TryParse(remote.version, out newVersion)) throw new System.IO.InvalidDataException("Сервер вернул некорректную версию лаунчера.");
                // A two-part version has Build -1 and ToString(3) would throw, so "1.5" is mapped
                // to the folder "1.5.0".
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldarenStudio", "Launcher", "versions", (newVersion.Build < 0 ? new Version(newVersion.Major, newVersion.Minor, 0) : newVersion).ToString(3));
                Directory.CreateDirectory(directory);
                string verified = Path.Combine(directory, "BeldeDex.exe");
                // The download happens even when a matching file already exists in the folder.
                var data = DownloadVerifiedExecutable(remote, progress);
                if (progress != null) progress(90, "Проверяем SHA-256 новой версии...");
                // An existing file with the right hash is kept; otherwise it is overwritten with
                // the verified bytes.
                if (!File.Exists(verified) || !String.Equals(Hash(File.ReadAllBytes(verified)), remote.sha256, StringComparison.OrdinalIgnoreCase)) File.WriteAllBytes(verified, data);
                // The file is hashed again from disk, which catches a failed or partial write.
                if (!String.Equals(Hash(File.ReadAllBytes(verified)), remote.sha256, StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Сохранённый лаунчер не прошёл проверку SHA-256.");
                if (progress != null) progress(95, "Запускаем проверенную версию...");
                // The new copy receives the path of the running executable as the target it should
                // replace.
                Process.Start(new ProcessStartInfo(verified) { WorkingDirectory = directory, Arguments = "--update-target " + QuoteArgument(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), UseShellExecute = true });
                MarkChecked();
                if (progress != null) progress(100, "Перезапускаем лаунчер");
                return true;
            } catch (Exception ex) {
                LauncherDiagnostics.Write("launcher-update", ex.GetType().Name + ": " + ex.Message);
                if (progress != null) progress(100, "Обновление лаунчера: " + ex.Message);
                return false;
            }
        }

        private static byte[] DownloadVerifiedExecutable(LauncherUpdateDocument remote, Action<int,string> progress) {
            Exception lastError = null;
            // Up to three attempts. Each must match both the declared size and the hash; after the
            // third failure the last error is kept as the inner exception.
            for (int attempt = 1; attempt <= 3; attempt++) {
                try {
                    // A query separator is chosen by whether the URL already has one: "…/x.exe"
                    // gets "?launcher=", "…/x.exe?a=1" gets "&launcher=".
                    string url = remote.url + (remote.url.IndexOf('?') >= 0 ? "&" : "?") + "launcher=" + Uri.EscapeDataString(remote.version) + "&attempt=" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&nocache=" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Download percent 0..100 is mapped onto 20..85 overall, e.g. 50 gives 20 + 50
                    // * 65 / 100 = 52; the size cap is 64 MiB (67,108,864 bytes).
                    byte[] bytes = LauncherSecurity.DownloadBytes(url, 64 * 1024 * 1024, delegate(int value) { if (progress != null) progress(20 + value * 65 / 100, "Загрузка лаунчера " + remote.version + " — " + value + "%"); }, 45000);
                    string hash = Hash(bytes);
                    if (bytes.LongLength == remote.size && String.Equals(hash, remote.sha256, StringComparison.OrdinalIgnoreCase)) return bytes;
                    lastError = new System.IO.InvalidDataException("SHA-256 не совпал, попытка " + attempt + " из 3.");
                    LauncherDiagnostics.Write("launcher-update", "Hash mismatch attempt=" + attempt + " size=" + bytes.LongLength + "/" + remote.size + " hash=" + hash);
                } catch (Exception ex) { lastError = ex; LauncherDiagnostics.Write("launcher-update", "Download attempt=" + attempt + " failed: " + ex.Message); }
            }
            throw new System.IO.InvalidDataException("Не удалось получить целое обновление после трёх попыток.", lastError);
        }

        /// <summary>
        /// Exit codes: 20 for a wrong argument count or unparsable process id, 21 after all copy
        /// attempts failed, 0 on success; args[0] is not inspected here.
        /// </summary>
        internal static int ApplyUpdate(string[] args) {
            if (args.Length != 4) return 20;
            int waitId;
            if (!int.TryParse(args[1], out waitId)) return 20;
            // Waits up to five minutes; an already exited process makes GetProcessById throw,
            // which is ignored.
            try { using (Process old = Process.GetProcessById(waitId)) old.WaitForExit(300000); } catch {}
            string target = Path.GetFullPath(args[2]); string source = Path.GetFullPath(args[3]);
            // The backup keeps the replaced file; the temporary copy carries this process id in
            // its name.
            string backup = target + ".previous"; string copy = target + ".update-" + Process.GetCurrentProcess().Id + ".tmp";
            bool copied = false;
            // 120 tries with a 500 ms sleep after each failure give about a minute of retries
            // while the target is still locked.
            for (int attempt=0; attempt<120; attempt++) {
                try {
                    // Once the swap succeeded, a failed start retries only the start, not the
                    // copy.
                    if (!copied) {
                        File.Copy(source, copy, true);
                        if (!String.Equals(Hash(File.ReadAllBytes(copy)), Hash(File.ReadAllBytes(source)), StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Update copy hash mismatch");
                        // File.Replace needs an existing target, so a first install moves the copy
                        // into place instead.
                        if (File.Exists(target)) File.Replace(copy, target, backup, true); else File.Move(copy, target);
                        copied = true;
                    }
                    Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = true });
                    // The source is deleted only after the target started; a failure to delete is
                    // ignored.
                    try { File.Delete(source); } catch {}
                    return 0;
                } catch (Exception ex) { LauncherDiagnostics.Write("launcher-apply", ex.Message); System.Threading.Thread.Sleep(500); }
            }
            // Removes a leftover temporary copy after all attempts failed.
            try { if (File.Exists(copy)) File.Delete(copy); } catch {}
            return 21;
        }

        /// <summary>
        /// Compares numerically, e.g. "1.4.10" is newer than "1.4.9", and "1.5" is newer than
        /// "1.4.9"; if either string fails to parse the result is false.
        /// </summary>
        private static bool IsNewer(string remote, string current) { Version a,b; return Version.TryParse(remote, out a) && Version.TryParse(current, out b) && a > b; }
        /// <summary>
        /// Lower-case hex without dashes, 64 characters, matching the comparisons above.
        /// </summary>
        private static string Hash(byte[] data) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant(); }
    }
}
