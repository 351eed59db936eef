/*
 * Lists BitLocker volumes by running a PowerShell query on a worker task, then builds one row per
 * volume showing its status and action buttons. Reload clears the list, shows a waiting line, and
 * passes the exit code, JSON output and error text to Fill, which parses the JSON and adds the
 * rows. Each action button asks for confirmation, runs its own PowerShell command, reports the
 * outcome and then calls Reload, so every row is rebuilt from fresh status. The recovery key
 * button reads the keys for the drive letter and opens BitLockerKeyDialog with them.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using Wpf.Ui.Controls;
using UserControl = System.Windows.Controls.UserControl;

using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Clipboard = System.Windows.Clipboard;
using DragDrop = System.Windows.DragDrop;

using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Button = System.Windows.Controls.Button;
using ButtonAppearance = Wpf.Ui.Controls.ButtonAppearance;
using CheckBox = System.Windows.Controls.CheckBox;
using Border = System.Windows.Controls.Border;

namespace SysInfoWpf.Views.Partition;

/// <summary>Quản lý BitLocker (tạm dừng / tiếp tục bảo vệ, tắt + giải mã). Cần quyền Admin.</summary>
public sealed class BitLockerManagerDialog : PDialog
{
    /// <summary>
    /// Holds the rows; Reload and Fill clear and refill it on every refresh.
    /// </summary>
    readonly StackPanel _list = new StackPanel();
    public BitLockerManagerDialog(Window owner) : base(owner, "Quản lý BitLocker", "Đóng", 700)
    {
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        Cancel.Visibility = Visibility.Collapsed;
        Text("Trạng thái BitLocker của các ổ (lệnh Windows Get-BitLockerVolume). Thao tác chạy ngay sau khi bạn xác nhận.", 12.5, false, "TextBrush");
        Body.Children.Add(_list);
        // The first query starts only once the dialog is shown; later refreshes come from the
        // action buttons.
        Loaded += (_, _) => Reload();
    }
    async void Reload()
    {
        _list.Children.Clear();
        _list.Children.Add(new TextBlock { Text = "Đang đọc..." });
        try
        {
            // The [string] casts turn the status enums into their names, which Fill compares with
            // "FullyDecrypted" and "On". The query runs on a worker task so the window stays
            // responsive while PowerShell works.
            var r = await Task.Run(() => DiskPartitionManagerService.RunPs("@(Get-BitLockerVolume | Select-Object MountPoint,@{n='VolumeStatus';e={[string]$_.VolumeStatus}},@{n='ProtectionStatus';e={[string]$_.ProtectionStatus}},@{n='LockStatus';e={[string]$_.LockStatus}},EncryptionPercentage) | ConvertTo-Json -Compress", 60000));
            // The dialog may have been closed while PowerShell ran; in that case the list is left
            // alone.
            if (!IsLoaded) return;
            Fill(r.Code, r.Output, r.Error);
        }
        catch (Exception ex) { Diag.Silent("BitLockerManagerDialog.Reload", ex); if (!IsLoaded) return; Fill(-1, string.Empty, ex.Message); }
    }
    void Fill(int code, string json, string err)
    {
        _list.Children.Clear();
        // A non-zero exit code and empty output both count as failure; the PowerShell or exception
        // error text is shown instead of rows.
        if (code != 0 || string.IsNullOrWhiteSpace(json))
        {
            _list.Children.Add(new TextBlock { Text = "Không đọc được BitLocker (máy không có BitLocker hoặc thiếu quyền): " + err, TextWrapping = TextWrapping.Wrap });
            return;
        }
        // If parsing fails, the catch below logs it and shows the reason after any rows already
        // added.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A single volume may arrive as one JSON object rather than an array, so it is wrapped
            // in a one-item list and both shapes go through the same loop.
            var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : [doc.RootElement];
            foreach (var e in arr)
            {
                // Missing properties become empty strings, so a partial object still produces a
                // row.
                string mount = e.TryGetProperty("MountPoint", out var v1) ? v1.ToString() : "";
                string st = e.TryGetProperty("VolumeStatus", out var v2) ? v2.ToString() : "";
                string prot = e.TryGetProperty("ProtectionStatus", out var v3) ? v3.ToString() : "";
                string lk = e.TryGetProperty("LockStatus", out var v4) ? v4.ToString() : "";
                string pct = e.TryGetProperty("EncryptionPercentage", out var v5) ? v5.ToString() : "";
                var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
                var info = new TextBlock { Text = mount + "  ·  mã hóa " + pct + "%  ·  trạng thái " + st + "  ·  bảo vệ " + prot + "  ·  " + lk, Width = 420, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }; info.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush"); row.Children.Add(info);
                // A mount point such as "C:\" becomes "C:"; a folder mount point stays longer than
                // two characters and gets no recovery key button below.
                string drive = mount.TrimEnd('\\');
                // Doubles single quotes so the path stays inside the single-quoted PowerShell
                // literal.
                var d = drive.Replace("'", "''");
                // Fully decrypted volumes get only the info text; the others get suspend or
                // resume, then decrypt, then for drive letters the key button, in that order.
                if (st != "FullyDecrypted")
                {
                    // Any protection status other than "On" offers Resume instead; Suspend uses
                    // -RebootCount 1 so protection returns after one restart.
                    if (prot == "On")
                        MakeRow("Tạm dừng bảo vệ", "Suspend-BitLocker -MountPoint '" + d + "' -RebootCount 1 | Out-Null", "Tạm dừng bảo vệ BitLocker trên " + drive + " (tới lần khởi động lại tới)?");
                    else
                        MakeRow("Tiếp tục bảo vệ", "Resume-BitLocker -MountPoint '" + d + "' | Out-Null", "Bật lại bảo vệ BitLocker trên " + drive + "?");
                    MakeRow("Tắt BitLocker (giải mã)", "Disable-BitLocker -MountPoint '" + d + "' | Out-Null", "Tắt BitLocker trên " + drive + "? Windows sẽ giải mã toàn bộ ổ ở nền (có thể mất nhiều giờ).");
                    if (drive.Length == 2)
                    {
                        var keyBtn = new Button { Content = "Mã khôi phục", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(4, 0, 0, 0) };
                        // The button is disabled while keys are read on a worker task and
                        // re-enabled in finally even if reading throws.
                        keyBtn.Click += async (_, _) =>
                        {
                            keyBtn.IsEnabled = false;
                            try
                            {
                                var infos = await Task.Run(() => SysInfoWpf.Services.Partition.DiskPartitionSafetyGuard.RecoveryKeys(drive[0]));
                                if (IsLoaded) new BitLockerKeyDialog(this, drive[0], infos).ShowDialog();
                            }
                            finally { keyBtn.IsEnabled = true; }
                        };
                        row.Children.Add(keyBtn);
                    }
                }

                // Declared after its calls, which is allowed for local functions; it captures the
                // current row, so each button lands in the row of the volume it acts on.
                void MakeRow(string text, string ps1, string ask)
                {
                    var btn = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(4, 0, 0, 0) };
                    btn.Click += async (_, _) =>
                    {
                        // Nothing runs unless the user confirms the question built for this action
                        // and drive.
                        if (!Ask(ask, Title)) return;
                        btn.IsEnabled = false;
                        try { var r2 = await Task.Run(() => DiskPartitionManagerService.RunPs(ps1, 120000)); if (!IsLoaded) return; Info(r2.Code == 0 ? "Đã thực hiện." : "Lỗi: " + r2.Error); }
                        catch (Exception ex) { Diag.Silent("BitLockerManagerDialog.Action", ex); if (IsLoaded) Info(L("Lỗi: ", "Error: ") + Diag.UserReason(ex)); } finally { if (IsLoaded) btn.IsEnabled = true; }
                        // Runs after success or failure, replacing every row, including the one
                        // holding this button.
                        Reload();
                    };
                    row.Children.Add(btn);
                }

                _list.Children.Add(row);
            }
        }
        catch (Exception ex) { Diag.Silent("BitLockerManagerDialog.ParseJson", ex); _list.Children.Add(new TextBlock { Text = L("Dữ liệu BitLocker không hợp lệ: ", "Invalid BitLocker data: ") + Diag.UserReason(ex), TextWrapping = TextWrapping.Wrap }); }
    }
}
