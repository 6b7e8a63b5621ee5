/*
 * Checks GameLauncher.Play on a copy of jaldaren.exe that the test steers through environment
 * variables, and CrashDiagnostics.HasRecentVoiceCrash against event logs kept in fresh folders.
 * Variables are set on the test process itself, which Play's child inherits, and reset to null in
 * finally so later tests do not see them.
 */
using System;
using System.Diagnostics;
using System.IO;
using EvdeRio;
using Xunit;

namespace BeldeDex.Tests {
    public class GameLauncherTests {
        [Fact]
        public void PlayStartsTheGameOnTheServerAndReportsACrash() {
            string root = StandIns.NewFolder();
            File.Copy(Path.Combine(StandIns.Run, "jaldaren.exe"), Path.Combine(root, "jaldaren.exe"));
            Environment.SetEnvironmentVariable("JALDAREN_SECONDS", "0");
            try {
                Environment.SetEnvironmentVariable("JALDAREN_EXIT_CODE", "0");
                Assert.Null(GameLauncher.Play(root, LockedServerEndpoint.ForTest()));
                Assert.Equal("-c -h 127.0.0.1 -p 7777", File.ReadAllLines(Path.Combine(root, "samp.log"))[0]);
                // The preflight file is written even when the game exits normally.
                Assert.True(File.Exists(Path.Combine(root, "crash", "preflight-latest.txt")));

                Environment.SetEnvironmentVariable("JALDAREN_EXIT_CODE", "5");
                string report = GameLauncher.Play(root, LockedServerEndpoint.ForTest());
                Assert.Equal(Path.Combine(root, "crash"), Path.GetDirectoryName(report));
                // The report shows exit code 5 in both hexadecimal and decimal form.
                Assert.Contains("Код завершения: 0x00000005 (5)", File.ReadAllText(Path.Combine(report, "report.txt")));
                // After the two runs, the copy of samp.log in the report holds two lines.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(report, "samp.log")).Length);
                Assert.True(File.Exists(report + ".zip"));
            } finally {
                Environment.SetEnvironmentVariable("JALDAREN_EXIT_CODE", null);
                Environment.SetEnvironmentVariable("JALDAREN_SECONDS", null);
            }
        }

        [Fact]
        public void RecentVoiceCrashNeedsAllThreeStringsInOneEvent() {
            try {
                // Mono's local event log type stores entries in the given folder, so a fresh
                // folder leaves only the events this test writes.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + StandIns.NewFolder());
                WriteApplicationEvent("Faulting application jaldaren.exe, module JaldarenVoice.asi, code c0000005");
                Assert.True(CrashDiagnostics.HasRecentVoiceCrash());

                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + StandIns.NewFolder());
                // Here the three strings are split over two events, one with another code and one
                // with another application, so neither event counts.
                WriteApplicationEvent("Faulting application jaldaren.exe, module JaldarenVoice.asi, code c0000409");
                WriteApplicationEvent("Faulting application gta_sa.exe, module JaldarenVoice.asi, code c0000005");
                Assert.False(CrashDiagnostics.HasRecentVoiceCrash());
            } finally {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        private static void WriteApplicationEvent(string message) {
            // The source is created on first use, as WriteEntry needs it.
            if (!EventLog.SourceExists("Application Error")) EventLog.CreateEventSource("Application Error", "Application");
            EventLog.WriteEntry("Application Error", message, EventLogEntryType.Error);
        }
    }
}
