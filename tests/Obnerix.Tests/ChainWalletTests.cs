using System.Collections.Generic;
using System.IO;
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
    public sealed class ChainWalletTests : BridgeTestBase
    {
        public ChainWalletTests() : base("en") { }

        private static Dictionary<string, object> Part(Dictionary<string, object> reply, string key) { return (Dictionary<string, object>)State(reply)[key]; }

        [Fact]
        public void GatedActionsWithTheirFeatureOffAnswerTheFeatureOffMessage()
        {
            var wallet = Send(StringTable.ActionWalletSync(), null);
            Assert.False((bool)wallet["ok"]);
            Assert.Equal(StringTable.WalletFeature(), wallet["error"]);
            var community = Send(StringTable.ActionStartCommunity(), null);
            Assert.False((bool)community["ok"]);
            Assert.Equal(StringTable.CommunityFeature(), community["error"]);
            foreach (string action in new[] { StringTable.ActionStartJob(), StringTable.ActionStartLongCompute(), StringTable.ActionCalibrate() })
                Assert.Equal(StringTable.LocalGpuFeature(), Send(action, null)["error"]);
            foreach (string action in new[] { StringTable.ActionWalletTransfer(), StringTable.ActionWalletRefresh(), StringTable.ActionWalletClaim(), StringTable.ActionWalletProof() })
                Assert.Equal(StringTable.WalletFeature(), Send(action, null)["error"]);
        }

        // The wallet actions that the feature gate lets through still need a ready wallet.
        [Fact]
        public void WalletActionsWithoutAReadyWalletAreRefused()
        {
            Assert.Equal(StringTable.CachedString686(), Send(StringTable.ActionWalletExit(), null)["error"]);
        }

        // Without a profile there is no node URL: nothing is asked and the chain part stays unchecked.
        [Fact]
        public void ChainRefreshWithoutAConfigAnswers()
        {
            var reply = Send(StringTable.ActionRefreshChain(), null);
            Assert.Equal(StringTable.Empty(), reply["error"]);
            var chain = Part(reply, StringTable.CE());
            Assert.Equal(StringTable.m(), chain[StringTable.bK()]);
            Assert.Null(chain[StringTable.Mr()]);
        }

        // Without a profile the protocol monitor asks nothing and the wallet is not ready, so the
        // refreshes answer with the local state.
        [Fact]
        public void WalletAndProtocolRefreshesWithoutAConfigAnswer()
        {
            foreach (string action in new[] { StringTable.ActionRefreshWallet(), StringTable.ActionProtocolRefresh(), StringTable.ActionProtocolStatus() })
                Assert.Equal(StringTable.Empty(), Send(action, null)["error"]);
        }

        [Fact]
        public void NodeRequestWithoutANodeAnswersUnavailable()
        {
            var reply = Send(StringTable.ActionNodeStart(), null);
            Assert.Equal(StringTable.Empty(), reply["error"]);
            // Unavailable, and the request was never handed to the node.
            var node = Part(reply, StringTable.Jz());
            Assert.Equal(StringTable.StatusUnavailable(), node[StringTable.bK()]);
            Assert.Equal(StringTable.m(), node[StringTable.CachedString430()]);
        }

        // The backend's answer to describeTransaction holds no public ledger facts, so the
        // projection is refused whether or not the answer carried an error.
        [Fact]
        public void SendPublicWithoutLedgerFactsIsRefused()
        {
            var args = new Dictionary<string, object> { { "ledgerAccount", "acct" }, { "expectedAddress", "0x" + new string('1', 40) } };
            var reply = Send("sendPublic", args);
            Assert.False((bool)reply["ok"]);
            Assert.NotEqual(StringTable.UnknownActionText(), reply["error"]);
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

        // A profile installed beside the kernel turns on a feature whose manifest flag is a real
        // boolean true; a string does not count.
        [Fact]
        public void AnInstalledProfileTurnsItsFeaturesOn()
        {
            string config = Path.Combine(root, "release", StringTable.ConfigDirectoryName());
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, StringTable.CachedString481()), new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { StringTable.CachedString649(), new Dictionary<string, object> { { StringTable.Jw(), true }, { StringTable.pZ(), "true" } } } }));
            using (var profiled = NewBridge(null))
            {
                Assert.NotEqual(StringTable.CommunityFeature(), Send(StringTable.ActionStartCommunity(), null, profiled)["error"]);
                Assert.Equal(StringTable.WalletFeature(), Send(StringTable.ActionWalletSync(), null, profiled)["error"]);
            }
        }
    }
}
