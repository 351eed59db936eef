/*
 * A WPF window collects a suggestion (kind, title, body, optional email, optional system info and
 * up to three screenshots), validates it, and submits it with a server-issued CAPTCHA answer
 * through AppTelemetryService. Screenshots come from a file dialog or the clipboard and are
 * downscaled and re-encoded into byte arrays kept in _images. The thumbnail strip is rebuilt from
 * that list after each change. The other two tabs load the user's own submissions and the public
 * list the first time each is selected, reload them when the language changes, and the public list
 * lets the user toggle votes. A one-second timer refreshes the Send button's wait and limit state,
 * a shared CancellationTokenSource is cancelled on close, and every awaited request is followed by
 * an IsLoaded check before controls are touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

// Đề xuất & phản hồi: user điền form + CAPTCHA rồi gửi. Có thể đính kèm ảnh chụp màn hình (chọn file hoặc
// dán Ctrl+V). Tab "Của bạn" theo dõi các đề xuất đã gửi + phản hồi. Tab "Công khai" lấy danh sách mọi
// đề xuất để bình chọn.
public partial class FeedbackWindow : Window
{
    // Kiểm tra định dạng email đơn giản.
    static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    // Dịch nhanh theo ngôn ngữ app - luồng tiếng Việt giữ nguyên, tiếng Anh dùng bản dịch.
    static string L(string vi, string en) => Services.LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Set by the constructor; when true, Loaded selects the "Của bạn" tab instead of focusing the
    /// title box.
    /// </summary>
    readonly bool _openMine;
    /// <summary>
    /// True while a submission is in flight; it blocks a second click and makes UpdateSendState
    /// show the sending label.
    /// </summary>
    bool _sending;
    /// <summary>
    /// Whether each list has been filled: tab selection loads only when false, a language change
    /// reloads only when true, and a successful send resets _mineLoaded.
    /// </summary>
    bool _mineLoaded, _publicLoaded;
    /// <summary>
    /// Re-entrancy guards so a reload click during a pending load is ignored.
    /// </summary>
    bool _mineLoading, _publicLoading;
    string _sendNote = "";            // Ghi chú dưới nút Gửi (lỗi / thành công)
    /// <summary>
    /// Null means UpdateSendState falls back to the muted brush.
    /// </summary>
    Brush? _sendNoteBrush;
    /// <summary>
    /// Its token goes to every network call; the Closed handler cancels it.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };    // Cập nhật bộ đếm giây
    bool _captchaLoading;                 // Đang tải CAPTCHA
    string _captchaToken = "";            // Token CAPTCHA hiện tại (lấy server cấp), gửi kèm feedback
    DateTime _captchaAt;                  // Thời điểm cấp captcha - quá 9 phút thì tải lại trước khi gửi
    readonly List<AppTelemetryService.FeedbackImage> _images = new();   // Ảnh chụp đính kèm đề xuất hiện tại

    /// <summary>
    /// Parameterless form opens on the send tab.
    /// </summary>
    public FeedbackWindow() : this(false) { }

    public FeedbackWindow(bool openMine)
    {
        // Must run first, because FluentShell.Apply, ApplyTexts and RefreshImages all touch named
        // controls.
        InitializeComponent();
        SysInfoWpf.Controls.FluentShell.Apply(this, "\uED15", null,
            L("Gửi đề xuất · theo dõi phản hồi · bình chọn cùng cộng đồng", "Send ideas · track replies · vote with the community"),
            true, true, "AccentBrush");
        _openMine = openMine;
        ApplyTexts();
        // With an empty list this enables both add buttons and writes the image labels and hint.
        RefreshImages();

        // Ctrl+V trên form = dán ảnh chụp từ bộ nhớ tạm (chụp màn hình Win+Shift+S rồi dán là xong).
        PreviewKeyDown += (_, e) =>
        {
            // Bitwise test, so Ctrl+Shift+V also counts as a paste.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Intercepts only when the clipboard holds an image and no text, so ordinary text
                // pasting into the boxes is left alone.
                try { if (Clipboard.ContainsImage() && !Clipboard.ContainsText()) { PasteImage(); e.Handled = true; } }
                catch (Exception ex) { Services.Diag.Silent("Feedback.CtrlV", ex); }
            }
        };

        // Đổi ngôn ngữ app => cập nhật lại toàn bộ chữ trên form.
        Services.LanguageManager.LanguageChanged += OnLanguageChanged;
        // Ticking lets the cooldown countdown on the Send button reach zero without any user
        // input.
        _tick.Tick += (_, _) => UpdateSendState();
        _tick.Start();
        Closed += (_, _) =>
        {
            // LanguageManager's event is static, so without unsubscribing it would keep this
            // closed window alive and keep calling into it.
            Services.LanguageManager.LanguageChanged -= OnLanguageChanged;
            _tick.Stop();
            // Cancel throws ObjectDisposedException if the source was already disposed; that case
            // is only logged.
            try { _cts.Cancel(); } catch (ObjectDisposedException ex) { Services.Diag.Silent("FeedbackWindow.Catch", ex); }
        };

        Loaded += (_, _) =>
        {
            // Not awaited; LoadCaptchaAsync catches its own exceptions.
            LoadCaptchaAsync();
            // Selecting the tab raises Tabs_SelectionChanged, which starts LoadMineAsync.
            if (_openMine) Tabs.SelectedItem = TabMine;
            else TxtTitle.Focus();
        };
    }

    static string Tr(string key) => Services.LanguageManager.T(key);

    /// <summary>
    /// Rebuilds every label; already-loaded lists are fetched again because their rows carry
    /// translated status and vote text.
    /// </summary>
    void OnLanguageChanged()
    {
        ApplyTexts();
        ApplyImageTexts();
        // Đang ở lại tab đã tải => tải lại để nhãn trạng thái / vote đổi theo ngôn ngữ.
        if (_mineLoaded) LoadMineAsync();
        if (_publicLoaded) LoadPublicAsync();
    }

    void ApplyTexts()
    {
        Title = Tr("fb.title");
        TabSend.Header = Tr("fb.tab.send");
        // Shows the "new" header while unread replies exist; LoadMineAsync resets it after a
        // successful load.
        TabMine.Header = AppTelemetryService.FeedbackHasUnread ? Tr("fb.tab.mine.new") : Tr("fb.tab.mine");
        TabPublic.Header = Tr("fb.tab.public");
        TxtIntro.Text = Tr("fb.intro");
        LblKind.Text = Tr("fb.kind");
        RbFeature.Content = Tr("fb.kind.feature");
        RbImprove.Content = Tr("fb.kind.improve");
        RbBug.Content = Tr("fb.kind.bug");
        RbOther.Content = Tr("fb.kind.other");
        LblTitle.Text = Tr("fb.f.title");
        LblBody.Text = Tr("fb.f.body");
        LblEmail.Text = Tr("fb.f.email");
        LblCaptcha.Text = Tr("fb.f.captcha");
        TxtCaptchaHint.Text = Tr("fb.f.captcha.hint");
        BtnCaptchaReload.ToolTip = Tr("fb.captcha.reload");
        // Only the loading text is retranslated; an error text left by a failed load stays as
        // written.
        if (_captchaLoading) TxtCaptchaState.Text = Tr("fb.loading");
        ChkSystem.Content = Tr("fb.f.system");
        TxtSystemHint.Text = Tr("fb.f.system.hint");
        BtnReloadMine.Content = Tr("fb.reload");
        BtnReloadPublic.Content = Tr("fb.reload");
        BtnClose.Content = Tr("fb.close");
        // Last, so counters and the send label that carry numbers are rebuilt in the new language.
        UpdateCounters();
        UpdateSendState();
    }

    /// <summary>
    /// Falls back to "feature" when none of the other three buttons is checked.
    /// </summary>
    string SelectedKind
    {
        get
        {
            if (RbImprove.IsChecked == true) return "improve";
            if (RbBug.IsChecked == true) return "bug";
            if (RbOther.IsChecked == true) return "other";
            return "feature";
        }
    }

    void Input_Changed(object sender, TextChangedEventArgs e)
    {
        // Shared handler for the form's text boxes.
        UpdateCounters();
        // Sửa lại nội dung thì xoá ghi chú cũ.
        if (!_sending && !_captchaLoading && _sendNote.Length > 0) SetNote("", null);
        UpdateSendState();
    }

    void UpdateCounters()
    {
        // Trimmed lengths against the same 120 and 3000 maxima that Validate enforces.
        int t = TxtTitle.Text.Trim().Length, b = TxtBody.Text.Trim().Length;
        TxtTitleCount.Text = Services.LanguageManager.T("fb.count", t, 120);
        TxtBodyCount.Text = Services.LanguageManager.T("fb.count", b, 3000);
        // Orange only when the text is non-empty but below the minimum: a title "abc" (3) is
        // orange, an empty title is gray, and a 130-character title is gray too.
        TxtTitleCount.Foreground = (t > 0 && t < 5) ? WarnBrush() : MutedBrush();
        TxtBodyCount.Foreground = (b > 0 && b < 15) ? WarnBrush() : MutedBrush();
    }

    void UpdateSendState()
    {
        // Priority is sending, then a positive wait (button disabled with a countdown), then
        // ready; left feeds the status line below.
        int wait = AppTelemetryService.FeedbackWaitSeconds(out int left);
        if (_sending)
        {
            BtnSend.Content = Tr("fb.sending"); BtnSend.IsEnabled = false;
        }
        else if (wait > 0)
        {
            BtnSend.Content = Services.LanguageManager.T("fb.wait", wait); BtnSend.IsEnabled = false;
        }
        else
        {
            BtnSend.Content = Tr("fb.send"); BtnSend.IsEnabled = true;
        }

        // A pending note wins over the remaining-sends text; left == 0 shows the daily-limit
        // warning and left == int.MaxValue shows nothing.
        if (_sendNote.Length > 0)
        {
            TxtSendStatus.Text = _sendNote;
            TxtSendStatus.Foreground = _sendNoteBrush ?? MutedBrush();
        }
        else if (left == 0)
        {
            // 8 is the same figure ErrorText formats for the server's daily_limit code.
            TxtSendStatus.Text = Services.LanguageManager.T("fb.e.daily_limit", 8);
            TxtSendStatus.Foreground = WarnBrush();
        }
        else
        {
            TxtSendStatus.Text = left == int.MaxValue ? "" : Services.LanguageManager.T("fb.left", left);
            TxtSendStatus.Foreground = MutedBrush();
        }
    }

    /// <summary>
    /// Null text becomes an empty string, which clears the note.
    /// </summary>
    void SetNote(string text, Brush? brush) { _sendNote = text ?? ""; _sendNoteBrush = brush; UpdateSendState(); }

    /// <summary>
    /// Returns the first problem message and the control to focus, or null when all checks pass;
    /// e.g. title "Hi" (2) reports the title rule even if the body is empty too.
    /// </summary>
    string? Validate(out Control? focus)
    {
        focus = null;
        int t = TxtTitle.Text.Trim().Length, b = TxtBody.Text.Trim().Length;
        if (t < 5 || t > 120) { focus = TxtTitle; return Services.LanguageManager.T("fb.v.title", 5, 120); }
        if (b < 15 || b > 3000) { focus = TxtBody; return Services.LanguageManager.T("fb.v.body", 15, 3000); }
        var email = TxtEmail.Text.Trim();
        // An empty email passes; only a non-empty one must match EmailRx.
        if (email.Length > 0 && !EmailRx.IsMatch(email)) { focus = TxtEmail; return Tr("fb.v.email"); }
        // An empty token means the CAPTCHA is loading, failed or was never fetched, so focus goes
        // to the reload button.
        if (_captchaToken.Length == 0) { focus = BtnCaptchaReload; return Tr("fb.e.captcha_load"); }
        if (TxtCaptcha.Text.Trim().Length == 0) { focus = TxtCaptcha; return Tr("fb.v.captcha"); }
        return null;
    }

    // Thông báo cho mỗi mã lỗi server trả về (fb.e.<code>).
    static string ErrorText(string code) => code switch
    {
        "unknown_installation" => Tr("fb.e.unknown_installation"),
        "captcha_wrong" => Tr("fb.e.captcha_wrong"),
        "captcha_expired" => Tr("fb.e.captcha_expired"),
        "captcha_required" => Tr("fb.e.captcha_required"),
        "rate_limited" => Tr("fb.e.rate_limited"),
        "daily_limit" => Services.LanguageManager.T("fb.e.daily_limit", 8),
        "cooldown" => Tr("fb.e.cooldown"),
        "too_long" => Tr("fb.e.too_long"),
        "duplicate" => Tr("fb.e.duplicate"),
        "too_short" => Tr("fb.e.too_short"),
        "busy" => Tr("fb.e.busy"),
        "too_many_images" => L("Tối đa " + FeedbackMaxImages + " ảnh mỗi đề xuất.", "At most " + FeedbackMaxImages + " images per suggestion."),
        "image_too_large" => L("Ảnh quá dung lượng cho phép (1,5 MB / ảnh, 4 MB / đề xuất).", "Images exceed the size limit (1.5 MB each, 4 MB total)."),
        "bad_image" => L("Ảnh không hợp lệ - chỉ nhận PNG / JPG / WEBP.", "Invalid image - only PNG / JPG / WEBP are accepted."),
        "blocked" => Tr("fb.e.blocked"),
        "network" => Tr("fb.e.network"),
        _ => Services.LanguageManager.T("fb.e.other", string.IsNullOrEmpty(code) ? "?" : code)
    };

    /// <summary>
    /// async void because it is an event handler; the flow is validate, check CAPTCHA age, submit,
    /// then update the form from the result.
    /// </summary>
    async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        if (_sending) return;
        var problem = Validate(out var focus);
        if (problem != null) { SetNote(problem, WarnBrush()); focus?.Focus(); return; }

        // Captcha đã cấp quá 9 phút thì tải mới trước khi gửi.
        if ((DateTime.UtcNow - _captchaAt).TotalSeconds > 540)
        {
            // 540 s is 9 minutes; the send is abandoned, and LoadCaptchaAsync also clears the
            // answer box, so the user must type the new answer.
            SetNote(Tr("fb.e.captcha_expired"), WarnBrush()); LoadCaptchaAsync(); return;
        }
        // Captured before the await so a CAPTCHA reload started during the request cannot change
        // what is sent.
        string token = _captchaToken, answer = TxtCaptcha.Text;

        _sending = true;
        UpdateSendState();
        SetNote("", null);
        try
        {
            // Raw, untrimmed texts are sent; the _images list is passed as is.
            var r = await AppTelemetryService.SubmitFeedbackAsync(SelectedKind, TxtTitle.Text, TxtBody.Text, TxtEmail.Text,
                ChkSystem.IsChecked == true, token, answer, _images, _cts.Token);
            // Window closed mid-request: stop without updating controls; the finally block still
            // resets _sending.
            if (!IsLoaded) return;
            if (r.Ok)
            {
                _sending = false;
                // Gửi xong: xoá form để gửi cái mới (cooldown vẫn chặn spam).
                TxtTitle.Clear();
                TxtBody.Clear();
                _images.Clear();
                RefreshImages();
                SetNote(Services.LanguageManager.T("fb.ok", r.Id), OkBrush());
                // Forces the "Của bạn" tab to refetch so the new entry appears.
                _mineLoaded = false;      // Lần mở tab "Của bạn" sau tự tải lại (đề xuất mới)
            }
            else
            {
                _sending = false;
                SetNote(ErrorText(r.Error), ErrBrush());
                // Lỗi captcha => đưa con trỏ về ô captcha.
                if (r.Error.StartsWith("captcha", StringComparison.Ordinal)) TxtCaptcha.Focus();
            }
            // Trừ khi bị giới hạn (cooldown / daily_limit), captcha cũ đã dùng => nạp captcha mới.
            if (r.Error != "cooldown" && r.Error != "daily_limit") LoadCaptchaAsync();
        }
        catch (Exception ex) { Services.Diag.Silent("FeedbackWindow.Send", ex); _sending = false; SetNote(ErrorText("network"), ErrBrush()); }
        finally
        {
            // Reached on every path, including the early return when the window closed.
            _sending = false;
            UpdateSendState();
        }
    }

    /// <summary>
    /// Also caps the button state, the paste path and the hint text.
    /// </summary>
    const int FeedbackMaxImages = 3;
    /// <summary>
    /// 1.5 × 1024 × 1024 bytes.
    /// </summary>
    const long MaxImageBytes = 1_572_864;     // 1,5 MB / ảnh
    /// <summary>
    /// 4 × 1024 × 1024 bytes, summed over all attached images.
    /// </summary>
    const long MaxTotalBytes = 4_194_304;     // 4 MB ảnh tổng 1 đề xuất

    /// <summary>
    /// Multi-select stops adding once three images are held; each file's failure sets a note, so a
    /// later note replaces an earlier one.
    /// </summary>
    void BtnAddImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = L("Ảnh (PNG, JPG, WEBP, BMP)|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
                       "Images (PNG, JPG, WEBP, BMP)|*.png;*.jpg;*.jpeg;*.webp;*.bmp"),
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var path in dlg.FileNames)
        {
            if (_images.Count >= FeedbackMaxImages) break;
            try
            {
                // 26_214_400 is 25 × 1024 × 1024; larger files are skipped before decoding.
                if (new FileInfo(path).Length > 26_214_400) { SetNote(L("Ảnh quá lớn (trên 25 MB).", "Image too large (over 25 MB)."), WarnBrush()); continue; }
                var src = new BitmapImage();
                src.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open; Freeze
                // makes the bitmap immutable.
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.UriSource = new Uri(path);
                src.EndInit();
                src.Freeze();
                // AddImage can still reject the image after compression.
                AddImage(src, Path.GetFileName(path));
            }
            catch (Exception ex) { Services.Diag.Silent("Feedback.AddImage", ex); SetNote(L("Không đọc được ảnh: ", "Could not read image: ") + Path.GetFileName(path), WarnBrush()); }
        }
    }

    void BtnPasteImage_Click(object sender, RoutedEventArgs e) => PasteImage();

    void PasteImage()
    {
        try
        {
            if (!Clipboard.ContainsImage()) { SetNote(L("Bộ nhớ tạm chưa có ảnh - chụp màn hình bằng Win + Shift + S rồi bấm lại.", "No image on the clipboard - take a screenshot with Win + Shift + S and try again."), WarnBrush()); return; }
            var src = Clipboard.GetImage();
            // A null image is dropped without a note.
            if (src == null) return;
            // The name uses the local time (e.g. 14:05:09 gives "anh-chup-140509.png").
            AddImage(src, "anh-chup-" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture) + ".png");
        }
        catch (Exception ex) { Services.Diag.Silent("Feedback.Paste", ex); }
    }

    /// <summary>
    /// Downscales, encodes with a size ladder, checks both the per-image and total limits, then
    /// stores the bytes and rebuilds the strip.
    /// </summary>
    void AddImage(BitmapSource src, string name)
    {
        if (_images.Count >= FeedbackMaxImages) { SetNote(L("Tối đa ", "At most ") + FeedbackMaxImages + L(" ảnh.", " images."), WarnBrush()); return; }
        // Quá 1920 px cạnh dài thì thu nhỏ.
        var img = src;
        // Longest side over 1920 px is scaled uniformly: 3840×2160 gives scale 0.5 and 1920×1080.
        double max = Math.Max(src.PixelWidth, src.PixelHeight);
        if (max > 1920)
        {
            double scale = 1920 / max;
            img = new TransformedBitmap(src, new System.Windows.Media.ScaleTransform(scale, scale));
        }
        // PNG giữ nguyên chất lượng (chữ/giao diện); PNG quá lớn thì JPEG chất lượng giảm dần.
        var bytes = Encode(new PngBitmapEncoder(), img);
        if (bytes.Length > 1_228_800) bytes = Encode(new JpegBitmapEncoder { QualityLevel = 85 }, img);
        if (bytes.Length > MaxImageBytes) bytes = Encode(new JpegBitmapEncoder { QualityLevel = 70 }, img);
        if (bytes.Length > MaxImageBytes) { SetNote(L("Ảnh vẫn quá 1,5 MB sau khi nén.", "Image still exceeds 1.5 MB after compression."), WarnBrush()); return; }
        // Adds the new image's size to those already held; the image is rejected if the sum passes
        // 4 MB.
        long total = bytes.Length;
        foreach (var x in _images) total += x.Data.Length;
        if (total > MaxTotalBytes) { SetNote(L("Tổng dung lượng ảnh vượt 4 MB.", "Total image size exceeds 4 MB."), WarnBrush()); return; }
        // A null name becomes "anh.png".
        _images.Add(new AppTelemetryService.FeedbackImage { Name = name ?? "anh.png", Data = bytes });
        RefreshImages();
    }

    // JPEG: ảnh không phải Bgr24/Bgr32 thì chuyển về Bgr24 trước khi mã hoá.
    static byte[] Encode(BitmapEncoder enc, BitmapSource b)
    {
        var src = b;
        // Other formats, including ones with alpha, are converted to Bgr24 before JPEG encoding.
        if (enc is JpegBitmapEncoder && b.Format != PixelFormats.Bgr24 && b.Format != PixelFormats.Bgr32)
            src = new FormatConvertedBitmap(b, PixelFormats.Bgr24, null, 0);
        // Each call adds its frame to the encoder passed in, which is why AddImage creates a new
        // encoder for every attempt.
        enc.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Only Border children are removed, so other children of the panel stay, and thumbnails are
    /// re-inserted before them in list order.
    /// </summary>
    void RefreshImages()
    {
        // Dựng lại dải ảnh (trước ô "Thêm").
        for (int i = ImgPanel.Children.Count - 1; i >= 0; i--)
            if (ImgPanel.Children[i] is Border) ImgPanel.Children.RemoveAt(i);
        int insert = 0;
        // Iterates a copy of the list.
        foreach (var im in _images.ToArray())
        {
            var img = new Image { Height = 48, MaxWidth = 90, Stretch = Stretch.Uniform };
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at twice the 48 px display height instead of full size.
                bi.DecodePixelHeight = 96;     // Chỉ để hiển thị (48px) - không decode full ảnh
                bi.StreamSource = new MemoryStream(im.Data);
                bi.EndInit();
                bi.Freeze();
                img.Source = bi;
            }
            catch (Exception ex) { Services.Diag.Silent("FeedbackWindow.Catch", ex); }
            // Integer division: 1_572_864 bytes shows "1536 KB", and anything under 1024 bytes
            // shows "0 KB".
            var size = new TextBlock { Text = (im.Data.Length / 1024) + " KB", FontSize = 11, Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            var rm = new Button { Content = "✕", Padding = new Thickness(6, 0, 6, 1), ToolTip = L("Bỏ ảnh này", "Remove this image") };
            var target = im;
            // Removes this entry from _images and rebuilds the whole strip.
            rm.Click += (_, _) => { _images.Remove(target); RefreshImages(); };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Children = { img, size, rm } };
            var border = new Border
            {
                Child = sp, Padding = new Thickness(4), Margin = new Thickness(0, 0, 8, 6),
                CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1)
            };
            // A resource reference, so the border colour follows theme changes.
            border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            ImgPanel.Children.Insert(insert++, border);
        }
        // Both buttons are disabled at three images; Ctrl+V still reaches AddImage, which refuses
        // with a note.
        BtnAddImage.IsEnabled = BtnPasteImage.IsEnabled = _images.Count < FeedbackMaxImages;
        ApplyImageTexts();
    }

    /// <summary>
    /// Uses L instead of Tr and includes the current image count, so RefreshImages and language
    /// changes both call it.
    /// </summary>
    void ApplyImageTexts()
    {
        LblImages.Text = L("Ảnh chụp màn hình (không bắt buộc)", "Screenshots (optional)");
        BtnAddImage.Content = L("🖼  Chọn ảnh...", "🖼  Choose image...");
        BtnPasteImage.Content = L("📋  Dán ảnh (Ctrl+V)", "📋  Paste image (Ctrl+V)");
        TxtImgHint.Text = L($"Tối đa {FeedbackMaxImages} ảnh, mỗi ảnh tự nén còn ≤ 1,5 MB (tổng ≤ 4 MB). Chụp nhanh: Win + Shift + S rồi Ctrl+V. Đang có {_images.Count} ảnh.",
                           $"Up to {FeedbackMaxImages} images, each auto-compressed to ≤ 1.5 MB (total ≤ 4 MB). Quick capture: Win + Shift + S then Ctrl+V. {_images.Count} attached.");
    }

    // ===== CAPTCHA =====
    void BtnCaptchaReload_Click(object sender, RoutedEventArgs e) => LoadCaptchaAsync();

    /// <summary>
    /// Clearing the token first makes Validate block sending until a fresh token arrives; the
    /// answer box is emptied too.
    /// </summary>
    async Task LoadCaptchaAsync()
    {
        if (_captchaLoading) return;
        _captchaLoading = true;
        _captchaToken = "";
        BtnCaptchaReload.IsEnabled = false;
        ImgCaptcha.Source = null;
        TxtCaptchaQuestion.Text = "";
        TxtCaptchaState.Text = Tr("fb.loading");
        TxtCaptcha.Text = "";
        try
        {
            // Có ảnh thì hiện ảnh, không có thì hiện câu hỏi dạng chữ.
            var captcha = await AppTelemetryService.GetFeedbackCaptchaAsync(_cts.Token);
            // Closed meanwhile: the finally block still releases the flag and re-enables the
            // button.
            if (!IsLoaded) return;
            // A null result leaves the token empty, so sending stays blocked until a reload
            // succeeds.
            if (captcha == null) { TxtCaptchaState.Text = Tr("fb.e.captcha_load"); return; }
            if (captcha.Image != null)
            {
                var bmp = new BitmapImage();
                // Disposing the stream after EndInit works because OnLoad has read it completely
                // by then.
                using (var ms = new MemoryStream(captcha.Image))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze();
                ImgCaptcha.Source = bmp;
            }
            else
            {
                TxtCaptchaQuestion.Text = captcha.Question;
            }
            TxtCaptchaState.Text = "";
            // Token and timestamp are set only on success; _captchaAt feeds the 540-second check
            // in BtnSend_Click.
            _captchaToken = captcha.Token;
            _captchaAt = DateTime.UtcNow;
        }
        catch (Exception ex) { Services.Diag.Silent("FeedbackWindow.Captcha", ex); if (IsLoaded) TxtCaptchaState.Text = Tr("fb.e.captcha_load"); }
        finally { _captchaLoading = false; BtnCaptchaReload.IsEnabled = true; }
    }

    // ===== Tab handling =====
    void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tabs, such as the lists; only the
        // TabControl's own change counts.
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
        if (ReferenceEquals(Tabs.SelectedItem, TabMine) && !_mineLoaded) LoadMineAsync();
        else if (ReferenceEquals(Tabs.SelectedItem, TabPublic) && !_publicLoaded) LoadPublicAsync();
    }

    /// <summary>
    /// Reload buttons fetch again whatever the loaded flags say.
    /// </summary>
    void BtnReloadMine_Click(object sender, RoutedEventArgs e) => LoadMineAsync();
    void BtnReloadPublic_Click(object sender, RoutedEventArgs e) => LoadPublicAsync();

    /// <summary>
    /// Fetches the user's entries, wraps each in a FeedbackRow in private mode, and only after a
    /// successful load marks replies as seen and drops the "new" tab header.
    /// </summary>
    async Task LoadMineAsync()
    {
        if (_mineLoading) return;
        _mineLoading = true;
        BtnReloadMine.IsEnabled = false;
        TxtMineStatus.Text = Tr("fb.loading");
        try
        {
            var items = await AppTelemetryService.GetMyFeedbackAsync(_cts.Token);
            if (!IsLoaded) return;
            // Null means the request failed; the existing list is left unchanged.
            if (items == null) { TxtMineStatus.Text = Tr("fb.loadfail"); return; }
            var rows = new List<FeedbackRow>();
            foreach (var it in items) rows.Add(new FeedbackRow(it, isPublic: false));
            ListMine.ItemsSource = rows;
            TxtMineStatus.Text = rows.Count == 0 ? Tr("fb.mine.empty") : Services.LanguageManager.T("fb.mine.count", rows.Count);
            _mineLoaded = true;
            AppTelemetryService.MarkFeedbackRepliesSeen(items);   // Đánh dấu đã đọc các phản hồi mới
            TabMine.Header = Tr("fb.tab.mine");                    // Bỏ đánh dấu "mới" trên tab Của bạn
        }
        catch (Exception ex) { Services.Diag.Silent("FeedbackWindow.Mine", ex); TxtMineStatus.Text = Tr("fb.loadfail"); }
        finally { _mineLoading = false; BtnReloadMine.IsEnabled = true; }
    }

    /// <summary>
    /// Same flow as LoadMineAsync with public rows, and no read tracking.
    /// </summary>
    async Task LoadPublicAsync()
    {
        if (_publicLoading) return;
        _publicLoading = true;
        BtnReloadPublic.IsEnabled = false;
        TxtPublicStatus.Text = Tr("fb.loading");
        try
        {
            var items = await AppTelemetryService.GetPublicFeedbackAsync(_cts.Token);
            if (!IsLoaded) return;
            if (items == null) { TxtPublicStatus.Text = Tr("fb.loadfail"); return; }
            var rows = new List<FeedbackRow>();
            foreach (var it in items) rows.Add(new FeedbackRow(it, isPublic: true));
            ListPublic.ItemsSource = rows;
            TxtPublicStatus.Text = rows.Count == 0 ? Tr("fb.public.empty") : Services.LanguageManager.T("fb.public.count", rows.Count);
            _publicLoaded = true;
        }
        catch (Exception ex) { Services.Diag.Silent("FeedbackWindow.Public", ex); TxtPublicStatus.Text = Tr("fb.loadfail"); }
        finally { _publicLoading = false; BtnReloadPublic.IsEnabled = true; }
    }

    /// <summary>
    /// Toggles the vote on one row; Busy stops a second click on that row while the request is
    /// pending.
    /// </summary>
    async void Vote_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not FeedbackRow row || row.Busy) return;
        row.Busy = true;
        btn.IsEnabled = false;
        try
        {
            bool want = !row.Voted;
            var newTotal = await AppTelemetryService.VoteFeedbackAsync(row.Id, want, _cts.Token);
            if (!IsLoaded) return;
            // A negative total means failure; the row keeps its old vote state.
            if (newTotal < 0)
            {
                TxtPublicStatus.Text = Tr("fb.vote.fail");
                return;
            }
            // The row changes only after the server returns the new total.
            row.SetVote(want, newTotal);
        }
        catch (Exception ex) { Services.Diag.Silent("FeedbackWindow.Vote", ex); TxtPublicStatus.Text = Tr("fb.vote.fail"); }
        finally { row.Busy = false; btn.IsEnabled = true; }
    }

    void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ===== Helpers =====
    Brush ThemeBrush(string key, Color fallback) => TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
    /// <summary>
    /// A missing theme resource falls back to a new solid brush of the given colour.
    /// </summary>
    Brush MutedBrush() => ThemeBrush("TextMutedBrush", Colors.Gray);
    Brush WarnBrush() => ThemeBrush("WarnBrush", Colors.DarkOrange);
    Brush ErrBrush() => ThemeBrush("ErrBrush", Colors.IndianRed);
    Brush OkBrush() => ThemeBrush("OkBrush", Colors.SeaGreen);
}
