namespace SysInfoWpf.Services.Uninstall;

/// <summary>One entry of a deep clean's undo manifest (deep.json): what was removed and what
/// brings it back. Kind is "Folder", "File", "Registry", "RegValue", "Service", "Task" or
/// "Firewall".</summary>
internal sealed class DeepUndo
{
    public string Kind { get; set; } = "";
    public string Root { get; set; } = "";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>The saved key tree, value, task XML or rule properties, as JSON or XML text.</summary>
    public string Data { get; set; } = "";
    /// <summary>Where a moved folder or file was.</summary>
    public string Original { get; set; } = "";
    /// <summary>Where a moved folder or file was put in the backup folder.</summary>
    public string Backup { get; set; } = "";
    /// <summary>The folder or file went to the Recycle Bin, which restores it.</summary>
    public bool Recycled { get; set; }
}
