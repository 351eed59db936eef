using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// Thuần logic bước "Đúng giờ Việt Nam". Mọi giao tiếp ngoài nằm sau <see cref="IVnTimeEnv"/> (mock-able).
/// Tắt múi giờ tự động, đặt múi giờ UTC+7 (API → tzutil → registry), lấy giờ mạng và chỉnh đồng hồ khi lệch
/// quá <see cref="FixDriftSeconds"/> giây. Giờ mạng ngoài khoảng hợp lệ (<see cref="Plausible"/>) bị bỏ qua.
/// </summary>
public static class VnTimeLogic
{
    /// <summary>Mã múi giờ Windows của Việt Nam (UTC+7).</summary>
    public const string VnTimeZoneId = "SE Asia Standard Time";

    /// <summary>Lệch quá mức này mới ghi lại giờ hệ thống (≤2 = đã chuẩn).</summary>
    public const double FixDriftSeconds = 2.0;

    /// <summary>Giờ + m&#250;i giờ coi như "đúng" khi đánh giá đạt-chuẩn.</summary>
    public const double MetDriftSeconds = 60.0;

    /// <summary>Độ rộng mặc định của cụm đồng thuận (giây).</summary>
    public const double AgreeSeconds = 120.0;

    /// <summary>Giờ mạng hợp lệ: năm 2024–2100, chống kết quả rác.</summary>
    public static bool Plausible(System.DateTime utc)
        => utc.Year >= 2024 && utc.Year <= 2100;

    /// <summary>
    /// Đồng thuận độ lệch: sắp các giá trị rồi tìm cụm đông nhất có độ rộng ≤ <paramref name="tol"/> giây;
    /// cần ≥2 giá trị trong cụm, trả về trung vị của cụm, không thì null.
    /// </summary>
    public static double? Consensus(IEnumerable<double> offsets, double tol = AgreeSeconds)
    {
        // A lone offset, or none left after NaN and infinity are removed, returns null because
        // nothing can agree with it. Example: offsets {-3, 0.5, 1, 200} with tol 120 give the
        // cluster {-3, 0.5, 1} and return 0.5.
        var tolSeconds = tol;
        var xs = (offsets ?? System.Array.Empty<double>())
            .Where(x => !double.IsNaN(x) && !double.IsInfinity(x))
            .OrderBy(x => x)
            .ToList();

        int bestStart = 0;
        int bestCount = 0;
        var j = 0;
        // Two-pointer scan over the sorted list: j only moves forward, so the loop is linear. The
        // window i..j is the longest run whose span from xs[i] is within tol.
        for (var i = 0; i < xs.Count; i++)
        {
            // After the previous pass j can be exactly i-1, so it is moved up to restart the
            // window at i.
            if (j < i)
            {
                j = i;
            }

            while (j + 1 < xs.Count && xs[j + 1] - xs[i] <= tolSeconds)
            {
                j++;
            }

            // Strict comparison, so among equally large clusters the one with the smallest offsets
            // is kept.
            if (j - i + 1 > bestCount)
            {
                bestCount = j - i + 1;
                bestStart = i;
            }
        }

        if (bestCount < 2)
        {
            return null;
        }

        var cluster = xs.GetRange(bestStart, bestCount);
        // Even-sized clusters average the two middle values, e.g. {1, 3} gives 2.
        return cluster.Count % 2 == 1
            ? cluster[cluster.Count / 2]
            : (cluster[(cluster.Count / 2) - 1] + cluster[cluster.Count / 2]) / 2.0;
    }

    /// <summary>Đạt chuẩn = đúng m&#250;i giờ VN + tự đồng bộ tắt + đồng hồ trong ±<see cref="MetDriftSeconds"/>s.</summary>
    public static bool IsMet(string liveTz, bool autoTzOn, double? driftSeconds)
        => liveTz == VnTimeZoneId
        && !autoTzOn
        && (driftSeconds == null || Math.Abs(driftSeconds.Value) <= MetDriftSeconds);

