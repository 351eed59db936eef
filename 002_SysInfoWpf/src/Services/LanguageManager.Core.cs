using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// Current language, culture and the key table: one language per session, read from
/// language.txt under the settings folder; a switch is saved for the next start.
/// </summary>
public static partial class LanguageManager
{
    /// <summary>Mã ngôn ngữ tiếng Anh.</summary>
    public const string En = "en";
    private const string Vi = "vi";

    private static readonly Lazy<Dictionary<string, string[]>> _table = new(Build, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly object _langLock = new();
    private static string? _lang;

    /// <summary>Set by <see cref="Both"/> while it evaluates a text in one language.</summary>
    [ThreadStatic] private static bool? _forceEnglish;

    /// <summary>Raised when the language in use changes.</summary>
    public static event Action? LanguageChanged;

    /// <summary>Raised after a language was saved for the next start (argument: "vi" or "en").</summary>
    public static event Action<string>? SavedForNextStart;

    /// <summary>%APPDATA%\SysInfo, where language.txt lives.</summary>
    private static string SettingsDir
    {
        get
        {
            var appData = Environment.GetEnvironmentVariable("APPDATA");
            if (string.IsNullOrWhiteSpace(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "SysInfo");
        }
    }

    private static string LanguageFile => Path.Combine(SettingsDir, "language.txt");

    /// <summary>"vi" hoặc "en" — ngôn ngữ của phiên này.</summary>
    public static string CurrentLanguage
    {
        get
        {
            if (_forceEnglish is bool f) return f ? En : Vi;
            var l = _lang;
            if (l != null) return l;
            lock (_langLock)
            {
                _lang ??= ReadSaved();
                return _lang;
            }
        }
    }

    /// <summary>true khi giao diện đang dùng tiếng Anh.</summary>
    public static bool IsEnglish => CurrentLanguage == En;

    /// <summary>Culture for numbers and dates shown in the UI (vi-VN or en-US).</summary>
    public static CultureInfo Culture => IsEnglish ? EnCulture : ViCulture;

    private static readonly CultureInfo ViCulture = MakeCulture("vi-VN");
    private static readonly CultureInfo EnCulture = MakeCulture("en-US");

    private static CultureInfo MakeCulture(string name)
    {
        try { return CultureInfo.ReadOnly(new CultureInfo(name)); }
        catch (Exception) { return CultureInfo.InvariantCulture; }
    }

    private static string ReadSaved()
    {
        try
        {
            if (File.Exists(LanguageFile))
            {
                var s = File.ReadAllText(LanguageFile).Trim().ToLowerInvariant();
                if (s == En) return En;
                if (s == Vi) return Vi;
            }
        }
        catch (Exception ex) { Diag.Silent("Language.Read", ex); }
        return Vi;
    }

    /// <summary>Áp ngôn ngữ đã lưu cho phiên này: đặt UI culture của tiến trình.</summary>
    public static void ApplyCulture()
    {
        string before;
        lock (_langLock)
        {
            before = _lang ?? "";
            _lang = ReadSaved();
        }
        try
        {
            var c = Culture;
            CultureInfo.DefaultThreadCurrentUICulture = c;
            Thread.CurrentThread.CurrentUICulture = c;
        }
        catch (Exception ex) { Diag.Silent("Language.ApplyCulture", ex); }
        if (before.Length > 0 && before != _lang)
        {
            try { LanguageChanged?.Invoke(); }
            catch (Exception ex) { Diag.Silent("Language.Changed", ex); }
        }
    }

    /// <summary>Ghi nhớ ngôn ngữ cho lần khởi động sau. false nếu không ghi được.</summary>
    public static bool SaveForNextStart(string lang)
    {
        var v = string.Equals(lang, En, StringComparison.OrdinalIgnoreCase) ? En : Vi;
        try
        {
            Directory.CreateDirectory(SettingsDir);
            var tmp = LanguageFile + ".tmp";
            File.WriteAllText(tmp, v);
            File.Move(tmp, LanguageFile, true);
        }
        catch (Exception ex)
        {
            Diag.Log("Language", "Warn", "Không lưu được ngôn ngữ: " + Diag.Reason(ex), ex);
            return false;
        }
        try { SavedForNextStart?.Invoke(v); }
        catch (Exception ex) { Diag.Silent("Language.SavedForNextStart", ex); }
        return true;
    }

    /// <summary>Chuỗi theo khóa trong bảng, theo ngôn ngữ lang ("vi"/"en"). Khóa lạ trả về chính khóa.</summary>
    public static string Get(string key, string lang)
    {
        if (key == null) return "";
        if (_table.Value.TryGetValue(key, out var pair) && pair.Length > 0)
        {
            var en = string.Equals(lang, En, StringComparison.OrdinalIgnoreCase);
            return en && pair.Length > 1 ? pair[1] : pair[0];
        }
        return key;
    }

    /// <summary>Chuỗi theo khóa ở ngôn ngữ hiện tại; có tham số thì định dạng kiểu string.Format.</summary>
    public static string T(string key, params object?[]? args)
    {
        var s = Get(key, CurrentLanguage);
        if (args == null || args.Length == 0) return s;
        try { return string.Format(Culture, s, args); }
        catch (FormatException ex) { Diag.Silent("Language.T." + key, ex); return s; }
    }

    /// <summary>Chạy make một lần cho tiếng Việt và một lần cho tiếng Anh.</summary>
    public static (string Vi, string En) Both(Func<string> make)
    {
        var saved = _forceEnglish;
        try
        {
            _forceEnglish = false;
            var vi = make() ?? "";
            _forceEnglish = true;
            var en = make() ?? "";
            return (vi, en);
        }
        finally { _forceEnglish = saved; }
    }

    /// <summary>
    /// Reads a number as shown in the UI, with either mark as the decimal point: when both marks
    /// appear the last one is the decimal point; a mark repeated is a group separator; a single
    /// mark is the decimal point unless it is not this culture's decimal mark and exactly three
    /// digits follow it.
    /// </summary>
    public static bool TryParseUiNumber(string? s, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var t = s.Trim().Replace("\u00A0", "").Replace(" ", "");
        int lastDot = t.LastIndexOf('.'), lastComma = t.LastIndexOf(',');
        char? dec = null;
        if (lastDot >= 0 && lastComma >= 0) dec = lastDot > lastComma ? '.' : ',';
        else if (lastDot >= 0 || lastComma >= 0)
        {
            char m = lastDot >= 0 ? '.' : ',';
            int count = 0;
            foreach (var c in t) if (c == m) count++;
            int idx = t.LastIndexOf(m);
            int after = t.Length - idx - 1;
            var cultureDec = Culture.NumberFormat.NumberDecimalSeparator;
            if (count > 1) dec = null;
            else if (cultureDec != m.ToString() && after == 3) dec = null;
            else dec = m;
        }
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (var c in t)
        {
            if (c == '.' || c == ',')
            {
                if (dec == c) sb.Append('.');
            }
            else sb.Append(c);
        }
        // Only the last decimal mark is kept; a repeated kept mark fails the parse below.
        return double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
