namespace SysInfoWpf.Services;

/// <summary>One GPU as the AI bench sees it: identity, memory and its AI support class.</summary>
public sealed class GpuAiAdapterInfo
{
    public string Name = "";
    public long Luid;
    public uint VendorId;
    public uint DeviceId;
    public string DriverVersion = "";
    public bool IsDiscrete;
    /// <summary>Dedicated video memory in GB (for an iGPU: the small reserved part).</summary>
    public double VramGb;
    /// <summary>System memory the GPU may share, in GB.</summary>
    public double SharedGb;
    public bool HasDedicatedAiCores;
    public GpuAiSupportTier InitialTier;
    public string AiEngineName = "";
    public string AiSupportSummary = "";

    public double TotalAiMemGb => VramGb + SharedGb;
    public string RoleText => IsDiscrete ? "Card rời - dGPU" : "Card tích hợp - iGPU";
    public string DisplayTitle => Name + " (" + RoleText + ")";
}
