using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

public readonly struct Box
{
    public Box(double left, double top, double width, double height)
    {
        Left = left; Top = top; Width = width; Height = height;
    }
    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    public override string ToString() => $"({Left:0.#},{Top:0.#} {Width:0.#}x{Height:0.#})";
}

public static class TrayPopupPlacement
{
    /// <summary>
    /// A taskbar at least as wide as it is tall is horizontal, and its center versus the monitor's
    /// center picks Top or Bottom. Otherwise the same test on x picks Left or Right.
    /// </summary>
    public static TaskbarEdge EdgeOf(Box taskbar, Box monitor) =>
        taskbar.Width >= taskbar.Height
            ? (taskbar.Top + taskbar.Height / 2 < monitor.Top + monitor.Height / 2 ? TaskbarEdge.Top : TaskbarEdge.Bottom)
            : (taskbar.Left + taskbar.Width / 2 < monitor.Left + monitor.Width / 2 ? TaskbarEdge.Left : TaskbarEdge.Right);

    public static TaskbarEdge EdgeFromAnchor(Box anchor, Box work)
    {
        double cx = anchor.Left + anchor.Width / 2, cy = anchor.Top + anchor.Height / 2;
        // The vertical checks come first, so an anchor beyond a corner of the work area resolves
        // to Top or Bottom.
        if (cy >= work.Bottom) return TaskbarEdge.Bottom;
        if (cy <= work.Top) return TaskbarEdge.Top;
        if (cx <= work.Left) return TaskbarEdge.Left;
        if (cx >= work.Right) return TaskbarEdge.Right;
        // An anchor center inside the work area falls back to whichever vertical half it lies in.
        return cy < work.Top + work.Height / 2 ? TaskbarEdge.Top : TaskbarEdge.Bottom;
    }

    /// <summary>Pick a popup origin just outside <paramref name="anchor"/>'s chosen edge, clamped into <paramref name="work"/>.</summary>
    public static (double Left, double Top) Place(
        Box anchor, Box work, double width, double height, TaskbarEdge edge, double gap, double margin,
        bool alignRight = false)
    {
        double left, top;
        switch (edge)
        {
            // alignRight lines the popup's right edge up with the anchor's right edge
            // instead of centering it on the anchor.
            case TaskbarEdge.Top: left = alignRight ? anchor.Right - width : anchor.Left + (anchor.Width - width) / 2; top = anchor.Bottom + gap; break;
            // On side taskbars the popup's bottom edge lines up with the anchor's bottom.
            case TaskbarEdge.Left: left = anchor.Right + gap; top = anchor.Bottom - height; break;
            case TaskbarEdge.Right: left = anchor.Left - gap - width; top = anchor.Bottom - height; break;
            default: left = alignRight ? anchor.Right - width : anchor.Left + (anchor.Width - width) / 2; top = anchor.Top - gap - height; break;
        }
        // Clamp applies Max last, so a popup larger than the work area pins to the left or top
        // margin rather than going off-screen that way.
        return (Clamp(left, work.Left + margin, work.Right - margin - width),
                Clamp(top, work.Top + margin, work.Bottom - margin - height));
    }

    public static double Clamp(double v, double min, double max) => System.Math.Max(min, System.Math.Min(v, max));

    /// <summary>DPI-aware taskbar tray icon edge in drawing pixels.</summary>
    public static int TrayIconPx(double dpiScale)
    {
        // Zero, negative and NaN scales all fall back to 1, since a NaN comparison is false.
        if (!(dpiScale > 0)) dpiScale = 1;
        // The edge is 16 px times the scale, rounded and kept within 16..64. For example, 1.5
        // gives 24, 1.25 gives 20, and 5 is capped at 64.
        return System.Math.Max(16, System.Math.Min(64,
            (int)System.Math.Round(16 * dpiScale, System.MidpointRounding.AwayFromZero)));
    }
}

/// <summary>Ordered, toggled list of tray dock entries. Unknown saved keys are dropped,
/// every known key appears exactly once, and missing ones are appended switched off.</summary>
public static class TrayDockLayout
{
    /// <summary>
    /// The order here differs from AllKeys; Parse keeps the saved order and uses AllKeys only to
    /// append missing keys.
    /// </summary>
    public static string Default =>
        "BatteryPercent:1,CpuTemp:0,NetTotal:1,DiskTemp:0,CpuLoad:0,RamUsage:0,GpuTemp:0,LunarDate:1,Weather:0";

