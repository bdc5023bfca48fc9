/*
 * Keeps the wallet side of the terminal backend: cached documents from the signer, the state of
 * one transfer, and JSON-RPC calls to a node whose chain id and genesis hash must match the
 * session. BuildStatus folds the cached state into one flat dictionary of flags and values.
 * RefreshState decides, at most once per 30 seconds per state key, whether to reload wallet state
 * through LoadWalletState. Commands run on a RequestWorker thread, and their results are written
 * back only while CanSubmit holds; it stops holding once HandleDeviceChange sees a different
 * device and bumps deviceVersion. Stored transfer records are keyed by chain id, genesis hash and
 * sender address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Web.Script.Serialization;
using Resources;

namespace Obnerix.Desktop {
    public sealed partial class TerminalBackend : IDisposable {
        /// <summary>
        /// Last reply from LoadWalletState. BuildStatus uses it only while IsCurrentSession accepts
        /// the saved record, and a device change or a new record clears it.
        /// </summary>
        private Dictionary<string, object> balanceDocument;
        /// <summary>
        /// LoadWalletState sets this to the same reply object as balanceDocument. BuildStatus reads
        /// its MW() entry even when no balance is current.
        /// </summary>
        private Dictionary<string, object> chainDocument;
        private Dictionary<string, object> accountState;
        /// <summary>
        /// Summary of the stored transfer built by MapWalletSummary. Its status entry is the
        /// fallback transferState when a command ends or the state is reset.
        /// </summary>
        private Dictionary<string, object> transferSummary;
        /// <summary>
        /// Cleared by AdvanceVersion, when the hy() operation starts, and when a failure leaves the
        /// transfer in the bm() state.
        /// </summary>
        private Dictionary<string, object> preparedTransfer;
        /// <summary>
        /// Reply from PostRequest after a transfer reaches a final status. It is reset to null
        /// whenever a new balance document is loaded.
        /// </summary>
        private object lastResponse;
        /// <summary>
        /// The HTTP request currently in flight, kept under syncLock. SendRpcRequest clears it only
        /// if it still refers to its own request.
        /// </summary>
        private HttpWebRequest activeRequest;
        private bool isWalletCommandRunning;
        /// <summary>
        /// Set by RequestWorker after a sync command finishes. When the balance requires a grant,
        /// HasWalletGrant and BuildStatus's walletReady depend on it.
        /// </summary>
        private bool isSynced;
        private bool isRetryAllowed;
        /// <summary>
        /// Set after a load, or when IsCurrentSession accepts the record. While it is true,
        /// RefreshState starts no further load for the same key.
        /// </summary>
        private bool isAwaitingData;
        /// <summary>
        /// Set by each HandleDeviceChange call. RefreshState does nothing until it is set.
        /// </summary>
        private bool hasRefreshRequest;
        /// <summary>
        /// False until the first HandleDeviceChange. Until then IsDeviceUnchanged treats any device
        /// as unchanged.
        /// </summary>
        private bool hasDeviceSeen;
        private bool hasQueuedWalletCommand;
        /// <summary>
        /// Bumped on each real device change. CanSubmit compares it with lastDeviceVersion, so work
        /// queued before the change cannot write results.
        /// </summary>
        private long deviceVersion;
        private long lastDeviceVersion;
        /// <summary>
        /// Incremented by AdvanceVersion each time the prepared transfer is dropped.
        /// </summary>
        private long expectedRevision;
        private long currentRevision;

        /// <summary>
        /// Builds the status dictionary from the saved record, the cached balance and the flags.
        /// The balance counts only when IsCurrentSession accepts the record; otherwise the
        /// balance-derived entries are null or false. walletReady needs three things: the balance's
        /// CachedString549() value equal to CachedString550(), a store entry under the MN() path
        /// for its operation id, and a finished sync if the balance requires a grant. Each of the
        /// seven entries gated by IsWalletActionAvailable also needs no running command, and five
        /// of them also need a usable status.
        /// </summary>
        private Dictionary<string, object> BuildStatus() {
            Dictionary<string, object> record = FindSavedRecord();
            string recordKey = ComputeRecordDigest(record);
            bool connected = HasWalletSession();
            bool isCurrent = this.IsCurrentSession(record);
            Dictionary<string, object> balance = isCurrent ? balanceDocument : null;
            string operationId = GetString(balance, StringTable.bt());
            string status = connectionStatus;
            // A status of either bm() or Hu() turns off every action that checks statusUsable.
            bool statusUsable = status != StringTable.bm() && status != StringTable.Hu();
            bool walletReady = balance != null && GetString(balance, StringTable.CachedString549()) == StringTable.CachedString550() && walletCrypto.Exists(this.ResolveDataPath(StringTable.MN(), operationId)) && (!RequiresWalletGrant(balance) || isSynced);
            bool originMatches = false;
            // originMatches stays false when there is no session, no balance or an empty
            // expectedOrigin. An empty lf() value therefore cannot match an empty origin.
            if (connected && balance != null) {
                originMatches = !string.IsNullOrEmpty(expectedOrigin) && expectedOrigin == GetString(balance, StringTable.lf());
            }
            // && binds tighter than ||, so retry has two routes, both needing isRetryAllowed. The
            // first is the CachedString552() state. The second is a balance that requires a grant,
            // is in the CachedString550() state and is still not ready, for example because the
            // sync has not finished.
            bool canRetry = balance != null && isRetryAllowed && (GetString(balance, StringTable.CachedString549()) == StringTable.CachedString552() || RequiresWalletGrant(balance) && GetString(balance, StringTable.CachedString549()) == StringTable.CachedString550() && !walletReady);
            // The NC() entry reads walletRecord only after walletReady, which already needs a
            // balance, so the null record is never looked into there.
            Dictionary<string, object> walletRecord = balance == null ? null : BuildWalletRecord(balance);
            // NA() is true with a balance, or while awaiting data on an unchanged device.
            // CachedString673() is offered only with no balance, a non-empty record digest,
            // hasPrevious and hasError set, a false BH() flag and a BG() value equal to Bg().
            return new Dictionary<string, object> {
                { StringTable.my(), connected },
                { StringTable.bK(), status },
                { StringTable.bp(), isWalletCommandRunning },
                { StringTable.CachedString554(), walletCommand },
                { StringTable.bn(), agreementState },
                { StringTable.CachedString542(), sessionInfo == null ? null : (object)IsClientReadOnly() },
                { StringTable.CachedString553(), sessionInfo == null ? null : chainMonitor.IsMainnet ? StringTable.CachedString483() : StringTable.CachedString478() },
                { StringTable.mZ(), false },
                { StringTable.mz(), ResolveStatus(connected, balance != null) },
                { StringTable.NA(), balance != null || isAwaitingData && IsDeviceUnchanged() },
                { StringTable.Kb(), GetDeviceId() },
                { StringTable.CachedString454(), isWalletCommandRunning && CanSubmit() },
                { StringTable.Na(), IsWalletActionAvailable(StringTable.hZ()) && !isWalletCommandRunning && statusUsable && walletReady },
                { StringTable.LT(), BuildResponse(balance) },
                { StringTable.Lz(), balance == null ? GetString(sessionInfo, StringTable.Lz()) : GetString(balance, StringTable.Lz()) },
                { StringTable.CachedString451(), balance == null ? null : GetValue(balance, StringTable.CachedString451()) },
                { StringTable.bt(), balance == null ? null : operationId },
                { StringTable.CachedString560(), sessionKey },
                { StringTable.CachedString396(), balance == null ? null : GetString(balance, StringTable.CachedString396()) },
                { StringTable.CachedString549(), balance == null ? null : GetString(balance, StringTable.CachedString549()) },
                { StringTable.Ml(), balance != null && GetString(balance, StringTable.CachedString549()) == StringTable.CachedString550() ? GetValue(balance, StringTable.Hx()) : null },
                { StringTable.NB(), balance == null ? null : lastResponse },
                { StringTable.CachedString673(), IsWalletActionAvailable(StringTable.hj()) && !isWalletCommandRunning && balance == null && !string.IsNullOrEmpty(recordKey) && hasPrevious && hasError && !GetBool(record, StringTable.BH()) && GetString(record, StringTable.BG()) == StringTable.Bg() },
                { StringTable.Nb(), IsWalletActionAvailable(StringTable.hk()) && !isWalletCommandRunning && statusUsable && (RequiresWalletGrant(balance) ? HasWalletGrant() : GetBool(accountState, StringTable.CachedString570())) && (originMatches && GetString(balance, StringTable.CachedString549()) == StringTable.CachedString551() || canRetry) },
                { StringTable.NC(), IsWalletActionAvailable(StringTable.hL()) && !isWalletCommandRunning && statusUsable && walletReady && GetString(walletRecord, StringTable.HM()) != StringTable.HN() && GetString(walletRecord, StringTable.HS()) != StringTable.CI() },
                { StringTable.Nc(), IsWalletActionAvailable(StringTable.LT()) && !isWalletCommandRunning && statusUsable && originMatches },
                { StringTable.ND(), IsWalletActionAvailable(StringTable.LU()) && !isWalletCommandRunning && statusUsable && walletReady },
                { StringTable.Nd(), IsWalletActionAvailable(StringTable.Lt()) && !isWalletCommandRunning },
                { StringTable.MW(), chainDocument == null ? null : GetValue(chainDocument, StringTable.MW()) },
                { StringTable.NE(), balance == null ? null : GetValue(balance, StringTable.NE()) },
                { StringTable.By(), walletRecord } };
        }

        /// <summary>
        /// Runs command on a new background STA thread through a RequestWorker; being a background
        /// thread, it does not keep the process alive. This method sets none of the running or
        /// queued flags. Run clears isWalletCommandRunning, hasQueuedWalletCommand and
        /// pendingRequest when it ends, whatever the outcome.
        /// </summary>
        private void StartWorkerThread(string command) {
            Thread thread;
            TerminalBackend.RequestWorker worker = new TerminalBackend.RequestWorker();
            worker.command = command;
            worker.owner = this;
            thread = new Thread(new ThreadStart(worker.Run));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Returns the selected GPU's id, or StringTable.m() when none is selected.
        /// HandleDeviceChange and CanSubmit compare these ids case-insensitively.
        /// </summary>
        private string GetDeviceId() {
            TerminalBackend.GpuInfo gpu = GetSelectedGpu();
            if (gpu != null) {
                return gpu.DeviceId;
            }
            return StringTable.m();
        }

        /// <summary>
        /// Detects a change of the selected device. The first call only records the id, and later
        /// calls with the same id, ignoring case, change nothing. On a real change it bumps
        /// deviceVersion, drops the pending transfer, the balance, chain and response documents,
        /// the session and state keys and the sync grant. It then sets connectionStatus according
        /// to whether a wallet session exists.
        /// </summary>
        private void HandleDeviceChange() {
            hasRefreshRequest = true;
            string deviceId = GetDeviceId();
            if (!hasDeviceSeen) {
                hasDeviceSeen = true;
                currentDeviceId = deviceId;
                return;
            }
            if (EqualsIgnoreCase(currentDeviceId, deviceId)) {
                return;
            }
            currentDeviceId = deviceId;
            // Incremented before ResetPendingState, so CanSubmit already fails for any command
            // queued on the old device.
            deviceVersion++;
            ResetPendingState();
            balanceDocument = null;
            lastResponse = null;
            chainDocument = null;
            loadedOperationId = StringTable.m();
            expectedHash = StringTable.m();
            sessionKey = StringTable.m();
            previousWalletAddress = StringTable.m();
            isRetryAllowed = false;
            isSynced = false;
            isAwaitingData = false;
            lastStateKey = StringTable.m();
            lastJobUtc = DateTime.MinValue;
            agreementState = StringTable.m();
            connectionStatus = HasWalletSession() ? StringTable.hC() : StringTable.bN();
        }

        /// <summary>
        /// With no queued command this is true. Otherwise it needs a live backend, deviceVersion
        /// still equal to lastDeviceVersion, and authorizedDeviceId matching the current device.
        /// Example: with lastDeviceVersion 3, a device change that moves deviceVersion to 4 makes
        /// it false.
        /// </summary>
        private bool CanSubmit() {
            return !hasQueuedWalletCommand || !isDisposed && lastDeviceVersion == deviceVersion && EqualsIgnoreCase(authorizedDeviceId, GetDeviceId());
        }

        /// <summary>
        /// Takes syncLock so the device fields are read together. RequireCondition fails with Mn()
        /// once submission no longer holds.
        /// </summary>
        private void AssertCanSubmit() {
            lock (syncLock) {
                RequireCondition(CanSubmit(), StringTable.Mn());
            }
        }

        /// <summary>
        /// Before the first device check, any device counts as unchanged.
        /// </summary>
        private bool IsDeviceUnchanged() {
            return !hasDeviceSeen || EqualsIgnoreCase(currentDeviceId, GetDeviceId());
        }

        /// <summary>
        /// Decides whether the cached balance belongs to the saved record; it needs a balance and
        /// an unchanged device. An empty sessionKey accepts any record. Otherwise the record's bG()
        /// value must equal sessionKey and its digest must equal expectedHash. Example: a matching
        /// bG() value on a record whose other fields changed gives a new digest, so the result is
        /// false.
        /// </summary>
        private bool IsCurrentSession(Dictionary<string, object> record) {
            string recordKey = ComputeRecordDigest(record);
            if (balanceDocument != null && IsDeviceUnchanged()) {
                if (string.IsNullOrEmpty(sessionKey) || sessionKey == GetString(record, StringTable.bG())) {
                    return recordKey == expectedHash || string.IsNullOrEmpty(sessionKey);
                }
            }
            return false;
        }

        /// <summary>
        /// Periodic refresh of wallet state. It first applies any device change. It returns while a
        /// command runs or while the cached balance still matches the saved record. Otherwise it
        /// drops a stale balance, picks a state key and starts a load through LoadWalletState at
        /// most once every 30 seconds per key. Errors show through connectionStatus and
        /// agreementState and are not thrown.
        /// </summary>
        private void RefreshState() {
            if (!hasRefreshRequest || isDisposed || !HasWalletSession()) {
                return;
            }
            // Called before the running-command check, so a device change invalidates queued work
            // even while a command is busy.
            HandleDeviceChange();
            if (isWalletCommandRunning) {
                return;
            }
            try {
                Dictionary<string, object> record = FindSavedRecord();
                string recordKey = ComputeRecordDigest(record);
                string operationId = StringTable.m();
                string stateKey = StringTable.m();
                if (this.IsCurrentSession(record)) {
                    isAwaitingData = true;
                    return;
                }
                if (balanceDocument != null) {
                    balanceDocument = null;
                    lastResponse = null;
                    chainDocument = null;
                    loadedOperationId = StringTable.m();
                    isAwaitingData = false;
                }
                Dictionary<string, object> offlineRecord = LoadOfflineRecord();
                // The first match sets the key: a loaded operation id with no session key, then an
                // offline record under the aN() operation, then the record digest. With none of
                // these there is nothing to load. The status then tells a missing record
                // (CachedString666()) from a present one (MY()).
                if (!string.IsNullOrEmpty(loadedOperationId) && string.IsNullOrEmpty(sessionKey)) {
                    operationId = loadedOperationId;
                    stateKey = StringTable.Ne() + operationId;
                } else if (offlineRecord != null) {
                    operationId = StringTable.aN();
                    stateKey = StringTable.NF();
                } else if (!string.IsNullOrEmpty(recordKey)) {
                    stateKey = StringTable.Nf() + recordKey;
                } else {
                    isAwaitingData = true;
                    lastStateKey = StringTable.m();
                    connectionStatus = record == null ? StringTable.CachedString666() : StringTable.MY();
                    return;
                }
                // A new key restarts tracking: clearing isAwaitingData and the timestamp lets the
                // load below start at once.
                if (stateKey != lastStateKey) {
                    isAwaitingData = false;
                    lastStateKey = stateKey;
                    lastJobUtc = DateTime.MinValue;
                }
                // Throttle: 20 seconds after the last job for this key nothing happens, and after
                // 31 seconds a new load may start.
                if (isAwaitingData || DateTime.UtcNow - lastJobUtc < TimeSpan.FromSeconds(30)) {
                    return;
                }
                // An offline record is loaded only when HasValidChainSnapshot holds. Otherwise the
                // protocol monitor is mirrored: any status other than m() or Cp() shows as bm(),
                // with the monitor's agreement text or lK(). lastJobUtc is not stamped here, so
                // this check repeats on every call.
                if (offlineRecord != null && operationId == StringTable.aN() && !this.HasValidChainSnapshot()) {
                    Dictionary<string, object> snapshot = protocolMonitor == null ? null : protocolMonitor.Snapshot();
                    string monitorStatus = GetString(snapshot, StringTable.bK());
                    if (monitorStatus != StringTable.m() && monitorStatus != StringTable.Cp()) {
                        connectionStatus = StringTable.bm();
                        agreementState = string.IsNullOrEmpty(GetString(snapshot, StringTable.bn())) ? StringTable.lK() : GetString(snapshot, StringTable.bn());
                    }
                    return;
                }
                // Stamped before the call, so a failing load still waits 30 seconds before the
                // next try for the same key.
                lastJobUtc = DateTime.UtcNow;
                // Uses the same lO() key that RequiresWalletGrant reads on a balance. The
                // operation id is added only when one is known.
                Dictionary<string, object> request = new Dictionary<string, object> { { StringTable.lO(), true } };
                if (!string.IsNullOrEmpty(operationId)) {
                    request[StringTable.bt()] = operationId;
                }
                this.LoadWalletState(StringTable.hm(), request);
            } catch (Exception ex) {
                connectionStatus = StringTable.bm();
                agreementState = DescribeWalletError(ex);
                isAwaitingData = false;
            }
        }

        /// <summary>
        /// Without a session, an LZ() connection status becomes bm() and anything else becomes
        /// bN(). With a session, a balance gives DC(), and a bm() or LZ() status gives bm().
        /// Otherwise the result is DC() while awaiting data on an unchanged device, and NG() in
        /// every other case.
        /// </summary>
        private string ResolveStatus(bool connected, bool hasBalance) {
            if (!connected) {
                return connectionStatus == StringTable.LZ() ? StringTable.bm() : StringTable.bN();
            }
            if (hasBalance) return StringTable.DC();
            if (connectionStatus == StringTable.bm() || connectionStatus == StringTable.LZ()) return StringTable.bm();
            return (!isAwaitingData || !IsDeviceUnchanged()) ? StringTable.NG() : StringTable.DC();
        }

        /// <summary>
        /// These four commands are the ones IsWalletActionAvailable blocks on a read-only client.
        /// </summary>
        private static bool IsWalletWriteCommand(string command) {
            return command == StringTable.hy() || command == StringTable.hZ() || command == StringTable.hz() || command == StringTable.IA();
        }

        private static long GetUnixTimeSeconds() {
            // The cast drops fractional seconds, truncating toward zero.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Accepts only text that TryParseDecimal reads and whose value is below 2^256. Anything
        /// else fails with message.
        /// </summary>
        private static BigInteger ParseUint256(string text, string message) {
            BigInteger value;
            RequireCondition(TryParseDecimal(text, out value) && value < (BigInteger.One << 256), message);
            return value;
        }

        /// <summary>
        /// Reads a hex quantity from an RPC reply. A non-string becomes null and is matched as
        /// StringTable.m(), so Regex.IsMatch never gets null; a failed Ng() match raises NH().
        /// After the match, the first two characters are cut and the rest is parsed as hex with the
        /// CI() text in front.
        /// </summary>
        private static BigInteger ParseHexBigInteger(object value) {
            string text = value as string;
            RequireCondition(Regex.IsMatch(text ?? StringTable.m(), StringTable.Ng()), StringTable.NH());
            return BigInteger.Parse(StringTable.CI() + text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats value with the CachedString716() format, strips leading '0' characters and puts
        /// aJ() in front. When nothing is left after stripping, CI() is used as the digits.
        /// </summary>
        private static string ToHexString(BigInteger value) {
            string digits = value.ToString(StringTable.CachedString716(), CultureInfo.InvariantCulture).TrimStart(new char[] { '0' });
            return StringTable.aJ() + (digits == StringTable.m() ? StringTable.CI() : digits);
        }

        /// <summary>
        /// Scales a decimal amount by 10^18: the fraction is right-padded with '0' to 18 digits and
        /// appended to the whole part. Example: "1.5" gives "1" + "500000000000000000" =
        /// 1500000000000000000. The result must be above zero and below 2^256; the format check and
        /// the range check both fail with NI().
        /// </summary>
        private static string ToWeiString(string amount) {
            string text = (amount ?? StringTable.m()).Trim();
            RequireCondition(Regex.IsMatch(text, StringTable.Nh()), StringTable.NI());
            string[] parts = text.Split(new char[] { '.' });
            string digits = parts[0] + (parts.Length == 2 ? parts[1] : StringTable.m()).PadRight(18, '0');
            BigInteger value = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
            RequireCondition(value > 0 && value < (BigInteger.One << 256), StringTable.NI());
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Final statuses: CompleteTransaction sends the follow-up request for them, and SetFailure
        /// does not keep them as the transfer state.
        /// </summary>
        private static bool IsFinalStatus(string status) {
            return status == StringTable.Ni() || status == StringTable.bm();
        }

        /// <summary>
        /// Invalidates the prepared transfer by bumping expectedRevision and dropping
        /// preparedTransfer. If the state was NJ() or Nj(), it falls back to the summary's status,
        /// or hC() without a summary.
        /// </summary>
        private void AdvanceVersion() {
            expectedRevision++;
            preparedTransfer = null;
            if (transferState == StringTable.NJ() || transferState == StringTable.Nj()) {
                transferState = transferSummary == null ? StringTable.hC() : GetString(transferSummary, StringTable.bK());
            }
        }

        /// <summary>
        /// Full reset of the transfer: after AdvanceVersion, the summary, error, sender and
        /// operation id are cleared and the state returns to hC().
        /// </summary>
        private void ResetPendingState() {
            AdvanceVersion();
            transferSummary = null;
            transferState = StringTable.hC();
            transferError = StringTable.m();
            transferSender = StringTable.m();
            transferOperationId = StringTable.m();
        }

        /// <summary>
        /// Marks the start of an operation. The sender and operation id come from the current
        /// balance if there is one, and the error is cleared. The state becomes Nj() for hy(), NK()
        /// for hZ() or IA(), and the summary status (hC() without one) for anything else.
        /// </summary>
        private void SetOperationStatus(string operation) {
            if (balanceDocument != null) {
                transferSender = GetString(balanceDocument, StringTable.Hx());
                transferOperationId = GetString(balanceDocument, StringTable.bt());
            }
            transferError = StringTable.m();
            transferState = operation == StringTable.hy() ? StringTable.Nj() : operation == StringTable.hZ() || operation == StringTable.IA() ? StringTable.NK() : transferSummary == null ? StringTable.hC() : GetString(transferSummary, StringTable.bK());
            if (operation == StringTable.hy()) preparedTransfer = null;
        }

        /// <summary>
        /// Records a failed command. The transfer keeps the summary's status if it is not final,
        /// and becomes bm() otherwise; a bm() result also drops the prepared transfer.
        /// agreementState is cleared, and connectionStatus falls back to the balance's
        /// CachedString549() value, or bm() without a balance.
        /// </summary>
        private void SetFailure(Exception error) {
            transferError = DescribeWalletError(error);
            transferState = transferSummary != null && !IsFinalStatus(GetString(transferSummary, StringTable.bK())) ? GetString(transferSummary, StringTable.bK()) : StringTable.bm();
            if (transferState == StringTable.bm()) preparedTransfer = null;
            agreementState = StringTable.m();
            connectionStatus = balanceDocument == null ? StringTable.bm() : GetString(balanceDocument, StringTable.CachedString549());
        }

        /// <summary>
        /// Store key for one sender's transfer: Nk() plus the SHA-256 hex of chain id, genesis hash
        /// and address joined by Z(). The genesis hash and address are lowercased, so the same
        /// address in another case maps to the same key.
        /// </summary>
        private string BuildStorageKey(string address) {
            return StringTable.Nk() + ComputeSha256Hex(Encoding.UTF8.GetBytes(GetChainId() + StringTable.Z() + GetString(sessionInfo, StringTable.CM()).ToLowerInvariant() + StringTable.Z() + address.ToLowerInvariant()));
        }

        /// <summary>
        /// Returns the node URL from the chain monitor snapshot. It first checks that the client
        /// may write, wallet integration is on, and the monitor's chain id and genesis hash match
        /// the session. The URL must be absolute, use bZ(), or bz() on a loopback host, and carry
        /// no user info, query or fragment.
        /// </summary>
        private string GetValidatedRpcUrl() {
            Dictionary<string, object> snapshot;
            string url;
            Uri uri;
            lock (syncLock) {
                // Only the snapshot is read under syncLock; the monitor properties below are read
                // without it.
                snapshot = chainMonitor.Snapshot();
            }
            RequireCondition(!chainMonitor.ClientReadOnly && chainMonitor.WalletIntegrationEnabled && chainMonitor.ExpectedChainId == GetChainId() && EqualsIgnoreCase(chainMonitor.ExpectedGenesisHash, GetString(sessionInfo, StringTable.CM())), StringTable.NL());
            url = GetString(snapshot, StringTable.Mr());
            RequireCondition(Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == StringTable.bZ() || (uri.IsLoopback && uri.Scheme == StringTable.bz())) && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment), StringTable.NH());
            return url;
        }

        /// <summary>
        /// Sends one JSON-RPC call and returns its result member; unless skipCheck is set,
        /// CanSubmit must hold first. Redirects are off, every step has a 10-second timeout, and
        /// the reply is read in 4096-byte chunks up to 262144 bytes. The body is then decoded as
        /// strict UTF-8 and parsed. Any failure other than InvalidDataException is turned into
        /// InvalidDataException with NN(), so callers deal with one exception type.
        /// </summary>
        private object SendRpcRequest(string url, string method, object[] parameters, bool skipCheck = false) {
            if (!skipCheck) {
                AssertCanSubmit();
            }
            byte[] payload = Encoding.UTF8.GetBytes(CreateJsonSerializer().Serialize(new Dictionary<string, object> { { StringTable.Mo(), StringTable.MP() }, { StringTable.Mp(), 1 }, { StringTable.CachedString430(), method }, { StringTable.Mq(), parameters } }));
            Uri uri = new Uri(url);
            if (uri.Scheme == StringTable.bZ()) {
                // This sets the process-wide protocol list for all later connections, not just
                // this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = StringTable.bw();
            request.ContentType = StringTable.cD();
            request.ContentLength = payload.Length;
            request.AllowAutoRedirect = false;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            // Loopback hosts skip the system proxy.
            request.Proxy = uri.IsLoopback ? null : WebRequest.DefaultWebProxy;
            // Refuses to start once disposed, and records the request under syncLock so it can be
            // reached while it runs.
            lock (syncLock) {
                RequireCondition(!isDisposed, StringTable.lI());
                activeRequest = request;
            }
            try {
                // The timer gives the whole exchange one 10-second limit, on top of the per-step
                // Timeout and ReadWriteTimeout.
                using (System.Threading.Timer timer = StartAbortTimer(request, 10000)) {
                    using (Stream requestStream = request.GetRequestStream()) {
                        requestStream.Write(payload, 0, payload.Length);
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        using (Stream responseStream = response.GetResponseStream()) {
                            using (MemoryStream buffer = new MemoryStream()) {
                                byte[] chunk = new byte[4096];
                                int read;
                                while ((read = responseStream.Read(chunk, 0, chunk.Length)) > 0) {
                                    // Checked before writing, so the reply is rejected as soon as
                                    // the chunk that takes the total past 262144 bytes arrives.
                                    RequireCondition(buffer.Length + read <= 262144, StringTable.NH());
                                    buffer.Write(chunk, 0, read);
                                }
                                // The decoder throws on invalid UTF-8 instead of replacing bytes,
                                // and that exception becomes the NN() error below.
                                Dictionary<string, object> reply = AsDictionary(CreateJsonSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(buffer.ToArray())));
                                // The reply must carry the Mo() value MP(), and an Mp() id read as
                                // the string aN().
                                RequireCondition(GetString(reply, StringTable.Mo()) == StringTable.MP() && GetString(reply, StringTable.Mp()) == StringTable.aN(), StringTable.NH());
                                // An error member fails the call. For Nl(), the first call
                                // EstimateTransaction makes, the message is Nm(); otherwise it is
                                // NM().
                                RequireCondition(!reply.ContainsKey(StringTable.bU()), method == StringTable.Nl() ? StringTable.Nm() : StringTable.NM());
                                RequireCondition(reply.ContainsKey(StringTable.MG()), StringTable.NH());
                                return GetValue(reply, StringTable.MG());
                            }
                        }
                    }
                }
            } catch (InvalidDataException) {
                // An InvalidDataException passes through unchanged, so its message reaches
                // DescribeWalletError.
                throw;
            } catch {
                // Timeouts, aborts, HTTP errors and parse errors all end up here with the generic
                // NN() message.
                throw new InvalidDataException(StringTable.NN());
            } finally {
                lock (syncLock) {
                    // A newer request may already be recorded, so only this call's own request is
                    // cleared.
                    if (ReferenceEquals(activeRequest, request)) activeRequest = null;
                }
                // The serialized payload is zeroed once the call is over, whether it succeeded or
                // failed.
                Array.Clear(payload, 0, payload.Length);
            }
        }

        /// <summary>
        /// Confirms the node serves the session's chain. The Nn() result, written as a decimal
        /// string, must equal the chain id. The NP() hash of the block named by No() must equal the
        /// session's genesis hash. Both calls go through CanSubmit, and a mismatch fails with NL().
        /// </summary>
        private string ValidateRpcEndpoint() {
            string url = GetValidatedRpcUrl();
            BigInteger chainId = ParseHexBigInteger(SendRpcRequest(url, StringTable.Nn(), new object[0]));
            RequireCondition(chainId.ToString(CultureInfo.InvariantCulture) == GetChainId(), StringTable.NL());
            Dictionary<string, object> genesisBlock = AsDictionary(SendRpcRequest(url, StringTable.NO(), new object[] { StringTable.No(), false }));
            RequireCondition(EqualsIgnoreCase(GetString(genesisBlock, StringTable.NP()), GetString(sessionInfo, StringTable.CM())), StringTable.NL());
            return url;
        }

        /// <summary>
        /// Prices a transfer of amount from fromAddress to toAddress. The value must fit in
        /// uint256, and four RPC results are bounded: gas limit 21000 to 5000000, gas price up to
        /// 10^12, nonce up to 2^53−1. Example: value 10^18, limit 21000 and price 10^9 give a fee
        /// of 21000000000000 and a total of 1000021000000000000, which the balance must cover. All
        /// six numbers come back as decimal strings.
        /// </summary>
        private Dictionary<string, object> EstimateTransaction(string rpcUrl, string fromAddress, string toAddress, string amount) {
            BigInteger value = ParseUint256(amount, StringTable.NI());
            Dictionary<string, object> transaction = new Dictionary<string, object> { { StringTable.Np(), fromAddress }, { StringTable.NQ(), toAddress }, { StringTable.Nq(), ToHexString(value) }, { StringTable.Cx(), StringTable.aJ() } };
            BigInteger gasLimit = ParseHexBigInteger(SendRpcRequest(rpcUrl, StringTable.Nl(), new object[] { transaction, StringTable.NR() }));
            BigInteger gasPrice = ParseHexBigInteger(SendRpcRequest(rpcUrl, StringTable.Nr(), new object[0]));
            BigInteger nonce = ParseHexBigInteger(SendRpcRequest(rpcUrl, StringTable.NS(), new object[] { fromAddress, StringTable.NR() }));
            BigInteger balance = ParseHexBigInteger(SendRpcRequest(rpcUrl, StringTable.MQ(), new object[] { fromAddress, StringTable.NR() }));
            RequireCondition(gasLimit >= 21000 && gasLimit <= 5000000, StringTable.Ns());
            RequireCondition(gasPrice <= 1000000000000, StringTable.NT());
            RequireCondition(nonce <= 9007199254740991, StringTable.Nt());
            BigInteger maxFee = gasLimit * gasPrice;
            BigInteger totalCost = value + maxFee;
            // Keeping the total below 2^256 keeps it a valid uint256. With the caps above, the fee
            // is at most 5×10^18.
            RequireCondition(totalCost < (BigInteger.One << 256) && balance >= totalCost, StringTable.NU());
            return new Dictionary<string, object> { { StringTable.Nu(), gasLimit.ToString(CultureInfo.InvariantCulture) }, { StringTable.NV(), gasPrice.ToString(CultureInfo.InvariantCulture) }, { StringTable.CachedString388(), nonce.ToString(CultureInfo.InvariantCulture) }, { StringTable.Nv(), balance.ToString(CultureInfo.InvariantCulture) }, { StringTable.NW(), maxFee.ToString(CultureInfo.InvariantCulture) }, { StringTable.Nw(), totalCost.ToString(CultureInfo.InvariantCulture) } };
        }

        /// <summary>
        /// Loads and checks the stored transfer for address, or returns null when the store has
        /// none. The record must be of kind NX() and bound to this chain id, genesis hash, Ci()
        /// value and sender. Its NY(), Ny() and NZ() values must match their patterns, and any
        /// mismatch fails with Nx().
        /// </summary>
        private Dictionary<string, object> LoadStoredWallet(string address) {
            string storageKey = BuildStorageKey(address);
            if (!walletCrypto.Exists(storageKey)) {
                return null;
            }
            Dictionary<string, object> stored = walletCrypto.Load(storageKey);
            RequireCondition(GetString(stored, StringTable.CF()) == StringTable.NX() && GetString(stored, StringTable.Ch()) == GetChainId() && EqualsIgnoreCase(GetString(stored, StringTable.CM()), GetString(sessionInfo, StringTable.CM())) && EqualsIgnoreCase(GetString(stored, StringTable.Ci()), GetString(sessionInfo, StringTable.Ci())) && EqualsIgnoreCase(GetString(stored, StringTable.Np()), address), StringTable.Nx());
            RequireCondition(Regex.IsMatch(GetString(stored, StringTable.NY()), StringTable.cV()) && Regex.IsMatch(GetString(stored, StringTable.Ny()), StringTable.CachedString528()) && Regex.IsMatch(GetString(stored, StringTable.NZ()), StringTable.Nz()), StringTable.Nx());
            // The signer re-reads the NZ() value, and the eight fields below must agree with what
            // it returns, so a store entry whose fields differ from it is rejected.
            Dictionary<string, object> verified = this.InvokeSigner(StringTable.nA(), new Dictionary<string, object> { { StringTable.NZ(), GetString(stored, StringTable.NZ()) }, { StringTable.CachedString553(), GetSignerSession() } });
            foreach (string field in new string[] { StringTable.Ny(), StringTable.Np(), StringTable.NQ(), StringTable.na(), StringTable.CachedString388(), StringTable.Nu(), StringTable.NV(), StringTable.Ch() }) {
                RequireCondition(EqualsIgnoreCase(GetString(stored, field), GetString(verified, field)), StringTable.Nx());
            }
            // Only the nB(), Hm(), CachedString682(), Ni() and bm() statuses are accepted.
            RequireCondition(new List<string> { StringTable.nB(), StringTable.Hm(), StringTable.CachedString682(), StringTable.Ni(), StringTable.bm() }.Contains(GetString(stored, StringTable.bK())), StringTable.Nx());
            return stored;
        }

        /// <summary>
        /// Overwrites the store entry keyed by the wallet's sender address.
        /// </summary>
        private void SaveWallet(Dictionary<string, object> wallet) {
            walletCrypto.Save(BuildStorageKey(GetString(wallet, StringTable.Np())), wallet);
        }

        /// <summary>
        /// Shapes a stored transfer for display. NP() repeats the Ny() value. The fee is the nb()
        /// value once CompleteTransaction has set it, and NW() before that. Status nB() shows as
        /// Hm(), and a missing nc() count becomes CI().
        /// </summary>
        private Dictionary<string, object> MapWalletSummary(Dictionary<string, object> wallet) {
            return new Dictionary<string, object> {
                { StringTable.NP(), GetString(wallet, StringTable.Ny()) },
                { StringTable.Ny(), GetString(wallet, StringTable.Ny()) },
                { StringTable.Np(), GetString(wallet, StringTable.Np()) },
                { StringTable.NQ(), GetString(wallet, StringTable.NQ()) },
                { StringTable.na(), GetString(wallet, StringTable.na()) },
                { StringTable.NW(), string.IsNullOrEmpty(GetString(wallet, StringTable.nb())) ? GetString(wallet, StringTable.NW()) : GetString(wallet, StringTable.nb()) },
                { StringTable.bK(), GetString(wallet, StringTable.bK()) == StringTable.nB() ? StringTable.Hm() : GetString(wallet, StringTable.bK()) },
                { StringTable.nC(), GetValue(wallet, StringTable.nC()) },
                { StringTable.nc(), GetValue(wallet, StringTable.nc()) ?? StringTable.CI() } };
        }

        /// <summary>
        /// Publishes a stored transfer as the current summary, state, sender and operation id under
        /// syncLock. Once CanSubmit fails it does nothing, so results from a command run before a
        /// device change are dropped.
        /// </summary>
        private void SetPendingOperation(Dictionary<string, object> wallet, string operationId) {
            lock (syncLock) {
                if (!CanSubmit()) {
                    return;
                }
                transferSummary = MapWalletSummary(wallet);
                transferState = GetString(transferSummary, StringTable.bK());
                transferSender = GetString(wallet, StringTable.Np());
                transferOperationId = operationId;
            }
        }

        /// <summary>
        /// Runs after each load. For a balance in the CachedString550() state it restores the
        /// sender's stored transfer, if there is one. A store entry that fails its checks shows as
        /// a bm() transfer with the error text, again only while CanSubmit holds.
        /// </summary>
        private void ApplyStoredWallet(Dictionary<string, object> balance) {
            if (GetString(balance, StringTable.CachedString549()) != StringTable.CachedString550()) {
                return;
            }
            string address = GetString(balance, StringTable.Hx());
            string operationId = GetString(balance, StringTable.bt());
            try {
                Dictionary<string, object> stored = LoadStoredWallet(address);
                if (stored != null) {
                    SetPendingOperation(stored, operationId);
                }
            } catch (Exception ex) {
                lock (syncLock) {
                    if (CanSubmit()) {
                        transferError = DescribeWalletError(ex);
                        transferState = StringTable.bm();
                        transferSender = address;
                        transferOperationId = operationId;
                    }
                }
            }
        }

        /// <summary>
        /// Follows a sent transaction by its Ny() hash. With a receipt, it checks the hash, sender
        /// and recipient, gas used within the stored Nu() limit, and a price equal to the stored
        /// NV(). It also checks that the receipt's block hash matches, the block is not ahead of
        /// the latest, and the status is 0 or 1. Without a receipt, a matching pending transaction
        /// becomes CachedString682() and an unknown one Hm(). The record is saved and published
        /// either way.
        /// </summary>
        private void CompleteTransaction(string rpcUrl, Dictionary<string, object> wallet, string operationId) {
            string txHash = GetString(wallet, StringTable.Ny());
            object receipt = this.SendRpcRequest(rpcUrl, StringTable.nD(), new object[] { txHash });
            if (receipt != null) {
                Dictionary<string, object> receiptData = AsDictionary(receipt);
                BigInteger blockNumber = ParseHexBigInteger(GetValue(receiptData, StringTable.nC()));
                BigInteger gasUsed = ParseHexBigInteger(GetValue(receiptData, StringTable.nd()));
                BigInteger effectiveGasPrice = ParseHexBigInteger(GetValue(receiptData, StringTable.nE()));
                RequireCondition(EqualsIgnoreCase(GetString(receiptData, StringTable.Ny()), txHash) && EqualsIgnoreCase(GetString(receiptData, StringTable.Np()), GetString(wallet, StringTable.Np())) && EqualsIgnoreCase(GetString(receiptData, StringTable.NQ()), GetString(wallet, StringTable.NQ())) && gasUsed <= ParseUint256(GetString(wallet, StringTable.Nu()), StringTable.Nx()) && effectiveGasPrice == ParseUint256(GetString(wallet, StringTable.NV()), StringTable.Nx()), StringTable.ne());
                Dictionary<string, object> block = AsDictionary(this.SendRpcRequest(rpcUrl, StringTable.NO(), new object[] { ToHexString(blockNumber), false }));
                RequireCondition(EqualsIgnoreCase(GetString(block, StringTable.NP()), GetString(receiptData, StringTable.nF())), StringTable.nf());
                BigInteger latestBlock = ParseHexBigInteger(this.SendRpcRequest(rpcUrl, StringTable.nG(), new object[0]));
                RequireCondition(latestBlock >= blockNumber, StringTable.nf());
                BigInteger receiptStatus = ParseHexBigInteger(GetValue(receiptData, StringTable.bK()));
                RequireCondition(receiptStatus == 0 || receiptStatus == 1, StringTable.ne());
                wallet[StringTable.nC()] = blockNumber.ToString(CultureInfo.InvariantCulture);
                // Confirmations count the receipt's block itself: block 100 with latest block 100
                // gives 1, and latest block 101 gives 2.
                wallet[StringTable.nc()] = (latestBlock - blockNumber + 1).ToString(CultureInfo.InvariantCulture);
                wallet[StringTable.nb()] = (gasUsed * effectiveGasPrice).ToString(CultureInfo.InvariantCulture);
                // Fewer than two confirmations keeps CachedString682(). From two on, receipt
                // status 1 gives Ni() and status 0 gives bm().
                wallet[StringTable.bK()] = latestBlock - blockNumber + 1 < 2 ? StringTable.CachedString682() : receiptStatus == 1 ? StringTable.Ni() : StringTable.bm();
            } else {
                Dictionary<string, object> pending = this.SendRpcRequest(rpcUrl, StringTable.ng(), new object[] { txHash }) as Dictionary<string, object>;
                if (pending != null) {
                    RequireCondition(EqualsIgnoreCase(GetString(pending, StringTable.NP()), txHash) && EqualsIgnoreCase(GetString(pending, StringTable.Np()), GetString(wallet, StringTable.Np())) && EqualsIgnoreCase(GetString(pending, StringTable.NQ()), GetString(wallet, StringTable.NQ())) && ParseHexBigInteger(GetValue(pending, StringTable.Nq())) == ParseUint256(GetString(wallet, StringTable.na()), StringTable.Nx()) && ParseHexBigInteger(GetValue(pending, StringTable.CachedString388())) == ParseUint256(GetString(wallet, StringTable.CachedString388()), StringTable.Nx()), StringTable.ne());
                    wallet[StringTable.bK()] = StringTable.CachedString682();
                } else {
                    wallet[StringTable.bK()] = StringTable.Hm();
                }
                // Without a receipt there is no block, and the count falls back to CI().
                wallet[StringTable.nC()] = null;
                wallet[StringTable.nc()] = StringTable.CI();
            }
            this.SaveWallet(wallet);
            this.SetPendingOperation(wallet, operationId);
            // For a final status the follow-up request runs. If it fails, the failure is ignored
            // and lastResponse stays as it was.
            if (IsFinalStatus(GetString(wallet, StringTable.bK()))) {
                try {
                    object response = this.PostRequest(GetString(wallet, StringTable.Np()));
                    lock (syncLock) {
                        if (CanSubmit()) {
                            lastResponse = response;
                        }
                    }
                } catch {
                }
                // A bm() outcome also sets the nH() error text, while submissions still hold.
                if (GetString(wallet, StringTable.bK()) == StringTable.bm()) {
                    lock (syncLock) {
                        if (CanSubmit()) {
                            transferError = StringTable.nH();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SHA-256 of the record's canonical JSON; empty for no record.
        /// </summary>
        private static string ComputeRecordDigest(Dictionary<string, object> record) {
            return record == null ? StringTable.m() : ComputeSha256Hex(Encoding.UTF8.GetBytes(SerializeCanonical(record)));
        }

        /// <summary>
        /// The message shown for a failed wallet step: the backend's own check messages are kept,
        /// anything else becomes the node's generic error, as SendRpcRequest does.
        /// </summary>
        private static string DescribeWalletError(Exception error) {
            return error is InvalidDataException ? error.Message : StringTable.NN();
        }

        /// <summary>
        /// Asks the signer for the wallet state of the selected record. The answer becomes the
        /// balance document for this session and record.
        /// </summary>
        private void LoadWalletState(string command, Dictionary<string, object> request) {
            // The signer call comes first, so a failure leaves every cached field as it was. After
            // it, the current record's bG() value and digest become sessionKey and expectedHash,
            // which IsCurrentSession then compares.
            Dictionary<string, object> reply = InvokeSigner(command, request);
            Dictionary<string, object> record = FindSavedRecord();
            balanceDocument = reply;
            chainDocument = reply;
            lastResponse = null;
            sessionKey = GetString(record, StringTable.bG());
            expectedHash = ComputeRecordDigest(record);
            loadedOperationId = GetString(reply, StringTable.bt());
            connectionStatus = GetString(reply, StringTable.CachedString549());
            agreementState = StringTable.m();
            isAwaitingData = true;
            // Runs last, so the restored transfer is matched to the new balance.
            ApplyStoredWallet(reply);
        }

        /// <summary>
        /// A wallet session exists: the wallet part was initialized from a chain profile.
        /// </summary>
        private bool HasWalletSession() {
            return sessionInfo != null && chainMonitor.WalletIntegrationEnabled;
        }

        /// <summary>
        /// The wallet grant is held once a sync has completed.
        /// </summary>
        private bool HasWalletGrant() {
            return HasWalletSession() && isSynced;
        }

        private bool IsClientReadOnly() {
            return chainMonitor.ClientReadOnly;
        }

        /// <summary>
        /// Whether the wallet action may be offered: a session is needed, and the actions that
        /// write (prepare, submit, refresh, retry) also need a client that is not read-only.
        /// </summary>
        private bool IsWalletActionAvailable(string action) {
            return HasWalletSession() && (!IsWalletWriteCommand(action) || !chainMonitor.ClientReadOnly);
        }

        private static bool RequiresWalletGrant(Dictionary<string, object> balance) {
            // BuildStatus calls this with a null balance when none is current, so GetBool then
            // gets null.
            return GetBool(balance, StringTable.lO());
        }

        /// <summary>
        /// The wallet store key of one kind of record for one id, bound to this chain.
        /// </summary>
        private string ResolveDataPath(string kind, string id) {
            // A null id is hashed as StringTable.m(), and ids are lowercased, so ids that differ
            // only in case share one key.
            return kind + ComputeSha256Hex(Encoding.UTF8.GetBytes(GetChainId() + StringTable.Z() + (id ?? StringTable.m()).ToLowerInvariant()));
        }

        private string GetChainId() {
            // ValidateRpcEndpoint compares this value with the node's chain id written in decimal.
            return GetString(sessionInfo, StringTable.Ch());
        }

        private Dictionary<string, object> GetSignerSession() {
            return sessionInfo;
        }

        /// <summary>
        /// One call to the signer behind the validated node endpoint; its answer must be a JSON
        /// object.
        /// </summary>
        private Dictionary<string, object> InvokeSigner(string method, Dictionary<string, object> request) {
            // The URL is checked on every call, but the node's chain id and genesis hash are
            // checked only by ValidateRpcEndpoint.
            Dictionary<string, object> reply = AsDictionary(SendRpcRequest(GetValidatedRpcUrl(), method, new object[] { request }));
            RequireCondition(reply != null, StringTable.NH());
            return reply;
        }

        /// <summary>
        /// The follow-up state request for a finished transfer of this sender.
        /// </summary>
        private object PostRequest(string address) {
            // Sends hm(), the same command RefreshState loads with, carrying only the sender under
            // Np().
            return InvokeSigner(StringTable.hm(), new Dictionary<string, object> { { StringTable.Np(), address } });
        }

        /// <summary>
        /// Aborts the request once the time is up; disposing the timer first cancels the abort.
        /// </summary>
        private static System.Threading.Timer StartAbortTimer(HttpWebRequest request, int milliseconds) {
            // Errors from Abort are swallowed inside the callback, so the timer thread does not
            // throw.
            return new System.Threading.Timer(state => { try { request.Abort(); } catch { } }, null, milliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Runs one wallet command off the request thread. HandleRequest gets the balance document
        /// and the page's request as they were when the command was queued; a failure is recorded
        /// only while submissions still hold for the device.
        /// </summary>
        private sealed class RequestWorker {
            public string command;
            public TerminalBackend owner;

            public void Run() {
                Dictionary<string, object> payload, request;
                lock (owner.syncLock) {
                    payload = owner.balanceDocument;
                    request = owner.pendingRequest;
                }
                // HandleRequest works on the snapshot, so a balance reloaded meanwhile is not seen
                // by this command.
                try {
                    owner.HandleRequest(command, payload, request);
                    // A completed sync is what grants the wallet (RequiresWalletGrant), unless the
                    // device changed while it ran.
                    if (command == StringTable.ActionWalletSync()) lock (owner.syncLock) if (owner.CanSubmit()) owner.isSynced = true;
                } catch (Exception error) {
                    lock (owner.syncLock) {
                        if (owner.CanSubmit()) owner.SetFailure(error);
                    }
                } finally {
                    // Runs on success and failure alike, so a finished or failed command never
                    // leaves the running flag set.
                    lock (owner.syncLock) {
                        owner.isWalletCommandRunning = false;
                        owner.hasQueuedWalletCommand = false;
                        owner.pendingRequest = null;
                    }
                }
            }
        }
    }
}
