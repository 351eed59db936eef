using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.Prefs;                  // UserPrefs, ProfileSync
using SysInfoWpf.Services.SoftwareCenter.Install; // InstallerCache

namespace SysInfoWpf.Services;

/// <summary>
/// The IO + hand-off layer for Kịch bản. The pure model and parser live in
/// <c>Services/Profiles/</c>; keeping <see cref="Save"/>, <see cref="Open"/> and the queue
/// here rather than stuffing them into the parser keeps <see cref="ProfileFormat"/> free of
/// file-system and singleton dependencies.
/// </summary>
internal static class ProfileService
{
internal sealed record PendingRun(Profile Profile, string Path, bool Unattended);

/// <summary>
/// This is a single slot: a second SetPending before a take replaces the first hand-off, and null
/// cancels it.
/// </summary>
private static PendingRun? _pending;

/// <summary>
/// Rename throws an IOException with this fixed key as its message, so a caller can tell a name
/// clash from other IO failures.
/// </summary>
internal const string NameExists = "profile-name-exists";

/// <summary>The Kịch bản library folder — beside the portable data when there is one,
/// otherwise under the local app data.</summary>
public static string LibraryDir => Path.Combine(AppPaths.PortableData ?? AppPaths.Local, "profiles");

/// <summary>Queues a resolved profile for the next software-settings run. Cleared when taken,
/// so a hand-off consumes exactly one run.</summary>
public static void SetPending(PendingRun? r) => _pending = r;

/// <summary>Takes and clears the queue. A non-null result is the hand-off that run must apply
/// instead of the on-disk selection.</summary>
public static PendingRun? TakePending() { var r = _pending; _pending = null; return r; }

/// <summary>Where this run's install sources came from, or <c>null</c> for a plain on-disk re-run.</summary>
public static string? ActiveJobSource { get; set; }

/// <summary>Injected by the app's startup code; creates a restore point for the given
/// description. <c>null</c> until it is wired in.</summary>
public static Func<string, Task<(bool ok, string? error, string? token)>>? CreateRestorePoint { get; set; }

/// <summary>May the profile screen quote "cached" for this installer?
///
/// This answers the SAME question Install asks (InstallerCache.Contains over the same roots),
/// so a file left with the right name but the wrong bytes does not count.</summary>
public static bool DirectCached(string id)
{
    // A throw must not write a false "cached" — but it is recorded, distinct from a genuine
    // "not cached".
    var sha = ""; try { sha = DirectSha256?.Invoke(id) ?? ""; }
    catch (Exception e) { Diag.Silent("Profile.sha", e); }
    // The injected default and a delegate that threw both land here and read as not cached.
    if (sha.Length == 0) return false;

    // Install looks in both the own cache root and the shared root, so the pill looks at both too.
    return InstallerCache.Contains(SoftwareInstallService.CacheRoot, sha)
        || InstallerCache.Contains(TechnicianSettings.Load().SharedRootOrNull(), sha);
}

// ── Open / Save (the exact same code a user's own profile goes through) ──────

// 2 MiB ceiling: this only turns a wrong-but-json file into a clean Rejected instead
// of a multi-MB read on the UI thread. File size is metadata-only — no file content is read
// before this check.
private const long MaxOpenBytes = 2 * 1024 * 1024;

/// <summary>Reads and parses a Kịch bản from disk. The returned <see cref="ProfileOpenResult"/>
/// is either <c>Resolved</c> (with <see cref="Profile"/> set) or <c>Rejected</c> (with a ViVN/enUS
/// reason) — this NEVER throws on a bad file, a missing file, or an empty one. A file over
/// <see cref="MaxOpenBytes"/> is rejected by size <i>metadata</i> before any content is read.</summary>
public static ProfileOpenResult Open(string path)
{
    // The FileInfo constructor is inside the try, so an empty or malformed path also comes back as
    // Rejected.
    try
    {
        var fi = new FileInfo(path);
        if (!fi.Exists)
            return new ProfileOpenResult { Status = ProfileOpenStatus.Rejected,
                ReasonVi = "Không tìm thấy tệp hồ sơ.",
                ReasonEn = "The profile file was not found." };
        if (fi.Length > MaxOpenBytes)
            return new ProfileOpenResult { Status = ProfileOpenStatus.Rejected,
                ReasonVi = "Tệp quá lớn để là hồ sơ EVVOVO.",
                ReasonEn = "The file is too large to be a EVVOVO profile." };
        return ProfileFormat.Parse(File.ReadAllText(path));
    }
    catch (Exception ex)
    {
        // A bare catch must record WHY — otherwise this looks identical to a bad file.
        // "Exists-then-read" is racy (antivirus/sync/USB yank).
        Diag.Silent("Profile.open", ex);
        // The exception text is appended untranslated to both the Vietnamese and the English
        // reason.
        return new ProfileOpenResult { Status = ProfileOpenStatus.Rejected,
            ReasonVi = "Không đọc được tệp: " + ex.Message,
            ReasonEn = "Could not read the file: " + ex.Message };
    }
}

/// <summary>Writes a Kịch bản atomically (temp file then move). The caller owns the file dialog;
/// this takes the resolved <paramref name="path"/>. A file in the library is also published.</summary>
public static void Save(Profile p, string path)
{
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    // The .tmp suffix keeps a half-written file out of the *.json listing. Writing beside the
    // target keeps the move on one volume, so a crash mid-write leaves the old profile intact.
    var tmp = path + ".tmp";
    File.WriteAllText(tmp, ProfileFormat.Serialize(p));
    File.Move(tmp, path, overwrite: true);
    // Publishing runs only after the file is in place. A publish failure is logged by Sync and
    // does not undo the save.
    if (InLibrary(path))
        Sync(prefs => SetWarning(ProfileSync.Publish(prefs, p)));
}

/// <summary>Why this library's writes cannot reach the other machines, or null when they can.</summary>
public static (string en, string vi)? LocalOnlyReason(string name)
{
    try { return ProfileSync.LocalOnly(UserPrefs.Current, name); }
    catch (Exception ex) { Diag.Silent("Profile.localonly", ex); return null; }
}

/// <summary>Set by <see cref="LibraryFiles"/> and <see cref="Save"/>, so a sync problem found
/// while listing or writing shows up immediately.</summary>
public static (string en, string vi)? LastSyncWarning { get; private set; }

private static void SetWarning((string en, string vi)? w) => LastSyncWarning = w;

/// <summary>Only files in this folder are library entries — <see cref="Save"/> is also handed file
/// dialog picks, which must not be published.</summary>
private static bool InLibrary(string path)
{
    // Full directory paths are compared ignoring case, so only files directly in LibraryDir count.
    // A subfolder, or a path that fails to resolve, is outside the library.
    try { return string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)!), Path.GetFullPath(LibraryDir), StringComparison.OrdinalIgnoreCase); }
    catch { return false; }
}

