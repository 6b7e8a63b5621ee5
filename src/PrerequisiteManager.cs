/*
 * Makes sure the Windows components the 32-bit game needs are present, and installs any that are
 * missing. EnsureGameRuntime checks DirectPlay, the DirectX 9 helper DLLs, the x86 Visual C++
 * runtime and the display driver in that order; each check throws on failure, which stops the
 * checks after it. Missing pieces are installed through elevated child processes: DISM for
 * DirectPlay, downloaded installers that must carry a valid Microsoft signature, and a Windows
 * Update script for display drivers. Failures reach the caller as exceptions with Russian
 * messages.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvdeRio
{
    internal static class PrerequisiteManager
    {
        /// <summary>
        /// LoadLibrary and FreeLibrary are used only to test whether a DLL can actually be loaded
        /// into this process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        internal static void EnsureGameRuntime()
        {
            EnsureDirectPlay();
            EnsureDirectX9();
            EnsureVisualCppX86();
            EnsureDisplayDriver();
        }

        /// <summary>
        /// Returns as soon as dplayx.dll loads from either system folder, freeing it right away;
        /// otherwise it enables the DirectPlay Windows feature through DISM. The load happens in
        /// the launcher's own process, so it tests the DLL at the launcher's bitness.
        /// </summary>
        internal static void EnsureDirectPlay()
        {
            string[] systemFolders = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                Environment.GetFolderPath(Environment.SpecialFolder.System)
            };
            foreach (string folder in systemFolders)
            {
                // GetFolderPath returns an empty string for a folder that does not exist, so such
                // entries are skipped.
                if (String.IsNullOrEmpty(folder)) continue;
                string library = Path.Combine(folder, "dplayx.dll");
                if (File.Exists(library))
                {
                    IntPtr module = LoadLibrary(library);
                    if (module != IntPtr.Zero)
                    {
                        FreeLibrary(module);
                        return;
                    }
                }
            }

            string dismPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe");
            if (!File.Exists(dismPath))
                throw new FileNotFoundException("Windows не нашла DISM для включения DirectPlay.");

            // /All also enables parent features and /NoRestart suppresses the reboot. DISM needs
            // administrator rights, hence the runas verb, which in turn requires UseShellExecute.
            ProcessStartInfo startInfo = new ProcessStartInfo(
                dismPath,
                "/Online /Enable-Feature /FeatureName:DirectPlay /All /NoRestart /Quiet");
            startInfo.Verb = "runas";
            startInfo.UseShellExecute = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(startInfo))
            {
                // 120000 ms is a two-minute limit. On timeout the process is killed on a
                // best-effort basis and a TimeoutException is thrown.
                if (!process.WaitForExit(120000))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("Включение DirectPlay заняло слишком много времени.");
                }
                // 3010 counts as success alongside 0; DISM uses that code to report that a restart
                // is needed to finish.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                    throw new InvalidOperationException("Windows не смогла включить DirectPlay, код " +
                        process.ExitCode + ".");
            }
        }

        /// <summary>
        /// The presence of d3dx9_43.dll in either system folder counts as DirectX 9 being
        /// installed. After the web setup runs silently, the same check runs again and throws if it
        /// fails, so a success exit code alone is not enough.
        /// </summary>
        private static void EnsureDirectX9()
        {
            string x86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            string native = Environment.GetFolderPath(Environment.SpecialFolder.System);
            foreach (string folder in new[] { x86, native })
                if (!String.IsNullOrWhiteSpace(folder) &&
                    File.Exists(Path.Combine(folder, "d3dx9_43.dll"))) return;

            string setup = DownloadMicrosoftInstaller(
                "https://download.microsoft.com/download/1/7/1/1718ccc4-6315-4d8e-9543-8e28a4e18c4c/dxwebsetup.exe",
                "dxwebsetup.exe");
            RunInstaller(setup, "/Q", "DirectX 9", 0, 3010);
            bool installed = (!String.IsNullOrWhiteSpace(x86) &&
                File.Exists(Path.Combine(x86, "d3dx9_43.dll"))) ||
                (!String.IsNullOrWhiteSpace(native) &&
                File.Exists(Path.Combine(native, "d3dx9_43.dll")));
            if (!installed)
                throw new InvalidOperationException("DirectX 9 завершил установку, но d3dx9_43.dll не появился. Перезагрузите Windows и повторите проверку.");
        }

        /// <summary>
        /// Reads the x86 runtime entry through the 32-bit registry view, and Installed must equal
        /// 1. A missing key, any other value or a registry error falls through to download and
        /// install. Unlike the DirectX path, success here is judged only by the installer's exit
        /// code, with no registry recheck afterwards.
        /// </summary>
        private static void EnsureVisualCppX86()
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
                {
                    if (key != null && Convert.ToInt32(key.GetValue("Installed", 0), CultureInfo.InvariantCulture) == 1)
                        return;
                }
            }
            catch { }

            string setup = DownloadMicrosoftInstaller("https://aka.ms/vc14/vc_redist.x86.exe", "vc_redist.x86.exe");
            RunInstaller(setup, "/install /quiet /norestart", "Visual C++ x86", 0, 1638, 3010);
        }

        /// <summary>
        /// Does nothing unless UsesMicrosoftBasicDisplayDriver finds no healthy adapter. Otherwise
        /// it runs an elevated PowerShell script through the Windows Update Agent COM API. The
        /// script collects pending driver updates of class DISPLAY, accepts their EULAs, downloads
        /// and installs them, and reports the outcome through its exit code.
        /// </summary>
        private static void EnsureDisplayDriver()
        {
            if (!UsesMicrosoftBasicDisplayDriver()) return;
            // The script's exit codes form a contract with the checks below: 0 means installed, 3
            // means no display driver was offered, 4 means the download result was not 2 or 3, 5
            // means the install result was not 2 or 3, and 3010 means a reboot is required.
            // RebootRequired is tested before the install result. Updates that throw while being
            // examined are skipped by the inner catch.
            const string script =
@"
$ErrorActionPreference = 'Stop'
$session = New-Object -ComObject Microsoft.Update.Session
$session.ClientApplicationID = 'BeldeDex Display Driver Repair'
$searcher = $session.CreateUpdateSearcher()
$result = $searcher.Search(""IsInstalled=0 and Type='Driver'"")
$display = New-Object -ComObject Microsoft.Update.UpdateColl
foreach ($update in $result.Updates) {
    try {
        if ($update.DriverClass -ne 'DISPLAY') { continue }
        if (-not $update.EulaAccepted) { $update.AcceptEula() }
        [void]$display.Add($update)
    } catch { }
}
if ($display.Count -eq 0) { exit 3 }
$downloader = $session.CreateUpdateDownloader()
$downloader.Updates = $display
$download = $downloader.Download()
if ($download.ResultCode -notin 2,3) { exit 4 }
$installer = $session.CreateUpdateInstaller()
$installer.Updates = $display
$install = $installer.Install()
if ($install.RebootRequired) { exit 3010 }
if ($install.ResultCode -notin 2,3) { exit 5 }
exit 0
";
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the multi-line script needs no quoting on the command line.
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(powershell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded);
            startInfo.Verb = "runas";
            startInfo.UseShellExecute = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(startInfo))
            {
                // 1200000 ms is twenty minutes, covering search, download and install in one
                // process.
                if (!process.WaitForExit(1200000))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("Windows слишком долго устанавливала видеодрайвер.");
                }
                // A reboot-required exit is reported as an error asking for a restart. Codes 4, 5
                // and any other nonzero code get the generic message with the code.
                if (process.ExitCode == 3010)
                    throw new InvalidOperationException("Видеодрайвер установлен. Перезагрузите Windows и снова нажмите Проверить.");
                if (process.ExitCode == 3)
                    throw new InvalidOperationException("Windows Update не нашла видеодрайвер для этого ноутбука. Установите официальный драйвер производителя ноутбука и повторите проверку.");
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("Windows не смогла установить видеодрайвер, код " + process.ExitCode + ".");
            }

            // Queries the adapters again after a zero exit, and asks for a restart if the basic
            // driver is still active.
            if (UsesMicrosoftBasicDisplayDriver())
                throw new InvalidOperationException("Драйвер установлен, но Windows ещё использует базовый видеоадаптер. Перезагрузите компьютер.");
        }

        /// <summary>
        /// Returns false at the first adapter that matches no basic-driver phrase and has
        /// ConfigManagerErrorCode zero; for example, a basic adapter listed before a working GPU
        /// still yields false. Returns true only when adapters exist and none is healthy. No
        /// adapters, or a failed WMI query, yield false, so driver repair is skipped.
        /// </summary>
        private static bool UsesMicrosoftBasicDisplayDriver()
        {
            bool foundAdapter = false;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, InstalledDisplayDrivers, ConfigManagerErrorCode FROM Win32_VideoController"))
                using (ManagementObjectCollection adapters = searcher.Get())
                {
                    foreach (ManagementObject adapter in adapters)
                    {
                        foundAdapter = true;
                        string name = Convert.ToString(adapter["Name"], CultureInfo.InvariantCulture) ?? String.Empty;
                        string installed = Convert.ToString(adapter["InstalledDisplayDrivers"], CultureInfo.InvariantCulture) ?? String.Empty;
                        int error = 0;
                        // A null error code converts to 0 and a non-numeric one is caught, leaving
                        // 0, so either case counts the device as error-free.
                        try { error = Convert.ToInt32(adapter["ConfigManagerErrorCode"], CultureInfo.InvariantCulture); }
                        catch { }
                        // The name and driver list are lower-cased and matched together against
                        // English and Russian phrases.
                        string searchable = (name + " " + installed).ToLowerInvariant();
                        bool basic = searchable.Contains("microsoft basic") || searchable.Contains("basicdisplay") ||
                            searchable.Contains("базовый видеоадаптер") || searchable.Contains("базовый видеоадаптер майкрософт");
                        LauncherDiagnostics.Write("prerequisite", "Video adapter=" + name + "; basic=" +
                            basic.ToString(CultureInfo.InvariantCulture) + "; error=" +
                            error.ToString(CultureInfo.InvariantCulture));
                        if (!basic && error == 0) return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherDiagnostics.Write("prerequisite", "Video driver detection skipped: " + ex.Message);
                return false;
            }
            return foundAdapter;
        }

        /// <summary>
        /// Returns a cached installer from the Prerequisites folder under local app data if it
        /// still passes the signature check. Otherwise it downloads to a .download file, verifies
        /// that file, and only then moves it into place, so an unverified file never sits under the
        /// final name. The finally block removes the temporary file after a failed download or
        /// signature check; after a successful move that file no longer exists.
        /// </summary>
        private static string DownloadMicrosoftInstaller(string url, string fileName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JaldarenStudio", "Prerequisites");
            Directory.CreateDirectory(folder);
            string destination = Path.Combine(folder, fileName);
            if (File.Exists(destination) && IsMicrosoftSigned(destination)) return destination;
            string temporary = destination + ".download";
            try
            {
                if (File.Exists(temporary)) File.Delete(temporary);
                // Sets TLS 1.2 on the process-wide ServicePointManager, which affects every later
                // WebClient or HttpWebRequest in this process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = "BeldeDex/2.0.141";
                    client.DownloadFile(url, temporary);
                }
                if (!IsMicrosoftSigned(temporary))
                    throw new InvalidDataException("Установщик " + fileName + " не имеет подписи Microsoft.");
                // File.Move throws when the destination already exists, so a cached copy that
                // failed the signature check is deleted first.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temporary, destination);
                return destination;
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
        }

        /// <summary>
        /// Any exception returns false, including the one CreateFromSignedFile throws for a file
        /// without a signature. The signer name comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool IsMicrosoftSigned(string path)
        {
            try
            {
                // The Authenticode status must be Valid first, and the signer's common name must be
                // Microsoft Corporation itself, not merely contain the word Microsoft.
                if (!HasValidAuthenticodeSignature(path)) return false;
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(path);
                using (X509Certificate2 signer = new X509Certificate2(certificate))
                    return string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), "Microsoft Corporation", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs Get-AuthenticodeSignature in a hidden, non-elevated PowerShell that exits 0 only
        /// for Status Valid. Any other status or a two-minute timeout returns false. An exception
        /// from Process.Start propagates to IsMicrosoftSigned, which catches it.
        /// </summary>
        private static bool HasValidAuthenticodeSignature(string path)
        {
            // Doubles each single quote, including the typographic ones PowerShell also treats as
            // quotes, so the path stays one literal string; for example, a'b becomes a''b.
            string quoted = path.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019");
            string script = "if ((Get-AuthenticodeSignature -LiteralPath '" + quoted +
                "').Status -eq 'Valid') { exit 0 } exit 1";
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(powershell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(120000))
                {
                    try { process.Kill(); } catch { }
                    return false;
                }
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Starts the installer elevated and hidden, waits up to ten minutes, and returns only if
        /// the exit code is one of successCodes. With no codes given, every finished run throws. A
        /// declined elevation prompt surfaces as an exception from Process.Start.
        /// </summary>
        private static void RunInstaller(string path, string arguments, string component, params int[] successCodes)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(path, arguments);
            startInfo.Verb = "runas";
            startInfo.UseShellExecute = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(600000))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("Установка " + component + " заняла слишком много времени.");
                }
                foreach (int code in successCodes)
                    if (process.ExitCode == code) return;
                throw new InvalidOperationException("Не удалось установить " + component + ", код " + process.ExitCode + ".");
            }
        }
    }
}
