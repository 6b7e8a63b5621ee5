/*
 * Brings a local game client folder in line with a signed package list. It picks a manifest from a
 * signed version document, a signed inventory, locally cached signed copies or a bundled fallback.
 * Each package is checked against the disk by size and SHA-256, and the ones that differ are
 * copied from a bundled folder or downloaded whole or in verified, resumable chunks. Archives are
 * unpacked into a stage folder, every extracted file is verified, and only then is it moved into
 * place. Run drives a full pass with retries for changed hashes and HTTP 404, while
 * NeedsUpdateQuick only answers whether such a pass is needed. State shared between calls is the
 * hash cache persisted as JSON in the root, the receipt manifest read from obnova.ini, and the
 * forward-only overall progress value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvdeRio
{
    /// <summary>
    /// One instance serves one root folder. The constructor loads the hash cache, and Run,
    /// RunManifest and NeedsUpdateQuick set InstalledVersion and completedManifest, which stay set
    /// for later calls on the same instance.
    /// </summary>
    internal sealed class ClientUpdateEngine
    {
        /// <summary>
        /// Used only by ReplaceFile when the destination already exists. SetLastError lets
        /// Marshal.GetLastWin32Error report why the move failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existingFile, string newFile, int flags);

        /// <summary>
        /// Set to the version of the manifest being applied before any file work starts.
        /// TryContinueWithVerifiedInstalledClient sets it to the locally installed version instead
        /// when it falls back to that client.
        /// </summary>
        internal string InstalledVersion { get; private set; }
        /// <summary>
        /// When true, RunManifest ignores the obnova.ini receipt, PackageUnchanged returns false,
        /// and ValidInstalled skips the hash cache, so every file is hashed again.
        /// </summary>
        internal bool FullVerification;
        /// <summary>Manifest of the last completed installation (obnova.ini receipt).</summary>
        private ClientManifest completedManifest;

        /// <summary>True when the launch-critical files also matched the trusted receipt.</summary>
        private bool completedLaunchChainValid;

        /// <summary>
        /// Invoked through WaitForResume at every Report, at the start of each InstallPackage and
        /// before each read of a download. A delegate that blocks holds the worker at that point
        /// until it returns.
        /// </summary>
        internal Action PauseCheckpoint;

        /// <summary>
        /// Without a delegate this does nothing, so pausing is optional for callers.
        /// </summary>
        private void WaitForResume()
        {
            if (PauseCheckpoint != null)
            {
                PauseCheckpoint();
            }
        }

        /// <summary>
        /// Stored as a full path so that SafeJoin can compare joined paths against it by prefix.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Holds the bundled fallback-manifest.json, the packages folder used for offline installs
        /// and tools\7za.exe. It is used as given and not turned into a full path.
        /// </summary>
        private readonly string dataRoot;
        /// <summary>
        /// Keys are Normalize(relative) values. Each entry keeps size, last-write ticks and hash,
        /// and ValidInstalled trusts an entry only while the file's size and ticks are unchanged.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// May be null; Report then only updates lastReportedOverall.
        /// </summary>
        private readonly Action<UpdateProgressInfo> callback;
        private readonly string cachePath;
        /// <summary>
        /// A value of 0 means downloads are not throttled.
        /// </summary>
        private readonly long speedLimitBytesPerSecond;
        /// <summary>
        /// The highest overall percentage reported so far. Report never lets the visible bar go
        /// below it.
        /// </summary>
        private int lastReportedOverall;

        internal ClientUpdateEngine(string root, string dataRoot, int speedIndex, Action<UpdateProgressInfo> callback)
        {
            this.root = Path.GetFullPath(root);
            this.dataRoot = dataRoot;
            this.callback = callback;
            // The mapping is 3 to 1 MiB/s, 2 to 5 MiB/s (5,242,880 bytes) and 1 to 10 MiB/s. Any
            // other index, such as 0, 4 or a negative value, gives 0, meaning no limit.
            speedLimitBytesPerSecond = speedIndex == 3 ? 1024L * 1024L : speedIndex == 2 ? 5L * 1024L * 1024L : speedIndex == 1 ? 10L * 1024L * 1024L : 0L;
            // The index file sits inside the game folder itself, so it travels with the
            // installation.
            cachePath = Path.Combine(this.root, ".sliv-file-index.json");
            // LoadCache swallows its own errors, so a damaged index only means files get hashed
            // again.
            LoadCache();
        }

        /// <summary>
        /// Runs one full update pass. It loads a manifest and applies it through RunManifest,
        /// retrying on hash changes and on missing packages, and returns only after the client is
        /// verified or a fallback is accepted.
        /// </summary>
        internal void Run()
        {
            Directory.CreateDirectory(root);
            // No file is touched while a game process from this folder is running. Downloaded
            // files already on disk are left in place.
            string runningProcess = GameLauncher.GetRunningProcess(root);
            if (runningProcess != null)
            {
                throw new ClientGameRunningException("Закройте игру перед проверкой или установкой. Найден процесс: " + runningProcess + ". Скачанные файлы сохранены.");
            }
            Report(1, 0, "Получаем список файлов...", "Проверяем подпись владельца");
            ClientManifest manifest = LoadManifest();
            // These are two independent budgets: at most three hash mismatches and at most five
            // HTTP 404 responses, counted over the whole call.
            int hashRetries = 0;
            int manifestRetries = 0;
            while (true)
            {
                try
                {
                    // Any exception other than these two cases ends Run. The break is reached only
                    // after a pass completes.
                    RunManifest(manifest);
                    break;
                }
                catch (PackageHashMismatchException error)
                {
                    hashRetries++;
                    if (hashRetries >= 3)
                    {
                        throw;
                    }
                    Report(1, 0, "На сайте вышла новая версия...", "Обновляем подписанный список файлов");
                    ClientManifest freshManifest = LoadFreshManifest();
                    Version currentManifestVersion;
                    Version freshManifestVersion;
                    // A fresh manifest with a lower version than the current one is rejected
                    // instead of being applied. If either version fails to parse, this check is
                    // skipped and the fresh manifest is used.
                    if (Version.TryParse(manifest.version, out currentManifestVersion) && Version.TryParse(freshManifest.version, out freshManifestVersion) && freshManifestVersion < currentManifestVersion)
                    {
                        throw new InvalidDataException("Сайт вернул старую версию списка файлов. Повторите проверку позже.");
                    }
                    // The failed package is looked up in the fresh manifest by path,
                    // case-insensitively, so a package that was removed from the release stops the
                    // retry.
                    ManifestPackage replacement = freshManifest.files.Find(p => string.Equals(p.path, error.PackagePath, StringComparison.OrdinalIgnoreCase));
                    if (replacement == null)
                    {
                        throw new InvalidDataException("Пакет исчез из нового списка файлов. Повторите проверку позже.");
                    }
                    // The fresh list still expects the same hash that just failed, so the site has
                    // not caught up yet. The loop waits 1.5 s before downloading again instead of
                    // retrying at once.
                    if (string.Equals(replacement.sha256, error.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        Thread.Sleep(1500);
                    }
                    manifest = freshManifest;
                }
                catch (Exception error)
                {
                    if (!IsHttpNotFound(error))
                    {
                        throw;
                    }
                    manifestRetries++;
                    // On the fifth 404 the engine tries the already installed client before giving
                    // up with an explanation of the publishing order.
                    if (manifestRetries >= 5)
                    {
                        if (TryContinueWithVerifiedInstalledClient())
                        {
                            break;
                        }
                        throw new InvalidDataException("Сайт опубликовал manifest.json раньше файла обновления. Лаунчер повторил запрос пять раз, но пакет всё ещё отсутствует. Загрузите файлы из папки packages на сайт и только после них замените manifest.json и manifest.json.sig.", error);
                    }
                    // The waits are 2, 4, 7 and then 10 s for retries one to four, or 23 s in
                    // total before the fifth 404 ends the loop.
                    int delay = manifestRetries == 1 ? 2 : manifestRetries == 2 ? 4 : manifestRetries == 3 ? 7 : 10;
                    Report(1, 0, "Сервер публикует обновление...", "Пакет ещё не появился • повтор через " + delay + " сек");
                    LauncherDiagnostics.Write("update-404", "Package is not published yet; retry " + manifestRetries.ToString(CultureInfo.InvariantCulture) + "/5");
                    Thread.Sleep(delay * 1000);
                    // A failed refresh is only logged. The loop then retries with the manifest it
                    // already had.
                    try
                    {
                        manifest = LoadFreshManifest();
                    }
                    catch (Exception refreshError)
                    {
                        LauncherDiagnostics.Write("update-refresh", refreshError.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the already installed local client, checked against a signed manifest of the
        /// same version, when the new package is still missing on the website.
        /// </summary>
        private bool TryContinueWithVerifiedInstalledClient()
        {
            // With no installed-version marker there is nothing to fall back to, so the method
            // returns false at once.
            string installedVersionPath = Path.Combine(root, ".sliv-installed-version");
            string installedVersion = File.Exists(installedVersionPath) ? File.ReadAllText(installedVersionPath).Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(installedVersion))
            {
                return false;
            }

            // Only signed copies are considered, in this order: previous cache, current cache,
            // then the bundled fallback. The first one that parses, validates, names the installed
            // version and whose every package is already on disk is accepted.
            string[] candidates = new[]
            {
                Path.Combine(root, ".sliv-signed-manifest.previous.json"),
                Path.Combine(root, ".sliv-signed-manifest.json"),
                Path.Combine(dataRoot, "fallback-manifest.json")
            };
            foreach (string path in candidates)
            {
                byte[] data;
                string signature;
                if (!LauncherSecurity.TryReadSigned(path, out data, out signature))
                {
                    continue;
                }
                ClientManifest candidate;
                try
                {
                    // A copy that fails to parse or validate is skipped instead of aborting the
                    // fallback search.
                    candidate = DeserializeManifest(data);
                    ValidateManifest(candidate);
                }
                catch
                {
                    continue;
                }
                // The version comparison is a case-insensitive string compare, not a parsed
                // Version compare, so "1.2" and "1.2.0" do not match.
                if (!string.Equals(candidate.version, installedVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                bool complete = true;
                // PackageInstalled may hash every file of the candidate, so this loop can take as
                // long as a full verification.
                foreach (ManifestPackage package in candidate.files)
                {
                    if (!PackageInstalled(package))
                    {
                        complete = false;
                        break;
                    }
                }
                if (!complete)
                {
                    continue;
                }

                // On acceptance the method records the version and flushes hashes computed during
                // the check. It does not write a new receipt.
                InstalledVersion = installedVersion;
                SaveCache();
                Report(100, 100, "Установленный клиент проверен", "Сайт обновляется • запускаем безопасную версию " + installedVersion);
                LauncherDiagnostics.Write("update-fallback", "Verified installed client " + installedVersion + " while new package returned HTTP 404");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the exception and all inner exceptions. It returns true for a WebException
        /// carrying a 404 response or for any message containing "HTTP 404", so a wrapped 404 still
        /// counts.
        /// </summary>
        private static bool IsHttpNotFound(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                WebException web = current as WebException;
                HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return true;
                }
                if (current.Message != null && current.Message.IndexOf("HTTP 404", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies one manifest. It validates the manifest, may finish at once when the receipt
        /// matches, verifies every package, installs the missing ones, removes obsolete files,
        /// checks runtime components and finally writes the completion state.
        /// </summary>
        private void RunManifest(ClientManifest manifest)
        {
            ValidateManifest(manifest);
            // InstalledVersion is set before any work, so it already names the target version even
            // if the pass later throws.
            InstalledVersion = manifest.version;
            // One obnova.ini/signature read for this update pass. Failure is non-fatal:
            // each package is then verified by its normal SHA-256 check.
            completedManifest = FullVerification ? null : ReadCompletedManifest();
            // The launch-chain check runs against the receipt's own manifest. PackageUnchanged
            // returns this value, so a broken launch chain forces real hashing of every package.
            completedLaunchChainValid = completedManifest != null && QuickLaunchChainMatches(completedManifest);
            // The signed receipt of the last completed installation matches this exact
            // manifest and the launch files are intact, so no full check is needed.
            if (!FullVerification && ReceiptMatches(manifest) && QuickLaunchChainMatches(manifest))
            {
                Report(100, 100, "Клиент готов", "obnova.ini совпадает • полная проверка не требуется");
                return;
            }
            List<ManifestPackage> missing = new List<ManifestPackage>();
            for (int index = 0; index < manifest.files.Count; index++)
            {
                ManifestPackage package = manifest.files[index];
                // Verification uses overall 2..25. With 4 packages the overall values are 7, 13,
                // 19 and 25 (2 + (index+1)*23/4), and the per-file bar shows 25, 50, 75 and 100.
                Report(2 + ((index + 1) * 23 / manifest.files.Count), (index + 1) * 100 / manifest.files.Count,
                    "Проверка файлов: " + FileName(package.path),
                    (index + 1) + " из " + manifest.files.Count + " • общий прогресс");
                // The receipt comparison is tried first because it needs no disk hashing.
                // PackageInstalled is consulted only when the receipt does not vouch for the
                // package.
                if (!PackageUnchanged(package) && !PackageInstalled(package))
                {
                    missing.Add(package);
                }
                // The cache is saved after packages 10, 20, 30 and so on, so an interrupted check
                // keeps the hashes already computed.
                if (index % 10 == 9)
                {
                    SaveCache();
                }
            }
            SaveCache();
            Report(25, 100, missing.Count == 0 ? "Файлы проверены" : "Проверка завершена",
                missing.Count == 0 ? "Обновление не требуется" : "Обновляем " + missing.Count + " пакетов");
            for (int index = 0; index < missing.Count; index++)
            {
                ManifestPackage package = missing[index];
                // Installation uses overall 25..95. With 3 missing packages the starts are 25, 48
                // and 71, each with a span of 23. With 100 packages the span bottoms out at 1.
                int start = 25 + index * 70 / Math.Max(1, missing.Count);
                int span = Math.Max(1, 70 / Math.Max(1, missing.Count));
                InstallPackage(package, start, span);
                // Saving after each package keeps cache entries for files already moved into place
                // if a later package fails.
                SaveCache();
            }
            Report(96, 100, "Завершаем проверку...", "Удаляем устаревшие файлы");
            // Obsolete files are removed only after every new package is in place.
            RemoveObsolete(manifest);
            Report(97, 100, "Проверяем компоненты Windows...", "DirectPlay, DirectX 9, Visual C++ x86 и видеодрайвер");
            // Runs before any completion state is written, so a failure here leaves this version
            // without a receipt and the next pass checks again.
            PrerequisiteManager.EnsureGameRuntime();
            Report(99, 100, "Сохраняем результат...", "Клиент готов к запуску");
            SaveCache();
            // Written last, so obnova.ini and the version marker only ever describe a pass that
            // reached this point.
            SaveCompletedState(manifest.version);
            Report(100, 100, missing.Count == 0 ? "Клиент уже готов" : "Обновление завершено",
                "Версия " + manifest.version + " • SHA-256 проверен");
        }

        /// <summary>
        /// Answers whether a full pass is needed. It returns true when the receipt differs from the
        /// current manifest or the launch files fail their quick check. Unlike RunManifest, it
        /// reads the receipt even when FullVerification is set.
        /// </summary>
        internal bool NeedsUpdateQuick()
        {
            Report(3, 0, "Быстрая проверка клиента...", "Проверяем установленную версию и размеры файлов");
            ClientManifest manifest = LoadManifest();
            ValidateManifest(manifest);
            InstalledVersion = manifest.version;
            completedManifest = ReadCompletedManifest();
            if (!ReceiptMatches(manifest) || !QuickLaunchChainMatches(manifest))
            {
                return true;
            }
            Report(90, 100, "Клиент готов", "obnova.ini совпадает • проверены только файлы запуска");
            return false;
        }

        /// <summary>
        /// Writes the version marker before the receipt because ReadCompletedManifest accepts
        /// obnova.ini only when the marker holds the same version. An empty or blank version writes
        /// nothing.
        /// </summary>
        private void SaveCompletedState(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, ".sliv-installed-version"), version, new UTF8Encoding(false));
            SaveCompletedReceipt(version);
            File.WriteAllText(Path.Combine(root, ".sliv-quick-check"), version, new UTF8Encoding(false));
        }

        private bool QuickInventoryMatches(ClientManifest manifest)
        {
            // Trust the locally installed version receipt and verify the launch chain.
            string installedVersionPath = Path.Combine(root, ".sliv-installed-version");
            string installedVersion = File.Exists(installedVersionPath) ? File.ReadAllText(installedVersionPath).Trim() : string.Empty;
            Version installed = null;
            Version target = null;
            bool versionCompatible = Version.TryParse(installedVersion, out installed) && Version.TryParse(manifest.version, out target) && installed >= target;
            if (!versionCompatible)
            {
                return false;
            }
            if (installed > target)
            {
                // A previous check already advanced this folder beyond the site's
                // older signed manifest. Keep the newer receipt; do not downgrade.
                InstalledVersion = installedVersion;
            }
            // Only the files that start the game are checked here.
            return QuickLaunchChainMatches(manifest);
        }

        /// <summary>
        /// Checks only the files that start the game, whether they are listed as plain packages or
        /// inside archives. Any listed file that fails makes the result false. The result is true
        /// only when at least four of the ten names were found and all of them matched, so a
        /// manifest listing just three of them fails even if those three are fine.
        /// </summary>
        private bool QuickLaunchChainMatches(ClientManifest manifest)
        {
            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "slivhost.exe", "samp.dll", "jaldaren.exe", "dinput8.dll", "nodisplayswitch.asi",
                "cef_loader.asi", @"cef\plugins\jaldaren_client.dll", @"cef\plugins\cef_interface.dll",
                @"cef\amazing\auth-app.html", @"cef\amazing\script\auth.js"
            };
            int matched = 0;
            foreach (ManifestPackage package in manifest.files)
            {
                // For archives the archive file itself is not inspected here; only its extracted
                // entries are compared.
                if (!package.archive)
                {
                    if (wanted.Contains(Normalize(package.path)))
                    {
                        if (!QuickFileMatches(package.path, package.size, package.sha256))
                        {
                            return false;
                        }
                        matched++;
                    }
                    continue;
                }
                foreach (InstalledFileEntry extracted in package.installedFiles)
                {
                    if (wanted.Contains(Normalize(extracted.path)))
                    {
                        if (!QuickFileMatches(extracted.path, extracted.size, extracted.sha256))
                        {
                            return false;
                        }
                        matched++;
                    }
                }
            }
            // Example: a manifest listing slivhost.exe, samp.dll, dinput8.dll and cef_loader.asi,
            // all intact, gives matched = 4 and true.
            return matched >= 4;
        }

        private bool QuickInventoryFilesMatch(ClientManifest manifest)
        {
            if (manifest == null || manifest.files == null || manifest.files.Count == 0)
            {
                return false;
            }
            foreach (ManifestPackage package in manifest.files)
            {
                if (!package.archive)
                {
                    if (!QuickFileMatches(package.path, package.size, package.sha256))
                    {
                        return false;
                    }
                    continue;
                }
                foreach (InstalledFileEntry extracted in package.installedFiles)
                {
                    if (!QuickFileMatches(extracted.path, extracted.size, extracted.sha256))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Applies only to that one ini path, compared case-insensitively. Any other path, or a
        /// read or hash error, returns false so the caller falls back to the plain size and hash
        /// check.
        /// </summary>
        private bool LocalFlaMatches(string relative, string expected)
        {
            // The local FLA file matches when it equals the expected file after its
            // "main window disable code" line is set to the launcher's value.
            if (!string.Equals(relative, "fastman92limitAdjuster_GTASA.ini", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                string text = File.ReadAllText(SafeJoin(root, relative));
                // Multiline mode anchors at each line start. Group 1 keeps the key, the equals
                // sign and the spaces, and only the value is swapped, so the hash covers the file
                // as published with the placeholder.
                text = Regex.Replace(text, @"(?m)^(FLA main window disable code\s*=\s*)[^\r\n]*", "${1}FLA-DISABLE-CODE-PLACEHOLDER");
                using (SHA256 sha = SHA256.Create())
                {
                    // The text is hashed after decoding and re-encoding as UTF-8 without a BOM. A
                    // BOM in the local file therefore does not affect the result, while line
                    // endings are kept as read.
                    string actual = BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false).GetBytes(text))).Replace("-", "");
                    return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Before the staged ini replaces the local one, the user's own "disable code" line from
        /// the existing file is copied into the staged file. Nothing changes if either file lacks
        /// that setting.
        /// </summary>
        private static void PreserveFlaPreference(string relative, string existing, string staged)
        {
            if (!string.Equals(relative, "fastman92limitAdjuster_GTASA.ini", StringComparison.OrdinalIgnoreCase) || !File.Exists(existing))
            {
                return;
            }
            const string pattern = @"(?m)^FLA main window disable code\s*=\s*([^\r\n]*)";
            Match local = Regex.Match(File.ReadAllText(existing), pattern);
            if (!local.Success)
            {
                return;
            }
            string line = local.Value;
            // A lambda is used instead of a replacement string so that any '$' in the user's line
            // is copied literally and not read as a substitution token. Every matching line in the
            // staged file receives the first line found locally.
            string next = Regex.Replace(File.ReadAllText(staged), pattern, ignored => line);
            File.WriteAllText(staged, next, new UTF8Encoding(false));
        }

        /// <summary>
        /// A quick check with three tiers: the ini special case, an exact size match for every
        /// file, and a full hash (through ValidInstalled) only for the four executables. Other
        /// launch files pass on size alone.
        /// </summary>
        private bool QuickFileMatches(string relative, long size, string sha256)
        {
            if (LocalFlaMatches(relative, sha256))
            {
                return true;
            }
            FileInfo local = new FileInfo(SafeJoin(root, relative));
            if (!local.Exists || local.Length != size)
            {
                // Only the first failing file is logged, because callers stop at the first false.
                LauncherDiagnostics.Write("quick-miss", relative + " expected-size=" + size.ToString(CultureInfo.InvariantCulture) + " actual-size=" + (local.Exists ? local.Length.ToString(CultureInfo.InvariantCulture) : "missing"));
                return false;
            }
            string key = Normalize(relative);
            if (key == "slivhost.exe" || key == "samp.dll" || key == "jaldaren.exe" || key == "dinput8.dll")
            {
                bool exact = ValidInstalled(relative, size, sha256);
                if (!exact)
                {
                    LauncherDiagnostics.Write("quick-miss", relative + " SHA-256 mismatch");
                }
                return exact;
            }
            return true;
        }

        /// <summary>
        /// Picks the manifest for a pass. It first tries the signed version document when a receipt
        /// exists, then the signed inventory, and finally the legacy manifest chain. A newer local
        /// receipt is never replaced by an older remote list.
        /// </summary>
        private ClientManifest LoadManifest()
        {
            ClientManifest completed = ReadCompletedManifest();
            // Fast path: a small signed version document is enough when the installed
            // receipt is already at that version.
            byte[] fast;
            string fastSignature;
            string fastError;
            // The tick count makes each request URL unique, so an intermediate cache cannot answer
            // with an older copy.
            string fastUrl = "https://updates.example/sliv/client-version-chunks.json?launcher=2.0.141&check=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            if (completed != null && LauncherSecurity.TryDownloadSigned(fastUrl, out fast, out fastSignature, out fastError, 10000))
            {
                // A document that is null or has an unparseable version falls through to the full
                // inventory download instead of failing.
                ClientVersionDocument document = LauncherSecurity.Serializer().Deserialize<ClientVersionDocument>(Encoding.UTF8.GetString(fast));
                Version fastVersion;
                if (document != null && Version.TryParse(document.version, out fastVersion))
                {
                    Version currentVersion;
                    // Example: signed version 1.4.0 with receipt 1.4.0 returns the receipt and
                    // skips the inventory, while 1.5.0 continues to the download below.
                    if (Version.TryParse(completed.version, out currentVersion) && fastVersion <= currentVersion)
                    {
                        LauncherDiagnostics.Write("quick-update", "Signed version matches installed receipt; skipped full inventory");
                        return completed;
                    }
                }
            }
            byte[] inventory;
            string inventorySignature;
            string inventoryError;
            string inventoryUrl = "https://updates.example/sliv/obnova.ini?check=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            if (LauncherSecurity.TryDownloadSigned(inventoryUrl, out inventory, out inventorySignature, out inventoryError, 15000))
            {
                // Unlike the cached-copy paths, a signed inventory that does not parse or validate
                // throws here instead of falling back.
                ClientManifest manifest = DeserializeManifest(inventory);
                ValidateManifest(manifest);
                Version completedVersion;
                Version manifestVersion;
                // The receipt is already newer than the site's inventory, so the receipt is kept
                // and the older inventory is neither returned nor cached.
                if (completed != null && Version.TryParse(completed.version, out completedVersion) && Version.TryParse(manifest.version, out manifestVersion) && completedVersion > manifestVersion)
                {
                    return completed;
                }
                SaveSignedManifestCache(inventory, inventorySignature);
                return manifest;
            }
            LauncherDiagnostics.Write("obnova", "Signed inventory unavailable; using signed legacy manifest: " + inventoryError);
            return LoadLegacyManifest();
        }

        /// <summary>
        /// Returns the receipt only if obnova.ini and its signature read successfully, it parses
        /// and validates, and the version marker text (trimmed) equals its version exactly. Every
        /// failure, including an exception, returns null.
        /// </summary>
        private ClientManifest ReadCompletedManifest()
        {
            try
            {
                byte[] data;
                string signature;
                if (!LauncherSecurity.TryReadSigned(Path.Combine(root, "obnova.ini"), out data, out signature))
                {
                    return null;
                }
                ClientManifest manifest = DeserializeManifest(data);
                ValidateManifest(manifest);
                string installedVersionPath = Path.Combine(root, ".sliv-installed-version");
                if (!File.Exists(installedVersionPath) || File.ReadAllText(installedVersionPath).Trim() != manifest.version)
                {
                    return null;
                }
                return manifest;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Needs completedManifest to be set first. Version and package lists are compared position
        /// by position, so the same packages in a different order count as a change.
        /// </summary>
        private bool ReceiptMatches(ClientManifest value)
        {
            if (completedManifest == null || completedManifest.version != value.version || completedManifest.files.Count != value.files.Count)
            {
                return false;
            }
            for (int index = 0; index < value.files.Count; index++)
            {
                if (!SamePackage(completedManifest.files[index], value.files[index]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every field and nested list is compared with ordinal string equality and in order. A
        /// null list equals only a null list, so a null installedFiles and an empty one count as
        /// different.
        /// </summary>
        private static bool SamePackage(ManifestPackage a, ManifestPackage b)
        {
            if (a.path != b.path || a.size != b.size || a.sha256 != b.sha256 || a.url != b.url || a.archive != b.archive || a.extractTo != b.extractTo || a.deleteAfterInstall != b.deleteAfterInstall)
            {
                return false;
            }
            if ((a.installedFiles == null) != (b.installedFiles == null))
            {
                return false;
            }
            if (a.installedFiles != null)
            {
                if (a.installedFiles.Count != b.installedFiles.Count)
                {
                    return false;
                }
                for (int index = 0; index < a.installedFiles.Count; index++)
                {
                    InstalledFileEntry left = a.installedFiles[index];
                    InstalledFileEntry right = b.installedFiles[index];
                    if (left.path != right.path || left.size != right.size || left.sha256 != right.sha256)
                    {
                        return false;
                    }
                }
            }
            if ((a.chunks == null) != (b.chunks == null))
            {
                return false;
            }
            if (a.chunks != null)
            {
                if (a.chunks.Count != b.chunks.Count)
                {
                    return false;
                }
                for (int index = 0; index < a.chunks.Count; index++)
                {
                    if (a.chunks[index].url != b.chunks[index].url || a.chunks[index].size != b.chunks[index].size || a.chunks[index].sha256 != b.chunks[index].sha256)
                    {
                        return false;
                    }
                }
            }
            if ((a.removeFiles == null) != (b.removeFiles == null))
            {
                return false;
            }
            if (a.removeFiles != null)
            {
                if (a.removeFiles.Count != b.removeFiles.Count)
                {
                    return false;
                }
                for (int index = 0; index < a.removeFiles.Count; index++)
                {
                    if (a.removeFiles[index] != b.removeFiles[index])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A package equal to its receipt entry is trusted without hashing only while the receipt's
        /// launch chain is intact. The path lookup is case-insensitive, but SamePackage then
        /// compares paths ordinally, so a case change in the path still forces verification.
        /// </summary>
        private bool PackageUnchanged(ManifestPackage package)
        {
            if (FullVerification || completedManifest == null)
            {
                return false;
            }
            foreach (ManifestPackage complete in completedManifest.files)
            {
                if (string.Equals(complete.path, package.path, StringComparison.OrdinalIgnoreCase) && SamePackage(complete, package))
                {
                    return completedLaunchChainValid;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the first signed manifest copy whose version equals the one just installed into
        /// obnova.ini, together with its signature. The order is current cache, previous cache,
        /// bundled fallback. When none matches, no receipt is written and the next pass verifies
        /// fully.
        /// </summary>
        private void SaveCompletedReceipt(string version)
        {
            string[] candidates = new[]
            {
                Path.Combine(root, ".sliv-signed-manifest.json"),
                Path.Combine(root, ".sliv-signed-manifest.previous.json"),
                Path.Combine(dataRoot, "fallback-manifest.json")
            };
            foreach (string path in candidates)
            {
                byte[] data;
                string signature;
                if (!LauncherSecurity.TryReadSigned(path, out data, out signature))
                {
                    continue;
                }
                ClientManifest candidate = DeserializeManifest(data);
                if (candidate.version != version)
                {
                    continue;
                }
                string receipt = Path.Combine(root, "obnova.ini");
                // Stage the body, copy its signature, then publish the receipt.
                File.WriteAllBytes(receipt + ".tmp", data);
                // The signature is overwritten unconditionally, while the body is still staged as
                // .tmp.
                File.Copy(path + ".sig", receipt + ".sig", true);
                // File.Replace needs an existing destination, so a first installation uses
                // File.Move instead.
                if (File.Exists(receipt))
                {
                    File.Replace(receipt + ".tmp", receipt, null);
                }
                else
                {
                    File.Move(receipt + ".tmp", receipt);
                }
                break;
            }
        }

        /// <summary>
        /// Fallback used when the signed inventory is unavailable. It collects the three local
        /// signed copies, keeps the highest version, asks the signed version document whether the
        /// site has anything newer, and downloads the full manifest only in that case or when
        /// nothing local exists.
        /// </summary>
        private ClientManifest LoadLegacyManifest()
        {
            ClientManifest previousUnverified = null;
            ClientManifest networkUnverified = null;
            ClientManifest cachedUnverified = null;
            ClientManifest bundledUnverified = null;
            byte[] data;
            string networkError = "Сервер обновлений недоступен из текущей сети";
            string networkSignature;
            string cachedPath = Path.Combine(root, ".sliv-signed-manifest.json");
            string cachedSignature;
            if (LauncherSecurity.TryReadSigned(cachedPath, out data, out cachedSignature))
            {
                try
                {
                    cachedUnverified = DeserializeManifest(data);
                    ValidateManifest(cachedUnverified);
                }
                catch
                {
                    cachedUnverified = null;
                }
            }
            string previousCachedPath = Path.Combine(root, ".sliv-signed-manifest.previous.json");
            string previousCachedSignature;
            if (LauncherSecurity.TryReadSigned(previousCachedPath, out data, out previousCachedSignature))
            {
                try
                {
                    // Fallback to the previously accepted signed manifest so the launcher
                    // can survive a half-published release where manifest.json points to
                    // a package that the web host has not received yet.
                    previousUnverified = DeserializeManifest(data);
                    ValidateManifest(previousUnverified);
                }
                catch
                {
                    previousUnverified = null;
                }
            }
            string bundledPath = Path.Combine(dataRoot, "fallback-manifest.json");
            string bundledError;
            if (LauncherSecurity.TryReadSigned(bundledPath, out data, out bundledError))
            {
                try
                {
                    bundledUnverified = DeserializeManifest(data);
                    ValidateManifest(bundledUnverified);
                }
                catch (Exception ex)
                {
                    bundledUnverified = null;
                    bundledError = ex.Message;
                }
            }
            // Example: cached 1.2, previous 1.3 and bundled 1.1 give a first pick of 1.2, and the
            // loop below raises it to 1.3. A first pick with an unparseable version counts as 0.0,
            // so any parseable copy beats it.
            ClientManifest last = cachedUnverified ?? previousUnverified ?? bundledUnverified;
            Version lastVersion;
            if (last == null || !Version.TryParse(last.version, out lastVersion))
            {
                lastVersion = new Version(0, 0);
            }
            foreach (ClientManifest candidate in new[] { previousUnverified, bundledUnverified })
            {
                Version candidateVersion;
                if (candidate != null && Version.TryParse(candidate.version, out candidateVersion) && candidateVersion > lastVersion)
                {
                    last = candidate;
                    lastVersion = candidateVersion;
                }
            }

            string versionUrl = "https://updates.example/sliv/client-version-chunks.json?launcher=2.0.141&check=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            bool checkFullManifest = last == null;
            string versionSignature;
            string versionError;
            if (LauncherSecurity.TryDownloadSigned(versionUrl, out data, out versionSignature, out versionError, 15000))
            {
                ClientVersionDocument remote = LauncherSecurity.Serializer().Deserialize<ClientVersionDocument>(Encoding.UTF8.GetString(data));
                Version remoteVersion;
                if (remote == null || !Version.TryParse(remote.version, out remoteVersion))
                {
                    // A correctly signed version document with a bad version is an error, not a
                    // reason to fall back to local copies.
                    throw new InvalidDataException("client-version.json содержит неверную версию.");
                }
                // The site is not ahead of the best local copy, so that copy is used and the full
                // manifest is not downloaded.
                if (last != null && remoteVersion <= lastVersion)
                {
                    return last;
                }
                checkFullManifest = true;
            }
            else if (last != null)
            {
                LauncherDiagnostics.Write("update-version", "Fast version check unavailable: " + versionError);
                return last;
            }

            // Reached when the remote version is newer, or when no local copy exists and the
            // version check either failed or succeeded.
            if (checkFullManifest)
            {
                string url = "https://updates.example/sliv/manifest-chunks.json?launcher=2.0.141&check=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                if (LauncherSecurity.TryDownloadSigned(url, out data, out networkSignature, out networkError, 30000))
                {
                    try
                    {
                        networkUnverified = DeserializeManifest(data);
                        ValidateManifest(networkUnverified);
                    }
                    catch (Exception ex)
                    {
                        networkUnverified = null;
                        networkError = ex.Message;
                    }
                    // Save only manifests that fully deserialize and pass the release
                    // schema. A structurally broken but properly signed manifest
                    // must remain an error, not poison the restart cache.
                    if (networkUnverified != null)
                    {
                        // Failing to write the cache does not affect the manifest returned for
                        // this pass.
                        try { SaveSignedManifestCache(data, networkSignature); } catch { }
                    }
                }
            }
            // With neither a downloaded manifest nor any local copy, there is nothing to apply and
            // the error carries both failure texts.
            if (networkUnverified == null && last == null)
            {
                throw new InvalidDataException("Не удалось получить подписанный manifest.json. Сеть: " + networkError + ". Резервная копия: " + bundledError);
            }
            if (networkUnverified == null)
            {
                return last;
            }
            Version networkVersion;
            if (!Version.TryParse(networkUnverified.version, out networkVersion))
            {
                networkVersion = new Version(0, 0);
            }
            // The downloaded manifest wins unless the local copy is strictly newer. For example,
            // local 1.3 against network 1.2 returns the local copy, and equal versions return the
            // network one.
            return (last != null && lastVersion > networkVersion) ? last : networkUnverified;
        }
        /// <summary>
        /// Makes up to three attempts 1.2 s apart to fetch the full signed manifest. A download
        /// that arrives but fails to parse or validate throws at once without further attempts, and
        /// success also refreshes the local signed cache.
        /// </summary>
        private ClientManifest LoadFreshManifest()
        {
            string error = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                byte[] data;
                string signature;
                // Force a fresh inventory after the website publishes a new release.
                string refreshUrl = "https://updates.example/sliv/manifest-chunks.json?launcher=2.0.141&refresh=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                if (LauncherSecurity.TryDownloadSigned(refreshUrl, out data, out signature, out error, 30000))
                {
                    ClientManifest manifest = DeserializeManifest(data);
                    ValidateManifest(manifest);
                    try { SaveSignedManifestCache(data, signature); } catch { }
                    return manifest;
                }
                if (attempt < 2)
                {
                    Thread.Sleep(1200);
                }
            }
            throw new InvalidDataException("Сайт обновляет список файлов. Не удалось получить согласованную подпись: " + error);
        }

        /// <summary>
        /// Keeps two generations of the signed manifest. When the new body differs from the current
        /// cache, the current pair is first copied to the .previous files. An identical download
        /// leaves .previous untouched, so it still holds the release before the current one.
        /// </summary>
        private void SaveSignedManifestCache(byte[] data, string signature)
        {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, ".sliv-signed-manifest.json");
            string previous = Path.Combine(root, ".sliv-signed-manifest.previous.json");
            string staged = path + ".tmp";
            string stagedSignature = path + ".sig.tmp";
            // Keep the last pair as a rollback file. If the new pair changes,
            // both files are published only after both have been fully staged.
            try
            {
                byte[] current;
                string currentSignature;
                if (LauncherSecurity.TryReadSigned(path, out current, out currentSignature) && !SameBytes(current, data))
                {
                    File.Copy(path, previous, true);
                    File.Copy(path + ".sig", previous + ".sig", true);
                }
                // Both the body and the signature are written in full to staging files before
                // either live file is overwritten.
                File.WriteAllBytes(staged, data);
                File.WriteAllText(stagedSignature, signature, new UTF8Encoding(false));
                File.Copy(staged, path, true);
                File.Copy(stagedSignature, path + ".sig", true);
                File.WriteAllText(Path.Combine(root, ".sliv-manifest-checked.txt"), DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), new UTF8Encoding(false));
            }
            finally
            {
                try { File.Delete(staged); } catch { }
                try { File.Delete(stagedSignature); } catch { }
            }
        }

        /// <summary>
        /// A byte-by-byte comparison. The same array or two equal arrays give true, and a null on
        /// only one side gives false.
        /// </summary>
        private static bool SameBytes(byte[] left, byte[] right)
        {
            if (object.ReferenceEquals(left, right))
            {
                return true;
            }
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }
            for (int index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Guarantees a non-null manifest with at least one package, so later code can index files
        /// and divide by files.Count.
        /// </summary>
        private static ClientManifest DeserializeManifest(byte[] data)
        {
            ClientManifest manifest = LauncherSecurity.Serializer().Deserialize<ClientManifest>(Encoding.UTF8.GetString(data));
            if (manifest == null || manifest.files == null || manifest.files.Count == 0)
            {
                throw new InvalidDataException("manifest.json не содержит файлов.");
            }
            return manifest;
        }

        /// <summary>
        /// Enforces the manifest rules that install code relies on: a version, safe relative paths,
        /// trusted HTTPS URLs, positive sizes, 64-character hex hashes and consistent chunks. One
        /// path set covers every package path and every installedFiles path, so no two entries
        /// anywhere may name the same file case-insensitively.
        /// </summary>
        private void ValidateManifest(ClientManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(manifest.version))
            {
                throw new InvalidDataException("В manifest.json нет версии.");
            }
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestPackage package in manifest.files)
            {
                if (!SafeRelative(package.path) || !LauncherSecurity.TrustedHttpsUrl(package.url) || package.size <= 0 || !ValidHash(package.sha256))
                {
                    throw new InvalidDataException("Небезопасная запись manifest: " + package.path);
                }
                if (package.chunks != null && package.chunks.Count > 0)
                {
                    long chunkTotal = 0;
                    // A package may have up to 4096 chunks. Each chunk must be 1 byte to 64 MiB
                    // (67,108,864 bytes), so a chunked package tops out at 256 GiB.
                    if (package.chunks.Count > 4096)
                    {
                        throw new InvalidDataException("Too many chunks");
                    }
                    foreach (DownloadChunk chunk in package.chunks)
                    {
                        if (chunk == null || !LauncherSecurity.TrustedHttpsUrl(chunk.url) || chunk.size <= 0 || chunk.size > 67108864L || !ValidHash(chunk.sha256))
                        {
                            throw new InvalidDataException("Invalid chunk");
                        }
                        // The checked addition turns an impossible total into an
                        // OverflowException. Example: chunks of 40 MiB and 24 MiB must add up to a
                        // package size of exactly 64 MiB.
                        chunkTotal = checked(chunkTotal + chunk.size);
                    }
                    if (chunkTotal != package.size)
                    {
                        throw new InvalidDataException("Chunk total mismatch");
                    }
                }
                if (!paths.Add(Normalize(package.path)))
                {
                    throw new InvalidDataException("Повтор пути: " + package.path);
                }
                if (package.archive)
                {
                    if (package.installedFiles == null || package.installedFiles.Count == 0)
                    {
                        throw new InvalidDataException("Архив без installedFiles: " + package.path);
                    }
                }
                if (package.installedFiles != null)
                {
                    foreach (InstalledFileEntry entry in package.installedFiles)
                    {
                        // Extracted files may have size 0, unlike packages. They also share the
                        // duplicate check with package paths.
                        if (!SafeRelative(entry.path) || entry.size < 0 || !ValidHash(entry.sha256) || !paths.Add(Normalize(entry.path)))
                        {
                            throw new InvalidDataException("Небезопасный или повторяющийся installedFiles: " + entry.path);
                        }
                    }
                }
                if (package.removeFiles != null)
                {
                    foreach (string relative in package.removeFiles)
                    {
                        // Paths in removeFiles are only checked for safety. They are not added to
                        // the duplicate set.
                        if (!SafeRelative(relative))
                        {
                            throw new InvalidDataException("Небезопасный removeFiles: " + relative);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A plain package needs its single file. An archive needs every extracted entry, while the
        /// archive file itself is not required because deleteAfterInstall may have removed it.
        /// </summary>
        private bool PackageInstalled(ManifestPackage package)
        {
            if (!package.archive)
            {
                return ValidInstalled(package.path, package.size, package.sha256);
            }
            foreach (InstalledFileEntry entry in package.installedFiles)
            {
                if (!ValidInstalled(entry.path, entry.size, entry.sha256))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks one file in this order: the ini special case, an exact size match, the hash
        /// cache, and finally a full hash. A successful full hash is stored in the cache, so this
        /// method also fills the cache that SaveCache persists.
        /// </summary>
        private bool ValidInstalled(string relative, long size, string expected)
        {
            if (LocalFlaMatches(relative, expected))
            {
                return true;
            }
            string path = SafeJoin(root, relative);
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length != size)
            {
                return false;
            }
            string key = Normalize(relative);
            CacheEntry cached;
            // The cache shortcut needs all of these: no full verification, a file not on the
            // always-hash list, and a cache entry with the same size, the same last-write ticks
            // and the expected hash. Touching a file changes its ticks and forces a rehash.
            if (!FullVerification && !RequiresFullHash(key) && cache.TryGetValue(key, out cached) && cached.size == size && cached.ticks == info.LastWriteTimeUtc.Ticks && string.Equals(cached.sha256, expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string actual;
            try
            {
                // A file that cannot be opened or read counts as not installed instead of aborting
                // the check.
                actual = Sha256(path);
            }
            catch
            {
                return false;
            }
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            cache[key] = new CacheEntry { size = size, ticks = info.LastWriteTimeUtc.Ticks, sha256 = actual };
            return true;
        }

        /// <summary>
        /// These nine launch files are hashed on every check and never taken from the cache. The
        /// quick launch list also contains nodisplayswitch.asi, which is absent here, so it can
        /// still be served from the cache.
        /// </summary>
        private static bool RequiresFullHash(string relative)
        {
            switch (Normalize(relative))
            {
                case "slivhost.exe":
                case "samp.dll":
                case "jaldaren.exe":
                case "dinput8.dll":
                case "cef_loader.asi":
                case @"cef\plugins\jaldaren_client.dll":
                case @"cef\plugins\cef_interface.dll":
                case @"cef\amazing\auth-app.html":
                case @"cef\amazing\script\auth.js":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Downloads a chunked package. Each chunk becomes a verified .part file named by its hash
        /// inside output + ".parts", and then all parts are joined in manifest order. Parts that
        /// are already valid are reused, so an interrupted download resumes chunk by chunk.
        /// </summary>
        private void DownloadChunks(ManifestPackage package, string output, int start, int span)
        {
            string partsDir = output + ".parts";
            Directory.CreateDirectory(partsDir);
            long done = 0;
            foreach (DownloadChunk chunk in package.chunks)
            {
                string part = Path.Combine(partsDir, chunk.sha256 + ".part");
                // Reusing a part requires matching size and hash. Chunks with identical hashes
                // share one part file, which the join below reads once per occurrence.
                bool valid = File.Exists(part) && new FileInfo(part).Length == chunk.size && string.Equals(Sha256(part), chunk.sha256, StringComparison.OrdinalIgnoreCase);
                if (!valid)
                {
                    if (File.Exists(part))
                    {
                        File.Delete(part);
                    }
                    string temp = part + ".tmp";
                    // A partial .tmp no larger than the chunk is left for Download to resume with
                    // a range request. A larger one cannot belong to this chunk and is deleted.
                    if (File.Exists(temp) && new FileInfo(temp).Length > chunk.size)
                    {
                        File.Delete(temp);
                    }
                    Download(chunk.url, temp, chunk.size, (current, total, speed) =>
                    {
                        // Progress counts finished chunks plus the current one. Example: a 100 MB
                        // package with 64 MB done and 10 MB of the current chunk shows 74%.
                        int percent = (int)((done + current) * 100 / package.size);
                        Report(start + percent * span / 100, percent, "Загрузка клиента", FormatBytes(done + current) + " из " + FormatBytes(package.size) + " • " + FormatMbit(speed));
                    }, seconds => { });
                    if (new FileInfo(temp).Length != chunk.size || !string.Equals(Sha256(temp), chunk.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(temp);
                        // A bad chunk is thrown as InvalidDataException and is not retried by the
                        // loop in InstallPackage.
                        throw new InvalidDataException("Chunk checksum mismatch");
                    }
                    ReplaceFile(temp, part);
                }
                done += chunk.size;
            }
            // FileMode.Create truncates any earlier output, so the result is exactly the
            // concatenation of the parts.
            using (FileStream outputStream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                foreach (DownloadChunk chunk in package.chunks)
                {
                    using (FileStream partStream = File.OpenRead(Path.Combine(partsDir, chunk.sha256 + ".part")))
                    {
                        partStream.CopyTo(outputStream);
                    }
                }
            }
            // The joined file is checked against the package size and hash. On a mismatch the
            // parts folder is kept and the exception propagates.
            if (new FileInfo(output).Length != package.size || !string.Equals(Sha256(output), package.sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Combined archive checksum mismatch");
            }
            Directory.Delete(partsDir, true);
        }

        /// <summary>
        /// Puts one package in place. It downloads or copies the package body into output (resuming
        /// a .tmp when its marker matches), and for archives it extracts to a stage folder,
        /// verifies every entry and moves each into the game folder. Checks for a running game and
        /// pause points come before the steps that change files.
        /// </summary>
        private void InstallPackage(ManifestPackage package, int start, int span)
        {
            WaitForResume();
            string output = SafeJoin(root, package.path);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            string temporary = output + ".tmp";
            string expectedMarker = temporary + ".expected-sha256";
            // The marker file records which signed hash the .tmp was started for. Example: a .tmp
            // begun for hash A while the manifest now says B is deleted instead of resumed.
            string markedExpected = File.Exists(expectedMarker) ? File.ReadAllText(expectedMarker).Trim() : string.Empty;
            if (File.Exists(temporary) && !string.Equals(markedExpected, package.sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Never resume a body with a marker from another signed manifest; the site
                // may have republished a package under the same name.
                File.Delete(temporary);
            }
            // The marker is written before any download, so after a crash the leftover .tmp can be
            // matched to its hash.
            File.WriteAllText(expectedMarker, package.sha256, new UTF8Encoding(false));
            // An output that already matches size and hash is not fetched again. For archives,
            // extraction below still runs.
            bool archiveInstalled = File.Exists(output) && new FileInfo(output).Length == package.size && string.Equals(Sha256(output), package.sha256, StringComparison.OrdinalIgnoreCase);
            if (!archiveInstalled && package.chunks != null && package.chunks.Count > 0)
            {
                DownloadChunks(package, temporary, start, span);
                ReplaceFile(temporary, output);
                archiveInstalled = true;
            }

            if (!archiveInstalled)
            {
                // A complete, verified .tmp left by an earlier run is promoted without
                // downloading.
                bool download = !(File.Exists(temporary) && new FileInfo(temporary).Length == package.size && string.Equals(Sha256(temporary), package.sha256, StringComparison.OrdinalIgnoreCase));

            if (download)
            {
                // Offline launcher setup carries the same signed package inside launcher-data\packages.
                string cachedPackage = Path.Combine(dataRoot, "packages", FileName(package.path));
                // The bundled copy is used only when its size and hash match the signed values.
                // Otherwise the network download below runs.
                if (File.Exists(cachedPackage) && new FileInfo(cachedPackage).Length == package.size && string.Equals(Sha256(cachedPackage), package.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Report(start + Math.Max(1, span / 3), 100, "Установка: " + FileName(package.path), "Встроенный пакет • VPN не требуется");
                    File.Copy(cachedPackage, temporary, true);
                    download = false;
                }
            }

            // Up to three attempts. A hash mismatch is rethrown at once so Run can refresh the
            // manifest. An InvalidDataException, such as a wrong length or range, gets one more
            // try only for packages up to 16 MiB. Other errors are retried after 1 s and then 2 s.
            for (int attempt = 1; attempt <= 3 && download; attempt++)
            {
                try
                {
                    Download(package.url, temporary, package.size, (current, total, speed) =>
                    {
                        // Download passes the signed size as total, so the percentage reaches 100
                        // only when the whole package has arrived.
                        int percent = total > 0 ? (int)(current * 100 / total) : 0;
                        Report(start + percent * span / 100, percent, "Скачивание: " + FileName(package.path), FormatBytes(current) + " из " + FormatBytes(total) + " • " + FormatMbit(speed));
                    }, seconds =>
                    {
                        // While waiting for the first response the bar creeps forward by at most
                        // span/4, and never more than 5. Example: span 20 with 3 s of waiting
                        // gives min(5, 4/2) = 2 points.
                        int estimated = Math.Min(Math.Max(1, Math.Min(5, span / 4)), (seconds + 1) / 2);
                        Report(start + estimated, 0, "Подключаемся к серверу обновлений...", FileName(package.path) + " • ожидание ответа " + seconds + " сек");
                    });
                    string actual = Sha256(temporary);
                    if (new FileInfo(temporary).Length != package.size || !string.Equals(actual, package.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(temporary); } catch { }
                        throw new PackageHashMismatchException(package.path, package.sha256, actual);
                    }
                    download = false;
                }
                catch (PackageHashMismatchException)
                {
                    try { File.Delete(temporary); } catch { }
                    throw;
                }
                catch (InvalidDataException)
                {
                    try { File.Delete(temporary); } catch { }
                    if (attempt == 1 && package.size <= 16L * 1024 * 1024)
                    {
                        continue;
                    }
                    throw;
                }
                catch
                {
                    if (attempt == 3)
                    {
                        throw;
                    }
                    Thread.Sleep(Math.Min(10000, attempt * 1000));
                }
            }
                // Reached after a download, a bundled copy or a resumed .tmp. Each of these has
                // already been checked against size and hash.
                ReplaceFile(temporary, output);
            }
            try
            {
                File.Delete(expectedMarker);
            }
            catch
            {
                // Latest package is already committed; a stale marker is ignored.
            }

            if (!package.archive)
            {
                // This call re-hashes the just-installed file so that its cache entry reflects the
                // new timestamp. The result is not needed because the body was verified before the
                // move.
                ValidInstalled(package.path, package.size, package.sha256);
                return;
            }

            string stageRoot = Path.Combine(root, ".sliv-stage");
            // The stage folder name includes the process id and ticks, so two passes never share a
            // stage folder.
            string stage = Path.Combine(stageRoot, FileName(package.path) + "-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks);
            Directory.CreateDirectory(stage);
            try
            {
                Report(start + span * 9 / 10, 100, "Распаковка: " + FileName(package.path), "Во временную защищённую папку");
                // Every entry is verified in the stage before any game file is touched, so a
                // damaged archive leaves the game folder unchanged.
                ExtractArchive(output, stage);
                foreach (InstalledFileEntry entry in package.installedFiles)
                {
                    string source = SafeJoin(stage, entry.path);
                    if (!File.Exists(source) || new FileInfo(source).Length != entry.size || !string.Equals(Sha256(source), entry.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Повреждён файл в архиве: " + entry.path);
                    }
                }
                foreach (InstalledFileEntry entry in package.installedFiles)
                {
                    // The game is checked again before every file move, because a game started
                    // mid-install could lock or load files that are being replaced.
                    string currentGame = GameLauncher.GetRunningProcess(root);
                    if (currentGame != null)
                    {
                        throw new ClientGameRunningException("Во время установки запустилась игра (" + currentGame + "). Закройте её и повторите проверку — архив сохранён.");
                    }
                    string source = SafeJoin(stage, entry.path);
                    string destination = SafeJoin(root, entry.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Files that are already correct are not rewritten, which keeps their
                    // timestamps and cache entries.
                    if (ValidInstalled(entry.path, entry.size, entry.sha256))
                    {
                        try { File.Delete(source); } catch { }
                        continue;
                    }
                    // Runs only for fonts whose installed copy differs by content but has the same
                    // size and cannot be read at all.
                    if (LockedFontCanRemain(entry.path, entry.size))
                    {
                        // Another process may already have this font open. Keep the installed
                        // copy and do not fail the update because it cannot be read now.
                        try { File.Delete(source); } catch { }
                        continue;
                    }
                    PreserveFlaPreference(entry.path, destination, source);
                    ReplaceFile(source, destination);
                    FileInfo info = new FileInfo(destination);
                    // The cache entry is built from the destination's current size and ticks with
                    // the signed hash in lowercase, so the next check can skip hashing this file.
                    cache[Normalize(entry.path)] = new CacheEntry { size = info.Length, ticks = info.LastWriteTimeUtc.Ticks, sha256 = entry.sha256.ToLowerInvariant() };
                }
            }
            finally
            {
                try
                {
                    if (Directory.Exists(stage))
                    {
                        Directory.Delete(stage, true);
                    }
                }
                catch
                {
                }
            }
            // The archive is deleted only after a successful extraction. PackageInstalled checks
            // extracted files, so a later check does not need the archive.
            if (package.deleteAfterInstall)
            {
                try { File.Delete(output); } catch { }
            }
        }

        /// <summary>
        /// Downloads url into temporary, resuming from the current length with an HTTP range
        /// request. It checks the range and length the server returns against the signed size,
        /// throttles to the configured limit and reports progress after every read.
        /// </summary>
        private void Download(string url, string temporary, long expected, Action<long, long, long> progress, Action<int> waiting)
        {
            if (!LauncherSecurity.TrustedHttpsUrl(url))
            {
                throw new InvalidDataException("Недоверенный адрес загрузки.");
            }
            long existing = File.Exists(temporary) ? new FileInfo(temporary).Length : 0L;
            // A .tmp already at or above the signed size cannot be resumed, so the download starts
            // over from byte 0.
            if (existing >= expected)
            {
                File.Delete(temporary);
                existing = 0;
            }

            HttpWebRequest request = LauncherSecurity.CreateRequest(url, 60000, LauncherSecurity.NextDirectTransport());
            request.ReadWriteTimeout = 120000;
            // Turning decompression off keeps the received bytes identical to the signed package,
            // so lengths and hashes compare exactly.
            request.AutomaticDecompression = DecompressionMethods.None;
            if (existing > 0)
            {
                request.AddRange(existing);
            }
            HttpWebResponse response;
            try
            {
                // Wait for the server with an independent 60 s budget; keep liveness
                // updated meanwhile.
                IAsyncResult waitingResult = request.BeginGetResponse(null, null);
                int waitedSeconds = 0;
                // Waits in 1 s steps so the waiting callback can report elapsed seconds. The
                // request is aborted after 60 of them.
                while (!waitingResult.AsyncWaitHandle.WaitOne(1000))
                {
                    waitedSeconds++;
                    if (waiting != null)
                    {
                        waiting(waitedSeconds);
                    }
                    if (waitedSeconds >= 60)
                    {
                        request.Abort();
                        throw new WebException("Сервер обновлений не ответил за 60 секунд.", WebExceptionStatus.Timeout);
                    }
                }
                response = (HttpWebResponse)request.EndGetResponse(waitingResult);
            }
            catch (WebException error)
            {
                HttpWebResponse rejected = error.Response as HttpWebResponse;
                // A 416 response counts only when a range was requested. The retry starts from
                // byte 0, so this recursion happens at most once per call.
                bool unsatisfiable = existing > 0 && rejected != null && rejected.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable;
                if (rejected != null)
                {
                    rejected.Close();
                }
                if (!unsatisfiable)
                {
                    throw;
                }
                // The local .tmp may already be larger than the current package. Discard it
                // and retry from byte 0.
                File.Delete(temporary);
                Download(url, temporary, expected, progress, waiting);
                return;
            }
            using (response)
            {
                // Only a 206 response to a range request appends. Content-Range must start at the
                // local length, for example "bytes 31457280-" for 30 MiB already present.
                bool partial = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (partial)
                {
                    string range = response.Headers[HttpResponseHeader.ContentRange] ?? string.Empty;
                    string expectedPrefix = "bytes " + existing.ToString(CultureInfo.InvariantCulture) + "-";
                    if (!range.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Сервер вернул неверный диапазон при продолжении загрузки.");
                    }
                }
                // A server that ignores the range and sends 200 delivers the whole body, so the
                // count restarts from zero and the file is recreated below.
                if (!partial)
                {
                    existing = 0;
                }
                // A length that differs from the signed remaining size means a stale or
                // incomplete package on the web host.
                long remainingBytes = expected - existing;
                // Example: with 100 MB signed and 30 MB on disk, a 206 response must announce
                // exactly 70 MB. An unknown length (-1) skips this check.
                if (response.ContentLength >= 0 && response.ContentLength != remainingBytes)
                {
                    string packageName = Path.GetFileName(new Uri(url).AbsolutePath);
                    throw new InvalidDataException("Сервер отдаёт неполный или устаревший пакет " + packageName + ": получено " + response.ContentLength.ToString(CultureInfo.InvariantCulture) + " байт, в подписанном манифесте указано " + remainingBytes.ToString(CultureInfo.InvariantCulture) + ". Администратору нужно заменить ZIP на веб-хосте и обновить подписанный манифест.");
                }
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(temporary, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                {
                    byte[] buffer = new byte[1024 * 1024];
                    long copied = existing;
                    long reported = existing;
                    Stopwatch watch = Stopwatch.StartNew();
                    Stopwatch throttle = Stopwatch.StartNew();
                    long throttledBytes = 0;
                    while (true)
                    {
                        WaitForResume();
                        int read = input.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            break;
                        }
                        output.Write(buffer, 0, read);
                        copied += read;
                        throttledBytes += read;
                        if (speedLimitBytesPerSecond > 0)
                        {
                            // Sleeps until the bytes read so far match the allowed rate, at most 2
                            // s per read. Example: at 1 MiB/s, 3 MiB read after 1200 ms gives an
                            // expected 3000 ms, so the loop sleeps 1800 ms.
                            long expectedElapsed = throttledBytes * 1000L / speedLimitBytesPerSecond;
                            long sleep = expectedElapsed - throttle.ElapsedMilliseconds;
                            if (sleep > 0)
                            {
                                Thread.Sleep((int)Math.Min(sleep, 2000));
                            }
                        }
                        // Speed is measured over a window that restarts every 1.5 s. It is the
                        // bytes since the window began divided by the window's elapsed time.
                        long speed = watch.ElapsedMilliseconds > 0 ? (copied - reported) * 1000 / watch.ElapsedMilliseconds : 0;
                        progress(copied, expected, speed);
                        if (watch.ElapsedMilliseconds >= 1500)
                        {
                            watch.Restart();
                            reported = copied;
                        }
                    }
                    // Flush(true) writes the data through to disk before the caller hashes and
                    // moves the file.
                    output.Flush(true);
                }
            }
        }

        /// <summary>
        /// Extracts the archive with the bundled 7za.exe. The switches are: x keeps folder paths,
        /// -y answers prompts with yes, -bd and -bso0/-bsp0 silence progress and output, and -o
        /// sets the stage folder. The tool gets 10 minutes, and a timeout or non-zero exit code
        /// throws.
        /// </summary>
        private void ExtractArchive(string archive, string stage)
        {
            string toolsPath = Path.Combine(dataRoot, "tools");
            string sevenZip = Path.Combine(toolsPath, "7za.exe");
            if (!File.Exists(sevenZip))
            {
                throw new FileNotFoundException("Не найден launcher-data\\tools\\7za.exe");
            }
            // Extract into a temporary stage; every file is verified there and copied
            // with the safe replacement routine only after checks.
            ProcessStartInfo info = new ProcessStartInfo(sevenZip, "x -y -bd -bso0 -bsp0 -o\"" + stage + "\" \"" + archive + "\"");
            info.WorkingDirectory = root;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                if (!process.WaitForExit(600000))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("Распаковка заняла слишком много времени.");
                }
                if (process.ExitCode != 0)
                {
                    throw new InvalidDataException("7-Zip завершился с кодом " + process.ExitCode + ".");
                }
            }
        }

        /// <summary>
        /// Deletes every removeFiles entry as a file or a folder and drops its cache entry. Errors
        /// are swallowed per entry, so one locked file does not stop the rest or the update.
        /// </summary>
        private void RemoveObsolete(ClientManifest manifest)
        {
            foreach (ManifestPackage package in manifest.files)
            {
                if (package.removeFiles == null)
                {
                    continue;
                }
                foreach (string relative in package.removeFiles)
                {
                    try
                    {
                        string path = SafeJoin(root, relative);
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        else if (Directory.Exists(path))
                        {
                            DirectoryInfo info = new DirectoryInfo(path);
                            bool symbolicLink = (info.Attributes & FileAttributes.ReparsePoint) != 0;
                            // A folder that is a reparse point is deleted non-recursively, which
                            // removes only the link and leaves the target's contents alone.
                            Directory.Delete(path, !symbolicLink);
                        }
                        cache.Remove(Normalize(relative));
                    }
                    catch
                    {
                        // На старой установке файл может быть занят; установка важнее удаления ресурса.
                    }
                }
            }
            // The executable named in oldLauncher is removed only when the separate client
            // executable is also present.
            string separateClient = Path.Combine(root, "jaldaren.exe");
            string oldLauncher = Path.Combine(root, "gta_sa.exe");
            if (File.Exists(separateClient) && File.Exists(oldLauncher))
            {
                try { File.Delete(oldLauncher); } catch { }
            }
        }

        /// <summary>
        /// Merges the stored index into the cache. Any read or parse failure empties the cache
        /// instead of leaving it partly loaded, so all files are simply hashed again.
        /// </summary>
        private void LoadCache()
        {
            try
            {
                if (!File.Exists(cachePath))
                {
                    return;
                }
                Dictionary<string, CacheEntry> stored = LauncherSecurity.Serializer().Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(cachePath));
                if (stored != null)
                {
                    foreach (KeyValuePair<string, CacheEntry> pair in stored)
                    {
                        cache[pair.Key] = pair.Value;
                    }
                }
            }
            catch
            {
                cache.Clear();
            }
        }

        /// <summary>
        /// Write failures are ignored, because a missing index only costs extra hashing on the next
        /// check.
        /// </summary>
        private void SaveCache()
        {
            try
            {
                File.WriteAllText(cachePath, LauncherSecurity.Serializer().Serialize(cache), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clamps both values to 0..100 and only lets overall move forward. Example: a report of 40
        /// after 60 still shows 60, while the per-file value is passed on as given.
        /// </summary>
        private void Report(int overall, int current, string title, string details)
        {
            WaitForResume();
            // Interleaved package work can report an old integer. Keep the global bar
            // forward-only; per-file progress below still updates every tick.
            int visibleOverall = Math.Max(0, Math.Min(100, overall));
            lastReportedOverall = Math.Max(lastReportedOverall, visibleOverall);
            if (callback != null)
            {
                callback(new UpdateProgressInfo
                {
                    Overall = lastReportedOverall,
                    Current = Math.Max(0, Math.Min(100, current)),
                    Title = title,
                    Details = details
                });
            }
        }

        /// <summary>
        /// Moves source over destination, trying up to 20 times 1 s apart, which covers about 19 s
        /// of locking by other programs. Attributes are reset first because a read-only destination
        /// would make the move fail.
        /// </summary>
        private static void ReplaceFile(string source, string destination)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    if (File.Exists(destination))
                    {
                        File.SetAttributes(destination, FileAttributes.Normal);
                    }
                    if (File.Exists(destination))
                    {
                        // Flag 1 is MOVEFILE_REPLACE_EXISTING and flag 8 is
                        // MOVEFILE_WRITE_THROUGH, so the call returns only after the move is on
                        // disk.
                        if (!MoveFileEx(source, destination, 1 | 8))
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                    }
                    else
                    {
                        File.Move(source, destination);
                    }
                    return;
                }
                catch (Exception error)
                {
                    last = error;
                    if (attempt < 19)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
            // The last error is kept as the inner exception, and its message is appended for the
            // user.
            throw new IOException("Не удалось заменить " + destination + ". Закройте игру и программы, использующие эту папку, затем повторите проверку. Скачанный архив сохранён. Причина: " + last.Message, last);
        }

        /// <summary>
        /// Returns true only for a .ttf whose installed copy has the expected size but throws when
        /// read. A missing file, a different size or a readable file returns false, so the font is
        /// replaced normally.
        /// </summary>
        private bool LockedFontCanRemain(string relative, long size)
        {
            if (!relative.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string path = SafeJoin(root, relative);
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length != size)
                {
                    return false;
                }
                // A readable font is replaced normally; only an unreadable one may remain.
                Sha256(path);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Accepts exactly 64 hex characters in either case, which is the length of a hex SHA-256
        /// digest.
        /// </summary>
        private static bool ValidHash(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (char ch in value)
            {
                if (!Uri.IsHexDigit(ch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects empty, rooted or colon-containing paths and any empty or ".." segment after '/'
        /// becomes '\'. Example: "cef/plugins/a.dll" passes, while "a//b", "\a" and "../a" fail.
        /// </summary>
        private static bool SafeRelative(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value) || value.IndexOf(':') >= 0)
            {
                return false;
            }
            string normalized = value.Replace('/', '\\');
            foreach (string part in normalized.Split('\\'))
            {
                if (part == ".." || part.Length == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static string SafeJoin(string basePath, string relative)
        {
            if (!SafeRelative(relative))
            {
                throw new InvalidDataException("Небезопасный путь: " + relative);
            }
            // The trailing separator stops a sibling folder from passing the prefix test. For
            // example, with base "C:\Game\", a path resolving to "C:\Game2\x" is rejected.
            string baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(baseFull, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Выход за папку игры: " + relative);
            }
            return combined;
        }

        /// <summary>
        /// Produces the canonical key, lowercase with backslashes, used for the cache, the
        /// launch-file lists and the duplicate checks.
        /// </summary>
        private static string Normalize(string value)
        {
            return value.Replace('/', '\\').ToLowerInvariant();
        }

        private static string FileName(string value)
        {
            return Path.GetFileName(value.Replace('/', '\\'));
        }

        private static string Sha256(string path)
        {
            // The stream shares read, write and delete access, so files another program holds open
            // can still be hashed.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                // Returns lowercase hex. All comparisons with manifest hashes are
                // case-insensitive, apart from the ordinal ones in SamePackage.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Uses binary units with one decimal place. Example: 1,572,864 bytes gives "1.5 МБ", and
        /// anything under 1 MiB is shown in КБ, such as 512 bytes as "0.5 КБ".
        /// </summary>
        private static string FormatBytes(long value)
        {
            if (value >= 1024L * 1024L * 1024L)
            {
                return (value / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " ГБ";
            }
            if (value >= 1024L * 1024L)
            {
                return (value / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " МБ";
            }
            return (value / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " КБ";
        }

        private static string FormatMbit(long bytesPerSecond)
        {
            // Converts bytes per second to decimal megabits with a comma as the decimal mark.
            // Example: 1,250,000 B/s gives "10,0 Мбит/с".
            return (bytesPerSecond * 8.0 / 1000000.0).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " Мбит/с";
        }
    }
}
