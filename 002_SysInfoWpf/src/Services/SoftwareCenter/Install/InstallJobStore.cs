using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Sổ tiến trình cài đặt, lưu ở install_jobs.json trong AppPaths.Local.
/// Nhớ được việc app bị tắt giữa chừng: lần sau mở lại, job mất chủ được chuyển sang Interrupted.</summary>
public sealed class InstallJobStore
{
    /// <summary>
    /// Only finished jobs count toward this cap; jobs still running are never trimmed by it.
    /// </summary>
    public const int MaxHistory = 200;

    public int              Version  { get; set; } = 1;
    public DateTime         SavedUtc { get; set; }
    public List<InstallJob> Jobs     { get; set; } = new();

    /// <summary>File do bản mới hơn ghi: chỉ đọc trong phiên này, Save không ghi đè.</summary>
    [JsonIgnore] public bool ReadOnly { get; private set; }

    /// <summary>Heartbeat của tiến trình đang cài phải đến trong khoảng này mới tin là còn sống.</summary>
    public static readonly TimeSpan HeartbeatStale = TimeSpan.FromSeconds(30);
    /// <summary>Khoảng ghi tiến độ xuống đĩa.</summary>
    public static readonly TimeSpan ProgressSaveInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// This is a substring match, so a message that merely contains "key", such as one mentioning
    /// "keyboard", is also blanked.
    /// </summary>
    private static readonly Regex Sensitive = new(@"pass|pwd|secret|token|recovery|key",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string DefaultPath => Path.Combine(AppPaths.Local, "install_jobs.json");

    /// <summary>Tên mutex liên-tiến-trình: các tiến trình cùng ghi sổ không được đè nhau.</summary>
    private const string MutexName = @"Local\EVVOVO.VALROLIO.InstallJobs";

    /// <summary>Job đã kết thúc.</summary>
    public static bool IsFinished(JobState s) => s is JobState.Installed or JobState.Failed
        or JobState.Cancelled or JobState.Interrupted;

    /// <summary>Job vẫn đang có chủ.</summary>
    public static bool IsRunning(JobState s) => s is JobState.Queued or JobState.Running
        or JobState.PausedReboot or JobState.Retrying or JobState.Cancelling;

    public InstallJob? Find(string id)
        => Jobs.FirstOrDefault(j => j.Id == id);

    /// <summary>Thêm hoặc cập nhật theo Id. Quá MaxHistory job đã xong thì bỏ các job cũ nhất;
    /// job chưa xong không bao giờ bị bỏ. Thông điệp có dáng thông tin nhạy cảm bị xóa.</summary>
    public void Upsert(InstallJob j)
    {
        if (j is null) return;
        // If either language matches, both messages are cleared so the two stay in step.
        if (Sensitive.IsMatch(j.MessageVi) || Sensitive.IsMatch(j.MessageEn)) { j.MessageVi = ""; j.MessageEn = ""; }
        var idx = Jobs.FindIndex(x => x.Id == j.Id);
        // UpdatedUtc moves only on insert or a state change. Progress-only updates keep the old
        // time, and that time decides trim order below.
        if (idx < 0 || Jobs[idx].State != j.State) j.UpdatedUtc = DateTime.UtcNow;
        if (idx >= 0) Jobs[idx] = j; else Jobs.Add(j);
        // Keeps the 200 most recently updated finished jobs. With 201 finished jobs, the oldest
        // one is removed. Jobs whose Finished is false are never in this set.
        var drop = Jobs.Where(x => x.Finished).OrderByDescending(x => x.UpdatedUtc).Skip(MaxHistory)
                       .ToHashSet();
        if (drop.Count > 0) Jobs.RemoveAll(drop.Contains);
    }

    /// <summary>Upsert nhưng giữ nguyên UpdatedUtc của job.</summary>
    public void UpsertKeepTime(InstallJob j)
    {
        if (j is null) return;
        // Upsert may restamp UpdatedUtc; restoring it afterward keeps the caller's time.
        var keep = j.UpdatedUtc;
        Upsert(j);
        j.UpdatedUtc = keep;
    }

    /// <summary>Job đang chạy hoặc Preparing mà tiến trình chủ đã chết (pid không hợp lệ, không còn sống,
    /// hoặc heartbeat quá HeartbeatStale) → Interrupted; giữ nguyên mọi job khác. Trả về các job đã chuyển.</summary>
    public List<InstallJob> Recover(Func<int, bool> pidAlive, DateTime nowUtc)
    {
        var demoted = new List<InstallJob>();
        foreach (var j in Jobs)
        {
            // Preparing is not part of IsRunning but is recovered the same way.
            if (!IsRunning(j.State) && j.State != JobState.Preparing) continue;
            // A Pid of zero or less counts as dead without calling pidAlive. Example: last beat
            // 10:00:00, now 10:00:31 gives 31 s > 30 s, so the job is demoted even while its pid
            // is alive.
            var dead = j.Pid <= 0 || !pidAlive(j.Pid) || nowUtc - j.HeartbeatUtc > HeartbeatStale;
            if (!dead) continue;
            // NextAction reads Phase to choose between verifying and resuming.
            j.Phase   = j.State;           // nhớ trạng thái lúc bị cắt ngang
            j.State   = JobState.Interrupted;
            // UpdatedUtc lấy theo heartbeat cuối, không vượt quá nowUtc.
            if (j.HeartbeatUtc != default) j.UpdatedUtc = j.HeartbeatUtc < nowUtc ? j.HeartbeatUtc : nowUtc;
            demoted.Add(j);
        }
        return demoted;
    }

    /// <summary>Việc cần làm với job bị cắt ngang: tùy Phase, xác minh trước hoặc cho Tiếp tục.</summary>
    public static RecoveryAction NextAction(InstallJob? j)
    {
        if (j is null || j.State != JobState.Interrupted) return RecoveryAction.None;
        // A job interrupted in Running, Retrying or Cancelling must be verified first. Any other phase,
        // including Queued, Preparing and PausedReboot, gives Resume.
        return j.Phase is JobState.Running or JobState.Retrying or JobState.Cancelling ? RecoveryAction.VerifyFirst : RecoveryAction.Resume;
    }

    /// <summary>Kết cục khi xác minh xong: thấy phần mềm trên máy → Installed, không thấy → Failed,
    /// kèm thông điệp nói rõ app đã bị tắt giữa chừng.</summary>
    public static void ConcludeVerify(InstallJob j, bool seenInstalled)
    {
        // Only State and both messages change; Phase is kept.
        j.State = seenInstalled ? JobState.Installed : JobState.Failed;
        j.MessageVi = seenInstalled ? "Đã cài (xác minh lại sau khi app bị tắt giữa chừng)"
            : "App bị tắt giữa lúc cài; chưa thấy phần mềm trên máy — chọn Cài lại";
        j.MessageEn = seenInstalled ? "Installed (re-verified after the app was closed mid-install)"
            : "The app was closed mid-install; the software is not on this PC — choose Reinstall";
    }

    /// <summary>
    /// SavedUtc is stamped on every serialization, even when nothing is written afterward.
    /// </summary>
    public string ToJson() { SavedUtc = DateTime.UtcNow; return JsonSerializer.Serialize(this, Json); }

    public static InstallJobStore? FromJson(string? json)
    {
        try
        {
            // A null json becomes "", which makes Deserialize throw; the catch then returns null.
            var s = JsonSerializer.Deserialize<InstallJobStore>(json ?? "", Json);
            // Any Version other than 1, newer ones included, is rejected here. Load then uses
            // IsNewerFormat to tell a newer file from a corrupt one.
            if (s?.Jobs is null || s.Version != 1) return null;
            // Job hỏng: bỏ qua thay vì vỡ cả sổ
            s.Jobs.RemoveAll(j => j is null || string.IsNullOrWhiteSpace(j.Id));
            return s;
        }
        catch (Exception ex) { Diag.Silent("InstallJobStore.parse", ex); return null; }
    }

    /// <summary>JSON do bản mới hơn ghi (Version lớn hơn 1): không được ghi đè.</summary>
    public static bool IsNewerFormat(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json ?? "");
            // Only an integer Version above 1 counts. A string "2", a fraction or a missing field
            // returns false, and the file is then handled as corrupt.
            return d.RootElement.ValueKind == JsonValueKind.Object
                && d.RootElement.TryGetProperty("Version", out var v)
                && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n > 1;
        }
        catch (JsonException) { return false; }
    }

    public static InstallJobStore Load(string path)
    {
        try
        {
            // A missing file gives an empty writable store; the first Save creates the file.
            if (!File.Exists(path)) return new InstallJobStore();
            var raw = ReadShared(path);
            var s = FromJson(raw);
            if (s is not null) return s;

            // Không đọc được: bản mới hơn thì mở chỉ đọc; còn hỏng thì đổi tên .bad và mở sổ trống.
            if (IsNewerFormat(raw))
            {
                Diag.Log("InstallJobStore", "Warn", "install_jobs.json written by a newer EVVOVO: left untouched, opened read-only");
                // The store is empty, and with ReadOnly set Save does nothing, so the newer file
                // is left as it is.
                return new InstallJobStore { ReadOnly = true };
            }

            try
            {
                // overwrite replaces an earlier .bad, so only the latest corrupt copy is kept. If
                // the rename fails, the empty store is still returned.
                File.Move(path, path + ".bad", overwrite: true);
            }
            catch (Exception ex)
            {
                Diag.Silent("InstallJobStore.bad", ex);
            }

            Diag.Log("InstallJobStore", "Warn", "install_jobs.json hong => doi ten .bad, mo trong");
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallJobStore.load", ex);
        }
        return new InstallJobStore();
    }

    /// <summary>Ghi tmp + Move. Lỗi thì bỏ qua và xóa file tmp.</summary>
    public void Save(string path)
    {
        if (ReadOnly) return;
        // The random suffix gives each Save its own temp file, so concurrent saves never write
        // into the same one.
        var tmp = $"{path}.{Guid.NewGuid().ToString("N").Substring(0, 8)}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(tmp, ToJson());
            // The target is replaced only after the full text has been written, so readers never
            // see this call's partial write.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallJobStore.save", ex);
            try { File.Delete(tmp); } catch (Exception) { }
        }
    }

    /// <summary>Đọc file, thử lại tối đa 4 lần khi gặp IOException (writer đang Move).</summary>
    private static string ReadShared(string path)
    {
        // Attempts 0–3 sleep 50, 100, 150 and 200 ms (500 ms in all). The fifth IOException
        // propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try { return File.ReadAllText(path); }
            catch (IOException) when (attempt < 4) { Thread.Sleep(50 * (attempt + 1)); }
        }
    }

    /// <summary>Read-modify-write trong một mutex liên-tiến-trình; đợi tối đa 5 giây rồi bỏ qua.
    /// Trả về sổ đã lưu, hoặc null nếu không lấy được lock, không đọc được hay sổ chỉ đọc.</summary>
    public static InstallJobStore? Update(string path, Action<InstallJobStore> change)
        => Update(path, change, MutexName, TimeSpan.FromSeconds(5));

    internal static InstallJobStore? Update(string path, Action<InstallJobStore> change, string mutexName, TimeSpan wait)
    {
        // The "Local\" prefix scopes the mutex to the current login session.
        using var mtx = new Mutex(false, mutexName);
        bool own;
        try { own = mtx.WaitOne(wait); }
        catch (AbandonedMutexException) { own = true; } // tiến trình trước chết giữa chừng — vẫn được update
        if (!own)
        {
            Diag.Log("InstallJobStore", "Warn", "install_jobs.json: lock not acquired, update skipped");
            return null;
        }
        // This try is entered only after ownership is confirmed, so the finally's ReleaseMutex
        // runs only on an owned mutex.
        try
        {
            // A read that still fails after ReadShared's retries returns null without falling back
            // to Load.
            InstallJobStore s;
            // Đọc file gốc ở đây, trong lock.
            try { s = File.Exists(path) ? FromJson(ReadShared(path))! : new InstallJobStore(); }
            catch (Exception ex) { Diag.Silent("InstallJobStore.update-read", ex); return null; }
            // FromJson gives null for corrupt or newer files. Load then renames a corrupt file to
            // .bad or returns a read-only store, so change never runs against a newer format.
            s ??= Load(path);
            if (s.ReadOnly) return null;
            change(s);
            s.Save(path);
            return s;
        }
        finally { mtx.ReleaseMutex(); }
    }
}
