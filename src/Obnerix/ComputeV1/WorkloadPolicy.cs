/*
 * Holds one workload definition: total work units, reference device timing, calibration time,
 * kernel hash and lane count. Copy returns a field-by-field duplicate.
 */
using System.Web.Script.Serialization;

namespace Obnerix.ComputeV1 {
    public sealed class WorkloadPolicy {
        public string Id { get; set; }
        public long TotalWorkUnits { get; set; }
        public string ReferenceDevice { get; set; }
        public double ReferenceSeconds { get; set; }
        public double ReferenceUnitsPerSecond { get; set; }
        public string CalibrationUtc { get; set; }
        public string KernelHash { get; set; }
        public int LaneCount { get; set; }
        /// <summary>
        /// Only LaneCount and ReferenceSeconds get non-zero defaults; every other property starts
        /// at zero or null.
        /// </summary>
        public WorkloadPolicy() { LaneCount = 32768; ReferenceSeconds = 259200; }
        public WorkloadPolicy Copy() {
            return new WorkloadPolicy { Id = Id, TotalWorkUnits = TotalWorkUnits, ReferenceDevice = ReferenceDevice,
                ReferenceSeconds = ReferenceSeconds, ReferenceUnitsPerSecond = ReferenceUnitsPerSecond,
                CalibrationUtc = CalibrationUtc, KernelHash = KernelHash, LaneCount = LaneCount };
        }
    }
}
