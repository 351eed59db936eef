/*
 * Builds the tile that turns a font, size, line spacing and margin set into Word, Excel and
 * PowerPoint templates, plus the shared status, confirmation and repair helpers of the Office
 * tools tiles. Each text box edit re-reads every field into a preset through ReadWordFormat, which
 * drives the preview line and whether the four action buttons are enabled. A button starts an
 * async run that re-reads the preset, refuses while another run is active or the target app is
 * open or absent, marks the shared _wfBusy flag, calls the COM helper and writes the outcome to
 * the status line. The other helpers guard on running Office processes and a confirmation before
 * touching Normal.dotm or the document cache, and read the Start screen choice for each app from
 * the registry.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;
using Brushes = System.Windows.Media.Brushes;

namespace SysInfoWpf.Views
{
    internal sealed partial class OfficeManagerWindow : Window
    {
        private UIElement BuildWordFormatGroup()
        {
            // The administrative preset supplies every default shown in the boxes when the tile is
            // built.
            var d = Services.Office.WordFormatPreset.VietnamAdmin;
            // Vietnamese decimal comma even on English Windows: "14,0", "1,15" are the form operators type.
            var inv = LanguageManager.IsEnglish ? System.Globalization.CultureInfo.InvariantCulture
                : System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            // "0.##" keeps at most two decimals and drops trailing zeros: 14.0 becomes "14", and
            // 1.15 becomes "1,15" under vi-VN or "1.15" under the invariant culture.
            string N(double v) => v.ToString("0.##", inv);

            // Each tuple gives the label, the box that holds the value (null for a display-only
            // field), the starting text and the box's minimum width.
            var grid = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            (string label, TextBox? box, string def, double min)[] fields =
            {
                (L("Font", "Font"), _wfFont, d.Font, 170),
                (L("Cỡ chữ (pt)", "Size (pt)"), _wfSize, N(d.SizePt), 70),
                (L("Giãn dòng", "Line spacing"), _wfLine, N(d.LineSpacing), 70),
                (L("Khổ giấy", "Paper"), null, "A4", 70),
                (L("Lề trên (cm)", "Top margin (cm)"), _wfTop, N(d.TopCm), 70),
                (L("Lề dưới (cm)", "Bottom margin (cm)"), _wfBottom, N(d.BottomCm), 70),
                (L("Lề trái (cm)", "Left margin (cm)"), _wfLeft, N(d.LeftCm), 70),
                (L("Lề phải (cm)", "Right margin (cm)"), _wfRight, N(d.RightCm), 70),
            };
            foreach (var (label, box, def, min) in fields)
            {
                var col = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
                col.Children.Add(Text(label, _sub, 12, new Thickness(0, 0, 0, 2)));
                // A null box marks a field the user cannot edit, so its default is shown as plain
                // bold text.
                if (box == null)
                {
                    // Paper size is fixed to A4.
                    col.Children.Add(Text(def, _fg, 13, new Thickness(0, 4, 0, 0), FontWeights.SemiBold));
                }
                else
                {
                    // The default text is assigned before the TextChanged handler is attached, so
                    // filling the boxes one by one does not repaint while later boxes still hold
                    // old text.
                    box.Text = def;
                    box.MinWidth = min;
                    box.FontSize = 13;
                    box.Padding = new Thickness(6, 3, 6, 3);
                    // Any keystroke in any box re-validates the whole form, so the preview and
                    // button state always follow the current text.
                    box.TextChanged += (_, __) => PaintWordFormat();
                    col.Children.Add(box);
                }
                grid.Children.Add(col);
            }

            // The returned task is discarded; the run method reports its own outcome on the status
            // line.
            _btnWfTemplate = Primary(L("Tạo mẫu riêng", "Create separate template"), (_, _) => _ = RunWordFormatAsync(false));
            _btnWfDefault = Btn(L("Đặt làm mặc định cho tài liệu mới…", "Make default for new documents…"), _card, _line,
                (_, _) => _ = RunWordFormatAsync(true));
            // The Excel and PowerPoint buttons reuse the same fields, so they are governed by the
            // same validation as the Word buttons.
            _btnWfExcel = Btn(L("Tạo mẫu Excel", "Create Excel template"), _card, _line,
                (_, _) => _ = RunOfficeTemplateAsync(Services.Office.OfficeConvApp.Excel));
            _btnWfPpt = Btn(L("Tạo mẫu PowerPoint", "Create PowerPoint template"), _card, _line,
                (_, _) => _ = RunOfficeTemplateAsync(Services.Office.OfficeConvApp.PowerPoint));
            var btns = new WrapPanel();
            btns.Children.Add(_btnWfTemplate);
            _btnWfDefault.Margin = new Thickness(8, 0, 0, 0);
            btns.Children.Add(_btnWfDefault);
            // Thickness is a struct, so both buttons get their own copy of the left spacing.
            _btnWfExcel.Margin = _btnWfPpt.Margin = new Thickness(8, 0, 0, 0);
            btns.Children.Add(_btnWfExcel);
            btns.Children.Add(_btnWfPpt);

            var panel = new StackPanel();
            panel.Children.Add(Text(L(
                "Tạo mẫu Word riêng EVVOVO-A4-VN.dotx trong thư mục mẫu của tài khoản (Tệp > Mới > Cá nhân). Normal.dotm chỉ đổi khi bấm nút mặc định — có sao lưu trước. " +
                "Mặc định theo thể thức văn bản hành chính: Times New Roman 14, giãn dòng 1,15, lề Trên 2 / Dưới 2 / Trái 3 / Phải 2 cm. " +
                "Cần đóng Word; macro không chạy.",
                "Creates a separate Word template EVVOVO-A4-VN.dotx in this account's template folder (File > New > Personal). Normal.dotm only changes with the default button — backed up first. " +
                "Defaults follow Vietnamese administrative documents: Times New Roman 14, line spacing 1.15, margins Top 2 / Bottom 2 / Left 3 / Right 2 cm. " +
                "Word must be closed; macros do not run."), _sub, 12.5, new Thickness(0, 0, 0, 10)));
            panel.Children.Add(grid);
            Styled(_wfPreview, _fg).FontSize = 12.5;
            _wfPreview.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(_wfPreview);
            Styled(_wfStatus, _sub).FontSize = 12.5;
            _wfStatus.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(_wfStatus);
            // The first paint shows the preview for the defaults and sets the button state; the
            // buttons already exist at this point, so the null guard in PaintWordFormat passes.
            PaintWordFormat();
            // Inserting at index 1 places the Excel and PowerPoint note between the Word
            // description and the field grid.
            panel.Children.Insert(1, Text(L(
                "Excel: mẫu riêng EVVOVO-A4-VN.xltx (A4, font, cỡ, lề). PowerPoint: mẫu riêng EVVOVO-A4-VN.potx (trang chiếu A4, font). Lưu ở thư mục Cá nhân của Tệp > Mới; không đổi mặc định của Excel / PowerPoint. Giãn dòng chỉ áp cho Word.",
                "Excel: separate template EVVOVO-A4-VN.xltx (A4, font, size, margins). PowerPoint: separate template EVVOVO-A4-VN.potx (A4 slides, font). Saved in the Personal folder of File > New; Excel / PowerPoint defaults stay unchanged. Line spacing applies to Word only."), _sub, 12.5, new Thickness(0, 0, 0, 10)));

            return Tile("\uE8A5", "#2563EB", "#1E40AF", L("A4 · font · giãn dòng · lề", "A4 · font · line spacing · margins"), panel, btns);
        }

        /// <summary>Current format from the controls; null (with a message) if a value is invalid.</summary>
        private Services.Office.WordFormatPreset? ReadWordFormat(out string error)
        {
            // Error stays null on success; each failure path below sets it before returning null.
            error = null;
            var nums = new double[6];
            // The box order must match the constructor arguments below: size, line spacing, top,
            // bottom, left, right.
            var boxes = new[] { _wfSize, _wfLine, _wfTop, _wfBottom, _wfLeft, _wfRight };
            for (int i = 0; i < boxes.Length; i++)
            {
                // Parsing stops at the first bad box: "abc" in the size box yields the message for
                // "abc" and the later boxes are not checked.
                if (!Services.Office.WordFormatPreset.TryNumber(boxes[i].Text, out nums[i]))
                {
                    error = L("Số không hợp lệ: \"" + boxes[i].Text + "\"", "Invalid number: \"" + boxes[i].Text + "\"");
                    return null;
                }
            }
            // A missing font text becomes an empty string after trimming, leaving Validate to
            // judge it.
            var preset = new Services.Office.WordFormatPreset((_wfFont.Text ?? "").Trim(),
                nums[0], nums[1], nums[2], nums[3], nums[4], nums[5]);
            var bad = preset.Validate();
            // Validate returns a list of problems; all of them are joined with " · " into one
            // message.
            if (bad.Count > 0)
            {
                error = string.Join(" · ", bad);
                return null;
            }
            return preset;
        }

        private void PaintWordFormat()
        {
            var p = ReadWordFormat(out var err);
            // An invalid form shows its error in the warning colour in the same place as the
            // preview.
            _wfPreview.Foreground = p == null ? _warn : _fg;
            _wfPreview.Text = p != null
                ? L("Xem trước: " + p.Summary(), "Preview: " + p.Summary())
                : err;
            // This guard covers any call made before the buttons have been created.
            if (_btnWfTemplate != null)
            {
                // The buttons are enabled only when the form is valid and no run is in progress.
                foreach (var b in new[] { _btnWfTemplate, _btnWfDefault, _btnWfExcel, _btnWfPpt })
                    b.IsEnabled = p != null && !_wfBusy;
            }
        }

        private void WordSay(string text, Brush fg)
        {
            _wfStatus.Foreground = fg;
            _wfStatus.Text = text;
        }

        private async System.Threading.Tasks.Task RunWordFormatAsync(bool toNormal)
        {
            // The form is re-read at click time instead of trusting the last paint.
            var p = ReadWordFormat(out var err);
            if (p == null) { WordSay(err, _warn); return; }
            // The busy check stops a second click from starting a parallel run.
            if (_wfBusy) return;
            // Template files are not written while Word uses them, so an open Word process stops
            // the run before any dialog.
            if (RunningOfficeApps().Contains("WINWORD"))
            {
                WordSay(L("Word đang mở — hãy lưu và đóng Word rồi bấm lại (mẫu không được ghi khi Word đang dùng).",
                    "Word is open — save and close Word, then try again (templates are not written while Word uses them)."), _warn);
                return;
            }
            if (!Services.OfficeConvertService.IsAvailable(Services.Office.OfficeConvApp.Word))
            {
                WordSay(L("Máy chưa có Microsoft Word.", "Microsoft Word is not installed on this PC."), _warn);
                return;
            }
            // Only the Normal.dotm path asks for confirmation, because it changes every new Word
            // document; declining ends the run without marking it busy.
            if (toNormal && !AskYes(
                "Đặt bộ định dạng này làm mặc định cho MỌI tài liệu Word mới?\n\n" + p.Summary() +
                "\n\nNormal.dotm hiện tại được sao chép sang bản sao lưu cùng thư mục trước khi ghi. Muốn trả lại: đóng Word, xóa Normal.dotm rồi đổi tên bản sao lưu về Normal.dotm (hoặc dùng \"Đặt lại mẫu Word\").",
                "Make this format the default for ALL new Word documents?\n\n" + p.Summary() +
                "\n\nThe current Normal.dotm is copied to a backup in the same folder before writing. To go back: close Word, delete Normal.dotm and rename the backup to Normal.dotm (or use \"Reset Word template\").",
                "Đặt mặc định cho Word", "Make Word default", MessageBoxImage.Warning)) return;

            // Setting busy and repainting disables all four buttons before the first await.
            _wfBusy = true;
            PaintWordFormat();
            WordSay(L("Đang làm việc với Word (ẩn)…", "Working with Word (hidden)…"), _sub);
            try
            {
                // The result carries an error text, the list of settings that did not match after
                // reopening, the written path and an optional backup path.
                var r = await WordFormatCom.RunAsync(p, toNormal);
                if (r.Error != null) { WordSay(r.Error, _err); return; }
                // A mismatch means the file was written but the check of a reopened new document
                // differs, so it is a warning, not an error.
                if (r.Mismatch.Count > 0)
                {
                    WordSay(L(
                        $"Đã ghi {r.Path} nhưng mở lại tài liệu mới thấy chưa khớp: {string.Join(", ", r.Mismatch)}.{BackupText(r.Backup)}",
                        $"Wrote {r.Path} but a new document reopened does not match: {string.Join(", ", r.Mismatch)}.{BackupText(r.Backup)}"), _warn);
                    return;
                }
                if (toNormal)
                {
                    WordSay(L("✓ Đã đặt mặc định, kiểm tra bằng tài liệu mới sau khi mở lại Word: " + p.Summary() + "." + BackupText(r.Backup),
                        "✓ Default set, checked with a new document after reopening Word: " + p.Summary() + "." + BackupText(r.Backup)), _ok);
                }
                else
                {
                    WordSay(L("✓ Đã tạo mẫu " + r.Path + " (kiểm tra bằng tài liệu mới sau khi mở lại Word). Dùng: Word > Tệp > Mới > Cá nhân." + BackupText(r.Backup),
                        "✓ Created template " + r.Path + " (checked with a new document after reopening Word). Use it: Word > File > New > Personal." + BackupText(r.Backup)), _ok);
                }
            }
            catch (Exception ex)
            {
                Services.Diag.Log("OfficeTools", "Warn", "word format", ex);
                WordSay(L("Không làm được: " + Err(ex), "Failed: " + Err(ex)), _err);
            }
            finally
            {
                // Every exit path, including the early returns inside the try, clears busy and
                // repaints so the buttons come back.
                _wfBusy = false;
                PaintWordFormat();
            }
        }

        /// <summary>
        /// Returns an empty string when there is no backup; the text starts with a space so it can
        /// follow a sentence directly.
        /// </summary>
        private static string BackupText(string? backup)
            => backup == null ? "" : L(" Bản sao lưu: " + backup, " Backup: " + backup);

        private async System.Threading.Tasks.Task RunOfficeTemplateAsync(Services.Office.OfficeConvApp app)
        {
            var p = ReadWordFormat(out var err);
            if (p == null) { WordSay(err, _warn); return; }
            if (_wfBusy) return;
            // Any app other than Excel is handled with PowerPoint's process name and label.
            var xl = app == Services.Office.OfficeConvApp.Excel;
            var name = xl ? "Excel" : "PowerPoint";
            // The process checked is the one of the target app only; an open Word does not block
            // these templates.
            if (RunningOfficeApps().Contains(xl ? "EXCEL" : "POWERPNT"))
            {
                WordSay(L(name + " đang mở — hãy lưu và đóng " + name + " rồi bấm lại.",
                    name + " is open — save and close " + name + ", then try again."), _warn);
                return;
            }
            if (!Services.OfficeConvertService.IsAvailable(app))
            {
                WordSay(L("Máy chưa có Microsoft " + name + ".", "Microsoft " + name + " is not installed on this PC."), _warn);
                return;
            }

            // No confirmation is asked here, because these templates are saved as separate files
            // and leave the app defaults unchanged.
            _wfBusy = true;
            PaintWordFormat();
            WordSay(L("Đang làm việc với " + name + " (ẩn)…", "Working with " + name + " (hidden)…"), _sub);
            try
            {
                var r = await OfficeTemplateCom.RunAsync(app, p);
                // The summary is built before the error check but is only used in the success
                // message.
                var summary = xl
                    ? Services.Office.OfficeTemplatePreset.ExcelSummary(p)
                    : Services.Office.OfficeTemplatePreset.PowerPointSummary(p);
                if (r.Error != null) { WordSay(r.Error, _err); return; }
                if (r.Mismatch.Count > 0)
                    WordSay(L($"Đã ghi {r.Path} nhưng mở lại thấy chưa khớp: {string.Join(", ", r.Mismatch)}.{BackupText(r.Backup)}",
                        $"Wrote {r.Path} but reopening shows a mismatch: {string.Join(", ", r.Mismatch)}.{BackupText(r.Backup)}"), _warn);
                else
                    WordSay(L($"✓ Đã tạo mẫu {r.Path} — {summary} (đã mở lại kiểm tra). Dùng: {name} > Tệp > Mới > Cá nhân.{BackupText(r.Backup)}",
                        $"✓ Created template {r.Path} — {summary} (reopened and checked). Use it: {name} > File > New > Personal.{BackupText(r.Backup)}"), _ok);
            }
            catch (Exception ex)
            {
                Services.Diag.Log("OfficeTools", "Warn", "office template " + name, ex);
                WordSay(L("Không làm được: " + Err(ex), "Failed: " + Err(ex)), _err);
            }
            finally
            {
                _wfBusy = false;
                PaintWordFormat();
            }
        }

        /// <summary>
        /// Returns the names from OfficeProcs, in that order, that have at least one running
        /// process; each Process object is disposed right after the count.
        /// </summary>
        private static string[] RunningOfficeApps() => OfficeProcs
            .Where(n => { var ps = Process.GetProcessesByName(n); try { return ps.Length > 0; } finally { foreach (var p in ps) p.Dispose(); } })
            .ToArray();

        // ---------- status + confirmation: one voice for every tile ----------

        private void ToolsSay(string vi, string en, Brush fg) => CardSay(_toolCur, L(vi, en), fg);

        /// <summary>
        /// The status line is always updated; a card badge is added only when a card is given and
        /// the colour is not the progress colour _sub.
        /// </summary>
        private void CardSay(PickCardItem? it, string text, Brush fg)
        {
            _toolsStatus.Foreground = fg;
            _toolsStatus.Text = text;
            if (it == null || fg == _sub) return;
            // Brushes are compared by reference to the fields, so any brush other than _ok or
            // _warn gets the failed badge.
            if (fg == _ok) CardBadge(it, L("✓ Xong", "✓ Done"), "ok");
            else if (fg == _warn) CardBadge(it, L("Cần chú ý", "Needs attention"), "warn");
            else CardBadge(it, L("Lỗi", "Failed"), "err");
        }

        /// <summary>
        /// When NeedsConfirm says no confirmation is needed for this tool id and running state, no
        /// dialog is shown and the result is true.
        /// </summary>
        private bool AskTool(string id, string vi, string en, string titleVi, string titleEn)
            => !Services.Office.OfficeToolsLogic.NeedsConfirm(id, RunningOfficeApps().Length > 0)
               || AskYes(vi, en, titleVi, titleEn, MessageBoxImage.Warning);

        /// <summary>
        /// The dialog is owned by the window that hosts _tabs, falling back to this window; only
        /// Yes returns true.
        /// </summary>
        private bool AskYes(string vi, string en, string titleVi, string titleEn, MessageBoxImage icon = MessageBoxImage.Question)
            => AppDialog.Show(Window.GetWindow(_tabs) ?? this, L(vi, en), L(titleVi, titleEn),
                   MessageBoxButton.YesNo, icon) == MessageBoxResult.Yes;

        private void OpenSafeMode(string exe)
        {
            // A missing Office folder and a missing executable lead to the same not-found warning.
            var dir = OfficeDeployService.Office16Dir();
            var p = dir == null ? null : Path.Combine(dir, exe);
            if (p == null || !File.Exists(p))
            {
                ToolsSay("Không thấy " + exe + " trên máy.", exe + " was not found on this PC.", _warn);
                return;
            }
            try
            {
                // "/safe" starts the app in Safe Mode; the Process handle, if one is returned, is
                // disposed at once since nothing waits on it.
                Process.Start(new ProcessStartInfo(p, "/safe") { UseShellExecute = true })?.Dispose();
                ToolsSay("Đã mở ở chế độ an toàn. Nếu hết lỗi: lỗi do add-in — tắt bớt add-in trong Tệp > Tùy chọn > Phần bổ trợ.",
                    "Opened in Safe Mode. If the problem is gone, an add-in causes it — turn add-ins off in File > Options > Add-ins.", _ok);
            }
            catch (Exception ex)
            {
                Services.Diag.Log("OfficeTools", "Warn", "safe " + exe, ex);
                ToolsSay("Không mở được: " + Err(ex), "Could not open: " + Err(ex), _err);
            }
        }

        private void ResetNormalTemplate()
        {
            // The path is built under the roaming ApplicationData folder.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Templates", "Normal.dotm");
            // With no Normal.dotm, Word already uses built-in defaults, so this is reported as
            // success.
            if (!File.Exists(path))
            {
                ToolsSay("Không có Normal.dotm — Word đang dùng mẫu mặc định.",
                    "No Normal.dotm — Word already uses the default template.", _ok);
                return;
            }
            if (RunningOfficeApps().Contains("WINWORD"))
            {
                ToolsSay("Đóng Word trước rồi bấm lại.", "Close Word first, then try again.", _warn);
                return;
            }
            // The tool id "normal" lets OfficeToolsLogic decide whether the dialog appears.
            if (!AskTool("normal",
                "Đặt lại mẫu Word? Kiểu chữ, macro và thiết lập lưu trong Normal.dotm sẽ về mặc định (mẫu cũ được đổi tên, giữ lại cùng thư mục).",
                "Reset the Word template? Styles, macros and settings stored in Normal.dotm go back to default (the old template is renamed and kept in the same folder).",
                "Đặt lại mẫu Word", "Reset Word template")) return;
            try
            {
                // The old template is moved rather than deleted; the returned backup path is named
                // from the local time passed in.
                var backup = Services.Office.WordFormatPreset.MoveOldToBackup(path, DateTime.Now);
                ToolsSay("Đã đặt lại. Mẫu cũ: " + Path.GetFileName(backup),
                    "Reset done. Old template: " + Path.GetFileName(backup), _ok);
            }
            catch (Exception ex)
            {
                Services.Diag.Log("OfficeTools", "Warn", "normal.dotm", ex);
                ToolsSay("Không đổi tên được: " + Err(ex), "Could not rename: " + Err(ex), _err);
            }
        }

        private void ClearOfficeCache()
        {
            // The path is built under LocalApplicationData for the 16.0 Office folder.
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Office", "16.0", "OfficeFileCache");
            if (!Directory.Exists(cache))
            {
                ToolsSay("Bộ nhớ đệm đang trống.", "The cache is already empty.", _ok);
                return;
            }
            // Any running Office app blocks clearing, and the message lists which ones are open.
            var running = RunningOfficeApps();
            if (running.Length > 0)
            {
                ToolsSay("Đóng ứng dụng Office trước (" + string.Join(", ", running) + ") rồi bấm lại.",
                    "Close Office apps first (" + string.Join(", ", running) + "), then try again.", _warn);
                return;
            }
            if (!AskTool("cache",
                "Xóa bộ nhớ đệm tài liệu Office? Tài liệu OneDrive / SharePoint đang chờ tải lên trong Office có thể mất bản chưa đồng bộ (bộ nhớ đệm vào Thùng rác, khôi phục được).",
                "Clear the Office document cache? OneDrive / SharePoint documents still waiting to upload from Office may lose unsynced changes (the cache goes to the Recycle Bin and can be restored).",
                "Xóa bộ nhớ đệm", "Clear cache")) return;
            try
            {
                // The cache goes to the Recycle Bin — never a permanent delete of what may be someone's
                // unsynced work.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(cache,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                    Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                ToolsSay("Đã xóa bộ nhớ đệm. Office tự tạo lại khi mở.",
                    "Cache cleared. Office recreates it when opened.", _ok);
            }
            catch (Exception ex)
            {
                Services.Diag.Log("OfficeTools", "Warn", "cache", ex);
                ToolsSay("Không xóa được: " + Err(ex), "Could not clear: " + Err(ex), _err);
            }
        }

        // ===== Start screen =========================================================================
        // Each app's choice is the DWORD DisableBootToOfficeStart under its user key; a value under the
        // policy key (user first, then machine) means the setting is managed.
        private static int? ReadDword(Microsoft.Win32.RegistryKey hive, string path)
        {
            // Registry errors are logged silently and read as "no value".
            try
            {
                using var k = hive.OpenSubKey(path);
                // Only a DWORD value comes back as int; a missing key, a missing value or another
                // value type yields null.
                return k?.GetValue("DisableBootToOfficeStart") is int v ? v : (int?)null;
            }
            catch (Exception ex) { Services.Diag.Silent("OfficeTools.startscreen.read", ex); return null; }
        }

        private static OfficeStartScreenLogic.AppValue[] ReadStartScreen()
            => OfficeStartScreenLogic.Apps.Select(a =>
            {
                // The user's own choice is read from the per-user key for this app.
                var user = ReadDword(Microsoft.Win32.Registry.CurrentUser, OfficeStartScreenLogic.UserKey(a));
                // The policy value from the current user wins; the machine policy is read only
                // when the user policy is absent.
                var pol = ReadDword(Microsoft.Win32.Registry.CurrentUser, OfficeStartScreenLogic.PolicyKey(a))
                          ?? ReadDword(Microsoft.Win32.Registry.LocalMachine, OfficeStartScreenLogic.PolicyKey(a));
                return new OfficeStartScreenLogic.AppValue(a, user, pol);
            }).ToArray();

        private void PaintStartScreen()
        {
            // Without a "start" card there is nothing to paint.
            if (!_toolItems.TryGetValue("start", out var it)) return;
            var vals = ReadStartScreen();
            // Combine folds the per-app values into shown, skipped, or a mixed state that falls to
            // the default arm.
            it.Sub = OfficeStartScreenLogic.Combine(vals) switch
            {
                OfficeStartScreenLogic.Overall.Shown => L("Đang hiện · bấm để bỏ", "Shown · click to skip"),
                OfficeStartScreenLogic.Overall.Skipped => L("Đang bỏ · bấm để hiện lại", "Skipped · click to show again"),
                _ => L("Một phần · bấm để bỏ hết", "Partly · click to skip all"),
            };
            // The card stays clickable while at least one app is not managed by policy.
            it.Enabled = vals.Any(x => !x.Managed);
            RedrawTools();
        }

        private void ToggleStartScreen()
        {
            // The value passed is true in the shown and mixed states and false only when all apps
            // are already skipped, matching the card's "click to skip all" and "click to show
            // again" texts.
            var want = OfficeStartScreenLogic.Combine(ReadStartScreen()) != OfficeStartScreenLogic.Overall.Skipped;
            SetStartScreen(want);
        }

        private static string StartLine(OfficeStartScreenLogic.AppValue x)
        {
            // Policy-managed apps are labelled first, since their value cannot be changed from
            // here.
            if (x.Managed)
                return x.Skipped
                    ? L(x.App + ": bỏ màn hình bắt đầu (do tổ chức quản lý)", x.App + ": Start screen skipped (managed by your organization)")
                    : L(x.App + ": hiện màn hình bắt đầu (do tổ chức quản lý)", x.App + ": Start screen shown (managed by your organization)");
            return x.Skipped
                ? L(x.App + ": mở thẳng tài liệu trống", x.App + ": opens a blank document")
                : L(x.App + ": hiện màn hình bắt đầu", x.App + ": shows the Start screen");
        }
    }
}
