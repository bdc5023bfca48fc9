/*
 * Builds readiness and protocol reports and checks supplied state dictionaries against values it
 * recomputes. BuildStatusReport combines the protocol monitor snapshot, saved and offline records,
 * the community report, ComputeStatus and accountState into a dictionary of flags plus a list of
 * check items made by MakeCheck, MakeOptionalCheck and MakeInfoItem. ValidateHeader and
 * ValidateActivationState recompute expected fields with the big-integer helpers and
 * SerializeCanonical, compare them with baselineMeta and, for the same identity, lastSnapshot, and
 * pass each comparison to RequireCondition. RenderPreviewImage writes the chain report's pixel
 * result as a PNG in cacheDirectory and rewrites the file only when its content changes.
 * GetProtocolJson is the only member here that takes syncLock.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Management;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using App.Configuration;
using Resources;

namespace Obnerix.Desktop {
  public sealed partial class TerminalBackend : IDisposable
  {
    /// <summary>
    /// A chain report is required. Its result value is turned into a typed Result by serializing
    /// and then deserializing it through the same serializer, which maps the loosely typed
    /// dictionary onto Result's properties. The output path is returned whether or not the file was
    /// rewritten.
    /// </summary>
    string RenderPreviewImage() {
      var artifact = GetChainReport();
      RequireCondition(artifact != null, StringTable.CachedString543());
      var result = serializer.Deserialize<Obnerix.ComputeV1.Result>(serializer.Serialize(GetValue(artifact, StringTable.CachedString544())));
      var output = Path.Combine(cacheDirectory, StringTable.CachedString545());
      FileHelper.CreateDirectory(cacheDirectory, output);
      using (var bitmap = new System.Drawing.Bitmap(result.Width, result.Height)) {
        for (var y = 0; y < result.Height; y++) {
          for (var x = 0; x < result.Width; x++) {
            // Pixels is row-major, so pixel (x, y) is entry y * Width + x; with Width 4, the pixel
            // at x 1, y 2 is entry 9. Only the first three components of each entry are used, as
            // red, green and blue, which gives opaque colors.
            var p = result.Pixels[y * result.Width + x]; bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(p[0], p[1], p[2]));
          }
        }
        using (var stream = new MemoryStream()) {
          bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
          var bytes = stream.ToArray();
          // The existing file is read with a 1048576-byte limit, and its ComputeSha256Hex value is
          // compared with that of the new PNG. When the two are equal nothing is written, so
          // rendering an unchanged result leaves the file alone.
          if (!File.Exists(output) || ComputeSha256Hex(FileHelper.ReadAllBytesLimited(output, 1048576)) != ComputeSha256Hex(bytes)) {
            // The new bytes go to a temporary file in the same directory and are then swapped in.
            // Readers therefore see either the old file or the complete new one. File.Replace
            // handles an existing target because File.Move does not overwrite.
            var temp = Path.Combine(cacheDirectory, StringTable.CachedString546() + Guid.NewGuid().ToString(StringTable.CachedString547()) + StringTable.CachedString548());
            // The finally block removes the temporary file when the write or the swap failed;
            // after a successful swap the temporary file is gone and the check does nothing.
            try { FileHelper.WriteAllBytes(temp, bytes); if (File.Exists(output)) File.Replace(temp, output, null); else File.Move(temp, output); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
          }
        }
      }
      return output;
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as (hasPrevious and the last snapshot
    /// is in chain mode) or a chain report exists, so a chain report alone is enough.
    /// </summary>
    bool HasUsableState() { return hasPrevious && IsChainMode(GetString(lastSnapshot, StringTable.CachedString126())) || GetChainReport() != null; }
    bool IsSigningAvailable() { return userNode != null && userNode.SigningAvailable(); }
    string GetNodeIdentity() { return userNode != null ? userNode.NodeIdentity() : StringTable.DefaultText(); }
    /// <summary>
    /// Both outputs are set to the default text first, so they are assigned even with no userNode.
    /// When userNode exists, TrySignChallenge's outputs and result replace them.
    /// </summary>
    bool SignChallenge(string challenge, out string node, out string signature)
    {
      node = StringTable.DefaultText();
      signature = StringTable.DefaultText();
      return userNode != null && userNode.TrySignChallenge(challenge, out node, out signature);
    }

    /// <summary>
    /// Runs under syncLock and throws ObjectDisposedException once the backend is disposed. With
    /// forceRefresh set, the monitor refreshes before its snapshot is serialized.
    /// </summary>
    public string GetProtocolJson(bool forceRefresh) {
      lock (syncLock) {
        if (isDisposed) throw new ObjectDisposedException(StringTable.CachedString173());
        if (forceRefresh) protocolMonitor.Refresh(true);
        return serializer.Serialize(protocolMonitor.Snapshot());
      }
    }
    /// <summary>
    /// Returns one of two report shapes. When the offline public reference loads and a chain report
    /// exists, the report is mostly fixed: only device presence, chain readiness, runtime readiness
    /// and terminal state are computed. Otherwise every check is derived from the protocol
    /// snapshot, community report, saved record, ComputeStatus and accountState.
    /// </summary>
    object BuildStatusReport() {
      // Any exception from loading the offline record is swallowed, so a failed load counts as no
      // record and leads to the second report shape.
      Dictionary<string, object> publicReference = null; try { publicReference = LoadOfflineRecord(); } catch { }
      var savedRecord = FindSavedRecord();
      // The artifact hash is set before Snapshot is taken, so the returned protocol reflects it.
      // It is a fixed value when a public reference exists, otherwise the saved record's hash
      // field, or null when neither exists.
      protocolMonitor.SetArtifactHash(publicReference != null ? StringTable.CachedString500() : savedRecord == null ? null : GetString(savedRecord, StringTable.CachedString167()));
      var protocol = protocolMonitor.Snapshot();
      if (publicReference != null && GetChainReport() != null) {
        var runtimeStatus = BuildStatus(); var runtimeGpu = GetSelectedGpu();
        // A device counts only when it is selected, not flagged unavailable and has a non-blank
        // compute device key; ComputeRuntimeReady applies the same device test.
        var hasGpu = runtimeGpu != null && !runtimeGpu.IsUnavailable && !String.IsNullOrWhiteSpace(runtimeGpu.ComputeDeviceKey);
        var chainState = GetString(runtimeStatus, StringTable.CachedString549());
        // Ready when the state equals the first value, or when the chain is terminal and the state
        // equals either of the other two.
        var chainReady = chainState == StringTable.CachedString550() || ChainIsTerminal() && (chainState == StringTable.CachedString551() || chainState == StringTable.CachedString552());
        return new Dictionary<string, object> {
          { StringTable.CachedString221(), StringTable.CachedString498() }, { StringTable.CachedString553(), protocol }, { StringTable.CachedString554(), statusMessage }, { StringTable.CachedString555(), true }, { StringTable.CachedString556(), false },
          { StringTable.CachedString557(), StringTable.CachedString558() }, { StringTable.CachedString559(), StringTable.CachedString78() }, { StringTable.CachedString560(), StringTable.CachedString503() },
          { StringTable.CachedString451(), GetValue(publicReference, StringTable.CachedString536()) }, { StringTable.CachedString561(), false }, { StringTable.CachedString562(), false }, { StringTable.CachedString563(), false },
          { StringTable.CachedString564(), false }, { StringTable.CachedString565(), false }, { StringTable.CachedString566(), true }, { StringTable.CachedString567(), StringTable.CachedString568() },
          { StringTable.CachedString569(), ComputeRuntimeReady() }, { StringTable.CachedString570(), ChainIsTerminal() }, { StringTable.CachedString571(), StringTable.CachedString483() },
          { StringTable.CachedString572(), new Dictionary<string, object>[] {
            MakeCheck(StringTable.CachedString573(), true, PickMessage(StringTable.CachedString574(), StringTable.CachedString575())),
            MakeCheck(StringTable.CachedString576(), hasGpu, hasGpu ? PickMessage(StringTable.CachedString579(), StringTable.CachedString580()) : PickMessage(StringTable.CachedString577(), StringTable.CachedString578())),
            MakeInfoItem(StringTable.CachedString581(), PickMessage(StringTable.CachedString582(), StringTable.CachedString583())),
            MakeInfoItem(StringTable.CachedString584(), PickMessage(StringTable.CachedString585(), StringTable.CachedString586())),
            MakeCheck(StringTable.CachedString587(), true, PickMessage(StringTable.CachedString588(), StringTable.CachedString589())),
            MakeCheck(StringTable.CachedString590(), chainReady, chainReady ? PickMessage(StringTable.CachedString593(), StringTable.CachedString594()) : PickMessage(StringTable.CachedString591(), StringTable.CachedString592())),
            MakeInfoItem(StringTable.CachedString595(), PickMessage(StringTable.CachedString596(), StringTable.CachedString597()))
          } }, { StringTable.CachedString598(), PickMessage(StringTable.CachedString599(), StringTable.CachedString600()) }
        };
      }
      {
        var checks = new List<Dictionary<string,object>>();
        // Needs the protocol's boolean flag set and a status equal to one of two accepted values.
        // This result also gates transactionReady and hashMatches further down.
        var transactionAlgorithmMatches = GetBool(protocol, StringTable.CachedString538())
          && (GetString(protocol, StringTable.CachedString176()) == StringTable.CachedString537() || GetString(protocol, StringTable.CachedString176()) == StringTable.CachedString601());
        checks.Add(MakeCheck(StringTable.CachedString573(), transactionAlgorithmMatches, transactionAlgorithmMatches ? PickMessage(StringTable.CachedString604(), StringTable.CachedString605()) : PickMessage(StringTable.CachedString602(), StringTable.CachedString603())));
        var gpu = GetSelectedGpu();
        var computeStatus = ComputeStatus();
        var computeTarget = GetValue(computeStatus, StringTable.CachedString606()) as Dictionary<string, object>;
        // Without a selected device the target code is a fixed value; otherwise it is the state
        // that ComputeStatus puts in its target entry.
        var targetCode = gpu == null ? StringTable.CachedString607() : GetString(computeTarget, StringTable.CachedString176());
        var hasGpu = gpu != null && !gpu.IsUnavailable && !String.IsNullOrWhiteSpace(gpu.ComputeDeviceKey);
        checks.Add(MakeCheck(StringTable.CachedString576(), hasGpu, hasGpu ? PickMessage(StringTable.CachedString610(), StringTable.CachedString611()) : PickMessage(StringTable.CachedString608(), StringTable.CachedString609())));
        // A null community report becomes an empty dictionary, so the lookups below find missing
        // fields instead of a null container.
        var community = BuildCommunityReport() ?? new Dictionary<string,object>();
        var validCommunity = GetString(community, StringTable.CachedString221()) == StringTable.CachedString115() && GetBool(community, StringTable.CachedString452());
        var submitted = GetBool(community, StringTable.CachedString120());
        var confirmedCount = BigInteger.Zero;
        var requiredCount = BigInteger.Zero;
        // Both counts must parse and be equal, with the required count above zero: "3" and "3"
        // pass, "0" and "0" fail, and an unparseable value fails. BigInteger.TryParse with default
        // styles accepts a leading sign, which is why the count is also tested for being
        // non-negative.
        var countsMatch = BigInteger.TryParse(GetString(community, StringTable.CachedString333()), out confirmedCount) && BigInteger.TryParse(GetString(community, StringTable.CachedString334()), out requiredCount) && confirmedCount >= 0 && requiredCount > 0 && confirmedCount == requiredCount;
        // The conditional yields false if the community report is invalid, if either of two flags
        // is false, or if its status differs from the expected value. Only when all of these hold
        // does countsMatch decide the result.
        var verified = !validCommunity || !GetBool(community, StringTable.CachedString453()) || !GetBool(community, StringTable.CachedString458()) || GetString(community, StringTable.CachedString176()) != StringTable.CachedString177() ? false : countsMatch;
        var ready = verified && !submitted;
        // Messages are chosen in this order: invalid report, already submitted, ready, then the
        // remaining waiting case. A submitted report is never ready, even when verified.
        var phase = !validCommunity ? PickMessage(StringTable.CachedString618(), StringTable.CachedString619()) : submitted ? PickMessage(StringTable.CachedString616(), StringTable.CachedString617()) : ready ? PickMessage(StringTable.CachedString614(), StringTable.CachedString615()) : PickMessage(StringTable.CachedString612(), StringTable.CachedString613());
        checks.Add(MakeCheck(StringTable.CachedString581(), ready, phase));
        var address = GetString(community, StringTable.CachedString144());
        var parent = GetString(community, StringTable.CachedString122());
        var hash = GetString(community, StringTable.CachedString396());
        var signature = GetString(community, StringTable.CachedString142());
        // The address has its own pattern, while parent, hash and signature share one pattern; all
        // four values come from the community report.
        var wellFormed = Regex.IsMatch(address, StringTable.CachedString620()) && Regex.IsMatch(parent, StringTable.CachedString60()) && Regex.IsMatch(hash, StringTable.CachedString60()) && Regex.IsMatch(signature, StringTable.CachedString60());
        // Binding needs a verified, well-formed community report with two more flags set. It also
        // needs a saved record in the expected status whose address and parent match exactly and
        // whose hash matches ignoring case.
        var bound = verified && wellFormed && GetBool(community, StringTable.CachedString459()) && GetBool(community, StringTable.CachedString457()) && savedRecord != null && GetString(savedRecord, StringTable.CachedString114()) == StringTable.CachedString115()
          && string.Equals(GetString(savedRecord, StringTable.CachedString145()), address, StringComparison.Ordinal) && string.Equals(GetString(savedRecord, StringTable.CachedString121()), parent, StringComparison.Ordinal) && string.Equals(GetString(savedRecord, StringTable.CachedString167()), hash, StringComparison.OrdinalIgnoreCase);
        checks.Add(MakeCheck(StringTable.CachedString584(), bound, bound ? PickMessage(StringTable.CachedString623(), StringTable.CachedString624()) : PickMessage(StringTable.CachedString621(), StringTable.CachedString622())));
        // The compute status must be in the state that ComputeStatus sets only on completion. Its
        // chain and hash values must also match the saved record from FindSavedRecord, with the
        // hash compared ignoring case.
        var computed = GetBool(computeStatus, StringTable.CachedString566()) && savedRecord != null && string.Equals(GetString(computeStatus, StringTable.CachedString195()), GetString(savedRecord, StringTable.CachedString168()), StringComparison.Ordinal)
          && string.Equals(GetString(computeStatus, StringTable.CachedString396()), GetString(savedRecord, StringTable.CachedString167()), StringComparison.OrdinalIgnoreCase) && GetString(computeStatus, StringTable.CachedString176()) == StringTable.CachedString178();
        checks.Add(MakeCheck(StringTable.CachedString587(), computed, computed ? PickMessage(StringTable.CachedString627(), StringTable.CachedString628()) : PickMessage(StringTable.CachedString625(), StringTable.CachedString626())));
        var replayed = GetBool(computeStatus, StringTable.CachedString629());
        checks.Add(MakeOptionalCheck(StringTable.CachedString630(), replayed, replayed ? PickMessage(StringTable.CachedString633(), StringTable.CachedString634()) : PickMessage(StringTable.CachedString631(), StringTable.CachedString632())));
        var completedUnits = BigInteger.Zero;
        var totalUnits = BigInteger.Zero;
        // TryParse leaves zero on failure, so missing or malformed counts read as 0.
        BigInteger.TryParse(GetString(computeStatus, StringTable.CachedString635()), out completedUnits);
        BigInteger.TryParse(GetString(protocol, StringTable.CachedString636()), out totalUnits);
        // The policy's total stands in when the protocol gives no positive total. Example: a
        // protocol total of "abc" parses to 0, so the policy's TotalWorkUnits is used.
        if (totalUnits <= 0 && workloadPolicy != null) totalUnits = workloadPolicy.TotalWorkUnits;
        // Example: 500 completed of 500 with the flag set is complete; 499 of 500, or any count
        // when the total is 0, is not.
        var complete = GetBool(computeStatus, StringTable.CachedString637()) && totalUnits > 0 && completedUnits == totalUnits;
        checks.Add(MakeOptionalCheck(StringTable.CachedString638(), complete, complete ? PickMessage(StringTable.CachedString641(), StringTable.CachedString642()) : PickMessage(StringTable.CachedString639(), StringTable.CachedString640())));
        var observed = GetBool(computeStatus, StringTable.CachedString643());
        checks.Add(MakeOptionalCheck(StringTable.CachedString644(), observed, observed ? PickMessage(StringTable.CachedString647(), StringTable.CachedString648()) : PickMessage(StringTable.CachedString645(), StringTable.CachedString646())));
        var flags = BigInteger.Zero;
        BigInteger.TryParse(GetString(protocol, StringTable.CachedString649()), out flags);
        // Both the 2 bit and the 4 bit must be set. Flags of 6 or 7 pass, 4 or 2 fail, and an
        // unparseable value reads as 0 and fails.
        var transactionReady = transactionAlgorithmMatches && (flags & 6) == 6;
        // Runtime readiness also needs accountState. Acceptance is then read from accountState's
        // flag and can never be true without runtime readiness.
        var runtimeReady = ComputeRuntimeReady() && accountState != null;
        var accepted = runtimeReady && GetBool(accountState, StringTable.CachedString570());
        var mainnet = chainMonitor.IsMainnet;
        // With the runtime ready, the message reports acceptance or a pending message that depends
        // on the network. Without it, the message depends on whether transactionReady holds.
        checks.Add(MakeCheck(StringTable.CachedString590(), accepted, runtimeReady
          ? accepted ? PickMessage(StringTable.CachedString658(), StringTable.CachedString659()) : PickMessage(mainnet ? StringTable.CachedString655() : StringTable.CachedString654(), mainnet ? StringTable.CachedString657() : StringTable.CachedString656())
          : transactionReady ? PickMessage(StringTable.CachedString652(), StringTable.CachedString653()) : PickMessage(StringTable.CachedString650(), StringTable.CachedString651())));
        checks.Add(MakeCheck(StringTable.CachedString595(), runtimeReady, runtimeReady ? PickMessage(mainnet ? StringTable.CachedString663() : StringTable.CachedString662(), mainnet ? StringTable.CachedString665() : StringTable.CachedString664()) : PickMessage(StringTable.CachedString660(), StringTable.CachedString661())));
        // A fixed prefix is joined to the saved record's hash. With no saved record the expected
        // value is the default text, which the protocol's value would then have to equal.
        var expectedHash = savedRecord == null ? StringTable.DefaultText() : StringTable.CachedString70() + GetString(savedRecord, StringTable.CachedString167());
        var chainId = GetString(protocol, StringTable.CachedString195());
        var hashMatches = transactionAlgorithmMatches && string.Equals(expectedHash, GetString(protocol, StringTable.CachedString539()), StringComparison.OrdinalIgnoreCase);
        // Finalized needs the hash match plus a chain id that is non-empty and differs from one
        // fixed constant.
        var finalized = hashMatches && !string.IsNullOrEmpty(chainId) && chainId != StringTable.CachedString224();
        var status = BuildStatus();
        // The build status can override this result. When its value under that key equals the
        // saved record's corresponding field and it carries a chain id, the report is finalized
        // with that chain id, even if the protocol hash did not match.
        if (savedRecord != null && GetString(status, StringTable.CachedString560()) == GetString(savedRecord, StringTable.CachedString168()) && !string.IsNullOrEmpty(GetString(status, StringTable.CachedString195()))) {
          finalized = true;
          chainId = GetString(status, StringTable.CachedString195());
        }
        // The blocking flag is the inverse of runtime readiness, and the chain id is exposed only
        // once finalized. Unit counts are returned as invariant-culture decimal strings, so large
        // values keep full precision.
        return new Dictionary<string, object> {
          { StringTable.CachedString221(), StringTable.CachedString115() }, { StringTable.CachedString553(), protocol }, { StringTable.CachedString554(), statusMessage }, { StringTable.CachedString555(), !runtimeReady }, { StringTable.CachedString556(), false },
          { StringTable.CachedString557(), finalized ? StringTable.CachedString558() : savedRecord == null ? StringTable.CachedString666() : StringTable.CachedString368() }, { StringTable.CachedString559(), finalized ? chainId : null },
          { StringTable.CachedString560(), savedRecord == null ? null : GetString(savedRecord, StringTable.CachedString168()) }, { StringTable.CachedString667(), targetCode },
          { StringTable.CachedString637(), complete }, { StringTable.CachedString668(), observed }, { StringTable.CachedString669(), false }, { StringTable.CachedString670(), transactionReady },
          { StringTable.CachedString561(), verified }, { StringTable.CachedString562(), ready }, { StringTable.CachedString563(), bound }, { StringTable.CachedString671(), submitted }, { StringTable.CachedString564(), false },
          { StringTable.CachedString566(), computed }, { StringTable.CachedString672(), GetBool(computeStatus, StringTable.CachedString672()) }, { StringTable.CachedString567(), GetString(computeStatus, StringTable.CachedString176()) },
          { StringTable.CachedString569(), runtimeReady }, { StringTable.CachedString570(), accepted }, { StringTable.CachedString571(), mainnet ? StringTable.CachedString483() : StringTable.CachedString478() },
          { StringTable.CachedString635(), completedUnits.ToString(CultureInfo.InvariantCulture) }, { StringTable.CachedString636(), totalUnits.ToString(CultureInfo.InvariantCulture) },
          { StringTable.CachedString565(), GetBool(status, StringTable.CachedString673()) }, { StringTable.CachedString572(), checks.ToArray() },
          { StringTable.CachedString598(), runtimeReady ? PickMessage(mainnet ? StringTable.CachedString677() : StringTable.CachedString676(), mainnet ? StringTable.CachedString679() : StringTable.CachedString678()) : PickMessage(StringTable.CachedString674(), StringTable.CachedString675()) }
        };
      }
    }
    /// <summary>
    /// MakeCheck marks the item as required. MakeOptionalCheck is the same but not required.
    /// MakeInfoItem is a non-required item that is never ok and carries its own status value.
    /// </summary>
    Dictionary<string, object> MakeCheck(string id, bool ok, string detail) { return new Dictionary<string, object> { { StringTable.CachedString256(), id }, { StringTable.CachedString680(), ok }, { StringTable.CachedString681(), true }, { StringTable.CachedString176(), ok ? StringTable.CachedString683() : StringTable.CachedString682() }, { StringTable.CachedString684(), detail } }; }
    /// <summary>
    /// The item starts as a required check, so its status still follows ok; only the required flag
    /// is cleared.
    /// </summary>
    Dictionary<string, object> MakeOptionalCheck(string id, bool ok, string detail) { var item = MakeCheck(id, ok, detail); item[StringTable.CachedString681()] = false; return item; }
    /// <summary>
    /// Passing false makes ok false, and the status is then replaced with a fixed info value
    /// instead of the failed one.
    /// </summary>
    Dictionary<string, object> MakeInfoItem(string id, string detail) { var item = MakeOptionalCheck(id, false, detail); item[StringTable.CachedString176()] = StringTable.CachedString685(); return item; }
    string GetDefaultLabel() { return PickMessage(StringTable.CachedString686(), StringTable.CachedString687()); }
    /// <summary>
    /// The result is floor(base * 20999999 * amount / (20999900 + 99 * amount)), where base is the
    /// fixed decimal constant. Amount 0 gives 0, amount 1 gives exactly base, and amount 21000000
    /// gives exactly base * 210000. Amounts above 21000000 or not in canonical decimal form give
    /// null.
    /// </summary>
    static string ComputeEmissionAmount(string value) { BigInteger amount; if (!TryParseDecimal(value, out amount) || amount > 21000000) return null; return (BigInteger.Parse(StringTable.CachedString519(), CultureInfo.InvariantCulture) * 20999999 * amount / (20999900 + 99 * amount)).ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// The reward at a height is the emission at that height minus the emission at the height
    /// before, for heights 1 to 21000000. Height 1 gives emission(1) - emission(0) = base. The
    /// range check keeps both inner calls from returning null.
    /// </summary>
    static string ComputeBlockReward(string value) { BigInteger height; if (!TryParseDecimal(value, out height) || height <= 0 || height > 21000000) return null; return (BigInteger.Parse(ComputeEmissionAmount(height.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture) - BigInteger.Parse(ComputeEmissionAmount((height - 1).ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Dictionaries are written with keys in ordinal order and values handled recursively, so key
    /// order in the source never changes the output; keys sort as "B", "a", "b". Other values,
    /// including lists and any dictionaries inside lists, go to the standard serializer unsorted.
    /// The output is hashed in ValidateHeader and compared in ValidateActivationState.
    /// </summary>
    static string SerializeCanonical(object value) {
      var values = value as Dictionary<string,object>;
      if (values == null) return CreateJsonSerializer().Serialize(value);
      var names = new List<string>(values.Keys); names.Sort(StringComparer.Ordinal);
      var parts = new List<string>();
      foreach (var name in names) parts.Add(CreateJsonSerializer().Serialize(name) + StringTable.KeyValueSeparator() + SerializeCanonical(values[name]));
      return StringTable.CachedString688() + string.Join(StringTable.CachedString689(), parts) + StringTable.CachedString690();
    }
    /// <summary>
    /// When baselineMeta has no digest, the parameters must carry neither a header nor a digest.
    /// Otherwise the header's canonical JSON, UTF-8 encoded and passed to ComputeSha256Hex, must
    /// equal the baseline digest, and the parameters must state that same digest. After that,
    /// individual header, range and genesis fields are compared with fixed values.
    /// </summary>
    void ValidateHeader(Dictionary<string,object> parameters) {
      var expected = GetString(baselineMeta, StringTable.CachedString152());
      if (string.IsNullOrEmpty(expected)) {
        RequireCondition(GetValue(parameters, StringTable.CachedString691()) == null && string.IsNullOrEmpty(GetString(parameters, StringTable.CachedString152())), StringTable.CachedString692());
        return;
      }
      var canonical = AsDictionary(GetValue(parameters, StringTable.CachedString691()));
      // The == comparison is exact, so the stated digest must use the same letter case that
      // ComputeSha256Hex produces.
      RequireCondition(GetString(parameters, StringTable.CachedString152()) == expected && ComputeSha256Hex(Encoding.UTF8.GetBytes(SerializeCanonical(canonical))) == expected, StringTable.CachedString693());
      RequireCondition(GetString(canonical, StringTable.CachedString218()) == StringTable.CachedString694() && GetString(canonical, StringTable.CachedString695()) == StringTable.CachedString696() && GetString(canonical, StringTable.CachedString697()) == StringTable.CachedString698() && GetInt(canonical, StringTable.CachedString699(), 0) == 18 && GetString(canonical, StringTable.CachedString700()) == StringTable.CachedString701() && GetString(canonical, StringTable.CachedString702()) == StringTable.CachedString703() && GetString(canonical, StringTable.CachedString704()) == StringTable.CachedString519(), StringTable.CachedString705());
      var ranges = AsDictionary(GetValue(canonical, StringTable.CachedString706())); var genesis = AsDictionary(GetValue(canonical, StringTable.CachedString707()));
      RequireCondition(GetString(ranges, StringTable.CachedString695()) == StringTable.CachedString708() && GetString(ranges, StringTable.CachedString709()) == StringTable.CachedString701() && GetString(genesis, StringTable.CachedString218()) == StringTable.CachedString710() && GetString(genesis, StringTable.CachedString711()) == StringTable.CachedString712(), StringTable.CachedString705());
    }
    /// <summary>
    /// Uses the key from the state's activation section when that section exists; otherwise it
    /// falls back to the baselineMeta value.
    /// </summary>
    string ResolveKey(Dictionary<string,object> state) {
      var activation = GetValue(state, StringTable.CachedString421()) as Dictionary<string,object>;
      if (activation != null) return GetString(activation, StringTable.CachedString73());
      return GetString(baselineMeta, StringTable.CachedString73());
    }
    /// <summary>
    /// The activation, runtime and coverage sections must appear together or not at all. When
    /// present, every field is recomputed from baselineMeta, the slot and the state's balance and
    /// must match exactly. Against lastSnapshot for the same identity, activation and runtime must
    /// stay unchanged and a counter may not go down.
    /// </summary>
    void ValidateActivationState(Dictionary<string,object> state) {
      var activation = GetValue(state, StringTable.CachedString421()) as Dictionary<string,object>;
      var runtime = GetValue(state, StringTable.CachedString422()) as Dictionary<string,object>;
      var coverage = GetValue(state, StringTable.CachedString153()) as Dictionary<string,object>;
      if (activation == null) {
        RequireCondition(runtime == null && coverage == null, StringTable.CachedString713());
        // With no activation, the state is rejected if an earlier snapshot for the same identity
        // had activation, so activation cannot be dropped once recorded. A different identity, or
        // no previous snapshot, passes.
        RequireCondition(!hasPrevious || GetString(lastSnapshot, StringTable.CachedString144()) != GetString(state, StringTable.CachedString144()) || GetValue(lastSnapshot, StringTable.CachedString421()) == null, StringTable.CachedString714());
        return;
      }
      RequireCondition(runtime != null && coverage != null, StringTable.CachedString713());
      var digest = GetString(baselineMeta, StringTable.CachedString152()); var slot = GetString(activation, StringTable.CachedString517());
      BigInteger slotValue;
      // The slot must be canonical decimal text from 1 to 21000000, and the baseline digest must
      // exist.
      RequireCondition(!string.IsNullOrEmpty(digest) && TryParseDecimal(slot, out slotValue) && slotValue >= 1 && slotValue <= 21000000, StringTable.CachedString715());
      slotValue = BigInteger.Parse(slot, CultureInfo.InvariantCulture);
      var blockReward = ComputeBlockReward(slot);
      // Slot 1 gives initialSlot "0" and cumulativeSlot "21000000"; slot 5 gives "4" and
      // "21000004".
      var initialSlot = (slotValue - 1).ToString(CultureInfo.InvariantCulture);
      var cumulativeSlot = (21000000 + slotValue - 1).ToString(CultureInfo.InvariantCulture);
      var baseTarget = BigInteger.Parse(StringTable.CachedString224() + GetString(baselineMeta, StringTable.CachedString73()), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
      // Slot 1 gives (baseTarget + 1) * 21000000 / 21000000 - 1 = baseTarget. Larger slots give
      // smaller values because the divisor grows with the slot.
      var maximumWorkValue = (baseTarget + 1) * 21000000 / (21000000 + slotValue - 1) - 1;
      // The value is formatted with a fixed format string and left-padded with '0' to 64
      // characters. If formatting yields more than 64 characters starting with '0', one leading
      // '0' is removed.
      var maximumWork = maximumWorkValue.ToString(StringTable.CachedString716(), CultureInfo.InvariantCulture).PadLeft(64,'0');
      if (maximumWork.Length > 64 && maximumWork[0] == '0') maximumWork = maximumWork.Substring(1);
      var initialBalance = GetInt(state, StringTable.CachedString135(), 0);
      GetInt(state, StringTable.CachedString136(), -1);
      RequireCondition(GetString(activation, StringTable.CachedString218()) == StringTable.CachedString717() && GetString(activation, StringTable.CachedString122()) == GetString(baselineMeta, StringTable.CachedString122()) && GetString(activation, StringTable.CachedString152()) == digest && GetString(activation, StringTable.CachedString702()) == StringTable.CachedString703() && GetString(activation, StringTable.CachedString155()) == blockReward && GetString(activation, StringTable.CachedString718()) == initialSlot && GetInt(activation, StringTable.CachedString135(), 0) == initialBalance && GetString(activation, StringTable.CachedString73()) == maximumWork, StringTable.CachedString713());
      // averageReward = floor(2^256 * initialBalance / (maximumWorkValue + 1)). Example: with
      // maximumWorkValue + 1 equal to 2^255 and initialBalance 3, it is 6.
      var averageReward = ((BigInteger.One << 256) * initialBalance / (maximumWorkValue + 1)).ToString(CultureInfo.InvariantCulture);
      RequireCondition(GetString(runtime, StringTable.CachedString218()) == StringTable.CachedString719() && GetString(runtime, StringTable.CachedString720()) == GetString(baselineMeta, StringTable.CachedString122()) && GetString(runtime, StringTable.CachedString721()) == GetString(baselineMeta, StringTable.CachedString73()) && GetString(runtime, StringTable.CachedString722()) == cumulativeSlot && GetString(runtime, StringTable.CachedString723()) == StringTable.CachedString701() && GetString(runtime, StringTable.CachedString718()) == initialSlot && GetString(runtime, StringTable.CachedString517()) == slot && GetInt(runtime, StringTable.CachedString135(), 0) == initialBalance && GetString(runtime, StringTable.CachedString73()) == maximumWork && GetString(runtime, StringTable.CachedString724()) == averageReward && GetString(runtime, StringTable.CachedString725()) == StringTable.CachedString726(), StringTable.CachedString727());
      var contributionUnits = GetContributionUnits(state);
      // The state's contribution units are taken as a share of ten times the initial balance,
      // applied to the block reward. Example: 25 units with balance 10 gives reward * 25 / 100,
      // floored. Units above the total make ComputeShare return null.
      var share = ComputeShare(contributionUnits.ToString(CultureInfo.InvariantCulture), (initialBalance * 10).ToString(CultureInfo.InvariantCulture), blockReward);
      var coverageRuntime = AsDictionary(GetValue(coverage, StringTable.CachedString728()));
      RequireCondition(GetString(coverage, StringTable.CachedString697()) == StringTable.CachedString698() && GetInt(coverage, StringTable.CachedString699(), 0) == 18 && GetString(coverage, StringTable.CachedString729()) == StringTable.CachedString703() && GetString(coverage, StringTable.CachedString155()) == blockReward && GetString(coverage, StringTable.CachedString154()) == share && GetString(coverage, StringTable.CachedString730()) == share && GetString(coverage, StringTable.CachedString731()) == StringTable.CachedString224() && GetString(coverage, StringTable.CachedString176()) == StringTable.CachedString732() && GetString(coverage, StringTable.CachedString733()) == StringTable.CachedString734() && GetString(coverage, StringTable.CachedString735()) == StringTable.CachedString736() && GetValue(coverage, StringTable.CachedString737()) == null && GetBool(coverage, StringTable.CachedString738()) && GetString(coverage, StringTable.CachedString517()) == slot && GetString(coverage, StringTable.CachedString718()) == initialSlot && GetString(coverage, StringTable.CachedString152()) == digest && GetString(coverage, StringTable.CachedString739()) == StringTable.CachedString696() && GetString(coverageRuntime, StringTable.CachedString740()) == cumulativeSlot && GetString(coverageRuntime, StringTable.CachedString741()) == StringTable.CachedString701(), StringTable.CachedString742());
      if (hasPrevious && GetString(lastSnapshot, StringTable.CachedString144()) == GetString(state, StringTable.CachedString144())) {
        // Activation and runtime are compared in canonical form, so a change in key order alone
        // does not count as a change. The counter must not decrease, and a missing counter reads
        // as -1.
        RequireCondition(SerializeCanonical(GetValue(lastSnapshot, StringTable.CachedString421())) == SerializeCanonical(activation) && SerializeCanonical(GetValue(lastSnapshot, StringTable.CachedString422())) == SerializeCanonical(runtime), StringTable.CachedString714());
        RequireCondition(GetInt(state, StringTable.CachedString136(), -1) >= GetInt(lastSnapshot, StringTable.CachedString136(), -1), StringTable.CachedString743());
      }
    }
    /// <summary>
    /// Computes amount * part / total, floored; part 3, total 10 and amount 100 give 30. Returns
    /// null when any input is not canonical decimal, when total is zero, when part exceeds total,
    /// or when amount exceeds the fixed maximum constant.
    /// </summary>
    static string ComputeShare(string part, string total, string amount) {
      BigInteger partValue, totalValue, amountValue;
      if (!TryParseDecimal(part, out partValue) || !TryParseDecimal(total, out totalValue) || !TryParseDecimal(amount, out amountValue) || totalValue <= 0 || partValue > totalValue || amountValue > BigInteger.Parse(StringTable.CachedString703(), CultureInfo.InvariantCulture)) return null;
      return (amountValue * partValue / totalValue).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Accepts only ASCII digits, at most 78 characters, with no leading zero: "0" and "120" pass,
    /// while "007", "-1", "1e3" and "" fail. NumberStyles.None likewise allows no sign, spaces or
    /// separators.
    /// </summary>
    static bool TryParseDecimal(string text, out BigInteger value) {
      value = BigInteger.Zero;
      if (string.IsNullOrEmpty(text) || text.Length > 78 || text.Length > 1 && text[0] == '0') return false;
      foreach (var c in text) if (c < '0' || c > '9') return false;
      return BigInteger.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
    /// <summary>
    /// Every entry has the same keys; only the progress value and the phase vary. Progress is the
    /// fixed base amount scaled by completed over total, so 1 of 4 gives a quarter of base,
    /// floored, and null inputs give null.
    /// </summary>
    static Dictionary<string,object> BuildProgressEntry(string completed, string total, string phase) {
      return new Dictionary<string,object>{{StringTable.CachedString697(),StringTable.CachedString698()},{StringTable.CachedString699(),18},{StringTable.CachedString729(),StringTable.CachedString703()},{StringTable.CachedString155(),StringTable.CachedString519()},{StringTable.CachedString730(),ComputeShare(completed,total,StringTable.CachedString519())},{StringTable.CachedString154(),null},{StringTable.CachedString731(),null},{StringTable.CachedString176(),StringTable.CachedString744()},{StringTable.CachedString733(),phase},{StringTable.CachedString728(),null},{StringTable.CachedString735(),StringTable.CachedString736()},{StringTable.CachedString737(),null},{StringTable.CachedString739(),StringTable.CachedString745()},{StringTable.CachedString738(),false},{StringTable.CachedString517(),null}}; }
    Dictionary<string,object> BuildWorkloadProgress() {
      // Without workloadProgress both counts are null, so ComputeShare returns null and the
      // progress field is null.
      if (workloadProgress == null) return BuildProgressEntry(null, null, StringTable.CachedString746());
      return BuildProgressEntry(workloadProgress.CompletedWorkUnits.ToString(CultureInfo.InvariantCulture), workloadProgress.TotalWorkUnits.ToString(CultureInfo.InvariantCulture), StringTable.CachedString746());
    }
    Dictionary<string,object> GetStoredRecord() {
      // The previous snapshot's coverage section is round-tripped through a new serializer, which
      // builds new dictionaries. ApplyWalletRecord therefore receives a copy rather than
      // lastSnapshot's own object.
      if (hasPrevious && GetValue(lastSnapshot, StringTable.CachedString153()) is Dictionary<string,object>)
        return ApplyWalletRecord(CreateJsonSerializer().Deserialize<Dictionary<string,object>>(CreateJsonSerializer().Serialize(GetValue(lastSnapshot, StringTable.CachedString153()))));
      // With no previous coverage section, a placeholder record is built from the progress
      // template with a fixed phase. Its status, amount and one more field are then overwritten.
      var record = BuildProgressEntry(null, null, StringTable.CachedString734());
      record[StringTable.CachedString176()] = StringTable.CachedString182();
      record[StringTable.CachedString155()] = null;
      record[StringTable.CachedString739()] = StringTable.CachedString747();
      return record;
    }
    /// <summary>
    /// Local compute state for the readiness report: the long-compute progress of the selected
    /// device, bound to its saved result record.
    /// </summary>
    Dictionary<string, object> ComputeStatus() {
      // workloadProgress is read once into a local, so every field below uses the same object.
      var progress = workloadProgress;
      var record = FindSavedRecord();
      // Complete only when the progress state equals one fixed value. In that case the status
      // field takes the completion value that BuildStatusReport's computed check looks for.
      var complete = progress != null && progress.State == StringTable.CachedString393();
      // State is chosen in this order: a fixed value when calibrationTask is non-null, then the
      // workload's own state, then a fixed value when only a saved record exists, and otherwise
      // another fixed value.
      var state = calibrationTask != null ? StringTable.Oc() : progress != null ? progress.State : record != null ? StringTable.OR() : StringTable.Oq();
      return new Dictionary<string, object> {
        { StringTable.CachedString606(), new Dictionary<string, object> { { StringTable.CachedString176(), state } } },
        { StringTable.CachedString566(), complete && record != null }, { StringTable.CachedString195(), record == null ? null : GetString(record, StringTable.bG()) },
        { StringTable.CachedString396(), record == null ? null : GetString(record, StringTable.bf()) }, { StringTable.CachedString176(), complete ? StringTable.CachedString178() : state },
        { StringTable.CachedString629(), progress != null && !string.IsNullOrEmpty(progress.RecoveryNote) }, { StringTable.CachedString635(), (progress == null ? 0L : progress.CompletedWorkUnits).ToString(CultureInfo.InvariantCulture) },
        { StringTable.CachedString637(), complete }, { StringTable.CachedString643(), workloadEnergyLedger.SampleCount > 0 }, { StringTable.CachedString672(), isApplyingResult }
      };
    }
    /// <summary>
    /// Local compute can run: the feature is on, a valid policy is loaded and the selected device
    /// is a usable compute device.
    /// </summary>
    bool ComputeRuntimeReady() {
      var gpu = GetSelectedGpu();
      return chainMonitor.LocalGpuComputeEnabled && workloadPolicy != null && gpu != null && !gpu.IsUnavailable && !String.IsNullOrWhiteSpace(gpu.ComputeDeviceKey);
    }
    /// <summary>
    /// The protocol reports the chain as final for this client.
    /// </summary>
    bool ChainIsTerminal() { return GetBool(protocolMonitor.Snapshot(), StringTable.CachedString570()); }
    /// <summary>
    /// Work a state counts for its share: its private iteration figure.
    /// </summary>
    static int GetContributionUnits(Dictionary<string,object> state) { return GetPrivateIterations(state); }
  }
}
