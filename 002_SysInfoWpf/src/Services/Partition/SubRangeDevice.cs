using System.IO;
namespace SysInfoWpf.Services.Partition;

/// <summary>
/// A read-only window [offset, offset + length) of another device, seen from 0. When it owns the
/// inner device it disposes it too (a factory opens one device per window).
/// </summary>
public sealed class SubRangeDevice : IBlockDevice
{
    private readonly IBlockDevice _d;
    private readonly long _base;
    private readonly bool _owns;

    public SubRangeDevice(IBlockDevice d, long offset, long length, bool ownsDevice)
    { _d = d; _base = offset; Length = length; _owns = ownsDevice; }

    public long Length { get; }
    public bool WriteThrough => true;

    public void Read(long o, byte[] b, int n)
    {
        if (o < 0 || o + n > Length) throw new IOException("Đọc ngoài vùng.");
        _d.Read(_base + o, b, n);
    }

    public void Write(long o, byte[] b, int n) => throw new NotSupportedException("Chỉ đọc.");
    public void Flush() { }
    public void Dispose() { if (_owns) _d.Dispose(); }
}
