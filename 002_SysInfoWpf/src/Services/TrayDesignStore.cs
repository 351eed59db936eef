using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Drawing.Drawing2D;

namespace SysInfoWpf.Services;

/// <summary>
/// Custom tray images + transferable design files.
/// - Images normalize to 128x128 PNG in %AppData%\SysInfo\TrayDesigns named
///   icon<N>_<ticks>.png. The settings store only the bare file name.
/// - A .qa98tray file is JSON { format, version, app, created, settings{...},
///   images { name: base64-png } }. Import extracts up to 12 embedded images into
///   new app-owned filenames, rewrites each slot's image reference, and applies
///   the tray settings.
/// </summary>
public static class TrayDesignStore
{
    public const string FileExtension = ".qa98tray";
    private const string FormatId = "evvovo-tray-design";
    private const int FormatVersion = 1;
    private const int ImageSide = 128;
    /// <summary>
    /// Raw image inputs and each embedded image are capped at 8L &lt;&lt; 20 = 8,388,608 bytes
    /// before any decode is attempted.
    /// </summary>
    private const long MaxSourceBytes = 8L << 20;    // 8 MB guard for raw inputs
    private const long MaxDesignBytes = 12L << 20;   // 12 MB guard for design files
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static string Folder => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "SysInfo", "TrayDesigns");

    private static string? FullPath(string? name)
    {
        // An empty result from SafeFileName means the name is rejected, so callers get null and
        // never build a path.
        string safe = TrayIconSlot.SafeFileName(name);
        return safe.Length == 0 ? null : Path.Combine(Folder, safe);
    }

    // Decoded-bitmap cache keyed by file name. Entries are revalidated against the
    // file's last-write time and evicted when the file is replaced or deleted.
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (System.DateTime Modified, System.Drawing.Bitmap Bitmap)> Cache =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Decoded PNG from <see cref="Folder"/>, or null if missing or unreadable. Every
    /// access compares the file's last-write time with the cached entry, so a rewritten
    /// file is decoded again. Never throws; callers treat null as the default icon.
    /// </summary>
    public static System.Drawing.Bitmap? GetImage(string? name)
    {
        string? path = FullPath(name);
        if (path == null) return null;
        lock (Gate)
        {
            try
            {
                // A file that has disappeared also drops its cached bitmap, so a stale image is
                // not served for a deleted file.
                if (!File.Exists(path)) { Evict(name); return null; }
                var stamp = File.GetLastWriteTimeUtc(path);
                // The cache is keyed by the caller's name, with case ignored. A hit is valid only
                // while the file's last-write time is unchanged.
                if (Cache.TryGetValue(name!, out var hit) && hit.Modified == stamp) return hit.Bitmap;
                Evict(name);
                System.Drawing.Bitmap b;
                // ReadWrite sharing lets the read succeed while another handle still has the file
                // open for writing. The Bitmap copy detaches the result from the stream, because
                // GDI+ images made from a stream need that stream for their lifetime.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var raw = System.Drawing.Image.FromStream(fs))
                    b = new System.Drawing.Bitmap(raw);
                // The cache owns the returned bitmap and disposes it on eviction or DisposeCache.
                // Callers must not dispose it and should not hold it past a replacement.
                Cache[name!] = (stamp, b);
                return b;
            }
            catch (System.Exception ex)
            {
                Diag.Silent("TrayDesignStore.GetImage", ex);
                return null;
            }
        }
    }

    // Caller holds Gate.
    private static void Evict(string? name)
    {
        // Removal comes before disposal, so a disposed bitmap is never left reachable through the
        // cache.
        if (Cache.TryGetValue(name!, out var hit))
        {
            Cache.Remove(name!);
            try { hit.Bitmap?.Dispose(); } catch (System.Exception ex) { Diag.Silent("TrayDesignStore.Catch", ex); }
        }
    }

    /// <summary>Release every decoded image (app shutdown / asset-root teardown).</summary>
    public static void DisposeCache()
    {
        lock (Gate)
        {
            foreach (var hit in Cache.Values)
                try { hit.Bitmap?.Dispose(); } catch (System.Exception ex) { Diag.Silent("TrayDesignStore.Catch", ex); }
            Cache.Clear();
        }
    }

    /// <summary>Normalize any size: center-crop square from the middle, resize to 128x128, always save as PNG.
    /// Explicit 32bpp surface: an indexed source drawn onto 24bpp silently drops alpha.</summary>
    private static System.Drawing.Bitmap Normalize(System.Drawing.Image src)
    {
        // No upscaling: enlarging a tiny image just produces an ugly blurry icon.
        // Throwing keeps the caller's "rejected as an invalid image" path.
        if (src.Width < 8 || src.Height < 8)
            throw new System.IO.InvalidDataException(
                L("Ảnh quá nhỏ (tối thiểu 8 x 8 px).", "Image too small (min 8 x 8 px)."));

        // Center crop: a 200x120 source gives side 120 and a source rectangle at (40,0) of
        // 120x120, so the longer axis loses equal amounts on both sides.
        int side = System.Math.Min(src.Width, src.Height);
        var rect = new System.Drawing.Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side);
        // Render at 96 DPI rather than inheriting the source bitmap's DPI metadata.
        var dst = new System.Drawing.Bitmap(ImageSide, ImageSide, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        dst.SetResolution(96f, 96f);
        using (var g = System.Drawing.Graphics.FromImage(dst))
        {
            // Clearing to transparent keeps any uncovered edge pixels from a filtered draw fully
            // transparent instead of black.
            g.Clear(System.Drawing.Color.Transparent);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.DrawImage(src, new System.Drawing.Rectangle(0, 0, ImageSide, ImageSide), rect, System.Drawing.GraphicsUnit.Pixel);
        }
        return dst;
    }

    /// <summary>
    /// The name is 1-based: slot 0 at some tick value gives "icon1_&lt;ticks&gt;.png". The tick
    /// suffix makes each save a new file, so a cached entry for an older name is never reused.
    /// </summary>
    private static string NewName(int slotIndex) =>
        "icon" + (slotIndex + 1).ToString(CultureInfo.InvariantCulture) + "_" +
        System.DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".png";

    /// <summary>Normalize <paramref name="src"/> and save it as <paramref name="name"/> in <see cref="Folder"/>.</summary>
    private static string SaveNormalized(System.Drawing.Image src, string name)
    {
        // The folder is created on demand, so the first import works on a fresh profile.
        Directory.CreateDirectory(Folder);
        using (var bmp = Normalize(src))
            bmp.Save(Path.Combine(Folder, name), System.Drawing.Imaging.ImageFormat.Png);
        return name;
    }

    /// <summary>In-memory normalization for embedded assets: always a bounded PNG, no file path.</summary>
    public static byte[]? NormalizePng(byte[]? data)
    {
        try
        {
            // Null, empty and oversized buffers return null without touching GDI+.
            if (data == null || data.Length == 0 || data.Length > MaxSourceBytes) return null;
            using var ms = new MemoryStream(data);
            // validateImageData makes GDI+ check the data on load, so corrupt input fails here
            // inside the try.
            using var raw = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
            using var norm = Normalize(raw);
            using var output = new MemoryStream();
            norm.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            return output.ToArray();
        }
        catch (System.Exception ex)
        {
            Diag.Silent("TrayDesignStore.NormalizePng", ex);
            return null;
        }
    }

    /// <summary>Normalize an external image file into an app-owned design filename; null if unreadable.</summary>
    public static string? ImportImage(int slotIndex, string sourcePath, out string? error)
    {
        error = null;
        try
        {
            var fi = new FileInfo(sourcePath ?? "");
            if (!fi.Exists) { error = L("Không tìm thấy tệp ảnh.", "Image file not found."); return null; }
            // The size check runs on the file length before anything is decoded.
            if (fi.Length > MaxSourceBytes) { error = L("Ảnh lớn hơn 8 MB.", "Image is larger than 8 MB."); return null; }
            // Icons go through System.Drawing.Icon so a specific frame size can be requested; a
            // plain stream decode of an .ico is not used.
            if (fi.Extension.ToLowerInvariant() == ".ico")
            {
                // Multi-resolution .ico: request the 256 px frame.
                using var iconF = new System.Drawing.Icon(fi.FullName, 256, 256);
                using var bmp = iconF.ToBitmap();
                return SaveNormalized(bmp, NewName(slotIndex));
            }
            using var file = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var raw = System.Drawing.Image.FromStream(file, useEmbeddedColorManagement: false, validateImageData: true);
            return SaveNormalized(raw, NewName(slotIndex));
        }
        catch (System.Exception ex)
        {
            Diag.Silent("TrayDesignStore.ImportImage", ex);
            // InvalidDataException carries the "too small" message from Normalize, which is shown
            // as is. Any other failure gets the generic format message.
            error = ex is System.IO.InvalidDataException iex ? iex.Message
                    : L("Tệp không phải ảnh hợp lệ (PNG, JPG, BMP, GIF, ICO).", "Not a valid image (PNG, JPG, BMP, GIF, ICO).");
            return null;
        }
    }

    /// <summary>Delete custom images no longer referenced by any slot (and evict their cache).</summary>
    public static void CleanupUnused()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            var live = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Six tray slots are scanned; a name referenced by any slot keeps its file.
            for (int i = 0; i < 6; i++)
            {
                string img = AppSettings.GetTrayIcon(i).CustomImage;
                if (!string.IsNullOrEmpty(img)) live.Add(img);
            }
            foreach (var f in Directory.GetFiles(Folder, "*.png"))
            {
                string name = Path.GetFileName(f);
                if (!live.Contains(name))
                {
                    // The cache entry is evicted under Gate before deletion, so no decoded bitmap
                    // stays keyed to a deleted file.
                    lock (Gate) Evict(name);
                    try { File.Delete(f); } catch (System.Exception ex) { Diag.Silent("TrayDesignStore.Catch", ex); }
                }
            }
        }
        catch (System.Exception ex) { Diag.Silent("TrayDesignStore.Cleanup", ex); }
    }

    // -------- transferable design files --------

    public static bool Export(string path, out string? error)
    {
        error = null;
        try
        {
            var settings = AppSettings.ExportTrayKeys();
            // Slots that share one image are written once. A slot whose file is missing keeps its
            // reference but has no embedded data, so Import resets it to the default icon.
            var images = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < 6; i++)
            {
                string img = AppSettings.GetTrayIcon(i).CustomImage;
                var full = FullPath(img);
                if (full != null && !images.ContainsKey(img) && System.IO.File.Exists(full))
                    images[img] = System.Convert.ToBase64String(System.IO.File.ReadAllBytes(full));
            }
            using System.IO.MemoryStream ms = new();
            // The JSON is built in memory and written in one call, so a failure while building
            // leaves the target file untouched.
            using (Utf8JsonWriter w = new(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WriteString("format", FormatId);
                w.WriteNumber("version", FormatVersion);
                w.WriteString("app", "EVVOVO " + AppTelemetryService.AppVersion());
                w.WriteString("created", System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                w.WriteStartObject("settings");
                foreach (var kv in settings) w.WriteString(kv.Key, kv.Value);
                w.WriteEndObject();
                w.WriteStartObject("images");
                foreach (var kv in images) w.WriteString(kv.Key, kv.Value);
                w.WriteEndObject();
                w.WriteEndObject();
            }
            System.IO.File.WriteAllBytes(path, ms.ToArray());
            return true;
        }
        catch (System.Exception ex)
        {
            Diag.Silent("TrayDesignStore.Export", ex);
            error = ex.Message;
            return false;
        }
    }

    public static bool Import(string path, out string? error)
    {
        error = null;
        try
        {
            var fi = new System.IO.FileInfo(path ?? "");
            if (!fi.Exists) { error = L("Không tìm thấy tệp.", "File not found."); return false; }
            if (fi.Length > MaxDesignBytes) { error = L("Tệp thiết kế quá lớn.", "Design file is too large."); return false; }
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllBytes(fi.FullName));
            var root = doc.RootElement;
            // Files are rejected unless the root is an object, "format" equals FormatId exactly,
            // and "settings" is an object. "version" is not checked.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var fmt)
                || fmt.ValueKind != JsonValueKind.String
                || fmt.GetString() != FormatId
                || !root.TryGetProperty("settings", out var settingsEl)
                || settingsEl.ValueKind != JsonValueKind.Object)
            { error = L("Đây không phải tệp thiết kế khay của EVVOVO.", "This is not a EVVOVO tray design file."); return false; }

            // 1) extract embedded images -> new app-owned names.
            var rename = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("images", out var imagesEl) && imagesEl.ValueKind == JsonValueKind.Object)
            {
                int idx = 0;
                foreach (var prop in imagesEl.EnumerateObject())
                {
                    // At most 12 images are extracted. Only successful decodes count toward the
                    // cap, so bad entries are skipped without using it up.
                    if (idx >= 12) break;
                    // Only plain file names are accepted as image entries.
                    if (prop.Value.ValueKind != JsonValueKind.String) continue;
                    string safe = TrayIconSlot.SafeFileName(prop.Name);
                    if (safe.Length == 0) continue;
                    try
                    {
                        byte[] bytes = System.Convert.FromBase64String(prop.Value.GetString() ?? "");
                        // An empty or oversized payload is skipped. Bad base64 or undecodable data
                        // throws and is caught below, so that entry alone is dropped.
                        if (bytes.Length == 0 || bytes.Length > MaxSourceBytes) continue;
                        using var ms = new System.IO.MemoryStream(bytes);
                        using var raw = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
                        // Each embedded image is saved under a freshly generated name, numbered by
                        // extraction order, and the file's own name is kept only as the lookup
                        // key.
                        rename[safe] = SaveNormalized(raw, NewName(idx));
                        idx++;
                    }
                    catch (System.Exception ex) { Diag.Silent("TrayDesignStore.ImportImageData", ex); }
                }
            }

            // 2) apply settings, rewriting image references.
            var cleaned = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var prop in settingsEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.String) continue;
                string val = prop.Value.GetString() ?? "";
                if (prop.Name.StartsWith("TrayIcon", System.StringComparison.Ordinal))
                {
                    var slot = TrayIconSlot.Parse(val);
                    if (slot == null) continue;
                    // A slot image without a successful extraction becomes empty, so the slot
                    // falls back to the default icon rather than pointing at a file that does not
                    // exist.
                    slot.CustomImage = !string.IsNullOrEmpty(slot.CustomImage) && rename.TryGetValue(slot.CustomImage, out var m) ? m : "";
                    val = slot.Serialize();
                }
                cleaned[prop.Name] = val;    // other keys pass through untouched
            }
            // Zero keys applied counts as a failed import, and no cleanup runs.
            if (AppSettings.ImportTrayKeys(cleaned) == 0)
            {
                error = L("Tệp thiết kế không có cài đặt khay nào.", "The design file has no tray settings.");
                return false;
            }
            // Cleanup runs after the new settings are stored, so the freshly extracted files are
            // already referenced and survive. Images used only by the replaced design are deleted.
            CleanupUnused();
            return true;
        }
        catch (System.Text.Json.JsonException)
        { error = L("Tệp thiết kế bị hỏng (không đọc được JSON).", "The design file is corrupted (invalid JSON)."); return false; }
        catch (System.Exception ex)
        { Diag.Silent("TrayDesignStore.Import", ex); error = ex.Message; return false; }
    }
}
