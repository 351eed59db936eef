/*
 * Turns the live user prefs, tray images and the profile library into a settings file model, and
 * applies such a model back in chosen groups. Capture and Write produce files, Open loads them,
 * and Preview compares a model with a fresh prefs snapshot one group at a time. Apply holds _gate,
 * reruns Preview, takes a rotating backup, then writes images and library files, applies the
 * external keys, mutates Prefs and pushes tray icons, in that order. Undo, ResetDefaults and
 * ApplySeed all go through Apply, while a debounced timer driven by Prefs.Changed writes the
 * auto-save file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Services.SettingsFile;

/// <summary>Xuất/nhập Cài đặt: chụp, xem trước, áp theo nhóm, sao lưu (giữ 10 bản), hoàn tác, tệp mồi và tự lưu vào tệp.</summary>
public sealed class SettingsFileService : IDisposable
{
    /// <summary>
    /// A process-wide slot for a shared instance; nothing in this class assigns it.
    /// </summary>
    public static SettingsFileService? Current { get; set; }

    /// <summary>
    /// Backup deletes every file that Backups lists after the first 10, so the 10 newest are kept.
    /// </summary>
    public const int KeepBackups = 10;
    /// <summary>
    /// This is the size limit for one decoded tray image in WriteImages: 1,048,576 bytes. Empty
    /// images are rejected too.
    /// </summary>
    private const int MaxImageBytes = 1024 * 1024;
    /// <summary>
    /// Chooses the Vietnamese or English text from LanguageManager.IsEnglish at the moment of the
    /// call, so results follow the current language.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Accepts only a bare file name of 1–96 letters, digits, '_', '.' or '-' ending in .png, with
    /// no path separators. Combining it with TrayImageDir therefore names a file directly inside
    /// that folder.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeImage = new(@"^[A-Za-z0-9_.\-]{1,96}\.png$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Applies the same bare-name rule to profile files read from or written to LibraryDir, ending
    /// in .json.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeLibrary = new(@"^[A-Za-z0-9_.\-]{1,96}\.json$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// These keys hold folder paths. Block checks them against DirectoryExists on this PC.
    /// </summary>
    private static readonly string[] PathKeys = { "office.cache_dir", "tech.shared_cache_dir" };

    public UserPrefs Prefs { get; }
    /// <summary>
    /// Preview compares this value with the model's Device to decide whether a file comes from this
    /// PC.
    /// </summary>
    public string Machine { get; }
    /// <summary>
    /// When this is null or empty, Backup returns null, so every Apply fails before changing
    /// anything.
    /// </summary>
    public string BackupDir { get; }
    /// <summary>Thư mục ảnh tùy chỉnh của khay.</summary>
    public string? TrayImageDir { get; set; }
    /// <summary>Thư mục thư viện hồ sơ “PC mới”.</summary>
    public string? LibraryDir { get; set; }
    /// <summary>Mẫu biểu tượng khay hiện tại. Ném lỗi ⇒ bỏ qua.</summary>
    public Func<IDictionary<string, string>?>? TrayIcons { get; set; }
    /// <summary>Đặt mẫu biểu tượng khay (bản đầy đủ, kèm ảnh). Ném lỗi ⇒ bỏ qua.</summary>
    public Action<IDictionary<string, string>>? ApplyTrayIcons { get; set; }
    /// <summary>Chuẩn hoá ảnh trước khi ghi: ném/null ⇒ từ chối ảnh đó. Không đặt ⇒ chỉ nhận PNG.</summary>
    public Func<byte[], byte[]>? NormalizeImage { get; set; }
    /// <summary>Áp riêng khoá ui.start_with_windows / autoupd.enabled: trả false nếu HĐH từ chối. Null ⇒ coi là áp được.</summary>
    public Func<string, bool, bool>? ApplyExternal { get; set; }
    /// <summary>Toạ độ (x,y) còn nằm trên màn hình của máy này.</summary>
    public Func<long, long, bool>? PointOnScreen { get; set; }
    /// <summary>Phiên bản ứng dụng ghi vào tệp (metadata.app).</summary>
    public string? AppVersion { get; set; } = "";
    /// <summary>Đồng hồ dùng cho dấu thời gian của mục cài đặt.</summary>
    public Func<long> Clock { get; set; } = UserPrefs.DefaultClock;
    /// <summary>Thư mục còn tồn tại? (mặc định Directory.Exists).</summary>
    public Func<string, bool> DirectoryExists { get; set; } = System.IO.Directory.Exists;
    /// <summary>Đường dẫn tệp mồi; tự lưu đúng vào tệp này thì cập nhật dấu băm mồi.</summary>
    public string? SeedPath { get; set; }

    /// <summary>
    /// This note is set by Note; an empty pair means there is nothing to report.
    /// </summary>
    public string AutoSaveNoteVi { get; private set; } = "";
    public string AutoSaveNoteEn { get; private set; } = "";
    public string AutoSaveNote => L(AutoSaveNoteVi, AutoSaveNoteEn);
    /// <summary>
    /// Set only by a successful AutoSaveTick. The manual Save does not set it.
    /// </summary>
    public DateTime? LastAutoSaveLocal { get; private set; }
    public DateTime? LastApplyLocal { get; private set; }
    public string LastApplyLabel { get; private set; } = "";
    /// <summary>
    /// ApplySeed sets this only for Applied or Error; a None result leaves the previous value in
    /// place.
    /// </summary>
    public SeedOutcome LastSeed { get; private set; }
    public string LastSeedErrorVi { get; private set; } = "";
    public string LastSeedErrorEn { get; private set; } = "";
    /// <summary>Ghi chú tự lưu đã đổi.</summary>
    public event Action? AutoSaveChanged;

    // Apply giữ khoá này suốt thân hàm.
    private readonly object _gate = new();

    /// <summary>
    /// prefs is required. A null machine becomes "", and since Preview needs a non-empty Device
    /// match, such a service never treats file sources as the same machine.
    /// </summary>
    public SettingsFileService(UserPrefs prefs, string machine, string backupDir)
    {
        Prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        Machine = machine ?? "";
        BackupDir = backupDir;
    }

    /// <summary>Chụp cài đặt hiện tại thành tệp + ảnh khay + thư viện hồ sơ.</summary>
    public SettingsFileModel Capture(string label = "")
    {
        // If the icon provider throws, this gives null, and no images are collected.
        IDictionary<string, string>? icons = SafeCall(TrayIcons);
        // Image names compare case-insensitively, so two icons that use the same picture store it
        // once.
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (icons != null && !string.IsNullOrEmpty(TrayImageDir))
            foreach (var v in icons.Values)
            {
                // ImageOf pulls the image name out of an icon value; an empty result means the
                // icon has no image.
                var n = SettingsFileFormat.ImageOf(v);
                if (n.Length == 0 || images.ContainsKey(n) || !SafeImage.IsMatch(n)) continue;
                try
                {
                    var p = System.IO.Path.Combine(TrayImageDir!, n);
                    // A missing image file is skipped without a log entry. A read error is logged,
                    // and capture carries on with the other images.
                    if (System.IO.File.Exists(p)) images[n] = System.IO.File.ReadAllBytes(p);
                }
                catch (Exception ex) { Diag.Silent("SettingsFile.image", ex); }
            }

        // The same snapshot feeds Build and ReadLibrary, so the library filter matches the prefs
        // written into the file.
        var snap = Prefs.Snapshot();
        return SettingsFileFormat.Build(snap, Machine, AppVersion, label, DateTime.UtcNow, icons, images, ReadLibrary(snap));
    }

    /// <summary>Hồ sơ trong thư viện chưa có mục tương ứng trong cài đặt — giữ nguyên văn bản tệp.</summary>
    Dictionary<string, string> ReadLibrary(PrefsDoc snap)
    {
        var r = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without a library folder the file carries no library entries.
        if (string.IsNullOrEmpty(LibraryDir) || !System.IO.Directory.Exists(LibraryDir)) return r;
        try
        {
            foreach (var path in System.IO.Directory.GetFiles(LibraryDir!, "*.json"))
            {
                var name = System.IO.Path.GetFileName(path);
                if (!SafeLibrary.IsMatch(name)) continue;
                var text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                var parsed = ProfileFormat.Parse(text);
                if (parsed.Profile == null || parsed.Status == ProfileOpenStatus.Rejected) continue;
                // A profile is kept verbatim only when its pref key, from ProfileSync.KeyFor, is
                // absent or null. Profiles already stored in prefs are therefore not carried
                // twice. Any exception ends the scan and returns what was gathered so far.
                if (!snap.Items.TryGetValue(ProfileSync.KeyFor(parsed.Profile.Name), out var it) || it.V == null) r[name] = text;
            }
        }
        catch (Exception ex) { Diag.Silent("SettingsFile.library", ex); }
        return r;
    }

    /// <summary>Lưu ra tệp chọn. Trả null nếu thành công; nếu lỗi trả chuỗi mô tả.</summary>
    public (string Vi, string En)? Save(string path, string label = "") => Write(path, Capture(label));

    /// <summary>
    /// Writes a model built elsewhere, with the same temp-then-replace steps as Save.
    /// </summary>
    public static (string Vi, string En)? WriteFile(string path, SettingsFileModel m) => Write(path, m);

    /// <summary>
    /// Returns null on success, or a Vietnamese/English message pair. Errors never propagate out of
    /// this method.
    /// </summary>
    static (string, string)? Write(string path, SettingsFileModel m)
    {
        try
        {
            // GetFullPath ensures that a bare relative name still has a parent directory to
            // create.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
            var tmp = path + ".tmp";
            // The content goes to path + ".tmp" first, as UTF-8 without a byte order mark. The
            // Move with overwrite then swaps it in, so a failed serialize or write leaves the
            // existing target untouched.
            System.IO.File.WriteAllText(tmp, SettingsFileFormat.Serialize(m), new System.Text.UTF8Encoding(false));
            System.IO.File.Move(tmp, path, true);
            return null;
        }
        catch (Exception ex)
        {
            Diag.Silent("SettingsFile.write", ex);
            return ("Không ghi được tệp: " + ex.Message, "Could not write the file: " + ex.Message);
        }
    }

    /// <summary>
    /// Never throws: a missing file, a file over 2 × 1024 × 1024 = 2,097,152 bytes, or any read
    /// error becomes Rejected with reasons in both languages. Parsing is left to
    /// SettingsFileFormat.
    /// </summary>
    public static SettingsFileOpen Open(string path)
    {
        try
        {
            var fi = new System.IO.FileInfo(path ?? "");
            if (!fi.Exists) return new() { Status = SettingsOpenStatus.Rejected, ReasonVi = "Không tìm thấy tệp.", ReasonEn = "File not found." };
            if (fi.Length > 2L * 1024 * 1024)
                return new() { Status = SettingsOpenStatus.Rejected, ReasonVi = "Tệp lớn hơn 2 MB, không phải hồ sơ cài đặt.", ReasonEn = "The file is larger than 2 MB and is not a settings profile." };
            return SettingsFileFormat.Parse(System.IO.File.ReadAllText(fi.FullName, System.Text.Encoding.UTF8));
        }
        catch (Exception ex)
        {
            Diag.Silent("SettingsFile.open", ex);
            return new() { Status = SettingsOpenStatus.Rejected, ReasonVi = "Không đọc được tệp: " + ex.Message, ReasonEn = "Could not read the file: " + ex.Message };
        }
    }

    /// <summary>Giá trị tray.icon* bỏ phần ảnh: chỉ giữ 5 trường đầu.</summary>
    static JsonNode? Strip(string key, JsonNode? v)
    {
        // Null values, keys outside tray.icon* and non-string values pass through unchanged.
        if (v == null || !key.StartsWith("tray.icon", StringComparison.Ordinal) ||
            !v.AsValue().TryGetValue<string>(out var z)) return v;
        var p = z.Split('|');
        // For example, "a|b|c|d|e|pic.png" becomes "a|b|c|d|e|". A value with fewer than 5 fields
        // is returned as is.
        return p.Length >= 5 ? JsonValue.Create(string.Join("|", p.Take(5)) + "|") : v;
    }

    /// <summary>
    /// Builds one PreviewGroup per known group. Each key present in the file or set on this PC
    /// becomes Same, Change or Blocked, and the counters record file keys that are unsupported or
    /// fail PrefCatalog validation.
    /// </summary>
    public SettingsPreview Preview(SettingsFileModel m, SettingsSource source, Func<string, bool>? keyFilter = null)
    {
        var snap = Prefs.Snapshot();
        // Backups and defaults always count as this machine. A file with an empty Device never
        // does.
        var same = source is SettingsSource.Backup or SettingsSource.Defaults
            || (m.Device.Length > 0 && m.Device == Machine); // mẫu rỗng: không xác minh được ⇒ coi là “tệp từ máy khác”
        var pv = new SettingsPreview { Model = m, Source = source, SameMachine = same };

        var icons = SafeCall(TrayIcons);

        foreach (var g in SettingsGroups.Groups)
        {
            // Account sources never show the machine group, so they can never change it.
            if (source == SettingsSource.Account && g.Id == "machine") continue; // nhóm máy không đi qua tài khoản
            var pg = new PreviewGroup { Group = g, Damaged = m.BadGroups.Contains(g.Id) };
            var filePrefs = m.PrefsOf(g.Id) ?? new JsonObject();
            // These counts of images and library entries let a group show up even when it has no
            // pref keys.
            pg.Images = (m.Groups[g.Id]?["images"] as JsonObject)?.Count ?? 0;
            pg.Library = (m.Groups[g.Id]?["library"] as JsonObject)?.Count ?? 0;

            // An ordinal sorted set removes duplicate keys and keeps items in key order.
            var keys = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var kv in filePrefs)
            {
                var rule = SettingsGroups.Rule(kv.Key);
                // Unknown keys, class C or D keys and keys whose rule names another group count as
                // Unsupported even when keyFilter would have excluded them.
                if (rule == null || rule.Class is SettingClass.C or SettingClass.D || rule.Group != g.Id) { pv.Unsupported++; continue; }
                if (keyFilter != null && !keyFilter(kv.Key)) continue;
                // A value the catalog rejects is counted as Invalid and is not listed.
                if (!PrefCatalog.Find(kv.Key).Accepts(kv.Value)) { pv.Invalid++; continue; }
                keys.Add(kv.Key);
            }
            // Khoá máy này có mà tệp không mang cũng được liệt kê (giá trị mới rỗng).
            foreach (var kv in snap.Items)
            {
                // A null value in the snapshot counts as unset, so it is not listed as a key that
                // exists only on this PC.
                if (kv.Value.V == null) continue;
                var rule = SettingsGroups.Rule(kv.Key);
                if (rule == null || rule.Class is SettingClass.C or SettingClass.D || rule.Group != g.Id) continue;
                if (keyFilter != null && !keyFilter(kv.Key)) continue;
                // A key known only to this PC is listed with New null, which makes it a Change to
                // null unless the current value is also null.
                if (!filePrefs.ContainsKey(kv.Key)) keys.Add(kv.Key);
            }

            foreach (var key in keys)
            {
                var nv = filePrefs[key]?.DeepClone();
                var cv = (snap.Items.TryGetValue(key, out var it) ? it.V : null)?.DeepClone();
                // Prefs store icon values without the image part, so the file value is stripped
                // before comparing.
                var eq = JsonNode.DeepEquals(cv, Strip(key, nv));
                if (eq && key.StartsWith("tray.icon", StringComparison.Ordinal))
                {
                    var n = SettingsFileFormat.ImageOf((string?)nv);
                    // If the text matches but the file names an image the current tray icon does
                    // not use, the item becomes a Change so the picture can still be applied.
                    if (n is { Length: > 0 } && icons != null && (!icons.TryGetValue(key, out var cn) || SettingsFileFormat.ImageOf(cn) != n)) eq = false;
                }
                var item = new PreviewItem { Key = key, Label = SettingsGroups.LabelOf(key), Current = cv, New = nv, State = eq ? PreviewItemState.Same : PreviewItemState.Change };
                // Only changes to the machine group from another PC are checked for blocking.
                if (item.State == PreviewItemState.Change && !same && g.Id == "machine") Block(item, filePrefs);
                pg.Items.Add(item);
            }
            // Damaged groups, groups with no changes, and the machine group from another PC start
            // unchecked.
            pg.DefaultChecked = !pg.Damaged && pg.Changes > 0 && (g.Id != "machine" || same);
            // A group with no items, images, library entries or damage is left out of the preview.
            if (pg.Items.Count > 0 || pg.Images > 0 || pg.Library > 0 || pg.Damaged) pv.Groups.Add(pg);
        }
        return pv;
    }

    /// <summary>
    /// Marks a machine-group change as Blocked when it cannot hold on this PC. Items that pass
    /// every check keep their Change state.
    /// </summary>
    void Block(PreviewItem item, JsonObject filePrefs)
    {
        void No(string vi, string en) { item.State = PreviewItemState.Blocked; item.BlockVi = vi; item.BlockEn = en; }
        // Thư mục đích không tồn tại trên máy này ⇒ chặn.
        if (Array.IndexOf(PathKeys, item.Key) >= 0 && item.New is JsonValue pv && pv.TryGetValue<string>(out var p) && p.Length > 0)
        {
            bool exists;
            try { exists = DirectoryExists(p); }
            catch (Exception) { exists = false; }
            if (!exists) No("Thư mục " + p + " không có trên máy này", "Folder " + p + " does not exist on this PC");
            return;
        }
        // Turning auto-update on from another PC is always blocked, while turning it off is
        // allowed.
        if (item.Key == "autoupd.enabled" && item.New is JsonValue nv && nv.TryGetValue<bool>(out var b) && b)
            No("Máy này phải tự bật và đồng ý tự cập nhật", "Turn on and agree to auto-update on this PC yourself");
        if (PointOnScreen != null && item.Key.StartsWith("tray.", StringComparison.Ordinal) &&
            (item.Key.EndsWith("_x", StringComparison.Ordinal) || item.Key.EndsWith("_y", StringComparison.Ordinal)))
        {
            // Both coordinates come from the file. For example, "tray.win_x" gives the base
            // "tray.win", so "tray.win_x" and "tray.win_y" are read. If either is missing, nothing
            // is blocked.
            var baseKey = item.Key[..^2];
            var x = (long?)filePrefs[baseKey + "_x"];
            var y = (long?)filePrefs[baseKey + "_y"];
            if (x != null && y != null && !PointOnScreen(x.Value, y.Value))
                No("Vị trí nằm ngoài màn hình của máy này", "The position is off this PC's screen");
        }
    }

    // --- Áp (tự chụp bản sao lưu trước) ---

    /// <summary>Áp các nhóm trong <paramref name="groups"/> (Null ⇒ không nhóm nào; nhóm hỏng bị bỏ). Trả về kết quả tóm tắt.</summary>
    public ApplyResult Apply(SettingsFileModel m, IEnumerable<string>? groups, SettingsSource source, string label = "")
    {
        // The whole body runs under _gate, so concurrent applies take turns. Preview is rerun
        // inside the lock so its decisions match prefs as they are now, not as the caller saw
        // them.
        lock (_gate)
        {
        var res = new ApplyResult();
        // Xem trước lại trong khoá.
        var pv = Preview(m, source);
        // A null groups argument chooses nothing, but a backup is still taken and Ok is still set.
        var chosen = new HashSet<string>(groups ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        // Damaged groups are dropped even when the caller chose them.
        var use = pv.Groups.Where(g => chosen.Contains(g.Group.Id) && !g.Damaged).ToList();
        res.BackupPath = Backup();
        // Without a backup nothing is written, and Ok stays false.
        if (res.BackupPath == null) { res.ErrorVi = "Không tạo được bản sao lưu cài đặt hiện tại nên chưa áp gì."; res.ErrorEn = "Could not back up the current settings, so nothing was applied."; return res; }

        var badImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Images are written before prefs change, so badImages is ready when icon values are
        // decided below.
        if (use.Any(g => g.Group.Id == "tray")) WriteImages(m, badImages);
        if (use.Any(g => g.Group.Id == "newpc")) WriteLibrary(m);

        // Only Change items are applied; Same and Blocked items are skipped.
        var items = use.SelectMany(g => g.Items).Where(i => i.State == PreviewItemState.Change).ToList();
        // ToList is needed here because the loop removes entries from items. The value is true
        // only for a JSON true; any other value asks the OS to turn the feature off.
        foreach (var it in items.Where(i => i.Key is "ui.start_with_windows" or "autoupd.enabled").ToList())
        {
            var v = (it.New as JsonValue) is { } q && q.TryGetValue<bool>(out var bb) && bb;
            var ok = false;
            // A missing ApplyExternal counts as success. A false result or an exception drops the
            // key into NotApplied.
            try { ok = ApplyExternal == null || ApplyExternal(it.Key, v); } catch (Exception ex) { Diag.Silent("SettingsFile.external " + it.Key, ex); ok = false; }
            if (!ok) { items.Remove(it); res.NotApplied.Add(it.Key); }
        }

        var fullIcons = new Dictionary<string, string>(StringComparer.Ordinal); // bản đầy đủ (kèm ảnh) để đặt lên khay
        var now = Clock();
        // The language is read before and after the change, so a switch made by this apply can be
        // reported.
        var langBefore = Prefs.Get<string>("ui.language", null!);
        Prefs.Mutate(doc =>
        {
            var changed = new List<string>();
            foreach (var it in items)
            {
                var def = PrefCatalog.Find(it.Key);
                var v = it.New?.DeepClone();
                if (v != null && it.Key.StartsWith("tray.icon", StringComparison.Ordinal))
                {
                    var n = SettingsFileFormat.ImageOf((string)v!);
                    // When the image was written, the tray gets the full value with its image.
                    if (n.Length > 0 && !badImages.Contains(n)) fullIcons[it.Key] = (string)v!;
                    v = Strip(it.Key, v); // cài đặt chỉ giữ phần không kèm ảnh
                    // When the image failed, the tray gets the stripped value, so the icon is set
                    // without the picture.
                    if (n.Length > 0 && badImages.Contains(n)) fullIcons[it.Key] = (string)v!; // ảnh hỏng ⇒ đặt bản đã bỏ ảnh
                }
                // Validation runs on the stripped value, which is the one actually stored.
                if (!def.Accepts(v)) { res.NotApplied.Add(it.Key); continue; }
                doc.Items.TryGetValue(it.Key, out var prev);
                // The timestamp always moves forward: with a previous T of 1000 and a clock
                // reading of 900, T becomes 1001. Rev is kept as it was, and only Sync-scope keys
                // are marked Dirty.
                doc.Items[it.Key] = new PrefItem { V = v, T = Math.Max(now, (prev?.T ?? 0) + 1), Rev = prev?.Rev ?? 0, Dirty = def.Scope == PrefScope.Sync };
                changed.Add(it.Key);
            }
            res.Applied = changed.Count;
            return changed;
        });
        // Tray icons are pushed only after prefs are stored, and a throwing callback does not fail
        // the apply.
        if (fullIcons.Count > 0) { try { ApplyTrayIcons?.Invoke(fullIcons); } catch (Exception ex) { Diag.Silent("SettingsFile.trayIcons", ex); } }

        var langAfter = Prefs.Get<string>("ui.language", null!);
        if (langAfter != null && langAfter != langBefore) res.LanguageChangedTo = langAfter;
        // Ok means prefs were written; keys in NotApplied may still be listed.
        res.Ok = true;
        LastApplyLocal = DateTime.Now;
        LastApplyLabel = label ?? "";
        return res;
        }
    }

    /// <summary>
    /// Each image that is not written for any reason has its name added to bad. Unlike library
    /// files, existing images are overwritten.
    /// </summary>
    void WriteImages(SettingsFileModel m, HashSet<string> bad)
    {
        if (m.Groups["tray"]?["images"] is not JsonObject imgs || string.IsNullOrEmpty(TrayImageDir)) return;
        foreach (var kv in imgs)
        {
            try
            {
                if (!SafeImage.IsMatch(kv.Key) || kv.Value is not JsonValue v || !v.TryGetValue<string>(out var b64)) { bad.Add(kv.Key); continue; }
                var data = Convert.FromBase64String(b64);
                // An image that decodes to 0 bytes or to more than MaxImageBytes is rejected.
                if (data.Length == 0 || data.Length > MaxImageBytes) { bad.Add(kv.Key); continue; }
                // When NormalizeImage is set it decides alone, and a null return rejects the
                // image. Without it, only data starting with the PNG signature is written.
                data = NormalizeImage != null ? NormalizeImage(data) : (IsPng(data) ? data : null);
                if (data == null) { bad.Add(kv.Key); continue; }
                System.IO.Directory.CreateDirectory(TrayImageDir!);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(TrayImageDir!, kv.Key), data);
            }
            catch (Exception ex) { Diag.Silent("SettingsFile.writeImage", ex); bad.Add(kv.Key); }
        }
    }
    /// <summary>
    /// Checks the first four bytes of the PNG signature and requires more than 8 bytes in total.
    /// </summary>
    static bool IsPng(byte[] d) => d.Length > 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47;

    /// <summary>
    /// Writes profile files from the newpc group into LibraryDir. Entries that fail are skipped,
    /// and nothing reports them back to Apply.
    /// </summary>
    void WriteLibrary(SettingsFileModel m)
    {
        if (m.Groups["newpc"]?["library"] is not JsonObject lib || string.IsNullOrEmpty(LibraryDir)) return;
        foreach (var kv in lib)
        {
            try
            {
                if (!SafeLibrary.IsMatch(kv.Key) || kv.Value is not JsonObject o) continue;
                // Writes the object out again as indented JSON with relaxed escaping, then checks
                // it with the same parser used when reading the library.
                var text = o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                if (ProfileFormat.Parse(text).Status == ProfileOpenStatus.Rejected) continue;
                var path = System.IO.Path.Combine(LibraryDir!, kv.Key);
                // A profile that already exists in the library is never replaced.
                if (System.IO.File.Exists(path)) continue; // không đè bản đã có
                System.IO.Directory.CreateDirectory(LibraryDir!);
                System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { Diag.Silent("SettingsFile.writeLibrary", ex); }
        }
    }

    /// <summary>Chụp bản sao lưu vào BackupDir (xoay vòng 10). Trả về đường dẫn (Null nếu lỗi).</summary>
    public string? Backup()
    {
        // Any failure returns null, which makes Apply stop before changing anything.
        try
        {
            if (string.IsNullOrEmpty(BackupDir)) return null;
            System.IO.Directory.CreateDirectory(BackupDir!);
            // The stamp uses local time to the second. A clash adds -2, -3 and so on, for example
            // before-<stamp>-2.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var path = System.IO.Path.Combine(BackupDir!, "before-" + stamp + ".qa98settings");
            for (var i = 2; System.IO.File.Exists(path); i++)
                path = System.IO.Path.Combine(BackupDir!, "before-" + stamp + "-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".qa98settings");
            // The backup is a full Capture, including images and library, written with the
            // temp-then-replace steps.
            if (Write(path, Capture(L("Bản sao lưu tự động", "Automatic backup"))) != null) return null;
            // Rotation runs only after a successful write. A file that cannot be deleted is logged
            // and stays.
            foreach (var old in Backups().Skip(KeepBackups)) { try { System.IO.File.Delete(old); } catch (Exception ex) { Diag.Silent("SettingsFile.rotate", ex); } }
            return path;
        }
        catch (Exception ex) { Diag.Silent("SettingsFile.backup", ex); return null; }
    }

    /// <summary>Danh sách bản sao lưu, mới trước.</summary>
    public List<string> Backups()
    {
        try
        {
            if (!System.IO.Directory.Exists(BackupDir)) return new();
            // Newest last-write time comes first, and ties fall back to the file name.
            return new System.IO.DirectoryInfo(BackupDir).GetFiles("before-*.qa98settings")
                .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal).Select(f => f.FullName).ToList();
        }
        catch (Exception ex) { Diag.Silent("SettingsFile.backups", ex); return new(); }
    }

    /// <summary>Hoàn tác: bản sao lưu gần nhất (hoặc tệp chỉ định) ⇒ áp mọi nhóm.</summary>
    public ApplyResult Undo(string? backupPath = null)
    {
        // With no path given, the newest backup is used. A missing, rejected or unparsable file
        // ends in the error result.
        backupPath ??= Backups().FirstOrDefault();
        var m = backupPath == null ? null : Open(backupPath)?.Model;
        if (m == null) return new ApplyResult { ErrorVi = "Không có bản sao lưu dùng được.", ErrorEn = "No usable backup." };
        // Backup sources count as the same machine, so the machine group is included. Apply takes
        // a fresh backup first, which then becomes the newest backup.
        return Apply(m, SettingsGroups.Groups.Select(g => g.Id), SettingsSource.Backup, L("Hoàn tác", "Undo"));
    }

    /// <summary>Đưa các nhóm đã chọn về mặc định.</summary>
    public ApplyResult ResetDefaults(IEnumerable<string> groups) => Apply(new SettingsFileModel { Device = Machine }, groups, SettingsSource.Defaults, L("Mặc định", "Defaults"));

    // --- Tệp mồi ---

    /// <summary>Áp tệp mồi. Bỏ qua khi không có tệp hoặc tệp không đổi so với lần áp trước (trừ khi <paramref name="force"/>);
    /// lỗi được ghi vào LastSeed.</summary>
    public SeedOutcome ApplySeed(string path, bool force = false)
    {
        // The hash in settingsfile.seed_hash stops an unchanged seed from being applied twice. It
        // is stored and flushed only after a successful Apply.
        try
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return SeedOutcome.None;
            var open = Open(path);
            if (open.Model == null) { Diag.Log("SettingsFile", "Warn", "Tệp mồi hỏng / sai phiên bản: " + open.ReasonVi); LastSeed = SeedOutcome.Error; LastSeedErrorVi = open.ReasonVi; LastSeedErrorEn = open.ReasonEn; return SeedOutcome.Error; }
            if (!force && open.Model.Sha256 == Prefs.Get("settingsfile.seed_hash", "")) return SeedOutcome.None;
            var pv = Preview(open.Model, SettingsSource.Seed);
            // Undamaged groups are chosen, and the machine group only when the seed was made on
            // this PC.
            var groups = pv.Groups.Where(g => !g.Damaged && (g.Group.Id != "machine" || pv.SameMachine)).Select(g => g.Group.Id);
            var res = Apply(open.Model, groups, SettingsSource.Seed, open.Model.Label);
            if (!res.Ok) { LastSeed = SeedOutcome.Error; LastSeedErrorVi = res.ErrorVi; LastSeedErrorEn = res.ErrorEn; return SeedOutcome.Error; }
            Prefs.Set("settingsfile.seed_hash", open.Model.Sha256); // ghi nhớ tệp mồi đã áp
            Prefs.Flush();
            LastSeed = SeedOutcome.Applied;
            return SeedOutcome.Applied;
        }
        catch (Exception ex) { Diag.Silent("SettingsFile.seed", ex); LastSeed = SeedOutcome.Error; LastSeedErrorVi = ex.Message; LastSeedErrorEn = ex.Message; return SeedOutcome.Error; }
    }

    // --- Tự lưu vào tệp ---

    public bool AutoSaveOn => Prefs.Get("settingsfile.autosave", false);
    /// <summary>
    /// Both properties read prefs on every access, so they always reflect the latest stored values.
    /// </summary>
    public string AutoSavePath => Prefs.Get("settingsfile.path", "");

    /// <summary>Bật (ghi thử trước) — lỗi ⇒ trả mô tả và không bật.</summary>
    public (string Vi, string En)? EnableAutoSave(string path)
    {
        // A test write must succeed before the path is stored and auto-save is turned on. The
        // failure count and the note are cleared.
        var w = WriteAuto(path);
        if (w != null) return w;
        Prefs.Set("settingsfile.path", path);
        Prefs.Set("settingsfile.autosave", true);
        _autoFails = 0; Note("", "");
        return null;
    }

    /// <summary>
    /// Disarms any pending tick but keeps the stored path.
    /// </summary>
    public void DisableAutoSave() { Prefs.Set("settingsfile.autosave", false); _autoTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); }

    System.Threading.Timer? _autoTimer;
    int _autoFails;
    bool _disposed;

    /// <summary>
    /// Runs only once. The timer starts disarmed, and every relevant pref change re-arms it for
    /// delayMs. With 5000 ms, edits at 0 s and 3 s lead to one save at about 8 s. The handler is
    /// never detached; the _disposed flag stops it instead.
    /// </summary>
    public void StartAutoSave(int delayMs = 5000)
    {
        if (_autoTimer != null) return;
        _autoTimer = new System.Threading.Timer(_ => AutoSaveTick(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        Prefs.Changed += key =>
        {
            // settingsfile.* keys are ignored, so writing seed_hash or the auto-save flag never
            // triggers a save.
            if (_disposed || key.StartsWith("settingsfile.", StringComparison.Ordinal) || !SettingsGroups.InFile(key) || !AutoSaveOn) return;
            _autoTimer.Change(delayMs, System.Threading.Timeout.Infinite); // mỗi thay đổi mới ⇒ dời lịch lưu
        };
    }

    /// <summary>
    /// A success clears the failure count and the note. A failure retries after a fixed 5000 ms,
    /// and the third failure in a row turns auto-save off.
    /// </summary>
    public void AutoSaveTick()
    {
        if (!AutoSaveOn) return;
        if (WriteAuto(AutoSavePath) == null)
        {
            _autoFails = 0;
            LastAutoSaveLocal = DateTime.Now;
            Note("", "");
            return;
        }
        if (++_autoFails < 3) { _autoTimer?.Change(5000, System.Threading.Timeout.Infinite); return; } // thử lại sau
        Prefs.Set("settingsfile.autosave", false);
        _autoFails = 0;
        Note("Đã tắt tự lưu vào tệp: 3 lần liền không ghi được tệp (ổ USB đã rút?).", "Auto-save to file turned off: the file could not be written 3 times in a row (USB drive removed?).");
    }

    (string Vi, string En)? WriteAuto(string path)
    {
        // A blank path fails without capturing anything.
        if (string.IsNullOrWhiteSpace(path)) return ("Chưa chọn tệp.", "No file chosen.");
        var m = Capture();
        var r = Write(path, m);
        // Paths are compared as full paths, case-insensitively, so a relative and an absolute path
        // to the seed file match.
        if (r == null && SeedPath != null && string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(SeedPath), StringComparison.OrdinalIgnoreCase))
            Prefs.Set("settingsfile.seed_hash", m.Sha256); // tự lưu vào chính tệp mồi ⇒ không áp lại lần sau
        return r;
    }

    /// <summary>
    /// Stores both texts and raises AutoSaveChanged. A throwing handler is logged, and the note is
    /// kept.
    /// </summary>
    void Note(string vi, string en)
    {
        AutoSaveNoteVi = vi; AutoSaveNoteEn = en;
        try { AutoSaveChanged?.Invoke(); } catch (Exception ex) { Diag.Silent("SettingsFile.note", ex); }
    }
    static IDictionary<string, string>? SafeCall(Func<IDictionary<string, string>?>? f)
    {
        // Shields callers from a throwing icon provider, which is treated as if it had returned no
        // icons.
        try { return f?.Invoke(); } catch (Exception ex) { Diag.Silent("SettingsFile.trayIcons", ex); return null; }
    }
    /// <summary>
    /// The Prefs.Changed handler stays attached after disposal; the flag is what makes it return
    /// early.
    /// </summary>
    public void Dispose()
    {
        _disposed = true; // chặn lên lịch mới sau khi huỷ
        _autoTimer?.Dispose();
    }
}
