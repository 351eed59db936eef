using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>The content of one Pick → Review → Run wizard (WizardHost draws the frame around it).</summary>
public interface IWizardFlow
{
    (string Vi, string En) Title { get; }
    PickMode Mode { get; }
    IReadOnlyList<ChipItem> Chips { get; }

    /// <summary>The cards to pick from.</summary>
    Task<IReadOnlyList<PickCardItem>> LoadAsync(CancellationToken ct);

    /// <summary>Whether a card passes the chip filter and the search text.</summary>
    bool Matches(PickCardItem item, string chipKey, string search);

    /// <summary>Text of the primary button for n picked cards.</summary>
    string PrimaryText(int n);

    /// <summary>Fills the review page for the picked cards.</summary>
    void BuildReview(ReviewPage page, IReadOnlyList<PickCardItem> picked);

    /// <summary>Runs the picked items, reporting each one's state.</summary>
    Task RunAsync(IReadOnlyList<PickCardItem> picked, IProgress<WizardItemState> progress, CancellationToken ct);
}
