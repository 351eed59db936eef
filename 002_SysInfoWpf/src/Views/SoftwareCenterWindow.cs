namespace SysInfoWpf.Views;

/// <summary>Static helpers of the software center that the install hub's history page imports
/// with <c>using static</c>.</summary>
internal static class SoftwareCenterWindow
{
}
