namespace SysInfoWpf.Services;

/// <summary>How well a GPU can run AI work: from none, through shader-only, to dedicated matrix cores.</summary>
public enum GpuAiSupportTier
{
    None = 0,
    /// <summary>Same as <see cref="None"/>: no usable AI support.</summary>
    NoAiSupport = None,
    BasicShader,
    ShaderAccelerated,
    DedicatedTensor,
}
