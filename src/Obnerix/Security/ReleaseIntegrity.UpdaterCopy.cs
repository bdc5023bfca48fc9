/*
 * Verifies a release directory against a signed manifest and, on success, returns the read streams
 * it opened so those files stay locked against writers while the caller uses them.
 * AcquireDirectory reads the manifest and its signature and checks the signature with an RSA key
 * from the string table. It then parses the manifest as JSON, checks its fixed fields and the
 * expected version, and compares each listed file's size and SHA-256 digest. Paths are screened by
 * ValidateRelativePath, a containment test under root and reparse-point checks, and
 * CheckNoExtraFiles rejects unlisted files on disk. All opened streams share one list, which
 * ReleaseLease disposes on success and the catch block disposes on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Obnerix.Security
{
    /// <summary>
    /// Only built on success with Ok set to true, since every failed check throws instead of
    /// returning a result.
    /// </summary>
    public sealed class ReleaseVerification
    {
        public bool Ok { get; internal set; }
        public string Product { get; internal set; }
        public string Version { get; internal set; }
        public string Flavor { get; internal set; }
        public string KeyId { get; internal set; }
        public int FileCount { get; internal set; }
    }
    /// <summary>
    /// Each stream was opened with FileShare.Read, so while the lease lives other code can read the
    /// files but not write them.
    /// </summary>
    public sealed class ReleaseLease : IDisposable
    {
        private readonly List<FileStream> _files;
        public ReleaseVerification Verification { get; private set; }
        internal ReleaseLease(List<FileStream> files, ReleaseVerification verification)
        { _files = files; Verification = verification; }
        public void Dispose()
        {
            foreach (FileStream file in _files) { file.Dispose(); }
            // Clearing the list makes a second Dispose call do nothing.
            _files.Clear();
        }
    }
    public static class ReleaseIntegrity
    {
        /// <summary>
        /// Every failure is an InvalidDataException whose message is a fixed string-table prefix
        /// followed by the given detail.
        /// </summary>
        private static InvalidDataException Fail(string message) { return new InvalidDataException(ObfuscatedStrings.StringTable.GetString165() + message); }
        private static string GetStringValue(Dictionary<string, object> metadata, string name)
        {
            // Returns null both for a missing key and for a non-string value, so callers comparing
            // against fixed strings treat either case as a mismatch.
            object value; return metadata.TryGetValue(name, out value) && value is string ? (string)value : null;
        }
        private static byte[] ReadAll(FileStream stream, int maxLength)
        {
            // Empty files and files over maxLength are rejected before allocating, which also
            // keeps the (int) cast below in range.
            if (stream.Length < 1 || stream.Length > maxLength) { throw Fail(ObfuscatedStrings.StringTable.GetString166()); }
            byte[] buffer = new byte[(int)stream.Length]; int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                // Read may return fewer bytes than asked, so the loop continues until the buffer
                // is full or the stream ends.
                if (read <= 0) { break; } offset += read;
            }
            // A stream that ends before Length bytes is reported here rather than returning a
            // partly filled buffer.
            if (offset != buffer.Length) { throw Fail(ObfuscatedStrings.StringTable.GetString167()); }
            return buffer;
        }
        private static void EnsureNotReparsePoint(string path)
        {
            // Symbolic links and junctions carry the ReparsePoint attribute, and rejecting them
            // keeps a path from redirecting reads elsewhere.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw Fail(ObfuscatedStrings.StringTable.GetString168()); }
        }
        private static FileStream OpenLeased(string path, List<FileStream> leases)
        {
            EnsureNotReparsePoint(path);
            // The stream goes into leases at once, so the caller's cleanup disposes it even if a
            // later check throws.
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            leases.Add(stream); return stream;
        }
        /// <summary>
        /// Recurses through the tree, throwing on the first file whose root-relative path is
        /// neither in allowed nor the one exempt name; depth beyond 16 levels below root fails.
        /// </summary>
        private static void CheckNoExtraFiles(string root, string directory, HashSet<string> allowed, int depth)
        {
            if (depth > 16) { throw Fail(ObfuscatedStrings.StringTable.GetString169()); } EnsureNotReparsePoint(directory);
            foreach (string path in Directory.GetFileSystemEntries(directory))
            {
                EnsureNotReparsePoint(path);
                // Directories themselves are not checked against allowed, only the files inside
                // them.
                if (Directory.Exists(path)) { CheckNoExtraFiles(root, path, allowed, depth + 1); continue; }
                // Root has no trailing separator, so for root C:\r and path C:\r\bin\a.dll this
                // yields bin/a.dll, the manifest's form.
                string name = path.Substring(root.Length + 1).Replace('\\', '/');
                if (name != ObfuscatedStrings.StringTable.GetString69() && !allowed.Contains(name)) { throw Fail(ObfuscatedStrings.StringTable.GetString170() + name); }
            }
        }
        /// <summary>
        /// Returns the path unchanged if every check passes; a null from a missing manifest field
        /// fails the first test.
        /// </summary>
        private static string ValidateRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 180 || !Regex.IsMatch(path, ObfuscatedStrings.StringTable.GetString111()) ||
                path.StartsWith(ObfuscatedStrings.StringTable.GetString171(), StringComparison.Ordinal))
                    { throw Fail(ObfuscatedStrings.StringTable.GetString172()); }
            // An empty segment, as in a//b or a trailing slash, fails here.
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0 || part == ObfuscatedStrings.StringTable.GetString11() || part == ObfuscatedStrings.StringTable.GetString113() || part.EndsWith(ObfuscatedStrings.StringTable.GetString11(), StringComparison.Ordinal) ||
                    Regex.IsMatch(part, ObfuscatedStrings.StringTable.GetString114(), RegexOptions.IgnoreCase)) { throw Fail(ObfuscatedStrings.StringTable.GetString173()); }
            }
            // The manifest, the signature file and the name exempted in CheckNoExtraFiles cannot
            // be listed as content.
            if (path == ObfuscatedStrings.StringTable.GetString149() || path == ObfuscatedStrings.StringTable.GetString174() || path == ObfuscatedStrings.StringTable.GetString69()) { throw Fail(ObfuscatedStrings.StringTable.GetString175()); }
            return path;
        }
        public static ReleaseVerification VerifyDirectory(string directory)
        {
            // The using block closes every stream before the result is returned, so nothing stays
            // locked.
            using (ReleaseLease lease = AcquireDirectory(directory)) { return lease.Verification; }
        }
        public static ReleaseVerification VerifyDirectory(string directory, string expectedVersion)
        {
            using (ReleaseLease lease = AcquireDirectory(directory, expectedVersion)) { return lease.Verification; }
        }
        public static ReleaseLease AcquireDirectory(string directory)
        {
            return AcquireDirectory(directory, ObfuscatedStrings.StringTable.GetString16());
        }
        public static ReleaseLease AcquireDirectory(string directory, string expectedVersion)
        {
            // Checked before any file is opened; the manifest's version field must later equal
            // this value exactly.
            if (string.IsNullOrEmpty(expectedVersion) || !Regex.IsMatch(expectedVersion, ObfuscatedStrings.StringTable.GetString160()))
                    { throw Fail(ObfuscatedStrings.StringTable.GetString176()); }
            // On success this list becomes the lease; on failure the catch block disposes it.
            List<FileStream> files = new List<FileStream>();
            try
            {
                // Trimming trailing separators gives one canonical root, so the root + separator
                // prefix test and root.Length + 1 in CheckNoExtraFiles are exact.
                string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Checks root and each of its ancestors up to the volume root.
                for (DirectoryInfo part = new DirectoryInfo(root); part != null; part = part.Parent) { EnsureNotReparsePoint(part.FullName); }
                string manifestPath = Path.Combine(root, ObfuscatedStrings.StringTable.GetString149());
                // Manifest and signature are leased too, so both stay locked while the rest is
                // checked; the limits are 256 KiB and 1 KiB.
                byte[] manifest = ReadAll(OpenLeased(manifestPath, files), 256 * 1024);
                byte[] signature = ReadAll(OpenLeased(Path.Combine(root, ObfuscatedStrings.StringTable.GetString174()), files), 1024);
                CspParameters parameters = new CspParameters(); parameters.ProviderType = 24;
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(parameters))
                {
                    // PersistKeyInCsp = false keeps the imported public key out of the key
                    // container.
                    key.PersistKeyInCsp = false; key.FromXmlString(ObfuscatedStrings.StringTable.GetString32());
                    // The signature must be exactly one key length, such as 256 bytes for a
                    // 2048-bit key, and must verify over the raw manifest bytes.
                    if (signature.Length != key.KeySize / 8 || !key.VerifyData(manifest, CryptoConfig.MapNameToOID(ObfuscatedStrings.StringTable.GetString33()), signature))
                    {
                        throw Fail(ObfuscatedStrings.StringTable.GetString177());
                    }
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 256 * 1024; serializer.RecursionLimit = 12;
                // This UTF8Encoding throws on invalid bytes instead of substituting characters,
                // and JSON that is not an object gives null and fails the next test.
                Dictionary<string, object> meta = serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(manifest)) as Dictionary<string, object>;
                // A missing or non-string field reads as null and fails the comparison.
                if (meta == null || GetStringValue(meta, ObfuscatedStrings.StringTable.GetString35()) != ObfuscatedStrings.StringTable.GetString178() || GetStringValue(meta, ObfuscatedStrings.StringTable.GetString37()) != ObfuscatedStrings.StringTable.GetString38() ||
                    GetStringValue(meta, ObfuscatedStrings.StringTable.GetString46()) != expectedVersion || GetStringValue(meta, ObfuscatedStrings.StringTable.GetString43()) != ObfuscatedStrings.StringTable.GetString44())
                        { throw Fail(ObfuscatedStrings.StringTable.GetString179()); }
                string flavor = GetStringValue(meta, ObfuscatedStrings.StringTable.GetString180());
                if (flavor != ObfuscatedStrings.StringTable.GetString62() && flavor != ObfuscatedStrings.StringTable.GetString181()) { throw Fail(ObfuscatedStrings.StringTable.GetString182()); }
                // DeserializeObject returns JSON arrays as object[], so any other value type gives
                // null here.
                object rawFiles; object[] files2 = meta.TryGetValue(ObfuscatedStrings.StringTable.GetString183(), out rawFiles) ? rawFiles as object[] : null;
                if (files2 == null || files2.Length < 5 || files2.Length > 256) { throw Fail(ObfuscatedStrings.StringTable.GetString184()); }
                // Ignoring case makes a.dll and A.DLL one entry, both for the duplicate test below
                // and for the disk check in CheckNoExtraFiles.
                HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Seeding the manifest and signature names makes an entry naming either a
                // duplicate.
                allowed.Add(ObfuscatedStrings.StringTable.GetString149()); allowed.Add(ObfuscatedStrings.StringTable.GetString174()); long total = 0;
                foreach (object raw in files2)
                {
                    Dictionary<string, object> file = raw as Dictionary<string, object>;
                    if (file == null) { throw Fail(ObfuscatedStrings.StringTable.GetString185()); }
                    string rel = ValidateRelativePath(GetStringValue(file, ObfuscatedStrings.StringTable.GetString186())); string digest = GetStringValue(file, ObfuscatedStrings.StringTable.GetString187());
                    // Add returns false for a path already seen, so duplicates fail in the same
                    // test as a missing or malformed digest.
                    if (!allowed.Add(rel) || digest == null || !Regex.IsMatch(digest, ObfuscatedStrings.StringTable.GetString60())) { throw Fail(ObfuscatedStrings.StringTable.GetString188()); }
                    // One specific path may be up to 128 MiB; every other file up to 64 MiB.
                    long expected = string.Equals(rel, ObfuscatedStrings.StringTable.GetString189(), StringComparison.Ordinal) ? 128L * 1024 * 1024 : 64L * 1024 * 1024;
                    object rawSize; long size;
                    // Only int or long values pass, so fractional, string or missing sizes fail
                    // before the range check.
                    if (!file.TryGetValue(ObfuscatedStrings.StringTable.GetString190(), out rawSize) || (!(rawSize is int) && !(rawSize is long)) ||
                        !long.TryParse(Convert.ToString(rawSize, CultureInfo.InvariantCulture), out size) || size < 0 || size > expected)
                            { throw Fail(ObfuscatedStrings.StringTable.GetString191()); }
                    // Each entry is at most 128 MiB and there are at most 256 entries, so the
                    // running total cannot overflow before the 512 MiB cap trips.
                    total += size; if (total > 512L * 1024 * 1024) { throw Fail(ObfuscatedStrings.StringTable.GetString192()); }
                    string path = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // GetFullPath has resolved dot segments, and requiring root plus a separator
                    // keeps a sibling such as C:\r2 from matching root C:\r.
                    if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        { throw Fail(ObfuscatedStrings.StringTable.GetString193()); }
                    // Covers only directories between the file and root; root was checked earlier.
                    for (DirectoryInfo part = Directory.GetParent(path); part != null && part.FullName.Length > root.Length; part = part.Parent)
                    {
                        EnsureNotReparsePoint(part.FullName);
                    }
                    FileStream content = OpenLeased(path, files);
                    // Length comes from the leased stream, so size and hash describe the same
                    // locked content.
                    if (content.Length != size) { throw Fail(ObfuscatedStrings.StringTable.GetString194() + rel); }
                    string actual;
                    using (SHA256 hash = SHA256.Create())
                    {
                        // ComputeHash reads from the start of the just-opened stream; the manifest
                        // digest must match this lowercase form exactly.
                        actual = BitConverter.ToString(hash.ComputeHash(content)).Replace(ObfuscatedStrings.StringTable.GetString5(), ObfuscatedStrings.StringTable.GetString6()).ToLowerInvariant();
                    }
                    if (actual != digest) { throw Fail(ObfuscatedStrings.StringTable.GetString195() + rel); }
                }
                // At this point allowed holds the manifest, the signature and every validated
                // entry, so these five paths must have been listed.
                foreach (string must in new string[] { ObfuscatedStrings.StringTable.GetString196(), ObfuscatedStrings.StringTable.GetString197(), ObfuscatedStrings.StringTable.GetString198(), ObfuscatedStrings.StringTable.GetString199(), ObfuscatedStrings.StringTable.GetString200() }) {
                    if (!allowed.Contains(must)) { throw Fail(ObfuscatedStrings.StringTable.GetString201()); }
                }
                string buildPath = Path.Combine(root, ObfuscatedStrings.StringTable.GetString64(), ObfuscatedStrings.StringTable.GetString65(), ObfuscatedStrings.StringTable.GetString66());
                // FileInfo.Length throws if the file is absent, which the catch handles like any
                // other failure.
                if (new FileInfo(buildPath).Length > 16384) { throw Fail(ObfuscatedStrings.StringTable.GetString202()); }
                Dictionary<string, object> build = serializer.DeserializeObject(File.ReadAllText(buildPath, Encoding.UTF8)) as Dictionary<string, object>;
                // The flag must be the JSON boolean true; a string value does not count.
                bool hasHandoff = build != null &&
                    (GetStringValue(build, ObfuscatedStrings.StringTable.GetString67()) == ObfuscatedStrings.StringTable.GetString203() || GetStringValue(build, ObfuscatedStrings.StringTable.GetString67()) == ObfuscatedStrings.StringTable.GetString204()) &&
                    build.TryGetValue(ObfuscatedStrings.StringTable.GetString205(), out object verified) && verified is bool && (bool)verified;
                // With hasHandoff one path is required, otherwise two different ones.
                foreach (string command in hasHandoff ? new string[] { ObfuscatedStrings.StringTable.GetString207() } : new string[] { ObfuscatedStrings.StringTable.GetString138(), ObfuscatedStrings.StringTable.GetString206() }) {
                    if (!allowed.Contains(command)) { throw Fail(ObfuscatedStrings.StringTable.GetString208()); }
                }
                // Runs after every entry is added, so allowed is complete when the disk is
                // compared against it.
                CheckNoExtraFiles(root, root, allowed, 0);
                // The streams pass to the lease; since the method returns here, the catch block
                // does not dispose them.
                List<FileStream> result = files;
                // FileCount counts manifest entries, excluding the manifest and signature files.
                return new ReleaseLease(result, new ReleaseVerification {
                    Ok = true, Product = ObfuscatedStrings.StringTable.GetString38(), Version = expectedVersion, Flavor = flavor,
                    KeyId = ObfuscatedStrings.StringTable.GetString44(), FileCount = files2.Length
                });
            }
            catch
            {
                // Closes every stream opened so far, then rethrows the original exception.
                foreach (FileStream file in files) { file.Dispose(); }
                throw;
            }
        }
    }
}
