/*
 * Handles the Click-to-Run actions on the Office tools tab. It switches the start screen on or off
 * through per-user registry values, converts batches of documents, runs quick or online repair,
 * changes the update channel and builds the "Office on this PC" card. Each action first checks
 * SayIfBusy, which reads ToolsBusy (several busy flags combined) and
 * OfficeDeployService.IsOfficeBusy. It then holds a scope from
 * OfficeDeployService.TryBeginC2ROperation until the work ends. PaintTools recomputes which
 * buttons and cards are enabled after each state change. Microsoft's tools are launched elevated
 * by RunC2R and watched in the background by WatchC2RAsync, which releases the scope and busy flag
 * when the tool exits or the watch time runs out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views;

internal sealed partial class OfficeManagerWindow : Window
{
    /// <summary>
    /// Writes DisableBootToOfficeStart as DWORD 1 to skip or 0 to restore, for each app that
    /// OfficeStartScreenLogic.ToWrite picks from the current state. A failed write is logged and
    /// added to the list, and the loop moves on to the next app, so one failure does not block the
    /// rest.
    /// </summary>
    private void SetStartScreen(bool skip)
    {
        var before = ReadStartScreen();
        var failed = new List<string>();
        foreach (var app in OfficeStartScreenLogic.ToWrite(before, skip))
        {
            try
            {
                // CreateSubKey opens the per-app key or creates it if it is missing, so an app
                // with no key yet still gets the value. The using disposes the handle on every
                // path.
                using var key = Registry.CurrentUser.CreateSubKey(OfficeStartScreenLogic.UserKey(app));
                key.SetValue("DisableBootToOfficeStart", skip ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "startscreen " + app, ex); failed.Add(app); }
        }
        // Đọc lại thay vì tin vào cái đã rà lúc đầu: đừng báo "đã bỏ" chỉ vì
        // đã ghi, khi giá trị đọc lại chưa đổi.
        var after = ReadStartScreen();
        // Repaints the start-screen display before the message is shown.
        PaintStartScreen();
        // Success needs every re-read entry to match the request. For example, with skip=true, if
        // Word reads back Skipped=true and Excel reads back false, the partial message is shown.
        // With no entries read back, All returns true and the success text is shown.
        var done = after.All(x => x.Skipped == skip);
        var detail = string.Join(" · ", after.Select(StartLine));
        if (done)
            ToolsSay(skip ? "Đã bỏ màn hình bắt đầu (áp dụng từ lần mở sau). " + detail
                          : "Đã bật lại màn hình bắt đầu. " + detail,
                     skip ? "Start screen skipped (from the next launch). " + detail
                          : "Start screen turned back on. " + detail, _ok);
        else
            ToolsSay("Chỉ đổi được một phần: " + detail
                     + (failed.Count > 0 ? " (lỗi ghi: " + string.Join(", ", failed) + ")" : ""),
                     "Only partly changed: " + detail
                     + (failed.Count > 0 ? " (write failed: " + string.Join(", ", failed) + ")" : ""),
                     _warn);
    }

    // Kênh cập nhật. Tên trong ODT là tiếng Anh không dịch, nên đổi sang VI cũng
    // phải giữ tên gốc mà thêm nghĩa đằng sau.
    private static string ChannelName(string c) => c switch
    {
        "Current" => L("Current (hằng tháng)", "Current (monthly)"),
        "MonthlyEnterprise" => "Monthly Enterprise",
        "SemiAnnual" => L("Semi-Annual (6 tháng)", "Semi-Annual (6 months)"),
        "CurrentPreview" => L("Current Preview (dùng thử)", "Current Preview (preview)"),
        _ => L("Semi-Annual Preview (dùng thử)", "Semi-Annual Preview (preview)"),
    };

    // C2R hay MSI quyết định thẻ nào dùng được. Hợp nhất thì cả hai đều chạy được.
    private bool C2RInstalled =>
        _installed is { Error.Length: 0 } && _installed.Kind is OfficeInstallKind.ClickToRun or OfficeInstallKind.Both;

    /// <summary>
    /// Returns early while the controls are not built yet. Click-to-Run tools count as usable only
    /// if C2RInstalled holds and OfficeC2RClient.exe also exists in the Click-to-Run folder.
    /// </summary>
    private void PaintTools(bool syncChannel = false)
    {
        if (_btnChannel == null || _toolItems.Count == 0)
            return;
        var c2r = C2RInstalled
                  && File.Exists(Path.Combine(OfficeToolsLogic.ClickToRunDir(), "OfficeC2RClient.exe"));
        // The channel button and the quick, full and update cards need both a usable Click-to-Run
        // install and no running tool operation. The remove card depends only on an uninstaller
        // having been found.
        _btnChannel.IsEnabled = c2r && !ToolsBusy;
        foreach (var id in new[] { "quick", "full", "update" })
            _toolItems[id].Enabled = c2r && !ToolsBusy;
        _toolItems["remove"].Enabled = _uninstaller != null && !ToolsBusy;
        _toolGrid.RefreshCards();
        // The channel combo follows only c2r, not the busy state.
        _channel.IsEnabled = c2r;
        // The combo jumps to the installed channel only when syncChannel is passed and that
        // channel is in OfficeToolsLogic.Channels. Other repaints leave the user's pick as it is.
        // The index comes from the list's own order.
        if (syncChannel && c2r && _installed != null
            && OfficeToolsLogic.Channels.Contains(_installed.Channel))
            _channel.SelectedIndex = OfficeToolsLogic.Channels.ToList().IndexOf(_installed.Channel);
        PaintToolsMore(c2r);
        _toolsNote.Text = _installed == null
            ? L("Đang đọc Office trên máy…", "Reading Office on this PC…")
            : c2r
                ? L("Bản Office cài qua mạng (Microsoft 365, Office 2016 trở lên). Các công cụ dưới đây là của Microsoft, chạy với quyền quản trị.",
                    "Online-installed Office (Microsoft 365, Office 2016 or later). These are Microsoft's own tools and run as administrator.")
                : L("Cần bản Office cài qua mạng (Microsoft 365, Office 2016 trở lên) trên máy. Bản MSI cũ thì sửa trong Cài đặt > Ứng dụng.",
                    "Requires online-installed Office (Microsoft 365, Office 2016 or later). For old MSI Office, repair it in Settings > Apps.");
    }


    // Thẻ "Chuyển file": PPT→PPTX hoặc Word→DOCX/PDF, gửi tài liệu đã làm qua
    // PowerPoint/Word. Chọn nhiều tệp. Bấm lần nữa để dừng sau tệp đang xử lý.
    private async void ConvertDocs(bool pdf)
    {
        // A second click while a batch runs only cancels the token and returns. The running call
        // sees the cancellation after its current file and clears _convCts in its finally.
        if (_convCts != null)
        {
            _convCts.Cancel();
            ToolsSay("Đang dừng sau tệp hiện tại…", "Stopping after the current file…", _sub);
            return;
        }

        var card = _toolCur;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = L("Chọn tài liệu cần chuyển", "Choose documents to convert"),
            Filter = L("Tài liệu Office", "Office documents") + "|" +
                     string.Join(";", OfficeConvertLogic.InputExts.Select(e => "*" + e)),
            Multiselect = true,
        };
        // The dialog is owned by the window that hosts _tabs, or by this window if there is none.
        // A cancelled dialog or an empty selection does nothing.
        if (dlg.ShowDialog(Window.GetWindow(_tabs) ?? this) != true || dlg.FileNames.Length == 0)
            return;

        // A null plan means the file needs no conversion for this target. For example, 5 files
        // chosen with 2 already in the new format gives files=3 and skipped=2.
        var files = dlg.FileNames.Where(f => OfficeConvertLogic.Plan(f, pdf, false) != null).ToList();
        int skipped = dlg.FileNames.Length - files.Count;
        if (files.Count == 0)
        {
            CardSay(card, L("Các tệp đã chọn đã là định dạng mới. Dùng thẻ \"Xuất PDF\" nếu muốn xuất PDF.",
                            "The selected files are already in the new format. Use the \"Export PDF\" card to export PDF."), _warn);
            return;
        }
        // Office bản MSI chưa chắc có đủ cả Word lẫn PowerPoint: phải lọc trước,
        // nếu không tệp của app không cài sẽ báo "không chạy được" khó hiểu.
        var missing = files.Select(OfficeConvertLogic.AppFor).Distinct()
                           .Where(a => !OfficeConvertService.IsAvailable(a)).ToList();
        // Files for apps that are not installed are dropped. The batch stops only if nothing is
        // left; otherwise the missing app names are added to the final report.
        if (missing.Count > 0)
        {
            var name = string.Join(", ", missing);
            files = files.Where(f => !missing.Contains(OfficeConvertLogic.AppFor(f))).ToList();
            if (files.Count == 0)
            { CardSay(card, L($"Máy chưa có {name} nên chưa chuyển được các tệp đó. Cài Office trước ở trang Cài đặt.",
                              $"{name} is not installed, so those files cannot be converted. Install Office first on the Install page."), _warn); return; }
        }

        // Created only after every early return, so every path that sets it reaches the finally
        // that clears it.
        _convCts = new CancellationTokenSource();
        CardBadge(card, L("Đang chuyển · bấm để dừng", "Converting · click to stop"), "#F59E0B");
        // Callback tiến độ gọi lúc đang trên luồng nền; phải về luồng UI trước khi đụng giao diện.
        var ui = Dispatcher;
        try
        {
            var results = await OfficeConvertService.ConvertAsync(
                files, pdf,
                (done, total, cur) => ui.BeginInvoke(() =>
                {
                    _toolsStatus.Foreground = _sub;
                    // An empty current path marks the closing phase. Otherwise done is zero-based,
                    // so done=0 and total=3 shows "1/3".
                    _toolsStatus.Text = cur.Length == 0
                        ? L("Đang đóng ứng dụng Office…", "Closing Office apps…")
                        : L($"Đang chuyển {done + 1}/{total} · {Path.GetFileName(cur)}",
                            $"Converting {done + 1}/{total} · {Path.GetFileName(cur)}");
                }),
                _convCts.Token);
            // Results are classified by error code; an empty Error means success.
            int inUse = results.Count(x => x.Error == "app-open");
            int badMacro = results.Count(x => x.Error == "macro-policy");
            int ok = results.Count(x => x.Error.Length == 0);
            // inUse and badMacro results also have non-empty errors other than "cancelled" or
            // "skip", so they are subtracted to avoid counting them twice. For example, errors "",
            // "app-open", "x" and "cancelled" give ok=1, inUse=1, failed=2-1=1 and cancelled=1.
            int failed = results.Count(x => x.Error.Length > 0 && x.Error != "cancelled" && x.Error != "skip") - inUse - badMacro;
            int cancelled = results.Count(x => x.Error == "cancelled");
            // Only the folder of the first successful output is reported, on the assumption that
            // outputs land beside their inputs or in one place.
            var savedIn = results.FirstOrDefault(x => x.Error.Length == 0)?.Output ?? "";
            var report = L($"Đã chuyển {ok}/{files.Count} tệp", $"Converted {ok}/{files.Count} files")
                         + (failed > 0 ? L($" · {failed} tệp lỗi (tệp hỏng, có mật khẩu hoặc đang mở)",
                                           $" · {failed} failed (damaged, password-protected or open)") : "")
                         + (cancelled > 0 ? L($" · dừng trước {cancelled} tệp", $" · stopped before {cancelled} files") : "")
                         + (inUse > 0 ? L($" · {inUse} tệp chưa chuyển vì PowerPoint đang mở (đóng PowerPoint rồi thử lại)",
                                          $" · {inUse} files skipped because PowerPoint is open (close PowerPoint and try again)") : "")
                         + (badMacro > 0 ? L($" · {badMacro} tệp chưa chuyển vì không tắt được macro của Office (an toàn)",
                                            $" · {badMacro} files skipped because Office macros could not be disabled (for safety)") : "")
                         + (skipped > 0 ? L($" · bỏ qua {skipped} tệp đã là định dạng mới",
                                            $" · skipped {skipped} files already in the new format") : "")
                         + (missing.Count > 0 ? L(" · máy chưa có " + string.Join(", ", missing),
                                                 " · " + string.Join(", ", missing) + " not installed") : "")
                         + (savedIn.Length > 0 ? L($"\nLưu tại: {Path.GetDirectoryName(savedIn)}",
                                                   $"\nSaved in: {Path.GetDirectoryName(savedIn)}") : "");
            // Any failure, cancellation, open app, macro block or missing app turns the message
            // into a warning. Files skipped as already converted do not.
            CardSay(card, report, failed > 0 || cancelled > 0 || inUse > 0 || badMacro > 0 || missing.Count > 0 ? _warn : _ok);
        }
        catch (Exception ex)
        {
            Diag.Log("OfficeConvert", "Error", "batch", ex);
            CardSay(card, L("Không chuyển được: " + Err(ex), "Conversion failed: " + Err(ex)), _err);
        }
        finally
        {
            // Resetting to null lets the next click start a new batch instead of cancelling one.
            _convCts.Dispose();
            _convCts = null;
        }
    }

    /// <summary>
    /// Dereferences _installed directly, so it must already be loaded. The first installed language
    /// is passed to the repair arguments, falling back to en-us when the list is empty.
    /// </summary>
    private void Repair(bool full)
    {
        if (SayIfBusy()) return;
        var prompt = full
            ? L("Sửa trực tuyến sẽ đóng mọi ứng dụng Office, tải lại và cài lại Office (cần mạng, có thể mất 15–60 phút). Tài liệu đã lưu không bị ảnh hưởng. Tiếp tục?",
                "Online repair closes all Office apps, then downloads and reinstalls Office (internet, may take 15–60 minutes). Saved documents are not affected. Continue?")
            : L("Sửa nhanh sẽ đóng mọi ứng dụng Office đang mở (lưu tài liệu trước). Tiếp tục?",
                "Quick repair closes all open Office apps (save your documents first). Continue?");
        // The prompt appears only when NeedsConfirm asks for it, given the action and whether
        // Office apps are running. Any answer other than Yes aborts.
        if (OfficeToolsLogic.NeedsConfirm(full ? "full" : "quick", RunningOfficeApps().Length != 0)
            && AppDialog.Show(Window.GetWindow(_tabs) ?? this, prompt,
                full ? L("Sửa trực tuyến", "Online repair") : L("Sửa nhanh", "Quick repair"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var lang = _installed.Languages.FirstOrDefault() ?? "en-us";
        RunC2R("OfficeClickToRun.exe",
               OfficeToolsLogic.RepairArgs(_installed.Platform, lang, full),
               L("Đã mở trình sửa Office. Làm theo cửa sổ của Microsoft.",
                 "Office repair started. Follow Microsoft's window."));
    }

    /// <summary>
    /// Needs a combo item whose Tag is a string channel and no operation already running.
    /// </summary>
    private async void ChangeChannel()
    {
        if (_channel.SelectedItem is not ComboBoxItem { Tag: string channel } || SayIfBusy()) return;
        if (!OfficeToolsLogic.CanChangeChannel(_installed))
        {
            // Đổi kênh không được thì nói rõ ở đây chứ không cho bấm rồi hứng
            // một cửa sổ UAC đóng sầm.
            _toolsStatus.Foreground = _warn;
            _toolsStatus.Text = OfficeToolsLogic.ChannelBlockedText();
            return;
        }
        // When the scope cannot be taken, SayIfBusy is called only to show the busy message; its
        // result is discarded.
        if (!OfficeDeployService.TryBeginC2ROperation(out var c2rScope)) { SayIfBusy(); return; }
        // Setting _chanBusy before PaintTools disables the tool buttons while the change runs on
        // the thread pool.
        _chanBusy = true;
        PaintTools();
        try
        {
            // OfficeToolsLogic.ChangeChannel runs off the UI thread and is handed RunC2RClient to
            // launch the client. The await resumes on the UI thread, so the status can be set
            // directly.
            var r = await Task.Run(() => OfficeToolsLogic.ChangeChannel(channel, OfficeToolsLogic.RunC2RClient));
            // Done shows in the ok colour, UpdateNotStarted in the warning colour, and any other
            // step as an error.
            _toolsStatus.Foreground = r.Step == OfficeToolsLogic.ChannelStep.Done ? _ok
                : r.Step == OfficeToolsLogic.ChannelStep.UpdateNotStarted ? _warn : _err;
            _toolsStatus.Text = OfficeToolsLogic.ChannelText(r, channel);
        }
        catch (Exception ex) { SayC2RError(ex, "OfficeC2RClient.exe channel " + channel); }
        finally
        {
            // Releases the scope and flag, then repaints, whether the change succeeded or threw.
            c2rScope.Dispose();
            _chanBusy = false;
            PaintTools();
        }
    }

    // Mở công cụ của Microsoft rồi không WaitForExit ở đây: nó có thể chạy
    // cả giờ, mà đợi ở đây thì trang treo. Chờ nền, giữ phạm vi thao tác C2R,
    // gỡ khi xong.
    private bool RunC2R(string exe, string args, string? done)
    {
        if (SayIfBusy()) return false;
        if (!OfficeDeployService.TryBeginC2ROperation(out var c2rScope))
        {
            SayIfBusy();
            return false;
        }
        // The executable path is built from the Click-to-Run folder; a missing file is raised as
        // FileNotFoundException so it goes through the same error report.
        var path = Path.Combine(OfficeToolsLogic.ClickToRunDir(), exe);
        Process? p = null;
        try
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(path);
            // UseShellExecute with the runas verb makes Windows ask for elevation. Declining
            // raises the Win32 error handled in SayC2RError.
            p = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = true, Verb = "runas" });
            // The done message appears as soon as the tool starts, not when it finishes.
            if (done != null) CardSay(_toolCur, done, _ok);
            // Process.Start can return null, leaving nothing to watch, so the scope is released at
            // once and the launch still counts as started.
            if (p == null)
            {
                c2rScope.Dispose();
                return true;
            }
            _c2rBusy = true;
            PaintTools();
            // Not awaited, so RunC2R returns immediately. From here WatchC2RAsync owns p and the
            // scope and releases both.
            WatchC2RAsync(p, c2rScope, exe);
            return true;
        }
        catch (Exception ex)
        {
            p?.Dispose();
            c2rScope.Dispose();
            SayC2RError(ex, exe + " " + args);
        }
        return false;
    }

    /// <summary>
    /// Waits at most C2RWatchLimit on a pool thread. After the await it continues on the UI thread,
    /// so clearing _c2rBusy and repainting happen there.
    /// </summary>
    private async Task WatchC2RAsync(Process p, IDisposable scope, string exe)
    {
        try
        {
            // Chỉ canh thời gian tối đa; kết quả vẫn là thông báo ở trên,
            // không đổi thành thành công giả sau vài giây.
            await Task.Run(() =>
            {
                // Errors from waiting are logged quietly, so the watcher task never fails.
                try { p.WaitForExit((int)C2RWatchLimit.TotalMilliseconds); }
                catch (Exception ex) { Diag.Silent("OfficeTools.c2r.wait", ex); }
            });
        }
        finally
        {
            // Each cleanup step has its own guard, so a failed dispose still releases the scope
            // and clears the busy flag.
            try { p.Dispose(); }
            catch (Exception ex) { Diag.Silent("OfficeTools.c2r.dispose", ex); }
            scope.Dispose();
            _c2rBusy = false;
            try { PaintTools(); }
            catch (Exception ex) { Diag.Silent("OfficeTools.c2r.paint " + exe, ex); }
        }
    }

    /// <summary>
    /// Other errors are logged with the command line passed in as what, then shown on the current
    /// card in the error colour.
    /// </summary>
    private void SayC2RError(Exception ex, string what)
    {
        // Bấm Không ở hộp UAC là ý người dùng, không phải sự cố để ghi log rồi
        // báo lỗi nặng nề. Lỗi này là ERROR_CANCELLED (HRESULT 0x800704C7),
        // nên nhận ra bằng Win32Exception(1223).
        if (ex is System.ComponentModel.Win32Exception { NativeErrorCode: 1223 })
        {
            CardSay(_toolCur, L("Bạn đã từ chối quyền quản trị (UAC); chưa làm gì.",
                                "Administrator permission (UAC) was declined; nothing was done."), _warn);
            return;
        }
        Diag.Log("OfficeTools", "Error", what, ex);
        CardSay(_toolCur, L("Không chạy được công cụ của Microsoft: " + Err(ex),
                            "Could not run Microsoft's tool: " + Err(ex)), _err);
    }

    /// <summary>
    /// Combines the window-wide Busy flag with the language, channel and Click-to-Run flags of this
    /// tab.
    /// </summary>
    private bool ToolsBusy => Busy || _langBusy || _chanBusy || _c2rBusy;

    // Chữ lỗi VI/EN cho văn bản hiển thị.
    private static string Err(Exception ex) => OfficeToolsLogic.ErrorText(ex, LanguageManager.IsEnglish);

    private bool SayIfBusy()
    {
        // Also checks OfficeDeployService.IsOfficeBusy, so Office work started elsewhere blocks
        // these tools too. Returns true after showing the warning, so callers can simply return.
        if (!ToolsBusy && !OfficeDeployService.IsOfficeBusy) return false;
        ToolsSay("Đang có thao tác Office khác chạy — chờ xong rồi thử lại.",
            "Another Office operation is running — wait until it finishes, then try again.", _warn);
        return true;
    }

    // "Office trên máy này". Giấy phép chỉ để XEM: không kích hoạt, không đổi giấy phép.
    private Border BuildStatusCard()
    {
        // Six label/value pairs, each in a fixed 180-wide column so the WrapPanel lines them up.
        var fields = new WrapPanel { Margin = new Thickness(20, 12, 8, 6) };
        foreach (var (label, value) in new (string, TextBlock)[]
        {
            (L("Phiên bản", "Version"), _stVersion),
            (L("Kênh cập nhật", "Update channel"), _stChannel),
            (L("Kiến trúc", "Architecture"), _stArch),
            (L("Ngôn ngữ", "Languages"), _stLang),
            (L("Cập nhật tự động", "Automatic updates"), _stUpdates),
            (L("Giấy phép", "License"), _stLicense),
        })
        {
            var row = new StackPanel { Width = 180, Margin = new Thickness(0, 0, 12, 10) };
            row.Children.Add(Text(label, _sub, 13, new Thickness(0, 0, 0, 2)));
            // Styled returns the same TextBlock, so the font size applies to the value field. Each
            // value is reset to a dash until real data is filled in.
            Styled(value, _fg).FontSize = 14;
            value.FontWeight = FontWeights.SemiBold;
            value.Text = "—";
            row.Children.Add(value);
            fields.Children.Add(row);
        }
        // The license starts as not checked, because it is read only when its button is used.
        _stLicense.Text = L("Chưa kiểm tra", "Not checked yet");
        Styled(_toolsNote, _sub).Margin = new Thickness(20, 0, 20, 14);
        var body = new StackPanel();
        body.Children.Add(fields);
        body.Children.Add(_toolsNote);
        // SectionI assembles the card from the glyph, accent colours, title, subtitle, license
        // button and body.
        return SectionI("\uE946", "#F97316", "#C2410C", L("Office trên máy này", "Office on this PC"),
            L("Giấy phép chỉ xem theo Microsoft báo — EVVOVO không kích hoạt, không đổi giấy phép.",
              "License is shown as Microsoft reports it — EVVOVO does not activate or change licenses."), _btnLicense, body);
    }

    // Tên gọi theo mã bản địa hoá. Mã lạ thì giữ nguyên mã, hơn là bịa "?".
    private static string LangName(string code) => code switch
    {
        "vi-vn" => L("Tiếng Việt", "Vietnamese"),
        "en-us" => L("Tiếng Anh (Mỹ)", "English (US)"),
        "en-gb" => L("Tiếng Anh (Anh)", "English (UK)"),
        "fr-fr" => L("Tiếng Pháp", "French"),
        "de-de" => L("Tiếng Đức", "German"),
        "es-es" => L("Tiếng Tây Ban Nha", "Spanish"),
        "it-it" => L("Tiếng Ý", "Italian"),
        "pt-br" => L("Tiếng Bồ Đào Nha (Brazil)", "Portuguese (Brazil)"),
        "ru-ru" => L("Tiếng Nga", "Russian"),
        "ja-jp" => L("Tiếng Nhật", "Japanese"),
        "ko-kr" => L("Tiếng Hàn", "Korean"),
        "zh-cn" => L("Tiếng Trung (Giản thể)", "Chinese (Simplified)"),
        "zh-tw" => L("Tiếng Trung (Phồn thể)", "Chinese (Traditional)"),
        "th-th" => L("Tiếng Thái", "Thai"),
        "id-id" => L("Tiếng Indonesia", "Indonesian"),
        _ => code,
    };

    /// <summary>
    /// Opens the key read-only and returns null if the key or value is absent or reading throws.
    /// Errors are logged quietly, and the using closes the key.
    /// </summary>
    private static object? ReadReg(RegistryKey hive, string path, string name)
    {
        try { using var k = hive.OpenSubKey(path); return k?.GetValue(name); }
        catch (Exception ex) { Diag.Silent("OfficeTools.reg.read", ex); return null; }
    }
}
