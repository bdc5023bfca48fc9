/*
 * Runs a resumable GPU workload on a background thread, saves its progress to a checksummed
 * checkpoint file, and then renders or recovers a final artwork bound to the finished work. Start
 * and Resume check the inputs and the checkpoint, then build the job, and its constructor starts
 * Run at once. Callers watch the job through Poll, GetResult, Cancel and WaitForExit, which share
 * counters and state with the worker under the sync lock. Run holds an exclusive lock file, steps
 * the GPU session in adaptive batches and checkpoints through Save and WriteAtomic. At the end it
 * derives a binding hash from the final digest, reuses a matching existing artwork that passes
 * validation or starts a new render, and merges both sets of statistics into public.json before
 * the checkpoint records that file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Obnerix.ComputeV1;
using App.Configuration;

namespace Obnerix.ComputeV1
{
    /// <summary>
    /// Instances come only from Start or Resume. Progress fields are written by the worker thread
    /// and read by callers under sync, except cancel, which is volatile so Run sees Cancel without
    /// taking the lock.
    /// </summary>
    public sealed class LongComputeJob
    {
        /// <summary>
        /// Begins a fresh workload and refuses when checkpoint.bin already exists, so an
        /// interrupted job can only continue through Resume. A blank nonce is replaced with 32
        /// random bytes written as hex, which is exactly the 64 characters the pattern below
        /// requires. A supplied nonce is stored lowercased.
        /// </summary>
        public static LongComputeJob Start(string deviceKey, string hardwareId, string workloadSource, string artworkSource, string outputDirectory, WorkloadPolicy policy, string checkpointDirectory, string nonce)
        {
            WorkloadEngine.Validate(policy, workloadSource);
            if (string.IsNullOrWhiteSpace(hardwareId)) throw new ArgumentException("Hardware ID is required.");
            if (string.IsNullOrWhiteSpace(nonce))
            {
                byte[] random = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
                nonce = Engine.BytesToHex(random);
            }
            if (!Regex.IsMatch(nonce, "\\A[0-9a-fA-F]{64}\\z")) throw new ArgumentException("Nonce must contain exactly 64 hexadecimal characters.");
            string checkpoint = FileHelper.NormalizePath(checkpointDirectory), output = FileHelper.NormalizePath(outputDirectory);
            // Only OutputDirectory is filled in and ResultFile is empty, so just the
            // output-location rules apply here.
            ValidateCheckpointLocation(new WorkloadCheckpoint { OutputDirectory = output }, checkpoint);
            Directory.CreateDirectory(checkpoint);
            if (File.Exists(Path.Combine(checkpoint, "checkpoint.bin"))) throw new IOException("A workload checkpoint already exists. Resume it instead of starting a replacement.");
            return new LongComputeJob(WorkloadEngine.SelectDevice(deviceKey), hardwareId, workloadSource, artworkSource, output, policy.Copy(), checkpoint, nonce.ToLowerInvariant(), null, null);
        }

        /// <summary>
        /// Continues from checkpoint.bin. The stored schema, policy fields, kernel hash, artwork
        /// hash, device identity and normalized hardware ID must all match the current inputs. Any
        /// mismatch throws and leaves the checkpoint on disk untouched. The stored nonce and pixel
        /// snapshot are handed to the new job so its counters carry on from where they stopped.
        /// </summary>
        public static LongComputeJob Resume(string deviceKey, string hardwareId, string workloadSource, string artworkSource, string outputDirectory, WorkloadPolicy policy, string checkpointDirectory)
        {
            WorkloadEngine.Validate(policy, workloadSource);
            if (string.IsNullOrWhiteSpace(hardwareId)) throw new ArgumentException("Hardware ID is required.");
            Device device = WorkloadEngine.SelectDevice(deviceKey);
            WorkloadCheckpoint cp; byte[] pixels;
            ReadCheckpoint(Path.Combine(FileHelper.NormalizePath(checkpointDirectory), "checkpoint.bin"), out cp, out pixels);
            string id = WorkloadEngine.DeviceIdentity(device, hardwareId);
            string artworkHash = Engine.Sha256Hex(Encoding.UTF8.GetBytes(artworkSource));
            if (cp.Schema != 1 || cp.PolicyId != policy.Id || cp.TotalWorkUnits != policy.TotalWorkUnits || cp.LaneCount != policy.LaneCount || cp.KernelHash != policy.KernelHash || cp.ArtworkKernelHash != artworkHash) throw new InvalidDataException("Checkpoint policy or kernel mismatch; the existing workload was preserved.");
            // The hardware ID gets the same trim and upper-casing as in the constructor, so " abc
            // " matches a stored "ABC".
            if (cp.DeviceIdentity != id || cp.HardwareId != hardwareId.Trim().ToUpperInvariant()) throw new InvalidDataException("This checkpoint belongs to a different GPU identity.");
            WorkloadEngine.ValidateCheckpointPayload(cp, policy, pixels);
            ValidateCheckpointLocation(cp, checkpointDirectory);
            // The comparison ignores case. Passing a different output directory is rejected rather
            // than followed.
            if (!string.Equals(cp.OutputDirectory, Path.GetFullPath(outputDirectory), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Checkpoint output directory changed.");
            return new LongComputeJob(device, hardwareId, workloadSource, artworkSource, outputDirectory, policy.Copy(), Path.GetFullPath(checkpointDirectory), cp.Nonce, cp, pixels);
        }

        /// <summary>
        /// Takes the output directory from the checkpoint itself. The file is read here and read
        /// again inside the full Resume, which does all the validation.
        /// </summary>
        public static LongComputeJob Resume(string deviceKey, string hardwareId, string workloadSource, string artworkSource, WorkloadPolicy policy, string checkpointDirectory)
        {
            WorkloadCheckpoint cp; byte[] pixels;
            ReadCheckpoint(Path.Combine(Path.GetFullPath(checkpointDirectory), "checkpoint.bin"), out cp, out pixels);
            return Resume(deviceKey, hardwareId, workloadSource, artworkSource, cp.OutputDirectory, policy, checkpointDirectory);
        }

        /// <summary>
        /// Guards state, error, digest, the counters, result and artJob, which the worker thread
        /// shares with Poll, GetResult and Cancel.
        /// </summary>
        private readonly object sync = new object();
        private readonly Device device;
        private readonly string hardwareId, workload, artwork, output, deviceIdentity, checkpointFile, kernelHash, artworkHash, nonce, startedUtc;
        private readonly WorkloadPolicy policy; private readonly string checkpointDirectory; private readonly Thread thread;
        /// <summary>
        /// Both are null after Start. After Resume they hold the snapshot that Run restores and
        /// whose SnapshotHash it rechecks once it holds the lock file.
        /// </summary>
        private readonly byte[] loadedPixels; private readonly WorkloadCheckpoint loadedCheckpoint; private volatile bool cancel;
        private string state = "Starting", error = "", digest = "", recovery = "";
        private long completed, dispatches; private double activeSeconds, rate; private bool hasCheckpoint; private Result result; private Job artJob;
        /// <summary>
        /// Copies the saved counters, digest and recovery note from a loaded checkpoint so Poll
        /// reports resumed progress at once, and keeps the first StartedUtc across resumes. The
        /// worker thread starts before the constructor returns. As a background thread it does not
        /// keep the process alive.
        /// </summary>
        private LongComputeJob(Device selectedDevice, string rawHardwareId, string workloadSource, string artworkSource, string outDir, WorkloadPolicy workloadPolicy, string checkpointDir, string jobNonce, WorkloadCheckpoint loaded, byte[] checkpointPixels) { device=selectedDevice; hardwareId=rawHardwareId.Trim().ToUpperInvariant(); workload=workloadSource; artwork=artworkSource; output=FileHelper.NormalizePath(outDir); policy=workloadPolicy; checkpointDirectory=checkpointDir; checkpointFile=Path.Combine(checkpointDir,"checkpoint.bin"); kernelHash=policy.KernelHash; artworkHash=Engine.Sha256Hex(Encoding.UTF8.GetBytes(artwork)); deviceIdentity=WorkloadEngine.DeviceIdentity(device,hardwareId); nonce=jobNonce; loadedCheckpoint=loaded; loadedPixels=checkpointPixels; startedUtc=loaded==null?DateTime.UtcNow.ToString("o"):loaded.StartedUtc; if(loaded!=null){completed=loaded.CompletedWorkUnits;dispatches=loaded.DispatchCount;activeSeconds=loaded.ActiveSeconds;rate=loaded.RateUnitsPerSecond;digest=loaded.StateHash;hasCheckpoint=true;recovery=loaded.RecoveryNote??"";} thread=new Thread(Run){IsBackground=true,Name="OBNERIX resumable GPU workload"};thread.Start(); }
        /// <summary>
        /// Cancel only sets a flag, which Run checks between batches, and forwards it to any
        /// running artwork job. The job reference is read under the lock, but its Cancel is called
        /// outside the lock.
        /// </summary>
        public string GetCheckpointPath(){return checkpointFile;} public void Cancel(){cancel=true;Job j;lock(sync)j=artJob;if(j!=null)j.Cancel();} public bool WaitForExit(int milliseconds){return thread.Join(milliseconds);}
        /// <summary>
        /// Percent stays capped at 99.9 until the state is Completed. For example, 500 of 1000
        /// units gives 50; at a rate of 25 units/s the remaining time is 500/25 = 20 s, and the
        /// total estimate is activeSeconds + 20. With no rate yet, both estimates are 0. Paused and
        /// Failed also count as finished.
        /// </summary>
        public WorkloadProgress Poll(){lock(sync){bool finished=state=="Completed"||state=="Paused"||state=="Failed";double remainingSeconds=rate>0?(policy.TotalWorkUnits-completed)/rate:0;double pct=state=="Completed"?100:Math.Min(99.9,completed*100.0/policy.TotalWorkUnits);return new WorkloadProgress{State=state,ProgressPercent=pct,ProgressValue=pct,IsFinished=finished,Error=error,CompletedWorkUnits=completed,TotalWorkUnits=policy.TotalWorkUnits,DispatchCount=dispatches,ActiveSeconds=activeSeconds,ElapsedSeconds=activeSeconds,RateUnitsPerSecond=rate,RemainingSeconds=remainingSeconds,EstimatedTotalSeconds=rate>0?activeSeconds+remainingSeconds:0,WorkDigest=digest,HasCheckpoint=hasCheckpoint,ComputeDeviceName=device.Name,DeviceDriver=device.Driver,PolicyId=policy.Id,KernelHash=kernelHash,Nonce=nonce,StartedUtc=startedUtc,RecoveryNote=recovery};}}
        /// <summary>
        /// Rethrows the recorded failure message when Failed, and refuses every state but
        /// Completed.
        /// </summary>
        public Result GetResult(){lock(sync){if(state=="Failed")throw new InvalidOperationException(error);if(state!="Completed")throw new InvalidOperationException("The workload and final artwork have not completed.");return result;}}
        private void SetState(string s){lock(sync)state=s;}
        /// <summary>
        /// Hashes a fixed domain line, the hardware ID, nonce, policy, kernel hash, total units and
        /// the final work digest. The result is the artwork engine's nonce, and its first 16 hex
        /// characters name the job directory, so a different digest never matches an earlier
        /// artwork.
        /// </summary>
        private string Bind(){return Engine.Sha256Hex(Encoding.UTF8.GetBytes("OBNERIX-WORKLOAD-ART-NONCE-1\n"+hardwareId+"\n"+nonce+"\n"+policy.Id+"\n"+kernelHash+"\n"+policy.TotalWorkUnits.ToString(CultureInfo.InvariantCulture)+"\n"+digest));}
        private void Run()
        {
            byte[] pixels=loadedPixels; FileStream lockHandle=null;
            try
            {
                // The lock file is opened with FileShare.None and held until finally, so a second
                // job on the same checkpoint directory fails here while this one runs.
                Directory.CreateDirectory(checkpointDirectory); lockHandle=new FileStream(Path.Combine(checkpointDirectory,"workload.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
                // Checked again under the lock, since a concurrent Start may have created the
                // checkpoint after Start's own check.
                if(loadedCheckpoint==null && File.Exists(checkpointFile))throw new IOException("Another workload already created this checkpoint. Resume the stored task.");
                // A resumed job rereads the checkpoint and compares envelope hashes. A file that
                // another process rewrote before the lock was taken is then not overwritten with
                // older state.
                if(loadedCheckpoint!=null){WorkloadCheckpoint cp;byte[] unusedPixels;ReadCheckpoint(checkpointFile,out cp,out unusedPixels);if(cp.SnapshotHash!=loadedCheckpoint.SnapshotHash){throw new IOException("Checkpoint changed before the workload lock was acquired.");}}
                if(completed<policy.TotalWorkUnits)
                {
                    SetState("Compiling");
                    using(GpuWorkloadRunner session=new GpuWorkloadRunner(device,workload,policy.LaneCount))
                    {
                        // Fresh job: the initial pixels derived from the hardware ID, nonce and
                        // kernel hash go through one Step, and that state is checkpointed before
                        // any batch runs.
                        if(pixels==null){pixels=session.Step(WorkloadEngine.InitialPixels(hardwareId,nonce,kernelHash,policy.LaneCount));lock(sync)digest=Engine.Sha256Hex(pixels);Save(pixels,null);}
                        else session.Restore(pixels);
                        SetState("Computing");
                        // Batches start at 64 rounds. Checkpoints are written when at least 30
                        // seconds have passed since the last one, and also on pause and at the
                        // end.
                        int batch=64; Stopwatch saveTimer=Stopwatch.StartNew();
                        while(completed<policy.TotalWorkUnits)
                        {
                            // Cancellation is seen only between batches. The current pixels are
                            // saved first, so Resume loses no completed round.
                            if(cancel){Save(pixels,null);SetState("Paused");return;}
                            // remaining counts whole rounds of LaneCount units each. With
                            // 1,048,576 total units, 1024 lanes and nothing done, that is 1024
                            // rounds, so the first call asks for min(1024, 64) = 64.
                            long remaining=(policy.TotalWorkUnits-completed)/policy.LaneCount;int asked=(int)Math.Min(remaining,batch);
                            // The second argument is the number of rounds already done, so the
                            // session continues its sequence. The timed block includes hashing the
                            // returned pixels.
                            Stopwatch block=Stopwatch.StartNew();pixels=session.Step((uint)asked,(ulong)(completed/policy.LaneCount));string nextDigest=Engine.Sha256Hex(pixels);block.Stop();
                            long workDone=(long)asked*policy.LaneCount;double elapsed=block.Elapsed.TotalSeconds;
                            // All counters change together under the lock, so Poll never sees a
                            // half-applied batch, and the checked add throws on overflow. The rate
                            // is a moving average: an old rate of 100 and a sample of 200 give
                            // 100*0.75 + 200*0.25 = 125. Elapsed time is floored at one
                            // microsecond so the division never divides by zero.
                            lock(sync){completed=checked(completed+workDone);dispatches++;activeSeconds+=elapsed;digest=nextDigest;double sample=workDone/Math.Max(elapsed,1e-6);rate=rate>0?rate*0.75+sample*0.25:sample;}
                            // WorkloadEngine picks the next batch size from the size and duration
                            // of this one.
                            batch=WorkloadEngine.SuggestNextBatch(asked,elapsed);
                            if(saveTimer.Elapsed.TotalSeconds>=30){Save(pixels,null);saveTimer.Restart();}
                        }
                        // The checkpoint holds the final digest before finalization begins.
                        Save(pixels,null);
                    }
                }
                // A cancel that arrives after the last batch still pauses before any artwork work
                // starts.
                if(cancel){SetState("Paused");return;}
                SetState("Finalizing");string bind=Bind();Result artistResult=ExistingComplete(bind);
                // The job was resumed with a committed result file, and that artwork passed
                // validation, so nothing is rewritten.
                if(artistResult!=null&&loadedCheckpoint!=null&&!string.IsNullOrEmpty(loadedCheckpoint.ResultFile)){lock(sync){result=artistResult;state="Completed";artJob=null;}return;}
                if(artistResult==null)
                {
                    // Staging directories for this binding, matched by the full hash or its
                    // 16-character prefix, are only counted. They stay in place and are just noted
                    // in the recovery text.
                    int staleDirectories=0;
                    if(Directory.Exists(output))foreach(string dir in Directory.GetDirectories(output)){string name=Path.GetFileName(dir);if(name.StartsWith(".staging-art-"+bind+"-",StringComparison.Ordinal)||name.StartsWith(".staging-art-"+bind.Substring(0,16)+"-",StringComparison.Ordinal))staleDirectories++;}
                    if(staleDirectories>0)recovery="Interrupted final-render staging files were preserved; only final rendering was restarted.";
                    // Uses a fixed 4096 iterations and size 256, the same values
                    // ValidateAndLoadResult later demands, with the binding hash as nonce.
                    Job artist=Engine.Start(device.DeviceKey,hardwareId,artwork,output,4096,256,bind);
                    // The job is published under the lock before cancel is checked, so a Cancel at
                    // any moment reaches it. Waiting in 250 ms steps lets a later cancel be
                    // forwarded too.
                    lock(sync)artJob=artist;if(cancel)artist.Cancel();while(!artist.WaitForExit(250))if(cancel)artist.Cancel();
                    // A cancelled render saves the workload checkpoint and pauses, so a later
                    // Resume goes straight to finalization.
                    if(artist.Poll().State=="Cancelled"){Save(pixels,null);SetState("Paused");return;}artistResult=artist.GetResult();
                }
                // Render figures are added to the workload's own. For example, 100 s of workload
                // and 20 s of render report 120 s, and dispatches and work items are summed with
                // overflow checks.
                double renderSeconds=artistResult.ElapsedSeconds; long renderDispatches=artistResult.DispatchCount; long renderWorkItems=artistResult.WorkItems;
                // public.json is written before the checkpoint records its path. If the process
                // stops between the two, the next run finds the directory without a committed
                // result, and ValidateAndLoadResult splits the totals back to render-only figures
                // before they are merged here again.
                artistResult.ElapsedSeconds=activeSeconds+renderSeconds; artistResult.StartedUtc=startedUtc; artistResult.DispatchCount=checked(dispatches+renderDispatches); artistResult.WorkItems=checked(completed+renderWorkItems); artistResult.WorkItemCount=artistResult.WorkItems; WriteMergedResult(artistResult); Save(pixels,artistResult.ResultFile); lock(sync){result=artistResult;state="Completed";artJob=null;}
            }catch(Exception ex){lock(sync){error=ex.Message;state="Failed";artJob=null;}}
            finally{if(lockHandle!=null)lockHandle.Dispose();}
        }
        /// <summary>
        /// Ties the output directory to where the checkpoint lives. If the checkpoint's parent is
        /// named workloads, the output must lie under a sibling computed directory; otherwise it
        /// must lie under the parent itself. So C:\data\workloads\j1 requires output inside
        /// C:\data\computed, while C:\data\j1 requires output inside C:\data.
        /// </summary>
        internal static void ValidateCheckpointLocation(WorkloadCheckpoint cp, string checkpoint)
        {
            string checkpointPath=FileHelper.NormalizePath(checkpoint),outputPath=FileHelper.NormalizePath(cp.OutputDirectory);DirectoryInfo cd=new DirectoryInfo(checkpointPath);if(cd.Parent==null)throw new InvalidDataException("Checkpoint has no storage parent.");
            string expectedComputed=cd.Parent.Name.Equals("workloads",StringComparison.OrdinalIgnoreCase)&&cd.Parent.Parent!=null?Path.Combine(cd.Parent.Parent.FullName,"computed"):cd.Parent.FullName;FileHelper.EnsureWithin(expectedComputed,outputPath);
            // The stored path must already equal its normalized form, ignoring case.
            if(!string.Equals(outputPath,cp.OutputDirectory,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Checkpoint output path is not canonical.");
            // A recorded result must be public.json inside a directory named job- followed by 16
            // and then 12 lowercase hex characters, under the output directory.
            if(!string.IsNullOrEmpty(cp.ResultFile)){FileHelper.EnsureWithin(outputPath,cp.ResultFile);string jobDirectory=Path.GetFileName(Path.GetDirectoryName(cp.ResultFile));if(Path.GetFileName(cp.ResultFile)!="public.json"||!Regex.IsMatch(jobDirectory??"","\\Ajob-[0-9a-f]{16}-[0-9a-f]{12}\\z"))throw new InvalidDataException("Checkpoint final result path is invalid.");}
        }
        /// <summary>
        /// Looks for the job directory named with the binding prefix. No match means the render
        /// must still run, and more than one match is an error.
        /// </summary>
        private Result ExistingComplete(string bind)
        {
            if(!Directory.Exists(output))return null;string[] found=Directory.GetDirectories(output,"job-"+bind.Substring(0,16)+"-*");
            if(found.Length==0)return null;
            if(found.Length!=1)throw new InvalidDataException("Multiple final artwork directories exist for this workload nonce.");
            FileHelper.EnsureWithin(output,found[0]);
            try{return ValidateAndLoadResult(found[0],bind);}
            catch(Exception ex){
                // A failed validation is tolerated only when the checkpoint has no committed
                // result and the exception is one of the listed parse or validation types.
                // Anything else propagates, and the job fails.
                bool interruptedV09 = loadedCheckpoint==null || string.IsNullOrEmpty(loadedCheckpoint.ResultFile);
                bool validationFailure = ex is InvalidDataException || ex is IOException || ex is ArgumentException || ex is FormatException || ex is OverflowException || ex is KeyNotFoundException;
                if(!(interruptedV09 && validationFailure))throw;
                // The rejected directory is moved, not deleted, to a unique interrupted- name
                // under the output directory. Returning null tells Run to render again.
                string preserved=Path.Combine(output,"interrupted-"+Path.GetFileName(found[0])+"-"+Guid.NewGuid().ToString("N"));FileHelper.EnsureWithin(output,preserved);Directory.Move(found[0],preserved);recovery="An interrupted v0.9 final-render directory was preserved at "+Path.GetFileName(preserved)+"; only final rendering was restarted.";return null;
            }
        }
        /// <summary>
        /// Accepts an existing artwork only if its JSON, raw RGB file and PNG agree with each other
        /// and with this workload's binding, hardware ID, artwork hash and the fixed 256x256,
        /// 4096-iteration shape.
        /// </summary>
        private Result ValidateAndLoadResult(string directory,string bind)
        {
            string resultFile=Path.Combine(directory,"public.json");
            string json=Encoding.UTF8.GetString(FileHelper.ReadAllBytesLimited(resultFile,8388608));
            JavaScriptSerializer s=BigSerializer();Result r=s.Deserialize<Result>(json);
            // The raw file must be exactly 256*256*3 = 196608 bytes, which is also its read limit.
            string raw=Path.Combine(directory,"pixels.rgb"),png=Path.Combine(directory,"artwork.png");byte[] px=FileHelper.ReadAllBytesLimited(raw,196608);
            if(r==null||r.JobNonce!=bind||r.HardwareId!=hardwareId||r.KernelHash!=artworkHash||r.Algorithm!=Engine.ArtworkAlgorithm(artwork)||r.Width!=256||r.Height!=256||px.Length!=196608||r.FinalHash!=Engine.Sha256Hex(px)||r.Iterations!=4096||r.TotalIterations!=4096)
                throw new InvalidDataException("Existing finalized artwork failed validation.");
            // The directory name must be job-, then the first 16 characters of the binding, then
            // the first 12 of the raw pixel hash, so a renamed or swapped directory fails.
            if(!SameFile(r.ResultFile,resultFile)||!SameFile(r.RawPixelsFile,raw)||!SameFile(r.ImageFile,png)||Path.GetFileName(directory)!="job-"+bind.Substring(0,16)+"-"+r.FinalHash.Substring(0,12))throw new InvalidDataException("Existing artwork file paths do not match its validated storage directory.");
            string expectedDna=Engine.Sha256Hex(Encoding.UTF8.GetBytes(Engine.ArtworkDnaDomain(artwork)+"\n"+hardwareId+"\n"+bind+"\n"+artworkHash+"\n256\n4096"));
            if(r.ArtDna!=expectedDna||r.InputHash!=expectedDna)throw new InvalidDataException("Existing artwork DNA does not match its completed workload.");
            if(r.Pixels==null||r.Pixels.Length!=65536)throw new InvalidDataException("Existing artwork pixel array is incomplete.");
            // Each of the 65536 JSON triples must equal the raw bytes at i*3; for example, pixel 2
            // is checked against bytes 6, 7 and 8.
            for(int i=0;i<r.Pixels.Length;i++)if(r.Pixels[i]==null||r.Pixels[i].Length!=3||r.Pixels[i][0]!=px[i*3]||r.Pixels[i][1]!=px[i*3+1]||r.Pixels[i][2]!=px[i*3+2])throw new InvalidDataException("Existing artwork pixel array disagrees with its RGB hash.");
            ValidatePng(png,px);
            // The Workload section is read from the untyped object graph. A missing key throws
            // KeyNotFoundException, which ExistingComplete counts as a validation failure.
            Dictionary<string,object> root=s.DeserializeObject(json) as Dictionary<string,object>;
            if(root!=null&&root.ContainsKey("Workload")){
                Dictionary<string,object> workloadRecord=root["Workload"] as Dictionary<string,object>;
                if(workloadRecord==null||Convert.ToString(workloadRecord["Nonce"],CultureInfo.InvariantCulture)!=nonce||Convert.ToString(workloadRecord["WorkDigest"],CultureInfo.InvariantCulture)!=digest||Convert.ToInt64(workloadRecord["CompletedWorkUnits"],CultureInfo.InvariantCulture)!=completed||Convert.ToInt64(workloadRecord["TotalWorkUnits"],CultureInfo.InvariantCulture)!=policy.TotalWorkUnits||Convert.ToString(workloadRecord["PolicyId"],CultureInfo.InvariantCulture)!=policy.Id||Convert.ToString(workloadRecord["KernelHash"],CultureInfo.InvariantCulture)!=kernelHash)throw new InvalidDataException("Existing artwork workload metadata mismatch.");
                double renderSeconds=Convert.ToDouble(workloadRecord["ArtworkSeconds"],CultureInfo.InvariantCulture),priorSeconds=Convert.ToDouble(workloadRecord["ActiveSeconds"],CultureInfo.InvariantCulture);long renderDispatches=Convert.ToInt64(workloadRecord["ArtworkDispatches"],CultureInfo.InvariantCulture),renderWorkItems=Convert.ToInt64(workloadRecord["ArtworkWorkItems"],CultureInfo.InvariantCulture);
                // Fixed render totals that a stored record must report exactly; they are only
                // compared, not derived.
                const long expectedRenderDispatches=4098L,expectedRenderWorkItems=268566528L;
                // Stored totals must equal the workload part plus the render part. For example, 10
                // workload dispatches plus 4098 render dispatches must be stored as 4108, and
                // elapsed time must match within 1e-6 s.
                if(renderSeconds<0||double.IsNaN(renderSeconds)||double.IsInfinity(renderSeconds)||Math.Abs(priorSeconds-activeSeconds)>1e-6||renderDispatches!=expectedRenderDispatches||renderWorkItems!=expectedRenderWorkItems||r.DispatchCount!=dispatches+renderDispatches||r.WorkItems!=completed+renderWorkItems||Math.Abs(r.ElapsedSeconds-activeSeconds-renderSeconds)>1e-6)throw new InvalidDataException("Existing artwork workload statistics failed validation.");
                // Without a committed result, the figures are reduced back to render-only values,
                // because Run adds the workload figures again before rewriting the record.
                if(loadedCheckpoint==null||string.IsNullOrEmpty(loadedCheckpoint.ResultFile)){r.ElapsedSeconds=renderSeconds;r.DispatchCount=renderDispatches;r.WorkItems=renderWorkItems;r.WorkItemCount=r.WorkItems;}
            }else{
                // A record without a Workload section is accepted only before commit, and then it
                // must show the plain render baseline.
                if(loadedCheckpoint!=null&&!string.IsNullOrEmpty(loadedCheckpoint.ResultFile))throw new InvalidDataException("Committed workload metadata is missing from its artwork record.");
                const long finalBaselineDispatches=4098L,finalBaselineWorkItems=268566528L;
                if(r.DispatchCount!=finalBaselineDispatches||r.WorkItems!=finalBaselineWorkItems||r.ElapsedSeconds<0||double.IsNaN(r.ElapsedSeconds)||double.IsInfinity(r.ElapsedSeconds))throw new InvalidDataException("Final-render baseline statistics failed validation.");
            }
            // When the checkpoint has already committed this result, its path must match, and the
            // job is marked Completed here.
            if(loadedCheckpoint!=null&&!string.IsNullOrEmpty(loadedCheckpoint.ResultFile)){if(!string.Equals(Path.GetFullPath(loadedCheckpoint.ResultFile),Path.GetFullPath(resultFile),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Checkpoint final result path mismatch.");lock(sync){result=r;state="Completed";}return r;}
            return r;
        }
        /// <summary>
        /// A blank claimed path never matches. Full paths are compared, ignoring case.
        /// </summary>
        private static bool SameFile(string claimed,string expected){return !string.IsNullOrWhiteSpace(claimed)&&string.Equals(Path.GetFullPath(claimed),Path.GetFullPath(expected),StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Decodes the PNG, read up to 2 MiB, and requires every pixel to equal the raw RGB bytes
        /// with alpha 255. When locked as 32bpp ARGB the bytes sit in blue, green, red, alpha
        /// order, so row[q] is compared with px[p+2]. Rows are found with Stride instead of being
        /// assumed contiguous.
        /// </summary>
        private static void ValidatePng(string file,byte[] px)
        {
            byte[] png=FileHelper.ReadAllBytesLimited(file,2097152);using(MemoryStream ms=new MemoryStream(png))using(Bitmap bmp=new Bitmap(ms)){if(bmp.Width!=256||bmp.Height!=256)throw new InvalidDataException("Existing PNG dimensions disagree with its RGB hash.");BitmapData d=bmp.LockBits(new Rectangle(0,0,256,256),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);try{byte[] row=new byte[1024];for(int y=0;y<256;y++){Marshal.Copy(IntPtr.Add(d.Scan0,y*d.Stride),row,0,row.Length);for(int x=0;x<256;x++){int p=(y*256+x)*3,q=x*4;if(row[q]!=px[p+2]||row[q+1]!=px[p+1]||row[q+2]!=px[p]||row[q+3]!=255)throw new InvalidDataException("Existing PNG pixels disagree with the validated RGB hash.");}}}finally{bmp.UnlockBits(d);}}
        }
        /// <summary>
        /// Round-trips the Result into a dictionary so a Workload section can be added. Its Artwork
        /// fields store merged totals minus workload figures, which is the split
        /// ValidateAndLoadResult later checks.
        /// </summary>
        private void WriteMergedResult(Result r)
        {
            FileHelper.EnsureWithin(output,r.ResultFile);JavaScriptSerializer s=BigSerializer();Dictionary<string,object> root=s.DeserializeObject(s.Serialize(r)) as Dictionary<string,object>;
            root["Workload"]=new {
                PolicyId=policy.Id,CompletedWorkUnits=completed,TotalWorkUnits=policy.TotalWorkUnits,ActiveSeconds=activeSeconds,RateUnitsPerSecond=rate,WorkDigest=digest,Nonce=nonce,KernelHash=kernelHash,LaneCount=policy.LaneCount,ArtworkSeconds=r.ElapsedSeconds-activeSeconds,ArtworkDispatches=r.DispatchCount-dispatches,ArtworkWorkItems=r.WorkItems-completed,ArtworkObjective="16 sequential uint4 integer rounds on one actual OpenCL GPU lane",ProofScope="LOCAL_COMPUTE_RECORD_ONLY_NOT_TRUSTED_GLOBAL_POW",RecoveryNote=recovery
            };
            WriteAtomic(r.ResultFile,new UTF8Encoding(false).GetBytes(s.Serialize(root)));
        }
        /// <summary>
        /// Writes a temporary file in the target's own directory, then replaces or moves it onto
        /// the target, so this write never leaves a partly written target. The finally block
        /// deletes the temporary file if a failure left it behind.
        /// </summary>
        private static void WriteAtomic(string file,byte[] bytes)
        {
            string finalPath=Path.GetFullPath(file),directory=Path.GetDirectoryName(finalPath);if(string.IsNullOrEmpty(directory))throw new InvalidDataException("Atomic output has no storage directory.");FileHelper.EnsureWithin(directory,finalPath);string temp=Path.Combine(directory,".slr-w-"+Guid.NewGuid().ToString("N").Substring(0,16)+".tmp");FileHelper.EnsureWithin(directory,temp);
            Action cleanup=delegate{if(File.Exists(temp)){FileHelper.EnsureWithin(directory,temp);File.Delete(temp);}};
            try{FileHelper.WriteAllBytes(temp,bytes);FileHelper.EnsureWithin(directory,finalPath);if(File.Exists(finalPath))File.Replace(temp,finalPath,null,true);else File.Move(temp,finalPath);}finally{FileHelper.RunQuietly(cleanup);}
        }
        /// <summary>
        /// Snapshots the counters under the lock and writes an 18-byte ASCII tag, the payload and
        /// pixel lengths as 4-byte integers, the UTF-8 JSON, the pixels, and finally a SHA-256 of
        /// everything before it. A non-null resultFile commits the finished artwork; null leaves
        /// the checkpoint uncommitted.
        /// </summary>
        private void Save(byte[] pixels,string resultFile)
        {
            WorkloadCheckpoint cp;lock(sync)cp=new WorkloadCheckpoint{Schema=1,PolicyId=policy.Id,TotalWorkUnits=policy.TotalWorkUnits,LaneCount=policy.LaneCount,KernelHash=kernelHash,ArtworkKernelHash=artworkHash,HardwareId=hardwareId,DeviceIdentity=deviceIdentity,DeviceKey=device.DeviceKey,ComputeDeviceName=device.Name,DeviceDriver=device.Driver,Nonce=nonce,StartedUtc=startedUtc,SavedUtc=DateTime.UtcNow.ToString("o"),CompletedWorkUnits=completed,DispatchCount=dispatches,ActiveSeconds=activeSeconds,RateUnitsPerSecond=rate,StateHash=Engine.Sha256Hex(pixels),ResultFile=resultFile,OutputDirectory=output,Scope="LOCAL_CHECKPOINT_CORRUPTION_CHECK_ONLY_NOT_TRUSTED_GLOBAL_POW"};
            cp.RecoveryNote=recovery;
            byte[] payload=new UTF8Encoding(false).GetBytes(BigSerializer().Serialize(cp));
            byte[] bytes;
            using(MemoryStream ms=new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed. The hash covers
                // the flushed bytes written before the digest itself is appended.
                using(BinaryWriter w=new BinaryWriter(ms,Encoding.UTF8,true))
                {
                    w.Write(Encoding.ASCII.GetBytes("OBNERIX-WORKLOAD-1"));w.Write(payload.Length);w.Write(pixels.Length);w.Write(payload);w.Write(pixels);w.Flush();
                    byte[] body=ms.ToArray();using(SHA256 sha=SHA256.Create())w.Write(sha.ComputeHash(body));w.Flush();
                }
                bytes=ms.ToArray();
            }
            WriteAtomic(checkpointFile,bytes);lock(sync)hasCheckpoint=true;
        }
        /// <summary>
        /// Allows up to 32 MiB of JSON text and nesting depth 100, for both checkpoints and result
        /// records.
        /// </summary>
        private static JavaScriptSerializer BigSerializer(){return new JavaScriptSerializer{MaxJsonLength=33554432,RecursionLimit=100};}
        /// <summary>
        /// Checks the trailing SHA-256 over all preceding bytes, comparing all 32 bytes without
        /// stopping early, before parsing anything. The lengths must be in range (payload at most 1
        /// MiB, pixels 4 KiB to 16 MiB) and must cover every remaining byte exactly. SnapshotHash
        /// comes from the envelope digest, so Run can spot a rewritten file by comparing two reads.
        /// </summary>
        internal static void ReadCheckpoint(string file,out WorkloadCheckpoint cp,out byte[] pixels)
        {
            // Files over 18 MiB are refused, and anything under 56 bytes cannot hold the tag, two
            // lengths and a digest.
            byte[] all=FileHelper.ReadAllBytesLimited(file,18874368);if(all.Length<56)throw new InvalidDataException("Invalid workload checkpoint envelope size.");
            byte[] body=new byte[all.Length-32];Buffer.BlockCopy(all,0,body,0,body.Length);byte[] digest;using(SHA256 sha=SHA256.Create())digest=sha.ComputeHash(body);
            int diff=0;for(int i=0;i<32;i++)diff|=digest[i]^all[body.Length+i];if(diff!=0)throw new InvalidDataException("Workload checkpoint checksum failed.");
            using(MemoryStream ms=new MemoryStream(body))using(BinaryReader r=new BinaryReader(ms)){string tag=Encoding.ASCII.GetString(r.ReadBytes(18));if(tag!="OBNERIX-WORKLOAD-1")throw new InvalidDataException("Unknown workload checkpoint format.");int payloadLength=r.ReadInt32(),pixelLength=r.ReadInt32();if(payloadLength<=0||payloadLength>1048576||pixelLength<4096||pixelLength>16777216||ms.Length-ms.Position!=payloadLength+pixelLength)throw new InvalidDataException("Invalid workload checkpoint payload lengths.");cp=BigSerializer().Deserialize<WorkloadCheckpoint>(Encoding.UTF8.GetString(r.ReadBytes(payloadLength)));pixels=r.ReadBytes(pixelLength);if(cp==null)throw new InvalidDataException("Missing workload checkpoint metadata.");cp.SnapshotHash=Engine.BytesToHex(digest);}
        }
    }
}
