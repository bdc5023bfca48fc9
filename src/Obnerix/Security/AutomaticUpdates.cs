/*
 * Keeps an installed program current: it downloads a signed JSON feed, checks its RSA signature
 * and fields, downloads and hash-checks the package zip, and unpacks it into a per-user staging
 * area. Once the installation is idle, it runs a system helper to install the package and then
 * launches the program. Every process working on one install root shares a cache folder whose name
 * is derived from that root. The folder holds the cached feed, the status record, the stage
 * marker, launch copies and handoff files. RunBackgroundUpdater fills the cache while holding an
 * exclusive flag file, while UpdateAndLaunch, TryHandoffPending and HandoffToRunningInstance
 * consume it. Lock files beside the root and in the cache keep installing and launching from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Resources.StringTables;

namespace Obnerix.Security
{
    /// <summary>
    /// All members are static, and the processes involved coordinate only through files under the
    /// per-install cache folder and beside the install root, never through shared memory.
    /// </summary>
    public static class AutomaticUpdates
    {
        public const string FeedUrl = "https://updates.example/app/updates/stable.json";
        public const string GenesisHash = "0x29868631c8d660a045b11e9b9a4fd66a36bec6dffe9f9dffcd31778a93f2d229";
        /// <summary>
        /// 64 MiB (64 × 1024 × 1024). It caps the package size a feed may declare, the package size
        /// ExtractPackage accepts, and the byte totals ReadPublicStatus accepts.
        /// </summary>
        private const long MaximumPackageZipBytes = 67108864;
        /// <summary>
        /// 512 MiB. It caps the sum of the declared uncompressed entry sizes in ExtractPackage.
        /// </summary>
        private const long MaximumPackageExpandedBytes = 536870912;

        /// <summary>
        /// Every validation error becomes an InvalidDataException whose message starts with a
        /// shared table prefix. DownloadVerifiedFeed compares whole messages, so that prefix is
        /// part of what it matches.
        /// </summary>
        private static InvalidDataException Fail(string message)
        {
            return new InvalidDataException(StringTable.GetString0() + message);
        }

        private static JavaScriptSerializer StrictSerializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // MaxJsonLength counts characters of JSON text, so inputs are held to 262144
            // characters, and RecursionLimit 12 bounds the nesting depth before parsing fails.
            serializer.MaxJsonLength = 262144;
            serializer.RecursionLimit = 12;
            return serializer;
        }

        private static string NestedString(Dictionary<string, object> values, string name)
        {
            object value;
            // Returns null for a missing dictionary (a failed "as" cast upstream), a missing key
            // or a non-string value. Callers compare the result against expected strings, so every
            // one of these cases fails their check.
            if (values == null || !values.TryGetValue(name, out value) || !(value is string)) return null;
            return (string)value;
        }

        private static long NestedNonNegativeInteger(Dictionary<string, object> values, string name)
        {
            object value;
            long result;
            // Only boxed int or long values pass; strings, booleans and fractional numbers throw.
            // The round trip through invariant-culture text returns the same number, and sign and
            // range checks are left to callers.
            if (values == null || !values.TryGetValue(name, out value) || (!(value is int) && !(value is long)) ||
                !long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result))
                throw Fail(StringTable.GetString1());
            return result;
        }

        private static string NormalizeRoot(string path)
        {
            if (string.IsNullOrEmpty(path)) throw Fail(StringTable.GetString2());
            // Example: "C:\App\" becomes "C:\App". A drive root "C:\" trims to "C:", which has 2
            // characters and fails the length check below.
            string full = Path.GetFullPath(path);
            string normalized = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Quotes and CR/LF are refused because the normalized root is later embedded in quoted
            // command-line arguments. QuoteProcessArgument also rejects line breaks.
            if (normalized.Length < 4 || normalized.StartsWith(StringTable.GetString3(), StringComparison.Ordinal) ||
                normalized.IndexOf('"') >= 0 || normalized.IndexOf('\r') >= 0 || normalized.IndexOf('\n') >= 0)
                throw Fail(StringTable.GetString2());
            return normalized;
        }

        private static void EnsureNoReparsePoints(string path)
        {
            // Walks from the full path up through each parent until GetDirectoryName returns null
            // at the volume root. For C:\A\B\f.txt it checks f.txt, B, A and C:\. Components that
            // do not exist yet are skipped, so paths about to be created can be checked too.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw Fail(StringTable.GetString4());
            }
        }

        private static void SecureCreateDirectory(string path)
        {
            // Checking both before and after CreateDirectory also catches a component that turned
            // into a reparse point while the directories were being made.
            EnsureNoReparsePoints(path);
            Directory.CreateDirectory(path);
            EnsureNoReparsePoints(path);
        }

        private static bool IsWithin(string path, string root)
        {
            // The appended separator keeps sibling prefixes out, so C:\App2\x is not within
            // C:\App. The root itself never counts as within itself, and letter case is ignored.
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha256(byte[] value)
        {
            // Both hash helpers format their results the same way (BitConverter hex text, table
            // replacement, lower case). Their results therefore compare with each other and with
            // the feed's hex hashes as plain strings.
            using (SHA256 sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(value)).Replace(StringTable.GetString5(), StringTable.GetString6()).ToLowerInvariant();
        }

        private static string FileSha256(string path)
        {
            EnsureNoReparsePoints(path);
            // Streams the file through the hash instead of loading it all. FileShare.Read admits
            // other readers but no writers while hashing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace(StringTable.GetString5(), StringTable.GetString6()).ToLowerInvariant();
        }

        private static byte[] ReadStableFile(string path, int maximumBytes)
        {
            EnsureNoReparsePoints(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Rejects empty files as well as oversized ones. The int cast below stays in range
                // because maximumBytes is itself an int.
                if (stream.Length < 1 || stream.Length > maximumBytes) throw Fail(StringTable.GetString7());
                byte[] result = new byte[(int)stream.Length];
                int offset = 0;
                int read;
                // Read may return fewer bytes than requested, so the loop accumulates. A zero-byte
                // read before the buffer is full means the file shrank, which the next check
                // reports.
                while (offset < result.Length && (read = stream.Read(result, offset, result.Length - offset)) > 0)
                    offset += read;
                if (offset != result.Length) throw Fail(StringTable.GetString8());
                return result;
            }
        }

        private static string LocalCacheRoot(string normalizedRoot)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(localAppData)) throw Fail(StringTable.GetString9());
            // The cache folder is LocalApplicationData, then a table folder, then the first 32 hex
            // characters (128 bits) of the SHA-256 of the upper-cased normalized root.
            // Upper-casing makes C:\App and c:\app share one cache. NormalizeRoot runs again here,
            // so callers may pass an unnormalized path.
            return Path.Combine(localAppData, StringTable.GetString10(), Sha256(Encoding.UTF8.GetBytes(NormalizeRoot(normalizedRoot).ToUpperInvariant())).Substring(0, 32));
        }

        private static void WriteStableFile(string path, byte[] bytes)
        {
            EnsureNoReparsePoints(path);
            // The temporary file sits beside the target under a fresh GUID, so the Replace or Move
            // below stays within one directory and concurrent writers never pick the same name.
            // CreateNew refuses any existing name.
            string temporaryPath = path + StringTable.GetString11() + Guid.NewGuid().ToString(StringTable.GetString12()) + StringTable.GetString13();
            try
            {
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) forces the data to disk before the swap. A reader then sees
                    // either the complete old file or the complete new one.
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                // A temporary file remains only if writing or swapping failed. After a successful
                // Replace or Move its name no longer exists.
                if (File.Exists(temporaryPath))
                {
                    EnsureNoReparsePoints(temporaryPath);
                    File.Delete(temporaryPath);
                }
            }
        }

        /// <summary>
        /// Writes the status record that ReadPublicStatus reads back. The second field holds the
        /// same table string this class passes as its installed version, so a reader can discard
        /// records written by a different build. Every exception is swallowed, so a failed status
        /// write never stops an update step.
        /// </summary>
        private static void Publish(string cacheRoot, string stage, string version, long received, long total)
        {
            try
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add(StringTable.GetString14(), stage);
                values.Add(StringTable.GetString15(), StringTable.GetString16());
                values.Add(StringTable.GetString17(), version ?? StringTable.GetString6());
                // The timestamp uses a table format. ReadPublicStatus accepts it only if it parses
                // back in round-trip form.
                values.Add(StringTable.GetString18(), DateTime.UtcNow.ToString(StringTable.GetString19(), CultureInfo.InvariantCulture));
                values.Add(StringTable.GetString20(), received);
                values.Add(StringTable.GetString21(), total);
                WriteStableFile(Path.Combine(cacheRoot, StringTable.GetString22()), Encoding.UTF8.GetBytes(StrictSerializer().Serialize(values)));
            }
            catch { }
        }

        /// <summary>
        /// Always returns a dictionary with the same six keys. It holds either the defaults or the
        /// status file's values when every check passes. Values are copied in only after all reads
        /// and checks succeed, so a record that throws partway still leaves the defaults untouched.
        /// </summary>
        public static Dictionary<string, object> ReadPublicStatus(string root)
        {
            Dictionary<string, object> defaults = new Dictionary<string, object>();
            defaults.Add(StringTable.GetString14(), StringTable.GetString23());
            defaults.Add(StringTable.GetString15(), StringTable.GetString16());
            defaults.Add(StringTable.GetString17(), StringTable.GetString6());
            defaults.Add(StringTable.GetString18(), StringTable.GetString6());
            defaults.Add(StringTable.GetString20(), 0L);
            defaults.Add(StringTable.GetString21(), 0L);
            try
            {
                // The status file is capped at 4096 bytes. Strict UTF8Encoding throws on invalid
                // bytes, and the catch turns that into the defaults. JSON that is not an object
                // becomes null and then fails the marker check.
                Dictionary<string, object> values = StrictSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(ReadStableFile(Path.Combine(LocalCacheRoot(root), StringTable.GetString22()), 4096))) as Dictionary<string, object>;
                if (NestedString(values, StringTable.GetString15()) != StringTable.GetString16()) return defaults;
                string stage = NestedString(values, StringTable.GetString14());
                string version = NestedString(values, StringTable.GetString17());
                string updated = NestedString(values, StringTable.GetString18());
                DateTime updatedAt;
                // Rejects unknown stage names, timestamps that do not parse, and timestamps more
                // than five minutes ahead of this machine's clock.
                if (Array.IndexOf(StatusValues, stage) < 0 ||
                    !DateTime.TryParse(updated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out updatedAt)
                    || updatedAt.ToUniversalTime() > DateTime.UtcNow.AddMinutes(5))
                    return defaults;
                if (!string.IsNullOrEmpty(version) && !VersionPattern.IsMatch(version)) return defaults;
                long received = NestedNonNegativeInteger(values, StringTable.GetString20());
                long total = NestedNonNegativeInteger(values, StringTable.GetString21());
                // Requires received ≤ total ≤ 64 MiB. For example, received 10 with total 5, or a
                // 100 MiB total, both return the defaults.
                if (received < 0 || total < 0 || received > total || total > MaximumPackageZipBytes) return defaults;
                // Two table stages, when recorded for a version equal to this build's own version
                // string, are reported as a third table stage because the running build already is
                // that version. Otherwise any record older than 91 days falls back to the default
                // stage.
                if ((stage == StringTable.GetString24() || stage == StringTable.GetString25()) && !string.IsNullOrEmpty(version) && CompareVersions(version, StringTable.GetString16()) == 0)
                    stage = StringTable.GetString26();
                else if (updatedAt.ToUniversalTime() < DateTime.UtcNow.AddDays(-91))
                    stage = StringTable.GetString23();
                defaults[StringTable.GetString14()] = stage;
                defaults[StringTable.GetString17()] = version ?? StringTable.GetString6();
                defaults[StringTable.GetString18()] = updated;
                defaults[StringTable.GetString20()] = received;
                defaults[StringTable.GetString21()] = total;
            }
            catch { }
            return defaults;
        }

        /// <summary>
        /// Returns a negative, zero or positive value as CompareTo does, and throws unless both
        /// inputs match VersionPattern. Only the first three dot-separated parts are compared, each
        /// as an integer. For example, 1.10.0 against 1.9.3 compares 10 with 9 and returns
        /// positive, where text order would give the opposite.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            if (left == null || right == null || !VersionPattern.IsMatch(left) || !VersionPattern.IsMatch(right)) throw Fail(StringTable.GetString27());
            string[] leftParts = left.Split('.');
            string[] rightParts = right.Split('.');
            for (int index = 0; index < 3; index++)
            {
                int comparison = int.Parse(leftParts[index], CultureInfo.InvariantCulture).CompareTo(int.Parse(rightParts[index], CultureInfo.InvariantCulture));
                if (comparison != 0) return comparison;
            }
            return 0;
        }

        /// <summary>
        /// Accepts only the two exact table formats. Values without an offset are taken as UTC and
        /// every result is converted to UTC, so they compare directly with DateTime.UtcNow.
        /// </summary>
        private static DateTime ParseReleaseTime(string value)
        {
            DateTime result;
            if (value == null || !DateTime.TryParseExact(value, new string[] { StringTable.GetString28(), StringTable.GetString29() }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result)) throw Fail(StringTable.GetString30());
            return result;
        }

        /// <summary>
        /// Authenticates the feed and turns it into an UpdateFeed. The signature is checked before
        /// any JSON is parsed. The caller supplies the clock, and UpdateAndLaunch and
        /// RunBackgroundUpdater call this again just before installing, which throws once the feed
        /// has expired.
        /// </summary>
        public static UpdateFeed VerifyFeed(byte[] manifest, byte[] signature, DateTime utcNow)
        {
            // Manifests must be 2 to 16384 bytes and signatures at most 1024 bytes, the same caps
            // used when fetching or reading the cached copies.
            if (manifest == null || manifest.Length < 2 || manifest.Length > 16384 || signature == null || signature.Length > 1024) throw Fail(StringTable.GetString31());
            using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider(new CspParameters { ProviderType = 24 }))
            {
                // The public key goes into a temporary key container that is not kept after
                // disposal.
                verifier.PersistKeyInCsp = false;
                verifier.FromXmlString(StringTable.GetString32());
                // An RSA signature is exactly as long as the key modulus, for example 256 bytes
                // for a 2048-bit key, so any other length fails before verification runs. The hash
                // algorithm name comes from the table and is mapped to its OID.
                if (signature.Length != verifier.KeySize / 8 || !verifier.VerifyData(manifest, CryptoConfig.MapNameToOID(StringTable.GetString33()), signature)) throw Fail(StringTable.GetString34());
            }
            Dictionary<string, object> values = StrictSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(manifest)) as Dictionary<string, object>;
            // Five string fields must equal fixed table values. A missing field or a non-string
            // value yields null and fails the comparison.
            if (NestedString(values, StringTable.GetString35()) != StringTable.GetString36() || NestedString(values, StringTable.GetString37()) != StringTable.GetString38() || NestedString(values, StringTable.GetString39()) != StringTable.GetString40() || NestedString(values, StringTable.GetString41()) != StringTable.GetString42() || NestedString(values, StringTable.GetString43()) != StringTable.GetString44()) throw Fail(StringTable.GetString45());
            string version = NestedString(values, StringTable.GetString46());
            // The result is discarded. The call is here only for its throw when the version is
            // null or malformed.
            CompareVersions(version, version);
            // The same number and string pair must also appear in the installed identity file
            // checked by VerifyInstalledIdentity.
            if (NestedNonNegativeInteger(values, StringTable.GetString47()) != 73407 || NestedString(values, StringTable.GetString48()) != StringTable.GetString49()) throw Fail(StringTable.GetString50());
            DateTime releasedAt = ParseReleaseTime(NestedString(values, StringTable.GetString51()));
            DateTime expiresAt = ParseReleaseTime(NestedString(values, StringTable.GetString52()));
            // The release may be at most 5 minutes ahead of utcNow, must not have expired, must
            // expire after it was released, and may span at most 90 days. For example, a feed
            // released on day 0 that expires on day 91 is refused, and one expiring on day 30 is
            // refused when checked on day 31.
            if (releasedAt > utcNow.AddMinutes(5) || expiresAt <= utcNow || expiresAt <= releasedAt || expiresAt - releasedAt > TimeSpan.FromDays(90)) throw Fail(StringTable.GetString53());
            string packageUrl = NestedString(values, StringTable.GetString54());
            string packageSha256 = NestedString(values, StringTable.GetString55());
            long packageBytes = NestedNonNegativeInteger(values, StringTable.GetString56());
            // The package URL must equal the exact string built from the version, so a signed feed
            // cannot name any other location. The hash must match the table pattern and the size
            // must be 1 byte to 64 MiB, the same checks ExtractPackage repeats.
            if (packageUrl != StringTable.GetString57() + version + StringTable.GetString58() + version + StringTable.GetString59() ||
                packageSha256 == null || !Regex.IsMatch(packageSha256, StringTable.GetString60()) || packageBytes < 1 || packageBytes > MaximumPackageZipBytes)
                throw Fail(StringTable.GetString61());
            return new UpdateFeed { Version = version, PackageUrl = packageUrl, PackageSha256 = packageSha256, PackageBytes = packageBytes, ReleasedAtUtc = releasedAt, ExpiresAtUtc = expiresAt };
        }

        /// <summary>
        /// Throws unless the tree at root has the expected identity. The lease's flavor must match,
        /// and an identity JSON file at a fixed relative path must carry a fixed field value plus
        /// the same number and string pair the feed carries. When the flag is set, a release file
        /// at the root must also parse, carry the same field value the feed must carry, and hold a
        /// hash matching the table pattern. Callers set the flag for install roots and clear it for
        /// staged trees.
        /// </summary>
        private static void VerifyInstalledIdentity(string root, ReleaseVerification verification, bool requireAuthenticode)
        {
            if (verification.Flavor != StringTable.GetString62()) throw Fail(StringTable.GetString63());
            Dictionary<string, object> values = StrictSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(ReadStableFile(Path.Combine(root, StringTable.GetString64(), StringTable.GetString65(), StringTable.GetString66()), 16384))) as Dictionary<string, object>;
            if (NestedString(values, StringTable.GetString67()) != StringTable.GetString68() ||
                NestedNonNegativeInteger(values, StringTable.GetString47()) != 73407 || NestedString(values, StringTable.GetString48()) != StringTable.GetString49())
                throw Fail(StringTable.GetString50());
            if (requireAuthenticode)
            {
                // The release file is capped at 256 KiB. A leading U+FEFF is trimmed because
                // strict decoding would otherwise leave it at the start of the text.
                string userReleaseText = new UTF8Encoding(false, true).GetString(ReadStableFile(Path.Combine(root, StringTable.GetString69()), 262144)).TrimStart('\uFEFF');
                Dictionary<string, object> userRelease = StrictSerializer().DeserializeObject(userReleaseText) as Dictionary<string, object>;
                string packageSha256 = NestedString(userRelease, StringTable.GetString70());
                if (NestedString(userRelease, StringTable.GetString37()) != StringTable.GetString38() || packageSha256 == null || !Regex.IsMatch(packageSha256, StringTable.GetString71())) throw Fail(StringTable.GetString72());
            }
        }

        /// <summary>
        /// Runs a copy of the executable found at a fixed path under the root, placed in the
        /// per-user cache, instead of the file itself. The running program therefore holds no files
        /// under the root open, and IsInstallationIdle needs to lock every one of those files. The
        /// copy's folder is named by the executable's SHA-256, so unchanged builds reuse it and a
        /// new build gets a new folder. The caller owns the returned Process and must dispose it.
        /// </summary>
        private static Process StartLaunched(string root, string argumentsSuffix)
        {
            string cacheRoot = LocalCacheRoot(root);
            // Refuses any root inside the shared cache parent folder, which includes every launch
            // copy's own folder.
            if (IsWithin(root, NormalizeRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString10()))))
                throw Fail(StringTable.GetString73());
            // The lease stays held until the process has been started.
            using (ReleaseLease source = ReleaseIntegrity.AcquireDirectory(root))
            {
                VerifyInstalledIdentity(root, source.Verification, true);
                SecureCreateDirectory(cacheRoot);
                string guiExe = Path.Combine(root, StringTable.GetString64(), StringTable.GetString74());
                string guiHash = FileSha256(guiExe);
                string launchDirectory = Path.Combine(cacheRoot, StringTable.GetString75(), guiHash);
                SecureCreateDirectory(launchDirectory);
                string launchedExe = Path.Combine(launchDirectory, StringTable.GetString74());
                EnsureNoReparsePoints(launchedExe);
                // An existing copy is reused only when both size and hash match. The size is
                // compared first as the cheaper filter.
                bool alreadyCopied = File.Exists(launchedExe) && new FileInfo(launchedExe).Length == new FileInfo(guiExe).Length && FileSha256(launchedExe) == guiHash;
                if (!alreadyCopied)
                {
                    string temporaryPath = launchedExe + StringTable.GetString11() + Guid.NewGuid().ToString(StringTable.GetString12()) + StringTable.GetString13();
                    try
                    {
                        File.Copy(guiExe, temporaryPath, false);
                        // The copy is checked before it takes the final name, so a bad copy never
                        // becomes launchedExe.
                        if (FileSha256(temporaryPath) != guiHash) throw Fail(StringTable.GetString76());
                        try
                        {
                            EnsureNoReparsePoints(launchedExe);
                            if (File.Exists(launchedExe)) File.Replace(temporaryPath, launchedExe, null);
                            else File.Move(temporaryPath, launchedExe);
                        }
                        catch (IOException)
                        {
                            // Another process launching the same build can win this race. The
                            // IOException is ignored only when the file now in place has the
                            // expected hash.
                            if (!File.Exists(launchedExe) || FileSha256(launchedExe) != guiHash) throw;
                        }
                    }
                    finally
                    {
                        if (File.Exists(temporaryPath)) { EnsureNoReparsePoints(temporaryPath); File.Delete(temporaryPath); }
                    }
                }
                // This read handle shares only reading, which keeps writers away from the file
                // between the hash check below and the process start.
                using (FileStream opened = new FileStream(launchedExe, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    EnsureNoReparsePoints(launchedExe);
                    if (FileSha256(launchedExe) != guiHash) throw Fail(StringTable.GetString77());
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = launchedExe;
                    // The root is quoted by Windows command-line rules, while the suffix is
                    // appended as given. Callers therefore pass argument text that is already
                    // built.
                    startInfo.Arguments = StringTable.GetString78() + QuoteProcessArgument(root) + argumentsSuffix;
                    startInfo.WorkingDirectory = launchDirectory;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    return Process.Start(startInfo);
                }
            }
        }

        /// <summary>
        /// Returns at once, because the launch runs on a thread-pool thread, and every failure,
        /// including an invalid root, is swallowed. Disposing the returned Process only releases
        /// its handle, and the started program keeps running.
        /// </summary>
        public static void PrepareAndLaunch(string installRoot)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { using (StartLaunched(NormalizeRoot(installRoot), StringTable.GetString6())) { } }
                catch { }
            });
        }

        /// <summary>
        /// Maps each accepted spelling to one canonical value. Each of two pairs of table strings
        /// collapses to its first member, null or the table default returns the default, and
        /// anything else throws. Several callers call it only to reject a bad language before doing
        /// any work.
        /// </summary>
        private static string InstallerLanguage(string language)
        {
            if (language == null || language == StringTable.GetString6()) return StringTable.GetString6();
            if (language == StringTable.GetString79() || language == StringTable.GetString80()) return StringTable.GetString79();
            if (language == StringTable.GetString81() || language == StringTable.GetString82()) return StringTable.GetString81();
            throw Fail(StringTable.GetString83());
        }

        private static bool IsInstallerRunning(string normalized)
        {
            using (Process self = Process.GetCurrentProcess())
            {
                // Returns false unless this process is itself running the installed executable
                // under the root.
                if (!string.Equals(NormalizeRoot(self.MainModule.FileName), Path.Combine(normalized, StringTable.GetString64(), StringTable.GetString84()), StringComparison.OrdinalIgnoreCase)) return false;
                // Any other live process with the table name that runs the same executable means
                // another instance is up, and a process whose module cannot be read counts the
                // same way. Either case gives false.
                foreach (Process process in Process.GetProcessesByName(StringTable.GetString85()))
                {
                    using (process)
                    {
                        if (process.Id == self.Id) continue;
                        try { if (!process.HasExited && string.Equals(NormalizeRoot(process.MainModule.FileName), Path.Combine(normalized, StringTable.GetString64(), StringTable.GetString84()), StringComparison.OrdinalIgnoreCase)) return false; }
                        catch { return false; }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Used for handoff files. Every error, including a reparse-point refusal, is ignored.
        /// </summary>
        private static void RemoveHandoffFileQuietly(string path)
        {
            try
            {
                if (File.Exists(path)) { EnsureNoReparsePoints(path); File.Delete(path); }
            }
            catch { }
        }

        /// <summary>
        /// Parent side of the handoff: passes a pending update from the installed program to a
        /// launched cache copy. It goes ahead only when this is the only instance of the installed
        /// executable, the cached feed verifies and is newer, the installed tree verifies, and a
        /// matching stage is confirmed. Returns true only once the child has claimed the request
        /// and been acknowledged; every failure returns false.
        /// </summary>
        public static bool TryHandoffPending(string installRoot, string language)
        {
            try
            {
                string normalized = NormalizeRoot(installRoot);
                string cacheRoot = LocalCacheRoot(normalized);
                string installerLanguage = InstallerLanguage(language);
                byte[] manifest;
                byte[] signature;
                if (!IsInstallerRunning(normalized) || !ReadVerifiedFeedBytes(cacheRoot, out manifest, out signature)) return false;
                UpdateFeed feed = VerifyFeed(manifest, signature, DateTime.UtcNow);
                if (CompareVersions(feed.Version, StringTable.GetString16()) <= 0) return false;
                using (ReleaseLease running = ReleaseIntegrity.AcquireDirectory(normalized))
                    VerifyInstalledIdentity(normalized, running.Verification, true);
                if (ConfirmStagedFeed(cacheRoot, Path.Combine(cacheRoot, StringTable.GetString86()), feed) == null) return false;
                string requestId = Guid.NewGuid().ToString(StringTable.GetString12());
                string requestPath = Path.Combine(cacheRoot, StringTable.GetString87() + requestId + StringTable.GetString88());
                string acknowledgementPath = Path.Combine(cacheRoot, StringTable.GetString87() + requestId + StringTable.GetString89());
                // The child receives the request id and the optional language on its command line.
                // On its side, HandoffToRunningInstance writes the request file and waits for the
                // acknowledgement.
                Process proxy = StartLaunched(normalized, StringTable.GetString90() + (installerLanguage.Length == 0 ? StringTable.GetString6() : StringTable.GetString91() + installerLanguage) + StringTable.GetString92() + requestId);
                try
                {
                    // Waits up to 5 s, polling every 50 ms, for the request file to contain
                    // exactly this id. A child that writes after 6 s finds that the parent has
                    // given up, gets no acknowledgement within its own 10 s, and stops.
                    DateTime claimDeadline = DateTime.UtcNow.AddSeconds(5);
                    while (DateTime.UtcNow < claimDeadline)
                    {
                        if (File.Exists(requestPath) && Encoding.UTF8.GetString(ReadStableFile(requestPath, 128)) == requestId)
                        {
                            // Writing the acknowledgement is the commit point. The child goes on
                            // into UpdateAndLaunch only after it reads this id back.
                            WriteStableFile(acknowledgementPath, Encoding.UTF8.GetBytes(requestId));
                            return true;
                        }
                        // Stops waiting early once the child has exited.
                        if (proxy.HasExited) break;
                        Thread.Sleep(50);
                    }
                }
                finally { if (proxy != null) proxy.Dispose(); }
                // Reached only after a timeout or an early child exit. On success the child
                // removes both files itself.
                RemoveHandoffFileQuietly(requestPath);
                RemoveHandoffFileQuietly(acknowledgementPath);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Quotes one argument by Windows command-line rules. The builder starts with a table
        /// prefix and ends with a closing quote, and NUL or line breaks throw.
        /// </summary>
        private static string QuoteProcessArgument(string value)
        {
            if (value.IndexOf('\0') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw Fail(StringTable.GetString93());
            StringBuilder result = new StringBuilder(StringTable.GetString94());
            int backslashes = 0;
            foreach (char character in value)
            {
                if (character == '\\') { backslashes++; continue; }
                // Backslashes before a quote are doubled and one more escapes the quote. For a\"b
                // the loop emits a, then three backslashes (1 × 2 + 1) and the quote, then b.
                // Backslashes before any other character are emitted unchanged.
                if (character == '"') result.Append('\\', backslashes * 2 + 1).Append(character);
                else result.Append('\\', backslashes).Append(character);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped, so a value
            // ending in dir\ ends with dir\\ before the quote.
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Builds a request only for an absolute URL with the table scheme and exact table host, on
        /// the default port, with no user info, query or fragment. Anything else throws before any
        /// network use.
        /// </summary>
        private static HttpWebRequest SecureRequest(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != StringTable.GetString95() ||
                uri.Host != StringTable.GetString96() || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0)
                throw Fail(StringTable.GetString97());
            // This sets the process-wide ServicePointManager value, so it affects every later
            // HttpWebRequest in the process, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirect responses come back with non-200 status codes, which both callers reject.
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = StringTable.GetString98();
            // With decompression off, the bytes counted are the bytes sent, so they compare
            // directly with the expected sizes.
            request.AutomaticDecompression = DecompressionMethods.None;
            request.KeepAlive = false;
            return request;
        }

        /// <summary>
        /// Reads a whole response into memory under a byte cap and a 45-second overall limit, in
        /// addition to the per-operation timeouts.
        /// </summary>
        private static byte[] DownloadBounded(string url, int maximumBytes)
        {
            HttpWebRequest request = SecureRequest(url);
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.Headers[HttpRequestHeader.CacheControl] = StringTable.GetString99();
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // A declared length over the cap fails before any body is read. An unknown length
                // (-1) passes here and is bounded by the loop.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximumBytes) throw Fail(StringTable.GetString100());
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] chunk = new byte[4096];
                    int read;
                    Stopwatch timer = Stopwatch.StartNew();
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // With a cap of 16384, four full 4096-byte chunks reach exactly 16384 and
                        // pass, and any further non-empty read throws.
                        if (memory.Length + read > maximumBytes || timer.Elapsed > TimeSpan.FromSeconds(45)) throw Fail(StringTable.GetString101());
                        memory.Write(chunk, 0, read);
                    }
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Fetches the manifest and the signature as two separate requests and verifies them as a
        /// pair. When verification first fails with one specific message, it waits a second and
        /// fetches both once more. Any other failure, a second failure or a WebException
        /// propagates. On success the out parameters hold the verified bytes.
        /// </summary>
        private static void DownloadVerifiedFeed(out byte[] manifest, out byte[] signature)
        {
            int attempt = 0;
            while (true)
            {
                manifest = DownloadBounded(StringTable.GetString102(), 16384);
                signature = DownloadBounded(StringTable.GetString103(), 1024);
                try { VerifyFeed(manifest, signature, DateTime.UtcNow); break; }
                catch (InvalidDataException failure)
                {
                    // Compares the whole message, including the table prefix added by Fail.
                    if (attempt == 0 && failure.Message == StringTable.GetString104())
                    {
                        Thread.Sleep(1000);
                        attempt++;
                        continue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Ensures path holds the package whose size and hash the feed declares, downloading it
        /// through a temporary sibling file when needed.
        /// </summary>
        private static void DownloadPackage(UpdateFeed feed, string path, string cacheRoot)
        {
            if (File.Exists(path))
            {
                // A file already at the path is reused without a request when size and hash match.
                // Any other file there is deleted first.
                if (new FileInfo(path).Length == feed.PackageBytes && FileSha256(path) == feed.PackageSha256) return;
                EnsureNoReparsePoints(path);
                File.Delete(path);
            }
            string temporaryPath = path + StringTable.GetString11() + Guid.NewGuid().ToString(StringTable.GetString12()) + StringTable.GetString105();
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)SecureRequest(feed.PackageUrl).GetResponse())
                {
                    // Content-Length may be absent (-1), but when present it must equal the feed's
                    // declared size.
                    if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength != -1 && response.ContentLength != feed.PackageBytes)) throw Fail(StringTable.GetString106());
                    using (Stream source = response.GetResponseStream())
                    using (FileStream destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536];
                        long received = 0;
                        int read;
                        Stopwatch timer = Stopwatch.StartNew();
                        long lastStatus = 0;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            received += read;
                            // Bytes are counted before they are written, so the file never gets
                            // more than the declared size. Downloads running past 15 minutes also
                            // fail.
                            if (received > feed.PackageBytes || timer.Elapsed > TimeSpan.FromMinutes(15)) throw Fail(StringTable.GetString107());
                            destination.Write(buffer, 0, read);
                            // Progress is published at most about once per second. A 3.5 s
                            // download publishes near 1, 2 and 3 s.
                            if (timer.ElapsedMilliseconds - lastStatus >= 1000)
                            {
                                Publish(cacheRoot, StringTable.GetString108(), feed.Version, received, feed.PackageBytes);
                                lastStatus = timer.ElapsedMilliseconds;
                            }
                        }
                        // A short body, for example from a connection closed early, fails here.
                        if (received != feed.PackageBytes) throw Fail(StringTable.GetString109());
                        destination.Flush(true);
                    }
                }
                // The hash is taken from the flushed temporary file. Only a matching file is moved
                // to the final name, which the reuse branch above later relies on.
                if (FileSha256(temporaryPath) != feed.PackageSha256) throw Fail(StringTable.GetString110());
                File.Move(temporaryPath, path);
            }
            finally
            {
                if (File.Exists(temporaryPath)) { EnsureNoReparsePoints(temporaryPath); File.Delete(temporaryPath); }
            }
        }

        /// <summary>
        /// Accepts a zip entry name only when it is at most 220 characters, matches the table
        /// pattern as a whole, and each '/'-separated part passes the checks below. Returns the
        /// name unchanged.
        /// </summary>
        private static string SafePackageName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 220 || !Regex.IsMatch(name, StringTable.GetString111())) throw Fail(StringTable.GetString112());
            foreach (string part in name.Split('/'))
            {
                // Empty parts reject leading, trailing or doubled slashes, so directory entries
                // ending in '/' never pass. Parts equal to either of two table strings, ending in
                // a table string, or matching a table pattern in any case are refused.
                if (part.Length == 0 || part == StringTable.GetString11() || part == StringTable.GetString113() || part.EndsWith(StringTable.GetString11(), StringComparison.Ordinal) ||
                    Regex.IsMatch(part, StringTable.GetString114(), RegexOptions.IgnoreCase))
                    throw Fail(StringTable.GetString112());
            }
            return name;
        }

        /// <summary>
        /// Re-checks the archive against the expected size and hash, validates every entry, and
        /// only then extracts into a new directory. The result is a fixed table subfolder of that
        /// directory.
        /// </summary>
        public static string ExtractPackage(string archive, string destination, string expectedSha256, long expectedBytes)
        {
            string normalizedDestination = NormalizeRoot(destination);
            EnsureNoReparsePoints(normalizedDestination);
            EnsureNoReparsePoints(archive);
            // The destination must not exist. Together with CreateNew below, extraction never
            // overwrites anything.
            if (Directory.Exists(normalizedDestination) || File.Exists(normalizedDestination)) throw Fail(StringTable.GetString115());
            if (expectedSha256 == null || !Regex.IsMatch(expectedSha256, StringTable.GetString60()) || expectedBytes < 1 || expectedBytes > MaximumPackageZipBytes)
                throw Fail(StringTable.GetString61());
            using (FileStream archiveStream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Hashing and unzipping use this one stream, opened with FileShare.Read, so no
                // writer can change the file between the hash check and extraction.
                if (archiveStream.Length != expectedBytes) throw Fail(StringTable.GetString116());
                using (SHA256 packageHash = SHA256.Create())
                    if (BitConverter.ToString(packageHash.ComputeHash(archiveStream)).Replace(StringTable.GetString5(), StringTable.GetString6()).ToLowerInvariant() != expectedSha256)
                        throw Fail(StringTable.GetString117());
                // Rewinds after hashing so ZipArchive can read the archive from its start.
                archiveStream.Position = 0;
                using (ZipArchive zip = new ZipArchive(archiveStream, ZipArchiveMode.Read, false))
                {
                    // Only archives with 7 to 258 entries are accepted.
                    if (zip.Entries.Count < 7 || zip.Entries.Count > 258) throw Fail(StringTable.GetString118());
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    long expandedBytes = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string safeName = SafePackageName(entry.FullName);
                        // Every name must start with the table prefix and be unique regardless of
                        // case, matching how Windows paths usually compare.
                        if (safeName.StartsWith(StringTable.GetString119(), StringComparison.Ordinal) == false || !names.Add(safeName))
                            throw Fail(StringTable.GetString120());
                        // The high 16 bits of a zip entry's external attributes carry the Unix
                        // mode. Its file-type bits must be absent (0) or mark a regular file
                        // (0x8000), so symbolic links (0xA000) and directories (0x4000) are
                        // refused.
                        int fileType = entry.ExternalAttributes >> 16;
                        if ((fileType & 0xF000) != 0 && (fileType & 0xF000) != 0x8000) throw Fail(StringTable.GetString121());
                        // Bit 0x400 of the low word is the Windows reparse-point attribute. Length
                        // is the declared uncompressed size and is capped at 128 MiB per entry. An
                        // empty Name means a directory entry.
                        if ((entry.ExternalAttributes & 0x400) != 0 || entry.Length < 0 || entry.Length > 134217728 || entry.Name.Length == 0) throw Fail(StringTable.GetString122());
                        expandedBytes += entry.Length;
                        // Caps the sum of declared sizes at 512 MiB. The copy loop holds each
                        // entry to its declared size, so the real expanded total stays within the
                        // same bound.
                        if (expandedBytes > MaximumPackageExpandedBytes) throw Fail(StringTable.GetString123());
                    }
                    // No name may be an ancestor of another. With a/b and a/b/c, b would have to
                    // be both a file and a directory. For the name a/b/c the loop checks a/b, then
                    // a.
                    foreach (string name in names)
                    {
                        string ancestor = name;
                        while (ancestor.IndexOf('/') >= 0)
                        {
                            ancestor = ancestor.Substring(0, ancestor.LastIndexOf('/'));
                            if (names.Contains(ancestor)) throw Fail(StringTable.GetString124());
                        }
                    }
                    SecureCreateDirectory(normalizedDestination);
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Names are already validated, and this containment test also checks the
                        // fully resolved target path.
                        string target = Path.GetFullPath(Path.Combine(normalizedDestination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        if (!IsWithin(target, normalizedDestination)) throw Fail(StringTable.GetString125());
                        // Parent folders are created on demand, with reparse checks along the
                        // whole chain.
                        SecureCreateDirectory(Path.GetDirectoryName(target));
                        using (Stream source = entry.Open())
                        using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536];
                            int count;
                            long written = 0;
                            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                written += count;
                                // The declared size is enforced while streaming, so the written
                                // data never exceeds what the entry header declares.
                                if (written > entry.Length) throw Fail(StringTable.GetString126());
                                output.Write(buffer, 0, count);
                            }
                            // Requiring exact equality also catches entries that turn out shorter
                            // than declared.
                            if (written != entry.Length) throw Fail(StringTable.GetString127());
                        }
                    }
                }
            }
            // ConfirmStagedFeed rebuilds this same path as stagingRoot, then the stage name, then
            // this table subfolder.
            return Path.Combine(normalizedDestination, StringTable.GetString128());
        }

        /// <summary>
        /// Returns true when any live process with the table name runs the root's executable. A
        /// live process whose module cannot be read also counts as in use.
        /// </summary>
        private static bool IsRootInUse(string root)
        {
            foreach (Process process in Process.GetProcessesByName(StringTable.GetString85()))
            {
                using (process)
                {
                    try { if (!process.HasExited && string.Equals(NormalizeRoot(process.MainModule.FileName), Path.Combine(root, StringTable.GetString64(), StringTable.GetString84()), StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { if (!process.HasExited) return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks path and every entry below it for reparse points and collects the files it finds.
        /// It throws when nesting goes deeper than 16 levels or more than 260 files are found.
        /// </summary>
        private static void EnsureNoReparsePointsBounded(string path, List<string> files, int depth)
        {
            if (depth > 16) throw Fail(StringTable.GetString129());
            EnsureNoReparsePoints(path);
            foreach (string child in Directory.GetFileSystemEntries(path))
            {
                EnsureNoReparsePoints(child);
                if (Directory.Exists(child)) EnsureNoReparsePointsBounded(child, files, depth + 1);
                else
                {
                    files.Add(child);
                    if (files.Count > 260) throw Fail(StringTable.GetString130());
                }
            }
        }

        /// <summary>
        /// Reports whether the installation can be replaced right now. The root must exist with no
        /// instance running, every file under it must open with FileShare.None, which fails while
        /// any other handle is open, and the gate file must open exclusively. All locks are
        /// released before returning, so the answer is only a snapshot, and any exception gives
        /// false.
        /// </summary>
        public static bool IsInstallationIdle(string installRoot)
        {
            List<FileStream> locks = new List<FileStream>();
            try
            {
                string normalized = NormalizeRoot(installRoot);
                if (!Directory.Exists(normalized) || IsRootInUse(normalized)) return false;
                List<string> files = new List<string>();
                EnsureNoReparsePointsBounded(normalized, files, 0);
                foreach (string file in files)
                    locks.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None));
                // The gate file is a sibling of the root under the name TryOpenDelayGate builds,
                // so this check cannot overlap a launch that holds the gate.
                string gateLock = Path.Combine(Path.GetDirectoryName(normalized), StringTable.GetString11() + Path.GetFileName(normalized) + StringTable.GetString131());
                EnsureNoReparsePoints(gateLock);
                using (FileStream delayGate = new FileStream(gateLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    return !IsRootInUse(normalized);
            }
            catch { return false; }
            finally { foreach (FileStream value in locks) value.Dispose(); }
        }

        /// <summary>
        /// Installs the staged tree over the root through a system helper. Returns 0 on success, 75
        /// when the installation is not idle, or the helper's own exit code. Throws when the paths
        /// overlap, the target is not newer, or an identity check fails.
        /// </summary>
        internal static int RunInstallerAndUpdate(string installRoot, string stagedRoot, string installedVersion, string targetVersion)
        {
            string normalized = NormalizeRoot(installRoot);
            string stagedPath = NormalizeRoot(stagedRoot);
            // Refuses equal or nested paths; C:\App with a stage at C:\App\stage is refused. The
            // target version must be strictly newer than the installed one.
            if (normalized == stagedPath || IsWithin(normalized, stagedPath) || IsWithin(stagedPath, normalized) || CompareVersions(targetVersion, installedVersion) <= 0)
                throw Fail(StringTable.GetString132());
            using (ReleaseLease expected = ReleaseIntegrity.AcquireDirectory(normalized, installedVersion))
                VerifyInstalledIdentity(normalized, expected.Verification, true);
            // 75 reports a busy installation. RunBackgroundUpdater treats that value as "try again
            // later".
            if (!IsInstallationIdle(normalized)) return 75;
            using (ReleaseLease stage = ReleaseIntegrity.AcquireDirectory(stagedPath, targetVersion))
            {
                VerifyInstalledIdentity(stagedPath, stage.Verification, false);
                // The helper is a fixed file under the system folder, reached through two table
                // path parts, and must exist.
                string helper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.GetString133(), StringTable.GetString134(), StringTable.GetString135());
                if (!File.Exists(helper)) throw Fail(StringTable.GetString136());
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = helper;
                // Each path and the version are quoted by QuoteProcessArgument between fixed table
                // argument texts.
                startInfo.Arguments = StringTable.GetString137() + QuoteProcessArgument(Path.Combine(stagedPath, StringTable.GetString138())) + StringTable.GetString139() + QuoteProcessArgument(normalized) + StringTable.GetString140() + QuoteProcessArgument(installedVersion);
                startInfo.WorkingDirectory = stagedPath;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process installer = Process.Start(startInfo))
                {
                    // Both redirected streams are drained by empty handlers so the helper never
                    // blocks on a full pipe. Its output is discarded.
                    installer.OutputDataReceived += delegate(object sender, DataReceivedEventArgs data) { };
                    installer.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs data) { };
                    installer.BeginOutputReadLine();
                    installer.BeginErrorReadLine();
                    installer.WaitForExit();
                    // A nonzero exit code goes back to the caller unchanged.
                    if (installer.ExitCode != 0) return installer.ExitCode;
                }
            }
            // After a zero exit the root must verify as the target version. A mismatch throws
            // instead of returning 0.
            using (ReleaseLease result = ReleaseIntegrity.AcquireDirectory(normalized, targetVersion)) VerifyInstalledIdentity(normalized, result.Verification, true);
            return 0;
        }

        /// <summary>
        /// Reads and verifies the cached manifest and signature. Any failure returns false, and the
        /// out values may then be partly filled. Callers call VerifyFeed again to obtain the parsed
        /// feed.
        /// </summary>
        private static bool ReadVerifiedFeedBytes(string cacheRoot, out byte[] manifest, out byte[] signature)
        {
            manifest = null;
            signature = null;
            try
            {
                manifest = ReadStableFile(Path.Combine(cacheRoot, StringTable.GetString141()), 16384);
                signature = ReadStableFile(Path.Combine(cacheRoot, StringTable.GetString142()), 1024);
                VerifyFeed(manifest, signature, DateTime.UtcNow);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the staged tree's path when the stage marker matches the feed's version and
        /// package hash and the tree passes verification. Any failure returns null.
        /// </summary>
        private static string ConfirmStagedFeed(string cacheRoot, string stagingRoot, UpdateFeed expectedFeed)
        {
            try
            {
                Dictionary<string, object> marker = StrictSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(ReadStableFile(Path.Combine(cacheRoot, StringTable.GetString143()), 4096))) as Dictionary<string, object>;
                string stageName = NestedString(marker, StringTable.GetString144());
                // The stage name must fit a table pattern built around the escaped feed version,
                // so the dots in a version are matched literally.
                if (NestedString(marker, StringTable.GetString46()) != expectedFeed.Version || NestedString(marker, StringTable.GetString55()) != expectedFeed.PackageSha256 ||
                    stageName == null || !Regex.IsMatch(stageName, StringTable.GetString145() + Regex.Escape(expectedFeed.Version) + StringTable.GetString146())) return null;
                string stagedPath = Path.Combine(stagingRoot, stageName, StringTable.GetString128());
                // The lease is disposed even when verification throws. A stage is verified again
                // every time it is confirmed.
                ReleaseLease staged = ReleaseIntegrity.AcquireDirectory(stagedPath, expectedFeed.Version);
                try { VerifyInstalledIdentity(stagedPath, staged.Verification, false); }
                finally { if (staged != null) staged.Dispose(); }
                return stagedPath;
            }
            catch { return null; }
        }

        /// <summary>
        /// Opens the updater flag exclusively, or returns null when another process holds it.
        /// RunBackgroundUpdater holds the same file for its whole run, so a non-null result means
        /// no background updater is active. A reparse-point failure is thrown, not returned as
        /// null.
        /// </summary>
        private static FileStream TryOpenUpdaterFlag(string cacheRoot)
        {
            string gateLock = Path.Combine(cacheRoot, StringTable.GetString147());
            EnsureNoReparsePoints(gateLock);
            try { return new FileStream(gateLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Opens the gate file beside the install root exclusively, or returns null when it is
        /// held. IsInstallationIdle locks the same file during its check.
        /// </summary>
        private static FileStream TryOpenDelayGate(string installRoot)
        {
            string gateLock = Path.Combine(Path.GetDirectoryName(installRoot), StringTable.GetString11() + Path.GetFileName(installRoot) + StringTable.GetString131());
            EnsureNoReparsePoints(gateLock);
            try { return new FileStream(gateLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Verifies the installed tree against the expected version and starts the installed
        /// executable with table arguments plus the optional language. Any failure returns false.
        /// </summary>
        private static bool HandoffStarted(string normalized, string expectedVersion, string language)
        {
            try
            {
                using (ReleaseLease installed = ReleaseIntegrity.AcquireDirectory(normalized, expectedVersion))
                {
                    VerifyInstalledIdentity(normalized, installed.Verification, true);
                    string normalizedLanguage = InstallerLanguage(language);
                    string arguments = StringTable.GetString148() + (normalizedLanguage.Length == 0 ? StringTable.GetString6() : StringTable.GetString91() + normalizedLanguage);
                    // Starts the executable directly from the install root, not from a cache copy
                    // as StartLaunched does.
                    Process process = Process.Start(new ProcessStartInfo { FileName = Path.Combine(normalized, StringTable.GetString64(), StringTable.GetString84()), Arguments = arguments, WorkingDirectory = normalized, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Normal });
                    // Reports only whether a Process object came back, and releases its handle at
                    // once.
                    try { return process != null; }
                    finally { if (process != null) process.Dispose(); }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The language is validated first, so a bad value throws even when the gate is busy. The
        /// gate stays held while the program starts.
        /// </summary>
        internal static bool TryStartIfUnlocked(string installRoot, string expectedVersion, string language)
        {
            string normalized = NormalizeRoot(installRoot);
            InstallerLanguage(language);
            using (FileStream gate = TryOpenDelayGate(normalized))
            {
                return gate != null && HandoffStarted(normalized, expectedVersion, language);
            }
        }

        /// <summary>
        /// Reads the root's release file (up to 256 KiB) and launches the version named there. That
        /// version must be at least this build's own version string, and any failure returns false.
        /// </summary>
        private static bool LaunchInstalledRelease(string normalized, string language)
        {
            try
            {
                Dictionary<string, object> values = StrictSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(ReadStableFile(Path.Combine(normalized, StringTable.GetString149()), 262144))) as Dictionary<string, object>;
                string version = NestedString(values, StringTable.GetString46());
                if (CompareVersions(version, StringTable.GetString16()) < 0) return false;
                return HandoffStarted(normalized, version, language);
            }
            catch { return false; }
        }

        /// <summary>
        /// Polls the gate every 500 ms and has no deadline, so the loop ends only once the gate
        /// opens. It then returns 0 when the launch succeeded or 1 when it did not.
        /// </summary>
        private static int LaunchWhenUnlocked(string normalized, string version, string language)
        {
            while (true)
            {
                using (FileStream gate = TryOpenDelayGate(normalized))
                {
                    if (gate != null) return LaunchInstalledRelease(normalized, language) ? 0 : 1;
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Tries, for at most maximumSeconds, to install a confirmed stage that is newer than this
        /// build, then launches the program. Every path that does not return early ends in
        /// LaunchWhenUnlocked.
        /// </summary>
        internal static int UpdateAndLaunch(string installRoot, string cacheRoot, string language, int maximumSeconds)
        {
            string normalized = NormalizeRoot(installRoot);
            cacheRoot = NormalizeRoot(cacheRoot);
            InstallerLanguage(language);
            // Allows 0 to 120 seconds.
            if (maximumSeconds < 0 || maximumSeconds > 120) throw Fail(StringTable.GetString150());
            string latestVersion = null;
            try
            {
                byte[] manifest, signature;
                // With no verified cached feed, or nothing newer than this build, it only
                // launches.
                if (!ReadVerifiedFeedBytes(cacheRoot, out manifest, out signature)) return LaunchWhenUnlocked(normalized, null, language);
                UpdateFeed latest = VerifyFeed(manifest, signature, DateTime.UtcNow);
                if (CompareVersions(latest.Version, StringTable.GetString16()) <= 0) return LaunchWhenUnlocked(normalized, null, language);
                latestVersion = latest.Version;
                DateTime deadline = DateTime.UtcNow.AddSeconds(maximumSeconds);
                // Before waiting, it tries to launch, passing latestVersion to HandoffStarted as
                // the expected installed version.
                if (TryStartIfUnlocked(normalized, latestVersion, language)) return 0;
                string stagedPath = ConfirmStagedFeed(cacheRoot, Path.Combine(cacheRoot, StringTable.GetString86()), latest);
                if (stagedPath == null) return LaunchWhenUnlocked(normalized, latestVersion, language);
                while (DateTime.UtcNow < deadline)
                {
                    // Holding the updater flag shows that no RunBackgroundUpdater is working on
                    // this cache.
                    using (FileStream updaterFlag = TryOpenUpdaterFlag(cacheRoot))
                    {
                        if (updaterFlag != null)
                        {
                            while (DateTime.UtcNow < deadline)
                            {
                                if (TryStartIfUnlocked(normalized, latestVersion, language)) return 0;
                                if (IsInstallationIdle(normalized))
                                {
                                    // Re-verifies at install time. A feed that has expired since
                                    // staging throws into the catch, which publishes a failure and
                                    // launches.
                                    VerifyFeed(manifest, signature, DateTime.UtcNow);
                                    Publish(cacheRoot, StringTable.GetString151(), latest.Version, latest.PackageBytes, latest.PackageBytes);
                                    int installResult = RunInstallerAndUpdate(normalized, stagedPath, StringTable.GetString16(), latest.Version);
                                    Publish(cacheRoot, installResult == 0 ? StringTable.GetString24() : StringTable.GetString152(), latest.Version, latest.PackageBytes, latest.PackageBytes);
                                    return LaunchWhenUnlocked(normalized, latestVersion, language);
                                }
                                Thread.Sleep(250);
                            }
                        }
                    }
                    if (TryStartIfUnlocked(normalized, latestVersion, language)) return 0;
                    Thread.Sleep(250);
                }
                // The deadline passed without an install, so a failure stage is published.
                Publish(cacheRoot, StringTable.GetString152(), latestVersion, latest.PackageBytes, latest.PackageBytes);
            }
            catch { Publish(cacheRoot, StringTable.GetString152(), latestVersion, 0, 0); }
            return LaunchWhenUnlocked(normalized, latestVersion, language);
        }

        /// <summary>
        /// Child side of the handoff started by TryHandoffPending. With a request id, it claims the
        /// request and needs the parent's acknowledgement before updating. Without an id, it goes
        /// straight to UpdateAndLaunch.
        /// </summary>
        internal static int HandoffToRunningInstance(string installRoot, string language, string requestId)
        {
            string normalized = NormalizeRoot(installRoot);
            string cacheRoot = LocalCacheRoot(normalized);
            SecureCreateDirectory(cacheRoot);
            InstallerLanguage(language);
            if (requestId != null)
            {
                // The request id must match the table pattern before it becomes part of file
                // names.
                if (!Regex.IsMatch(requestId, StringTable.GetString71())) throw Fail(StringTable.GetString153());
                string requestPath = Path.Combine(cacheRoot, StringTable.GetString87() + requestId + StringTable.GetString88());
                string acknowledgementPath = Path.Combine(cacheRoot, StringTable.GetString87() + requestId + StringTable.GetString89());
                bool acknowledged = false;
                try
                {
                    // Written atomically, so the parent's polling reads either nothing or the
                    // complete id.
                    WriteStableFile(requestPath, Encoding.UTF8.GetBytes(requestId));
                    DateTime claimDeadline = DateTime.UtcNow.AddSeconds(10);
                    while (DateTime.UtcNow < claimDeadline)
                    {
                        if (File.Exists(acknowledgementPath) && Encoding.UTF8.GetString(ReadStableFile(acknowledgementPath, 128)) == requestId)
                        {
                            acknowledged = true;
                            break;
                        }
                        Thread.Sleep(50);
                    }
                }
                finally
                {
                    RemoveHandoffFileQuietly(requestPath);
                    RemoveHandoffFileQuietly(acknowledgementPath);
                }
                // Without an acknowledgement it returns 0 and neither updates nor launches.
                if (!acknowledged) return 0;
            }
            // 120 seconds is the largest limit UpdateAndLaunch accepts.
            return UpdateAndLaunch(normalized, cacheRoot, language, 120);
        }

        /// <summary>
        /// Background worker for one install root: fetches the feed, downloads and stages the
        /// package, then waits until the feed expires for a chance to install. Returns 0 for
        /// finished, up to date, offline or busy cases, 1 for unexpected errors, and a failing
        /// installer's exit code.
        /// </summary>
        internal static int RunBackgroundUpdater(string installRoot)
        {
            string normalized = NormalizeRoot(installRoot);
            string cacheRoot = LocalCacheRoot(normalized);
            SecureCreateDirectory(cacheRoot);
            FileStream flag = null;
            // Makes up to 16 attempts one second apart, about 15 s in all. If the flag is still
            // held, another updater owns this cache and the method returns 0. The flag stays open
            // until the outer finally.
            for (int attempt = 0; attempt < 16 && flag == null; attempt++)
            {
                try
                {
                    string flagPath = Path.Combine(cacheRoot, StringTable.GetString147());
                    EnsureNoReparsePoints(flagPath);
                    flag = new FileStream(flagPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) { if (attempt == 15) return 0; Thread.Sleep(1000); }
            }
            try
            {
                string version = null;
                try
                {
                    string installedReleaseHash;
                    using (ReleaseLease installed = ReleaseIntegrity.AcquireDirectory(normalized))
                    {
                        VerifyInstalledIdentity(normalized, installed.Verification, true);
                        // Records the release file's hash so the wait loop can notice that the
                        // installation changed.
                        installedReleaseHash = FileSha256(Path.Combine(normalized, StringTable.GetString149()));
                        string runningAssembly = typeof(AutomaticUpdates).Assembly.Location;
                        // The running assembly must be byte-identical to the fixed executable
                        // under the root, such as the cache copy StartLaunched makes of it.
                        if (FileSha256(runningAssembly) != FileSha256(Path.Combine(normalized, StringTable.GetString64(), StringTable.GetString74()))) throw Fail(StringTable.GetString154());
                    }
                    Publish(cacheRoot, StringTable.GetString155(), null, 0, 0);
                    byte[] manifest;
                    byte[] signature;
                    bool live = true;
                    try
                    {
                        // The live feed is written to the cache only after DownloadVerifiedFeed
                        // has verified it.
                        DownloadVerifiedFeed(out manifest, out signature);
                        WriteStableFile(Path.Combine(cacheRoot, StringTable.GetString141()), manifest);
                        WriteStableFile(Path.Combine(cacheRoot, StringTable.GetString142()), signature);
                    }
                    catch (WebException)
                    {
                        live = false;
                        // On a network failure it falls back to the last verified cached feed.
                        // With none, it publishes the offline stage and exits with 0.
                        if (!ReadVerifiedFeedBytes(cacheRoot, out manifest, out signature)) { Publish(cacheRoot, StringTable.GetString156(), null, 0, 0); return 0; }
                    }
                    UpdateFeed feed = VerifyFeed(manifest, signature, DateTime.UtcNow);
                    version = feed.Version;
                    // When nothing is newer, the stage published depends on whether the feed was
                    // fetched live or read from the cache.
                    if (CompareVersions(feed.Version, StringTable.GetString16()) <= 0) { Publish(cacheRoot, live ? StringTable.GetString26() : StringTable.GetString156(), feed.Version, 0, 0); return 0; }
                    string verifiedPackageRoot = Path.Combine(cacheRoot, StringTable.GetString157());
                    SecureCreateDirectory(verifiedPackageRoot);
                    // The package file name carries both version and hash, so different builds
                    // never share a file.
                    string packagePath = Path.Combine(verifiedPackageRoot, feed.Version + StringTable.GetString5() + feed.PackageSha256 + StringTable.GetString158());
                    Publish(cacheRoot, StringTable.GetString108(), feed.Version, 0, feed.PackageBytes);
                    DownloadPackage(feed, packagePath, cacheRoot);
                    string stagingRoot = Path.Combine(cacheRoot, StringTable.GetString86());
                    SecureCreateDirectory(stagingRoot);
                    // Reuses a stage already confirmed for this feed and extracts only when there
                    // is none.
                    string stagedPath = ConfirmStagedFeed(cacheRoot, stagingRoot, feed);
                    if (stagedPath == null)
                    {
                        // Each extraction gets a fresh GUID folder because ExtractPackage refuses
                        // an existing destination.
                        string stageName = feed.Version + StringTable.GetString5() + Guid.NewGuid().ToString(StringTable.GetString12());
                        stagedPath = ExtractPackage(packagePath, Path.Combine(stagingRoot, stageName), feed.PackageSha256, feed.PackageBytes);
                        using (ReleaseLease verified = ReleaseIntegrity.AcquireDirectory(stagedPath, feed.Version))
                            VerifyInstalledIdentity(stagedPath, verified.Verification, false);
                        // The marker is written only after the extracted tree has been verified,
                        // so ConfirmStagedFeed never finds a marker pointing at an unverified
                        // tree.
                        WriteStableFile(Path.Combine(cacheRoot, StringTable.GetString143()), Encoding.UTF8.GetBytes(StrictSerializer().Serialize(new Dictionary<string, object> { { StringTable.GetString46(), feed.Version }, { StringTable.GetString55(), feed.PackageSha256 }, { StringTable.GetString144(), stageName } })));
                    }
                    // A reused stage is verified again here as well.
                    using (ReleaseLease verifiedStage = ReleaseIntegrity.AcquireDirectory(stagedPath, feed.Version))
                        VerifyInstalledIdentity(stagedPath, verifiedStage.Verification, false);
                    Publish(cacheRoot, StringTable.GetString25(), feed.Version, feed.PackageBytes, feed.PackageBytes);
                    while (DateTime.UtcNow < feed.ExpiresAtUtc)
                    {
                        // A changed release file means the installation was replaced by other
                        // means, so the worker stops.
                        if (FileSha256(Path.Combine(normalized, StringTable.GetString149())) != installedReleaseHash) return 0;
                        if (IsInstallationIdle(normalized))
                        {
                            // Installs only after two idle checks 2 s apart.
                            Thread.Sleep(2000);
                            if (!IsInstallationIdle(normalized)) continue;
                            VerifyFeed(manifest, signature, DateTime.UtcNow);
                            Publish(cacheRoot, StringTable.GetString151(), feed.Version, feed.PackageBytes, feed.PackageBytes);
                            int result = RunInstallerAndUpdate(normalized, stagedPath, StringTable.GetString16(), feed.Version);
                            if (result == 0)
                            {
                                Publish(cacheRoot, StringTable.GetString24(), feed.Version, feed.PackageBytes, feed.PackageBytes);
                                return 0;
                            }
                            // 75 (busy) returns to the ready stage and keeps waiting. Any other
                            // nonzero code is published as a failure and returned.
                            if (result != 75)
                            {
                                Publish(cacheRoot, StringTable.GetString152(), feed.Version, feed.PackageBytes, feed.PackageBytes);
                                return result;
                            }
                            Publish(cacheRoot, StringTable.GetString25(), feed.Version, feed.PackageBytes, feed.PackageBytes);
                        }
                        Thread.Sleep(5000);
                    }
                    // The feed expired before an idle moment came.
                    Publish(cacheRoot, StringTable.GetString152(), feed.Version, feed.PackageBytes, feed.PackageBytes);
                    return 0;
                }
                catch (WebException) { Publish(cacheRoot, StringTable.GetString156(), version, 0, 0); return 0; }
                catch { Publish(cacheRoot, StringTable.GetString159(), version, 0, 0); return 1; }
            }
            finally { if (flag != null) flag.Dispose(); }
        }

        /// <summary>
        /// The version shape shared by CompareVersions and ReadPublicStatus. CompareVersions parses
        /// parts 0 to 2 as integers, so every match must contain three dot-separated numeric parts.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(StringTable.GetString160());
        /// <summary>
        /// The ten stage names ReadPublicStatus accepts. Each stage passed to Publish in this
        /// class, plus the default stage, appears here.
        /// </summary>
        private static readonly string[] StatusValues = new string[] { StringTable.GetString23(), StringTable.GetString155(), StringTable.GetString108(), StringTable.GetString25(), StringTable.GetString151(), StringTable.GetString24(), StringTable.GetString152(), StringTable.GetString156(), StringTable.GetString159(), StringTable.GetString26() };
    }
}
