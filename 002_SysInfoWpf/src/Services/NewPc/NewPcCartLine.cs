using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Services.NewPc;

/// <summary>One selected task ready to run — the task plus (when a group inherits one) the group's saved answer.</summary>
public sealed record NewPcCartLine(NewPcTask Task, NewPcCartGroup Group)
{
    /// <summary>
    /// This reads Task directly, so every line must carry a non-null Task.
    /// </summary>
    public string Id => Task.Id;
}
