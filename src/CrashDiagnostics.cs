/*
 * Collects crash evidence for the game and sets Windows up to keep crash dumps for it. Prepare
 * runs before launch: it registers a per-user Windows Error Reporting LocalDumps key that points
 * at the game's crash folder, and it writes a preflight system report there. Capture runs after
 * the game exits. It builds the same report with the exit code and runtime, appends matching
 * Application event-log entries, copies logs and recent .dmp files into a timestamped subfolder,
 * and zips that subfolder. HasRecentVoiceCrash scans the last day of the Application log on its
 * own. Each internal method catches its own exceptions and logs them through LauncherDiagnostics
 * instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace EvdeRio
{
    internal static class CrashDiagnostics
    {
        /// <summary>
        /// Returns true only when one Application-log entry from the last 24 hours mentions all
        /// three strings: the game executable, the voice .asi module and the access-violation code
        /// c0000005, in any letter case. A read failure is logged and yields false.
        /// </summary>
        internal static bool HasRecentVoiceCrash()
        {
            try
            {
                DateTime since = DateTime.Now.AddDays(-1);
                using (EventLog log = new EventLog("Application"))
                {
                    // Reads from the newest entry backward and stops at the first entry older than
                    // the cutoff, so the scan covers only the last day of entries rather than the
                    // whole log.
                    for (int index = log.Entries.Count - 1; index >= 0; index--)
                    {
                        EventLogEntry entry = log.Entries[index];
                        if (entry.TimeGenerated < since) break;
                        string message = entry.Message ?? String.Empty;
                        if (message.IndexOf("jaldaren.exe", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            message.IndexOf("JaldarenVoice.asi", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            message.IndexOf("c0000005", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherDiagnostics.Write("voice-safe-mode", "Could not inspect Windows crashes: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Windows writes a dump of the game on a crash only once this key exists, and Capture
        /// later collects those .dmp files from the same folder. Any failure, including registry
        /// access, is logged and swallowed, so the launch goes ahead without dump setup.
        /// </summary>
        internal static void Prepare(string gameRoot)
        {
            try
            {
                // The path is made absolute because it is stored in the registry and read outside
                // this process, where the launcher's working directory means nothing.
                string crashFolder = Path.Combine(Path.GetFullPath(gameRoot), "crash");
                Directory.CreateDirectory(crashFolder);
                // Windows Error Reporting writes crash dumps of jaldaren.exe into the game's crash
                // folder. DumpType 2 requests full dumps and DumpCount keeps at most 10.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\jaldaren.exe"))
                {
                    key.SetValue("DumpFolder", crashFolder, RegistryValueKind.ExpandString);
                    key.SetValue("DumpType", 2, RegistryValueKind.DWord);
                    key.SetValue("DumpCount", 10, RegistryValueKind.DWord);
                }
                // Overwritten on every call. Passing null for the exit code and runtime leaves
                // those lines out of the report, and UTF8Encoding(false) writes no byte-order
                // mark.
                File.WriteAllText(Path.Combine(crashFolder, "preflight-latest.txt"),
                    BuildSystemReport(gameRoot, null, null, "Проверка перед запуском"),
                    new UTF8Encoding(false));
                LauncherDiagnostics.Write("crash-diagnostics", "WER LocalDumps configured: " + crashFolder);
            }
            catch (Exception ex)
            {
                LauncherDiagnostics.Write("crash-diagnostics", "Prepare failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the new report folder on success. If anything outside the ZIP step throws, it
        /// returns the bare crash folder, so the caller still gets a folder path to show. The
        /// runtime is always written to the report here, while exitCode may be null.
        /// </summary>
        internal static string Capture(string gameRoot, int? exitCode, TimeSpan runtime, string reason)
        {
            try
            {
                // Blocks the calling thread for 1.2 seconds before collecting anything, so a dump
                // or event written during that pause still falls inside the time windows used
                // below.
                Thread.Sleep(1200);
                string crashFolder = Path.Combine(Path.GetFullPath(gameRoot), "crash");
                Directory.CreateDirectory(crashFolder);
                // A culture-invariant timestamp with seconds names the report subfolder, so
                // reports sort by time. The same string plus .zip names the archive next to it.
                string folder = Path.Combine(crashFolder, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(folder);

                string report = BuildSystemReport(gameRoot, exitCode, runtime, reason);
                string events = ReadRecentCrashEvents();
                // Event text is appended only when at least one matching entry was found.
                if (!String.IsNullOrWhiteSpace(events)) report += Environment.NewLine + events;
                File.WriteAllText(Path.Combine(folder, "report.txt"), report, new UTF8Encoding(false));

                string launcherLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JaldarenStudio", "launcher.log");
                CopyIfPresent(launcherLog, folder, "launcher.log");
                // Each log is copied only if it exists in the game root. Missing logs are skipped
                // without a log line.
                string[] gameLogs = new string[] { "cef_client.log", "fastman92limitAdjuster.log", "moonloader.log",
                    "NoDisplaySwitch.log", "nemvoice.log", "samp.log", "cleo.log", "SAMPFUNCS.log" };
                foreach (string name in gameLogs)
                    CopyIfPresent(Path.Combine(gameRoot, name), folder, name);
                // Copied after the root-level loop with overwrite on, so when both files exist,
                // the copy from the moonloader subfolder replaces the root copy in the report
                // folder.
                CopyIfPresent(Path.Combine(gameRoot, "moonloader", "moonloader.log"), folder, "moonloader.log");

                // Only top-level .dmp files written in the last five minutes are copied. For
                // example, a dump from four minutes ago is included and one from an hour ago is
                // not. Older dumps stay in the crash folder.
                DateTime since = DateTime.Now.AddMinutes(-5);
                foreach (FileInfo dump in new DirectoryInfo(crashFolder).GetFiles("*.dmp", SearchOption.TopDirectoryOnly))
                    if (dump.LastWriteTime >= since)
                        CopyIfPresent(dump.FullName, folder, dump.Name);

                string zip = folder + ".zip";
                // A failed archive step is logged but does not fail the capture, and the unzipped
                // folder is still returned. With includeBaseDirectory false, the files sit at the
                // root of the archive.
                try { ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Fastest, false); }
                catch (Exception ex) { LauncherDiagnostics.Write("crash-diagnostics", "ZIP failed: " + ex.Message); }
                LauncherDiagnostics.Write("crash-diagnostics", "Report saved: " + folder);
                return folder;
            }
            catch (Exception ex)
            {
                // Logs the whole exception including its stack trace, unlike the message-only log
                // lines elsewhere in this class.
                LauncherDiagnostics.Write("crash-diagnostics", "Capture failed: " + ex);
                return Path.Combine(Path.GetFullPath(gameRoot), "crash");
            }
        }

        /// <summary>
        /// Builds the plain-text report used by both Prepare and Capture; headings and values are
        /// in Russian. The exit-code and runtime lines appear only when those values are supplied.
        /// The video-adapter and .asi sections catch their own errors, so a failed query prints one
        /// line instead of losing the report.
        /// </summary>
        private static string BuildSystemReport(string gameRoot, int? exitCode, TimeSpan? runtime, string reason)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("JALDAREN STUDIO — ОТЧЁТ О ЗАПУСКЕ/КРАШЕ");
            text.AppendLine("Время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
            text.AppendLine("Причина: " + (reason ?? "не указана"));
            text.AppendLine("Папка игры: " + Path.GetFullPath(gameRoot));
            text.AppendLine("Windows: " + Environment.OSVersion.VersionString + "; ОС " +
                (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + "; игра 32-bit");
            text.AppendLine("Процессор: " + ReadFirstWmi("Win32_Processor", "Name"));
            text.AppendLine("ОЗУ: " + ReadMemory());
            // Runtime is printed in seconds with one decimal place, so 95.27 seconds prints as
            // 95.3.
            if (runtime.HasValue) text.AppendLine("Время работы игры: " +
                runtime.Value.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " сек");
            if (exitCode.HasValue)
            {
                // Reinterprets the signed exit code as its 32-bit pattern so negative values print
                // as hex. For example, -1073741819 becomes 0xC0000005, which ExplainExitCode then
                // matches.
                uint code = unchecked((uint)exitCode.Value);
                text.AppendLine("Код завершения: 0x" + code.ToString("X8", CultureInfo.InvariantCulture) +
                    " (" + exitCode.Value.ToString(CultureInfo.InvariantCulture) + ")");
                text.AppendLine("Расшифровка: " + ExplainExitCode(code));
            }
            text.AppendLine();
            text.AppendLine("ВИДЕОАДАПТЕРЫ:");
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name,DriverVersion,DriverDate,ConfigManagerErrorCode,AdapterRAM FROM Win32_VideoController"))
                using (ManagementObjectCollection data = searcher.Get())
                    foreach (ManagementObject item in data)
                        text.AppendLine("- " + Convert.ToString(item["Name"], CultureInfo.InvariantCulture) +
                            "; driver=" + Convert.ToString(item["DriverVersion"], CultureInfo.InvariantCulture) +
                            "; date=" + Convert.ToString(item["DriverDate"], CultureInfo.InvariantCulture) +
                            "; error=" + Convert.ToString(item["ConfigManagerErrorCode"], CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { text.AppendLine("- не удалось прочитать: " + ex.Message); }

            text.AppendLine();
            text.AppendLine("КОМПОНЕНТЫ:");
            // SystemX86 is the folder that 32-bit processes load system DLLs from, which matches
            // the 32-bit game checked here.
            string system32 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            text.AppendLine("- DirectX 9 d3dx9_43.dll: " + File.Exists(Path.Combine(system32, "d3dx9_43.dll")));
            text.AppendLine("- DirectX xinput1_3.dll: " + File.Exists(Path.Combine(system32, "xinput1_3.dll")));
            // Reports each file's size in bytes or marks it missing; no version data is read for
            // these files.
            foreach (string name in new string[] { "jaldaren.exe", "samp.dll", "dinput8.dll", "libcef.dll",
                "msvcr100.dll", "msvcp100.dll", "vcruntime140.dll", "msvcp140.dll" })
            {
                string path = Path.Combine(gameRoot, name);
                text.AppendLine("- " + name + ": " + (File.Exists(path) ?
                    new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture) + " bytes" : "ОТСУТСТВУЕТ"));
            }
            text.AppendLine();
            text.AppendLine("ASI-МОДУЛИ:");
            try
            {
                // Lists only top-level .asi files. FileVersion is null for a file without a
                // version resource, and that case prints a placeholder.
                foreach (FileInfo asi in new DirectoryInfo(gameRoot).GetFiles("*.asi", SearchOption.TopDirectoryOnly))
                {
                    FileVersionInfo version = FileVersionInfo.GetVersionInfo(asi.FullName);
                    text.AppendLine("- " + asi.Name + "; " + asi.Length.ToString(CultureInfo.InvariantCulture) +
                        " bytes; version=" + (version.FileVersion ?? "нет"));
                }
            }
            catch (Exception ex) { text.AppendLine("- не удалось прочитать: " + ex.Message); }
            return text.ToString();
        }

        /// <summary>
        /// Returns up to six Application-log entries from the last ten minutes whose message names
        /// either game executable, newest first. Line breaks are flattened so each entry stays on
        /// one report line. An empty string means nothing matched or the log could not be read.
        /// </summary>
        private static string ReadRecentCrashEvents()
        {
            StringBuilder text = new StringBuilder();
            DateTime since = DateTime.Now.AddMinutes(-10);
            try
            {
                using (EventLog log = new EventLog("Application"))
                {
                    int count = 0;
                    for (int index = log.Entries.Count - 1; index >= 0 && count < 6; index--)
                    {
                        EventLogEntry entry = log.Entries[index];
                        if (entry.TimeGenerated < since) break;
                        string message = entry.Message ?? String.Empty;
                        if (message.IndexOf("jaldaren.exe", StringComparison.OrdinalIgnoreCase) < 0 &&
                            message.IndexOf("gta_sa.exe", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // The heading is written only before the first match, so nothing at all is
                        // added when no entry matches.
                        if (count == 0) text.AppendLine("СОБЫТИЯ WINDOWS:");
                        text.AppendLine("[" + entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                            "] " + entry.Source + ": " + message.Replace('\r', ' ').Replace('\n', ' '));
                        count++;
                    }
                }
            }
            catch (Exception ex) { LauncherDiagnostics.Write("crash-diagnostics", "EventLog read failed: " + ex.Message); }
            return text.ToString();
        }

        /// <summary>
        /// Maps a fixed set of exit codes to Russian explanations. Any other code gets a pointer to
        /// the event text and the dump.
        /// </summary>
        private static string ExplainExitCode(uint code)
        {
            switch (code)
            {
                case 0xC0000005: return "Нарушение доступа к памяти. Частые причины: несовместимый ASI/MoonLoader-модуль, повреждённый игровой ресурс или видеодрайвер.";
                case 0xC000001D: return "Недопустимая инструкция. Проверьте старый процессор, графический драйвер и нативные ASI-модули.";
                case 0xC0000094: return "Деление на ноль внутри игры или подключённого модуля.";
                case 0xC0000135: return "Windows не нашла необходимую DLL/среду выполнения.";
                case 0xC0000409: return "Защитное завершение из-за повреждения стека или нативного модуля.";
                case 0xE06D7363: return "Необработанное исключение Microsoft Visual C++.";
                case 0x40000015: return "Приложение принудительно завершило работу после внутренней ошибки.";
                case 0x00000000: return "Обычное завершение без кода ошибки.";
                default: return "Точная причина будет указана ниже в событии Windows и дампе .dmp.";
            }
        }

        /// <summary>
        /// Returns the named property of the first instance only, such as the first processor on a
        /// multi-socket machine. No instances, a null value or any WMI error all yield the
        /// placeholder text.
        /// </summary>
        private static string ReadFirstWmi(string className, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                using (ManagementObjectCollection data = searcher.Get())
                    foreach (ManagementObject item in data)
                        return Convert.ToString(item[property], CultureInfo.InvariantCulture) ?? "не определено";
            }
            catch { }
            return "не определено";
        }

        /// <summary>
        /// Adds up Capacity over all memory modules and formats the total in binary gigabytes. For
        /// example, two 8589934592-byte modules give 17179869184 bytes, printed as 16.0 GB. A WMI
        /// failure partway through keeps the partial sum, and a zero total prints the placeholder.
        /// </summary>
        private static string ReadMemory()
        {
            ulong bytes = 0;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                using (ManagementObjectCollection data = searcher.Get())
                    foreach (ManagementObject item in data)
                        bytes += Convert.ToUInt64(item["Capacity"], CultureInfo.InvariantCulture);
            }
            catch { }
            if (bytes > 0) return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            return "не определено";
        }

        /// <summary>
        /// Overwrites any file of the same name in the destination. A missing source is skipped
        /// silently, while copy errors such as a locked file are logged and ignored.
        /// </summary>
        private static void CopyIfPresent(string source, string destinationFolder, string fileName)
        {
            try { if (File.Exists(source)) File.Copy(source, Path.Combine(destinationFolder, fileName), true); }
            catch (Exception ex) { LauncherDiagnostics.Write("crash-diagnostics", "Copy " + source + " failed: " + ex.Message); }
        }
    }
}
