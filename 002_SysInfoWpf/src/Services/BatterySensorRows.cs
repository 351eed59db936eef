using System;
using System.Collections.Generic;
using System.Globalization;

namespace SysInfoWpf.Services;

// Pure battery → sensor-row mapping, with no WPF/WMI dependencies.
public static class BatterySensorRows
{
    public readonly struct Row
    {
        public readonly string Key; public readonly string Name; public readonly SensorKind Kind; public readonly double Value;
        public Row(string key, SensorKind kind, string name, double value) { Key = key; Kind = kind; Name = name; Value = value; }
        public override string ToString() => Name + ": " + Value.ToString(CultureInfo.InvariantCulture);
    }

    // No battery / no IOCTL → nothing. Voltage (V), and when a real rate is known Power (W) and
    // Current (A). BIOS that reports only percent (no mWh rate) yields just Voltage.
    public static List<Row> Build(BatterySnapshot s)
    {
        var rows = new List<Row>();
        if (s == null || !s.HasBattery || !s.IoctlOk) return rows;
        // A VoltageMV of zero or below, including the -1 default, means no reading; NaN carries
        // that on.
        double volt = s.VoltageMV > 0 ? s.VoltageMV / 1000.0 : double.NaN;
        if (!double.IsNaN(volt)) rows.Add(new Row("Voltage|battery", SensorKind.Voltage, "Voltage", volt));
        if (!s.RateKnown) return rows;
        // Abs makes the row a magnitude; the key tag carries the direction.
        double watts = Math.Abs(s.RateMW) / 1000.0;
        string tag = s.Charging ? "charge" : s.Discharging ? "discharge" : "idle";
        string lbl = s.Charging ? "Charge" : s.Discharging ? "Discharge" : "Charge/Discharge";
        rows.Add(new Row("Power|battery|" + tag, SensorKind.Power, lbl + " Rate", watts));
        // Current is derived as P/V, e.g. 15 W at 12.5 V gives 1.2 A; skipped without a usable
        // voltage.
        if (!double.IsNaN(volt) && volt > 0) rows.Add(new Row("Current|battery|" + tag, SensorKind.Current, lbl + " Current", watts / volt));
        return rows;
    }
}
