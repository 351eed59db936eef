/*
 * Keeps the run order and rules for new-PC setup tasks, and saves the current task selection as a
 * named profile without a Save button. Each edit calls QueueAutoSave, which restarts one shared
 * three-second timer. When the timer fires, AutoSaveNow builds a profile from Tasks and the
 * advanced settings, hashes its content, and writes it to the library only when the hash differs
 * from _savedSha. CurrentProfileName comes from preferences, and SetCurrentProfile clears
 * _savedSha so the next autosave writes the newly chosen profile. LoadAdvanced reads the stored
 * profile's advanced section into _customOrder, _order and _rules, which PlanOrder then uses to
 * order the selected tasks.
 */
using SysInfoWpf.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.Wizard;
using Wpf.Ui.Controls;

namespace SysInfoWpf.Views
{
    internal sealed partial class NewPcSetupPanel : System.Windows.Controls.UserControl, SysInfoWpf.Controls.Wizard.IWizardFlow
    {
        // ===== thứ tự / luật =====
        // Mặc định: thứ tự + luật của EVVOVO. Thứ tự riêng chỉ có hiệu lực khi bật (theo Profile.Advanced).
        private bool _customOrder;
        /// <summary>
        /// Custom run order entries, with retired entries removed by UseAdvanced; PlanOrder only
        /// uses them when _customOrder is true.
        /// </summary>
        private System.Collections.Generic.List<string> _order = new();
        /// <summary>
        /// Rules from the advanced section, exposed read-only through Rules and written back with
        /// every autosave.
        /// </summary>
        private System.Collections.Generic.List<NewPcRule> _rules = new();
        /// <summary>Tên bộ thiết lập máy mới mặc định.</summary>
        internal const string DefaultProfileName = "last-setup";

        /// <summary>
        /// Created on the first QueueAutoSave and reused afterwards.
        /// </summary>
        private DispatcherTimer _saveTimer;
        /// <summary>
        /// Content hash of the last profile written; null after a profile switch so the new profile
        /// is not compared against the old one's hash.
        /// </summary>
        private string _savedSha;

        /// <summary>Lưu tự động — 3 giây sau lần đổi cuối, không cần bấm nút.</summary>
        internal void QueueAutoSave()
        {
            // No save is scheduled while _quiet is set or no Host is attached.
            if (_quiet || Host == null)
            {
                return;
            }
            if (_saveTimer == null)
            {
                // The timer runs on this control's Dispatcher at Background priority, and the
                // handler stops it first so it fires once per restart instead of every three
                // seconds.
                _saveTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, (_, __) =>
                {
                    _saveTimer.Stop();
                    AutoSaveNow();
                }, Dispatcher);
            }
            // Stop then Start resets the interval, so a burst of edits produces a single save
            // three seconds after the last edit.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        internal void AutoSaveNow()
        {
            try
            {
                var p = ProfilePlanLogic.FromTasks(Tasks, CurrentProfileName, "",
                    DateTime.UtcNow, ProfilePlanLogic.AdvancedOf(_customOrder, _order, _rules));
                var sha = ProfileFormat.ContentSha256(p);       // so NỘI DUNG
                // An equal hash means the content matches the last write, so the disk write is
                // skipped.
                if (sha == _savedSha)
                {
                    return;                                     // không đổi → không ghi đĩa
                }
                Directory.CreateDirectory(ProfileService.LibraryDir);
                ProfileService.Save(p, ProfileService.LibraryPath(p.Name));
                // The hash is recorded only after Save returns, so if Save throws, the next
                // autosave compares against the old hash and tries again.
                _savedSha = sha;
            }
            catch (Exception ex)
            {
                // A failure is logged and reported to the user in both languages, and the
                // exception is not rethrown out of the timer callback.
                Diag.Silent("NewPc.autosave", ex);
                Say("Không tự lưu được bộ thiết lập: " + Diag.UserReason(ex),
                    "Could not auto-save the setup: " + Diag.UserReason(ex));
            }
        }

