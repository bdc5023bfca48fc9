/*
 * Runs one GPU artwork computation through OpenCL on a background thread. It compiles the supplied
 * kernel source and derives a 32-byte DNA from the hardware id, nonce, kernel hash and dimensions.
 * It then seeds a size-by-size field, evolves it for a fixed number of iterations, colours it, and
 * publishes raw pixels, a PNG and a JSON record into a new output directory. The constructor
 * starts the work at once; other threads watch it with Poll, stop it with Cancel, wait with
 * WaitForExit and read the record with GetResult. Everything shared with those callers is guarded
 * by sync, except the volatile cancel flag.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using App.Configuration;

namespace Obnerix.ComputeV1 {
    public sealed class Job {
        /// <summary>
        /// Numeric values of OpenCL constants passed straight to the native calls; the memory flags
        /// are bit masks, so READ_ONLY and COPY_HOST_PTR are OR-ed together for the DNA buffer.
        /// </summary>
        private const uint CL_PROGRAM_BUILD_LOG = 4483;
        private const ulong CL_MEM_READ_WRITE = 1;
        private const ulong CL_MEM_READ_ONLY = 4;
        private const ulong CL_MEM_COPY_HOST_PTR = 32;
        private const uint CL_TRUE = 1;

        /// <summary>
        /// Guards state, error, iterations, dispatchCount and result, which the worker writes while
        /// Poll and GetResult read them from other threads.
        /// </summary>
        private readonly object sync = new object();
        private readonly Stopwatch timer = new Stopwatch();
        private readonly DateTime startedUtc = DateTime.UtcNow;
        private readonly Device device;
        private readonly string hardwareId;
        private readonly string kernelSource;
        private readonly string outputDirectory;
        private readonly string jobNonce;
        private readonly int totalIterations;
        private readonly int size;
        private readonly Thread thread;
        /// <summary>
        /// Volatile so the worker sees a Cancel from another thread without the lock; it is only
        /// read at checkpoints, so a running dispatch batch still finishes first.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// Moves through Starting, Compiling, Computing and Finalizing; Completed, Cancelled and
        /// Failed are terminal.
        /// </summary>
        private string state = "Starting";
        private string error = "";
        private int iterations;
        private long dispatchCount;
        private Result result;
        /// <summary>
        /// The job is already running when construction returns, and as a background thread it does
        /// not keep the process alive. jobNonce needs at least 16 characters, or naming the output
        /// directory throws and the job ends as Failed.
        /// </summary>
        internal Job(Device device, string hardwareId, string kernelSource, string outputDirectory, int totalIterations, int size, string jobNonce) {
            this.device = device; this.hardwareId = hardwareId; this.kernelSource = kernelSource; this.outputDirectory = outputDirectory; this.totalIterations = totalIterations; this.size = size; this.jobNonce = jobNonce;
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "OBNERIX OpenCL GPU job";
            thread.Start();
        }
        public void Cancel() { cancelRequested = true; }
        /// <summary>
        /// Returns true once the worker has exited, which happens only after a terminal state is
        /// set and the GPU handles are released.
        /// </summary>
        public bool WaitForExit(int milliseconds) { return thread.Join(milliseconds); }
        private void SetState(string newState) { lock (sync) state = newState; }

        public Progress Poll() {
            lock (sync) {
                bool finished = state == "Completed" || state == "Cancelled" || state == "Failed";
                // Iterations advance only at 32-step checkpoints, so the percentage moves in
                // jumps; 320 of 1000 reads 32.0. A zero total yields NaN until Completed forces
                // 100.
                double percent = state == "Completed" ? 100.0 : (iterations * 100.0 / totalIterations);
                return new Progress {State = state, ProgressPercent = percent, ProgressValue = percent,
                    Iterations = iterations, TotalIterations = totalIterations, CompletedSteps = iterations, TotalSteps = totalIterations,
                    DispatchCount = dispatchCount, WorkItems = dispatchCount * size * size, ElapsedSeconds = timer.Elapsed.TotalSeconds,
                    ComputeDeviceName = device.Name, DeviceDriver = device.Driver, Error = error, IsFinished = finished };
            }
        }

        /// <summary>
        /// Both a cancelled and a still-running job get the "not completed" message; only Failed
        /// rethrows the recorded error text.
        /// </summary>
        public Result GetResult() {
            lock (sync) {
                if (state == "Failed") throw new InvalidOperationException(error);
                if (state != "Completed") throw new InvalidOperationException("The GPU job has not completed.");
                return result;
            }
        }

        private void Dispatch(IntPtr queue, IntPtr kernel) {
            // One-dimensional range of size*size work items, one per cell, with the local size
            // left to the driver.
            OpenClNative.Check(OpenClNative.clEnqueueNDRangeKernel(queue, kernel, 1, IntPtr.Zero,
                new[] { (UIntPtr)(ulong)(size * size) }, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero), "GPU kernel dispatch");
            // Counted at enqueue, not completion; a full run makes totalIterations + 2 dispatches,
            // including initialize and finalize.
            lock (sync) dispatchCount++;
        }
        private void ThrowIfCancelled() {
            if (cancelRequested) throw new OperationCanceledException("GPU computation was cancelled.");
        }

        private void Run() {
            IntPtr context = IntPtr.Zero, queue = IntPtr.Zero, program = IntPtr.Zero;
            IntPtr init = IntPtr.Zero, step = IntPtr.Zero, color = IntPtr.Zero;
            IntPtr fieldBufferA = IntPtr.Zero, fieldBufferB = IntPtr.Zero, rgbaBuffer = IntPtr.Zero, dnaBuffer = IntPtr.Zero;
            FileStream artworkLock = null;
            try {
                timer.Start();
                ThrowIfCancelled();
                SetState("Compiling");
                // A single-device context and a queue with no properties, which OpenCL makes
                // in-order, so every later dispatch and read runs in enqueue sequence.
                int status; context = OpenClNative.clCreateContext(IntPtr.Zero, 1, new[] { device.Handle }, IntPtr.Zero, IntPtr.Zero, out status);
                OpenClNative.Check(status, "GPU context");
                queue = OpenClNative.clCreateCommandQueue(context, device.Handle, 0, out status); OpenClNative.Check(status, "GPU command queue");
                byte[] source = Encoding.UTF8.GetBytes(kernelSource); IntPtr src = Marshal.AllocHGlobal(source.Length);
                try { Marshal.Copy(source, 0, src, source.Length);
                    program = OpenClNative.clCreateProgramWithSource(context, 1, new[] { src }, new[] { (UIntPtr)(ulong)source.Length }, out status);
                    OpenClNative.Check(status, "GPU program source"); } finally { Marshal.FreeHGlobal(src); }
                // On a failed build, the log length is queried first and then the log fetched,
                // trimmed of trailing NULs and thrown, so it ends up in error via the general
                // catch.
                status = OpenClNative.clBuildProgram(program, 1, new[] { device.Handle }, "-cl-std=CL1.2", IntPtr.Zero, IntPtr.Zero);
                if (status != 0) {
                    UIntPtr logSize; OpenClNative.clGetProgramBuildInfo(program, device.Handle, CL_PROGRAM_BUILD_LOG, UIntPtr.Zero, null, out logSize);
                    byte[] logData = new byte[(int)logSize.ToUInt64()];
                    OpenClNative.clGetProgramBuildInfo(program, device.Handle, CL_PROGRAM_BUILD_LOG, logSize, logData, out logSize);
                    throw new InvalidOperationException("OpenCL GPU kernel compilation failed: " + Encoding.UTF8.GetString(logData).TrimEnd('\0'));
                }
                init = OpenClNative.clCreateKernel(program, "initialize", out status); OpenClNative.Check(status, "Init kernel");
                step = OpenClNative.clCreateKernel(program, "evolve", out status); OpenClNative.Check(status, "Evolution kernel");
                color = OpenClNative.clCreateKernel(program, "finalize_pixels", out status); OpenClNative.Check(status, "Pigment kernel");
                // Two fields of 8 bytes per cell used alternately as input and output, plus 4
                // bytes per pixel for RGBA; size 512 gives 262,144 cells, 2 MiB per field and 1
                // MiB of pixels.
                fieldBufferA = OpenClNative.clCreateBuffer(context, CL_MEM_READ_WRITE, (UIntPtr)(ulong)(size * size * 8), IntPtr.Zero, out status); OpenClNative.Check(status, "GPU field A");
                fieldBufferB = OpenClNative.clCreateBuffer(context, CL_MEM_READ_WRITE, (UIntPtr)(ulong)(size * size * 8), IntPtr.Zero, out status); OpenClNative.Check(status, "GPU field B");
                rgbaBuffer = OpenClNative.clCreateBuffer(context, CL_MEM_READ_WRITE, (UIntPtr)(ulong)(size * size * 4), IntPtr.Zero, out status); OpenClNative.Check(status, "GPU pixels");
                // The id is trimmed and upper-cased so case or surrounding spaces do not change
                // the form; its first four bytes become hardwareForm.
                byte[] hardwareFormHash; using (SHA256 sha = SHA256.Create()) hardwareFormHash = sha.ComputeHash(Encoding.UTF8.GetBytes("obnerix-hardware-form-v2|" + hardwareId.Trim().ToUpperInvariant()));
                uint hardwareForm = BitConverter.ToUInt32(hardwareFormHash, 0);
                string kernelHash = Engine.Sha256Hex(source);
                string algorithm = Engine.ArtworkAlgorithm(kernelSource);
                byte[] dnaBytes;
                using (var dnaHasher = SHA256.Create())
                    dnaBytes = dnaHasher.ComputeHash(Encoding.UTF8.GetBytes(Engine.ArtworkDnaDomain(kernelSource) + "\n" + hardwareId.Trim().ToUpperInvariant() + "\n" + jobNonce + "\n" + kernelHash + "\n" + size.ToString(CultureInfo.InvariantCulture) + "\n" + totalIterations.ToString(CultureInfo.InvariantCulture)));
                string inputHash = Engine.BytesToHex(dnaBytes);
                IntPtr dnaNative = Marshal.AllocHGlobal(dnaBytes.Length);
                try { Marshal.Copy(dnaBytes, 0, dnaNative, dnaBytes.Length);
                    // COPY_HOST_PTR makes the driver copy the bytes at creation, so the unmanaged
                    // copy can be freed immediately afterwards.
                    dnaBuffer = OpenClNative.clCreateBuffer(context, CL_MEM_READ_ONLY | CL_MEM_COPY_HOST_PTR, (UIntPtr)(ulong)dnaBytes.Length, dnaNative, out status);
                    OpenClNative.Check(status, "GPU artwork DNA"); } finally { Marshal.FreeHGlobal(dnaNative); }
                uint seed = BitConverter.ToUInt32(dnaBytes, 0);
                // Byte 4 modulo 5 picks one index into the feeds, kills and regime names; for
                // example, byte 4 = 7 gives index 2, so Feed 0.0340, Kill 0.0600 and "ribbons".
                // Bytes 0–3 give the seed and bytes 21–22 a hue scaled into 0..1.
                int reaction = dnaBytes[4] % 5;
                double[] feeds = {0.0367, 0.0545, 0.0340, 0.0290, 0.0420};
                double[] kills = {0.0649, 0.0620, 0.0600, 0.0570, 0.0610};
                var parameters = new Parameters {
                    Feed = feeds[reaction], Kill = kills[reaction], Du = 1.0, Dv = 0.5,
                    Dt = 1.0, PaletteHue = BitConverter.ToUInt16(dnaBytes, 21) / 65535.0,
                    Seed = seed, HardwareSeed = hardwareForm,
                    IdentityHash = Engine.BytesToHex(hardwareFormHash), Regime = "generative"
                };
                parameters.ReactionRegime = new[] {"spots", "coral", "ribbons", "labyrinth", "cells"}[reaction];
                // initialize fills fieldBufferA from the seed; clFinish makes it complete before
                // the state reports Computing.
                OpenClNative.Mem(init, 0, fieldBufferA); OpenClNative.UInt(init, 1, seed); OpenClNative.Int(init, 2, size); Dispatch(queue, init);
                OpenClNative.Check(OpenClNative.clFinish(queue), "GPU initialization completion");
                SetState("Computing");
                // Arguments 2 to 8 stay fixed for the whole loop, so they are set once; only the
                // two buffer arguments change per pass.
                OpenClNative.Int(step, 2, size); OpenClNative.Float(step, 3, (float)parameters.Feed); OpenClNative.Float(step, 4, (float)parameters.Kill);
                OpenClNative.Float(step, 5, (float)parameters.Du); OpenClNative.Float(step, 6, (float)parameters.Dv); OpenClNative.Float(step, 7, (float)parameters.Dt); OpenClNative.UInt(step, 8, seed);
                for (int i = 0; i < totalIterations; i++) {
                    // Cancellation is checked at i = 0, 32, 64 and so on.
                    if ((i & 31) == 0) ThrowIfCancelled();
                    // Kernel arguments are captured at enqueue, so swapping the handles afterwards
                    // does not disturb queued work. After each swap, fieldBufferA holds the newest
                    // field, which finalize reads.
                    OpenClNative.Mem(step, 0, fieldBufferA); OpenClNative.Mem(step, 1, fieldBufferB); Dispatch(queue, step);
                    IntPtr t = fieldBufferA; fieldBufferA = fieldBufferB; fieldBufferB = t;
                    // Waiting every 32 dispatches keeps the host from racing ahead and makes
                    // iterations count finished work; with 100 iterations it reads 32, 64, 96,
                    // then 100.
                    if ((i & 31) == 31 || i == totalIterations - 1) { OpenClNative.Check(OpenClNative.clFinish(queue), "GPU iteration completion"); lock (sync) iterations = i + 1; }
                }
                ThrowIfCancelled();
                SetState("Finalizing");
                // finalize_pixels reads the latest field plus seed, hue, hardware form and DNA,
                // and writes RGBA into rgbaBuffer.
                OpenClNative.Mem(color, 0, fieldBufferA); OpenClNative.Mem(color, 1, rgbaBuffer); OpenClNative.Int(color, 2, size);
                OpenClNative.UInt(color, 3, seed); OpenClNative.Float(color, 4, (float)parameters.PaletteHue);
                OpenClNative.UInt(color, 5, hardwareForm);
                OpenClNative.Mem(color, 6, dnaBuffer);
                Dispatch(queue, color);
                byte[] rgba = new byte[size * size * 4];
                // CL_TRUE makes the read blocking, and the in-order queue guarantees finalize has
                // run before it.
                OpenClNative.Check(OpenClNative.clEnqueueReadBuffer(queue, rgbaBuffer, CL_TRUE, UIntPtr.Zero, (UIntPtr)(ulong)rgba.Length,
                    rgba, 0, IntPtr.Zero, IntPtr.Zero), "Read final GPU pixels");
                ThrowIfCancelled();
                // The RGBA output is split into RGB raw bytes, which are hashed and saved, and
                // per-pixel triples for the record; alpha is dropped.
                byte[] raw = new byte[size * size * 3]; var pixels = new int[size * size][];
                for (int i = 0; i < pixels.Length; i++) { pixels[i] = new int[] { rgba[i*4], rgba[i*4+1], rgba[i*4+2] };
                    raw[i*3] = rgba[i*4]; raw[i*3+1] = rgba[i*4+1]; raw[i*3+2] = rgba[i*4+2]; }
                string finalHash = Engine.Sha256Hex(raw);
                // The name joins the first 16 nonce characters with the first 12 hex digits of the
                // pixel hash.
                string finalDir = Path.Combine(outputDirectory, "job-" + jobNonce.Substring(0, 16) + "-" + finalHash.Substring(0, 12));
                Directory.CreateDirectory(outputDirectory);
                FileHelper.EnsureNoReparsePoints(outputDirectory);
                string artworkLockPath = Path.Combine(outputDirectory, "artwork-" + jobNonce + ".lock");
                FileHelper.EnsureWithin(outputDirectory, artworkLockPath);
                // Exclusive per-nonce lock, held until finally across the existence check and the
                // move, so two jobs with the same nonce cannot both publish; the lock file stays
                // on disk.
                artworkLock = new FileStream(artworkLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                if (Directory.Exists(finalDir)) throw new IOException("A result with the same job identity already exists; existing artwork was preserved.");
                // A randomly suffixed staging directory keeps partial files out of finalDir; the
                // move below publishes all three files together.
                string staging = Path.Combine(outputDirectory, ".staging-art-" + jobNonce.Substring(0, 16) + "-" + Guid.NewGuid().ToString("N").Substring(0, 16));
                FileHelper.EnsureWithin(outputDirectory, staging); Directory.CreateDirectory(staging);
                string rawPixelsPath = Path.Combine(finalDir, "pixels.rgb"), imgPath = Path.Combine(finalDir, "artwork.png"), resultPath = Path.Combine(finalDir, "public.json");
                FileHelper.WriteAllBytes(Path.Combine(staging, "pixels.rgb"), raw);
                using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb)) {
                    var bitmapData = bmp.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // Format32bppArgb stores blue, green, red, alpha per pixel, so red and blue
                    // swap and alpha is forced opaque; 32-bit rows have no padding, so one block
                    // copy to Scan0 fills the image.
                    try { var buf = new byte[rgba.Length]; for (int i = 0; i < pixels.Length; i++) { buf[i*4]=rgba[i*4+2]; buf[i*4+1]=rgba[i*4+1]; buf[i*4+2]=rgba[i*4]; buf[i*4+3]=255; }
                        Marshal.Copy(buf, 0, bitmapData.Scan0, buf.Length); } finally { bmp.UnlockBits(bitmapData); }
                    // CreateNew refuses an existing file, and WriteThrough with Flush(true) pushes
                    // the PNG to disk before the move.
                    using (FileStream png = new FileStream(Path.Combine(staging, "artwork.png"),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) {
                        bmp.Save(png, ImageFormat.Png);
                        png.Flush(true);
                    }
                }
                timer.Stop();
                // The file paths point into finalDir, valid only once the move succeeds.
                // StyleSignature takes "G4-" only for obnerix-genesis-v4, then the first 16 hex
                // digits of inputHash split 8/8 and upper-cased, e.g. G4-A1B2C3D4-E5F60718.
                var jobResult = new Result {
                    Schema = 1, Algorithm = algorithm, ArtDna = inputHash,
                    StyleSignature = (algorithm == "obnerix-genesis-v4" ? "G4-" : "G3-") + inputHash.Substring(0, 8).ToUpperInvariant() + "-" + inputHash.Substring(8, 8).ToUpperInvariant(),
                    ComputeBackend = "OpenCL GPU", ProofStatus = "LOCAL_COMPUTE_RECORD_ONLY",
                    HardwareId = hardwareId, JobNonce = jobNonce, ComputeDeviceName = device.Name, GPUComputeName = device.Name, DeviceDriver = device.Driver,
                    DeviceKey = device.DeviceKey, PlatformName = device.PlatformName, DeviceUuid = device.DeviceUuid, PciBusId = device.PciBusId,
                    Width = size, Height = size, Pixels = pixels, Parameters = parameters, InputHash = inputHash, KernelHash = kernelHash,
                    Iterations = iterations, TotalIterations = totalIterations, DispatchCount = dispatchCount, WorkItems = dispatchCount * size * size, WorkItemCount = dispatchCount * size * size,
                    ElapsedSeconds = timer.Elapsed.TotalSeconds, StartedUtc = startedUtc.ToString("o"), CreatedUtc = DateTime.UtcNow.ToString("o"),
                    FinalHash = finalHash, ImageFile = imgPath, RawPixelsFile = rawPixelsPath, ResultFile = resultPath
                };
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Raised because Pixels serializes every pixel as a triple, 262,144 of them at
                // size 512.
                serializer.MaxJsonLength = 32 * 1024 * 1024;
                // UTF-8 without a byte order mark.
                var resultBytes = new UTF8Encoding(false).GetBytes(serializer.Serialize(jobResult));
                FileHelper.WriteAllBytes(Path.Combine(staging, "public.json"), resultBytes);
                FileHelper.EnsureWithin(outputDirectory, finalDir);
                Directory.Move(staging, finalDir);
                // Result and state are set in one lock, so a caller that sees Completed always
                // gets the result.
                lock (sync) { result = jobResult; state = "Completed"; }
            } catch (OperationCanceledException) { lock (sync) { state = "Cancelled"; error = "GPU computation cancelled; no finalized artwork was issued."; } }
            catch (Exception ex) { lock (sync) { state = "Failed"; error = ex.Message; } }
            finally {
                // Handles are released in reverse order of creation, and zero checks skip any
                // never created when setup failed early. The lock file closes after GPU cleanup,
                // and the timer is stopped again for failed or cancelled runs.
                if (rgbaBuffer != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseMemObject(rgbaBuffer));
                if (fieldBufferB != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseMemObject(fieldBufferB));
                if (fieldBufferA != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseMemObject(fieldBufferA));
                if (dnaBuffer != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseMemObject(dnaBuffer));
                if (color != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseKernel(color));
                if (step != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseKernel(step));
                if (init != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseKernel(init));
                if (program != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseProgram(program));
                if (queue != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseCommandQueue(queue));
                if (context != IntPtr.Zero) FileHelper.RunQuietly(() => OpenClNative.clReleaseContext(context));
                if (artworkLock != null) artworkLock.Dispose();
                FileHelper.RunQuietly(() => timer.Stop());
            }
        }
    }
}
