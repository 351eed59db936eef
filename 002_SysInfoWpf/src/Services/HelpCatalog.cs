using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace SysInfoWpf.Services;

/// <summary>
/// Static catalog behind the "?" help dots - the single source of truth for every help key.
/// Also holds GpuText - a parallel id->text map for the GPU dashboard keys, which the
/// dashboard renders separately.
/// </summary>
public static partial class HelpCatalog
{
    // ---- Source tags ----
    public const string SrcAuto = "";
    public const string SrcLive = "LIVE";
    public const string SrcOs = "OS";
    public const string SrcRef = "REF";
    public const string SrcCalc = "CALC";
    public const string SrcEst = "EST";
    public const string SrcSoc = "SOC";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static Bi B(string vi, string en) => new(vi, en);

    static readonly Dictionary<string, Bi> UiText = new(StringComparer.Ordinal)
    {
        ["tier1"]    = B("Ý NGHĨA KỸ THUẬT & TÁC DỤNG THỰC TẾ", "TECHNICAL MEANING & REAL-WORLD ROLE"),
        ["tier2"]    = B("GIẢI THÍCH DỄ HIỂU (VÍ VON ĐỜI THƯỜNG)", "PLAIN-LANGUAGE EXPLANATION (EVERYDAY ANALOGY)"),
        ["source"]   = B("MINH BẠCH NGUỒN GỐC", "DATA PROVENANCE"),
        ["value"]    = B("CON SỐ TRÊN MÁY NÀY", "THE NUMBER ON THIS PC"),
        ["meaning"]  = B("CON SỐ NÀY NGHĨA LÀ", "WHAT THIS NUMBER MEANS"),
        ["guess"]    = B("SỐ LIỆU PHỎNG ĐOÁN / ƯỚC LƯỢNG", "ESTIMATED / APPROXIMATE VALUE"),
        ["lv.ok"]    = B("Bình thường", "Normal"),
        ["lv.warn"]  = B("Cần lưu ý", "Worth noting"),
        ["lv.bad"]   = B("Nên kiểm tra", "Should be checked"),
        ["dot.tip"]  = B("Bấm để xem giải thích", "Click for explanation"),
        ["lookup"]   = B("Tra cứu trực tuyến để đối chiếu thông số chuẩn", "Look up the official specs online"),
        // ---- source-color legend tags (below the value) ----
        ["tag.guess"]    = B("PHỎNG ĐOÁN / ƯỚC CHỪNG", "ESTIMATE / APPROXIMATE"),
        ["tag.guess.tip"] = B("Số liệu do AI/dữ liệu web ƯỚC TÍNH, chưa xác thực từ cảm biến phần cứng — CÓ THỂ KHÔNG CHÍNH XÁC, nên đối chiếu thêm (tra cứu trực tuyến) để chắc chắn.",
                              "Estimated by AI/web data, not verified by hardware sensors — MAY BE INACCURATE, please cross-check (look it up online) to be sure."),
        ["tag.hw"]       = B("ĐO TRÊN MÁY NÀY", "MEASURED ON THIS PC"),
        ["tag.hw.tip"]   = B("Số đọc thẳng từ linh kiện trong máy này - đúng với máy đang kiểm tra.",
                             "Read straight from the parts inside this PC - true for the PC being checked."),
        ["tag.db"]       = B("THÔNG SỐ HÃNG", "MAKER SPEC"),
        ["tag.db.tip"]   = B("Thông số hãng sản xuất công bố cho đúng mẫu linh kiện này (tra theo mã máy đọc được). Đúng với mẫu này, nhưng không phải số đo của riêng máy.",
                             "The maker's published spec for this exact part model (looked up by the part ID read from the PC). Right for the model, but not measured on this PC.")
    };

    /// <summary>
    /// Ordinal comparison makes help keys case-sensitive, so "CpuTemp" and "cputemp" are different
    /// entries.
    /// </summary>
    static readonly Dictionary<string, HelpEntry> _entries = new(StringComparer.Ordinal);
    static readonly List<string> _dups = new();
    static readonly Dictionary<string, string[]> _gpuText = new(StringComparer.Ordinal);

    static readonly Bi CpuSrc = B("Theo từng dòng: Windows (WMI Win32_Processor), đọc trực tiếp từ CPU (CPUID / MSR) hoặc CSDL thông số hãng (Intel ARK / AMD).",
                                  "Per row: Windows (WMI Win32_Processor), read directly from the CPU (CPUID / MSR) or the maker's spec database (Intel ARK / AMD).");

    /// <summary>
    /// Static field initializers run in textual order, so while BuildRules runs, UiText, _entries,
    /// _dups, _gpuText and CpuSrc already exist, but _keyCache, GpuDashboardDotKeys and the Tools
    /// strings declared below are still null.
    /// </summary>
    static readonly List<Rule> _rules = BuildRules();
    static readonly ConcurrentDictionary<string, string> _keyCache = new(StringComparer.Ordinal);

    /// <summary>Keys of the GPU dashboard dots, whose texts come from <see cref="GpuText"/>.</summary>
    public static readonly HashSet<string> GpuDashboardDotKeys = new(StringComparer.Ordinal)
    {
        "vramcap", "tgp", "clocks", "arch", "memtype"
    };

