using System;

namespace Obnerix.ComputeV1
{
    /// <summary>
    /// One OpenCL device as Engine.GetDevices finds it.
    /// </summary>
    public sealed class Device
    {
        /// <summary>
        /// Positions in the enumeration order. Both are part of DeviceKey, so a device found at
        /// another position gets a new key.
        /// </summary>
        public int PlatformIndex { get; set; }
        public int DeviceIndex { get; set; }
        /// <summary>OpenCL device handle.</summary>
        internal IntPtr Handle { get; set; }
        /// <summary>OpenCL platform handle of the device.</summary>
        internal IntPtr PlatformHandle { get; set; }
        public string PlatformName { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Always the name OpenCL reports. Name starts as the same text but may be replaced by a
        /// vendor-specific query for some vendors.
        /// </summary>
        public string OpenCLDeviceName { get; set; }
        public string Vendor { get; set; }
        public string Driver { get; set; }
        public string OpenCLVersion { get; set; }
        public string OpenCLCVersion { get; set; }
        public string DeviceType { get; set; }
        public bool CompilerAvailable { get; set; }
        public ulong GlobalMemoryBytes { get; set; }
        /// <summary>
        /// Lowercase hex of a 16-byte UUID, or empty when the device reports any other length.
        /// </summary>
        public string DeviceUuid { get; set; }
        /// <summary>
        /// GetDevices always leaves this empty.
        /// </summary>
        public string NvidiaUuid { get; set; }
        public string PciBusId { get; set; }
        public string DeviceKey { get; set; }
    }

    /// <summary>
    /// A progress report of one artwork job.
    /// </summary>
    public sealed class Progress
    {
        public string State { get; set; }
        /// <summary>
        /// Poll fills this and ProgressPercent from one value, just as it fills Iterations and
        /// CompletedSteps from one count.
        /// </summary>
        public double ProgressPercent { get; set; }
        public double ProgressValue { get; set; }
        public int Iterations { get; set; }
        public int TotalIterations { get; set; }
        public int CompletedSteps { get; set; }
        public int TotalSteps { get; set; }
        public long DispatchCount { get; set; }
        /// <summary>
        /// Dispatch count times size squared. Every dispatch counts, not just evolve steps.
        /// </summary>
        public long WorkItems { get; set; }
        public double ElapsedSeconds { get; set; }
        public string ComputeDeviceName { get; set; }
        public string DeviceDriver { get; set; }
        public string Error { get; set; }
        public bool IsFinished { get; set; }
    }

    /// <summary>
    /// The reaction-diffusion parameters of one artwork; stored in public.json and read back.
    /// </summary>
    public sealed class Parameters
    {
        public double Feed { get; set; }
        public double Kill { get; set; }
        public double Du { get; set; }
        public double Dv { get; set; }
        public double Dt { get; set; }
        /// <summary>
        /// Taken from two DNA bytes divided by 65535, so it lies between 0 and 1.
        /// </summary>
        public double PaletteHue { get; set; }
        public uint Seed { get; set; }
        public uint HardwareSeed { get; set; }
        public string IdentityHash { get; set; }
        public string Regime { get; set; }
        public string ReactionRegime { get; set; }
    }

    /// <summary>
    /// The metadata LongComputeJob stores in its checkpoint envelope. SnapshotHash is the envelope
    /// checksum, filled in when the checkpoint is read.
    /// </summary>
    public sealed class WorkloadCheckpoint
    {
        public int Schema { get; set; }
        public string PolicyId { get; set; }
        public long TotalWorkUnits { get; set; }
        public int LaneCount { get; set; }
        public string KernelHash { get; set; }
        public string ArtworkKernelHash { get; set; }
        public string HardwareId { get; set; }
        public string DeviceIdentity { get; set; }
        public string DeviceKey { get; set; }
        public string ComputeDeviceName { get; set; }
        public string DeviceDriver { get; set; }
        public string Nonce { get; set; }
        public string StartedUtc { get; set; }
        public string SavedUtc { get; set; }
        public long CompletedWorkUnits { get; set; }
        public long DispatchCount { get; set; }
        public double ActiveSeconds { get; set; }
        public double RateUnitsPerSecond { get; set; }
        public string StateHash { get; set; }
        public string ResultFile { get; set; }
        public string OutputDirectory { get; set; }
        public string Scope { get; set; }
        public string RecoveryNote { get; set; }
        public string SnapshotHash { get; set; }
    }
}
