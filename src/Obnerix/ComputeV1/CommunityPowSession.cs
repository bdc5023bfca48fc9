/*
 * Runs a GPU nonce search through OpenCL on one device chosen by key, keeping the context, queue,
 * compiled program, kernel and a per-lane result buffer for the whole session. The constructor
 * builds these and binds the result buffer. Search and HashNonces upload prefix and target buffers
 * and then call Dispatch, which sets the nonce range and load arguments, runs a fixed 32768-lane
 * launch and reads every lane record back before returning. Search checks each record's counts,
 * keeps the earliest winning candidate, confirms it on the CPU and retunes the per-lane load
 * between launches. A single lock serializes Search, HashNonces and Dispose, since they share the
 * kernel arguments and the result array.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using App.Configuration;
namespace Obnerix.ComputeV1 {
    // Device-retained C# OpenCL SHA-256 engine with full-load adaptive dispatch size.
    public sealed class CommunityPowSession:IDisposable {
        /// <summary>
        /// Global work size of every launch. Lane i walks candidates i, i+32768, i+65536 and so on,
        /// so a launch of count candidates gives lane i a share of 1+(count-1-i)/32768 when
        /// i&lt;count, and none otherwise.
        /// </summary>
        const int MaximumGlobalWorkSize = 32768;
        const uint MaximumLoadsPerInvocation=2048;
        /// <summary>
        /// OpenCL memory flags: 1 is read-write for the result buffer, and 36 is read-only plus
        /// copy-host-pointer, so input data is copied when the buffer is created.
        /// </summary>
        const ulong ReadWriteFlags=1,ReadOnlyCopyHostFlags=36;
        /// <summary>
        /// Parameter id passed to clGetProgramBuildInfo to fetch the compiler log.
        /// </summary>
        const uint BuildLogInfo=4483;
        /// <summary>
        /// Native handles; zero means not created or already released, and the zero checks in
        /// Dispose rely on that.
        /// </summary>
        IntPtr context,queue,program,kernel,prefixBuffer,targetBuffer,resultBuffer;
        bool disposed;
        public string DeviceKey {
            get;
            private set;
        }
        public string DeviceName {
            get;
            private set;
        }
        public string DeviceUuid{get;private set;}
        public string PciBusId{get;private set;}
        public string Driver{get;private set;}
        public string KernelHash {
            get;
            private set;
        }
        /// <summary>
        /// Longest single Dispatch wall time seen in this session, HashNonces probes included.
        /// </summary>
        public double MaximumDispatchSeconds {
            get;
            private set;
        }
        /// <summary>
        /// Candidates one Search launch takes at the current load: 32768 at load 1 and 67,108,864
        /// at the 2048 cap.
        /// </summary>
        public ulong RecommendedCandidateCount {
            get { return MaximumGlobalWorkSize*(ulong)loadsPerInvocation; }
        }
        readonly object gate=new object();
        /// <summary>
        /// Candidates per lane for the next Search launch. It starts at 1, carries over between
        /// Search calls and changes only in UpdateLoadFactor.
        /// </summary>
        uint loadsPerInvocation=1;
        /// <summary>
        /// Host copy of the lane records, 48 bytes per lane: attempt count at 0, found flag at 4,
        /// nonce at 8 and hash at 16, all little-endian.
        /// </summary>
        readonly byte[] resultBytes=new byte[MaximumGlobalWorkSize*48];
        // Binds the selected device and retains its program/queue for the session.
        public CommunityPowSession(string deviceKey,string source) {
            if(String.IsNullOrWhiteSpace(deviceKey))throw new ArgumentException("Device key is required.");
            if(String.IsNullOrWhiteSpace(source))throw new ArgumentException("Kernel source is required.");
            Device selected=null;
            foreach(Device candidate in Engine.GetDevices()) {
                if(String.Equals(candidate.DeviceKey,deviceKey,StringComparison.Ordinal)) {
                    // A repeated key throws rather than letting enumeration order choose the
                    // device.
                    if(selected!=null)throw new InvalidOperationException("Device key is duplicated,system enumeration is ambiguous.");
                    selected=candidate;
                }
            }
            if(selected==null)throw new ArgumentException("Device key is not active in this application.");
            if(!selected.CompilerAvailable||selected.DeviceType!="GPU")throw new InvalidOperationException("Selected device has no GPU compiler.");
            DeviceKey=selected.DeviceKey;
            DeviceName=selected.Name;
            DeviceUuid=selected.DeviceUuid;
            PciBusId=selected.PciBusId;
            Driver=selected.Driver;
            // Hash of the UTF-8 kernel source, so callers can tell which source was built.
            KernelHash=Engine.Sha256Hex(Encoding.UTF8.GetBytes(source));
            try {
                context=OpenClNative.clCreateContext(IntPtr.Zero,1,new IntPtr[]{selected.Handle},IntPtr.Zero,IntPtr.Zero,out int error);
                OpenClNative.Check(error,"clCreateContext");
                queue=OpenClNative.clCreateCommandQueue(context,selected.Handle,0,out error);
                OpenClNative.Check(error,"clCreateCommandQueue");
                Byte[] sourceBytes=Encoding.UTF8.GetBytes(source);
                IntPtr native=Marshal.AllocHGlobal(sourceBytes.Length);
                try {
                    Marshal.Copy(sourceBytes,0,native,sourceBytes.Length);
                    program=OpenClNative.clCreateProgramWithSource(context,1,new IntPtr[]{native},new UIntPtr[]{new UIntPtr((UInt64)sourceBytes.Length)},out error);
                    OpenClNative.Check(error,"clCreateProgramWithSource");
                } finally {Marshal.FreeHGlobal(native);}
                error=OpenClNative.clBuildProgram(program,1,new IntPtr[]{selected.Handle},"-DLOAD_SAMPLES=32",IntPtr.Zero,IntPtr.Zero);
                if(error!=0) {
                    // The first call passes a zero size and only learns the log length. The second
                    // reads at most 64 KiB of the log, and trailing NULs are trimmed before the
                    // message is built.
                    OpenClNative.clGetProgramBuildInfo(program,selected.Handle,BuildLogInfo,UIntPtr.Zero,null,out UIntPtr bytes);
                    Byte[] log=new Byte[(int)Math.Min(bytes.ToUInt64(),65536)];
                    OpenClNative.clGetProgramBuildInfo(program,selected.Handle,BuildLogInfo,new UIntPtr((UInt64)log.Length),log,out bytes);
                    throw new InvalidOperationException("OpenCL build failed. " + Encoding.UTF8.GetString(log).TrimEnd(new Char[]{(char)0}));
                }
                kernel=OpenClNative.clCreateKernel(program,"obnerix_pow_search",out error);
                OpenClNative.Check(error,"clCreateKernel");
                resultBuffer=OpenClNative.clCreateBuffer(context,ReadWriteFlags,new UIntPtr((UInt64)resultBytes.Length),IntPtr.Zero,out error);
                OpenClNative.Check(error,"clCreateBuffer");
                // Argument 6 is bound only here. Dispatch sets arguments 2 to 5, and
                // ReplaceTargetBuffers sets 0 and 1.
                OpenClNative.Mem(kernel,6,resultBuffer);
            } catch {
                // Releases whatever was created before the failure, since the zero checks skip the
                // rest, and then rethrows the original exception.
                Dispose();
                throw;
            }
        }
        void ThrowIfDisposed() {
            if(disposed)throw new ObjectDisposedException("CommunityPowSession");
        }
        // Uploads immutable inputs to device buffers once per target.
        IntPtr UploadBuffer(byte[] data) {
            // Because of the copy-host flag, the unmanaged copy is not needed once the buffer
            // exists. It is freed in finally, even when creation fails.
            IntPtr native=Marshal.AllocHGlobal(data.Length);
            try {
                Marshal.Copy(data,0,native,data.Length);
                IntPtr buffer=OpenClNative.clCreateBuffer(context,ReadOnlyCopyHostFlags,new UIntPtr((UInt64)data.Length),native,out int error);
                OpenClNative.Check(error,"clCreateBuffer data");
                return buffer;
            } finally {Marshal.FreeHGlobal(native);}
        }
        void ReplaceTargetBuffers(byte[] prefix,byte[] target) {
            // Each old buffer is released and its field zeroed before the upload, so a failed
            // upload leaves no stale handle for Dispose.
            if(prefixBuffer!=IntPtr.Zero) {OpenClNative.clReleaseMemObject(prefixBuffer);prefixBuffer=IntPtr.Zero;}
            if(targetBuffer!=IntPtr.Zero) {OpenClNative.clReleaseMemObject(targetBuffer);targetBuffer=IntPtr.Zero;}
            prefixBuffer=UploadBuffer(prefix);
            targetBuffer=UploadBuffer(target);
            OpenClNative.Mem(kernel,0,prefixBuffer);
            OpenClNative.Mem(kernel,1,targetBuffer);
        }
        /// <summary>
        /// Runs one launch and returns its wall time in seconds. The caller then reads the lane
        /// records from resultBytes.
        /// </summary>
        double Dispatch(ulong first,uint count,uint loads) {
            // count must lie in 1..32768*loads, so load 2 allows up to 65536, and first+count-1
            // must not pass UInt64.MaxValue.
            if(count==0||count>MaximumGlobalWorkSize*loads||first>(UInt64.MaxValue-(count-1UL)))throw new ArgumentOutOfRangeException("count");
            OpenClNative.UInt(kernel,2,(UInt32)first);
            OpenClNative.UInt(kernel,3,(UInt32)(first>>32));
            OpenClNative.UInt(kernel,4,count);
            OpenClNative.UInt(kernel,5,loads);
            Stopwatch timer=Stopwatch.StartNew();
            // One dimension of exactly 32768 work items whatever count is. Lanes at or past count
            // report zero attempts.
            OpenClNative.Check(OpenClNative.clEnqueueNDRangeKernel(queue,kernel,1,IntPtr.Zero,new UIntPtr[]{new UIntPtr(MaximumGlobalWorkSize)},IntPtr.Zero,0,IntPtr.Zero,IntPtr.Zero),"clEnqueueNDRangeKernel");
            // Blocking read, so the timer covers both the kernel run and the readback.
            OpenClNative.Check(OpenClNative.clEnqueueReadBuffer(queue,resultBuffer,1,UIntPtr.Zero,new UIntPtr((UInt64)resultBytes.Length),resultBytes,0,IntPtr.Zero,IntPtr.Zero),"clEnqueueReadBuffer");
            timer.Stop();
            double elapsed=timer.Elapsed.TotalSeconds;
            MaximumDispatchSeconds=Math.Max(MaximumDispatchSeconds,elapsed);
            return elapsed;
        }
        static uint Read32(byte[] bytes,int offset) {
            return (UInt32)bytes[offset]|((UInt32)bytes[offset+1]<<8)|((UInt32)bytes[offset+2]<<16)|((UInt32)bytes[offset+3]<<24);
        }
        static ulong Read64(byte[] bytes,int offset) {
            return Read32(bytes,offset)|((UInt64)Read32(bytes,offset+4)<<32);
        }
        // Steers each dispatch toward about 120 ms of wall time, at most doubling
        // the load factor per step.
        void UpdateLoadFactor(double elapsedSeconds,uint laneLoads) {
            // A zero time would divide by zero, so the factor stays unchanged.
            if(elapsedSeconds<=0)return;
            // Scales the load that produced elapsedSeconds toward 0.12 s. Load 4 taking 0.03 s
            // gives 16, which the doubling cap cuts to 8. Load 8 taking 0.24 s gives 4, because
            // decreases have no step limit.
            double target=laneLoads*0.12/elapsedSeconds;
            // Clamped to 1..2048; the cast truncates, so 7.9 becomes 7.
            loadsPerInvocation=(uint)Math.Max(1,Math.Min(MaximumLoadsPerInvocation,Math.Min(loadsPerInvocation*2.0,target)));
        }
        // A stop request is checked before every GPU launch.
        public CommunityPowResult Search(string prefixHex,string targetHex,ulong firstNonce,ulong maximumAttempts,CancellationToken cancellation,Action<CommunityPowProgress> progress) {
            Byte[] prefix=CommunityPowEngine.ParseHex32(prefixHex,"Prefix");
            Byte[] target=CommunityPowEngine.ParseTarget(targetHex);
            if(maximumAttempts==0)throw new ArgumentOutOfRangeException("maximumAttempts");
            // The range must fit in 64 bits. Ending exactly at UInt64.MaxValue is allowed and
            // later reads as exhaustion.
            if(firstNonce>(UInt64.MaxValue-(maximumAttempts-1UL)))throw new ArgumentOutOfRangeException("maximumAttempts","Remaining nonce space is insufficient.");
            lock(gate) {
                ThrowIfDisposed();
                // totalAttempts counts hashes the lanes actually computed, which can be fewer than
                // scheduled after a find. cursor is the next unscheduled nonce.
                UInt64 totalAttempts=0,scheduled=0,cursor=firstNonce;
                double activeSeconds=0;
                Int64 dispatches=0;
                Boolean found=false;
                Boolean exhausted=false;
                UInt64 foundNonce=0;
                String hash="";
                // If cancellation is already requested, nothing is uploaded or launched, and the
                // result shows zero work with Cancelled set.
                if(!cancellation.IsCancellationRequested) ReplaceTargetBuffers(prefix,target);
                while(scheduled<maximumAttempts&&!cancellation.IsCancellationRequested) {
                    // Takes the smaller of what remains and a full launch at the current load. The
                    // largest value, 32768*2048, fits in uint.
                    uint count=(uint)Math.Min(maximumAttempts-scheduled,MaximumGlobalWorkSize*(ulong)loadsPerInvocation);
                    uint loads=loadsPerInvocation;
                    double elapsed=Dispatch(cursor,count,loads);
                    activeSeconds+=elapsed;
                    dispatches++;
                    ulong winningOrdinal=UInt64.MaxValue;
                    int winningOffset=-1;
                    ulong dispatchAttempts=0;
                    for(int lane=0;lane<MaximumGlobalWorkSize;lane++) {
                        int offset=lane*48;
                        uint attempts=Read32(resultBytes,offset);
                        uint laneFound=Read32(resultBytes,offset+4);
                        // Count 40000 as an example: lanes 0-7231 expect 2 attempts and lanes
                        // 7232-32767 expect 1, which totals 40000.
                        uint expectedAttempts=(uint)(lane<count?1+((count-1-lane)/MaximumGlobalWorkSize):0);
                        // A lane without a find must have done exactly its share. A lane with a
                        // find must have done between one attempt and its share.
                        if(attempts>expectedAttempts||laneFound>1||(laneFound==0&&attempts!=expectedAttempts)||(laneFound==1&&attempts==0))throw new InvalidDataException("GPU result length or status is invalid.");
                        dispatchAttempts+=attempts;
                        if(laneFound!=0) {
                            ulong laneNonce=Read64(resultBytes,offset+8);
                            // A lane's k-th attempt is ordinal lane+(k-1)*32768, so its last
                            // attempt is the winner, and its nonce must equal cursor plus that
                            // ordinal.
                            ulong ordinal=(ulong)lane+(attempts-1UL)*MaximumGlobalWorkSize;
                            if(ordinal>=count||laneNonce!=cursor+ordinal)throw new InvalidDataException("GPU winning nonce range is invalid.");
                            // When several lanes win, the lowest ordinal, which is the earliest
                            // nonce in the launch, is kept.
                            if(winningOffset<0||ordinal<winningOrdinal) {winningOrdinal=ordinal;winningOffset=offset;foundNonce=laneNonce;}
                        }
                    }
                    totalAttempts=checked(totalAttempts+dispatchAttempts);
                    scheduled=checked(scheduled+(UInt64)count);
                    // True only when this launch ended exactly at UInt64.MaxValue. The cursor then
                    // wraps to 0 instead of overflowing.
                    exhausted=cursor==UInt64.MaxValue-(count-1UL);
                    // The cursor skips the whole launch even after a find, so NextNonceDecimal
                    // lies past every scheduled candidate.
                    cursor=exhausted?0:cursor+(UInt64)count;
                    if(winningOffset>=0) {
                        Byte[] resultHash=new Byte[32];
                        Buffer.BlockCopy(resultBytes,winningOffset+16,resultHash,0,32);
                        hash=Engine.BytesToHex(resultHash);
                        // The winner counts only if CommunityPowEngine.Verify accepts the nonce
                        // and hash; otherwise the search throws.
                        if(!CommunityPowEngine.Verify(prefixHex,targetHex,foundNonce,hash))throw new InvalidDataException("GPU winning nonce failed independent CPU validation.");
                        found=true;
                    }
                    if(!found) UpdateLoadFactor(elapsed,loads);
                    // Runs after each launch while the lock is still held, so the next launch
                    // waits for the callback.
                    if(progress!=null)progress(new CommunityPowProgress { AttemptedHashes=totalAttempts.ToString(CultureInfo.InvariantCulture),ScheduledCandidates=scheduled.ToString(CultureInfo.InvariantCulture),NextNonceDecimal=cursor.ToString(CultureInfo.InvariantCulture),NonceSpaceExhausted=exhausted,ActiveSeconds=activeSeconds,HashesPerSecond=activeSeconds>0?totalAttempts/activeSeconds:0,DispatchCount=dispatches});
                    if(found||exhausted)break;
                }
                // Cancelled is true when nothing was found and the token is set at return, even if
                // the full range was scanned.
                return new CommunityPowResult {Found=found,Cancelled=!found&&cancellation.IsCancellationRequested,NonceDecimal=found?foundNonce.ToString(CultureInfo.InvariantCulture):"",Hash=hash,CpuVerified=found,AttemptedHashes=totalAttempts.ToString(CultureInfo.InvariantCulture),ScheduledCandidates=scheduled.ToString(CultureInfo.InvariantCulture),NextNonceDecimal=cursor.ToString(CultureInfo.InvariantCulture),NonceSpaceExhausted=exhausted,DispatchCount=dispatches,ActiveSeconds=activeSeconds,HashesPerSecond=activeSeconds>0?totalAttempts/activeSeconds:0};
            }
        }
        // Single-load probes cross-check the GPU hash path against the CPU.
        public String[] HashNonces(string prefixHex,ulong firstNonce,int count) {
            // At most 4096 candidates and load 1, so candidate i gets lane i alone.
            if(count<1||count>4096)throw new ArgumentOutOfRangeException("count");
            if(firstNonce>UInt64.MaxValue-(UInt64)(count-1))throw new ArgumentOutOfRangeException("firstNonce");
            Byte[] prefix=CommunityPowEngine.ParseHex32(prefixHex,"Prefix");
            // A target of 64 'f' digits. The checks below need every lane to report a find on its
            // single attempt.
            Byte[] maximumTarget=CommunityPowEngine.ParseTarget(new string('f',64));
            lock(gate) {
                ThrowIfDisposed();
                // Overwrites the input buffers, but Search uploads its own on every call.
                ReplaceTargetBuffers(prefix,maximumTarget);
                Dispatch(firstNonce,(uint)count,1);
                string[] hashes=new String[count];
                for(int i=0;i<count;i++) {
                    int offset=i*48;
                    // Record i must show one attempt, a find, and nonce firstNonce+i.
                    if(Read32(resultBytes,offset)!=1||Read32(resultBytes,offset+4)!=1||(Int64)Read64(resultBytes,offset+8)!=(Int64)firstNonce+i)throw new InvalidDataException("GPU hash path returned an invalid element.");
                    Byte[] resultHash=new Byte[32];
                    Buffer.BlockCopy(resultBytes,offset+16,resultHash,0,32);
                    hashes[i]=Engine.BytesToHex(resultHash);
                    // Each GPU hash must match CommunityPowEngine.HashWithNonce computed on the
                    // CPU, or the call throws.
                    if(hashes[i]!=Engine.BytesToHex(CommunityPowEngine.HashWithNonce(prefix,firstNonce+(UInt64)i)))throw new InvalidDataException("GPU/CPU Keccak mismatch.");
                }
                return hashes;
            }
        }
        public void Dispose() {
            lock(gate) {
                // The flag is set first, so repeated calls return at once and later Search or
                // HashNonces calls throw ObjectDisposedException.
                if(disposed)return;
                disposed=true;
                // clFinish waits for queued work to finish. Releases then go from memory objects
                // to kernel, program, queue and context.
                if(queue!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clFinish(queue));
                if(prefixBuffer!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clReleaseMemObject(prefixBuffer));
                if(targetBuffer!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clReleaseMemObject(targetBuffer));
                if(resultBuffer!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clReleaseMemObject(resultBuffer));
                if(kernel!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clReleaseKernel(kernel));
                if(program!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clReleaseProgram(program));
                if(queue!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clReleaseCommandQueue(queue));
                if(context!=IntPtr.Zero)FileHelper.RunQuietly(()=>OpenClNative.clReleaseContext(context));
                prefixBuffer=IntPtr.Zero;targetBuffer=IntPtr.Zero;resultBuffer=IntPtr.Zero;kernel=IntPtr.Zero;program=IntPtr.Zero;queue=IntPtr.Zero;context=IntPtr.Zero;
            }
        }
    }
}
