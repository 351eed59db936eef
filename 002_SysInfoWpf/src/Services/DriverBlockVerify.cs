using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// CHỈ XÁC MINH (không ghi): đối chiếu CHÉO chính sách chặn cập nhật driver bằng 3 nguồn độc lập:
///   A — Registry API;
///   B — output của reg.exe query;
///   C — output của gpresult /z, dò tên chính sách EN/VI.
///
/// Quy tắc:
///   • Parse THEO TỪNG DÒNG và so KHỚP THEO TỪ/KEY chính xác;
///   • Mọi kết quả tách riêng 3 trạng thái PASS / FAIL / UNKNOWN — UNKNOWN (không đọc được, output lạ)
///     không bao giờ bị biến thành PASS hay FAIL;
///   • AllPassed yêu cầu MỌI mục PASS.
/// </summary>
public static class DriverBlockVerify
{
    // Chọn chuỗi hiển thị theo ngôn ngữ UI.
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    // ── Hằng số key (dùng chung cho mọi nguồn) ───────────────────────────────
    public const string WuExcludeKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\ExcludeWUDriversInQualityUpdate";
    public const string MdmExcludeKey = @"HKLM\SOFTWARE\Microsoft\PolicyManager\current\device\Update\ExcludeWUDriversInQualityUpdate";
    public const string DsSearchKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching\SearchOrderConfig";
    public const string PolDsSearchKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DriverSearching\SearchOrderConfig";
    public const string PolDsDontKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DriverSearching\DontSearchWindowsUpdate";
    public const string RestrDenyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions\DenyDeviceIDs";
    public const string RestrRetroKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions\DenyDeviceIDsRetroactive";

    /// <summary>Giá trị đọc được ở 1 nguồn. Available=false = nguồn không đọc được (UNKNOWN), KHÔNG phải = 0.</summary>
    public sealed class PolicyReading
    {
        public bool Available;
        public string? Error;
        public Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public List<string> DenyDeviceIds = new();
        public Dictionary<string, string> EffectivePolicies = new(StringComparer.OrdinalIgnoreCase);
        public List<string> AppliedGpos = new();
        /// <summary>Key mà nguồn này không kết luận được → mục tương ứng là UNKNOWN.</summary>
        public HashSet<string> UnknownKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>False nếu danh sách DenyDeviceIDs của nguồn này không đọc được → ô thiết bị của nguồn
        /// không được tính.</summary>
        public bool DenyDeviceIdsKnown = true;
    }

    /// <summary>Kỳ vọng rút từ bản ghi lần áp.</summary>
    public sealed class ExpectedState
    {
        /// <summary>False = chưa có bản ghi lần áp nào → không kết luận "bị thay đổi".</summary>
        public bool HasAppliedRecord;
        public bool GlobalBlockOn;
        public List<string> BlockedHardwareIds = new();
    }

    public enum CheckStatus { Pass, Fail, Unknown }

    /// <summary>Một mục kiểm tra: kỳ vọng vs thực tế ở các nguồn.</summary>
    public sealed class CheckItem
    {
        public string Label;
        public string Key;
        public string Expected;
        public string Actual;
        public CheckStatus Status;
        public string Note;
    }

    public sealed class Report
    {
        public List<CheckItem> Items = new();
        /// <summary>True = mọi mục PASS. Có UNKNOWN thì luôn False.</summary>
        public bool AllPassed;
        /// <summary>True = có bản ghi lần áp VÀ có mục FAIL.</summary>
        public bool ChangedVsApplied;
        public bool HasUnknown;
        public int SourcesUsed;
        public string Summary;
    }

    public sealed class RegExeKeyResult
    {
        public Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public List<string> DenyIds = new();
    }

    public sealed class GpresultResult
    {
        public Dictionary<string, string> EffectivePolicies = new(StringComparer.OrdinalIgnoreCase);
        public List<string> AppliedGpos = new();
    }

    // ── Rào chặn BlockAll ────────────────────────────────────────────────────
    private static readonly string[] HotPlugIdPrefixes =
    {
        "USBSTOR\\", "SWD\\", "ROOT\\", "BTHENUM\\", "BTHLE\\", "BTHLEDEVICE\\", "STORAGE\\", "SCSI\\", "UMB\\",
        "WSDPRINT\\", "PRINTENUM\\", "MONITOR\\", "DISPLAY\\", "HID\\VID_", "MMDEVAPI\\", "WPDBUSENUM\\",
        "USBPRINT\\", "HTREE\\"
    };

