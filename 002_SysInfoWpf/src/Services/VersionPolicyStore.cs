/*
 * Keeps a signed version-policy state that decides the verdict for the running app version. The
 * state is stored in up to two vp.dat files and in a current-user registry value. On first use,
 * Load reads every copy, merges them, stamps FirstRun, writes the result back to every location
 * and caches it for the process. Evaluate and OnServerResponse both hold Gate while they use that
 * cached state. A server heartbeat can replace the policy, and Changed fires when the verdict kind
 * moves or a policy is accepted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EVVOVO.Licensing;

namespace SysInfoWpf.Services;

public static class VersionPolicyStore
{
    const string RegPath = @"Software\VALROLIO\LapCheck";
    const string LaunchPublicKey = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAED9zMVda5iZ4Fhi74elORvVNzfu8l\nzu84gVS/VtzyKXrmX0VFteswMh1+w9UCxI4m1nn+EBFDe5bSyO3nezKIKQ==\n-----END PUBLIC KEY-----";
    /// <summary>
    /// Gate serializes access to _state and to the saves; _state and _key are filled once and then
    /// reused for the life of the process.
    /// </summary>
    static readonly object Gate = new();
    static VpState? _state;
    static byte[]? _key;

    public static event Action? Changed;

    /// <summary>
    /// Lists the secure-directory copy first, if that directory can be ensured, and then the local
    /// one. A failure at either step only drops that entry, so the array may hold one path or none.
    /// </summary>
    static string[] Files()
    {
        var list = new List<string>();
        try { var s = SecureDirs.Ensure("trust"); if (s != null) list.Add(Path.Combine(s, "vp.dat")); } catch (Exception ex) { Diag.Silent("VersionPolicyStore.Catch", ex); }
        try { list.Add(Path.Combine(AppPaths.Local, "vp.dat")); } catch (Exception ex) { Diag.Silent("VersionPolicyStore.Catch", ex); }
        return list.ToArray();
    }

    static long BuildFloor() => SysInfoWpf.Services.Licensing.BuildStamp.FloorUnix;

    /// <summary>
    /// Hashes the machine's MachineGuid, read from the 64-bit registry view, with SHA-256 into a
    /// 32-byte key that ties stored bodies to this machine. A failed read is logged and hashing
    /// still goes ahead.
    /// </summary>
    static byte[] Key()
    {
        if (_key != null) return _key;
        string guid = "";
        try
        {
            using var bk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var ck = bk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = ck?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception ex) { Diag.Silent("VP.Key", ex); }
        using var sha = SHA256.Create();
        _key = sha.ComputeHash(Encoding.UTF8.GetBytes("VALROLIO-VP|" + guid + "|2026"));
        return _key;
    }

    static VpState Load()
    {
        // Only the first call reads storage; later calls return the cached state even if the files
        // or the registry change.
        if (_state != null) return _state;
        var lds = new List<VpState>();
        foreach (var f in Files())
        {
            // Each unreadable or undeserializable copy is skipped on its own, so one damaged copy
            // does not block the others.
            try { if (File.Exists(f)) lds.Add(VersionPolicy.Deserialize(Key(), File.ReadAllText(f), LaunchPublicKey, 0L)); }
            catch (Exception ex) { Diag.Silent("VP.Read", ex); }
        }
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath);
            var r = rk?.GetValue("vp") as string;
            if (r != null) lds.Add(VersionPolicy.Deserialize(Key(), r, LaunchPublicKey, 0L));
        }
        catch (Exception ex) { Diag.Silent("VP.ReadReg", ex); }
        var m = VersionPolicy.Merge(lds);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (m.DroppedForeignKey)
            Diag.Log("VersionPolicy", "Warn",
                "Bỏ chính sách khóa phiên bản ký bằng khóa cũ (khác " + VersionPolicy.KeyFingerprint(LaunchPublicKey) + "), đặt lại mốc seq.");

        // A stored FirstRun is kept; only a zero or negative value is stamped with the current
        // time.
        if (m.FirstRun <= 0) m.FirstRun = now;

        // Saving straight after the merge rewrites every location with the combined state, which
        // restores a missing or stale copy.
        _state = m; Save(); return m;
    }

    static void Save()
    {
        var s0 = _state; if (s0 == null) return;
        var body = VersionPolicy.Serialize(Key(), s0);
        foreach (var f in Files())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f)!);
                // Writing to a .tmp file and then replacing or moving it means a write that fails
                // partway leaves the previous vp.dat in place.
                string tmp = f + ".tmp";
                File.WriteAllText(tmp, body);
                if (File.Exists(f)) File.Replace(tmp, f, null);
                else File.Move(tmp, f);
            }
            catch (Exception ex) { Diag.Silent("VP.Write", ex); }
        }
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath);
            rk?.SetValue("vp", body, Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception ex) { Diag.Silent("VP.WriteReg", ex); }
    }

    /// <summary>Đánh giá hiện tại (Open khi không có ép buộc hoặc lỗi).</summary>
    public static VpVerdict Evaluate()
    {
        try
        {
            lock (Gate)
            {
                var s = Load();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Chỉ nâng HighWater, ghi đĩa tối đa một giờ một lần.
                if (now > s.HighWater + 3600) { s.HighWater = now; Save(); }
                return VersionPolicy.Evaluate(s, AppTelemetryService.AppVersion(), now, 180);
            }
        }
        catch (Exception ex) { Diag.Silent("VP.Evaluate", ex); return VpVerdict.Open; }
    }

    /// <summary>Áp chính sách máy chủ (phản hồi heartbeat JSON). Ký sai/khóa cũ bị loại; có hiệu lực là bắn Changed.</summary>
    public static void OnServerResponse(string json)
    {
        try
        {
            string doc = ""; string sig = ""; bool has = false;
            // Parsing runs outside the lock; a null or malformed body throws and is swallowed by
            // the outer catch, so the state is left untouched.
            using (JsonDocument d = JsonDocument.Parse(json ?? ""))
            {
                var r = d.RootElement;
                if (r.ValueKind != JsonValueKind.Object) return;
                // An explicit "ok": false reply is ignored entirely, with no save and no event.
                if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) return;
                if (r.TryGetProperty("vpolicy", out var vp) && vp.ValueKind == JsonValueKind.Object)
                {
                    has = true;
                    doc = vp.TryGetProperty("doc", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "";
                    sig = vp.TryGetProperty("sig", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() ?? "" : "";
                }
            }
            bool changed;
            lock (Gate)
            {
                var s = Load();
                var before = VersionPolicy.Evaluate(s, AppTelemetryService.AppVersion(), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 180);
                bool accepted = false;
                if (has)
                {
                    var r = VersionPolicy.TryAccept(s, doc, sig, out var why, LaunchPublicKey, BuildFloor());
                    accepted = r == VpAcceptResult.Accepted;

                    // Rejections are logged only when a signature was present, so replies with an
                    // empty sig stay quiet.
                    if (!accepted && sig.Length > 0)
                        Diag.Log("VersionPolicy", "Warn", VersionPolicy.Describe(r, why));
                }
                // Save runs even when nothing was accepted.
                Save();
                var after = VersionPolicy.Evaluate(s, AppTelemetryService.AppVersion(), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 180);
                // For example, if the verdict kind stays the same but a new policy is accepted, it
                // still counts as a change.
                changed = before.Kind != after.Kind || accepted;
            }
            // Changed fires after the lock is released, so handlers run without holding Gate; an
            // exception from a handler is logged and does not escape.
            if (changed) { try { Changed?.Invoke(); } catch (Exception ex) { Diag.Silent("VP.Changed", ex); } }
        }
        catch (Exception ex) { Diag.Silent("VP.OnServer", ex); }
    }
}
