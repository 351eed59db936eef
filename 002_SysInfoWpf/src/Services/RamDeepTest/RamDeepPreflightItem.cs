namespace SysInfoWpf.Services.RamDeepTest;

/// <summary>One line of the boot-time RAM test readiness checklist.</summary>
public sealed class RamDeepPreflightItem
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public RamDeepPreflightStatus Status { get; set; }
    public string Detail { get; set; } = "";

    public override string ToString() => $"[{Status}] {Name}{(Detail.Length > 0 ? ": " + Detail : "")}";
}
