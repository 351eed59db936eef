namespace SysInfoWpf.Services.Uninstall;

/// <summary>A scheduled task: its path under the Tasks root ("\Vendor\Task") and its command.</summary>
internal sealed record DeepTask(string Name, string Command);
