namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Silent level of an installer: Full (no UI) or Progress (progress window only).</summary>
public enum SilentLevel
{
    Full,
    Progress,
}
