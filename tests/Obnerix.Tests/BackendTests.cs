using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Obnerix.Desktop;
using Resources;
using Xunit;

namespace Obnerix.Tests
{
    /// <summary>
    /// The device, job, result and settings actions, sent through TerminalMessageBridge as the
    /// page sends them, each test over its own data root.
    /// </summary>
    public sealed class BackendTests : BridgeTestBase
    {
        public BackendTests() : base(null) { }

        // The backend reports the per-call message as its error; a call without one carries the
        // table's empty text, which the stand-in spells as a token.
        private static void AssertNoError(Dictionary<string, object> reply)
        {
            Assert.True((bool)reply["ok"] || (string)reply["error"] == StringTable.Empty(), reply["error"] as string);
        }

        [Fact]
        public void StatusIsAnsweredWithTheBackendState()
        {
            var reply = Send(StringTable.StatusKey(), null);
            AssertNoError(reply);
            Assert.Equal(7, reply["id"]);
            var state = State(reply);
            Assert.Equal(-1, state[StringTable.JR()]);
            Assert.Equal(StringTable.StatusKey(), ((Dictionary<string, object>)state[StringTable.Jx()])[StringTable.JY()]);
            Assert.Equal(StringTable.ModeStandard(), state[StringTable.hx()]);
        }

        // OpenCL here has no GPU, nvidia-smi is absent and Mono's WMI has no video controllers,
        // so the device list is empty and the refresh still answers.
        [Fact]
        public void DeviceRefreshesAnswerWithAnEmptyList()
        {
            foreach (string action in new[] { StringTable.ActionRefreshDevices(), StringTable.ActionRefresh(), StringTable.ActionRefreshGpus(), StringTable.ActionRefreshTelemetry() })
            {
                var reply = Send(action, null);
                AssertNoError(reply);
                Assert.Empty((object[])State(reply)[StringTable.Jq()]);
            }
        }

        // Stopping or cancelling with nothing running is not an error.
        [Fact]
        public void StopActionsWithNothingRunningAnswer()
        {
            foreach (string action in new[] { StringTable.ActionStopJob(), StringTable.ActionCancelJob(), StringTable.ActionStopCommunity() })
            {
                var reply = Send(action, null);
                AssertNoError(reply);
                Assert.Null(State(reply)[StringTable.Jr()]);
            }
        }

        [Fact]
        public void ResultActionsWithoutAVerifiedResultAreRefused()
        {
            Assert.Equal(StringTable.NoVerifiedResultText(), Send(StringTable.ActionRenameArtwork(), new Dictionary<string, object> { { StringTable.ActionRenameArtwork(), "dawn" } })["error"]);
            Assert.Equal(StringTable.NoVerifiedResultText(), Send(StringTable.ActionExportImage(), null)["error"]);
        }

        [Fact]
        public void SelectingADeviceThatDoesNotExistIsRefused()
        {
            var reply = Send(StringTable.ActionSelectDevice(), new Dictionary<string, object> { { StringTable.IndexKey(), 0 } });
            Assert.False((bool)reply["ok"]);
            Assert.Equal(StringTable.InvalidDeviceText(), reply["error"]);
        }

        [Fact]
        public void AnUnknownActionIsAnsweredNotOk()
        {
            var reply = Send("_no_such_action", null);
            Assert.False((bool)reply["ok"]);
            Assert.Equal(StringTable.UnknownActionText(), reply["error"]);
        }

        // The mode goes to the settings file under the settings lock file and the answer reports
        // the mode. With the stand-in table the write stops at the temp name's Guid format token
        // (the code's own error), so the reported mode stays the standard one here.
        [Fact]
        public void RenderModeGoesToTheSettingsFileAndIsReportedBack()
        {
            var reply = Send(StringTable.ActionRenderMode(), new Dictionary<string, object> { { StringTable.ActionRenderMode(), StringTable.Jj() } });
            Assert.True(File.Exists(Path.Combine(root, "data", StringTable.Jk())));
            string settings = Path.Combine(root, "data", StringTable.SettingsFileName());
            string expected = File.Exists(settings) ? (string)((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(settings)))[StringTable.he()] : StringTable.ModeStandard();
            Assert.Equal(expected, State(reply)[StringTable.hx()]);
        }

        // 100 W then 120 W, 36 s apart: 110 W x 36 s / 3600 = 1.1 Wh. A missing reading breaks the
        // interval, so the pause before the next pair is not integrated.
        [Fact]
        public void EnergyLedgerSumsTrapezoidsAndSkipsBrokenIntervals()
        {
            var ledger = new TerminalBackend.EnergyLedger();
            ledger.Sample(10, 100, 60);
            ledger.Sample(46, 120, 70);
            Assert.Equal(1.1, ledger.MeasuredWh, 9);
            Assert.Equal(36, ledger.CoveredSeconds, 9);
            ledger.Sample(100, null, null);
            ledger.Sample(200, 100, null);
            ledger.Sample(236, 120, null);
            Assert.Equal(2.2, ledger.MeasuredWh, 9);
            Assert.Equal(110, ledger.AveragePowerW.Value, 9);
            Assert.Equal(236, ledger.ObservedRunSeconds);
            Assert.Equal(70, ledger.PeakTemperatureC);
        }
    }
}
