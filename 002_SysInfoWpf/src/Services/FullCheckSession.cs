using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services;

/// <summary>One Full Check session: the machine, the technician, the steps with their verdicts
/// and an optional battery reading. Stored by FullCheckStore.</summary>
public sealed class FullCheckSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public string DeviceLabel { get; set; } = "";
    public string Technician { get; set; } = "";
    public List<FullCheckStep> Steps { get; set; } = new();
    public BatteryHealthRecord? BatteryHealth { get; set; }

    /// <summary>Steps that got a verdict (passed, failed or skipped).</summary>
    [JsonIgnore] public int Finished => Steps.Count(s => s.Verdict != CheckVerdict.Pending);
    [JsonIgnore] public int Passed => Steps.Count(s => s.Verdict == CheckVerdict.Passed);
    [JsonIgnore] public int Failed => Steps.Count(s => s.Verdict == CheckVerdict.Failed);
}
