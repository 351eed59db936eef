/*
 * Turns facts read from the PC into bilingual (Vietnamese and English) names, plans and results
 * for the tasks of a new-PC setup: BitLocker on the Windows drive, blocking Windows Update,
 * battery power modes and registry tweaks from TweakLogic's catalog. For most areas a precheck
 * returns Unsupported, Present or Pending before anything is applied, and a verify or after method
 * maps the read-back to Success, Failed or Waiting. Tweak task ids are "tweak:" plus a catalog id,
 * and MergedId folds some of them into shared cards that TweakCards builds once and caches. The
 * only shared state is the FeatureNames table, filled by the static constructor, and that card
 * cache. DropUnchanged, BatteryExclusive and MigrateWant change the objects passed to them; the
 * other methods only build values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.NewPc
{
    public static class NewPcSystemLogic
    {
        /// <summary>
        /// MergedId maps the three "bl:" ids (auto-encrypt, USB, menu) to this single card id.
        /// </summary>
        public const string BitLockerId = "bitlocker:os";
        public const string WuId = "wu:block";
        public const string BatteryId = "battery:recommended";
        /// <summary>
        /// Battery mode task ids are this prefix plus a mode word (see BatteryModeId).
        /// ForgetAfterRun and BatteryExclusive use the prefix to tell battery tasks apart from the
        /// rest.
        /// </summary>
        public const string BatteryPrefix = "battery:";

        /// <summary>
        /// Tweak task ids are this prefix plus a TweakLogic catalog id, or plus a merged card id
        /// from MergedTweaks. FeatureOff, MergedId and TweakOf strip or add it with ordinal
        /// comparison.
        /// </summary>
        public const string TweakPrefix = "tweak:";

        /// <summary>
        /// Marker key in a task's saved options. MigrateWant writes SemFeature under it, and once
        /// the key is present it leaves the options alone, so a saved "want" is flipped at most
        /// once.
        /// </summary>
        public const string SemKey = "sem";
        public const string SemFeature = "x";

        /// <summary>
        /// Option key for the Windows Update mode. AllowStore reads the value "0" as hard block,
        /// which also stops Microsoft Store; any other value, or no key at all, keeps the Store
        /// working.
        /// </summary>
        public const string AllowStoreKey = "allowStore";

        /// <summary>
        /// One sub-setting of a card with its two names and whether it is on now. CanOn false marks
        /// a part that cannot be turned on: PartsSatisfied skips it when the wish is on, but still
        /// needs it off when the wish is off.
        /// </summary>
        public readonly record struct TogglePart(string Vi, string En, bool On, bool CanOn = true);

        /// <summary>
        /// Display names keyed by tweak id without the "tweak:" prefix, and by the merged card ids.
        /// Membership here is what FeatureOff tests. Only F writes to it, and F is called only from
        /// the static constructor.
        /// </summary>
        private static readonly Dictionary<string, (string Vi, string En)> FeatureNames =
            new Dictionary<string, (string Vi, string En)>(StringComparer.Ordinal);

        /// <summary>
        /// Uses the indexer, so registering an id twice keeps the last pair instead of throwing.
        /// </summary>
        private static void F(string id, string vi, string en) => FeatureNames[id] = (vi, en);

        /// <summary>
        /// Merged card id mapped to the catalog ids it stands for. MergedId sends each member to
        /// "tweak:" plus the card id, and BuildTweakCards groups the allowed members under that
        /// card. Each card id also needs an entry in FeatureNames, because CardName looks it up
        /// with the indexer.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string[]> MergedTweaks =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["ads"] = new[]
                {
                    "ad_id_off", "start_suggestions_off", "lockscreen_tips_off",
                    "tips_off", "tailored_off", "settings_ads_off"
                },
                ["snap"] = new[] { "snap_assist_off", "snap_layouts_hover_off" },
                ["browser_ai"] = new[]
                {
                    "edge_copilot_icon_off", "edge_ai_features_off", "edge_local_model_off",
                    "chrome_genai_off", "chrome_ai_writing_off", "chrome_local_model_off",
                    "firefox_genai_off"
                }
            };

        /// <summary>
        /// Static field initializers run before this body, so FeatureNames already exists when F
        /// fills it. The names describe the Windows feature itself, such as "Widgets", not the act
        /// of turning it off.
        /// </summary>
        static NewPcSystemLogic()
        {
            F("no_web_search", "Kết quả web (Bing) trong tìm kiếm Start", "Web (Bing) results in Start search");
            F("taskbar_no_taskview", "Nút Task View trên thanh tác vụ", "Task View button on the taskbar");
            F("snap_assist_off", "Gợi ý cửa sổ ghép kèm khi Snap (Snap Assist)", "Snap Assist suggestions");
            F("snap_layouts_hover_off", "Bảng bố cục Snap khi rê chuột vào nút phóng to", "Snap layouts when hovering over maximize");
            F("widgets_off", "Widgets (tin tức, thời tiết)", "Widgets (news, weather)");
            F("mouse_accel_off", "Tăng tốc chuột (Enhance pointer precision)", "Mouse acceleration (Enhance pointer precision)");
            F("ad_id_off", "Mã quảng cáo (Advertising ID)", "Advertising ID");
            F("start_suggestions_off", "Quảng cáo và ứng dụng gợi ý trong Start", "Ads and suggested apps in Start");
            F("lockscreen_tips_off", "Mẹo và quảng cáo trên màn hình khóa", "Tips and ads on the lock screen");
            F("tips_off", "Thông báo mẹo và gợi ý của Windows", "Windows tips and suggestions notifications");
            F("tailored_off", "Trải nghiệm cá nhân hóa theo dữ liệu chẩn đoán", "Tailored experiences from diagnostic data");
            F("copilot_off", "Copilot tích hợp trong Windows", "Built-in Windows Copilot");
            F("recall_off", "Lưu ảnh chụp màn hình cho Recall", "Recall screen snapshots");
            F("click_to_do_off", "Click to Do (AI phân tích nội dung màn hình)", "Click to Do (AI analysis of on-screen content)");
            F("ink_typing_off", "Tự học chữ viết tay và gõ phím", "Automatic learning of handwriting and typing");
            F("search_highlights_off", "Điểm nổi bật tìm kiếm", "Search highlights");
            F("start_account_notif_off", "Thông báo liên quan tài khoản trong Start", "Account-related notifications in Start");
            F("background_apps_off", "Ứng dụng Store chạy nền", "Store apps running in the background");
            F("edge_background_off", "Edge chạy sẵn và chạy nền (Startup boost)", "Edge Startup boost and background running");
            F("settings_ads_off", "Nội dung gợi ý trong ứng dụng Cài đặt", "Suggested content in the Settings app");
            F("start_recent_off", "Tệp mở gần đây trong Start và Jump List", "Recent files in Start and Jump Lists");
            F("activity_off", "Lịch sử hoạt động (Activity History)", "Activity History");
            F("delivery_lan_off", "Chia sẻ bản cập nhật với máy khác (Delivery Optimization)", "Sharing updates with other PCs (Delivery Optimization)");
            F("autoplay_off", "AutoPlay / AutoRun khi cắm USB, thẻ nhớ, đĩa", "AutoPlay / AutoRun for USB drives, cards and discs");
            F("first_logon_anim_off", "Hoạt ảnh ở lần đăng nhập đầu tiên", "First sign-in animation");
            F("location_off", "Dịch vụ vị trí", "Location service");
            F("smb1_off", "Giao thức chia sẻ tệp cũ SMB1", "Legacy SMB1 file sharing");
            F("ps2_off", "Windows PowerShell 2.0 (bản cũ)", "Windows PowerShell 2.0 (legacy)");
            F("media_sharing_off", "Chia sẻ thư viện media qua mạng (WMPNetworkSvc)", "Network media library sharing (WMPNetworkSvc)");
            F("transparency_off", "Hiệu ứng trong suốt", "Transparency effects");
            F("sticky_keys_off", "Hộp hỏi Sticky Keys khi nhấn Shift 5 lần", "Sticky Keys prompt after pressing Shift 5 times");
            F("edge_copilot_icon_off", "Edge: biểu tượng Copilot trên thanh công cụ", "Edge: Copilot icon on the toolbar");
            F("edge_ai_features_off", "Edge: tìm lịch sử bằng AI và tạo chủ đề bằng AI", "Edge: AI history search and AI-generated themes");
            F("edge_local_model_off", "Edge: tải mô hình AI chạy trên máy", "Edge: on-device AI model download");
            F("chrome_genai_off", "Chrome: AI tạo sinh và Gemini", "Chrome: generative AI and Gemini");
            F("chrome_ai_writing_off", "Chrome: \"Help me write\" và tạo chủ đề bằng AI", "Chrome: \"Help me write\" and AI-generated themes");
            F("chrome_local_model_off", "Chrome: tải mô hình AI chạy trên máy", "Chrome: on-device AI model download");
            F("firefox_genai_off", "Firefox: AI tạo sinh (chatbot thanh bên, xem trước liên kết, gợi ý nhóm thẻ)", "Firefox: generative AI (sidebar chatbot, link previews, tab group suggestions)");
            // The three merged card ids are registered here too, so CardName finds a title for
            // "tweak:ads", "tweak:snap" and "tweak:browser_ai".
            F("ads", "Quảng cáo và gợi ý của Windows", "Windows ads and suggestions");
            F("snap", "Gợi ý và bảng bố cục khi ghép cửa sổ (Snap)", "Snap suggestions and layouts");
            F("browser_ai", "Tính năng AI trong trình duyệt (Edge, Chrome, Firefox)", "AI features in browsers (Edge, Chrome, Firefox)");
        }

        /// <summary>
        /// True only for an id with the exact "tweak:" prefix whose rest is a key of FeatureNames.
        /// "tweak:widgets_off" and "tweak:ads" give true; "widgets_off" without the prefix, or
        /// null, gives false.
        /// </summary>
        public static bool FeatureOff(string? taskId) =>
            taskId != null && taskId.StartsWith(TweakPrefix, StringComparison.Ordinal) &&
            FeatureNames.ContainsKey(taskId[TweakPrefix.Length..]);

        /// <summary>
        /// Uses the registered feature name when there is one, otherwise the tweak's own names.
        /// </summary>
        public static (string Vi, string En) FeatureName(TweakLogic.Tweak t)
            => FeatureNames.TryGetValue(t.Id, out var n) ? n : (t.Vi, t.En);

        /// <summary>
        /// A card with one member whose prefixed id equals the card id is an unmerged tweak and
        /// takes that member's name. Any other card, including a merged card left with only one
        /// allowed member, is looked up by its card id in FeatureNames.
        /// </summary>
        public static (string Vi, string En) CardName(string id, IReadOnlyList<TweakLogic.Tweak> members)
        {
            if (members.Count == 1 && TweakPrefix + members[0].Id == id)
                return FeatureName(members[0]);
            return FeatureNames[id[TweakPrefix.Length..]];
        }

        /// <summary>
        /// Changes an old saved "want" into the feature-oriented meaning, in place. For example
        /// {"want":"on"} on "tweak:tips_off" becomes {"want":"off","sem":"x"}, and a second call
        /// returns at once because "sem" is present. Options with no "want" just get the marker. A
        /// "want" other than on or off leaves the dictionary untouched and unmarked.
        /// </summary>
        public static void MigrateWant(string taskId, IDictionary<string, string>? opt)
        {
            if (opt == null || !FeatureOff(taskId) || opt.ContainsKey(SemKey)) return;
            if (opt.TryGetValue("want", out var w))
            {
                if (w == "on") opt["want"] = "off";
                else if (w == "off") opt["want"] = "on";
                else return;
            }
            opt[SemKey] = SemFeature;
        }

        /// <summary>
        /// Option keys left out of what gets persisted; the comparison ignores case, so "WingetId"
        /// is dropped as well.
        /// </summary>
        public static bool PersistOption(string key) =>
            !string.Equals(key, "wingetId", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(key, "alreadyMet", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Folds a task id into the card that shows it. "bl:usb" gives "bitlocker:os", and
        /// "tweak:snap_assist_off" gives "tweak:snap". Any other id, a tweak id found in no merged
        /// card, or null comes back unchanged.
        /// </summary>
        public static string MergedId(string id)
        {
            if (id == "bl:autoencrypt" || id == "bl:usb" || id == "bl:menu") return BitLockerId;
            if (id != null && id.StartsWith(TweakPrefix, StringComparison.Ordinal))
            {
                var body = id[TweakPrefix.Length..];
                // Scans the merged cards in dictionary order and returns the first one whose
                // member array contains the id.
                foreach (var (card, members) in MergedTweaks)
                    if (Array.IndexOf(members, body) >= 0) return TweakPrefix + card;
            }
            return id;
        }

        /// <summary>
        /// Card list built on the first call to TweakCards and reused after that, so the allowed
        /// set is the one from the catalog at that moment.
        /// </summary>
        private static IReadOnlyList<(string Id, IReadOnlyList<TweakLogic.Tweak> Members)>? _tweakCards;

        public static IReadOnlyList<(string Id, IReadOnlyList<TweakLogic.Tweak> Members)> TweakCards()
            => _tweakCards ??= BuildTweakCards();

        /// <summary>
        /// Walks the allowed tweaks in catalog order, so each card sits where its first allowed
        /// member is. An unmerged tweak becomes a card holding only itself. A merged card collects
        /// every allowed member that maps to it, also in catalog order. For example, allowed
        /// snap_assist_off, widgets_off, snap_layouts_hover_off gives "tweak:snap" with both snap
        /// members, then "tweak:widgets_off".
        /// </summary>
        private static IReadOnlyList<(string Id, IReadOnlyList<TweakLogic.Tweak> Members)> BuildTweakCards()
        {
            var cards = new List<(string Id, IReadOnlyList<TweakLogic.Tweak> Members)>();
            var allowed = AllowedTweaks();
            foreach (var t in allowed)
            {
                var id = MergedId(TweakPrefix + t.Id);
                // A merged card is added only at its first member; later members have already been
                // collected by the Where below.
                if (cards.Any(x => x.Id == id)) continue;
                cards.Add((id, id == TweakPrefix + t.Id
                    ? new[] { t }
                    : allowed.Where(x => MergedId(TweakPrefix + x.Id) == id).ToList()));
            }
            return cards;
        }

        /// <summary>
        /// FirstOrDefault on a value tuple returns a default tuple when no card matches, with
        /// Members null, so ?? turns that into an empty list. A null task also gives an empty list.
        /// </summary>
        public static IReadOnlyList<TweakLogic.Tweak> TweaksOf(NewPcTask? t) =>
            t == null ? Array.Empty<TweakLogic.Tweak>() : (TweakCards().FirstOrDefault(c => c.Id == t.Id).Members ?? Array.Empty<TweakLogic.Tweak>());

        /// <summary>
        /// Works out a saved wish for a merged card from options saved under its old member ids.
        /// Only ids that differ from the card id (ignoring case) and that MergedId maps onto the
        /// card are used. "off" wins over "on": once a member gives "off", the result stays "off".
        /// The result is null when no member gives on or off. For example, "tweak:snap_assist_off"
        /// saved with {"want":"on"} and no marker migrates to "off", so the card gets "off".
        /// </summary>
        public static string? MergedWant(string cardId, IEnumerable<string>? savedIds,
            Func<string, IDictionary<string, string>?>? oldOptions)
        {
            string? w = null;
            foreach (var id in (savedIds ?? Enumerable.Empty<string>()).Where(
                x => !string.Equals(x, cardId, StringComparison.OrdinalIgnoreCase) &&
                     MergedId(x) == cardId))
            {
                // Copies the saved options so MigrateWant changes the copy and not the caller's
                // dictionary. Missing options become an empty copy.
                var o = new Dictionary<string, string>(oldOptions?.Invoke(id) ?? new Dictionary<string, string>());
                MigrateWant(id, o);
                // A member with no "want" falls back to "off" for registered features and "on" for
                // other ids.
                var c = o.TryGetValue("want", out var cw)
                    ? cw
                    : (FeatureOff(id) ? "off" : "on");
                if (c is "on" or "off") w = w == "off" ? "off" : c;
            }
            return w;
        }

        /// <summary>
        /// Merges the results of a card's parts into one. Null or empty gives Unsupported, and a
        /// single part is passed through with its own reason. Otherwise the state that comes first
        /// in the order list wins. Its reason joins the names of the parts in that state, adding
        /// each part's reason when it has one. For example, A Success, B Failed "access denied" and
        /// C Failed "" give Failed with "B: access denied; C".
        /// </summary>
        public static NewPcResult CombineParts(IReadOnlyList<(string Vi, string En, NewPcResult Res)>? parts)
        {
            if (parts == null || parts.Count == 0)
                return new NewPcResult(NewPcState.Unsupported, "Máy này không có mục này", "Not available on this PC");
            if (parts.Count == 1) return parts[0].Res;
            var order = new[]
            {
                NewPcState.Failed, NewPcState.NeedsAction, NewPcState.Waiting, NewPcState.NeedsReboot,
                NewPcState.Success, NewPcState.Present, NewPcState.Unsupported
            };
            // If no part's state is in the order list, for example Pending, the state of the first
            // part is used.
            var worst = order.FirstOrDefault(s => parts.Any(p => p.Res.State == s), parts[0].Res.State);
            var hit = parts.Where(p => p.Res.State == worst).ToList();
            // Success and Present get summary wording instead of listing parts; the Success text
            // counts the parts that succeeded.
            if (worst == NewPcState.Success)
                return new NewPcResult(worst, $"Đã đổi {hit.Count} mục, đọc lại khớp",
                    $"Changed {hit.Count} items, read-back matches");
            if (worst == NewPcState.Present)
                return new NewPcResult(worst, "Đã đúng sẵn", "Already as chosen");
            return new NewPcResult(worst,
                string.Join("; ", hit.Select(p => p.Res.ReasonVi.Length > 0 ? p.Vi + ": " + p.Res.ReasonVi : p.Vi)),
                string.Join("; ", hit.Select(p => p.Res.ReasonEn.Length > 0 ? p.En + ": " + p.Res.ReasonEn : p.En)));
        }

        /// <summary>
        /// For on, every part that can be turned on must be on; if no part can, the answer is true.
        /// For off, every part must be off, whether it can be turned on or not.
        /// </summary>
        public static bool PartsSatisfied(IReadOnlyList<TogglePart> parts, bool wantOn) =>
            wantOn
                ? parts.Where(p => p.CanOn).All(p => p.On)
                : parts.All(p => !p.On);

        /// <summary>
        /// True when every part is on, false when every part is off, null when they are mixed. An
        /// empty list gives true, because the first All check passes.
        /// </summary>
        public static bool? PartsNow(IReadOnlyList<TogglePart> parts)
        {
            if (parts.All(p => p.On)) return true;
            if (parts.All(p => !p.On)) return false;
            return null;
        }

        /// <summary>
        /// Builds the current-state line. Mixed parts list the ones that are on, with a count; for
        /// example 2 of 5 on gives "Now: Partly on (2/5) — on: " followed by those two names.
        /// </summary>
        public static (string Vi, string En) PartsLine(IReadOnlyList<TogglePart> parts)
        {
            var all = PartsNow(parts);
            if (all == true) return Bi("Hiện tại: Đang bật", "Now: On");
            if (all == false) return Bi("Hiện tại: Đang tắt", "Now: Off");
            var on = parts.Where(p => p.On).ToList();
            var vi = string.Join(", ", on.Select(p => p.Vi));
            var en = string.Join(", ", on.Select(p => p.En));
            return (
                $"Hiện tại: Bật một phần ({on.Count}/{parts.Count}) — đang bật: {vi}",
                $"Now: Partly on ({on.Count}/{parts.Count}) — on: {en}");
        }

        /// <summary>
        /// Drops null entries and entries with no drive letter, then looks for a volume with
        /// VolumeType 0 whose drive equals the system drive, ignoring case and a trailing
        /// backslash. "C:\" and "C:" match. If none matches, it takes the first VolumeType 0
        /// volume; if there is none, the result is null.
        /// </summary>
        public static BlVolume? OsVolume(IEnumerable<BlVolume>? volumes, string? systemDrive)
        {
            var vols = (volumes ?? Enumerable.Empty<BlVolume>()).Where(v => v != null && !string.IsNullOrEmpty(v.Drive)).ToList();
            var sd = (systemDrive ?? "").Trim().TrimEnd('\\');
            return vols.FirstOrDefault(v => v.VolumeType == 0 &&
                                            string.Equals(v.Drive.TrimEnd('\\'), sd, StringComparison.OrdinalIgnoreCase))
                   ?? vols.FirstOrDefault(v => v.VolumeType == 0);
        }

        /// <summary>
        /// Percent is the encrypted share. It is clamped to 0..100, subtracted from 100 and
        /// rounded, so 37.4 encrypted gives 63 decrypted. A missing volume or a negative Percent
        /// gives -1, which callers read as unknown.
        /// </summary>
        public static int DecryptedPercent(BlVolume? v) =>
            v == null || v.Percent < 0 ? -1 : (int)Math.Round(100 - Math.Max(0, Math.Min(100, v.Percent)));

        /// <summary>
        /// Lowercase state words used inside sentences. Unknown, and any state not listed, gives
        /// "unknown".
        /// </summary>
        private static (string Vi, string En) DriveStateName(BitLockerLogic.DriveState s) => s switch
        {
            BitLockerLogic.DriveState.Off => Bi("đã giải mã", "decrypted"),
            BitLockerLogic.DriveState.Encrypted => Bi("đã mã hóa", "encrypted"),
            BitLockerLogic.DriveState.Encrypting => Bi("đang mã hóa", "encrypting"),
            BitLockerLogic.DriveState.Decrypting => Bi("đang giải mã", "decrypting"),
            BitLockerLogic.DriveState.EncryptPaused => Bi("mã hóa đang tạm dừng", "encryption paused"),
            BitLockerLogic.DriveState.DecryptPaused => Bi("giải mã đang tạm dừng", "decryption paused"),
            BitLockerLogic.DriveState.Locked => Bi("đang khóa", "locked"),
            _ => Bi("không rõ", "unknown")
        };

        /// <summary>
        /// Always Waiting; the percent is added only when DecryptedPercent knows it.
        /// </summary>
        private static NewPcResult Decrypting(BlVolume os)
        {
            var pct = DecryptedPercent(os);
            return pct < 0
                ? new NewPcResult(NewPcState.Waiting, "Đang giải mã ổ " + os.Drive, "Decrypting drive " + os.Drive)
                : new NewPcResult(NewPcState.Waiting, $"Đang giải mã ổ {os.Drive} ({pct} %)",
                    $"Decrypting drive {os.Drive} ({pct} %)");
        }

        /// <summary>
        /// The checks run in order, and the first one that matches decides. A drive that is already
        /// decrypted is Present. A protector the user set up is also reported as Present, and this
        /// runs before the managed check, so it is reported on managed PCs too. A managed PC is
        /// then left alone. Decrypting waits, locked or unknown needs the user, and any other
        /// state, such as encrypted or paused, is Pending so the caller may start decryption.
        /// </summary>
        public static NewPcResult BitLockerPrecheck(bool admin, bool scanOk, bool managed, BlVolume? os)
        {
            if (!admin)
                return new NewPcResult(NewPcState.Unsupported, "Cần chạy EVVOVO bằng quyền quản trị để đọc / tắt BitLocker", "Run EVVOVO as Administrator to read or turn off BitLocker");
            if (!scanOk)
                return new NewPcResult(NewPcState.Unsupported, "Không đọc được BitLocker (Windows Home hoặc dịch vụ BitLocker không có)", "Could not read BitLocker (Windows Home or the BitLocker service is unavailable)");
            if (os == null)
                return new NewPcResult(NewPcState.Unsupported, "Không thấy ổ Windows trong danh sách BitLocker", "The Windows drive is not in the BitLocker list");
            var state = BitLockerLogic.StateOf(os);
            if (state == BitLockerLogic.DriveState.Off)
                return new NewPcResult(NewPcState.Present, "ổ " + os.Drive + " đã giải mã", "drive " + os.Drive + " is decrypted");
            // The { } pattern both tests for a non-null result and binds it.
            if (BitLockerUserProtected(os) is { } keep)
                return keep;
            if (managed)
                return new NewPcResult(NewPcState.Unsupported, "Máy do tổ chức quản lý (domain / MDM): giữ BitLocker theo chính sách", "This PC is managed by an organization (domain / MDM): BitLocker is left to policy");
            return state switch
            {
                BitLockerLogic.DriveState.Decrypting => Decrypting(os),
                BitLockerLogic.DriveState.Locked => new NewPcResult(NewPcState.NeedsAction, "Ổ " + os.Drive + " đang khóa: mở khóa ở trang BitLocker trước", "Drive " + os.Drive + " is locked: unlock it on the BitLocker page first"),
                BitLockerLogic.DriveState.Unknown => new NewPcResult(NewPcState.NeedsAction, "Không rõ trạng thái BitLocker ổ " + os.Drive + ": kiểm tra ở trang BitLocker", "BitLocker status of drive " + os.Drive + " is unknown: check the BitLocker page"),
                _ => new NewPcResult(NewPcState.Pending, "", "")
            };
        }

        /// <summary>
        /// Returns null when there is no volume or it is fully off, or when BitLockerProtectors
        /// gives no keep reason. Otherwise it returns Present with that reason, so the drive counts
        /// as already in the right state and is not decrypted.
        /// </summary>
        public static NewPcResult? BitLockerUserProtected(BlVolume? os)
        {
            if (os == null || BitLockerLogic.IsFullyOff(os))
                return null;
            // The positional pattern only matches a value that is present, so a missing reason
            // pair returns null here.
            if (BitLockerProtectors.NewPcKeepReason(os.Drive, os.Protectors) is not (var vi, var en))
                return null;
            return new NewPcResult(NewPcState.Present, vi, en);
        }

        /// <summary>
        /// Does not block a PC without a battery or one on AC power. Only a battery-powered PC
        /// running on battery gets NeedsAction.
        /// </summary>
        public static NewPcResult? BitLockerPowerGate(bool hasBattery, bool onAc)
        {
            if (!hasBattery || onAc) return null;
            return new NewPcResult(NewPcState.NeedsAction, "Máy đang chạy pin: cắm sạc rồi bấm thử lại", "Running on battery: plug in the charger, then retry");
        }

        /// <summary>
        /// The read-back is checked before the command result. Off is Success and Decrypting is
        /// Waiting even when the command reported an error. Only when the drive shows neither does
        /// a failed command give its trimmed message. A command that succeeded without a visible
        /// change gives Failed with the current state word.
        /// </summary>
        public static NewPcResult BitLockerAfterStart(BlVolume? osAfter, bool commandOk, string? commandMessage)
        {
            var msg = (commandMessage ?? "").Trim();
            if (osAfter == null)
                return new NewPcResult(NewPcState.Failed, "Không đọc lại được trạng thái BitLocker ổ Windows", "Could not read back the BitLocker status of the Windows drive");
            var after = BitLockerLogic.StateOf(osAfter);
            if (after == BitLockerLogic.DriveState.Off)
                return new NewPcResult(NewPcState.Success, "Ổ " + osAfter.Drive + " đã giải mã xong", "Drive " + osAfter.Drive + " is fully decrypted");
            if (after == BitLockerLogic.DriveState.Decrypting)
                return Decrypting(osAfter);
            if (!commandOk)
                return new NewPcResult(NewPcState.Failed, "Windows không bắt đầu giải mã: " + msg, "Windows did not start decryption: " + msg);
            var st = DriveStateName(after);
            return new NewPcResult(NewPcState.Failed, $"Đọc lại chưa thấy Windows giải mã ổ {osAfter.Drive} (đang {st.Vi})",
                $"Read-back does not show drive {osAfter.Drive} decrypting (currently {st.En})");
        }

        /// <summary>
        /// Builds one status line joined by " · " (drive, protection, state, encrypted percent,
        /// management, power), then a newline and the impact text, plus a note about data drives
        /// when they auto-unlock. With no volume the drive shows as "?". Protection 0 and 1 have
        /// their own words; any other value is unknown.
        /// </summary>
        public static (string Vi, string En) BitLockerDetail(BlVolume? os, bool managed, bool hasBattery, bool onAc,
            bool dataAutoUnlock)
        {
            var drive = os?.Drive ?? "?";
            var st = DriveStateName(BitLockerLogic.StateOf(os));
            (string Vi, string En) prot = os?.Protection switch
            {
                0 => Bi("bảo vệ tắt", "protection off"),
                1 => Bi("bảo vệ bật", "protection on"),
                _ => Bi("bảo vệ không rõ", "protection unknown")
            };
            // This is the encrypted percent rounded, not the decrypted one. A negative or missing
            // value gives -1, and the percent segment is then left out.
            long pct = os != null && os.Percent >= 0 ? (long)Math.Round(os.Percent) : -1;
            var pctP = pct >= 0 ? Bi($" · đã mã hóa {pct} %", $" · {pct} % encrypted") : Bi("", "");
            var org = managed ? Bi("do tổ chức quản lý", "managed by an organization") : Bi("không do tổ chức quản lý", "not managed by an organization");
            var pwr = !hasBattery ? Bi("dùng nguồn trực tiếp", "on mains power")
                    : onAc ? Bi("đang cắm sạc", "plugged in")
                    : Bi("đang chạy pin, cần cắm sạc", "on battery, plug in the charger");
            var impact = Bi(
                $"Tác động: giải mã toàn bộ ổ {drive} chạy nền (có thể vài giờ, máy vẫn dùng được), giữ máy cắm sạc. Không đụng ổ dữ liệu. Bật lại BitLocker phải mã hóa lại và có khóa khôi phục mới theo Windows, không hoàn tác tức thì.",
                $"Impact: fully decrypts drive {drive} in the background (may take hours, the PC stays usable); keep it plugged in. Data drives are not touched. Turning BitLocker back on means re-encrypting with a new Windows recovery key; there is no instant undo.");
            var dataP = dataAutoUnlock
                ? Bi(" Ổ dữ liệu đang tự mở khóa bằng ổ Windows sẽ phải mở khóa thủ công.", " Data drives that auto-unlock with the Windows drive will need a manual unlock.")
                : Bi("", "");
            var osLabel = Bi("Ổ Windows " + drive, "Windows drive " + drive);
            return (
                $"{osLabel.Vi} · {prot.Vi} · {st.Vi}{pctP.Vi} · {org.Vi} · {pwr.Vi}\n{impact.Vi}{dataP.Vi}",
                $"{osLabel.En} · {prot.En} · {st.En}{pctP.En} · {org.En} · {pwr.En}\n{impact.En}{dataP.En}");
        }

        /// <summary>
        /// Pairs the Vietnamese and English text so every message keeps both languages together.
        /// </summary>
        private static (string Vi, string En) Bi(string vi, string en) => (vi, en);

        /// <summary>
        /// A null task, no "allowStore" option, or any value except exactly "0" means the Store
        /// stays usable.
        /// </summary>
        public static bool AllowStore(NewPcTask? t) =>
            t == null || !t.Options.TryGetValue(AllowStoreKey, out var v) || v != "0";

        public static (string Vi, string En) WuImpact(bool allowStore)
        {
            if (!allowStore)
                return Bi(
                    "Chế độ chặn cứng (không phải tạm dừng có thời hạn): dừng cả Windows Update lẫn Microsoft Store — không tải / cập nhật ứng dụng Store được đến khi bạn bật lại ở Công cụ → Windows Update.",
                    "Hard block mode (not a timed pause): stops both Windows Update and Microsoft Store — Store apps cannot be downloaded or updated until you turn it back on in Tools → Windows Update.");
            return Bi(
                "Chế độ chặn (không phải tạm dừng có thời hạn): máy không tự nhận bản vá bảo mật và driver qua Windows Update đến khi bạn bật lại ở Công cụ → Windows Update. Microsoft Store vẫn tải và cập nhật ứng dụng.",
                "Block mode (not a timed pause): the PC stops getting security patches and drivers from Windows Update until you turn it back on in Tools → Windows Update. Microsoft Store can still download and update apps.");
        }

        /// <summary>
        /// Which flag counts as already done depends on the chosen mode. So a PC that is
        /// hard-blocked while the Store-friendly mode is chosen is still Pending and will be
        /// changed. Admin and management are checked first and give Unsupported.
        /// </summary>
        public static NewPcResult WuPrecheck(bool admin, bool managed, bool allowStore, bool hardBlocked, bool storeFriendlyBlocked)
        {
            if (!admin)
                return new NewPcResult(NewPcState.Unsupported, "Cần chạy EVVOVO bằng quyền quản trị để chặn Windows Update", "Run EVVOVO as Administrator to block Windows Update");
            if (managed)
                return new NewPcResult(NewPcState.Unsupported, "Máy do tổ chức quản lý (domain / MDM / WSUS): giữ Windows Update theo chính sách", "This PC is managed by an organization (domain / MDM / WSUS): Windows Update is left to policy");
            var already = allowStore ? storeFriendlyBlocked : hardBlocked;
            if (already)
                return new NewPcResult(NewPcState.Present, allowStore ? "Microsoft Store vẫn dùng được" : "chặn cứng cả Microsoft Store",
                    allowStore ? "Microsoft Store still works" : "Microsoft Store is hard-blocked too");
            return new NewPcResult(NewPcState.Pending, "", "");
        }

        /// <summary>
        /// The "now" part puts hard block above the Store-friendly block, because a PC can report
        /// both. The plan says the PC is already in the chosen mode only when the state was
        /// actually read (known). Otherwise it follows the chosen mode, or says nothing will change
        /// when the task is not selected.
        /// </summary>
        public static (string Vi, string En) WuStateLine(bool known, bool hardBlocked, bool storeFriendlyBlocked,
            bool selected, bool allowStore)
        {
            var now = !known ? Bi("Hiện tại trên máy: chưa đọc được (cần quyền quản trị)", "On this PC now: not read yet (needs Administrator)")
                    : hardBlocked ? Bi("Hiện tại trên máy: đã chặn cứng cả Microsoft Store", "On this PC now: hard-blocked, including Microsoft Store")
                    : storeFriendlyBlocked ? Bi("Hiện tại trên máy: đã chặn, Microsoft Store vẫn dùng được", "On this PC now: blocked, Microsoft Store still works")
                    : Bi("Hiện tại trên máy: Windows Update đang bật", "On this PC now: Windows Update is on");
            var already = allowStore ? storeFriendlyBlocked : hardBlocked;
            var plan = !selected ? Bi("Kế hoạch: không đổi Windows Update", "Plan: leave Windows Update as it is")
                     : known && already ? Bi("Kế hoạch: giữ nguyên, máy đã đúng chế độ đã chọn", "Plan: keep it, the PC is already in the chosen mode")
                     : allowStore ? Bi("Kế hoạch: chặn Windows Update, giữ Microsoft Store (sau cùng)", "Plan: block Windows Update, keep Microsoft Store (last)")
                     : Bi("Kế hoạch: chặn cứng cả Microsoft Store (sau cùng)", "Plan: hard-block, including Microsoft Store (last)");
            return (now.Vi + " · " + plan.Vi, now.En + " · " + plan.En);
        }

        /// <summary>
        /// Says nothing when the state is unknown. The guard notice shows whenever Guard is on, and
        /// the warning that Windows may re-enable Update shows only for a selected task with Guard
        /// off.
        /// </summary>
        public static (string Vi, string En) WuGuardLine(bool known, bool guardOn, bool selected)
        {
            if (!known) return ("", "");
            if (guardOn)
                return Bi(
                    "Guard (tự giữ chặn) đang bật từ Công cụ: EVVOVO tự áp lại chặn mỗi 30 phút",
                    "Guard (keeps the block) is on from Tools: EVVOVO re-applies the block every 30 minutes");
            if (!selected) return ("", "");
            return Bi(
                "Thiết lập máy mới không bật Guard: Windows có thể tự mở lại Update sau bản cập nhật lớn. Muốn giữ chặn lâu dài, bật trong Công cụ → Windows Update",
                "New PC Setup does not turn on Guard: Windows may turn Update back on after a major update. To keep the block long-term, turn it on in Tools → Windows Update");
        }

        /// <summary>
        /// Success needs the read-back mode to match the chosen one. If they differ, the message
        /// names the mode that was found, with hard block checked before the Store-friendly block.
        /// A partial hard block is reported only when neither full mode was found.
        /// </summary>
        public static NewPcResult WuVerify(bool allowStore, bool hardBlocked, bool storeFriendlyBlocked, bool hardPartial)
        {
            if (allowStore && storeFriendlyBlocked)
                return new NewPcResult(NewPcState.Success, "Đã xác minh: chặn Windows Update, Microsoft Store vẫn dùng được", "Verified: Windows Update blocked, Microsoft Store still works");
            if (!allowStore && hardBlocked)
                return new NewPcResult(NewPcState.Success, "Đã xác minh: chặn cứng cả Windows Update và Microsoft Store", "Verified: Windows Update and Microsoft Store hard-blocked");
            if (hardBlocked)
                return new NewPcResult(NewPcState.Failed, "Đọc lại: đang chặn cứng cả Microsoft Store, khác chế độ đã chọn", "Read-back: Microsoft Store is hard-blocked too, not the chosen mode");
            if (storeFriendlyBlocked)
                return new NewPcResult(NewPcState.Failed, "Đọc lại: Microsoft Store vẫn mở, chưa đạt chặn cứng đã chọn", "Read-back: Microsoft Store is still open, the chosen hard block was not reached");
            if (hardPartial)
                return new NewPcResult(NewPcState.Failed, "Đọc lại: chỉ chặn được một phần (có thể bị chính sách hoặc phần mềm khác ghi đè)", "Read-back: only partly blocked (a policy or other software may override it)");
            return new NewPcResult(NewPcState.Failed, "Đọc lại: Windows Update chưa bị chặn", "Read-back: Windows Update is not blocked");
        }

        /// <summary>
        /// Counts the selected non-group tasks in the Winget or Installer stage that are Running or
        /// Waiting, plus those that NeedsReboot when rebootBlocks is true. Null when there are
        /// none. For example, two running installs and one needing a reboot give Waiting with the
        /// restart wording and "3 items".
        /// </summary>
        public static NewPcResult? PostInstallGate(IEnumerable<NewPcTask> tasks, bool rebootBlocks = true)
        {
            var pending = (tasks ?? Enumerable.Empty<NewPcTask>()).Where(t =>
                t != null && t.Selected && !t.IsGroup &&
                t.Stage is NewPcStage.Winget or NewPcStage.Installer &&
                (t.State is NewPcState.Running or NewPcState.Waiting ||
                 (rebootBlocks && t.State == NewPcState.NeedsReboot))).ToList();
            if (pending.Count == 0) return null;
            var n = pending.Count;
            // Any task waiting for a reboot switches the message to the restart wording; the count
            // still covers all pending tasks.
            if (pending.Any(t => t.State == NewPcState.NeedsReboot))
                return new NewPcResult(NewPcState.Waiting, $"Chờ khởi động lại để hoàn tất phần cài ({n} mục)",
                    $"Waiting for a restart to finish installing ({n} items)");
            return new NewPcResult(NewPcState.Waiting, $"Chờ phần cài phần mềm chạy xong ({n} mục)",
                $"Waiting for software installs to finish ({n} items)");
        }

        public static NewPcResult BatteryPrecheck(bool hasBattery, bool alreadyApplied)
        {
            if (!hasBattery)
                return new NewPcResult(NewPcState.Unsupported, "Máy không có pin", "This PC has no battery");
            if (alreadyApplied)
                return new NewPcResult(NewPcState.Present, "Đang dùng đúng Chế độ 1: Tối ưu toàn diện", "Mode 1: Full optimization is already in effect");
            return new NewPcResult(NewPcState.Pending, "", "");
        }

        /// <summary>
        /// Mode 1 counts as applied only when all four checks hold. An Energy Saver threshold of
        /// 100 or more on battery means it is always on, as in BatteryModeTech.
        /// </summary>
        public static bool BatteryRecommendedApplied(bool turboOffOnBattery, bool aggressivePluggedIn,
            int energySaverThresholdDc, bool lowBatteryOptimized) =>
            turboOffOnBattery && aggressivePluggedIn && energySaverThresholdDc >= 100 && lowBatteryOptimized;

        /// <summary>
        /// The after-text is fixed Mode 1 wording with the critical level at 20 %. A "Now" line
        /// with the given summary and boostPluggedIn, inserted as they are, is put first only when
        /// the summary is not blank.
        /// </summary>
        public static (string Vi, string En) BatteryImpact(string? currentSummary, string boostPluggedIn, bool hibernateOff = false)
        {
            var critText = BatteryCriticalText(20, hibernateOff);
            var after = Bi(
                "Sau khi áp — Khi dùng pin: tắt Turbo Boost, Tiết kiệm pin luôn bật, báo pin yếu 25 % / dự trữ 24 % / " + critText.Vi + ". Khi cắm sạc: Turbo Boost Aggressive.\nHoàn tác: Công cụ → Nguồn & Pin → Khôi phục mặc định.",
                "After applying — On battery: Turbo Boost off, Energy Saver always on, low battery 25 % / reserve 24 % / " + critText.En + ". Plugged in: Turbo Boost Aggressive.\nUndo: Tools → Power & Battery → Restore defaults.");
            if (string.IsNullOrWhiteSpace(currentSummary)) return after;
            var now = Bi(
                "Hiện tại — " + currentSummary + " · Turbo khi cắm sạc: " + boostPluggedIn,
                "Now — " + currentSummary + " · Turbo plugged in: " + boostPluggedIn);
            return (now.Vi + "\n" + after.Vi, now.En + "\n" + after.En);
        }

        /// <summary>
        /// With Hibernate set to Off the critical action is worded as shutdown instead of
        /// hibernation.
        /// </summary>
        public static (string Vi, string En) BatteryCriticalText(int percent, bool hibernateOff)
            => hibernateOff
                ? Bi($"tắt máy {percent} % (Ngủ đông đang để Tắt nên không bật lại)",
                    $"shut down {percent} % (Hibernate is set to Off, so it is not turned back on)")
                : Bi($"ngủ đông {percent} %", $"hibernate {percent} %");

        /// <summary>
        /// The read-back decides first. A matching read-back is Success even if a step reported an
        /// error; all steps OK but no match is Failed. Only when both fail are the step names
        /// listed, trimmed, which leaves a bare "Some steps failed: " when none are given.
        /// </summary>
        public static NewPcResult BatteryVerify(bool allStepsOk, bool appliedAfter, string? failedSteps)
        {
            if (allStepsOk && appliedAfter)
                return new NewPcResult(NewPcState.Success, "Đã xác minh thông số nguồn sau khi áp", "Power settings verified after applying");
            if (appliedAfter)
                return new NewPcResult(NewPcState.Success, "Đã xác minh thông số nguồn khớp Chế độ 1 (có bước báo lỗi nhưng đọc lại đã đúng)", "Power settings verified to match Mode 1 (a step reported an error, but the read-back is correct)");
            if (allStepsOk)
                return new NewPcResult(NewPcState.Failed, "Đọc lại thông số nguồn chưa khớp Chế độ 1", "Read-back power settings do not match Mode 1");
            var f = (failedSteps ?? "").Trim();
            return new NewPcResult(NewPcState.Failed, "Có hạng mục lỗi: " + f, "Some steps failed: " + f);
        }

        /// <summary>
        /// Runs the string overload for the state, then replaces the reason only when the steps
        /// failed and the read-back did not match. Each language gets its own list, and an empty
        /// side drops the colon.
        /// </summary>
        public static NewPcResult BatteryVerify(bool allStepsOk, bool appliedAfter, (string Vi, string En) failedSteps)
        {
            var r = BatteryVerify(allStepsOk, appliedAfter, "");
            if (r.State != NewPcState.Failed || allStepsOk) return r;
            var vi = (failedSteps.Vi ?? "").Trim();
            var en = (failedSteps.En ?? "").Trim();
            return new NewPcResult(NewPcState.Failed,
                vi.Length > 0 ? "Có hạng mục lỗi: " + vi : "Có hạng mục lỗi",
                en.Length > 0 ? "Some steps failed: " + en : "Some steps failed");
        }

        /// <summary>
        /// Usable when any mode task can be planned, is selected, or is already Present or Success.
        /// Null gives false.
        /// </summary>
        public static bool BatteryCardUsable(IEnumerable<NewPcTask>? modes) =>
            modes != null && modes.Any(m => m != null &&
                (m.Plannable || m.Selected || m.State is NewPcState.Present or NewPcState.Success));

        /// <summary>
        /// Any mode other than EcoMax or Balanced maps to "maxperf", so EcoMax gives
        /// "battery:ecomax".
        /// </summary>
        public static string BatteryModeId(BatteryMode m) =>
            BatteryPrefix + m switch
            {
                BatteryMode.EcoMax => "ecomax",
                BatteryMode.Balanced => "balanced",
                _ => "maxperf"
            };

        /// <summary>
        /// The reverse of BatteryModeId, tried for each enum value. "battery:recommended" matches
        /// no mode and gives null, as do a null task and non-battery ids.
        /// </summary>
        public static BatteryMode? BatteryModeOf(NewPcTask? t)
        {
            foreach (BatteryMode m in Enum.GetValues(typeof(BatteryMode)))
                if (t != null && t.Id == BatteryModeId(m)) return m;
            return null;
        }

        /// <summary>
        /// Numbered from 2 because Mode 1 is the recommended preset handled by the Battery* methods
        /// without a mode.
        /// </summary>
        public static (string Vi, string En) BatteryModeName(BatteryMode m) => m switch
        {
            BatteryMode.EcoMax => Bi("Chế độ 2: Siêu tiết kiệm & cực mát", "Mode 2: Eco Max (coolest, longest battery)"),
            BatteryMode.Balanced => Bi("Chế độ 3: Cân bằng thông minh", "Mode 3: Smart balanced"),
            _ => Bi("Chế độ 4: Hiệu năng tối đa", "Mode 4: Maximum performance")
        };

        /// <summary>
        /// The not null arm catches every mode except EcoMax and Balanced. Null, meaning the
        /// recommended Mode 1, takes the last arm.
        /// </summary>
        public static (string Vi, string En) BatteryModeBrief(BatteryMode? m) => m switch
        {
            BatteryMode.EcoMax => Bi(
                "Cắm sạc cũng không tăng tốc: mát nhất, pin lâu nhất, chậm hơn khi làm việc nặng.",
                "No speed boost even when plugged in: coolest, longest battery, slower under heavy work."),
            BatteryMode.Balanced => Bi(
                "Dùng pin: chạy vừa phải, còn 30% thì tự tiết kiệm pin. Hợp văn phòng, học tập.",
                "On battery: moderate speed, saves battery from 30%. Good for office and study."),
            not null => Bi(
                "Luôn chạy hết tốc độ: nhanh nhất nhưng nóng, hao pin. Nên cắm sạc.",
                "Always full speed: fastest, but hotter and drains faster. Keep it plugged in."),
            _ => Bi(
                "Dùng pin: êm, tự tiết kiệm pin. Cắm sạc: chạy hết tốc độ. Hợp với đa số người dùng.",
                "On battery: quiet, saves battery. Plugged in: full speed. Best for most people.")
        };

        /// <summary>
        /// A mode uses BatteryPowerService's preset. Null builds a preset inline whose numbers
        /// match BatteryImpact's Mode 1 text (low 25, reserve 24, critical 20, Energy Saver 100).
        /// The result is a heading line followed by one line per setting.
        /// </summary>
        public static (string Vi, string En) BatteryModeTech(BatteryMode? m, bool hibernateOff = false)
        {
            var p = m is { } mode ? BatteryPowerService.PreviewMode(mode) : new BatteryPowerService.BatteryModePreset(
                ProcessorBoostMode.Disabled, ProcessorBoostMode.Aggressive, 100, true, 25, 24, 20, false);
            var (boostDcVi, boostDcEn) = BatteryPowerService.BoostLabel(p.BoostDc);
            var (boostAcVi, boostAcEn) = BatteryPowerService.BoostLabel(p.BoostAc);
            var es = p.EnergySaverDc;
            // 100 or more means always on, 0 or less means off, anything in between is a
            // threshold; 30 gives "on at 30%".
            var esP = es >= 100 ? Bi("luôn bật", "always on")
                : es <= 0 ? Bi("tắt", "off")
                : Bi($"bật khi còn {es}%", $"on at {es}%");
            // Screen dimming is mentioned only when Energy Saver is not off.
            if (p.LowerBrightness && es > 0) esP = Bi(esP.Vi + ", giảm độ sáng", esP.En + ", dims the screen");
            var critP = hibernateOff
                ? Bi($"{p.CriticalPercent}% tự tắt máy (Ngủ đông đang để Tắt)", $"{p.CriticalPercent}% shut down (Hibernate is set to Off)")
                : Bi($"{p.CriticalPercent}% tự ngủ đông (Hibernate)", $"{p.CriticalPercent}% hibernate");
            var body = Bi(
                $"Chi tiết kỹ thuật\nTurbo CPU khi dùng pin: {boostDcVi}\nTurbo CPU khi cắm sạc: {boostAcVi}\nTiết kiệm pin (Energy Saver): {esP.Vi}\nBáo pin yếu {p.LowPercent}% · dự trữ {p.ReservePercent}% · {critP.Vi}",
                $"Technical details\nCPU Turbo on battery: {boostDcEn}\nCPU Turbo plugged in: {boostAcEn}\nEnergy Saver: {esP.En}\nLow battery {p.LowPercent}% · reserve {p.ReservePercent}% · {critP.En}");
            if (p.UltimatePerformance)
                body = Bi(body.Vi + "\nBật gói nguồn Ultimate Performance", body.En + "\nTurns on the Ultimate Performance power plan");
            return body;
        }

        /// <summary>
        /// Drops the "Technical details" heading line and joins the remaining lines with " · ",
        /// giving a one-line spec per language. The local function returns the same text twice, so
        /// only the Vi of the Vietnamese result and the En of the English result are kept.
        /// </summary>
        public static (string Vi, string En) BatteryModeSpec(BatteryMode? m, bool hibernateOff = false)
        {
            (string Vi, string En) line(string s)
            {
                var parts = s.Split('\n');
                var rest = string.Join(" · ", parts.Skip(1));
                return (rest, rest);
            }
            var t = BatteryModeTech(m, hibernateOff);
            var v = line(t.Vi);
            var e = line(t.En);
            return (v.Vi, e.En);
        }

        /// <summary>
        /// A property: each read builds the pair again.
        /// </summary>
        public static (string Vi, string En) BatteryRestoreBrief => Bi(
            "Trả thiết lập nguồn về như Windows gốc: Turbo CPU mặc định khi dùng pin và khi cắm sạc, Tiết kiệm pin bật ở 20% kèm giảm độ sáng, bỏ mốc báo pin yếu / ngủ đông của EVVOVO, bật lại Power Throttling, thanh Power mode về mặc định (có bản gốc thì trả đúng giá trị gốc).",
            "Puts power settings back to stock Windows: default CPU Turbo on battery and plugged in, Energy Saver at 20% with screen dimming, removes the EVVOVO low-battery / hibernate levels, turns Power Throttling back on, resets the Power mode slider (restores the saved originals when available).");

        /// <summary>
        /// Help catalog keys per mode; null (Mode 1) uses the "rec" key, and not null catches the
        /// remaining modes.
        /// </summary>
        public static string BatteryHelpKey(BatteryMode? m) => m switch
        {
            BatteryMode.EcoMax => "tools.saver.eco",
            BatteryMode.Balanced => "tools.saver.bal",
            not null => "tools.saver.perf",
            _ => "tools.saver.rec"
        };

        /// <summary>
        /// Adds the undo hint to the help entry's technical text. A missing entry leaves only the
        /// hint, starting with a newline.
        /// </summary>
        public static (string Vi, string En) BatteryModeDetail(BatteryMode? m)
        {
            var e = HelpCatalog.Get(BatteryHelpKey(m));
            var vi = (e?.Tech.Vi ?? "") + "\nHoàn tác: Công cụ → Nguồn & Pin → Khôi phục mặc định.";
            var en = (e?.Tech.En ?? "") + "\nUndo: Tools → Power & Battery → Restore defaults.";
            return (vi, en);
        }

        /// <summary>
        /// Splits on ". " and returns the first non-empty sentence that does not mention
        /// Administrator (ignoring case), ending it with exactly one period. "Run as Administrator.
        /// Needs a restart." gives "Needs a restart.". Null, empty, or only admin sentences give
        /// "".
        /// </summary>
        public static string ShortNote(string? note)
        {
            foreach (var raw in (note ?? "").Split(new[] { ". " }, StringSplitOptions.RemoveEmptyEntries))
            {
                // TrimEnd removes every trailing dot, so "Done..." also becomes "Done.".
                var s = raw.Trim().TrimEnd('.');
                if (s.Length == 0) continue;
                if (s.IndexOf("Administrator", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                return s + ".";
            }
            return "";
        }

        /// <summary>
        /// Unselects a selected task whose state is Present, since nothing would change, and
        /// returns true only when it did that.
        /// </summary>
        public static bool DropUnchanged(NewPcTask t)
        {
            if (t == null || !t.Selected || t.State != NewPcState.Present) return false;
            t.Selected = false;
            return true;
        }

        /// <summary>
        /// Ids of battery tasks that were turned off (WantOn false) and succeeded in this run.
        /// </summary>
        public static List<string> ForgetAfterRun(IEnumerable<NewPcTask> job) =>
            job.Where(t => t.Id.StartsWith(BatteryPrefix, StringComparison.Ordinal) && !t.WantOn && t.State == NewPcState.Success)
               .Select(t => t.Id)
               .ToList();

        /// <summary>
        /// Makes the battery modes work like radio buttons. When the picked task is a selected
        /// battery task, every other selected battery task is unselected (the same object is
        /// skipped by reference). The unselected tasks are returned; if the picked task does not
        /// qualify, the list is empty and nothing changes.
        /// </summary>
        public static List<NewPcTask> BatteryExclusive(IEnumerable<NewPcTask> tasks, NewPcTask? picked)
        {
            var dropped = new List<NewPcTask>();
            if (picked == null || !picked.Selected || !picked.Id.StartsWith(BatteryPrefix, StringComparison.Ordinal))
                return dropped;
            foreach (var t in tasks ?? Enumerable.Empty<NewPcTask>())
                if (!ReferenceEquals(t, picked) && t.Selected && t.Id.StartsWith(BatteryPrefix, StringComparison.Ordinal))
                {
                    t.Selected = false;
                    dropped.Add(t);
                }
            return dropped;
        }

        /// <summary>
        /// Builds the same layout as BatteryImpact from the mode's preset: an optional "Now" line,
        /// the battery and plugged-in settings, a performance warning only for presets with
        /// Ultimate Performance, and the undo hint.
        /// </summary>
        public static (string Vi, string En) BatteryModeImpact(BatteryMode m, string? currentSummary, bool hibernateOff = false)
        {
            var p = BatteryPowerService.PreviewMode(m);
            var (boostDcVi, boostDcEn) = BatteryPowerService.BoostLabel(p.BoostDc);
            var (boostAcVi, boostAcEn) = BatteryPowerService.BoostLabel(p.BoostAc);
            // Same Energy Saver thresholds as BatteryModeTech: 100 or more always on, 0 or less
            // off.
            var saverV = p.EnergySaverDc >= 100 ? Bi("Tiết kiệm pin luôn bật", "Energy Saver always on")
                : p.EnergySaverDc <= 0 ? Bi("Tiết kiệm pin tắt", "Energy Saver off")
                : Bi($"Tiết kiệm pin tự bật ở {p.EnergySaverDc} %", $"Energy Saver turns on at {p.EnergySaverDc} %");
            var crit = BatteryCriticalText(p.CriticalPercent, hibernateOff);
            var after = Bi(
                $"Sau khi áp — Khi dùng pin (DC): Turbo {boostDcVi}, {saverV.Vi}, báo pin yếu {p.LowPercent} % / dự trữ {p.ReservePercent} % / {crit.Vi}. Khi cắm sạc (AC): Turbo {boostAcVi}.",
                $"After applying — On battery (DC): Turbo {boostDcEn}, {saverV.En}, low battery {p.LowPercent} % / reserve {p.ReservePercent} % / {crit.En}. Plugged in (AC): Turbo {boostAcEn}.");
            var perf = p.UltimatePerformance
                ? Bi("\nBật gói nguồn Ultimate Performance, CPU 100 %, tắt Power Throttling (và công cụ của hãng nếu có). Máy nóng hơn, quạt ồn hơn, hao pin nhanh hơn: nên cắm sạc. Hiệu năng khi rút sạc tùy từng máy.",
                    "\nTurns on the Ultimate Performance plan, CPU 100 %, Power Throttling off (and the vendor tool if present). The PC runs hotter, louder and drains the battery faster: keep it plugged in. Performance on battery depends on the PC.")
                : Bi("", "");
            var undo = Bi("\nHoàn tác: Công cụ → Nguồn & Pin → Khôi phục mặc định.", "\nUndo: Tools → Power & Battery → Restore defaults.");
            var prefVi = "";
            var prefEn = "";
            if (!string.IsNullOrWhiteSpace(currentSummary))
            {
                var now = Bi("Hiện tại — " + currentSummary + "\n", "Now — " + currentSummary + "\n");
                prefVi = now.Vi;
                prefEn = now.En;
            }
            return (prefVi + after.Vi + perf.Vi + undo.Vi, prefEn + after.En + perf.En + undo.En);
        }

        /// <summary>
        /// Without a battery it reuses BatteryPrecheck's Unsupported message. Otherwise it is
        /// Present when the mode is already in effect, else Pending.
        /// </summary>
        public static NewPcResult BatteryModePrecheck(BatteryMode m, bool hasBattery, bool alreadyApplied)
        {
            if (!hasBattery) return BatteryPrecheck(false, false);
            var n = BatteryModeName(m);
            if (alreadyApplied)
                return new NewPcResult(NewPcState.Present, "Đang dùng đúng " + n.Vi, n.En + " is already in effect");
            return new NewPcResult(NewPcState.Pending, "", "");
        }

        /// <summary>
        /// Same order as BatteryVerify: a matching read-back is Success even if writing reported an
        /// error, ok without a match is Failed, and a failed write shows the trimmed error when
        /// there is one.
        /// </summary>
        public static NewPcResult BatteryModeVerify(BatteryMode m, bool ok, bool appliedAfter, string? error)
        {
            var n = BatteryModeName(m);
            var e = (error ?? "").Trim();
            if (ok && appliedAfter)
                return new NewPcResult(NewPcState.Success, "Đã xác minh thông số nguồn sau khi áp", "Power settings verified after applying");
            if (appliedAfter)
                return new NewPcResult(NewPcState.Success, "Đã xác minh thông số nguồn khớp " + n.Vi + " (có bước báo lỗi nhưng đọc lại đã đúng)", "Power settings verified to match " + n.En + " (a step reported an error, but the read-back is correct)");
            if (ok)
                return new NewPcResult(NewPcState.Failed, "Đọc lại thông số nguồn chưa khớp " + n.Vi, "Read-back power settings do not match " + n.En);
            return new NewPcResult(NewPcState.Failed,
                e.Length <= 0 ? "Có mục chưa ghi được (cần quyền quản trị?)" : "Có mục chưa ghi được (cần quyền quản trị?): " + e,
                e.Length <= 0 ? "Some settings were not written (Administrator needed?)" : "Some settings were not written (Administrator needed?): " + e);
        }

        /// <summary>
        /// Builds the base result with no error text. Only when both the write and the read-back
        /// failed does it put in each language's error, and an empty side keeps the base wording.
        /// </summary>
        public static NewPcResult BatteryModeVerify(BatteryMode m, bool ok, bool appliedAfter, (string Vi, string En) error)
        {
            var r = BatteryModeVerify(m, ok, appliedAfter, null);
            if (ok || appliedAfter) return r;
            var vi = (error.Vi ?? "").Trim();
            var en = (error.En ?? "").Trim();
            return new NewPcResult(r.State,
                vi.Length > 0 ? "Có mục chưa ghi được (cần quyền quản trị?): " + vi : r.ReasonVi,
                en.Length > 0 ? "Some settings were not written (Administrator needed?): " + en : r.ReasonEn);
        }

        /// <summary>
        /// Rejects a null tweak, one TweakLogic says touches security, and one whose id or any op's
        /// registry path or value name contains a forbidden word.
        /// </summary>
        public static bool TweakAllowed(TweakLogic.Tweak? t)
        {
            if (t == null || TweakLogic.TouchesSecurity(t)) return false;
            if (IsForbidden(t.Id)) return false;
            return !t.Ops.Any(o => IsForbidden(o.Ref.Path) || IsForbidden(o.Ref.Name));
        }

        /// <summary>
        /// A new filtered list in catalog order on each call; BuildTweakCards uses it once and
        /// caches the cards.
        /// </summary>
        public static IReadOnlyList<TweakLogic.Tweak> AllowedTweaks() =>
            TweakLogic.Catalog.Where(TweakAllowed).ToList();

        /// <summary>
        /// Finds the allowed catalog tweak whose prefixed id equals the task id, ordinal. Non-tweak
        /// tasks, null, disallowed tweaks and ids with no catalog entry give null.
        /// </summary>
        public static TweakLogic.Tweak? TweakOf(NewPcTask? t) =>
            t != null && t.Id.StartsWith(TweakPrefix, StringComparison.Ordinal)
                ? TweakLogic.Catalog.FirstOrDefault(x =>
                    string.Equals(TweakPrefix + x.Id, t.Id, StringComparison.Ordinal) && TweakAllowed(x))
                : null;

        /// <summary>
        /// Checks run in order: allowed, buildable, policy, available, admin, then already applied.
        /// So a managed or unavailable tweak is reported as such even when not running as admin.
        /// The build reason is asked for in both languages, with Item1 taken as Vietnamese and
        /// Item2 as English.
        /// </summary>
        public static NewPcResult TweakPrecheck(TweakLogic.Tweak? t, TweakLogic.IReg reg, bool admin)
        {
            if (t == null || !TweakAllowed(t))
                return new NewPcResult(NewPcState.Unsupported, "Không có trong danh mục tinh chỉnh được phép", "Not in the allowed tweak catalog");
            if (!TweakLogic.BuildOk(t))
            {
                return new NewPcResult(NewPcState.Unsupported,
                    LanguageManager.Both(() => TweakLogic.BuildReason(t)).Item1,
                    LanguageManager.Both(() => TweakLogic.BuildReason(t)).Item2);
            }
            if (TweakLogic.IsManaged(t, reg))
                return new NewPcResult(NewPcState.Unsupported, "Bị chính sách quản lý (Group Policy / MDM)", "Managed by policy (Group Policy / MDM)");
            if (TweakLogic.IsUnavailable(t, reg))
                return new NewPcResult(NewPcState.Unsupported, "Không có trên bản Windows này", "Not available on this Windows");
            if (t.NeedsAdmin && !admin)
                return new NewPcResult(NewPcState.Unsupported, "Cần chạy EVVOVO bằng quyền quản trị", "Run EVVOVO as Administrator");
            // Present with empty reasons when the tweak's values are already set.
            if (TweakLogic.IsApplied(t, reg))
                return new NewPcResult(NewPcState.Present, "", "");
            return new NewPcResult(NewPcState.Pending, "", "");
        }

        /// <summary>
        /// A null tweak or one without NeedsAdmin gets the current-user wording; otherwise the
        /// machine-wide wording.
        /// </summary>
        public static (string Vi, string En) TweakImpact(TweakLogic.Tweak? t)
        {
            if (t == null || !t.NeedsAdmin)
                return Bi("Đổi thiết lập của người dùng hiện tại. EVVOVO lưu giá trị gốc, hoàn tác được ở Công cụ → Tinh chỉnh.",
                    "Changes a setting for the current user. EVVOVO saves the original value; undo in Tools → Tweaks.");
            return Bi("Đổi thiết lập toàn máy (cần quyền quản trị). EVVOVO lưu giá trị gốc, hoàn tác được ở Công cụ → Tinh chỉnh.",
                "Changes a machine-wide setting (needs Administrator). EVVOVO saves the original value; undo in Tools → Tweaks.");
        }

        /// <summary>
        /// A Success outcome is still Failed unless the read-back shows the new value. Partial and
        /// any outcome not listed become Failed with the trimmed detail.
        /// </summary>
        public static NewPcResult TweakVerify(TweakLogic.Outcome outcome, string? detail, bool appliedAfter)
        {
            var d = (detail ?? "").Trim();
            return outcome switch
            {
                TweakLogic.Outcome.Success => appliedAfter
                    ? new NewPcResult(NewPcState.Success, "Đã đọc lại: đúng giá trị mới", "Read back: new value confirmed")
                    : new NewPcResult(NewPcState.Failed, "Đọc lại không khớp giá trị mới", "Read-back does not match the new value"),
                TweakLogic.Outcome.Managed => new NewPcResult(NewPcState.Unsupported, "Bị chính sách quản lý, không ghi", "Managed by policy, nothing written"),
                TweakLogic.Outcome.Unsupported => new NewPcResult(NewPcState.Unsupported, "Không hỗ trợ: " + d, "Not supported: " + d),
                TweakLogic.Outcome.Partial => new NewPcResult(NewPcState.Failed, "Chỉ áp được một phần: " + d, "Only partly applied: " + d),
                _ => new NewPcResult(NewPcState.Failed, "Không áp được: " + d, "Could not apply: " + d)
            };
        }

        /// <summary>
        /// When the read-back shows the undo took effect it is Success. The wording says on or off
        /// when switchOn is given, otherwise whether the original was restored from a backup or a
        /// Windows default was used. If not, the outcome decides. Success without a backup but with
        /// a detail becomes Present, with the detail used for both languages. Success with a backup
        /// or no detail falls through to Failed "Undo did not finish".
        /// </summary>
        public static NewPcResult TweakUndoResult(TweakLogic.Outcome outcome, string? detail,
            bool offAfter, bool hadBackup, bool? switchOn = null)
        {
            var d = (detail ?? "").Trim();
            if (offAfter && switchOn.HasValue)
                return switchOn.Value
                    ? new NewPcResult(NewPcState.Success, "Đã bật, đọc lại khớp", "Turned on, read-back matches")
                    : new NewPcResult(NewPcState.Success, "Đã tắt, đọc lại khớp", "Turned off, read-back matches");
            if (offAfter)
                return hadBackup
                    ? new NewPcResult(NewPcState.Success, "Đã hoàn tác về giá trị gốc, đọc lại khớp", "Restored the original values, read-back matches")
                    : new NewPcResult(NewPcState.Success, "Đã đặt về mặc định của Windows, đọc lại khớp", "Set to the Windows default, read-back matches");
            return outcome switch
            {
                TweakLogic.Outcome.Success when !hadBackup && d.Length > 0 => new NewPcResult(NewPcState.Present, d, d),
                TweakLogic.Outcome.Unknown when !hadBackup => new NewPcResult(NewPcState.NeedsAction,
                    "Không có bản sao lưu của EVVOVO (áp dụng ngoài EVVOVO): hoàn tác ở Công cụ → Tinh chỉnh",
                    "No EVVOVO backup (applied outside EVVOVO): undo it in Tools → Tweaks"),
                TweakLogic.Outcome.Managed => new NewPcResult(NewPcState.Unsupported, "Bị chính sách quản lý, không ghi", "Managed by policy, nothing written"),
                TweakLogic.Outcome.Unsupported => new NewPcResult(NewPcState.Unsupported, "Không hỗ trợ: " + d, "Not supported: " + d),
                _ => new NewPcResult(NewPcState.Failed, "Hoàn tác chưa xong: " + d, "Undo did not finish: " + d)
            };
        }

        /// <summary>
        /// Lowercase words that IsForbidden looks for anywhere in an id, registry path or value
        /// name.
        /// </summary>
        private static readonly string[] Forbidden = { "defender", "smartscreen", "uac", "enablelua",
            "consentprompt", "firewall", "vbs", "deviceguard", "hypervisor", "windowsupdate" };

        /// <summary>
        /// Substring match ignoring case, so "EnableLUA" and any path containing "WindowsUpdate"
        /// are forbidden. Null or empty is never forbidden.
        /// </summary>
        internal static bool IsForbidden(string? s) =>
            !string.IsNullOrEmpty(s) && Forbidden.Any(f => s.Contains(f, StringComparison.OrdinalIgnoreCase));
    }
}
