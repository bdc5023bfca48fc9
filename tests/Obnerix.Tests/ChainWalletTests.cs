using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Obnerix.Desktop;
using Resources;
using Xunit;

namespace Obnerix.Tests
{
    /// <summary>
    /// The chain, protocol, wallet, community and node actions, sent through TerminalMessageBridge
    /// as the page sends them. No network profile is installed beside the kernel, so every
    /// feature is off, and no node endpoint is configured in the data root.
    /// </summary>
    public sealed class ChainWalletTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "obnerix-chain-" + Guid.NewGuid().ToString("N"));
        private readonly TerminalMessageBridge bridge;

        public ChainWalletTests()
        {
            Directory.CreateDirectory(root);
            bridge = new TerminalMessageBridge(Path.Combine(root, "data"), Path.Combine(root, "release", "kernel", "kernel.cl"), "en");
        }

        public void Dispose()
        {
            bridge.Dispose();
            Directory.Delete(root, true);
        }

        private Dictionary<string, object> Send(string action, Dictionary<string, object> args)
        {
            var request = new Dictionary<string, object> { { "action", action }, { "args", args ?? new Dictionary<string, object>() } };
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(bridge.DispatchJson(new JavaScriptSerializer().Serialize(request)));
        }

        private static Dictionary<string, object> Part(Dictionary<string, object> reply, string key) { return (Dictionary<string, object>)((Dictionary<string, object>)reply["state"])[key]; }

        // The level and message an action set for the answer. The stand-in spells the table's empty
        // per-call message as a token, which BuildStatus then shows in their place, so they are
        // read where the action left them.
        private string Fallback(string field)
        {
            object backend = typeof(TerminalMessageBridge).GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
            return (string)typeof(TerminalBackend).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(backend);
        }

        [Fact]
        public void GatedActionsWithTheirFeatureOffAnswerTheFeatureOffMessage()
        {
            var wallet = Send(StringTable.ActionWalletSync(), null);
            Assert.False((bool)wallet["ok"]);
            Assert.Equal(StringTable.WalletFeature(), wallet["error"]);
            var community = Send(StringTable.ActionStartCommunity(), null);
            Assert.False((bool)community["ok"]);
            Assert.Equal(StringTable.CommunityFeature(), community["error"]);
        }

        // Without a profile there is no node URL: nothing is asked and the chain part stays unchecked.
        [Fact]
        public void ChainRefreshWithoutAConfigAnswers()
        {
            var reply = Send(StringTable.ActionRefreshChain(), null);
            Assert.Equal(StringTable.Empty(), reply["error"]);
            Assert.Equal(StringTable.ChainRefreshedText(), Fallback("fallbackError"));
            var chain = Part(reply, StringTable.CE());
            Assert.Equal(StringTable.m(), chain[StringTable.bK()]);
            Assert.Null(chain[StringTable.Mr()]);
        }

        [Fact]
        public void NodeRequestWithoutANodeAnswersUnavailable()
        {
            var reply = Send(StringTable.ActionNodeStart(), null);
            Assert.Equal(StringTable.Empty(), reply["error"]);
            Assert.Equal(StringTable.StatusUnavailable(), Fallback("fallbackStatus"));
            Assert.Equal(StringTable.NodeUnavailableText(), Fallback("fallbackError"));
            Assert.Equal(StringTable.StatusUnavailable(), Part(reply, StringTable.Jz())[StringTable.bK()]);
        }

        // The backend's answer to describeTransaction holds no public ledger facts, so the
        // projection is refused whether or not the answer carried an error.
        [Fact]
        public void SendPublicWithoutLedgerFactsIsRefused()
        {
            var args = new Dictionary<string, object> { { "ledgerAccount", "acct" }, { "expectedAddress", "0x" + new string('1', 40) } };
            var reply = Send("sendPublic", args);
            Assert.False((bool)reply["ok"]);
            Assert.Throws<InvalidDataException>(() => PublicWalletPresentation.Resolve("sendPublic", args, (Dictionary<string, object>)reply["state"]));
        }

        // The language is kept as the render mode: an accepted value reaches the settings write
        // (its lock file), which with the stand-in stops at the temp name's Guid format token.
        [Fact]
        public void LanguageRequestIsAccepted()
        {
            var reply = Send("language", new Dictionary<string, object> { { "language", StringTable.Ji() } });
            Assert.NotEqual(StringTable.UnknownActionText(), reply["error"]);
            Assert.True(File.Exists(Path.Combine(root, "data", StringTable.Jk())));
        }

        // A feature is on only for a real boolean true in the profile's manifest, and the client
        // may write only when the profile says read-only is false; no profile leaves all off.
        [Fact]
        public void ProfileFlagsTurnFeaturesOnAndAMissingProfileLeavesThemOff()
        {
            string profile = Path.Combine(root, "profile.json");
            File.WriteAllText(profile, new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { StringTable.CachedString555(), false }, { StringTable.CachedString474(), StringTable.CachedString483() }, { StringTable.Ch(), 73407 },
                { StringTable.CachedString649(), new Dictionary<string, object> { { StringTable.py(), true }, { StringTable.Jw(), false }, { StringTable.pZ(), "true" } } } }));
            var monitor = new ChainRpcMonitor(profile);
            Assert.True(monitor.LocalGpuComputeEnabled && monitor.IsMainnet && !monitor.ClientReadOnly);
            Assert.False(monitor.CommunityComputeEnabled || monitor.WalletIntegrationEnabled);
            Assert.Equal("73407", monitor.ExpectedChainId);
            var missing = new ChainRpcMonitor(Path.Combine(root, "absent.json"));
            Assert.False(missing.LocalGpuComputeEnabled || missing.CommunityComputeEnabled || missing.WalletIntegrationEnabled || missing.IsMainnet);
            Assert.True(missing.ClientReadOnly);
        }

        // The record is stored encrypted, reads back whole, and a file changed on disk is refused.
        [Fact]
        public void WalletRecordRoundTripsEncryptedAndATamperedFileIsRefused()
        {
            string key = Path.Combine(root, "record");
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
        }
    }
}
