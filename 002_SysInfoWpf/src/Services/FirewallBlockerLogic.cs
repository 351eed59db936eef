using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure, side-effect-free firewall app-blocker logic (filtering *our* rules, renaming on
/// Block↔Allow, restoring the per-profile outbound default, path comparison, exe
/// validation/dedup), unit-testable without any COM call.
/// </summary>
public static class FirewallBlockerLogic
{
    // Action values mirror INetFwRule: NET_FW_ACTION_BLOCK=0 / NET_FW_ACTION_ALLOW=1.
    public const int ActBlock = 0, ActAllow = 1;
    // Direction: NET_FW_RULE_DIR_IN=1 / OUT=2. Protocol: ANY=256.
    public const int DirIn = 1, DirOut = 2, ProtocolAny = 256;
    // Profile bits: DOMAIN=1, PRIVATE=2, PUBLIC=4, ALL=0x7FFFFFFF.
    public const int ProfileDomain = 1, ProfilePrivate = 2, ProfilePublic = 4, ProfilesAll = 0x7FFFFFFF;
    /// <summary>
    /// The plan and status loops walk exactly these three profiles. ProfilesAll is not a member, so
    /// it never gets its own entry.
    /// </summary>
    public static readonly int[] ProfileTypes = { ProfileDomain, ProfilePrivate, ProfilePublic };

    /// <summary>
    /// Ownership is decided by this grouping string alone. Changing it makes IsQa98Rule stop
    /// recognising every existing rule.
    /// </summary>
    public const string Grouping = "EVVOVO App Blocker";
    public const string BlockPrefix = "EVVOVO Block - ";
    public const string AllowPrefix = "EVVOVO Allow - ";
    public const string RuleDescription = "Tạo bởi EVVOVO Tools (Chặn ứng dụng qua Firewall).";

    /// <summary>
    /// An unknown profile value still gets a key. For example, 8 becomes "Profile8".
    /// </summary>
    public static string ProfileKey(int profile) => profile switch
    {
        ProfileDomain => "Domain",
        ProfilePrivate => "Private",
        ProfilePublic => "Public",
        _ => "Profile" + profile,
    };

    /// <summary>
    /// Any value other than ActAllow, including unrecognised ones, is labelled as a block.
    /// </summary>
    public static string ActionLabel(int action) => action == ActAllow ? "Cho phép" : "Chặn";
    public static string EnabledLabel(bool enabled) => enabled ? "Có" : "Không";

    /// <summary>Normalize a rule application path for comparison: trim whitespace + surrounding
    /// quotes, expand env vars, and make rooted paths absolute so "C:\a\..\b.exe" equals "C:\b.exe".</summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Trimming runs again after removing quotes, so a value like `" C:\x.exe "` also loses the
        // spaces that were inside the quotes.
        string p = path.Trim().Trim('"').Trim();
        if (p.Length == 0) return "";
        // If expansion throws, the unexpanded string is kept and normalization continues.
        try { p = Environment.ExpandEnvironmentVariables(p); } catch { /* keep raw */ }
        // Only rooted paths are made absolute. A relative path is never resolved against the
        // process's current directory.
        try { if (Path.IsPathRooted(p)) p = Path.GetFullPath(p); } catch { /* keep raw */ }
        return p; // invalid chars / un-rooted -> returned as-is, compared as plain string
    }

    /// <summary>
    /// Null, empty and whitespace all normalize to "", so PathsEqual(null, "") is true.
    /// </summary>
    public static bool PathsEqual(string? a, string? b)
        => string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The check runs on the normalized path, so an environment-variable form that expands into
    /// WindowsApps is still detected.
    /// </summary>
    public static bool IsStoreAppPath(string? path)
        => NormalizePath(path).IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>True when the normalized path is longer than 4 characters and ends with ".exe".
    /// The file is deliberately NOT required to exist.</summary>
    public static bool IsExePath(string? path)
    {
        string n = NormalizePath(path);
        // The length test rejects a bare ".exe".
        return n.Length > 4 && n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The rule key used to dedupe/lookup: direction + normalized path + name, lower-cased.</summary>
    public static string RuleKey(RuleInfo r)
        => r == null ? "" : r.Direction + "|" + NormalizePath(r.ApplicationName).ToLowerInvariant() + "|" + (r.Name ?? "").ToLowerInvariant();

    // A rule is ours iff its Grouping is exactly "EVVOVO App Blocker". Never match by name prefix.
    public static bool IsQa98Rule(string? grouping) => string.Equals((grouping ?? "").Trim(), Grouping, StringComparison.OrdinalIgnoreCase);

    // Filter OUR rules by direction + an optional search query, then sort.
    // Name.Contains OR ApplicationName.Contains.
    public static List<RuleInfo> FilterOwn(System.Collections.Generic.IEnumerable<RuleInfo> all,
                                           int direction, string? query)
    {
        if (all == null) return new List<RuleInfo>();
        // Results are sorted by name, then by path, both case-insensitively, so the list order
        // does not depend on the order rules are enumerated.
        return all.Where(r => r != null && IsQa98Rule(r.Grouping) && r.Direction == direction && MatchesQuery(r, query))
                  .OrderBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase)
                  .ThenBy(r => r.ApplicationName ?? "", StringComparer.OrdinalIgnoreCase)
                  .ToList();
    }

    public static bool MatchesQuery(RuleInfo r, string? query)
    {
        if (r == null) return false;
        string q = (query ?? "").Trim();
        // An empty or whitespace query matches every rule.
        if (q.Length == 0) return true;
        return (r.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
            || (r.ApplicationName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Find OUR rule (Grouping + path + direction) whose application == exePath.
    public static RuleInfo? FindExisting(System.Collections.Generic.IEnumerable<RuleInfo> all, string exePath, int direction)
        => all?.FirstOrDefault(r => r != null && IsQa98Rule(r.Grouping) && r.Direction == direction && PathsEqual(r.ApplicationName, exePath));

    // Replace our prefix only when the stored name starts EXACTLY with the other prefix
    // (case-insensitive) so a user-named rule that merely contains the substring is untouched.
    public static string RenameForAction(string currentName, int newAction)
    {
        // Example: "EVVOVO Block - app.exe" with ActAllow becomes "EVVOVO Allow - app.exe". The
        // new prefix always uses the constant's casing.
        string name = currentName ?? "";
        string? exe = null;
        if (name.StartsWith(BlockPrefix, StringComparison.OrdinalIgnoreCase)) exe = name.Substring(BlockPrefix.Length);
        else if (name.StartsWith(AllowPrefix, StringComparison.OrdinalIgnoreCase)) exe = name.Substring(AllowPrefix.Length);
        if (exe == null) return name; // not one of our prefixed names -> leave as-is
        return (newAction == ActAllow ? AllowPrefix : BlockPrefix) + exe;
    }

    public static string ExeName(string? path)
    {
        string n = NormalizePath(path);
        if (n.Length == 0) return "";
        // A path ending in a separator has an empty leaf, so the whole normalized path is returned
        // instead.
        try { var leaf = Path.GetFileName(n); return string.IsNullOrEmpty(leaf) ? n : leaf; }
        catch { return n; }
    }

    /// <summary>
    /// Only the file name goes into the rule name. Two executables with the same leaf share a name,
    /// and RuleKey's path keeps them apart.
    /// </summary>
    public static string RuleName(string exePath, int action)
        => (action == ActAllow ? AllowPrefix : BlockPrefix) + ExeName(exePath);

    /// <summary>De-dupe + validate a list of candidate paths: keep only .exe paths, NormalizePath
    /// each, de-dupe case-insensitively, preserving order.</summary>
    public static List<string> DistinctExePaths(System.Collections.Generic.IEnumerable<string> paths)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<string>();
        if (paths == null) return output;
        foreach (var path in paths)
        {
            if (!IsExePath(path)) continue;
            // Paths are stored in normalized form, and duplicates are detected after
            // normalization, so spellings that normalize to the same string collapse into one
            // entry.
            var norm = NormalizePath(path);
            if (seen.Add(norm)) output.Add(norm);
        }
        return output;
    }

    // First-time safety backup predicate: the backup is recorded ONCE on first enable and NEVER
    // overwritten afterwards (so a second Enable can't replace a good backup with a bad default).
    public static bool ShouldSaveBackup(bool backupExists) => !backupExists;

    /// <summary>Pure plan for "Enable whitelist":
    /// first-time, record the current per-profile Outbound default into the backup; then block
    /// outbound on ALL profiles. Does NOT clear the backup.</summary>
    public static WhitelistPlan PlanEnableWhitelist(System.Collections.Generic.IDictionary<int, int> currentOutbound, bool backupExists)
    {
        var plan = new WhitelistPlan();
        foreach (var profile in ProfileTypes)
        {
            // backupExists is fixed for the whole call, so either all three profiles are backed up
            // or none are.
            if (ShouldSaveBackup(backupExists))
            {
                // A missing value, or one outside 0/1, is saved as Allow.
                int toSave = ActAllow; // anything unreadable → safest default (Allow)
                if (currentOutbound != null && currentOutbound.TryGetValue(profile, out int v) && (v == ActBlock || v == ActAllow)) toSave = v;
                plan.BackupToSave[profile] = toSave;
            }
            // The target is set whether or not a backup was recorded.
            plan.Target[profile] = ActBlock; // impose outbound default-BLOCK on every profile
        }
        // Never clear the backup while enabling.
        return plan;
    }

    // A backed-up outbound value is only restorable if it's a real Allow/Block — never "unknown".
    public static int? RestoreOutboundAction(int? backedUp)
        => backedUp == ActBlock || backedUp == ActAllow ? backedUp : (int?)null;

    /// <summary>Pure plan for "Disable whitelist": walk every profile, restore the backed-up outbound
    /// default. Skips a profile whose backup is unknown (don't guess). Signals ClearBackup only when
    /// EVERY profile was restorable, so a partial/unknown snapshot preserves the backup and a retry
    /// can still fix the remainder.</summary>
    public static WhitelistPlan PlanDisableWhitelist(System.Collections.Generic.IDictionary<int, int?> backup)
    {
        var plan = new WhitelistPlan();
        foreach (var profile in ProfileTypes)
        {
            int? saved = null;
            // A key that is present but holds null is treated the same as a missing key, and that
            // profile is skipped.
            if (backup != null && backup.TryGetValue(profile, out int? v)) saved = v;
            int? target = RestoreOutboundAction(saved);
            if (target.HasValue) plan.Target[profile] = target.Value;
        }
        // Example: Domain and Private restorable, Public null gives 2 targets out of 3, so
        // ClearBackup is false and the backup is kept.
        plan.ClearBackup = plan.Target.Count == ProfileTypes.Length;
        return plan;
    }

    // Is OUR whitelist currently imposed? Treated as ON only if EVERY profile shows outbound Block.
    public static bool IsWhitelistActive(System.Collections.Generic.IDictionary<int, int> currentOutbound)
    {
        if (currentOutbound == null) return false;
        foreach (var profile in ProfileTypes)
        {
            // A profile missing from the map counts as not blocked, so the whitelist reads as
            // inactive.
            if (!currentOutbound.TryGetValue(profile, out int o) || o != ActBlock) return false;
        }
        return true;
    }

    public sealed class RuleInfo
    {
        public string? Name;
        public string? ApplicationName;
        public int Direction;  // 1 = In, 2 = Out
        public int Action;     // 0 = Block, 1 = Allow
        public bool Enabled;
        public string? Grouping;
        public string? Description;
    }

    /// <summary>The per-profile writes PlanEnableWhitelist/PlanDisableWhitelist produce.
    /// Target maps profile -> outbound action; BackupToSave (enable/first-save) and
    /// ClearBackup (disable) carry the backup handling.</summary>
    public sealed class WhitelistPlan
    {
        public Dictionary<int, int> BackupToSave = new Dictionary<int, int>();
        public Dictionary<int, int> Target = new Dictionary<int, int>(); // profile -> outbound action
        public bool ClearBackup;
    }

    /// <summary>Which location to open on: prefer the first non-blank location of the checked
    /// rules, else of the selected ones, else null.
    /// checkedLocations = rules whose box is ticked; selectedLocations = the row(s) you clicked.</summary>
    public static string? PickOpenLocation(System.Collections.Generic.IEnumerable<string?>? checkedLocations,
                                           System.Collections.Generic.IEnumerable<string?>? selectedLocations)
    {
        // Both sequences are materialized once, so each is enumerated only a single time.
        var boxed = (checkedLocations ?? Enumerable.Empty<string?>()).ToList();
        var pick = boxed.Count > 0 ? boxed : (selectedLocations ?? Enumerable.Empty<string?>()).ToList();
        return pick.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
    }
}
