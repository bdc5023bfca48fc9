using Obnerix.ComputeV1;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Numerics;
using System.Runtime.ExceptionServices;

namespace Obnerix.ComputeV1 {
    /// <summary>
    /// Holds a single progress report for one job. Every member is a settable property with no
    /// checks, so the fields are not kept consistent with each other.
    /// </summary>
    public sealed class WorkloadProgress {
        public string State { get; set; }
        public double ProgressPercent { get; set; }
        public double ProgressValue { get; set; }
        public bool IsFinished { get; set; }
        public string Error { get; set; }
        public long CompletedWorkUnits { get; set; }
        public long TotalWorkUnits { get; set; }
        public long DispatchCount { get; set; }
        public double ActiveSeconds { get; set; }
        public double ElapsedSeconds { get; set; }
        public double RateUnitsPerSecond { get; set; }
        public double RemainingSeconds { get; set; }
        public double EstimatedTotalSeconds { get; set; }
        public string WorkDigest { get; set; }
        public bool HasCheckpoint { get; set; }
        public string ComputeDeviceName { get; set; }
        public string DeviceDriver { get; set; }
        public string PolicyId { get; set; }
        public string KernelHash { get; set; }
        public string Nonce { get; set; }
        public string StartedUtc { get; set; }
        public string RecoveryNote { get; set; }
    }

    /// <summary>
    /// Holds the result of one device calibration run together with the policy that supplies its
    /// reference speed.
    /// </summary>
    public sealed class WorkloadCalibration {
        public WorkloadPolicy Policy { get; set; }
        public string DeviceKey { get; set; }
        public string HardwareId { get; set; }
        public long MeasuredWorkUnits { get; set; }
        public double MeasuredActiveSeconds { get; set; }
        public long DispatchCount { get; set; }
        public double MaximumDispatchSeconds { get; set; }
        public string FinalStateHash { get; set; }
        public string Scope { get; set; }
        public double UnitsPerSecond {
            // UnitsPerSecond comes from the policy's reference speed, not from MeasuredWorkUnits
            // over MeasuredActiveSeconds, so a calibration reports the policy figure whatever was
            // measured. Without a policy it is 0, so callers that divide by it must check for zero
            // first.
            get { return Policy == null ? 0 : Policy.ReferenceUnitsPerSecond; }
        }
    }
}
