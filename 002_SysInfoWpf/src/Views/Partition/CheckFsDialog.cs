/*
 * Runs chkdsk on one drive letter in a separate process and shows its combined output in a
 * read-only box. The user picks check-only or check-and-fix; for a fix, Validate asks how to
 * handle a drive in use and turns the answer into text written to chkdsk's standard input. The
 * process runs on a worker task, and the result is posted back through the Dispatcher, where the
 * Run button is enabled again.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using Wpf.Ui.Controls;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Button = System.Windows.Controls.Button;
using ButtonAppearance = Wpf.Ui.Controls.ButtonAppearance;
using CheckBox = System.Windows.Controls.CheckBox;
using RadioButton = System.Windows.Controls.RadioButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace SysInfoWpf.Views.Partition;

/// <summary>Kiểm tra / sửa lỗi hệ thống tệp ổ đĩa (chkdsk). Luôn chạy ngoài tiến trình (chkdsk khống chế ổ).</summary>
public sealed class CheckFsDialog : PDialog
{
    private readonly char _l;
    private readonly RadioButton _only, _fix;
    private readonly TextBox _out;
    private readonly bool _sys;

    public CheckFsDialog(Window owner, char letter, bool isSystem)
        : base(owner, L("Kiểm tra hệ thống tệp ổ ", "Check file system of drive ") + letter + ":", L("Chạy", "Run"), 640)
    {
        // The letter is stored upper-case and used both in the chkdsk arguments and in the
        // messages.
        _l = char.ToUpperInvariant(letter); _sys = isSystem;
        _only = new RadioButton { Content = L("Chỉ kiểm tra (không sửa, chạy được ngay)", "Check only (no repair, runs now)"), IsChecked = true, Margin = new Thickness(0, 4, 0, 2) };
        _fix = new RadioButton { Content = L("Kiểm tra và sửa lỗi (/f)", "Check and fix errors (/f)"), Margin = new Thickness(0, 2, 0, 6) };
        foreach (var r in new[] { _only, _fix }) { r.SetResourceReference(ForegroundProperty, "TextBrush"); Body.Children.Add(r); }
        if (isSystem)
            Text(L("Ổ đang chạy Windows: sửa lỗi sẽ được lên lịch vào lần khởi động lại tới.", "This is the running Windows drive: a repair is scheduled for the next restart."), 12, false, "WarnBrush");
        _out = new TextBox { IsReadOnly = true, Height = 260, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0) };
        Body.Children.Add(_out);
    }

    protected override bool Validate()
    {
        var fix = _fix.IsChecked == true;   // người dùng có muốn SỬA (/f)?
        string input = "";
        // Check-only leaves input empty, so nothing is written and chkdsk only sees a closed input
        // stream.
        if (fix)
        {
            if (_sys)
            {
                if (!Ask("Ổ " + _l + ": đang chạy Windows - không sửa ngay được. Lên lịch kiểm tra và sửa vào lần khởi động lại tới?", Title)) return false;
                // "Y" answers chkdsk's question about checking at the next restart, since the
                // running Windows drive cannot be repaired now.
                input = "Y\r\n";
            }
            else
            {
                var r = YesNoCancel("Nếu ổ " + _l + ": đang được chương trình khác mở, cần NGẮT ổ để sửa (các chương trình đó có thể mất dữ liệu chưa lưu).\n" +
                                    "Có: buộc ngắt và sửa ngay · Không: lên lịch sửa khi khởi động lại", Title, MessageBoxImage.Question);
                if (r == MessageBoxResult.Cancel) return false;
                // Yes sends "Y" to force the dismount and repair now; No sends "N" to refuse the
                // dismount and then "Y" to accept a check at the next restart.
                input = r == MessageBoxResult.Yes ? "Y\r\n" : "N\r\nY\r\n";
            }
        }
        // Disabled so a second chkdsk cannot start during this one; both completion paths below
        // turn it back on.
        Ok.IsEnabled = false;
        _out.Text = "Đang chạy chkdsk " + _l + ":" + (fix ? " /f" : "") + " ...\n";
        // For example drive d with fix chosen gives "D: /f"; check-only gives just "D:".
        string args = _l + ":" + (fix ? " /f" : "");
        _ = Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo("chkdsk.exe", args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var pr = Process.Start(psi)!;
                if (input.Length > 0) pr.StandardInput.Write(input);
                // With input closed, any further prompt reads end of input instead of waiting for
                // an answer.
                pr.StandardInput.Close();
                // Standard error is drained concurrently while standard output is read, so neither
                // pipe fills and stalls the process; the error text is appended after the output.
                var err = pr.StandardError.ReadToEndAsync();
                var output = pr.StandardOutput.ReadToEnd() + err.GetAwaiter().GetResult();
                pr.WaitForExit();
                var code = pr.ExitCode;
                // Controls may only be touched on the dispatcher thread; the IsLoaded check skips
                // the update if the dialog closed meanwhile.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!IsLoaded) return;
                    _out.Text += output + "\n(mã kết thúc " + code + ")";
                    _out.ScrollToEnd();
                    Ok.IsEnabled = true;
                });
            }
            catch (Exception ex)
            {
                // Failures such as the process not starting are logged and shown in the output
                // box.
                Diag.Silent("CheckFsDialog.Chkdsk", ex);
                Dispatcher.BeginInvoke(() =>
                {
                    if (!IsLoaded) return;
                    _out.Text += L("Lỗi: ", "Error: ") + Diag.UserReason(ex);
                    Ok.IsEnabled = true;
                });
            }
        });
        return false; // giữ hộp thoại mở để xem kết quả chkdsk
    }
}
