using System.Text;
using static SysInfoWpf.Services.TweakLogic;

namespace SysInfoWpf.Services;

/// <summary>
/// Chuẩn bị máy trước khi cài: vài cụm tweak áp dụng một-nút + hoàn tác hàng loạt. Toàn bộ là
/// <b>logic thuần</b> — chọn tweak, xem trước, chạy — lấy tweak từ <see cref="TweakLogic.Catalog"/>/<see cref="TweakLogic.Retired"/>.
/// </summary>
public static class TweakPresets
{
    /// <summary>Cụm chuẩn bị máy trước khi cài + lệnh Hoàn tác hàng loạt.</summary>
    public enum Preset
    {
        /// <summary>Làm việc: hiện đuôi & đường dẫn, tìm kiếm gọn, bớt gợi ý/thông báo.</summary>
        Work,
        /// <summary>Chơi game: Game Mode, chuột không tăng tốc, Edge tắt nền.</summary>
        Gaming,
        /// <summary>Người dùng Việt: ngày/giờ/số chuẩn Việt Nam (không đụng múi giờ).</summary>
        Vietnam,
        /// <summary>Đưa mọi tweak còn bản sao lưu về giá trị trước đó.</summary>
        Defaults,
    }

    /// <summary>Mã múi giờ Windows của Việt Nam.</summary>
    public const string VietnamTimeZoneId = "SE Asia Standard Time";

    /// <summary>
    /// Reads the language flag on every call, so a language switch applies to the next text built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Tên cụm chuẩn bị (hiện ở chip, preview, log, và nút Hoàn tác hàng loạt).</summary>
    public static string PresetName(Preset p) => p switch
    {
        Preset.Work => L("Làm việc", "Work"),
        Preset.Gaming => L("Chơi game", "Gaming"),
        Preset.Vietnam => L("Việt Nam (ngày, giờ, số)", "Vietnam (date, time, numbers)"),
        _ => L("Về mặc định", "Back to defaults"),
    };

    /// <summary>Preset "Về mặc định" là hoàn tác hàng loạt; các cái khác là áp dụng.</summary>
    public static bool IsUndo(Preset p) => p == Preset.Defaults;

    /// <summary>
    /// Danh sách tweak hiện hành của cụm: cụm áp dụng = các <see cref="Ids"/> (bỏ tweak lỗi build / chạm
    /// bảo mật); "Về mặc định" = mọi tweak còn bản sao lưu, gồm cả cái đã gỡ khỏi Catalog.
    /// </summary>
    public static List<Tweak> Resolve(Preset p, Store store)
    {
        // Undo also scans Retired so backups of tweaks dropped from Catalog can still be restored;
        // apply drops unknown ids and failed builds, keeping the order of Ids. Both paths exclude
        // security-touching tweaks.
        return IsUndo(p)
            ? Catalog.Concat(Retired)
                .Where(t => store.TryGetValue(t.Id, out var bs) && bs.Count > 0)
                .Where(t => !TouchesSecurity(t))
                .ToList()
            : Ids[p].Select(id => Catalog.FirstOrDefault(t => t.Id == id))
                .Where(t => t != null && BuildOk(t!))
                .Where(t => !TouchesSecurity(t!))
                .ToList()!;
    }

