namespace SysInfoWpf.Services.Phien5;

/// <summary>The install hub's AI-search helpers (imported with <c>using static</c> by the hub window).</summary>
internal static class HubSearchAi
{
}
