/*
 * Reads and changes registry settings tied to sleep and to showing Sleep in the power menu. Inputs
 * come from power capability flags read through CallNtPowerInformation, cached powercfg /a output,
 * and HKLM values. SleepS3Logic makes every decision, while this class only gathers inputs and
 * applies the writes that SleepS3Logic.Op returns. Set(true) stores a UTC tick marker.
 * VerifyAfterReboot reads it back after a restart and either deletes it or calls Set(false) and
 * raises AutoUndone.
 */
using System.IO;
using Microsoft.Win32;
using SysInfoWpf.Services.Power;

namespace SysInfoWpf.Services;

public static class SleepS3Service
{
    /// <summary>
    /// The marker key and value hold the tick count written by Set(true); VerifyAfterReboot reads
    /// them.
    /// </summary>
    private const string MarkKey = @"SOFTWARE\EVVOVO";
    private const string MarkValue = "S3OverrideSetUtc";
    /// <summary>
    /// Starts far in the past so the first call always runs powercfg. Half of MinValue keeps now -
    /// _pcfgAAt from overflowing, since TickCount64 is never negative.
    /// </summary>
    private static long _pcfgAAt = long.MinValue / 2;
    private static string? _pcfgA;

    [System.Runtime.InteropServices.DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int level, nint input, int inputLen, byte[] output, int outputLen);

    /// <summary>(AoAc, SystemS3) từ SYSTEM_POWER_CAPABILITIES. null = không đọc được.</summary>
    private static (bool hw, bool fw)? Caps()
    {
        // A nonzero status yields null. Otherwise byte 20 becomes hw and byte 5 becomes fw, each
        // true when nonzero.
        var b = new byte[76];
        try
        { return CallNtPowerInformation(4, nint.Zero, 0, b, b.Length) != 0 ? null : (b[20] != 0, b[5] != 0); }
        catch (Exception ex) { Diag.Silent("S3.caps", ex); return null; }
    }

    /// <summary>Kết quả powercfg /a; chạy lại nhiều nhất một lần mỗi 5 giây.</summary>
    private static string? PowercfgA()
    {
        var now = Environment.TickCount64;
        // The cached value, including null, is reused for 5000 ms. now is taken before the run, so
        // a run starting at 10000 serves calls until 14999 and reruns at 15000.
        if (now - Interlocked.Read(ref _pcfgAAt) < 5000) return _pcfgA;
        _pcfgA = PowercfgARun();
        Interlocked.Exchange(ref _pcfgAAt, now);
        return _pcfgA;
    }

