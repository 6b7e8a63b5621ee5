/*
 * Defines a cached size, timestamp and hash record for a package, plus two IOException types. One
 * reports a SHA-256 mismatch and keeps both hashes, and the other signals that the running game
 * keeps its files from being replaced.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace EvdeRio {
    internal sealed class CacheEntry {
        public long size { get; set; }
        public long ticks { get; set; }
        public string sha256 { get; set; }
    }

    internal sealed class PackageHashMismatchException : IOException {
        internal readonly string PackagePath;
        internal readonly string ExpectedHash;
        internal readonly string ActualHash;
        /// <summary>
        /// Both hashes must be non-null and at least 12 characters long, because the message shows
        /// only their first 12 characters; the full values stay in the fields.
        /// </summary>
        internal PackageHashMismatchException(string path, string expected, string actual)
            : base("SHA-256 пакета " + Path.GetFileName(path) + " не совпадает (ожидался " +
                expected.Substring(0, 12) + ", получен " + actual.Substring(0, 12) + ").") {
            PackagePath = path; ExpectedHash = expected; ActualHash = actual;
        }
    }

    /// <summary>
    /// The game runs from the game folder, so its files must not be replaced now.
    /// </summary>
    internal sealed class ClientGameRunningException : IOException {
        internal ClientGameRunningException(string message) : base(message) { }
    }
}
