using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Extend wizard: how much to add to a partition; the plan comes from OperationPlanner.PlanExtend.</summary>
public sealed class ExtendDialog : PDialog
{
    private readonly DiskLayout? _disk;
    private readonly PartInfo _p;
    private readonly TextBox _gb;
    private readonly TextBlock _plan;
    public OperationPlanner.ExtendPlan? Result;

    public ExtendDialog(Window owner, DiskLayout? disk, PartInfo p)
        : base(owner, L("Mở rộng " + p.Title, "Extend " + p.Title), L("Thêm vào hàng đợi", "Add to queue"), 560)
    {
        _disk = disk; _p = p;
        Text(L($"Kích thước hiện tại: {PartFmt.Size(p.Size)}. Lấy từ vùng trống bên phải, hoặc từ phân vùng dữ liệu kế bên (thu nhỏ + dời).",
               $"Current size: {PartFmt.Size(p.Size)}. Taken from the free space on the right, or from the next data partition (shrink + move)."), 12.5);
        _gb = Input(L("Thêm (GB)", "Add (GB)"), "10");
        _plan = Text("", 12.5, false, "TextMutedBrush");
        _gb.TextChanged += (_, _) => Preview();
        Loaded += (_, _) => Preview();
    }

    private OperationPlanner.ExtendPlan? Plan()
    {
        if (_disk == null) return null;
        // A comma is accepted as the decimal mark and turned into a dot before the invariant
        // parse. Empty, unparsable, zero or negative input gives no plan.
        if (!double.TryParse(_gb.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, Inv, out var gb) || gb <= 0) return null;
        // GB here is binary: "10" asks for 10 × 1073741824 = 10737418240 bytes. The cast drops any
        // fraction of a byte.
        return OperationPlanner.PlanExtend(_disk, _p, (long)(gb * 1073741824.0));
    }

    private void Preview()
    {
        var plan = Plan();
        _plan.Text = plan == null ? L("Nhập số GB cần thêm.", "Enter the GB to add.")
            : plan.Feasible ? plan.Summary + "\n" + string.Join("\n", plan.Steps.Select((s, i) => (i + 1) + ". " + s))
            : "⚠ " + plan.Reason;
        // OK stays usable only while the current text gives a feasible plan.
        Ok.IsEnabled = plan is { Feasible: true };
    }

    protected override bool Validate()
    {
        Result = Plan();
        // The plan is built again instead of reusing the preview, so Result matches the text at
        // the moment OK is pressed.
        return Result is { Feasible: true };
    }
}
