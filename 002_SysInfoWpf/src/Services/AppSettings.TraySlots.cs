using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// Sáu ô biểu tượng khay (TrayIcon1..6) và các mục của thanh dock (TrayDock, xem TrayDockLayout).
/// </summary>
public static partial class AppSettings
{
    private const int TraySlotCount = 6;
    /// <summary>At most this many dock items may be on at once.</summary>
    private const int MaxDockItemsOn = 6;

    private static string SlotKey(int i) => "TrayIcon" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Ô biểu tượng thứ i (0..5); chưa lưu hoặc hỏng thì ô mặc định.</summary>
    public static TrayIconSlot GetTrayIcon(int i)
    {
        var defaults = TrayIconSlot.Defaults();
        if (i < 0 || i >= TraySlotCount) return new TrayIconSlot();
        return TrayIconSlot.Parse(Raw(SlotKey(i))) ?? defaults[i];
    }

    /// <summary>Lưu ô biểu tượng thứ i (đã sửa các tổ hợp không hợp lệ).</summary>
    public static void SetTrayIcon(int i, TrayIconSlot s)
    {
        if (i < 0 || i >= TraySlotCount || s == null) return;
        var c = s.Clone();
        c.Normalize();
        SetRaw(SlotKey(i), c.Serialize());
    }

    /// <summary>Chỉ số là một mục của thanh dock (không phải ô biểu tượng).</summary>
    public static bool IsDockMetric(TrayMetric m) => TrayDockLayout.AllKeys.Contains(m.ToString());

    /// <summary>Mục đang hiện: mục dock đang bật, hoặc có ô biểu tượng đang bật hiển thị chỉ số này.</summary>
    public static bool IsTrayItemShown(TrayMetric m)
    {
        if (IsDockMetric(m)) return TrayDockLayout.IsOn(TrayDock, m.ToString());
        for (int i = 0; i < TraySlotCount; i++)
        {
            var s = GetTrayIcon(i);
            if (s.Enabled && s.Uses(m)) return true;
        }
        return false;
    }

    /// <summary>
    /// Bật / tắt một mục. false khi không còn chỗ (đã bật đủ 6 mục dock, hoặc cả 6 ô biểu tượng
    /// đều đang dùng); khi đó không đổi gì.
    /// </summary>
    public static bool SetTrayItemShown(TrayMetric m, bool show)
    {
        if (IsDockMetric(m))
        {
            var dock = TrayDock;
            var items = TrayDockLayout.Parse(dock);
            if (show && items.Count(x => x.On && x.Key != m.ToString()) >= MaxDockItemsOn) return false;
            var changes = new List<KeyValuePair<string, string?>> { new("TrayDock", TrayDockLayout.SetOn(dock, m.ToString(), show)) };
            if (show) { changes.Add(new("TrayEnabled", "1")); changes.Add(new("TrayUserOff", "0")); }
            SetMany(changes);
            return true;
        }

        var slots = Enumerable.Range(0, TraySlotCount).Select(GetTrayIcon).ToArray();
        var set = new List<KeyValuePair<string, string?>>();
        if (show)
        {
            if (slots.Any(s => s.Enabled && s.Uses(m))) return true;
            int free = System.Array.FindIndex(slots, s => !s.Enabled);
            if (free < 0) return false;
            var n = new TrayIconSlot { Enabled = true, Kind = TrayIconSlot.BestKindFor(m), Metric1 = m, Metric2 = TrayMetric.None };
            n.Normalize();
            set.Add(new(SlotKey(free), n.Serialize()));
            set.Add(new("TrayEnabled", "1"));
            set.Add(new("TrayUserOff", "0"));
        }
        else
        {
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].Enabled && slots[i].Uses(m))
                {
                    slots[i].Enabled = false;
                    set.Add(new(SlotKey(i), slots[i].Serialize()));
                }
        }
        if (set.Count > 0) SetMany(set);
        return true;
    }

    /// <summary>Đổi thứ tự một mục dock (index tính trong danh sách đã bỏ mục đó ra).</summary>
    public static void MoveTrayItem(TrayMetric m, int index)
    {
        if (!IsDockMetric(m)) return;
        TrayDock = TrayDockLayout.Move(TrayDock, m.ToString(), index);
    }

    private static IEnumerable<KeyValuePair<string, string?>> SlotWrites(TrayIconSlot[] slots)
    {
        for (int i = 0; i < TraySlotCount && i < slots.Length; i++)
            yield return new(SlotKey(i), slots[i].Serialize());
    }

    /// <summary>Áp một bố cục có sẵn cho 6 ô và bật khay.</summary>
    public static void ApplyTrayPreset(TrayPreset p)
    {
        var w = SlotWrites(TrayIconSlot.Preset(p)).ToList();
        w.Add(new("TrayEnabled", "1"));
        w.Add(new("TrayUserOff", "0"));
        SetMany(w);
    }

    /// <summary>Keys the factory reset clears, so their defaults apply again.</summary>
    private static readonly string[] TrayLookKeys =
    {
        "TrayShowUnits", "TraySpeedBits", "TrayColorMode", "TrayFixedColor", "TrayFont", "TrayTextSize",
        "TrayBatteryStyle", "TrayRefreshMs", "TrayLunarFormat", "TrayAutoPin", "TraySingleClick",
        "TrayDockLeft", "TrayTooltipAll", "NetWidget", "NetWidgetSize", "BatteryWidgetSize",
        "NetWidgetX", "NetWidgetY", "BatteryWidgetX", "BatteryWidgetY",
    };

    /// <summary>
    /// Khôi phục khay mặc định: bật Pin + % pin, tốc độ mạng và Lịch âm trên dock, tắt mục khác;
    /// 6 ô biểu tượng, chữ, màu, thứ tự và vị trí về mặc định.
    /// </summary>
    public static void ResetTrayToFactory()
    {
        var w = SlotWrites(TrayIconSlot.Defaults()).ToList();
        w.Add(new("TrayDock", TrayDockLayout.Default));
        w.Add(new("TrayEnabled", "1"));
        w.Add(new("TrayUserOff", "0"));
        foreach (var k in TrayLookKeys) w.Add(new(k, null));
        SetMany(w);
    }

    /// <summary>
    /// Bảo đảm khay có biểu tượng. force (VD vừa nhập thiết kế): bật khay, và khi không mục nào
    /// hiện thì bật bộ dock khởi đầu. Khi khởi động: khay bật lại trừ khi chính người dùng đã tắt;
    /// bản cũ chưa có Lịch âm trên dock thì được thêm.
    /// </summary>
    public static void EnsureStartupTrayIcons(bool force = false)
    {
        var saved = Raw("TrayDock");
        var dock = TrayDock;
        bool userOff = TrayUserOff;
        bool master = GetBool("TrayEnabled", true);
        var w = new List<KeyValuePair<string, string?>>();
        if (force)
        {
            bool any = TrayDockLayout.Parse(dock).Any(i => i.On)
                || Enumerable.Range(0, TraySlotCount).Any(i => GetTrayIcon(i).Enabled);
            if (!any) dock = TrayDockLayout.StarterDock(dock);
            master = true;
            w.Add(new("TrayUserOff", "0"));
        }
        else
        {
            if (TrayDockLayout.StarterAfterUpgrade(master, userOff)) dock = TrayDockLayout.StarterDock(dock);
            master = TrayDockLayout.MasterAfterUpgrade(master, userOff);
            dock = TrayDockLayout.UpgradeLunar(saved, dock);
        }
        w.Add(new("TrayEnabled", master ? "1" : "0"));
        w.Add(new("TrayDock", dock));
        SetMany(w);
    }
}
