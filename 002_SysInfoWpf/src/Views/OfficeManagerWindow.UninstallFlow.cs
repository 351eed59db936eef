/*
 * Adds Office uninstallation to the wizard and declares a per-file result record for the Word
 * format COM helper. The flow allows multiple picks and offers no chips. It hands item loading,
 * the review page and the run, with progress and cancellation, to the owning window.
 */
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

sealed partial class OfficeManagerWindow : System.Windows.Window
{
    #region Word format compatibility COM
    private static partial class WordFormatCom
    {
        /// <summary>One file's outcome.</summary>
        internal sealed record Result(string Path, string Backup, List<string> Mismatch, string Error);
    }
    #endregion

    #region Wizard flows
    /// <summary>Gỡ cài đặt Office: chọn nhiều bản, xem lại rồi chạy.</summary>
    private sealed class UninstallFlow : IWizardFlow
    {
        private readonly OfficeManagerWindow _w;
        public UninstallFlow(OfficeManagerWindow w) => _w = w;

        public (string, string) Title => ("Gỡ cài đặt Office", "Uninstall Office");
        public PickMode Mode => PickMode.Multi;
        public IReadOnlyList<ChipItem> Chips => [];

        /// <summary>
        /// Wraps the synchronously built item list in an already completed task, so the
        /// cancellation token is never checked.
        /// </summary>
        public Task<IReadOnlyList<PickCardItem>> LoadAsync(CancellationToken ct) => Task.FromResult(_w.UninstallItems());

        /// <summary>
        /// With no chips, chipKey plays no part. An empty search matches every item; otherwise the
        /// title must contain the search text, ignoring case.
        /// </summary>
        public bool Matches(PickCardItem item, string chipKey, string search)
            => search.Length == 0 || item.Title.Contains(search, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For n = 3 the English text reads "Remove 3 items".
        /// </summary>
        public string PrimaryText(int n) =>
            n == 0 ? L("Chọn bản Office cần gỡ", "Pick the Office to remove")
                   : L($"Gỡ {n} mục", $"Remove {n} items");

        public void BuildReview(ReviewPage page, IReadOnlyList<PickCardItem> picked) => _w.BuildUnReview(page, picked);

        public Task RunAsync(IReadOnlyList<PickCardItem> picked, IProgress<WizardItemState> progress, CancellationToken ct)
            => _w.RunUninstallAsync(picked, progress, ct);
    }
    #endregion
}
