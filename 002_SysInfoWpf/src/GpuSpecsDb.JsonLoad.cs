/*
 * Builds the active GPU spec snapshot by layering JSON records over the embedded baseline, and
 * matches normalized GPU names against vendor name patterns. Reload and LoadInitial read each
 * cache path, check an optional signature stored in a sibling .meta file, parse the text with
 * TryParse and ParseEntry, and keep the newest valid file. LoadRemoteSpecsFromJson takes JSON text
 * directly instead of reading a file. Compose copies the embedded table, lets JSON device ids
 * override its entries, and passes JSON records plus embedded records to BuildIndex. A successful
 * reload swaps _stateLazy for a Lazy holding the finished snapshot and then raises Reloaded; a
 * failed one leaves the previous snapshot in place and raises nothing. MatchByPattern turns a
 * normalized name into candidate commercial names per vendor and returns the first one the
 * snapshot contains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    /// <summary>
    /// GPU spec database: embedded baseline plus JSON cache overrides.
    /// </summary>
    public static partial class GpuSpecsDb
    {
        /// <summary>Candidate cache paths: Common first, then Local.</summary>
        public static IReadOnlyList<string> CachePaths => new[]
        {
            Path.Combine(AppPaths.Common, CacheFileName),
            Path.Combine(AppPaths.Local, CacheFileName),
        };

        public static int JsonRecordCount => State.JsonCount;
        public static string? JsonVersion => State.JsonVersion;
        public static string? JsonSourcePath => State.JsonSource;

        /// <summary>
        /// Signals that a new GPU spec JSON cache was loaded and the active database changed.
        /// </summary>
        public static event Action? Reloaded;

        /// <summary>Reload from bundled + disk cache on this thread; fires Reloaded. Returns JSON record count or -1 on error.</summary>
        public static int Reload()
        {
            // The snapshot is built completely before _stateLazy is touched, so an exception while
            // reading or composing leaves the previous snapshot active and raises no event.
            Snapshot next;
            try
            {
                // Entries are null when no cache file is valid, and Compose then yields an
                // embedded-only snapshot with JsonCount 0. A return of 0 can therefore mean either
                // no cache or an empty one, while -1 means an exception.
                var entries = ReadBestCache(out var version, out var source);
                next = Compose(Embedded, entries, version, source);
            }
            catch (Exception ex) { Diag.Silent("GpuSpecsDb.Reload", ex); return -1; }

            // The Lazy wraps a snapshot that is already composed, so its factory does no I/O, and
            // the assignment swaps the whole snapshot in one reference write.
            _stateLazy = new Lazy<Snapshot>(() => next, isThreadSafe: true);
            // Raised after the swap so handlers see the new data; handlers run synchronously on
            // the calling thread.
            RaiseReloaded();
            return next.JsonCount;
        }

        /// <summary>Validate external JSON text without changing the active cache.</summary>
        public static bool Validate(string json, out int recordCount, out string? version, out string error)
        {
            // TryParse returns true even when every record is skipped, so a well-formed document
            // can report recordCount 0; skipped records are never counted.
            bool ok = TryParse(json, out var entries, out version, out error);
            recordCount = ok ? entries.Count : 0;
            return ok;
        }

        /// <summary>Apply a JSON string already downloaded by another app component.</summary>
        public static int LoadRemoteSpecsFromJson(string json, string sourceLabel = "memory")
        {
            try
            {
                // Unlike Validate, this rejects a document with zero usable records, so an empty
                // or fully invalid payload cannot replace the current JSON layer.
                if (!TryParse(json, out var entries, out var version, out var error) || entries.Count == 0)
                {
                    Diag.Silent("GpuSpecsDb.LoadRemoteSpecsFromJson invalid: " + error);
                    return -1;
                }

                // Composes from the embedded baseline rather than the current snapshot, so this
                // JSON fully replaces any disk-loaded JSON layer. Nothing is written to the cache
                // files, and sourceLabel becomes JsonSource.
                var next = Compose(Embedded, entries, version, sourceLabel);
                _stateLazy = new Lazy<Snapshot>(() => next, isThreadSafe: true);
                RaiseReloaded();
                return next.JsonCount;
            }
            catch (Exception ex) { Diag.Silent("GpuSpecsDb.LoadRemoteSpecsFromJson", ex); return -1; }
        }

        private static void RaiseReloaded()
        {
            // Copies the delegate first, so subscribers added or removed during the loop do not
            // affect this pass.
            var subs = Reloaded;
            if (subs == null) return;
            // Each handler is invoked separately, so a throwing subscriber is logged and the
            // remaining subscribers still run.
            foreach (Delegate d in subs.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception ex) { Diag.Silent("GpuSpecsDb.Reloaded", ex); }
            }
        }

        // ── Initial snapshot (first access) ──────────────────────────────────
        private static Snapshot LoadInitial()
        {
            try
            {
                // ReadBestCache already catches per-file errors, so this fallback to an
                // embedded-only snapshot mainly covers failures inside Compose.
                var entries = ReadBestCache(out var version, out var source);
                return Compose(Embedded, entries, version, source);
            }
            catch (Exception ex) { Diag.Silent("GpuSpecsDb.LoadInitial", ex); return Compose(Embedded, null, null, null); }
        }

        // ── Compose baseline + JSON into an immutable snapshot ───────────────

        private static Snapshot Compose(Builder embedded, List<JsonEntry>? json, string? version, string? source)
        {
            // Start from the embedded baseline (cheap dictionary copies).
            var table = new Dictionary<(uint, uint), GpuSpecRecord>(embedded.Table);
            // Holds the record list for BuildIndex. JSON records are added before embedded ones,
            // so a JSON copy of a model precedes any embedded copy in that order.
            var records = new List<KeyValuePair<uint, GpuSpecRecord>>();
            if (json != null)
            {
                // Tracks keys already claimed by JSON, so within one file the first entry listing
                // a device id wins. If two entries both list (0x10DE, 0x2684), the second is
                // ignored for that key, although both records still reach the index. Any JSON
                // claim overwrites the embedded record for the same key.
                var claimed = new HashSet<(uint, uint)>();
                foreach (var ent in json)
                {
                    // Added even when the entry has no device ids, so such a record is reachable
                    // only through the index.
                    records.Add(new KeyValuePair<uint, GpuSpecRecord>(ent.Vendor, ent.Rec));
                    foreach (uint id in ent.Ids)
                    {
                        var key = (ent.Vendor, id);
                        if (claimed.Add(key))
                            table[key] = ent.Rec;
                    }
                }
            }
            records.AddRange(embedded.Records);

            // Family fallbacks always come from the embedded baseline. Version and source are
            // dropped when no JSON was used, so they never describe a file that contributed
            // nothing.
            return new Snapshot
            {
                Table = table,
                Index = BuildIndex(records),
                FamilyIrisXe = embedded.FamilyIrisXe,
                FamilyIntelUhd = embedded.FamilyIntelUhd,
                JsonCount = json?.Count ?? 0,
                JsonVersion = json == null ? null : version,
                JsonSource = json == null ? null : source,
            };
        }

        // ── Cache I/O ────────────────────────────────────────────────────────

        /// <summary>Parse every valid cache file; the newest file (by UTC mtime) wins. Null when none is valid.</summary>
        private static List<JsonEntry>? ReadBestCache(out string? version, out string? source)
        {
            // Both outputs stay null when no path yields a valid file.
            version = null; source = null;
            List<JsonEntry>? best = null;
            DateTime bestDate = DateTime.MinValue;
            // Paths are tried in CachePaths order: Common first, then Local.
            foreach (var path in CachePaths)
            {
                try
                {
                    var fi = new FileInfo(path);
                    // Missing, empty or oversized files are skipped before reading, which bounds
                    // each read to MaxJsonBytes.
                    if (!fi.Exists || fi.Length == 0 || fi.Length > MaxJsonBytes) continue;
                    var text = File.ReadAllText(path, Encoding.UTF8);

                    // Validate HMAC if present
                    var metaPath = path + ".meta";
                    // A signature is checked only when the .meta file exists and its third line is
                    // non-blank; a mismatch skips this path.
                    if (File.Exists(metaPath))
                    {
                        try
                        {
                            // Line index 2 holds the expected signature; the earlier lines are not
                            // used here.
                            var lines = File.ReadAllLines(metaPath, Encoding.UTF8);
                            if (lines.Length > 2 && !string.IsNullOrWhiteSpace(lines[2]))
                            {
                                var expectedHmac = lines[2].Trim();
                                // Strip a possible UTF-8 BOM before computing the HMAC.
                                var verifiedContent = text.TrimStart('\uFEFF');
                                // The signature is verified over the UTF-8 bytes of the BOM-free
                                // text, so the signer must hash that same BOM-free content.
                                var bytes = Encoding.UTF8.GetBytes(verifiedContent);
                                if (!ApiSigner.VerifyDataSignature(bytes, expectedHmac, "gpu_specs_v1"))
                                {
                                    Diag.Log("GPU", "Warn", $"Bỏ qua {path}: chữ ký HMAC trong .meta không khớp.");
                                    continue;
                                }
                            }
                        }
                        catch (Exception ex) { Diag.Silent("GpuSpecsDb.VerifyCacheHmac", ex); }
                    }

                    // A file that fails to parse is logged and skipped, and an older valid file
                    // can still be chosen.
                    if (!TryParse(text, out var entries, out var v, out var err))
                    {
                        Diag.Silent($"GpuSpecsDb: {path} không hợp lệ: {err}");
                        continue;
                    }
                    // The strictly newer file wins, so on equal timestamps the earlier path in
                    // CachePaths is kept. For example, if Common was written at 10:00 UTC and
                    // Local at 10:05 UTC and both are valid, Local is chosen.
                    var lastWrite = fi.LastWriteTimeUtc;
                    if (best == null || lastWrite > bestDate)
                    {
                        best = entries;
                        bestDate = lastWrite;
                        version = v;
                        source = path;
                    }
                }
                catch (Exception ex) { Diag.Silent("GpuSpecsDb.ReadCache", ex); }
            }
            return best;
        }

        private static bool TryParse(string json, out List<JsonEntry> entries, out string? version, out string? error)
        {
            entries = new List<JsonEntry>();
            version = null;
            error = null;
            // Null, empty or whitespace-only text fails before any parsing.
            if (string.IsNullOrWhiteSpace(json)) { error = "Nội dung rỗng."; return false; }
            try
            {
                // Strip a UTF-8 BOM prefix; the JSON parser rejects it
                // as an invalid leading character.
                var trimmed = json.TrimStart('\uFEFF');
                // Tolerates trailing commas and comments and caps nesting at 16 levels; deeper
                // input throws a JsonException whose message becomes the error.
                var docOptions = new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                    MaxDepth = 16,
                };
                // The document is disposed at scope exit, which is why ParseEntry copies every
                // value out as a string or number before returning.
                using var doc = JsonDocument.Parse(trimmed, docOptions);
                var root = doc.RootElement;
                JsonElement arr;
                // Two shapes are accepted: a bare array of records, or an object with a gpus array
                // and an optional version. Only the object form can carry a version.
                if (root.ValueKind == JsonValueKind.Array)
                    arr = root;
                else if (root.ValueKind == JsonValueKind.Object)
                {
                    version = GetString(root, "version");
                    if (!root.TryGetProperty("gpus", out arr) || arr.ValueKind != JsonValueKind.Array)
                    { error = "Thiếu mảng \"gpus\"."; return false; }
                }
                else { error = "Gốc JSON phải là object hoặc mảng."; return false; }

                // idx is 1-based and counts every element, valid or not, so log messages give the
                // record's position in the array.
                int idx = 0;
                foreach (var el in arr.EnumerateArray())
                {
                    idx++;
                    // Elements past MaxJsonRecords are ignored rather than failing the parse.
                    if (idx > MaxJsonRecords) break; // bound memory on crafted files
                    // A bad record is logged and skipped; it never fails the whole document.
                    var ent = ParseEntry(el, out var why);
                    if (ent == null) Diag.Silent($"GpuSpecsDb: bỏ qua bản ghi JSON #{idx}: {why}");
                    else entries.Add(ent);
                }
                return true;
            }
            catch (JsonException jx) { error = jx.Message; return false; }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static JsonEntry? ParseEntry(JsonElement el, out string why)
        {
            why = string.Empty;
            // The required fields are an object shape, a vendor and a name of 1 to 160 characters;
            // everything else is optional.
            if (el.ValueKind != JsonValueKind.Object) { why = "không phải object"; return null; }
            if (!TryParseVendor(el, out uint vendor)) { why = "vendor_id thiếu hoặc không hợp lệ"; return null; }

            var name = GetString(el, "name") ?? string.Empty;
            if (name.Length == 0 || name.Length > 160) { why = "name thiếu hoặc quá dài"; return null; }

            var ids = new List<uint>();
            // At most 256 valid ids are kept. Unparsable ids are dropped without failing the
            // record, and an entry with no ids is still returned.
            if (el.TryGetProperty("device_ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array)
                foreach (var v in idsEl.EnumerateArray())
                    if (ids.Count < 256 && TryParseId(v, out uint id)) ids.Add(id);

            var aliases = new List<string>();
            if (el.TryGetProperty("aliases", out var alEl) && alEl.ValueKind == JsonValueKind.Array)
                foreach (var v in alEl.EnumerateArray())
                {
                    // Non-string aliases are skipped, and once 16 have been accepted the rest are
                    // ignored.
                    if (v.ValueKind != JsonValueKind.String || aliases.Count >= 16) continue;
                    string an = NormalizeName(v.GetString());
                    // Aliases shorter than four characters after NormalizeName are dropped.
                    if (an.Length >= 4) aliases.Add(an);
                }

            int? shaders = GetInt(el, "shaders");

            double? boost = GetNumber(el, "boost_clock_mhz");
            // An explicit fp32_tflops takes precedence. Only when it is absent or rejected by
            // GetNumber does Tflops derive a value from shaders and boost clock.
            double? tflops = GetNumber(el, "fp32_tflops") ?? Tflops(shaders, boost, 1.0);

            // Missing text fields become empty strings or null depending on the property, and
            // tensor and RT core counts default to 0. Unit names fall back to vendor defaults, and
            // CudaCores falls back to the shader count.
            var rec = new GpuSpecRecord
            {
                CommercialName       = name,
                Codename             = GetString(el, "codename") ?? string.Empty,
                Architecture         = GetString(el, "architecture") ?? string.Empty,
                ProcessNm            = GetString(el, "process") ?? string.Empty,
                TransistorsMillion   = GetNumber(el, "transistors_million"),
                TdpWatts             = GetNumber(el, "tdp_watts"),
                ShaderUnitName       = GetString(el, "shader_unit_name") ?? DefaultUnitName(vendor),
                ShadersCount         = shaders,
                RopsCount            = GetInt(el, "rops"),
                TmusCount            = GetInt(el, "tmus"),
                Fp32Tflops           = tflops,
                BaseClockMhz         = GetNumber(el, "base_clock_mhz"),
                BoostClockMhz        = boost,
                MemoryType           = GetString(el, "memory_type") ?? string.Empty,
                BusWidthBits         = GetInt(el, "bus_width_bits"),
                BandwidthGbps        = GetNumber(el, "bandwidth_gbps"),
                CudaComputeCapability = GetString(el, "cuda_compute_capability"),
                TensorCores          = GetInt(el, "tensor_cores") ?? 0,
                RtCores              = GetInt(el, "rt_cores") ?? 0,
                EstimatedInt8Tops    = GetNumber(el, "int8_tops"),
                CudaCores            = GetInt(el, "unit_count") ?? shaders,
                ShaderUnitLabel      = GetString(el, "shader_unit_label") ?? DefaultUnitLabel(vendor),
                TensorCoreGen        = GetString(el, "tensor_core_gen"),
                IsLaptop             = GetBool(el, "is_laptop", false),
                Notes                = GetString(el, "notes"),
                Aliases              = aliases,
                Origin               = "json",
                RtCoreGen            = GetString(el,  "rt_core_gen"),
                EccSupported         = GetNullableBool(el, "ecc"),
                TgpRange             = GetString(el,  "tgp_range"),
                PcieInterface        = GetString(el,  "pcie_interface"),
                AiTopsText           = GetString(el,  "ai_tops"),
                DisplayOutputs       = GetString(el,  "display_outputs"),
                IsWorkstation        = GetBool   (el, "is_workstation", false),
                VramGb               = GetNumber (el, "vram_gb"),
            };

            // Ids become the array that Compose iterates to claim table keys.
            return new JsonEntry { Vendor = vendor, Rec = rec, Ids = ids.ToArray() };
        }

        /// <summary>
        /// Long-form default used for ShaderUnitName when the JSON omits shader_unit_name.
        /// </summary>
        private static string DefaultUnitName(uint vendor) => vendor switch
        {
            VendorNvidia => "CUDA Cores",
            VendorAmd    => "Stream Processors (SPs) / Compute Units",
            VendorIntel  => "Shading Units",
            VendorQualcomm => "Adreno Compute Units",
            _            => "Shader Units",
        };

        /// <summary>
        /// Short default used for ShaderUnitLabel; it differs from DefaultUnitName for AMD and
        /// Intel.
        /// </summary>
        private static string DefaultUnitLabel(uint vendor) => vendor switch
        {
            VendorNvidia => "CUDA Cores",
            VendorAmd    => "Stream Processors",
            VendorIntel  => "EUs",
            VendorQualcomm => "Adreno Compute Units",
            _            => "Shader Units",
        };

        // ── JSON value helpers ───────────────────────────────────────────────

        private static bool TryParseVendor(JsonElement o, out uint vendor)
        {
            vendor = 0;
            // vendor_id is preferred; vendor is read only when vendor_id is absent.
            if (!o.TryGetProperty("vendor_id", out var v) && !o.TryGetProperty("vendor", out v)) return false;
            if (v.ValueKind == JsonValueKind.String)
            {
                // Known names are matched after trimming and lowercasing, so " NVIDIA " works, and
                // "ati" maps to the AMD id.
                switch ((v.GetString() ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "nvidia": vendor = VendorNvidia; return true;
                    case "amd": case "ati": vendor = VendorAmd; return true;
                    case "intel": vendor = VendorIntel; return true;
                    case "qualcomm": vendor = VendorQualcomm; return true;
                }
            }
            // Any other value goes through TryParseId, and a parsed id of 0 is rejected so that
            // vendor 0 cannot enter the table.
            return TryParseId(v, out vendor) && vendor != 0;
        }

        /// <summary>Accepts a JSON number (exact uint) or a hex string ("0x10de" / "10DE").</summary>
        private static bool TryParseId(JsonElement v, out uint id)
        {
            id = 0;
            // Numbers must be whole and fit in a uint; negative, fractional or larger values fail.
            if (v.ValueKind == JsonValueKind.Number) return v.TryGetUInt32(out id);
            if (v.ValueKind != JsonValueKind.String) return false;
            string s = (v.GetString() ?? string.Empty).Trim();
            // Strings are always read as hex: "0x10de" and "10DE" both give 4318, while "4318"
            // gives 0x4318, which is 17176.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            // Accepts up to eight hex digits after the optional prefix, the most a uint holds; an
            // empty remainder such as "0x" fails.
            return s.Length > 0 && s.Length <= 8
                && uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id);
        }

        private static string? GetString(JsonElement o, string prop)
        {
            // Unlike the other helpers, this also checks that o is an object and returns null
            // instead of throwing.
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(prop, out var v)) return null;
            if (v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                // Blank strings count as missing.
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            // Numbers come back as their raw JSON text, so "process": 5 yields "5".
            if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
            return null;
        }

        private static double? GetNumber(JsonElement o, string prop)
        {
            // TryGetProperty requires o to be an object; ParseEntry checks that before calling.
            if (!o.TryGetProperty(prop, out var v)) return null;
            double d;
            // Accepts JSON numbers and numeric strings parsed with the invariant culture, so "1.5"
            // is read but "1,5" is not.
            if (v.ValueKind == JsonValueKind.Number)
            { if (!v.TryGetDouble(out d)) return null; }
            else if (v.ValueKind == JsonValueKind.String)
            { if (!double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null; }
            else return null;
            // NaN, infinity, negatives and values above 1e9 become null, so callers never see an
            // out-of-range clock or count.
            return (double.IsNaN(d) || double.IsInfinity(d) || d < 0 || d > 1e9) ? null : d;
        }

        private static int? GetInt(JsonElement o, string prop)
        {
            double? d = GetNumber(o, prop);
            // Values above 1e7 are rejected before the int cast. Math.Round uses banker's rounding
            // here, so 2.5 becomes 2 and 3.5 becomes 4.
            return (d.HasValue && d.Value <= 1e7) ? (int)Math.Round(d.Value) : (int?)null;
        }

        // Optional bool: null when the field is missing, JSON null,
        // or not a recognizable boolean value.
        private static bool? GetNullableBool(JsonElement o, string prop)
        {
            if (!o.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null)
                return null;
            // GetBool with defaultValue=true/false gives different
            // answers only when the value is unrecognized.
            bool viaTrue  = GetBool(o, prop, defaultValue: true);
            // Example: "ecc": "yes" gives true with default true and false with default false, so
            // the result is null. "ecc": "TRUE" gives true both ways.
            bool viaFalse = GetBool(o, prop, defaultValue: false);
            return viaTrue == viaFalse ? viaTrue : (bool?)null;
        }

        private static bool GetBool(JsonElement o, string prop, bool defaultValue)
        {
            // A missing property, JSON null, arrays, objects and unrecognized strings all return
            // defaultValue.
            if (!o.TryGetProperty(prop, out var v)) return defaultValue;
            switch (v.ValueKind)
            {
                case JsonValueKind.True:  return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    // Numbers must fit an int: 1.5 or 3000000000 returns defaultValue, while any
                    // nonzero int such as 2 means true.
                    if (!v.TryGetInt32(out int n)) return defaultValue;
                    return n != 0;
                case JsonValueKind.String:
                    string? s = v.GetString();
                    // Only "1", "0" and case-insensitive "true" or "false" are recognized; "yes"
                    // falls through to defaultValue.
                    if (string.Equals(s, "1", StringComparison.Ordinal) || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (string.Equals(s, "0", StringComparison.Ordinal) || string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
                    return defaultValue;
                default:
                    return defaultValue;
            }
        }

        // ── Pattern match (regex layer for new chip generations) ─────────────

        /// <summary>
        /// Try to resolve a spec by matching the raw GPU name against
        /// vendor-specific commercial name patterns.
        /// </summary>
        private static GpuSpecRecord? MatchByPattern(Snapshot s, uint vendorId, string norm)
        {
            // The Contains checks below use uppercase literals, so they match only when norm is
            // uppercase.
            if (string.IsNullOrEmpty(norm)) return null;
            // Laptop wording anywhere in the name steers the NVIDIA lookups toward mobile
            // variants.
            bool laptop = PatLaptopWord.IsMatch(norm);

            // Vendor 0 enables every family, while a known vendor limits the checks to its own
            // patterns. The AMD context also accepts vendor 0x1022.
            bool nvidiaCtx  = vendorId is 0 or VendorNvidia;
            bool amdCtx     = vendorId is 0 or VendorAmd or 0x1022;
            // A branch returns only when FindByCommercialName finds the built name in the
            // snapshot; otherwise control falls through. With vendor 0, the order NVIDIA, AMD,
            // Intel, Qualcomm, Apple therefore decides which family wins.
            bool intelCtx   = vendorId is 0 or VendorIntel;

            // ── NVIDIA T-series ──────────────────────────────────────────────
            if (nvidiaCtx)
            {
                // T1200 laptop
                if (PatT1200.IsMatch(norm))
                {
                    // Tried before the general T-series pattern; if no record has this name, the
                    // T-series pattern still gets a chance.
                    var r = FindByCommercialName(s, VendorNvidia, "NVIDIA T1200 Laptop GPU");
                    if (r != null) return r;
                }

                // T-series
                var tM = PatTSeries.Match(norm);
                if (tM.Success)
                {
                    var lineup = FindTSeries(s, tM.Groups[1].Value, laptop, norm);
                    if (lineup != null) return lineup;
                }

                // RTX A-series
                var aM = PatRtxA.Match(norm);
                if (aM.Success)
                {
                    var lineup = FindRtxA(s, aM.Groups[1].Value, laptop, norm);
                    if (lineup != null) return lineup;
                }

                // RTX Ada Generation laptop / SFF / desktop
                var adaM = PatRtxAda.Match(norm);
                if (adaM.Success)
                {
                    string num = adaM.Groups[1].Value;
                    // SFF is recognized only as a space-delimited token inside norm.
                    bool hasSff = norm.Contains(" SFF ");
                    // Example: num 4000 with laptop wording gives "NVIDIA RTX 4000 Ada Generation
                    // Laptop GPU"; laptop wording takes priority over SFF.
                    string commercialName = laptop ? $"NVIDIA RTX {num} Ada Generation Laptop GPU"
                                          : hasSff ? $"NVIDIA RTX {num} SFF Ada Generation"
                                          : $"NVIDIA RTX {num} Ada Generation";
                    var r = FindByCommercialName(s, VendorNvidia, commercialName);
                    if (r != null) return r;
                }
            }

            // ── AMD ──────────────────────────────────────────────────────────
            if (amdCtx)
            {
                // Radeon Pro
                var proM = PatRadeonPro.Match(norm);
                if (proM.Success)
                {
                    string target = "AMD Radeon Pro " + proM.Groups[1].Value;
                    var r = FindByCommercialName(s, VendorAmd, target);
                    if (r != null) return r;
                }

                // Radeon mobile variants
                var radMobileM = PatRadeonMobile.Match(norm);
                if (radMobileM.Success)
                {
                    string num = radMobileM.Groups[1].Value;
                    // The plain Radeon name is tried before the RX name.
                    var r = FindByCommercialName(s, VendorAmd, "AMD Radeon " + num)
                         ?? FindByCommercialName(s, VendorAmd, "AMD Radeon RX " + num);
                    if (r != null) return r;
                }
            }

            // ── Intel Arc ────────────────────────────────────────────────────
            if (intelCtx)
            {
                var arcM = PatArc.Match(norm);
                if (arcM.Success)
                {
                    string num = arcM.Groups[1].Value;
                    // The bare name is tried first, then the name with " Graphics", then with "
                    // GPU", each under the Arc Pro prefix when the name contains ARC PRO.
                    string prefix = norm.Contains("ARC PRO") ? "Intel Arc Pro " : "Intel Arc ";
                    string target = prefix + num;
                    var r = FindByCommercialName(s, VendorIntel, target)
                         ?? FindByCommercialName(s, VendorIntel, target + " Graphics")
                         ?? FindByCommercialName(s, VendorIntel, target + " GPU");
                    if (r != null) return r;
                }
            }

            // ── Qualcomm Snapdragon / Adreno ──────────────────────────────────
            if (vendorId == 0 || vendorId == VendorQualcomm)
            {
                // Adreno X1-<number>
                var adM = PatAdreno.Match(norm);
                if (adM.Success)
                {
                    // The number comes from whichever of the two capture groups matched, checking
                    // group 1 first.
                    string num = adM.Groups[1].Success && adM.Groups[1].Value.Length > 0 ? adM.Groups[1].Value : adM.Groups[2].Value;
                    var r = FindByCommercialName(s, VendorQualcomm, "Qualcomm Adreno X1-" + num + " GPU");
                    if (r != null) return r;
                }

                // Snapdragon X Elite iGPU
                var snM = PatSnapdragon.Match(norm);
                if (snM.Success)
                {
                    // Only the ELITE tier maps to a record, the X1-85 GPU; other tiers match the
                    // pattern but resolve to nothing here.
                    var r = snM.Groups[1].Value.Equals("ELITE", StringComparison.OrdinalIgnoreCase)
                        ? FindByCommercialName(s, VendorQualcomm, "Qualcomm Adreno X1-85 GPU")
                        : null;
                    if (r != null) return r;
                }
            }

            // ── Apple M-series ───────────────────────────────────────────────
            if (vendorId == 0 || vendorId == VendorApple)
            {
                var appM = PatApple.Match(norm);
                if (appM.Success)
                {
                    string coreType = appM.Groups[1].Value;
                    // The tier is title-cased, so PRO becomes Pro. For example, captures 3 and PRO
                    // build "Apple M3 Pro GPU", and without a tier the result is "Apple M3 GPU".
                    string tierSuffix = appM.Groups[2].Success && appM.Groups[2].Value.Length > 0
                        ? " " + System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(appM.Groups[2].Value.ToLowerInvariant()) : string.Empty;
                    string target = "Apple M" + coreType + tierSuffix + " GPU";
                    var r = FindByCommercialName(s, VendorApple, target);
                    if (r != null) return r;
                }
            }

            // Null means no family pattern produced a name that exists in the snapshot.
            return null;
        }

        /// <summary>
        /// Find a T-series record by model number, preferring the laptop or desktop variant.
        /// </summary>
        private static GpuSpecRecord? FindTSeries(Snapshot s, string num, bool laptop, string norm)
        {
            // Quadro in the name counts like laptop wording for the T1000 ordering.
            bool quadro = norm.Contains("QUADRO");
            var candidates = new List<string>();
            // Each model maps to an ordered candidate list with the preferred variant first. An
            // unlisted number leaves the list empty, and the method returns null.
            switch (num)
            {
                case "500":
                    candidates.Add("NVIDIA T500");
                    break;
                case "550":
                    candidates.Add("NVIDIA T550 Laptop GPU");
                    break;
                case "600":
                    // Example: a laptop T600 tries the Laptop GPU record first and then the
                    // desktop one; the desktop case reverses this order.
                    if (laptop)
                    {
                        candidates.Add("NVIDIA T600 Laptop GPU");
                        candidates.Add("NVIDIA T600");
                    }
                    else
                    {
                        candidates.Add("NVIDIA T600");
                        candidates.Add("NVIDIA T600 Laptop GPU");
                    }

                    break;
                case "1000":
                    if (laptop || quadro)
                    {
                        candidates.Add("NVIDIA Quadro T1000 Mobile");
                        candidates.Add("NVIDIA T1000 8GB");
                    }
                    else
                    {
                        candidates.Add("NVIDIA T1000 8GB");
                        candidates.Add("NVIDIA Quadro T1000 Mobile");
                    }

                    break;
                case "2000":
                    candidates.Add("NVIDIA Quadro T2000 Mobile");
                    break;
                case "400":
                    candidates.Add("NVIDIA T400");
                    break;
            }

            foreach (string target in candidates)
            {
                var rec = FindByCommercialName(s, VendorNvidia, target);
                if (rec != null) return rec;
            }

            return null;
        }

        /// <summary>
        /// Find an RTX A-series record by model number, laptop flag, and memory capacity.
        /// </summary>
        private static GpuSpecRecord? FindRtxA(Snapshot s, string num, bool laptop, string norm)
        {
            // Capacity affects only laptop lookups. For a laptop A5500 with 16 captured, the
            // candidates are "NVIDIA RTX A5500 16GB Laptop GPU", then "NVIDIA RTX A5500 Laptop
            // GPU", then "NVIDIA RTX A5500".
            var capM = CapacityRegex.Match(norm);
            string capSuffix = capM.Success ? " " + capM.Groups[1].Value + "GB" : string.Empty;
            var candidates = new List<string>();

            if (laptop)
            {
                if (capSuffix.Length > 0) candidates.Add($"NVIDIA RTX A{num}{capSuffix} Laptop GPU");
                candidates.Add($"NVIDIA RTX A{num} Laptop GPU");
                candidates.Add($"NVIDIA RTX A{num}");
            }
            else
            {
                // Desktop lookups ignore capacity and fall back to the laptop record.
                candidates.Add($"NVIDIA RTX A{num}");
                candidates.Add($"NVIDIA RTX A{num} Laptop GPU");
            }

            foreach (string target in candidates)
            {
                var rec = FindByCommercialName(s, VendorNvidia, target);
                if (rec != null) return rec;
            }

            return null;
        }

        /// <summary>
        /// Compact factory for GpuArchProfile whose arguments map in order onto the properties they
        /// name, so a new field must be added to both the parameter list and the initializer.
        /// </summary>
        private static GpuArchProfile P(string key, uint vendor, string arch, string die, string process, string? cc, int tensorGen,
            string? tensorLabel, int rtGen, string? rtLabel, string dx, string vk, string gl, string cl, string display, string engine,
            string codecs, string dgpuMem, string dgpuPcie, string aiFw, bool integrated) => new GpuArchProfile
            {
                Key = key, Vendor = vendor, Architecture = arch, Die = die, Process = process, ComputeCapability = cc,
                TensorGen = tensorGen, TensorLabel = tensorLabel, RtGen = rtGen, RtLabel = rtLabel,
                DirectX = dx, Vulkan = vk, OpenGl = gl, OpenCl = cl, Display = display, VideoEngine = engine, Codecs = codecs,
                DgpuMemory = dgpuMem, DgpuPcie = dgpuPcie, AiFrameworks = aiFw, IntegratedByDefault = integrated,
            };
    }
}
