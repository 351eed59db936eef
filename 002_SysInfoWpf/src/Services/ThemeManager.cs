/*
 * Switches the app's color theme by building a palette that maps each key to a color, then writing
 * one frozen SolidColorBrush per key into Application.Resources. ApplyTheme is the single path for
 * this: it picks a ThemeDef by id, copies a cached base light or dark palette, lets Derive
 * recompute most keys from the theme's 13 Core colors when there are any, swaps the brushes,
 * optionally writes the id to theme.txt and raises Changed. Each base palette is a fallback table
 * overridden by brushes found in the merged Theme.xaml dictionary. Load belongs early in startup:
 * it applies the saved id without re-saving it, then starts the bridge that keeps UserPrefs, the
 * INI settings, the theme and the language in step. The custom theme re-reads its colors and dark
 * flag from theme_custom.txt each time it is applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Services;

/// <summary>Quản lý chủ đề giao diện (sáng / tối). Đổi bằng cách nạp bảng màu (Theme.xaml) lên tài nguyên toàn cục của ứng dụng &mdash; mọi control đang bám x:Static sẽ tự đổi.</summary>
public static class ThemeManager
{
    // tạo 1 lần: đồng bộ pref ⇄ theme.txt + bucket INI
    private static PrefsLegacyBridge _prefsBridge;

    /// <summary>
    /// Base palettes filled together by ResolvePalette on first use; ApplyTheme only works on
    /// copies of them, so Derive never alters the cached values.
    /// </summary>
    private static Dictionary<string, Color> _lightCache;
    private static Dictionary<string, Color> _darkCache;

    /// <summary>
    /// Set by ApplyTheme from the chosen definition's Dark flag, so a Core theme marked dark also
    /// counts as dark; Toggle flips on this value.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Parses through WPF's ColorConverter; a string it cannot parse makes the call throw, so every
    /// Core entry reaching Derive must be a valid color string.
    /// </summary>
    private static Color C(string hex) => (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

    /// <summary>Pha trộn a với b (t: 0→a, 1→b) — dùng lấy biến thể đệm/sắc từ các màu vào của chủ đề.</summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromArgb(255,
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Keeps RGB and replaces only alpha, e.g. Alpha(line, 85) gives a row tint one third opaque;
    /// Mix, by contrast, always returns alpha 255.
    /// </summary>
    private static Color Alpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>Sinh ~95 key giao diện từ 13 màu vào (nền, chữ, nhấn, di chuột, chọn). Màu trạng thái OK/WARN/ERR/EST lấy từ bảng màu gốc; chỉ ghi đè key đã có trong bảng.</summary>
    private static void Derive(Dictionary<string, Color> p, string[] core)
    {
        // Writes only keys the base palette already holds, so Derive never adds keys. Keys it
        // never names (temperature, memory, fan, benchmark, throttle, overlay, backdrop, check
        // tick) keep their base light or dark value.
        void S(string k, Color v) { if (p.ContainsKey(k)) p[k] = v; }
        // Core is read by position, indices 0 through 12, in the order ThemeDef documents; a
        // shorter array or an unparseable entry throws here, before any key is written.
        var well = C(core[0]); var card = C(core[1]); var shell = C(core[2]); var side = C(core[3]);
        var line = C(core[4]); var ink = C(core[5]); var sub = C(core[6]); var mute = C(core[7]);
        var accent = C(core[8]); var accentDk = C(core[9]); var soft = C(core[10]); var hover = C(core[11]); var select = C(core[12]);
        // The four status hues are read from the base palette and no S call below rewrites them,
        // so a Core theme keeps the base OK/warn/error/estimate colors and only derives fills and
        // borders from them; the literals apply only when a key is absent.
        var ok = p.ContainsKey("OkBrush") ? p["OkBrush"] : C("#34D399");
        var warn = p.ContainsKey("WarnBrush") ? p["WarnBrush"] : C("#FBBF24");
        var err = p.ContainsKey("ErrBrush") ? p["ErrBrush"] : C("#F87171");
        var est = p.ContainsKey("EstBrush") ? p["EstBrush"] : C("#FACC15");
        // đệm / sắc — pha từ nét kẻ về phía chữ hoặc về phía nền
        var edge = Mix(line, ink, 0.18);       // viền đậm
        var rim = Mix(line, well, 0.35);       // lưới nhạt
        var pillBg = Mix(well, card, 0.5);     // nền phụ
        // Most keys below follow one of three patterns: a Core color used directly, card mixed
        // toward a status or accent color (about 0.09–0.25 for fills, 0.4–0.45 for borders), or
        // line mixed toward ink or the window color.
        S("WindowBgBrush", well); S("SurfaceBrush", card); S("Surface2Brush", shell); S("SidebarBgBrush", side);
        S("ChartBgBrush", Mix(well, side, 0.5)); S("LineBrush", line); S("LineStrongBrush", edge); S("GridLineBrush", rim);
        S("RowAltBrush", Alpha(line, 85));
        // Header text and links take the dark accent (index 9) rather than the accent; link hover
        // moves that a further 0.35 toward ink.
        S("TextBrush", ink); S("TextMutedBrush", sub); S("TextDisabledBrush", mute); S("HeaderTextBrush", accentDk);
        S("AccentBrush", accent); S("AccentDarkBrush", accentDk); S("AccentSoftBrush", soft);
        S("HoverBrush", hover); S("SelectedBrush", select);
        S("SectionBgBrush", pillBg);
        S("LinkBrush", accentDk); S("LinkHoverBrush", Mix(accentDk, ink, 0.35));
        // Status backgrounds sit 20% of the way from card to the status hue, so on a card of 0 and
        // an error channel of 248 the channel becomes 49.
        S("OkBgBrush", Mix(card, ok, 0.2)); S("WarnBgBrush", Mix(card, warn, 0.2)); S("ErrBgBrush", Mix(card, err, 0.2));
        S("HeroChipOkBg", Mix(card, ok, 0.2)); S("HeroChipOkBorder", Mix(card, ok, 0.45)); S("HeroChipOkFg", ok);
        S("HeroChipWarnBg", Mix(card, warn, 0.2)); S("HeroChipWarnBorder", Mix(card, warn, 0.45)); S("HeroChipWarnFg", warn);
        S("HeroChipErrBg", Mix(card, err, 0.2)); S("HeroChipErrBorder", Mix(card, err, 0.45)); S("HeroChipErrFg", err);
        S("HeroChipNeutralBg", card); S("HeroChipNeutralBorder", edge); S("HeroChipNeutralFg", sub);
        // Not-available backgrounds lean 0.6 toward line, closer to the border color than the
        // status fills are to their hues.
        S("NaBrush", mute); S("NaBgBrush", Mix(card, line, 0.6)); S("EstBgBrush", Mix(card, est, 0.18));
        S("ScrollThumbBrush", edge); S("ScrollThumbHoverBrush", Mix(edge, ink, 0.3));
        S("ButtonBgBrush", shell); S("InputBgBrush", Mix(well, card, 0.4));
        S("TrackBrush", line);
        S("LoadBrush", accent);
        // Tooltip body text is ink pulled 0.35 toward sub text, between the title and the
        // secondary line in strength.
        S("GpuToolTipBackground", card); S("GpuToolTipBorder", edge); S("GpuToolTipTitle", ink); S("GpuToolTipText", Mix(ink, sub, 0.35));
        S("GpuToolTipSub", sub); S("GpuToolTipChipBg", soft); S("GpuToolTipChipBorder", accent); S("GpuToolTipChipText", accentDk);
        S("GpuToolTipMeaningBg", pillBg); S("GpuToolTipTier1Bg", Mix(card, accent, 0.1)); S("GpuToolTipTier1Accent", accentDk);
        S("GpuToolTipTier2Bg", Mix(card, warn, 0.09)); S("GpuToolTipTier2Accent", warn); S("GpuToolTipSourceBg", Mix(card, line, 0.5)); S("GpuToolTipSourceText", sub);
        S("GpuToolTipSourceAccent", mute);
        S("GpuToolTipValue", warn);
        // lưới thuộc tính S.M.A.R.T
        S("CdiBorderBrush", line); S("CdiFillBrush", card); S("CdiTextBrush", ink); S("CdiEmptyBrush", mute);
        S("CdiGridBrush", rim); S("CdiAltBrush", pillBg); S("CdiHeadFillBrush", side); S("CdiHeadTextBrush", sub);
        // Bad rows take 0.25 of the error hue, a little stronger than the 0.2 used for other error
        // fills.
        S("CdiIdBrush", accentDk); S("CdiRawBrush", sub); S("CdiBadRowBrush", Mix(card, err, 0.25)); S("CdiSelRowBrush", select);
        S("SponsorBgBrush", card); S("SponsorHoverBrush", hover); S("SponsorBorderBrush", line);
        S("SponsorBadgeBgBrush", soft); S("SponsorBadgeFgBrush", accentDk); S("SponsorDescBrush", sub);
        S("DiskOkBgBrush", Mix(card, ok, 0.14)); S("DiskOkRimBrush", Mix(card, ok, 0.45)); S("DiskOkFgBrush", ok);
        S("DiskWarnBgBrush", Mix(card, warn, 0.14)); S("DiskWarnRimBrush", Mix(card, warn, 0.45)); S("DiskWarnFgBrush", warn);
        S("DiskBadBgBrush", Mix(card, err, 0.14)); S("DiskBadRimBrush", Mix(card, err, 0.45)); S("DiskBadFgBrush", err);
        S("DiskNaBgBrush", Mix(card, line, 0.5)); S("DiskNaRimBrush", line); S("DiskNaFgBrush", mute);
        S("DiskCoolBgBrush", Mix(card, accent, 0.12)); S("DiskCoolRimBrush", Mix(card, accent, 0.45)); S("DiskCoolFgBrush", accentDk);
        S("DiskWarmBgBrush", Mix(card, warn, 0.12)); S("DiskWarmRimBrush", Mix(card, warn, 0.4)); S("DiskWarmFgBrush", warn);
        S("GhostHoverBrush", hover);
        // Alpha 242 of 255 leaves the glass surface about 95% opaque.
        S("GlassBgBrush", Alpha(card, 242)); S("GlassRimBrush", line);
        S("HubCanvasBrush", Mix(well, side, 0.5)); S("HubCardBrush", card); S("HubCardBorderBrush", line);
        S("HubAccentBrush", accent); S("HubAccentTextBrush", accentDk); S("HubAccentSoftBrush", soft); S("HubSubTextBrush", sub);
        S("HubPillInfoBg", Mix(card, accent, 0.18)); S("HubPillInfoFg", accentDk);
        S("HubPillOkBg", Mix(card, ok, 0.18)); S("HubPillOkFg", ok);
        S("HubPillNeutralBg", Mix(card, line, 0.6)); S("HubPillNeutralFg", sub); S("HubPillBorderBrush", edge);
        S("HubInfoBg", Mix(card, accent, 0.12)); S("HubInfoBorderBrush", Mix(card, accent, 0.4)); S("HubInfoFg", accentDk);
        S("HubOkPanelBg", Mix(card, ok, 0.12)); S("HubOkPanelBorderBrush", Mix(card, ok, 0.4));
        S("HubErrRowBg", Mix(card, err, 0.12)); S("HubErrRowBorderBrush", Mix(card, err, 0.4));
        S("HubDangerBrush", err);
    }
    /// <summary>
    /// Holds "light" until the first ApplyTheme; after that it always holds the Id of an entry in
    /// Themes, not the raw string the caller passed.
    /// </summary>
    public static string CurrentId { get; private set; } = "light";

    /// <summary>Mô tả 1 chủ đề. Core (khi != null) = 13 màu vào (đáy, thân, thẻ, cạnh trái, nét kẻ, chữ, chữ phụ, chữ phai, nhấn, nhấn-đậm, nhấn-nhạt, di chuột, chọn) — ThemeManager tự sinh phần còn lại (viền, nền phụ, nền trạng thái…). Null = theme dùng bảng màu đầy đủ sẵn trong Theme.xaml.</summary>
    public sealed class ThemeDef
    {
        /// <summary>
        /// Fields are public and writable; ApplyTheme overwrites Dark and Core on the shared
        /// "custom" entry every time that theme is applied.
        /// </summary>
        public string Id; public string NameVi, NameEn, DescVi, DescEn;
        public bool Dark; public string[] Core;
        /// <summary>
        /// Picks the English text when en is true, otherwise the Vietnamese one.
        /// </summary>
        public string NameFor(bool en) => en ? NameEn : NameVi;
        public string DescFor(bool en) => en ? DescEn : DescVi;
        /// <summary>4 màu xem trước: lấy từ Core nếu có Core, không thì dùng màu mặc định theo nền tối/sáng.</summary>
        public string[] Swatch =>
            Core != null ? new[] { Core[0], Core[1], Core[5], Core[8] } :
            Dark ? new[] { "#0F172A", "#1E293B", "#E2E8F0", "#38BDF8" } :
            new[] { "#F3F5F9", "#FFFFFF", "#0F172A", "#2563EB" };
    }

    // Bảng màu dự phòng mode sáng — dùng khi Theme.xaml không có key tương ứng.
    private static readonly Dictionary<string, string> Light = new()
    {
        ["WindowBgBrush"] = "#F3F3F3",
        ["Surface2Brush"] = "#FBFBFB",
        ["SurfaceBrush"] = "#FFFFFF",
        ["SidebarBgBrush"] = "#EEEEEE",
        ["ChartBgBrush"] = "#FFFFFF",
        ["LineBrush"] = "#E5E5E5",
        ["LineStrongBrush"] = "#D1D1D1",
        ["GridLineBrush"] = "#EDEDED",
        ["RowAltBrush"] = "#80F7F7F7",
        ["GpuToolTipBackground"] = "#FFFFFF",
        ["GpuToolTipBorder"] = "#D1D1D1",
        ["GpuToolTipTitle"] = "#1B1B1B",
        ["GpuToolTipText"] = "#3B3B3B",
        ["GpuToolTipSub"] = "#5E5E5E",
        ["GpuToolTipChipBg"] = "#E5F1FB",
        ["GpuToolTipChipBorder"] = "#005FB8",
        ["GpuToolTipChipText"] = "#005FB8",
        ["GpuToolTipMeaningBg"] = "#F5F5F5",
        ["GpuToolTipAccent"] = "#9D5D00",
        ["GpuToolTipValue"] = "#7A4100",
        ["GpuToolTipTier1Bg"] = "#EFF6FC",
        ["GpuToolTipTier1Accent"] = "#005FB8",
        ["GpuToolTipTier2Bg"] = "#FFF9E8",
        ["GpuToolTipTier2Accent"] = "#9D5D00",
        ["GpuToolTipSourceBg"] = "#F5F5F5",
        ["GpuToolTipSourceText"] = "#5E5E5E",
        ["TextBrush"] = "#1B1B1B",
        ["TextMutedBrush"] = "#5E5E5E",
        ["TextDisabledBrush"] = "#6E6E6E",
        ["HeaderTextBrush"] = "#005FB8",
        ["AccentBrush"] = "#005FB8",
        ["AccentDarkBrush"] = "#003E92",
        ["AccentSoftBrush"] = "#E5F1FB",
        ["SponsorBgBrush"] = "#F9F9F9",
        ["SponsorHoverBrush"] = "#F0F0F0",
        ["SponsorBorderBrush"] = "#E5E5E5",
        ["SponsorBadgeBgBrush"] = "#E5F1FB",
        ["SponsorBadgeFgBrush"] = "#005FB8",
        ["SponsorDescBrush"] = "#5E5E5E",
        ["HoverBrush"] = "#EDEDED",
        ["SelectedBrush"] = "#E5F1FB",
        ["SectionBgBrush"] = "#F9F9F9",
        ["LinkBrush"] = "#005FB8",
        ["LinkHoverBrush"] = "#003E92",
        ["OkBrush"] = "#0F7B0F",
        ["OkBgBrush"] = "#DFF6DD",
        ["WarnBrush"] = "#9D5D00",
        ["WarnBgBrush"] = "#FFF4CE",
        ["ErrBrush"] = "#C42B1C",
        ["ErrBgBrush"] = "#FDE7E9",
        ["HeroChipOkBg"] = "#DFF6DD",
        ["HeroChipOkBorder"] = "#9FD89F",
        ["HeroChipOkFg"] = "#0F7B0F",
        ["HeroChipWarnBg"] = "#FFF4CE",
        ["HeroChipWarnBorder"] = "#F2C661",
        ["HeroChipWarnFg"] = "#9D5D00",
        ["HeroChipErrBg"] = "#FDE7E9",
        ["HeroChipErrBorder"] = "#EEACB2",
        ["HeroChipErrFg"] = "#C42B1C",
        ["HeroChipNeutralBg"] = "#FFFFFF",
        ["HeroChipNeutralBorder"] = "#D1D1D1",
        ["HeroChipNeutralFg"] = "#5E5E5E",
        ["NaBrush"] = "#5E5E5E",
        ["NaBgBrush"] = "#EBEBEB",
        ["EstBrush"] = "#8A5300",
        ["EstBgBrush"] = "#FFF4CE",
        ["TempCoolBrush"] = "#0F7B0F",
        ["TempNormalBrush"] = "#00727A",
        ["TempWarnBrush"] = "#CA5010",
        ["TempHotBrush"] = "#C42B1C",
        ["LoadBrush"] = "#0078D4",
        ["MemBrush"] = "#8764B8",
        ["FanBrush"] = "#00727A",
        ["ScrollThumbBrush"] = "#C2C2C2",
        ["ScrollThumbHoverBrush"] = "#8A8A8A",
        ["ButtonBgBrush"] = "#FBFBFB",
        ["OverlayBrush"] = "#000000",
        ["InputBgBrush"] = "#FFFFFF",
        ["CheckTickBrush"] = "#FFFFFF",
        ["TrackBrush"] = "#E5E5E5",
        ["CdiBorderBrush"] = "#CBD5E1",
        ["CdiFillBrush"] = "#FFFFFF",
        ["CdiTextBrush"] = "#0F172A",
        ["CdiEmptyBrush"] = "#94A3B8",
        ["CdiGridBrush"] = "#E2E8F0",
        ["CdiAltBrush"] = "#F8FAFC",
        ["CdiHeadFillBrush"] = "#F1F5F9",
        ["CdiHeadTextBrush"] = "#334155",
        ["CdiIdBrush"] = "#0369A1",
        ["CdiRawBrush"] = "#475569",
        ["CdiBadRowBrush"] = "#FEE2E2",
        ["CdiSelRowBrush"] = "#DBEAFE",
        ["BenchReadBrush"] = "#059669",
        ["BenchWriteBrush"] = "#2563EB",
        ["ThrottleTextBrush"] = "#C42B1C",
        ["DiskOkBgBrush"] = "#F1FAF1",
        ["DiskOkRimBrush"] = "#9FD89F",
        ["DiskOkFgBrush"] = "#0F7B0F",
        ["DiskWarnBgBrush"] = "#FFF9E8",
        ["DiskWarnRimBrush"] = "#F2C661",
        ["DiskWarnFgBrush"] = "#9D5D00",
        ["DiskBadBgBrush"] = "#FDF3F4",
        ["DiskBadRimBrush"] = "#EEACB2",
        ["DiskBadFgBrush"] = "#C42B1C",
        ["DiskNaBgBrush"] = "#F9F9F9",
        ["DiskNaRimBrush"] = "#E5E5E5",
        ["DiskNaFgBrush"] = "#8A8A8A",
        ["DiskCoolBgBrush"] = "#EFF9FA",
        ["DiskCoolRimBrush"] = "#9BD9DB",
        ["DiskCoolFgBrush"] = "#006E75",
        ["DiskWarmBgBrush"] = "#FFF5EF",
        ["DiskWarmRimBrush"] = "#F4BFA6",
        ["DiskWarmFgBrush"] = "#B5400D",
        ["GhostHoverBrush"] = "#F0F0F0",
        ["GlassBgBrush"] = "#F7FFFFFF",
        ["GlassRimBrush"] = "#E5E5E5",
        ["BackdropBrush"] = "#66000000",
        ["HubCanvasBrush"] = "#F4F7FB",
        ["HubCardBrush"] = "#FFFFFF",
        ["HubCardBorderBrush"] = "#DCE3EC",
        ["HubAccentBrush"] = "#1565E0",
        ["HubAccentTextBrush"] = "#1565E0",
        ["HubAccentSoftBrush"] = "#EAF2FE",
        ["HubSubTextBrush"] = "#5B6B80",
        ["HubPillInfoBg"] = "#E6F0FD",
        ["HubPillInfoFg"] = "#1255C2",
        ["HubPillOkBg"] = "#E3F5EA",
        ["HubPillOkFg"] = "#14713A",
        ["HubPillNeutralBg"] = "#F1F4F8",
        ["HubPillNeutralFg"] = "#4A5568",
        ["HubPillBorderBrush"] = "#D5DDE7",
        ["HubInfoBg"] = "#EAF2FE",
        ["HubInfoBorderBrush"] = "#C9DCF8",
        ["HubInfoFg"] = "#1D4E9E",
        ["HubOkPanelBg"] = "#EAF7EF",
        ["HubOkPanelBorderBrush"] = "#BFE5CC",
        ["HubErrRowBg"] = "#FDF1F0",
        ["HubErrRowBorderBrush"] = "#F2C4BF",
        ["HubDangerBrush"] = "#C62828",
        ["HubDangerSolidBrush"] = "#C62828",
    };

    // Cùng bộ key & cùng tên CHÍNH XÁC như mode sáng. Đổi/thêm/xóa key thì phải đổi/thêm/xóa ở cả hai.
    private static readonly Dictionary<string, string> Dark = new()
    {
        ["WindowBgBrush"] = "#202020",
        ["Surface2Brush"] = "#2B2B2B",
        ["SurfaceBrush"] = "#2B2B2B",
        ["SidebarBgBrush"] = "#1C1C1C",
        ["ChartBgBrush"] = "#1C1C1C",
        ["LineBrush"] = "#3B3B3B",
        ["LineStrongBrush"] = "#4F4F4F",
        ["GridLineBrush"] = "#333333",
        ["RowAltBrush"] = "#0FFFFFFF",
        ["GpuToolTipBackground"] = "#2B2B2B",
        ["GpuToolTipBorder"] = "#3B3B3B",
        ["GpuToolTipTitle"] = "#FFFFFF",
        ["GpuToolTipText"] = "#E0E0E0",
        ["GpuToolTipSub"] = "#A8A8A8",
        ["GpuToolTipChipBg"] = "#1A3133",
        ["GpuToolTipChipBorder"] = "#3FC0C7",
        ["GpuToolTipChipText"] = "#3FC0C7",
        ["GpuToolTipMeaningBg"] = "#323232",
        ["GpuToolTipAccent"] = "#FCE100",
        ["GpuToolTipValue"] = "#FFF1A8",
        ["GpuToolTipTier1Bg"] = "#1F3A4D",
        ["GpuToolTipTier1Accent"] = "#60CDFF",
        ["GpuToolTipTier2Bg"] = "#3A3018",
        ["GpuToolTipTier2Accent"] = "#FCE100",
        ["GpuToolTipSourceBg"] = "#202020",
        ["GpuToolTipSourceText"] = "#A8A8A8",
        ["TextBrush"] = "#FFFFFF",
        ["TextMutedBrush"] = "#C8C8C8",
        ["TextDisabledBrush"] = "#9E9E9E",
        ["HeaderTextBrush"] = "#60CDFF",
        ["AccentBrush"] = "#60CDFF",
        ["AccentDarkBrush"] = "#99EBFF",
        ["AccentSoftBrush"] = "#1F3A4D",
        ["SponsorBgBrush"] = "#262626",
        ["SponsorHoverBrush"] = "#303030",
        ["SponsorBorderBrush"] = "#3B3B3B",
        ["SponsorBadgeBgBrush"] = "#1F3A4D",
        ["SponsorBadgeFgBrush"] = "#99EBFF",
        ["SponsorDescBrush"] = "#A8A8A8",
        ["HoverBrush"] = "#383838",
        ["SelectedBrush"] = "#2D3E4C",
        ["SectionBgBrush"] = "#262626",
        ["LinkBrush"] = "#60CDFF",
        ["LinkHoverBrush"] = "#99EBFF",
        ["OkBrush"] = "#6CCB5F",
        ["OkBgBrush"] = "#233B22",
        ["WarnBrush"] = "#FCE100",
        ["WarnBgBrush"] = "#433519",
        ["ErrBrush"] = "#FF99A4",
        ["ErrBgBrush"] = "#442726",
        ["HeroChipOkBg"] = "#233B22",
        ["HeroChipOkBorder"] = "#3F6B3A",
        ["HeroChipOkFg"] = "#6CCB5F",
        ["HeroChipWarnBg"] = "#433519",
        ["HeroChipWarnBorder"] = "#7A6326",
        ["HeroChipWarnFg"] = "#FCE100",
        ["HeroChipErrBg"] = "#442726",
        ["HeroChipErrBorder"] = "#7A3A3D",
        ["HeroChipErrFg"] = "#FF99A4",
        ["HeroChipNeutralBg"] = "#2B2B2B",
        ["HeroChipNeutralBorder"] = "#4F4F4F",
        ["HeroChipNeutralFg"] = "#C8C8C8",
        ["NaBrush"] = "#C8C8C8",
        ["NaBgBrush"] = "#3A3A3A",
        ["EstBrush"] = "#FCE100",
        ["EstBgBrush"] = "#3D3A16",
        ["TempCoolBrush"] = "#6CCB5F",
        ["TempNormalBrush"] = "#3FC0C7",
        ["TempWarnBrush"] = "#F7894A",
        ["TempHotBrush"] = "#FF99A4",
        ["LoadBrush"] = "#60CDFF",
        ["MemBrush"] = "#B4A0FF",
        ["FanBrush"] = "#3FC0C7",
        ["ScrollThumbBrush"] = "#5A5A5A",
        ["ScrollThumbHoverBrush"] = "#8A8A8A",
        ["ButtonBgBrush"] = "#373737",
        ["OverlayBrush"] = "#FFFFFF",
        ["InputBgBrush"] = "#323232",
        ["CheckTickBrush"] = "#1B1B1B",
        ["TrackBrush"] = "#3B3B3B",
        ["CdiBorderBrush"] = "#3B4A61",
        ["CdiFillBrush"] = "#111A2B",
        ["CdiTextBrush"] = "#E2E8F0",
        ["CdiEmptyBrush"] = "#7C8BA1",
        ["CdiGridBrush"] = "#2A3649",
        ["CdiAltBrush"] = "#162133",
        ["CdiHeadFillBrush"] = "#1B2638",
        ["CdiHeadTextBrush"] = "#CBD5E1",
        ["CdiIdBrush"] = "#38BDF8",
        ["CdiRawBrush"] = "#94A3B8",
        ["CdiBadRowBrush"] = "#4A1D24",
        ["CdiSelRowBrush"] = "#1E4466",
        ["BenchReadBrush"] = "#34D399",
        ["BenchWriteBrush"] = "#60A5FA",
        ["ThrottleTextBrush"] = "#FF99A4",
        ["DiskOkBgBrush"] = "#1F3020",
        ["DiskOkRimBrush"] = "#3F6B3A",
        ["DiskOkFgBrush"] = "#6CCB5F",
        ["DiskWarnBgBrush"] = "#3A3018",
        ["DiskWarnRimBrush"] = "#7A6326",
        ["DiskWarnFgBrush"] = "#FCE100",
        ["DiskBadBgBrush"] = "#3A2224",
        ["DiskBadRimBrush"] = "#7A3A3D",
        ["DiskBadFgBrush"] = "#FF99A4",
        ["DiskNaBgBrush"] = "#262626",
        ["DiskNaRimBrush"] = "#3B3B3B",
        ["DiskNaFgBrush"] = "#9E9E9E",
        ["DiskCoolBgBrush"] = "#1A3133",
        ["DiskCoolRimBrush"] = "#2F6B6F",
        ["DiskCoolFgBrush"] = "#3FC0C7",
        ["DiskWarmBgBrush"] = "#3A2618",
        ["DiskWarmRimBrush"] = "#7A4A2A",
        ["DiskWarmFgBrush"] = "#F7894A",
        ["GhostHoverBrush"] = "#1AFFFFFF",
        ["GlassBgBrush"] = "#F7262626",
        ["GlassRimBrush"] = "#1AFFFFFF",
        ["BackdropBrush"] = "#80000000",
        ["HubCanvasBrush"] = "#1A1D22",
        ["HubCardBrush"] = "#24282E",
        ["HubCardBorderBrush"] = "#363C45",
        ["HubAccentBrush"] = "#2F7BEA",
        ["HubAccentTextBrush"] = "#8AB8FF",
        ["HubAccentSoftBrush"] = "#1D2C42",
        ["HubSubTextBrush"] = "#A3AEBD",
        ["HubPillInfoBg"] = "#1E3350",
        ["HubPillInfoFg"] = "#8AB8FF",
        ["HubPillOkBg"] = "#1E3A2A",
        ["HubPillOkFg"] = "#74D69E",
        ["HubPillNeutralBg"] = "#2E333A",
        ["HubPillNeutralFg"] = "#C3CAD4",
        ["HubPillBorderBrush"] = "#4A515B",
        ["HubInfoBg"] = "#1C2A3E",
        ["HubInfoBorderBrush"] = "#2E4A70",
        ["HubInfoFg"] = "#A9C9F5",
        ["HubOkPanelBg"] = "#1B3125",
        ["HubOkPanelBorderBrush"] = "#2F5A40",
        ["HubErrRowBg"] = "#3A2325",
        ["HubErrRowBorderBrush"] = "#6B3A3D",
        ["HubDangerBrush"] = "#FF8A80",
        ["HubDangerSolidBrush"] = "#D03B3B",
    };

    // Danh sách theme tích hợp.
    public static readonly IReadOnlyList<ThemeDef> Themes = new List<ThemeDef>
    {
        // id, viTên, enTên, viMô tả, enMô tả, dark, [13 hex — có thì theme tự sinh viền/nền phụ/nền trạng thái]
        /* 2 theme gốc — Core null: dùng thẳng bảng màu Light/Dark */
        T("light", "Sáng", "Light", "Mặc định, dễ đọc ban ngày", "Default, easy to read in daylight", false),
        T("dark", "Tối", "Dark", "Xám tối kiểu Windows, dịu mắt", "Windows-style dark gray, easy on the eyes", true),
        /* 7 theme tối — Core = [window, surface, card, sidebar, line, ink, sub, mute, accent, accentDark, soft, hover, select] */
        T("terminal", "Terminal", "Terminal", "Chữ xanh lá trên nền đen kiểu console", "Green-on-black console", true,
            new[] { "#050A06", "#0B140D", "#0E1A11", "#030603", "#1C3A23", "#B9F6C5", "#7BD88F", "#4F9A62", "#22C55E", "#4ADE80", "#0F2E19", "#12261A", "#173A22" }),
        T("dracula", "Dracula", "Dracula", "Tím - hồng, theme quốc dân của dev", "Purple & pink, the dev classic", true,
            new[] { "#282A36", "#303241", "#343746", "#21222C", "#44475A", "#F8F8F2", "#C9CCE0", "#9EA4C8", "#BD93F9", "#D6BCFA", "#3B3355", "#383A4A", "#44475A" }),
        T("monokai", "Monokai", "Monokai", "Nền nâu than, nhấn xanh chanh", "Charcoal with lime accents", true,
            new[] { "#272822", "#2F302A", "#34352E", "#1E1F1C", "#49483E", "#F8F8F2", "#CFCFC2", "#A59F85", "#A6E22E", "#C4F06A", "#353F22", "#3A3B33", "#49483E" }),
        T("nord", "Nord", "Nord", "Xanh băng Bắc Âu, tương phản êm", "Arctic blue, soft contrast", true,
            new[] { "#2E3440", "#3B4252", "#3E4757", "#272C36", "#4C566A", "#ECEFF4", "#D8DEE9", "#A3ABBA", "#88C0D0", "#A3D4E2", "#33475A", "#434C5E", "#4C566A" }),
        T("solarized", "Solarized Dark", "Solarized Dark", "Bảng màu khoa học, ít mỏi mắt", "Scientific palette, low eye strain", true,
            new[] { "#002B36", "#073642", "#08404E", "#00212B", "#0E5160", "#EEE8D5", "#A7B3B3", "#839496", "#2AA198", "#49C2B8", "#0A4A4D", "#0B4552", "#0E5160" }),
        T("github", "GitHub Dark", "GitHub Dark", "Giống giao diện tối của GitHub", "Like GitHub's dark UI", true,
            new[] { "#0D1117", "#161B22", "#1A2029", "#010409", "#30363D", "#E6EDF3", "#9DA7B3", "#7D8590", "#2F81F7", "#58A6FF", "#0F2A4D", "#1C2330", "#1F2D45" }),
        T("cyberpunk", "Cyberpunk", "Cyberpunk", "Neon xanh cyan trên nền tím đêm", "Neon cyan on a violet night", true,
            new[] { "#0B0221", "#140A33", "#1A0E40", "#07011A", "#2E1A5E", "#F2F2FF", "#C9BCFF", "#9D8DD0", "#00E5FF", "#67F0FF", "#0A2A3D", "#22134D", "#2E1A5E" }),
        /* theme tự tạo — màu lấy từ theme_custom.txt (Cài đặt › Giao diện › Tuỳ chỉnh màu) khi áp dụng */
        T("custom", "Tuỳ chỉnh", "Custom", "Tự chọn màu nhấn, nền, thẻ, chữ (Cài đặt › Giao diện › Tuỳ chỉnh màu)", "Pick your own accent, background, card and text colors", false),
    };

    /// <summary>
    /// params lets built-in entries omit colors; an omitted list arrives as an empty array, and any
    /// length other than 13 is stored as null, so that theme uses its base light or dark palette
    /// unchanged.
    /// </summary>
    private static ThemeDef T(string id, string vi, string en, string dvi, string den, bool dark, params string[] core)
        => new() { Id = id, NameVi = vi, NameEn = en, DescVi = dvi, DescEn = den, Dark = dark, Core = core?.Length == 13 ? core : null };

    /// <summary>
    /// Linear, case-insensitive search over Themes; an unknown or null id gives null, which Load
    /// uses to reject a saved value and ApplyTheme turns into light.
    /// </summary>
    public static ThemeDef Find(string id)
    {
        foreach (var t in Themes) if (string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }

    /// <summary>
    /// theme.txt under the roaming AppData SysInfo folder holds just the theme id, written by
    /// ApplyTheme when save is true.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysInfo", "theme.txt");

    /// <summary>
    /// Separate file for the custom colors, read by LoadCustom whenever the custom theme is
    /// applied.
    /// </summary>
    private static string CustomPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysInfo", "theme_custom.txt");

    /// <summary>Bộ màu tuỳ chỉnh đang lưu. Chưa lưu lần nào hoặc đọc lỗi thì trả về bộ mặc định.</summary>
    public static CustomColors LoadCustom()
    {
        // A missing file and any read or parse exception both end in default CustomColors; the
        // exception only goes to Diag.Silent.
        try { if (File.Exists(CustomPath)) return ThemeCustom.Parse(File.ReadAllText(CustomPath)); }
        catch (Exception ex) { Diag.Silent("Theme.LoadCustom", ex); }
        return new CustomColors();
    }

    /// <summary>Lưu bộ màu tuỳ chỉnh vào theme_custom.txt rồi áp ngay theme tuỳ chỉnh.</summary>
    public static void SaveCustom(CustomColors c)
    {
        // The folder is created first because WriteAllText does not create directories. A failed
        // write is only logged, and the custom theme is still applied.
        try { Directory.CreateDirectory(Path.GetDirectoryName(CustomPath)!); File.WriteAllText(CustomPath, ThemeCustom.Serialize(c)); }
        catch (Exception ex) { Diag.Log("Theme", "Warn", "Lưu màu tuỳ chỉnh lỗi: " + ex.Message, ex); }
        // ApplyTheme re-reads theme_custom.txt through LoadCustom rather than using c, so what
        // shows is whatever the file holds after the write.
        ApplyTheme("custom");
    }

    /// <summary>
    /// Raised at the end of every ApplyTheme that reaches the brush swap, whether or not it saved;
    /// the prefs bridge subscribes PushTheme to it.
    /// </summary>
    public static event Action Changed;

    /// <summary>Nhớ theme đã chọn. Không có file (lần chạy đầu) ⇒ light. Gọi sớm khi khởi động app để mọi control sau đó ăn đúng màu.</summary>
    public static void Load()
    {
        // First run, a missing file, an empty or unknown value and a read error all leave light.
        string id = "light";
        // The saved text is trimmed before lookup, so a trailing newline in theme.txt still
        // matches.
        try { if (File.Exists(SettingsPath)) { var saved = File.ReadAllText(SettingsPath).Trim(); if (Find(saved) != null) id = saved.ToLowerInvariant(); } }
        catch (Exception ex) { Diag.Log("Theme", "Warn", "Đọc theme đã lưu lỗi: " + ex.Message, ex); }
        // save is false so the id just read isn't written back; the theme is applied before the
        // bridge starts, so Reconcile sees the real current id through GetTheme.
        ApplyTheme(id, false);
        // Started after the first apply; the guard inside makes later calls do nothing.
        StartPrefsBridge();
    }

    /// <summary>Nối UserPrefs với cài đặt cũ (INI, theme.txt, ngôn ngữ): đối chiếu một lần lúc khởi động, sau đó đẩy thay đổi qua lại giữa hai bên.</summary>
    private static void StartPrefsBridge()
    {
        // Only one bridge per process; any call after the first returns here.
        if (_prefsBridge != null) return;
        try
        {
            // Captured once; null when there is no Application, in which case pref changes are
            // applied on whatever thread raises them.
            var disp = System.Windows.Application.Current?.Dispatcher;
            var prefs = UserPrefs.Current;

            // The Legacy hooks are the only way the bridge reads or writes INI values, the theme
            // and the language, so this block defines everything it can sync.
            var bridge = new PrefsLegacyBridge(prefs, new PrefsLegacyBridge.Legacy
            {
                ExportIni = () =>
                {
                    // Tray keys go in first and sync keys are copied over them, so for a key
                    // present in both the sync value wins.
                    var all = AppSettings.ExportTrayKeys();
                    foreach (var kv in AppSettings.ExportSyncKeys()) all[kv.Key] = kv.Value;
                    return all;
                },
                ImportIni = d => { AppSettings.ImportTrayKeys(d); AppSettings.ImportSyncKeys(d); },
                GetTheme = () => CurrentId,
                ApplyTheme = id => ApplyTheme(id, true),
                GetLanguage = () => LanguageManager.CurrentLanguage,
                SaveLanguage = v => LanguageManager.SaveForNextStart(v),
                LegacyWins = AppSettings.MigratedKey,
            });
            // Assigned before Reconcile, so the guard above holds even if a later step in this
            // block throws.
            _prefsBridge = bridge;
            // Runs before the handlers below are attached, so a theme it applies raises Changed
            // before PushTheme is subscribed and isn't pushed back.
            bridge.Reconcile();
            AppSettings.Saved += bridge.PushIni;
            Changed += bridge.PushTheme;
            // A language saved for next start is pushed into prefs and flushed at once; a flush
            // error is only passed to Diag.Silent.
            LanguageManager.SavedForNextStart += (v) => { bridge.PushLanguage(v); try { prefs.Flush(); } catch (Exception ex) { Diag.Silent("Prefs.flushLang", ex); } };
            prefs.Changed += (k) =>
            {
                // Pref changes are applied on the UI thread: directly when already there,
                // otherwise queued with BeginInvoke, which returns before Apply runs.
                if (disp == null || disp.CheckAccess()) bridge.Apply(k);
                else disp.BeginInvoke(new Action(() => bridge.Apply(k)));
            };
        }
        catch (Exception ex) { Diag.Silent("PrefsBridge.start", ex); }
    }

    /// <summary>
    /// Always lands on a base theme: from a dark Core theme Toggle goes to plain light, and from a
    /// light one to plain dark, and the choice is saved.
    /// </summary>
    public static void Toggle() => Apply(!IsDark, true);

    /// <summary>Đổi sáng/tối — tương thích cũ (lưu lại). Dùng khi đã biết chắc light/dark.</summary>
    public static void Apply(bool dark, bool save = true) => ApplyTheme(dark ? "dark" : "light", save);

    /// <summary>Áp theme theo id: lấy bảng màu gốc sáng/tối, theme có Core thì sinh lại phần lớn key từ Core, rồi thay toàn bộ brush trong tài nguyên ứng dụng.</summary>
    public static void ApplyTheme(string id, bool save = true)
    {
        // No Application means nothing happens: IsDark, CurrentId and theme.txt stay as they were
        // and Changed isn't raised.
        var app = System.Windows.Application.Current;
        if (app == null) return;
        // An unknown or null id falls back to light rather than failing.
        var def = Find(id) ?? Find("light");
        // theme tự tạo: màu và nền sáng/tối lấy từ theme_custom.txt
        if (def.Id == "custom")
        {
            // Re-read on every apply and written into the shared definition, so the custom entry's
            // Dark flag and Swatch reflect the last custom colors applied.
            var cc = LoadCustom();
            def.Dark = cc.Dark; def.Core = ThemeCustom.Core(cc);
        }
        // Set before the palette is built, so handlers of Changed see the new IsDark and
        // CurrentId.
        IsDark = def.Dark;
        CurrentId = def.Id;

        // A fresh copy of the cached base palette, so Derive below can overwrite entries freely.
        var plt = ResolvePalette(app, def.Dark);
        // Themes without Core use the base palette exactly, with Theme.xaml values included.
        if (def.Core != null) Derive(plt, def.Core);
        foreach (var kv in plt)
        {
            // Each apply creates new frozen brushes, which are read-only and usable from any
            // thread. Replacing the resource entry lets key lookups such as DynamicResource pick
            // up the new color, while code still holding an old brush object keeps the old color.
            var br = new SolidColorBrush(kv.Value);
            br.Freeze();
            app.Resources[kv.Key] = br;
        }

        if (save)
            try
            {
                // WriteAllText doesn't create folders, so the directory comes first; a failure is
                // logged and the theme stays applied for this run.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, def.Id);
            }
            catch (Exception ex) { Diag.Log("Theme", "Warn", "Lưu theme lỗi: " + ex.Message, ex); }
        // Also raised when save is false, including during Load.
        Changed?.Invoke();
    }

    /// <summary>Bản sao bảng màu gốc sáng/tối; hai bảng được dựng một lần rồi giữ lại.</summary>
    private static Dictionary<string, Color> ResolvePalette(System.Windows.Application app, bool dark)
    {
        // Both palettes are built on the first call, reading Theme.xaml as loaded at that moment;
        // later calls never re-read it. Brushes that ApplyTheme writes go to Application.Resources
        // itself, not to the merged Theme.xaml dictionary read here.
        if (_lightCache == null || _darkCache == null)
        {
            _lightCache = BuildPalette(app, false);
            _darkCache = BuildPalette(app, true);
        }
        // Returns a copy so callers can change entries without touching the cache.
        return new Dictionary<string, Color>(dark ? _darkCache : _lightCache);
    }

    /// <summary>Dựng bảng màu từ bản dự phòng, rồi ghi đè bằng màu trong Theme.xaml (mode tối lấy từ "DarkPalette").</summary>
    private static Dictionary<string, Color> BuildPalette(System.Windows.Application app, bool dark)
    {
        // The fallback table fixes the key set: only its keys end up in the palette, and so only
        // they are ever written to resources.
        var plt = new Dictionary<string, Color>();
        foreach (var kv in dark ? Dark : Light)
        {
            // A fallback string that cannot be parsed becomes Magenta instead of stopping the
            // build.
            try { plt[kv.Key] = (Color)System.Windows.Media.ColorConverter.ConvertFromString(kv.Value); }
            catch (Exception) { plt[kv.Key] = System.Windows.Media.Colors.Magenta; }
        }
        try
        {
            // Looked up afresh each time a palette is built, which ResolvePalette limits to its
            // first call.
            var themeDict = FindThemeDictionary(app.Resources);
            ResourceDictionary src = null;
            if (themeDict != null)
                src = dark ? themeDict["DarkPalette"] as ResourceDictionary : themeDict;
            if (src != null)
            {
                // Walks a snapshot of the keys so the writes below don't change the collection
                // being enumerated. Only keys already present are overridden, and only by a
                // SolidColorBrush value; other brush types are ignored.
                foreach (var key in new List<string>(plt.Keys))
                {
                    if (src.Contains(key) && src[key] is SolidColorBrush b)
                        plt[key] = b.Color;
                }
            }
        }
        catch (Exception ex) { Diag.Log("Theme", "Warn", "Đọc bảng màu từ Theme.xaml lỗi, dùng bản dự phòng: " + ex.Message, ex); }
        // Any exception above keeps whatever had already been filled in, at worst the parsed
        // fallback table.
        return plt;
    }

    /// <summary>
    /// Depth-first over merged dictionaries, returning the first one whose Source contains
    /// Theme.xaml in any case; the root dictionary itself is never matched, only its merged
    /// children at any depth.
    /// </summary>
    private static ResourceDictionary FindThemeDictionary(ResourceDictionary root)
    {
        if (root == null) return null;
        foreach (var md in root.MergedDictionaries)
        {
            if (md.Source != null && md.Source.OriginalString.IndexOf("Theme.xaml", StringComparison.OrdinalIgnoreCase) >= 0)
                return md;
            var found = FindThemeDictionary(md);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Màu hiện hành của brush theo key; không có thì trả fallback.</summary>
    public static Color ColorOf(string key, Color fallback)
    {
        // Uses TryFindResource on the application, so no Application, a missing key and a brush
        // that isn't a SolidColorBrush all return fallback.
        var b = System.Windows.Application.Current?.TryFindResource(key) as SolidColorBrush;
        return b == null ? fallback : b.Color;
    }
}
