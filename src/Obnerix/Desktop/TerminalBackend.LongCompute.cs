/*
 * Runs a long GPU compute workload and its calibration, and a wallet transfer flow that prepares,
 * signs and broadcasts a transaction. HandleRequest checks the payload against the request and
 * records the sender and operation under syncLock. It then routes by command: refresh a stored
 * record, confirm one by reference, prepare a transfer with a 120-second expiry, or sign and send
 * a prepared one. Initialize loads the policy and starts a one-second timer whose ticks call
 * PollLongComputeJob under syncLock. StartLongComputeJob takes a device-folder lock and starts or
 * resumes the job, and later polls sample power, checkpoint the energy ledger and drop the lock
 * once the job ends. Calibration runs on a pool task, and its result is written to the settings
 * file on the poll after it completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using Resources;
using Obnerix.ComputeV1;
using Obnerix.Security;

namespace Obnerix.Desktop
{
    public sealed partial class TerminalBackend : IDisposable
    {
        private string kernelPath;
        /// <summary>
        /// Set by Initialize next to the binary; Initialize reads it once to load workloadPolicy.
        /// </summary>
        private string policyPath;
        /// <summary>
        /// Device folder of the current or restored run; SaveEnergyCheckpoint does nothing while
        /// this is null or empty.
        /// </summary>
        private string runDirectory;
        /// <summary>
        /// Null when the policy file is absent or failed to load or validate; the status builders
        /// then report nulls and the start methods throw through ValidatePolicy.
        /// </summary>
        private WorkloadPolicy workloadPolicy;
        /// <summary>
        /// Last progress read from the job or a checkpoint; GetJobStatus returns null while it is
        /// null.
        /// </summary>
        private WorkloadProgress workloadProgress;
        private Timer pollTimer;
        /// <summary>
        /// Cancels the calibration task; StartCalibration disposes the previous source before
        /// replacing it.
        /// </summary>
        private CancellationTokenSource calibrationCts;
        /// <summary>
        /// A clone of the selected GPU taken when calibration starts; the finished profile is
        /// stored under its DeviceId.
        /// </summary>
        private GpuInfo calibrationDevice;
        /// <summary>
        /// Set once RecordResult has succeeded for the finished job, so a later poll does not
        /// record it again.
        /// </summary>
        private bool isResultRecorded;
        /// <summary>
        /// True only while RecordResult runs, and reset in a finally block even if it throws.
        /// </summary>
        private bool isApplyingResult;
        /// <summary>
        /// The open device-folder lock file; holding it is the compute device lease.
        /// </summary>
        private FileStream deviceLockStream;
        /// <summary>
        /// The long compute run's clock: seconds counted before the running interval, and the interval.
        /// </summary>
        private double baseRunSeconds;
        /// <summary>
        /// Null while the clock is stopped; UpdateEnergyClock then leaves ObservedRunSeconds as it
        /// is.
        /// </summary>
        private Stopwatch runStopwatch;

        /// <summary>
        /// Carries out a wallet command synchronously, guarding each step with RequireCondition and
        /// its own message. The sign path loads key material only after the prepared transfer, its
        /// binding and a fresh estimate have all matched.
        /// </summary>
        private void HandleRequest(string command, Dictionary<string, object> payload, Dictionary<string, object> request)
        {
            string selectedAddress = GetString(payload, StringTable.bt());
            string selectedPublicKey = GetString(payload, StringTable.Hx());
            // The request must name the same value that was read into selectedAddress from the
            // payload.
            RequireCondition(GetString(request, StringTable.lM()) == selectedAddress, StringTable.lN());
            // The wallet key file for this address must exist. When RequiresWalletGrant holds for
            // the payload, the backend must also be synced.
            RequireCondition(GetString(payload, StringTable.CachedString549()) == StringTable.CachedString550() && walletCrypto.Exists(ResolveDataPath(StringTable.MN(), selectedAddress)) && (!RequiresWalletGrant(payload) || isSynced), StringTable.md());
            // The public key must match the pattern and must not equal the one fixed value it is
            // compared against.
            RequireCondition(Regex.IsMatch(selectedPublicKey, StringTable.Lx()) && !EqualsIgnoreCase(selectedPublicKey, StringTable.CachedString492()), StringTable.nh());
            // Sender and operation id are recorded under the lock, after CanSubmit. BuildResponse
            // later shows transfer details only for a balance document that matches these two
            // values.
            lock (syncLock)
            {
                RequireCondition(CanSubmit(), StringTable.Mn());
                transferSender = selectedPublicKey;
                transferOperationId = selectedAddress;
                SetOperationStatus(command);
            }
            string rpcUrl = ValidateRpcEndpoint();
            Dictionary<string, object> stored = LoadStoredWallet(selectedPublicKey);
            // Refresh command: brings a stored record up to date. With no stored record, it resets
            // the visible transfer state to idle, but only if submission is still allowed.
            if (command == StringTable.hz())
            {
                if (stored != null)
                {
                    CompleteTransaction(rpcUrl, stored, selectedAddress);
                    return;
                }
                // CanSubmit is checked again because the state may have changed since the first
                // lock was released.
                lock (syncLock)
                {
                    if (CanSubmit())
                    {
                        transferState = StringTable.hC();
                        transferSummary = null;
                    }
                }
                return;
            }
            if (command == StringTable.IA())
            {
                // Confirm command: the reference must match the pattern and equal the hash stored
                // in the record for this address.
                string reference = GetString(request, StringTable.nI());
                RequireCondition(stored != null && GetString(stored, StringTable.bt()) == selectedAddress && Regex.IsMatch(reference, StringTable.CachedString528()) && EqualsIgnoreCase(reference, GetString(stored, StringTable.Ny())), StringTable.ni());
                CompleteTransaction(rpcUrl, stored, selectedAddress);
                // After the refresh, the record is resent only if its status is the one
                // CompleteRequest writes when sending fails.
                if (GetString(stored, StringTable.bK()) != StringTable.Hm())
                {
                    return;
                }
                AssertCanSubmit();
                CompleteRequest(rpcUrl, stored, selectedAddress);
                return;
            }
            // For the remaining commands, an unfinished stored record is refreshed first and must
            // then be final. This blocks a new transfer while an earlier one is still open.
            if (stored != null && !IsFinalStatus(GetString(stored, StringTable.bK())))
            {
                CompleteTransaction(rpcUrl, stored, selectedAddress);
                RequireCondition(IsFinalStatus(GetString(stored, StringTable.bK())), StringTable.nJ());
            }
            // Prepare command: the amount is converted, the recipient is normalized by the signer,
            // and the estimate is stamped with a new id, address, device, chain, sender, recipient
            // and amount.
            if (command == StringTable.hy())
            {
                string amount = ToWeiString(GetString(request, StringTable.nj()));
                Dictionary<string, object> normalized = InvokeSigner(StringTable.nK(), new Dictionary<string, object>
                {
                    { StringTable.NQ(), GetString(request, StringTable.NQ()).Trim() }
                });
                string recipient = GetString(normalized, StringTable.NQ());
                Dictionary<string, object> prepared = EstimateTransaction(rpcUrl, selectedPublicKey, recipient, amount);
                prepared[StringTable.NY()] = Guid.NewGuid().ToString(StringTable.CachedString547());
                prepared[StringTable.bt()] = selectedAddress;
                prepared[StringTable.BS()] = authorizedDeviceId;
                prepared[StringTable.Ch()] = GetChainId();
                prepared[StringTable.Np()] = selectedPublicKey;
                prepared[StringTable.NQ()] = recipient;
                prepared[StringTable.na()] = amount;
                // Expiry is 120 seconds ahead; at Unix time 1,000,000 it is stored as "1000120".
                prepared[StringTable.lS()] = (GetUnixTimeSeconds() + 120L).ToString(CultureInfo.InvariantCulture);
                lock (syncLock)
                {
                    RequireCondition(CanSubmit(), StringTable.Mn());
                    // A revision change since the estimate fails with the same message used later
                    // when the estimate has moved.
                    RequireCondition(currentRevision == expectedRevision, StringTable.nk());
                    preparedTransfer = prepared;
                    transferState = StringTable.NJ();
                    transferError = StringTable.m();
                }
                return;
            }
            // Any other command must be the sign command, otherwise it fails here.
            RequireCondition(command == StringTable.hZ(), StringTable.mF());
            string requestId = GetString(request, StringTable.NY());
            // A sign request that repeats the stored record's id only refreshes that record, so
            // the same transfer is never signed twice.
            if (stored != null && GetString(stored, StringTable.NY()) == requestId)
            {
                CompleteTransaction(rpcUrl, stored, selectedAddress);
                return;
            }
            Dictionary<string, object> pending;
            lock (syncLock)
            {
                // A copy is taken under the lock so the checks and signing below work on a stable
                // snapshot even if preparedTransfer is replaced meanwhile.
                pending = preparedTransfer == null ? null : new Dictionary<string, object>(preparedTransfer);
            }
            // The prepared transfer must exist, and its id must match both the pattern and the
            // request id.
            RequireCondition(pending != null && Regex.IsMatch(requestId, StringTable.cV()) && GetString(pending, StringTable.NY()) == requestId, StringTable.nL());
            // The prepared transfer stays bound to the address, authorized device, chain and
            // sender that were current when it was prepared.
            RequireCondition(GetString(pending, StringTable.bt()) == selectedAddress && EqualsIgnoreCase(GetString(pending, StringTable.BS()), authorizedDeviceId) && GetString(pending, StringTable.Ch()) == GetChainId() && EqualsIgnoreCase(GetString(pending, StringTable.Np()), selectedPublicKey), StringTable.nl());
            // Expiry is strict: at the stored second itself, signing is refused.
            RequireCondition(ParseUint256(GetString(pending, StringTable.lS()), StringTable.nM()) > GetUnixTimeSeconds(), StringTable.nm());
            // A fresh estimate must agree on all five compared fields. If any one has changed, the
            // user must prepare again.
            Dictionary<string, object> current = EstimateTransaction(rpcUrl, selectedPublicKey, GetString(pending, StringTable.NQ()), GetString(pending, StringTable.na()));
            string[] comparedKeys = new string[] { StringTable.Nu(), StringTable.NV(), StringTable.CachedString388(), StringTable.NW(), StringTable.Nw() };
            foreach (string key in comparedKeys)
            {
                RequireCondition(GetString(current, key) == GetString(pending, key), StringTable.nk());
            }
            // Checked once more just before the key material is loaded.
            AssertCanSubmit();
            Dictionary<string, object> keyMaterial = null;
            Dictionary<string, object> signed;
            try
            {
                keyMaterial = walletCrypto.Load(ResolveDataPath(StringTable.MN(), selectedAddress));
                signed = InvokeSigner(StringTable.nN(), new Dictionary<string, object>
                {
                    { StringTable.lr(), keyMaterial },
                    { StringTable.CachedString553(), GetSignerSession() },
                    { StringTable.bt(), selectedAddress },
                    { StringTable.nn(), selectedPublicKey },
                    { StringTable.nO(), new Dictionary<string, object>
                        {
                            { StringTable.Ch(), GetChainId() },
                            { StringTable.NQ(), GetString(pending, StringTable.NQ()) },
                            { StringTable.Nq(), GetString(pending, StringTable.na()) },
                            { StringTable.CachedString388(), (long)ParseUint256(GetString(pending, StringTable.CachedString388()), StringTable.Nt()) },
                            { StringTable.Nu(), GetString(pending, StringTable.Nu()) },
                            { StringTable.NV(), GetString(pending, StringTable.NV()) },
                            { StringTable.Cx(), StringTable.aJ() }
                        } }
                });
            }
            finally
            {
                // The loaded key dictionary is emptied in finally, whether signing succeeds or
                // throws.
                if (keyMaterial != null)
                {
                    keyMaterial.Clear();
                }
            }
            string signedPayload = GetString(signed, StringTable.NZ());
            string payloadHash = GetString(signed, StringTable.Ny());
            // Signer output is accepted only if its sender matches, the payload fits the pattern,
            // and the payload's hex digest equals the hash the signer reported.
            RequireCondition(EqualsIgnoreCase(GetString(signed, StringTable.Np()), selectedPublicKey) && Regex.IsMatch(signedPayload, StringTable.Nz()) && EqualsIgnoreCase(HexDigestHasher.ComputeHexDigest(signedPayload), payloadHash), StringTable.no());
            // The signed record is built from the pending copy plus session fields, then saved
            // before broadcast. The signed payload is therefore on disk even if sending fails.
            stored = new Dictionary<string, object>(pending);
            stored[StringTable.CF()] = StringTable.NX();
            stored[StringTable.CM()] = GetString(sessionInfo, StringTable.CM());
            stored[StringTable.Ci()] = GetString(sessionInfo, StringTable.Ci());
            stored[StringTable.NZ()] = signedPayload;
            stored[StringTable.Ny()] = payloadHash;
            stored[StringTable.bK()] = StringTable.nB();
            stored[StringTable.nP()] = GetUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            SaveWallet(stored);
            lock (syncLock)
            {
                // The prepared transfer is dropped only while submission is still allowed.
                if (CanSubmit())
                {
                    preparedTransfer = null;
                }
            }
            CompleteRequest(rpcUrl, stored, selectedAddress);
        }

        /// <summary>
        /// Broadcasts the stored signed payload. Success requires the RPC reply to equal the stored
        /// hash, case-insensitively. Any exception, including a mismatch, marks the record with the
        /// failed status instead. The record is saved and set as pending either way.
        /// </summary>
        private void CompleteRequest(string rpcUrl, Dictionary<string, object> record, string address)
        {
            try
            {
                object response = SendRpcRequest(rpcUrl, StringTable.np(), new object[] { GetString(record, StringTable.NZ()) }, true);
                RequireCondition(EqualsIgnoreCase(response as string, GetString(record, StringTable.Ny())), StringTable.nQ());
                record[StringTable.bK()] = StringTable.CachedString682();
            }
            catch
            {
                record[StringTable.bK()] = StringTable.Hm();
            }
            SaveWallet(record);
            SetPendingOperation(record, address);
            lock (syncLock)
            {
                // The visible error is set only when sending failed and submission is still
                // allowed.
                if (CanSubmit() && GetString(record, StringTable.bK()) == StringTable.Hm())
                {
                    transferError = StringTable.nQ();
                }
            }
        }

        /// <summary>
        /// Builds the status shown to the interface. Job details appear only when the balance
        /// document matches the wallet and key recorded by HandleRequest. The prepared transfer
        /// appears only while unexpired.
        /// </summary>
        private object BuildResponse(Dictionary<string, object> balance)
        {
            bool authorized = balance != null && GetString(balance, StringTable.CachedString549()) == StringTable.CachedString550() && GetString(balance, StringTable.bt()) == transferOperationId && EqualsIgnoreCase(GetString(balance, StringTable.Hx()), transferSender);
            // Compared in whole Unix seconds, the same way as the expiry check in HandleRequest.
            bool preparedTransferValid = authorized && preparedTransfer != null && ParseUint256(GetString(preparedTransfer, StringTable.lS()), StringTable.nM()) > GetUnixTimeSeconds();
            string state = authorized ? transferState : StringTable.hC();
            // An expired prepared transfer drops the visible state back to idle, even if transferState
            // still shows it as held.
            if (state == StringTable.NJ() && !preparedTransferValid)
            {
                state = StringTable.hC();
            }
            return new Dictionary<string, object>
            {
                { StringTable.bK(), state },
                { StringTable.bp(), isWalletCommandRunning && IsWalletWriteCommand(walletCommand) && CanSubmit() },
                { StringTable.bn(), authorized ? transferError : StringTable.m() },
                { StringTable.nq(), preparedTransferValid ? preparedTransfer : null },
                { StringTable.nO(), authorized ? transferSummary : null }
            };
        }

        /// <summary>
        /// A failed load or validation leaves the policy null and keeps the message in
        /// workloadError. The poll timer starts either way, with a one-second delay and period.
        /// </summary>
        private void Initialize()
        {
            kernelPath = Path.Combine(Path.GetDirectoryName(binaryPath), StringTable.kW());
            policyPath = Path.Combine(Path.GetDirectoryName(binaryPath), StringTable.nR());
            try
            {
                if (File.Exists(policyPath))
                {
                    workloadPolicy = serializer.Deserialize<WorkloadPolicy>(File.ReadAllText(policyPath, Encoding.UTF8));
                }
                if (workloadPolicy != null)
                {
                    ValidatePolicy();
                }
            }
            catch (Exception ex)
            {
                workloadPolicy = null;
                workloadError = ex.Message;
            }
            pollTimer = new Timer(OnPollTimer, null, 1000, 1000);
        }

        private void ValidatePolicy()
        {
            // The range is 1 to 9007198986174463 work units. Both reference values must be
            // positive and finite; NaN needs its own test because NaN <= 0 is false.
            if (workloadPolicy == null || string.IsNullOrWhiteSpace(workloadPolicy.Id) ||
                workloadPolicy.TotalWorkUnits <= 0 || workloadPolicy.TotalWorkUnits > 9007198986174463L ||
                workloadPolicy.ReferenceSeconds <= 0 || double.IsNaN(workloadPolicy.ReferenceSeconds) || double.IsInfinity(workloadPolicy.ReferenceSeconds) ||
                workloadPolicy.ReferenceUnitsPerSecond <= 0 || double.IsNaN(workloadPolicy.ReferenceUnitsPerSecond) || double.IsInfinity(workloadPolicy.ReferenceUnitsPerSecond))
            {
                throw new InvalidDataException(PickMessage(StringTable.nr(), StringTable.nS()));
            }
            // The kernel asset must be present, and its hash must equal the policy's KernelHash,
            // ignoring case.
            if (!ReleaseAssets.Has(StringTable.kW()) || !EqualsIgnoreCase(ReleaseAssets.Hash(StringTable.kW()), workloadPolicy.KernelHash))
            {
                throw new InvalidDataException(PickMessage(StringTable.ns(), StringTable.nT()));
            }
        }

        private string GetDeviceDirectory(GpuInfo gpu)
        {
            return GetCacheDirectory(ResolveDeviceId(gpu));
        }

        /// <summary>
        /// The folder name is the SHA-256 hex of the device id, a separator and the policy Id. Each
        /// device and policy pair gets its own folder, and a new policy Id starts a fresh one.
        /// Requires a loaded policy.
        /// </summary>
        private string GetCacheDirectory(string deviceId)
        {
            return Path.Combine(Path.Combine(cacheDirectory, StringTable.Le()),
                ComputeSha256Hex(Encoding.UTF8.GetBytes(deviceId + StringTable.S() + workloadPolicy.Id)));
        }

        /// <summary>
        /// The legacy id is used only when the current id's folder has no checkpoint file and the
        /// legacy folder has one. An existing run therefore continues where it was saved.
        /// </summary>
        private string ResolveDeviceId(GpuInfo gpu)
        {
            if (!string.IsNullOrEmpty(gpu.LegacyDeviceId) &&
                !File.Exists(Path.Combine(GetCacheDirectory(gpu.DeviceId), StringTable.ac())) &&
                File.Exists(Path.Combine(GetCacheDirectory(gpu.LegacyDeviceId), StringTable.ac())))
            {
                return gpu.LegacyDeviceId;
            }
            return gpu.DeviceId;
        }

        /// <summary>
        /// Looks up by DeviceId first and falls back to LegacyDeviceId. Returns null when the GPU
        /// or the profile map is missing.
        /// </summary>
        private Dictionary<string, object> FindCalibration(GpuInfo gpu)
        {
            Dictionary<string, object> map = GetValue(calibrationStore, StringTable.nt()) as Dictionary<string, object>;
            if (gpu == null || map == null)
            {
                return null;
            }
            Dictionary<string, object> profile = GetValue(map, gpu.DeviceId) as Dictionary<string, object>;
            if (profile == null && !string.IsNullOrEmpty(gpu.LegacyDeviceId))
            {
                profile = GetValue(map, gpu.LegacyDeviceId) as Dictionary<string, object>;
            }
            return profile;
        }

        /// <summary>
        /// Starts or resumes the long compute run on the selected GPU. It takes the device-folder
        /// lease, restores the saved energy ledger and clock, resets the per-run counters, then
        /// polls once.
        /// </summary>
        private void StartLongComputeJob(Dictionary<string, object> args)
        {
            if (IsBusy())
            {
                throw new InvalidOperationException(PickMessage(StringTable.nU(), StringTable.nu()));
            }
            if (devices.Count == 0)
            {
                RefreshDevices();
            }
            GpuInfo gpu = GetSelectedGpu();
            if (gpu == null || string.IsNullOrEmpty(gpu.ComputeDeviceKey))
            {
                throw new InvalidOperationException(PickMessage(StringTable.nV(), StringTable.nv()));
            }

            statusSnapshot = LoadCacheDocument();
            Dictionary<string, object> record = FindSavedRecord();
            bool computeAssetsVerified = workloadPolicy != null && File.Exists(Path.Combine(GetDeviceDirectory(gpu), StringTable.ac()));
            // Asking for the hG path without a verified checkpoint throws before any lease is
            // taken.
            if (GetBool(args, StringTable.hG()) && !computeAssetsVerified)
            {
                throw new InvalidOperationException(PickMessage(StringTable.nW(), StringTable.nw()));
            }
            // With a saved record, the run continues only if the In flag is set and the record is
            // valid, or if the hG flag is set, assets are verified and the record is valid.
            // Otherwise the status is set and nothing starts.
            if (record != null)
            {
                if (!GetBool(args, StringTable.In()) || !IsWalletRecordValid(record))
                {
                    if (!GetBool(args, StringTable.hG()) || !computeAssetsVerified || !IsWalletRecordValid(record))
                    {
                        SetStatus(StringTable.If(), PickMessage(StringTable.nX(), StringTable.nx()));
                        return;
                    }
                }
            }
            ValidatePolicy();
            workloadError = StringTable.m();
            string computeDirectory = GetDeviceDirectory(gpu);
            Directory.CreateDirectory(computeDirectory);
            try
            {
                // FileShare.None makes a second open of the lock file fail. That IOException is
                // rethrown with a readable message.
                deviceLockStream = new FileStream(Path.Combine(computeDirectory, StringTable.nY()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw new IOException(PickMessage(StringTable.ny(), StringTable.nZ()));
            }
            // From here on, any failure stops the clock and releases the lease before rethrowing,
            // so a failed start leaves the folder unlocked.
            try
            {
                workloadEnergyLedger = LoadComputeEnergy(computeDirectory);
                // The clock resumes from the ledger's saved seconds. With 300 seconds saved, 45
                // seconds later ObservedRunSeconds reads 345.
                baseRunSeconds = workloadEnergyLedger.ObservedRunSeconds;
                runStopwatch = Stopwatch.StartNew();
                calibrationState = StringTable.m();
                runDirectory = computeDirectory;
                activeDevice = CloneGpu(gpu);
                // The resolved id can be the legacy one, so the job keeps using the folder that
                // holds the checkpoint.
                activeDevice.DeviceId = ResolveDeviceId(gpu);
                isResultRecorded = false;
                cancelRequested = false;
                jobProgress = null;
                workloadProgress = null;
                powerSamples.Clear();
                attemptCount = 0;
                completedWorkItems = 0;
                priorAttemptSeconds = 0;
                lastPowerSampleUtc = DateTime.MinValue;
                currentPowerW = null;
                energyWh = null;
                string kernelText = ReleaseAssets.ReadText(StringTable.kW());
                string artworkText = ReleaseAssets.ReadText(StringTable.Ip());
                // A fresh output folder is named by a new GUID; only a new start uses it.
                string outputDirectory = Path.Combine(Path.Combine(cacheDirectory, StringTable.bB()), Guid.NewGuid().ToString(StringTable.CachedString547()));
                // On resume, the artwork is chosen by the hash saved in the checkpoint rather than
                // the current release's artwork.
                if (File.Exists(Path.Combine(computeDirectory, StringTable.ac())))
                {
                    WorkloadCheckpoint persistedCheckpoint;
                    byte[] persistedPublicKey;
                    LongComputeJob.ReadCheckpoint(Path.Combine(computeDirectory, StringTable.ac()), out persistedCheckpoint, out persistedPublicKey);
                    artworkText = ReleaseAssets.ReadArtworkByHash(persistedCheckpoint.ArtworkKernelHash);
                    computeJob = LongComputeJob.Resume(gpu.ComputeDeviceKey, activeDevice.DeviceId, kernelText, artworkText, workloadPolicy, computeDirectory);
                }
                else
                {
                    computeJob = LongComputeJob.Start(gpu.ComputeDeviceKey, activeDevice.DeviceId, kernelText, artworkText, outputDirectory, workloadPolicy, computeDirectory, null);
                }
                SetStatus(StringTable.de(), PickMessage(StringTable.nz(), StringTable.OA()));
                PollLongComputeJob();
            }
            catch
            {
                StopEnergyClock();
                ReleaseComputeDeviceLease();
                throw;
            }
        }

        /// <summary>
        /// A running calibration is cancelled in preference to the job. Otherwise the job is
        /// cancelled, the interval is broken, the ledger is saved, and the poll picks up the
        /// resulting state.
        /// </summary>
        private void CancelJob()
        {
            if (calibrationCts != null && calibrationTask != null)
            {
                calibrationCts.Cancel();
                return;
            }
            if (computeJob == null)
            {
                return;
            }
            computeJob.Cancel();
            workloadEnergyLedger.BreakInterval();
            SaveEnergyCheckpoint();
            PollLongComputeJob();
        }

        /// <summary>
        /// Checks run before anything changes. The calibration then runs on a pool task through
        /// CalibrationContext, with the token passed both to Task.Run and to the calibration
        /// itself.
        /// </summary>
        private void StartCalibration()
        {
            CalibrationContext context = new CalibrationContext();
            context.owner = this;
            if (IsBusy())
            {
                throw new InvalidOperationException(PickMessage(StringTable.Oa(), StringTable.OB()));
            }
            if (devices.Count == 0)
            {
                RefreshDevices();
            }
            GpuInfo source = GetSelectedGpu();
            if (source == null || string.IsNullOrEmpty(source.ComputeDeviceKey))
            {
                throw new InvalidOperationException(PickMessage(StringTable.Ob(), StringTable.OC()));
            }
            ValidatePolicy();
            calibrationError = StringTable.m();
            jobProgress = null;
            calibrationState = StringTable.Oc();
            SetStatus(StringTable.de(), PickMessage(StringTable.OD(), StringTable.Od()));
            calibrationDevice = CloneGpu(source);
            context.source = ReleaseAssets.ReadText(StringTable.kW());
            if (calibrationCts != null)
            {
                calibrationCts.Dispose();
            }
            calibrationCts = new CancellationTokenSource();
            context.token = calibrationCts.Token;
            calibrationTask = Task.Run<WorkloadCalibration>(new Func<WorkloadCalibration>(context.Run), context.token);
        }

        /// <summary>
        /// Handles a completed calibration task first, then advances the compute job. It samples
        /// power and checkpoints the ledger on fixed intervals and ends the run on a terminal
        /// state. Called by the timer, by StartLongComputeJob and by CancelJob.
        /// </summary>
        private void PollLongComputeJob()
        {
            if (calibrationTask != null && calibrationTask.IsCompleted)
            {
                // The task field is cleared before inspection, so each completed task is handled
                // exactly once.
                Task<WorkloadCalibration> completed = calibrationTask;
                calibrationTask = null;
                if (completed.IsFaulted)
                {
                    calibrationState = StringTable.IU();
                    // The base exception's message is kept, and this tick returns without polling
                    // the compute job.
                    calibrationError = completed.Exception.GetBaseException().Message;
                    return;
                }
                if (completed.IsCanceled)
                {
                    calibrationState = StringTable.It();
                    // After a cancel, the saved checkpoint progress is reloaded for display.
                    RestoreCheckpoint();
                    return;
                }
                try
                {
                    calibrationError = StringTable.m();
                    WorkloadCalibration result = completed.Result;
                    // The settings file is read, changed and written under a lock with a 10-second
                    // retry, so concurrent writers do not drop each other's profiles.
                    using (FileOpener.OpenWithRetry(cacheDirectory, StringTable.Jk(), 10000, CancellationToken.None, StringTable.JL()))
                    {
                        Dictionary<string, object> file = ReadCacheFile(settingsPath, false) ?? new Dictionary<string, object>();
                        Dictionary<string, object> profiles = GetValue(file, StringTable.nt()) as Dictionary<string, object> ?? new Dictionary<string, object>();
                        // The profile is keyed by the calibrated device's DeviceId and replaces
                        // any earlier one for that id.
                        profiles[calibrationDevice.DeviceId] = new Dictionary<string, object>
                        {
                            { StringTable.OE(), result.UnitsPerSecond },
                            { StringTable.iV(), workloadPolicy.KernelHash },
                            { StringTable.Oe(), calibrationDevice.DriverVersion },
                            { StringTable.OF(), calibrationDevice.Name },
                            { StringTable.Of(), DateTime.UtcNow.ToString(StringTable.ai()) },
                            { StringTable.OG(), result.MeasuredActiveSeconds },
                            { StringTable.Og(), result.MeasuredWorkUnits },
                            { StringTable.OH(), StringTable.Oh() }
                        };
                        file[StringTable.nt()] = profiles;
                        WriteJsonAtomically(settingsPath, file);
                        // Keeps the in-memory store equal to what was written, so rate lookups see
                        // the new profile at once.
                        calibrationStore = file;
                    }
                    calibrationState = StringTable.OI();
                }
                catch (Exception ex)
                {
                    calibrationState = StringTable.IU();
                    calibrationError = ex.Message;
                    return;
                }
                RestoreCheckpoint();
            }
            if (computeJob == null)
            {
                return;
            }
            UpdateEnergyClock();
            WorkloadProgress progress = computeJob.Poll();
            workloadProgress = progress;
            if (!progress.IsFinished)
            {
                // Power is sampled at most every 0.7 seconds; with the one-second timer this is
                // usually once per tick.
                if (DateTime.UtcNow.Subtract(lastPowerSampleUtc).TotalSeconds >= 0.7)
                {
                    lastPowerSampleUtc = DateTime.UtcNow;
                    List<GpuSample> samples = GetSamples();
                    ApplyTelemetry(samples);
                    GpuSample sample = FindMatchingSample(activeDevice, samples);
                    currentPowerW = sample != null ? sample.Power : null;
                    UpdateEnergyClock();
                    workloadEnergyLedger.Sample(workloadEnergyLedger.ObservedRunSeconds, currentPowerW, sample != null ? sample.Temperature : null);
                    if (sample != null)
                    {
                        foreach (GpuInfo device in devices)
                        {
                            if (device.DeviceId == activeDevice.DeviceId)
                            {
                                ApplyTelemetry(device, sample);
                            }
                        }
                    }
                    // The ledger is saved at most every 10 seconds, timed from the last
                    // SaveEnergyCheckpoint.
                    if (DateTime.UtcNow.Subtract(lastCheckpointUtc).TotalSeconds >= 10d)
                    {
                        SaveEnergyCheckpoint();
                    }
                    // Polled again so the stored progress reflects the job after the time spent
                    // sampling.
                    progress = computeJob.Poll();
                    workloadProgress = progress;
                }
            }
            energyWh = workloadEnergyLedger.MeasuredWh;
            // On failure, the clock stops and the ledger is saved. The finally block clears the
            // job and releases the lease even if saving throws, and the error then surfaces to the
            // caller or to OnPollTimer.
            if (progress.State == StringTable.IU())
            {
                StopEnergyClock();
                workloadEnergyLedger.BreakInterval();
                try
                {
                    SaveEnergyCheckpoint();
                }
                finally
                {
                    computeJob = null;
                    ReleaseComputeDeviceLease();
                }
                throw new InvalidOperationException(progress.Error ?? StringTable.Oi());
            }
            // This state ends the run like failure and also clears the power reading, but returns
            // without raising an error.
            if (progress.State == StringTable.ad())
            {
                StopEnergyClock();
                workloadEnergyLedger.BreakInterval();
                currentPowerW = null;
                try
                {
                    SaveEnergyCheckpoint();
                }
                finally
                {
                    computeJob = null;
                    ReleaseComputeDeviceLease();
                }
                return;
            }
            // isResultRecorded marks the result as already recorded. It stops the finished state
            // being handled twice on later polls while the job reference is cleared.
            if (progress.State == StringTable.CachedString393() && !isResultRecorded)
            {
                StopEnergyClock();
                Result result = computeJob.GetResult();
                ReadVerifiedPixels(result);
                isApplyingResult = true;
                try
                {
                    RecordResult(result);
                }
                finally
                {
                    isApplyingResult = false;
                }
                isResultRecorded = true;
                workloadEnergyLedger.BreakInterval();
                currentPowerW = null;
                computeJob = null;
                // The lease is released even if saving fails, but workloadError is cleared only
                // after the save succeeds.
                try
                {
                    SaveEnergyCheckpoint();
                    workloadError = StringTable.m();
                }
                finally
                {
                    ReleaseComputeDeviceLease();
                }
            }
        }

        /// <summary>
        /// Rebuilds displayed progress from a saved checkpoint while nothing runs. Progress is
        /// cleared first, so with no checkpoint it stays null. An invalid saved record removes that
        /// device's calibration profile instead.
        /// </summary>
        private void RestoreCheckpoint()
        {
            if (computeJob != null || calibrationTask != null)
            {
                return;
            }
            workloadProgress = null;
            GpuInfo gpu = GetSelectedGpu();
            Dictionary<string, object> record = FindSavedRecord();
            if (gpu == null || workloadPolicy == null)
            {
                return;
            }
            if (record != null && !IsWalletRecordValid(record))
            {
                ClearCalibration(record);
                return;
            }
            string directory = GetDeviceDirectory(gpu);
            if (!File.Exists(Path.Combine(directory, StringTable.ac())))
            {
                return;
            }
            // Read with the resolved id, so a legacy-named checkpoint is found.
            workloadProgress = WorkloadEngine.ReadCheckpoint(directory, workloadPolicy, ResolveDeviceId(gpu), ReleaseAssets.ReadText(StringTable.kW()));
            runDirectory = directory;
            workloadEnergyLedger = LoadComputeEnergy(directory);
        }

        /// <summary>
        /// Returns a rate only when the profile's kernel hash matches the policy and its driver
        /// version matches the GPU. A missing, unreadable or non-positive value gives null; a
        /// matching profile storing 2500000 returns 2500000.
        /// </summary>
        private double? GetCalibratedUnitsPerSecond(GpuInfo gpu)
        {
            Dictionary<string, object> profiles = GetValue(calibrationStore, StringTable.nt()) as Dictionary<string, object>;
            if (gpu == null || profiles == null || workloadPolicy == null)
            {
                return null;
            }
            Dictionary<string, object> profile = FindCalibration(gpu);
            if (profile == null || !EqualsIgnoreCase(GetString(profile, StringTable.iV()), workloadPolicy.KernelHash) ||
                !EqualsIgnoreCase(GetString(profile, StringTable.Oe()), gpu.DriverVersion))
            {
                return null;
            }
            double rate;
            try
            {
                rate = GetDouble(profile, StringTable.OE(), 0d);
            }
            catch (InvalidDataException)
            {
                return null;
            }
            return rate > 0 ? rate : (double?)null;
        }

        private object GetCalibrationStatus()
        {
            GpuInfo gpu = GetSelectedGpu();
            Dictionary<string, object> profile = FindCalibration(gpu);
            double? rate = GetCalibratedUnitsPerSecond(gpu);
            string reason = StringTable.m();
            // The reason is picked in order: no policy, kernel mismatch, driver mismatch, then an
            // unusable stored rate.
            if (profile != null && !rate.HasValue)
            {
                reason = workloadPolicy == null ? StringTable.Ok() :
                    !EqualsIgnoreCase(GetString(profile, StringTable.iV()), workloadPolicy.KernelHash) ? StringTable.OK() :
                    !EqualsIgnoreCase(GetString(profile, StringTable.Oe()), gpu.DriverVersion) ? StringTable.Oj() : StringTable.OJ();
            }
            // A running task wins; then a failed or cancelled state; then calibrated or not,
            // depending on whether a rate is usable.
            string state = calibrationTask != null ? StringTable.Oc() :
                calibrationState == StringTable.IU() || calibrationState == StringTable.It() ? calibrationState :
                rate.HasValue ? StringTable.OI() : StringTable.OL();
            return new Dictionary<string, object>
            {
                { StringTable.Jo(), state },
                { StringTable.je(), gpu == null ? null : gpu.DeviceId },
                { StringTable.Ol(), rate },
                { StringTable.Of(), rate.HasValue ? GetValue(profile, StringTable.Of()) : null },
                { StringTable.OG(), rate.HasValue ? GetValue(profile, StringTable.OG()) : null },
                { StringTable.Og(), rate.HasValue ? GetValue(profile, StringTable.Og()) : null },
                { StringTable.Oe(), rate.HasValue ? GetValue(profile, StringTable.Oe()) : null },
                { StringTable.iV(), rate.HasValue ? GetValue(profile, StringTable.iV()) : null },
                { StringTable.OH(), rate.HasValue ? StringTable.OM() : null },
                { StringTable.Om(), calibrationError },
                { StringTable.ON(), reason }
            };
        }

        private object GetPolicySummary()
        {
            // With 9,000,000 total units and a calibrated 3,000 units per second, the estimate
            // below is 3,000 seconds.
            double? rate = GetCalibratedUnitsPerSecond(GetSelectedGpu());
            return new Dictionary<string, object>
            {
                { StringTable.ku(), workloadPolicy == null ? null : workloadPolicy.Id },
                { StringTable.On(), workloadPolicy == null ? null : workloadPolicy.ReferenceDevice },
                { StringTable.OO(), workloadPolicy == null ? null : (object)workloadPolicy.ReferenceSeconds },
                { StringTable.Oo(), workloadPolicy == null ? null : (object)workloadPolicy.ReferenceUnitsPerSecond },
                { StringTable.kZ(), workloadPolicy == null ? null : (object)workloadPolicy.TotalWorkUnits },
                { StringTable.OP(), rate },
                { StringTable.Op(), rate.HasValue ? EstimateWallSeconds(workloadPolicy.TotalWorkUnits, rate.Value) : null },
                { StringTable.OQ(), workloadProgress != null && workloadProgress.HasCheckpoint && workloadProgress.State != StringTable.CachedString393() },
                { StringTable.Jo(), calibrationTask != null ? StringTable.Oc() : workloadProgress != null ? workloadProgress.State : FindSavedRecord() != null ? StringTable.OR() : StringTable.Oq() },
                { StringTable.ky(), workloadProgress == null ? 0L : workloadProgress.CompletedWorkUnits },
                { StringTable.Or(), workloadProgress == null ? 0d : workloadProgress.ProgressPercent },
                { StringTable.CachedString471(), StringTable.OS() },
                { StringTable.Om(), workloadError }
            };
        }

        private object GetJobStatus()
        {
            if (calibrationTask != null)
            {
                return new Dictionary<string, object>
                {
                    { StringTable.Jo(), StringTable.Oc() },
                    { StringTable.iU(), calibrationDevice.Name }
                };
            }
            WorkloadProgress progress = workloadProgress;
            if (progress == null)
            {
                return null;
            }
            // A finished job whose result is not yet recorded is shown as finishing at 99.9
            // percent, so 100 percent appears only after recording.
            bool finishing = progress.State == StringTable.CachedString393() && computeJob != null && !isResultRecorded;
            return new Dictionary<string, object>
            {
                { StringTable.Jo(), finishing ? StringTable.Os() : progress.State },
                { StringTable.Jp(), finishing ? 99.9 : progress.ProgressPercent },
                { StringTable.ky(), progress.CompletedWorkUnits },
                { StringTable.kZ(), progress.TotalWorkUnits },
                { StringTable.OT(), progress.RateUnitsPerSecond > 0 ? (object)progress.RateUnitsPerSecond : null },
                { StringTable.Ot(), progress.State == StringTable.CachedString393() ? (object)0d : progress.RateUnitsPerSecond > 0 ? (object)progress.RemainingSeconds : null },
                { StringTable.OU(), progress.RateUnitsPerSecond > 0 ? (object)progress.EstimatedTotalSeconds : null },
                { StringTable.CachedString445(), progress.ActiveSeconds },
                { StringTable.iS(), progress.ActiveSeconds },
                { StringTable.it(), progress.CompletedWorkUnits },
                { StringTable.JQ(), currentPowerW },
                { StringTable.CachedString446(), workloadEnergyLedger.MeasuredWh },
                { StringTable.CachedString447(), workloadEnergyLedger.SampleCount },
                { StringTable.CachedString448(), workloadEnergyLedger.CoveredSeconds },
                { StringTable.CachedString439(), workloadEnergyLedger.ObservedRunSeconds },
                { StringTable.CachedString440(), GetEnergyGapSeconds(workloadEnergyLedger.ObservedRunSeconds) },
                { StringTable.CachedString441(), workloadEnergyLedger.AveragePowerW },
                { StringTable.Ou(), workloadEnergyLedger.PeakTemperatureC },
                { StringTable.OV(), progress.HasCheckpoint },
                { StringTable.iU(), progress.ComputeDeviceName },
                { StringTable.kx(), progress.WorkDigest },
                { StringTable.ku(), string.IsNullOrEmpty(progress.PolicyId) ? workloadPolicy.Id : progress.PolicyId },
                { StringTable.jJ(), progress.DispatchCount },
                { StringTable.CachedString449(), StringTable.Ov() }
            };
        }

        /// <summary>
        /// The energy ledger saved in a run folder, or a new one when the run has none yet.
        /// </summary>
        private EnergyLedger LoadComputeEnergy(string directory)
        {
            string path = Path.Combine(directory, StringTable.CachedString465());
            if (!File.Exists(path))
            {
                return new EnergyLedger();
            }
            FileHelper.EnsureWithin(cacheDirectory, path);
            return serializer.Deserialize<EnergyLedger>(new UTF8Encoding(false, true).GetString(FileHelper.ReadAllBytesLimited(path, 1048576))) ?? new EnergyLedger();
        }

        /// <summary>
        /// Writes the long-compute energy ledger into the run folder, with the run clock brought up
        /// to date first.
        /// </summary>
        private void SaveEnergyCheckpoint()
        {
            if (string.IsNullOrEmpty(runDirectory))
            {
                return;
            }
            UpdateEnergyClock();
            WriteJsonAtomically(Path.Combine(runDirectory, StringTable.CachedString465()), workloadEnergyLedger);
            // This timestamp drives the 10-second save interval in PollLongComputeJob.
            lastCheckpointUtc = DateTime.UtcNow;
        }

        private void UpdateEnergyClock()
        {
            if (runStopwatch != null)
            {
                // Observed seconds are the saved base plus the running interval, recomputed from
                // the base each time, so repeated calls do not add time twice.
                workloadEnergyLedger.ObservedRunSeconds = baseRunSeconds + runStopwatch.Elapsed.TotalSeconds;
            }
        }

        /// <summary>
        /// Adds the running interval into the counted time once and drops the stopwatch.
        /// </summary>
        private void StopEnergyClock()
        {
            if (runStopwatch == null)
            {
                return;
            }
            UpdateEnergyClock();
            // A second call returns at once because the stopwatch is null, so the running interval
            // is counted only once.
            baseRunSeconds = workloadEnergyLedger.ObservedRunSeconds;
            runStopwatch = null;
        }

        /// <summary>
        /// Run time that no pair of power samples covers.
        /// </summary>
        private double GetEnergyGapSeconds(double observedRunSeconds)
        {
            // With 600 observed seconds and 570 covered, the gap is 30; it is clamped at zero if
            // coverage exceeds the observed time.
            return Math.Max(0d, observedRunSeconds - workloadEnergyLedger.CoveredSeconds);
        }

        private void ReleaseComputeDeviceLease()
        {
            if (deviceLockStream != null)
            {
                // Disposing the stream releases the exclusive share lock, so another start can
                // open the lock file.
                deviceLockStream.Dispose();
                deviceLockStream = null;
            }
        }

        /// <summary>
        /// Removes the calibration profile saved for the record's device, under the settings lock.
        /// </summary>
        private void ClearCalibration(Dictionary<string, object> record)
        {
            // The settings file is written only when a profile was actually removed, but the
            // in-memory store is refreshed either way.
            string deviceId = GetString(record, StringTable.Bs());
            using (FileOpener.OpenWithRetry(cacheDirectory, StringTable.Jk(), 10000, CancellationToken.None, StringTable.JL()))
            {
                Dictionary<string, object> file = ReadCacheFile(settingsPath, false) ?? new Dictionary<string, object>();
                Dictionary<string, object> profiles = GetValue(file, StringTable.nt()) as Dictionary<string, object>;
                if (profiles != null && profiles.Remove(deviceId))
                {
                    WriteJsonAtomically(settingsPath, file);
                }
                calibrationStore = file;
            }
        }

        /// <summary>
        /// A rate of zero or below yields null instead of dividing by it.
        /// </summary>
        private static double? EstimateWallSeconds(long totalWorkUnits, double unitsPerSecond)
        {
            return unitsPerSecond > 0 ? totalWorkUnits / unitsPerSecond : (double?)null;
        }

        /// <summary>
        /// Timer tick: advances the compute job outside any request. A failure is kept as the compute
        /// error, since no caller is there to receive it.
        /// </summary>
        private void OnPollTimer(object state)
        {
            // Holding syncLock keeps the poll from overlapping other holders of that lock, and
            // nothing runs after disposal.
            lock (syncLock)
            {
                if (isDisposed)
                {
                    return;
                }
                try
                {
                    PollLongComputeJob();
                }
                catch (Exception ex)
                {
                    workloadError = ex.Message;
                }
            }
        }

        /// <summary>
        /// The calibration run handed to Task.Run: it measures the device cloned at start with the
        /// release's workload kernel.
        /// </summary>
        private sealed class CalibrationContext
        {
            /// <summary>
            /// Run reads the owner's calibrationDevice and workloadPolicy when it executes on the
            /// pool thread, not when the context is built.
            /// </summary>
            public TerminalBackend owner;
            public string source;
            public CancellationToken token;

            public WorkloadCalibration Run()
            {
                return WorkloadEngine.Calibrate(owner.calibrationDevice.ComputeDeviceKey, owner.calibrationDevice.DeviceId, source, owner.workloadPolicy, token);
            }
        }
    }
}
