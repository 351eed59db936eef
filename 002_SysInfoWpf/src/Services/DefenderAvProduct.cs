namespace SysInfoWpf.Services;

/// <summary>One antivirus product registered with Windows Security Center (root\SecurityCenter2).</summary>
public sealed class DefenderAvProduct
{
    /// <summary>productState; bits 12-15 = 1 means active (DefenderLogic.IsAvActive).</summary>
    public int State { get; set; }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}
