using System;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Kết quả một bước kiểm tra an toàn trước thao tác phá hủy (nguồn điện / VSS).
/// Triết lý: dữ liệu là trên hết — nghi ngờ là chặn, không đoán mò.
/// </summary>
public sealed class GateResult
{
    /// <summary>Chặn cứng do điều kiện an toàn (chưa cắm sạc, VSS đang chạy).</summary>
    public bool Hard;

    /// <summary>
    /// Gate names the check ("power" or "vss"). Action is "recheck" on hard blocks, where the user
    /// can fix the cause and try again.
    /// </summary>
    public GateLevel Level;
    public string Gate = "";
    public string Title = "";
    public string Detail = "";
    public string Action = "";
}

public sealed class BitLockerState
{
    public char Letter;
    /// <summary>
    /// -1 means the value was not read.
    /// </summary>
    public int Conversion = -1;
    public int Protection = -1; // 1 On /0 Off
    public bool Locked;

    /// <summary>Không xin được thông tin lúc chạy app thường — PHẢI coi là có thể bị mã hóa.</summary>
    public bool Unknown;
    /// <summary>
    /// The -1 defaults do not count as encrypted. A failed query must set Unknown, or the volume is
    /// treated as unencrypted.
    /// </summary>
    public bool MaybeEncrypted => Unknown || Locked || Protection == 1 || Conversion > 0;
}

public static class PreflightRules
{
    /// <summary>
    /// Battery percent at or below which running on battery blocks changes.
    /// </summary>
    public const int MinBattery = 50;

    private static string L(string vi, string en)
        => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Đánh giá nguồn điện trước khi thay đổi phân vùng.</summary>
    public static GateResult PowerVerdict((bool HasBattery, bool Charging, int Percent) p)
    {
        string title = L("Nguồn điện", "Power");
        // The order of checks matters: no battery, then charging, then unread level (warn only),
        // then above the minimum, and finally a block. A negative Percent means the level could
        // not be read.
        int pct = p.Percent;
        int min = MinBattery;
        if (!p.HasBattery) return new GateResult { Level = GateLevel.Ok, Gate = "power", Title = title, Detail = L("Máy không dùng pin", "No battery (desktop PC)") };
        if (p.Charging) return new GateResult { Level = GateLevel.Ok, Gate = "power", Title = title, Detail = pct >= 0 ? L($"Đang cắm sạc (pin {pct}%)", $"Plugged in (battery {pct}%)") : L("Đang cắm sạc", "Plugged in") };
        // Đang chạy pin: trên mức tối thiểu → cho làm nhưng nên cắm sạc; từ mức tối thiểu trở xuống
        // → BẮT BUỘC cắm sạc (mất điện giữa lúc ghi bảng phân vùng có thể làm hỏng ổ).
        if (pct < 0)
            return new GateResult { Level = GateLevel.Warn, Gate = "power", Title = L("Pin", "Battery"), Detail = L("Không đọc được mức pin - hãy cắm sạc trước khi thay đổi phân vùng.", "Could not read the battery level - plug in the charger before changing partitions.") };
        // Example with min 50: 51% on battery passes with advice, while exactly 50% blocks.
        if (pct > min)
        {
            var okWarn = new GateResult { Level = GateLevel.Ok, Gate = "power", Title = title };
            okWarn.Detail = L($"Đang chạy pin {pct}% (> {min}%) - nên cắm sạc.", $"On battery {pct}% (> {min}%) - plugging in is recommended.");
            return okWarn;
        }
        var blocked = new GateResult { Level = GateLevel.Block, Hard = true, Gate = "power", Action = "recheck" };
        // Below 30% only the title gets stronger; the block itself is the same.
        blocked.Title = pct < 30 ? L($"⚠ PIN RẤT YẾU {pct}% và CHƯA cắm sạc", $"⚠ BATTERY VERY LOW {pct}% and NOT plugged in") : L($"Pin {pct}% và CHƯA cắm sạc", $"Battery {pct}% and NOT plugged in");
        blocked.Detail = L($"Bắt buộc cắm sạc (hoặc pin trên {min}%) - mất điện giữa lúc ghi bảng phân vùng / dời dữ liệu có thể làm hỏng ổ. Cắm sạc rồi bấm Kiểm tra lại.", $"Plug in the charger (or have battery above {min}%) - losing power while writing the partition table / moving data can damage the drive. Plug in, then click Check again.");
        return blocked;
    }