    private static string? PowercfgARun()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "powercfg.exe"), "/a")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using var p = System.Diagnostics.Process.Start(psi);
            // Yields null when no process was started; otherwise output is read through
            // ProcUtil.Read with 6000.
            return p == null ? null : ProcUtil.Read(p, 6000, out _);
        }
        catch (Exception ex) { Diag.Silent("S3.powercfg", ex); return null; }
    }

    /// <summary>
    /// The 64-bit view makes a 32-bit process see the same keys as a 64-bit one.
    /// </summary>
    private static RegistryKey Hklm => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public static bool OverrideOn()
    {
        try
        {
            using var k = Hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power");
            // True only when PlatformAoAcOverride exists as a DWORD equal to 0; a missing value or
            // another type gives false.
            return k?.GetValue("PlatformAoAcOverride") is int v && v == 0;
        }
        catch (Exception ex) { Diag.Silent("S3.read", ex); return false; }
    }

    public static S3Support Support()
    {
        // Unreadable caps give Unknown. powercfg runs only when hw is true; otherwise null goes to
        // Classify.
        if (Caps() is not (var hw, var fw)) return S3Support.Unknown;
        return SleepS3Logic.Classify(hw, fw, hw ? SleepS3Logic.FirmwareS3(PowercfgA()) : null);
    }

    public static void Set(bool on)
    {
        // An int from Op is written as a DWORD; null deletes the value instead.
        var (path, name, v) = SleepS3Logic.Op(on);
        using (var k = Hklm.CreateSubKey(path, writable: true))
        {
            if (v is int x) k.SetValue(name, x, RegistryValueKind.DWord);
            else k.DeleteValue(name, throwOnMissingValue: false);
        }
        // The marker is written only when switching on and removed when switching off.
        using (var k = Hklm.CreateSubKey(MarkKey, writable: true))
        {
            if (on) k.SetValue(MarkValue, DateTime.UtcNow.Ticks.ToString(), RegistryValueKind.String);
            else k.DeleteValue(MarkValue, throwOnMissingValue: false);
        }
    }

    /// <summary>Đọc DWORD; lỗi hoặc giá trị không phải DWORD → null.</summary>
    private static int? ReadInt(string key, string name)
    {
        try
        {
            using var k = Hklm.OpenSubKey(key);
            // Values of other types, such as strings, count as missing.
            if (k?.GetValue(name) is not int v) return null;
            return v;
        }
        catch (Exception ex) { Diag.Silent("S3.menu.read", ex); return null; }
    }

    public static bool MenuShown() => SleepS3Logic.MenuShown(
        ReadInt(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", "ShowSleepOption"),
        ReadInt(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FlyoutMenuSettings", "ShowSleepOption"));

    /// <summary>
    /// Only a DWORD of exactly 0 counts; a missing value gives null, which is not 0, so false.
    /// </summary>
    private static bool CsDisabled() => ReadInt(@"SYSTEM\CurrentControlSet\Control\Power", "CsEnabled") == 0;

    public static bool Ready() => SleepS3Logic.Ready(Support(), MenuShown());

    public static bool Fixable() => SleepS3Logic.Fixable(Support(), OverrideOn(), CsDisabled());

    public static bool RestartPending() => SleepS3Logic.RestartPending(Support());

    /// <summary>
    /// The policy value is removed only when it is 0, and the flyout value is forced to 1. Fixable
    /// is evaluated after those writes; Set(false) also deletes the marker.
    /// </summary>
    public static void Enable()
    {
        using (var k = Hklm.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", writable: true))
            if (k?.GetValue("ShowSleepOption") is int v && v == 0) k.DeleteValue("ShowSleepOption", throwOnMissingValue: false);
        using (var k = Hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FlyoutMenuSettings", writable: true))
            k!.SetValue("ShowSleepOption", 1, RegistryValueKind.DWord);
        if (!Fixable()) return;
        Set(false);
        using var p = Hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power", writable: true);
        if (p?.GetValue("CsEnabled") is int c && c == 0) p.DeleteValue("CsEnabled", throwOnMissingValue: false);
    }

    public static bool AutoUndone { get; private set; }

    /// <summary>Sau khi khởi động lại: xét lần đổi trước (theo dấu trong registry) rồi xoá dấu hoặc hoàn tác.</summary>
    public static void VerifyAfterReboot()
    {
        try
        {
            DateTime? markerUtc = null;
            using (var k = Hklm.OpenSubKey(MarkKey))
                if (k?.GetValue(MarkValue) is string s && long.TryParse(s, out var t))
                    markerUtc = new DateTime(t, DateTimeKind.Utc);
            if (markerUtc == null) return;
            if (Caps() is not (var hw, var fw)) return;

            // Boot time is approximated as now minus uptime.
            var bootUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
            var verdict = SleepS3Logic.AfterReboot(OverrideOn(), markerUtc, bootUtc, fw && !hw);
            // Ok deletes the marker. Undo resets the setting through Set(false), which also clears
            // the marker. Any other verdict leaves the marker for the next start.
            if (verdict == S3Verdict.Ok) { using var k = Hklm.CreateSubKey(MarkKey, writable: true); k.DeleteValue(MarkValue, throwOnMissingValue: false); }
            else if (verdict == S3Verdict.Undo) { Set(false); AutoUndone = true; }
        }
        catch (Exception ex) { Diag.Silent("S3.verify", ex); }
    }
}
