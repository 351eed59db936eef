/*
 * Turns setup-plan data into paired Vietnamese and English strings for the UI. KindOf first sorts
 * a task list into Install, Apply or Mixed, and that kind then picks the wording for StartText,
 * PhaseText and SummaryParts. ErrorSides and ToggleChange build their pairs straight from their
 * inputs. Every method is pure and static, with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.NewPc
{
    /// <summary>
    /// Builds Vietnamese/English text pairs for the setup plan. Every pair here is Vietnamese
    /// first.
    /// </summary>
    public static class NewPcWording
    {
        private static (string vi, string en) Bi(string vi, string en) => (vi, en);

        /// <summary>
        /// Returns Vietnamese first. The english flag says which language err is already in, and only
        /// the other side is translated. Null or blank input gives two empty strings.
        /// </summary>
        public static (string vi, string en) ErrorSides(string err, bool english)
        {
            var raw = (err ?? "").Trim();
            if (raw.Length == 0) return ("", "");
            string vi = english ? LanguageManager.Translate(raw, false) : raw;
            string en = english ? raw : LanguageManager.Translate(raw, true);
            if (LanguageManager.HasVietnamese(en)) en = "";
            return (vi ?? "", en ?? "");
        }
        public static bool IsInstallTask(NewPcTask t)
        {
            // A task counts as an install when NewPcOrder.IsInstall says so or when its Options
            // carry a "wingetId" key; a null task is never an install.
            return t != null && (NewPcOrder.IsInstall(t) || t.Options.ContainsKey("wingetId"));
        }

        /// <summary>
        /// The wantOn flag alone picks the label, so the caller must already know the current state
        /// matches the wanted one.
        /// </summary>
        public static (string vi, string en) WuPresentName(bool wantOn)
        {
            return wantOn ? Bi("Đã bật sẵn", "Already on") : Bi("Đã tắt", "Already off");
        }

        public static NewPcPlanKind KindOf(IEnumerable<NewPcTask> tasks)
        {
            // Null tasks and group rows are dropped, so only real leaf tasks decide the kind.
            var list = (tasks ?? Enumerable.Empty<NewPcTask>()).Where(t => t != null && !t.IsGroup).ToList();
            bool any = list.Any(IsInstallTask);
            bool anyApply = list.Any(t => !IsInstallTask(t));
            // Example: one winget task plus one setting task gives Mixed. An empty list sets
            // neither flag, so it falls through to Install.
            if (any && anyApply) return NewPcPlanKind.Mixed;
            return anyApply ? NewPcPlanKind.Apply : NewPcPlanKind.Install;
        }

        /// <summary>
        /// Only the English side has a singular form, for n equal to 1. The default arm covers
        /// Install and any other kind value.
        /// </summary>
        public static (string vi, string en) StartText(int n, NewPcPlanKind kind)
        {
            return kind switch
            {
                NewPcPlanKind.Apply => Bi($"Bắt đầu áp dụng ({n} mục)",
                                            n == 1 ? "Start applying (1 item)" : $"Start applying ({n} items)"),
                NewPcPlanKind.Mixed => Bi($"Bắt đầu ({n} mục)",
                                            n == 1 ? "Start (1 item)" : $"Start ({n} items)"),
                _ => Bi($"Bắt đầu cài ({n} mục)",
                                            n == 1 ? "Start installing (1 item)" : $"Start installing ({n} items)"),
            };
        }

        /// <summary>
        /// Mixed plans show a neutral "Done" counter because the finished steps may be installs or
        /// applied settings.
        /// </summary>
        public static (string vi, string en) PhaseText(int done, int total, NewPcPlanKind kind)
        {
            return kind switch
            {
                NewPcPlanKind.Apply => Bi($"Áp dụng {done}/{total}", $"Applying {done}/{total}"),
                NewPcPlanKind.Mixed => Bi($"Xong {done}/{total}", $"Done {done}/{total}"),
                _ => Bi($"Cài đặt {done}/{total}", $"Install {done}/{total}"),
            };
        }

        /// <summary>
        /// Tone is "ok" for a nonzero success count, "err" for a nonzero failure count, and null
        /// otherwise, so zero counts render neutral.
        /// </summary>
        public readonly record struct SummaryPart(string Vi, string En, string? Tone);

        private static SummaryPart Part(string vi, string en, string? tone) => new(vi, en, tone);

        public static IReadOnlyList<SummaryPart> SummaryParts(NewPcPlanTotals t, NewPcPlanKind kind)
        {
            var parts = SummaryPartsCore(t, kind);
            // The Stopped part is appended only for a positive count, so plans that ran to the end
            // show no stopped entry.
            if (t.Stopped <= 0) return parts;
            return parts.Append(Part($"Đã dừng {t.Stopped}", $"Stopped {t.Stopped}", null)).ToList();
        }

        private static IReadOnlyList<SummaryPart> SummaryPartsCore(NewPcPlanTotals t, NewPcPlanKind kind)
        {
            // Apply and Mixed report one failure total. Example: 1 download failure plus 2 install
            // failures shows "Failed 3".
            int failed = t.InstallFailed + t.DownloadFailed;
            switch (kind)
            {
                case NewPcPlanKind.Apply:
                {
                    // Installs and applied settings are merged into one count, since an Apply-kind
                    // plan treats both as applied. Example: 2 installed plus 3 applied gives
                    // "Applied 5".
                    int done = t.Installed + t.Applied;
                    return new[]
                    {
                        Part($"Đã áp dụng {done}", $"Applied {done}", done > 0 ? "ok" : null),
                        Part($"Đã đúng sẵn {t.Present}", $"Already set {t.Present}", null),
                        Part($"Lỗi {failed}", $"Failed {failed}", failed > 0 ? "err" : null),
                    };
                }
                case NewPcPlanKind.Mixed:
                    return new[]
                    {
                        Part($"Đã cài {t.Installed}", $"Installed {t.Installed}", t.Installed > 0 ? "ok" : null),
                        Part($"Đã áp dụng {t.Applied}", $"Applied {t.Applied}", t.Applied > 0 ? "ok" : null),
                        Part($"Đã có {t.Present}", $"Already present {t.Present}", null),
                        Part($"Lỗi {failed}", $"Failed {failed}", failed > 0 ? "err" : null),
                    };
                default:
                {
                    // The install view merges the same two counts but keeps download and install
                    // failures as separate parts.
                    int donei = t.Installed + t.Applied;
                    return new[]
                    {
                        Part($"Đã cài {donei}", $"Installed {donei}", donei > 0 ? "ok" : null),
                        Part($"Đã có {t.Present}", $"Already had {t.Present}", null),
                        Part($"Tải lỗi {t.DownloadFailed}", $"Download failed {t.DownloadFailed}", t.DownloadFailed > 0 ? "err" : null),
                        Part($"Cài lỗi {t.InstallFailed}", $"Install failed {t.InstallFailed}", t.InstallFailed > 0 ? "err" : null),
                    };
                }
            }
        }

        public static (string vi, string en) ToggleChange(bool? now, bool partial, bool want)
        {
            // A partly-on state wins over the other checks, so the now value is ignored whenever
            // partial is set.
            if (partial)
            {
                return want
                    ? Bi("Hiện tại: Bật một phần → Bật", "Now: Partly on → On")
                    : Bi("Hiện tại: Bật một phần → Tắt", "Now: Partly on → Off");
            }
            // A null now means the current state is unknown, so the text promises only the target
            // state.
            if (now == null)
            {
                return want
                    ? Bi("Sẽ đổi sang Bật", "Will change to On")
                    : Bi("Sẽ đổi sang Tắt", "Will change to Off");
            }
            if (now == want)
            {
                return now == true
                    ? Bi("Hiện tại: Đang bật", "Now: On")
                    : Bi("Hiện tại: Đang tắt", "Now: Off");
            }
            // Here now differs from want. Example: now true with want false reads "Now: On → Off".
            return now == true
                ? Bi("Hiện tại: Đang bật → Tắt", "Now: On → Off")
                : Bi("Hiện tại: Đang tắt → Bật", "Now: Off → On");
        }
    }
}
