using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using SysInfoWpf.Services;

namespace SysInfo.Services
{
    /// <summary>
    /// Một bước/phân đoạn của phiên test: khoảng thời gian (và % pin) mà máy ở
    /// TRONG CÙNG MỘT trạng thái.
    /// </summary>
    public sealed class BatterySessionStep
    {
        public int FromPercent { get; set; }
        public int ToPercent { get; set; }
        /// <summary>
        /// Absolute value, so charge and discharge steps both give a positive change.
        /// </summary>
        [JsonIgnore] public int DeltaPercent => Math.Abs(FromPercent - ToPercent);
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>Thời gian bước KHÔNG tính pause — dùng cho mean/median/outlier.</summary>
        public double DurationSec { get; set; }
        /// <summary>Thời gian bước TÍNH CẢ pause — hiển thị cho người dùng.</summary>
        public double ElapsedSec { get; set; }
        public int VoltageMV { get; set; }
        /// <summary>Công suất tức thời (mW) ở bước này. 0 = trạng thái Unknown hoặc pin không báo.</summary>
        public long RateMW { get; set; }
        /// <summary>False = pin không báo công suất. Giữ field này để report hiển thị "Không rõ" thay vì 0 W.</summary>
        public bool RateKnown { get; set; }
        public bool IsWarning { get; set; }
        /// <summary>True khi bước này chỉ bắt được nửa đầu (app bị đóng/máy tắt giữa chừng).</summary>
        public bool IsPartial { get; set; }
        /// <summary>Nấc sạc — KHÔNG được tính vào công suất xả trung bình.</summary>
        public bool IsCharge { get; set; }
        public string Note { get; set; }
    }

    public sealed class BatterySession
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DeviceName { get; set; } = "";    // để phân biệt report giữa máy, tránh so nhầm
        public string ProfileDisplayName { get; set; } = "";
        public string ProfileDetails { get; set; } = "";
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime LastUpdate { get; set; }        // mốc ghi cuối — dùng làm EndTime khi phiên bị ngắt
        public BatterySessionStatus Status { get; set; } = BatterySessionStatus.Running;
        public string StopReason { get; set; }
        public double ElapsedSec { get; set; }
        public int StartPercent { get; set; }
        public int EndPercent { get; set; }             // % pin khi DỪNG
        public int DropPercent { get; set; }
        public int EndVoltageMV { get; set; }
        public bool IsCharging { get; set; }
        public int ChargedPercent { get; set; }         // lúc Stop, nếu đang cắm sạc
        public bool CpuLoadEnabled { get; set; }
        public int CpuLoadPercent { get; set; }
        // A2.3: Profile Eco/Office/Media/Adaptive/Gaming — null = tiêu chuẩn/manual.
        public SysInfoWpf.Services.BatteryTestProfile? Profile { get; set; }
        public int TargetPercent { get; set; }
        public bool KeepAwake { get; set; }

        // --- A2.4: Wh + health ----------------------------------------------
        /// <summary>mWh từ BATTERY_INFORMATION.DesignedCapacity. 0 = không có số liệu.</summary>
        public long DesignCapacityMWh { get; set; }
        /// <summary>mWh từ BATTERY_INFORMATION.FullChargeCapacity.</summary>
        public long FullChargeCapacityMWh { get; set; }
        public List<string> Events { get; set; } = new();
        /// <summary>Độ hao mòn pin (% sức chứa mất so với thiết kế) — null nếu không có số liệu.</summary>
        [JsonIgnore]
        public double? WearPercent => DesignCapacityMWh > 0 && FullChargeCapacityMWh > 0
            ? Math.Max(0, 100 - (100.0 * FullChargeCapacityMWh / DesignCapacityMWh))
            : null;

        /// <summary>Năng lượng (mWh) đã hao khi xả trong phiên — % xả nhân FullChargeCapacity.</summary>
        [JsonIgnore]
        public long? DropMWh => FullChargeCapacityMWh > 0
            ? (long)Math.Round(DropPercent * (double)FullChargeCapacityMWh / 100)
            : null;

        /// <summary>Công suất TB phiên test (mW) = <see cref="AvgRateW"/> × 1000.</summary>
        [JsonIgnore]
        public long? AvgRateMW => AvgRateW is double w ? (long)Math.Round(w * 1000) : null;

