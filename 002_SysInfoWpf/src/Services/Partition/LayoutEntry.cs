namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Một mục phân vùng trong bố cục MBR/GPT: loại MBR, loại/định danh GPT, tên, vị trí, độ dài và thuộc tính.
/// </summary>
public sealed class LayoutEntry
{
    public byte MbrType = 7;
    public Guid GptType = BasicData;
    /// <summary>
    /// Each instance gets its own random GPT partition id.
    /// </summary>
    public Guid GptId = Guid.NewGuid();
    public string Name = "Basic data partition";
    public long Offset;
    public long Length;
    public ulong Attributes;

    /// <summary>
    /// GptType defaults to BasicData; Recovery is the other predefined type.
    /// </summary>
    public static readonly Guid BasicData = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
    public static readonly Guid Recovery = new("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
}
