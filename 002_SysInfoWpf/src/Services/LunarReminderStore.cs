/*
 * Keeps reminder settings, already-fired keys and pending snoozes as JSON files under
 * AppPaths.Local. Each load and save catches exceptions, reports them through Diag.Silent and
 * carries on, so a missing or unreadable file simply reads as an empty list or a default
 * LunarReminderData. Settings and snoozes are written to a .tmp file and then moved over the
 * target, while fired keys are written in place. Cached reloads settings only when the file's
 * last-write time changes, and Save raises Changed after a successful write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services;

public static class LunarReminderStore
{
    public static string FilePath => Path.Combine(AppPaths.Local, "lunar_reminders.json");
    static string FiredPath => Path.Combine(AppPaths.Local, "lunar_reminders_fired.json");
    static string SnoozePath => Path.Combine(AppPaths.Local, "lunar_reminders_snooze.json");

    public static List<ReminderSnooze> LoadSnoozes()
    {
        try
        {
            if (File.Exists(SnoozePath))
                return JsonSerializer.Deserialize<List<ReminderSnooze>>(File.ReadAllText(SnoozePath)) ?? new();
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.LoadSnoozes", ex); }
        return new List<ReminderSnooze>();
    }

    public static void SaveSnoozes(List<ReminderSnooze> list)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Local);
            var tmp = SnoozePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list));
            // Moving the finished .tmp over the target with overwrite means a write that throws
            // midway leaves the previous file in place, not a truncated one.
            File.Move(tmp, SnoozePath, true);
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.SaveSnoozes", ex); }
    }

    /// <summary>
    /// Reloads the whole list from disk, appends and rewrites it. If that load fails it yields an
    /// empty list, so the file then holds only the new snooze.
    /// </summary>
    public static void AddSnooze(ReminderSnooze s)
    {
        var list = LoadSnoozes();
        list.Add(s);
        SaveSnoozes(list);
    }

    /// <summary>Raised after every successful save, including the manager's, so an open window updates.</summary>
    public static event Action Changed;

    /// <summary>
    /// Only the settings file uses these options, so its enums are stored by name. Snoozes and
    /// fired keys use the serializer's defaults.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static LunarReminderData Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LunarReminderData>(File.ReadAllText(FilePath), Json) ?? new LunarReminderData();
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.Load", ex); }
        return new LunarReminderData();
    }

    public static void Save(LunarReminderData data)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Local);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            File.Move(tmp, FilePath, true);
            Changed?.Invoke();
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.Save", ex); }
    }

    static LunarReminderData _cache;
    static DateTime _cacheStamp = DateTime.MinValue;

    /// <summary>Reminders change rarely, so the per-second evaluator gets a cached read that refreshes only when the file does.</summary>
    public static LunarReminderData Cached()
    {
        var stamp = LastWrite();
        // The first call always loads because _cache is null. With no file the stamp stays
        // DateTime.MinValue, so that default object is returned until the file appears.
        if (_cache == null || stamp != _cacheStamp)
        {
            _cache = Load();
            _cacheStamp = stamp;
        }
        return _cache;
    }

    public static DateTime LastWrite()
    {
        try { return File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue; }
        catch (Exception) { return DateTime.MinValue; }
    }

    /// <summary>Keys already shown, "id|yyyyMMdd|n", so a reminder fires once per occasion. Pruned to ~a week.</summary>
    public static HashSet<string> LoadFired()
    {
        try
        {
            if (File.Exists(FiredPath))
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FiredPath)) ?? new List<string>());
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.LoadFired", ex); }
        return new HashSet<string>();
    }

    public static void SaveFired(HashSet<string> fired, DateTime today)
    {
        try
        {
            // Keys carry a yyyyMMdd segment; those older than a week are dropped.
            var keep = fired.Where(k =>
            {
                // Uses the first eight-character segment that parses as yyyyMMdd. A key dated
                // seven days before today is kept, and one dated eight days before is dropped.
                foreach (var p in k.Split('|'))
                    if (p.Length == 8 && DateTime.TryParseExact(p, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var d))
                        return d >= today.AddDays(-7);
                // Keys with no date segment are never pruned.
                return true;
            }).ToList();
            Directory.CreateDirectory(AppPaths.Local);
            // Unlike the other saves, this writes straight to the target with no .tmp step.
            File.WriteAllText(FiredPath, JsonSerializer.Serialize(keep));
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.SaveFired", ex); }
    }
}
