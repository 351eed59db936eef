using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace SysInfoWpf.Services.Prefs;

/// <summary>
/// Kho tuỳ chọn của người dùng (prefs.json trong %AppData%\SysInfo): mỗi khoá trong PrefCatalog
/// là một giá trị JSON kèm đồng hồ sửa và trạng thái đồng bộ. Đọc lúc mở; ghi sau mỗi thay đổi
/// (gộp trong 300 ms) hoặc ngay khi Flush. Khoá ngoài danh mục hoặc giá trị danh mục không nhận
/// thì bị từ chối.
/// </summary>
public sealed class UserPrefs
{
    private static readonly Lazy<UserPrefs> _current = new(() => Load(PrefsFile.DefaultPath), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Kho của phiên chạy này.</summary>
    public static UserPrefs Current => _current.Value;

    /// <summary>Đồng hồ mặc định: mili-giây UTC.</summary>
    public static long DefaultClock() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private readonly object _gate = new();
    private PrefsDoc _doc;
    private readonly Timer _saveTimer;
    private bool _pending;
    /// <summary>False when the file could not be read: it is then never overwritten this run.</summary>
    private readonly bool _writable;
    private (DateTime, long) _diskStamp;

    public string FilePath { get; }

    /// <summary>The file came from another machine; its device-only values were dropped at load.</summary>
    public bool Rehomed { get; }

    public Func<long> Clock { get; set; } = DefaultClock;

    /// <summary>Phát sau khi một khoá đổi giá trị (tham số: khoá).</summary>
    public event Action<string>? Changed;

    private UserPrefs(string path, PrefsDoc doc, bool writable, bool rehomed)
    {
        FilePath = path;
        _doc = doc;
        _writable = writable;
        Rehomed = rehomed;
        _diskStamp = Stamp(path);
        _saveTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        try { AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush(); }
        catch (Exception ex) { Diag.Silent("Prefs.exitHook", ex); }
    }

    private static (DateTime, long) Stamp(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? (fi.LastWriteTimeUtc, fi.Length) : (DateTime.MinValue, -1);
        }
        catch (Exception) { return (DateTime.MinValue, -1); }
    }

