using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Services.SettingsFile;

/// <summary>
/// Dựng file cấu hình cho máy mới. Chỉ lấy các thiết định thuộc nhóm <c>newpc</c> cùng một hồ sơ.
/// Khi đọc, nhóm <c>newpc</c> nằm trong <c>BadGroups</c> thì bị bỏ qua; hồ sơ đi qua
/// ProfileFormat.Parse và chỉ cái chạy được mới được nhận.
/// </summary>
public static class NewPcProfileFile
{
    /// <summary>
    /// Invariant culture keeps the digits the same in every locale; "HHmm" is a 24-hour clock, so
    /// two files built in the same minute get the same name.
    /// </summary>
    public static string SuggestedFileName(DateTime local) =>
        "EVVOVO-maymoi-" + local.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".qa98settings";

    public static SettingsFileModel Build(Profile p, PrefsDoc? snap, string device,
                                           string appVersion, DateTime nowUtc)
    {
        if (p is null) throw new ArgumentNullException(nameof(p));
        PrefsDoc keep = new();
        if (snap is not null)
            foreach (KeyValuePair<string, PrefItem> kv in snap.Items)
            {
                // Null values are dropped. "profiles.*" keys are skipped because the one profile
                // travels in the library map instead.
                if (kv.Value?.V is null || kv.Key.StartsWith("profiles.", StringComparison.Ordinal)) continue;
                SettingsKeyRule? r = SettingsGroups.Rule(kv.Key);
                // Only Prefs-class keys of group "newpc" are kept. Keys with no rule are left out.
                if (r is not null && r.Class == SettingClass.A && r.Group == "newpc")
                    keep.Items[kv.Key] = kv.Value.Clone();
            }
        // Seal only an unsealed profile, so an existing Integrity value is kept.
        if (p.Integrity is null) ProfileFormat.Seal(p);
        string pfile = ProfileSync.FileNameFor(p.Name);
        Dictionary<string, string> lib = new(StringComparer.Ordinal)
        {
            [pfile] = ProfileFormat.Serialize(p),
        };
        return SettingsFileFormat.Build(keep, device, appVersion, p.Name, nowUtc, null, null, lib);
    }

    /// <summary>
    /// Mọi hồ sơ còn trong file: library trước, rồi mảng cũ <c>profiles.*</c>. Khử trùng theo
    /// khóa tên của ProfileSync. Mỗi cái đi qua ProfileFormat.Parse.
    /// </summary>
    public static List<Profile> ProfilesIn(SettingsFileModel? m)
    {
        List<Profile> results = new();
        // A group marked bad yields no profiles at all, not a partial list.
        if (m is null || m.BadGroups.Contains("newpc")) return results;
        if (m.Groups["newpc"] is not JsonObject bag) return results;
        HashSet<string> seen = new(StringComparer.Ordinal);
        void Take(JsonNode n)
        {
            if (n is not JsonObject obj) return;
            ProfileOpenResult r;
            // A throwing or unreadable entry is skipped on its own; the rest are still read.
            try { r = ProfileFormat.Parse(obj.ToJsonString()); }
            catch (Exception) { return; }
            if (r?.Profile is null || !r.CanRun) return;
            // The first occurrence wins. Library entries are taken before legacy prefs, so a
            // library copy beats a legacy copy of the same name key.
            if (!seen.Add(ProfileSync.KeyFor(r.Profile.Name))) return;
            results.Add(r.Profile);
        }
        // Ordinal key order makes the result order independent of the JSON order.
        if (bag["library"] is JsonObject lib)
            foreach (KeyValuePair<string, JsonNode?> kv in lib.OrderBy(k => k.Key, StringComparer.Ordinal))
                Take(kv.Value!);
        if (bag["prefs"] is JsonObject prefs)
            foreach (KeyValuePair<string, JsonNode?> kv in prefs.Where(k => k.Key.StartsWith("profiles.", StringComparison.Ordinal))
                                                                .OrderBy(k => k.Key, StringComparer.Ordinal))
                Take(kv.Value!);
        return results;
    }

    /// <summary>Cái có tên đúng <c>label</c> thắng; không thì cái mới nhất.</summary>
    public static Profile? Pick(SettingsFileModel? m)
    {
        List<Profile> all = ProfilesIn(m);
        // Exact ordinal name match first, then newest CreatedUtc. Returns null when no profile is
        // usable.
        return all.FirstOrDefault(p => string.Equals(p.Name, m?.Label, StringComparison.Ordinal))
            ?? all.OrderByDescending(p => p.CreatedUtc).FirstOrDefault();
    }
}