private static void Sync(Action<UserPrefs> act)
{
    // Errors are logged and swallowed; the file operation that triggered the sync has already
    // happened and stands.
    try { act(UserPrefs.Current); }
    catch (Exception ex) { Diag.Silent("Profile.sync", ex); }
}

/// <summary>The file name a kịch bản of this name is stored under.</summary>
public static string FileNameFor(string name) => ProfileSync.FileNameFor(name);

/// <summary>Where a NEW kịch bản goes: the shared library.</summary>
public static string LibraryPath(string name) => Path.Combine(LibraryDir, FileNameFor(name));

/// <summary>One kịch bản's sync status. While the sync service itself is in a failed state,
/// every row reads as local only.</summary>
public static ProfileSync.Status SyncStatus(string name)
{
    try
    {
        // A null service gives a null state, which falls through to the per-name status.
        var s = PrefsSyncService.Current?.State;
        if (s is SyncState.NetworkError or SyncState.RemoteCorrupt or SyncState.WriteFailed
              or SyncState.Offline)
            return ProfileSync.Status.Local;

        return ProfileSync.StatusOf(UserPrefs.Current, name);
    }
    catch (Exception ex) { Diag.Silent("Profile.status", ex); return ProfileSync.Status.Local; }
}

/// <summary>What the drop-down lists. Migrates old-format names first and reconciles the
/// library with the synced prefs, so the list reflects what current code writes.</summary>
public static List<string> LibraryFiles()
{
    // Runs before Reconcile and the listing, so both see the migrated names.
    try { ProfileSync.MigrateFileNames(LibraryDir); }
    catch (Exception ex) { Diag.Silent("Profile.migrate", ex); }          // legacy names → stable
    Sync(prefs =>
    {
        // Reconcile removes files through RecycleFile, so anything it drops goes to the Recycle
        // Bin. Only the first warning is kept, and an empty result clears a stale one.
        var w = ProfileSync.Reconcile(prefs, LibraryDir, RecycleFile);
        SetWarning(w.Count > 0 ? w[0] : null);
    });
    try
    {
        return Directory.Exists(LibraryDir)
            ? Directory.GetFiles(LibraryDir, "*.json").OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList()
            : new List<string>();
    }
    catch (Exception ex) { Diag.Silent("Profile.library", ex); return new List<string>(); }
}