    /// <summary>Đang tạo điểm khôi phục / shadow → CHẶN.</summary>
    public static GateResult VssVerdict(System.Collections.Generic.IList<string> busy, bool vssService)
    {
        // busy must be non-null. Any running snapshot or backup task blocks hard, while a merely
        // running VSS service only warns.
        if (busy.Count > 0)
            return new GateResult
            {
                Level = GateLevel.Block,
                Hard = true,
                Gate = "vss",
                Action = "recheck",
                Title = "Windows đang tạo điểm khôi phục / bản sao bóng / sao lưu (" + string.Join(", ", busy) + ")",
                Detail = "Đợi tác vụ này xong (thường vài phút) rồi bấm Kiểm tra lại - thay đổi phân vùng lúc đang chụp ổ có thể làm hỏng bản chụp hoặc làm thao tác thất bại."
            };
        if (vssService)
            return new GateResult
            {
                Level = GateLevel.Warn,
                Gate = "vss",
                Title = "Dịch vụ Volume Shadow Copy đang chạy",
                Detail = "Nếu bạn vừa tạo điểm khôi phục / sao lưu, hãy đợi xong rồi mới áp dụng."
            };
        return new GateResult { Level = GateLevel.Ok, Gate = "vss", Title = "Bản sao bóng (VSS)", Detail = "Không có tác vụ tạo điểm khôi phục / sao lưu đang chạy" };
    }
}

/// <summary>Windows RE: mở rộng phân vùng có thể gỡ reagentc khỏi cấu hình — ghi nhớ trạng thái rồi trả lại + kiểm tra.</summary>
public static class WinReGuard
{
    private static string StatePath => Path.Combine(AppPaths.Common, "winre_state.txt");

    public sealed class State
    {
        public bool Enabled;
        public string Location = "";
    }

    /// <summary>
    /// Recognises both English and Vietnamese reagentc labels, case-insensitively. Location is the
    /// first whitespace-free run after the colon. When a label is missing, the result is
    /// Enabled=false and Location "".
    /// </summary>
    public static State Parse(string info)
    {
        var s = new State();
        info = info ?? "";
        s.Enabled = System.Text.RegularExpressions.Regex.IsMatch(info, @"(Windows RE status|Trạng thái Windows RE)[ \t]*:[ \t]*(Enabled|Đã bật)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var m = System.Text.RegularExpressions.Regex.Match(info, @"(Windows RE location|Vị trí Windows RE)[ \t]*:[ \t]*(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success) s.Location = m.Groups[2].Value.Trim();
        return s;
    }

    public static State Read()
    {
        DiskPartitionManagerService.Run("reagentc.exe", "/info", out string outs);
        return Parse(outs);
    }

    /// <summary>Chụp + ghi file TRƯỚC mọi thao tác — crash giữa chừng vẫn khôi phục được lần mở sau.</summary>
    public static State Capture()
    {
        DiskPartitionManagerService.Run("reagentc.exe", "/info", out string outs);
        var s = Parse(outs);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
        File.WriteAllText(StatePath, (s.Enabled ? "1" : "0") + "\r\n" + s.Location + "\r\n" + DateTime.Now.ToString("s") + "\r\n" + outs);
        return s;
    }

    /// <summary>Nếu đã chụp trạng thái mà RE trước đó bật: giờ không còn bật / vừa đụng phân vùng RECOVERY → cấu hình lại.</summary>
    public static void Restore(System.Collections.Generic.IEnumerable<PartitionOperation> ops, Action<string> log)
    {
        try
        {
            // No file means no Capture since the last Restore.
            if (!File.Exists(StatePath)) return;
            var lines = File.ReadAllLines(StatePath);
            // The file is deleted before any reagentc call, so each capture is restored at most
            // once, even if a later step throws.
            File.Delete(StatePath);
            // RE was already off before the operations, so nothing is re-enabled.
            if (lines.Length == 0 || lines[0].Trim() != "1") return; // lần trước RE vốn đã tắt
            // Touching a RECOVERY partition or extending past it forces reconfiguration, even if
            // RE still reports enabled.
            bool extended = (ops ?? System.Linq.Enumerable.Empty<PartitionOperation>()).Any(o =>
                o.FileSystem == "RECOVERY" || o.Kind == OpKind.ExtendPastRecovery);
            var now = Read();
            if (now.Enabled && now.Location.Length > 0 && !extended)
            {
                log?.Invoke("✓ Windows RE vẫn bật (" + now.Location + ")");
                return;
            }
            // disable/enable: để Windows tự đăng ký lại Windows RE
            DiskPartitionManagerService.Run("reagentc.exe", "/disable", out _);
            DiskPartitionManagerService.Run("reagentc.exe", "/enable", out _);
            var done = Read();
            log?.Invoke(done.Enabled
                ? "✓ Đã cấu hình lại Windows RE (" + done.Location + ")"
                : "⚠ Chưa bật lại được Windows RE - chạy 'reagentc /enable' bằng quyền Admin (dữ liệu không ảnh hưởng).");
        }
        catch (Exception ex) { log?.Invoke("⚠ Kiểm tra Windows RE lỗi: " + ex.Message); }
    }
}
