using System;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls;

/// <summary>
/// Huy hiệu "Giải thích nhận xét" dạng Button:
/// rê chuột mở flyout giải thích, click ghim flyout.
/// </summary>
public class GuessBadge : Button
{
    public GuessBadge()
    {
        // Not focusable, so clicking the badge does not take keyboard focus from the page.
        Focusable = false;
        // Không trở thành Tab stop
        IsTabStop = false;

        // Text thẻ chính
        Loaded += (_, _) => RefreshText();

        // Content depends on the current DataContext; a context that is not an IGuessSource counts
        // as not estimate-only.
        DataContextChanged += (_, _) => RefreshText();

        // Rê chuột mở flyout
        GuessFlyout.SetHoverOpen(this, true);
    }

    public void RefreshText()
        => Content = ((DataContext as IGuessSource)?.IsEstimateOnly ?? false)
            ? GuessNotice.EstimateBadgeText
            : GuessNotice.BadgeText;

    protected override void OnClick()
    {
        base.OnClick();
        // Any failure is logged silently so a click can never break the UI.
        try
        {
            if (ValrolioDetailHost.IsSuppressed(this)) return;
            var detail = (DataContext as IGuessSource)?.BuildGuessDetail();
            if (detail == null) return;
            GuessFlyout.Show(this, detail, true);
        }
        catch (Exception ex) { Diag.Silent("GuessBadge.Click", ex); }
    }
}
