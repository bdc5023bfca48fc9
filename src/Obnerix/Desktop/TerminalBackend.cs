/*
 * Keeps a compute run's clock and measured energy, checks stored compute results and signed
 * receipts against the loaded baseline, loads and refreshes per-device chain records, and builds
 * status and community reports. Run time is accumulatedSeconds plus the live communityStopwatch.
 * StopRunTimer folds the live interval into that total and breaks the energy interval, while
 * SampleEnergyIfDue feeds power and temperature readings into EnergyLedger and journals the ledger
 * into the held lock file. ResolveStorageRoots picks the record directory and key container names,
 * ApplyRootMode checks a policy against those containers, and SaveDeviceRecord swaps a saved
 * record's protected state for one fetched from the chain. GetCommunityJson, the chain update in
 * SaveDeviceRecord and the energy sampling step all run under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using App.Configuration;
using Resources;

namespace Obnerix.Desktop
{
    public sealed partial class TerminalBackend : IDisposable
    {
    /// <summary>
    /// The community run clock: seconds counted before the current stopwatch started, and the
    /// stopwatch of the running interval (null while paused).
    /// </summary>
    private System.Diagnostics.Stopwatch communityStopwatch;
    private double accumulatedSeconds;
    /// <summary>
    /// Protected state of the accepted chain envelope; only AcceptChainEnvelope sets it. Null means
    /// no chain state is loaded, which SaveDeviceRecord requires before and during its update and
    /// DropForeignChainState restores.
    /// </summary>
    private Dictionary<string, object> lastSnapshot;
    /// <summary>
    /// Source of the baseline id, the flag read through BI, the iteration count, the target hex and
    /// the public key; ComputeExpectedHashes returns null while this is null.
    /// </summary>
    private Dictionary<string, object> baselineMeta;
    /// <summary>
    /// Read for the artwork hash (ResolveArtworkSource) and for the version manifest
    /// SaveDeviceRecord checks.
    /// </summary>
    private Dictionary<string, object> baselineDocument;
    private Dictionary<string, object> sessionInfo;
    /// <summary>
    /// Parsed once by LoadOfflineRecord and reused afterwards, though the file's bytes are still
    /// rehashed on every call.
    /// </summary>
    private Dictionary<string, object> cachedOfflineRecord;
    /// <summary>
    /// Only its presence (non-null) reaches the community report.
    /// </summary>
    private Dictionary<string, object> pendingRequest;
    /// <summary>
    /// WriteStatusFields writes nothing while this is false.
    /// </summary>
    private bool hasBaseline;
    /// <summary>
    /// Set when a chain record is accepted from disk or from the chain. It decides whether credits
    /// and private iterations are reported and whether the expected-hash target comes from the
    /// snapshot or from the baseline.
    /// </summary>
    private bool hasPrevious;
    private bool hasError;
    private bool isActive;
    private bool isRunning;
    private bool isPaused;
    private bool isBenchmarking;
    private bool isLoaded;
    /// <summary>
    /// Reported as given; the energy figures come only from sampled power, never from this value.
    /// </summary>
    private double declaredWatts;
    /// <summary>
    /// Reported only while a run is active and lastAction equals one of two values, otherwise 0.
    /// </summary>
    private double bonusValue;
    /// <summary>
    /// Set by ResolveStorageRoots only when the slot file passes one of its two branches. While
    /// empty, SaveDeviceRecord returns early and ApplyRootMode and OpenLockFile fail their checks.
    /// </summary>
    private string chainRecordDirectory;
    /// <summary>
    /// Holds a key container name, activeRootKey or sharedRootKey, chosen by ApplyRootMode.
    /// </summary>
    private string activeRoot;
    private string activeRootKey;
    private string sharedRootKey;
    /// <summary>
    /// The activeRoot value from before the last ResolveStorageRoots call, restored by
    /// ApplyRootMode when the policy names no mode.
    /// </summary>
    private string previousRoot;
    /// <summary>
    /// Directory of saved chain records used by GetChainRecordPath; ReloadSavedChainRecord does
    /// nothing while it is empty.
    /// </summary>
    private string backupRoot;
    /// <summary>
    /// Lock file stream handed over by SaveDeviceRecord. Opened with FileShare.None, so the record
    /// stays locked while the stream lives, and JournalEnergy overwrites its contents.
    /// </summary>
    private FileStream journalStream;

    /// <summary>
    /// Pausing: the live interval is folded into the total and the stopwatch is dropped. The
    /// ledger's run time is synced, and its interval is broken so the first sample after a resume
    /// opens a new trapezoid instead of spanning the pause.
    /// </summary>
    private void StopRunTimer()
    {
        // Elapsed is added before the stopwatch is nulled. A second call while already paused adds
        // nothing.
        if (communityStopwatch != null) { accumulatedSeconds += communityStopwatch.Elapsed.TotalSeconds; communityStopwatch = null; }
        energyLedger.ObservedRunSeconds = accumulatedSeconds;
        energyLedger.BreakInterval();
    }

    /// <summary>
    /// Throttles telemetry to one sample per 1.5 s of the running interval's stopwatch, which reads
    /// 0 while paused. With lastTelemetryAt at 3.0, a call at 4.2 returns and a call at 4.5 samples
    /// and stores 4.5.
    /// </summary>
    private void SampleEnergyIfDue(GpuInfo gpu, ref double lastTelemetryAt)
    {
        double now;
        lock (syncLock) { now = communityStopwatch == null ? 0 : communityStopwatch.Elapsed.TotalSeconds; }
        if (now - lastTelemetryAt < 1.5) { return; }
        lastTelemetryAt = now;
        // Samples are fetched outside the lock, so syncLock is not held while the telemetry query
        // runs. The lock is taken again to apply the results.
        List<GpuSample> gpus = GetSamples();
        lock (syncLock)
        {
            ApplyTelemetry(gpus);
            GpuSample sample = FindMatchingSample(gpu, gpus);
            // The sample time is total run seconds, so it keeps rising across pauses. With no
            // matching GPU sample, power is null, and the ledger breaks its interval instead of
            // integrating.
            energyLedger.Sample(CurrentRunSeconds(), sample == null ? null : sample.Power, sample == null ? null : sample.Temperature);
            // Journaling after every sample keeps the lock file in step with the ledger.
            JournalEnergy();
        }
    }
    /// <summary>
    /// Total counted run time. For example, 120 s accumulated plus 30 s on the live stopwatch gives
    /// 150; while paused it gives 120.
    /// </summary>
    private double CurrentRunSeconds() { return accumulatedSeconds + (communityStopwatch == null ? 0 : communityStopwatch.Elapsed.TotalSeconds); }

    /// <summary>
    /// Finds the one stored compute result for the state's job under the cache directory, reads it
    /// and checks it against this job and device. It returns null when the directory or any
    /// matching result is missing. It refuses two or more matches, a result naming another file,
    /// paths outside the root, or any parameter that differs.
    /// </summary>
    private ComputeV1.Result FindVerifiedResult(Dictionary<string, object> state, string gpuDeviceId)
    {
        string root = Path.Combine(cacheDirectory, StringTable.bB(), StringTable.CachedString392() + GetString(state, StringTable.BU()));
        // Reparse points are checked before the existence test and enumeration, so a link cannot
        // redirect the search root.
        FileHelper.EnsureNoReparsePoints(root);
        if (!Directory.Exists(root)) { return null; }
        var matches = new List<string>();
        // The folder pattern embeds the first 16 characters of the job nonce; a shorter nonce
        // makes Substring throw ArgumentOutOfRangeException.
        foreach (var owner in Directory.GetDirectories(root, StringTable.CachedString414() + GetString(state, StringTable.Dh()).Substring(0, 16) + StringTable.CachedString415(), SearchOption.TopDirectoryOnly))
        {
            FileHelper.EnsureWithin(root, owner);
            var result = Path.Combine(owner, StringTable.CachedString416());
            if (File.Exists(result)) { matches.Add(result); }
        }
        // More than one candidate is refused rather than guessed between.
        RequireCondition(matches.Count <= 1, StringTable.CachedString417());
        if (matches.Count == 0) { return null; }
        var file = matches[0];
        FileHelper.EnsureWithin(root, file);
        // Both the read cap and MaxJsonLength are 33554432 bytes (32 × 1024 × 1024), and
        // RecursionLimit bounds nesting at 64.
        var proof = new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 64 }.Deserialize<ComputeV1.Result>(Encoding.UTF8.GetString(FileHelper.ReadAllBytesLimited(file, 33554432)));
        // ResultFile must name this very file after full-path normalisation, compared without
        // case. A result copied into another owner folder therefore fails.
        RequireCondition(proof != null && string.Equals(Path.GetFullPath(proof.ResultFile), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase), StringTable.CachedString417());
        // Paths taken from the JSON are confined to the root before their existence is tested.
        FileHelper.EnsureWithin(root, proof.RawPixelsFile);
        FileHelper.EnsureWithin(root, proof.ImageFile);
        RequireCondition(File.Exists(proof.RawPixelsFile) && File.Exists(proof.ImageFile), StringTable.CachedString417());
        ReadVerifiedPixels(proof);
        string artworkPath = ResolveArtworkSource(baselineDocument);
        // Fixed job shape: 256 × 256 output and 4096 iterations, with TotalIterations also 4096 as
        // 128 × 32. Algorithm and kernel hash derive from the artwork source, the nonce comes from
        // the state, and the hardware id is compared without case.
        RequireCondition(proof.Width == 256 && proof.Height == 256 && proof.TotalIterations == 128 * 32 && proof.Iterations == 4096 && proof.Algorithm == ComputeV1.Engine.ArtworkAlgorithm(artworkPath) && proof.JobNonce == GetString(state, StringTable.Dh()) && EqualsIgnoreCase(proof.HardwareId, gpuDeviceId) && proof.KernelHash == ComputeV1.Engine.Sha256Hex(Encoding.UTF8.GetBytes(artworkPath)), StringTable.CachedString417());
        // Rebuilds the input hash from the artwork domain, the trimmed upper-cased device id, the
        // nonce and the kernel hash, with a separator between parts and a suffix at the end.
        var inputHash = ComputeSha256Hex(Encoding.UTF8.GetBytes(ComputeV1.Engine.ArtworkDnaDomain(artworkPath) + StringTable.Z() + gpuDeviceId.Trim().ToUpperInvariant() + StringTable.Z() + proof.JobNonce + StringTable.Z() + proof.KernelHash + StringTable.CachedString418()));
        // ArtDna and InputHash must both equal the rebuilt hash.
        RequireCondition(proof.ArtDna == inputHash && proof.InputHash == inputHash, StringTable.CachedString417());
        return proof;
    }

    /// <summary>
    /// Checks a signed receipt envelope against the baseline and a verified proof. The signature is
    /// checked over the raw payload bytes before they are parsed, so every later comparison reads
    /// signed content. Copied and nested fields must match the envelope, and hash fields must match
    /// the proof.
    /// </summary>
    private void VerifyResultRecord(Dictionary<string, object> envelope, ComputeV1.Result proof)
    {
        RequireCondition(GetString(envelope, StringTable.BL()) == StringTable.Bl(), StringTable.CachedString400());
        var protectedPayload = AsDictionary(GetValue(envelope, StringTable.BM()));
        var payloadBytes = Convert.FromBase64String(GetString(protectedPayload, StringTable.BK()));
        var signature = Convert.FromBase64String(GetString(protectedPayload, StringTable.CU()));
        // The verifying key comes from baselineMeta, and ImportPublicKey requires a 256-byte
        // modulus.
        using (var key = ImportPublicKey(AsDictionary(GetValue(baselineMeta, StringTable.Bm()))))
            RequireCondition(key.VerifyData(payloadBytes, CryptoConfig.MapNameToOID(StringTable.Ct()), signature), StringTable.Cu());
        var receipt = CreateJsonSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payloadBytes));
        // The receipt must be for this baseline's id and flag, and one of its fields must equal
        // ResolveKey(envelope).
        RequireCondition(GetString(receipt, StringTable.CF()) == StringTable.CachedString419() && GetString(receipt, StringTable.CachedString420()) == StringTable.Bf() && GetString(receipt, StringTable.BJ()) == GetString(baselineMeta, StringTable.BJ()) && GetString(receipt, StringTable.ak()) == ResolveKey(envelope) && GetBool(receipt, StringTable.BI()) == GetBool(baselineMeta, StringTable.BI()), StringTable.Bk());
        // Canonical serialization compares nested values by content, not by reference or key
        // order.
        foreach (var field in new[] { StringTable.CachedString421(), StringTable.CachedString422(), StringTable.By() }) RequireCondition(SerializeCanonical(GetValue(receipt, field)) == SerializeCanonical(GetValue(envelope, field)), StringTable.bA());
        foreach (var field in new[] { StringTable.BU(), StringTable.BT(), StringTable.BS(), StringTable.BX(), StringTable.Dh() }) RequireCondition(GetString(receipt, field) == GetString(envelope, field), StringTable.Bk());
        // The counter is read with default -1 on the receipt and 0 on the envelope, so a value
        // missing on both sides fails. Private iterations must be iterations × 10, for example
        // 4320 → 43200, and the hash and nonce fields tie the receipt to the proof.
        RequireCondition(GetInt(receipt, StringTable.BQ(), -1) == GetInt(envelope, StringTable.BQ(), 0) && GetInt(receipt, StringTable.Bp(), 0) == GetInt(envelope, StringTable.Bp(), 0) && GetPrivateIterations(receipt) == GetPrivateIterations(envelope) && GetPrivateIterations(envelope) == GetInt(envelope, StringTable.Bp(), 0) * 10 && GetString(receipt, StringTable.CachedString396()) == proof.FinalHash && GetString(receipt, StringTable.CachedString398()) == proof.ArtDna && GetString(receipt, StringTable.cp()) == proof.KernelHash && GetString(receipt, StringTable.Dh()) == proof.JobNonce, StringTable.Bk());
        // Expected output size is width × height × 3; for 256 × 256 that is 196608 bytes.
        ValidateDeviceRecord(receipt, GetBool(baselineMeta, StringTable.BI()), proof.Width * proof.Height * 3, proof.FinalHash, proof.ArtDna, proof.KernelHash);
    }

    /// <summary>
    /// Requires a true flag and an output byte count equal to outputBytes. In an observed-only
    /// baseline, one mode value ends the check there. Every other case must carry the other mode
    /// value and an outcome whose final hash, DNA and kernel hash match the arguments, whose id
    /// matches the target-hex pattern, and whose regime field has a fixed value.
    /// </summary>
    private static void ValidateDeviceRecord(Dictionary<string, object> receipt, bool observedOnly, int outputBytes, string final, string dna, string kernel)
    {
        RequireCondition(GetBool(receipt, StringTable.CachedString401()) && GetInt(receipt, StringTable.cN(), 0) == outputBytes, StringTable.CachedString423());
        if (observedOnly && GetString(receipt, StringTable.CachedString424()) == StringTable.CachedString425()) { return; }
        RequireCondition(GetString(receipt, StringTable.CachedString424()) == StringTable.CachedString426(), StringTable.CachedString427());
        var outcome = AsDictionary(GetValue(receipt, StringTable.CachedString428())); var regime = AsDictionary(GetValue(outcome, StringTable.CachedString429()));
        RequireCondition(GetInt(outcome, StringTable.CF(), 0) == 1 && GetString(outcome, StringTable.CachedString430()) == StringTable.CachedString431() && GetString(outcome, StringTable.CachedString432()) == final && GetString(outcome, StringTable.CachedString398()) == dna && GetString(outcome, StringTable.cp()) == kernel && Regex.IsMatch(GetString(outcome, StringTable.CachedString433()), StringTable.aE()) && GetString(regime, StringTable.CachedString434()) == StringTable.CachedString435(), StringTable.CachedString436());
    }

    /// <summary>
    /// Writes the status fields of a run with a baseline: baseline identity and key, counted time,
    /// energy coverage and totals, snapshot figures, earnings and expected hashes.
    /// </summary>
    private void WriteStatusFields(Dictionary<string, object> target)
    {
        if (!hasBaseline) { return; }
        target[StringTable.BF()] = StringTable.Bf();
        target[StringTable.BG()] = GetBool(baselineMeta, StringTable.BI()) ? StringTable.CachedString437() : StringTable.Bg();
        target[StringTable.Bt()] = baselineSignature;
        target[StringTable.BH()] = GetBool(baselineMeta, StringTable.BI());
        target[StringTable.CachedString438()] = declaredWatts;
        target[StringTable.CachedString439()] = CurrentRunSeconds();
        // Coverage is the share of counted runtime, the running interval included, that has energy
        // samples, capped at 100 and zero before any time has been counted, which avoids dividing by zero.
        target[StringTable.CachedString440()] = CurrentRunSeconds() > 0 ? Math.Min(100d, energyLedger.CoveredSeconds / CurrentRunSeconds() * 100d) : 0d;
        // Null until the ledger has covered some seconds (see EnergyLedger.AveragePowerW).
        target[StringTable.CachedString441()] = energyLedger.AveragePowerW;
        target[StringTable.Bu()] = GetString(lastSnapshot, StringTable.BU());
        target[StringTable.Bi()] = GetString(baselineMeta, StringTable.BJ());
        target[StringTable.Bh()] = GetValue(lastSnapshot, StringTable.BM());
        target[StringTable.BV()] = GetInt(lastSnapshot, StringTable.BQ(), 0);
        target[StringTable.Bv()] = GetPrivateIterations(lastSnapshot);
        // Same × 10 factor that VerifyResultRecord requires between iterations and private
        // iterations.
        target[StringTable.BW()] = GetInt(lastSnapshot, StringTable.Bp(), 0) * 10;
        target[StringTable.CachedString442()] = GetValue(lastSnapshot, StringTable.BR());
        // Written as an invariant-culture string so the BigInteger keeps every digit.
        target[StringTable.CachedString443()] = lifetimeEarned.ToString(CultureInfo.InvariantCulture);
        target[StringTable.CachedString444()] = ComputeExpectedHashes();
        // Only stopped intervals, unlike the total written a few fields above, which also includes
        // the live stopwatch.
        target[StringTable.CachedString445()] = accumulatedSeconds;
        target[StringTable.CachedString446()] = energyLedger.MeasuredWh;
        target[StringTable.CachedString447()] = energyLedger.SampleCount;
        target[StringTable.CachedString448()] = energyLedger.CoveredSeconds;
        target[StringTable.CachedString449()] = StringTable.CachedString450();
    }

    /// <summary>
    /// Expected hash count for one run, floor(2^256 × iterations / (target + 1)). The target is the
    /// snapshot key once a previous state exists, otherwise the baseline's. It returns null with no
    /// baseline, or when the hex fails the pattern or the parse.
    /// </summary>
    private string ComputeExpectedHashes()
    {
        if (baselineMeta == null) { return null; }
        BigInteger target;
        string targetHex = hasPrevious ? ResolveKey(lastSnapshot) : GetString(baselineMeta, StringTable.ak());
        // A fixed prefix goes before the hex before the parse, and NumberStyles.AllowHexSpecifier
        // reads the digits as hex.
        if (!Regex.IsMatch(targetHex, StringTable.aE()) || !BigInteger.TryParse(StringTable.CI() + targetHex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out target)) { return null; }
        // The + 1 keeps the division defined when the target is zero. For example, a target of
        // 2^255 − 1 gives 2 per iteration, so 4320 iterations give 8640.
        return (((BigInteger.One << 256) * (BigInteger)GetInt(baselineMeta, StringTable.Bp(), 0)) / (target + BigInteger.One)).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Drops state loaded for a different GPU first, so every figure matches the selected device.
    /// Credits and private iterations are 0 until a previous state exists.
    /// </summary>
    private Dictionary<string, object> BuildCommunityReport()
    {
        DropForeignChainState(GetSelectedGpu());
        int credits = !hasPrevious || lastSnapshot == null ? 0 : GetInt(lastSnapshot, StringTable.BQ(), 0);
        int iterations = baselineMeta == null ? 0 : GetInt(baselineMeta, StringTable.Bp(), 0);
        double runtime = accumulatedSeconds + (communityStopwatch == null ? 0 : communityStopwatch.Elapsed.TotalSeconds);
        int privateIterations = hasPrevious && lastSnapshot != null ? GetPrivateIterations(lastSnapshot) : 0;
        // One reported ratio is privateIterations × 10 / iterations; for example, 370 and 4320
        // give about 0.856, and 0 iterations give 0. Energy coverage uses the same capped share as
        // WriteStatusFields.
        return new Dictionary<string, object>
        {
            { StringTable.CachedString451(), hasPrevious ? GetValue(lastSnapshot, StringTable.CachedString451()) : null }, { StringTable.Dm(), GetLoadedStateDeviceId() }, { StringTable.Dk(), privateIterations }, { StringTable.DL(), iterations * 10 }, { StringTable.By(), GetStoredRecord() },
            { StringTable.Cg(), StringTable.Bf() }, { StringTable.bK(), lastAction }, { StringTable.bp(), isActive }, { StringTable.CachedString452(), baselineMeta != null }, { StringTable.CachedString453(), isRunning },
            { StringTable.CachedString454(), isPaused }, { StringTable.bq(), credits }, { StringTable.Bp(), iterations }, { StringTable.CachedString455(), ComputeExpectedHashes() }, { StringTable.cX(), lifetimeEarned.ToString(CultureInfo.InvariantCulture) },
            { StringTable.br(), isActive && (lastAction == StringTable.CachedString383() || lastAction == StringTable.CachedString410()) ? bonusValue : 0d }, { StringTable.CachedString456(), isBenchmarking }, { StringTable.DA(), pendingRequest != null }, { StringTable.BU(), lastSnapshot == null ? null : GetString(lastSnapshot, StringTable.BU()) },
            { StringTable.CachedString457(), hasError }, { StringTable.CachedString458(), hasError && hasPrevious }, { StringTable.CachedString459(), hasPrevious && !string.IsNullOrEmpty(baselineSignature) }, { StringTable.BT(), hasPrevious ? baselineSignature : null }, { StringTable.CachedString396(), hasError ? chainVersion : null },
            { StringTable.BJ(), GetString(baselineMeta, StringTable.BJ()) }, { StringTable.CachedString460(), string.IsNullOrEmpty(baselineSignature) ? StringTable.CachedString462() : StringTable.CachedString461() }, { StringTable.bn(), errorText }, { StringTable.BI(), baselineMeta != null && GetBool(baselineMeta, StringTable.BI()) },
            { StringTable.bQ(), iterations > 0 ? privateIterations * 10d / iterations : 0d }, { StringTable.bS(), runtime }, { StringTable.cx(), declaredWatts }, { StringTable.CachedString463(), StringTable.CachedString464() },
            { StringTable.CachedString465(), new Dictionary<string, object> { { StringTable.CachedString466(), energyLedger.MeasuredWh }, { StringTable.CachedString467(), runtime > 0 ? Math.Min(100d, energyLedger.CoveredSeconds / runtime * 100d) : 0d }, { StringTable.CachedString468(), StringTable.CachedString469() }, { StringTable.CachedString470(), energyLedger.AveragePowerW } } }
        };
    }

    public string GetCommunityJson(bool refresh)
    {
        // Runs entirely under syncLock and throws once disposed. With refresh, the saved record is
        // reloaded first, which does nothing while a run is active.
        lock (syncLock) { if (isDisposed) { throw new ObjectDisposedException(StringTable.bi()); } if (refresh) { ReloadSavedChainRecord(); } return serializer.Serialize(BuildCommunityReport()); }
    }

    /// <summary>
    /// Copies the status fields only when the source's status marker matches, then stamps the
    /// target with a fixed marker. A field missing from the source is copied as whatever GetValue
    /// returns.
    /// </summary>
    private static void CopyCommunityFields(Dictionary<string, object> target, Dictionary<string, object> source)
    {
        if (GetString(source, StringTable.BF()) != StringTable.Bf()) { return; }
        foreach (string field in new[] { StringTable.Bu(), StringTable.Bi(), StringTable.Bt(), StringTable.BH(), StringTable.BV(), StringTable.Bv(), StringTable.BW(), StringTable.CachedString442(), StringTable.CachedString443(), StringTable.CachedString444(), StringTable.Bh(), StringTable.CachedString438(), StringTable.CachedString449() }) target[field] = GetValue(source, field);
        target[StringTable.CachedString471()] = StringTable.CachedString472();
    }

    /// <summary>
    /// Upper-casing the full path before hashing makes differing case or relative forms of one path
    /// give the same key: a fixed prefix plus the first 24 hex characters of the SHA-256.
    /// </summary>
    private static string BuildRootKey(string path) { return StringTable.CachedString473() + ComputeSha256Hex(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())).Substring(0, 24); }

    /// <summary>
    /// A slot owns the cache only with one of two dispositions, the expected chain id and domain,
    /// and two flags false. The cache path, with its trailing separator trimmed, must then equal a
    /// path under localRoot named from characters 2 to 17 of the domain.
    /// </summary>
    private static bool IsOwnedRecord(Dictionary<string, object> slot, string cachePath, string localRoot)
    {
        var domain = StringTable.Dv();
        string disposition = GetString(slot, StringTable.CachedString474());
        // Substring(2, 16) throws if the domain is shorter than 18 characters.
        string physical = Path.Combine(localRoot, StringTable.CachedString475(), StringTable.CachedString476() + domain.Substring(2, 16));
        if ((disposition == StringTable.CachedString477() || disposition == StringTable.CachedString478()) && GetString(slot, StringTable.Ch()) == StringTable.DV() && GetString(slot, StringTable.CM()) == domain && !GetBool(slot, StringTable.CachedString479()) && !GetBool(slot, StringTable.CachedString480())) { return string.Equals(Path.GetFullPath(cachePath).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(physical), StringComparison.OrdinalIgnoreCase); }
        return false;
    }

    /// <summary>
    /// Chooses where chain records live and which key container names apply. activeRoot is saved
    /// first so ApplyRootMode can restore it, and a missing slot file leaves everything else
    /// unchanged. An owned slot uses a folder under local application data and sets only
    /// activeRootKey. A slot with another disposition also needs a legacy bucket with matching
    /// fields, and it sets both keys and a separate record folder.
    /// </summary>
    private void ResolveStorageRoots(string identity)
    {
        previousRoot = activeRoot;
        // Two GetDirectoryName calls climb from the binary to its grandparent folder.
        string slotPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(binaryPath)), StringTable.CE(), StringTable.CachedString481());
        if (!File.Exists(slotPath)) { return; }
        // Slot reads are capped at 16384 bytes, and the legacy bucket read below at 1048576.
        Dictionary<string, object> slot = CreateJsonSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FileHelper.ReadAllBytesLimited(slotPath, 16384)));
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string current = Path.Combine(localAppData, StringTable.CachedString482());
        if (IsOwnedRecord(slot, cacheDirectory, localAppData))
        {
            chainRecordDirectory = Path.Combine(current, StringTable.Cd(), StringTable.CP(), identity);
            activeRootKey = BuildRootKey(current);
            return;
        }
        if (GetString(slot, StringTable.CachedString474()) != StringTable.CachedString483() || GetString(slot, StringTable.Ch()) != StringTable.CachedString484()) { return; }
        string legacy = Path.Combine(cacheDirectory, StringTable.CachedString485()); if (!File.Exists(legacy)) { return; }
        var bucket = CreateJsonSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FileHelper.ReadAllBytesLimited(legacy, 1048576)));
        if (GetString(bucket, StringTable.CF()) != StringTable.CachedString486() || !GetBool(bucket, StringTable.CachedString487())) { return; }
        string separate = Path.Combine(localAppData, StringTable.CachedString475(), StringTable.CachedString488());
        chainRecordDirectory = Path.Combine(separate, StringTable.Cd(), StringTable.CP(), identity);
        activeRootKey = BuildRootKey(current);
        sharedRootKey = BuildRootKey(separate);
    }

    /// <summary>
    /// Opens an existing persisted RSA key from the named CSP container, using provider type 24
    /// (PROV_RSA_AES). UseExistingKey makes a missing container throw CryptographicException, which
    /// is rethrown as InvalidDataException. A key that is not 2048 bits is disposed and refused.
    /// The caller owns and disposes the returned key.
    /// </summary>
    private static RSACryptoServiceProvider OpenKeyContainer(string name)
    {
        RequireCondition(!string.IsNullOrEmpty(name), StringTable.CachedString489());
        try { var key = new RSACryptoServiceProvider(2048, new CspParameters(24) { KeyContainerName = name, Flags = CspProviderFlags.UseExistingKey }) { PersistKeyInCsp = true }; if (key.KeySize != 2048) { key.Dispose(); throw new InvalidDataException(StringTable.CachedString489()); } return key; }
        catch (CryptographicException) { throw new InvalidDataException(StringTable.CachedString489()); }
    }

    /// <summary>
    /// Applies a policy's root mode: empty or one of two values. Each named mode needs a record
    /// directory and a protected object whose key id equals the matching container's key. That
    /// container name then becomes activeRoot. An empty mode restores previousRoot, or keeps
    /// activeRoot when previousRoot is null, and rootMode is stored only after the checks.
    /// </summary>
    private void ApplyRootMode(Dictionary<string, object> policy)
    {
        string mode = GetString(policy, StringTable.cz());
        RequireCondition(string.IsNullOrEmpty(mode) || mode == StringTable.dd() || mode == StringTable.dE(), StringTable.cU());
        if (mode == StringTable.dd())
        {
            RequireCondition(!string.IsNullOrEmpty(chainRecordDirectory), StringTable.CachedString490());
            var protectedObject = GetValue(policy, StringTable.cu()) as Dictionary<string, object>;
            using (var key = OpenKeyContainer(activeRootKey)) RequireCondition(protectedObject != null && GetString(protectedObject, StringTable.BT()) == ComputeKeyId(key), StringTable.CachedString489());
            activeRoot = activeRootKey;
        }
        else if (mode == StringTable.dE())
        {
            // The shared mode also needs sharedRootKey, which only the legacy branch of
            // ResolveStorageRoots sets.
            RequireCondition(!string.IsNullOrEmpty(chainRecordDirectory) && !string.IsNullOrEmpty(sharedRootKey), StringTable.CachedString490());
            var protectedObject = GetValue(policy, StringTable.cu()) as Dictionary<string, object>;
            using (var key = OpenKeyContainer(sharedRootKey)) RequireCondition(protectedObject != null && GetString(protectedObject, StringTable.BT()) == ComputeKeyId(key), StringTable.CachedString489());
            activeRoot = sharedRootKey;
        }
        else { activeRoot = previousRoot ?? activeRoot; }
        rootMode = mode;
    }

    /// <summary>
    /// Opens the lock file named by the SHA-256 of identity. OpenOrCreate creates it when absent,
    /// and FileShare.None gives this stream exclusive access. An IOException, such as another
    /// holder, becomes one fixed message.
    /// </summary>
    private FileStream OpenLockFile(string identity)
    {
        RequireCondition(!string.IsNullOrEmpty(chainRecordDirectory), StringTable.CachedString490());
        FileHelper.EnsureNoReparsePoints(chainRecordDirectory);
        var full = Path.Combine(chainRecordDirectory, ComputeSha256Hex(Encoding.UTF8.GetBytes(identity)) + StringTable.dD());
        FileHelper.EnsureWithin(chainRecordDirectory, full);
        try { return new FileStream(full, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException(StringTable.CachedString491()); }
    }

    /// <summary>
    /// Refreshes a saved device record from the chain when no state is loaded. Order: check the
    /// manifest, take the lock, read and check the envelope and key id, fetch the replacement
    /// state, and require it issued for this baseline, device and key with a counter no lower.
    /// Then, under syncLock, back up the old record once, write the new one, accept it and keep the
    /// lock stream as the journal.
    /// </summary>
    private void SaveDeviceRecord(GpuInfo gpu, CancellationToken token)
    {
        // An already loaded state or a missing directory makes this a no-op before any file is
        // touched.
        if (lastSnapshot != null || string.IsNullOrEmpty(chainRecordDirectory) || !Directory.Exists(chainRecordDirectory)) { return; }
        var version = GetValue(baselineDocument, StringTable.ci()) as Dictionary<string, object>;
        var manifest = GetValue(version, StringTable.Bo()) as Dictionary<string, object>;
        RequireCondition(GetString(manifest, StringTable.Ch()) == StringTable.CI() && GetString(manifest, StringTable.Ci()) == StringTable.CachedString492(), StringTable.CachedString490());
        // This file is named from the device id as given, under chainRecordDirectory. The file
        // written later through GetChainRecordPath is named from the upper-cased id, under
        // backupRoot.
        string path = Path.Combine(chainRecordDirectory, ComputeSha256Hex(Encoding.UTF8.GetBytes(gpu.DeviceId)) + StringTable.cT());
        FileHelper.EnsureWithin(chainRecordDirectory, path);
        if (!File.Exists(path)) { return; }
        FileStream lockStream = OpenLockFile(gpu.DeviceId);
        try
        {
            var envelope = CreateJsonSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FileHelper.ReadAllBytesLimited(path, 2097152)));
            var protectedState = GetValue(envelope, StringTable.cu()) as Dictionary<string, object>;
            // A missing protected state or a different mode returns quietly, and finally releases
            // the lock.
            if (protectedState == null || GetString(protectedState, StringTable.BL()) != StringTable.De()) { return; }
            // The envelope must carry the device id exactly, and the protected state must carry it
            // upper-cased.
            RequireCondition(GetString(envelope, StringTable.CF()) == StringTable.ct() && GetString(envelope, StringTable.BJ()) == GetString(baselineMeta, StringTable.BJ()) && GetString(envelope, StringTable.BS()) == gpu.DeviceId && GetString(protectedState, StringTable.BJ()) == GetString(baselineMeta, StringTable.BJ()) && GetString(protectedState, StringTable.BS()) == gpu.DeviceId.ToUpperInvariant() && Regex.IsMatch(GetString(protectedState, StringTable.BU()), StringTable.cV()), StringTable.CachedString493());
            GetDouble(envelope, StringTable.cx(), 0d);
            using (var key = OpenKeyContainer(activeRootKey))
            {
                string keyId = ComputeKeyId(key);
                RequireCondition(GetString(protectedState, StringTable.BT()) == keyId, StringTable.CachedString489());
                // Cancellation is honoured before the chain call and again before anything is
                // written.
                token.ThrowIfCancellationRequested();
                var replacement = CallChainMethod(StringTable.ch(), StringTable.Ds() + GetString(protectedState, StringTable.BU()), null);
                RequireIssuedState(replacement, gpu.DeviceId, keyId);
                // The -1 default makes a replacement without a counter fail. A counter equal to or
                // above the stored one passes.
                RequireCondition(GetString(replacement, StringTable.BL()) == StringTable.De() && !(GetInt(replacement, StringTable.BQ(), -1) < GetInt(protectedState, StringTable.BQ(), 0)), StringTable.CachedString494());
                envelope[StringTable.cu()] = replacement;
                envelope[StringTable.cz()] = StringTable.dd();
                envelope[StringTable.cv()] = StringTable.m();
                token.ThrowIfCancellationRequested();
                lock (syncLock)
                {
                    // Rechecked under the lock because the chain call ran without it, and a state
                    // may have been loaded meanwhile.
                    RequireCondition(lastSnapshot == null, StringTable.CachedString493());
                    string current = GetChainRecordPath(gpu.DeviceId);
                    string backup = current + StringTable.CachedString495();
                    // The backup is made only once; an existing backup is kept and never
                    // overwritten.
                    if (File.Exists(current) && !File.Exists(backup))
                    {
                        FileHelper.EnsureWithin(backupRoot, backup);
                        using (var stream = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] bytes = FileHelper.ReadAllBytesLimited(current, 2097152);
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Flush(true);
                        }
                    }
                    WriteJsonAtomically(current, envelope);
                    isLoaded = true;
                    AcceptChainEnvelope(envelope);
                    hasPrevious = true;
                    baselineSignature = keyId;
                    // Ownership passes to journalStream. Nulling the local stops finally from
                    // closing the stream, so the lock stays held.
                    journalStream = lockStream; lockStream = null;
                }
            }
        }
        finally { if (lockStream != null) { lockStream.Dispose(); } }
    }

    /// <summary>
    /// Accepts exactly two mode strings.
    /// </summary>
    private static bool IsChainMode(string mode) { return mode == StringTable.bl() || mode == StringTable.CachedString496(); }

    /// <summary>
    /// False for null. Every listed field must equal its fixed value, and the last flag must be
    /// present as a bool and false; a missing flag fails instead of reading as false.
    /// </summary>
    private static bool IsWellFormedRecord(Dictionary<string, object> record)
    {
        return record != null && GetString(record, StringTable.CachedString497()) == StringTable.CachedString498() && GetString(record, StringTable.bt()) == StringTable.aN() && EqualsIgnoreCase(GetString(record, StringTable.BS()), StringTable.CachedString499()) && EqualsIgnoreCase(GetString(record, StringTable.CachedString396()), StringTable.CachedString500()) && GetString(record, StringTable.Bw()) == StringTable.CachedString501() && GetString(record, StringTable.CachedString502()) == StringTable.CachedString503() && GetString(record, StringTable.CachedString504()) == StringTable.CachedString505() && GetString(record, StringTable.CachedString506()) == StringTable.CachedString507() && GetString(record, StringTable.CachedString508()) == StringTable.CachedString509() && GetString(record, StringTable.CachedString510()) == StringTable.CachedString511() && GetValue(record, StringTable.CachedString512()) is bool && !GetBool(record, StringTable.CachedString512());
    }

    /// <summary>
    /// The meta kind expected depends on which of the two modes the record has. The counts are
    /// fixed at 37 credits, 4320 iterations and 370 private iterations, where 370 = 37 × 10. One
    /// hash is compared with a fixed value minus its first two characters, and the genesis hash
    /// comes from chainMonitor.
    /// </summary>
    private void ValidateChainRecord(Dictionary<string, object> record)
    {
        var meta = GetValue(record, StringTable.CachedString451()) as Dictionary<string, object>;
        string mode = GetString(record, StringTable.BL());
        bool valid = IsChainMode(mode) && meta != null && GetString(meta, StringTable.CF()) == StringTable.CachedString513() && GetString(meta, StringTable.bK()) == (mode == StringTable.bl() ? StringTable.CachedString515() : StringTable.CachedString514()) && GetString(record, StringTable.BU()) == StringTable.CachedString505() && EqualsIgnoreCase(GetString(record, StringTable.BS()), StringTable.CachedString499()) && GetInt(record, StringTable.BQ(), -1) == 37 && GetInt(record, StringTable.Bp(), -1) == 4320 && GetPrivateIterations(record) == 370 && GetString(meta, StringTable.CachedString516()) == StringTable.CachedString503() && GetString(meta, StringTable.CachedString517()) == StringTable.aN() && GetString(meta, StringTable.CachedString518()) == StringTable.CachedString519() && GetString(meta, StringTable.CachedString520()) == StringTable.CachedString521() && GetString(meta, StringTable.CachedString522()) == StringTable.CachedString523() && EqualsIgnoreCase(GetString(meta, StringTable.CachedString396()), StringTable.CachedString500().Substring(2)) && GetString(meta, StringTable.Ch()) == StringTable.CachedString484() && EqualsIgnoreCase(GetString(meta, StringTable.Ci()), StringTable.CachedString524()) && EqualsIgnoreCase(GetString(meta, StringTable.CM()), chainMonitor.ExpectedGenesisHash);
        RequireCondition(valid, StringTable.CachedString525());
        // The second mode also needs two meta fields matching the same pattern.
        if (mode == StringTable.CachedString496()) { RequireCondition(GetString(meta, StringTable.CachedString526()) == StringTable.aN() && Regex.IsMatch(GetString(meta, StringTable.CachedString527()), StringTable.CachedString528()) && Regex.IsMatch(GetString(meta, StringTable.CachedString529()), StringTable.CachedString528()), StringTable.CachedString525()); }
    }

    /// <summary>
    /// Returns null unless the selected GPU's current or legacy id matches a fixed id, a wallet
    /// session exists and the chain and session fields match. The file's bytes must hash to a fixed
    /// digest on every call, even once cached. The first parse uses strict UTF-8, which throws on
    /// invalid bytes.
    /// </summary>
    private Dictionary<string, object> LoadOfflineRecord()
    {
        GpuInfo gpu = GetSelectedGpu();
        if (gpu == null || (!EqualsIgnoreCase(gpu.DeviceId, StringTable.CachedString499()) && !EqualsIgnoreCase(gpu.LegacyDeviceId, StringTable.CachedString499())) || !HasWalletSession() || GetChainId() != StringTable.CachedString484() || !EqualsIgnoreCase(GetString(sessionInfo, StringTable.Ci()), StringTable.CachedString524())) { return null; }
        string path = Path.Combine(cacheDirectory, StringTable.CachedString530());
        if (!File.Exists(path)) { return null; }
        FileHelper.EnsureWithin(cacheDirectory, path);
        byte[] bytes = FileHelper.ReadAllBytesLimited(path, 1048576);
        RequireCondition(ComputeSha256Hex(bytes) == StringTable.CachedString531(), StringTable.CachedString532());
        if (cachedOfflineRecord == null)
        {
            Dictionary<string, object> document = AsDictionary(serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)));
            RequireCondition(GetString(document, StringTable.CF()) == StringTable.CachedString533() && GetString(document, StringTable.Ch()) == StringTable.CachedString484() && EqualsIgnoreCase(GetString(document, StringTable.Ci()), StringTable.CachedString524()) && GetString(document, StringTable.bt()) == StringTable.aN(), StringTable.CachedString534());
            cachedOfflineRecord = AsDictionary(GetValue(document, StringTable.CachedString535()));
            RequireCondition(IsWellFormedRecord(GetValue(cachedOfflineRecord, StringTable.CachedString536()) as Dictionary<string, object>), StringTable.CachedString534());
        }
        return cachedOfflineRecord;
    }

    private bool HasValidChainSnapshot()
    {
        // Without a protocol monitor there is no snapshot to trust.
        if (protocolMonitor == null) { return false; }
        Dictionary<string, object> snapshot = protocolMonitor.Snapshot();
        return GetString(snapshot, StringTable.bK()) == StringTable.CachedString537() && GetBool(snapshot, StringTable.CachedString538()) && GetString(snapshot, StringTable.Ch()) == StringTable.CachedString484() && EqualsIgnoreCase(GetString(snapshot, StringTable.Ci()), StringTable.CachedString524()) && EqualsIgnoreCase(GetString(snapshot, StringTable.CM()), chainMonitor.ExpectedGenesisHash);
    }

    /// <summary>
    /// Returns the offline record only when the protocol snapshot and the balance document both
    /// pass their checks, including a well-formed record inside the balance; otherwise null.
    /// </summary>
    private Dictionary<string, object> GetChainReport()
    {
        Dictionary<string, object> record = LoadOfflineRecord();
        if (record == null || !HasValidChainSnapshot()) { return null; }
        Dictionary<string, object> snapshot = protocolMonitor.Snapshot();
        if (GetString(snapshot, StringTable.bt()) != StringTable.aN() || !EqualsIgnoreCase(GetString(snapshot, StringTable.CachedString539()), StringTable.CachedString500())) { return null; }
        Dictionary<string, object> balance = balanceDocument;
        if (balance == null || !GetBool(balance, StringTable.CachedString540()) || !GetBool(balance, StringTable.CachedString541()) || GetBool(balance, StringTable.CachedString542()) || GetString(balance, StringTable.Ch()) != StringTable.CachedString484() || !EqualsIgnoreCase(GetString(balance, StringTable.Ci()), StringTable.CachedString524()) || GetString(balance, StringTable.bt()) != StringTable.aN() || !EqualsIgnoreCase(GetString(balance, StringTable.CachedString396()), StringTable.CachedString500()) || GetString(balance, StringTable.Bw()) != StringTable.CachedString501() || !IsWellFormedRecord(GetValue(balance, StringTable.CachedString451()) as Dictionary<string, object>)) { return null; }
        return record;
    }

    /// <summary>
    /// Energy measured over a run. Each power sample closes a trapezoid with the sample before it
    /// unless the interval was broken in between, so paused time is never integrated. The
    /// properties are public so the ledger is saved with the run and read back on resume.
    /// </summary>
    internal sealed class EnergyLedger
    {
        /// <summary>
        /// Open end of the current interval. Null after a break, so the next reading only opens a
        /// new interval.
        /// </summary>
        private double? lastSeconds;
        private double? lastWatts;
        public double ObservedRunSeconds { get; set; }
        public double CoveredSeconds { get; set; }
        public double MeasuredWh { get; set; }
        public int SampleCount { get; set; }
        public double? PeakTemperatureC { get; set; }
        /// <summary>
        /// Average power is MeasuredWh × 3600 / CoveredSeconds; 1.1 Wh over 36 s gives 110 W. Null
        /// until some time is covered.
        /// </summary>
        public double? AveragePowerW { get { return CoveredSeconds > 0 ? MeasuredWh * 3600d / CoveredSeconds : (double?)null; } }

        public void BreakInterval() { lastSeconds = null; lastWatts = null; }

        public void Sample(double runSeconds, double? watts, double? celsius)
        {
            // ObservedRunSeconds only moves forward, and the peak temperature only rises.
            if (runSeconds > ObservedRunSeconds) { ObservedRunSeconds = runSeconds; }
            if (celsius.HasValue && (!PeakTemperatureC.HasValue || celsius.Value > PeakTemperatureC.Value)) { PeakTemperatureC = celsius; }
            // A missing reading breaks the interval, so the gap is not filled with a guess.
            if (!watts.HasValue) { BreakInterval(); return; }
            // Counts every power reading, including one that only opens an interval.
            SampleCount++;
            // Watts times seconds divided by 3600 gives Wh: 100 W then 120 W 36 s apart is 1.1 Wh.
            if (lastSeconds.HasValue && runSeconds > lastSeconds.Value)
            {
                MeasuredWh += (lastWatts.Value + watts.Value) / 2d * (runSeconds - lastSeconds.Value) / 3600d;
                CoveredSeconds += runSeconds - lastSeconds.Value;
            }
            // The open end is replaced even when time did not advance, so a repeated timestamp
            // replaces the reading and adds no energy.
            lastSeconds = runSeconds;
            lastWatts = watts;
        }
    }

    /// <summary>
    /// Reloads the selected device's saved chain record while no run is active.
    /// </summary>
    private void ReloadSavedChainRecord()
    {
        GpuInfo gpu = GetSelectedGpu();
        // Skipped during an active run, so a running state is never replaced from disk.
        if (gpu == null || isActive || string.IsNullOrEmpty(backupRoot)) { return; }
        string path = GetChainRecordPath(gpu.DeviceId);
        if (!File.Exists(path)) { return; }
        // The path must stay inside backupRoot before it is read, and reads are capped at 2097152
        // bytes.
        FileHelper.EnsureWithin(backupRoot, path);
        AcceptChainEnvelope(CreateJsonSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FileHelper.ReadAllBytesLimited(path, 2097152))));
        isLoaded = true;
        // The flags are set only after AcceptChainEnvelope returns.
        hasPrevious = true;
    }

    /// <summary>
    /// Journals the run's energy into the held chain record lock file, so a crash leaves the last
    /// figures beside the record.
    /// </summary>
    private void JournalEnergy()
    {
        if (journalStream == null) { return; }
        byte[] bytes = new UTF8Encoding(false).GetBytes(serializer.Serialize(energyLedger));
        // Truncating before writing leaves only the latest ledger JSON, and Flush(true) pushes it
        // through to disk.
        journalStream.SetLength(0);
        journalStream.Write(bytes, 0, bytes.Length);
        journalStream.Flush(true);
    }

    /// <summary>
    /// The device the loaded chain state belongs to.
    /// </summary>
    private string GetLoadedStateDeviceId() { return lastSnapshot == null ? null : GetString(lastSnapshot, StringTable.BS()); }

    /// <summary>
    /// Drops a loaded chain state that belongs to another device than the one selected, unless a
    /// run is active.
    /// </summary>
    private void DropForeignChainState(GpuInfo gpu)
    {
        // Kept when a run is active, when nothing is loaded, or when the loaded device id matches
        // the selected one as given or upper-cased. A null selection drops the state.
        if (isActive || lastSnapshot == null || gpu != null && (EqualsIgnoreCase(GetLoadedStateDeviceId(), gpu.DeviceId) || EqualsIgnoreCase(GetLoadedStateDeviceId(), gpu.DeviceId.ToUpperInvariant()))) { return; }
        lastSnapshot = null;
        hasPrevious = false;
        isLoaded = false;
        baselineSignature = StringTable.Empty();
    }

    /// <summary>
    /// Takes a chain record envelope as the current state once its protected state passes the
    /// update checks against the state before it.
    /// </summary>
    private void AcceptChainEnvelope(Dictionary<string, object> envelope)
    {
        Dictionary<string, object> state = AsDictionary(GetValue(envelope, StringTable.cu()));
        RequireCondition(state != null, StringTable.CachedString493());
        // Checked before anything is assigned, so a refused state leaves the previous one in
        // place.
        ValidateActivationState(state);
        lastSnapshot = state;
        BigInteger earned;
        // lifetimeEarned changes only when the value parses and otherwise keeps its previous
        // figure.
        if (TryParseDecimal(GetString(state, StringTable.cX()), out earned)) { lifetimeEarned = earned; }
    }

    /// <summary>
    /// The artwork source a chain document names by hash; without a hash, the release artwork.
    /// </summary>
    private static string ResolveArtworkSource(Dictionary<string, object> document)
    {
        string hash = GetString(document, StringTable.iV());
        return string.IsNullOrEmpty(hash) ? Obnerix.Security.ReleaseAssets.ReadText(StringTable.Ip()) : Obnerix.Security.ReleaseAssets.ReadArtworkByHash(hash);
    }

    /// <summary>
    /// A key's id: the SHA-256 hex of its public modulus followed by its exponent.
    /// </summary>
    private static string ComputeKeyId(RSACryptoServiceProvider key)
    {
        // Public part only. Modulus bytes, then exponent bytes, as RSAParameters holds them; a
        // 256-byte modulus and a 3-byte exponent hash 259 bytes.
        RSAParameters parameters = key.ExportParameters(false);
        byte[] material = new byte[parameters.Modulus.Length + parameters.Exponent.Length];
        Buffer.BlockCopy(parameters.Modulus, 0, material, 0, parameters.Modulus.Length);
        Buffer.BlockCopy(parameters.Exponent, 0, material, parameters.Modulus.Length, parameters.Exponent.Length);
        return ComputeSha256Hex(material);
    }

    /// <summary>
    /// The public key a baseline carries, read as RSA parameters; a missing or malformed key is
    /// refused with the signature message.
    /// </summary>
    private static RSACryptoServiceProvider ImportPublicKey(Dictionary<string, object> jwk)
    {
        RSAParameters parameters;
        // Any conversion failure becomes InvalidDataException with the signature message.
        try { parameters = CreateJsonSerializer().ConvertToType<RSAParameters>(jwk); }
        catch (Exception) { throw new InvalidDataException(StringTable.Cu()); }
        // A 256-byte modulus means a 2048-bit key, and a null jwk is refused here as well.
        RequireCondition(jwk != null && parameters.Modulus != null && parameters.Modulus.Length == 256 && parameters.Exponent != null && parameters.Exponent.Length > 0, StringTable.Cu());
        var key = new RSACryptoServiceProvider();
        key.ImportParameters(parameters);
        return key;
    }

    /// <summary>
    /// The saved chain record file of a device.
    /// </summary>
    private string GetChainRecordPath(string deviceId) { return Path.Combine(backupRoot, ComputeSha256Hex(Encoding.UTF8.GetBytes(deviceId.ToUpperInvariant())) + StringTable.cT()); }

    /// <summary>
    /// One chain call on the validated node endpoint: the method with the state id and, when
    /// given, the body. The answer must be a JSON object.
    /// </summary>
    private Dictionary<string, object> CallChainMethod(string method, string id, Dictionary<string, object> body)
    {
        // The parameter array is the id alone or the id and body. A reply that is not an object
        // fails.
        Dictionary<string, object> reply = AsDictionary(SendRpcRequest(GetValidatedRpcUrl(), method, body == null ? new object[] { id } : new object[] { id, body }));
        RequireCondition(reply != null, StringTable.CachedString494());
        return reply;
    }

    /// <summary>
    /// A state handed out by the chain must be for this baseline, this device and this key.
    /// </summary>
    private void RequireIssuedState(Dictionary<string, object> state, string deviceId, string keyId)
    {
        // The device id is compared without case, while the baseline id and key id must match
        // exactly.
        RequireCondition(state != null && GetString(state, StringTable.BJ()) == GetString(baselineMeta, StringTable.BJ()) && EqualsIgnoreCase(GetString(state, StringTable.BS()), deviceId) && GetString(state, StringTable.BT()) == keyId, StringTable.CachedString494());
    }

    /// <summary>
    /// The private iteration figure of a state or receipt.
    /// </summary>
    private static int GetPrivateIterations(Dictionary<string, object> record) { return GetInt(record, StringTable.Dk(), 0); }
    }
}
