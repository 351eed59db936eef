using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Chooses how a partition or a whole disk is wiped (<see cref="WipeEngine"/> methods) and confirms it.</summary>
public sealed class WipeDialog : PDialog
{
    /// <summary>
    /// The order must match the combo items, because Validate maps the selected index straight back
    /// into this array.
    /// </summary>
    private static readonly WipeMethod[] Methods = { WipeMethod.Zero, WipeMethod.One, WipeMethod.ZeroOne, WipeMethod.Dod3, WipeMethod.Dod7 };
    private readonly ComboBox _method;
    private readonly CheckBox _ack;
    public WipeMethod Method { get; private set; } = WipeMethod.Zero;

    public WipeDialog(Window owner, string target, long size)
        : base(owner, L("Xóa sạch " + target, "Wipe " + target), L("Thêm vào hàng đợi", "Add to queue"), 520)
    {
        Banner(L($"Mọi dữ liệu trên {target} ({PartFmt.Size(size)}) sẽ bị ghi đè và KHÔNG khôi phục được bằng bất kỳ công cụ nào.",
                 $"All data on {target} ({PartFmt.Size(size)}) will be overwritten and CANNOT be recovered by any tool."),
            Color.FromRgb(0xFE, 0xE2, 0xE2), Color.FromRgb(0x99, 0x1B, 0x1B));
        _method = Combo(L("Cách xóa", "Method"), Methods.Select(m => (object)WipeEngine.Name(m)), WipeEngine.Name(WipeMethod.Zero));
        _ack = new CheckBox { Content = L("Tôi hiểu dữ liệu sẽ mất vĩnh viễn", "I understand the data will be lost for good"), Margin = new Thickness(0, 10, 0, 0) };
        _ack.SetResourceReference(ForegroundProperty, "TextBrush");
        Body.Children.Add(_ack);
    }

    protected override bool Validate()
    {
        // Nothing is queued until the box is ticked. A null IsChecked also counts as not ticked.
        if (_ack.IsChecked != true) return false;
        // With no selection the first method is used, and an index past the end gives the last
        // one, so Method is always one of Methods.
        int i = Math.Max(0, _method.SelectedIndex);
        Method = Methods[Math.Min(i, Methods.Length - 1)];
        return true;
    }
}