        /// <summary>
        /// Returns (Vietnamese, English) help text; a null name gives a generic first line,
        /// otherwise the line quotes the profile name, and both texts include
        /// ProfileService.LibraryDir.
        /// </summary>
        internal static (string, string) SaveExplain(string name)
            => ((name == null ? "Thiết lập máy mới tự lưu vào bộ đang dùng, không cần bấm Lưu.\n"
                              : "Bộ đang dùng: \"" + name + "\" — tự lưu, không cần bấm Lưu.\n")
                + "• Lưu khi nào: 3 giây sau mỗi lần bạn chọn / bỏ mục, đổi Bật / Tắt, tùy chọn Office, thứ tự hoặc luật.\n"
                + "• Lưu ở đâu: " + ProfileService.LibraryDir + " (tên tệp không dấu, tên có dấu nằm trong tệp).\n"
                + "• Sang máy khác: chép tệp .json đó (USB / mạng) rồi kéo thả vào trang này hoặc dùng \"Mở tệp thiết lập…\".\n"
                + "• Đăng nhập tài khoản EVVOVO: bộ thiết lập tự đồng bộ lên tài khoản và hiện ở máy khác cùng tài khoản.",
                   (name == null ? "New PC Setup saves to the current setup automatically, no Save button.\n"
                                 : "Current setup: \"" + name + "\" — saved automatically, no Save button.\n")
                + "• When: 3 seconds after you tick / untick an item, switch On / Off, change Office options, the order or rules.\n"
                + "• Where: " + ProfileService.LibraryDir + " (file name without accents, the full name is inside the file).\n"
                + "• Another PC: copy that .json file (USB / network), then drag it onto this page or use \"Open setup file…\".\n"
                + "• Signed in to a EVVOVO account: setups sync to your account and appear on other PCs with the same account.");

        /// <summary>Bộ thiết lập ĐANG dùng (mặc định <see cref="DefaultProfileName"/>).</summary>
        internal string CurrentProfileName
        {
            get
            {
                try
                {
                    // The name is stored in a dictionary under the "name" key; a missing entry, a
                    // blank name or a read error falls back to DefaultProfileName, and the result
                    // is trimmed.
                    var m = Prefs?.Get<Dictionary<string, string>>(OptKey("current-profile"), null);
                    if (m != null && m.TryGetValue("name", out var n) && n.Trim().Length > 0)
                    {
                        return n.Trim();
                    }
                }
                catch (Exception ex) { Diag.Silent("NewPc.prefs.profile", ex); }
                return DefaultProfileName;
            }
        }
        private void SetCurrentProfile(string name)
        {
            // A null name is stored as an empty string, which CurrentProfileName reads back as
            // DefaultProfileName.
            Prefs?.Set(OptKey("current-profile"), new Dictionary<string, string>
            {
                ["name"] = name ?? ""
            });
            _savedSha = null;                   // đổi bộ → bộ mới phải được lưu, không bị so với sha bộ cũ
        }
        /// <summary>
        /// The default profile shows a localized label instead of its internal name.
        /// </summary>
        internal string CurrentProfileDisplay
            => CurrentProfileName == DefaultProfileName ? L("Thiết lập gần nhất", "Last setup")
                                                        : CurrentProfileName;
        internal IReadOnlyList<NewPcRule> Rules => _rules;

        /// <summary>Thứ tự chạy của một tập mục.</summary>
        internal List<NewPcTask> PlanOrder(IEnumerable<NewPcTask> tasks)
        {
            // NewPcPlan.RunOrder gives the default order, which is returned unchanged when custom
            // order is off.
            var ordered = NewPcPlan.RunOrder(tasks).ToList();
            if (!_customOrder)
            {
                return ordered;                         // thứ tự + luật của EVVOVO (mặc định)
            }
            // The custom order is applied on top of the default order, and AntivirusLast runs
            // after it.
            return NewPcOrder.AntivirusLast(NewPcOrder.ApplyCustom(ordered, _order));
        }
        /// <summary>
        /// Only selected non-group tasks are kept, and duplicate Ids are collapsed to the first one
        /// regardless of case, so "office" and "Office" become one entry.
        /// </summary>
        private List<NewPcTask> CurrentPlan()
            => PlanOrder(Tasks.Where(t => t.Selected && !t.IsGroup)
                              .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()));

        /// <summary>Đọc Advanced của bộ đang dùng (không có thì mặc định EVVOVO).</summary>
        private void LoadAdvanced()
        {
            try
            {
                var path = ProfileService.LibraryPath(CurrentProfileName);
                // When no file exists, the current order and rules stay as they are.
                if (!File.Exists(path))
                {
                    return;
                }
                var open = ProfileService.Open(path);
                // The advanced section is applied only when the opened profile can run; otherwise
                // the fields are left untouched.
                if (open.CanRun)
                {
                    UseAdvanced(open.Profile.Advanced);
                }
            }
            catch (Exception ex) { Diag.Silent("NewPc.advanced.load", ex); }
        }

        private void UseAdvanced(ProfileAdvanced a)
        {
            // A null advanced section turns custom order off.
            _customOrder = a?.CustomOrder ?? false;
            // Retired entries are dropped here so they never reach ApplyCustom.
            _order = (ProfilePlanLogic.OrderOf(a)).Where(x => !ProfilePlanLogic.IsRetired(x)).ToList();
            _rules = ProfilePlanLogic.RulesOf(a);
        }

        /// <summary>Cửa sổ Tùy chọn nâng cao đang mở (null nếu đóng).</summary>
        internal System.Windows.Window AdvancedWindow { get; private set; }
    }
}