        /// <summary>Mức hao mòn pin: "good" / "fair" / "poor"; "na" nếu không có số liệu,
        /// "running" khi phiên còn chạy.</summary>
        [JsonIgnore]
        public string HealthCode
        {
            get
            {
                if (Status == BatterySessionStatus.Running) return "running";
                var wear = WearPercent;
                if (wear == null) return "na";
                return wear < 20 ? "good" : wear < 35 ? "fair" : "poor";
            }
        }


        private static bool En => SysInfoWpf.Services.LanguageManager.IsEnglish;
        [JsonIgnore]
        public bool HasProfileInfo => !string.IsNullOrWhiteSpace(ProfileDisplayName);
        [JsonIgnore]
        public string ProfileNameText
        {
            get
            {
                if (Profile.HasValue)
                {
                    // The icon is picked by the enum's integer value; values outside the five
                    // icons get the name with no icon.
                    int idx = (int)Profile.Value;
                    string[] icons = new[] { "☕", "💼", "🎬", "🎨", "🎮" };
                    string key = SysInfoWpf.Services.LanguageManager.Get(SysInfoWpf.Services.BatteryProfiles.Get(Profile.Value).NameKey, SysInfoWpf.Services.LanguageManager.CurrentLanguage);
                    return (idx >= 0 && idx < icons.Length ? icons[idx] + " " : "") + key;
                }
                if (HasProfileInfo) return ProfileDisplayName;
                if (CpuLoadEnabled) return En ? "Manual CPU load " + CpuLoadPercent + "%" : "Tải CPU thủ công " + CpuLoadPercent + "%";
                return En ? "☕ Default (Passive Monitor)" : "☕ Mặc định (Theo dõi tự nhiên)";
            }
        }
        [JsonIgnore]
        public string TargetText => TargetPercent > 0 ? TargetPercent + "%" : (En ? "0% (full drain)" : "0% (Xả kiệt)");
        [JsonIgnore]
        public string LoadText
        {
            get
            {
                // Default profile falls through to the manual or no-load text; the manual CPU
                // percent is shown only when no profile is set.
                if (Profile != null && Profile != SysInfoWpf.Services.BatteryTestProfile.Default)
                {
                    var prof = SysInfoWpf.Services.BatteryProfiles.Get(Profile.Value);
                    return prof.MinCpuPercent + "%-" + prof.MaxCpuPercent + "%" + (prof.UsesDgpu ? " + dGPU" : "");
                }
                if (CpuLoadEnabled && Profile == null) return CpuLoadPercent + "%";
                return En ? "0% (no forced load)" : "0% (không ép tải)";
            }
        }
        public List<BatterySessionStep> Steps { get; set; } = new();

        /// <summary>Công suất TB trên toàn bộ các bước có số liệu, tính theo thời gian ⇒ số TB
        /// trung thực ("Average Power" của Information Board).</summary>
        public double? AvgRateW
        {
            get
            {
                double e = 0, s = 0;
                foreach (var x in Steps)
                    if (x.RateKnown && !x.IsCharge && x.RateMW > 0 && x.DurationSec > 0)
                    {
                        e += x.RateMW * x.DurationSec;
                        s += x.DurationSec;
                    }
                return s > 0 ? e / s / 1000.0 : (double?)null;
            }
        }

