namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Rough time a queue will take to apply: table and label edits take seconds, operations that
/// move or copy data take their bytes at a plain 150 MB/s (read and write of a move counted once each).
/// </summary>
public static class ApplyEstimate
{
    private const double BytesPerSecond = 150e6;

    public static double Seconds(IEnumerable<PartitionOperation> ops)
    {
        double s = 0;
        foreach (var o in ops)
        {
            long data = o.EstimatedCopyBytes > 0 ? o.EstimatedCopyBytes : Math.Max(o.OldSize, o.NewSize);
            s += o.Kind switch
            {
                OpKind.Move or OpKind.Merge => 5 + 2.0 * data / BytesPerSecond,
                OpKind.CopyPartition or OpKind.CopyDisk or OpKind.ConvertFat or OpKind.ReformatKeepData
                    or OpKind.NtfsToFat32 or OpKind.ChangeClusterKeep => 10 + 2.0 * data / BytesPerSecond,
                OpKind.WipePartition => 5 + data / BytesPerSecond,
                OpKind.Format => o.FullFormat ? 10 + data / BytesPerSecond : 10,
                OpKind.Resize or OpKind.Split => o.ShrinksLeft ? 10 + data / BytesPerSecond : 15,
                OpKind.ConvertToNtfs or OpKind.Mbr2Gpt or OpKind.RebuildBoot or OpKind.ConvertKeep or OpKind.DynamicToBasic => 60,
                _ => 5,
            };
        }
        return s;
    }

    /// <summary>"about 2 min" style, for the queue footer.</summary>
    public static string Short(IEnumerable<PartitionOperation> ops)
    {
        var list = ops.ToList();
        if (list.Count == 0) return "";
        return PartitionText.T("Ước tính: ") + Span(Seconds(list));
    }

    /// <summary>One sentence for the confirm dialog.</summary>
    public static string Text(IEnumerable<PartitionOperation> ops)
    {
        var list = ops.ToList();
        return PartitionText.T("Thời gian ước tính: ") + Span(Seconds(list)) + " · " + list.Count + " " + PartitionText.T("thao tác");
    }

    private static string Span(double s) =>
        s < 60 ? "< 1 min" : s < 3600 ? $"~{Math.Ceiling(s / 60):0} min" : $"~{s / 3600:0.0} h";
}
