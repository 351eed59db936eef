using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Repair": repair by symptom (SymptomRepairWindow).</summary>
public sealed partial class ToolsWindow
{
    partial void AddSymptomButton(WrapPanel row)
        => Opener(row, "BtnSymptomRepair", L("Sửa theo triệu chứng…", "Repair by symptom…"), () => new SymptomRepairWindow(this).Show());
}
