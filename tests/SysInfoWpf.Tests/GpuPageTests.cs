using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using SysInfoWpf.Services;
using Xunit;

namespace SysInfoWpf.Tests;

// GPU page: the card's help keys and the "resync hardware data" dataset store.
public class GpuPageTests
{
    static byte[] Gz(string text)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest))
            gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    [Fact]
    public void HardwareSync_StoresDatasetsAndConfidencesThenReloadsReaders()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gpupage-" + Guid.NewGuid().ToString("N"));
        var old = HwDbCache.OverrideDir;
        HwDbCache.OverrideDir = dir;
        try
        {
            // The reader caches the empty set it finds before the sync.
            Assert.Null(GuessDb.Find(GuessDb.Disk, "Samsung SSD 970 EVO Plus"));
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

            Assert.Equal(1, AppTelemetryService.StoreDatasets(r));

            Assert.Equal("Samsung", GuessDb.Get(GuessDb.Find(GuessDb.Disk, "Samsung SSD 970 EVO Plus"), "Maker"));
            Assert.True(HwDbCache.TryGetMeta(GuessDb.Disk, out _, out var version, out _));
            Assert.Equal(7, version);
            Assert.True(HwDbCache.IsEstimatedDataset(GuessDb.Disk));
            Assert.False(HwDbCache.TryGetMeta("cpu", out _, out _, out _));
        }
        finally
        {
            HwDbCache.OverrideDir = old;
            GuessDb.Reload(GuessDb.Disk);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
