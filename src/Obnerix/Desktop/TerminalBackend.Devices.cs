/*
 * Builds the list of selectable GPUs and restores which one is selected. RefreshDevices merges
 * three sources in order: devices reported by the compute engine, telemetry rows from an external
 * query tool cached for one second by GetSamples, and a WMI query used only when the first two
 * yield nothing. Engine devices are matched to telemetry rows by UUID, then by PCI bus id. The
 * selection is then restored from the previous device, a saved id or the newest cached result
 * record. The cache-document helpers read the JSON result store, and RecordMatchesDevice ties a
 * stored record back to a listed device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Obnerix.Desktop
{
    public sealed partial class TerminalBackend : IDisposable
    {
        /// <summary>
        /// Guards cachedSamples and lastRefreshTicks together; all three are static, so every
        /// TerminalBackend instance shares one telemetry cache.
        /// </summary>
        private static readonly object refreshLock = new object();
        private static List<GpuSample> cachedSamples = new List<GpuSample>();
        /// <summary>
        /// Stopwatch timestamp of the last telemetry query; 0 means no query has run yet and forces
        /// the first one.
        /// </summary>
        private static long lastRefreshTicks;

        /// <summary>
        /// Rebuilds devices from scratch and then recomputes selectedIndex, ending with
        /// HandleDeviceChange; when IsBusy() is true it does nothing, so the list and selection
        /// stay as they were.
        /// </summary>
        private void RefreshDevices()
        {
            if (IsBusy()) return;
            // The previous selection's id and compute key are captured before devices is cleared,
            // so the same card can be found again in the new list.
            var previous = GetSelectedGpu();
            string oldKey = previous == null ? Resources.StringTable.m() : previous.ComputeDeviceKey;
            string oldId = previous == null ? Resources.StringTable.m() : previous.DeviceId;
            // Taken once so that every engine device and the unmatched-row pass below see the same
            // set of rows.
            var samples = GetSamples();
            var found = new List<GpuInfo>();
            // Reset so a message only reflects failures from this refresh; the engine and WMI
            // catch blocks below fill it.
            fallbackMessage = Resources.StringTable.m();
            try
            {
                // An exception here stops the loop but keeps the devices already added to found;
                // the catch only records a message.
                foreach (var device in Obnerix.ComputeV1.Engine.GetDevices())
                {
                    // Only engine devices whose DeviceType equals StringTable.P() are listed.
                    if (device.DeviceType == Resources.StringTable.P())
                    {
                        // DeviceId prefers the UUID, then the PCI bus id, each with its own
                        // prefix, then the raw DeviceKey, and IdSource records which one was used.
                        // Memory is bytes divided by 1048576, so 8589934592 bytes gives 8192, and
                        // a reported 0 becomes null.
                        var gpu = new GpuInfo
                        {
                            Name = device.Name,
                            DeviceId = !string.IsNullOrWhiteSpace(device.DeviceUuid) ? Resources.StringTable.IX() + device.DeviceUuid : !string.IsNullOrWhiteSpace(device.PciBusId) ? Resources.StringTable.Iw() + device.PciBusId : device.DeviceKey,
                            MemoryMB = device.GlobalMemoryBytes == 0 ? (double?)null : Math.Round(device.GlobalMemoryBytes / 1048576.0),
                            DriverVersion = device.Driver,
                            ComputeDeviceKey = device.DeviceKey,
                            PciBusId = device.PciBusId,
                            OpenClUuid = device.DeviceUuid,
                            IdSource = !string.IsNullOrWhiteSpace(device.DeviceUuid) ? Resources.StringTable.Iy() : !string.IsNullOrWhiteSpace(device.PciBusId) ? Resources.StringTable.IY() : Resources.StringTable.Ix(),
                            Attestation = Resources.StringTable.CachedString736()
                        };
                        // A matched telemetry row takes over the id, because later steps compare
                        // DeviceId with row UUIDs when deciding which rows are still unlisted.
                        var sample = FindMatchingSample(gpu, samples);
                        if (sample != null)
                        {
                            gpu.DeviceId = sample.Uuid;
                            gpu.IdSource = Resources.StringTable.HY();
                            ApplyTelemetry(gpu, sample);
                        }
                        else if (string.IsNullOrWhiteSpace(device.DeviceUuid))
                        {
                            // Without a row or an engine UUID, the prefix-based id is kept as
                            // LegacyDeviceId, so RecordMatchesDevice can still match records saved
                            // under it, and a software id derived from the host namespace replaces
                            // it.
                            gpu.LegacyDeviceId = gpu.DeviceId;
                            gpu.DeviceId = DeviceIdentity.SoftwareId(DeviceIdentity.GetHostNamespace(), gpu.LegacyDeviceId);
                            gpu.IdSource = Resources.StringTable.IZ();
                        }
                        found.Add(gpu);
                    }
                }
            }
            catch (Exception ex)
            {
                // PickMessage chooses between two texts, and the exception text is appended to the
                // chosen one.
                fallbackMessage = PickMessage(Resources.StringTable.Iz(), Resources.StringTable.iA()) + ex.Message;
            }
            // Telemetry rows that no engine device claimed by UUID are added as telemetry-only
            // entries with no compute key.
            foreach (var item in samples)
            {
                if (!found.Any(d => string.Equals(d.DeviceId, item.Uuid, StringComparison.OrdinalIgnoreCase)))
                {
                    var gpu = new GpuInfo { Name = item.Name, DeviceId = item.Uuid, ComputeDeviceKey = Resources.StringTable.m(), PciBusId = item.Pci, IdSource = Resources.StringTable.HY(), Attestation = Resources.StringTable.CachedString736() };
                    ApplyTelemetry(gpu, item);
                    found.Add(gpu);
                }
            }
            // WMI is queried only when neither the engine nor telemetry produced any device.
            if (found.Count == 0)
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher(Resources.StringTable.ia()))
                    using (var results = searcher.Get())
                    {
                        foreach (ManagementObject entry in results)
                        {
                            // Each ManagementObject is disposed as soon as its fields have been
                            // read.
                            using (entry)
                            {
                                var name = Convert.ToString(entry[Resources.StringTable.iB()]);
                                var pnp = Convert.ToString(entry[Resources.StringTable.ib()]);
                                // Entries without a name or PNP id are skipped, since the PNP id
                                // becomes DeviceId.
                                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(pnp))
                                {
                                    continue;
                                }
                                double bytes;
                                // The memory value is parsed with the invariant culture and
                                // converted to MB as above; text that does not parse leaves
                                // MemoryMB null.
                                double? memory = double.TryParse(Convert.ToString(entry[Resources.StringTable.iC()]), NumberStyles.Any, CultureInfo.InvariantCulture, out bytes) ? (double?)Math.Round(bytes / 1048576.0) : null;
                                found.Add(new GpuInfo { Name = name, DeviceId = pnp, MemoryMB = memory, DriverVersion = Convert.ToString(entry[Resources.StringTable.ic()]), ComputeDeviceKey = Resources.StringTable.m(), PciBusId = Resources.StringTable.m(), IdSource = Resources.StringTable.iD(), Attestation = Resources.StringTable.CachedString736() });
                            }
                        }
                    }
                }
                catch (Exception wmiError)
                {
                    // An earlier engine failure message takes priority over the WMI error.
                    if (string.IsNullOrEmpty(fallbackMessage))
                    {
                        fallbackMessage = wmiError.Message;
                    }
                }
            }
            devices.Clear();
            devices.AddRange(found);
            // Index always equals the device's position in devices after each refresh.
            for (int i = 0; i < devices.Count; i++)
            {
                devices[i].Index = i;
            }

            // Selection fallbacks in order: previous DeviceId, previous compute key, then, only if
            // any devices exist, the saved calibration id, the newest qualifying cache record and
            // the first device. With an empty list, selectedIndex stays -1.
            selectedIndex = -1;
            if (!string.IsNullOrEmpty(oldId))
            {
                selectedIndex = devices.FindIndex(d => string.Equals(d.DeviceId, oldId, StringComparison.OrdinalIgnoreCase));
            }
            if (selectedIndex < 0 && !string.IsNullOrEmpty(oldKey))
            {
                selectedIndex = devices.FindIndex(d => string.Equals(d.ComputeDeviceKey, oldKey, StringComparison.OrdinalIgnoreCase));
            }
            if (selectedIndex < 0 && devices.Count > 0)
            {
                // The saved id is only consulted when the previous device is gone, for example on
                // the first refresh.
                var savedId = GetString(calibrationStore, Resources.StringTable.id());
                if (!string.IsNullOrEmpty(savedId)) selectedIndex = devices.FindIndex(d => string.Equals(d.DeviceId, savedId, StringComparison.OrdinalIgnoreCase));
                if (selectedIndex < 0)
                {
                    // Records are walked newest first, so the most recent result whose device is
                    // still present wins.
                    foreach (var record in GetCacheEntries(statusSnapshot).AsEnumerable().Reverse())
                    {
                        // Same kind and removed-flag test as IsDeviceRecord, but without that
                        // method's bG requirement.
                        if (GetString(record, Resources.StringTable.Bd()) != Resources.StringTable.BE() || GetBool(record, Resources.StringTable.Be())) continue;
                        // RecordMatchesDevice counts PCI ids over devices, which has already been
                        // replaced with the new list at this point.
                        selectedIndex = devices.FindIndex(d => RecordMatchesDevice(record, d));
                        if (selectedIndex >= 0) break;
                    }
                }
                if (selectedIndex < 0)
                {
                    // Indices were just set from positions, so this picks the first listed device
                    // whenever the list is non-empty.
                    selectedIndex = devices.FindIndex(d => d.Index == 0);
                }
                if (selectedIndex < 0)
                {
                    selectedIndex = devices.FindIndex(d => string.Equals(d.ComputeDeviceKey, Resources.StringTable.DZ(), StringComparison.OrdinalIgnoreCase));
                }
                if (selectedIndex < 0)
                {
                    selectedIndex = 0;
                }
            }
            // Runs on every completed refresh, even when the selection did not change.
            HandleDeviceChange();
        }

        /// <summary>
        /// Copies each of the 18 settable properties one by one; a property added to GpuInfo must
        /// also be added here, or clones will silently lose it.
        /// </summary>
        private static GpuInfo CloneGpu(GpuInfo source)
        {
            return new GpuInfo { Index = source.Index, Name = source.Name, DeviceId = source.DeviceId, LegacyDeviceId = source.LegacyDeviceId, MemoryMB = source.MemoryMB, TemperatureC = source.TemperatureC, UtilizationPct = source.UtilizationPct, PowerW = source.PowerW, DriverVersion = source.DriverVersion, ComputeDeviceKey = source.ComputeDeviceKey, PciBusId = source.PciBusId, OpenClUuid = source.OpenClUuid, IdSource = source.IdSource, Attestation = source.Attestation, TelemetryStatus = source.TelemetryStatus, TelemetrySource = source.TelemetrySource, TelemetrySampledUtc = source.TelemetrySampledUtc, TelemetrySampleTick = source.TelemetrySampleTick };
        }

        /// <summary>
        /// MemoryMB keeps its engine value when the row has none, while temperature, load and power
        /// are overwritten even with null. The status is Hz() when all three are present, hA() when
        /// only some are, and bN() when none are. The driver is replaced only by a non-empty value.
        /// </summary>
        private static void ApplyTelemetry(GpuInfo gpu, GpuSample sample)
        {
            gpu.MemoryMB = sample.Memory ?? gpu.MemoryMB;
            gpu.TemperatureC = sample.Temperature;
            gpu.UtilizationPct = sample.Load;
            gpu.PowerW = sample.Power;
            gpu.TelemetrySource = Resources.StringTable.Hy();
            gpu.TelemetrySampledUtc = sample.SampledUtc;
            gpu.TelemetrySampleTick = sample.SampleTick;
            gpu.TelemetryStatus = sample.Temperature != null && sample.Load != null && sample.Power != null ? Resources.StringTable.Hz() : sample.Temperature != null || sample.Load != null || sample.Power != null ? Resources.StringTable.hA() : Resources.StringTable.bN();
            if (!string.IsNullOrEmpty(sample.Driver))
            {
                gpu.DriverVersion = sample.Driver;
            }
        }

        /// <summary>
        /// A match must be unique: two rows sharing the device's UUID, or two sharing its
        /// normalized PCI id, give null rather than a guess. PCI is tried only when UUID matching
        /// did not give exactly one row.
        /// </summary>
        private static GpuSample FindMatchingSample(GpuInfo gpu, List<GpuSample> samples)
        {
            if (gpu == null) return null;
            var uuidMatches = samples.Where(s => !string.IsNullOrWhiteSpace(s.Uuid) && !string.IsNullOrWhiteSpace(gpu.OpenClUuid) && string.Equals(s.Uuid, gpu.OpenClUuid, StringComparison.OrdinalIgnoreCase)).ToList();
            if (uuidMatches.Count == 1) return uuidMatches[0];
            if (!string.IsNullOrWhiteSpace(gpu.PciBusId))
            {
                var pciMatches = samples.Where(s => !string.IsNullOrWhiteSpace(s.Pci) && string.Equals(NormalizeKey(s.Pci), NormalizeKey(gpu.PciBusId), StringComparison.OrdinalIgnoreCase)).ToList();
                if (pciMatches.Count == 1) return pciMatches[0];
            }
            return null;
        }

        private static string NormalizeKey(string value)
        {
            // Null is replaced by StringTable.m() first, so Trim never runs on null; the
            // comparison then ignores surrounding spaces and case.
            return (value ?? Resources.StringTable.m()).Trim().ToLowerInvariant();
        }

        private static bool EqualsIgnoreCase(string left, string right)
        {
            // A null or empty left side never matches, even when right is also empty, so two
            // missing ids are never treated as equal.
            return !string.IsNullOrEmpty(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Queries at most once per second across all callers; calls within that window get the
        /// cached rows. The returned list is a new list, so callers can change it without touching
        /// the cache, although the GpuSample objects are shared.
        /// </summary>
        private static List<GpuSample> GetSamples()
        {
            lock (refreshLock)
            {
                var now = Stopwatch.GetTimestamp();
                if (lastRefreshTicks == 0 || (now - lastRefreshTicks) / (double)Stopwatch.Frequency >= 1.0)
                {
                    cachedSamples = QueryNvidiaSmi();
                    // The timestamp is taken after the query, so the one-second window starts when
                    // the query finishes, not when it starts.
                    lastRefreshTicks = Stopwatch.GetTimestamp();
                }
                return new List<GpuSample>(cachedSamples);
            }
        }

        /// <summary>
        /// Any failure gives an empty list: the tool is missing, it runs longer than 3 seconds (it
        /// is then killed), it exits with a non-zero code, or stdout is not complete within 1 more
        /// second.
        /// </summary>
        private static List<GpuSample> QueryNvidiaSmi()
        {
            var samples = new List<GpuSample>();
            var exePath = FindNvidiaSmiPath();
            if (exePath == null)
            {
                return samples;
            }
            try
            {
                var startInfo = new ProcessStartInfo(exePath, Resources.StringTable.iE()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    // Standard error is drained even though it is never read, so the child cannot
                    // block on a full error pipe before it exits.
                    process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(3000))
                    {
                        try { process.Kill(); } catch { }
                        return samples;
                    }
                    if (process.ExitCode != 0 || !output.Wait(1000))
                    {
                        return samples;
                    }
                    foreach (var line in output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var fields = SplitCsvLine(line);
                        // Rows with fewer than eight fields, or whose second field does not start
                        // with StringTable.ie(), are skipped.
                        if (fields.Length >= 8 && fields[1].StartsWith(Resources.StringTable.ie(), StringComparison.OrdinalIgnoreCase))
                        {
                            // Each row gets its own tick at parse time;
                            // GpuInfo.TelemetryAgeSeconds is measured from this tick.
                            samples.Add(new GpuSample { Name = fields[0], Uuid = fields[1], Pci = fields[2], Memory = ParseNullableDouble(fields[3]), Driver = fields[4], Temperature = ParseNullableDouble(fields[5]), Load = ParseNullableDouble(fields[6]), Power = ParseNullableDouble(fields[7]), SampledUtc = DateTime.UtcNow.ToString(Resources.StringTable.ai()), SampleTick = Stopwatch.GetTimestamp() });
                        }
                    }
                }
            }
            catch
            {
            }
            return samples;
        }

        private static string FindNvidiaSmiPath()
        {
            // Candidates are tried in list order: two fixed folders first, then each entry of the
            // environment variable named by iG(). The first file that exists wins, and null is
            // returned when none does.
            var candidates = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), Resources.StringTable.iF()), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Resources.StringTable.@if()) };
            foreach (var dir in (Environment.GetEnvironmentVariable(Resources.StringTable.iG()) ?? Resources.StringTable.m()).Split(';'))
            {
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    // Quotes around an entry are stripped, and entries that Path.Combine rejects
                    // are skipped.
                    try { candidates.Add(Path.Combine(dir.Trim('"'), Resources.StringTable.iF())); } catch { }
                }
            }
            return candidates.FirstOrDefault(File.Exists);
        }

        private static double? ParseNullableDouble(string text)
        {
            double value;
            // Accepts only finite, non-negative invariant-culture numbers: "65.5" gives 65.5,
            // while "-1" and "abc" give null.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 ? (double?)value : null;
        }

        /// <summary>
        /// Splits on commas outside quotes, turns a doubled quote inside quotes into one quote, and
        /// trims each field. For example a,"x,""y""",z gives a, x,"y" and z. The last field is
        /// always added, so an empty line gives one empty field.
        /// </summary>
        private static string[] SplitCsvLine(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    fields.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            fields.Add(current.ToString().Trim());
            return fields.ToArray();
        }

        /// <summary>
        /// A missing file gives a new version-2 document with an empty entry list. An existing file
        /// is accepted only as version 1 with the ii() schema or version 2 with the ih() schema; a
        /// missing version reads as -1, which is rejected.
        /// </summary>
        private Dictionary<string, object> LoadCacheDocument()
        {
            var loaded = ReadCacheFile(configPath, false);
            if (loaded == null)
            {
                return new Dictionary<string, object> { { Resources.StringTable.ig(), 2 }, { Resources.StringTable.iH(), Resources.StringTable.ih() }, { Resources.StringTable.iI(), new object[0] } };
            }
            var version = GetInt(loaded, Resources.StringTable.ig(), -1);
            var schema = GetString(loaded, Resources.StringTable.iH());
            if (version != 1 || schema != Resources.StringTable.ii())
            {
                if (version != 2 || schema != Resources.StringTable.ih())
                {
                    throw new InvalidDataException(PickMessage(Resources.StringTable.iJ(), Resources.StringTable.ij()));
                }
            }
            // The entry list must be present and enumerable before the document is returned.
            if (!(GetValue(loaded, Resources.StringTable.iI()) is IEnumerable))
            {
                throw new InvalidDataException(Resources.StringTable.iK());
            }
            return loaded;
        }

        private Dictionary<string, object> ReadCacheFile(string path, bool required)
        {
            if (!File.Exists(path))
            {
                if (required)
                {
                    throw new FileNotFoundException(Resources.StringTable.ik(), path);
                }
                return null;
            }
            var info = new FileInfo(path);
            // 1 << 26 is 67108864 bytes; a larger file is rejected before any of it is read.
            if (info.Length > (1 << 26))
            {
                throw new InvalidDataException(Resources.StringTable.iL());
            }
            Dictionary<string, object> document;
            using (var stream = new MemoryStream(global::App.Configuration.FileHelper.ReadAllBytesLimited(path, 1 << 26)))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                document = serializer.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            }
            // A top-level value that is not a JSON object, such as an array, is rejected here.
            if (document == null)
            {
                throw new InvalidDataException(Resources.StringTable.il());
            }
            return document;
        }

        /// <summary>
        /// A missing entry list gives an empty result, but one entry that is not an object makes
        /// the whole read throw.
        /// </summary>
        private static List<Dictionary<string, object>> GetCacheEntries(Dictionary<string, object> document)
        {
            var result = new List<Dictionary<string, object>>();
            if (GetValue(document, Resources.StringTable.iI()) is IEnumerable entries)
            {
                foreach (var entry in entries)
                {
                    var record = entry as Dictionary<string, object>;
                    if (record == null)
                    {
                        throw new InvalidDataException(Resources.StringTable.iM());
                    }
                    result.Add(record);
                }
            }
            return result;
        }

        /// <summary>
        /// Prefers the newest record matching the selected device's identity, then the newest
        /// record whose result has the same compute key; it returns null when nothing is selected
        /// or nothing matches.
        /// </summary>
        private Dictionary<string, object> FindSavedRecord()
        {
            var device = GetSelectedGpu();
            if (device == null)
            {
                return null;
            }
            var records = GetCacheEntries(statusSnapshot).Where(r => IsDeviceRecord(r)).ToList();
            var matches = records.Where(r => RecordMatchesDevice(r, device)).ToList();
            if (matches.Count > 0)
            {
                return matches[matches.Count - 1];
            }
            var keyMatches = records.Where(r => RecordMatchesComputeKey(r, device.ComputeDeviceKey)).ToList();
            return keyMatches.Count <= 0 ? null : keyMatches[keyMatches.Count - 1];
        }

        /// <summary>
        /// Checks identity in decreasing strength: exact id, legacy id with the same name, then
        /// UUID, then PCI, and returns early at each step that decides the result.
        /// </summary>
        private bool RecordMatchesDevice(Dictionary<string, object> record, GpuInfo device)
        {
            if (device == null || string.IsNullOrEmpty(device.DeviceId))
            {
                return false;
            }
            var recordId = GetString(record, Resources.StringTable.Bs());
            if (string.IsNullOrEmpty(recordId))
            {
                return false;
            }
            if (EqualsIgnoreCase(recordId, device.DeviceId))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(device.LegacyDeviceId) && EqualsIgnoreCase(recordId, device.LegacyDeviceId) && EqualsIgnoreCase(GetString(record, Resources.StringTable.im()), device.Name))
            {
                return true;
            }
            // Two ids that both carry the ie() prefix but differed above name different devices,
            // so no weaker test is tried.
            if (recordId.StartsWith(Resources.StringTable.ie(), StringComparison.OrdinalIgnoreCase) && device.DeviceId.StartsWith(Resources.StringTable.ie(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // When the device has an engine UUID, only UUID evidence decides the result. It comes
            // from the record's own UUID field, from its IX()-prefixed id with the first 12
            // characters removed, or from its loaded result when the PCI ids agree. A result that
            // fails to load counts as no match.
            if (!string.IsNullOrEmpty(device.OpenClUuid))
            {
                var recordUuid = GetString(record, Resources.StringTable.iN());
                if (string.IsNullOrEmpty(recordUuid) && recordId.StartsWith(Resources.StringTable.IX(), StringComparison.OrdinalIgnoreCase))
                {
                    recordUuid = recordId.Substring(12);
                }
                if (!string.IsNullOrEmpty(recordUuid))
                {
                    return EqualsIgnoreCase(recordUuid, device.OpenClUuid);
                }
                if (!string.IsNullOrEmpty(device.PciBusId) && EqualsIgnoreCase(NormalizeKey(GetString(record, Resources.StringTable.@in())), NormalizeKey(device.PciBusId)))
                {
                    try
                    {
                        return EqualsIgnoreCase(LoadResult(record).DeviceUuid, device.OpenClUuid);
                    }
                    catch
                    {
                    }
                }
                return false;
            }
            // Without an engine UUID, a prefixed id on either side means the id comparison above
            // was the only valid test.
            if (recordId.StartsWith(Resources.StringTable.ie(), StringComparison.OrdinalIgnoreCase) || recordId.StartsWith(Resources.StringTable.IX(), StringComparison.OrdinalIgnoreCase) || device.DeviceId.StartsWith(Resources.StringTable.ie(), StringComparison.OrdinalIgnoreCase) || device.DeviceId.StartsWith(Resources.StringTable.IX(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The PCI fallback also needs the same name, and the PCI id must be held by exactly
            // one listed device; two identical cards on an ambiguous bus id give no match.
            return !string.IsNullOrWhiteSpace(device.PciBusId) && EqualsIgnoreCase(NormalizeKey(GetString(record, Resources.StringTable.@in())), NormalizeKey(device.PciBusId)) && EqualsIgnoreCase(GetString(record, Resources.StringTable.im()), device.Name) && devices.Count(d => d.PciBusId != null && string.Equals(NormalizeKey(d.PciBusId), NormalizeKey(device.PciBusId), StringComparison.OrdinalIgnoreCase)) == 1;
        }

        /// <summary>
        /// One listed device as the page sees it. Telemetry values are null when not reported.
        /// </summary>
        public sealed class GpuInfo
        {
            /// <summary>
            /// Set from the device's position by RefreshDevices.
            /// </summary>
            public int Index { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Chosen in RefreshDevices: telemetry UUID, then prefixed engine UUID or PCI id, then
            /// a derived software id or the engine key.
            /// </summary>
            public string DeviceId { get; set; }
            /// <summary>
            /// Set only when DeviceId was replaced by a derived software id; RecordMatchesDevice
            /// uses it to find records saved under the older id.
            /// </summary>
            public string LegacyDeviceId { get; set; }
            public double? MemoryMB { get; set; }
            public double? TemperatureC { get; set; }
            public double? UtilizationPct { get; set; }
            public double? PowerW { get; set; }
            public string DriverVersion { get; set; }
            /// <summary>
            /// Given a StringTable.m() value for devices that came only from telemetry or WMI.
            /// </summary>
            public string ComputeDeviceKey { get; set; }
            public string PciBusId { get; set; }
            public string OpenClUuid { get; set; }
            public string IdSource { get; set; }
            public string Attestation { get; set; }
            public string TelemetryStatus { get; set; }
            public string TelemetrySource { get; set; }
            public string TelemetrySampledUtc { get; set; }
            /// <summary>
            /// Stopwatch tick of the sample the telemetry came from; 0 when none was applied.
            /// </summary>
            [ScriptIgnore]
            public long TelemetrySampleTick { get; set; }
            /// <summary>
            /// Seconds since the applied sample was taken, or null when no sample was applied.
            /// </summary>
            public double? TelemetryAgeSeconds { get { return TelemetrySampleTick == 0 ? (double?)null : (Stopwatch.GetTimestamp() - TelemetrySampleTick) / (double)Stopwatch.Frequency; } }
            public bool IsUnavailable { get { return TelemetryStatus == Resources.StringTable.StatusUnavailable(); } }
        }

        /// <summary>
        /// One nvidia-smi CSV row: name, uuid, pci bus id, memory, driver, temperature, load, power.
        /// </summary>
        private sealed class GpuSample
        {
            public string Name { get; set; }
            public string Uuid { get; set; }
            public string Pci { get; set; }
            public double? Memory { get; set; }
            public string Driver { get; set; }
            public double? Temperature { get; set; }
            public double? Load { get; set; }
            public double? Power { get; set; }
            /// <summary>
            /// Formatted with the ai() pattern when the row was parsed.
            /// </summary>
            public string SampledUtc { get; set; }
            public long SampleTick { get; set; }
        }

        /// <summary>
        /// A device result record, as RecordResult writes it, that is not marked as removed.
        /// </summary>
        private static bool IsDeviceRecord(Dictionary<string, object> record)
        {
            // Besides the kind and removed-flag tests, a record also needs a non-empty bG value.
            return record != null && GetString(record, Resources.StringTable.Bd()) == Resources.StringTable.BE() && !GetBool(record, Resources.StringTable.Be()) && !string.IsNullOrEmpty(GetString(record, Resources.StringTable.bG()));
        }

        /// <summary>
        /// Records keep no compute key of their own, so the key is read from the record's result.
        /// A result that cannot be loaded counts as no match.
        /// </summary>
        private bool RecordMatchesComputeKey(Dictionary<string, object> record, string computeKey)
        {
            if (string.IsNullOrEmpty(computeKey)) return false;
            try { return EqualsIgnoreCase(LoadResult(record).DeviceKey, computeKey); }
            catch { return false; }
        }
    }
}
