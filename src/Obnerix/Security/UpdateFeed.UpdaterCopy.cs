/*
 * Holds an update feed's package details; any code can read them, but only code in this assembly
 * can set them.
 */
using System;
using System.Web.Script.Serialization;

namespace Obnerix.Security
{
    public sealed class UpdateFeed
    {
        public string Version { get; internal set; }
        public string PackageUrl { get; internal set; }
        public string PackageSha256 { get; internal set; }
        /// <summary>
        /// A long, so values above the int limit of 2,147,483,647 fit.
        /// </summary>
        public long PackageBytes { get; internal set; }
        public DateTime ReleasedAtUtc { get; internal set; }
        public DateTime ExpiresAtUtc { get; internal set; }
    }
}