    /// <summary>
    /// Xem trước hoàn tác hàng loạt. Tweak không có bản sao lưu: kiểu định dạng vùng thì về định dạng mặc
    /// định của vùng đang dùng; có mặc định Windows thì về mặc định đó (<see cref="DefaultRestorePlan"/>);
    /// còn lại thì bỏ qua. Tweak có sao lưu thì liệt kê từng <see cref="BackupEntry"/>: giá trị hiện tại → giá trị sao lưu.
    /// </summary>
    public static string UndoPreviewText(IEnumerable<Tweak> tweaks, IReg reg, Store store, bool isAdmin)
    {
        var sb = new StringBuilder();
        foreach (var tw in tweaks)
        {
            sb.Append("• ").AppendLine(Name(tw));
            // No usable backup: choose between the region default, the Windows default, or
            // skipping.
            if (!store.TryGetValue(tw.Id, out var bs) || bs.Count == 0)
            {
                // Riêng kiểu định dạng vùng không có sao lưu → đặt về định dạng mặc định của vùng đang dùng.
                if (!HasWindowsDefault(tw) && IsLocaleFormat(tw))
                {
                    var region = LocaleName?.Invoke() ?? "?";
                    // A read that throws counts as missing, so one unreadable value cannot abort
                    // the whole preview.
                    var (plan, pevs) = LocaleRestorePlan(tw, r => {
                        try { return reg.Read(r); } catch { return Snapshot.Missing; }
                    }, LocaleDefault);
                    // Already at the region default: say so and skip the "will be skipped" line
                    // below.
                    if (plan == LocalePlanKind.AlreadyDefault)
                    {
                        sb.AppendLine("   " + L($"Định dạng này là mặc định của vùng {region}; không có gì để tắt.", $"This format is the default for the {region} region; nothing to turn off."));
                        continue;
                    }
                    // Any other plan kind falls through to the generic no-backup handling below.
                    if (plan == LocalePlanKind.Write)
                    {
                        sb.AppendLine("   " + L($"Không có bản sao lưu — sẽ đặt về định dạng mặc định của vùng {region}.", $"No backup — will be set to the default format of the {region} region."));
                        foreach (var (o, val) in pevs)
                            sb.AppendLine($"   {o.Ref}: {o.Target} → {val}");
                        continue;
                    }
                }
                if (!HasWindowsDefault(tw))
                    sb.AppendLine("   " + L("Không có bản sao lưu — sẽ bỏ qua.", "No backup — will be skipped."));
                else
                {
                    sb.AppendLine("   " + L("Không có bản sao lưu — sẽ đặt về mặc định của Windows.", "No backup — will be set to the Windows default."));
                    // The plan is still listed under the admin note, so the user sees what would
                    // change.
                    if (tw.NeedsAdmin && !isAdmin)
                        sb.AppendLine("   " + L("Cần chạy EVVOVO bằng Administrator — sẽ bỏ qua.", "Needs EVVOVO running as Administrator — will be skipped."));
                    // A null default means the value will be deleted rather than written.
                    foreach (var (r, cur, def) in DefaultRestorePlan(tw, reg))
                        sb.AppendLine($"   {r}: {ShowValue(r, cur)} → {(def == null ? L("(xóa giá trị)", "(remove value)") : ShowValue(r, def))}");
                }
                continue;
            }
            if (tw.NeedsAdmin && !isAdmin)
                sb.AppendLine("   " + L("Cần chạy EVVOVO bằng Administrator — sẽ bỏ qua.", "Needs EVVOVO running as Administrator — will be skipped."));
            foreach (var b in bs)
            {
                Snapshot cur;
                // A null read is treated the same as a missing value.
                try { cur = reg.Read(b.Ref) ?? Snapshot.Missing; } catch { cur = Snapshot.Missing; }
                // Values of an unexpected registry type are labelled, not formatted.
                var from = !cur.Exists ? L("(chưa có)", "(not set)") : cur.Kind == Kind.Other ? L("(kiểu khác)", "(other type)") : ShowValue(b.Ref, cur.Value);
                // The value did not exist before applying, so undo removes it.
                var to = b.Existed ? ShowValue(b.Ref, b.Value) : L("(xóa giá trị)", "(remove value)");
                sb.AppendLine($"   {b.Ref}: {from} → {to}");
            }
        }
        // Every tweak appends at least its name, so this is empty only for an empty list.
        return sb.Length == 0
            ? L("Chưa có mục nào do EVVOVO áp dụng — không có gì để hoàn tác.", "Nothing applied by EVVOVO — nothing to undo.")
            : sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Kế hoạch đặt một tweak về mặc định <b>Windows</b> (không cần bản sao lưu): mỗi op còn đúng giá trị do
    /// EVVOVO áp dụng thì → giá trị gốc của Windows (null = xóa giá trị). Giá trị đã bị đổi ngoài → giữ.
    /// </summary>
    public static List<(RegRef r, string cur, string? def)> DefaultRestorePlan(Tweak t, IReg reg)
    {
        var plan = new List<(RegRef r, string cur, string? def)>();
        // A null tweak or one with no known Windows default yields an empty plan.
        if (t == null || !HasWindowsDefault(t)) return plan;
        foreach (var op in t.Ops)
        {
            Snapshot cur;
            try { cur = reg.Read(op.Ref) ?? Snapshot.Missing; } catch { cur = Snapshot.Missing; }
            // Only ops still holding EVVOVO's target and having a known Windows default are
            // reset; values changed since are left alone.
            if (cur.Matches(op.Kind, op.Target) && TryWindowsDefault(op.Ref, out var def))
                plan.Add((op.Ref, cur.Value, def));
        }
        return plan;
    }

    /// <summary>Dòng xem trước cụm: Apply dùng <see cref="PreviewText"/>, Hoàn tác dùng <see cref="UndoPreviewText"/>.</summary>
    public static string Preview(Preset p, IReg reg, Store store, bool isAdmin)
    {
        var tweaks = Resolve(p, store);
        return IsUndo(p) ? UndoPreviewText(tweaks, reg, store, isAdmin) : PreviewText(tweaks, reg, isAdmin);
    }

    /// <summary>
    /// Ảnh mẫu định dạng ngày/giờ/số cho một thời điểm cố định; chuỗi định dạng rỗng dùng mặc định,
    /// chuỗi định dạng lỗi thì hiện nguyên văn.
    /// </summary>
    public static string FormatSample(string shortDate, string shortTime, string? dec, string? thousand)
    {
        // Day 31 and hour 14 make day/month order and 12/24-hour clock visible; the fallbacks give
        // "1/31/2026 2:05 PM".
        var when = new DateTime(2026, 1, 31, 14, 5, 0);
        string Fmt(string f, string fallback)
        {
            // An invalid custom format is shown verbatim instead of failing the sample.
            try { return when.ToString(string.IsNullOrEmpty(f) ? fallback : f, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return f; }
        }
        // InvariantCulture's NumberFormat is read-only; the clone is writable.
        var nf = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat.Clone();
        // A null or empty decimal keeps the invariant "."; a null thousand separator turns
        // grouping off.
        if (!string.IsNullOrEmpty(dec)) nf.NumberDecimalSeparator = dec!;
        nf.NumberGroupSeparator = thousand ?? "";
        // With "," and "." this prints "123.456.789,25".
        return $"{Fmt(shortDate, "M/d/yyyy")} {Fmt(shortTime, "h:mm tt")} · {123456789.25m.ToString("#,0.00", nf)}";
    }

    /// <summary>Ảnh mẫu cụm Việt Nam — lấy chính giá trị đích trong catalog rồi định dạng (không hardcode
    /// lần hai, để mẫu không lệch khỏi giá trị ghi khi đổi catalog).</summary>
    public static string VietnamSample()
    {
        // Throws if the catalog has no op for this name, so the sample cannot silently fall back
        // to defaults.
        string V(string name) => Catalog.SelectMany(t => t.Ops).First(o => o.Ref.Path == "Control Panel\\International" && o.Ref.Name == name).Target!;
        return FormatSample(V("sShortDate"), V("sShortTime"), V("sDecimal"), V("sThousand"));
    }

    /// <summary>
    /// Số giây → chuỗi: 0 → "Không bao giờ"; chia hết giờ → giờ; chia hết phút → phút; còn lại giây;
    /// <c>null</c> → "Không hỗ trợ".
    /// </summary>
    public static string FormatTimeout(uint? seconds)
    {
        // Hours are checked before minutes because every multiple of 3600 is also one of 60: 7200
        // → "2 h", 300 → "5 min", 90 → "90 s".
        if (seconds is not { } s) return L("Không hỗ trợ", "Not supported");
        if (s == 0) return L("Không bao giờ", "Never");
        if (s % 3600 == 0) return L($"{s / 3600} giờ", $"{s / 3600} h");
        if (s % 60 == 0) return L($"{s / 60} phút", $"{s / 60} min");
        return L($"{s} giây", $"{s} s");
    }

    /// <summary>Một dòng thời lượng nguồn — máy không pin (desktop) thì chỉ nói cắm sạc.</summary>
    public static string PowerLine(string label, uint? ac, uint? dc, bool hasBattery)
        => hasBattery ? L($"{label}: cắm sạc {FormatTimeout(ac)} · dùng pin {FormatTimeout(dc)}", $"{label}: plugged in {FormatTimeout(ac)} · on battery {FormatTimeout(dc)}")
                      : L($"{label}: {FormatTimeout(ac)} (máy không có pin)", $"{label}: {FormatTimeout(ac)} (no battery)");

    /// <summary>
    /// Chạy từng tweak: áp dụng, hoặc hoàn tác (về mặc định Windows khi không có sao lưu), và ghi lại kết quả.
    /// </summary>
    public static List<(Tweak tw, Outcome outcome, string? msg)> Run(
        IEnumerable<Tweak> tweaks, bool undo,
        IReg reg, Store store, bool isAdmin, Action<Store> persist)
    {
        var results = new List<(Tweak, Outcome, string?)>();
        foreach (var td in tweaks)
        {
            Outcome outcome;
            string? msg;
            // Results keep the input order, one entry per tweak; persist is handed on so each step
            // can save the store.
            if (!undo)
            {
                (outcome, msg) = Apply(td, reg, store, isAdmin, persist);
            }
            else
            {
                (outcome, msg) = Undo(td, reg, store, isAdmin, true, persist);
            }
            results.Add((td, outcome, msg));
        }
        return results;
    }

    /// <summary>ID tweak cho từng cụm khi áp dụng (giá trị <c>Id</c> của catalog).</summary>
    public static readonly IReadOnlyDictionary<Preset, string[]> Ids = new Dictionary<Preset, string[]>
    {
        [Preset.Work] = new[]
        {
            "show_ext", "explorer_thispc", "explorer_full_path",
            "no_web_search", "start_suggestions_off", "lockscreen_tips_off", "tips_off",
            "taskbar_end_task",
            "search_highlights_off",
            "start_account_notif_off",
        },
        [Preset.Gaming] = new[]
            { "game_mode", "mouse_accel_off", "hags_on", "tips_off", "widgets_off", "edge_background_off" },
        [Preset.Vietnam] = new[]
            { "region_date_vn", "region_time_24h", "region_number_vn" },
    };
}
