/*
 * Builds a small WPF block for one health check: a row with a toggle button and a web-search
 * button, above a collapsed panel with the cause, numbered steps and an optional hint from
 * NpuRemediation.For. The toggle button's click handler flips that panel's visibility and swaps
 * its arrow label. Colours come from theme resources by key, so the block follows whatever brushes
 * the application defines.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls {
    /// <summary>
    /// The "how to fix" block for a failed health check: an expandable block with the cause and
    /// the steps, so "Cách sửa" is one click.
    ///
    /// Returns null when there's no remediation to show.
    /// </summary>
    public static class RemediationPanel {

        public static UIElement? Build(NpuCheck? c) {
            var rem = c is null ? null : NpuRemediation.For(c);
            // A null check, or one with no remediation, yields null, so callers must handle an
            // absent element.
            if (rem is null) return null;

            // Starts Collapsed so only the button row shows until the user asks for details.
            var detail = new Border {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 6, 0, 2), BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed,
            };
            // Resource references rather than fixed brushes, so a theme switch at run time
            // recolours the block.
            detail.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            detail.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var col = new StackPanel();
            col.Children.Add(Body("Nguyên nhân: " + rem.Cause, "TextBrush", medium: false));
            var howTo = new TextBlock {
                Text = "Cách sửa:", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 2)
            };
            howTo.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            col.Children.Add(howTo);
            // Steps are numbered from 1, so Steps[0] shows as "1. …".
            for (int i = 0; i < rem.Steps.Length; i++)
                col.Children.Add(Body((i + 1) + ". " + rem.Steps[i], "TextBrush", medium: false,
                    bottom: 2));
            // The hint line appears only when UpdateHint is non-empty.
            if (rem.UpdateHint.Length > 0)
                col.Children.Add(Body("Gợi ý: " + rem.UpdateHint, "TextMutedBrush", medium: false,
                    top: 4));
            detail.Child = col;

            var fixBtn = new Button {
                Content = "Cách sửa ▾",
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 8, 0),
                FontSize = 11.5,
                ToolTip = "Hiện nguyên nhân và các bước sửa lỗi này",
            };
            fixBtn.Click += (_, _) => {
                // open is true when the panel is currently hidden, so one click shows it and the
                // next hides it again.
                bool open = detail.Visibility != Visibility.Visible;
                detail.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                fixBtn.Content = open ? "Cách sửa ▴" : "Cách sửa ▾";
            };

            var search = new Button {
                Content = "Tìm trên Google ↗",
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0),
                FontSize = 11.5, ToolTip = "Mở Google tìm: " + rem.SearchQuery,
            };
            search.Click += (_, _) => {
                // Any exception from building the URL or launching it is caught and dropped, so
                // the click handler never throws.
                try { ShellLaunch.Open(NpuRemediation.GoogleSearchUrl(rem.SearchQuery)); }
                catch (Exception) { }
            };

            var row = new WrapPanel { Children = { fixBtn, search } };

            return new StackPanel { Children = { row, detail } };
        }

        static TextBlock Body(string text, string brush, bool medium, double top = 0, double bottom = 0) {
            var t = new TextBlock {
                Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, bottom),
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }
    }
}
