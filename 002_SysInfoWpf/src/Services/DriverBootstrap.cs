using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SysInfoWpf.Services;

/// <summary>
/// State of the PawnIO kernel driver that the sensor library needs for CPU temperature, clocks
/// and SPD: is it installed, is its service running, start/restart it (administrator), and the
/// sensor reload that follows. The driver itself is installed by its own installer.
/// </summary>
public static class DriverBootstrap
{
    private const string Service = "PawnIO";
    private static volatile string _last = "";

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Text of the last check, shown on the sensors page.</summary>
    public static string LastResult => _last;

    /// <summary>Records whether the driver is installed and, when it is, makes sure its service runs.</summary>
    public static void EnsureInstalled()
    {
        if (!Native.IsPawnIoInstalled())
        {
            _last = L("Chưa cài driver PawnIO — nhiệt độ / xung CPU đọc qua Windows (ít cảm biến hơn).",
                      "PawnIO driver not installed — CPU temperature / clocks come from Windows (fewer sensors).");
            return;
        }
        _last = EnsureServiceRunning();
    }

    /// <summary>"STATE : 4  RUNNING" in sc.exe output → 4; -1 when absent.</summary>
    public static int ParseScState(string? scOutput)
    {
        var m = Regex.Match(scOutput ?? "", @"STATE\s*:\s*(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : -1;
    }

    public static bool IsServiceRunning()
    {
        try { return ParseScState(Sc("query " + Service)) == 4; }
        catch (Exception ex) { Diag.Silent("DriverBootstrap.Query", ex); return false; }
    }

    /// <summary>Starts the service when it is stopped (needs administrator); returns what was found or done.</summary>
    public static string EnsureServiceRunning()
    {
        try
        {
            if (IsServiceRunning()) return _last = L("Driver PawnIO: dịch vụ đang chạy.", "PawnIO driver: service running.");
            if (!Native.IsAdmin()) return _last = L("Driver PawnIO: dịch vụ chưa chạy (cần quyền Administrator để khởi động).", "PawnIO driver: service not running (administrator rights needed to start it).");
            string o = Sc("start " + Service);
            return _last = IsServiceRunning()
                ? L("Driver PawnIO: đã khởi động dịch vụ.", "PawnIO driver: service started.")
                : L("Driver PawnIO: không khởi động được dịch vụ. ", "PawnIO driver: could not start the service. ") + o.Trim();
        }
        catch (Exception ex) { Diag.Silent("DriverBootstrap.Start", ex); return _last = Diag.UserReason(ex); }
    }

    /// <summary>Why CPU sensors fall back to Windows: no admin, no driver, service stopped, or Memory Integrity.</summary>
    public static string DescribeNativeReason()
    {
        try
        {
            if (!Native.IsAdmin()) return L("Lý do: chưa chạy với quyền Administrator.", "Reason: not running as administrator.");
            if (!Native.IsPawnIoInstalled()) return L("Lý do: chưa cài driver PawnIO.", "Reason: the PawnIO driver is not installed.");
            if (!IsServiceRunning()) return L("Lý do: dịch vụ PawnIO chưa chạy.", "Reason: the PawnIO service is not running.");
            if (Native.IsMemoryIntegrityOn()) return L("Lý do: Memory Integrity (HVCI) đang bật, có thể chặn driver.", "Reason: Memory Integrity (HVCI) is on and may block the driver.");
            return L("Lý do: bộ đọc cảm biến chưa nạp được driver.", "Reason: the sensor reader could not load the driver.");
        }
        catch (Exception ex) { Diag.Silent("DriverBootstrap.Reason", ex); return ""; }
    }

    /// <summary>An auto fix can help: running as administrator, driver installed, and still no CPU temperature.</summary>
    public static bool NeedsAutoFix(SensorService? sensors)
        => sensors is not null && !sensors.HasCpuTemperatureSensor && Native.IsAdmin() && Native.IsPawnIoInstalled();

    /// <summary>Restarts the PawnIO service and reloads the sensor reader; Ok when a CPU temperature sensor exists afterwards.</summary>
    public static async Task<(bool Ok, string Msg)> AutoFixAndReloadSensorsAsync()
    {
        string actions = "";
        try
        {
            if (!Native.IsPawnIoInstalled()) return (false, L("Chưa cài driver PawnIO.", "The PawnIO driver is not installed."));
            await Task.Run(() => { if (IsServiceRunning()) Sc("stop " + Service); actions = EnsureServiceRunning(); }).ConfigureAwait(false);
            bool reloaded = await App.Sensors.ReloadSensorsAsync().ConfigureAwait(false);
            bool ok = reloaded && App.Sensors.HasCpuTemperatureSensor;
            string msg = actions + " " + (ok ? L("Đã đọc được nhiệt độ CPU.", "CPU temperature is now readable.")
                                             : L("Vẫn chưa đọc được nhiệt độ CPU.", "CPU temperature is still not readable."));
            return (ok, msg.Trim());
        }
        catch (Exception ex) { Diag.Silent("DriverBootstrap.AutoFix", ex); return (false, Diag.UserReason(ex)); }
    }

    private static string Sc(string args)
    {
        var psi = new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("sc.exe không chạy được.");
        return ProcUtil.Read(p, 15000, out string e) + e;
    }
}
