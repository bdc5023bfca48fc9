/*
 * Turns command-line arguments into launch settings, then adjusts them from the installed network
 * profile. Parse reads flags and value options, rejects unknown or conflicting ones and normalizes
 * the data root. ApplyManifest then reads public/config/network-profile.json under a base root and
 * picks one of three cases: a mainnet identity, a testnet store, or neither. Release runs last and
 * activates the mainnet identity against the final DataRoot, so ApplyManifest must come before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace App.Configuration
{
    internal sealed class LaunchOptions
    {
        public static LaunchOptions Parse(string[] args)
        {
            // Value options consume the next argument and name-plus-alias options match
            // case-insensitively, but the four flags match exactly. Language accepts en, asi, pt
            // or pt-br in any case: "pt" and "pt-br" become "pt-BR", the others "en", e.g. "--lang
            // PT" gives "pt-BR". At most one of smoke, bridge test and verify release may be set.
            // The closing GetFullPath also normalizes the default root.
            var options = new LaunchOptions(); for (int i = 0; i < args.Length; i++) { string arg = args[i]; if (arg == "--verify-release") options.VerifyRelease = true; else if (arg == "--smoke") options.Smoke = true; else if (arg == "--bridge-test") options.BridgeTest = true; else if (arg == "--skip-update-handoff") options.SkipUpdateHandoff = true; else if (Same(arg, "--data-root", "--root") || Same(arg, "--lang", "--language")) { if (++i >= args.Length) throw new ArgumentException(arg + " requires a value"); if (Same(arg, "--data-root", "--root")) { options.DataRoot = Path.GetFullPath(args[i]); options.DataRootSpecified = true; } else { string value = args[i].ToLowerInvariant(); if (value != "asi" && value != "en" && value != "pt" && value != "pt-br") throw new ArgumentException("Unsupported terminal language"); options.Language = value == "pt" || value == "pt-br" ? "pt-BR" : "en"; } } else throw new ArgumentException("Unknown argument: " + arg); } if ((options.Smoke ? 1 : 0) + (options.BridgeTest ? 1 : 0) + (options.VerifyRelease ? 1 : 0) > 1) throw new ArgumentException("Diagnostic modes are mutually exclusive"); options.DataRoot = Path.GetFullPath(options.DataRoot); return options;
        }

        public string Language;
        public bool DataRootSpecified;
        public bool Testnet;
        public bool Mainnet;
        /// <summary>
        /// Set only by the mainnet branch of ApplyManifest; Release does nothing while it is null.
        /// </summary>
        private NodeIdentity mainnetIdentity;

        // Testnet and mainnet are release profiles selected from installed
        // public metadata. Testnet keeps its self-contained data store.
        public void ApplyManifest(string baseRoot)
        {
            string profilePath = Path.Combine(baseRoot, "public", "config", "network-profile.json");
            // Caps the profile JSON at 16 KiB; the serializer rejects anything longer.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
            var profile = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(profilePath, Encoding.UTF8));
            // The mainnet case is chosen when "network" equals the string-table value; storage
            // placement is then left to NodeIdentity, which is told whether the root was given
            // explicitly.
            if (profile != null && profile.TryGetValue("network", out var rawValue) && (rawValue as string) == Resources.StringTable.CachedString483())
            {
                mainnetIdentity = NodeIdentity.Load(profile, baseRoot);
                DataRoot = mainnetIdentity.ResolveStorageRoot(DataRoot, DataRootSpecified);
                Mainnet = true;
                return;
            }
            // A missing key or any other network value returns here with Testnet and Mainnet both
            // false and DataRoot unchanged.
            if (profile == null || !profile.TryGetValue("network", out rawValue) || ((rawValue as string) != "testnet" && (rawValue as string) != "was-testnet-public"))
            {
                return;
            }
            Testnet = true;
            // Convert.ToString accepts a JSON number or a numeric string, so 42 and "42" both give
            // 42; zero, negatives and non-numbers are rejected.
            if (!profile.TryGetValue("network_id", out rawValue) || !ulong.TryParse(Convert.ToString(rawValue, CultureInfo.InvariantCulture), out ulong networkId) || networkId == 0)
            {
                throw new InvalidDataException("Installed testnet profile has an invalid network id");
            }
            string profileWitness = profile.TryGetValue("witness_sha256", out rawValue) ? rawValue as string : null;
            if (profileWitness == null || !Regex.IsMatch(profileWitness, Resources.StringTable.CachedString528())) throw new InvalidDataException("Installed testnet profile has an invalid witness identity");
            // The default mainnet root, trimmed so the equality and prefix checks below compare
            // like with like.
            string protectedRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WAS Autonomo")).TrimEnd(Path.DirectorySeparatorChar);
            // The default testnet folder is named from the network id and 16 lowercased characters
            // of the witness from index 2, e.g. "7-" followed by those characters; it relies on
            // the pattern check above having admitted a long enough string.
            if (!DataRootSpecified) DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WAS-Autonomo-Testnet", networkId.ToString(CultureInfo.InvariantCulture) + "-" + profileWitness.Substring(2, 16).ToLowerInvariant());
            string root = Path.GetFullPath(DataRoot).TrimEnd(Path.DirectorySeparatorChar);
            // Appending the separator keeps a sibling that only shares the prefix, such as a
            // folder with a "2" appended to the name, from being treated as inside the protected
            // root.
            if (root.Equals(protectedRoot, StringComparison.OrdinalIgnoreCase) || root.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The disposable testnet store cannot contain the protected mainnet root");
            // Every existing component is checked, which also covers
            // junctions and other reparse points.
            for (DirectoryInfo item = new DirectoryInfo(root); item != null; item = item.Parent) if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Disposable testnet storage cannot contain reparse points");
            // Keeps the normalized, trimmed form that the checks above approved.
            DataRoot = root;
        }

        /// <summary>
        /// Activates the mainnet identity against DataRoot; in testnet or plain runs this does
        /// nothing.
        /// </summary>
        public void Release()
        {
            if (mainnetIdentity != null)
            {
                mainnetIdentity.Activate(DataRoot);
            }
        }

        private static bool Same(string arg, string name, string alias) { return string.Equals(arg, name, StringComparison.OrdinalIgnoreCase) || string.Equals(arg, alias, StringComparison.OrdinalIgnoreCase); }
        public string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WAS Autonomo");
        public bool VerifyRelease;
        public bool Smoke;
        public bool BridgeTest;
        public bool SkipUpdateHandoff;
    }
}
