/*
 * Collects input and confirmations for partition-management actions through modal dialogs built on
 * PDialog. Each dialog builds its controls in its constructor. The type-ID, serial and label
 * dialogs check their input in a Validate override and then build a PartitionOperation into their
 * public Result field for the caller to read after the dialog closes. The amount and typed-confirm
 * dialogs only gate on valid input. PMsg stands in for the system message box, and the other
 * dialogs use it to report rejected input. The properties and safety-check dialogs only display
 * data; the safety-check dialog hides its continue button when any check blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Đổi mã loại phân vùng (type ID GPT/MBR).</summary>
public sealed class TypeIdDialog : PDialog
{
    private readonly PartInfo _p;
    private readonly bool _mbr;
    private readonly ComboBox _c;
    private readonly TextBox _custom;
    public PartitionOperation? Result;

    /// <summary>
    /// Each entry has a display name, a GPT GUID and a two-digit MBR hex code. An empty code means
    /// that entry is not offered for that table style.
    /// </summary>
    private static readonly (string Name, string Gpt, string Mbr)[] Types =
    {
        ("Dữ liệu cơ bản (Windows)", "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}", "07"),
        ("Khôi phục Windows (Recovery)", "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}", "27"),
        ("Linux filesystem", "{0fc63daf-8483-4772-8e79-3d69d8477de4}", "83"),
        ("FAT32 (MBR)", "", "0C"),
    };

    public TypeIdDialog(Window owner, PartInfo p, bool mbr)
        : base(owner, $"Đổi mã loại phân vùng {p.Title}", "Thêm vào hàng đợi", 560)
    {
        _p = p; _mbr = mbr;
        Banner("Đổi mã loại sai có thể làm Windows ẩn phân vùng hoặc không khởi động được. Chỉ đổi khi biết rõ mục đích. Dữ liệu không bị xóa.",
            Color.FromRgb(0xFE, 0xF3, 0xC7), Color.FromRgb(0x92, 0x40, 0x0E));
        Text($"Mã hiện tại: {(mbr ? p.MbrType.ToString("X2") : p.GptType)}", 12.5, false, "TextBrush");
        // Only entries with a code for the current style are listed: three for GPT and four for
        // MBR. Each item ends with its code after the last space, and Validate relies on that to
        // extract it.
        _c = Combo("Mã mới", Types.Where(t => (mbr ? t.Mbr : t.Gpt).Length > 0)
            .Select(t => (object)($"{t.Name}  {(mbr ? t.Mbr : t.Gpt)}")), null);
        _custom = Input($"Hoặc nhập mã khác ({(mbr ? "2 chữ số hex, VD 07" : "GUID dạng {xxxxxxxx-...}")})", "");
    }

    protected override bool Validate()
    {
        string val = _custom.Text.Trim();
        if (val.Length == 0)
        {
            string s = _c.SelectedItem as string ?? "";
            // Takes the text after the last space, so "Linux filesystem  {0fc6...}" yields
            // "{0fc6...}". With no selection, s is "", LastIndexOf returns -1, and the slice from
            // 0 gives "", which fails the check below.
            val = s[(s.LastIndexOf(' ') + 1)..];
        }
        // An MBR code must be exactly two hex digits, such as "07" or "0c". A GPT value passes
        // with or without surrounding braces, because they are trimmed before Guid.TryParse.
        bool ok = _mbr ? Regex.IsMatch(val, "^[0-9A-Fa-f]{2}$") : Guid.TryParse(val.Trim('{', '}'), out _);
        if (!ok) { PMsg.Info(this, "Mã không hợp lệ.", Title); return false; }
        // Normalises a GPT value to the braced form, so "0fc63daf-...-8e79-3d69d8477de4" is stored
        // as "{0fc63daf-...}".
        if (!_mbr && !val.StartsWith("{")) val = "{" + val + "}";
        Result = new PartitionOperation
        {
            Kind = OpKind.ChangeType, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber,
            Value = val, OldValue = _mbr ? _p.MbrType.ToString("X2") : _p.GptType,
            AuxLetter = _mbr ? 'M' : 'G',
            Description = L("Đổi mã loại " + _p.Title + " → " + val, "Change type ID " + _p.Title + " → " + val),
        };
        return true;
    }
}

/// <summary>Đổi VolumeSerialNumber.</summary>
public sealed class SerialDialog : PDialog
{
    private readonly PartInfo _p;
    private readonly TextBox _t;
    public PartitionOperation? Result;

    public SerialDialog(Window owner, PartInfo p)
        : base(owner, $"Đổi số serial ổ {p.Title}", "Thêm vào hàng đợi", 480)
    {
        _p = p;
        Text(L("Số serial là mã nhận dạng ổ (lệnh \"vol " + p.LetterText + "\" hiển thị). Một số phần mềm bản quyền gắn với số này. Dữ liệu không bị ảnh hưởng.", "The serial number identifies the drive (shown by the \"vol " + p.LetterText + "\" command). Some licensed software is tied to this number. Data is not affected."), 12.5, false, "TextMutedBrush");
        // Pre-fills a random suggestion made of two four-digit hex halves joined by a hyphen, such
        // as "1A2B-3C4D".
        var rnd = new Random();
        _t = Input("Số serial mới (8 chữ số hex, VD 1A2B-3C4D)",
            rnd.Next(0, 0xFFFF).ToString("X4") + "-" + rnd.Next(0, 0xFFFF).ToString("X4"));
    }

    protected override bool Validate()
    {
        // Parse is used only to check the format. Its FormatException message is shown to the
        // user, and the dialog stays open.
        try { VolumeSerial.Parse(_t.Text); }
        catch (FormatException ex) { PMsg.Info(this, ex.Message, Title); return false; }
        Result = new PartitionOperation
        {
            Kind = OpKind.ChangeSerial, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber,
            OldLetter = _p.Letter, FileSystem = _p.FileSystem, Value = _t.Text.Trim().ToUpperInvariant(),
            Description = L("Đổi serial " + _p.Title + " → " + _t.Text.Trim().ToUpperInvariant(), "Change serial " + _p.Title + " → " + _t.Text.Trim().ToUpperInvariant()),
        };
        return true;
    }
}

/// <summary>Hộp thoại thông báo (thay MessageBox hệ thống).</summary>
public sealed class PMsg : PDialog
{
    public MessageBoxResult Result;
    private bool _yesNoCancel;

    protected override bool AutoCard => false;

    /// <summary>
    /// In yes/no/cancel mode, the title-bar close counts as Cancel and the base handling is
    /// skipped. Other modes fall through to the base.
    /// </summary>
    protected override void CloseButtonClicked()
    {
        if (_yesNoCancel) { Result = MessageBoxResult.Cancel; return; }
        base.CloseButtonClicked();
    }

    private PMsg(Window owner, string title, string text, MessageBoxButton btn, MessageBoxImage img)
        : base(owner, title, btn == MessageBoxButton.OK ? "OK" : "Có", 480)
    {
        // The accent colour is amber for warnings, red for errors and blue for everything else. It
        // is passed to SetIcon together with the glyph chosen below.
        Color accent = img == MessageBoxImage.Warning ? Color.FromRgb(0xD9, 0x77, 0x06)
            : img == MessageBoxImage.Error ? Color.FromRgb(0xDC, 0x26, 0x26)
            : Color.FromRgb(0x00, 0x67, 0xC0);
        SetIcon(img switch
        {
            MessageBoxImage.Warning => "\uE7BA",
            MessageBoxImage.Error => "\uEA39",
            MessageBoxImage.Question => "\uE9CE",
            _ => "\uE946",
        }, accent);
        Body.Children.Add(new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 20 }
            .Use(TextBlock.ForegroundProperty, "TextBrush"));
        // OK-only boxes hide the second button. Otherwise that button becomes the "Không" (No)
        // answer.
        if (btn == MessageBoxButton.OK) Cancel.Visibility = Visibility.Collapsed;
        else Cancel.Content = btn == MessageBoxButton.YesNoCancel ? "Không" : "Không";
        if (btn == MessageBoxButton.YesNoCancel)
        {
            _yesNoCancel = true;
            // The extra "Hủy" button sets Cancel explicitly before closing with a false
            // DialogResult.
            var no = new Button { Content = "Hủy", MinWidth = 96, MinHeight = 32, Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(8, 0, 0, 0) };
            no.Click += (_, _) => { Result = MessageBoxResult.Cancel; DialogResult = false; };
            ((StackPanel)Cancel.Parent).Children.Insert(0, no);
            // Moves IsCancel to the new button, so Escape answers Cancel instead of No.
            Cancel.IsCancel = false; no.IsCancel = true;
        }
        // Only sets No if no result was recorded yet, so an earlier Cancel is kept.
        Cancel.Click += (_, _) => { if (Result == MessageBoxResult.None) Result = MessageBoxResult.No; DialogResult = false; };
        Ok.Click += (_, _) => { };
    }

    protected override bool Validate() { Result = MessageBoxResult.Yes; return true; }

    public static void Info(Window owner, string text, string title = "Quản lý phân vùng")
        => new PMsg(owner, title, text, MessageBoxButton.OK, MessageBoxImage.Information).ShowDialog();

    public static void Warn(Window owner, string text, string title = "Quản lý phân vùng")
        => new PMsg(owner, title, text, MessageBoxButton.OK, MessageBoxImage.Warning).ShowDialog();

    /// <summary>
    /// Returns true only when ShowDialog reports a true DialogResult. Closing the box any other way
    /// counts as no.
    /// </summary>
    public static bool Ask(Window owner, string text, string title = "Quản lý phân vùng", bool warning = false)
        => new PMsg(owner, title, text, MessageBoxButton.YesNo, warning ? MessageBoxImage.Warning : MessageBoxImage.Question).ShowDialog() == true;

    public static MessageBoxResult YesNoCancel(Window owner, string text, string title, MessageBoxImage img = MessageBoxImage.Question)
    {
        var dlg = new PMsg(owner, title, text, MessageBoxButton.YesNoCancel, img);
        dlg.ShowDialog();
        // A box closed without any recorded choice (Result still None) is reported as Cancel.
        return dlg.Result == MessageBoxResult.None ? MessageBoxResult.Cancel : dlg.Result;
    }
}

/// <summary>Nhập dung lượng GB (thu nhỏ / mở rộng).</summary>
public sealed class AmountDialog : PDialog
{
    private readonly TextBox _t;
    public double Value;

    public AmountDialog(Window owner, string title, string label, double def)
        : base(owner, title, "Lập kế hoạch", 440)
    {
        // The default is shown rounded to a whole number, so 12.6 appears as "13".
        _t = Input(label, def.ToString("0", Inv));
    }

    protected override bool Validate()
    {
        // Commas become dots before parsing with Inv, so "12,5" is read as 12.5. Zero, negative
        // and unparsable input are rejected, and the dialog stays open.
        if (!double.TryParse((_t.Text ?? "").Replace(',', '.'), NumberStyles.Float, Inv, out Value) || Value <= 0)
        { PMsg.Info(this, "Nhập số GB lớn hơn 0.", Title); return false; }
        return true;
    }
}

/// <summary>Gate phải gõ xác nhận — dùng cho format / wipe / quick erase.</summary>
public sealed class TypedConfirmDialog : PDialog
{
    private readonly TextBox _t;
    private readonly string _key;

    public TypedConfirmDialog(Window owner, string title, string warning, string key)
        : base(owner, title, "Thêm vào hàng đợi", 560)
    {
        _key = key;
        Banner(warning, Color.FromRgb(0xFE, 0xE2, 0xE2), Color.FromRgb(0x99, 0x1B, 0x1B));
        _t = Input($"Gõ đúng \"" + key + "\" để xác nhận:", "");
    }

    protected override bool Validate()
    {
        // The typed text is trimmed and compared ignoring case, so for a key "FORMAT" the input "
        // format " is accepted.
        if (!string.Equals((_t.Text ?? "").Trim(), _key, StringComparison.OrdinalIgnoreCase))
        { PMsg.Info(this, "Chưa gõ đúng \"" + _key + "\".", Title); return false; }
        return true;
    }
}

/// <summary>Hộp thoại thuộc tính (chỉ đọc).</summary>
public sealed class PropertiesDialog : PDialog
{
    public PropertiesDialog(Window owner, string title, IEnumerable<(string Key, string Value)> rows)
        : base(owner, title, "Đóng", 560)
    {
        // The dialog is read-only, so only the single "Đóng" button remains.
        Cancel.Visibility = Visibility.Collapsed;
        var grid = new Grid();
        // Keys sit in a fixed 190-pixel column, and values take the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int r = 0;
        foreach (var (k, v) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = new TextBlock { Text = k, Margin = new Thickness(0, 3, 8, 3), TextWrapping = TextWrapping.Wrap }
                .Use(TextBlock.ForegroundProperty, "TextMutedBrush");
            // Values go in borderless, read-only text boxes rather than text blocks, so the user
            // can select and copy them.
            var val = new TextBox { Text = v, IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) }
                .Use(TextBox.ForegroundProperty, "TextBrush");
            Grid.SetRow(key, r); Grid.SetRow(val, r); Grid.SetColumn(val, 1);
            grid.Children.Add(key); grid.Children.Add(val);
            r++;
        }
        Body.Children.Add(grid);
    }
}

/// <summary>Đổi tên nhãn ổ.</summary>
public sealed class LabelDialog : PDialog
{
    private readonly PartInfo _p;
    private readonly TextBox _t;
    public PartitionOperation? Result;

    public LabelDialog(Window owner, PartInfo p)
        : base(owner, L("Đặt tên cho ổ " + p.Title, "Label drive " + p.Title), L("Thêm vào hàng đợi", "Add to queue"), 420)
    {
        _p = p;
        _t = Input("Tên mới (tối đa 32 ký tự)", p.Label);
    }

    /// <summary>
    /// Always accepts. The typed text passes through CleanLabel both for the stored label and for
    /// the description.
    /// </summary>
    protected override bool Validate()
    {
        Result = new PartitionOperation
        {
            Kind = OpKind.Label, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber, OldLetter = _p.Letter,
            Label = DiskPartitionManagerService.CleanLabel(_t.Text),
            Description = L("Đặt tên " + _p.LetterText + " → \"" + DiskPartitionManagerService.CleanLabel(_t.Text) + "\"", "Label " + _p.LetterText + " → \"" + DiskPartitionManagerService.CleanLabel(_t.Text) + "\""),
        };
        return true;
    }
}

/// <summary>Danh sách kiểm tra an toàn trước khi chia ổ.</summary>
public sealed class GatesDialog : PDialog
{
    public GatesDialog(Window owner, List<GateResult> gates) : base(owner, "Kiểm tra an toàn trước khi chia ổ", "Tiếp tục", 600)
    {
        // A single Block-level check is enough to turn the dialog into a report that cannot
        // continue.
        var anyBlock = gates.Any(g => g.Level == GateLevel.Block);
        if (anyBlock)
            Banner("KHÔNG THỂ THỰC HIỆN: có điều kiện chưa an toàn (đánh dấu ⛔). Chưa có gì bị thay đổi.",
                Color.FromRgb(0xFE, 0xE2, 0xE2), Color.FromRgb(0x99, 0x1B, 0x1B));
        foreach (var g in gates)
        {
            string mark = g.Level == GateLevel.Block ? "⛔ " : g.Level == GateLevel.Warn ? "⚠ " : "✅ ";
            Text(mark + g.Title, 13, true, g.Level == GateLevel.Block ? "ErrBrush" : g.Level == GateLevel.Warn ? "WarnBrush" : "OkBrush");
            if (g.Detail.Length > 0) Text("    " + g.Detail, 12, false, "TextMutedBrush");
            // An action of the form "chkdsk:X" adds a button that opens a disk check for drive X.
            if (g.Action.StartsWith("chkdsk:", StringComparison.Ordinal))
            {
                // The drive letter is the character right after the seven-character "chkdsk:"
                // prefix, so "chkdsk:D" gives 'D'.
                char l = g.Action[7];
                var b = new Button { Content = "Mở kiểm tra lỗi ổ " + l + ": (chkdsk)", Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(18, 2, 0, 6) };
                b.Click += (_, _) =>
                {
                    // cmd /k keeps the console open after the read-only /scan pass. It then prints
                    // a hint that the system drive needs a restart for a /f repair.
                    try { Process.Start(new ProcessStartInfo("cmd.exe", $"/k chkdsk {l}: /scan & echo. & echo O dia he thong (C:) can khoi dong lai: chkdsk {l}: /f") { UseShellExecute = true }); }
                    catch (System.Exception ex) { Diag.Silent("Partition.Chkdsk", ex); }
                };
                Body.Children.Add(b);
            }
        }
        // With any blocking check, Continue is hidden and the remaining button only closes the
        // dialog.
        if (anyBlock) { Ok.Visibility = Visibility.Collapsed; Cancel.Content = "Đóng"; }
    }
}

/// <summary>Extension nhỏ: gán resource brush foreground.</summary>
internal static class PartDlgExt
{
    /// <summary>
    /// Uses SetResourceReference, so the property follows later changes to the named resource
    /// instead of copying its current value. It returns the element so the call can be chained onto
    /// an object initializer.
    /// </summary>
    public static T Use<T>(this T el, DependencyProperty prop, string resKey) where T : FrameworkElement
    {
        el.SetResourceReference(prop, resKey);
        return el;
    }
}
