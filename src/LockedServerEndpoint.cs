/*
 * Decides which game server the launcher may connect to. Load reads a signed server-lock.json from
 * the data folder and falls back to a signed download, while LoadLocal accepts only the local
 * file. Both hand the bytes to FromSignedData, which validates the document and builds the
 * endpoint. ForSelection then checks the player's chosen list entry against that loaded endpoint,
 * and ForTest builds a loopback endpoint without reading any file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EvdeRio {
    internal sealed class LockedServerEndpoint {
        internal const string OfficialIp = "203.0.113.14";
        internal const int OfficialPort = 3429;
        internal const string LegacyIp = "203.0.113.112";
        internal const int LegacyPort = 2689;
        internal readonly string Project;
        internal readonly string Ip;
        internal readonly int Port;
        internal readonly bool Monitor;
        internal readonly int Maximum;
        /// <summary>
        /// Private, so instances come only from the factory methods below; a max of zero or less
        /// becomes 1000.
        /// </summary>
        private LockedServerEndpoint(ServerLockDocument value) {
            Project = value.project; Ip = value.ip; Port = value.port; Monitor = value.monitor;
            Maximum = value.max > 0 ? value.max : 1000;
        }
        /// <summary>
        /// A TEST entry at the official address gets its own endpoint with monitoring on. Any other
        /// entry must sit at the official or the legacy address, and primary must already be
        /// official; primary itself is then returned. For example, an entry at the legacy pair with
        /// an official primary returns primary, whose Ip and Port are the official pair.
        /// </summary>
        internal static LockedServerEndpoint ForSelection(ServerItem item, LockedServerEndpoint primary) {
            if (item == null) throw new InvalidDataException("Сначала выберите сервер.");
            if (string.Equals(item.name, "TEST", StringComparison.OrdinalIgnoreCase)
                && item.ip == OfficialIp && item.port == OfficialPort)
                return new LockedServerEndpoint(new ServerLockDocument {
                    project = "TEST", ip = OfficialIp, port = OfficialPort,
                    monitor = true, max = item.max > 0 ? item.max : 1000
                });
            if (primary != null && primary.Ip == OfficialIp && primary.Port == OfficialPort
                && ((item.ip == OfficialIp && item.port == OfficialPort)
                    || (item.ip == LegacyIp && item.port == LegacyPort)))
                return primary;
            throw new InvalidDataException("Адрес выбранного сервера отсутствует в разрешённом списке.");
        }

        internal static LockedServerEndpoint Load(string dataRoot) {
            var path = Path.Combine(dataRoot, "server-lock.json");
            byte[] data; string error, signature;
            // The download is tried only when the local signed read fails; if both fail, the
            // message carries the download's error, because the second call overwrites error.
            if (!LauncherSecurity.TryReadSigned(path, out data, out error)
                && !LauncherSecurity.TryDownloadSigned("https://launcher-updates.example/files/server-lock.json",
                    out data, out signature, out error, 15000))
                throw new InvalidDataException("Нет подписанной конфигурации сервера: " + error);
            return FromSignedData(data);
        }

        internal static LockedServerEndpoint LoadLocal(string dataRoot) {
            var path = Path.Combine(dataRoot, "server-lock.json");
            byte[] data; string error;
            if (!LauncherSecurity.TryReadSigned(path, out data, out error))
                throw new InvalidDataException("Нет локальной подписанной конфигурации сервера: " + error);
            return FromSignedData(data);
        }

        private static LockedServerEndpoint FromSignedData(byte[] data) {
            var value = LauncherSecurity.Serializer().Deserialize<ServerLockDocument>(
                Encoding.UTF8.GetString(data));
            IPAddress parsed;
            // The project must be exactly JALDAREN, and the address and port must match the
            // official pair or the legacy pair together. A known address with the other pair's
            // port is rejected.
            if (value == null || value.project != "JALDAREN" || !IPAddress.TryParse(value.ip, out parsed)
                || (value.ip != OfficialIp || value.port != OfficialPort)
                    && (value.ip != LegacyIp || value.port != LegacyPort))
                throw new InvalidDataException("Подписанная конфигурация сервера повреждена.");
            // A document at the legacy pair passes the check above but is normalized here, so
            // every endpoint loaded from signed data reports the official address and port.
            return new LockedServerEndpoint(new ServerLockDocument {
                project = value.project, ip = OfficialIp, port = OfficialPort,
                monitor = value.monitor, max = value.max
            });
        }

        /// <summary>
        /// Skips every file and signature check; its loopback address fails ForSelection's primary
        /// check, so only a TEST entry at the official address can be selected against it.
        /// </summary>
        internal static LockedServerEndpoint ForTest() {
            return new LockedServerEndpoint(new ServerLockDocument {
                project = "JALDAREN TEST", ip = "127.0.0.1", port = 7777,
                monitor = false, max = 50
            });
        }
    }
}
