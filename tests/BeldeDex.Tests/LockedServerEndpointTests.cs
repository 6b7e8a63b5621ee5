/*
 * Checks how LockedServerEndpoint accepts server-lock.json, either from a data folder or from the
 * site, and how ForSelection maps a chosen server onto an allowed endpoint. The official and
 * legacy address pairs come from the class's own constants.
 */
using System.IO;
using EvdeRio;
using Xunit;

namespace BeldeDex.Tests {
    public class LockedServerEndpointTests {
        private static LockedServerEndpoint LoadLocal(string project, string ip, int port) {
            string dataRoot = StandIns.NewFolder();
            StandIns.WriteSigned(Path.Combine(dataRoot, "server-lock.json"),
                "{\"project\":\"" + project + "\",\"ip\":\"" + ip + "\",\"port\":" + port + ",\"monitor\":true,\"max\":0}");
            return LockedServerEndpoint.LoadLocal(dataRoot);
        }

        [Fact]
        public void LoadLocalTakesTheOfficialPairAndHandsTheLegacyPairBackAsOfficial() {
            foreach (LockedServerEndpoint server in new[] {
                LoadLocal("JALDAREN", LockedServerEndpoint.OfficialIp, LockedServerEndpoint.OfficialPort),
                LoadLocal("JALDAREN", LockedServerEndpoint.LegacyIp, LockedServerEndpoint.LegacyPort) }) {
                Assert.Equal(LockedServerEndpoint.OfficialIp, server.Ip);
                Assert.Equal(LockedServerEndpoint.OfficialPort, server.Port);
                Assert.True(server.Monitor);
                // A max of 0 in the file is read back as 1000.
                Assert.Equal(1000, server.Maximum);
            }
        }

        [Fact]
        public void LoadLocalRefusesAnotherProjectOrAMixedPair() {
            // Throws for another project name, for a legacy IP with the official port or the other
            // way round, and for a folder without the file.
            Assert.Throws<InvalidDataException>(() => LoadLocal("OTHER", LockedServerEndpoint.OfficialIp, LockedServerEndpoint.OfficialPort));
            Assert.Throws<InvalidDataException>(() => LoadLocal("JALDAREN", LockedServerEndpoint.LegacyIp, LockedServerEndpoint.OfficialPort));
            Assert.Throws<InvalidDataException>(() => LoadLocal("JALDAREN", LockedServerEndpoint.OfficialIp, LockedServerEndpoint.LegacyPort));
            Assert.Throws<InvalidDataException>(() => LockedServerEndpoint.LoadLocal(StandIns.NewFolder()));
        }

        [Fact]
        public void LoadWithoutALocalFileTakesTheSignedFileFromTheSite() {
            // With no local file, Load falls back to the signed file on the site, whose project is
            // JALDAREN.
            LockedServerEndpoint server = LockedServerEndpoint.Load(StandIns.NewFolder());
            Assert.Equal("JALDAREN", server.Project);
            Assert.Equal(LockedServerEndpoint.OfficialIp, server.Ip);
        }

        [Fact]
        public void ForSelectionAllowsOnlyTheListedAddresses() {
            LockedServerEndpoint primary = LockedServerEndpoint.Load(StandIns.NewFolder());
            string official = LockedServerEndpoint.OfficialIp, legacy = LockedServerEndpoint.LegacyIp;
            int officialPort = LockedServerEndpoint.OfficialPort, legacyPort = LockedServerEndpoint.LegacyPort;

            Assert.Equal("Сначала выберите сервер.", Assert.Throws<InvalidDataException>(() => LockedServerEndpoint.ForSelection(null, primary)).Message);
            // A listed pair returns the very same primary object, whatever name the item carries.
            Assert.Same(primary, LockedServerEndpoint.ForSelection(new ServerItem { name = "JALDAREN", ip = official, port = officialPort }, primary));
            Assert.Same(primary, LockedServerEndpoint.ForSelection(new ServerItem { name = "Старый", ip = legacy, port = legacyPort }, primary));

            // Without a primary, the name test on the official pair yields project TEST, with
            // Monitor true and Maximum 1000.
            LockedServerEndpoint test = LockedServerEndpoint.ForSelection(new ServerItem { name = "test", ip = official, port = officialPort }, null);
            Assert.Equal("TEST", test.Project);
            Assert.True(test.Monitor);
            Assert.Equal(1000, test.Maximum);

            // The test name is refused on the legacy pair.
            Assert.Throws<InvalidDataException>(() => LockedServerEndpoint.ForSelection(new ServerItem { name = "TEST", ip = legacy, port = legacyPort }, null));
            // JALDAREN is refused when there is no primary.
            Assert.Throws<InvalidDataException>(() => LockedServerEndpoint.ForSelection(new ServerItem { name = "JALDAREN", ip = official, port = officialPort }, null));
            // A mixed pair is refused even when a primary is given.
            Assert.Throws<InvalidDataException>(() => LockedServerEndpoint.ForSelection(new ServerItem { name = "JALDAREN", ip = legacy, port = officialPort }, primary));
            Assert.Throws<InvalidDataException>(() => LockedServerEndpoint.ForSelection(new ServerItem { name = "JALDAREN", ip = official, port = officialPort }, LockedServerEndpoint.ForTest()));
        }
    }
}
