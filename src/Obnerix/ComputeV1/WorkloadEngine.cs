using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using App.Configuration;

namespace Obnerix.ComputeV1
{
    /// <summary>
    /// Policy checks, device choice, checkpoint checks and calibration for the resumable workload.
    /// </summary>
    public static class WorkloadEngine
    {
        /// <summary>Each lane holds one uint4.</summary>
        internal const int BytesPerLane = 16;
        // The checkpoint envelope takes 4096 to 16777216 state bytes, so 256 to 1048576 lanes.
        const int MinimumLanes = 256, MaximumLanes = 1048576;
        const int MinimumBatch = 1, MaximumBatch = 65536;
        const double TargetDispatchSeconds = 0.12, CalibrationSeconds = 10.0;

        /// <summary>
        /// The batch loop counts work in whole lanes, so a total that is not a whole number of
        /// lanes would leave a remainder the loop never finishes. The source must be the kernel the
        /// policy names.
        /// </summary>
        public static void Validate(WorkloadPolicy policy, string source)
        {
            if (policy == null || string.IsNullOrWhiteSpace(policy.Id)) throw new InvalidDataException("Workload policy is missing.");
            if (policy.LaneCount < MinimumLanes || policy.LaneCount > MaximumLanes) throw new InvalidDataException("Workload lane count is out of range.");
            if (policy.TotalWorkUnits <= 0 || policy.TotalWorkUnits % policy.LaneCount != 0) throw new InvalidDataException("Workload total must be a positive whole number of lanes.");
            if (source == null || !string.Equals(Engine.Sha256Hex(Encoding.UTF8.GetBytes(source)), policy.KernelHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Workload kernel does not match the policy.");
        }

        /// <summary>
        /// Two devices sharing one key make the choice ambiguous, so that is refused.
        /// </summary>
        public static Device SelectDevice(string deviceKey)
        {
            Device selected = null;
            foreach (Device candidate in Engine.GetDevices())
            {
                if (!string.Equals(candidate.DeviceKey, deviceKey, StringComparison.Ordinal)) continue;
                if (selected != null) throw new InvalidOperationException("Device key is duplicated, system enumeration is ambiguous.");
                selected = candidate;
            }
            if (selected == null) throw new ArgumentException("Device key is not active in this application.");
            if (!selected.CompilerAvailable) throw new InvalidOperationException("Selected device has no GPU compiler.");
            return selected;
        }

        /// <summary>
        /// Ties a checkpoint to the hardware id and to the device's own attributes, not to its
        /// enumeration order. The id is trimmed and uppercased as LongComputeJob stores it.
        /// </summary>
        public static string DeviceIdentity(Device device, string hardwareId)
        {
            return Engine.Sha256Hex(Encoding.UTF8.GetBytes("OBNERIX-WORKLOAD-DEVICE-1\n" + hardwareId.Trim().ToUpperInvariant() + "\n" + device.PlatformName + "\n" + device.Name + "\n" + device.DeviceUuid + "\n" + device.PciBusId));
        }

        /// <summary>
        /// The state must fill every lane and match its stored hash, and the progress must be a
        /// whole number of lanes within the total.
        /// </summary>
        public static void ValidateCheckpointPayload(WorkloadCheckpoint cp, WorkloadPolicy policy, byte[] pixels)
        {
            if (pixels == null || pixels.Length != (long)policy.LaneCount * BytesPerLane || cp.StateHash != Engine.Sha256Hex(pixels)) throw new InvalidDataException("Checkpoint state does not match its hash or lane count.");
            if (cp.CompletedWorkUnits < 0 || cp.CompletedWorkUnits > policy.TotalWorkUnits || cp.CompletedWorkUnits % policy.LaneCount != 0 || cp.DispatchCount < 0) throw new InvalidDataException("Checkpoint progress is invalid.");
            if (cp.ActiveSeconds < 0 || double.IsNaN(cp.ActiveSeconds) || double.IsInfinity(cp.ActiveSeconds) || cp.RateUnitsPerSecond < 0 || double.IsNaN(cp.RateUnitsPerSecond) || double.IsInfinity(cp.RateUnitsPerSecond)) throw new InvalidDataException("Checkpoint statistics are invalid.");
            if (cp.Nonce == null || !Regex.IsMatch(cp.Nonce, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Checkpoint nonce is invalid.");
        }

        /// <summary>
        /// The seeded state: SHA-256 in counter mode over the hardware id, nonce, kernel hash and
        /// lane count, 32 bytes per block.
        /// </summary>
        public static byte[] InitialPixels(string hardwareId, string nonce, string kernelHash, int laneCount)
        {
            byte[] state = new byte[laneCount * BytesPerLane];
            byte[] seed = Encoding.UTF8.GetBytes("OBNERIX-WORKLOAD-INIT-1\n" + hardwareId + "\n" + nonce + "\n" + kernelHash + "\n" + laneCount + "\n");
            byte[] input = new byte[seed.Length + 4]; Buffer.BlockCopy(seed, 0, input, 0, seed.Length);
            using (SHA256 sha = SHA256.Create())
                for (int block = 0; block * 32 < state.Length; block++)
                {
                    byte[] counter = BitConverter.GetBytes(block); Buffer.BlockCopy(counter, 0, input, seed.Length, 4);
                    Buffer.BlockCopy(sha.ComputeHash(input), 0, state, block * 32, Math.Min(32, state.Length - block * 32));
                }
            return state;
        }

        /// <summary>
        /// Steers each dispatch toward about 120 ms, as CommunityPowSession does, at most doubling
        /// per step, within 1 to 65536 steps. A zero or unreadable timing keeps the batch.
        /// </summary>
        public static int SuggestNextBatch(int asked, double elapsedSeconds)
        {
            double next = elapsedSeconds > 0 ? Math.Min(asked * 2.0, asked * TargetDispatchSeconds / elapsedSeconds) : asked;
            return (int)Math.Max(MinimumBatch, Math.Min(MaximumBatch, next));
        }

        /// <summary>
        /// Reads the checkpoint in a device directory, checks it against the policy and hardware id,
        /// and reports it as a paused (or, with a committed result, completed) workload.
        /// </summary>
        public static WorkloadProgress ReadCheckpoint(string directory, WorkloadPolicy policy, string hardwareId, string source)
        {
            Validate(policy, source);
            WorkloadCheckpoint cp; byte[] pixels;
            LongComputeJob.ReadCheckpoint(Path.Combine(FileHelper.NormalizePath(directory), "checkpoint.bin"), out cp, out pixels);
            if (cp.Schema != 1 || cp.PolicyId != policy.Id || cp.TotalWorkUnits != policy.TotalWorkUnits || cp.LaneCount != policy.LaneCount || cp.KernelHash != policy.KernelHash) throw new InvalidDataException("Checkpoint policy or kernel mismatch; the existing workload was preserved.");
            if (cp.HardwareId != hardwareId.Trim().ToUpperInvariant()) throw new InvalidDataException("This checkpoint belongs to a different GPU identity.");
            ValidateCheckpointPayload(cp, policy, pixels);
            bool done = !string.IsNullOrEmpty(cp.ResultFile);
            double pct = done ? 100 : Math.Min(99.9, cp.CompletedWorkUnits * 100.0 / policy.TotalWorkUnits), r = cp.RateUnitsPerSecond > 0 ? (policy.TotalWorkUnits - cp.CompletedWorkUnits) / cp.RateUnitsPerSecond : 0;
            return new WorkloadProgress { State = done ? "Completed" : "Paused", ProgressPercent = pct, ProgressValue = pct, IsFinished = true, Error = "", CompletedWorkUnits = cp.CompletedWorkUnits, TotalWorkUnits = cp.TotalWorkUnits, DispatchCount = cp.DispatchCount, ActiveSeconds = cp.ActiveSeconds, ElapsedSeconds = cp.ActiveSeconds, RateUnitsPerSecond = cp.RateUnitsPerSecond, RemainingSeconds = r, EstimatedTotalSeconds = cp.RateUnitsPerSecond > 0 ? cp.ActiveSeconds + r : 0, WorkDigest = cp.StateHash, HasCheckpoint = true, ComputeDeviceName = cp.ComputeDeviceName, DeviceDriver = cp.DeviceDriver, PolicyId = cp.PolicyId, KernelHash = cp.KernelHash, Nonce = cp.Nonce, StartedUtc = cp.StartedUtc, RecoveryNote = cp.RecoveryNote ?? "" };
        }

        /// <summary>
        /// Runs the workload kernel from a fresh random state for about ten seconds of GPU time and
        /// returns a copy of the policy whose reference speed and time are the measured ones.
        /// </summary>
        public static WorkloadCalibration Calibrate(string deviceKey, string hardwareId, string source, WorkloadPolicy policy, CancellationToken cancellation)
        {
            Validate(policy, source);
            if (string.IsNullOrWhiteSpace(hardwareId)) throw new ArgumentException("Hardware ID is required.");
            Device device = SelectDevice(deviceKey);
            string id = hardwareId.Trim().ToUpperInvariant();
            byte[] nonce = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            long measured = 0, dispatches = 0; double active = 0, slowest = 0; int batch = 64; ulong step = 0; byte[] state;
            using (GpuWorkloadRunner runner = new GpuWorkloadRunner(device, source, policy.LaneCount))
            {
                state = runner.Step(InitialPixels(id, Engine.BytesToHex(nonce), policy.KernelHash, policy.LaneCount));
                while (active < CalibrationSeconds)
                {
                    cancellation.ThrowIfCancellationRequested();
                    Stopwatch block = Stopwatch.StartNew(); state = runner.Step((uint)batch, step); block.Stop();
                    double elapsed = block.Elapsed.TotalSeconds;
                    measured = checked(measured + (long)batch * policy.LaneCount); step += (ulong)batch; dispatches++; active += elapsed; slowest = Math.Max(slowest, elapsed);
                    batch = SuggestNextBatch(batch, elapsed);
                }
            }
            double rate = measured / Math.Max(active, 1e-6);
            WorkloadPolicy calibrated = policy.Copy();
            calibrated.ReferenceDevice = device.Name; calibrated.ReferenceUnitsPerSecond = rate; calibrated.ReferenceSeconds = policy.TotalWorkUnits / rate; calibrated.CalibrationUtc = DateTime.UtcNow.ToString("o");
            return new WorkloadCalibration { Policy = calibrated, DeviceKey = device.DeviceKey, HardwareId = id, MeasuredWorkUnits = measured, MeasuredActiveSeconds = active, DispatchCount = dispatches, MaximumDispatchSeconds = slowest, FinalStateHash = Engine.Sha256Hex(state), Scope = "LOCAL_CALIBRATION_ONLY_NOT_TRUSTED_GLOBAL_POW" };
        }
    }
}
