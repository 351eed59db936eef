namespace SysInfoWpf.Services.Partition;

/// <summary>One used entry of a GPT partition array (as read by <see cref="GptRecovery"/>).</summary>
public sealed class GptEntry
{
    public Guid TypeGuid;
    public Guid UniqueGuid;
    public long FirstLba;
    public long LastLba;          // inclusive
    public string Name = "";

    public long Offset(int sector) => FirstLba * sector;
    public long Size(int sector) => (LastLba - FirstLba + 1) * sector;

    /// <summary>Readable name of the partition type GUID.</summary>
    public string TypeText => TypeGuid.ToString().ToLowerInvariant() switch
    {
        "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "Basic data",
        "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "Recovery",
        "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "EFI",
        "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "MSR",
        "0fc63daf-8483-4772-8e79-3d69d8477de4" => "Linux",
        _ => "{" + TypeGuid + "}",
    };
}
