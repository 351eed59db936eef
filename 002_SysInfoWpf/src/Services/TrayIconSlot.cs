/*
 * Models one tray icon slot's configuration: whether it shows, its icon style, up to two metrics,
 * a background and an optional PNG file name. Static helpers build the six-slot default array and
 * preset variants of it, and suggest a style for a metric. Slots round-trip through a
 * pipe-delimited string: Serialize writes six fields, and Parse accepts four or more and then
 * calls Normalize. Normalize replaces undefined enum values and inconsistent style and metric
 * pairs, and runs the image name through SafeFileName. Clone and SameAs copy and compare all six
 * stored properties.
 */
using System;

namespace SysInfoWpf.Services
{
    /// <summary>One independent tray icon row.</summary>
    public sealed class TrayIconSlot
    {
        public bool          Enabled    { get; set; }
        public TrayIconKind  Kind       { get; set; } = TrayIconKind.Tile;
        public TrayMetric    Metric1    { get; set; } = TrayMetric.CpuLoad;
        /// <summary>
        /// Only read when HasMetric2 is true, so a Tile or Bar slot keeps whatever value is here
        /// without Uses matching it.
        /// </summary>
        public TrayMetric    Metric2    { get; set; } = TrayMetric.None;
        public TrayBackground Background { get; set; } = TrayBackground.None;
        /// <summary>
        /// Normalize replaces any name that SafeFileName rejects with an empty string.
        /// </summary>
        public string        CustomImage { get; set; } = "";    // file name of a PNG in the import folder

        /// <summary>True when this slot consumes Metric2 (and its value).</summary>
        public bool HasMetric2 => Kind == TrayIconKind.Text2 || Kind == TrayIconKind.Alternate;

        /// <summary>True when this slot's icon can show the given metric.</summary>
        public bool Uses(TrayMetric m) => Kind != TrayIconKind.None && (Metric1 == m || (HasMetric2 && Metric2 == m));

        /// <summary>Best icon style for a metric when the user picks one from the menu —
        /// gives them something good without making them pick a style first.</summary>
        public static TrayIconKind BestKindFor(TrayMetric m) => m switch
        {
            TrayMetric.NetDown or TrayMetric.NetUp or TrayMetric.NetTotal
                or TrayMetric.DiskRead or TrayMetric.DiskWrite => TrayIconKind.Graph,
            TrayMetric.CpuTemp or TrayMetric.GpuTemp or TrayMetric.DiskTemp
                or TrayMetric.MoboTemp or TrayMetric.GpuHotspot => TrayIconKind.Tile, // °C is the whole value
            _ => TrayIconKind.Bar,                 // percent / W / MHz / GB — a fill level
        };

