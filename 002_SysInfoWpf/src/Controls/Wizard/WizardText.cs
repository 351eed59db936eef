using SysInfoWpf.Services;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>Bilingual texts of the shared Pick → Review → Run wizard, read in the current UI language.</summary>
public static class WizardText
{
    public static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static string StepPick => L("Chọn", "Pick");
    public static string StepReview => L("Kiểm tra", "Review");
    public static string StepRun => L("Thực hiện", "Run");
    public static string StepOf(int pos, int total) => L($"Bước {pos}/{total}", $"Step {pos} of {total}");
    public static string BackToPick => L("Về bước chọn (giữ nguyên các mục đã chọn)", "Back to picking (your selection is kept)");
    public static string Categories => L("Danh mục", "Categories");
    public static string More => L("Thêm ▾", "More ▾");
    public static string MoreTip => L("Các danh mục khác", "More categories");
    public static string ClearSearch => L("Xoá tìm kiếm", "Clear search");
    public static string Loading => L("Đang tải…", "Loading…");
    public static string NoMatch => L("Không có mục nào trong danh mục này.", "Nothing in this category.");
    public static string NoResults(string q) => L($"Không tìm thấy \"{q}\".", $"No results for \"{q}\".");
    public static string NoneSelected => L("Chưa chọn mục nào", "Nothing selected");
    public static string Continue => L("Tiếp tục", "Continue");
    public static string ViewProgress => L("Xem tiến độ", "View progress");
    public static string ViewProgressTip => L("Đang chạy — mở trang tiến độ", "Running — open the progress page");
    public static string DoneBusyTip => L("Đợi lượt chạy xong", "Wait for the run to finish");
    public static string ShowError => L("Xem lỗi", "Show error");
    public static string HideError => L("Ẩn lỗi", "Hide error");

    /// <summary>Default status text of an item state.</summary>
    public static string Kind(WizardItemKind k) => k switch
    {
        WizardItemKind.Pending => L("Chưa chạy", "Not started"),
        WizardItemKind.Waiting => L("Đang chờ", "Waiting"),
        WizardItemKind.Running => L("Đang chạy…", "Running…"),
        WizardItemKind.Done => L("Xong", "Done"),
        WizardItemKind.Skipped => L("Bỏ qua", "Skipped"),
        WizardItemKind.Failed => L("Lỗi", "Failed"),
        _ => L("Đã dừng", "Stopped"),
    };
}
