/*
 * Plain data shapes for the launcher's JSON documents and progress reporting. A ClientManifest
 * carries a version and its packages. Each package names its target path, a download given as one
 * url or as chunks, its size and SHA-256, whether it is an archive to extract into extractTo, and
 * lists of installed files and files to remove. Server-lock, server-list and launcher-update
 * shapes sit alongside them.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace EvdeRio {
    internal sealed class InstalledFileEntry {
        public string path { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    internal sealed class DownloadChunk {
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    internal sealed class ManifestPackage {
        public string path { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public List<DownloadChunk> chunks { get; set; }
        public bool archive { get; set; }
        public string extractTo { get; set; }
        public bool deleteAfterInstall { get; set; }
        public List<InstalledFileEntry> installedFiles { get; set; }
        public List<string> removeFiles { get; set; }
    }

    internal sealed class ClientManifest {
        public string version { get; set; }
        public List<ManifestPackage> files { get; set; }
    }

    internal sealed class ClientVersionDocument { public string version { get; set; } }

    /// <summary>
    /// Signed server-lock.json: the project and the address the launcher may connect to.
    /// </summary>
    internal sealed class ServerLockDocument {
        public string project { get; set; }
        public string ip { get; set; }
        public int port { get; set; }
        public bool monitor { get; set; }
        /// <summary>
        /// When LockedServerEndpoint is built from this document, zero or negative values become
        /// 1000.
        /// </summary>
        public int max { get; set; }
    }

    /// <summary>
    /// One entry of the server list as the player selects it.
    /// </summary>
    internal sealed class ServerItem {
        public string name { get; set; }
        public string ip { get; set; }
        public int port { get; set; }
        /// <summary>
        /// For a TEST entry that ForSelection accepts, zero or negative values likewise become
        /// 1000.
        /// </summary>
        public int max { get; set; }
        public override string ToString() { return name + " — " + ip + ":" + port; }
    }

    /// <summary>
    /// Signed launcher.json: the newest launcher build, its download URL, size and SHA-256.
    /// </summary>
    internal sealed class LauncherUpdateDocument {
        public string version { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    internal sealed class UpdateProgressInfo {
        internal int Overall;
        internal int Current;
        internal string Title;
        internal string Details;
    }
}
