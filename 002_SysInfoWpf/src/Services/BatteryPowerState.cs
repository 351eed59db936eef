/*
 * Holds a snapshot of battery power settings; defaults apply until each property is assigned.
 */
namespace SysInfoWpf.Services;

/// <summary>
/// Snapshot of battery-related power settings: processor boost modes, energy
/// saver threshold and the low/reserve/critical battery levels and actions.
/// </summary>
public sealed class BatteryPowerState
{
    public ProcessorBoostMode BoostOnBattery { get; set; } = ProcessorBoostMode.Aggressive;
    public ProcessorBoostMode BoostPluggedIn { get; set; } = ProcessorBoostMode.Aggressive;
    public int BoostAttributesRaw { get; set; } = 1;
    public bool BoostSettingUnlocked { get; set; }
    public bool UltimateActive { get; set; }

    /// <summary>
    /// Turbo counts as off only when the on-battery boost mode is Disabled.
    /// </summary>
    public bool IsTurboDisabledOnBattery => BoostOnBattery == ProcessorBoostMode.Disabled;

    public int EnergySaverThresholdDc { get; set; } = 100;
    public bool LowerBrightnessOnSaver { get; set; } = true;
    /// <summary>
    /// A threshold of 100 or more means energy saver is always on, and with the default of 100 a
    /// fresh snapshot reports it that way.
    /// </summary>
    public bool AlwaysUseEnergySaver => EnergySaverThresholdDc >= 100;

    public int LowBatteryLevelDc { get; set; } = 10;
    public int ReserveBatteryLevelDc { get; set; } = 7;
    public int CriticalBatteryLevelDc { get; set; } = 5;
    public bool LowBatteryNotificationEnabled { get; set; } = true;
    public int CriticalBatteryActionDc { get; set; } = 2;
    public bool LowBatteryNotificationOptimized { get; set; }
    public bool HasPolicyOverride { get; set; }
}
