using System;

namespace Obnerix.ComputeV1
{
    /// <summary>
    /// Device discovery diagnostics.
    /// </summary>
    public sealed class DiscoveryDiagnostic
    {
        public string Code { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Both indices default to zero when unset, which looks the same as the first platform or
        /// device.
        /// </summary>
        public int PlatformIndex { get; set; }
        public int DeviceIndex { get; set; }
        public string PlatformName { get; set; }
    }

    /// <summary>
    /// Result of local device discovery.
    /// </summary>
    public sealed class DeviceDiscovery
    {
        public Device[] Devices { get; set; }
        /// <summary>
        /// Neither array is initialized here, so both can be null unless the producer fills them.
        /// </summary>
        public DiscoveryDiagnostic[] Diagnostics { get; set; }
    }

    /// <summary>
    /// Typed CPU/GPU compatibility result.
    /// </summary>
    public sealed class GpuCompatibilityException : InvalidOperationException
    {
        /// <summary>Result class code.</summary>
        public string Code { get; private set; }

        /// <summary>
        /// Creates a typed compatibility result.
        /// </summary>
        internal GpuCompatibilityException(string code, string message)
            : base(message)
        {
            // Code has a private setter and is set only here, so it stays fixed after
            // construction. The constructor is internal, so only this assembly can raise the
            // error.
            Code = code;
        }
    }
}
