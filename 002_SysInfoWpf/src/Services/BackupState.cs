using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services
{
    /// <summary>Cadence poll thích ứng.</summary>
    public sealed class PollCadence
    {
        public static readonly TimeSpan BusyNoLongPoll = TimeSpan.FromMinutes(10);
        public const int BaseMs = 30_000;
        public const int MaxMs = 300_000;
        public const int LpRepollMs = 2_000;
        public const int FocusMinGapMs = 15_000;

        /// <summary>
        /// True once at least 15 s have passed since the last poll; exactly 15 s counts.
        /// </summary>
        public static bool FocusPollAllowed(long nowMs, long lastPollMs) => nowMs - lastPollMs >= FocusMinGapMs;

        int _delay = BaseMs, _quick, _same;
        long _noLpUntil;
        readonly Random _rng;

        /// <summary>
        /// A seed of 0 means unseeded; any other seed gives repeatable jitter.
        /// </summary>
        public PollCadence(int seed = 0) => _rng = seed == 0 ? new Random() : new Random(seed);

        /// <summary>
        /// Stays false until the busy window set in Next has passed.
        /// </summary>
        public bool AllowLongPoll(long nowMs) => nowMs >= _noLpUntil;

        /// <summary>
        /// Returns the wait in ms before the next poll and updates the backoff state.
        /// </summary>
        public int Next(PollOutcome o, bool longPoll, long tookMs, int retryAfterSec, long nowMs, bool jitter = true)
        {
            if (o == PollOutcome.Busy)
            {
                // A busy reply blocks long polling for 10 minutes.
                _noLpUntil = nowMs + (long)BusyNoLongPoll.TotalMilliseconds;
                _quick = 0; _same = 0;
                // The delay honours the server's retry hint and doubles, clamped to 30–300 s.
                // Example: delay 30 000 and retry 90 s give max(90 000, 60 000) = 90 000.
                _delay = Math.Clamp(Math.Max(retryAfterSec * 1000, _delay * 2), BaseMs, MaxMs);
                return Jit(_delay, jitter);
            }
            // A failure doubles the delay, with a 15 s floor and a 300 s cap. The unchanged-count
            // is kept.
            if (o == PollOutcome.Failed) { _quick = 0; _delay = Math.Min(MaxMs, Math.Max(FocusMinGapMs, _delay * 2)); return Jit(_delay, jitter); }

            if (longPoll)
            {
                _same = 0; _delay = BaseMs;
                // A long poll that returns in under 2 s counts as quick; a slower one resets the
                // count.
                _quick = tookMs < 2000 ? _quick + 1 : 0;
                // The first two quick returns in a row repoll after 2 s. From the third on, the
                // cadence falls back to about 30 s, so a server answering instantly is not
                // hammered.
                return _quick < 3 ? LpRepollMs : Jit(BaseMs, jitter);
            }
            _quick = 0;
            // A change drops the delay back to 30 s. Unchanged results double it from the second
            // one on: 30, 60, 120, 240, then 300 s.
            if (o == PollOutcome.Changed) { _same = 0; _delay = BaseMs; }
            else if (++_same >= 2) _delay = Math.Min(MaxMs, _delay * 2);
            return Jit(_delay, jitter);
        }

        /// <summary>
        /// Spreads the wait by ±10%: 30 000 becomes 27 000–33 000.
        /// </summary>
        int Jit(int ms, bool on) => on ? (int)(ms * (0.9 + 0.2 * _rng.NextDouble())) : ms;
    }

    /// <summary>Quy tắc lịch mạng: offline → dừng hẳn; ẩn ≥10′ → chỉ chạy bước thiết yếu.</summary>
    public static class NetSchedule
    {
        public static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Offline pauses every step, essential ones too. Being hidden for 10 minutes or more
        /// pauses only non-essential steps.
        /// </summary>
        public static bool ShouldPause(bool online, bool essential, long hiddenForMs)
            => !online || (!essential && hiddenForMs >= (long)IdleAfter.TotalMilliseconds);
    }

    /// <summary>Đọc/ghi tệp lịch sử gỡ (JSON).</summary>
    public static class BloatHistoryStore
    {
        static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
        static readonly System.Text.Json.JsonSerializerOptions WriteOpts = new() { WriteIndented = true };

        /// <summary>Đọc, tách "không có file" với "file hỏng".</summary>
        public static HistoryReadState Read<T>(string path, out List<T> list, out string error)
            => Read(path, out list, out error, out _);

        /// <summary>
        /// A missing file is not an error and yields an empty list. The corrupt flag separates bad
        /// JSON from a file that could not be read.
        /// </summary>
        static HistoryReadState Read<T>(string path, out List<T> list, out string error, out bool corrupt)
        {
            list = new List<T>(); error = null; corrupt = false;
            string json;
            try
            {
                if (!File.Exists(path)) return HistoryReadState.Missing;
                json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            }
            catch (Exception ex) { error = L($"Không đọc được tệp lịch sử gỡ ({ex.Message}).", $"Could not read the uninstall history file ({ex.Message})."); return HistoryReadState.Error; }
            // A file holding JSON null is treated like invalid JSON.
            try { var parsed = System.Text.Json.JsonSerializer.Deserialize<List<T>>(json) ?? throw new System.Text.Json.JsonException("null"); list = parsed; return HistoryReadState.Ok; }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
            { corrupt = true; error = L("Tệp lịch sử gỡ bị hỏng (JSON không hợp lệ).", "The uninstall history file is corrupted (invalid JSON)."); return HistoryReadState.Error; }
        }

        /// <summary>
        /// Đọc → đổi (nếu change trả true) → ghi qua tệp tạm. File HỎNG được cất sang (.bad-thời điểm) để lần
        /// thử sau bắt đầu lại; file không đọc được thì giữ nguyên, không ghi đè. Lỗi ghi giữ nguyên file.
        /// </summary>
        public static bool Update<T>(string path, Func<List<T>, bool> change, out string error, Func<DateTime> now = null)
        {
            // Missing falls through with an empty list, so the first update creates the file.
            if (Read(path, out List<T> list, out error, out bool corrupt) == HistoryReadState.Error)
            {
                if (corrupt)
                {
                    // The name has one-second resolution and overwrite is off. A second move
                    // within the same second therefore fails and leaves the file in place.
                    var aside = path + ".bad-" + (now ?? (() => DateTime.Now))().ToString("yyyyMMdd-HHmmss");
                    try { File.Move(path, aside, overwrite: false); error += " " + L($"Đã cất tệp cũ sang \"{Path.GetFileName(aside)}\". Hãy thử lại thao tác.", $"The old file was moved to \"{Path.GetFileName(aside)}\". Please try again."); }
                    catch (Exception mv) { error += " " + L($"Không cất được tệp cũ ({mv.Message}); tệp được giữ nguyên.", $"Could not move the old file aside ({mv.Message}); it was left unchanged."); }
                }
                else error += " " + L("Tệp cũ được giữ nguyên, không ghi đè.", "The old file was left unchanged and not overwritten.");
                // Returns false even after a successful move. The caller's retry then reads
                // Missing and starts a fresh list.
                return false;
            }
            // No change means nothing to write, which still counts as success.
            if (!change(list)) return true;
            // Writing a temp file and renaming it over the target means a failed write leaves the
            // previous file intact.
            var tmp = path + ".tmp";
            try
            {
                // GetFullPath gives a bare file name a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(list, WriteOpts), System.Text.Encoding.UTF8);
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                // Cleanup is best effort, so the write error, not a delete error, reaches the
                // caller.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                error = L($"Không ghi được tệp lịch sử gỡ ({ex.Message}).", $"Could not write the uninstall history file ({ex.Message}).");
                return false;
            }
        }

        /// <summary>
        /// Khóa định danh, không lẫn Appx với Win32: appx => family (hoặc suy từ full name) rồi name; win32 =>
        /// name|publisher. Phần chung = scope|sid, tất cả về chữ thường.
        /// </summary>
        public static string IdentityKey(bool isAppx, string familyName, string fullName, string name,
                                         string publisher, string scope, string sid)
        {
            string app;
            if (isAppx)
            {
                var fam = familyName;
                if (string.IsNullOrWhiteSpace(fam) && !string.IsNullOrWhiteSpace(fullName))
                {
                    var parts = fullName.Split('_');
                    fam = parts.Length >= 5 ? parts[0] + "_" + parts[^1] : fullName;
                }
                // The "?name:" prefix keeps a name-only fallback from matching a real family name.
                app = "appx:" + (string.IsNullOrWhiteSpace(fam) ? "?name:" + name : fam);
            }
            else app = "w32:" + name + "|" + publisher;
            // Lowercasing the whole key keeps case differences in name, scope or sid from
            // producing two identities for one app.
            return $"{app}|{scope}|{sid}".ToLowerInvariant();
        }
    }

    /// <summary>
    /// Luật bảo vệ bản sao của EVVOVO khi mở sửa Windows Update. Các hàm ở đây là hàm thuần: quyết định
    /// tách khỏi mọi thứ chạy lệnh.
    /// </summary>
    internal static class WuOpenPlanner
    {
        /// <summary>Ý định của lần chạy.</summary>
        public enum Intent
        {
            /// <summary>Hoàn tác thay đổi của EVVOVO — đường duy nhất được phép chạm vào bản sao.</summary>
            UndoEvvovo = 0,
            /// <summary>Sửa Windows Update.</summary>
            RepairWindowsUpdate = 1,
        }

        /// <summary>Nhà cung cấp enrollment đi kèm Windows — không phải chính sách của tổ chức.</summary>
        static readonly HashSet<string> BuiltInEnrollmentProviders =
            new(StringComparer.OrdinalIgnoreCase) { "Local Authority", "Deploy Authority", "Cloud Authority" };

        public enum BackupState
        {
            /// <summary>Không có bản sao của EVVOVO → chưa động gì → ĐƯỢC sửa.</summary>
            None = 0,
            /// <summary>Còn bản sao của EVVOVO → NGỪNG TOÀN BỘ.</summary>
            Present = 1,
            /// <summary>Chụp hỏng hoặc chưa hoàn tất → cũng NGỪNG (coi là "còn backup").</summary>
            Broken = 2,
        }

        /// <summary>
        /// default(Management) is NotManaged, since that member holds 0.
        /// </summary>
        public enum Management
        {
            /// <summary>Dương tính: domain join / enrollment MDM hoạt động từ nhà cung cấp không phải built-in /
            /// máy chủ WSUS thật. Sửa Windows Update bị chặn — tổ chức quản.</summary>
            Managed = 1,
            /// <summary>Cả ba cờ đã hỏi và đều âm.</summary>
            NotManaged = 0,
            /// <summary>Có cờ không xác định được. Chưa xác minh = chưa ghi.</summary>
            Unknown = 2,
        }

        /// <summary>Thao tác mà EXECUTOR được phép chạm.</summary>
        public enum Action
        {
            /// <summary>Chạy hoàn tác của EVVOVO.</summary>
            Undo = 0,
            /// <summary>Chạy sửa Windows Update.</summary>
            Repair = 1,

            /// <summary>
            /// IsStop counts any member other than Undo and Repair as a stop, and RunAsync never
            /// executes a stop.
            /// </summary>
            StopNoBackup = 2,
            StopBackupBroken = 3,
            StopBackupPresent = 4,
            StopNotConfirmed = 5,
            StopManaged = 6,
            StopManagementUnknown = 7,
        }

        public static bool IsStop(Action a) => a != Action.Undo && a != Action.Repair;

        /// <summary>Gộp hai tầng: một tầng nói hỏng → Broken; một tầng thấy có → Present; None chỉ khi cả hai
        /// tầng đồng ý vắng mặt.</summary>
        public static BackupState Combine(BackupState hard, BackupState soft) =>
            hard == BackupState.Broken || soft == BackupState.Broken ? BackupState.Broken
                : hard == BackupState.Present || soft == BackupState.Present ? BackupState.Present
                : BackupState.None;

        /// <summary>Lỗi đọc (<paramref name="readError"/>) = Broken; thiếu KEY = None; record chưa "captured"
        /// = Broken; còn lại Present.</summary>
        public static BackupState ClassifyBackup(bool keyExists, bool captured, bool readError)
            => readError ? BackupState.Broken : !keyExists ? BackupState.None : captured ? BackupState.Present : BackupState.Broken;

        /// <summary>3 cờ quản lý → <see cref="Management"/>: bất kỳ dương tính → Managed; không dương tính mà có
        /// cờ null → Unknown; cả ba âm → NotManaged.</summary>
        public static Management ClassifyManagement(bool? domainJoined, bool? mdmEnrolled, bool? realWsus)
            => domainJoined == true || mdmEnrolled == true || realWsus == true ? Management.Managed
                : domainJoined == null || mdmEnrolled == null || realWsus == null ? Management.Unknown
                : Management.NotManaged;

        /// <summary>Đếm là quản MDM CHỈ KHI enrollment hoạt động VÀ provider có giá trị, KHÔNG built-in.
        /// Provider rỗng hoặc vắng thì không đếm.</summary>
        public static bool IsActiveMdmEnrollment(object enrollmentState, object providerId)
        {
            // The enrollment value may arrive boxed as int or long. Any other type becomes -1 and
            // never counts as active.
            int state = enrollmentState switch { int i => i, long l => (int)l, _ => -1 };
            // A non-string or blank provider becomes empty and is not counted.
            var provider = (providerId as string)?.Trim() ?? "";
            return state == 1 && provider.Length > 0 && !BuiltInEnrollmentProviders.Contains(provider);
        }

        /// <summary>Quyết định THUẦN, gate theo THỨ TỰ rồi mới quyết làm gì:
        /// (1) validity (2) khớp intent (3) chưa xác nhận (4) quản lý → fail-closed (5) thao tác.
        /// Stop luôn đứng TRƯỚC Repair/Undo.</summary>
        public static Action Plan(Intent intent, BackupState backup, bool confirmed, Management management)
        {
            // Order matters. A broken backup stops even an undo, and a present backup is checked
            // before confirmation, so consent can never repair over it.
            if (backup == BackupState.Broken) return Action.StopBackupBroken; // hỏng thì dừng, kể cả hoàn tác
            if (intent == Intent.UndoEvvovo)
                return backup != BackupState.Present ? Action.StopNoBackup : Action.Undo; // vô lý nếu vắng bóng
            if (backup == BackupState.Present) return Action.StopBackupPresent;           // sửa bên trên bản hoàn tác = đè, mất lối QUAY VỀ
            if (!confirmed) return Action.StopNotConfirmed;
            // Both Managed and Unknown stop, so only a verified NotManaged reaches Repair.
            if (management == Management.Managed) return Action.StopManaged;              // domain/MDM/WSUS thật: ghi là phá chính sách
            if (management == Management.Unknown) return Action.StopManagementUnknown;   // bất định KHÔNG quyết — fail-closed
            return Action.Repair;
        }

        /// <summary>Còn bản sao (kể cả hỏng) → hoàn tác; không có → sửa Windows Update.</summary>
        public static Intent IntentFor(BackupState backup) =>
            backup != BackupState.None ? Intent.UndoEvvovo : Intent.RepairWindowsUpdate;

        /// <summary>Thực thi quyết định: chỉ Undo/Repair gọi hàm tương ứng.</summary>
        public static async System.Threading.Tasks.Task<Action> RunAsync(Action decision,
            System.Func<System.Threading.Tasks.Task> undo, System.Func<System.Threading.Tasks.Task> repair)
        {
            // ConfigureAwait(false) lets the continuation run off the caller's context. The
            // decision is returned unchanged for reporting.
            if (decision == Action.Undo) await undo().ConfigureAwait(false);
            else if (decision == Action.Repair) await repair().ConfigureAwait(false);
            // Mọi Stop* KHÔNG động vào undo hay repair.
            return decision;
        }

        /// <summary>
        /// Returns the English text when LanguageManager.IsEnglish is set, otherwise the
        /// Vietnamese.
        /// </summary>
        static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>Câu thông báo cho từng nhánh Stop*.</summary>
        public static string StopMessage(Action a) => a switch
        {
            Action.StopNoBackup => L("Không có bản sao của EVVOVO nên không có gì để hoàn tác. Chưa ghi thay đổi nào.",
                                     "There is no EVVOVO backup, so there is nothing to undo. Nothing was changed."),
            Action.StopBackupBroken => L("Bản sao của EVVOVO bị hỏng hoặc chụp dở. Đã giữ nguyên bản sao và dừng, chưa ghi thay đổi nào.",
                                         "EVVOVO's backup is damaged or incomplete. The backup was kept and EVVOVO stopped without changing anything."),
            Action.StopBackupPresent => L("Còn bản sao của EVVOVO. Hãy hoàn tác phần EVVOVO trước, rồi mới sửa Windows Update. Chưa ghi thay đổi nào.",
                                          "A EVVOVO backup still exists. Undo EVVOVO's changes first, then repair Windows Update. Nothing was changed."),
            Action.StopNotConfirmed => L("Bạn chưa đồng ý sửa Windows Update. Chưa ghi thay đổi nào.",
                                         "You did not agree to repair Windows Update. Nothing was changed."),
            Action.StopManaged => L("Máy đang do tổ chức quản lý (domain, MDM hoặc máy chủ WSUS). EVVOVO không ghi đè chính sách của tổ chức. Chưa ghi thay đổi nào.",
                                    "This PC is managed by an organization (domain, MDM or a WSUS server). EVVOVO does not override organization policies. Nothing was changed."),
            Action.StopManagementUnknown => L("Chưa xác minh được máy có do tổ chức quản lý hay không (GPO/MDM). EVVOVO không ghi khi chưa xác minh. Chưa ghi thay đổi nào.",
                                              "Could not verify whether this PC is managed by an organization (GPO/MDM). EVVOVO does not write without verifying. Nothing was changed."),
            _ => "",
        };
    }
}
