using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace SysInfoWpf.Services;

/// <summary>
/// Hardware data sync ("resync hardware data"): the verified TSV datasets kept in HwDbCache
/// (read by CpuOfficialDb, GuessDb, PanelSpecDb and PnpIdDb) and the GPU spec JSON (GpuSpecsDb),
/// fetched through the same client as the config, stored, and their readers reloaded.
/// </summary>
public static partial class AppTelemetryService
{
    /// <summary>The HwDbCache datasets the app reads, by stored name.</summary>
    private static readonly string[] HwDatasets = { "cpu", "panel", "pnp", GuessDb.Disk, GuessDb.RamPart, Collector.NaDataset, "jep106" };

    /// <summary>Sends the pending hardware reports, then fetches the hardware datasets anew.</summary>
    public static void SyncHardwareDataNow() => _ = SyncHardwareDataAsync();

    private static async Task SyncHardwareDataAsync()
    {
        try
        {
            await FlushAsync().ConfigureAwait(false);
            // The versions held here, so the server sends only the newer sets.
            var have = new JsonObject();
            foreach (var n in HwDatasets)
                have[n] = HwDbCache.TryGetMeta(n, out _, out var v, out _) ? v : 0;
            have[HwDbReportKinds.GpuSpecs] = GpuSpecsDb.JsonVersion ?? "";
            var r = await PostAsync("hwdb.php", new JsonObject { ["have"] = have }).ConfigureAwait(false);
            if (r == null) return;
            StoreDatasets(r);
        }
        catch (Exception ex) { Diag.Silent("Telemetry.HwSync", ex); }
    }

    /// <summary>
    /// Stores a hwdb response: each entry of "datasets" ({name, version, sha256, data: base64
    /// tsv.gz, confidence}) through HwDbCache.Write and the confidences through
    /// SetDatasetConfidence; "gpu_specs" (the spec JSON, with "gpu_specs_sig") in GpuSpecsDb's
    /// cache file. The readers are then reloaded. Returns how many sets were stored.
    /// </summary>
    internal static int StoreDatasets(JsonObject r)
    {
        if (P(r, "ok") != null && !Bool(r, "ok")) return 0;
        int stored = 0;
        var conf = new List<KeyValuePair<string, string?>>();
        if (P(r, "datasets") is JsonArray list)
        {
            foreach (var node in list)
            {
                if (node is not JsonObject d) continue;
                var name = Str(d, "name").Trim();
                if (name.Length == 0) continue;
                var c = Str(d, "confidence");
                if (c.Length > 0) conf.Add(new KeyValuePair<string, string?>(name, c));
                var b64 = Str(d, "data");
                // An entry without data only carries its confidence (the set here is current).
                if (b64.Length == 0) continue;
                try
                {
                    var data = Convert.FromBase64String(b64);
                    var sha = Str(d, "sha256").Trim().ToLowerInvariant();
                    if (!string.Equals(HwDbCache.Sha256Hex(data), sha, StringComparison.Ordinal))
                    {
                        Diag.Log("Telemetry", "Warn", "Bỏ qua bộ dữ liệu " + name + ": sha256 không khớp.");
                        continue;
                    }
                    // GuessDb keeps each set it has read (disk, rampart, nafield) until reloaded.
                    if (HwDbCache.Write(name, data, sha, (int)Long(d, "version")) != null) { stored++; GuessDb.Reload(name); }
                }
                catch (FormatException ex) { Diag.Silent("Telemetry.Dataset", ex); }
            }
        }
        HwDbCache.SetDatasetConfidence(conf);
        if (stored > 0)
        {
            CpuOfficialDb.Reload();
            PanelSpecDb.Reload();
            PnpIdDb.Reload();
        }
        if (StoreGpuSpecs(r)) stored++;
        return stored;
    }

    /// <summary>Writes the GPU spec JSON (text or object) to the first writable cache path, with its
    /// .meta (sha, version, signature), and reloads GpuSpecsDb.</summary>
    private static bool StoreGpuSpecs(JsonObject r)
    {
        var node = P(r, HwDbReportKinds.GpuSpecs);
        if (node == null) return false;
        var json = node is JsonValue ? Str(r, HwDbReportKinds.GpuSpecs) : node.ToJsonString();
        if (!GpuSpecsDb.Validate(json, out var count, out var version, out var error) || count == 0)
        {
            Diag.Log("Telemetry", "Warn", "Bỏ qua thông số GPU từ máy chủ: " + error);
            return false;
        }
        var bytes = new UTF8Encoding(false).GetBytes(json);
        var meta = HwDbCache.Sha256Hex(bytes) + "\n" + (version ?? "") + "\n" + Str(r, "gpu_specs_sig") + "\n";
        foreach (var path in GpuSpecsDb.CachePaths)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path + ".tmp", bytes);
                File.Move(path + ".tmp", path, true);
                File.WriteAllText(path + ".meta", meta, new UTF8Encoding(false));
                GpuSpecsDb.Reload();
                return true;
            }
            catch (IOException ex) { Diag.Silent("Telemetry.GpuSpecs", ex); }
            catch (UnauthorizedAccessException ex) { Diag.Silent("Telemetry.GpuSpecs", ex); }
        }
        return false;
    }
}
