/*
 * The uninstall tab plugs into a generic multi-pick wizard through UnFlow, which adapts the
 * window's own uninstall helpers and fields to IWizardFlow. Cards come from an already sorted
 * list, each is filtered by three checks in turn, and the review and run steps hand the picked
 * cards back to the window. UnLeft is a mutable holder for one app's leftover traces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

/// <summary>
/// Tab Gỡ cài đặt — wizard chọn nhiều phần mềm (danh sách card có tick + ô tìm + chip bộ lọc).
/// </summary>
partial class InstallHubWindow
{
    private sealed class UnFlow(InstallHubWindow w) : IWizardFlow
    {
        private readonly InstallHubWindow _w = w;

        public (string Vi, string En) Title => ("Gỡ cài đặt", "Uninstall");
        public PickMode Mode => PickMode.Multi;
        public IReadOnlyList<ChipItem> Chips => _w.UnChips();

        public Task<IReadOnlyList<PickCardItem>> LoadAsync(CancellationToken ct)
        {
            return Task.FromResult<IReadOnlyList<PickCardItem>>(_w.UnSorted());
        }

        public bool Matches(PickCardItem item, string chipKey, string search)
        {
            // Every card's Tag is cast to InstalledApp, and its tick is copied onto the app before
            // filtering.
            var a = (InstalledApp)item.Tag;
            a.Selected = item.Selected;
            // A chip key that does not parse as an UninstallFilter falls back to the window's
            // current filter.
            var f = Enum.TryParse<UninstallFilter>(chipKey, out var fv) ? fv : _w._unFilter;
            return UninstallLogic.Shown(a, _w._unShowSys)
                && UninstallLogic.Match(a, f, DateTime.Now, _w.UnPrefetchOk)
                && UninstallLogic.Search(a, search);
        }

        /// <summary>
        /// For example, n = 1 gives "Uninstall 1 app" and n = 3 gives "Uninstall 3 apps".
        /// </summary>
        public string PrimaryText(int n) => n == 0
            ? L("Chọn phần mềm để gỡ", "Select apps to uninstall")
            : L($"Gỡ {n} phần mềm", n == 1 ? "Uninstall 1 app" : $"Uninstall {n} apps");

        public void BuildReview(ReviewPage page, IReadOnlyList<PickCardItem> picked)
            => _w.BuildUnReview(page, [.. picked.Select(p => (InstalledApp)p.Tag)]);

        public Task RunAsync(IReadOnlyList<PickCardItem> picked,
            IProgress<WizardItemState> progress, CancellationToken ct)
            => _w.RunUninstallAsync(picked, progress, ct);
    }

    /// <summary>Giỏ mồ côi — dấu vết còn sót của một app.</summary>
    internal sealed class UnLeft
    {
        public bool Force;
        /// <summary>
        /// App and Entry start as null behind non-nullable types, so they must be assigned before
        /// use.
        /// </summary>
        public InstalledApp App = null!;
        public UninstallEntry Entry = null!;
        public string ItemId = "";
        public string Dir = "";
        public List<RelatedTarget> Related = [];
        public List<Leftover> Items = [];
    }
}
