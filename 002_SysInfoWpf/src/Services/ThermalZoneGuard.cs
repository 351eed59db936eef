using System;
using System.Collections.Generic;
using System.Globalization;

namespace SysInfoWpf.Services;

/// <summary>
/// Nhiên kế ACPI ở một số BIOS KHÔNG cập nhật: thermal zone báo cứng một giá trị ngang
/// nhiệt độ phòng, hoặc đứng im dù CPU đang tải.
/// <para>Thuật toán: chỉ cấm xếp nóng khi thỏa MỘT trong:
///   - <see cref="FrozenSamePolls"/> lần liên tiếp trùng khớp (sai khác &lt; 0.05 °C) và CPU
///     ≥ <see cref="LoadForFrozenCheck"/>% trong chuỗi đó;
///   - <see cref="LowPollsToFlag"/> lần liên tiếp ở mức ≤ <see cref="AmbientFloorC"/> °C.
/// Cả hai đều không sửa giá trị trả ra; chỉ CẤM nó xếp nóng.</para>
/// </summary>
public static class ThermalZoneGuard {
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const double AmbientFloorC = 25.5;
    public const int FrozenSamePolls = 30;
    public const int LowPollsToFlag = 3;
    public const double LoadForFrozenCheck = 50;

    public sealed class Track {
        public int Same;
        public int Low;
        public bool LoadSeen;
        public bool Frozen;
        public double Last = double.NaN;
        public string Why = "";
    }

    /// <summary>
    /// Trả true để xếp (giá trị hợp lệ trên mức sàn); false để cấm (dưới mức sàn hoặc kẹt).
    /// </summary>
    public static bool Accept(Dictionary<string, Track>? map, string key, double c, double cpuLoad) {
        // Without a map or key nothing can be tracked, so the reading is never ranked.
        if (map == null || key == null) return false;
        if (!map.TryGetValue(key, out var t)) map[key] = t = new Track();
        // The first poll has no previous value, so it is neither unchanged nor moved. Later, 40.0
        // then 40.03 counts as unchanged, while 40.0 then 40.3 only breaks the run.
        bool exact = !double.IsNaN(t.Last) && Math.Abs(c - t.Last) < 0.05;
        // Unfreezing needs a single jump of at least 0.5 °C between polls, so a slow climb keeps
        // the flag.
        bool moved = !double.IsNaN(t.Last)
            && Math.Abs(c - t.Last) >= 0.5;
        t.Last = c;
        t.Low = c <= AmbientFloorC ? t.Low + 1 : 0;
        if (exact) {
            t.Same++;
            if (cpuLoad >= LoadForFrozenCheck) t.LoadSeen = true;
        } else {
            t.Same = 0;
            // A new run starts its load flag from this poll, so a run is flagged only if load
            // reached 50% at some poll in it.
            t.LoadSeen = cpuLoad >= LoadForFrozenCheck;
        }
        // Đang kẹt mà nhiên kế ĐỔI MẠNH (≥ 0.5 °C) và vượt mức sàn → MỞ LẠI.
        if (t.Frozen && moved && c > AmbientFloorC) { t.Frozen = false; t.Why = ""; }
        if (!t.Frozen) {
            // The ambient check runs first, so its reason is kept when both hold.
            if (t.Low >= LowPollsToFlag) {
                t.Frozen = true;
                t.Why = "cố định " + c.ToString("0", Inv) + " °C (bằng nhiệt độ phòng - BIOS không cập nhật)";
            } else if (t.Same >= FrozenSamePolls && t.LoadSeen) {
                t.Frozen = true;
                t.Why = "đứng im ở " + c.ToString("0", Inv) + " °C dù CPU đang tải - BIOS không cập nhật";
            }
        }
        // A reading at or below the floor is refused even before three low polls.
        return !t.Frozen && c > AmbientFloorC;
    }
}
