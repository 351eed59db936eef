/*
 * Two plain data holders with public, mutable fields and no behavior: GpuArchProfile carries the
 * descriptive text and generation numbers for one architecture class, and GpuPillarInfo carries
 * the resolved facts for one detected GPU. String fields start as empty strings, so an unset field
 * formats as blank text.
 */
namespace SysInfoWpf;

/// <summary>One architecture class with its established pillar wording.</summary>
public sealed class GpuArchProfile
{
    public string Key = string.Empty;
    public string Architecture = string.Empty;
    public string Die = string.Empty;
    public string Process = string.Empty;
    public uint Vendor;
    /// <summary>
    /// Nullable here, while GpuPillarInfo.ComputeCapability defaults to an empty string, so in the
    /// profile null stands for no value.
    /// </summary>
    public string? ComputeCapability;
    public string TensorLabel = string.Empty;
    public string RtLabel = string.Empty;
    /// <summary>
    /// Unset generations read as 0 here, while the matching GpuPillarInfo fields are nullable and
    /// start as null.
    /// </summary>
    public int TensorGen;
    public int RtGen;
    public bool IntegratedByDefault;
    public string DirectX = string.Empty;
    public string Vulkan = string.Empty;
    public string OpenGl = string.Empty;
    public string OpenCl = string.Empty;
    public string Display = string.Empty;
    public string VideoEngine = string.Empty;
    public string Codecs = string.Empty;
    public string DgpuMemory = string.Empty;
    public string DgpuPcie = string.Empty;
    public string AiFrameworks = string.Empty;
}

/// <summary>Resolved architecture facts for one detected GPU.</summary>
public sealed class GpuPillarInfo
{
    public string ProfileKey = string.Empty;
    public string ChipDie = string.Empty;
    public string ProcessText = string.Empty;
    public string ComputeCapability = string.Empty;
    public int? TensorGen;
    public int? RtGen;
    public string ShaderUnitLabel = string.Empty;
    public bool IsWorkstation;
    public string EccText = string.Empty;
    public string TgpText = string.Empty;
    public string PcieText = string.Empty;
    public string AiTopsText = string.Empty;
    public string VideoEngine = string.Empty;
    public string Codecs = string.Empty;
    public string Display = string.Empty;
    public string DirectX = string.Empty;
    public string Vulkan = string.Empty;
    public string OpenGl = string.Empty;
    public string OpenCl = string.Empty;
    public string AiFrameworks = string.Empty;
    public string IsvText = string.Empty;
}
