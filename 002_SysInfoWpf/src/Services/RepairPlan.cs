using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>What <see cref="SymptomEngine"/> found for one symptom: findings, the steps a fix would
/// take, and the gate that allows or refuses running it.</summary>
internal sealed class RepairPlan
{
    public Symptom Kind { get; set; }
    public RepairGate Gate { get; set; } = RepairGate.Ok;
    /// <summary>The fix may run only when the gate is open.</summary>
    public bool CanRun => Gate == RepairGate.Ok;
    public List<string> Findings { get; } = new();
    public List<string> Steps { get; } = new();
    /// <summary>Runtimes: the missing redistributables.</summary>
    public List<RedistItem> Missing { get; } = new();
    /// <summary>Windows Search: service start type is Disabled / service running.</summary>
    public bool SearchDisabled { get; set; }
    public bool SearchRunning { get; set; }
    /// <summary>Microsoft Store: package folder and status as probed ("" when not found).</summary>
    public string StoreInstallLocation { get; set; } = "";
    public string StoreStatus { get; set; } = "";
}
