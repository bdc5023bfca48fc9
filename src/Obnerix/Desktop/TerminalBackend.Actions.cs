/*
 * Runs the backend's request dispatch, its GPU job lifecycle and its wallet receipt checks, with
 * all shared state guarded by one lock. Requests come in through HandleJson or Handle.
 * RequireFeature checks them against the chain monitor's feature flags, and they are then routed
 * by their lowercased action name; failures become an error status in the returned BuildStatus
 * result. StartJob launches a GPU job that PollJob advances on later requests: PollJob samples
 * power, integrates energy and restarts the job when its result is a duplicate. A timer created in
 * the constructor refreshes telemetry and wallet state under the same lock. A community
 * proof-of-work run executes on a background task and takes that lock around the state it shares
 * with the request handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Web.Script.Serialization;
using App.Configuration;
using Resources;

namespace Obnerix.Desktop
{
    public sealed partial class TerminalBackend : IDisposable
    {
        /// <summary>
        /// Checks a reward receipt found in the balance document and turns it into a normalized
        /// wallet record. Any check that fails makes RequireCondition throw with the
        /// invalid-receipt message, so a caller gets either a fully checked record or an exception
        /// and never a partial record.
        /// </summary>
        private static Dictionary<string, object> BuildWalletRecord(Dictionary<string, object> balance)
        {
            // The `as` cast yields null for a missing key or a value that is not a dictionary, and
            // the first check below then rejects it.
            Dictionary<string, object> receipt = GetValue(balance, StringTable.BlockPaymentReceiptKey()) as Dictionary<string, object>;
            BigInteger gross;
            BigInteger userReward;
            // Both amounts must parse as decimal integers before anything else reads them. The &&
            // chain short-circuits, so a null receipt never reaches GetString.
            RequireCondition(
                receipt != null && TryParseDecimal(GetString(receipt, StringTable.CachedString748()), out gross) && TryParseDecimal(GetString(receipt, StringTable.UserPointsKey()), out userReward),
                StringTable.InvalidReceiptMessage());
            // Reached only after both TryParseDecimal calls accepted these strings, so the amounts
            // are read again here with the invariant culture.
            gross = BigInteger.Parse(GetString(receipt, StringTable.CachedString748()), CultureInfo.InvariantCulture);
            userReward = BigInteger.Parse(GetString(receipt, StringTable.UserPointsKey()), CultureInfo.InvariantCulture);
            // Gross is capped by a configured upper bound, and the user reward can never exceed
            // gross. A nonzero user reward is accepted only when the balance document's payer field
            // holds one specific value. A receipt that credits the user under any other payer is
            // rejected.
            RequireCondition(
                gross <= BigInteger.Parse(StringTable.CachedString519(), CultureInfo.InvariantCulture)
                && userReward <= gross
                && (userReward == 0L || GetString(balance, StringTable.CachedString549()) == StringTable.CachedString550()),
                StringTable.InvalidReceiptMessage());
            // Both fields are optional strings; a null or empty burn means the receipt declares no
            // burn amount.
            string burn = GetString(receipt, StringTable.BurnPointsKey());
            string remainder = GetString(receipt, StringTable.OperatorPointsKey());
            BigInteger burnAmount;
            // hasBurn decides two things: whether the burn is validated and which remainder label
            // is expected.
            bool hasBurn = !string.IsNullOrEmpty(burn);
            // When a burn is present it must parse and stay within the same configured bound as
            // gross; when absent, the leading !hasBurn skips both checks.
            RequireCondition(!hasBurn || (TryParseDecimal(burn, out burnAmount) && burnAmount <= BigInteger.Parse(StringTable.CachedString519(), CultureInfo.InvariantCulture)), StringTable.InvalidReceiptMessage());
            // The expected remainder label comes from comparing gross with burn. Example: gross
            // 100 and burn 100 give DurationOnlyRemainder; gross 80 and burn 100 give the
            // CachedString682 label; gross 120 and burn 100 give OpenRemainder; no burn gives
            // NoBurnRemainder.
            string expectedRemainder = hasBurn
                ? gross == BigInteger.Parse(burn, CultureInfo.InvariantCulture)
                    ? StringTable.DurationOnlyRemainder()
                    : gross < BigInteger.Parse(burn, CultureInfo.InvariantCulture)
                        ? StringTable.CachedString682()
                        : StringTable.OpenRemainder()
                : StringTable.NoBurnRemainder();
            // The receipt may omit its own operator remainder label. If it gives one, the label
            // must equal the label derived above.
            RequireCondition(string.IsNullOrEmpty(remainder) || remainder == expectedRemainder, StringTable.InvalidReceiptMessage());
            // The net cannot go negative, because userReward <= gross was required above. Example:
            // gross 100 and user reward 30 give "70".
            string netPoints = (gross - userReward).ToString(CultureInfo.InvariantCulture);
            // The net is payable only when the payer field matches the accepted value and the
            // remainder is not open; otherwise the payable amount is the zero string. Example:
            // gross 100, user 30, burn 100 with a matching payer give "70". The same amounts with
            // burn 90 give an open remainder and therefore zero.
            string payableRemainder = GetString(balance, StringTable.CachedString549()) == StringTable.CachedString550() && expectedRemainder != StringTable.OpenRemainder()
                ? netPoints
                : StringTable.ZeroAmount();
            // The reason is chosen in order. An open remainder wins first. When gross exceeds the
            // user reward, the payer field's value selects one of three reasons. Otherwise user
            // reward equals gross, and the reason is undercovered for the CachedString682 label,
            // user-paid for a positive reward, or no completed block. Example: gross 0, user 0, no
            // burn gives NoCompletedBlockReason.
            string unpaidReason = expectedRemainder == StringTable.OpenRemainder()
                ? StringTable.OpenPolicyReason()
                : gross > userReward
                    ? GetString(balance, StringTable.CachedString549()) == StringTable.CachedString550()
                        ? StringTable.OperatorPaidReason()
                        : GetString(balance, StringTable.CachedString549()) == StringTable.CachedString552()
                            ? StringTable.CachedString552()
                            : StringTable.CachedString551()
                    : expectedRemainder == StringTable.CachedString682()
                        ? StringTable.UndercoveredReason()
                        : userReward > 0L
                            ? StringTable.UserPaidReason()
                            : StringTable.NoCompletedBlockReason();
            // The net, remainder and reason fields are optional in the receipt. Any that are
            // present must match the computed strings exactly, so a receipt cannot state a
            // different split from the one its amounts imply.
            RequireCondition(
                (GetValue(receipt, StringTable.ReceiptNetPointsKey()) == null || GetString(receipt, StringTable.ReceiptNetPointsKey()) == netPoints)
                && (GetValue(receipt, StringTable.ReceiptRemainderKey()) == null || GetString(receipt, StringTable.ReceiptRemainderKey()) == payableRemainder)
                && (GetValue(receipt, StringTable.UnpaidReasonKey()) == null || GetString(receipt, StringTable.UnpaidReasonKey()) == unpaidReason),
                StringTable.InvalidReceiptMessage());
            // The amounts are stored as invariant-culture decimal strings, and burn is null when
            // absent. The status is open for an open remainder, fully paid when user reward equals
            // a positive gross, partially paid for any other positive reward,
            // DurationOnlyRemainder for a positive gross with no reward, and the CachedString682
            // label otherwise.
            return new Dictionary<string, object>
            {
                { StringTable.CachedString697(), StringTable.CachedString698() },
                { StringTable.CachedString699(), 18 },
                { StringTable.CachedString748(), gross.ToString(CultureInfo.InvariantCulture) },
                { StringTable.UserPointsKey(), userReward.ToString(CultureInfo.InvariantCulture) },
                { StringTable.NetPointsKey(), netPoints },
                { StringTable.RemainderPointsKey(), payableRemainder },
                { StringTable.UnpaidReasonKey(), unpaidReason },
                { StringTable.BurnPointsKey(), hasBurn ? burn : null },
                { StringTable.OperatorPointsKey(), expectedRemainder },
                { StringTable.CachedString468(), StringTable.PolicyIdentifier() },
                { StringTable.StatusKey(), expectedRemainder == StringTable.OpenRemainder() ? StringTable.OpenPolicyReason() : userReward == gross && userReward > 0L ? StringTable.FullyPaidOutcome() : userReward > 0L ? StringTable.PartiallyPaidOutcome() : gross > 0L ? StringTable.DurationOnlyRemainder() : StringTable.CachedString682() }
            };
        }

        /// <summary>
        /// Merges the checked receipt into a points summary and returns the same dictionary. Every
        /// failed guard returns it untouched, while an invalid receipt makes BuildWalletRecord
        /// throw to the caller.
        /// </summary>
        private Dictionary<string, object> ApplyWalletRecord(Dictionary<string, object> summary)
        {
            Dictionary<string, object> record = FindSavedRecord();
            // Applied only when all of these hold: a balance document is loaded; the connection is
            // neither error nor stale; the session key is set and matches the saved record; the
            // expected hash is set and equals the record's digest; the record's wallet address is
            // non-empty and equals the last snapshot's wallet; and the document's address field
            // equals the prefix plus the record's address, compared ignoring case.
            if (balanceDocument == null
                || connectionStatus == StringTable.StatusError()
                || connectionStatus == StringTable.StatusStale()
                || string.IsNullOrEmpty(sessionKey)
                || sessionKey != GetString(record, StringTable.SessionKeyField())
                || string.IsNullOrEmpty(expectedHash)
                || expectedHash != ComputeRecordDigest(record)
                || string.IsNullOrEmpty(GetString(record, StringTable.WalletAddressField()))
                || GetString(record, StringTable.WalletAddressField()) != GetString(lastSnapshot, StringTable.SnapshotWalletField())
                || !string.Equals(GetString(balanceDocument, StringTable.CachedString396()), StringTable.AddressPrefix() + GetString(record, StringTable.AddressField()), StringComparison.OrdinalIgnoreCase))
            {
                return summary;
            }
            // Not wrapped in a try, so an invalid-receipt exception leaves this method and reaches
            // the caller (Handle catches it for actions).
            Dictionary<string, object> receipt = BuildWalletRecord(balanceDocument);
            BigInteger available;
            // A summary whose available points do not parse as a decimal integer is returned
            // unchanged.
            if (!TryParseDecimal(GetString(summary, StringTable.AvailablePointsKey()), out available))
            {
                return summary;
            }
            // These parse back the invariant-culture strings that BuildWalletRecord wrote into its
            // record.
            BigInteger gross = BigInteger.Parse(GetString(receipt, StringTable.CachedString748()), CultureInfo.InvariantCulture);
            BigInteger userReward = BigInteger.Parse(GetString(receipt, StringTable.UserPointsKey()), CultureInfo.InvariantCulture);
            // A receipt cannot claim more than the summary reports as available. Example:
            // available 50 and gross 100 leave the summary unchanged; available 100 and gross 100
            // apply it.
            if (gross > available)
            {
                return summary;
            }
            // The keys are written into the caller's dictionary in place, so the caller's summary
            // object itself changes.
            summary[StringTable.ReceiptGrossKey()] = GetString(receipt, StringTable.CachedString748());
            summary[StringTable.CachedString731()] = GetString(receipt, StringTable.UserPointsKey());
            summary[StringTable.NetPointsKey()] = GetString(receipt, StringTable.NetPointsKey());
            // Any positive user reward marks the summary as credited; a zero reward gives the
            // CachedString732 status, even when gross is positive.
            summary[StringTable.StatusKey()] = userReward > 0L ? StringTable.CreditedStatus() : StringTable.CachedString732();
            // The summary text is paid for a positive user reward, unpaid for a positive gross
            // with no reward, and empty when both are zero.
            summary[StringTable.CachedString735()] = userReward > 0L ? StringTable.PaidSummary() : gross > 0L ? StringTable.UnpaidSummary() : StringTable.EmptySummary();
            // The payout proof is copied only for the accepted payer value; any other payer writes
            // an explicit null, so a proof from an earlier call does not survive.
            summary[StringTable.CachedString737()] = GetString(balanceDocument, StringTable.CachedString549()) == StringTable.CachedString550() ? GetValue(balanceDocument, StringTable.PayoutProofKey()) : null;
            return summary;
        }

        private void StartPolling()
        {
            // The first tick fires after 1.5 seconds and then repeats every 1.5 seconds on a
            // thread-pool thread. Keeping the reference in refreshTimer keeps the timer from being
            // collected.
            refreshTimer = new System.Threading.Timer(OnRefreshTick, null, 1500, 1500);
        }

        /// <summary>
        /// Clears the readings and sets the given status. The telemetry source survives only for
        /// devices whose ids come from the native source; all others get null.
        /// </summary>
        private static void ResetTelemetry(GpuInfo gpu, string status)
        {
            gpu.TemperatureC = null;
            gpu.UtilizationPct = null;
            gpu.PowerW = null;
            gpu.TelemetryStatus = status;
            gpu.TelemetrySource = gpu.IdSource == StringTable.NativeIdSource() ? StringTable.NativeTelemetrySource() : null;
        }

        /// <summary>
        /// Each device in the list either takes its matching sample or is reset. A device missing
        /// from this batch loses its readings; natively identified devices then show
        /// StatusUnavailable and the rest show TelemetryUnavailable.
        /// </summary>
        private void ApplyTelemetry(List<GpuSample> samples)
        {
            foreach (GpuInfo gpu in devices)
            {
                GpuSample sample = FindMatchingSample(gpu, samples);
                if (sample != null)
                {
                    ApplyTelemetry(gpu, sample);
                }
                else
                {
                    ResetTelemetry(gpu, gpu.IdSource == StringTable.NativeIdSource() ? StringTable.StatusUnavailable() : StringTable.TelemetryUnavailable());
                }
            }
        }

        /// <summary>
        /// Ages out telemetry. A device with no status at all is first reset to unavailable. A live
        /// or platform reading older than 5 seconds becomes stale. Example: age 6.2 seconds with
        /// live status becomes stale; age 4 or an unknown age leaves it as is.
        /// </summary>
        private void UpdateTelemetryStatus()
        {
            foreach (GpuInfo gpu in devices)
            {
                if (string.IsNullOrEmpty(gpu.TelemetryStatus))
                {
                    ResetTelemetry(gpu, StringTable.TelemetryUnavailable());
                }
                double? age = gpu.TelemetryAgeSeconds;
                if (age.HasValue && age.Value > 5d)
                {
                    if (gpu.TelemetryStatus == StringTable.TelemetryLive() || gpu.TelemetryStatus == StringTable.TelemetryPlatform())
                    {
                        ResetTelemetry(gpu, StringTable.TelemetryStale());
                    }
                }
            }
        }

        /// <summary>
        /// Handle resets both fields to ready and empty at the start of each request, so they
        /// describe only the most recent request.
        /// </summary>
        private void SetStatus(string level, string message)
        {
            fallbackStatus = level;
            fallbackError = message;
        }

        private string lastAction = StringTable.StatusNotRun();
        private string errorText = StringTable.Empty();
        private string lastWalletAddress = StringTable.Empty();
        private string lastSignature = StringTable.Empty();
        private string baselineSignature = StringTable.Empty();
        private string chainVersion = StringTable.Empty();
        private string chainNetwork = StringTable.Empty();
        private string chainEndpoint = StringTable.Empty();
        private DateTime lastRefreshUtc = DateTime.MinValue;
        private DateTime lastSeenUtc = DateTime.MinValue;
        private string lastErrorMessage = StringTable.Empty();
        /// <summary>
        /// Each community run's stop source is linked to this token, so cancelling it also cancels
        /// the running search.
        /// </summary>
        private readonly CancellationTokenSource shutdownSource = new CancellationTokenSource();
        private BigInteger lifetimeEarned = BigInteger.Zero;
        private EnergyLedger energyLedger = new EnergyLedger();
        private string rootMode = StringTable.Empty();
        private string statusMessage = StringTable.DefaultChainStatus();
        /// <summary>
        /// The lock taken by HandleJson, Handle, GetChainJson, the timer tick and the community run
        /// around the state they share.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// Indexed by selectedIndex; filled by RefreshDevices when a run needs it and the list is
        /// empty.
        /// </summary>
        private readonly List<GpuInfo> devices = new List<GpuInfo>();
        /// <summary>
        /// Time-ordered power readings of the current GPU job, used by PollJob's trapezoid energy
        /// sum; StartJob clears it.
        /// </summary>
        private readonly List<PowerSample> powerSamples = new List<PowerSample>();
        /// <summary>
        /// -1 means no device is selected; GetSelectedGpu returns null for any index outside the
        /// list.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// Replaced by the settings value in the constructor only when that value is one of the two
        /// known modes.
        /// </summary>
        private string backendMode = StringTable.ModeStandard();
        private string fallbackMessage = StringTable.Empty();
        private string lastMessage = StringTable.Empty();
        private DateTime lastPowerSampleUtc = DateTime.MinValue;
        private string previousStateHash = StringTable.Empty();
        private string currentAction = StringTable.Empty();
        private string fallbackStatus = StringTable.Empty();
        private string fallbackError = StringTable.Empty();
        private string jobState = StringTable.Empty();
        private string agreementState = StringTable.Empty();
        private string connectionStatus = StringTable.StatusNotRun();
        /// <summary>
        /// Compared with ComputeRecordDigest of the saved record before a receipt is applied; an
        /// empty value blocks it.
        /// </summary>
        private string expectedHash = StringTable.Empty();
        private string loadedOperationId = StringTable.Empty();
        private string walletCommand = StringTable.Empty();
        private string expectedOrigin = StringTable.Empty();
        private string sessionKey = StringTable.Empty();
        private string previousWalletAddress = StringTable.Empty();
        private DateTime walletUpdatedUtc = DateTime.MinValue;
        private string currentDeviceId = StringTable.Empty();
        private string lastStateKey = StringTable.Empty();
        private string authorizedDeviceId = StringTable.Empty();
        private string walletMemo = StringTable.Empty();
        private DateTime lastJobUtc = DateTime.MinValue;
        private string transferState = StringTable.DefaultJobTitle();
        private string transferError = StringTable.Empty();
        private string transferSender = StringTable.Empty();
        private string transferOperationId = StringTable.Empty();
        private string calibrationState = StringTable.Empty();
        private string calibrationError = StringTable.Empty();
        private EnergyLedger workloadEnergyLedger = new EnergyLedger();
        private string workloadError = StringTable.Empty();
        private DateTime lastCheckpointUtc = DateTime.MinValue;
        private readonly string cacheDirectory;
        private readonly string binaryPath;
        private readonly string configPath;
        private readonly string settingsPath;
        private readonly JavaScriptSerializer serializer;
        private Dictionary<string, object> calibrationStore;
        private Dictionary<string, object> statusSnapshot;
        private readonly ChainRpcMonitor chainMonitor;
        private readonly ProtocolRpcMonitor protocolMonitor;
        private readonly UserNodeBackend userNode;
        private readonly WalletCrypto walletCrypto;
        private bool isDisposed;
        private System.Threading.Timer refreshTimer;
        private Obnerix.ComputeV1.Job activeJob;
        private Obnerix.ComputeV1.Progress jobProgress;
        private bool isJobFinished;
        private bool cancelRequested;
        private GpuInfo activeDevice;
        private double? currentPowerW;
        private double? energyWh;
        /// <summary>
        /// Counts duplicate results of the current job; the ninth duplicate fails the job instead
        /// of retrying.
        /// </summary>
        private int attemptCount;
        /// <summary>
        /// Adds up the work items of attempts rejected as duplicates, so the work done in retries
        /// is not lost.
        /// </summary>
        private long completedWorkItems;
        /// <summary>
        /// Run time of earlier attempts. It is added to the current attempt's elapsed time so power
        /// sample times keep increasing across retries.
        /// </summary>
        private double priorAttemptSeconds;
        private Obnerix.ComputeV1.LongComputeJob computeJob;
        /// <summary>
        /// A non-null calibration task on its own makes IsBusy report true.
        /// </summary>
        private System.Threading.Tasks.Task<Obnerix.ComputeV1.WorkloadCalibration> calibrationTask;

        /// <summary>
        /// Both paths must be non-blank and are made absolute. The settings are read before the
        /// monitors are built, so backendMode is fixed before any feature starts.
        /// </summary>
        public TerminalBackend(string dataRoot, string kernelPath)
        {
            if (string.IsNullOrWhiteSpace(dataRoot))
            {
                throw new ArgumentException(StringTable.DataRootRequired());
            }
            if (string.IsNullOrWhiteSpace(kernelPath))
            {
                throw new ArgumentException(StringTable.KernelPathRequired());
            }
            cacheDirectory = Path.GetFullPath(dataRoot);
            binaryPath = Path.GetFullPath(kernelPath);
            configPath = Path.Combine(cacheDirectory, StringTable.ConfigFileName());
            settingsPath = Path.Combine(cacheDirectory, StringTable.SettingsFileName());
            // MaxJsonLength 67108864 is 64 × 1024 × 1024 characters; RecursionLimit caps nesting
            // depth at 128.
            serializer = new JavaScriptSerializer { MaxJsonLength = 67108864, RecursionLimit = 128 };
            // A null result from reading the settings gives an empty store, so later key lookups
            // have a dictionary to read.
            calibrationStore = ReadCacheFile(settingsPath, false) ?? new Dictionary<string, object>();
            string mode = GetString(calibrationStore, StringTable.BackendModeKey());
            if (mode == StringTable.ModeAlternate() || mode == StringTable.ModeStandard())
            {
                backendMode = mode;
            }
            statusSnapshot = LoadCacheDocument();
            // The config directory sits beside the kernel's parent directory, two levels up from
            // the kernel file. Example: a kernel at root/bin/kernel gives root/ joined with the
            // config directory name.
            string configDirectory = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(binaryPath)), StringTable.ConfigDirectoryName());
            chainMonitor = new ChainRpcMonitor(Path.Combine(configDirectory, StringTable.CachedString481()));
            protocolMonitor = new ProtocolRpcMonitor(Path.Combine(configDirectory, StringTable.ProtocolConfigFileName()));
            userNode = new UserNodeBackend(cacheDirectory);
            walletCrypto = new WalletCrypto(cacheDirectory);
            // Polling starts before the optional parts. Each part is then set up only when the
            // chain monitor enables its feature, so a disabled feature leaves its state at the
            // field defaults.
            StartPolling();
            if (chainMonitor.LocalGpuComputeEnabled)
            {
                Initialize();
            }
            if (chainMonitor.CommunityComputeEnabled)
            {
                LoadCommunityBaseline();
            }
            if (chainMonitor.WalletIntegrationEnabled)
            {
                InitializeWallet();
            }
        }

        /// <summary>
        /// Maps each gated action to the feature flag it needs and throws when that flag is off.
        /// Actions not in any list pass through here, and Handle rejects unknown ones later.
        /// </summary>
        private void RequireFeature(string action)
        {
            if (action == StringTable.ActionStartJob() ||
                action == StringTable.ActionStartLongCompute() ||
                action == StringTable.ActionCalibrate())
            {
                if (!chainMonitor.LocalGpuComputeEnabled)
                {
                    throw new InvalidOperationException(PickMessage(StringTable.LocalGpuFeature(), StringTable.LocalGpuFeatureHint()));
                }
            }
            if (action == StringTable.ActionStartCommunity() && !chainMonitor.CommunityComputeEnabled)
            {
                throw new InvalidOperationException(PickMessage(StringTable.CommunityFeature(), StringTable.CommunityFeatureHint()));
            }
            if (action == StringTable.ActionWalletSync() ||
                action == StringTable.ActionWalletProof() ||
                action == StringTable.ActionWalletTransfer() ||
                action == StringTable.ActionWalletApprove() ||
                action == StringTable.ActionWalletCredit() ||
                action == StringTable.ActionWalletClaim() ||
                action == StringTable.ActionWalletRefresh() ||
                IsWalletWriteCommand(action))
            {
                if (!chainMonitor.WalletIntegrationEnabled)
                {
                    throw new InvalidOperationException(PickMessage(StringTable.WalletFeature(), StringTable.WalletFeatureHint()));
                }
            }
        }

        public string HandleJson(string action, string argsJson)
        {
            lock (syncLock)
            {
                Dictionary<string, object> args;
                // Blank input becomes an empty argument set. A JSON literal null deserializes to
                // null, which is replaced by an empty dictionary on the next line.
                try { args = string.IsNullOrWhiteSpace(argsJson) ? new Dictionary<string, object>() : serializer.Deserialize<Dictionary<string, object>>(argsJson); }
                catch (Exception exception) { return serializer.Serialize(BuildStatus(StringTable.InvalidArgumentsPrefix() + exception.Message, null)); }
                // Handle takes syncLock again; C# locks are reentrant for the same thread, so the
                // nested lock does not block.
                return serializer.Serialize(Handle(action, args ?? new Dictionary<string, object>()));
            }
        }

        public string GetChainJson(bool forceRefresh)
        {
            lock (syncLock)
            {
                // Unlike Handle, which returns a disposed status, this call throws once the
                // backend is disposed.
                if (isDisposed)
                {
                    throw new ObjectDisposedException(StringTable.BackendObjectName());
                }
                if (forceRefresh)
                {
                    // A forced refresh updates the chain monitor before the snapshot is
                    // serialized; otherwise the monitor's current snapshot is returned.
                    chainMonitor.Refresh(true);
                }
                return serializer.Serialize(chainMonitor.Snapshot());
            }
        }

        public object Handle(string action, Dictionary<string, object> args)
        {
            lock (syncLock)
            {
                string responseMessage = null;
                // The per-request state is reset before the disposed check, so a status built for
                // a disposed backend does not carry the previous request's message.
                lastMessage = StringTable.Empty();
                // A null action becomes an empty string; trimming and lowercasing make the names
                // case-insensitive. Example: " Refresh " matches "refresh".
                currentAction = (action ?? StringTable.Empty()).Trim().ToLowerInvariant();
                fallbackStatus = StringTable.StatusReady();
                fallbackError = StringTable.Empty();
                if (isDisposed)
                {
                    return BuildStatus(StringTable.BackendDisposedMessage(), null);
                }
                args = args ?? new Dictionary<string, object>();
                // The request's nonce is kept for the state checks that run while the action is
                // handled.
                previousStateHash = GetString(args, StringTable.ActionNonceKey());
                try
                {
                    RequireFeature(currentAction);
                    string actionKey = (action ?? StringTable.Empty()).Trim().ToLowerInvariant();
                    if (actionKey == StringTable.ActionRefresh())
                    {
                        // A plain refresh lists devices first, reloads the cache, advances the
                        // job, restores the checkpoint and then refreshes state.
                        RefreshDevices(); statusSnapshot = LoadCacheDocument(); PollJob(); RestoreCheckpoint(); RefreshState();
                    }
                    else if (actionKey == StringTable.ActionRefreshDevices())
                    {
                        // This branch advances the job before re-listing devices, so a finished
                        // job is handled before the list changes.
                        PollJob(); RefreshDevices(); statusSnapshot = LoadCacheDocument(); RestoreCheckpoint(); RefreshState();
                    }
                    else if (actionKey == StringTable.ActionSelectDevice())
                    {
                        PollJob();
                        // The device cannot change while a job, calibration or community run is
                        // busy.
                        if (IsBusy()) { throw new InvalidOperationException(PickMessage(StringTable.DeviceBusyText(), StringTable.DeviceBusyTextAlt())); }
                        int index = GetInt(args, StringTable.IndexKey(), -1);
                        // The index must lie inside the current list. Example: with 3 devices,
                        // index 3 or the default -1 is rejected.
                        if (index < 0 || index >= devices.Count) { throw new ArgumentException(PickMessage(StringTable.InvalidDeviceText(), StringTable.InvalidDeviceTextAlt())); }
                        // Switching devices discards the previous job's progress and cancel flag
                        // and reloads the cache for the new device.
                        selectedIndex = index; jobProgress = null; cancelRequested = false; statusSnapshot = LoadCacheDocument(); HandleDeviceChange();
                        // The calibration state is cleared because it belonged to the old device,
                        // and the choice is saved before the checkpoint is restored.
                        calibrationState = StringTable.Empty(); calibrationError = StringTable.Empty(); SaveSelectedDevice(); RestoreCheckpoint(); RefreshState();
                    }
                    else if (actionKey == StringTable.ActionStartCommunity()) { StartCommunity(); }
                    else if (actionKey == StringTable.ActionStopCommunity()) { StopActiveRun(); }
                    // The bridge sends the public wallet actions as describeTransaction; the
                    // answer is the wallet state a refresh gives.
                    else if (actionKey == StringTable.ActionRefreshWallet() || actionKey == "describetransaction") { RefreshState(); }
                    else if (actionKey == StringTable.ActionStartJob()) { PollJob(); StartJob(args); }
                    else if (actionKey == StringTable.ActionStartLongCompute())
                    {
                        // Marks the request as long compute before it is handed to StartLongComputeJob.
                        args[StringTable.ActionStartLongCompute()] = true;
                        // Advances any job first so the new start sees current state;
                        // StartLongComputeJob receives the marked arguments.
                        PollJob(); StartLongComputeJob(args);
                    }
                    else if (actionKey == StringTable.ActionCalibrate()) { PollJob(); StartCalibration(); }
                    else if (actionKey == StringTable.StatusKey()) { PollJob(); }
                    else if (actionKey == StringTable.ActionRefreshChain())
                    {
                        // Forces the chain monitor to reload now instead of waiting for its own
                        // refresh.
                        chainMonitor.Refresh(true); PollJob(); SetStatus(StringTable.StatusProgress(), PickMessage(StringTable.ChainRefreshedText(), StringTable.ChainRefreshedTextAlt()));
                    }
                    else if (actionKey == StringTable.ActionNodeStart() || actionKey == StringTable.ActionNodeStop() || actionKey == StringTable.ActionNodeStatus() || actionKey == StringTable.ActionNodeRestart())
                    {
                        // With the node backend disabled, only the status request is still
                        // forwarded; the result of Request picks the progress or warning status.
                        if (!UserNodeBackend.Enabled && currentAction != StringTable.ActionNodeStatus()) { SetStatus(StringTable.StatusUnavailable(), PickMessage(StringTable.NodeUnavailableText(), StringTable.NodeUnavailableTextAlt())); }
                        else if (userNode.Request(currentAction)) { SetStatus(StringTable.StatusProgress(), PickMessage(StringTable.NodeRequestSentText(), StringTable.NodeRequestSentTextAlt())); }
                        else { SetStatus(StringTable.StatusWarning(), PickMessage(StringTable.NodeRequestFailedText(), StringTable.NodeRequestFailedTextAlt())); }
                    }
                    else if (actionKey == StringTable.ActionWalletSync() && IsWalletReady()) { SubmitWalletAction(StringTable.ActionWalletSync(), args); }
                    else if (actionKey == StringTable.ActionWalletRefresh() || actionKey == StringTable.ActionWalletClaim()) { SubmitWalletAction(currentAction, args); }
                    else if (actionKey == StringTable.ActionWalletSync() || actionKey == StringTable.ActionProtocolRefresh() || actionKey == StringTable.ActionProtocolStatus())
                    {
                        // The status message is the raw action name in upper case, not the
                        // normalized key.
                        statusMessage = (action ?? StringTable.Empty()).ToUpperInvariant();
                        protocolMonitor.Refresh(true); PollJob(); RefreshProtocolState();
                        // After a protocol refresh, a ready wallet also gets a wallet refresh
                        // queued; otherwise only the progress message is set.
                        if (IsWalletReady()) { SubmitWalletAction(StringTable.ActionWalletRefresh(), args); }
                        else { SetStatus(StringTable.StatusProgress(), PickMessage(StringTable.ProtocolRefreshedText(), StringTable.ProtocolRefreshedTextAlt())); }
                    }
                    else if (actionKey == StringTable.ActionRefreshGpus() || actionKey == StringTable.ActionRefreshTelemetry())
                    {
                        // Devices are listed only when none are known yet, so this refresh keeps
                        // the current selection.
                        PollJob(); if (devices.Count == 0) RefreshDevices(); statusSnapshot = LoadCacheDocument(); RefreshProtocolState();
                    }
                    else if (actionKey == StringTable.ActionStopJob() || actionKey == StringTable.ActionCancelJob())
                    {
                        // The message is chosen before stopping, and the stop steps below run in
                        // either case.
                        if (!IsBusy()) { SetStatus(StringTable.StatusWarning(), PickMessage(StringTable.NothingRunningText(), StringTable.NothingRunningTextAlt())); }
                        else { SetStatus(StringTable.StatusProgress(), PickMessage(StringTable.StoppingText(), StringTable.StoppingTextAlt())); }
                        CancelJob();
                        // Only an active community run is stopped; StopActiveRun would return at
                        // once anyway.
                        if (isActive) StopActiveRun();
                        // A running GPU job is cancelled through the engine; cancelRequested makes
                        // PollJob wait until the job reports finished before clearing it.
                        if (activeJob != null && !isJobFinished) { cancelRequested = true; activeJob.Cancel(); }
                        PollJob();
                    }
                    else if (actionKey == StringTable.ActionRenameArtwork())
                    {
                        PollJob();
                        // Renaming needs a saved record that passes verification; otherwise the
                        // request ends with the no-verified-result message.
                        RequireCondition(VerifyResult(FindSavedRecord()) != null, StringTable.NoVerifiedResultText());
                        RenameArtwork(GetString(args, StringTable.ActionRenameArtwork()));
                    }
                    else if (actionKey == StringTable.ActionRenderMode()) { SetRenderMode(GetString(args, StringTable.ActionRenderMode())); }
                    // The page's language, sent by the bridge, is the render mode (the text
                    // PickMessage chooses), kept in the settings.
                    else if (actionKey == "language") { SetRenderMode(GetString(args, "language")); }
                    else if (actionKey == StringTable.ActionExportImage())
                    {
                        // When a chain report exists, the preview image is rendered directly;
                        // otherwise a verified saved record is required first. Either text is
                        // returned as the response message.
                        if (GetChainReport() != null) { responseMessage = RenderPreviewImage(); }
                        else
                        {
                            PollJob();
                            RequireCondition(VerifyResult(FindSavedRecord()) != null, StringTable.NoVerifiedResultText());
                            responseMessage = VerifyImageFile();
                        }
                    }
                    else if (actionKey == StringTable.ActionWalletTransfer() || actionKey == StringTable.ActionWalletApprove() || actionKey == StringTable.ActionWalletCredit() || actionKey == StringTable.ActionWalletProof() ||
                        actionKey == StringTable.ActionWalletExit() || actionKey == StringTable.ActionWalletChallenge() || actionKey == StringTable.ActionWalletPublish() || actionKey == StringTable.ActionWalletLiquidity())
                    {
                        // Wallet write actions need a ready wallet; the default label becomes the
                        // error text through the catch below.
                        if (!IsWalletReady()) { throw new InvalidOperationException(GetDefaultLabel()); }
                        SubmitWalletAction(currentAction, args);
                    }
                    else
                    {
                        // Any action name that no branch matches ends as an error status.
                        throw new ArgumentException(PickMessage(StringTable.UnknownActionText(), StringTable.UnknownActionTextAlt()));
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from an action becomes the response message and an error
                    // status. Changes the action made before throwing are kept.
                    lastMessage = exception.Message;
                    SetStatus(StringTable.StatusError(), exception.Message);
                }
                // The status is built on every path that reaches this point, with or without an
                // extra response message.
                return BuildStatus(lastMessage, responseMessage);
            }
        }

        /// <summary>
        /// Requests without an iterations value are sent to StartLongComputeJob. An existing record
        /// is reused unless recalibration was asked for and the record is still valid.
        /// </summary>
        private void StartJob(Dictionary<string, object> args)
        {
            // A request without an iterations key is routed to the long-compute path.
            if (!args.ContainsKey(StringTable.IterationsKey()))
            {
                StartLongComputeJob(args);
                return;
            }
            // Throws when anything is busy or no device with a compute key is selected.
            GpuInfo selected = SelectIdleGpu();
            statusSnapshot = LoadCacheDocument();
            Dictionary<string, object> record = FindSavedRecord();
            // No new run starts unless recalibration is requested and the saved record is still
            // valid. Otherwise the method sets a warning and returns without throwing.
            if (record != null) { if (!GetBool(args, StringTable.RecalibrateKey()) || !IsWalletRecordValid(record)) { SetStatus(StringTable.StatusWarning(), PickMessage(StringTable.ReusingResultText(), StringTable.ReusingResultTextAlt())); return; } }
            // The bounds are inclusive: 128 and 32768 are accepted, 127 or 40000 are rejected.
            int iterations = GetInt(args, StringTable.IterationsKey(), 4096);
            if (iterations < 128 || iterations > 32768) throw new ArgumentException(StringTable.IterationsOutOfRangeText());
            // The kernel must be present among the release assets; the thrown exception names the
            // kernel path for the caller's message.
            if (!Obnerix.Security.ReleaseAssets.Has(StringTable.KernelAssetName())) throw new FileNotFoundException(StringTable.KernelAssetMissingText(), binaryPath);
            // The selected entry is matched to an engine device by its compute key. The job then
            // needs a GPU-type device with an available compiler.
            Obnerix.ComputeV1.Device device = Obnerix.ComputeV1.Engine.GetDevices().FirstOrDefault(item => item.DeviceKey == selected.ComputeDeviceKey);
            if (device == null || device.DeviceType != StringTable.DeviceTypeGpu()) throw new InvalidOperationException(PickMessage(StringTable.GpuRequiredText(), StringTable.GpuRequiredTextAlt()));
            if (!device.CompilerAvailable) throw new InvalidOperationException(PickMessage(StringTable.CompilerUnavailableText(), StringTable.CompilerUnavailableTextAlt()));
            // Each job gets its own working directory under the jobs directory, named from a fresh
            // GUID.
            string workingDirectory = Path.Combine(Path.Combine(cacheDirectory, StringTable.JobsDirectoryName()), Guid.NewGuid().ToString(StringTable.CachedString547()));
            // The power samples, energy, progress and retry counters are reset before the start,
            // so PollJob's sums and duplicate limit begin at zero for this job.
            powerSamples.Clear();
            currentPowerW = null; energyWh = null; jobProgress = null; workloadProgress = null; lastPowerSampleUtc = DateTime.MinValue;
            isJobFinished = false; cancelRequested = false;
            attemptCount = 0; completedWorkItems = 0L; priorAttemptSeconds = 0d;
            activeDevice = CloneGpu(selected);
            SetStatus(StringTable.StatusProgress(), PickMessage(StringTable.JobStartedText(), StringTable.JobStartedTextAlt()));
            // The kernel text is read from the release assets and the job starts with the
            // requested iteration count.
            activeJob = Obnerix.ComputeV1.Engine.Start(device.DeviceKey, selected.DeviceId, Obnerix.Security.ReleaseAssets.ReadText(StringTable.KernelAssetName()), workingDirectory, iterations, 256, null);
            // Polled at once so jobProgress reflects the new job before the status is returned.
            PollJob();
        }

        private void PollJob()
        {
            // The long-compute job is advanced on every call, even when no GPU job is active.
            PollLongComputeJob();
            if (activeJob == null)
            {
                return;
            }
            Obnerix.ComputeV1.Progress progress = activeJob.Poll();
            jobProgress = progress;
            // Telemetry is sampled only while the job runs and at least 0.7 seconds after the last
            // sample, which limits the device queries.
            if (!progress.IsFinished && DateTime.UtcNow.Subtract(lastPowerSampleUtc).TotalSeconds >= 0.7)
            {
                lastPowerSampleUtc = DateTime.UtcNow;
                List<GpuSample> samples = GetSamples();
                ApplyTelemetry(samples);
                GpuSample sample = FindMatchingSample(activeDevice, samples);
                currentPowerW = sample != null ? sample.Power : null;
                if (sample != null && sample.Power.HasValue)
                {
                    currentPowerW = sample.Power;
                    // Time is counted from the first attempt, because priorAttemptSeconds includes
                    // attempts that ended as duplicates. The samples stay in time order across
                    // retries.
                    double elapsed = priorAttemptSeconds + activeJob.Poll().ElapsedSeconds;
                    // Samples are appended in time order because elapsed only grows within and
                    // across attempts.
                    powerSamples.Add(new PowerSample { Seconds = elapsed, Watts = sample.Power.Value });
                    if (powerSamples.Count >= 2)
                    {
                        // Energy is the trapezoid sum over all samples, recomputed in full each
                        // time. Example: samples (0 s, 100 W) and (3.6 s, 200 W) give (100 + 200)
                        // / 2 × 3.6 / 3600 = 0.15 Wh.
                        energyWh = 0d;
                        for (int i = 1; i < powerSamples.Count; i++)
                        {
                            energyWh += (powerSamples[i - 1].Watts + powerSamples[i].Watts) / 2d * (powerSamples[i].Seconds - powerSamples[i - 1].Seconds) / 3600d;
                        }
                    }
                    // The device list entry for the active device gets the same sample, so the
                    // list shows the job's readings.
                    foreach (GpuInfo gpu in devices)
                    {
                        if (gpu.DeviceId == activeDevice.DeviceId)
                        {
                            ApplyTelemetry(gpu, sample);
                        }
                    }
                }
                // Progress is read again after sampling, so the state checks below use the latest
                // report.
                progress = activeJob.Poll();
                jobProgress = progress;
            }
            // While a cancel is pending, the failure and completion handling is skipped. Once the
            // job reports finished, it is cleared and its state forced to cancelled.
            if (cancelRequested)
            {
                if (progress.IsFinished)
                {
                    activeJob = null;
                    jobProgress.State = StringTable.StateCancelled();
                }
                return;
            }
            if (progress.State == StringTable.StateFailed())
            {
                // The job is cleared before throwing, so the next poll does not report the same
                // failure again; Handle turns the exception into an error status.
                activeJob = null;
                throw new InvalidOperationException(progress.Error ?? StringTable.JobFailedText());
            }
            if (progress.State == StringTable.StateCancelled())
            {
                activeJob = null;
                return;
            }
            // isJobFinished keeps a completed result from being read and recorded twice.
            if (progress.State == StringTable.CachedString393() && !isJobFinished)
            {
                Obnerix.ComputeV1.Result result = activeJob.GetResult();
                // The pixels are read and checked before the result is recorded, so a recording
                // attempt sees only a result that passed that step.
                ReadVerifiedPixels(result);
                try
                {
                    RecordResult(result);
                }
                catch (Obnerix.ComputeV1.DuplicateArtworkException)
                {
                    // The duplicate attempt's work items and time are carried forward before the
                    // retry starts.
                    completedWorkItems += result.WorkItems;
                    priorAttemptSeconds += result.ElapsedSeconds;
                    // The counter is incremented before it is compared. Duplicates 1 through 8
                    // retry; the ninth makes attemptCount 9, which is over 8 and fails the job.
                    if (++attemptCount > 8)
                    {
                        activeJob = null;
                        jobProgress.State = StringTable.StateFailed();
                        throw new InvalidOperationException(PickMessage(StringTable.TooManyDuplicatesText(), StringTable.TooManyDuplicatesTextAlt()));
                    }
                    string retryDirectory = Path.Combine(Path.Combine(cacheDirectory, StringTable.JobsDirectoryName()), Guid.NewGuid().ToString(StringTable.CachedString547()));
                    // The retry uses the same device and total iterations in a new GUID directory
                    // and replaces activeJob, so later polls follow the new attempt.
                    activeJob = Obnerix.ComputeV1.Engine.Start(activeDevice.ComputeDeviceKey, activeDevice.DeviceId, Obnerix.Security.ReleaseAssets.ReadText(StringTable.KernelAssetName()), retryDirectory, result.TotalIterations, 256, null);
                    jobProgress = activeJob.Poll();
                    return;
                }
                // Set before activeJob is cleared, so the completed run is marked as recorded and
                // not polled again.
                isJobFinished = true;
                activeJob = null;
            }
        }

        private bool IsBusy()
        {
            // A community run or an existing calibration task means busy at once.
            if (!isActive && calibrationTask == null)
            {
                // A long-compute job counts as busy while it runs, and also when it finished in
                // the completed state but its result is not yet recorded. Otherwise the GPU job
                // decides.
                if (computeJob == null || (computeJob.Poll().IsFinished && (computeJob.Poll().State != StringTable.CachedString393() || isResultRecorded)))
                {
                    // Busy only while a GPU job exists and has not finished.
                    return activeJob != null && !activeJob.Poll().IsFinished;
                }
            }
            return true;
        }

        private static bool IsWalletRecordValid(Dictionary<string, object> record)
        {
            // A revoked record is invalid whatever its other fields say.
            if (GetString(record, StringTable.RecordStatusKey()) == StringTable.RecordRevoked())
            {
                return false;
            }
            // The record must be of the wallet kind. Active or pending states are valid; suspended
            // or expired are valid only with an empty error field; any other state is invalid.
            return GetString(record, StringTable.RecordKindKey()) == StringTable.RecordKindWallet()
                && (GetString(record, StringTable.RecordStateKey()) == StringTable.StateActive()
                    || GetString(record, StringTable.RecordStateKey()) == StringTable.StatePending()
                    || ((GetString(record, StringTable.RecordStateKey()) == StringTable.StateSuspended() || GetString(record, StringTable.RecordStateKey()) == StringTable.StateExpired())
                        && string.IsNullOrEmpty(GetString(record, StringTable.RecordErrorKey()))));
        }

        private GpuInfo GetSelectedGpu()
        {
            // Also covers -1 and a list that shrank after the selection was made.
            if (selectedIndex < 0 || selectedIndex >= devices.Count)
            {
                return null;
            }
            return devices[selectedIndex];
        }

        /// <summary>
        /// One power reading of a job, at its run time in seconds.
        /// </summary>
        private sealed class PowerSample
        {
            public double Seconds { get; set; }
            public double Watts { get; set; }
        }

        /// <summary>
        /// Timer tick: refreshes the devices' telemetry and the wallet state. The sample query runs
        /// outside the lock; a failure is dropped, the next tick tries again.
        /// </summary>
        private void OnRefreshTick(object state)
        {
            FileHelper.RunQuietly(() =>
            {
                List<GpuSample> samples = GetSamples();
                lock (syncLock)
                {
                    // Checked after the lock is taken, because disposal may happen while the
                    // samples are being read.
                    if (isDisposed) return;
                    ApplyTelemetry(samples);
                    RefreshState();
                }
            });
        }

        /// <summary>
        /// The wallet session comes from the chain profile: its chain id and genesis hash bind
        /// every stored record and every signer call.
        /// </summary>
        private void InitializeWallet()
        {
            sessionInfo = chainMonitor.Snapshot();
            hasRefreshRequest = true;
            connectionStatus = StringTable.hC();
        }

        /// <summary>
        /// A session exists and the loaded balance document reports the ready status.
        /// </summary>
        private bool IsWalletReady()
        {
            return HasWalletSession() && balanceDocument != null && GetString(balanceDocument, StringTable.CachedString549()) == StringTable.CachedString550();
        }

        /// <summary>
        /// Queues one wallet command for HandleRequest on the request worker, with the page's
        /// request. The device, device version and revision are recorded, so a change while the
        /// command runs makes its submit checks fail. One command runs at a time.
        /// </summary>
        private void SubmitWalletAction(string command, Dictionary<string, object> args)
        {
            RequireCondition(!isWalletCommandRunning && CanSubmit(), StringTable.Mn());
            // The request's entries go into a new dictionary, so the caller's changes to the
            // top-level entries do not reach the queued command; nested values are still shared.
            pendingRequest = new Dictionary<string, object>(args);
            walletCommand = command;
            authorizedDeviceId = GetDeviceId();
            lastDeviceVersion = deviceVersion;
            currentRevision = expectedRevision;
            hasQueuedWalletCommand = true;
            isWalletCommandRunning = true;
            // The worker starts only after all the fields above are set, so it sees the complete
            // command.
            StartWorkerThread(command);
        }

        /// <summary>
        /// The account state is the protocol snapshot while it matches the monitored chain.
        /// </summary>
        private void RefreshProtocolState()
        {
            // The account state is null when the chain snapshot does not match.
            accountState = HasValidChainSnapshot() ? protocolMonitor.Snapshot() : null;
        }

        /// <summary>
        /// Reads the community baseline that ships beside the kernel and sets up the record roots.
        /// A missing baseline leaves the community part without one, so starting it is refused; a
        /// baseline that fails its checks is kept as the community error. The code does not name
        /// the baseline's file; it is read under the key SaveDeviceRecord reads from it.
        /// </summary>
        private void LoadCommunityBaseline()
        {
            // Both roots start at the same cache path; ResolveStorageRoots below can change them.
            activeRoot = Path.Combine(cacheDirectory, StringTable.Cd());
            backupRoot = activeRoot;
            try
            {
                baselineDocument = ReadCacheFile(Path.Combine(Path.GetDirectoryName(binaryPath), StringTable.ci()), false);
                baselineMeta = AsDictionary(GetValue(baselineDocument, StringTable.CachedString451()));
                // Without baseline metadata the method returns early, so StartCommunity refuses to
                // run.
                hasBaseline = baselineMeta != null;
                if (!hasBaseline)
                {
                    return;
                }
                // A missing declared wattage reads as 0.
                declaredWatts = GetDouble(baselineMeta, StringTable.cx(), 0d);
                // A missing header is checked as an empty dictionary, so the check runs whether or
                // not the header exists.
                ValidateHeader(AsDictionary(GetValue(baselineDocument, StringTable.Bo())) ?? new Dictionary<string, object>());
                ResolveStorageRoots(GetString(baselineMeta, StringTable.BJ()));
                ApplyRootMode(baselineDocument);
                ReloadSavedChainRecord();
            }
            catch (Exception exception)
            {
                // A baseline that fails any step is dropped entirely, and its message is kept as
                // the community error text.
                baselineMeta = null;
                hasBaseline = false;
                hasError = true;
                errorText = exception.Message;
            }
        }

        /// <summary>
        /// The selected device for a new run: refused while a job runs or when no compute device
        /// is selected. The device list is filled on first use.
        /// </summary>
        private GpuInfo SelectIdleGpu()
        {
            if (IsBusy())
            {
                throw new InvalidOperationException(PickMessage(StringTable.JobBusyText(), StringTable.JobBusyTextAlt()));
            }
            if (devices.Count == 0)
            {
                // The device list is filled only on first use, so the existing selection index
                // keeps its meaning.
                RefreshDevices();
            }
            GpuInfo selected = GetSelectedGpu();
            if (selected == null || string.IsNullOrWhiteSpace(selected.ComputeDeviceKey))
            {
                throw new InvalidOperationException(PickMessage(StringTable.NoComputeDeviceText(), StringTable.NoComputeDeviceTextAlt()));
            }
            return selected;
        }

        /// <summary>
        /// Starts the community proof-of-work run on the selected device. The run clock and the
        /// energy ledger start fresh; the search runs on a task that the stop action and Dispose
        /// cancel.
        /// </summary>
        private void StartCommunity()
        {
            GpuInfo selected = SelectIdleGpu();
            // The baseline supplies the first prefix and target, so a run without one is refused.
            RequireCondition(hasBaseline, StringTable.CachedString490());
            GpuInfo gpu = CloneGpu(selected);
            // The energy ledger and accumulated run time start fresh for each run.
            energyLedger = new EnergyLedger();
            accumulatedSeconds = 0d;
            communityStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // isActive makes IsBusy report true and lets StopActiveRun act on this run.
            isActive = true;
            isRunning = true;
            isPaused = false;
            hasError = false;
            errorText = StringTable.Empty();
            lastAction = StringTable.CachedString383();
            // Cancelling either this run's source or the shutdown source cancels the run's token.
            linkedStopSource = CancellationTokenSource.CreateLinkedTokenSource(shutdownSource.Token);
            CancellationToken token = linkedStopSource.Token;
            // The token is also passed to Task.Run, so a cancel before the task starts keeps
            // RunCommunity from running at all.
            computeTask = System.Threading.Tasks.Task.Run(() => RunCommunity(gpu, token), token);
        }

        /// <summary>
        /// Searches nonces in batches against the current target and submits each find; the run
        /// ends on stop, on an exhausted nonce space or on the first error, which is kept for the
        /// report.
        /// </summary>
        private void RunCommunity(GpuInfo gpu, CancellationToken token)
        {
            double lastTelemetryAt = -1.5;
            try
            {
                // Runs before the search session opens, and takes the same cancellation token.
                SaveDeviceRecord(gpu, token);
                using (var session = new Obnerix.ComputeV1.CommunityPowSession(gpu.ComputeDeviceKey, Obnerix.Security.ReleaseAssets.ReadText(StringTable.CachedString384())))
                {
                    // Each run searches from nonce 0 and advances through the values the session
                    // reports.
                    ulong nonce = 0;
                    while (!token.IsCancellationRequested)
                    {
                        SampleEnergyIfDue(gpu, ref lastTelemetryAt);
                        string prefix, target;
                        // Prefix and target are read under the lock because the request handlers
                        // share lastSnapshot. After the first accepted find they come from the
                        // last snapshot; before it, from the baseline.
                        lock (syncLock)
                        {
                            prefix = GetString(hasPrevious ? lastSnapshot : baselineMeta, StringTable.BU());
                            target = hasPrevious ? ResolveKey(lastSnapshot) : GetString(baselineMeta, StringTable.ak());
                        }
                        Obnerix.ComputeV1.CommunityPowResult found = session.Search(prefix, target, nonce, session.RecommendedCandidateCount, token, null);
                        // The loop ends on cancellation, or when the nonce space is exhausted with
                        // nothing found.
                        if (found.Cancelled || found.NonceSpaceExhausted && !found.Found) { break; }
                        // The next batch starts where the session says this one stopped.
                        nonce = ulong.Parse(found.NextNonceDecimal, CultureInfo.InvariantCulture);
                        // A batch without a find moves straight on to the next batch.
                        if (!found.Found) { continue; }
                        // Checked again so a stop requested during the search does not submit a
                        // find.
                        token.ThrowIfCancellationRequested();
                        // The chain call runs outside the lock, so requests are not blocked while
                        // it waits.
                        var replacement = CallChainMethod(StringTable.ch(), StringTable.Ds() + prefix, new Dictionary<string, object> { { StringTable.CachedString388(), found.NonceDecimal }, { StringTable.CachedString396(), found.Hash }, { StringTable.BS(), gpu.DeviceId } });
                        lock (syncLock)
                        {
                            // The reply must match the issued state for this device and the
                            // baseline signature; otherwise the exception ends the run and is kept
                            // as its error.
                            RequireIssuedState(replacement, gpu.DeviceId, baselineSignature);
                            var envelope = new Dictionary<string, object> { { StringTable.cu(), replacement }, { StringTable.cz(), rootMode }, { StringTable.CF(), StringTable.ct() }, { StringTable.BJ(), GetString(baselineMeta, StringTable.BJ()) }, { StringTable.BS(), gpu.DeviceId } };
                            AcceptChainEnvelope(envelope);
                            // The envelope is accepted into memory and then written atomically to
                            // the device's chain record file.
                            WriteJsonAtomically(GetChainRecordPath(gpu.DeviceId), envelope);
                            // From the next batch on, prefix and target are taken from the last
                            // snapshot rather than the baseline.
                            hasPrevious = true;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Any other error ends the run, and its message is kept for the report.
                lock (syncLock) { hasError = true; errorText = exception.Message; }
            }
            finally
            {
                // A run stopped and started again meanwhile has its own token: only this run's end
                // stops the run.
                lock (syncLock) { if (linkedStopSource != null && linkedStopSource.Token == token) StopActiveRun(); }
            }
        }

        /// <summary>
        /// Ends the community run, on the stop action or when the run task ends: the search is
        /// cancelled, the run clock stopped and the chain record lock released. Without an active
        /// run it does nothing, so the clock of a long-compute job is left alone.
        /// </summary>
        private void StopActiveRun()
        {
            // Without an active run nothing changes, and a repeated stop is harmless.
            if (!isActive)
            {
                return;
            }
            if (linkedStopSource != null)
            {
                // Cancelling the linked source ends the search loop; the task's finally block then
                // finds isActive false.
                linkedStopSource.Cancel();
            }
            StopRunTimer();
            isActive = false;
            isRunning = false;
            isPaused = false;
            lastAction = StringTable.StatusNotRun();
            // The journal stream is disposed and the field cleared, which releases the chain
            // record lock.
            if (journalStream != null)
            {
                journalStream.Dispose();
                journalStream = null;
            }
        }
    }
}
