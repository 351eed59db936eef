using System;
using System.Globalization;

namespace SysInfoWpf.Services
{
    public sealed class GpuNvmlSnapshot
    {
        public bool HasNvidia;
        public bool Fresh;
        public double? HotspotC;
        public double? InstantW;
        public double? AverageW;
        public double? LimitW;
        public double? MaxLimitW;
        public ulong? Throttle;
        public string Name = "";
    }

    /// <summary>Formatting + value picking for the GPU detail popup. Pure — no UI, no P/Invoke.</summary>
    public static class GpuNvmlFormat
    {
        public const string Dash = "—";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Decode a value-type-tagged NVML field sample (milliwatts) into watts.
        /// nvmlReturn != 0, an unknown value type, or a NaN / infinite / negative value → null.
        /// </summary>
        public static double? FieldMilliwattsToWatts(int nvmlReturn, int valueType, ulong raw)
        {
            if (nvmlReturn != 0) return null;
            double v;
            switch (valueType)
            {
                case 0: v = BitConverter.Int64BitsToDouble(unchecked((long)raw)); break;
                case 1:
                case 2:
                    // Only the low 32 bits of raw are used.
                    v = unchecked((uint)raw); break;
                case 3: v = raw; break;
                case 4: v = unchecked((long)raw); break;
                // Reinterpreted as signed so that 0xFFFFFFFF becomes -1 and is rejected as
                // negative.
                case 5: v = unchecked((int)unchecked((uint)raw)); break;
                default: return null;
            }
            if (double.IsNaN(v) || double.IsInfinity(v) || v < 0) return null;
            return v / 1000.0;
        }

        /// <summary>
        /// Pick instantaneous Watts: the instant field first, then the power-usage reading,
        /// each only when it passes the TGP sanity check.
        /// </summary>
        public static double? PickInstant(double? fieldInstant, double? powerUsage, double tgpW, string gpuName)
        {
            // The instant field is checked first. A power-usage reading is used only when the
            // instant field is missing or implausible.
            if (fieldInstant is double a && SensorSanity.PlausibleGpuPower(a, tgpW, gpuName)) return a;
            if (powerUsage is double b && SensorSanity.PlausibleGpuPower(b, tgpW, gpuName)) return b;
            return null;
        }

        /// <summary>
        /// Pick the driver-smoothed average Watts.
        /// Null when missing, not positive, or rejected by the same TGP guard.
        /// </summary>
        public static double? PickAverage(double? fieldAverage, double tgpW, string gpuName)
        {
            // An average of exactly 0 gives null, even though Watts would format 0 as "0.0 W".
            if (fieldAverage is double a && a > 0 && SensorSanity.PlausibleGpuPower(a, tgpW, gpuName)) return a;
            return null;
        }

        private static bool Ok(double? v) => v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value);

        /// <summary>Instant (or any) Watts with 0.1 precision; <see cref="Dash"/> when null / NaN / infinite.</summary>
        public static string Watts(double? w) => Ok(w) && w!.Value >= 0 ? w.Value.ToString("0.0", Inv) + " W" : Dash;

        /// <summary>GPU hotspot °C; <see cref="Dash"/> when unavailable.</summary>
        public static string Celsius(double? c) => Ok(c) && c!.Value > 0 && c.Value < 150 ? c.Value.ToString("0.0", Inv) + " °C" : Dash;

        /// <summary>Current / max TGP as "X / Y W" with 0.1 precision; each side independently dashes when invalid.</summary>
        public static string Limit(double? cur, double? max)
        {
            bool a = Ok(cur) && cur!.Value > 0;
            bool b = Ok(max) && max!.Value > 0;
            if (!a && !b) return Dash;
            // "0.#" drops a trailing zero: 225 and 252.5 give "225 / 252.5 W", and a missing max
            // gives "225 / — W".
            return (a ? cur!.Value.ToString("0.#", Inv) : Dash) + " / " + (b ? max!.Value.ToString("0.#", Inv) : Dash) + " W";
        }

        /// <summary>
        /// Active throttle reasons via <see cref="GpuBurnInCore.DescribeThrottle"/>; <see cref="Dash"/> when unknown.
        /// </summary>
        public static string Throttle(ulong? bits, bool en)
        {
            if (bits == null) return Dash;
            return GpuBurnInCore.DescribeThrottle(bits, en);
        }

        /// <summary>
        /// One localized line: "Hotspot 65.8 °C (NVAPI) · Power 225.0 W (NVML) · Average 215.4 W (NVML) · Limit 225 / 253 W · Throttle: …".
        /// No GPU/NVML → "— (no NVIDIA GPU / NVML)" (VI: "— (không có GPU NVIDIA / NVML)").
        /// </summary>
        public static string Summary(GpuNvmlSnapshot s, bool en)
        {
            // A null snapshot is treated the same as having no NVIDIA GPU.
            if (s == null || !s.HasNvidia) return en ? "— (no NVIDIA GPU / NVML)" : "— (không có GPU NVIDIA / NVML)";
            string temp = Celsius(s.HotspotC);
            string inst = Watts(s.InstantW);
            string avg = Watts(s.AverageW);
            string lim = Limit(s.LimitW, s.MaxLimitW);
            string thr = Throttle(s.Throttle, en);
            string line = en
                ? $"Hotspot {temp} (NVAPI) · Power {inst} (NVML) · Average {avg} (NVML) · Limit {lim} · Throttle: {thr}"
                : $"Điểm nóng {temp} (NVAPI) · Công suất {inst} (NVML) · Trung bình {avg} (NVML) · Giới hạn {lim} · Hạ xung: {thr}";
            // Stale values are still shown, just preceded by the notice.
            if (!s.Fresh) line = (en ? "GPU asleep or NVML has no new reading · " : "GPU đang ngủ hoặc NVML chưa có số mới · ") + line;
            return line;
        }
    }
}
