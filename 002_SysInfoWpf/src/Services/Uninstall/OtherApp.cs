using System.Collections.Generic;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>Another installed program and the paths its uninstall entry points to, so folders and
/// keys it still uses are marked as shared.</summary>
internal sealed record OtherApp(string Name, string Publisher, IReadOnlyList<string> Paths);
