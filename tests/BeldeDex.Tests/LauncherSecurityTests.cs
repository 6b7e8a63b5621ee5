/*
 * Checks reading a signed file from disk, downloading a signed file from the site, and which
 * addresses count as update hosts.
 */
using System.IO;
using EvdeRio;
using Xunit;

namespace BeldeDex.Tests {
    public class LauncherSecurityTests {
        [Fact]
        public void SignedFileIsReadOnlyWithItsOwnSignature() {
            string path = Path.Combine(StandIns.NewFolder(), "server-lock.json");
            // WriteSigned writes the text and signs it with publish.sh, so the .sig file matches
            // these exact bytes.
            StandIns.WriteSigned(path, "{\"project\":\"JALDAREN\"}");
            byte[] data; string signature;
            Assert.True(LauncherSecurity.TryReadSigned(path, out data, out signature));
            // On success the signature output is the trimmed .sig text, and data holds the file's
            // exact bytes.
            Assert.Equal(File.ReadAllText(path + ".sig").Trim(), signature);
            Assert.Equal(File.ReadAllBytes(path), data);

            // One appended space is enough to make the signature fail, and data stays null.
            File.AppendAllText(path, " ");
            Assert.False(LauncherSecurity.TryReadSigned(path, out data, out signature));
            Assert.Null(data);

            StandIns.WriteSigned(path, "{\"project\":\"JALDAREN\"}");
            string good = File.ReadAllText(path + ".sig");
            // Swaps the first Base64 character between A and B, so the text still decodes but the
            // signature no longer matches.
            File.WriteAllText(path + ".sig", (good[0] == 'A' ? "B" : "A") + good.Substring(1));
            Assert.False(LauncherSecurity.TryReadSigned(path, out data, out signature));

            File.Delete(path + ".sig");
            Assert.False(LauncherSecurity.TryReadSigned(path, out data, out signature));
            // With the .sig file gone, the signature output holds the reason, which names the
            // file.
            Assert.Contains("server-lock.json", signature);
        }

        [Fact]
        public void SignedDownloadTakesTheSignatureBesideThePathAndNeverThrows() {
            byte[] data; string signature, error;
            // The query stays on the body's address only: the signature comes from
            // /files/server-lock.json.sig, because UriBuilder appends to the path alone.
            Assert.True(LauncherSecurity.TryDownloadSigned("https://launcher-updates.example/files/server-lock.json?check=1", out data, out signature, out error, 15000));
            Assert.Equal(File.ReadAllBytes(Path.Combine(StandIns.Site, "files", "server-lock.json")), data);
            Assert.Equal(File.ReadAllText(Path.Combine(StandIns.Site, "files", "server-lock.json.sig")), signature);

            Assert.False(LauncherSecurity.TryDownloadSigned("https://launcher-updates.example/files/missing.json", out data, out signature, out error, 15000));
            // The site's 404 arrives as a WebException, which is caught, so the call returns false
            // with the status in error.
            Assert.Contains("404", error);
        }

        [Fact]
        public void OnlyHttpsOnTheTwoUpdateHostsIsTrusted() {
            Assert.True(LauncherSecurity.TrustedHttpsUrl("https://updates.example/sliv/a.bin"));
            // Host names are compared without regard to case.
            Assert.True(LauncherSecurity.TrustedHttpsUrl("https://LAUNCHER-UPDATES.example/x"));
            Assert.False(LauncherSecurity.TrustedHttpsUrl("http://updates.example/sliv/a.bin"));
            // A host that merely starts with a trusted name fails the exact comparison.
            Assert.False(LauncherSecurity.TrustedHttpsUrl("https://updates.example.evil.example/a"));
            Assert.False(LauncherSecurity.TrustedHttpsUrl("/sliv/a.bin"));
        }
    }
}
