/*
 * Three modal dialogs built on PDialog collect the settings for partition operations that are
 * queued rather than run at once: creating a partition in a free gap, formatting or deleting one,
 * and changing a drive letter. Each constructor builds its controls through the base class's
 * helpers. Each Validate override checks the input, and when it returns true it has filled the
 * public Result field with a PartitionOperation and a description in both languages. In
 * CreateDialog, a ResizeBar and three number boxes stay in step through Sync, which is guarded by
 * the _sync flag. Preview then derives the aligned offset and length, checks MBR placement through
 * OperationPlanner.MbrPlace, and turns the Ok button on or off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

public sealed class CreateDialog : PDialog
    {
        /// <summary>
        /// The bar works in bytes relative to _start: Before, Size and After always split _range.
        /// </summary>
        private readonly ResizeBar _bar = new ResizeBar { Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch, NewMode = true };
        private readonly ComboBox _unit = UnitPicker();
        /// <summary>
        /// The boxes show Before, Size and After in the selected unit, and each Tag keeps the last
        /// text that Sync wrote.
        /// </summary>
        private readonly TextBox _bBefore, _bSize, _bAfter;
        private readonly ComboBox _letter, _fs, _cluster, _kind;
        private readonly TextBox _label;
        private readonly TextBlock _preview = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        private readonly PartInfo _gap;
        private readonly DiskLayout _disk;
        /// <summary>
        /// Re-entrancy guard: while Sync writes the box texts, any FromBox call triggered by that
        /// write returns at once.
        /// </summary>
        private bool _sync;
        private readonly long _start, _range;
        /// <summary>
        /// Stays null until Validate succeeds.
        /// </summary>
        public PartitionOperation Result;

        public CreateDialog(Window owner, PartInfo gap, List<char> letters, DiskLayout disk = null)
            : base(owner, "Tạo phân vùng mới", "Thêm vào hàng đợi", 640)
        {
            _gap = gap; _disk = disk;
            // Neo cố định vị trí BẮT ĐẦU (căn theo MB) - cỡ kéo là cỡ phân vùng; vùng trống lộ ra phía sau.
            _start = PartFmt.AlignUp(gap.Offset);
            // Max(0, …) covers a gap too small to hold one aligned unit, where the aligned start
            // would pass the gap's end; for example offset 1.5 MB and size 100 MB give _start 2 MB
            // and _range 99 MB.
            _range = Math.Max(0, PartFmt.AlignDown(gap.Offset + gap.Size - _start));
            Subtitle.Text = L("Trống " + PartFmt.Size(_range) + " · kéo mép để chọn cỡ, kéo thân để chọn vị trí, hoặc nhập số.",
                PartFmt.Size(_range) + " free · drag the edges to size, drag the body to place, or type numbers.");
            SetResourceReference(BackgroundProperty, "SurfaceBrush");   // nền theo chủ đề

            var sizing = Card("KÍCH THƯỚC VÀ VỊ TRÍ", _unit);
            // Range is kept at least 1 so the bar never gets a zero range, and at first the whole
            // free space is selected.
            _bar.Range = Math.Max(1, _range); _bar.Before = 0; _bar.Size = _range;
            // Min = cỡ tối thiểu (64 MB).
            _bar.Min = Math.Min(_range, 64L * 1024 * 1024); _bar.Max = _range; _bar.Used = 0; // ổ mới: không có dung lượng đã dùng
            sizing.Children.Add(_bar);
            // SizeRow wires each box to Nudge for stepping and to FromBox for typed values, and
            // returns the boxes in label order.
            var boxes = SizeRow(sizing, new[] { "Trống phía trước", "Kích thước", "Trống phía sau" },
                (t, d) => Nudge(t, d), t => FromBox(t));
            (_bBefore, _bSize, _bAfter) = (boxes[0], boxes[1], boxes[2]);

            var info = Card("THÔNG TIN PHÂN VÙNG");
            var f = Form(info);
            // A null disk or any style other than "MBR" is handled as GPT: the kind field is
            // hidden and Kind is 0.
            bool mbr = disk?.Style == "MBR"; // MBR cho chọn Chính/Logic; GPT = chính tối đa 128
            _label = FieldText(f, 0, 0, L("Tên phân vùng", "Partition label"), "Data");
            var letterItems = new List<object> { "Không" };
            letterItems.AddRange(letters.Select(c => (object)(c + ":")));
            _letter = Field(f, 0, 2, "Ký tự ổ", letterItems);
            // Index 0 means no letter, so the first free letter is preselected when there is one.
            _letter.SelectedIndex = letters.Count > 0 ? 1 : 0;
            _fs = Field(f, 1, 0, "Hệ thống tệp", new[] { "NTFS", "exFAT", "FAT32" });
            _cluster = Field(f, 1, 2, "Cỡ cluster", new[] { "Mặc định", "4 KB", "8 KB", "16 KB", "32 KB", "64 KB", "128 KB", "256 KB", "512 KB", "1024 KB", "2048 KB" });
            _kind = Field(f, 2, 0, "Tạo dạng",
                mbr ? new[] { "Tự động", "Chính", "Logic" } : new[] { "GPT (Phân vùng dữ liệu)" });
            _kind.ToolTip = mbr ? "Tự động: EVVOVO tự chọn (còn khe chính thì tạo Chính; khe cuối / trong vùng mở rộng → Logic để không bao giờ hết khe)."
                : "Ổ GPT: mọi phân vùng đều là phân vùng chính (tối đa 128).";
            if (!mbr) ((FrameworkElement)_kind.Parent).Visibility = Visibility.Collapsed;
            _preview.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            if (mbr)
            {   // MBR: ô xem trước nhỏ nằm cạnh ô "Tạo dạng" (cột phải)
                _preview.VerticalAlignment = VerticalAlignment.Center;
                _preview.Margin = new Thickness(0, 20, 0, 6);
                Grid.SetRow(_preview, 2); Grid.SetColumn(_preview, 2);
                f.Children.Add(_preview);
            }
            else info.Children.Add(_preview); // GPT: xem trước dài ở dưới, không chiếm dòng biểu mẫu

            FooterHint.Text = "ⓘ  Tự căn chỉnh 1 MB (chuẩn 4K) - giữ tốc độ và tuổi thọ SSD.";
            // Any bar or unit change runs Sync, and Loaded runs it once so the boxes show their
            // first values.
            _bar.ValueChanged += _ => Sync();
            _unit.SelectionChanged += (_, _) => Sync();
            _kind.SelectionChanged += (_, _) => Preview();
            _fs.SelectionChanged += (_, _) => Preview();
            Loaded += (_, _) => { Sync(); _bar.Focus(); };
            // Preview applies the same 64 MB test, so a gap this small keeps Ok disabled after
            // every later refresh.
            if (_range < 64L * 1024 * 1024) { Ok.IsEnabled = false; _preview.Text = "Vùng trống quá nhỏ (dưới 64 MB)."; }
        }

        /// <summary>
        /// Index 1 is MB, index 2 is TB, and any other index, the default, is GB.
        /// </summary>
        private double Unit => _unit.SelectedIndex == 1 ? 1048576d : _unit.SelectedIndex == 2 ? 1099511627776d : 1073741824d;
        /// <summary>
        /// Uses whole numbers for MB, three decimals for TB and two for GB, in invariant culture so
        /// the decimal point is '.', which FromBox parses back.
        /// </summary>
        private string Fmt(long b) => (b / Unit).ToString(_unit.SelectedIndex == 1 ? "0" : _unit.SelectedIndex == 2 ? "0.000" : "0.00", Inv);

        private void Nudge(TextBox t, int dir)
        {
            // The step is 256 MB in MB mode and 1 GB otherwise. Nudging the "after" box grows the
            // gap behind, so the size shrinks; nudging the "before" box moves the start and clamps
            // the size to fit. Example: range 10 GB, before 0, size 10 GB, "before" +1 gives nb =
            // 1 GB and size min(10, 9) = 9 GB.
            long step = _unit.SelectedIndex == 1 ? 256L * 1024 * 1024 : 1024L * 1024 * 1024;
            if (t == _bSize) _bar.Set(_bar.Before, _bar.Size + dir * step, true);
            else if (t == _bAfter) _bar.Set(_bar.Before, _bar.Size - dir * step, true);
            else { long nb = Math.Max(0, _bar.Before + dir * step); _bar.Set(nb, Math.Min(_bar.Size, _range - nb), true); }
        }

        private void FromBox(TextBox t)
        {
            if (_sync) return;
            // A box whose text still matches the rounded text Sync wrote is left alone, so losing
            // focus does not replace the exact byte value with its rounded display.
            if (t.Tag is string prev && prev == (t.Text ?? "").Trim()) return;     // không đổi → giữ nguyên
            // A comma becomes '.' so "1,5" reads as 1.5; text that cannot be parsed, or a negative
            // value, is reverted to the bar's values.
            if (!double.TryParse((t.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, Inv, out double v) || v < 0) { Sync(); return; }
            // Example: 1.5 in GB mode gives 1610612736 bytes, already a multiple of 1 MB, so
            // aligning down leaves it unchanged.
            long b = PartFmt.AlignDown((long)(v * Unit));
            if (t == _bSize) _bar.Set(_bar.Before, b, true);
            else if (t == _bAfter) _bar.Set(_bar.Before, _range - _bar.Before - b, true);
            else _bar.Set(b, Math.Min(_bar.Size, _range - b), true);
            // Rewrites all three boxes with the values the bar actually accepted after clamping.
            Sync();
        }

        private void Sync()
        {
            if (_sync) return;
            _sync = true;
            // Text and Tag get the same string, which FromBox's unchanged check depends on.
            try { _bBefore.Text = (_bBefore.Tag = Fmt(_bar.Before)) as string; _bSize.Text = (_bSize.Tag = Fmt(_bar.Size)) as string; _bAfter.Text = (_bAfter.Tag = Fmt(_bar.After)) as string; }
            finally { _sync = false; }
            Preview();
        }

        /// <summary>
        /// Off is an absolute disk offset. Len is aligned down and cut so that the end never passes
        /// the gap's end once Off has been aligned up.
        /// </summary>
        private long Off => PartFmt.AlignUp(_start + _bar.Before);
        private long Len => PartFmt.AlignDown(Math.Min(_bar.Size, _start + _range - Off));
        // Phân vùng mới tạo chỉ có thể là CHÍNH hoặc LOGIC (EBR chỉ là bảng định vị trong vùng mở rộng).
        private int Kind => _disk?.Style == "MBR" ? Math.Max(0, _kind.SelectedIndex) : 0; // GPT: luôn chính

        /// <summary>
        /// Returns the blocking error, or "" when the layout can be created, and sets Ok.IsEnabled
        /// as well; Validate reuses this result.
        /// </summary>
        private string Preview()
        {
            string err = "";
            if (_disk != null && _disk.Style == "MBR")
            {
                // A non-empty p is the placement error. logical says whether the partition will
                // sit in the extended partition, and ebr > 0 adds the note about the 1 MB shift
                // for the EBR.
                string p = OperationPlanner.MbrPlace(_disk, Off, Len, null, out bool logical, out _, out _, out long ebr, Kind);
                string extTail = _disk.HasExtended ? "" : L(" (EVVOVO tự tạo vùng mở rộng)", " (EVVOVO creates the extended partition)");
                string shift = ebr > 0 ? L(" · tự lùi 1 MB chừa chỗ EBR", " · shifted 1 MB to leave room for the EBR") : "";
                _preview.Text = p.Length > 0 ? "⛔ " + p
                    : (logical ? L("Sẽ tạo phân vùng LOGIC trong vùng mở rộng", "Will create a LOGICAL partition in the extended partition") + extTail
                               : L("Sẽ tạo phân vùng CHÍNH", "Will create a PRIMARY partition")) + shift + ".";
                _preview.SetResourceReference(TextBlock.ForegroundProperty, p.Length > 0 ? "ErrBrush" : "TextMutedBrush");
                err = p;
            }
            else _preview.Text = _bar.Before > 0
                ? L($"Sẽ tạo phân vùng {PartFmt.Size(Len)}, cách đầu vùng trống {PartFmt.Size(_bar.Before)}.",
                   $"Will create a {PartFmt.Size(Len)} partition, {PartFmt.Size(_bar.Before)} from the start of the free space.")
                : L("Sẽ tạo phân vùng " + PartFmt.Size(Len) + ".", "Will create a " + PartFmt.Size(Len) + " partition.");
            // The FAT32 size limit replaces any MBR error and is not written to the preview; it
            // only blocks Ok and comes back to Validate.
            if (_fs.SelectedItem is string fsn && fsn == "FAT32" && Len > 2199023255552L)
                err = "FAT32 tối đa 2 TB - chọn NTFS / exFAT hoặc giảm dung lượng.";
            Ok.IsEnabled = err.Length == 0 && _range >= 64L * 1024 * 1024;
            return err;
        }

        /// <summary>
        /// Turns "4 KB" into 4096; "Mặc định", null or any other text gives 0, which stands for the
        /// default cluster size.
        /// </summary>
        private static int ClusterBytes(string s)
            => s != null && s.EndsWith(" KB", StringComparison.Ordinal) && int.TryParse(s[..^3], out int kb) ? kb * 1024 : 0;

        protected override bool Validate()
        {
            string err = Preview();
            if (err.Length > 0) { PMsg.Info(this, err, Title); return false; }
            string fs = _fs.SelectedItem as string ?? "NTFS";
            int cluster = ClusterBytes(_cluster.SelectedItem as string);
            // 65536 bytes is the 64 KB ceiling stated in the message.
            if (fs == "FAT32" && cluster > 65536) { PMsg.Info(this, "FAT32 chỉ hỗ trợ cỡ cluster tới 64 KB.", Title); return false; }
            Result = new PartitionOperation
            {
                Kind = OpKind.Create, DiskNumber = _gap.DiskNumber,
                CreateOffset = Off, CreateSize = Len,
                NewLetter = _letter.SelectedIndex > 0 ? (_letter.SelectedItem as string ?? "\0")[0] : '\0',
                Label = DiskPartitionManagerService.CleanLabel(_label.Text), FileSystem = fs,
                ClusterSize = cluster,
                MbrKind = Kind, // 0 tự chọn / 1 chính / 2 logic - GPT luôn 0
            };
            string letter = Result.NewLetter == 0 ? "" : Result.NewLetter + ": ";
            string siz = PartFmt.Size(Result.CreateSize);
            Result.Description = L($"Tạo ổ {letter}{siz} ({Result.FileSystem})", $"Create drive {letter}{siz} ({Result.FileSystem})");
            // Only an explicit primary or logical choice is added to the description; automatic
            // adds nothing.
            if (Kind == 1) Result.Description += L(" - chính", " - primary");
            else if (Kind == 2) Result.Description += L(" - logic", " - logical");
            return true;
        }

    }

/// <summary>Xóa / Định dạng một phân vùng.</summary>
public sealed class DestroyDialog : PDialog
    {
        private readonly PartInfo _p;
        private readonly bool _format, _hasData;
        private readonly TextBox _confirm, _label;
        private readonly ComboBox _fs;
        /// <summary>
        /// _full and _cluster exist only in format mode, so Validate reads them through
        /// null-conditional access.
        /// </summary>
        private CheckBox _full;
        private ComboBox _cluster;
        public PartitionOperation Result;

        public DestroyDialog(Window owner, PartInfo p, bool format)
            : base(owner, (format ? "Định dạng " : "Xóa ") + p.Title, format ? "Thêm vào hàng đợi" : "Thêm vào hàng đợi", 520)
        {
            _p = p; _format = format; _hasData = false;
            Banner((format ? "ĐỊNH DẠNG" : "XÓA") + " sẽ làm MẤT VĨNH VIỄN toàn bộ dữ liệu trên " + p.Title + " (" + PartFmt.Size(p.Size) + ", đang dùng " + PartFmt.Size(p.UsedBytes) + "). Thao tác này KHÔNG THỂ hoàn tác.",
                Color.FromRgb(254, 226, 226), Color.FromRgb(153, 27, 27));
            if (format)
            {
                _label = Input(L("Tên ổ sau khi định dạng", "Drive label after formatting"), p.Label.Length > 0 ? p.Label : "Data");
                var fsItems = new List<object> { "NTFS", "exFAT" };
                // FAT32 is offered only for partitions of at most 2 TB.
                if (p.Size <= 2199023255552L) fsItems.Add("FAT32");
                _fs = Combo("Định dạng", fsItems, "NTFS");
                _cluster = Combo("Cỡ cluster (đổi cỡ cluster = định dạng lại, MẤT dữ liệu)",
                    new object[] { "Mặc định", "4 KB", "8 KB", "16 KB", "32 KB", "64 KB", "128 KB", "256 KB", "512 KB", "1024 KB", "2048 KB" }, "Mặc định");
                _full = new CheckBox { Content = new TextBlock { Text = "Định dạng đầy đủ (quét cả bề mặt ổ - chậm hơn nhiều)", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 8, 0, 0) };
                _full.SetResourceReference(ForegroundProperty, "TextBrush");
                Body.Children.Add(_full);
            }
            if (_hasData)
            {
                // The confirmation word is the drive letter, or "XOA" when the partition has no
                // letter.
                string expect = p.Letter != 0 ? p.Letter.ToString() : "XOA";
                _confirm = Input(L("Ổ đang có dữ liệu. Gõ đúng \"" + expect + "\" để xác nhận:", "The drive has data. Type \"" + expect + "\" exactly to confirm:"), "");
            }
        }
        protected override bool Validate()
        {
            if (_hasData)
            {
                string expect = _p.Letter != 0 ? _p.Letter.ToString() : "XOA";
                // The trimmed entry loses a trailing colon and is compared case-insensitively, so
                // "d:" matches D.
                if (!string.Equals((_confirm.Text ?? "").Trim().TrimEnd(':'), expect, StringComparison.OrdinalIgnoreCase))
                { PMsg.Info(this, "Chưa gõ đúng \"" + expect + "\".", Title); return false; }
            }
            // OldLetter is copied for both Delete and Format.
            Result = new PartitionOperation { Kind = _format ? OpKind.Format : OpKind.Delete, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber, OldLetter = _p.Letter };
            if (_format)
            {
                Result.Label = DiskPartitionManagerService.CleanLabel(_label.Text);
                Result.FileSystem = _fs.SelectedItem as string ?? "NTFS";
                Result.FullFormat = _full?.IsChecked == true; // null an toàn khi UI chưa dựng
                string cs = _cluster?.SelectedItem as string ?? "";
                // Example: "64 KB" becomes 64 × 1024 = 65536; the default entry becomes 0.
                Result.ClusterSize = cs.EndsWith(" KB") ? int.Parse(cs.Split(' ')[0]) * 1024 : 0;
            }
            Result.Description = _format ? L($"Định dạng {_p.Title} ({PartFmt.Size(_p.Size)}) - KHÔNG hoàn tác được", $"Format {_p.Title} ({PartFmt.Size(_p.Size)}) - CANNOT be undone")
                : L($"XÓA {_p.Title} ({PartFmt.Size(_p.Size)}) - KHÔNG hoàn tác được", $"DELETE {_p.Title} ({PartFmt.Size(_p.Size)}) - CANNOT be undone");
            return true;
        }
    }


public sealed class LetterDialog : PDialog
{
        private readonly PartInfo _p;
        private readonly ComboBox _c;
        public PartitionOperation Result;
        public LetterDialog(Window owner, PartInfo p, List<char> letters) : base(owner, L("Đổi ký tự ổ " + p.Title, "Change drive letter " + p.Title), L("Thêm vào hàng đợi", "Add to queue"), 420)
        {
            _p = p;
            // The first free letter is preselected; with no free letters nothing is selected.
            _c = Combo("Ký tự mới", letters.Select(c => (object)(c + ":")), letters.Count > 0 ? letters[0] + ":" : null);
            Text(L("Lưu ý: phần mềm / lối tắt đang trỏ tới ký tự cũ sẽ phải chỉnh lại.", "Note: apps / shortcuts pointing to the old letter will need to be updated."), 11.5, false, "TextMutedBrush");
        }
        protected override bool Validate()
        {
            // With no selection, the "\0" fallback gives c = 0 and Validate returns false without
            // a message.
            char c = (_c.SelectedItem as string ?? "\0")[0];
            if (c == 0) return false;
            // The description shows the current letter text, or "(none)" when the partition has no
            // letter.
            Result = new PartitionOperation { Kind = OpKind.ChangeLetter, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber, OldLetter = _p.Letter, NewLetter = c, Description = L($"Đổi ký tự {(_p.LetterText.Length > 0 ? _p.LetterText : "(không có)")} → {c}:", $"Change letter {(_p.LetterText.Length > 0 ? _p.LetterText : "(none)")} → {c}:") };
            return true;
        }
    }
