namespace SysInfoWpf.Services.Profiles;

/// <summary>One item of a modified profile that differs from its sealed hash (key "kind:id").</summary>
public sealed record ProfileDiff(ProfileDiffKind Kind, string Key, string Vi, string En);
