using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Obnerix.Desktop;
using Resources;
using Xunit;

namespace Obnerix.Tests
{
    public class ChainWalletTests
    {
        private static string TempDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), "obnerix-chain-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        // A feature is on only for a real boolean true in the profile's manifest, and the client
        // may write only when the profile says read-only is false; no profile leaves all off.
        [Fact]
        public void ProfileFlagsTurnFeaturesOnAndAMissingProfileLeavesThemOff()
        {
            string directory = TempDirectory();
            string profile = Path.Combine(directory, "profile.json");
            File.WriteAllText(profile, new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { StringTable.CachedString555(), false }, { StringTable.CachedString474(), StringTable.CachedString483() }, { StringTable.Ch(), 73407 },
                { StringTable.CachedString649(), new Dictionary<string, object> { { StringTable.py(), true }, { StringTable.Jw(), false }, { StringTable.pZ(), "true" } } } }));
            var monitor = new ChainRpcMonitor(profile);
            Assert.True(monitor.LocalGpuComputeEnabled && monitor.IsMainnet && !monitor.ClientReadOnly);
            Assert.False(monitor.CommunityComputeEnabled || monitor.WalletIntegrationEnabled);
            Assert.Equal("73407", monitor.ExpectedChainId);
            var missing = new ChainRpcMonitor(Path.Combine(directory, "absent.json"));
            Assert.False(missing.LocalGpuComputeEnabled || missing.CommunityComputeEnabled || missing.WalletIntegrationEnabled || missing.IsMainnet);
            Assert.True(missing.ClientReadOnly);
            Directory.Delete(directory, true);
        }

        // The record is stored encrypted, reads back whole, and a file changed on disk is refused.
        [Fact]
        public void WalletRecordRoundTripsEncryptedAndATamperedFileIsRefused()
        {
            string directory = TempDirectory();
            string key = Path.Combine(directory, "record");
            var store = new WalletCrypto();
            store.Save(key, new Dictionary<string, object> { { "address", "0xabc" }, { "nonce", 7 } });
            Assert.True(store.Exists(key));
            Assert.DoesNotContain("0xabc", File.ReadAllText(key));
            var loaded = store.Load(key);
            Assert.Equal("0xabc", loaded["address"]);
            Assert.Equal(7, loaded["nonce"]);
            byte[] bytes = File.ReadAllBytes(key);
            bytes[bytes.Length - 5] ^= 0x20;
            File.WriteAllBytes(key, bytes);
            Assert.Equal(StringTable.Nx(), Assert.Throws<InvalidDataException>(() => store.Load(key)).Message);
            Directory.Delete(directory, true);
        }
    }
}
