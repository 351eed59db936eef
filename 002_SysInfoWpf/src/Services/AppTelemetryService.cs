using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SysInfoWpf.Services;

/// <summary>
/// Kết nối máy chủ của app (AppSettings.ServerUrl): cấu hình từ xa (tài trợ, thông báo, bản cập
/// nhật, tên thương hiệu), văn bản pháp lý, góp ý, số liệu sử dụng ẩn danh và tra cứu phần cứng.
/// Mọi lời gọi mạng đều có giới hạn thời gian; lỗi được ghi nhật ký và trả về null / false / -1
/// như nơi gọi chờ đợi. Usage events and hardware reports are sent only with telemetry consent
/// ("1"); the config, legal texts and feedback are fetched on the user's behalf.
/// </summary>
public static partial class AppTelemetryService
{
    /// <summary>Tên sản phẩm mặc định.</summary>
    public const string DefaultAppName = "EVVOVO";

    private static readonly HttpClient Http = CreateHttp();
    private static readonly object _gate = new();
    private static readonly ConcurrentQueue<JsonObject> _events = new();
    private static readonly ConcurrentDictionary<string, byte> _reported = new(StringComparer.Ordinal);
    private const int MaxQueuedEvents = 500;
    private static readonly TimeSpan ConfigEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan FlushEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CheckThrottle = TimeSpan.FromMinutes(30);

    private static Timer? _configTimer, _flushTimer;
    private static DateTime _lastConfigUtc = DateTime.MinValue;
    private static int _syncing;
    private static bool _started, _windowsHooked;
    private static string _brand = "";
    private static string _communityUrl = "";
    private static string _websiteUrl = "";
    private static LegalBundle? _legal;
    private static bool _legalLoaded;

    /// <summary>Cấu hình từ xa nhận được lần gần nhất; null khi chưa nhận được.</summary>
    public static RemoteConfig? Current { get; private set; }

    /// <summary>Phát khi nhận được cấu hình từ xa.</summary>
    public static event Action<RemoteConfig>? ConfigReceived;
    /// <summary>Phát khi văn bản pháp lý đổi.</summary>
    public static event Action? LegalChanged;
    /// <summary>Phát khi máy chủ đổi tên thương hiệu hiển thị.</summary>
    public static event Action<string>? BrandNameChanged;
    /// <summary>Phát khi trạng thái "có phản hồi góp ý chưa đọc" đổi.</summary>
    public static event Action<bool>? FeedbackRepliesChanged;

