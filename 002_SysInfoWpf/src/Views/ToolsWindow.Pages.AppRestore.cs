using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Bloatware": reinstall Windows apps removed by mistake
/// (AppRestoreService: re-register the package still on the machine, else the Store copy).</summary>
public sealed partial class ToolsWindow
{
    partial void AddAppRestore(StackPanel p, TextBox log)
    {
        // The catalog is read once when the page is built, and both buttons share it. Each run
        // calls CheckAsync again before reading Installed.
        var items = AppRestoreService.Catalog();
        var row = Section(p, L("Cài lại ứng dụng đã gỡ", "Reinstall removed apps"),
            L("Máy tính, Ảnh, Store, Paint, Notepad… lỡ tay xóa thì cài lại bản chính chủ.", "Calculator, Photos, Store, Paint, Notepad… removed by mistake: reinstall the genuine app."), "PnlAppRestore");
        Act(row, log, "BtnAppRestoreCheck", L("Kiểm tra ứng dụng còn thiếu", "Check for missing apps"), async () =>
        {
            if (!await AppRestoreService.CheckAsync(items)) return L("Không đọc được danh sách ứng dụng.", "Could not read the app list.");
            var missing = items.Where(i => !i.Installed).ToList();
            return missing.Count == 0 ? L("Đủ cả, không thiếu ứng dụng nào.", "Nothing is missing.")
                : L("Còn thiếu: ", "Missing: ") + string.Join(", ", missing.Select(i => i.Name));
        });
        Act(row, log, "BtnAppRestoreAll", L("Cài lại ứng dụng còn thiếu", "Reinstall the missing apps"), async () =>
        {
            if (!await AppRestoreService.CheckAsync(items)) return L("Không đọc được danh sách ứng dụng.", "Could not read the app list.");
            var missing = items.Where(i => !i.Installed).ToList();
            if (missing.Count == 0) return L("Đủ cả, không thiếu ứng dụng nào.", "Nothing is missing.");
            var sb = new StringBuilder();
            // Apps are restored one after another in catalog order. Progress reaches the log as it
            // happens, and the summary is returned at the end.
            foreach (var it in missing)
            {
                var step = await AppRestoreService.RestoreAsync(it, new Progress<string>(s => Write(log, it.Name + ": " + s)));
                // An item's Message, when set, follows its step result after a dash.
                sb.Append(it.Name).Append(": ").Append(step).Append(string.IsNullOrEmpty(it.Message) ? "" : " — " + it.Message).Append('\n');
            }
            return sb.ToString();
        });
    }
}
