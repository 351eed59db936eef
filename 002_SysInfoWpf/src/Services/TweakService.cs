using System.Collections.Concurrent;
using System.Diagnostics;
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
    /// <summary>Windows feature states read by DISM ("1" on, "0" off); reads are slow, so they are kept.</summary>
    private static readonly ConcurrentDictionary<string, string> FeatureCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads and writes through the Windows registry, service start types and DISM.</summary>
    public sealed class RealReg : TweakLogic.IReg
    {
        /// <summary>Never run DISM to read a feature: an unread feature reads as unknown (null).</summary>
        public bool NoSlowReads { get; init; }

        public TweakLogic.Snapshot? Read(TweakLogic.RegRef r)
        {
            switch (r.Hive)
            {
                case TweakLogic.Hive.Feature:
                    if (FeatureCache.TryGetValue(r.Path, out var v)) return new(true, TweakLogic.Kind.DWord, v);
                    if (NoSlowReads) return null;
                    var s = ReadFeature(r.Path);
                    if (s == null) return TweakLogic.Snapshot.Missing;
                    FeatureCache[r.Path] = s;
                    return new(true, TweakLogic.Kind.DWord, s);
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
                    RunDism((v == "1" ? "/enable-feature" : "/disable-feature") + " /featurename:" + r.Path + " /norestart");
                    FeatureCache.TryRemove(r.Path, out _);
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

    /// <summary>A feature that was never read (the slow DISM read is still to do).</summary>
    public static bool SlowPending(TweakLogic.Tweak t) =>
        t != null && t.Ops.Any(o => o.Ref.Hive == TweakLogic.Hive.Feature && !FeatureCache.ContainsKey(o.Ref.Path));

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

    /// <summary>"1" enabled, "0" disabled, null when DISM does not know the feature.</summary>
    private static string? ReadFeature(string name)
    {
        var output = RunDism("/get-featureinfo /featurename:" + name + " /English");
        var line = output.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("State", StringComparison.OrdinalIgnoreCase));
        if (line == null) return null;
        var state = line[(line.IndexOf(':') + 1)..].Trim();
        return state.StartsWith("Enable", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
    }

    private static string RunDism(string args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "dism.exe"), "/online " + args)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("dism did not start");
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // 3010: done, a restart is needed.
        if (p.ExitCode != 0 && p.ExitCode != 3010) throw new InvalidOperationException("dism " + p.ExitCode + ": " + o.Trim());
        return o;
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
