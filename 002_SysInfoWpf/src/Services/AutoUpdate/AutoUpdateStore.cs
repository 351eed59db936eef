using System.IO;
namespace SysInfoWpf.Services.AutoUpdate;

using System.Text.Json;
using System.Text.Json.Serialization;

/// auto_update.json bên dưới thư mục dữ liệu cục bộ của app — gắn với máy.
public sealed class AutoUpdateStore
{
    /// <summary>
    /// Local\ scopes the mutex to the current Windows session. Processes editing the file are
    /// serialized only if they pass this same name to Update.
    /// </summary>
    public const string MutexName = @"Local\EVVOVO.VALROLIO.AutoUpdateStore";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static string DefaultPath => Path.Combine(AppPaths.Local, "auto_update.json");

    public int Version { get; set; } = 1;
    public AutoUpdateSettings Settings { get; set; } = new();
    /// Khóa app → chế độ. So không phân biệt hoa thường.
    public Dictionary<string, AppPolicy> Policies { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PinKind> OwnedPins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<PendingUpdate> Pending { get; set; } = new();
    public SessionSummary LastRun { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// Trả về null khi JSON hỏng — phân biệt "file chưa có" với "file hỏng".
    public static AutoUpdateStore FromJson(string json)
    {
        try
        {
            // A missing or different Version is handled like corrupt JSON. It returns null, which
            // makes Load move the file to .bad.
            if (JsonSerializer.Deserialize<AutoUpdateStore>(json ?? "", Json) is not { Version: 1 } s)
                return null;
            s.Settings ??= new AutoUpdateSettings();
            // The serializer fills these dictionaries with the default case-sensitive comparer;
            // rebuilding restores case-insensitive keys. Keys that differ only by case then throw,
            // and the catch turns that into null.
            s.Policies = new(s.Policies ?? new(), StringComparer.OrdinalIgnoreCase);
            s.OwnedPins = new(s.OwnedPins ?? new(), StringComparer.OrdinalIgnoreCase);
            s.Pending ??= new();
            // Entries without a key are dropped, because pending items are matched and removed by
            // key.
            s.Pending.RemoveAll(p => p is null || string.IsNullOrWhiteSpace(p.Key));
            s.Settings.DailyMinutes = Math.Clamp(s.Settings.DailyMinutes, 0, 1439);
            return s;
        }
        catch (Exception ex) { Diag.Silent("AutoUpdateStore.parse", ex); return null; }
    }

    public static AutoUpdateStore Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new AutoUpdateStore();
            var s = FromJson(File.ReadAllText(path));
            if (s != null) return s;
            // The unreadable file is set aside as .bad, replacing any older .bad, so the next save
            // does not overwrite it. Defaults are returned either way.
            try { File.Move(path, path + ".bad", true); } catch (Exception ex) { Diag.Silent("AutoUpdateStore.bad", ex); }
            Diag.Log("AutoUpdate", "Warn", "auto_update.json hong => doi ten .bad, mo trong");
        }
        catch (Exception ex) { Diag.Silent("AutoUpdateStore.load", ex); }
        return new AutoUpdateStore();
    }

    /// Ghi tạm rồi đổi tên — file không bị để lại ở trạng thái ghi dở.
    public bool Save(string path)
    {
        // A random suffix per call keeps two writers from sharing one temp file.
        string tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(tmp, ToJson());
            // Overwrite must be allowed because the target normally exists already.
            File.Move(tmp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            Diag.Log("AutoUpdate", "Warn", "auto_update.json: khong ghi duoc", ex);
            try { File.Delete(tmp); } catch (Exception) { }
            return false;
        }
    }

    /// Giữ mutex, đọc LẠI bản mới nhất trong khóa, áp change rồi ghi.
    /// Trả về (đã ghi được hay chưa, store sau khi đổi). Không giữ được khóa
    /// hoặc đọc lỗi thì vẫn áp change lên bản đọc được / bản mặc định nhưng không ghi.
    public static (bool saved, AutoUpdateStore store) Update(string path, Action<AutoUpdateStore> change, string mutexName, TimeSpan wait)
    {
        using var mutex = new Mutex(false, mutexName);
        bool owned;
        // AbandonedMutexException means the previous owner exited without releasing. This thread
        // now holds the mutex, so it carries on as owner.
        try { owned = mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { owned = true; }

        // Without the lock nothing is written. The change goes onto a private copy so the caller
        // still sees the intended state, with saved = false.
        if (!owned)
        {
            Diag.Log("AutoUpdate", "Warn", "auto_update.json: lock not acquired, update skipped");
            AutoUpdateStore copy = null;
            try
            {
                if (File.Exists(path))
                    copy = FromJson(ReadShared(path));
            }
            catch (Exception ex) { Diag.Silent("AutoUpdateStore.nolock-read", ex); }
            copy ??= new AutoUpdateStore();
            change(copy);
            return (false, copy);
        }

        try
        {
            AutoUpdateStore s;
            try
            {
                // Reading inside the lock picks up writes other processes made since this one last
                // loaded.
                s = File.Exists(path) ? FromJson(ReadShared(path)) : new AutoUpdateStore();
            }
            catch (Exception ex)
            {
                Diag.Log("AutoUpdate", "Warn", "auto_update.json: doc loi, khong ghi", ex);
                var fresh = new AutoUpdateStore();
                change(fresh);
                return (false, fresh);
            }
            // Null here means the file is corrupt. Load moves it to .bad and returns defaults, and
            // the save below replaces it with the changed defaults.
            s ??= Load(path);
            change(s);
            return (s.Save(path), s);
        }
        finally
        {
            // Reached only when the mutex is owned, since the unowned path returned before this
            // try.
            mutex.ReleaseMutex();
        }
    }

    /// Đọc file có thể đang bị phiên khác ghi: thử lại 4 lần, chờ 50/100/150/200ms.
    private static string ReadShared(string path)
    {
        // Attempts 0–3 sleep and retry. An IOException on attempt 4 propagates, as does any other
        // exception at once, so the worst-case wait is 500 ms.
        for (int attempt = 0; ; attempt++)
        {
            try { return File.ReadAllText(path); }
            catch (IOException) when (attempt < 4) { Thread.Sleep(50 * (attempt + 1)); }
        }
    }

    /// Thêm bản chờ mới, hoặc cập nhật tên/phiên bản của bản đã có cùng khóa.
    public void AddPending(PendingUpdate p)
    {
        // Keys match case-insensitively. An existing entry keeps its FoundUtc, so the first
        // detection time survives rediscovery.
        var e = Pending.FirstOrDefault(x => string.Equals(x.Key, p.Key, StringComparison.OrdinalIgnoreCase));
        if (e is null) { Pending.Add(p); return; }
        e.Name = p.Name; e.NameVi = p.NameVi; e.NameEn = p.NameEn;
        e.FromVersion = p.FromVersion; e.ToVersion = p.ToVersion;
    }
    public void RemovePending(string key) => Pending.RemoveAll(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
}