        /// <summary>
        /// Does not check DurationSec, so it can count steps that AvgRateW skipped.
        /// </summary>
        public int AvgRateSamples => Steps.Count(s => s.RateKnown && !s.IsCharge && s.RateMW > 0);
        public int WarningCount => Steps.Count(s => s.IsWarning);
        /// <summary>
        /// Always Vietnamese text, whatever the current language.
        /// </summary>
        public string HealthStatus => WarningCount > 0 ? "Sụt nhanh" : "Bình thường";
    }

    internal sealed class BatteryHistoryFile
    {
        public int Version { get; set; } = 1;
        public List<BatterySession> Sessions { get; set; } = new();
    }
    // ------------------------------------------------------------------
    // A2.5 Tier 1.5: CrashRecovery — ghi khi đang xả.
    // ------------------------------------------------------------------
    public sealed class CrashRecoveryPoint
    {
        public double ElapsedSec { get; set; }
        public int Percent { get; set; }
        public bool IsWarning { get; set; }
    }

    public sealed class BatteryCrashRecovery
    {
        public DateTime StartTime { get; set; }
        public int StartPercent { get; set; }
        public int CurrentPercent { get; set; }
        public double ElapsedSeconds { get; set; }
        public string Status { get; set; } = "Running";
        public bool IsCharging { get; set; }
        public BatterySession? Session { get; set; }
        public List<CrashRecoveryPoint> Points { get; set; } = new();
    }
    // ------------------------------------------------------------------
    // A2.8: KPI helper — tốc độ / công suất Dashboard định dạng thành chuỗi
    // hiển thị.
    // ------------------------------------------------------------------
    public sealed class BatteryKpiSummary
    {
        public string SpeedLabel = "";     // "TỐC ĐỘ XẢ TRUNG BÌNH" / "TỐC ĐỘ SẠC TRUNG BÌNH"
        public string SpeedValue = "";     // "Đang tính..." / "~1.6 phút / 1%"
        public string SpeedSub = "";
        public string PowerLabel = "";     // "CÔNG SUẤT TRUNG BÌNH"
        public string PowerValue = "";     // "Đang tính..." / "~2.5 W"
        public string PowerSub = "";
    }

    public static class BatteryKpi
    {
        /// <summary>
        /// `steps` = (isCharge, isPartial, deltaPercent, elapsedSec, rateKnown, rateMW) của mọi
        /// nấc đo trong phiên, charge lẫn discharge.
        /// </summary>
        public static BatteryKpiSummary Compute(IEnumerable<(bool isCharge, bool isPartial, int deltaPercent, double elapsedSec, bool rateKnown, long rateMW)> steps, bool charging)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            double speedSec = 0; int speedPct = 0;   // tốc độ — chỉ nấc đo trọn
            double powerMW = 0; int powerSamples = 0; // công suất — gồm cả nấc chưa trọn
            foreach (var (isCharge, isPartial, deltaPercent, elapsedSec, rateKnown, rateMW) in steps)
            {
                if (isCharge != charging) continue;
                if (rateKnown && rateMW != 0)
                {
                    powerMW += Math.Abs((double)rateMW);    // RateMW âm khi sạc — lấy trị tuyệt đối.
                    powerSamples++;
                }
                if (isPartial || deltaPercent <= 0 || elapsedSec <= 0) continue;
                speedSec += elapsedSec;
                speedPct += deltaPercent;
            }
            bool have = speedPct > 0 && speedSec > 0;
            double spm = have ? speedSec / speedPct : 0;

            var s = new BatteryKpiSummary
            {
                SpeedLabel = charging ? "TỐC ĐỘ SẠC TRUNG BÌNH" : "TỐC ĐỘ XẢ TRUNG BÌNH",
                SpeedValue = have ? "~" + (spm / 60).ToString("0.0", inv) + (charging ? " phút / +1%" : " phút / 1%") : "Đang tính...",
                SpeedSub = have ? "Tính trên " + speedPct + "% đo trọn nấc" : "Chưa có nấc trọn vẹn nào",
            };
            // The projection line is null while no whole step exists. It is appended to the power
            // sub-line, or takes its place when no power samples exist.
            string projectLine = have ? (charging ? "Dự tính 0% → 100%: " : "Dự tính 100% → 0%: ") + FormatHm(spm * 100) : null;

            s.PowerLabel = "CÔNG SUẤT TRUNG BÌNH";
            if (powerSamples > 0)
            {
                s.PowerValue = "~" + (powerMW / powerSamples / 1000.0).ToString("0.0", inv) + " W";
                s.PowerSub = "Trung bình " + powerSamples + " nấc có số liệu" + (projectLine != null ? " · " + projectLine : "");
            }
            else
            {
                s.PowerValue = "Đang tính...";
                s.PowerSub = projectLine ?? "Pin/BIOS chưa báo công suất";
            }
            return s;
        }

        /// <summary>
        /// Rounds to whole minutes. Under one hour it shows at least 1 minute, so 20 s becomes "~1
        /// phút" instead of "~0 phút".
        /// </summary>
        private static string FormatHm(double totalSec)
        {
            int min = (int)Math.Round(totalSec / 60);
            int h = min / 60, m = min % 60;
            if (h <= 0) return "~" + Math.Max(1, m) + " phút";
            return "~" + h + " giờ " + m + " phút";
        }
    }
    // Nơi chứa file CrashRecovery/History của BatteryReportService — %TEMP%\EVVOVO,
    // dự phòng AppPaths.Local rồi %TEMP% nếu không ghi được.
    public static class BatteryStorage
    {
        public const string FolderName = "EVVOVO";
        private static readonly object Lock = new();
        private static string? _dir;

        /// <summary>Thư mục lưu file do BatteryReportService tạo (ưu tiên %TEMP%\EVVOVO, dự phòng AppPaths.Local).</summary>
        public static string Dir
        {
            get
            {
                // Resolved once; later calls reuse the folder even if it is deleted afterwards.
                if (_dir != null) return _dir;
                lock (Lock)
                {
                    _dir ??= Resolve();
                    return _dir;
                }
            }
        }

        public static string Combine(string fileName) => Path.Combine(Dir, fileName);

        /// <summary>
        /// Tries %TEMP%\EVVOVO first, then AppPaths.Local, and finally %TEMP% itself if that
        /// folder cannot be created.
        /// </summary>
        private static string? Resolve()
        {
            try
            {
                var folder = Path.Combine(Path.GetTempPath(), FolderName);
                Directory.CreateDirectory(folder);
                return folder;
            }
            catch (Exception ex) { Diag.Silent("BatteryReportService.Catch", ex); }

            string? dir = AppPaths.Local;
            try { Directory.CreateDirectory(dir); }
            catch { dir = Path.GetTempPath(); }   // cứng chót: ghi thẳng %TEMP%
            return dir;
        }
    }
    /// <summary>
    /// Sổ nhật ký các phiên battery test (battery_history.json) và file CrashRecovery.
    /// </summary>
    public static class BatteryReportService
    {
        private static readonly object RecGate = new();

        // ----- CRASH RECOVERY (A2.5 Tier 1.5) -------------------------------
        public static bool SaveRecovery(BatteryCrashRecovery rec)
        {
            if (rec == null) return false;
            lock (RecGate)
            {
                try
                {
                    var json = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(rec, Json));
                    // Unlike the history file, the recovery file is written without the Hidden
                    // attribute.
                    AtomicWrite(RecoveryPath, json, hidden: false);
                    return true;
                }
                catch (Exception ex) { Diag.Log("BatteryReport", "Warn", "Ghi CrashRecovery lỗi: " + Diag.Reason(ex), ex); return false; }
            }
        }

        public static BatteryCrashRecovery? LoadRecovery()
        {
            lock (RecGate)
            {
                var p = RecoveryPath;
                try
                {
                    if (!File.Exists(p)) return null;
                    var json = File.ReadAllText(p, Encoding.UTF8);
                    var rec = JsonSerializer.Deserialize<BatteryCrashRecovery>(json, Json);
                    // Points can be null when the JSON holds an explicit null; callers always get
                    // a list.
                    if (rec != null) { rec.Points ??= new(); }
                    return rec;
                }
                catch (Exception ex)
                {
                    // The unreadable file is moved aside so later loads return null instead of
                    // failing every time; overwrite replaces any earlier .bad copy.
                    Diag.Log("BatteryReport", "Warn", "CrashRecovery hỏng: " + Diag.Reason(ex), ex);
                    try { File.Move(p, p + ".bad", overwrite: true); } catch (Exception ex2) { Diag.Silent("BatteryReportService.Catch", ex2); }
                    return null;
                }
            }
        }

        public static void DeleteRecovery()
        {
            lock (RecGate)
            {
                // The .tmp file can be left behind by a write that stopped before the Move.
                try { File.Delete(RecoveryPath); File.Delete(RecoveryPath + ".tmp"); } catch (Exception ex) { Diag.Silent("BatteryReportService.Catch", ex); }
            }
        }

        private static readonly object Gate = new();
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        // ----- ĐƯỜNG DẪN (BatteryStorage.Dir\battery_history.json) -----
        public const int MaxSessions = 10;   // A2.5: giới hạn lịch sử gọn
        public const string HistoryFileName = "battery_history.json";
        public static string HistoryPath => BatteryStorage.Combine(HistoryFileName);
        public const string RecoveryFileName = "EVVOVO_Battery_CrashRecovery.json";
        public static string RecoveryPath => BatteryStorage.Combine(RecoveryFileName);

        // ----- GỘP PHIÊN -----------------------------------------------------
        // Giữ Steps cũ nếu bản trên đĩa có nhiều nấc có số liệu hơn; thuộc tính rỗng/0
        // ở bản mới lấy lại từ bản cũ (bỏ qua bool, enum và EndPercent).
        internal static BatterySession MergeSession(BatterySession? old, BatterySession neu)
        {
            if (old == null) return neu;
            // Disk clamp
            if (old.Steps != null && neu.Steps != null &&
                old.Steps.Count(x => x.RateKnown) > neu.Steps.Count(x => x.RateKnown) &&
                old.Steps.Count >= neu.Steps.Count)
            {
                neu.Steps = old.Steps;
            }
            // Property override
            foreach (var prop in typeof(BatterySession).GetProperties())
            {
                if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0) continue;
                var t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                if (t == typeof(bool) || t.IsEnum || prop.Name == "EndPercent") continue;
                var nv = prop.GetValue(neu);
                var ov = prop.GetValue(old);
                // Computed [JsonIgnore] properties have no setter and are skipped by the CanWrite
                // check above, so only stored data is merged.
                if (ov != null && (nv == null || nv is string s && s.Length == 0 || nv is System.Collections.ICollection c && c.Count == 0 || nv is double d && (d == 0 || double.IsNaN(d)) || nv is int i && i == 0 || nv is long l && l == 0L))
                    prop.SetValue(neu, ov);
            }
            return neu;
        }

        /// <summary>Ghi/cập nhật phiên vào lịch sử.</summary>
        public static bool SaveSession(BatterySession session, out string? error)
        {
            error = null;
            if (session == null) { error = "Phiên test rỗng."; return false; }
            // sessions is the cache list itself, so the merge, sort and trim below update the
            // cache that is serialized next.
            lock (Gate)
            {
                try
                {
                    var sessions = LoadCacheLocked();
                    // Stamped on the incoming copy before the merge. A non-zero LastUpdate is
                    // never replaced by the stored value.
                    session.LastUpdate = DateTime.Now;
                    int idx = sessions.FindIndex(x => x.Id == session.Id);
                    if (idx >= 0) sessions[idx] = MergeSession(sessions[idx], session);
                    else sessions.Insert(0, session);
                    // Insert position does not matter because of this sort. A session older than
                    // the newest MaxSessions entries is dropped right after it is saved.
                    sessions.Sort((a, b) => b.StartTime.CompareTo(a.StartTime));
                    if (sessions.Count > MaxSessions) sessions.RemoveRange(MaxSessions, sessions.Count - MaxSessions);
                }
                catch (Exception ex)
                {
                    error = "Không xử lý được lịch sử test: " + ex.Message;
                    Diag.Log("BatteryReport", "Warn", error, ex);
                    return false;
                }

                try
                {
                    var file = new BatteryHistoryFile { Sessions = _cache! };
                    var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(file, Json));
                    AtomicWrite(HistoryPath, bytes, hidden: true);
                }
                catch (Exception ex)
                {
                    error = "Ghi lịch sử test lỗi: " + ex.Message;
                    Diag.Log("BatteryReport", "Warn", "Ghi battery_history.json lỗi: " + Diag.Reason(ex), ex);
                    return false;
                }
                return true;
            }
        }

        /// <summary>Tên máy gọn để phân biệt report giữa các laptop (hãng + model từ registry BIOS,
        /// dự phòng tên máy).</summary>
        public static string GetDeviceName()
        {
            try
            {
                // Either value can be missing; Trim keeps a single part without stray spaces, and
                // MachineName is used when both are empty or the key cannot be read.
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                string mfr = (key?.GetValue("SystemManufacturer") as string ?? "").Trim();
                string model = (key?.GetValue("SystemProductName") as string ?? "").Trim();
                string name = (mfr + " " + model).Trim();
                if (name.Length > 0) return name;
            }
            catch (Exception ex) { Diag.Silent("BatteryReportService.Catch", ex); }
            return Environment.MachineName;
        }

        /// <summary>Xóa hẳn 1 phiên khỏi lịch sử (theo Id).</summary>
        public static bool DeleteSession(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (Gate)
            {
                try
                {
                    var sessions = LoadCacheLocked();
                    // Nothing is written when no session has this id.
                    if (sessions.RemoveAll(x => x.Id == id) == 0) return false;
                    var file = new BatteryHistoryFile { Sessions = sessions };
                    var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(file, Json));
                    AtomicWrite(HistoryPath, bytes, hidden: true);
                    return true;
                }
                catch (Exception ex)
                {
                    Diag.Log("BatteryReport", "Warn", "Xóa phiên khỏi lịch sử lỗi: " + Diag.Reason(ex), ex);
                    return false;
                }
            }
        }

        public static IReadOnlyList<BatterySession> LoadHistory()
        {
            // Returns a new list so callers cannot change the cache's order or count; the session
            // objects are still shared with the cache.
            lock (Gate) return LoadCacheLocked().ToList();
        }

        /// <summary>Cache lịch sử đã parse. Caller phải giữ Gate.</summary>
        private static List<BatterySession>? _cache;

        /// <summary>
        /// Reads the file only on the first call; after that the cached list is returned, and
        /// callers change it in place. A corrupt file is renamed to .bad and history starts empty,
        /// so the next start does not fail on the same file again.
        /// </summary>
        private static List<BatterySession> LoadCacheLocked()
        {
            if (_cache != null) return _cache;
            var sessions = new List<BatterySession>();
            var path = HistoryPath;
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path, Encoding.UTF8);
                    var file = JsonSerializer.Deserialize<BatteryHistoryFile>(json, Json);
                    if (file?.Sessions != null) sessions.AddRange(file.Sessions.Where(s => s != null));
                }
            }
            catch (Exception ex)
            {
                // File hỏng — bỏ qua thay vì crash, giữ phiên đang chạy/ghi được bình thường.
                Diag.Log("BatteryReport", "Warn", "battery_history.json hỏng, bắt đầu lịch sử mới: " + Diag.Reason(ex), ex);
                try { File.SetAttributes(path, FileAttributes.Normal); File.Move(path, path + ".bad", overwrite: true); } catch (Exception ex2) { Diag.Silent("BatteryReportService.Catch", ex2); }
                sessions.Clear();
            }

            foreach (var s in sessions)
            {
                s.Steps ??= new();
                s.Events ??= new();
                // Phiên còn "Running" trên đĩa = bị đóng ngang. EndTime = LastUpdate nếu có,
                // không thì tính từ StartTime + ElapsedSec.
                if (s.Status == BatterySessionStatus.Running)
                {
                    s.Status = BatterySessionStatus.Interrupted;
                    s.EndTime ??= s.LastUpdate != default
                        ? s.LastUpdate
                        : s.StartTime.AddSeconds(s.ElapsedSec);
                    s.StopReason ??= "Ứng dụng bị đóng / máy tắt đột ngột trong lúc test";
                }
            }
            // Newest first by StartTime, keeping at most MaxSessions, the same rule SaveSession
            // applies.
            sessions.Sort((a, b) => b.StartTime.CompareTo(a.StartTime));
            if (sessions.Count > MaxSessions) sessions.RemoveRange(MaxSessions, sessions.Count - MaxSessions);
            _cache = sessions;
            return _cache;
        }

        /// <summary>
        /// Ghi atomic. Dùng .tmp + Attributes.Normal + Move+fallback,
        /// tránh exception 'Access denied' khi file đã có attribute Hidden.
        /// </summary>
        private static void AtomicWrite(string path, byte[] bytes, bool hidden)
        {
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk: true);
            }
            try
            {
                if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            }
            catch (Exception ex) { Diag.Silent("BatteryReportService.Catch", ex); }
            try
            {
                File.Move(tmp, path, overwrite: true);
            }
            catch (IOException)
            {
                File.WriteAllBytes(path, bytes);
                try { File.Delete(tmp); } catch (Exception ex) { Diag.Silent("BatteryReportService.Catch", ex); }
            }
            // Set again after every write because the Move or the direct write leaves the file
            // with normal attributes.
            if (hidden)
            {
                try { File.SetAttributes(path, FileAttributes.Hidden); } catch (Exception ex) { Diag.Silent("BatteryReportService.Catch", ex); }
            }
        }
    }
}
