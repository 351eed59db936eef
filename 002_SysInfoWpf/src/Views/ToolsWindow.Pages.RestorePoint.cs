using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Repair": create a system restore point (AutoUpdateService).</summary>
public sealed partial class ToolsWindow
{
    partial void AddRestorePointButton(WrapPanel row, TextBox log)
        => Act(row, log, "BtnCreateRestorePoint", L("Tạo điểm khôi phục", "Create a restore point"), async () =>
            await Task.Run(() => AutoUpdateService.CreateRestorePoint("EVVOVO"))
                ? L("✔ Đã tạo điểm khôi phục.", "✔ Restore point created.")
                : L("✖ Không tạo được điểm khôi phục (System Protection tắt hoặc thiếu quyền).", "✖ Could not create a restore point (System Protection off or no rights)."));
}
