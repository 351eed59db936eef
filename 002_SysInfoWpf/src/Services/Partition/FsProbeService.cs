/*
 * Fills in missing or RAW file-system names on data partitions by reading the raw bytes at each
 * partition's start and passing them to PartitionLabels.Probe. Each disk with candidates is opened
 * once, and a non-empty probe result overwrites FileSystem. Failures on a single partition or a
 * whole disk are logged through Diag.Silent and skipped.
 */
using SysInfoWpf.Services;

namespace SysInfoWpf.Services.Partition;

public static class FsProbeService
{
    const int Chunk = 256 * 1024;

    public static void Apply(IReadOnlyList<DiskLayout> disks) {
        foreach (DiskLayout d in disks) {
            List<PartInfo> parts = d.Parts.Where(p => p.Kind == PartKind.Data && p.Size > 0
                                                && (string.IsNullOrEmpty(p.FileSystem) ||
                                                    p.FileSystem.Equals("RAW", StringComparison.OrdinalIgnoreCase))).ToList();
            if (parts.Count == 0) continue;
            try {
                using PhysicalDiskDevice dev = new(d.Number, d.Size, Math.Max(512, d.SectorSize));
                foreach (PartInfo p in parts) {
                    // Reads up to 256 KiB, rounded down to whole 4096-byte blocks. For example, a
                    // 10,000-byte partition reads 8192 bytes, and a 3,000-byte one rounds to 0 and
                    // is skipped.
                    int len = (int)Math.Min(Chunk, p.Size) / 4096 * 4096;
                    if (len < 4096) continue;
                    byte[] header = new byte[len];
                    try {
                        dev.Read(p.Offset, header, len);
                        string fs = PartitionLabels.Probe(header);
                        if (fs.Length > 0) p.FileSystem = fs;
                    }
                    catch (Exception ex) { Diag.Silent("WinDiskDevice.Catch", ex); }
                }
            } catch (Exception ex) { Diag.Silent("WinDiskDevice.Catch", ex); }
        }
    }
}
