using System;

namespace SysInfoWpf.Services;

/// <summary>Start-up choices of the install hub.</summary>
internal static class HubStartLogic
{
    /// <summary>Threads for the start-up registry/detection scan: half the cores, 1 to 4.</summary>
    public static int ScanThreads(int cores) => Math.Clamp(cores / 2, 1, 4);
}
