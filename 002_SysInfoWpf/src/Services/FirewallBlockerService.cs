/*
 * Drives Windows Firewall through the late-bound HNetCfg COM objects and keeps a small backup in
 * the registry, while FirewallBlockerLogic makes the decisions. Each public operation creates its
 * own policy object, walks or edits its Rules collection, and releases the COM objects it took in
 * finally blocks. Rules of the app-blocker are recognised only by their grouping, and IP-blocking
 * rules use a grouping of their own. Write operations first call EnsureServiceRunning, which
 * caches a successful result for five seconds. The whitelist saves the per-profile outbound
 * defaults to HKLM before forcing Block, and it restores and verifies them before clearing that
 * backup.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services
{
    public static class FirewallBlockerService
    {
        /// <summary>
        /// Registry key under HKLM that holds the per-profile backup values, a backup timestamp and
        /// the whitelist flag; creating or writing it needs write rights to HKLM.
        /// </summary>
        private const string RegPath = @"SOFTWARE\VALROLIO\LapCheck\FirewallBlocker";
        /// <summary>
        /// Each backup value name is this prefix plus ProfileKey, for example
        /// OrigDefaultOutbound_Public, and holds a DWORD of 0 (Block) or 1 (Allow).
        /// </summary>
        private const string RegBackupPrefix = "OrigDefaultOutbound_";
        /// <summary>
        /// DWORD set to 1 after an enable and to 0 after a verified disable; IsQa98WhitelistMarked
        /// treats 1 as marked.
        /// </summary>
        private const string RegWhitelistFlag = "WhitelistEnabled";

        /// <summary>
        /// Grouping for the IP-blocking rules. It differs from FirewallBlockerLogic.Grouping, so
        /// IsQa98Rule never matches these rules, and the app-rule listing, edits and removals leave
        /// them alone.
        /// </summary>
        public const string NetGrouping = "EVVOVO Net Blocker";
        /// <summary>
        /// BlockRemoteIp appends the normalized target and then " (out)" or " (in)" to this prefix.
        /// </summary>
        private const string NetRulePrefix = "EVVOVO NetBlock - ";

        /// <summary>
        /// Environment.TickCount64 of the last check that found MpsSvc running. TickCount64 is
        /// never negative, so the starting value of -5000 gives a difference of at least 5000 and
        /// the first call always queries.
        /// </summary>
        private static long _svcOkAt = -5000;

        /// <summary>
        /// Returns the English text when LanguageManager.IsEnglish is set, otherwise the Vietnamese
        /// one.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Creates a fresh INetFwPolicy2 by ProgID on every call; the caller owns it and must pass
        /// it to Release.
        /// </summary>
        private static object CreatePolicy()
        {
            Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            // GetTypeFromProgID returns null when the ProgID is not registered, and that case
            // becomes a FirewallBlockerException instead of a later null dereference.
            if (t == null)
                throw new FirewallBlockerException(L("Máy này không có Windows Firewall API (HNetCfg.FwPolicy2).", "This PC has no Windows Firewall API (HNetCfg.FwPolicy2)."));
            return Activator.CreateInstance(t)!;
        }

        /// <summary>
        /// Creates an empty INetFwRule for the caller to fill in and add to policy.Rules; the
        /// caller owns it the same way as with CreatePolicy.
        /// </summary>
        private static object CreateRuleObject()
        {
            Type t = Type.GetTypeFromProgID("HNetCfg.FWRule");
            if (t == null)
                throw new FirewallBlockerException(L("Máy này không có Windows Firewall API (HNetCfg.FWRule).", "This PC has no Windows Firewall API (HNetCfg.FWRule)."));
            return Activator.CreateInstance(t)!;
        }

        /// <summary>
        /// Reads a parameterized COM property such as FirewallEnabled(profile) or
        /// DefaultOutboundAction(profile) through late-bound InvokeMember, which the dynamic calls
        /// elsewhere don't express; args carries the profile.
        /// </summary>
        private static object? GetIndexed(object com, string prop, params object[] args)
            => com.GetType().InvokeMember(prop, System.Reflection.BindingFlags.GetProperty, null, com, args);

        /// <summary>
        /// Writes a parameterized COM property, with the value last in args after the profile, as
        /// in SetIndexed(policy, "DefaultOutboundAction", profile, action).
        /// </summary>
        private static void SetIndexed(object com, string prop, params object[] args)
            => com.GetType().InvokeMember(prop, System.Reflection.BindingFlags.SetProperty, null, com, args);

        /// <summary>
        /// Releases the runtime wrapper with FinalReleaseComObject. It ignores null and non-COM
        /// objects and swallows any error, so cleanup in finally blocks never throws from here.
        /// </summary>
        private static void Release(object? com)
        {
            try { if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(com); }
            catch { }
        }

        /// <summary>
        /// Copies a live rule into a plain RuleInfo so the logic class can work without COM. Each
        /// property is read in its own try, so a failing getter loses only that field. Strings fall
        /// back to "", while Direction, Action and Enabled keep 0 or false, so an unreadable Action
        /// shows up as Block (0).
        /// </summary>
        private static FirewallBlockerLogic.RuleInfo Snapshot(object r)
        {
            var info = new FirewallBlockerLogic.RuleInfo();
            try { info.Name = Convert.ToString(((dynamic)r).Name) ?? ""; } catch { info.Name = ""; }
            try { info.ApplicationName = Convert.ToString(((dynamic)r).ApplicationName) ?? ""; } catch { info.ApplicationName = ""; }
            try { info.Direction = Convert.ToInt32(((dynamic)r).Direction); } catch { }
            try { info.Action = Convert.ToInt32(((dynamic)r).Action); } catch { }
            try { info.Enabled = Convert.ToBoolean(((dynamic)r).Enabled); } catch { }
            try { info.Grouping = Convert.ToString(((dynamic)r).Grouping) ?? ""; } catch { info.Grouping = ""; }
            try { info.Description = Convert.ToString(((dynamic)r).Description) ?? ""; } catch { info.Description = ""; }
            return info;
        }

        /// <summary>
        /// Reads only Grouping, a cheap filter run before a full Snapshot. Any failure yields "",
        /// which no grouping check matches.
        /// </summary>
        private static string ReadGrouping(object r)
        {
            try { return Convert.ToString(((dynamic)r).Grouping) ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Walks policy.Rules and calls onRule with the live rule and its snapshot for each rule
        /// whose grouping is the app-blocker grouping; the callback may change the live rule. The
        /// Rules collection is released afterwards even when the callback throws.
        /// </summary>
        private static void ForEachOwnRule(object policy, Action<object, FirewallBlockerLogic.RuleInfo> onRule)
        {
            object rules = ((dynamic)policy).Rules;
            try
            {
                foreach (object r in ((System.Collections.IEnumerable)rules))
                {
                    if (r != null && FirewallBlockerLogic.IsQa98Rule(ReadGrouping(r)))
                        onRule(r, Snapshot(r));
                }
            }
            finally
            {
                Release(rules);
            }
        }

        /// <summary>Kiểm tra dịch vụ Windows Defender Firewall (MpsSvc) có đang chạy. Nếu dịch vụ tắt thì firewall KHÔNG chặn tiến trình nào — mọi thao tác khác đều vô nghĩa.</summary>
        public static bool IsServiceRunning(out string state)
        {
            state = "";
            try
            {
                // Asks WMI for the MpsSvc service. Only the first returned row decides the result,
                // and its State string is handed back through state.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT State FROM Win32_Service WHERE Name='MpsSvc'"))
                using (var services = s.Get())
                {
                    foreach (System.Management.ManagementBaseObject o in services)
                    {
                        using (o)
                        {
                            state = Convert.ToString(o["State"]) ?? "";
                            return string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                // No row means the service was not found; state gets the Vietnamese "not found"
                // text and the result is false.
                state = "Không tìm thấy";
                return false;
            }
            catch (Exception ex)
            {
                // Không đọc được (thiếu quyền/WMI lỗi) → coi như đang chạy, để luồng thao tác không bị chặn nhầm.
                Diag.Log("FirewallBlocker", "Warn", "Không đọc được trạng thái dịch vụ MpsSvc: " + Diag.Reason(ex), ex);
                state = "Không xác định";
                return true;
            }
        }

        // Kiểm tra dịch vụ nặng (WMI) — cache 5s để các thao tác dồn dập không query liên tục.
        public static void EnsureServiceRunning()
        {
            // Example: a check succeeded at tick 10000. A call at 13000 gives 3000 < 5000 and
            // returns at once, while a call at 15000 queries WMI again. Only a running result is
            // cached, so a stopped service is re-checked on every call and throws each time.
            long now = Environment.TickCount64;
            if (now - System.Threading.Interlocked.Read(ref _svcOkAt) < 5000) return;
            if (IsServiceRunning(out string state))
            { System.Threading.Interlocked.Exchange(ref _svcOkAt, now); return; }
            throw new FirewallBlockerException(L(
                "Dịch vụ Windows Defender Firewall (MpsSvc) đang không chạy (" + state + ").\nHãy mở services.msc → \"Windows Defender Firewall\" → Start (Kiểu khởi động: Automatic), hoặc kiểm tra phần mềm diệt virus khác có đang thay thế tường lửa của Windows không, rồi bấm Làm mới.",
                "The Windows Defender Firewall service (MpsSvc) is not running (" + state + ").\nOpen services.msc → \"Windows Defender Firewall\" → Start (Startup type: Automatic), or check whether another antivirus has replaced the Windows firewall, then click Refresh."));
        }

        // ================= ĐỌC =================

        public static List<FirewallBlockerLogic.RuleInfo> ReadOwnRules()
        {
            var list = new List<FirewallBlockerLogic.RuleInfo>();
            object policy = CreatePolicy();
            try
            {
                // Only the snapshots are kept; the live COM rule objects are not held past the
                // walk.
                ForEachOwnRule(policy, (o, info) => list.Add(info));
            }
            finally { Release(policy); }
            return list;
        }

        /// <summary>Đường dẫn exe (đã chuẩn hóa) mà các rule CHẮN KẾT NỐI ở NGOÀI EVVOVO Net Blocker đang giữ.</summary>
        public static HashSet<string> ExternalBlockedPaths()
        {
            // Collects a case-insensitive set of normalized application paths from enabled Block
            // rules outside the app-blocker grouping. On an error it logs and returns whatever was
            // collected up to that point.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object? policy = null;
            try
            {
                policy = CreatePolicy();
                object rules = ((dynamic)policy!).Rules;
                try
                {
                    foreach (object r in ((System.Collections.IEnumerable)rules))
                    {
                        // Only rules of the app-blocker grouping are skipped, so rules in every
                        // other grouping, including the IP-blocking one, are inspected.
                        if (r == null || FirewallBlockerLogic.IsQa98Rule(ReadGrouping(r))) continue;
                        FirewallBlockerLogic.RuleInfo info = Snapshot(r);
                        // Action 0 is Block. A rule without an application path covers all
                        // programs, so it is not tied to any exe.
                        if (info.Enabled && info.Action == 0 && !string.IsNullOrWhiteSpace(info.ApplicationName))
                            set.Add(FirewallBlockerLogic.NormalizePath(info.ApplicationName));
                    }
                }
                finally { Release(rules); }
            }
            catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Đọc rule chặn ngoài EVVOVO lỗi: " + Diag.Reason(ex), ex); }
            finally { Release(policy); }
            return set;
        }

        public static FirewallStatusInfo ReadStatus()
        {
            var st = new FirewallStatusInfo();
            // ServiceState is filled through the out argument even when the status is cut short
            // below.
            st.ServiceRunning = IsServiceRunning(out st.ServiceState);
            // BackupExists comes from the registry, so it is set even when the service is down.
            st.BackupExists = ReadBackup().Values.Any(v => v != null);

            // Không chạm COM Windows Firewall khi dịch vụ MpsSvc tắt — thao tác COM trong lúc dịch vụ down dễ treo luồng.
            if (!st.ServiceRunning) return st;

            object? policy = null;
            try
            {
                policy = CreatePolicy();
                try
                {
                    // CurrentProfileTypes is a bitmask of the active profiles; with Private (2)
                    // and Public (4) both active it is 6. A failed read leaves 0.
                    st.CurrentProfiles = Convert.ToInt32(((dynamic)policy!).CurrentProfileTypes);
                }
                catch { }
                foreach (int p in FirewallBlockerLogic.ProfileTypes)
                {
                    // Each profile is read separately, so a profile that fails is simply absent
                    // from FirewallEnabled or DefaultOutbound and the rest of the snapshot is
                    // kept.
                    try { st.FirewallEnabled[p] = Convert.ToBoolean(GetIndexed(policy!, "FirewallEnabled", p)); } catch { }
                    try { st.DefaultOutbound[p] = Convert.ToInt32(GetIndexed(policy!, "DefaultOutboundAction", p)); } catch { }
                }
                // A profile missing from DefaultOutbound counts as not Block, so one unreadable
                // profile reports the whitelist as inactive.
                st.WhitelistActive = FirewallBlockerLogic.IsWhitelistActive(st.DefaultOutbound);
            }
            catch (Exception ex)
            {
                // Mainly a CreatePolicy failure ends up here; it is stored in Error for the caller
                // instead of being thrown.
                st.Error = Diag.Reason(ex);
                Diag.Log("FirewallBlocker", "Warn", "Đọc trạng thái Windows Firewall lỗi: " + st.Error, ex);
            }
            finally { Release(policy); }
            return st;
        }

        // ================= THÊM =================

        public sealed class AddResult
        {
            /// <summary>
            /// Added counts newly created rules and Updated counts existing own rules reused for a
            /// path. Failed holds one "path — reason" entry for each path that could not be
            /// handled.
            /// </summary>
            public int Added;
            public int Updated;
            public List<string> Failed = new List<string>();
        }

        /// <summary>
        /// Adds an own rule, or reuses one, for each distinct .exe path in one direction with the
        /// given action. Paths are filtered and deduplicated first, so an empty or all-invalid list
        /// returns an empty result without touching COM; the service check still runs and can
        /// throw.
        /// </summary>
        public static AddResult AddApplications(IEnumerable<string> exePaths, int direction, int action)
        {
            EnsureServiceRunning();
            var res = new AddResult();
            List<string> paths = FirewallBlockerLogic.DistinctExePaths(exePaths);
            if (paths.Count == 0) return res;

            object policy = CreatePolicy();
            try
            {
                // Rule đã tồn tại cho exe → cập nhật, không tạo trùng.
                var pending = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
                // pending starts with every path and shrinks as existing rules are matched. Once a
                // path is matched it leaves pending, so a second own rule for the same exe and
                // direction stays unchanged and no duplicate is created.
                ForEachOwnRule(policy, (o, info) =>
                {
                    if (info.Direction != direction) return;
                    string? match = pending.FirstOrDefault(p => FirewallBlockerLogic.PathsEqual(p, info.ApplicationName));
                    if (match == null) return;
                    try
                    {
                        dynamic r = o;
                        // Example: an existing Block rule for app.exe with the block prefix,
                        // reused with action Allow, gets Action 1 and the allow prefix through
                        // RenameForAction. A rule the user renamed without our prefix keeps its
                        // name.
                        if (info.Action != action)
                        {
                            r.Action = action;
                            r.Name = FirewallBlockerLogic.RenameForAction(info.Name, action);
                        }
                        // A disabled existing rule is re-enabled so that the requested action
                        // takes effect.
                        if (!info.Enabled) r.Enabled = true;
                        pending.Remove(match);
                        res.Updated++;
                    }
                    catch (Exception ex)
                    {
                        // A failed update still removes the path from pending, so no new rule is
                        // created next to the one that failed; the path is listed in Failed
                        // instead.
                        pending.Remove(match);
                        res.Failed.Add(match + " — " + Diag.Reason(ex));
                        Diag.Log("FirewallBlocker", "Warn", "Cập nhật rule '" + info.Name + "' lỗi: " + Diag.Reason(ex), ex);
                    }
                });

                // The remaining paths get new rules in the order DistinctExePaths returned them.
                foreach (string path in paths.Where(p => pending.Contains(p)))
                {
                    object? r = null;
                    object? entry = null;
                    try
                    {
                        r = CreateRuleObject();
                        dynamic rr = r;
                        // RuleName uses only the exe file name, so app.exe in two different
                        // folders gives two rules with the same name; RemoveRules copes with this
                        // by renaming rules before removing them.
                        rr.Name = FirewallBlockerLogic.RuleName(path, action);
                        rr.Description = "Tạo bởi EVVOVO Tools (Chặn ứng dụng qua Firewall).";
                        rr.ApplicationName = path;
                        rr.Protocol = 256; // Any
                        rr.Direction = direction;
                        rr.Action = action;
                        // 0x7FFFFFFF applies the rule to all profiles; the Grouping set below is
                        // what later marks the rule as our own.
                        rr.Profiles = 0x7FFFFFFF;
                        rr.Grouping = "EVVOVO App Blocker";
                        rr.Enabled = true;
                        // policy.Rules is fetched for each rule so its wrapper can be released in
                        // the finally block even when Add throws.
                        entry = ((dynamic)policy).Rules;
                        ((dynamic)entry).Add(r);
                        res.Added++;
                    }
                    catch (Exception ex)
                    {
                        // A failure for one path is recorded and logged, and the loop goes on with
                        // the next path.
                        res.Failed.Add(path + " — " + Diag.Reason(ex));
                        Diag.Log("FirewallBlocker", "Error", "Tạo rule cho '" + path + "' lỗi: " + Diag.Reason(ex), ex);
                    }
                    finally
                    {
                        Release(entry);
                        Release(r);
                    }
                }
            }
            finally { Release(policy); }
            return res;
        }

        // ================= SỬA =================

        private static int ApplyToTargets(IEnumerable<FirewallBlockerLogic.RuleInfo> targets, Action<object, FirewallBlockerLogic.RuleInfo> change)
        {
            // Shared path for edits. It finds own rules whose RuleKey matches a target, applies
            // change to each live rule, and returns how many changes did not throw. The key is the
            // direction, the lower-cased normalized path and the lower-cased name, so every own
            // rule sharing all three with a target is changed, and a target whose name or path has
            // changed since it was read matches nothing.
            EnsureServiceRunning();
            var keys = new HashSet<string>((targets ?? Enumerable.Empty<FirewallBlockerLogic.RuleInfo>()).Select(FirewallBlockerLogic.RuleKey));
            // Null or empty targets return 0 after the service check, without creating a policy.
            if (keys.Count == 0) return 0;
            int done = 0;
            object policy = CreatePolicy();
            try
            {
                ForEachOwnRule(policy, (o, info) =>
                {
                    if (!keys.Contains(FirewallBlockerLogic.RuleKey(info))) return;
                    // A change that throws is logged and not counted, and the walk continues with
                    // the remaining rules.
                    try { change(o, info); done++; }
                    catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Sửa rule '" + info.Name + "' lỗi: " + Diag.Reason(ex), ex); }
                });
            }
            finally { Release(policy); }
            return done;
        }

        public static int SetEnabled(IEnumerable<FirewallBlockerLogic.RuleInfo> targets, bool enabled)
        {
            bool want = enabled;
            return ApplyToTargets(targets, (r, info) => { dynamic rr = r; rr.Enabled = want; });
        }

        public static int SetAction(IEnumerable<FirewallBlockerLogic.RuleInfo> targets, int action)
        {
            // Sets Action and renames the rule with RenameForAction. The new name changes RuleKey,
            // so the RuleInfo objects passed in no longer match the rule and should be read again
            // before further edits.
            return ApplyToTargets(targets, (r, info) =>
            {
                dynamic rr = r;
                rr.Action = action;
                rr.Name = FirewallBlockerLogic.RenameForAction(info.Name, action);
            });
        }

        public static int RemoveRules(IEnumerable<FirewallBlockerLogic.RuleInfo> targets)
        {
            // Đổi tên rule đích sang tên duy nhất trước khi xóa theo tên để tránh xóa nhầm
            // (tên rule có thể không duy nhất — ví dụ 2 rule cùng đường dẫn nhưng khác hướng/giao thức).
            var renamed = new List<KeyValuePair<string, string>>();
            // The first pass gives each matched own rule a unique temporary name and keeps the
            // pair of temporary and old name. Rules.Remove works by name, and the temporary name
            // makes sure only the chosen rule goes. A rule whose rename threw is not in renamed
            // and is not removed.
            ApplyToTargets(targets, (r, info) =>
            {
                string tmp = "EVVOVO-remove-" + Guid.NewGuid().ToString("N");
                ((dynamic)r).Name = tmp;
                renamed.Add(new KeyValuePair<string, string>(tmp, info.Name));
            });
            // Nothing renamed means nothing matched or every rename failed, so 0 is returned
            // without opening a second policy.
            if (renamed.Count == 0) return 0;

            int removed = 0;
            // ApplyToTargets already released its own policy, so a second policy object is created
            // for the removals.
            object policy = CreatePolicy();
            object? rules = null;
            try
            {
                rules = ((dynamic)policy).Rules;
                foreach (var kv in renamed)
                {
                    try
                    {
                        ((dynamic)rules!).Remove(kv.Key);
                        // removed counts only Remove calls that did not throw.
                        removed++;
                    }
                    catch (Exception ex)
                    {
                        Diag.Log("FirewallBlocker", "Warn", "Xóa rule lỗi: " + Diag.Reason(ex), ex);
                        object? back = null;
                        try
                        {
                            // If removal fails, the rule is looked up by its temporary name and
                            // given its old name back, so it does not stay visible as
                            // "EVVOVO-remove-…".
                            back = ((dynamic)rules!).Item(kv.Key);
                            ((dynamic)back!).Name = kv.Value;
                        }
                        catch (Exception ex2) { Diag.Log("FirewallBlocker", "Warn", "Trả lại tên rule '" + kv.Value + "' lỗi: " + Diag.Reason(ex2), ex2); }
                        finally { Release(back); }
                    }
                }
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
            return removed;
        }

        // ================= DANH SÁCH TRẮNG =================

        public static bool IsQa98WhitelistMarked()
        {
            // Counts as marked when any profile backup value exists, or else when the flag DWORD
            // equals 1. A flag of another type or an unreadable key counts as not marked.
            if (ReadBackup().Values.Any(v => v != null)) return true;
            try
            {
                using (RegistryKey? k = Registry.LocalMachine.OpenSubKey(RegPath, false))
                    return k?.GetValue(RegWhitelistFlag) is int f && f == 1;
            }
            catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Đọc cờ danh sách trắng lỗi: " + Diag.Reason(ex), ex); return false; }
        }

        private static Dictionary<int, int?> ReadBackup()
        {
            // Always returns an entry for each of the three profiles. Null means no backup value
            // or a value that is not an int, as when the key itself is missing.
            var d = new Dictionary<int, int?>();
            foreach (int p in FirewallBlockerLogic.ProfileTypes) d[p] = null;
            try
            {
                using (RegistryKey? k = Registry.LocalMachine.OpenSubKey(RegPath, false))
                {
                    if (k == null) return d;
                    foreach (int p in FirewallBlockerLogic.ProfileTypes)
                    {
                        object? raw = k.GetValue(RegBackupPrefix + FirewallBlockerLogic.ProfileKey(p));
                        if (raw is int v) d[p] = v;
                    }
                }
            }
            catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Đọc bản sao lưu Firewall lỗi: " + Diag.Reason(ex), ex); }
            return d;
        }

        /// <summary>
        /// The order matters: read all current defaults, save the backup, set Block on every
        /// profile, then set the flag. A failed read throws before anything is written, and the
        /// backup is stored before the first default changes, so an interrupted enable can still be
        /// undone.
        /// </summary>
        public static void EnableWhitelist()
        {
            EnsureServiceRunning();
            object policy = CreatePolicy();
            try
            {
                var current = new Dictionary<int, int>();
                // Convert.ToInt32 throws for a value it cannot convert, which aborts the enable
                // with nothing changed.
                foreach (int p in FirewallBlockerLogic.ProfileTypes)
                    current[p] = Convert.ToInt32(GetIndexed(policy, "DefaultOutboundAction", p));

                // If any profile already has a backup value, no backup is written. A repeated
                // enable therefore keeps the first saved defaults instead of recording the Block
                // it set itself.
                bool backupExists = ReadBackup().Values.Any(v => v != null);
                FirewallBlockerLogic.WhitelistPlan plan = FirewallBlockerLogic.PlanEnableWhitelist(current, backupExists);

                if (plan.BackupToSave.Count > 0)
                {
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegPath, true)!)
                    {
                        foreach (var kv in plan.BackupToSave)
                            k.SetValue(RegBackupPrefix + FirewallBlockerLogic.ProfileKey(kv.Key), kv.Value, RegistryValueKind.DWord);
                        // BackupTime is written only together with a new backup, and it is deleted
                        // when the backup is cleared.
                        k.SetValue("BackupTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    }
                }
                // plan.Target holds Block for all three profiles. An exception part of the way
                // through leaves the earlier profiles changed and the flag unset, while the backup
                // stays.
                foreach (var kv in plan.Target)
                    SetIndexed(policy, "DefaultOutboundAction", kv.Key, kv.Value);
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegPath, true)!)
                    k.SetValue(RegWhitelistFlag, 1, RegistryValueKind.DWord);
            }
            finally { Release(policy); }
        }

        public static void DisableWhitelist()
        {
            EnsureServiceRunning();
            var backup = ReadBackup();
            var plan = FirewallBlockerLogic.PlanDisableWhitelist(backup);

            // Refuses to touch the policy unless every profile has a restorable backup of 0 or 1
            // and the whitelist is marked. Example: a backup with only Domain and Private values
            // gives two targets and ClearBackup false, so this throws.
            if (!plan.ClearBackup || !IsQa98WhitelistMarked())
                throw new InvalidOperationException(LanguageManager.IsEnglish
                    ? "Firewall backup is missing or incomplete; outbound policy was preserved."
                    : "Bản sao Firewall thiếu hoặc không đầy đủ; đã giữ nguyên chính sách kết nối ra.");

            object policy = CreatePolicy();
            try
            {
                foreach (var kv in plan.Target) SetIndexed(policy, "DefaultOutboundAction", kv.Key, kv.Value);
                // Each restored value is read back. Any mismatch throws before the backup is
                // cleared, so a later retry still has the saved values.
                foreach (var kv in plan.Target)
                    if (Convert.ToInt32(GetIndexed(policy, "DefaultOutboundAction", kv.Key)) != kv.Value)
                        throw new InvalidOperationException(LanguageManager.IsEnglish
                            ? "Firewall restore verification failed; backup retained."
                            : "Không xác nhận được khôi phục Firewall; đã giữ bản sao.");
            }
            finally { Release(policy); }
            // Reached only after verification passed. Deleting the values and setting the flag to
            // 0 is best effort: a registry error is logged, and the restored policy stays in
            // place.
            if (plan.ClearBackup)
            {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegPath, true)!)
                {
                    foreach (int p in FirewallBlockerLogic.ProfileTypes)
                        k.DeleteValue(RegBackupPrefix + FirewallBlockerLogic.ProfileKey(p), false);
                    k.DeleteValue("BackupTime", false);
                    k.SetValue(RegWhitelistFlag, 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Xóa bản sao lưu Firewall lỗi: " + Diag.Reason(ex), ex); }
            }
        }

        // ================= THÊM THEO THƯ MỤC =================

        public static List<string> FindExeInFolder(string folder, bool recursive, int max = 2000)
        {
            var result = new List<string>();
            // A blank or missing folder gives an empty list.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return result;
            // Iterative depth-first walk with an explicit stack, so deep trees don't grow the call
            // stack. The list stops growing at max, which bounds both the result and the walk.
            var stack = new Stack<string>();
            stack.Push(folder);
            while (stack.Count > 0 && result.Count < max)
            {
                string cur = stack.Pop();
                try
                {
                    foreach (string f in Directory.EnumerateFiles(cur, "*.exe"))
                    {
                        result.Add(f);
                        // Example: with max 2000 and 1999 files found, the next exe makes 2000,
                        // the inner loop breaks, and the outer loop stops before popping another
                        // folder.
                        if (result.Count >= max) break;
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException) { }

                // Subfolders are still listed when reading this folder's files failed. With
                // recursive false only the starting folder is read.
                if (recursive)
                {
                    try
                    {
                        foreach (string d in Directory.EnumerateDirectories(cur))
                        {
                            // Reparse points such as junctions and symbolic links are not
                            // followed, which keeps a link pointing back up the tree from being
                            // walked again. A folder whose attributes can't be read is skipped.
                            try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; }
                            catch { continue; }
                            stack.Push(d);
                        }
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException) { }
                }
            }
            return result;
        }

        public static List<string> ExpandDroppedPaths(IEnumerable<string> paths, bool recursive)
        {
            // Each dropped folder is expanded with its own cap of 2000 and other entries pass
            // through unchanged. DistinctExePaths then keeps only .exe paths, normalized and
            // deduplicated in order.
            var all = new List<string>();
            foreach (string p in paths ?? Enumerable.Empty<string>())
            {
                try
                {
                    if (Directory.Exists(p)) all.AddRange(FindExeInFolder(p, recursive, max: 2000));
                    else all.Add(p);
                }
                catch { }
            }
            return FirewallBlockerLogic.DistinctExePaths(all);
        }

        // ================= ỨNG DỤNG ĐANG CHẠY =================

        public sealed class RunningApp
        {
            /// <summary>
            /// The file description from version info when it is not blank, otherwise the file name
            /// without extension.
            /// </summary>
            public string Name;
            public string ExePath;
            public string Folder;
            public bool System;   // nằm trong thư mục Windows
            public int Count;     // số tiến trình cùng exe
        }

        public static List<RunningApp> RunningApps()
        {
            // Processes are grouped by exact exe path, ignoring case; later processes of the same
            // exe only raise Count.
            var byPath = new Dictionary<string, RunningApp>(StringComparer.OrdinalIgnoreCase);
            int me = 0;
            // The current process is left out of the list.
            try { me = System.Diagnostics.Process.GetCurrentProcess().Id; } catch { }
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Fallback used when the Windows folder cannot be resolved.
            if (string.IsNullOrEmpty(win)) win = @"C:\Windows";
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    if (p.Id == me) continue;
                    string? path = null;
                    // Reading MainModule can throw for protected or system processes; those, and
                    // processes without a path, are skipped.
                    try { path = p.MainModule?.FileName; } catch { path = null; }
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(path)) continue;
                    if (byPath.TryGetValue(path, out RunningApp? hit)) { hit.Count++; continue; }
                    string name = null;
                    try
                    {
                        var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                        name = string.IsNullOrWhiteSpace(vi.FileDescription) ? null : vi.FileDescription.Trim();
                    }
                    catch { }
                    if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(path);
                    // System is a plain prefix test of the path against the Windows folder.
                    bool system = path.StartsWith(win, StringComparison.OrdinalIgnoreCase);
                    byPath[path] = new RunningApp { Name = name, ExePath = path, Folder = Path.GetDirectoryName(path) ?? "", System = system, Count = 1 };
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
            // Non-system apps come first, then each group is sorted by display name in the current
            // culture, ignoring case.
            return byPath.Values.OrderBy(a => a.System ? 1 : 0).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static void OpenAdvancedFirewall()
        {
            // wf.msc is a console document, not an executable, so it is opened through the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wf.msc") { UseShellExecute = true });
        }

        // ================= CHẶN IP =================

        public static void BlockRemoteIp(string ip)
        {
            EnsureServiceRunning();
            // The input is reduced to the key that NetMonitorLogic.ParseTarget produces; a null
            // result becomes "" and is rejected as invalid.
            string norm = NetMonitorLogic.ParseTarget(ip)?.Key ?? "";
            if (norm.Length == 0) throw new FirewallBlockerException(LanguageManager.IsEnglish ? "Invalid IP." : "IP không hợp lệ.");
            // A target that is already blocked returns without adding anything, so repeated calls
            // don't create duplicate pairs.
            if (ListBlockedIps().Contains(norm)) return;
            object policy = CreatePolicy();
            try
            {
                // Creates two Block rules, outbound first and then inbound, matching only
                // RemoteAddresses, with any protocol and all profiles. Nothing is caught here, so
                // a failure reaches the caller once the wrappers are released.
                foreach (int dir in new[] { 2, 1 }) // out, in
                {
                    object? r = null;
                    object? entry = null;
                    try
                    {
                        r = CreateRuleObject();
                        dynamic rr = r;
                        rr.Name = NetRulePrefix + norm + (dir == 2 ? " (out)" : " (in)");
                        rr.Description = LanguageManager.IsEnglish ? "Block connections to this IP / range — EVVOVO Network monitor." : "Chặn kết nối tới IP / dải IP này — EVVOVO Giám sát mạng.";
                        rr.Protocol = 256; // Any
                        rr.RemoteAddresses = norm;
                        rr.Direction = dir; // NET_FW_RULE_DIR_OUT / DIR_IN
                        rr.Action = 0;      // Block
                        rr.Profiles = 0x7FFFFFFF;
                        rr.Grouping = NetGrouping;
                        rr.Enabled = true;
                        entry = ((dynamic)policy).Rules;
                        ((dynamic)entry).Add(r);
                    }
                    finally { Release(entry); Release(r); }
                }
            }
            finally { Release(policy); }
        }

        /// <summary>Danh sách mục tiêu (đã chuẩn hóa) mà rule EVVOVO chặn IP đang giữ.</summary>
        public static HashSet<string> ListBlockedIps()
        {
            // Collects targets from the RemoteAddresses of every rule in the IP grouping, enabled
            // or not. The property is comma separated; each piece is normalized with
            // NetMonitorLogic.NormalizeRemote, and pieces that become empty are dropped. Errors
            // are logged and the partial set is returned.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object? policy = null;
            try
            {
                policy = CreatePolicy();
                object rules = ((dynamic)policy!).Rules;
                try
                {
                    foreach (object r in ((System.Collections.IEnumerable)rules))
                    {
                        if (r == null) continue;
                        if (!string.Equals(ReadGrouping(r), NetGrouping, StringComparison.OrdinalIgnoreCase)) continue;
                        string ra = "";
                        try { ra = Convert.ToString(((dynamic)r).RemoteAddresses) ?? ""; } catch { }
                        foreach (string piece in ra.Split(','))
                        {
                            string n = NetMonitorLogic.NormalizeRemote(piece);
                            if (n.Length > 0) set.Add(n);
                        }
                    }
                }
                finally { Release(rules); }
            }
            catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Đọc IP bị chặn lỗi: " + Diag.Reason(ex), ex); }
            finally { Release(policy); }
            return set;
        }

        public static void UnblockRemoteIp(string ip)
        {
            EnsureServiceRunning();
            // Normalized the same way as in ListBlockedIps, so a rule matches when any of its
            // comma-separated addresses normalizes to the same text.
            string norm = NetMonitorLogic.NormalizeRemote(ip);
            var renamed = new List<string>();
            object policy = CreatePolicy();
            try
            {
                object rules = ((dynamic)policy).Rules;
                try
                {
                    foreach (object r in ((System.Collections.IEnumerable)rules))
                    {
                        if (r == null) continue;
                        if (!string.Equals(ReadGrouping(r), NetGrouping, StringComparison.OrdinalIgnoreCase)) continue;
                        string ra = "";
                        try { ra = Convert.ToString(((dynamic)r).RemoteAddresses) ?? ""; } catch { }
                        if (!ra.Split(',').Select(NetMonitorLogic.NormalizeRemote).Any(t => string.Equals(t, norm, StringComparison.OrdinalIgnoreCase))) continue;
                        // Matching rules get a unique temporary name during the walk and are
                        // removed by that name afterwards, so other rules that share their name
                        // are not removed by mistake. Failures are logged and the method returns
                        // normally.
                        try
                        {
                            string tmp = "EVVOVO-remove-" + Guid.NewGuid().ToString("N");
                            ((dynamic)r).Name = tmp;
                            renamed.Add(tmp);
                        }
                        catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Đổi tên rule IP lỗi: " + Diag.Reason(ex), ex); }
                    }
                    // Removal starts only after the enumeration has finished, not while the
                    // collection is being walked.
                    foreach (string tmp in renamed)
                    {
                        try { ((dynamic)rules).Remove(tmp); }
                        catch (Exception ex) { Diag.Log("FirewallBlocker", "Warn", "Xóa rule IP lỗi: " + Diag.Reason(ex), ex); }
                    }
                }
                finally { Release(rules); }
            }
            finally { Release(policy); }
        }

        // ================= MỞ THƯ MỤC =================

        public static void OpenFileLocation(string path)
        {
            // Normalized first, so quotes are stripped and environment variables such as
            // %ProgramFiles% are expanded.
            string p = FirewallBlockerLogic.NormalizePath(path);
            // An existing file is selected in Explorer; otherwise the parent folder is opened,
            // which also covers a rule whose exe has been deleted.
            if (File.Exists(p))
            {
                // Mở Explorer và highlight tệp (không mở tệp — không can thiệp tệp).
                if (!ShellLaunch.SelectInExplorer(p))
                    throw new FirewallBlockerException(L("Không mở được Explorer: " + p, "Could not open Explorer: " + p));
            }
            else
            {
                string dir = null;
                try { dir = Path.GetDirectoryName(p); } catch { }
                // No parent, as with a bare file name, or a parent folder that does not exist
                // throws a FirewallBlockerException.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    throw new FirewallBlockerException(L("Không tìm thấy tệp hoặc thư mục: " + p, "File or folder not found: " + p));
                if (!ShellLaunch.OpenFolder(dir))
                    throw new FirewallBlockerException(L("Không mở được Explorer: " + dir, "Could not open Explorer: " + dir));
            }
        }
    }
}
