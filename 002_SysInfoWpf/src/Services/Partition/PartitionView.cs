namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Cửa sổ một phân vùng nhìn như thiết bị 0-based: ghi ngoài [0, Length) là chặn -
/// dùng bọc phía ghi để không thể ghi lọt ra ngoài phân vùng.
/// </summary>
public sealed class PartitionView : IBlockDevice
{
    private readonly IBlockDevice _d;
    private readonly long _b;

    public PartitionView(IBlockDevice d, long baseOffset, long length)
    { _d = d; _b = baseOffset; Length = length; }

    public long Length { get; }
    public bool WriteThrough => _d.WriteThrough;

    public void Read(long o, byte[] b, int n)
    {
        if (o < 0 || o + n > Length + 4096) throw new System.IO.IOException("Đọc ngoài phân vùng.");
        _d.Read(_b + o, b, n);
    }

    public void Write(long o, byte[] b, int n)
    {
        // A write must end at or before Length. Offset o maps to _b + o on the underlying device.
        if (o < 0 || o + n > Length) throw new System.IO.IOException("Ghi ngoài phân vùng - ĐÃ CHẶN.");
        _d.Write(_b + o, b, n);
    }

    public void Flush() => _d.Flush();   // KHÔNG dispose thiết bị gốc
    /// <summary>
    /// Does nothing, because the view does not own _d.
    /// </summary>
    public void Dispose() { }
}
