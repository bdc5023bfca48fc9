/*
 * Keeps a JSON ledger of finished compute results in the cache directory, rechecks saved results
 * against their files, and builds the status and verification snapshots the desktop side
 * serializes. RecordResult checks a result's files and writes a deterministic SVG beside them. It
 * then appends a linked ledger record while holding a lock handle and writes the ledger with
 * WriteJsonAtomically. LoadResult rereads a result file and rechecks its pixels, raw file and
 * record binding every time, reusing the parsed object only while path, file digest and final hash
 * match the cache fields. BuildStatus and BuildVerificationReport go through these checks and turn
 * their exceptions into error text. Dispose cancels the workers, waits for them, then releases the
 * monitors, the user node and any running job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using Resources;

namespace Obnerix.Desktop {
  public sealed partial class TerminalBackend : IDisposable {
    /// <summary>
    /// LoadResult reuses cachedResult only while the file path, the SHA-256 of the file bytes and
    /// the record's final hash all equal cachedResultFile, cachedResultDigest and cachedFinalHash;
    /// RecordResult and RefreshVerification null cachedResult and cachedResultDigest so the next
    /// read parses again.
    /// </summary>
    private Obnerix.ComputeV1.Result cachedResult;
    private string cachedResultFile;
    private string cachedResultDigest;
    private string cachedFinalHash;
    /// <summary>
    /// The state hash BuildStatus last put into a snapshot; it is compared with previousStateHash
    /// to decide whether the snapshot is marked unchanged.
    /// </summary>
    private string lastSentStateHash;
    /// <summary>
    /// Dispose waits only for those of these three tasks that have started and not yet completed.
    /// </summary>
    private Task computeTask;
    private Task monitorTask;
    private Task workloadTask;
    /// <summary>
    /// Cancelled by Dispose when set, alongside shutdownSource.
    /// </summary>
    private CancellationTokenSource linkedStopSource;

    /// <summary>
    /// Adds a finished result to the ledger; calling it again for a result already recorded on the
    /// same device writes nothing new and only refreshes statusSnapshot.
    /// </summary>
    private void RecordResult(Obnerix.ComputeV1.Result result) {
      // The files are checked first so no SVG is written for a result whose files are out of
      // place; the id is a fixed prefix plus the uppercased final hash, and the SVG sits beside
      // the result file under that id.
      ValidateResultFiles(result, ResolveSafePath(result.ResultFile)); var id = StringTable.bE() + result.FinalHash.ToUpperInvariant(); var svgPath = Path.Combine(Path.GetDirectoryName(result.ResultFile), id + StringTable.iO()); WriteSvgDocument(result, id, svgPath);
      // Elapsed seconds and work items include earlier attempts; the power span is last minus
      // first sample time, e.g. samples at 2.0 and 62.5 give 60.5, while fewer than two samples
      // give 0.
      var record = new Dictionary<string, object> { { StringTable.bG(), id }, { StringTable.iB(), StringTable.io() }, { StringTable.db(), StringTable.dC() }, { StringTable.iP(), StringTable.ip() }, { StringTable.iQ(), StringTable.m() }, { StringTable.Bd(), StringTable.BE() }, { StringTable.Be(), false }, { StringTable.Bs(), activeDevice.DeviceId }, { StringTable.im(), activeDevice.Name }, { StringTable.ic(), activeDevice.DriverVersion }, { StringTable.iq(), activeDevice.MemoryMB }, { StringTable.@in(), activeDevice.PciBusId }, { StringTable.iN(), activeDevice.OpenClUuid }, { StringTable.iR(), result.InputHash }, { StringTable.ir(), result.CreatedUtc }, { StringTable.iS(), result.ElapsedSeconds + priorAttemptSeconds }, { StringTable.BF(), StringTable.@is() }, { StringTable.iT(), result.Iterations }, { StringTable.it(), result.WorkItems + completedWorkItems }, { StringTable.CachedString446(), energyWh }, { StringTable.CachedString447(), powerSamples.Count }, { StringTable.CachedString448(), powerSamples.Count >= 2 ? powerSamples[powerSamples.Count - 1].Seconds - powerSamples[0].Seconds : 0d }, { StringTable.bh(), result.Algorithm }, { StringTable.iU(), result.ComputeDeviceName }, { StringTable.iu(), result.InputHash }, { StringTable.iV(), result.KernelHash }, { StringTable.iv(), result.ArtDna }, { StringTable.iW(), result.StyleSignature }, { StringTable.iw(), StringTable.iX() }, { StringTable.ix(), attemptCount }, { StringTable.iY(), completedWorkItems }, { StringTable.iy(), priorAttemptSeconds }, { StringTable.iZ(), result.ResultFile }, { StringTable.iz(), StringTable.m() }, { StringTable.JA(), svgPath }, { StringTable.Ja(), HashFile(svgPath) }, { StringTable.bf(), result.FinalHash } }; AddBaselineFields(record); WriteStatusFields(record);
      Directory.CreateDirectory(cacheDirectory);
      // Loading the ledger, the checks and the write all happen inside this using block, so the
      // lock handle is released only after the new ledger is on disk.
      using (var storeLock = FileOpener.OpenWithRetry(cacheDirectory, StringTable.JB(), 10000, CancellationToken.None, StringTable.Jb())) {
        // Ids are matched case-insensitively here, unlike the exact match in RenameArtwork.
        var store = LoadCacheDocument(); var records = GetCacheEntries(store); var existing = System.Linq.Enumerable.FirstOrDefault(records, delegate(Dictionary<string, object> r) { return EqualsIgnoreCase(GetString(r, StringTable.bG()), id); });
        // An existing id with a different final hash means the ledger is inconsistent; a different
        // device or art DNA is a duplicate artwork; under a baseline the stored baseline fields
        // must also match. When all checks pass, the method returns before the cache fields below
        // are cleared.
        if (existing != null) {
          if (!EqualsIgnoreCase(GetString(existing, StringTable.bf()), result.FinalHash)) throw new InvalidDataException(StringTable.JC());
          if (!EqualsIgnoreCase(GetString(existing, StringTable.Bs()), activeDevice.DeviceId) || !EqualsIgnoreCase(GetString(existing, StringTable.iv()), result.ArtDna)) throw new Obnerix.ComputeV1.DuplicateArtworkException();
          if (hasBaseline) RequireCondition(GetString(existing, StringTable.BF()) == StringTable.Bf() && GetString(existing, StringTable.Bu()) == GetString(lastSnapshot, StringTable.BU()) && GetString(existing, StringTable.Bi()) == GetString(baselineMeta, StringTable.BJ()) && GetString(existing, StringTable.Bt()) == baselineSignature, StringTable.Bk());
          statusSnapshot = store; return;
        }
        // Records whose mode field equals the Bf value are left out of the uniqueness check, so
        // only final hashes from other records can block this one.
        Obnerix.ComputeV1.ArtworkUniqueness.RequireNew(result.FinalHash, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(records, delegate(Dictionary<string, object> r) { return GetString(r, StringTable.BF()) != StringTable.Bf(); }), delegate(Dictionary<string, object> r) { return GetString(r, StringTable.bf()); })));
        // Records are appended in order, so the last match is the newest record for this device.
        var prev = System.Linq.Enumerable.LastOrDefault(records, delegate(Dictionary<string, object> r) { return EqualsIgnoreCase(GetString(r, StringTable.Bs()), activeDevice.DeviceId); });
        if (prev != null) {
          // The previous record must pass the wallet check, unless a baseline is active and that
          // record has the dC value and a mode other than Bf; PickMessage chooses the message by
          // render mode.
          if (!IsWalletRecordValid(prev) && !(hasBaseline && GetString(prev, StringTable.db()) == StringTable.dC() && GetString(prev, StringTable.BF()) != StringTable.Bf())) throw new InvalidOperationException(PickMessage(StringTable.Jc(), StringTable.JD()));
          // Links both ways: the new record points back to prev's id and prev, changed in place in
          // the list, points forward to the new id. The counter is prev's value plus one, so a
          // prev without it gives 2 and a prev with 3 gives 4; a non-blank name on prev is carried
          // over.
          record[StringTable.Jd()] = GetString(prev, StringTable.bG()); record[StringTable.JE()] = GetInt(prev, StringTable.JE(), 1) + 1; var prevCode = GetString(prev, StringTable.iB()); if (!string.IsNullOrWhiteSpace(prevCode)) record[StringTable.iB()] = prevCode; prev[StringTable.Je()] = id;
        }
        // The ledger is stored as version 2 with the records list turned into an array, then
        // written atomically to configPath, which must lie inside cacheDirectory.
        records.Add(record); store[StringTable.ig()] = 2; store[StringTable.iH()] = StringTable.ih(); store[StringTable.iI()] = records.ToArray(); WriteJsonAtomically(configPath, store); statusSnapshot = store;
      }
      // Reached only on the new-record path, so the next LoadResult parses the result file again.
      cachedResult=null; cachedResultDigest=null;
    }
    /// <summary>
    /// Cleans the name with the StringTable pattern and trims it; the result must be 1 to 80
    /// characters, so a 90-character name throws. The record is then found again by exact id in a
    /// ledger freshly loaded under the lock, and only its name field changes.
    /// </summary>
    private void RenameArtwork(string name) {
      name = Regex.Replace(name ?? StringTable.m(), StringTable.JF(), StringTable.m()).Trim(); if (name.Length == 0 || name.Length > 80) throw new ArgumentException(PickMessage(StringTable.Jf(), StringTable.JG())); var input = FindSavedRecord(); if (input == null) throw new InvalidOperationException(PickMessage(StringTable.Jg(), StringTable.JH()));
      Directory.CreateDirectory(cacheDirectory);
      using (var storeLock = FileOpener.OpenWithRetry(cacheDirectory, StringTable.JB(), 10000, CancellationToken.None, StringTable.Jb())) {
        var store = LoadCacheDocument(); var records = GetCacheEntries(store); var id = GetString(input, StringTable.bG()); var record = System.Linq.Enumerable.LastOrDefault(records, delegate(Dictionary<string, object> r) { return GetString(r, StringTable.bG()) == id; }); if (record == null) throw new InvalidOperationException(StringTable.Jh()); record[StringTable.iB()] = name; WriteJsonAtomically(configPath, store); statusSnapshot = store;
      }
    }
    /// <summary>
    /// Each mode accepts two spellings, trimmed and lowercased; any other input maps to the empty
    /// value and throws. The settings file is read, changed in one key and written back under its
    /// own lock name, and backendMode changes here, so later PickMessage calls switch messages.
    /// </summary>
    private void SetRenderMode(string value) {
      var mode = (value ?? StringTable.m()).Trim().ToLowerInvariant(); var next = (mode == StringTable.JI() || mode == StringTable.Ji()) ? StringTable.hb() : (mode == StringTable.JJ() || mode == StringTable.Jj()) ? StringTable.hF() : StringTable.m(); if (next.Length == 0) throw new ArgumentException(StringTable.JK());
      using (var storeLock = FileOpener.OpenWithRetry(cacheDirectory, StringTable.Jk(), 10000, CancellationToken.None, StringTable.JL())) { var store = ReadCacheFile(settingsPath, false) ?? new Dictionary<string, object>(); store[StringTable.he()] = next; WriteJsonAtomically(settingsPath, store); calibrationStore = store; backendMode = next; }
    }
    /// <summary>
    /// Does nothing when no GPU is selected; otherwise stores its device id in the settings file
    /// through the same lock and merge as SetRenderMode.
    /// </summary>
    private void SaveSelectedDevice() {
      var suggested = GetSelectedGpu(); if (suggested == null) return;
      using (var storeLock = FileOpener.OpenWithRetry(cacheDirectory, StringTable.Jk(), 10000, CancellationToken.None, StringTable.JL())) { var store = ReadCacheFile(settingsPath, false) ?? new Dictionary<string, object>(); store[StringTable.id()] = suggested.DeviceId; WriteJsonAtomically(settingsPath, store); calibrationStore = store; }
    }
    /// <summary>
    /// Prefers the result's ImageFile and falls back to the record's SVG path when that is blank or
    /// missing; either way the image must sit beside the result file.
    /// </summary>
    private string VerifyImageFile() {
      var input = FindSavedRecord(); if (input == null) throw new InvalidOperationException(PickMessage(StringTable.Jg(), StringTable.JH()));
      var result = LoadResult(input); var image = result.ImageFile; if (string.IsNullOrWhiteSpace(image) || !File.Exists(image)) image = GetString(input, StringTable.JA());
      image = ResolveSiblingPath(image, ResolveSafePath(result.ResultFile), null); var ext = Path.GetExtension(image).ToLowerInvariant(); if ((ext != StringTable.Jl() && ext != StringTable.iO()) || !File.Exists(image)) throw new InvalidDataException(StringTable.JM());
      // An SVG passes only when its bytes, read up to 16 MiB, hash the same as an SVG rebuilt now
      // from the result and record id, which relies on BuildSvgDocument being deterministic.
      if (ext == StringTable.iO()) { if (!EqualsIgnoreCase(ComputeSha256Hex(FileHelper.ReadAllBytesLimited(image, 16777216)), ComputeSha256Hex(BuildSvgDocument(result, GetString(input, StringTable.bG()))))) throw new InvalidDataException(StringTable.Jm()); }
      // The other format is decoded with System.Drawing (read up to 8 MiB), and its pixels are
      // packed as RGB in row order and hashed against FinalHash.
      if (ext == StringTable.Jl()) {
        using (var stream = new MemoryStream(FileHelper.ReadAllBytesLimited(image, 8388608), false)) using (var bitmap = new System.Drawing.Bitmap(stream)) {
          // Buffer size is width × height × 3, e.g. 256 × 256 gives 196608 bytes.
          if (bitmap.Width != result.Width || bitmap.Height != result.Height) throw new InvalidDataException(StringTable.JN()); var pixels = new byte[result.Width * result.Height * 3];
          // Offset is (y·width + x)·3, e.g. x=2, y=1 at width 128 gives 390.
          for (var y=0;y<result.Height;y++) for (var x=0;x<result.Width;x++) { var p = bitmap.GetPixel(x, y); var offset=(y*result.Width+x)*3; pixels[offset]=p.R; pixels[offset+1]=p.G; pixels[offset+2]=p.B; }
          if (!EqualsIgnoreCase(ComputeSha256Hex(pixels), result.FinalHash)) throw new InvalidDataException(StringTable.Jn());
        }
      }
      return image;
    }
    private Dictionary<string, object> BuildStatus(string error, string notice) {
      UpdateTelemetryStatus(); object verification = null; string stateHash = null; bool unchanged = false, hasResult = false, hasChainReport = false;
      // A state is reported as unchanged only when the new hash equals both previousStateHash and
      // lastSentStateHash; otherwise the verification record is rebuilt and the hash remembered.
      try { RefreshState(); var input = FindSavedRecord(); var verifiedResult = VerifyResult(input); if (verifiedResult != null) { hasResult = true; var hash = ComputeSha256Hex(Encoding.UTF8.GetBytes(serializer.Serialize(input) + StringTable.S() + cachedResultDigest)); if (!string.IsNullOrEmpty(previousStateHash) && EqualsIgnoreCase(previousStateHash, hash) && EqualsIgnoreCase(lastSentStateHash, hash)) { unchanged=true; stateHash=hash; } else { verification=BuildVerificationRecord(input, verifiedResult); lastSentStateHash=hash; stateHash=hash; } }
        // With no verified result, a chain report is tracked by a fixed hash from StringTable
        // instead of a hash of its content, and lastSentStateHash is set to it whether or not it
        // counts as unchanged.
        if (verifiedResult==null) { var chainReport=GetChainReport(); if(chainReport!=null){ hasChainReport=true; var chainReportHash=StringTable.JO(); unchanged=EqualsIgnoreCase(previousStateHash,chainReportHash)&&EqualsIgnoreCase(lastSentStateHash,chainReportHash); verification=unchanged?null:chainReport; stateHash=chainReportHash; lastSentStateHash=chainReportHash; } }
      } catch (Exception fail) { verification=null; stateHash=null; unchanged=false; hasResult=false; hasChainReport=false; hasError=false; chainVersion=StringTable.m(); if (string.IsNullOrEmpty(error)) error=fail.Message; }
      // Percent is clamped to 0..100, e.g. 250 of 1000 iterations gives 25.0, and a zero total
      // gives 0; a pending cancel replaces the job's reported state.
      object progress = null; if (jobProgress != null) progress = new Dictionary<string, object> { { StringTable.Jo(), cancelRequested ? StringTable.It() : jobProgress.State }, { StringTable.iT(), jobProgress.Iterations }, { StringTable.JP(), jobProgress.TotalIterations }, { StringTable.it(), jobProgress.WorkItems + completedWorkItems }, { StringTable.iS(), jobProgress.ElapsedSeconds + priorAttemptSeconds }, { StringTable.Jp(), Math.Max(0,Math.Min(100,jobProgress.TotalIterations>0?jobProgress.Iterations*100.0/jobProgress.TotalIterations:0.0)) }, { StringTable.JQ(), currentPowerW }, { StringTable.CachedString446(), energyWh }, { StringTable.CachedString447(), powerSamples.Count }, { StringTable.iU(), jobProgress.ComputeDeviceName } };
      { var workload=GetJobStatus(); if(workload!=null) progress=workload; }
      // Error priority: caller's error, then the exception text from above, then a failed
      // workload's error, then workloadError.
      if (string.IsNullOrEmpty(error) && workloadProgress != null && workloadProgress.State == StringTable.IU()) error = workloadProgress.Error;
      if (string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(workloadError)) error = workloadError;
      var snapshot = new Dictionary<string, object> { { StringTable.Jq(), devices.ToArray() }, { StringTable.JR(), selectedIndex }, { StringTable.Jr(), progress }, { StringTable.JS(), GetPolicySummary() }, { StringTable.Js(), verification }, { StringTable.JT(), stateHash }, { StringTable.Jt(), unchanged }, { StringTable.JU(), hasResult }, { StringTable.Ju(), hasChainReport }, { StringTable.hx(), backendMode }, { StringTable.JV(), StringTable.Jv() }, { StringTable.JW(), attemptCount } };
      // The fallback status and error fill the action block only when there is no error.
      snapshot[StringTable.Jw()] = BuildCommunityReport(); snapshot[StringTable.By()] = BuildWorkloadProgress(); snapshot[StringTable.JX()] = GetCalibrationStatus(); snapshot[StringTable.Jx()] = new Dictionary<string,object>{ { StringTable.JY(), currentAction }, { StringTable.Jy(), string.IsNullOrEmpty(error) ? fallbackStatus : StringTable.bm() }, { StringTable.JZ(), string.IsNullOrEmpty(error) ? fallbackError : error } }; snapshot[StringTable.CE()] = chainMonitor.Snapshot(); snapshot[StringTable.Jz()] = userNode.Snapshot(); snapshot[StringTable.jA()] = BuildStatusReport(); snapshot[StringTable.ja()] = BuildVerificationReport(); snapshot[StringTable.jB()] = BuildStatus();
      // fallbackMessage is shown only when there is no error and no device was found.
      if (!string.IsNullOrEmpty(error)) snapshot[StringTable.bU()]=error; else if (devices.Count == 0 && !string.IsNullOrEmpty(fallbackMessage)) snapshot[StringTable.bU()] = fallbackMessage;
      if (!string.IsNullOrEmpty(notice)) snapshot[StringTable.jb()]=notice; return snapshot;
    }
    /// <summary>
    /// Builds the client-facing record from the ledger entry and the checked result; a null
    /// Parameters gives null regime and identity fields, and only the first 16 characters of
    /// IdentityHash are exposed. Baseline, community and timing fields are then added to the inner
    /// block.
    /// </summary>
    private Dictionary<string, object> BuildVerificationRecord(Dictionary<string,object> record, Obnerix.ComputeV1.Result result) {
      var verification = new Dictionary<string, object> { { StringTable.ig(), StringTable.jC() }, { StringTable.bG(), GetString(record, StringTable.bG()) }, { StringTable.iB(), GetString(record, StringTable.iB()) }, { StringTable.db(), StringTable.dC() }, { StringTable.ir(), GetString(record, StringTable.ir()) }, { StringTable.jc(), true }, { StringTable.jD(), StringTable.jd() }, { StringTable.jE(), new Dictionary<string,object>{ { StringTable.je(), GetString(record, StringTable.Bs()) }, { StringTable.iB(), GetString(record, StringTable.im()) }, { StringTable.ic(), GetString(record, StringTable.ic()) }, { StringTable.iq(), GetValue(record, StringTable.iq()) }, { StringTable.@in(), GetString(record, StringTable.@in()) }, { StringTable.jF(), StringTable.CachedString736() } } }, { StringTable.jf(), new Dictionary<string,object>{ { StringTable.jG(), string.IsNullOrEmpty(GetString(record,StringTable.BF())) ? StringTable.@is() : GetString(record,StringTable.BF()) }, { StringTable.bh(), result.Algorithm }, { StringTable.iT(), result.Iterations }, { StringTable.it(), GetValue(record, StringTable.it()) }, { StringTable.iS(), GetValue(record, StringTable.iS()) }, { StringTable.jg(), result.Parameters == null ? null : result.Parameters.Regime }, { StringTable.jH(), result.Parameters == null || string.IsNullOrEmpty(result.Parameters.IdentityHash) ? null : result.Parameters.IdentityHash.Substring(0,16) }, { StringTable.iv(), result.ArtDna }, { StringTable.iW(), result.StyleSignature }, { StringTable.iw(), StringTable.iX() }, { StringTable.ix(), GetValue(record, StringTable.ix()) }, { StringTable.iY(), GetValue(record, StringTable.iY()) }, { StringTable.iy(), GetValue(record, StringTable.iy()) }, { StringTable.CachedString446(), GetValue(record, StringTable.CachedString446()) }, { StringTable.CachedString447(), GetValue(record, StringTable.CachedString447()) }, { StringTable.CachedString448(), GetValue(record, StringTable.CachedString448()) }, { StringTable.CachedString449(), StringTable.jh() }, { StringTable.iu(), result.InputHash }, { StringTable.iV(), result.KernelHash }, { StringTable.bf(), result.FinalHash }, { StringTable.iU(), result.ComputeDeviceName }, { StringTable.jI(), result.DeviceDriver }, { StringTable.ji(), result.Parameters }, { StringTable.jJ(), result.DispatchCount }, { StringTable.CachedString471(), StringTable.jj() } } }, { StringTable.CachedString544(), new Dictionary<string,object>{ { StringTable.jK(), result.Width }, { StringTable.jk(), result.Height }, { StringTable.jL(), result.Pixels }, { StringTable.jl(), result.FinalHash } } } };
      CopyChainFields((Dictionary<string,object>)verification[StringTable.jf()], record); CopyCommunityFields((Dictionary<string,object>)verification[StringTable.jf()], record); FillTimingFields((Dictionary<string,object>)verification[StringTable.jf()], record, result); return verification;
    }
    /// <summary>
    /// Mode Bf is treated as resumed and jM as continued. For continued runs the stored offset is
    /// subtracted from elapsed time, never below zero: 500 s with offset 120 gives 380, with offset
    /// 700 gives 0. The offset is emitted only for these two modes, otherwise null.
    /// </summary>
    private static void FillTimingFields(Dictionary<string,object> target, Dictionary<string,object> record, Obnerix.ComputeV1.Result result) { var mode=GetString(record,StringTable.BF()); var isResumed=mode==StringTable.Bf(); var isContinued=mode==StringTable.jM(); target[StringTable.jm()]=isResumed?StringTable.jO():isContinued?StringTable.jn():StringTable.jN(); target[StringTable.jo()]=isResumed?StringTable.jQ():isContinued?StringTable.jp():StringTable.jP(); var offset=GetDouble(record,StringTable.CachedString445(),0.0); var seconds=result.ElapsedSeconds; if (isContinued) seconds=Math.Max(0,seconds-offset); target[StringTable.jq()]=seconds; target[StringTable.jR()]=isResumed||isContinued?(object)offset:null; }
    /// <summary>
    /// The result path must lie inside the data root and the file is read up to 16 MiB. Even when
    /// the cached object is reused, the file, pixel and binding checks run again; strict UTF-8
    /// decoding throws on malformed bytes, and the cache is updated only after every check passes.
    /// </summary>
    private Obnerix.ComputeV1.Result LoadResult(Dictionary<string,object> record) {
      var path = ResolveSafePath(GetString(record,StringTable.iZ())); var json=FileHelper.ReadAllBytesLimited(path,16777216); var digest=ComputeSha256Hex(json); var finalHash=GetString(record,StringTable.bf());
      Obnerix.ComputeV1.Result result = cachedResult != null && path == cachedResultFile && EqualsIgnoreCase(cachedResultDigest,digest) && EqualsIgnoreCase(cachedFinalHash,finalHash) ? cachedResult : serializer.Deserialize<Obnerix.ComputeV1.Result>(new UTF8Encoding(false,true).GetString(json)); ValidateResultFiles(result,path); ReadVerifiedPixels(result); ValidateResultBinding(record,result); cachedResult=result; cachedResultFile=path; cachedResultDigest=digest; cachedFinalHash=result.FinalHash; return result;
    }
    private static byte[] ReadVerifiedPixels(Obnerix.ComputeV1.Result result) {
      // Only square 128 or 256 images are accepted, with one entry per pixel.
      if (result == null || ((result.Width != 128 && result.Width != 256) || result.Height != result.Width || result.Pixels == null || result.Pixels.Length != result.Width * result.Height)) throw new InvalidDataException(StringTable.jr());
      // Each pixel must be three values in 0..255; the packed bytes must hash to FinalHash, and
      // the raw pixel file, read up to 196608 bytes (256 × 256 × 3), must have the same length and
      // hash.
      var pixels=new byte[result.Pixels.Length*3]; for(int i=0;i<result.Pixels.Length;i++){ var p=result.Pixels[i]; if(p==null||p.Length!=3) throw new InvalidDataException(StringTable.jS()); for(int c=0;c<3;c++){ if(p[c]<0||p[c]>255) throw new InvalidDataException(StringTable.js()); pixels[i*3+c]=(byte)p[c]; } } if(!EqualsIgnoreCase(ComputeSha256Hex(pixels),result.FinalHash)) throw new InvalidDataException(StringTable.jT()); if(string.IsNullOrWhiteSpace(result.RawPixelsFile)) throw new InvalidDataException(StringTable.jt()); var raw=FileHelper.ReadAllBytesLimited(result.RawPixelsFile,196608); if(raw.Length!=pixels.Length||!EqualsIgnoreCase(ComputeSha256Hex(raw),result.FinalHash)) throw new InvalidDataException(StringTable.jU()); return pixels;
    }
    /// <summary>
    /// Rechecks the pixels first, escapes the id for XML and formats with the invariant culture, so
    /// the same result always gives the same bytes, which VerifyImageFile depends on.
    /// </summary>
    private static byte[] BuildSvgDocument(Obnerix.ComputeV1.Result result, string id) {
      ReadVerifiedPixels(result); var sb=new StringBuilder(); sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, StringTable.ju(), result.Width, result.Height); sb.Append(StringTable.jV()).Append(System.Security.SecurityElement.Escape(id)).Append(StringTable.jv()).Append(result.FinalHash).Append(StringTable.jW());
      // Run-length encodes each row: equal neighbours merge and runs never cross rows, e.g. a row
      // A,A,A,B gives a run of 3 at x=0 and a run of 1 at x=3.
      for(int y=0;y<result.Height;y++){ int x=0; while(x<result.Width){ var p=result.Pixels[y*result.Width+x]; int run=1; while(x+run<result.Width){ var q=result.Pixels[y*result.Width+x+run]; if(q[0]!=p[0]||q[1]!=p[1]||q[2]!=p[2]) break; run++; } sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, StringTable.jw(), x,y,run,p[0],p[1],p[2]); x+=run; } } sb.Append(StringTable.jX()); return new UTF8Encoding(false).GetBytes(sb.ToString());
    }
    private static void WriteSvgDocument(Obnerix.ComputeV1.Result result, string id, string path) {
      // The SVG must lie in the result file's folder; an existing file is never overwritten and
      // must already hold the same bytes, otherwise an IOException is thrown.
      FileHelper.EnsureWithin(Path.GetDirectoryName(result.ResultFile), path); var bytes=BuildSvgDocument(result,id); if(File.Exists(path)){ if(!EqualsIgnoreCase(HashFile(path),ComputeSha256Hex(bytes))) throw new IOException(StringTable.jx()); return; }
      Directory.CreateDirectory(Path.GetDirectoryName(path)); FileHelper.WriteAllBytes(path,bytes);
    }
    private void WriteJsonAtomically(string path, object value) {
      // The temp file gets a GUID name in the target's directory and must also lie inside the
      // cache root; Replace or Move then puts it in place, so the target is not left half-written,
      // and the finally block removes a temp file left behind by a failure.
      FileHelper.EnsureWithin(cacheDirectory,path); var directory=Path.GetDirectoryName(path); Directory.CreateDirectory(directory); var temp=Path.Combine(directory,StringTable.jY()+Guid.NewGuid().ToString(StringTable.CachedString547())+StringTable.CachedString548()); FileHelper.EnsureWithin(cacheDirectory,temp); try { FileHelper.WriteAllBytes(temp,new UTF8Encoding(false).GetBytes(serializer.Serialize(value))); FileHelper.EnsureWithin(cacheDirectory,path); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); } finally { if(File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Lowercase hex of the SHA-256 digest of the given bytes.
    /// </summary>
    private static string ComputeSha256Hex(byte[] data) { using(var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace(StringTable.M(),StringTable.m()).ToLowerInvariant(); }
    /// <summary>
    /// Streams the file through SHA-256 with no size limit, unlike the limited reads elsewhere.
    /// </summary>
    private static string HashFile(string path) { using(var stream=File.OpenRead(path)) using(var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace(StringTable.M(),StringTable.m()).ToLowerInvariant(); }
    private static object GetValue(Dictionary<string,object> record, string key) { object value; return record != null && record.TryGetValue(key,out value)?value:null; }
    /// <summary>
    /// A missing key or a null value gives the StringTable.m() value, never null.
    /// </summary>
    private static string GetString(Dictionary<string,object> record, string key) { return Convert.ToString(GetValue(record,key), System.Globalization.CultureInfo.InvariantCulture)??StringTable.m(); }
    /// <summary>
    /// Only a stored boolean true counts; a string value gives false.
    /// </summary>
    private static bool GetBool(Dictionary<string,object> record, string key) { var value=GetValue(record,key); return value is bool && (bool)value; }
    /// <summary>
    /// A missing key gives the fallback; a non-integer value such as 2.5 throws ArgumentException
    /// naming the key.
    /// </summary>
    private static int GetInt(Dictionary<string,object> record, string key, int fallback) { var value=GetValue(record,key); if(value==null) return fallback; int parsed; if(!int.TryParse(Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out parsed)) throw new ArgumentException(StringTable.jy()+key); return parsed; }
    /// <summary>
    /// Returns the alternative text only while backendMode equals the hF value.
    /// </summary>
    private string PickMessage(string text, string alternative) { return backendMode == StringTable.hF() ? alternative : text; }
    public void Dispose() {
      // Only the first call proceeds. Tasks still in the Created state are skipped because they
      // would never finish, and errors from aborting the active request are ignored.
      Task[] lifecycleTasks; lock (syncLock) { if (isDisposed) return; isDisposed = true; shutdownSource.Cancel(); if (activeRequest != null) try { activeRequest.Abort(); } catch {} if (linkedStopSource != null) linkedStopSource.Cancel(); lifecycleTasks = new[] { computeTask, monitorTask, workloadTask }.Where(t => t != null && !t.IsCompleted && t.Status != TaskStatus.Created).ToArray(); }
      // Workers get 30 seconds to stop; the user node and the resources below are released even
      // when that wait times out or a worker ended faulted or cancelled, and the wait's exception
      // is then rethrown.
      userNode.CancelPendingOperations(); try { if (!Task.WaitAll(lifecycleTasks, 30000)) throw new IOException(StringTable.jZ()); } finally { userNode.Dispose();
      // Runs after the wait whatever its outcome; a job still running is cancelled and given 3000
      // ms to exit.
      lock (syncLock) { shutdownSource.Dispose(); if (refreshTimer != null) refreshTimer.Dispose(); chainMonitor.Dispose(); protocolMonitor.Dispose(); StopTelemetry(); if (activeJob != null && !isJobFinished) { cancelRequested = true; activeJob.Cancel(); activeJob.WaitForExit(3000); } } }
    }
    public string GetVerificationJson(bool force) {
      // With force, devices are loaded when none are known and the cached result is dropped, so
      // the report rechecks the files; everything runs under syncLock.
      lock (syncLock) { if (isDisposed) throw new ObjectDisposedException(StringTable.bi()); if (force) { if (devices.Count == 0) RefreshDevices(); RefreshVerification(); } return serializer.Serialize(BuildVerificationReport()); }
    }
    /// <summary>
    /// Full path, length and write ticks change whenever the file changes; a missing file and a
    /// failed lookup each give their own prefix plus the path.
    /// </summary>
    private static string GetFileSignature(string path) { try { var fi = new FileInfo(path); return fi.Exists ? fi.FullName + StringTable.S() + fi.Length + StringTable.S() + fi.LastWriteTimeUtc.Ticks : StringTable.jz() + path; } catch { return StringTable.bb() + path; } }
    /// <summary>
    /// Throws InvalidDataException with the given message when the condition does not hold.
    /// </summary>
    private static void RequireCondition(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    /// <summary>
    /// Allows JSON up to 64 MiB and nesting up to 128 levels.
    /// </summary>
    private static System.Web.Script.Serialization.JavaScriptSerializer CreateJsonSerializer() { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 67108864, RecursionLimit = 128 }; }
    /// <summary>
    /// A value that is not a JSON object gives null, so the caller's own check reports it.
    /// </summary>
    private static Dictionary<string,object> AsDictionary(object value) { return value as Dictionary<string,object>; }
    /// <summary>
    /// A missing key yields the fallback; a present value that is not a finite number throws
    /// InvalidDataException naming the key.
    /// </summary>
    private static double GetDouble(Dictionary<string,object> record, string key, double fallback) { var value=GetValue(record,key); if(value==null) return fallback; double parsed; if(!double.TryParse(Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out parsed)||double.IsNaN(parsed)||double.IsInfinity(parsed)) throw new InvalidDataException(StringTable.jy()+key); return parsed; }
    /// <summary>
    /// Returns the checked result of a device record, or null when there is no device record. A
    /// record whose files or binding fail the checks throws.
    /// </summary>
    private Obnerix.ComputeV1.Result VerifyResult(Dictionary<string,object> record) { return record == null || !IsDeviceRecord(record) ? null : LoadResult(record); }
    /// <summary>
    /// The result must name the file it was read from, and its raw pixel and image files must sit
    /// beside it.
    /// </summary>
    private void ValidateResultFiles(Obnerix.ComputeV1.Result result, string resultPath) {
      // result.ResultFile must resolve inside the data root and, ignoring case, to the path it was
      // read from.
      RequireCondition(result != null && !string.IsNullOrWhiteSpace(result.ResultFile) && string.Equals(ResolveSafePath(result.ResultFile), resultPath, StringComparison.OrdinalIgnoreCase) && File.Exists(resultPath), StringTable.CachedString417());
      // No file name is required here, so any name in the same folder is accepted.
      RequireCondition(File.Exists(ResolveSiblingPath(result.RawPixelsFile, resultPath, null)) && File.Exists(ResolveSiblingPath(result.ImageFile, resultPath, null)), StringTable.CachedString417());
    }
    /// <summary>
    /// The record must describe exactly this result: id, hashes, device and result file.
    /// </summary>
    private void ValidateResultBinding(Dictionary<string,object> record, Obnerix.ComputeV1.Result result) {
      // The id must be the prefix plus the uppercased final hash, as RecordResult builds it;
      // hashes, device and path ignore case, while art DNA, kernel and input hashes must match
      // exactly.
      RequireCondition(GetString(record, StringTable.bG()) == StringTable.bE() + result.FinalHash.ToUpperInvariant() && EqualsIgnoreCase(GetString(record, StringTable.bf()), result.FinalHash) && GetString(record, StringTable.iv()) == result.ArtDna && GetString(record, StringTable.iV()) == result.KernelHash && GetString(record, StringTable.iu()) == result.InputHash && EqualsIgnoreCase(GetString(record, StringTable.Bs()), result.HardwareId) && string.Equals(ResolveSafePath(GetString(record, StringTable.iZ())), ResolveSafePath(result.ResultFile), StringComparison.OrdinalIgnoreCase), StringTable.CachedString417());
    }
    /// <summary>
    /// Full path of a file that must lie inside the data root.
    /// </summary>
    private string ResolveSafePath(string path) { RequireCondition(!string.IsNullOrWhiteSpace(path), StringTable.CachedString417()); var full = FileHelper.NormalizePath(path); FileHelper.EnsureWithin(cacheDirectory, full); return full; }
    /// <summary>
    /// Full path of a file that must sit in the same folder as the anchor file, and carry the
    /// given file name when one is given.
    /// </summary>
    private string ResolveSiblingPath(string path, string anchor, string fileName) { var full = ResolveSafePath(path); RequireCondition(string.Equals(Path.GetDirectoryName(full), Path.GetDirectoryName(ResolveSafePath(anchor)), StringComparison.OrdinalIgnoreCase) && (fileName == null || string.Equals(Path.GetFileName(full), fileName, StringComparison.OrdinalIgnoreCase)), StringTable.CachedString417()); return full; }
    /// <summary>
    /// The saved result of the selected device, checked again from its files.
    /// </summary>
    private object BuildVerificationReport() {
      // error keeps the StringTable.m() value unless the check throws.
      var record = FindSavedRecord(); Obnerix.ComputeV1.Result result = null; string error = StringTable.m();
      try { result = VerifyResult(record); } catch (Exception ex) { error = ex.Message; }
      // State is verified when the result passes, the Oq value when there is no record, and the IU
      // value when the check threw.
      return new Dictionary<string, object> { { StringTable.Jo(), result != null ? StringTable.jd() : record == null ? StringTable.Oq() : StringTable.IU() }, { StringTable.je(), GetDeviceId() }, { StringTable.bG(), record == null ? null : GetString(record, StringTable.bG()) }, { StringTable.bf(), result == null ? null : result.FinalHash }, { StringTable.bU(), error } };
    }
    /// <summary>
    /// Drops the cached result and re-reads the ledger, so the next report checks the files on disk.
    /// </summary>
    private void RefreshVerification() { cachedResult = null; cachedResultDigest = null; statusSnapshot = LoadCacheDocument(); }
    /// <summary>
    /// The timer is nulled after disposal, so a repeated call skips it.
    /// </summary>
    private void StopTelemetry() { if (pollTimer != null) { pollTimer.Dispose(); pollTimer = null; } StopEnergyClock(); }
    /// <summary>
    /// A result made under a community baseline records which baseline and mode it belongs to.
    /// </summary>
    private void AddBaselineFields(Dictionary<string,object> record) { if (!hasBaseline) return; record[StringTable.BJ()] = GetString(baselineMeta, StringTable.BJ()); record[StringTable.BI()] = GetBool(baselineMeta, StringTable.BI()); record[StringTable.Dh()] = GetString(lastSnapshot, StringTable.Dh()); }
    /// <summary>
    /// Copies the baseline fields AddBaselineFields put on a record into its verification block.
    /// </summary>
    private static void CopyChainFields(Dictionary<string,object> target, Dictionary<string,object> record) { foreach (var field in new[] { StringTable.BJ(), StringTable.BI(), StringTable.Dh() }) if (record != null && record.ContainsKey(field)) target[field] = record[field]; }
  }
}