    private static readonly HashSet<string> HotPlugClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "AudioEndpoint", "DiskDrive", "Volume", "VolumeSnapshot", "WPD", "PrintQueue", "Printer", "Keyboard",
        "Mouse", "Monitor", "USB", "SoftwareDevice", "SmartCardReader", "AndroidUsbDeviceClass"
    };

    private static readonly HashSet<string> BlockAllClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Display", "Media", "Net", "Bluetooth", "Camera", "Image", "Biometric"
    };

    // Chỉ khóa cứng thiết bị thuộc lớp BlockAll, loại trừ lớp/ID cắm-rút nóng và thiết bị USB HID/ảnh/camera/
    // media đa giao diện.
    public static bool ShouldHardLockOnBlockAll(string pnpClass, string hardwareId)
    {
        // The order matters: an empty ID, a hot-plug class, a class outside BlockAllClasses and a
        // hot-plug ID prefix each return false before the USB check runs.
        string id = (hardwareId ?? "").Trim();
        if (id.Length == 0) return false;
        if (HotPlugClasses.Contains((pnpClass ?? "").Trim())) return false;
        // The class is checked before the ID, so an empty or unlisted class never locks, whatever
        // the ID is.
        if (!BlockAllClasses.Contains((pnpClass ?? "").Trim())) return false;
        foreach (var prefix in HotPlugIdPrefixes)
            if (id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // A USB ID with class Media stays open only when it has an "&MI_" interface marker. For
        // example, Media with "USB\VID_xxxx&PID_xxxx&MI_01" gives false, while Media with a
        // non-USB ID gives true.
        if (id.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
        {
            string c = (pnpClass ?? "").Trim();
            if (c.Equals("HIDClass", StringComparison.OrdinalIgnoreCase)
                || c.Equals("Image", StringComparison.OrdinalIgnoreCase)
                || c.Equals("Camera", StringComparison.OrdinalIgnoreCase)
                || (c.Equals("Media", StringComparison.OrdinalIgnoreCase)
                    && id.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) >= 0))
                return false;
        }
        return true;
    }

    /// <summary>Giữ list hiện có → thêm id còn thiếu (dedup không phân biệt hoa thường) → đánh dấu owned
    /// cho id MỚI, hoặc id ĐÃ CÓ nhưng đã thuộc owned, để Unblock biết chính xác id nào của QA98.</summary>
    public static (List<string> pass, HashSet<string> owned, List<string> markToOwn) PlanAdd(
        IEnumerable<string> current, IEnumerable<string> owned, IEnumerable<string> toAdd)
    {
        var pass = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in current ?? Enumerable.Empty<string>())
        {
            var t = (k ?? "").Trim();
            if (t.Length == 0) continue;
            // Current entries are trimmed and deduped first, so an ID that is already present and
            // not owned is never claimed as owned. Blank entries are dropped.
            if (seen.Add(t)) pass.Add(t);
        }
        var ownedResult = new HashSet<string>(owned ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var toMark = new List<string>();
        foreach (var raw in toAdd ?? Enumerable.Empty<string>())
        {
            var id = (raw ?? "").Trim();
            if (id.Length == 0) continue;
            // Example: current [A], owned {}, toAdd [A, B] gives pass [A, B], owned {B}, mark [B].
            // With owned {A} the result is mark [A, B]. A repeated ID is marked once.
            if (seen.Add(id))
            {
                pass.Add(id);
                ownedResult.Add(id);
                toMark.Add(id);
            }
            else if (ownedResult.Contains(id) && !toMark.Contains(id, StringComparer.OrdinalIgnoreCase))
                toMark.Add(id);
        }
        return (pass, ownedResult, toMark);
    }

    /// <summary>Chỉ giá trị đã lưu kiểu int mới được giữ nguyên; mọi kiểu khác quy về 0 = hồi tố TẮT.</summary>
    public static int RetroactiveToWrite(object? existing)
        => existing is int value ? value : 0;

    /// <summary>Deny list còn lại sau khi bỏ mọi id mà predicate xác nhận QA98 làm chủ.</summary>
    public static List<string> SurvivorsAfterUnblock(IEnumerable<string>? orderedIds, Func<string, bool>? isOwned)
    {
        var result = new List<string>();
        // A null list gives an empty result, and a null predicate keeps every ID. Order is
        // preserved, and duplicates are not removed here.
        if (orderedIds == null) return result;
        foreach (var raw in orderedIds)
        {
            var id = (raw ?? "").Trim();
            if (id.Length == 0) continue;
            if (isOwned != null && isOwned(id)) continue;
            result.Add(id);
        }
        return result;
    }

    // ── Xác minh chéo ────────────────────────────────────────────────────────
    /// <summary>So khớp 3 nguồn vs kỳ vọng. Read-only: không ghi/xóa bất kỳ key policy nào.</summary>
    public static Report Verify(ExpectedState expected, PolicyReading registry, PolicyReading regExe, PolicyReading gpresult)
    {
        // A null expectation means no applied record and GlobalBlockOn false, so the unblocked
        // state is what gets checked.
        expected ??= new ExpectedState();
        expected.BlockedHardwareIds ??= new();
        var readings = new[] { Tuple.Create("Registry API", registry), Tuple.Create("reg.exe", regExe), Tuple.Create("gpresult", gpresult) };
        // This counts gpresult too when it ran, even though gpresult only feeds its own item.
        int sourcesUsed = readings.Count(r => r.Item2 != null && r.Item2.Available);
        var items = new List<CheckItem>();
        bool on = expected.GlobalBlockOn;
        // Blank entries count here as well, so a list holding only whitespace expects the flags
        // set (1 / 0) while adding no per-device item.
        bool anyBlocked = expected.BlockedHardwareIds.Count > 0;
        string notLockedText = L("không = 1 (đã mở)", "not 1 (unblocked)");
        string absentText = L("không có (đã dọn sạch)", "absent (cleaned up)");

        // 7 giá trị chính sách chung
        AddValue(items, readings, L("Chặn tải driver — Group Policy (WindowsUpdate)", "Block driver downloads — Group Policy (WindowsUpdate)"),
            WuExcludeKey,
            expectedText: on ? "1" : notLockedText,
            judge: v => on ? v == "1" : v != "1");
        AddValue(items, readings, L("Chặn tải driver — MDM PolicyManager", "Block driver downloads — MDM PolicyManager"),
            MdmExcludeKey,
            expectedText: on ? "1" : notLockedText,
            judge: v => on ? v == "1" : v != "1");
        AddValue(items, readings, L("Tìm kiếm driver (CurrentVersion\\DriverSearching)", "Driver search (CurrentVersion\\DriverSearching)"),
            DsSearchKey,
            expectedText: on ? "0" : L("1 (mặc định)", "1 (default)"),
            judge: v => on ? v == "0" : (v == null || v == "1"));
        AddValue(items, readings, L("Tìm kiếm driver (Policy\\DriverSearching)", "Driver search (Policy\\DriverSearching)"),
            PolDsSearchKey,
            expectedText: on ? "2" : absentText,
            judge: v => on ? v == "2" : v == null);
        AddValue(items, readings, L("Không tìm driver qua Windows Update (Policy)", "Don't search Windows Update for drivers (Policy)"),
            PolDsDontKey,
            expectedText: on ? "1" : absentText,
            judge: v => on ? v == "1" : v == null);
        AddValue(items, readings, L("Cờ chặn cài theo thiết bị (DenyDeviceIDs)", "Per-device install block flag (DenyDeviceIDs)"),
            RestrDenyKey,
            expectedText: anyBlocked ? "1" : notLockedText,
            judge: v => anyBlocked ? v == "1" : v != "1");
        AddValue(items, readings, L("Không vô hiệu hóa thiết bị đang chạy (Retroactive = 0)", "Don't disable running devices (Retroactive = 0)"),
            RestrRetroKey,
            expectedText: anyBlocked ? "0" : absentText,
            judge: v => anyBlocked ? v == "0" : v == null);

        // Mỗi deny ID phải có trong DenyDeviceIDs của mọi nguồn đọc được.
        // Khi chưa áp id nào → kiểm tra danh sách còn trống.
        if (anyBlocked)
        {
            foreach (var id in expected.BlockedHardwareIds)
                if (!string.IsNullOrWhiteSpace(id)) items.Add(DeviceCheck(readings, id));
        }
        else
        {
            // gpresult never lists device IDs, and sources whose deny list could not be read are
            // left out. With none left, the item is UNKNOWN rather than an empty PASS.
            var denyList = readings
                .Where(r => r.Item2 != null && r.Item2.Available && r.Item2.DenyDeviceIdsKnown && r.Item1 != "gpresult")
                .ToList();
            // This is a case-insensitive union across sources that keeps the first spelling. "A"
            // from Registry API and "a" from reg.exe give one entry.
            var all = new List<string>();
            foreach (var r in denyList)
                foreach (var id in r.Item2.DenyDeviceIds)
                    if (!all.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase))) all.Add(id);
            items.Add(new CheckItem
            {
                Label = L("Danh sách chặn cài (DenyDeviceIDs)", "Install block list (DenyDeviceIDs)"),
                Key = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions\DenyDeviceIDs\DenyDeviceIDs (subkey)",
                Expected = L("trống", "empty"),
                Actual = denyList.Count == 0
                    ? L("không đọc được qua nguồn nào", "not readable from any source")
                    : (all.Count == 0
                        ? L("trống", "empty")
                        : L("còn " + all.Count + " mã: " + string.Join(", ", all), all.Count + " ID(s) remain: " + string.Join(", ", all))),
                Status = denyList.Count == 0 ? CheckStatus.Unknown : (all.Count == 0 ? CheckStatus.Pass : CheckStatus.Fail),
                Note = all.Count > 0
                    ? L("Có mã không nằm trong bản ghi lần áp — có thể do công cụ khác/GPO ghi, hoặc đã bị thay đổi bên ngoài.", "Some IDs are not in the last applied record — written by another tool/GPO, or changed externally.")
                    : ""
            });
        }

        // Nguồn C: chính sách hiệu lực — so kết luận Enabled/Disabled, không so text.
        items.Add(GpresultCheck(gpresult, on));

        var report = new Report { Items = items, SourcesUsed = sourcesUsed };
        // All() is true on an empty list, so the count check keeps an empty report from passing.
        // Any UNKNOWN also keeps this false.
        report.AllPassed = items.Count > 0 && items.All(i => i.Status == CheckStatus.Pass);
        report.HasUnknown = items.Any(i => i.Status == CheckStatus.Unknown);
        // Without an applied record, FAIL items only describe the current state and are not
        // reported as a change.
        report.ChangedVsApplied = expected.HasAppliedRecord && items.Any(i => i.Status == CheckStatus.Fail);
        report.Summary = BuildSummary(expected, report);
        return report;
    }

    private static void AddValue(List<CheckItem> items, Tuple<string, PolicyReading>[] readings,
                                  string label, string key, string expectedText, Func<string, bool> judge)
    {
        var parts = new List<string>();
        bool anyAvailable = false, anyUnknownKey = false;
        bool mismatch = false;
        foreach (var r in readings)
        {
            // gpresult carries no raw registry values, so it only shows a dash here and is judged
            // in GpresultCheck. Reading its empty Values would treat every key as absent.
            if (r.Item1 == "gpresult") { parts.Add("gpresult: —"); continue; }
            var reading = r.Item2;
            if (reading == null || !reading.Available) { parts.Add(r.Item1 + ": —"); continue; }
            // UNKNOWN theo TỪNG KEY: nguồn đọc được nhưng không kết luận được key này.
            if (reading.UnknownKeys.Contains(key))
            {
                anyUnknownKey = true;
                parts.Add(r.Item1 + ": ?");
                continue;
            }
            anyAvailable = true;
            bool present = reading.Values.TryGetValue(key, out var v);
            parts.Add(r.Item1 + ": " + (present ? v : L("(không có)", "(absent)")));
            // An absent value reaches judge as null. Rules of the form v == null accept it, and
            // rules of the form v != "1" accept it too.
            if (!judge(present ? v : null)) mismatch = true;
        }
        // FAIL outranks UNKNOWN, so one readable source that disagrees fails the item even if
        // another source listed the key as unknown. PASS needs at least one source read and no
        // unknown key.
        items.Add(new CheckItem
        {
            Label = label,
            Key = key,
            Expected = expectedText,
            Actual = string.Join(" · ", parts),
            Status = mismatch ? CheckStatus.Fail : ((!anyAvailable || anyUnknownKey) ? CheckStatus.Unknown : CheckStatus.Pass),
            Note = !anyAvailable ? L("Không đọc được qua nguồn nào.", "Not readable from any source.") : ""
        });
    }

    private static CheckItem DeviceCheck(Tuple<string, PolicyReading>[] readings, string id)
    {
        var parts = new List<string>();
        bool anyAvailable = false;
        bool missing = false;
        foreach (var r in readings)
        {
            if (r.Item1 == "gpresult") { parts.Add("gpresult: —"); continue; }
            var reading = r.Item2;
            // A source whose deny list is flagged unreadable is skipped like an unavailable one,
            // not counted as MISSING.
            if (reading == null || !reading.Available || !reading.DenyDeviceIdsKnown) { parts.Add(r.Item1 + ": —"); continue; }
            anyAvailable = true;
            // This is an exact, case-insensitive match, and a prefix of a longer ID does not
            // count.
            bool present = reading.DenyDeviceIds.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            parts.Add(r.Item1 + ": " + (present ? L("CÓ", "PRESENT") : L("THIẾU", "MISSING")));
            if (!present) missing = true;
        }
        return new CheckItem
        {
            Label = L("Thiết bị chặn cài: " + id, "Install-blocked device: " + id),
            Key = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions\DenyDeviceIDs\DenyDeviceIDs (subkey)",
            Expected = L("có đúng Hardware ID này trong DenyDeviceIDs", "this exact Hardware ID is in DenyDeviceIDs"),
            Actual = string.Join(" · ", parts),
            Status = !anyAvailable ? CheckStatus.Unknown : (missing ? CheckStatus.Fail : CheckStatus.Pass),
            Note = missing ? L("Hardware ID này thiếu ở ít nhất 1 nguồn — thiết bị có thể không được chặn cài thật.", "This Hardware ID is missing from at least 1 source — the device may not actually be install-blocked.") : ""
        };
    }

    private static CheckItem GpresultCheck(PolicyReading? gpresult, bool on)
    {
        var item = new CheckItem
        {
            Label = L("Chính sách hiệu lực (gpresult /z)", "Effective policy (gpresult /z)"),
            Key = "gpresult /z /scope:computer — Do not include drivers with Windows Updates",
            Expected = on ? L("Enabled (chính sách hiệu lực đang chặn)", "Enabled (effective policy is blocking)")
                          : L("không Enabled (đã mở — GPO cấp cao hơn không đè chặn)", "not Enabled (unblocked — no higher-level GPO overriding)")
        };
        // A null reading is treated like one that failed to run. The Error text, if any, is
        // appended to Actual.
        if (gpresult == null || !gpresult.Available)
        {
            item.Actual = L("không chạy được gpresult" + (string.IsNullOrWhiteSpace(gpresult?.Error) ? "" : ": " + gpresult.Error), "gpresult could not run" + (string.IsNullOrWhiteSpace(gpresult?.Error) ? "" : ": " + gpresult.Error));
            item.Status = CheckStatus.Unknown;
            item.Note = L("Không kết luận được chính sách hiệu lực — nếu máy thuộc domain, GPO cấp cao hơn vẫn có thể đè lên.", "Cannot determine the effective policy — on a domain PC, a higher-level GPO may still override it.");
            return item;
        }
        // Tìm mục chính sách theo tên EN/VI hoặc tên value; Actual hiện nguyên văn tên và giá trị.
        string? polKey = null, polVal = null;
        // The first dictionary entry whose name matches wins, and its text is shown as is in
        // Actual.
        foreach (var kv in gpresult.EffectivePolicies)
        {
            string k = kv.Key.ToLowerInvariant();
            if (k.Contains("include drivers") || k.Contains("bao gồm trình điều khiển")
                || k.Contains("excludewudrivers"))
            { polKey = kv.Key; polVal = kv.Value; break; }
        }
        string gpos = string.Join(", ", gpresult.AppliedGpos);
        string gpoNote = gpresult.AppliedGpos.Count == 0 ? L("không liệt kê GPO", "no GPOs listed")
                         : L("GPO đã áp: " + gpos, "Applied GPOs: " + gpos);
        // A policy missing from gpresult stays UNKNOWN in both directions, so an unblocked machine
        // whose gpresult omits it never reaches AllPassed.
        if (polKey == null)
        {
            item.Actual = L("gpresult không liệt kê chính sách này. " + gpoNote, "gpresult does not list this policy. " + gpoNote);
            item.Status = CheckStatus.Unknown;
            item.Note = L("Không kết luận được chính sách hiệu lực (có thể chưa gpupdate / GPO không áp chính sách này).", "Cannot determine the effective policy (gpupdate may not have run / no GPO applies this policy).");
            return item;
        }
        string val = (polVal ?? "").ToLowerInvariant();
        // The value text is matched in EN and VI, with and without diacritics. "disabled" does not
        // contain "enabled", so the two tests do not collide on those words.
        bool enabled = val.Contains("enabled") || val.Contains("đã bật") || val.Contains("da bat") || val == "enable";
        bool notEnabled = val.Contains("disabled") || val.Contains("đã tắt") || val.Contains("da tat")
                          || val.Contains("not configured") || val.Contains("chưa cấu hình") || val.Contains("chua cau hinh");
        item.Actual = L("“" + polKey + "” = " + polVal + ". " + gpoNote, "“" + polKey + "” = " + polVal + ". " + gpoNote);
        if (on)
        {
            // enabled is tested first, so text that matches both counts as enabled. Text that
            // matches neither stays UNKNOWN and is never forced into PASS or FAIL.
            item.Status = enabled ? CheckStatus.Pass : (notEnabled ? CheckStatus.Fail : CheckStatus.Unknown);
            if (item.Status == CheckStatus.Fail)
                item.Note = L("XUNG ĐỘT: Registry ghi chặn nhưng chính sách hiệu lực KHÔNG chặn — GPO cấp cao hơn/domain GPO có thể đang đè lên. Hãy chạy gpupdate /force rồi kiểm tra lại.", "CONFLICT: Registry says blocked but the effective policy is NOT blocking — a higher-level/domain GPO may be overriding it. Run gpupdate /force and check again.");
        }
        else
        {
            item.Status = enabled ? CheckStatus.Fail : (notEnabled ? CheckStatus.Pass : CheckStatus.Unknown);
            if (item.Status == CheckStatus.Fail)
                item.Note = L("XUNG ĐỘT: QA98 đã mở chặn nhưng chính sách hiệu lực VẪN chặn — GPO cấp cao hơn/domain GPO đang đè lên. Cần xử lý ở cấp GPO/domain.", "CONFLICT: QA98 unblocked but the effective policy is STILL blocking — a higher-level/domain GPO is overriding it. Fix it at the GPO/domain level.");
        }
        return item;
    }

    /// <summary>Tóm tắt: chỉ khẳng định trạng thái chính sách TẠI THỜI ĐIỂM KIỂM TRA, không đảm bảo tương lai.</summary>
    private static string BuildSummary(ExpectedState expected, Report report)
    {
        var b = new StringBuilder();
        // Only one of the three verdict sentences is written. With a record, no FAIL and some
        // UNKNOWN, only the unknown note below appears.
        if (!expected.HasAppliedRecord)
            b.Append(L("Chưa có bản ghi lần áp nào — các mục dưới đây chỉ mô tả trạng thái hiện tại (không kết luận bị thay đổi). ", "No applied record yet — the items below only describe the current state (no change verdict). "));
        else if (report.ChangedVsApplied)
            b.Append(L("✗ ĐÃ BỊ THAY ĐỔI so với lần áp gần nhất: có mục không khớp — bấm “Áp lại” để khôi phục. ", "✗ CHANGED since the last apply: some items don't match — click “Re-apply” to restore. "));
        else if (report.AllPassed)
            b.Append(L("✓ Đã xác minh chính sách chặn qua " + report.SourcesUsed + " nguồn độc lập — trạng thái khớp với lần áp gần nhất. ", "✓ Block policy verified via " + report.SourcesUsed + " independent sources — state matches the last apply. "));
        if (report.HasUnknown)
            b.Append(L("Có mục chưa kiểm tra được (nguồn đọc lỗi / gpresult không liệt kê) — không kết luận được cho các mục đó. ", "Some items could not be checked (source read error / not listed by gpresult) — no verdict for those items. "));
        b.Append(L("Lưu ý trung thực: xác minh này chỉ chứng minh TRẠNG THÁI CHÍNH SÁCH tại thời điểm kiểm tra, không đảm bảo Windows sẽ không bao giờ cài driver trong tương lai. ", "Note: this check only proves the POLICY STATE at the time of checking; it does not guarantee Windows will never install drivers in the future. "));
        b.Append(L("DenyDeviceIDs chặn việc CÀI ĐẶT driver vào thiết bị — nó không chặn việc chạy file exe.", "DenyDeviceIDs blocks driver INSTALLATION on devices — it does not block running exe files."));
        return b.ToString();
    }

    /// <summary>Báo cáo dạng text cho dialog — mỗi mục một dòng "✓/✗/?" + chi tiết các nguồn.</summary>
    public static string RenderReport(Report? report)
    {
        // A null report renders a message instead of throwing.
        if (report == null) return L("Chưa có kết quả xác minh.", "No verification result yet.");
        var b = new StringBuilder();
        b.AppendLine(L("=== XÁC MINH CHÉO CHẶN DRIVER (" + report.SourcesUsed + " nguồn độc lập: Registry API · reg.exe · gpresult) ===", "=== DRIVER BLOCK CROSS-CHECK (" + report.SourcesUsed + " independent sources: Registry API · reg.exe · gpresult) ==="));
        string exp = L(" — kỳ vọng: ", " — expected: "), act = L(" | thực tế: ", " | actual: ");
        foreach (var item in report.Items)
        {
            string mark = item.Status == CheckStatus.Pass ? "✓" : (item.Status == CheckStatus.Fail ? "✗" : "?");
            b.Append(mark).Append(' ').Append(item.Label).Append(exp).Append(item.Expected).Append(act).Append(item.Actual);
            if (!string.IsNullOrWhiteSpace(item.Note)) b.Append(" — ").Append(item.Note);
            b.AppendLine();
        }
        b.Append("=> ").Append(report.Summary);
        return b.ToString();
    }

    // ── Nguồn B: parse output reg.exe ────────────────────────────────────────
    /// <summary>Parse output `reg.exe query <key>`: dòng entry hợp lệ = tên, kiểu REG_*, dữ liệu (tách theo
    /// khoảng trắng). isDenySubkey=true: tên là số thứ tự thập phân, dữ liệu = Hardware ID; còn lại: tên
    /// value → dữ liệu (REG_DWORD hex quy về số nguyên thập phân).</summary>
    public static RegExeKeyResult ParseRegExeOutput(string? output, bool isDenySubkey)
    {
        var result = new RegExeKeyResult();
        // Empty output gives an empty result, which looks like an empty key. Unavailability has to
        // be signalled through PolicyReading.Available instead.
        if (string.IsNullOrWhiteSpace(output)) return result;
        // RemoveEmptyEntries drops blank lines, so the first remaining line is always the key
        // header that the loop skips.
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Dòng đầu là header của chính reg.exe: "HKEY_LOCAL_MACHINE\SOFTWARE\Policies\...".
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            // Error lines from reg.exe are skipped rather than parsed as entries.
            if (line.Length == 0 || line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) continue;
            // The split is on any whitespace. A value name containing a space shifts the type
            // token, so its line fails the REG_* test and is skipped.
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) continue;
            string type = parts[1].ToUpperInvariant();
            if (type != "REG_DWORD" && type != "REG_SZ" && type != "REG_BINARY" && type != "REG_QWORD"
                && type != "REG_EXPAND_SZ" && type != "REG_MULTI_SZ") continue;
            string name = parts[0];
            // Data is rejoined with single spaces, so runs of spaces or tabs inside string data
            // collapse to one space.
            string data = string.Join(" ", parts, 2, parts.Length - 2);
            // Example: "0x1" becomes "1" and "0x0000000a" becomes "10", so judge can compare
            // against plain decimal text.
            if (type == "REG_DWORD") data = NormalizeRegValue(data);
            // Only all-digit names in the deny subkey become IDs. Any other name there goes into
            // Values.
            if (isDenySubkey && IsAllDigits(name))
            {
                // Duplicate IDs are dropped case-insensitively, and the first spelling is kept.
                if (!result.DenyIds.Any(x => string.Equals(x, data, StringComparison.OrdinalIgnoreCase)))
                    result.DenyIds.Add(data);
            }
            else
            {
                // A repeated value name overwrites the earlier one, and names compare
                // case-insensitively.
                result.Values[name] = data;
            }
        }
        return result;
    }

    /// <summary>Hex (0x0000000a) quy về số nguyên thập phân để khớp Registry API.</summary>
    public static string NormalizeRegValue(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        string t = raw.Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // This parses as a 64-bit number, so "0xffffffff" gives "4294967295", not -1. If
            // parsing fails (for example, a bare "0x"), the trimmed raw text is returned.
            if (long.TryParse(t.Substring(2), System.Globalization.NumberStyles.HexNumber,
                              CultureInfo.InvariantCulture, out long hex))
                return hex.ToString(CultureInfo.InvariantCulture);
        }
        return t;
    }

    private static bool IsAllDigits(string s)
    {
        // An empty name is not a numbered entry.
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char ch in s) if (ch < '0' || ch > '9') return false;
        return true;
    }

    // ── Nguồn C: parse output gpresult /z ────────────────────────────────────
    /// <summary>Parse output `gpresult /z /scope:computer`: danh sách GPO đã áp và mục chính sách
    /// "Do not include drivers ..." (EN/VI) cùng giá trị của nó.</summary>
    public static GpresultResult ParseGpresultOutput(string? output)
    {
        var result = new GpresultResult();
        if (string.IsNullOrWhiteSpace(output)) return result;
        // Line endings are normalised but empty lines are kept, because a blank line ends the GPO
        // list below.
        string[] lines = output.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // 1) Danh sách GPO đã áp: sau header, bỏ qua dòng gạch "-", mỗi GPO một dòng thụt lề;
        //    dừng ở dòng trống, dòng không thụt lề hoặc dòng chứa ":".
        for (int i = 0; i < lines.Length; i++)
        {
            string low = lines[i].ToLowerInvariant();
            bool isAppliedHeader = low.Contains("applied group policy objects")
                || low.Contains("chính sách nhóm đã áp dụng") || low.Contains("chinh sach nhom da ap dung");
            if (!isAppliedHeader) continue;
            for (int j = i + 1; j < lines.Length; j++)
            {
                string line = lines[j];
                if (string.IsNullOrWhiteSpace(line)) break;
                // Underline rows of dashes are skipped, and they do not end the list.
                if (line.TrimStart().StartsWith("-", StringComparison.Ordinal)) continue;
                // A line that is not indented means the next section has started.
                if (!char.IsWhiteSpace(line, 0)) break;
                string gpoName = line.Trim();
                // A colon marks a label line, not a GPO name, so the list ends there.
                if (gpoName.Length == 0 || gpoName.Contains(":")) break;
                // Dedup here is case-sensitive, because List.Contains uses the default comparer.
                if (!result.AppliedGpos.Contains(gpoName)) result.AppliedGpos.Add(gpoName);
            }
            // Only the first applied-GPO header is read, and any later header is ignored.
            break;
        }
        // 2) Mục chính sách "Do not include drivers ..." (EN/VI hoặc tên value).
        for (int i = 0; i < lines.Length; i++)
        {
            string low = lines[i].ToLowerInvariant();
            // Names are matched with and without diacritics, and also by registry value name.
            if (!low.Contains("do not include drivers") && !low.Contains("không bao gồm trình điều khiển")
                && !low.Contains("khong bao gom trinh dieu khien") && !low.Contains("excludewudrivers"))
                continue;
            string key = lines[i].Trim();
            // Giá trị (Enabled/Disabled/Not Configured) là dòng KHÔNG trống đầu tiên sau tên chính sách.
            string val = "";
            // If the policy name is the last non-empty line, the value stays "". GpresultCheck
            // then finds neither state and reports UNKNOWN.
            for (int j = i + 1; j < lines.Length; j++)
            {
                string next = lines[j].Trim();
                if (next.Length > 0) { val = next; break; }
            }
            // The first occurrence of a given line text keeps its value. Keys compare
            // case-insensitively.
            if (key.Length > 0 && !result.EffectivePolicies.ContainsKey(key)) result.EffectivePolicies[key] = val;
        }
        return result;
    }
}
