using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SysInfoWpf.Services;
using Xunit;

namespace SysInfoWpf.Tests;

// GPU page: the card's help keys and the "resync hardware data" dataset store.
public class GpuPageTests
{
    static byte[] Gz(string text)
    {
        using var ms = new MemoryStream();
        // The inner using closes the GZipStream before ToArray, so the gzip footer is written;
        // reading the stream earlier would give truncated data.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest))
            gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    [Fact]
    public void CardTiles_HelpKeysResolveToTextsAndSource()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "002_SysInfoWpf", "src", "GpuDashboardCard.xaml"))) dir = dir.Parent!;
        var xaml = File.ReadAllText(Path.Combine(dir.FullName, "002_SysInfoWpf", "src", "GpuDashboardCard.xaml"));
        var keys = Regex.Matches(xaml, "GpuHelp\\.Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("temp", keys);
        Assert.Contains("vramcap", keys);
        var igpu = new GpuInfo { Name = "Intel Iris Xe Graphics", IsDedicatedGpu = false };
        var dgpu = new GpuInfo { Name = "NVIDIA GeForce RTX 4060", IsDedicatedGpu = true };
        // Each key is checked against both an integrated and a dedicated card, because the text
        // key can differ per card.
        foreach (var key in keys)
            foreach (var gpu in new[] { igpu, dgpu })
            {
                var textKey = GpuHelpConverter.TextKeyFor(key, gpu);
                Assert.False(string.IsNullOrEmpty(GpuHelpText.T(textKey + ".title")), textKey);
                Assert.False(string.IsNullOrEmpty(GpuHelpText.T(textKey + ".tech")), textKey);
                GpuHelpConverter.SourceInfoFor(key, gpu, out var source, out _);
                Assert.False(string.IsNullOrEmpty(source), key);
            }
        // An integrated GPU's temperature is the SoC package reading, with its own texts and source.
        Assert.Equal("temp.soc", GpuHelpConverter.TextKeyFor("temp", igpu));
        GpuHelpConverter.SourceInfoFor("temp", igpu, out var soc, out _);
        Assert.Equal(GpuHelpText.T("srctext.soc"), soc);
    }

    [Fact]
    public void HardwareSync_StoresDatasetsAndConfidencesThenReloadsReaders()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gpupage-" + Guid.NewGuid().ToString("N"));
        var old = HwDbCache.OverrideDir;
        // A fresh temporary folder makes the store start empty and keeps the user's cache
        // untouched; the finally block restores it.
        HwDbCache.OverrideDir = dir;
        try
        {
            // The reader caches the empty set it finds before the sync.
            Assert.Null(GuessDb.Find(GuessDb.Disk, "Samsung SSD 970 EVO Plus"));
            // The spaced, mixed-case model name looked up below still finds this key, so Find
            // matches across case and spaces.
            var disk = Gz("Key\tMaker\nSAMSUNGSSD970EVOPLUS\tSamsung\n");
            var cpu = Gz("Vendor\tName\tKey\n");
            var r = new JsonObject
            {
                ["ok"] = true,
                ["datasets"] = new JsonArray(
                    new JsonObject
                    {
                        ["name"] = GuessDb.Disk, ["version"] = 7, ["sha256"] = HwDbCache.Sha256Hex(disk),
                        ["data"] = Convert.ToBase64String(disk), ["confidence"] = "estimated",
                    },
                    // A set whose bytes do not match its sha is not stored.
                    new JsonObject
                    {
                        ["name"] = "cpu", ["version"] = 2, ["sha256"] = new string('0', 64),
                        ["data"] = Convert.ToBase64String(cpu),
                    }),
            };

            // Only the disk set counts; the cpu set fails its sha check.
            Assert.Equal(1, AppTelemetryService.StoreDatasets(r));

            // The miss cached above is gone without an explicit reload, so storing a set must
            // reload its reader.
            Assert.Equal("Samsung", GuessDb.Get(GuessDb.Find(GuessDb.Disk, "Samsung SSD 970 EVO Plus"), "Maker"));
            Assert.True(HwDbCache.TryGetMeta(GuessDb.Disk, out _, out var version, out _));
            Assert.Equal(7, version);
            Assert.True(HwDbCache.IsEstimatedDataset(GuessDb.Disk));
            // A rejected set leaves no metadata behind.
            Assert.False(HwDbCache.TryGetMeta("cpu", out _, out _, out _));
        }
        finally
        {
            HwDbCache.OverrideDir = old;
            // Reloading after the folder is restored keeps later tests from reading this temporary
            // dataset.
            GuessDb.Reload(GuessDb.Disk);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
