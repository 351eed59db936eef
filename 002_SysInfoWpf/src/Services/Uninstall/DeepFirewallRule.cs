namespace SysInfoWpf.Services.Uninstall;

/// <summary>A Windows Firewall rule that names an application path.</summary>
internal sealed record DeepFirewallRule(string Name, string App);
