/*
 * Reads and changes screen-dimming settings that live in HKLM registry DWORDs and in the
 * adaptive-brightness and battery-saver dimming switches. ScreenDimmingLogic makes the decisions
 * and this class does the I/O. TurnAllOff saves the current state to a JSON backup before it
 * changes anything, turns off the two switches and then applies the planned registry writes.
 * Restore, and TurnOn through it, read that backup and put recorded values back. The backup file
 * is the shared state: its presence drives HasBackup, its contents and write time drive
 * RestartPending, and it is deleted only after a restore that ends with no error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SysInfoWpf.Services.Power;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    public static class ScreenDimmingService
    {
        /// <summary>
        /// SaveBackup writes this file and Restore deletes it; the .tmp and .bad files sit beside
        /// it under derived names.
        /// </summary>
        static string BackupPath => Path.Combine(AppPaths.Local, "screen_dimming_backup.json");

        /// <summary>
        /// Gives a value only when it is stored as a 32-bit integer; a null key, a missing value
        /// and a value of another kind all give null, so callers cannot tell these cases apart.
        /// </summary>
        static int? Dword(RegistryKey k, string name) => k?.GetValue(name) is int v ? v : null;

        public static int? ReadCabc()
        {
            try
            {
                // A missing key reaches Dword as null and yields null; access errors are logged
                // and also yield null.
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
                return Dword(k, "CABCOption");
            }
            catch (Exception ex) { Diag.Silent("ScreenDimming.Cabc", ex); return null; }
        }

        public static List<ScreenDimmingLogic.Adapter> ReadAdapters()
        {
            var result = new List<ScreenDimmingLogic.Adapter>();
            try
            {
                // An unreadable root is logged and returns what was collected so far, which may be
                // an empty list.
                using var root = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                if (root == null) return result;
                // Only subkeys named with exactly four digits, such as 0000 or 0001, are treated
                // as adapters.
                foreach (var name in root.GetSubKeyNames()
                             .Where(n => n.Length == 4 && n.All(char.IsDigit)))
                {
                    // The per-adapter try means one failing subkey is logged and skipped while the
                    // rest are still read.
                    try
                    {
                        using var k = root.OpenSubKey(name);
                        if (k == null) continue;
                        result.Add(new ScreenDimmingLogic.Adapter(name,
                            k.GetValue("ProviderName") as string,
                            k.GetValue("DriverDesc") as string,
                            Dword(k, "FeatureTestControl"),
                            Dword(k, "PP_VariBrightFeatureEnable")));
                    }
                    catch (Exception ex) { Diag.Silent("ScreenDimming.Adapter." + name, ex); }
                }
            }
            catch (Exception ex) { Diag.Silent("ScreenDimming.Adapters", ex); }
            return result;
        }

        /// <summary>
        /// Used by Restore to read the live value before deciding whether to put the backed-up one
        /// back; a missing key gives null.
        /// </summary>
        static int? ReadValue(string key, string name)
        {
            using var k = Registry.LocalMachine.OpenSubKey(key);
            return Dword(k, name);
        }

        /// <summary>
        /// Every call reads all four sources again, so nothing is cached between Status, AllOff and
        /// TurnAllOff.
        /// </summary>
        public static List<(string label, string labelEn, bool off, bool supported)> Status() =>
            ScreenDimmingLogic.Status(ReadCabc(), ReadAdapters(),
                AutoBrightnessService.Read(), BatteryPowerService.ReadSaverDimsScreen());

        /// <summary>
        /// An empty status list counts as all off.
        /// </summary>
        public static bool AllOff() => Status().All(r => r.off);

        public static (string? Error, bool RestartRecommended) TurnAllOff()
        {
            var adAuto = AutoBrightnessService.Read();
            var saver = BatteryPowerService.ReadSaverDimsScreen();
            var plan = ScreenDimmingLogic.PlanOff(ReadCabc(), ReadAdapters());
            // Null readings count as off, so with no planned writes and neither switch known to be
            // on there is nothing to change and no backup is written.
            if (plan.Count == 0 && adAuto != true && saver != true) return (null, false);
            // The backup is written before any change; if it fails, its message is returned and
            // nothing is touched.
            var saved = SaveBackup(adAuto, saver, plan);
            if (saved != null) return (saved, false);
            // Trả điều khiển lại cho Windows trước. Dimming bật phụ thuộc nó
            // (HW-owned), giữ lại thì Windows tự bật ngay dù đã ghi registry xong.
            string? error = null;
            if (adAuto == true)
                try { AutoBrightnessService.Set(false); }
                catch (Exception ex) { error = ex.Message; Diag.Silent("ScreenDimming.Adapt", ex); }
            if (saver == true)
                try { BatteryPowerService.SetSaverDimsScreen(false); }
                catch (Exception ex) { error ??= ex.Message; Diag.Silent("ScreenDimming.SaverDim", ex); }
            // Because of ??=, Apply runs only when both switch changes succeeded; any earlier
            // error leaves the registry writes undone.
            error ??= Apply(plan);
            return (error, ScreenDimmingLogic.NeedsRestart(plan));
        }

        public static (string? Error, bool RestartRecommended) TurnOn()
        {
            var (restoreError, rec) = Restore();
            if (restoreError != null) return (restoreError, rec);
            var cabc = ReadCabc();
            var adapters = ReadAdapters();
            // Registry values are written here only when they are still all off after the restore,
            // for example when no backup existed.
            if (!ScreenDimmingLogic.AllOff(cabc, adapters)) return (null, rec);
            var plan = ScreenDimmingLogic.PlanOn(cabc, adapters);
            var error = Apply(plan);
            // Null means the state could not be read, so the setting is left alone; only a known
            // false is switched on.
            if (AutoBrightnessService.Read() == false)
                try { AutoBrightnessService.Set(true); }
                catch (Exception ex) { error ??= ex.Message; Diag.Silent("ScreenDimming.AdaptOn", ex); }
            return (error, rec || ScreenDimmingLogic.NeedsRestart(plan));
        }

        /// <summary>
        /// Each write is tried separately and later writes still run after a failure; only the
        /// first error message is returned. CreateSubKey creates a missing key.
        /// </summary>
        static string? Apply(List<ScreenDimmingLogic.Write> plan)
        {
            string? first = null;
            foreach (var w in plan)
            {
                try
                {
                    using var k = Registry.LocalMachine.CreateSubKey(w.Key, true)!;
                    k.SetValue(w.Name, w.New, RegistryValueKind.DWord);
                }
                catch (Exception ex) { first ??= ex.Message; Diag.Silent("ScreenDimming.Write", ex); }
            }
            return first;
        }

        /// <summary>
        /// Checks existence only; a corrupt backup still counts.
        /// </summary>
        public static bool HasBackup => File.Exists(BackupPath);

        public static bool RestartPending
        {
            get
            {
                try
                {
                    if (!File.Exists(BackupPath)) return false;
                    var b = JsonSerializer.Deserialize<ScreenDimmingLogic.Backup>(File.ReadAllText(BackupPath));
                    // Boot time is estimated as now minus milliseconds since system start. With 2
                    // hours of uptime and a backup written 30 minutes ago, the write time is after
                    // boot and a restart is still pending. A backup written before the last reboot
                    // gives false.
                    var boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
                    return b?.Writes != null && ScreenDimmingLogic.NeedsRestart(b.Writes)
                           && File.GetLastWriteTimeUtc(BackupPath) > boot;
                }
                catch (Exception ex) { Diag.Silent("ScreenDimming.Pending", ex); return false; }
            }
        }

        public static (string? Error, bool RestartRecommended) Restore()
        {
            // With no backup there is nothing to restore and no error.
            if (!File.Exists(BackupPath)) return (null, false);
            ScreenDimmingLogic.Backup? backup;
            try { backup = JsonSerializer.Deserialize<ScreenDimmingLogic.Backup>(File.ReadAllText(BackupPath)); }
            catch (Exception ex) { Diag.Silent("ScreenDimming.LoadBackup", ex); backup = null; }
            if (backup == null)
                return (LanguageManager.IsEnglish ? "the backup file cannot be read" : "không đọc được tệp sao lưu", false);
            string? error = null;
            var restored = new List<ScreenDimmingLogic.Write>();
            foreach (var w in backup.Writes ?? new List<ScreenDimmingLogic.Write>())
            {
                try
                {
                    // ShouldRestore decides from the live value and the record; a skipped entry is
                    // not counted in the restart check.
                    if (!ScreenDimmingLogic.ShouldRestore(ReadValue(w.Key, w.Name), w)) continue;
                    using var k = Registry.LocalMachine.OpenSubKey(w.Key, true);
                    if (k == null) continue;
                    // A null Old value means the value did not exist before, so it is deleted
                    // rather than set.
                    if (w.Old is int v) k.SetValue(w.Name, v, RegistryValueKind.DWord);
                    else k.DeleteValue(w.Name, false);
                    restored.Add(w);
                }
                catch (Exception ex) { error ??= ex.Message; Diag.Silent("ScreenDimming.Restore", ex); }
            }
            // Switches are turned back on only if they were on when the backup was taken.
            if (backup.Adapt == true)
                try { AutoBrightnessService.Set(true); }
                catch (Exception ex) { error ??= ex.Message; Diag.Silent("ScreenDimming.AdaptOn", ex); }
            if (backup.SaverDim == true)
                try { BatteryPowerService.SetSaverDimsScreen(true); }
                catch (Exception ex) { error ??= ex.Message; Diag.Silent("ScreenDimming.SaverDimOn", ex); }
            // Giữ tệp sao lưu khi còn lỗi để hoàn tác lại sau
            if (error == null) try { File.Delete(BackupPath); }
                catch (Exception ex) { Diag.Silent("ScreenDimming.DelBackup", ex); }
            return (error, ScreenDimmingLogic.NeedsRestart(restored));
        }

        // Giữ mốc nguyên: gộp thêm ghi đè mất giá trị gốc
        static string? SaveBackup(bool? adapt, bool? saverDim, List<ScreenDimmingLogic.Write> plan)
        {
            try
            {
                // When an older backup exists, each flag is ORed with its old value and the old
                // Writes list is kept. A plan entry is added only for a key and name pair not yet
                // recorded, so the first recorded Old value wins. Example: a first run records
                // Old=1, New=0; a second run reads 0, but the existing entry stays and Restore
                // puts back 1.
                var backup = new ScreenDimmingLogic.Backup { Adapt = adapt, SaverDim = saverDim };
                if (File.Exists(BackupPath))
                {
                    ScreenDimmingLogic.Backup? old = null;
                    try { old = JsonSerializer.Deserialize<ScreenDimmingLogic.Backup>(File.ReadAllText(BackupPath)); }
                    catch (Exception jx) { Diag.Silent("ScreenDimming.OldBackup", jx); File.Move(BackupPath, BackupPath + ".bad", true); }
                    if (old != null)
                    {
                        backup.Adapt = old.Adapt == true || adapt == true;
                        backup.SaverDim = old.SaverDim == true || saverDim == true;
                        backup.Writes = old.Writes ?? backup.Writes;
                    }
                }
                foreach (var w in plan)
                    if (!backup.Writes.Any(x => x.Key == w.Key && x.Name == w.Name))
                        backup.Writes.Add(w);
                Directory.CreateDirectory(AppPaths.Local);
                // Writing to a temp file and then moving it over the real path means a failed
                // write never replaces the existing backup with a partial file.
                var tmp = BackupPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(backup));
                File.Move(tmp, BackupPath, true);
                return null;
            }
            catch (Exception sx)
            {
                Diag.Silent("ScreenDimming.SaveBackup", sx);
                // The message can say nothing was changed because TurnAllOff returns before any
                // write when this fails.
                return LanguageManager.IsEnglish
                    ? "could not save the backup, nothing was changed (" + sx.Message + ")"
                    : "không lưu được bản sao lưu nên chưa đổi gì (" + sx.Message + ")";
            }
        }
    }
}