    private static HttpClient CreateHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try { h.DefaultRequestHeaders.UserAgent.ParseAdd(DefaultAppName + "/" + AppVersion()); }
        catch (Exception ex) { Diag.Silent("Telemetry.UserAgent", ex); }
        return h;
    }

    private static string Endpoint(string file) => AppSettings.ServerUrl + file;

    private static bool Consented
    {
        get { try { return AppSettings.TelemetryConsent == "1"; } catch (Exception) { return false; } }
    }

    // ---------- identity ----------

    /// <summary>Phiên bản app (bản ghi thông tin của assembly, bỏ phần "+build").</summary>
    public static string AppVersion()
    {
        try
        {
            var asm = Assembly.GetEntryAssembly() ?? typeof(AppTelemetryService).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                int plus = info.IndexOf('+');
                return (plus > 0 ? info[..plus] : info).Trim();
            }
            return asm.GetName().Version?.ToString() ?? "0.0.0";
        }
        catch (Exception) { return "0.0.0"; }
    }

    /// <summary>Số build của Windows (VD "22631").</summary>
    public static string OsBuildNumber()
    {
        try { return Environment.OSVersion.Version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception) { return ""; }
    }

    private static string? _installId;

    /// <summary>Mã cài đặt ngẫu nhiên của máy này (không chứa tên, tài khoản hay serial phần cứng).</summary>
    public static string InstallationId
    {
        get
        {
            if (_installId != null) return _installId;
            lock (_gate)
            {
                if (_installId != null) return _installId;
                var path = Path.Combine(AppPaths.Local, "installation_id");
                try
                {
                    if (File.Exists(path))
                    {
                        var s = File.ReadAllText(path).Trim();
                        if (Guid.TryParse(s, out var g)) return _installId = g.ToString("D");
                    }
                }
                catch (Exception ex) { Diag.Silent("Telemetry.InstallId.Read", ex); }
                var id = Guid.NewGuid().ToString("D");
                try { Directory.CreateDirectory(AppPaths.Local); File.WriteAllText(path, id); }
                catch (Exception ex) { Diag.Silent("Telemetry.InstallId.Write", ex); }
                return _installId = id;
            }
        }
    }

    /// <summary>Tên hiển thị hiện tại: tên thương hiệu từ máy chủ, hoặc tên mặc định.</summary>
    public static string AppName => IsDefaultBrand(_brand) ? DefaultAppName : _brand;

    /// <summary>true khi tên rỗng hoặc là tên sản phẩm mặc định.</summary>
    public static bool IsDefaultBrand(string? name) =>
        string.IsNullOrWhiteSpace(name) || string.Equals(name.Trim(), DefaultAppName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(name.Trim(), "default", StringComparison.OrdinalIgnoreCase);

    /// <summary>Trang web của sản phẩm (máy chủ có thể đổi).</summary>
    public static string AppWebsiteUrl => HttpUrl(_websiteUrl) != null ? _websiteUrl : "https://sysinfo-site.example/";

    /// <summary>Trang cộng đồng; "" khi máy chủ chưa gửi.</summary>
    public static string AppCommunityUrl => HttpUrl(_communityUrl) != null ? _communityUrl : "";

    // ---------- links ----------

    /// <summary>Uri tuyệt đối http/https, hoặc null.</summary>
    public static Uri? HttpUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            ? u : null;
    }

    /// <summary>Mở liên kết http/https bằng trình duyệt (ở quyền người dùng). false khi không mở được.</summary>
    public static bool OpenUrl(string? url)
    {
        var u = HttpUrl(url);
        if (u == null) { Diag.Log("Telemetry", "Warn", "Bỏ qua liên kết không hợp lệ: " + (url ?? "")); return false; }
        try { return ShellLaunch.Open(u.AbsoluteUri); }
        catch (Exception ex) { Diag.Log("Telemetry", "Warn", "Không mở được liên kết: " + Diag.Reason(ex), ex); return false; }
    }

    // ---------- lifecycle ----------

    /// <summary>Bắt đầu: tải cấu hình ngay rồi định kỳ; gửi số liệu định kỳ.</summary>
    public static void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            LoadLegalCache();
            _configTimer = new Timer(_ => _ = SyncNowAsync(), null, TimeSpan.FromSeconds(3), ConfigEvery);
            _flushTimer = new Timer(_ => _ = FlushAsync(), null, FlushEvery, FlushEvery);
        }
        LoadFeedbackState();
    }

    /// <summary>Dừng hẹn giờ và gửi nốt số liệu (tối đa khoảng 2 giây).</summary>
    public static void Shutdown()
    {
        Timer? a, b;
        lock (_gate) { a = _configTimer; b = _flushTimer; _configTimer = _flushTimer = null; _started = false; }
        try { a?.Dispose(); b?.Dispose(); } catch (Exception ex) { Diag.Silent("Telemetry.Timers", ex); }
        try { FlushAsync().Wait(TimeSpan.FromSeconds(2)); } catch (Exception ex) { Diag.Silent("Telemetry.ShutdownFlush", ex); }
    }

    /// <summary>Khi cửa sổ chính được kích hoạt: tải lại cấu hình nếu đã lâu chưa tải.</summary>
    public static void CheckNow()
    {
        if (DateTime.UtcNow - _lastConfigUtc < CheckThrottle) return;
        SyncNow();
    }

    /// <summary>Tải lại cấu hình và văn bản pháp lý ở nền.</summary>
    public static void SyncNow() => _ = SyncNowAsync();

    /// <summary>Tải cấu hình, văn bản pháp lý, trạng thái góp ý rồi gửi số liệu đang chờ.</summary>
    public static async Task SyncNowAsync()
    {
        if (Interlocked.Exchange(ref _syncing, 1) == 1) return;
        try
        {
            await FetchConfigAsync().ConfigureAwait(false);
            await FetchLegalAsync().ConfigureAwait(false);
            await RefreshFeedbackRepliesAsync().ConfigureAwait(false);
            await FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { Diag.Silent("Telemetry.Sync", ex); }
        finally { Interlocked.Exchange(ref _syncing, 0); }
    }

    /// <summary>Ghi nhận lượt mở mỗi loại cửa sổ (một lần mỗi loại trong phiên).</summary>
    public static void HookWindowOpens()
    {
        if (_windowsHooked) return;
        _windowsHooked = true;
        var seen = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        try
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
            {
                try
                {
                    var n = s?.GetType().Name ?? "";
                    if (n.Length > 0 && seen.TryAdd(n, 0)) TrackFeature("window." + n);
                }
                catch (Exception ex) { Diag.Silent("Telemetry.WindowOpen", ex); }
            }));
        }
        catch (Exception ex) { Diag.Silent("Telemetry.HookWindows", ex); }
    }

    // ---------- HTTP ----------

    private static async Task<JsonObject?> PostAsync(string file, JsonObject body, CancellationToken ct = default)
    {
        try
        {
            body["installation_id"] = InstallationId;
            body["app_version"] = AppVersion();
            body["lang"] = LanguageManager.CurrentLanguage;
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(Endpoint(file), content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Diag.Log("Telemetry", "Warn", file + " HTTP " + (int)resp.StatusCode);
                // An error body may still carry {"ok":false,"error":"..."}.
                return TryParse(text);
            }
            return TryParse(text);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Diag.Log("Telemetry", "Info", "Không kết nối được máy chủ (" + file + "): " + Diag.Reason(ex));
            return null;
        }
    }

    private static JsonObject? TryParse(string? text)
    {
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject; }
        catch (Exception ex) { Diag.Silent("Telemetry.Parse", ex); return null; }
    }

    /// <summary>Property by name, ignoring case and underscores (camelCase or snake_case).</summary>
    private static JsonNode? P(JsonObject? o, string name)
    {
        if (o == null) return null;
        if (o.TryGetPropertyValue(name, out var v)) return v;
        var want = name.Replace("_", "").ToLowerInvariant();
        foreach (var kv in o)
            if (kv.Key.Replace("_", "").ToLowerInvariant() == want) return kv.Value;
        return null;
    }

    private static string Str(JsonObject? o, string name)
    {
        try
        {
            var v = P(o, name);
            return v is JsonValue jv ? (jv.TryGetValue<string>(out var s) ? s : jv.ToJsonString().Trim('"')) : "";
        }
        catch (Exception) { return ""; }
    }

    private static bool Bool(JsonObject? o, string name)
    {
        var v = P(o, name);
        if (v is not JsonValue jv) return false;
        if (jv.TryGetValue<bool>(out var b)) return b;
        if (jv.TryGetValue<long>(out var l)) return l != 0;
        var s = Str(o, name);
        return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static long Long(JsonObject? o, string name, long def = 0)
    {
        var v = P(o, name);
        if (v is not JsonValue jv) return def;
        if (jv.TryGetValue<long>(out var l)) return l;
        if (jv.TryGetValue<double>(out var d)) return (long)d;
        return long.TryParse(Str(o, name), out l) ? l : def;
    }

    private static double Dbl(JsonObject? o, string name)
    {
        var v = P(o, name);
        if (v is not JsonValue jv) return 0;
        if (jv.TryGetValue<double>(out var d)) return d;
        return double.TryParse(Str(o, name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    private static string? NStr(JsonObject? o, string name) { var s = Str(o, name); return s.Length == 0 ? null : s; }

    // ---------- remote config ----------

    private static async Task FetchConfigAsync()
    {
        var r = await PostAsync("config.php", new JsonObject { ["os_build"] = OsBuildNumber() }).ConfigureAwait(false);
        if (r == null) return;
        // The server's version policy ("vpolicy") rides on this response.
        try { OnConfigResponse(r.ToJsonString()); } catch (Exception ex) { Diag.Silent("Telemetry.ConfigResponse", ex); }
        if (P(r, "ok") != null && !Bool(r, "ok")) return;
        _lastConfigUtc = DateTime.UtcNow;
        var cfg = ParseConfig(r);
        Current = cfg;
        // The update offer goes to UpdateService first (pending update, silent download, its
        // UpdateAvailable / UpdateWithdrawn events), so the windows see it when the config arrives.
        UpdateService.OnRemoteUpdate(cfg.Update);

        var brand = Str(r, "brand_name");
        if (!string.Equals(brand, _brand, StringComparison.Ordinal))
        {
            _brand = brand;
            try { BrandNameChanged?.Invoke(AppName); } catch (Exception ex) { Diag.Silent("Telemetry.BrandChanged", ex); }
        }
        var web = Str(r, "website_url"); if (HttpUrl(web) != null) _websiteUrl = web;
        var comm = Str(r, "community_url"); if (HttpUrl(comm) != null) _communityUrl = comm;

        try { ConfigReceived?.Invoke(cfg); } catch (Exception ex) { Diag.Silent("Telemetry.ConfigReceived", ex); }
    }

    /// <summary>Hands the raw config response on (AppTelemetryService.Policy.cs: the version policy store).</summary>
    static partial void OnConfigResponse(string json);

    internal static RemoteConfig ParseConfig(JsonObject r)
    {
        var cfg = new RemoteConfig();
        if (P(r, "ad") is JsonObject a)
            cfg.Ad = new RemoteAdConfig
            {
                CampaignId = (int)Long(a, "campaign_id"),
                Revision = NStr(a, "revision"),
                IsActive = Bool(a, "is_active"),
                Title = NStr(a, "title"),
                Subtitle = NStr(a, "subtitle"),
                Badge = NStr(a, "badge"),
                TargetUrl = NStr(a, "target_url"),
                ImageUrl = NStr(a, "image_url"),
                IsHtml = Bool(a, "is_html"),
                HtmlCode = NStr(a, "html_code"),
                MinViewSec = Dbl(a, "min_view_sec"),
            };
        if (P(r, "notice") is JsonObject n)
            cfg.Notice = new RemoteNotice
            {
                Id = (int)Long(n, "id"),
                IsActive = Bool(n, "is_active"),
                Level = NStr(n, "level"),
                Text = NStr(n, "text"),
                ActionUrl = NStr(n, "action_url"),
                Stamp = NStr(n, "stamp"),
                AutoDismissSeconds = (int)Long(n, "auto_dismiss_seconds"),
            };
        if (P(r, "update") is JsonObject u)
            cfg.Update = new RemoteUpdateInfo
            {
                HasUpdate = Bool(u, "has_update"),
                LatestVersion = NStr(u, "latest_version"),
                DownloadUrl = NStr(u, "download_url"),
                Sha256 = NStr(u, "sha256"),
                CheckSha256 = Bool(u, "check_sha256"),
                PackageType = NStr(u, "package_type"),
                Mandatory = Bool(u, "mandatory"),
                MinRequiredVersion = NStr(u, "min_required_version"),
                SilentDownload = Bool(u, "silent_download"),
                ModalDisplay = Bool(u, "modal_display"),
                Changelog = NStr(u, "changelog"),
            };
        return cfg;
    }

    // ---------- legal texts ----------

    /// <summary>Một văn bản pháp lý, hai ngôn ngữ.</summary>
    public sealed class LegalDoc
    {
        public string Title { get; set; } = "";
        public string TitleEn { get; set; } = "";
        public string Content { get; set; } = "";
        public string ContentEn { get; set; } = "";
        public string DisplayTitle => LanguageManager.IsEnglish && TitleEn.Length > 0 ? TitleEn : Title;
        public string DisplayContent => LanguageManager.IsEnglish && ContentEn.Length > 0 ? ContentEn : Content;
    }

    /// <summary>Bản quyền, miễn trừ trách nhiệm, quyền riêng tư.</summary>
    public sealed class LegalBundle
    {
        public LegalDoc License { get; set; } = new();
        public LegalDoc Disclaimer { get; set; } = new();
        public LegalDoc Privacy { get; set; } = new();
    }

    private static string LegalCachePath => Path.Combine(AppPaths.Local, "legal.json");

    /// <summary>Văn bản pháp lý đã đồng bộ (lưu lại để xem khi ngoại tuyến); null khi chưa có.</summary>
    public static LegalBundle? GetLegal()
    {
        if (!_legalLoaded) LoadLegalCache();
        return _legal;
    }

    private static void LoadLegalCache()
    {
        _legalLoaded = true;
        try
        {
            if (File.Exists(LegalCachePath) && TryParse(File.ReadAllText(LegalCachePath, Encoding.UTF8)) is JsonObject o)
                _legal = ParseLegal(o);
        }
        catch (Exception ex) { Diag.Silent("Telemetry.LegalCache", ex); }
    }

    private static LegalBundle? ParseLegal(JsonObject o)
    {
        static LegalDoc Doc(JsonObject? d) => new()
        {
            Title = Str(d, "title"), TitleEn = Str(d, "title_en"),
            Content = Str(d, "content"), ContentEn = Str(d, "content_en"),
        };
        var lic = P(o, "license") as JsonObject;
        var dis = P(o, "disclaimer") as JsonObject;
        var pri = P(o, "privacy") as JsonObject;
        if (lic == null && dis == null && pri == null) return null;
        return new LegalBundle { License = Doc(lic), Disclaimer = Doc(dis), Privacy = Doc(pri) };
    }

    private static async Task FetchLegalAsync()
    {
        var r = await PostAsync("legal.php", new JsonObject()).ConfigureAwait(false);
        if (r == null) return;
        var b = ParseLegal(r);
        if (b == null) return;
        _legal = b;
        try { Directory.CreateDirectory(AppPaths.Local); File.WriteAllText(LegalCachePath, r.ToJsonString(), Encoding.UTF8); }
        catch (Exception ex) { Diag.Silent("Telemetry.LegalSave", ex); }
        try { LegalChanged?.Invoke(); } catch (Exception ex) { Diag.Silent("Telemetry.LegalChanged", ex); }
    }

    // ---------- usage events ----------
    // Usage events follow the sync wire protocol (SyncWire): only the names it allows, a campaign id
    // where one applies, sent in batches of at most the server's max_events_per_post. Reports that
    // carry data (self-heal, missing hardware, Office installs) go as "reports" beside them.

    private static readonly ConcurrentQueue<KeyValuePair<string, int>> _usage = new();
    private static int _maxPerPost = SyncWire.MaxEventsPerPost;

    private static void Track(string? name, int campaignId = 0)
    {
        if (!Consented || !SyncWire.IsAllowedEvent(name)) return;
        _usage.Enqueue(new KeyValuePair<string, int>(name!, campaignId));
        while (_usage.Count > MaxQueuedEvents && _usage.TryDequeue(out _)) { }
    }

    private static void Enqueue(string name, JsonObject? props = null)
    {
        if (!Consented || string.IsNullOrWhiteSpace(name)) return;
        var e = new JsonObject
        {
            ["name"] = name,
            ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        if (props != null) e["props"] = props;
        _events.Enqueue(e);
        while (_events.Count > MaxQueuedEvents && _events.TryDequeue(out _)) { }
    }

    /// <summary>The body of one usage post: os build, build channel and the events (SyncWire.WriteEvents).</summary>
    internal static JsonObject UsageBody(IReadOnlyList<KeyValuePair<string, int>> batch)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("os_build", OsBuildNumber());
            var info = (Assembly.GetEntryAssembly() ?? typeof(AppTelemetryService).Assembly)
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
#if DEBUG
            w.WriteString("channel", SyncWire.ChannelFor(info, true));
#else
            w.WriteString("channel", SyncWire.ChannelFor(info));
#endif
            SyncWire.WriteEvents(w, batch, batch: true);
            w.WriteEndObject();
        }
        return JsonNode.Parse(ms.ToArray())!.AsObject();
    }

    /// <summary>Gửi các sự kiện đang chờ; gửi lỗi thì giữ lại cho lần sau.</summary>
    private static async Task FlushAsync()
    {
        if (!Consented)
        {
            // Consent withdrawn: the queued events are dropped.
            while (_usage.TryDequeue(out _)) { }
            while (_events.TryDequeue(out _)) { }
            return;
        }
        while (!_usage.IsEmpty)
        {
            var batch = new List<KeyValuePair<string, int>>();
            while (batch.Count < _maxPerPost && _usage.TryDequeue(out var e)) batch.Add(e);
            if (batch.Count == 0) break;
            var r = await PostAsync("telemetry.php", UsageBody(batch)).ConfigureAwait(false);
            int accepted = 0;
            if (r != null && SyncWire.TryReadBatchAck(r.ToJsonString(), out accepted, out var max)) _maxPerPost = max;
            else if (r != null && Bool(r, "ok")) accepted = batch.Count;
            // What the server did not take is kept for the next pass.
            foreach (var e in batch.Skip(Math.Max(0, accepted))) _usage.Enqueue(e);
            if (accepted < batch.Count) break;
        }
        if (_events.IsEmpty) return;
        var reports = new List<JsonObject>();
        while (reports.Count < 200 && _events.TryDequeue(out var e)) reports.Add(e);
        if (reports.Count == 0) return;
        var arr = new JsonArray();
        foreach (var e in reports) arr.Add(e);
        var rr = await PostAsync("telemetry.php", new JsonObject { ["os_build"] = OsBuildNumber(), ["reports"] = arr }).ConfigureAwait(false);
        if (rr == null || !Bool(rr, "ok"))
        {
            // Kept for the next pass; the queue cap drops the oldest when it overflows.
            foreach (var e in reports)
            {
                arr.Remove(e);
                _events.Enqueue(e);
            }
            while (_events.Count > MaxQueuedEvents && _events.TryDequeue(out _)) { }
        }
    }

    public static void TrackEvent(string name) => Track(name);
    public static void TrackFeature(string feature) => Track(SyncWire.FeatureEvent(feature));
    public static void TrackWebTestClick() => Track("webtest_click");
    public static void TrackHouseClick() => Track("house_click");
    public static void TrackAdView(int campaignId) => Track("ad_view", campaignId);
    public static void TrackAdClick(int campaignId) => Track("ad_click", campaignId);
    public static void TrackDownload(string slug, string? host) => Track(SyncWire.DownloadEvent(slug, host));
    public static void TrackInstall(string slug, bool ok) => Track(SyncWire.InstallEvent(slug, ok));
    /// <summary>One driver install attempt: the download receipt (when a package was fetched) and the install result.</summary>
    public static void TrackPrinterDriver(string driverId, bool downloaded, bool fromMirror, bool ok)
    {
        if (downloaded) Track(SyncWire.DriverDownloadEvent(driverId, true, fromMirror));
        Track(SyncWire.DriverInstallEvent(driverId, ok));
    }

    /// <summary>Kết quả một lần tự sửa lỗi.</summary>
    public static void ReportHeal(string area, string? problem, string? action, bool fixedOk) =>
        Enqueue("self_heal", new JsonObject { ["area"] = area, ["problem"] = problem ?? "", ["action"] = action ?? "", ["fixed"] = fixedOk });

    /// <summary>Góp ý về một lần cài phần mềm (đã qua cổng đồng ý của SoftwareFeedbackLogic).</summary>
    public static void SendSoftwareFeedback(IReadOnlyDictionary<string, object?> payload)
    {
        if (payload == null) return;
        var o = new JsonObject { ["action"] = "software_feedback" };
        try { o["data"] = JsonSerializer.SerializeToNode(payload); }
        catch (Exception ex) { Diag.Silent("Telemetry.SoftwareFeedback", ex); return; }
        _ = PostAsync("feedback.php", o);
    }

    // ---------- hardware data ----------

    /// <summary>
    /// Báo một thiết bị / ô dữ liệu mà cơ sở dữ liệu của app chưa có (một lần mỗi khoá trong
    /// phiên). true khi đã xếp hàng gửi.
    /// </summary>
    public static bool ReportMissing(string dataset, string key, string priors = "")
    {
        if (!Consented || string.IsNullOrWhiteSpace(dataset) || string.IsNullOrWhiteSpace(key)) return false;
        var k = dataset + "\u0001" + key.Trim();
        if (!_reported.TryAdd(k, 0)) return false;
        Enqueue("hw_missing", new JsonObject { ["dataset"] = dataset, ["key"] = key.Trim(), ["priors"] = priors ?? "" });
        return true;
    }

    /// <summary>Lần quét tới tra lại trực tuyến thay vì dùng bộ nhớ đệm (nút Làm mới).</summary>
    public static bool ForceRefreshPending { get; private set; }

    public static void ForceOnlineRefresh() => ForceRefreshPending = true;

    public static void EndForcedCollection() => ForceRefreshPending = false;

    private static readonly ConcurrentDictionary<string, byte> _panelInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Tra thông số tấm nền màn hình trên máy chủ khi bộ nhớ đệm chưa có (hoặc khi buộc làm mới);
    /// kết quả vào HwDbCache cho lần hiển thị sau.
    /// </summary>
    public static void RequestPanelLookup(string fingerprint, string compositeId, string live, bool force, string fieldsJson)
    {
        if (string.IsNullOrEmpty(fingerprint) || string.IsNullOrEmpty(compositeId)) return;
        if (!HwDbCache.PanelNeedsFetch(fingerprint, compositeId, DateTime.UtcNow, force)) return;
        if (!_panelInFlight.TryAdd(fingerprint, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var r = await PostAsync("panel.php", new JsonObject
                {
                    ["fp"] = fingerprint, ["id"] = compositeId, ["live"] = live ?? "", ["fields"] = fieldsJson ?? "",
                }).ConfigureAwait(false);
                if (r == null) return;
                var now = DateTime.UtcNow;
                var e = HwDbCache.ParsePanelResponse(r.ToJsonString(), fingerprint, compositeId, "", out int retryDays);
                if (e == null) return;
                if (e.Found) HwDbCache.PanelPutFound(e, now);
                else HwDbCache.PanelPutUnknown(fingerprint, compositeId, now, retryDays, fieldsJson ?? "");
            }
            catch (Exception ex) { Diag.Silent("Telemetry.PanelLookup", ex); }
            finally { _panelInFlight.TryRemove(fingerprint, out _); }
        });
    }

    // ---------- feedback ----------

    /// <summary>Ảnh chụp đính kèm góp ý.</summary>
    public sealed class FeedbackImage
    {
        public string Name { get; set; } = "";
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    /// <summary>Kết quả gửi góp ý: Ok + Id, hoặc mã lỗi (VD "captcha_wrong", "cooldown", "network").</summary>
    public sealed class FeedbackSubmitResult
    {
        public bool Ok { get; set; }
        public long Id { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>Captcha: ảnh PNG hoặc câu hỏi dạng chữ, kèm token.</summary>
    public sealed class FeedbackCaptcha
    {
        public string Token { get; set; } = "";
        public byte[]? Image { get; set; }
        public string Question { get; set; } = "";
    }

    /// <summary>Một góp ý trên máy chủ.</summary>
    public sealed class FeedbackItem
    {
        public long Id { get; set; }
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string Status { get; set; } = "";
        public int Votes { get; set; }
        public bool Voted { get; set; }
        public string Reply { get; set; } = "";
        public DateTime? ReplyAt { get; set; }
        public DateTime? CreatedAt { get; set; }
        /// <summary>The reply has not been seen on this machine yet.</summary>
        public bool HasNewReply { get; set; }
    }

    private const int FeedbackDailyLimit = 8;
    private static readonly TimeSpan FeedbackCooldown = TimeSpan.FromSeconds(60);
    private static readonly List<long> _sentUnix = new();
    private static readonly HashSet<string> _seenReplies = new(StringComparer.Ordinal);
    private static bool _unread, _fbLoaded;
    private static string FeedbackStatePath => Path.Combine(AppPaths.Local, "feedback_state.json");

    private static void LoadFeedbackState()
    {
        lock (_gate)
        {
            if (_fbLoaded) return;
            _fbLoaded = true;
            try
            {
                if (!File.Exists(FeedbackStatePath) || TryParse(File.ReadAllText(FeedbackStatePath)) is not JsonObject o) return;
                if (o["sent"] is JsonArray s) foreach (var x in s) if (x is JsonValue v && v.TryGetValue<long>(out var t)) _sentUnix.Add(t);
                if (o["seen"] is JsonArray r) foreach (var x in r) if (x is JsonValue v && v.TryGetValue<string>(out var k)) _seenReplies.Add(k);
                _unread = o["unread"] is JsonValue u && u.TryGetValue<bool>(out var b) && b;
            }
            catch (Exception ex) { Diag.Silent("Telemetry.FeedbackState", ex); }
        }
    }

    private static void SaveFeedbackState()
    {
        try
        {
            JsonObject o;
            lock (_gate)
            {
                long dayAgo = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
                _sentUnix.RemoveAll(t => t < dayAgo);
                o = new JsonObject
                {
                    ["sent"] = new JsonArray(_sentUnix.Select(t => (JsonNode?)t).ToArray()),
                    ["seen"] = new JsonArray(_seenReplies.Take(2000).Select(k => (JsonNode?)k).ToArray()),
                    ["unread"] = _unread,
                };
            }
            Directory.CreateDirectory(AppPaths.Local);
            File.WriteAllText(FeedbackStatePath, o.ToJsonString());
        }
        catch (Exception ex) { Diag.Silent("Telemetry.FeedbackStateSave", ex); }
    }

    /// <summary>Có phản hồi góp ý chưa đọc.</summary>
    public static bool FeedbackHasUnread { get { LoadFeedbackState(); return _unread; } }

    /// <summary>
    /// Số giây còn phải chờ trước lần gửi tiếp (0 = gửi được). left: số lần còn gửi được hôm nay
    /// (0 = hết lượt; int.MaxValue khi hôm nay chưa gửi lần nào).
    /// </summary>
    public static int FeedbackWaitSeconds(out int left)
    {
        LoadFeedbackState();
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            long dayAgo = now.AddDays(-1).ToUnixTimeSeconds();
            var recent = _sentUnix.Where(t => t >= dayAgo).ToList();
            left = recent.Count == 0 ? int.MaxValue : Math.Max(0, FeedbackDailyLimit - recent.Count);
            if (recent.Count >= FeedbackDailyLimit)
            {
                // Wait until the oldest send in the window leaves the 24-hour window.
                return (int)Math.Max(1, recent.Min() + 86400 - now.ToUnixTimeSeconds());
            }
            if (recent.Count == 0) return 0;
            var wait = recent.Max() + (long)FeedbackCooldown.TotalSeconds - now.ToUnixTimeSeconds();
            return (int)Math.Max(0, wait);
        }
    }

    /// <summary>Lấy captcha cho biểu mẫu góp ý; null khi không tải được.</summary>
    public static async Task<FeedbackCaptcha?> GetFeedbackCaptchaAsync(CancellationToken ct = default)
    {
        var r = await PostAsync("feedback.php", new JsonObject { ["action"] = "captcha" }, ct).ConfigureAwait(false);
        if (r == null || !Bool(r, "ok")) return null;
        var c = new FeedbackCaptcha { Token = Str(r, "token"), Question = Str(r, "question") };
        var img = Str(r, "image");
        if (img.Length > 0)
        {
            int comma = img.IndexOf(',');
            if (img.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) img = img[(comma + 1)..];
            try { c.Image = Convert.FromBase64String(img); } catch (FormatException ex) { Diag.Silent("Telemetry.CaptchaImage", ex); }
        }
        return c.Token.Length == 0 || (c.Image == null && c.Question.Length == 0) ? null : c;
    }

    /// <summary>Gửi góp ý. Lỗi mạng trả về Error = "network".</summary>
    public static async Task<FeedbackSubmitResult> SubmitFeedbackAsync(string kind, string title, string body, string email,
        bool includeSystem, string captchaToken, string captchaAnswer, IReadOnlyList<FeedbackImage>? images, CancellationToken ct = default)
    {
        int wait = FeedbackWaitSeconds(out int left);
        if (left == 0) return new FeedbackSubmitResult { Error = "daily_limit" };
        if (wait > 0) return new FeedbackSubmitResult { Error = "cooldown" };
        var o = new JsonObject
        {
            ["action"] = "submit",
            ["kind"] = kind ?? "",
            ["title"] = (title ?? "").Trim(),
            ["body"] = (body ?? "").Trim(),
            ["email"] = (email ?? "").Trim(),
            ["captcha_token"] = captchaToken ?? "",
            ["captcha_answer"] = (captchaAnswer ?? "").Trim(),
        };
        if (includeSystem)
        {
            var sys = new JsonObject { ["os_build"] = OsBuildNumber(), ["app_version"] = AppVersion() };
            try
            {
                var cs = Wmi.First("Win32_ComputerSystem", @"root\cimv2", null, "Feedback", "Manufacturer,Model");
                if (cs != null) sys["model"] = (cs.S("Manufacturer") + " " + cs.S("Model")).Trim();
            }
            catch (Exception ex) { Diag.Silent("Telemetry.FeedbackSystem", ex); }
            o["system"] = sys;
        }
        var imgs = new JsonArray();
        foreach (var im in images ?? Array.Empty<FeedbackImage>())
            if (im?.Data != null && im.Data.Length > 0)
                imgs.Add(new JsonObject { ["name"] = im.Name ?? "", ["data"] = Convert.ToBase64String(im.Data) });
        o["images"] = imgs;

        var r = await PostAsync("feedback.php", o, ct).ConfigureAwait(false);
        if (r == null) return new FeedbackSubmitResult { Error = "network" };
        if (!Bool(r, "ok"))
        {
            var err = Str(r, "error");
            return new FeedbackSubmitResult { Error = err.Length > 0 ? err : "network" };
        }
        lock (_gate) _sentUnix.Add(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        SaveFeedbackState();
        return new FeedbackSubmitResult { Ok = true, Id = Long(r, "id") };
    }

    private static List<FeedbackItem>? ParseItems(JsonObject? r)
    {
        if (r == null || !Bool(r, "ok") || P(r, "items") is not JsonArray arr) return null;
        var list = new List<FeedbackItem>();
        foreach (var n in arr)
        {
            if (n is not JsonObject x) continue;
            static DateTime? Dt(string s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
            var it = new FeedbackItem
            {
                Id = Long(x, "id"),
                Kind = Str(x, "kind"),
                Title = Str(x, "title"),
                Body = Str(x, "body"),
                Status = Str(x, "status"),
                Votes = (int)Long(x, "votes"),
                Voted = Bool(x, "voted"),
                Reply = Str(x, "reply"),
                ReplyAt = Dt(Str(x, "reply_at")),
                CreatedAt = Dt(Str(x, "created_at")),
            };
            lock (_gate) it.HasNewReply = it.Reply.Length > 0 && !_seenReplies.Contains(ReplyKey(it));
            list.Add(it);
        }
        return list;
    }

    /// <summary>Stable across runs (string.GetHashCode is not): id plus an FNV-1a hash of the reply.</summary>
    private static string ReplyKey(FeedbackItem it)
    {
        uint h = 2166136261;
        foreach (char c in it.Reply) { h ^= c; h *= 16777619; }
        return it.Id + "|" + h.ToString("x8");
    }

    /// <summary>Góp ý của máy này; null khi không tải được.</summary>
    public static async Task<List<FeedbackItem>?> GetMyFeedbackAsync(CancellationToken ct = default)
        => ParseItems(await PostAsync("feedback.php", new JsonObject { ["action"] = "mine" }, ct).ConfigureAwait(false));

    /// <summary>Góp ý công khai; null khi không tải được.</summary>
    public static async Task<List<FeedbackItem>?> GetPublicFeedbackAsync(CancellationToken ct = default)
        => ParseItems(await PostAsync("feedback.php", new JsonObject { ["action"] = "public" }, ct).ConfigureAwait(false));

    /// <summary>Bình chọn / bỏ bình chọn; trả tổng phiếu mới, -1 khi lỗi.</summary>
    public static async Task<int> VoteFeedbackAsync(long id, bool vote, CancellationToken ct = default)
    {
        var r = await PostAsync("feedback.php", new JsonObject { ["action"] = "vote", ["id"] = id, ["vote"] = vote }, ct).ConfigureAwait(false);
        if (r == null || !Bool(r, "ok")) return -1;
        return (int)Long(r, "votes", -1);
    }

    /// <summary>Đánh dấu đã đọc mọi phản hồi trong danh sách.</summary>
    public static void MarkFeedbackRepliesSeen(IEnumerable<FeedbackItem>? items)
    {
        LoadFeedbackState();
        bool was;
        lock (_gate)
        {
            foreach (var it in items ?? Enumerable.Empty<FeedbackItem>())
                if (it.Reply.Length > 0) _seenReplies.Add(ReplyKey(it));
            was = _unread;
            _unread = false;
        }
        SaveFeedbackState();
        if (was) { try { FeedbackRepliesChanged?.Invoke(false); } catch (Exception ex) { Diag.Silent("Telemetry.RepliesChanged", ex); } }
    }

    private static async Task RefreshFeedbackRepliesAsync()
    {
        LoadFeedbackState();
        // Only machines that have sent feedback have replies to look for.
        lock (_gate) if (_sentUnix.Count == 0 && _seenReplies.Count == 0 && !_unread) return;
        var items = await GetMyFeedbackAsync().ConfigureAwait(false);
        if (items == null) return;
        bool unread = items.Any(i => i.HasNewReply);
        bool changed;
        lock (_gate) { changed = unread != _unread; _unread = unread; }
        if (!changed) return;
        SaveFeedbackState();
        try { FeedbackRepliesChanged?.Invoke(unread); } catch (Exception ex) { Diag.Silent("Telemetry.RepliesChanged", ex); }
    }
}
