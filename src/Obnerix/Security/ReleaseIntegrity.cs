/*
 * Verifies a release directory against a signed JSON manifest and keeps every checked file open,
 * so other handles can only read those files while the lease is held. AcquireDirectory rejects
 * reparse points on the root and its ancestors, then reads the manifest and its signature and
 * checks the RSA signature with an embedded public key. It then validates each listed entry's
 * path, size and SHA-256 while opening it into a shared stream list. After the required-file
 * checks and a scan for unlisted files, the open streams pass to a ReleaseLease. VerifyDirectory
 * acquires a lease and disposes it at once, returning only the metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Resources;

namespace Obnerix.Security
{
    /// <summary>Authenticated release metadata produced by <see cref="ReleaseIntegrity"/>.</summary>
    public sealed class ReleaseVerification
    {
        /// <summary>
        /// AcquireDirectory sets Ok to true. Its failures surface as exceptions rather than as Ok
        /// being false.
        /// </summary>
        public bool Ok { get; internal set; }
        public string Product { get; internal set; }
        public string Version { get; internal set; }
        public string Flavor { get; internal set; }
        public string KeyId { get; internal set; }
        public int FileCount { get; internal set; }
    }

    /// <summary>Read-only leases for every file covered by the release manifest.</summary>
    public sealed class ReleaseLease : IDisposable
    {
        private readonly List<FileStream> streams;
        public ReleaseVerification Verification { get; private set; }
        internal ReleaseLease(List<FileStream> streams, ReleaseVerification verification) { this.streams = streams; Verification = verification; }
        /// <summary>
        /// Clearing the list makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { foreach (var stream in streams) stream.Dispose(); streams.Clear(); }
    }

    public static class ReleaseIntegrity
    {
        private static InvalidDataException Fail(string reason) { return new InvalidDataException(StringTable.uQ() + reason); }
        private static string Text(Dictionary<string, object> values, string name) { object value; return values.TryGetValue(name, out value) && value is string ? (string)value : null; }
        private static byte[] ReadExact(FileStream stream, int maximum)
        {
            // Size is taken from the open stream, with a cap of 256 KiB for the manifest and 1 KiB
            // for the signature. An empty file, or a read that ends early, fails.
            if (stream.Length < 1 || stream.Length > maximum) throw Fail(StringTable.uq());
            var buffer = new byte[(int)stream.Length]; int offset = 0, read;
            while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0) offset += read;
            if (offset != buffer.Length) throw Fail(StringTable.uR());
            return buffer;
        }
        private static void RejectReparse(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Fail(StringTable.ur());
        }
        private static FileStream OpenLocked(string path, List<FileStream> leases)
        {
            RejectReparse(path);
            // Without FileShare.Write or FileShare.Delete, write and delete opens fail until this
            // stream is disposed. The stream goes into leases before it is returned, so the
            // caller's cleanup covers it.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            leases.Add(stream);
            return stream;
        }
        private static void ScanForUnexpectedFiles(string root, string current, HashSet<string> allowed, int depth)
        {
            // Root is depth 0, so at most 16 nested directory levels are scanned, and one more
            // fails.
            if (depth > 16) throw Fail(StringTable.uS());
            RejectReparse(current);
            foreach (var path in Directory.GetFileSystemEntries(current))
            {
                RejectReparse(path);
                if (Directory.Exists(path)) ScanForUnexpectedFiles(root, path, allowed, depth + 1);
                else
                {
                    // The path is made relative to root with forward slashes to match manifest
                    // entries. One fixed name is exempt, and directories need no entry of their
                    // own, so empty directories pass.
                    var relative = path.Substring(root.Length + 1).Replace('\\','/');
                    if (relative != StringTable.PC() && !allowed.Contains(relative)) throw Fail(StringTable.us() + relative);
                }
            }
        }

        private static string ValidateRelativePath(string input)
        {
            if (string.IsNullOrEmpty(input) || input.Length > 180 || !Regex.IsMatch(input, StringTable.Pu()) || input.StartsWith(StringTable.Ca(), StringComparison.Ordinal)) throw Fail(StringTable.uT());
            foreach (var segment in input.Split('/')) if (segment.Length == 0 || segment == StringTable.Cb() || segment == StringTable.CC() || segment.EndsWith(StringTable.Cb(), StringComparison.Ordinal) || Regex.IsMatch(segment, StringTable.Pv(), RegexOptions.IgnoreCase)) throw Fail(StringTable.ut());
            // The manifest and signature names, plus the name the directory scan exempts, cannot
            // be listed as entries.
            if (input == StringTable.pN() || input == StringTable.uU() || input == StringTable.PC()) throw Fail(StringTable.uu());
            return input;
        }

        public static ReleaseVerification VerifyDirectory(string directory)
        {
            using (var lease = AcquireDirectory(directory)) return lease.Verification;
        }

        public static ReleaseVerification VerifyDirectory(string directory, string expectedVersion)
        {
            using (var lease = AcquireDirectory(directory, expectedVersion)) return lease.Verification;
        }

        public static ReleaseLease AcquireDirectory(string directory)
        {
            return AcquireDirectory(directory, StringTable.Jv());
        }

        public static ReleaseLease AcquireDirectory(string directory, string expectedVersion)
        {
            if (string.IsNullOrEmpty(expectedVersion) || !Regex.IsMatch(expectedVersion, StringTable.pS())) throw Fail(StringTable.uV());
            var leases = new List<FileStream>();
            try
            {
                // Trailing separators are trimmed so that root plus one separator forms the exact
                // prefix used by the containment test below.
                string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Walks from root up to the volume root, and every directory on the way must not
                // be a reparse point.
                for (var parent = new DirectoryInfo(root); parent != null; parent = parent.Parent) RejectReparse(parent.FullName);
                var manifestBytes = ReadExact(OpenLocked(Path.Combine(root, StringTable.pN()), leases), 256 * 1024);
                var signature = ReadExact(OpenLocked(Path.Combine(root, StringTable.uU()), leases), 1024);
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(){ ProviderType = 24 }))
                {
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(StringTable.oO());
                    // The signature must be exactly the modulus length, for example 256 bytes for
                    // a 2048-bit key, before VerifyData runs.
                    if (signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(manifestBytes, CryptoConfig.MapNameToOID(StringTable.Ct()), signature)) throw Fail(StringTable.uv());
                }
                var serializer = new JavaScriptSerializer { MaxJsonLength = 256*1024, RecursionLimit = 12 };
                // JavaScriptSerializer yields Dictionary<string, object> for JSON objects and
                // object[] for arrays, which the casts here and below rely on. Any other shape
                // becomes null and fails.
                var manifest = serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(manifestBytes)) as Dictionary<string, object>;
                if (manifest == null || Text(manifest, StringTable.CF()) != StringTable.uW() || Text(manifest, StringTable.op()) != StringTable.oQ() || Text(manifest, StringTable.JV()) != expectedVersion || Text(manifest, StringTable.os()) != StringTable.oT()) throw Fail(StringTable.uw());
                var flavor = Text(manifest, StringTable.uX());
                if (flavor != StringTable.Pa() && flavor != StringTable.ux()) throw Fail(StringTable.uY());
                object filesValue;
                var files = manifest.TryGetValue(StringTable.uy(), out filesValue) ? filesValue as object[] : null;
                if (files == null || files.Length < 5 || files.Length > 256) throw Fail(StringTable.uZ());
                // Covered starts with the manifest and signature and ignores case, so "A.dll" and
                // "a.dll" count as duplicates. It also serves as the allow list for the final
                // scan.
                var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase){ StringTable.pN(), StringTable.uU() };
                long total = 0;
                foreach (var value in files)
                {
                    var entry = value as Dictionary<string, object>;
                    if (entry == null) throw Fail(StringTable.uz());
                    var rel = ValidateRelativePath(Text(entry, StringTable.VA()));
                    var digest = Text(entry, StringTable.Va());
                    if (!covered.Add(rel) || digest == null || !Regex.IsMatch(digest, StringTable.oz())) throw Fail(StringTable.VB());
                    // One specific path may be up to 128 MiB, and every other entry is capped at
                    // 64 MiB.
                    long maxSize = string.Equals(rel, StringTable.Vb(), StringComparison.Ordinal) ? 128L * 1024 * 1024 : 64L * 1024 * 1024;
                    object sizeValue;
                    long size;
                    // Whole JSON numbers arrive as int or long. Fractional, string or missing
                    // sizes are rejected, as are negatives and values over the cap.
                    if (!entry.TryGetValue(StringTable.VC(), out sizeValue) || (!(sizeValue is int) && !(sizeValue is long) || !long.TryParse(Convert.ToString(sizeValue, CultureInfo.InvariantCulture), out size) || size < 0 || size > maxSize)) throw Fail(StringTable.Vc());
                    total += size;
                    // The running total may reach exactly 512 MiB, for example one 128 MiB entry
                    // plus six of 64 MiB. One more byte fails.
                    if (total > 512L * 1024 * 1024) throw Fail(StringTable.VD());
                    string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // The trailing separator matters: with root C:\rel, C:\release\x.dll fails
                    // because it lacks the C:\rel\ prefix.
                    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw Fail(StringTable.Vd());
                    // Only directories strictly below root are checked here, since root and its
                    // ancestors were checked at the start.
                    for (var parent = Directory.GetParent(full); parent != null && parent.FullName.Length > root.Length; parent = parent.Parent) RejectReparse(parent.FullName);
                    var stream = OpenLocked(full, leases);
                    // Length is compared before hashing, so a mismatched file fails without being
                    // read. The hash then reads the newly opened stream from its start.
                    if (stream.Length != size) throw Fail(StringTable.VE() + rel);
                    string actual;
                    using (var hash = SHA256.Create()) actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace(StringTable.M(), StringTable.m()).ToLowerInvariant();
                    if (actual != digest) throw Fail(StringTable.Ve() + rel);
                }
                foreach (var required in new[]{ StringTable.VF(), StringTable.Vf(), StringTable.VG(), StringTable.Vg(), StringTable.VH() }) if (!covered.Contains(required)) throw Fail(StringTable.Vh());
                var hermeticProof = Path.Combine(root, StringTable.Pb(), StringTable.CE(), StringTable.CachedString481());
                // A missing proof file makes FileInfo.Length throw FileNotFoundException, which is
                // rethrown as is rather than wrapped by Fail.
                if (new FileInfo(hermeticProof).Length > 16*1024) throw Fail(StringTable.VI());
                var proof = serializer.DeserializeObject(File.ReadAllText(hermeticProof, Encoding.UTF8)) as Dictionary<string, object>;
                // A build counts as isolated only if one field holds one of two accepted values
                // and another field is a JSON boolean true. A string or number in place of the
                // boolean counts as not isolated.
                bool isolated = proof != null && (Text(proof, StringTable.CachedString474()) == StringTable.CachedString477() || Text(proof, StringTable.CachedString474()) == StringTable.CachedString478()) && (proof.TryGetValue(StringTable.CachedString480(), out var flag) && flag is bool) && (bool)flag;
                // Which extra entries must be covered depends on that result: one entry for an
                // isolated build, two otherwise.
                foreach (var required in isolated ? new[]{StringTable.VJ()} : new[]{StringTable.ph(), StringTable.Vi()}) if (!covered.Contains(required)) throw Fail(StringTable.Vj());
                // Runs last, once covered holds every listed path, so any file on disk that the
                // manifest does not name fails verification.
                ScanForUnexpectedFiles(root, root, covered, 0);
                // On success the lease takes ownership of every open stream. Any exception earlier
                // closes all streams opened so far, including the manifest and signature, and is
                // then rethrown unchanged.
                return new ReleaseLease(leases, new ReleaseVerification { Ok = true, Product = StringTable.oQ(), Version = expectedVersion, Flavor = flavor, KeyId = StringTable.oT(), FileCount = files.Length });
            }
            catch { foreach (var stream in leases) stream.Dispose(); throw; }
        }
    }
}