    /// <summary>Chạy một vòng: tắt dịch vụ múi giờ tự động → đặt múi giờ (API → tzutil → registry) → lấy giờ mạng → đặt giờ hệ thống.</summary>
    public static VnTimeOutcome Run(IVnTimeEnv env)
    {
        if (env == null)
        {
            throw new System.ArgumentNullException(nameof(env));
        }
        // Returns before anything is changed, so a non-admin run leaves the machine untouched.
        if (!env.IsAdmin)
        {
            return new VnTimeOutcome(NewPcState.NeedsAction,
                "Cần quyền quản trị: mở EVVOVO bằng quyền quản trị",
                "Needs administrator rights: run EVVOVO as administrator", false, "", null, null, "");
        }

        // Runs before the zone is set, so automatic time zone cannot switch the zone back
        // afterwards.
        env.DisableAutoTimeZone();

        var method = ""; // "already" | "api" | "tzutil" | "registry"
        var needReboot = false;
        // Each fallback counts as success only when re-reading the zone shows the VN id. A setter
        // that throws becomes false through Try, and the next method runs.
        var tzOk = env.LiveTimeZoneId() == VnTimeZoneId;
        if (tzOk)
        {
            method = "already";
        }
        else if (Try(() => env.SetTimeZoneApi(VnTimeZoneId)) && env.LiveTimeZoneId() == VnTimeZoneId)
        {
            tzOk = true;
            method = "api";
        }
        else if (Try(() => env.SetTimeZoneTzutil(VnTimeZoneId)) && env.LiveTimeZoneId() == VnTimeZoneId)
        {
            tzOk = true;
            method = "tzutil";
        }
        else if (Try(() => env.SetTimeZoneRegistry(VnTimeZoneId)) && env.RegistryTimeZoneId() == VnTimeZoneId)
        {
            tzOk = true;
            method = "registry";
            needReboot = env.LiveTimeZoneId() != VnTimeZoneId;
        }

        // Measured before EnsureTimeService so the drift shown to the user is the one found on
        // arrival, even if the service fixes the clock itself. Failures of EnsureTimeService are
        // ignored.
        var netBefore = SafeNet(env);
        var before = netBefore == null ? null : (double?)(env.UtcNow - netBefore.Value.Utc).TotalSeconds;
        try { env.EnsureTimeService(); } catch { }

        // Đo lại sau khi dịch vụ thời gian đã chạy; mất mạng thì dùng lần đo trước.
        var net = SafeNet(env) ?? netBefore;
        double? drift = null;
        double? after = null;
        var source = net?.Source ?? "";
        var clockOk = false;
        var clockFailed = false;
        if (net != null)
        {
            // Positive drift means the local clock is ahead of network time.
            drift = (env.UtcNow - net.Value.Utc).TotalSeconds;
            if (Math.Abs(drift.Value) <= FixDriftSeconds)
            {
                clockOk = true;
                after = drift;
                // The clock is now within tolerance, but it was off before the time service ran.
                // Report that earlier drift: before 45 s, now 0.3 s gives drift 45 and after 0.3.
                if (before != null && Math.Abs(before.Value) > FixDriftSeconds)
                {
                    drift = before;
                }
            }
            else
            {
                // The target was fetched before the write, so time spent between fetch and write
                // remains as residual drift. This is why the check below allows 6 s, wider than
                // FixDriftSeconds.
                var target = net.Value.Utc;
                if (Try(() => env.SetSystemUtc(target)))
                {
                    var netAfter = SafeNet(env);
                    after = netAfter == null ? null : (double?)(env.UtcNow - netAfter.Value.Utc).TotalSeconds;
                    // If network time cannot be read after the write, the correction counts as
                    // failed.
                    clockOk = after != null && Math.Abs(after.Value) <= 6.0;
                    clockFailed = !clockOk;
                }
                else
                {
                    clockFailed = true;
                }
            }
        }

        var vn = TzText(method, true);
        var en = TzText(method, false);
        // A time zone failure outranks every clock result. The clock state is only appended as a
        // tail.
        if (!tzOk)
        {
            return new VnTimeOutcome(NewPcState.Failed,
                "Không đổi được múi giờ: Windows từ chối cả 3 cách (API, tzutil, registry) — có thể bị chính sách quản lý chặn" + ClockTail(clockOk, net, drift, true),
                "Could not change the time zone: Windows refused all 3 methods (API, tzutil, registry) — possibly blocked by a management policy" + ClockTail(clockOk, net, drift, false),
                false, method, drift, after, source);
        }

        if (net == null)
        {
            return new VnTimeOutcome(NewPcState.Failed,
                vn + " · không lấy được giờ chuẩn từ mạng (NTP, HTTP, HTTPS đều lỗi) — kiểm tra mạng rồi bấm Thử lại",
                en + " · could not get the correct time from the network (NTP, HTTP, HTTPS all failed) — check the network, then Retry",
                true, method, null, null, "");
        }

        if (clockFailed)
        {
            return new VnTimeOutcome(NewPcState.Failed,
                vn + " · đồng hồ lệch " + Fmt(drift) + " giây, không đặt lại được giờ máy",
                en + " · the clock is " + Fmt(drift) + " s off and could not be corrected",
                true, method, drift, after, source);
        }

        // net is non-null here, so drift was assigned.
        var clockVi = Math.Abs(drift!.Value) <= FixDriftSeconds
            ? $"giờ đã chuẩn (lệch {Fmt(drift)} giây so với {source})"
            : "đã chỉnh đồng hồ lệch " + Fmt(drift) + " giây theo " + source;
        var clockEn = Math.Abs(drift.Value) <= FixDriftSeconds
            ? $"clock already correct ({Fmt(drift)} s off vs {source})"
            : "corrected a " + Fmt(drift) + " s clock error from " + source;
        if (needReboot)
        {
            return new VnTimeOutcome(NewPcState.NeedsReboot,
                vn + " · " + clockVi + " — khởi động lại để múi giờ có hiệu lực",
                en + " · " + clockEn + " — restart for the time zone to take effect",
                true, method, drift, after, source);
        }

        return new VnTimeOutcome(NewPcState.Success, vn + " · " + clockVi, en + " · " + clockEn, true, method, drift, after, source);
    }

