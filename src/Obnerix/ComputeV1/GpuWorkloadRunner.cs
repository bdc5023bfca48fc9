using System;
using System.Runtime.InteropServices;
using System.Text;
using App.Configuration;

namespace Obnerix.ComputeV1
{
    /// <summary>
    /// Keeps the workload kernel and its lane state on one device. Each lane holds one uint4 (16
    /// bytes); a dispatch runs one work item per lane.
    /// </summary>
    public sealed class GpuWorkloadRunner : IDisposable
    {
        const string KernelName = "obnerix_workload";
        /// <summary>
        /// 33 is read-write (1) plus copy-host-pointer (32). The buffer takes its own copy, so
        /// Restore can free the host block right after creation.
        /// </summary>
        const ulong ReadWriteCopyHostFlags = 33;
        const uint BuildLogInfo = 4483;
        readonly int laneCount;
        IntPtr context, queue, program, kernel, stateBuffer;

        public GpuWorkloadRunner(Device device, string source, int laneCount)
        {
            // Every state passed to Restore must hold laneCount lanes, since each dispatch covers
            // laneCount work items and reads back laneCount * BytesPerLane bytes.
            this.laneCount = laneCount;
            // A throwing constructor leaves the caller no object to dispose, so the catch releases
            // whatever was created before rethrowing.
            try
            {
                int error;
                context = OpenClNative.clCreateContext(IntPtr.Zero, 1, new[] { device.Handle }, IntPtr.Zero, IntPtr.Zero, out error); OpenClNative.Check(error, "Workload context");
                queue = OpenClNative.clCreateCommandQueue(context, device.Handle, 0, out error); OpenClNative.Check(error, "Workload command queue");
                byte[] text = Encoding.UTF8.GetBytes(source); IntPtr native = Marshal.AllocHGlobal(text.Length);
                try { Marshal.Copy(text, 0, native, text.Length); program = OpenClNative.clCreateProgramWithSource(context, 1, new[] { native }, new[] { (UIntPtr)(ulong)text.Length }, out error); }
                finally { Marshal.FreeHGlobal(native); }
                OpenClNative.Check(error, "Workload program source");
                if (OpenClNative.clBuildProgram(program, 1, new[] { device.Handle }, "-cl-std=CL1.2", IntPtr.Zero, IntPtr.Zero) != 0)
                {
                    UIntPtr size; OpenClNative.clGetProgramBuildInfo(program, device.Handle, BuildLogInfo, UIntPtr.Zero, null, out size);
                    // The log is capped at 64 KiB so a huge log cannot force a large allocation.
                    byte[] log = new byte[(int)Math.Min(size.ToUInt64(), 65536)];
                    OpenClNative.clGetProgramBuildInfo(program, device.Handle, BuildLogInfo, (UIntPtr)(ulong)log.Length, log, out size);
                    throw new InvalidOperationException("OpenCL workload kernel compilation failed: " + Encoding.UTF8.GetString(log).TrimEnd('\0'));
                }
                kernel = OpenClNative.clCreateKernel(program, KernelName, out error); OpenClNative.Check(error, "Workload kernel");
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Loads a seeded initial state and runs the first step on it.
        /// </summary>
        public byte[] Step(byte[] initial) { Restore(initial); return Step(1, 0); }

        /// <summary>
        /// Runs the given number of steps in one dispatch, numbered from firstStep, and returns the
        /// lane state read back. The 64-bit step number goes in as low and high halves.
        /// </summary>
        public byte[] Step(uint steps, ulong firstStep)
        {
            // Argument 0 is the buffer bound by Restore, so Restore must run before this overload.
            // A firstStep of 0x100000002 goes in as low 2 and high 1.
            OpenClNative.UInt(kernel, 1, (uint)firstStep); OpenClNative.UInt(kernel, 2, (uint)(firstStep >> 32)); OpenClNative.UInt(kernel, 3, steps);
            OpenClNative.Check(OpenClNative.clEnqueueNDRangeKernel(queue, kernel, 1, IntPtr.Zero, new[] { (UIntPtr)(ulong)laneCount }, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero), "Workload dispatch");
            byte[] state = new byte[laneCount * WorkloadEngine.BytesPerLane];
            // The blocking read (1) on the in-order queue also waits for the dispatch, so no
            // separate finish is needed.
            OpenClNative.Check(OpenClNative.clEnqueueReadBuffer(queue, stateBuffer, 1, UIntPtr.Zero, (UIntPtr)(ulong)state.Length, state, 0, IntPtr.Zero, IntPtr.Zero), "Read workload state");
            return state;
        }

        /// <summary>
        /// Replaces the device state with a saved one; the buffer is created from the bytes.
        /// </summary>
        public void Restore(byte[] state)
        {
            if (stateBuffer != IntPtr.Zero) { OpenClNative.clReleaseMemObject(stateBuffer); stateBuffer = IntPtr.Zero; }
            IntPtr native = Marshal.AllocHGlobal(state.Length);
            try
            {
                Marshal.Copy(state, 0, native, state.Length); int error;
                stateBuffer = OpenClNative.clCreateBuffer(context, ReadWriteCopyHostFlags, (UIntPtr)(ulong)state.Length, native, out error); OpenClNative.Check(error, "Workload state buffer");
            }
            finally { Marshal.FreeHGlobal(native); }
            // Each Restore makes a new buffer handle, so argument 0 must be bound again.
            OpenClNative.Mem(kernel, 0, stateBuffer);
        }

        public void Dispose()
        {
            // Finishing the queue first means no queued dispatch still uses the buffer or kernel
            // when they are released.
            if (queue != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clFinish(queue));
            if (stateBuffer != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseMemObject(stateBuffer));
            if (kernel != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseKernel(kernel));
            if (program != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseProgram(program));
            if (queue != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseCommandQueue(queue));
            if (context != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseContext(context));
            // Zeroing the handles makes a second Dispose, after the constructor's own cleanup, a
            // no-op.
            stateBuffer = kernel = program = queue = context = IntPtr.Zero;
        }
    }
}
