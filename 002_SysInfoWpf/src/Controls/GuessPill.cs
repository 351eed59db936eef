using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls;

/// <summary>
/// Dải nhận xét tổng thể trên mỗi trang dữ liệu.
/// Click: mở flyout chi tiết được ghim.
/// </summary>
public class GuessPill : Button
{
    public GuessPill()
    {
        Loaded += (_, _) => RefreshTip();
    }

    private void RefreshTip()
    {
        ToolTip = GuessNotice.PillTip;
        AutomationProperties.SetHelpText(this, GuessNotice.PillTip);
    }

    protected override void OnClick()
    {
        base.OnClick();
        // Neo flyout theo DataContext (hoặc chính nút nếu không có)
        try
        {
            // Without a DataContext, the button itself serves as the anchor and suppression key.
            var target = DataContext ?? (object)this;
            // Suppression is checked for both the anchor and the button.
            if (ValrolioDetailHost.IsSuppressed(target) || ValrolioDetailHost.IsSuppressed(this))
                return;
            var detail = (DataContext as IGuessSource)?.BuildGuessDetail();
            // A null detail, or a DataContext that is not an IGuessSource, means the click does
            // nothing.
            if (detail != null)
                GuessFlyout.Show(this, detail, true, target);
        }
        catch (Exception ex) { Diag.Silent("GuessPill.Click", ex); }
    }
}
