namespace SysInfoWpf.Services.Partition;

/// <summary>Both GPT copies of a disk as read by <see cref="GptRecovery.Read"/>.</summary>
public sealed class GptTableInfo
{
    public bool PrimaryValid;
    public bool BackupValid;
    public List<GptEntry>? Primary;
    public List<GptEntry>? Backup;

    /// <summary>The primary table when it is valid, else the backup, else nothing.</summary>
    public List<GptEntry> Best => (PrimaryValid ? Primary : null) ?? (BackupValid ? Backup : null) ?? new();
}
