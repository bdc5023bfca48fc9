/*
 * Exercises LaunchOptions.Parse on good and bad command lines, LaunchOptions.ApplyManifest against
 * network profiles written under a per-test temp root, and FileOpener.OpenWithRetry against a lock
 * that is already held. Profile tests must call WriteProfile before ApplyManifest, since it
 * creates the public/config/network-profile.json that the manifest read looks for below the root
 * it returns. Dispose removes the whole temp root afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Configuration;
using Xunit;

namespace Obnerix.Tests
{
    /// <summary>
    /// The command line, the installed network profile (data root, testnet, mainnet identity) and the lock-file opener.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets its own Guid-named root
        /// and never sees another test's files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "obnerix-config-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Some tests never create the root, and Directory.Delete would throw
            // DirectoryNotFoundException without this check.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Returns the base root, not the config folder, because ApplyManifest is handed the base
        /// and finds public/config below it.
        /// </summary>
        private string WriteProfile(string json)
        {
            string directory = Path.Combine(root, "public", "config");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "network-profile.json"), json);
            return root;
        }

        [Fact]
        public void ParseReadsAGoodCommandLine()
        {
            // The upper-case "PT" is expected back as "pt-BR", and the relative-or-not root is
            // expected back as a full path.
            var options = LaunchOptions.Parse(new[] { "--smoke", "--skip-update-handoff", "--root", root, "--lang", "PT" });
            Assert.True(options.Smoke);
            Assert.True(options.SkipUpdateHandoff);
            Assert.True(options.DataRootSpecified);
            Assert.Equal(Path.GetFullPath(root), options.DataRoot);
            Assert.Equal("pt-BR", options.Language);
            // An unlisted value for --language is expected to fall back to "en", while "--lang de"
            // is refused further down.
            Assert.Equal("en", LaunchOptions.Parse(new[] { "--language", "asi" }).Language);
        }

        [Fact]
        public void ParseRefusesBadCommandLines()
        {
            // Each refusal is matched by a fragment of its message: an unknown flag, a flag
            // missing its value, an unsupported language, and two modes given together.
            Assert.Contains("Unknown argument", Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(new[] { "--fast" })).Message);
            Assert.Contains("requires a value", Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(new[] { "--data-root" })).Message);
            Assert.Contains("Unsupported", Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(new[] { "--lang", "de" })).Message);
            Assert.Contains("mutually exclusive", Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(new[] { "--smoke", "--verify-release" })).Message);
        }

        [Fact]
        public void AnotherNetworkKeepsTheDefaults()
        {
            // The default root is read before the manifest is applied, so the later comparison
            // shows that a devnet profile leaves it unchanged.
            var options = LaunchOptions.Parse(new string[0]);
            string defaultRoot = options.DataRoot;
            options.ApplyManifest(WriteProfile("{\"network\":\"devnet\",\"network_id\":0}"));
            Assert.False(options.Testnet);
            Assert.False(options.Mainnet);
            Assert.Equal(defaultRoot, options.DataRoot);
        }

        [Fact]
        public void TestnetProfileWithABadNetworkIdIsRefused()
        {
            var options = LaunchOptions.Parse(new[] { "--root", Path.Combine(root, "data") });
            // The network_id is the JSON string "0", not a number, and that form is refused.
            string baseRoot = WriteProfile("{\"network\":\"testnet\",\"network_id\":\"0\"}");
            Assert.Contains("invalid network id", Assert.Throws<InvalidDataException>(() => options.ApplyManifest(baseRoot)).Message);
        }

        [Fact]
        public void MainnetProfileGoesToTheIdentityCheck()
        {
            var options = LaunchOptions.Parse(new[] { "--root", Path.Combine(root, "data") });
            string baseRoot = WriteProfile("{\"network\":\"" + Resources.StringTable.CachedString483() + "\"}");
            // NodeIdentity.Load refuses a profile without the mainnet schema and network facts.
            Assert.Equal(Resources.StringTable.qe(), Assert.Throws<InvalidDataException>(() => options.ApplyManifest(baseRoot)).Message);
            // After the failed identity check, Mainnet must still be false.
            Assert.False(options.Mainnet);
        }

        [Fact]
        public void FileOpenerGivesUpOnAHeldLock()
        {
            // The first call takes the lock with no retry budget and holds it for the whole block.
            using (var held = FileOpener.OpenWithRetry(root, "lock", 0, CancellationToken.None, "busy"))
            {
                // While the lock is held, a caller with a retry budget of 120 must give up with an
                // IOException that carries the supplied message.
                var error = Assert.Throws<IOException>(() => FileOpener.OpenWithRetry(root, "lock", 120, CancellationToken.None, "busy"));
                Assert.Equal("busy", error.Message);
            }
            // Once the first handle is disposed, the same lock opens again at once.
            using (FileOpener.OpenWithRetry(root, "lock", 0, CancellationToken.None, "busy")) { }
        }
    }
}
