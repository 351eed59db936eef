using System.Threading;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Repair": network diagnosis and traceroute (NetworkDiagService).</summary>
public sealed partial class ToolsWindow
{
    partial void AddNetDiagButtons(WrapPanel row, TextBox log)
    {
        // No target and CancellationToken.None are passed, so a run can't be stopped from this
        // page. Traceroute works the same way.
        Act(row, log, "BtnRepairNetDiag", L("Chẩn đoán mạng", "Diagnose the network"), async () =>
            NetworkDiagLogic.Format(await NetworkDiagService.RunAsync(null, CancellationToken.None), false), main: true);
        Act(row, log, "BtnRepairNetTrace", L("Dò đường mạng (traceroute)", "Traceroute"), async () =>
            NetworkDiagLogic.FormatTrace(await NetworkDiagService.TraceAsync(null, CancellationToken.None)));
    }
}
