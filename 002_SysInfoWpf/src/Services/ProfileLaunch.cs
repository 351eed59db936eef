using System;
using System.IO;
using System.Windows;
using SysInfoWpf.Views;

namespace SysInfoWpf.Services;

/// <summary>Mo cua so chay profile tu duong dan file do exe nay goi ("--profile &lt;file&gt;")</summary>
internal static class ProfileLaunch
{
    /// <summary>Cờ dòng lệnh chỉ định tệp profile</summary>
    public const string ProfileArg   = "--profile";
    /// <summary>Cờ chạy không tương tác</summary>
    public const string UnattendedArg = "--unattended";

    /// <summary>Đọc tệp profile + cờ --unattended từ dòng lệnh. Trả về true nếu có tệp.</summary>
    public static bool TryHandle(string[] args, out string? profilePath, out bool unattended)
    {
        profilePath = null; unattended = false;
        if (args == null) return false;
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i] ?? "";
            if (string.Equals(a, UnattendedArg, StringComparison.OrdinalIgnoreCase))
            { unattended = true; continue; }
            // A next argument starting with "--" is not taken as the path, so "--profile
            // --unattended" still sets the unattended flag.
            if (string.Equals(a, ProfileArg, StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length && !(args[i + 1] ?? "").StartsWith("--", StringComparison.Ordinal))
            { profilePath = args[++i]; continue; }
            // The inline form takes everything after "--profile=", so "--profile=run.json" gives
            // "run.json". When the option repeats, the last one wins.
            if (a.StartsWith("--profile=", StringComparison.OrdinalIgnoreCase))
            { profilePath = a.Substring(ProfileArg.Length + 1); continue; }
        }
        profilePath = profilePath?.Trim().Trim('"');
        if (string.IsNullOrEmpty(profilePath)) { profilePath = null; return false; }
        // If the path can't be made absolute, the trimmed form is kept and still returned with
        // true.
        try { profilePath = Path.GetFullPath(profilePath); } catch (Exception) { /* giu nguyen */ }
        return true;
    }

    /// <summary>Mo cua so chay profile; neu loi ghi log</summary>
    public static void Open(Window? owner, string profilePath, bool unattended)
    {
        // Errors opening the window are logged and never thrown to the caller.
        try { ProfileRunWindow.Show(owner, profilePath, unattended); }
        catch (Exception ex) { Diag.Log("Profile", "Error", "open-profile", ex); }
    }
}