    const string ToolsSrcVi = "Chức năng của EVVOVO Tools, chạy ngay trên máy này; không gửi dữ liệu cá nhân đi đâu.";
    const string ToolsSrcEn = "A EVVOVO Tools function that runs on this PC only; no personal data is sent anywhere.";

    static HelpCatalog()
    {
        // The static constructor body runs only after every field initializer, so BuildEntries can
        // rely on _rules and CpuSrc being ready.
        BuildEntries();
        foreach (var kv in BuildGpuTextList())
        {
            // The "gputext:" prefix keeps a repeated GPU text key apart from a repeated help key
            // in the single DuplicateKeys list. As with Add, the later text wins.
            if (_gpuText.ContainsKey(kv.Key))
                _dups.Add("gputext:" + kv.Key);
            _gpuText[kv.Key] = kv.Value;
        }
    }

    /// <summary>UI strings (tiers/buttons/popup chrome). Unknown id => "" so a typo
    /// renders blank instead of throwing.</summary>
    public static string Ui(string id, bool en)
        => UiText.TryGetValue(id ?? "", out var b) ? b.Get(en) : "";

    /// <summary>All tier-0 (UI chrome) strings, keyed by their stable id (see the <c>UiText</c>
    /// table). Exposed read-only so the "Export help" dump can list every developer tooltip / dot
    /// label string exactly once - including the level labels and the source-color legend tags -
    /// without hardcoding its own copy.</summary>
    public static IEnumerable<KeyValuePair<string, Bi>> UiEntries => UiText;

    /// <summary>Level badge caption (nearest-verdict badges in the popup).</summary>
    public static string LevelText(HelpLevel l, bool en) => l switch
    {
        HelpLevel.Bad => Ui("lv.bad", en),
        HelpLevel.Warn => Ui("lv.warn", en),
        HelpLevel.Ok => Ui("lv.ok", en),
        _ => ""
    };

    /// <summary>Registers an entry; a repeated key is recorded in <see cref="DuplicateKeys"/>
    /// and the later entry wins.</summary>
    static void Add(HelpEntry e)
    {
        // The earlier entry is overwritten, so only the last registration for a key is ever shown.
        if (_entries.ContainsKey(e.Key))
            _dups.Add(e.Key);
        _entries[e.Key] = e;
    }

    public static IReadOnlyCollection<HelpEntry> Entries => _entries.Values;

    public static IReadOnlyList<string> DuplicateKeys => _dups;

    /// <summary>Entry for a key, or null when the key is unknown.</summary>
    public static HelpEntry Get(string key)
        => key != null && _entries.TryGetValue(key, out var e) ? e : null;

    /// <summary>GPU dashboard text for a key (VI or EN). Unknown key => "".</summary>
    public static string GpuText(string key, bool en)
    {
        if (key == null || !_gpuText.TryGetValue(key, out var t))
            return "";
        // Each text array is read as [0] = Vietnamese, [1] = English, so every array must hold at
        // least two items or this throws.
        return en ? t[1] : t[0];
    }

    public static IReadOnlyDictionary<string, string[]> GpuTexts => _gpuText;

    public static HelpVerdict Judge(string key, string value) => Judge(key, value, null);

    /// <summary>Verdict for a value under a key; null when the key is unknown, the value is
    /// blank or the judging fails.</summary>
    public static HelpVerdict Judge(string key, string value, string @field)
    {
        var e = Get(key);
        if (e == null || string.IsNullOrWhiteSpace(value))
            return null;
        try
        {
            // A Strength judge takes precedence over a plain Judge, and a null field is passed on
            // as "".
            if (e.Strength != null)
                return e.Strength(@field ?? "", value);
            // An entry with neither judge yields null, the same as an unknown key.
            return e.Judge?.Invoke(value);
        }
        catch (Exception)
        {
            // Any exception from a judge becomes "no verdict", so one unparsable value can never
            // break the popup.
            return null;
        }
    }

    static string Icon(string k) => IconOf(k);

    static string IconOf(string k)
    {
        // Lowercasing makes the icon match case-blind, while the entry and text maps use ordinal,
        // case-sensitive keys.
        k = (k ?? "").ToLowerInvariant();
        // The checks use substring matching, and the first match wins, so the order matters. A key
        // holding both "temp" and "cap" gets 🌡, and "processor" matches "process".
        if (k.Contains("temp") || k.Contains("tjmax"))
            return "🌡";
        if (k.Contains("bat") || k.Contains("wear") || k.Contains("cycle") || k.Contains("cap") || k.Contains("eta"))
            return "🔋";
        if (k.Contains("clock") || k.Contains("bus") || k.Contains("refresh"))
            return "⏱";
        if (k.Contains("power") || k.Contains("adapter"))
            return "⚡";
        if (k.Contains("cores") || k.Contains("cache") || k.Contains("isa") || k.Contains("socket") || k.Contains("process"))
            return "⚙";
        if (k.Contains("name") || k.Contains("cpuid"))
            return "💻";
        return "🔹";
    }
}