        /// <summary>Factory-fresh six-slot layout. The
        /// battery slot is on by default — most other slots are off and customise-friendly.</summary>
        public static TrayIconSlot[] Defaults() => new[]
        {
            new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Tile,    Metric1 = TrayMetric.CpuTemp },
            new TrayIconSlot { Enabled = true,  Kind = TrayIconKind.Battery, Metric1 = TrayMetric.BatteryPercent },
            new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Tile,    Metric1 = TrayMetric.DiskTemp },
            new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Bar,     Metric1 = TrayMetric.CpuLoad },
            new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Bar,     Metric1 = TrayMetric.RamUsage },
            new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Tile,    Metric1 = TrayMetric.GpuTemp },
        };

        /// <summary>A built-in layout, based on the defaults. "Custom" returns the defaults unchanged.</summary>
        public static TrayIconSlot[] Preset(TrayPreset p)
        {
            // Each call starts from a fresh Defaults array, so callers get new slot objects. Slots
            // not overwritten below keep their default settings; only Gauges replaces slot 0, and
            // no preset touches the battery slot 1.
            var d = Defaults();
            switch (p)
            {
                case TrayPreset.Network:
                    // Network enables download and upload graphs in slots 2 and 3, while slots 4
                    // and 5 stay at their disabled defaults.
                    d[2] = new TrayIconSlot { Enabled = true, Kind = TrayIconKind.Graph, Metric1 = TrayMetric.NetDown, Metric2 = TrayMetric.None };
                    d[3] = new TrayIconSlot { Enabled = true, Kind = TrayIconKind.Graph, Metric1 = TrayMetric.NetUp,   Metric2 = TrayMetric.None };
                    break;
                case TrayPreset.Performance:
                    d[2] = new TrayIconSlot { Enabled = true, Kind = TrayIconKind.Bar,  Metric1 = TrayMetric.CpuLoad, Metric2 = TrayMetric.None };
                    d[3] = new TrayIconSlot { Enabled = true, Kind = TrayIconKind.Bar,  Metric1 = TrayMetric.RamUsage, Metric2 = TrayMetric.None };
                    d[4] = new TrayIconSlot { Enabled = true, Kind = TrayIconKind.Tile, Metric1 = TrayMetric.GpuTemp,  Metric2 = TrayMetric.None };
                    d[5] = new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Bar, Metric1 = TrayMetric.GpuLoad,  Metric2 = TrayMetric.None };
                    break;
                case TrayPreset.Compact:
                    // Alternate slots carry two distinct metrics, which keeps them valid under
                    // Normalize; with Metric2 None or equal to Metric1 they would fall back to
                    // Tile.
                    d[2] = new TrayIconSlot { Enabled = true,  Kind = TrayIconKind.Alternate, Metric1 = TrayMetric.NetDown,  Metric2 = TrayMetric.NetUp };
                    d[3] = new TrayIconSlot { Enabled = true,  Kind = TrayIconKind.Alternate, Metric1 = TrayMetric.CpuLoad,  Metric2 = TrayMetric.RamUsage };
                    d[4] = new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Graph, Metric1 = TrayMetric.NetDown, Metric2 = TrayMetric.None };
                    d[5] = new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Bar,   Metric1 = TrayMetric.CpuLoad, Metric2 = TrayMetric.None };
                    break;
                case TrayPreset.Gauges:
                    d[0] = new TrayIconSlot { Enabled = true,  Kind = TrayIconKind.Gauge, Metric1 = TrayMetric.CpuTemp,   Metric2 = TrayMetric.None };
                    d[2] = new TrayIconSlot { Enabled = true,  Kind = TrayIconKind.Gauge, Metric1 = TrayMetric.CpuLoad,   Metric2 = TrayMetric.None };
                    d[3] = new TrayIconSlot { Enabled = true,  Kind = TrayIconKind.Gauge, Metric1 = TrayMetric.RamUsage,  Metric2 = TrayMetric.None };
                    d[4] = new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Gauge, Metric1 = TrayMetric.GpuLoad,   Metric2 = TrayMetric.None };
                    d[5] = new TrayIconSlot { Enabled = false, Kind = TrayIconKind.Graph, Metric1 = TrayMetric.NetDown,   Metric2 = TrayMetric.None };
                    break;
                case TrayPreset.Full:
                    // Full switches on slots 2 to 5 with their default styles; slot 0 stays off
                    // and slot 1 is already on.
                    for (int i = 2; i < d.Length; i++) d[i].Enabled = true;
                    break;
            }
            return d;
        }

        /// <summary>
        /// Shorthand constructor that leaves Background at None and CustomImage empty.
        /// </summary>
        internal static TrayIconSlot Make(bool on, TrayIconKind k, TrayMetric a, TrayMetric b = TrayMetric.None) =>
            new TrayIconSlot { Enabled = on, Kind = k, Metric1 = a, Metric2 = b };

        public TrayIconSlot Clone() => new TrayIconSlot
        { Enabled = Enabled, Kind = Kind, Metric1 = Metric1, Metric2 = Metric2, Background = Background, CustomImage = CustomImage };

        /// <summary>
        /// Null and empty image names compare equal, and the ordinal comparison makes "A.png"
        /// differ from "a.png".
        /// </summary>
        public bool SameAs(TrayIconSlot o) => o != null
            && o.Enabled == Enabled && o.Kind == Kind && o.Metric1 == Metric1 && o.Metric2 == Metric2
            && o.Background == Background && string.Equals(o.CustomImage ?? "", CustomImage ?? "", StringComparison.Ordinal);

        /// <summary>Fix up illegal combinations — e.g. a Text2 slot whose second metric is None.</summary>
        public void Normalize()
        {
            // Kind is repaired first, so the checks on Text2 and Alternate below only see a
            // defined style.
            if (!Enum.IsDefined(typeof(TrayIconKind), Kind)) Kind = TrayIconKind.Tile;
            // A None primary metric becomes CpuLoad before the Alternate check, so that check
            // compares against the corrected value.
            if (!Enum.IsDefined(typeof(TrayMetric), Metric1) || Metric1 == TrayMetric.None) Metric1 = TrayMetric.CpuLoad;
            if (!Enum.IsDefined(typeof(TrayMetric), Metric2)) Metric2 = TrayMetric.None;
            if (!Enum.IsDefined(typeof(TrayBackground), Background)) Background = TrayBackground.None;
            if (Kind == TrayIconKind.Text2 && Metric2 == TrayMetric.None) Kind = TrayIconKind.Text1;
            // Example: an Alternate slot with Metric1 None and Metric2 CpuLoad first gets Metric1
            // CpuLoad, which then equals Metric2, so Kind becomes Tile.
            if (Kind == TrayIconKind.Alternate && (Metric2 == TrayMetric.None || Metric2 == Metric1)) Kind = TrayIconKind.Tile;
            CustomImage = SafeFileName(CustomImage);
        }

        /// <summary>Accepts plain "name.png" only — no paths (traversal), no other
        /// extensions. Anything else becomes "".</summary>
        public static string SafeFileName(string? name)
        {
            // After trimming, only names of 1 to 80 characters go on.
            name = (name ?? "").Trim();
            if (name.Length == 0 || name.Length > 80) return "";
            // char.IsLetterOrDigit also accepts non-ASCII letters, hence the c >= 128 test. Only
            // ASCII letters, digits, underscore, hyphen and dot pass, so slashes, backslashes,
            // colons and spaces all yield "".
            foreach (char c in name)
                if ((!char.IsLetterOrDigit(c) || c >= 128) && c != '_' && c != '-' && c != '.') return "";
            // Rejects hidden-style names and any double dot, e.g. ".png" or "a..b.png".
            if (name.StartsWith(".", StringComparison.Ordinal) || name.Contains("..")) return "";
            // The suffix check ignores case, so "Icon.PNG" passes and is returned with its
            // original casing.
            if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return "";
            return name;
        }

        /// <summary>"enabled|kind|metric1|metric2|background|image" — when parsing, the
        /// background and image fields are optional.</summary>
        public string Serialize() =>
            (Enabled ? "1" : "0") + "|" + Kind.ToString() + "|" + Metric1.ToString() + "|" + Metric2.ToString()
            + "|" + Background.ToString() + "|" + CustomImage;

        public static TrayIconSlot? Parse(string? v)
        {
            // A null or empty input splits into one part and returns null, as does any string with
            // fewer than four fields.
            var parts = (v ?? "").Split('|');
            if (parts.Length < 4) return null;
            // Enabled is true only for exactly "1" after trimming. Each enum field is parsed with
            // a fallback, and fields past the sixth are ignored.
            var s = new TrayIconSlot
            {
                Enabled = parts[0].Trim() == "1",
                Kind = AppSettings.ParseEnum(parts[1].Trim(), TrayIconKind.Tile),
                Metric1 = AppSettings.ParseEnum(parts[2].Trim(), TrayMetric.CpuLoad),
                Metric2 = AppSettings.ParseEnum(parts[3].Trim(), TrayMetric.None),
                Background = parts.Length > 4 ? AppSettings.ParseEnum(parts[4].Trim(), TrayBackground.None) : TrayBackground.None,
                CustomImage = parts.Length > 5 ? parts[5].Trim() : "",
            };
            // Normalizing here keeps a hand-edited settings string from producing an inconsistent
            // slot or an image name with a path or another extension.
            s.Normalize();
            return s;
        }
    }
}
