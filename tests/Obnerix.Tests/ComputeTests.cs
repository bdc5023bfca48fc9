using System;
using System.IO;
using System.Reflection;
using System.Text;
using Obnerix.ComputeV1;
using Resources;
using Xunit;

namespace Obnerix.Tests
{
    /// <summary>
    /// The compute part: OpenCL device discovery, workload checkpoints and policy, artwork uniqueness and the proof-of-work check.
    /// </summary>
    public class ComputeTests
    {
        const string Kernel = "__kernel void obnerix_workload() {}";

        static WorkloadPolicy Policy(long total)
        {
            return new WorkloadPolicy { Id = "policy-1", LaneCount = 256, TotalWorkUnits = total, KernelHash = Engine.Sha256Hex(Encoding.UTF8.GetBytes(Kernel)) };
        }

        // This machine's OpenCL (PoCL) has a CPU platform only: a platform without a GPU is
        // skipped, not an error.
        [Fact]
        public void DeviceDiscoveryFindsNoGpuOnTheCpuOnlyPlatform()
        {
            Assert.Empty(Engine.GetDevices());
        }

        // Save is reached only after GPU steps, so it is called directly on a job whose run stopped
        // at once (its loaded checkpoint is not on disk yet).
        [Fact]
        public void CheckpointSavedByTheJobIsReadBack()
        {
            string root = Path.Combine(Path.GetTempPath(), "obnerix-cp-" + Guid.NewGuid().ToString("N"));
            try
            {
                string dir = Path.Combine(root, "workloads", "gpu"), nonce = new string('a', 64);
                byte[] state = WorkloadEngine.InitialPixels("HW-1", nonce, Policy(2560).KernelHash, 256);
                var loaded = new WorkloadCheckpoint { CompletedWorkUnits = 512, DispatchCount = 3, ActiveSeconds = 1.5, RateUnitsPerSecond = 300 };
                var job = (LongComputeJob)typeof(LongComputeJob).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke(new object[] {
                    new Device { Name = "gpu" }, " hw-1 ", Kernel, "art", Path.Combine(root, "computed"), Policy(2560), dir, nonce, loaded, state });
                Assert.True(job.WaitForExit(10000));
                typeof(LongComputeJob).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { state, null });

                WorkloadProgress read = WorkloadEngine.ReadCheckpoint(dir, Policy(2560), "HW-1", Kernel);
                Assert.Equal("Paused", read.State);
                Assert.Equal(512, read.CompletedWorkUnits);
                Assert.Equal(Engine.Sha256Hex(state), read.WorkDigest);
                Assert.Equal(nonce, read.Nonce);
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        [Fact]
        public void ValidateRefusesATotalThatIsNotAWholeNumberOfLanes()
        {
            WorkloadEngine.Validate(Policy(256 * 10), Kernel);
            Assert.Throws<InvalidDataException>(() => WorkloadEngine.Validate(Policy(256 * 10 + 1), Kernel));
        }

        [Fact]
        public void SuggestNextBatchStaysInsideItsBounds()
        {
            Assert.Equal(128, WorkloadEngine.SuggestNextBatch(64, 1e-9));
            Assert.Equal(38, WorkloadEngine.SuggestNextBatch(64, 0.2));
            Assert.Equal(65536, WorkloadEngine.SuggestNextBatch(65536, 1e-9));
            Assert.Equal(1, WorkloadEngine.SuggestNextBatch(1, 1000));
            Assert.Equal(64, WorkloadEngine.SuggestNextBatch(64, double.NaN));
        }

        // The hash pattern is a string-table token; the stand-in's token matches itself.
        [Fact]
        public void ArtworkUniquenessRefusesARepeatedHash()
        {
            string hash = StringTable.V();
            ArtworkUniqueness.RequireNew(hash, new[] { hash + "1" });
            Assert.Throws<DuplicateArtworkException>(() => ArtworkUniqueness.RequireNew(hash, new[] { hash + "1", hash }));
        }

        [Fact]
        public void CommunityPowCpuCheckHoldsANonceToItsTarget()
        {
            // SHA-256 of the 32-byte zero prefix and nonce 1 as 8 little-endian bytes; a hash equal
            // to the target meets it.
            string prefix = new string('0', 64), hash = "19ea44be89eece0fd4ec7482049f472a11af19384bffb38a88e77b3b1dd54c19";
            Assert.True(CommunityPowEngine.Verify(prefix, hash, 1, hash));
            Assert.False(CommunityPowEngine.Verify(prefix, new string('0', 63) + "1", 1, hash));
            Assert.False(CommunityPowEngine.Verify(prefix, new string('f', 64), 2, hash));
        }
    }
}
