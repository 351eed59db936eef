using System;

namespace SysInfoWpf.Services
{
    public sealed partial class Collector
    {
        // CIE xy pair as shown in the colour rows, e.g. "(0.640, 0.330)".
        private static string CieXy((double X, double Y) p) => "(" + p.X.ToString("0.000", Inv) + ", " + p.Y.ToString("0.000", Inv) + ")";

        // Texts of the battery wear rows: live snapshot values first, the capacities collected
        // by the battery section (WMI / powercfg report) as fallback.
        private sealed partial class BatteryScope
        {
            /// <summary>Design capacity in mWh the wear figure is based on; 0 when unknown.</summary>
            internal double CapacityBasis(BatterySnapshot s) => Math.Max(0, Designed(s));

            /// <summary>Wear in % (1 decimal, never negative); null when a capacity is unknown.</summary>
            internal double? WearPercent(BatterySnapshot s)
            {
                double d = Designed(s), f = FullCharged(s);
                return d > 0 && f > 0 ? Math.Max(0, Math.Round((1 - f / d) * 100, 1)) : null;
            }

            internal string WearText(BatterySnapshot s) => WearPercent(s) is double w ? Fmt(w) + " %" : wear;
            internal string RemainText(BatterySnapshot s) => WearPercent(s) is double w ? Fmt(100 - w) + " % so với lúc mới" : remain;
            internal string DesignText(BatterySnapshot s) => Designed(s) is var d && d > 0 ? N0(d) + " mWh" : "";
            internal string FullText(BatterySnapshot s) => FullCharged(s) is var f && f > 0 ? N0(f) + " mWh" : "";

            internal string LostText(BatterySnapshot s)
            {
                double d = Designed(s), f = FullCharged(s);
                return d > 0 && f > 0 ? N0(Math.Max(0, d - f)) + " mWh" : "";
            }

            internal string CycleText(BatterySnapshot s) => Cycles(s) is var c && c > 0 ? N0(c) + " lần" : "Không đọc được (pin/BIOS không báo số chu kỳ)";

            /// <summary>Summary verdict: under 20 % wear good, under 40 % fair, else worn.</summary>
            internal string HealthText(BatterySnapshot s)
            {
                if (WearPercent(s) is not double w) return "Không đọc được độ chai (BIOS/pin không khai báo dung lượng)";
                string left = Fmt(100 - w) + " % so với lúc mới";
                return w < 20 ? "Tốt - còn " + left : w < 40 ? "Khá - đã chai " + Fmt(w) + " %, còn " + left : "Chai nhiều - còn " + left + ", nên thay pin";
            }
        }
    }
}
