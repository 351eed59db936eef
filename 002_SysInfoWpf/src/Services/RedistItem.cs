using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>A missing runtime (VC++ or DirectX) with its official installer.</summary>
internal sealed class RedistItem
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string FileName { get; set; } = "";
    public string[] Args { get; set; } = [];
    public List<string> MissingFiles { get; } = new();
}
