using System;

namespace Obnerix.Security
{
    /// <summary>
    /// Describes where to fetch a new build and what integrity constraints
    /// to apply before installing it: version, URL, size, hash and validity window.
    /// </summary>
    public sealed class UpdateFeed
    {
        /// <summary>
        /// Setters are internal, so only code in this assembly can fill these values; callers
        /// elsewhere can only read them.
        /// </summary>
        public string Version { get; internal set; }
        public string PackageUrl { get; internal set; }
        public string PackageSha256 { get; internal set; }
        public long PackageBytes { get; internal set; }
        /// <summary>
        /// Both timestamps are UTC by name; nothing here enforces DateTimeKind.
        /// </summary>
        public DateTime ReleasedAtUtc { get; internal set; }
        public DateTime ExpiresAtUtc { get; internal set; }
    }
}
