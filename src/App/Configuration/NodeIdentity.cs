/*
 * Validates an installation's release files against a caller-supplied document, derives a
 * per-network identity digest, and uses it to choose, guard and fill a local storage directory.
 * Load checks the document, the config, the release lock and the genesis file under the install
 * root, and is the only way to get an instance. ResolveStorageRoot then picks the storage root,
 * checks that it does not overlap the legacy data directories, records the legacy roots and checks
 * any identity marker. Activate either accepts an already populated root or builds a staging
 * directory and swaps it into place. Building it copies legacy trees, imports copy records and
 * witnesses, rewrites paths and witness authority files, and writes a capability file and marker.
 * Activate relies on the legacy fields that ResolveStorageRoot sets, so that call must come first.
 * Failed checks go through Require and surface as InvalidDataException, and any reparse point on a
 * walked path stops the work.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Forms;
using System.Management;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Resources;

namespace App.Configuration
{
    /// <summary>
    /// Instances come only from Load. networkRoot and identityDigest are fixed at construction. The
    /// legacy root fields and migratesLegacyData stay at their defaults until ResolveStorageRoot
    /// assigns them, so legacy migration only happens after that call.
    /// </summary>
    internal sealed class NodeIdentity
    {
        private const string MainNetworkId = "73407";
        private const string IdentityFileName = ".obnerix-mainnet-identity.json";
        private const string IdentitySchemaVersion = "OBNERIX_MAINNET_DATA_IDENTITY_V1";
        private const string CapabilitiesSchemaVersion = "OBNERIX_TERMINAL_CAPABILITIES_V1";
        private const string TestNetworkId = "73406";
        private const string PinnedDigest = "0x65a53786f2c782e400abd3ee25cdb26706d456f5f3836c49d7979a168d8b0232";
        private const string LegacyComputeKind = "LEGACY_LOCAL_COMPUTE_V1";
        private const string ImportedComputeKind = "IMPORTED_TESTNET_COMPUTE_V1";
        /// <summary>
        /// Lower-cased root digest from the validated document. It is written into the marker and
        /// capability files and compared case-insensitively when those files are read back.
        /// </summary>
        private readonly string networkRoot;
        /// <summary>
        /// SHA-256 hex of a fixed prefix plus networkRoot. Its first 32 characters name the default
        /// storage folder, and marker files must repeat it exactly, since that comparison is
        /// ordinal.
        /// </summary>
        private readonly string identityDigest;
        /// <summary>
        /// Set by ResolveStorageRoot to the normalized legacy chain directory. It is read during
        /// migration both as a copy source and as the root whose path text gets rebased.
        /// </summary>
        private string legacyChainRoot;
        /// <summary>
        /// The one session directory whose legacy data may be migrated. VerifyLegacyRoots rejects
        /// any other populated session directory beside it.
        /// </summary>
        private string legacySessionRoot;
        /// <summary>
        /// True only when ResolveStorageRoot used the default root. A caller-chosen root therefore
        /// never pulls in legacy data.
        /// </summary>
        private bool migratesLegacyData;
        /// <summary>
        /// Keys removed from every imported copy record by SanitizeCopyRecord. Matching ignores
        /// case, so a record key that differs from an entry only in letter case is still stripped.
        /// </summary>
        private static readonly HashSet<string> StrippedCopyKeys = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            StringTable.rc(),
            StringTable.rD(),
            StringTable.rd(),
            StringTable.rE(),
            StringTable.re(),
            StringTable.rF(),
            StringTable.rf(),
            StringTable.rG(),
            StringTable.rg(),
            StringTable.rH(),
            StringTable.rh(),
            StringTable.rI(),
            StringTable.ri(),
            StringTable.rJ(),
            StringTable.rj(),
            StringTable.rK(),
            StringTable.rk(),
            StringTable.rL(),
            StringTable.rl(),
            StringTable.rM(),
            StringTable.rm(),
            StringTable.rN(),
            StringTable.rn(),
            StringTable.rO(),
            StringTable.ro(),
            StringTable.Bh(),
            StringTable.Bu(),
            StringTable.Bi(),
            StringTable.Bt(),
            StringTable.BH(),
            StringTable.BV(),
            StringTable.Bv(),
            StringTable.BW(),
            StringTable.CachedString442(),
            StringTable.CachedString443(),
            StringTable.CachedString444()
        };

        /// <summary>
        /// A null map or a missing key yields StringTable.m(). Any other value is converted with
        /// invariant culture, so non-string JSON values become comparable text: for example the
        /// number 2 becomes "2" and a boolean true becomes "True". Callers compare the result with
        /// == or string.Equals, so a missing field and a field stored as m() look the same.
        /// </summary>
        private static string GetString(
            Dictionary<string, object> values,
            string key)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value))
            {
                return StringTable.m();
            }
            return Convert.ToString(
                value,
                System.Globalization.CultureInfo.InvariantCulture) ??
                   StringTable.m();
        }

        /// <summary>
        /// Returns true only when the key exists and holds a boxed bool equal to expected. A
        /// missing key, a null, or the string "false" all give false, so HasFlag(map, key, false)
        /// does not accept absence.
        /// </summary>
        private static bool HasFlag(
            Dictionary<string, object> values,
            string key,
            bool expected)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) &&
                   value is bool && (bool)value == expected;
        }

        /// <summary>
        /// Unlike HasFlag, a missing key or a non-bool value is an error rather than false. value
        /// starts as null so it is definitely assigned; the cast runs only after Require has
        /// confirmed it is a bool.
        /// </summary>
        private static bool ReadFlag(
            Dictionary<string, object> values,
            string key)
        {
            object value = null;
            Require(
                values != null && values.TryGetValue(key, out value) &&
                value is bool,
                StringTable.qb());
            return (bool)value;
        }

        /// <summary>
        /// Single check point for the class. A failing condition throws InvalidDataException with
        /// the given StringTable message, so no caller sees a partial result from a failed check.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidDataException(message);
            }
        }

        /// <summary>
        /// A null text is tested as StringTable.m(). The text must match the CachedString528()
        /// pattern and must differ from the aJ() prefix followed by exactly 64 '0' characters.
        /// </summary>
        private static bool IsDigest(string text)
        {
            return Regex.IsMatch(
                text ?? StringTable.m(),
                StringTable.CachedString528()) &&
                text != StringTable.aJ() + new string('0', 64);
        }

        /// <summary>
        /// Same shape as IsDigest, using the Lx() pattern and rejecting the aJ() prefix followed by
        /// exactly 40 '0' characters.
        /// </summary>
        private static bool IsAddress(string text)
        {
            return Regex.IsMatch(
                text ?? StringTable.m(),
                StringTable.Lx()) &&
                text != StringTable.aJ() + new string('0', 40);
        }

        /// <summary>
        /// The default MaxJsonLength is 64 * 1024 * 1024 = 67,108,864 characters and caps the JSON
        /// text the serializer accepts or produces. RecursionLimit 128 caps nesting depth. Callers
        /// pass smaller limits to match each file's byte cap.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer(
            int maxJsonLength = 64 * 1024 * 1024)
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = maxJsonLength,
                RecursionLimit = 128
            };
        }

        /// <summary>
        /// Rejects the file by its on-disk byte length before reading it; the default is 16 * 1024
        /// = 16,384 bytes. The serializer limit is set to the same number. The UTF8Encoding(false,
        /// true) decoder throws on invalid byte sequences. The root must be a JSON object, so an
        /// array or a scalar root fails the second check.
        /// </summary>
        private static Dictionary<string, object> ReadJson(
            string path,
            int maxBytes = 16 * 1024)
        {
            Require(
                new FileInfo(path).Length <= maxBytes,
                StringTable.qC());
            Dictionary<string, object> document = CreateSerializer(maxBytes)
                .DeserializeObject(
                    File.ReadAllText(path, new UTF8Encoding(false, true))) as
                Dictionary<string, object>;
            Require(
                document != null,
                StringTable.qc());
            return document;
        }

        /// <summary>
        /// Hashes the bytes, removes StringTable.M() from BitConverter's text and lowercases the
        /// rest. Results are compared with == against other Sha256Hex outputs and against stored
        /// metadata, so stored digests must be in this same form to match.
        /// </summary>
        private static string Sha256Hex(byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(content))
                    .Replace(StringTable.M(), StringTable.m())
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 before hashing. It produces identityDigest, the legacy-root
        /// hashes in the capability file, and the staging suffix in Activate.
        /// </summary>
        private static string HashText(string text)
        {
            return Sha256Hex(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Expands to a full path and trims trailing separators, so "C:\data\" and "C:\data"
        /// compare equal in IsWithin. A drive root such as "C:\" trims to "C:".
        /// </summary>
        private static string NormalizePath(string path)
        {
            return Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Case-insensitive, and equality counts as within. Otherwise the path must start with root
        /// plus the separator, so "C:\data2" is not within "C:\data". Both arguments are expected
        /// to be normalized first. Only DirectorySeparatorChar is tried after the root.
        /// </summary>
        private static bool IsWithin(string path, string root)
        {
            return path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(
                       root + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks from path up through every parent to the drive root. Directories that do not exist
        /// are skipped, so a path not yet created passes as long as its existing ancestors are not
        /// reparse points. For example, with C:\a\b\c where only C:\a\b exists, the checks run on
        /// b, a and C:\.
        /// </summary>
        private static void EnsureNoReparsePoints(string path)
        {
            for (DirectoryInfo directory = new DirectoryInfo(path);
                 directory != null;
                 directory = directory.Parent)
            {
                Require(
                    !directory.Exists ||
                    (directory.Attributes & FileAttributes.ReparsePoint) == 0,
                    StringTable.qD());
            }
        }

        /// <summary>
        /// Takes the nested object under CachedString649(), which must be a JSON object whose CF()
        /// field equals px(). A missing, non-object or mismatched manifest throws with message
        /// qb().
        /// </summary>
        private static Dictionary<string, object> GetManifest(
            Dictionary<string, object> document)
        {
            object value;
            Dictionary<string, object> manifest =
                document != null && document.TryGetValue(StringTable.CachedString649(), out value)
                    ? value as Dictionary<string, object>
                    : null;
            Require(
                manifest != null && GetString(manifest, StringTable.CF()) ==
                StringTable.px(),
                StringTable.qb());
            return manifest;
        }

        /// <summary>
        /// Lower-casing the root first makes identityDigest, and with it the default folder name,
        /// independent of the letter case of the input digest.
        /// </summary>
        private NodeIdentity(string rootDigest)
        {
            networkRoot = rootDigest.ToLowerInvariant();
            identityDigest = HashText(
                StringTable.qd() + networkRoot);
        }

        /// <summary>
        /// Checks run in a fixed order: the document's own fields, then its manifest, then the root
        /// digest and RPC URL, then three JSON files under installRoot\Pb()\CE() (config, release
        /// lock, genesis). Each later file is cross-checked against values already accepted. An
        /// instance is returned only after every check passes, and nothing is written to disk here.
        /// </summary>
        internal static NodeIdentity Load(
            Dictionary<string, object> document,
            string installRoot)
        {
            // Three document fields must hold exact values; the comparisons are ordinal and
            // case-sensitive.
            Require(
                GetString(document, StringTable.CF()) ==
                StringTable.qE() &&
                GetString(document, StringTable.CachedString474()) == StringTable.CachedString483() &&
                GetString(document, StringTable.Ch()) == StringTable.CachedString484(),
                StringTable.qe());
            // CachedString555() must be present as boolean false. CachedString480() may be absent,
            // but if present it must also be false. The ContainsKey guard is needed because
            // HasFlag returns false for a missing key.
            Require(
                HasFlag(document, StringTable.CachedString555(), false) &&
                (!document.ContainsKey(StringTable.CachedString480()) ||
                 HasFlag(document, StringTable.CachedString480(), false)),
                StringTable.qF());
            Dictionary<string, object> manifest = GetManifest(document);
            // Three manifest flags must be true and pz() must be false. ReadFlag throws if an
            // evaluated flag is missing or not a bool, though && stops evaluating once one term is
            // false.
            Require(
                ReadFlag(manifest, StringTable.py()) &&
                ReadFlag(manifest, StringTable.Jw()) &&
                ReadFlag(manifest, StringTable.pZ()) &&
                !ReadFlag(manifest, StringTable.pz()),
                StringTable.qb());
            // rootDigest becomes networkRoot. rpcUrl must later appear with identical text in the
            // config file.
            string rootDigest = GetString(document, StringTable.CM());
            string rpcUrl = GetString(document, StringTable.Mr());
            Require(
                IsDigest(rootDigest),
                StringTable.qf());
            Uri rpcUri;
            // The URL must be absolute, use scheme bZ() and host qG() (host compared
            // case-insensitively), and carry no user info, query or fragment. Its path must be
            // exactly qg(). An explicit port other than the scheme's default fails IsDefaultPort,
            // while an explicit default port still passes.
            Require(
                Uri.TryCreate(rpcUrl, UriKind.Absolute, out rpcUri) &&
                rpcUri.Scheme == StringTable.bZ() &&
                string.Equals(
                    rpcUri.Host,
                    StringTable.qG(),
                    StringComparison.OrdinalIgnoreCase) &&
                rpcUri.IsDefaultPort &&
                string.IsNullOrEmpty(rpcUri.UserInfo) &&
                string.IsNullOrEmpty(rpcUri.Query) &&
                string.IsNullOrEmpty(rpcUri.Fragment) &&
                rpcUri.AbsolutePath == StringTable.qg(),
                StringTable.qH());
            // The config, release lock and genesis files all sit in the same installRoot\Pb()\CE()
            // directory.
            string configPath = Path.Combine(
                installRoot,
                StringTable.Pb(),
                StringTable.CE(),
                StringTable.Ck());
            Require(
                File.Exists(configPath),
                StringTable.qh());
            Dictionary<string, object> config = ReadJson(configPath);
            // The config must repeat the document's root digest (case-insensitive) and RPC URL
            // (exact text). Its address fields must pass IsAddress and its digest fields IsDigest.
            // Several of these values are reused below to cross-check the release lock and genesis
            // files.
            Require(
                GetString(config, StringTable.CF()) == StringTable.Cl() &&
                HasFlag(config, StringTable.CG(), true) &&
                GetString(config, StringTable.Ch()) == StringTable.CachedString484() &&
                string.Equals(
                    GetString(config, StringTable.CM()),
                    rootDigest,
                    StringComparison.OrdinalIgnoreCase) &&
                GetString(config, StringTable.Mr()) == rpcUrl &&
                IsAddress(GetString(config, StringTable.Ci())) &&
                HasFlag(config, StringTable.BI(), false) &&
                HasFlag(config, StringTable.qI(), true) &&
                IsAddress(GetString(config, StringTable.qi())) &&
                IsDigest(GetString(config, StringTable.qJ())) &&
                IsAddress(GetString(config, StringTable.qj())) &&
                IsDigest(GetString(config, StringTable.qK())) &&
                IsAddress(GetString(config, StringTable.qk())) &&
                IsDigest(GetString(config, StringTable.qL())) &&
                IsDigest(GetString(config, StringTable.BO())) &&
                IsDigest(GetString(config, StringTable.Cm())) &&
                IsDigest(GetString(config, StringTable.BY())),
                StringTable.ql());
            // Testing mode needs three exact string matches. CachedString649() is read here as a
            // plain string, while in the document and release lock the same key holds an object.
            bool testingMode =
                GetString(config, StringTable.qM()) == StringTable.lB() &&
                GetString(config, StringTable.Lz()) == StringTable.lA() &&
                GetString(config, StringTable.CachedString649()) == StringTable.qm();
            // Committed mode accepts Lz() equal to m() or qn(). A missing Lz() reads as m()
            // through GetString and so satisfies the first alternative. CachedString649() may be
            // absent or equal to qO().
            bool committedMode =
                GetString(config, StringTable.qM()) == StringTable.qN() &&
                (GetString(config, StringTable.Lz()) == StringTable.m() ||
                 GetString(config, StringTable.Lz()) == StringTable.qn()) &&
                (!config.ContainsKey(StringTable.CachedString649()) ||
                 GetString(config, StringTable.CachedString649()) == StringTable.qO());
            // The config is accepted only if at least one of the two modes holds. testingMode then
            // selects which rules the release lock must follow.
            Require(
                testingMode || committedMode,
                StringTable.ql());
            string releaseLockPath = Path.Combine(
                installRoot,
                StringTable.Pb(),
                StringTable.CE(),
                StringTable.Lu());
            Require(
                File.Exists(releaseLockPath),
                StringTable.qo());
            Dictionary<string, object> releaseLock = ReadJson(releaseLockPath);
            object sourceValue;
            // The nested source object is null when the key is missing or holds a non-object. The
            // check below tests source != null before reading from it.
            Dictionary<string, object> source =
                releaseLock.TryGetValue(StringTable.CachedString649(), out sourceValue)
                    ? sourceValue as Dictionary<string, object>
                    : null;
            // The lock must repeat the root digest and agree with the config, case-insensitively,
            // on the Ci(), BO() and Cm() fields. The Lz() rule mirrors the config's mode: the
            // conditional binds more loosely than ||, so the committed branch is the whole "m() or
            // qn()" test. The hk() and LU() flags must equal testingMode, so testing needs both
            // true and committed needs both false.
            bool sourceLockValid =
                GetString(releaseLock, StringTable.CF()) == StringTable.LV() &&
                HasFlag(releaseLock, StringTable.CG(), true) &&
                GetString(releaseLock, StringTable.Ch()) == StringTable.CachedString484() &&
                string.Equals(
                    GetString(releaseLock, StringTable.CM()),
                    rootDigest,
                    StringComparison.OrdinalIgnoreCase) &&
                GetString(releaseLock, StringTable.Ls()) == StringTable.Lw() &&
                HasFlag(releaseLock, StringTable.CachedString542(), false) &&
                GetString(releaseLock, StringTable.LY()) == StringTable.qP() &&
                string.Equals(
                    GetString(releaseLock, StringTable.Ci()),
                    GetString(config, StringTable.Ci()),
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    GetString(releaseLock, StringTable.BO()),
                    GetString(config, StringTable.BO()),
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    GetString(releaseLock, StringTable.Cm()),
                    GetString(config, StringTable.Cm()),
                    StringComparison.OrdinalIgnoreCase) &&
                source != null &&
                GetString(source, StringTable.CF()) ==
                StringTable.LX() &&
                HasFlag(source, StringTable.bK(), true) &&
                HasFlag(source, StringTable.Lt(), true) &&
                HasFlag(source, StringTable.hj(), true) &&
                HasFlag(source, StringTable.LT(), true) &&
                (testingMode
                    ? GetString(releaseLock, StringTable.Lz()) == StringTable.lA()
                    : GetString(releaseLock, StringTable.Lz()) == StringTable.m() ||
                      GetString(releaseLock, StringTable.Lz()) == StringTable.qn()) &&
                HasFlag(source, StringTable.hk(), testingMode) &&
                HasFlag(source, StringTable.LU(), testingMode);
            Require(sourceLockValid, StringTable.qp());
            string genesisPath = Path.Combine(
                installRoot,
                StringTable.Pb(),
                StringTable.CE(),
                StringTable.Ce());
            Require(
                File.Exists(genesisPath),
                StringTable.qQ());
            // The genesis file gets a larger cap of 1024 * 1024 = 1,048,576 bytes instead of the
            // 16 KiB default.
            Dictionary<string, object> genesis = ReadJson(
                genesisPath,
                1024 * 1024);
            object genesisManifestValue;
            Dictionary<string, object> genesisManifest =
                genesis.TryGetValue(StringTable.Bo(), out genesisManifestValue)
                    ? genesisManifestValue as Dictionary<string, object>
                    : null;
            // Genesis BO() is compared with config BO() as stored. The genesis BJ() and BY()
            // values are compared only after the aJ() prefix is prepended, because the config
            // values they are checked against are taken as written.
            Require(
                GetString(genesis, StringTable.CF()) ==
                StringTable.Cf() &&
                HasFlag(genesis, StringTable.CG(), true) &&
                HasFlag(genesis, StringTable.BI(), false) &&
                GetString(genesis, StringTable.bu()) == StringTable.CL() &&
                genesisManifest != null &&
                GetString(genesisManifest, StringTable.Ch()) == StringTable.CI() &&
                GetString(genesisManifest, StringTable.Ci()) == StringTable.CachedString492() &&
                string.Equals(
                    GetString(genesis, StringTable.BO()),
                    GetString(config, StringTable.BO()),
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    StringTable.aJ() + GetString(genesis, StringTable.BJ()),
                    GetString(config, StringTable.Cm()),
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    StringTable.aJ() + GetString(genesis, StringTable.BY()),
                    GetString(config, StringTable.BY()),
                    StringComparison.OrdinalIgnoreCase),
                StringTable.qq());
            // Reached only after the document and all three files pass, so every instance carries
            // a root digest that the install files agree on.
            return new NodeIdentity(rootDigest);
        }

        /// <summary>
        /// Picks requestedRoot or LocalAppData\qR()\qr() plus the first 32 characters of
        /// identityDigest. Different network roots therefore map to different default folders. The
        /// method then rejects overlap with the two legacy directories, records the legacy paths,
        /// checks legacy roots only when migrating, and checks the root's identity marker. The
        /// returned root is normalized and is the value Activate expects.
        /// </summary>
        internal string ResolveStorageRoot(
            string requestedRoot,
            bool useRequestedRoot)
        {
            string localAppData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            string root = NormalizePath(useRequestedRoot
                ? requestedRoot
                : Path.Combine(
                    localAppData,
                    StringTable.qR(),
                    StringTable.qr() + identityDigest.Substring(0, 32)));
            string legacyRoot;
            string[] legacyNames = new string[]
            {
                StringTable.CachedString482(),
                StringTable.CachedString475()
            };
            // Overlap is tested in both directions, so the root can be neither a legacy directory,
            // nor inside one, nor a parent of one.
            foreach (string legacyName in legacyNames)
            {
                legacyRoot = NormalizePath(Path.Combine(localAppData, legacyName));
                Require(
                    !IsWithin(root, legacyRoot) && !IsWithin(legacyRoot, root),
                    StringTable.qS());
            }
            // The legacy fields are assigned on every call, but migratesLegacyData gates all reads
            // of legacy data in MigrateLegacyData.
            migratesLegacyData = !useRequestedRoot;
            legacyChainRoot = NormalizePath(
                Path.Combine(
                    localAppData,
                    StringTable.CachedString482()));
            // StringTable.Dv() must be at least 18 characters long, or Substring(2, 16) throws
            // here.
            this.legacySessionRoot = NormalizePath(Path.Combine(
                localAppData,
                StringTable.CachedString475(),
                StringTable.CachedString476() + StringTable.Dv().Substring(2, 16)));
            if (migratesLegacyData)
            {
                this.VerifyLegacyRoots(localAppData);
            }
            // Runs in both modes. It rejects a root that is non-empty but has no valid marker, and
            // a marker that names another network.
            this.VerifyIdentityMarker(root);
            return root;
        }

        /// <summary>
        /// Returns false for a null, empty or missing path. Otherwise any one of two files or three
        /// subdirectories counts as legacy data.
        /// </summary>
        private static bool HasLegacyData(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return false;
            }
            return File.Exists(Path.Combine(path, StringTable.hd())) ||
                   File.Exists(Path.Combine(path, StringTable.hE())) ||
                   Directory.Exists(Path.Combine(path, StringTable.bB())) ||
                   Directory.Exists(Path.Combine(path, StringTable.Le())) ||
                   Directory.Exists(Path.Combine(path, StringTable.Cd()));
        }

        /// <summary>
        /// The chain root is checked for reparse points only when it holds legacy data. Under the
        /// sessions directory, no immediate subdirectory may be a reparse point, and any
        /// subdirectory holding legacy data must be exactly legacySessionRoot, so a second
        /// populated session aborts the whole resolve.
        /// </summary>
        private void VerifyLegacyRoots(string localAppData)
        {
            if (HasLegacyData(legacyChainRoot))
            {
                EnsureNoReparsePoints(legacyChainRoot);
            }
            string sessionsRoot = NormalizePath(Path.Combine(
                localAppData,
                StringTable.CachedString475()));
            // legacySessionRoot lies inside sessionsRoot, so when sessionsRoot is missing there is
            // nothing further to check.
            if (!Directory.Exists(sessionsRoot))
            {
                return;
            }
            EnsureNoReparsePoints(sessionsRoot);
            foreach (string sessionRoot in Directory.GetDirectories(sessionsRoot))
            {
                Require(
                    (File.GetAttributes(sessionRoot) & FileAttributes.ReparsePoint) == 0,
                    StringTable.qs());
                if (HasLegacyData(sessionRoot))
                {
                    Require(
                        string.Equals(
                            NormalizePath(sessionRoot),
                            this.legacySessionRoot,
                            StringComparison.OrdinalIgnoreCase),
                        StringTable.qT());
                }
            }
            if (HasLegacyData(this.legacySessionRoot))
            {
                EnsureNoReparsePoints(this.legacySessionRoot);
            }
        }

        /// <summary>
        /// If the marker exists, it must not be a reparse point and must name this network
        /// (case-insensitive) and this exact identityDigest. With no marker, the root must be
        /// missing or empty. A fresh directory therefore passes, while a populated directory of
        /// unknown origin is refused.
        /// </summary>
        private void VerifyIdentityMarker(string root)
        {
            EnsureNoReparsePoints(root);
            string markerPath = Path.Combine(root, StringTable.qt());
            if (File.Exists(markerPath))
            {
                Require(
                    (File.GetAttributes(markerPath) & FileAttributes.ReparsePoint) == 0,
                    StringTable.qD());
                Dictionary<string, object> marker = ReadJson(markerPath, 16 * 1024);
                Require(
                    GetString(marker, StringTable.CF()) ==
                    StringTable.qU() &&
                    GetString(marker, StringTable.Ch()) == StringTable.CachedString484() &&
                    string.Equals(
                        GetString(marker, StringTable.CM()),
                        networkRoot,
                        StringComparison.OrdinalIgnoreCase) &&
                    GetString(marker, StringTable.qu()) == identityDigest,
                    StringTable.qV());
                return;
            }
            Require(
                !Directory.Exists(root) ||
                Directory.GetFileSystemEntries(root).Length == 0,
                StringTable.qv());
        }

        /// <summary>
        /// FileMode.CreateNew throws if the file already exists, so this never overwrites.
        /// Flush(true) pushes the bytes to disk before the stream closes.
        /// </summary>
        private static void WriteNewFile(string path, byte[] content)
        {
            using (FileStream stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(content, 0, content.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Writes the marker under a temporary name ending in CachedString548() and then moves it
        /// into place. File.Move fails if the marker already exists; that IOException is swallowed
        /// only when a marker is now present, and its content is checked later by
        /// VerifyIdentityMarker. The finally block removes the temporary file whether or not the
        /// move succeeded.
        /// </summary>
        private void WriteIdentityMarker(string root)
        {
            string markerPath = Path.Combine(root, StringTable.qt());
            string tempPath = Path.Combine(
                root,
                StringTable.qW() +
                Guid.NewGuid().ToString(StringTable.CachedString547()) +
                StringTable.CachedString548());
            byte[] content = Encoding.UTF8.GetBytes(
                CreateSerializer().Serialize(
                    new Dictionary<string, object>
                    {
                        { StringTable.CF(), StringTable.qU() },
                        { StringTable.Ch(), StringTable.CachedString484() },
                        { StringTable.CM(), networkRoot },
                        { StringTable.qu(), identityDigest }
                    }));
            try
            {
                WriteNewFile(tempPath, content);
                try
                {
                    File.Move(tempPath, markerPath);
                }
                catch (IOException)
                {
                    if (!File.Exists(markerPath))
                    {
                        throw;
                    }
                }
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Files of different lengths are unequal without being read. Otherwise each file is hashed
        /// with SHA-256 and the two digests are compared byte by byte.
        /// </summary>
        private static bool FilesEqual(string leftPath, string rightPath)
        {
            FileInfo left = new FileInfo(leftPath);
            FileInfo right = new FileInfo(rightPath);
            if (left.Length != right.Length)
            {
                return false;
            }
            using (FileStream leftStream = File.OpenRead(leftPath))
            using (FileStream rightStream = File.OpenRead(rightPath))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] leftHash = sha.ComputeHash(leftStream);
                byte[] rightHash = sha.ComputeHash(rightStream);
                if (leftHash.Length != rightHash.Length)
                {
                    return false;
                }
                for (int index = 0; index < leftHash.Length; index++)
                {
                    if (leftHash[index] != rightHash[index])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Recursive copy into a shared target. Subdirectories are copied before files, and every
        /// directory, subdirectory and file is refused if it is a reparse point. fileCount and
        /// byteCount are passed by ref, so the limits apply to the total over every CopyTree call
        /// in one migration, not to each tree alone.
        /// </summary>
        private static void CopyTree(
            string sourceDirectory,
            string targetDirectory,
            ref int fileCount,
            ref long byteCount)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                return;
            }
            EnsureNoReparsePoints(sourceDirectory);
            Directory.CreateDirectory(targetDirectory);
            EnsureNoReparsePoints(targetDirectory);
            foreach (string subdirectory in Directory.GetDirectories(sourceDirectory))
            {
                Require(
                    (File.GetAttributes(subdirectory) & FileAttributes.ReparsePoint) == 0,
                    StringTable.qs());
                CopyTree(
                    subdirectory,
                    Path.Combine(targetDirectory, Path.GetFileName(subdirectory)),
                    ref fileCount,
                    ref byteCount);
            }
            foreach (string sourceFile in Directory.GetFiles(sourceDirectory))
            {
                Require(
                    (File.GetAttributes(sourceFile) & FileAttributes.ReparsePoint) == 0,
                    StringTable.qs());
                string fileName = Path.GetFileName(sourceFile);
                // Skips names ending in dD() and names containing CachedString548(), the suffix
                // this class gives its temporary files, so half-written temporaries are not
                // copied.
                if (fileName.EndsWith(StringTable.dD(), StringComparison.OrdinalIgnoreCase) ||
                    fileName.IndexOf(StringTable.CachedString548(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                FileInfo sourceInfo = new FileInfo(sourceFile);
                // Each file may be at most 512 MiB (536,870,912 bytes). This check runs even for
                // files that are then skipped as already present.
                Require(
                    sourceInfo.Length <= 512L * 1024L * 1024L,
                    StringTable.qw());
                string targetFile = Path.Combine(targetDirectory, fileName);
                // A target that already exists must hash-equal its source and is not counted
                // again. Copying the chain tree and then the session tree into the same staging
                // directory therefore succeeds on identical overlaps and aborts on conflicting
                // ones.
                if (File.Exists(targetFile))
                {
                    Require(
                        FilesEqual(sourceFile, targetFile),
                        StringTable.qX());
                    continue;
                }
                // The counters are raised before the check, so the 32,769th new file, or the file
                // that pushes the total past 20 GiB (21,474,836,480 bytes), fails before it is
                // copied.
                fileCount++;
                byteCount += sourceInfo.Length;
                Require(
                    fileCount <= 32768 && byteCount <= 20L * 1024L * 1024L * 1024L,
                    StringTable.qx());
                File.Copy(sourceFile, targetFile, false);
            }
        }

        /// <summary>
        /// Swaps the sourceRoot prefix for targetRoot. For example, with source C:\L\chain and
        /// target D:\N, the path C:\L\chain\db\x becomes D:\N\db\x. sourceRoot must already be
        /// normalized so that its length matches the prefix it is cut from. A path outside
        /// sourceRoot throws.
        /// </summary>
        private static string RebasePath(
            string path,
            string sourceRoot,
            string targetRoot)
        {
            string normalized = NormalizePath(path);
            Require(
                IsWithin(normalized, sourceRoot),
                StringTable.qY());
            return targetRoot + normalized.Substring(sourceRoot.Length);
        }

        /// <summary>
        /// Changes the record in place. It strips listed keys, rebases up to three path fields, and
        /// rewrites BF() and BG() only when BF() equals Bf(). Then it sets four fields on every
        /// record regardless of their prior values.
        /// </summary>
        private static void SanitizeCopyRecord(
            Dictionary<string, object> record,
            string sourceRoot,
            string targetRoot)
        {
            // Iterates over a copy of the keys, because removing from the dictionary while
            // enumerating its own Keys would throw.
            foreach (string key in new List<string>(record.Keys))
            {
                if (StrippedCopyKeys.Contains(key))
                {
                    record.Remove(key);
                }
            }
            string[] pathKeys = new string[]
            {
                StringTable.iZ(),
                StringTable.iz(),
                StringTable.JA()
            };
            foreach (string pathKey in pathKeys)
            {
                object value;
                // Only non-empty string values are rebased; non-string values are left untouched.
                // A string path outside sourceRoot aborts the whole import through RebasePath.
                if (record.TryGetValue(pathKey, out value) &&
                    value is string &&
                    !string.IsNullOrEmpty((string)value))
                {
                    record[pathKey] = RebasePath((string)value, sourceRoot, targetRoot);
                }
            }
            if (GetString(record, StringTable.BF()) == StringTable.Bf())
            {
                record[StringTable.BF()] = StringTable.qy();
                record[StringTable.BG()] = StringTable.qZ();
            }
            record[StringTable.db()] = StringTable.dC();
            record[StringTable.iP()] = StringTable.ip();
            record[StringTable.iQ()] = StringTable.m();
            record[StringTable.qz()] = StringTable.RA();
        }

        /// <summary>
        /// Rewrites old root text to new root text in every file matching RB() under directory,
        /// searching all subdirectories. Two forms of each root are replaced: one with Ra()
        /// replaced by b(), and one with backslashes turned into forward slashes; for example
        /// C:\L\chain and C:/L/chain. string.Replace is ordinal and case-sensitive. Files are
        /// rewritten, without a BOM, only when their text changed.
        /// </summary>
        private static void RebindRootPaths(
            string directory,
            string oldRoot,
            string newRoot)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }
            string oldText = oldRoot.Replace(StringTable.Ra(), StringTable.b());
            string newText = newRoot.Replace(StringTable.Ra(), StringTable.b());
            foreach (string path in Directory.GetFiles(
                directory,
                StringTable.RB(),
                SearchOption.AllDirectories))
            {
                FileInfo info = new FileInfo(path);
                Require(
                    info.Length <= 64L * 1024L * 1024L,
                    StringTable.Rb());
                string original = File.ReadAllText(
                    path,
                    new UTF8Encoding(false, true));
                string rebound = original
                    .Replace(oldText, newText)
                    .Replace(oldRoot.Replace('\\', '/'), newRoot.Replace('\\', '/'));
                if (rebound != original)
                {
                    File.WriteAllText(
                        path,
                        rebound,
                        new UTF8Encoding(false));
                }
            }
        }

        /// <summary>
        /// The artifact is a body followed by the 32-byte SHA-256 of that body. The body holds a
        /// 17-byte ASCII tag equal to RD(), two little-endian int32 lengths, UTF-8 JSON metadata,
        /// then the payload. The minimum size is 32 + 17 + 8 = 57 bytes and the maximum is 18 MiB.
        /// The returned value is the body without the trailing digest.
        /// </summary>
        private static byte[] ParseWitnessAuthority(
            byte[] artifact,
            out Dictionary<string, object> metadata,
            out byte[] payload)
        {
            Require(
                artifact != null &&
                artifact.Length >= 32 + 17 + 8 &&
                artifact.Length <= 18 * 1024 * 1024,
                StringTable.RC());
            int bodyLength = artifact.Length - 32;
            byte[] body = new byte[bodyLength];
            Buffer.BlockCopy(
                artifact,
                0,
                body,
                0,
                bodyLength);
            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(body);
            }
            {
                // Accumulates XOR differences over all 32 bytes without stopping early. Any
                // mismatch leaves difference non-zero and fails the check.
                int difference = 0;
                for (int index = 0; index < 32; index++)
                {
                    difference |= digest[index] ^ artifact[bodyLength + index];
                }
                Require(
                    difference == 0,
                    StringTable.Rc());
                using (MemoryStream stream = new MemoryStream(body, false))
                using (BinaryReader reader = new BinaryReader(
                    stream,
                    Encoding.UTF8))
                {
                    Require(
                        Encoding.ASCII.GetString(reader.ReadBytes(17)) ==
                        StringTable.RD(),
                        StringTable.RC());
                    int metadataLength = reader.ReadInt32();
                    int payloadLength = reader.ReadInt32();
                    // Each length is bounded before the sum is taken, so metadataLength +
                    // payloadLength cannot overflow an int. The remaining bytes must equal that
                    // sum exactly. For example, 100 bytes of metadata and a 4096-byte payload give
                    // a 4221-byte body and a 4253-byte artifact.
                    Require(
                        metadataLength > 0 &&
                        metadataLength <= 1024 * 1024 &&
                        payloadLength >= 4096 &&
                        payloadLength <= 16 * 1024 * 1024 &&
                        stream.Length - stream.Position == metadataLength + payloadLength,
                        StringTable.RC());
                    // Metadata is decoded with a strict UTF-8 decoder, and a root that is not a
                    // JSON object fails the check that follows.
                    metadata = CreateSerializer(1024 * 1024).DeserializeObject(
                        new UTF8Encoding(false, true).GetString(
                            reader.ReadBytes(metadataLength))) as Dictionary<string, object>;
                    payload = reader.ReadBytes(payloadLength);
                    Require(
                        metadata != null && payload.Length == payloadLength,
                        StringTable.RC());
                }
                return body;
            }
        }

        /// <summary>
        /// Produces the same layout that ParseWitnessAuthority reads. BinaryWriter.Write(int) emits
        /// 4 little-endian bytes, matching ReadInt32, and Write(byte[]) adds no length prefix. The
        /// payload is not re-checked here; its only caller passes a payload that
        /// ParseWitnessAuthority has already bounded.
        /// </summary>
        private static byte[] BuildWitnessAuthority(
            Dictionary<string, object> metadata,
            byte[] payload)
        {
            byte[] metadataBytes = new UTF8Encoding(false).GetBytes(
                CreateSerializer(1024 * 1024).Serialize(metadata));
            Require(
                metadataBytes.Length > 0 && metadataBytes.Length <= 1024 * 1024,
                StringTable.RC());
            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen is true so that stream.ToArray can still be read after the writer is
                // disposed.
                using (BinaryWriter writer = new BinaryWriter(
                    stream,
                    Encoding.UTF8,
                    true))
                {
                    writer.Write(Encoding.ASCII.GetBytes(StringTable.RD()));
                    writer.Write(metadataBytes.Length);
                    writer.Write(payload.Length);
                    writer.Write(metadataBytes);
                    writer.Write(payload);
                    writer.Flush();
                }
                body = stream.ToArray();
            }
            {
                byte[] digest;
                using (SHA256 sha = SHA256.Create())
                {
                    digest = sha.ComputeHash(body);
                }
                {
                    byte[] artifact = new byte[body.Length + digest.Length];
                    Buffer.BlockCopy(
                        body,
                        0,
                        artifact,
                        0,
                        body.Length);
                    Buffer.BlockCopy(
                        digest,
                        0,
                        artifact,
                        body.Length,
                        digest.Length);
                    return artifact;
                }
            }
        }

        /// <summary>
        /// Writes content to a fresh temporary file in the target's own directory, then swaps it in
        /// with File.Replace. File.Replace requires the target to already exist; no backup is kept
        /// and metadata errors are ignored. The finally block removes the temporary file if the
        /// replace did not consume it.
        /// </summary>
        private static void ReplaceFileAtomically(
            string path,
            byte[] content,
            string tempPrefix)
        {
            string directory = NormalizePath(Path.GetDirectoryName(path));
            string tempPath = Path.Combine(
                directory,
                tempPrefix +
                Guid.NewGuid().ToString(StringTable.CachedString547()) +
                StringTable.CachedString548());
            // The temporary path is built from the normalized directory, and this check requires
            // it to be a file strictly inside that directory.
            Require(
                IsWithin(tempPath, directory) && !string.Equals(tempPath, directory, StringComparison.OrdinalIgnoreCase),
                StringTable.Rd());
            try
            {
                WriteNewFile(tempPath, content);
                File.Replace(tempPath, path, null, true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Rewrites one witness authority so that its stored paths point into the final root. It
        /// returns false without writing when the recorded path (RF()) already lies strictly inside
        /// finalRoot\bB(). Otherwise the path must come from exactly one legacy source that the
        /// capability file records. The staged copy of any referenced artifact must already exist.
        /// The file is then replaced under an exclusive lock and the method returns true.
        /// </summary>
        private bool MigrateWitnessAuthority(
            string authorityPath,
            string stagingRoot,
            string finalRoot,
            Dictionary<string, object> capability)
        {
            Require(
                (File.GetAttributes(authorityPath) & FileAttributes.ReparsePoint) == 0,
                StringTable.qs());
            byte[] original = File.ReadAllBytes(authorityPath);
            Dictionary<string, object> metadata;
            byte[] payload;
            ParseWitnessAuthority(original, out metadata, out payload);
            int schemaVersion;
            // Only schema version 1 is accepted, and the RE() metadata field must equal Sha256Hex
            // of the payload. The stored digest must therefore be in the same lowercase form that
            // Sha256Hex produces.
            Require(
                int.TryParse(
                    GetString(metadata, StringTable.ig()),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out schemaVersion) &&
                schemaVersion == 1 &&
                GetString(metadata, StringTable.RE()) == Sha256Hex(payload),
                StringTable.Re());
            Require(
                !string.IsNullOrEmpty(GetString(metadata, StringTable.RF())),
                StringTable.Rf());
            string wormPath = NormalizePath(GetString(metadata, StringTable.RF()));
            string finalWorm = NormalizePath(Path.Combine(finalRoot, StringTable.bB()));
            string artifactPath = GetString(metadata, StringTable.iZ());
            // Already migrated: the path is strictly inside the final worm directory. A referenced
            // artifact must then lie strictly inside that path, and nothing is rewritten.
            if (IsWithin(wormPath, finalWorm))
            {
                Require(
                    !string.Equals(wormPath, finalWorm, StringComparison.OrdinalIgnoreCase),
                    StringTable.Rf());
                if (!string.IsNullOrEmpty(artifactPath))
                {
                    Require(
                        IsWithin(NormalizePath(artifactPath), wormPath) &&
                        !string.Equals(NormalizePath(artifactPath), wormPath, StringComparison.OrdinalIgnoreCase),
                        StringTable.Rf());
                }
                return false;
            }
            string chainWorm = NormalizePath(Path.Combine(legacyChainRoot, StringTable.bB()));
            string sessionWorm = NormalizePath(Path.Combine(
                this.legacySessionRoot,
                StringTable.bB()));
            bool fromChain = IsWithin(wormPath, chainWorm) &&
                     !string.Equals(wormPath, chainWorm, StringComparison.OrdinalIgnoreCase);
            bool fromSession = IsWithin(wormPath, sessionWorm) &&
                     !string.Equals(wormPath, sessionWorm, StringComparison.OrdinalIgnoreCase);
            // XOR accepts a path that lies inside exactly one of the chain or session worm
            // directories. A path inside neither, or inside both, aborts.
            Require(
                fromChain ^ fromSession,
                StringTable.Rf());
            // The capability file must show the matching source was migrated: Rg() for the chain,
            // RG() for the session.
            Require(
                fromChain
                    ? HasFlag(capability, StringTable.Rg(), true)
                    : HasFlag(capability, StringTable.RG(), true),
                StringTable.RH());
            string sourceWorm = fromChain ? chainWorm : sessionWorm;
            // Keeps the part of the path below the source worm directory. For example, source
            // C:\L\c\X with path C:\L\c\X\p and final worm C:\N\X gives the target C:\N\X\p.
            string targetWorm = finalWorm + wormPath.Substring(sourceWorm.Length);
            Require(
                IsWithin(targetWorm, finalWorm) && !string.Equals(targetWorm, finalWorm, StringComparison.OrdinalIgnoreCase),
                StringTable.Rf());
            string staging = NormalizePath(stagingRoot);
            string final = NormalizePath(finalRoot);
            string stagingWorm = NormalizePath(Path.Combine(stagingRoot, StringTable.bB()));
            Require(
                IsWithin(targetWorm, final),
                StringTable.Rf());
            // Maps the target path into the staging tree by swapping the final prefix for the
            // staging prefix. When Activate passes the same root for both, stagedWorm equals
            // targetWorm.
            string stagedWorm = staging + targetWorm.Substring(final.Length);
            Require(
                IsWithin(stagedWorm, stagingWorm) && !string.Equals(stagedWorm, stagingWorm, StringComparison.OrdinalIgnoreCase),
                StringTable.Rf());
            if (!string.IsNullOrEmpty(artifactPath))
            {
                string artifact = NormalizePath(artifactPath);
                Require(
                    IsWithin(artifact, wormPath) && !string.Equals(artifact, wormPath, StringComparison.OrdinalIgnoreCase),
                    StringTable.Rf());
                string targetArtifact = targetWorm + artifact.Substring(wormPath.Length);
                Require(
                    IsWithin(targetArtifact, targetWorm) && !string.Equals(targetArtifact, targetWorm, StringComparison.OrdinalIgnoreCase),
                    StringTable.Rf());
                string stagedArtifact = staging + targetArtifact.Substring(final.Length);
                // The artifact itself must already be in staging, having been copied there by
                // CopyTree, and it must not be a reparse point.
                EnsureNoReparsePoints(Path.GetDirectoryName(stagedArtifact));
                Require(
                    File.Exists(stagedArtifact) &&
                    (File.GetAttributes(stagedArtifact) & FileAttributes.ReparsePoint) == 0,
                    StringTable.Rh());
                metadata[StringTable.iZ()] = targetArtifact;
            }
            metadata[StringTable.RF()] = targetWorm;
            byte[] rebuilt = BuildWitnessAuthority(metadata, payload);
            string authorityDirectory = Path.GetDirectoryName(authorityPath);
            string lockPath = Path.Combine(
                authorityDirectory,
                StringTable.nY());
            if (File.Exists(lockPath))
            {
                Require(
                    (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) == 0,
                    StringTable.qs());
            }
            // Holds the nY() lock file open with FileShare.None while the check and the replace
            // run. Any other opener of that file is shut out until the stream is disposed.
            using (new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None))
            {
                // Confirms the file still holds the bytes read at the start. A file that changed
                // in the meantime aborts the migration instead of being overwritten with metadata
                // built from stale content.
                Require(
                    FileMatches(authorityPath, original),
                    StringTable.RI());
                Directory.CreateDirectory(stagedWorm);
                EnsureNoReparsePoints(stagedWorm);
                ReplaceFileAtomically(
                    authorityPath,
                    rebuilt,
                    StringTable.Ri());
            }
            return true;
        }

        /// <summary>
        /// Compares lengths first, using FileInfo and then the bytes actually read. It then
        /// XOR-accumulates over every byte, so the loop runs to the end even after a mismatch.
        /// </summary>
        private static bool FileMatches(
            string path,
            byte[] expected)
        {
            FileInfo info = new FileInfo(path);
            if (info.Length != expected.Length)
            {
                return false;
            }
            byte[] actual = File.ReadAllBytes(path);
            if (actual.Length != expected.Length)
            {
                return false;
            }
            int difference = 0;
            for (int index = 0; index < actual.Length; index++)
            {
                difference |= actual[index] ^ expected[index];
            }
            return difference == 0;
        }

        /// <summary>
        /// Returns quietly when the capability file or the Le() directory is missing. The
        /// capability file must name this network and carry the same three flag values that
        /// MigrateLegacyData writes (true, false, true). At most 256 top-level package directories
        /// are examined, and each is checked before its authority file is handed to
        /// MigrateWitnessAuthority.
        /// </summary>
        private void MigrateWitnessAuthorities(string stagingRoot, string finalRoot)
        {
            string capabilityPath = Path.Combine(stagingRoot, StringTable.CachedString485());
            string wormRoot = Path.Combine(stagingRoot, StringTable.Le());
            if (!File.Exists(capabilityPath) || !Directory.Exists(wormRoot))
            {
                return;
            }
            Require(
                (File.GetAttributes(capabilityPath) & FileAttributes.ReparsePoint) == 0,
                StringTable.qs());
            Dictionary<string, object> capability = ReadJson(
                capabilityPath,
                1024 * 1024);
            Require(
                GetString(capability, StringTable.CF()) == StringTable.CachedString486() &&
                GetString(capability, StringTable.Ch()) == StringTable.CachedString484() &&
                string.Equals(
                    GetString(capability, StringTable.CM()),
                    networkRoot,
                    StringComparison.OrdinalIgnoreCase) &&
                HasFlag(capability, StringTable.RJ(), true) &&
                HasFlag(capability, StringTable.Rj(), false) &&
                HasFlag(capability, StringTable.RK(), true),
                StringTable.Rk());
            EnsureNoReparsePoints(wormRoot);
            string[] packages = Directory.GetDirectories(
                wormRoot,
                StringTable.RL(),
                SearchOption.TopDirectoryOnly);
            Require(
                packages.Length <= 256,
                StringTable.Rl());
            foreach (string package in packages)
            {
                // Each package name must match the V() pattern, must not be a reparse point, and
                // must normalize to a path inside the Le() root.
                Require(
                    Regex.IsMatch(Path.GetFileName(package), StringTable.V()) &&
                    (File.GetAttributes(package) & FileAttributes.ReparsePoint) == 0 &&
                    IsWithin(
                        NormalizePath(package),
                        NormalizePath(wormRoot)),
                    StringTable.Rf());
                EnsureNoReparsePoints(package);
                string authorityPath = Path.Combine(package, StringTable.ac());
                // Packages without an authority file are skipped rather than treated as errors.
                if (!File.Exists(authorityPath))
                {
                    continue;
                }
                this.MigrateWitnessAuthority(
                    authorityPath,
                    stagingRoot,
                    finalRoot,
                    capability);
            }
        }

        /// <summary>
        /// Copies every top-level key of the evidence file into target, overwriting existing keys.
        /// MigrateLegacyData merges the chain file first and the session file second, so session
        /// values win on shared keys. A missing file adds nothing.
        /// </summary>
        private static void MergeRuntimeEvidence(
            Dictionary<string, object> target,
            string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            Require(
                new FileInfo(path).Length <= 1024 * 1024,
                StringTable.RM());
            Dictionary<string, object> evidence = ReadJson(
                path,
                1024 * 1024);
            foreach (KeyValuePair<string, object> entry in evidence)
            {
                target[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Two records agree when seven fields are equal ignoring case. A field missing on both
        /// sides reads as m() on both and so counts as equal.
        /// </summary>
        private static bool SameCopyEvidence(
            Dictionary<string, object> left,
            Dictionary<string, object> right)
        {
            string[] keys = new string[]
            {
                StringTable.bG(),
                StringTable.bf(),
                StringTable.Ja(),
                StringTable.Bs(),
                StringTable.ir(),
                StringTable.iv(),
                StringTable.iV()
            };
            foreach (string key in keys)
            {
                if (!string.Equals(
                    GetString(left, key),
                    GetString(right, key),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the SHA-256 of the raw file bytes, or m() when the file is missing; the result
        /// is recorded in the capability file. Records are sanitized before de-duplication. A
        /// repeated verdict must carry the same evidence and is dropped. A package already tied to
        /// another verdict aborts. New records are tagged with sourceKind. The three collections
        /// are shared across calls, so the chain import, which runs first, keeps its record for any
        /// verdict the session also holds.
        /// </summary>
        private static string ImportCopies(
            string copiesPath,
            string sourceRoot,
            string stagingRoot,
            string finalRoot,
            string sourceKind,
            List<Dictionary<string, object>> copies,
            Dictionary<string, Dictionary<string, object>> copiesByVerdict,
            Dictionary<string, string> verdictByPackage)
        {
            if (!File.Exists(copiesPath))
            {
                return StringTable.m();
            }
            byte[] content = File.ReadAllBytes(copiesPath);
            Require(
                content.Length <= 64 * 1024 * 1024,
                StringTable.Rm());
            // The digest is taken from the bytes as read, before parsing, so it covers the exact
            // file contents rather than a re-serialized form.
            string contentDigest = Sha256Hex(content);
            Dictionary<string, object> document = CreateSerializer(64 * 1024 * 1024)
                .DeserializeObject(
                    new UTF8Encoding(false, true).GetString(content)) as
                Dictionary<string, object>;
            Require(document != null, StringTable.RN());
            object entries;
            // A string value also counts as IEnumerable, but its characters then fail the
            // per-record Dictionary check below.
            Require(
                document.TryGetValue(StringTable.iI(), out entries) &&
                entries is IEnumerable,
                StringTable.RN());
            foreach (object entry in (IEnumerable)entries)
            {
                Dictionary<string, object> record = entry as Dictionary<string, object>;
                Require(record != null, StringTable.RN());
                SanitizeCopyRecord(record, sourceRoot, finalRoot);
                string verdict = GetString(record, StringTable.bG());
                string package = GetString(record, StringTable.bf());
                Require(
                    !string.IsNullOrEmpty(verdict),
                    StringTable.Rn());
                Dictionary<string, object> existing;
                if (copiesByVerdict.TryGetValue(verdict, out existing))
                {
                    Require(
                        SameCopyEvidence(existing, record),
                        StringTable.RO());
                    continue;
                }
                string knownVerdict;
                if (!string.IsNullOrEmpty(package) &&
                    verdictByPackage.TryGetValue(package, out knownVerdict))
                {
                    Require(
                        knownVerdict == verdict,
                        StringTable.RO());
                }
                record[StringTable.Ro()] = sourceKind;
                copiesByVerdict[verdict] = record;
                if (!string.IsNullOrEmpty(package))
                {
                    verdictByPackage[package] = verdict;
                }
                copies.Add(record);
            }
            string authorityDirectory = Path.Combine(stagingRoot, StringTable.RP());
            Directory.CreateDirectory(authorityDirectory);
            // Keeps the untouched source bytes under a name derived from sourceKind. CreateNew
            // means a second import with the same sourceKind into the same staging root throws.
            WriteNewFile(
                Path.Combine(
                    authorityDirectory,
                    StringTable.Rp() + sourceKind + StringTable.RQ()),
                content);
            Array.Clear(content, 0, content.Length);
            return contentDigest;
        }

        /// <summary>
        /// Imports witness files from sourceRoot\Cd() into the same relative place under
        /// stagingRoot. Files that are not objects, do not have type ct(), or have an assertion
        /// whose BL() is not De() are skipped. The rest must pass pattern checks and a one-to-one
        /// pairing of topology and verdict. Each witness is re-serialized before it is written. The
        /// return value counts every accepted witness, including those whose staged copy was
        /// already present.
        /// </summary>
        private static int ImportWatchtowerWitnesses(
            string sourceRoot,
            string stagingRoot,
            ref int fileCount,
            ref long byteCount)
        {
            string wormRoot = Path.Combine(sourceRoot, StringTable.Cd());
            if (!Directory.Exists(wormRoot))
            {
                return 0;
            }
            EnsureNoReparsePoints(wormRoot);
            Dictionary<string, string> verdictByTopology = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> topologyByVerdict = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            int imported = 0;
            foreach (string path in Directory.GetFiles(
                wormRoot,
                StringTable.RB(),
                SearchOption.AllDirectories))
            {
                Require(
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0,
                    StringTable.qs());
                FileInfo info = new FileInfo(path);
                Require(
                    info.Length <= 2L * 1024 * 1024,
                    StringTable.Rq());
                Dictionary<string, object> witness = CreateSerializer(
                    2 * 1024 * 1024)
                    .DeserializeObject(
                        File.ReadAllText(path, new UTF8Encoding(false, true))) as
                    Dictionary<string, object>;
                if (witness == null ||
                    GetString(witness, StringTable.CF()) != StringTable.ct())
                {
                    continue;
                }
                object assertionValue;
                Dictionary<string, object> assertion =
                    witness.TryGetValue(StringTable.cu(), out assertionValue)
                        ? assertionValue as Dictionary<string, object>
                        : null;
                if (assertion == null ||
                    GetString(assertion, StringTable.BL()) != StringTable.De())
                {
                    continue;
                }
                string topology = GetString(witness, StringTable.BS());
                string verdict = GetString(assertion, StringTable.BU());
                string package = GetString(witness, StringTable.BJ());
                string secret = GetString(assertion, StringTable.BT());
                // Topology, verdict, package and the BT() value must match their patterns, and the
                // package named in the witness must equal the one named in its assertion.
                Require(
                    Regex.IsMatch(topology, StringTable.RR()) &&
                    Regex.IsMatch(verdict, StringTable.cV()) &&
                    Regex.IsMatch(package, StringTable.aE()) &&
                    package == GetString(assertion, StringTable.BJ()) &&
                    Regex.IsMatch(secret, StringTable.aE()),
                    StringTable.Rr());
                // Topology is mapped to verdict through an OrdinalIgnoreCase dictionary, but the
                // verdict values are compared ordinally. The reverse map compares topologies
                // ignoring case. A topology seen with two verdicts, or a verdict seen with two
                // topologies, aborts.
                string known;
                if (verdictByTopology.TryGetValue(topology, out known))
                {
                    Require(
                        known == verdict,
                        StringTable.RS());
                }
                else
                {
                    verdictByTopology[topology] = verdict;
                }
                if (topologyByVerdict.TryGetValue(verdict, out known))
                {
                    Require(
                        string.Equals(known, topology, StringComparison.OrdinalIgnoreCase),
                        StringTable.RS());
                }
                else
                {
                    topologyByVerdict[verdict] = topology;
                }
                string controllerKey = GetString(
                    witness,
                    StringTable.cz());
                // The cz() field must be empty or equal dd(). Empty values are filled with dE()
                // before the witness is written.
                Require(
                    string.IsNullOrEmpty(controllerKey) ||
                    controllerKey == StringTable.dd(),
                    StringTable.Rs());
                if (string.IsNullOrEmpty(controllerKey))
                {
                    witness[StringTable.cz()] = StringTable.dE();
                }
                witness[StringTable.RT()] = true;
                witness[StringTable.cv()] = StringTable.m();
                string relativePath = path
                    .Substring(wormRoot.Length)
                    .TrimStart(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                // The relative path must not start with CC() and must not contain the alternate
                // separator. This keeps the target inside stagingRoot\Cd().
                Require(
                    !relativePath.StartsWith(StringTable.CC(), StringComparison.Ordinal) &&
                    relativePath.IndexOf(
                        Path.AltDirectorySeparatorChar) < 0,
                    StringTable.qY());
                string targetPath = Path.Combine(
                    stagingRoot,
                    StringTable.Cd(),
                    relativePath);
                Directory.CreateDirectory(
                    Path.GetDirectoryName(targetPath));
                byte[] canonical = new UTF8Encoding(false).GetBytes(
                    CreateSerializer(2 * 1024 * 1024).Serialize(witness));
                // An existing staged witness must hash-equal the re-serialized form, so reruns
                // over a partly built staging directory agree or abort.
                if (File.Exists(targetPath))
                {
                    Require(
                        Sha256Hex(File.ReadAllBytes(targetPath)) == Sha256Hex(canonical),
                        StringTable.RS());
                }
                else
                {
                    WriteNewFile(targetPath, canonical);
                    fileCount++;
                    byteCount += canonical.Length;
                }
                imported++;
            }
            return imported;
        }

        /// <summary>
        /// Fills stagingRoot from the chain source first and then the session source, each only
        /// when migrating and holding legacy data. It copies trees, merges evidence, imports copies
        /// (and witnesses from the session only), and rebinds root paths to finalRoot. It then
        /// writes the evidence file and copies document when there is data, and always writes the
        /// capability file. While the chain is migrated, an exclusive JB() lock file in the chain
        /// root stays open until the finally block.
        /// </summary>
        private bool MigrateLegacyData(
            string stagingRoot,
            string finalRoot)
        {
            Directory.CreateDirectory(stagingRoot);
            EnsureNoReparsePoints(stagingRoot);
            int fileCount = 0;
            int importedCopies = 0;
            int quarantinedCopies = 0;
            long byteCount = 0;
            string chainCopiesDigest = StringTable.m();
            string sessionCopiesDigest = StringTable.m();
            List<Dictionary<string, object>> copies =
                new List<Dictionary<string, object>>();
            Dictionary<string, Dictionary<string, object>> copiesByVerdict = new
                Dictionary<string, Dictionary<string, object>>(
                    StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> verdictByPackage = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            Dictionary<string, object> runtimeEvidence = new Dictionary<string, object>();
            // Both flags are false unless ResolveStorageRoot chose the default root. In that case
            // only the capability file is written and the method returns false.
            bool hasChainData = migratesLegacyData && HasLegacyData(legacyChainRoot);
            bool hasSessionData = migratesLegacyData && HasLegacyData(this.legacySessionRoot);
            FileStream migrationLock = null;
            try
            {
                if (hasChainData)
                {
                    EnsureNoReparsePoints(legacyChainRoot);
                    migrationLock = new FileStream(
                        Path.Combine(legacyChainRoot, StringTable.JB()),
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                    CopyTree(
                        Path.Combine(legacyChainRoot, StringTable.bB()),
                        Path.Combine(stagingRoot, StringTable.bB()),
                        ref fileCount,
                        ref byteCount);
                    CopyTree(
                        Path.Combine(legacyChainRoot, StringTable.Le()),
                        Path.Combine(stagingRoot, StringTable.Le()),
                        ref fileCount,
                        ref byteCount);
                    MergeRuntimeEvidence(
                        runtimeEvidence,
                        Path.Combine(legacyChainRoot, StringTable.hE()));
                    chainCopiesDigest = ImportCopies(
                        Path.Combine(legacyChainRoot, StringTable.hd()),
                        legacyChainRoot,
                        stagingRoot,
                        finalRoot,
                        StringTable.Rt(),
                        copies,
                        copiesByVerdict,
                        verdictByPackage);
                }
                if (hasSessionData)
                {
                    EnsureNoReparsePoints(this.legacySessionRoot);
                    CopyTree(
                        Path.Combine(this.legacySessionRoot, StringTable.bB()),
                        Path.Combine(stagingRoot, StringTable.bB()),
                        ref fileCount,
                        ref byteCount);
                    CopyTree(
                        Path.Combine(this.legacySessionRoot, StringTable.Le()),
                        Path.Combine(stagingRoot, StringTable.Le()),
                        ref fileCount,
                        ref byteCount);
                    MergeRuntimeEvidence(
                        runtimeEvidence,
                        Path.Combine(this.legacySessionRoot, StringTable.hE()));
                    sessionCopiesDigest = ImportCopies(
                        Path.Combine(this.legacySessionRoot, StringTable.hd()),
                        this.legacySessionRoot,
                        stagingRoot,
                        finalRoot,
                        StringTable.RU(),
                        copies,
                        copiesByVerdict,
                        verdictByPackage);
                    quarantinedCopies = ImportWatchtowerWitnesses(this.legacySessionRoot, stagingRoot, ref fileCount, ref byteCount);
                }
                // Rebinding runs after both sources are copied. Chain paths and session paths are
                // each rewritten to finalRoot, the location the data will have after Activate
                // moves the staging directory.
                if (hasChainData)
                {
                    RebindRootPaths(Path.Combine(stagingRoot, StringTable.bB()), legacyChainRoot, finalRoot);
                    RebindRootPaths(Path.Combine(stagingRoot, StringTable.Le()), legacyChainRoot, finalRoot);
                }
                if (hasSessionData)
                {
                    RebindRootPaths(Path.Combine(stagingRoot, StringTable.bB()), this.legacySessionRoot, finalRoot);
                    RebindRootPaths(Path.Combine(stagingRoot, StringTable.Le()), this.legacySessionRoot, finalRoot);
                }
                if (runtimeEvidence.Count > 0)
                {
                    WriteNewFile(
                        Path.Combine(stagingRoot, StringTable.hE()),
                        new UTF8Encoding(false).GetBytes(
                            CreateSerializer(64 * 1024 * 1024).Serialize(runtimeEvidence)));
                }
                importedCopies = copies.Count;
                if (importedCopies > 0)
                {
                    // Written only when at least one record was imported. It holds version 2 and
                    // the de-duplicated records in import order.
                    Dictionary<string, object> copiesDocument =
                        new Dictionary<string, object>
                        {
                            { StringTable.ig(), 2 },
                            { StringTable.iH(), StringTable.ih() },
                            { StringTable.iI(), copies.ToArray() }
                        };
                    WriteNewFile(
                        Path.Combine(stagingRoot, StringTable.hd()),
                        new UTF8Encoding(false).GetBytes(
                            CreateSerializer(64 * 1024 * 1024).Serialize(copiesDocument)));
                }
                // Always written, even with no legacy data. Activate treats a staging directory as
                // complete only when this file exists, and MigrateWitnessAuthorities reads its
                // flags. The chain root is upper-cased before hashing, so its letter case does not
                // change the hash. The byte total is stored as invariant-culture text.
                Dictionary<string, object> capability =
                    new Dictionary<string, object>
                    {
                        { StringTable.CF(), StringTable.CachedString486() },
                        { StringTable.Ch(), StringTable.CachedString484() },
                        { StringTable.CM(), networkRoot },
                        { StringTable.Rg(), hasChainData },
                        { StringTable.RG(), hasSessionData },
                        {
                            StringTable.Ru(),
                            hasChainData
                                ? HashText(legacyChainRoot.ToUpperInvariant())
                                : StringTable.m()
                        },
                        {
                            StringTable.RV(),
                            hasSessionData
                                ? HashText(StringTable.Rv().ToUpperInvariant())
                                : StringTable.m()
                        },
                        { StringTable.RW(), chainCopiesDigest },
                        { StringTable.Rw(), sessionCopiesDigest },
                        { StringTable.RX(), importedCopies },
                        { StringTable.Rx(), quarantinedCopies },
                        { StringTable.CachedString487(), quarantinedCopies > 0 },
                        { StringTable.RY(), fileCount },
                        { StringTable.Ry(), byteCount.ToString(CultureInfo.InvariantCulture) },
                        { StringTable.RJ(), true },
                        { StringTable.Rj(), false },
                        { StringTable.RK(), true },
                        { StringTable.RZ(), DateTime.UtcNow.ToString(StringTable.ai(), CultureInfo.InvariantCulture) }
                    };
                WriteNewFile(
                    Path.Combine(stagingRoot, StringTable.CachedString485()),
                    Encoding.UTF8.GetBytes(
                        CreateSerializer(64 * 1024 * 1024).Serialize(capability)));
                return hasChainData || hasSessionData;
            }
            finally
            {
                if (migrationLock != null)
                {
                    migrationLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Unlike HasLegacyData, this tests for the capability file instead of hE(). A missing root
        /// simply makes every test false.
        /// </summary>
        private static bool HasRuntimeData(string root)
        {
            return File.Exists(Path.Combine(root, StringTable.hd())) ||
                   File.Exists(Path.Combine(root, StringTable.CachedString485())) ||
                   Directory.Exists(Path.Combine(root, StringTable.bB())) ||
                   Directory.Exists(Path.Combine(root, StringTable.Le())) ||
                   Directory.Exists(Path.Combine(root, StringTable.Cd()));
        }

        /// <summary>
        /// Discards any earlier staging directory, after confirming neither it nor its ancestors
        /// are reparse points, and then rebuilds it. Authority migration needs the capability file
        /// that MigrateLegacyData writes, so the order matters. The marker is written last, so an
        /// interrupted rebuild leaves no marker and Activate rebuilds on the next call.
        /// </summary>
        private void RebuildRoot(
            string stagingRoot,
            string finalRoot)
        {
            if (Directory.Exists(stagingRoot))
            {
                EnsureNoReparsePoints(stagingRoot);
                Directory.Delete(stagingRoot, true);
            }
            Directory.CreateDirectory(stagingRoot);
            EnsureNoReparsePoints(stagingRoot);
            this.MigrateLegacyData(stagingRoot, finalRoot);
            this.MigrateWitnessAuthorities(stagingRoot, finalRoot);
            this.WriteIdentityMarker(stagingRoot);
            this.VerifyIdentityMarker(stagingRoot);
        }

        /// <summary>
        /// A root with a valid marker plus a capability file or runtime data is treated as active:
        /// only its authorities are migrated, in place, with staging and final both set to root.
        /// Otherwise a staging directory beside root is reused if it is complete, or rebuilt if
        /// not. Any existing root must hold no runtime data and is then deleted if empty or moved
        /// to previousRoot. Finally staging is moved into root and checked again.
        /// </summary>
        internal void Activate(string root)
        {
            this.VerifyIdentityMarker(root);
            string markerPath = Path.Combine(root, StringTable.qt());
            string capabilityPath = Path.Combine(root, StringTable.CachedString485());
            if (File.Exists(markerPath) &&
                (File.Exists(capabilityPath) || HasRuntimeData(root)))
            {
                this.MigrateWitnessAuthorities(root, root);
                return;
            }
            string parent = NormalizePath(Path.GetDirectoryName(root));
            // The suffix is the first 16 hex characters of a hash over the upper-cased root and
            // identityDigest. The same root and network always give the same staging and previous
            // names, which lets an earlier complete staging directory be found and reused.
            string suffix = HashText(StringTable.Rz() + root.ToUpperInvariant() + StringTable.Z() + identityDigest)
                .Substring(0, 16);
            string stagingRoot = Path.Combine(parent, StringTable.rA() + suffix);
            string previousRoot = Path.Combine(parent, StringTable.ra() + suffix);
            // Both sibling paths must sit under parent and outside root, because root is about to
            // be moved or deleted and then replaced.
            Require(
                IsWithin(stagingRoot, parent) && IsWithin(previousRoot, parent) && !IsWithin(stagingRoot, root) && !IsWithin(previousRoot, root),
                StringTable.Rd());
            // Staging counts as complete only with both the marker and the capability file.
            // Otherwise RebuildRoot starts it over.
            if (!Directory.Exists(stagingRoot) ||
                !File.Exists(Path.Combine(stagingRoot, StringTable.qt())) ||
                !File.Exists(Path.Combine(stagingRoot, StringTable.CachedString485())))
            {
                this.RebuildRoot(stagingRoot, root);
            }
            else
            {
                this.VerifyIdentityMarker(stagingRoot);
            }
            if (Directory.Exists(root))
            {
                Require(
                    !HasRuntimeData(root),
                    StringTable.rB());
                // The earlier marker check means a non-empty root reaching this point holds a
                // valid marker. It is moved aside, and an existing previousRoot blocks that move
                // rather than being overwritten.
                if (Directory.GetFileSystemEntries(root).Length == 0)
                {
                    Directory.Delete(root, false);
                }
                else
                {
                    Require(
                        !Directory.Exists(previousRoot),
                        StringTable.rb());
                    Directory.Move(root, previousRoot);
                }
            }
            // After the move, the marker is checked again and the capability file must be present
            // in the new root.
            Directory.Move(stagingRoot, root);
            this.VerifyIdentityMarker(root);
            Require(
                File.Exists(Path.Combine(root, StringTable.CachedString485())),
                StringTable.rC());
        }

    }
}
