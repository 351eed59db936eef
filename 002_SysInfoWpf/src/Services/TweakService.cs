using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// The machine side of <see cref="TweakLogic"/>: the real registry / service / Windows-feature access
/// (<see cref="RealReg"/>) and the backup store (tweaks_backup.json) that Undo restores from.
/// </summary>
public static partial class TweakService
{
    public static string StorePath => Path.Combine(AppPaths.Local, "tweaks_backup.json");

    private static readonly object StoreLock = new();
    private static readonly object ApplyLock = new();

    /// <summary>Reads and writes through the Windows registry, service start types and Windows features
    /// (WindowsComponentService: DISM when elevated, else WMI; a feature not in the image reads as missing).</summary>
    public sealed class RealReg : TweakLogic.IReg
    {
        /// <summary>Never read a feature afresh: one not in WindowsComponentService's cache reads as unknown (null).</summary>
        public bool NoSlowReads { get; init; }

        public TweakLogic.Snapshot? Read(TweakLogic.RegRef r)
        {
            switch (r.Hive)
            {
                case TweakLogic.Hive.Feature:
                    if (!WindowsComponentService.TryCached(r.Path, out var f))
                    {
                        if (NoSlowReads) return null;
                        f = WindowsComponentService.ReadFeature(r.Path);
                    }
                    return WindowsComponentService.ToValue(f) is { } s ? new(true, TweakLogic.Kind.DWord, s) : TweakLogic.Snapshot.Missing;
                case TweakLogic.Hive.Service:
                    return ReadValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + r.Path, "Start");
                default:
                    return ReadValue(Root(r.Hive), r.Path, r.Name);
            }
        }

        public void Write(TweakLogic.RegRef r, TweakLogic.Kind k, string v)
        {
            switch (r.Hive)
            {
                case TweakLogic.Hive.Feature:
                    WindowsComponentService.SetFeature(r.Path, v == "1");
                    break;
                case TweakLogic.Hive.Service:
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + r.Path, writable: true)
                        ?? throw new InvalidOperationException("service not found: " + r.Path))
                        key.SetValue("Start", unchecked((int)uint.Parse(v)), RegistryValueKind.DWord);
                    break;
                default:
                    using (var key = Root(r.Hive).CreateSubKey(r.Path, writable: true))
                    {
                        if (k == TweakLogic.Kind.DWord) key.SetValue(r.Name, unchecked((int)uint.Parse(v)), RegistryValueKind.DWord);
                        else if (k == TweakLogic.Kind.String) key.SetValue(r.Name, v ?? "", RegistryValueKind.String);
                        else throw new InvalidOperationException("value kind not written: " + k);
                    }
                    break;
            }
        }

        public void Delete(TweakLogic.RegRef r)
        {
            if (TweakLogic.IsComponent(r.Hive)) throw new InvalidOperationException("a service or feature cannot be deleted: " + r);
            using var key = Root(r.Hive).OpenSubKey(r.Path, writable: true);
            key?.DeleteValue(r.Name, throwOnMissingValue: false);
        }

        private static RegistryKey Root(TweakLogic.Hive h) => h == TweakLogic.Hive.HKCU
            ? Registry.CurrentUser
            : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        private static TweakLogic.Snapshot ReadValue(RegistryKey root, string path, string name)
        {
            using var key = root.OpenSubKey(path);
            var o = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (key == null || o == null) return TweakLogic.Snapshot.Missing;
            return key.GetValueKind(name) switch
            {
                RegistryValueKind.DWord => new(true, TweakLogic.Kind.DWord, unchecked((uint)(int)o).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                RegistryValueKind.String or RegistryValueKind.ExpandString => new(true, TweakLogic.Kind.String, o.ToString()),
                _ => new(true, TweakLogic.Kind.Other, o.ToString()),
            };
        }
    }

    /// <summary>A feature not read yet (the slow read is still to do).</summary>
    public static bool SlowPending(TweakLogic.Tweak t) =>
        t != null && t.Ops.Any(o => o.Ref.Hive == TweakLogic.Hive.Feature && !WindowsComponentService.TryCached(o.Ref.Path, out _));

    /// <summary>Reads the features of slow tweaks into the cache (off the UI thread).</summary>
    public static void WarmSlow(IEnumerable<TweakLogic.Tweak> tweaks)
    {
        var reg = new RealReg();
        foreach (var op in (tweaks ?? []).SelectMany(t => t.Ops).Where(o => o.Ref.Hive == TweakLogic.Hive.Feature))
        {
            try { reg.Read(op.Ref); }
            catch (Exception ex) { Diag.Silent("Tweak.warm", ex); }
        }
    }

    public static TweakLogic.Store LoadStore()
    {
        lock (StoreLock)
        {
            try
            {
                if (!File.Exists(StorePath)) return new TweakLogic.Store();
                var s = JsonSerializer.Deserialize<Dictionary<string, List<TweakLogic.BackupEntry>>>(File.ReadAllText(StorePath));
                var store = new TweakLogic.Store();
                foreach (var (k, v) in s ?? new()) if (v != null) store[k] = v;
                return store;
            }
            catch (Exception ex) { Diag.Silent("Tweak.store.load", ex); return new TweakLogic.Store(); }
        }
    }

    /// <summary>Writes the store (temp file, then move). Throws on failure so an apply can stop before writing.</summary>
    public static void SaveStore(TweakLogic.Store store)
    {
        lock (StoreLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize<Dictionary<string, List<TweakLogic.BackupEntry>>>(store));
            File.Move(tmp, StorePath, overwrite: true);
        }
    }

    /// <summary>
    /// Applies one tweak with its backup persisted before each write. <paramref name="err"/> holds the
    /// reason when it did not fully succeed, <paramref name="log"/> the summary; warnings are the
    /// per-value problems.
    /// </summary>
    public static TweakLogic.Outcome ApplyTweak(TweakLogic.Tweak t, TweakLogic.IReg reg, TweakLogic.Store store,
        out string? err, out string? log, out List<string>? warnings, bool admin)
    {
        var (outcome, detail) = TweakLogic.Apply(t, reg, store, admin, SaveStore);
        err = outcome == TweakLogic.Outcome.Success ? null : detail;
        log = detail;
        warnings = string.IsNullOrWhiteSpace(detail) || outcome == TweakLogic.Outcome.Success
            ? null : detail.Split("; ", StringSplitOptions.RemoveEmptyEntries).ToList();
        return outcome;
    }

    /// <summary>Runs one tweak write at a time across the app, so two writers never interleave on the same values.</summary>
    public static T PartitionSafetyGuardSync<T>(Func<T> run)
    {
        lock (ApplyLock) return run();
    }
}
