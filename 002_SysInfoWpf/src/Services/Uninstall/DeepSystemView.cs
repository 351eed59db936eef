using System.Collections.Generic;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>The machine's services, scheduled tasks and firewall rules, read once
/// (<see cref="DeepSystem.ReadSystem"/>) and handed to the scan.</summary>
internal sealed class DeepSystemView
{
    public List<DeepService> Services { get; } = new();
    public List<DeepTask> Tasks { get; } = new();
    public List<DeepFirewallRule> Firewall { get; } = new();
}