    public static readonly IReadOnlyList<string> AllKeys = new[] {
        "BatteryPercent", "NetTotal", "CpuTemp", "DiskTemp", "CpuLoad", "RamUsage", "GpuTemp",
        "LunarDate", "Weather" };

    /// <summary>Master switch after an upgrade: on, unless the user deliberately turned it
    /// off, in which case the current value stays.</summary>
    public static bool MasterAfterUpgrade(bool current, bool userTurnedOff)
        => !userTurnedOff || current;

    /// <summary>Whether the starter dock should be applied after an upgrade.</summary>
    public static bool StarterAfterUpgrade(bool currentMaster, bool userTurnedOff)
        => !userTurnedOff && !currentMaster;

    /// <summary>Starter dock: turns on lunar date, battery and network.</summary>
    public static string StarterDock(string current)
        => SetOn(SetOn(SetOn(current, "LunarDate", true), "BatteryPercent", true), "NetTotal", true);

    /// <summary>Turns LunarDate on unless the saved layout already mentions it; a saved
    /// layout that contains LunarDate is the user's choice and is kept.</summary>
    public static string UpgradeLunar(string? savedRaw, string current)
    {
        bool hasLunar = false;
        foreach (string part in (savedRaw ?? "").Split(','))
            if (part.Split(':')[0].Trim() == "LunarDate") { hasLunar = true; break; }
        // Any mention of LunarDate counts, including "LunarDate:0". Either way the result is
        // normalized through Parse.
        return hasLunar ? Serialize(Parse(current)) : SetOn(current, "LunarDate", true);
    }

    public static List<Item> Parse(string? raw)
    {
        var out_ = new List<Item>(); var seen = new HashSet<string>();
        // Null or whitespace input parses as Default.
        foreach (var part in (string.IsNullOrWhiteSpace(raw) ? Default : raw!).Split(','))
        {
            var pieces = part.Split(':');
            string key = pieces[0].Trim();
            // Unknown keys are dropped and only the first occurrence of a duplicate is kept. Only
            // a flag of exactly "1" means on; a missing flag or any other value is off.
            if (AllKeys.Contains(key) && seen.Add(key))
                out_.Add(new Item { Key = key, On = pieces.Length > 1 && pieces[1].Trim() == "1" });
        }
        // With no recognized key, Default is used instead. The recursion ends because Default
        // contains known keys.
        if (out_.Count == 0) return Parse(Default);
        foreach (var key in AllKeys) if (seen.Add(key)) out_.Add(new Item { Key = key, On = false });
        return out_;
    }

    public static string Serialize(IEnumerable<Item> items)
        => string.Join(",", (items ?? Enumerable.Empty<Item>()).Select(i => $"{i.Key}:{(i.On ? "1" : "0")}"));
    public static bool IsOn(string? raw, string key) => Parse(raw).Any(i => i.Key == key && i.On);
    public static string SetOn(string? raw, string key, bool on)
    {
        var items = Parse(raw);
        foreach (var item in items) if (item.Key == key) item.On = on;
        return Serialize(items);
    }
    public static string Move(string? raw, string key, int newIndex)
    {
        var items = Parse(raw); int from = items.FindIndex(i => i.Key == key);
        // An unknown key leaves the order unchanged, but the result is still normalized.
        if (from < 0) return Serialize(items);
        // The index is clamped after removal to 0..Count, so 99 moves the entry to the end and -5
        // moves it to the front.
        var item = items[from]; items.RemoveAt(from); newIndex = System.Math.Max(0, System.Math.Min(items.Count, newIndex));
        items.Insert(newIndex, item); return Serialize(items);
    }

    /// <summary>Enabled keys, in reverse of the stored order.</summary>
    public static List<string> LeftToRight(string? raw)
    {
        var keys = Parse(raw).Where(i => i.On).Select(i => i.Key).ToList();
        // Stored order runs right to left. With Default the result is LunarDate, NetTotal,
        // BatteryPercent.
        keys.Reverse(); return keys;
    }

    public sealed class Item
    {
        public string Key;
        public bool On;
    }
}