    /// <summary>
    /// Reads the file (a corrupt one is set aside by PrefsFile.Read), runs the legacy imports,
    /// drops values the catalogue no longer accepts, and rehomes a file copied from another machine.
    /// </summary>
    public static UserPrefs Load(string path)
    {
        PrefsDoc doc;
        bool writable = true;
        try { doc = PrefsFile.Read(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file exists but cannot be read now: work from an empty store and leave the file
            // alone, so a passing lock never costs the user's settings.
            Diag.Log("Prefs", "Warn", "Không đọc được prefs.json: " + Diag.Reason(ex), ex);
            doc = new PrefsDoc();
            writable = false;
        }

        bool changed = false;
        try { changed |= PrefsMigrations.Migrate(doc, LegacySources.Default(), DefaultClock()); }
        catch (Exception ex) { Diag.Silent("Prefs.migrate", ex); }

        foreach (var k in doc.Items.Keys.ToList())
        {
            var def = PrefCatalog.Find(k);
            var v = doc.Items[k].V;
            if (def != null && v != null && !def.Accepts(v)) { doc.Items.Remove(k); changed = true; }
        }

        bool rehomed = false;
        var me = AppPaths.MachineTag;
        if (doc.Device.Length > 0 && me.Length > 0 && !string.Equals(doc.Device, me, StringComparison.OrdinalIgnoreCase))
        {
            PrefsMerge.Rehome(doc);
            rehomed = true;
            changed = true;
            Diag.Log("Prefs", "Info", "prefs.json đến từ máy khác (" + doc.Device + "): bỏ các tuỳ chọn riêng của máy đó.");
        }
        if (me.Length > 0 && doc.Device != me) { doc.Device = me; changed = true; }

        var p = new UserPrefs(path, doc, writable, rehomed);
        if (changed && writable) p.ScheduleSave();
        return p;
    }

    // ---------- reads ----------

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Có giá trị đã lưu (khác null) cho khoá.</summary>
    public bool Has(string key)
    {
        lock (_gate) return key != null && _doc.Items.TryGetValue(key, out var it) && it.V != null;
    }

    /// <summary>
    /// Giá trị của khoá; chưa lưu thì giá trị mặc định của danh mục, không có thì fallback. Giá
    /// trị không đổi được sang T cũng trả fallback.
    /// </summary>
    public T Get<T>(string key, T fallback = default!)
    {
        JsonNode? node = null;
        lock (_gate)
        {
            if (key != null && _doc.Items.TryGetValue(key, out var it) && it.V != null) node = it.V.DeepClone();
        }
        node ??= key == null ? null : PrefCatalog.Find(key)?.DefaultNode();
        if (node == null) return fallback;
        try
        {
            if (node is T direct) return direct;
            var v = node.Deserialize<T>(Json);
            return v is null ? fallback : v;
        }
        catch (Exception ex)
        {
            Diag.Silent("Prefs.get " + key, ex);
            return fallback;
        }
    }

    /// <summary>Bản sao toàn bộ tài liệu (sửa bản sao không ảnh hưởng kho).</summary>
    public PrefsDoc Snapshot()
    {
        lock (_gate) return _doc.Clone();
    }

    // ---------- writes ----------

    /// <summary>
    /// Ghi một giá trị (null = xoá). false khi khoá không có trong danh mục hoặc giá trị bị từ
    /// chối; ghi trùng giá trị cũ vẫn là true.
    /// </summary>
    public bool Set<T>(string key, T value)
    {
        if (!PrefCatalog.IsValidKey(key)) return false;
        var def = PrefCatalog.Find(key);
        if (def == null) { Diag.Silent("Prefs.set unknown key " + key, null); return false; }
        JsonNode? node;
        try { node = value is JsonNode jn ? jn.DeepClone() : JsonSerializer.SerializeToNode(value, Json); }
        catch (Exception ex) { Diag.Silent("Prefs.set " + key, ex); return false; }
        if (!def.Accepts(node)) return false;
        lock (_gate)
        {
            _doc.Items.TryGetValue(key, out var old);
            if (old != null && JsonNode.DeepEquals(old.V, node)) return true;
            if (old == null && node == null) return true;
            _doc.Items[key] = new PrefItem
            {
                V = node,
                T = Math.Max(Clock(), (old?.T ?? 0) + 1),
                Rev = old?.Rev ?? 0,
                // Only synced prefs carry an intent to publish.
                Dirty = def.Scope == PrefScope.Sync,
                Blocked = false,
            };
        }
        ScheduleSave();
        Raise(key);
        return true;
    }

    /// <summary>Xoá giá trị đã lưu (về mặc định). A synced key leaves a tombstone to publish.</summary>
    public void Reset(string key)
    {
        if (key == null) return;
        bool changed;
        lock (_gate)
        {
            if (!_doc.Items.TryGetValue(key, out var old)) return;
            changed = old.V != null;
            var def = PrefCatalog.Find(key);
            if (def?.Scope == PrefScope.Sync)
                _doc.Items[key] = new PrefItem { V = null, T = Math.Max(Clock(), old.T + 1), Rev = old.Rev, Dirty = changed || old.Dirty };
            else
                _doc.Items.Remove(key);
        }
        ScheduleSave();
        if (changed) Raise(key);
    }

    /// <summary>Sửa trực tiếp tài liệu dưới khoá (đồng bộ, đăng nhập…); change trả về các khoá đã đổi.</summary>
    public List<string> Mutate(Func<PrefsDoc, List<string>?> change)
    {
        List<string> keys;
        lock (_gate) keys = change?.Invoke(_doc) ?? new List<string>();
        ScheduleSave();
        foreach (var k in keys.Distinct(StringComparer.Ordinal)) Raise(k);
        return keys;
    }

    private void Raise(string key)
    {
        try { Changed?.Invoke(key); }
        catch (Exception ex) { Diag.Silent("Prefs.changed " + key, ex); }
    }

    private void ScheduleSave()
    {
        if (!_writable) return;
        lock (_gate) _pending = true;
        try { _saveTimer.Change(300, Timeout.Infinite); }
        catch (ObjectDisposedException) { Flush(); }
    }

    /// <summary>
    /// Ghi ngay các thay đổi đang chờ. If another process rewrote the file meanwhile, its newer
    /// values are merged in first (PrefsMerge.MergeDisk).
    /// </summary>
    public void Flush()
    {
        if (!_writable) return;
        List<string>? fromDisk = null;
        lock (_gate)
        {
            if (!_pending) return;
            try
            {
                var stamp = Stamp(FilePath);
                if (stamp != _diskStamp && stamp.Item2 >= 0)
                {
                    try { fromDisk = PrefsMerge.MergeDisk(_doc, PrefsFile.Read(FilePath), takeHeader: false); }
                    catch (Exception ex) { Diag.Silent("Prefs.mergeDisk", ex); }
                }
                PrefsFile.Write(FilePath, _doc);
                _diskStamp = Stamp(FilePath);
                _pending = false;
            }
            catch (Exception ex)
            {
                Diag.Log("Prefs", "Warn", "Không ghi được prefs.json: " + Diag.Reason(ex), ex);
            }
        }
        if (fromDisk != null) foreach (var k in fromDisk) Raise(k);
    }
}
