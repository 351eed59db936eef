/*
 * Draws a wizard's three-step progress header: numbered pills joined by arrows, inside a rounded
 * card whose colours come from theme resources. SetNames only stores the labels and the tooltip,
 * so Paint must run again before the change shows. Paint takes the zero-based current step and
 * rebuilds every pill from scratch. Once the first step is passed, its pill raises BackToFirst
 * when clicked or when Enter or Space is pressed on it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.UI;

namespace SysInfoWpf.Controls.Wizard;

public sealed class StepHeader : UserControl
{
    public event Action? BackToFirst;
    /// <summary>
    /// Paint clears and refills this panel's children on every call, so anything else added to it
    /// is lost.
    /// </summary>
    public readonly WrapPanel Pills = new() { VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Paint loops over this array's length, which stays at three because SetNames always stores
    /// three names.
    /// </summary>
    private string[] _names = [WizardText.StepPick, WizardText.StepReview, WizardText.StepRun];
    private string _backTip = WizardText.BackToPick;

    public StepHeader()
    {
        Content = new Border
        {
            Child = Pills,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(24, 14, 24, 4),
        }.With(b =>
        {
            // Resource references are looked up dynamically, so the card follows theme brush
            // changes without a repaint.
            b.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            b.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        });
    }

    /// <summary>
    /// A null backTip keeps the previous tooltip rather than clearing it.
    /// </summary>
    public void SetNames(string pick, string review, string run, string? backTip = null)
    {
        _names = [pick, review, run];
        if (backTip != null) _backTip = backTip;
    }

    // "2 Đánh giá" → "Đánh giá" (the numbers already show in the pills/markers).
    private static string Bare(string name, int index)
    {
        // A null name becomes an empty label. The prefix must match this exact index, so "1 Pick"
        // given at index 2 is left unchanged.
        var t = (name ?? "").Trim();
        var prefix = index + " ";
        return t.StartsWith(prefix, StringComparison.Ordinal) ? t[prefix.Length..] : t;
    }

    public void Paint(int current)
    {
        Pills.Children.Clear();
        // Example: current = 1 gives pos = 2. Step 1 is passed (✓ with ok colours), step 2 is
        // current (bold text, accent colours, 2px border) and step 3 is upcoming (neutral
        // colours).
        var pos = current + 1;
        for (var i = 1; i <= _names.Length; i++)
        {
            // The arrow goes before every pill except the first.
            if (i > 1)
                Pills.Children.Add(WizardLook.Muted(new TextBlock
                {
                    Text = "→", FontSize = 14, Margin = new Thickness(10, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                }));

            var passed = i < pos;
            var isCurrent = i == pos;
            var marker = new TextBlock
            {
                Text = passed ? "✓" : i.ToString(),
                FontSize = 12.5, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            }.With(t => t.SetResourceReference(TextBlock.ForegroundProperty, passed || isCurrent ? "CheckTickBrush" : "HubSubTextBrush"));
            var badge = new Border
            {
                Child = marker,
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            }.With(b => b.SetResourceReference(Border.BackgroundProperty,
                passed ? "HubPillOkFg" : isCurrent ? "HubAccentBrush" : "HubPillNeutralBg"));

            var label = new TextBlock
            {
                Text = Bare(_names[i - 1], i),
                FontSize = 14, FontWeight = isCurrent ? FontWeights.Bold : FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            }.With(t => t.SetResourceReference(TextBlock.ForegroundProperty,
                passed ? "HubPillOkFg" : isCurrent ? "HubAccentTextBrush" : "HubSubTextBrush"));

            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(badge);
            inner.Children.Add(label);

            var pill = new Border
            {
                Child = inner,
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(8, 5, 16, 5),
                BorderThickness = new Thickness(isCurrent ? 2 : 1),
                VerticalAlignment = VerticalAlignment.Center,
            }.With(p =>
            {
                p.SetResourceReference(Border.BackgroundProperty,
                    passed ? "HubPillOkBg" : isCurrent ? "HubAccentSoftBrush" : "HubCardBrush");
                p.SetResourceReference(Border.BorderBrushProperty,
                    passed ? "HubOkPanelBorderBrush" : isCurrent ? "HubAccentBrush" : "HubCardBorderBrush");
            });

            // Screen readers get the full name, including any number prefix that Bare strips from
            // the visible text.
            System.Windows.Automation.AutomationProperties.SetName(pill, _names[i - 1]);
            // Only the first pill becomes a back link, and only after it is passed. Its handlers
            // belong to the new pill, and the earlier pills are dropped by Clear.
            if (passed && i == 1)
            {
                pill.Cursor = Cursors.Hand;
                pill.ToolTip = _backTip;
                // Focusable lets keyboard users reach the pill so the Enter/Space handler can
                // fire.
                pill.Focusable = true;
                pill.MouseLeftButtonUp += delegate { BackToFirst?.Invoke(); };
                pill.KeyDown += delegate(object _, KeyEventArgs e)
                {
                    if (e.Key is Key.Enter or Key.Space)
                    {
                        BackToFirst?.Invoke();
                        e.Handled = true;
                    }
                };
            }
            Pills.Children.Add(pill);
        }

        // Gives the whole control an accessible "step N of M" name built from pos.
        System.Windows.Automation.AutomationProperties.SetName(this, WizardText.StepOf(pos, _names.Length));
    }
}