    /// <summary>
    /// "api" and "tzutil" share the default wording.
    /// </summary>
    private static string TzText(string method, bool vi) => method switch
        {
        "already" => vi ? "Múi giờ đã là UTC+07:00" : "Time zone already UTC+07:00",
        "registry" => vi
            ? "Đã ghi múi giờ UTC+07:00 vào registry (Windows chặn đổi trực tiếp)"
            : "Wrote the UTC+07:00 time zone to the registry (Windows blocked a direct change)",
        _ => vi ? "Đã đặt múi giờ UTC+07:00 (Hà Nội)" : "Set the time zone to UTC+07:00 (Hanoi)",
        };

    private static string ClockTail(bool clockOk, (System.DateTime Utc, string Source)? net, double? before, bool vi)
        => net == null
            ? ""
            : (clockOk == false ? vi ? " · đồng hồ lệch " + Fmt(before) + " giây" : " · clock " + Fmt(before) + " s off" : vi ? " · giờ UTC đã chuẩn" : " · UTC clock is correct");

    /// <summary>
    /// The sign is dropped. Values of 100 or more show no decimals, e.g. 150.6 gives "151". Smaller
    /// values show at most one decimal, e.g. -3.04 gives "3".
    /// </summary>
    private static string Fmt(double? s) => s == null ? "?" : Math.Abs(s.Value).ToString(Math.Abs(s.Value) >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture);

    private static (System.DateTime Utc, string Source)? SafeNet(IVnTimeEnv env)
    {
        try
        {
            var r = env.NetworkUtc();
            // A reply outside Plausible is treated the same as no reply.
            return r != null && Plausible(r.Value.Item1) ? r : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool Try(System.Func<bool> f)
    {
        try { return f(); } catch { return false; }
    }
}