/// <summary>Renames a kịch bản's own <c>Name</c> and its file together.</summary>
public static string Rename(string path, string newName)
{
    // Open never throws, so an unreadable file surfaces here as InvalidDataException with the
    // reason in the current UI language.
    var r = Open(path);
    if (r.Profile is null) throw new InvalidDataException(LanguageManager.IsEnglish ? r.ReasonEn : r.ReasonVi);
    var oldName = r.Profile.Name;
    r.Profile.Name = newName.Trim();
    var target = Path.Combine(Path.GetDirectoryName(path)!, FileNameFor(newName));
    // Renaming onto an existing kịch bản must not silently destroy it. A case-only rename is
    // one file on a case-insensitive volume, so it is excluded.
    if (!string.Equals(target, path, StringComparison.OrdinalIgnoreCase) && File.Exists(target))
        throw new IOException(NameExists);
    // A RENAME writes under a DIFFERENT key, so the old record would linger as a second entry.
    if (InLibrary(path) && ProfileSync.KeyFor(oldName) != ProfileSync.KeyFor(r.Profile.Name))
        Sync(prefs => ProfileSync.Unpublish(prefs, oldName));
    // The new content is saved at the old path first and then moved. Because the file is still in
    // the library, this Save publishes it under the new name.
    Save(r.Profile, path);
    if (!string.Equals(target, path, StringComparison.OrdinalIgnoreCase)) File.Move(path, target);
    return target;
}

/// <summary>Deletes a kịch bản file.</summary>
public static void Delete(string path)
{
    // Read the name BEFORE deleting — Open() on the same path afterwards Rejects
    // ("not found"). A LOCAL path has no key to unpublish, so that one is a plain delete.
    var name = InLibrary(path) ? Open(path).Profile?.Name : null;
    // If the recycle throws, the exception propagates before Unpublish, so the synced record
    // stays.
    RecycleFile(path);
    if (name is not null) Sync(prefs => ProfileSync.Unpublish(prefs, name));
}

/// <summary>Sends a file to the Recycle Bin instead of deleting it outright, so a wrong click
/// can be undone.</summary>
private static void RecycleFile(string path) =>
    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

/// <summary>Injected by the app's startup code, which owns the installer + catalog wiring — so
/// this layer can answer "is EXE X cached" without referencing the installer service. The default
/// returns no hash, which reads as nothing cached — the safe side.</summary>
public static Func<string, string> DirectSha256 { get; set; } = _ => "";

}
