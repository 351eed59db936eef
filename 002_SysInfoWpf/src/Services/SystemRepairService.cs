using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// Reads and sets the Windows power and system switches the new-PC setup offers (hibernate, fast
/// startup, telemetry, classic context menu, Game DVR, UTC clock for dual boot). Reads run off the
/// UI thread; a set that does not take throws with the reason, so the caller records a failure.
/// </summary>
internal static class SystemRepairService
{
    private const string PowerKey = @"SYSTEM\CurrentControlSet\Control\Power";
    private const string SessionPowerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
    private const string TelemetryKey = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
    private const string ClassicMenuKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
    private const string GameConfigKey = @"System\GameConfigStore";
    private const string GameDvrPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\GameDVR";
    private const string TimeZoneKey = @"SYSTEM\CurrentControlSet\Control\TimeZoneInformation";
    private const string VbsKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";

    public static Task<PowerStorageTweaksInfo> GetPowerStorageTweaksInfoAsync() => Task.Run(() =>
    {
        var info = new PowerStorageTweaksInfo
        {
            IsHibernateEnabled = ReadInt(Registry.LocalMachine, PowerKey, "HibernateEnabled") is not 0,
            IsFastStartupEnabled = ReadInt(Registry.LocalMachine, SessionPowerKey, "HiberbootEnabled") is 1,
            IsTelemetryDisabled = ReadInt(Registry.LocalMachine, TelemetryKey, "AllowTelemetry") is 0,
        };
        // Fast startup only works while hibernation is on.
        info.IsFastStartupEffective = info.IsFastStartupEnabled && info.IsHibernateEnabled;
        try
        {
            var file = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "hiberfil.sys");
            if (File.Exists(file)) info.HiberfilSizeBytes = new FileInfo(file).Length;
        }
        catch (Exception ex) { Diag.Silent("SystemRepair.hiberfil", ex); }
        return info;
    });

    public static Task<SystemTweaksState> GetSystemTweaksStateAsync() => Task.Run(() =>
    {
        bool classic;
        using (var k = Registry.CurrentUser.OpenSubKey(ClassicMenuKey + @"\InprocServer32")) classic = k != null;
        return new SystemTweaksState
        {
            IsClassicContextMenuEnabled = classic,
            IsDualBootTimeFixEnabled = ReadInt(Registry.LocalMachine, TimeZoneKey, "RealTimeIsUniversal") is 1,
            IsVbsDisabled = ReadInt(Registry.LocalMachine, VbsKey, "EnableVirtualizationBasedSecurity") is 0,
            IsGameDvrDisabled = ReadInt(Registry.CurrentUser, GameConfigKey, "GameDVR_Enabled") is 0,
        };
    });

    public static Task SetHibernateStateAsync(bool on) => Task.Run(() =>
    {
        var (rc, output) = Powercfg(on ? "/hibernate on" : "/hibernate off");
        if (rc != 0) throw new InvalidOperationException(output.Length > 0 ? output : "powercfg exit " + rc);
    });

    public static Task SetFastStartupStateAsync(bool on)
        => Task.Run(() => WriteInt(Registry.LocalMachine, SessionPowerKey, "HiberbootEnabled", on ? 1 : 0));

    /// <summary>disabled = true writes the policy that keeps diagnostic data at its minimum.</summary>
    public static Task SetTelemetryStateAsync(bool disabled) => Task.Run(() =>
    {
        if (disabled) WriteInt(Registry.LocalMachine, TelemetryKey, "AllowTelemetry", 0);
        else DeleteValue(Registry.LocalMachine, TelemetryKey, "AllowTelemetry");
    });

    /// <summary>The classic menu comes back with an empty InprocServer32 override; removing it restores
    /// the Windows 11 menu. Explorer picks the change up after a restart of Explorer or a sign-in.</summary>
    public static Task SetClassicContextMenuStateAsync(bool on) => Task.Run(() =>
    {
        if (on)
        {
            using var k = Registry.CurrentUser.CreateSubKey(ClassicMenuKey + @"\InprocServer32", true);
            k.SetValue("", "", RegistryValueKind.String);
        }
        else Registry.CurrentUser.DeleteSubKeyTree(ClassicMenuKey, false);
    });

    /// <summary>disabled = true turns background recording off for this user and by policy.</summary>
    public static Task SetGameDvrStateAsync(bool disabled) => Task.Run(() =>
    {
        WriteInt(Registry.CurrentUser, GameConfigKey, "GameDVR_Enabled", disabled ? 0 : 1);
        if (disabled) WriteInt(Registry.LocalMachine, GameDvrPolicyKey, "AllowGameDVR", 0);
        else DeleteValue(Registry.LocalMachine, GameDvrPolicyKey, "AllowGameDVR");
    });

    /// <summary>disabled = true turns virtualization-based security off; it takes effect after a restart.</summary>
    public static Task SetVbsStateAsync(bool disabled) => Task.Run(() =>
    {
        if (disabled) WriteInt(Registry.LocalMachine, VbsKey, "EnableVirtualizationBasedSecurity", 0);
        else DeleteValue(Registry.LocalMachine, VbsKey, "EnableVirtualizationBasedSecurity");
    });

    /// <summary>on = the hardware clock is read as UTC, as Linux keeps it.</summary>
    public static Task SetDualBootTimeFixAsync(bool on) => Task.Run(() =>
    {
        if (on) WriteInt(Registry.LocalMachine, TimeZoneKey, "RealTimeIsUniversal", 1);
        else DeleteValue(Registry.LocalMachine, TimeZoneKey, "RealTimeIsUniversal");
    });

    private static int? ReadInt(RegistryKey root, string path, string name)
    {
        try
        {
            using var k = root.OpenSubKey(path);
            return k?.GetValue(name) is int v ? v : null;
        }
        catch (Exception ex) { Diag.Silent("SystemRepair.read " + name, ex); return null; }
    }

    private static void WriteInt(RegistryKey root, string path, string name, int value)
    {
        using var k = root.CreateSubKey(path, true);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static void DeleteValue(RegistryKey root, string path, string name)
    {
        using var k = root.OpenSubKey(path, true);
        k?.DeleteValue(name, false);
    }

    private static (int Rc, string Output) Powercfg(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("powercfg.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        }) ?? throw new InvalidOperationException("powercfg did not start");
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output.Trim());
    }
}
