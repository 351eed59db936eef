namespace SysInfoWpf.Services;

/// <summary>A Windows service as read by <see cref="ISymptomHost.Service"/>: whether it exists, its
/// Start value (2 automatic, 3 manual, 4 disabled, -1 unknown) and its WMI State text.</summary>
internal sealed class SvcInfo
{
    public static SvcInfo Missing => new() { Exists = false, StartType = -1 };

    public bool Exists { get; set; }
    public int StartType { get; set; } = -1;
    public string State { get; set; } = "";

    public bool Running => string.Equals(State, "Running", System.StringComparison.OrdinalIgnoreCase);
    public bool Disabled => StartType == 4;
}
