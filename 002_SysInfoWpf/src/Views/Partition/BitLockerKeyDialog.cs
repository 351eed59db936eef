using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Views.Partition;

/// <summary>Shows the BitLocker recovery passwords of a volume, with a copy button for each.</summary>
public sealed class BitLockerKeyDialog : PDialog
{
    public BitLockerKeyDialog(Window owner, char letter, List<(string Id, string Password)> keys)
        : base(owner, L("Khóa khôi phục BitLocker ổ ", "BitLocker recovery key for drive ") + letter + ":", L("Đóng", "Close"), 620)
    {
        // Only the Close button is offered.
        Cancel.Visibility = Visibility.Collapsed;
        // With no keys, only the warning is shown and no boxes are built.
        if (keys.Count == 0)
        {
            Text(L("Không đọc được khóa khôi phục (ổ chưa có mật khẩu khôi phục, hoặc cần quyền Administrator).",
                   "No recovery password could be read (the drive has none, or administrator rights are needed)."), 12.5, false, "WarnBrush");
            return;
        }
        Text(L("Cất khóa này ở nơi an toàn NGOÀI máy (giấy, điện thoại) - mất khóa có thể mất dữ liệu.",
               "Keep this key somewhere safe OFF this PC (paper, phone) - losing it can lose the data."), 12.5, false, "WarnBrush");
        foreach (var (id, pw) in keys)
        {
            Text(L("Mã khóa: ", "Key ID: ") + id, 11.5, false, "TextMutedBrush");
            // A read-only TextBox lets the password be selected by hand. Consolas keeps look-alike
            // characters apart.
            var box = new TextBox { Text = pw, IsReadOnly = true, FontSize = 15, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new Thickness(0, 2, 0, 4) };
            var copy = new Button { Content = L("Sao chép", "Copy"), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
            // Clipboard.SetText can throw when another process holds the clipboard. The failure is
            // only logged.
            copy.Click += (_, _) => { try { Clipboard.SetText(pw); } catch (Exception ex) { Services.Diag.Silent("BitLockerKey.Copy", ex); } };
            Body.Children.Add(box);
            Body.Children.Add(copy);
        }
    }
}
