/*
 * Shows one item's progress as a bordered row: logo on the left, a detail button on the right,
 * title, status and bar between them, and a collapsible detail text underneath. The constructor
 * builds the layout and applies a Waiting state. Later, Apply sets the status text and colour from
 * the state's kind, drives the bar, and decides whether the error detail can be shown.
 * ToggleDetail flips the detail's visibility and the button label.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Controls.Wizard {
    /// <summary>Setup / maintenance / update progress row.</summary>
    public sealed class ProgressRow : Border {
        public readonly TextBlock Name;
        public readonly TextBlock Status;
        public readonly ProgressBar Bar;
        public readonly Button DetailButton;
        public readonly TextBlock Detail;
        /// <summary>
        /// Kind of the last state passed to Apply.
        /// </summary>
        public WizardItemKind Kind { get; private set; }

        public ProgressRow(PickCardItem it) {
            Name = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            Status = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
            Bar = new ProgressBar { Height = 4, Maximum = 100, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            DetailButton = new Button { Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            // The left margin of 42 is the 32 logo plus its 10 right margin, so the detail lines
            // up under the title.
            Detail = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(42, 6, 0, 0), Visibility = Visibility.Collapsed };
            var dock = new DockPanel();
            var logo = PickCard.Logo(it.Id, it.Title, it.Icon, 32);
            logo.Margin = new Thickness(0, 0, 10, 0);
            logo.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(logo, Dock.Left);
            dock.Children.Add(logo);
            DetailButton.SetResourceReference(StyleProperty, "HubBtnSoft");
            DetailButton.Click += ToggleDetail;
            DockPanel.SetDock(DetailButton, Dock.Right);
            // The button is docked before the text host is added, so the host, as the DockPanel's
            // last child, fills the space that remains.
            dock.Children.Add(DetailButton);
            Name.Text = it.Title;
            var host = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            host.Children.Add(Name);
            host.Children.Add(Status);
            host.Children.Add(Bar); dock.Children.Add(host);
            Bar.SetResourceReference(Control.ForegroundProperty, "HubAccentBrush");
            WizardLook.Muted(Detail);
            var outer = new StackPanel();
            outer.Children.Add(dock); outer.Children.Add(Detail);
            Child = outer;
            Padding = new Thickness(14, 10, 14, 10);
            CornerRadius = new CornerRadius(14);
            BorderThickness = new Thickness(1);
            Margin = new Thickness(0, 0, 0, 8);
            SetResourceReference(BackgroundProperty, "HubCardBrush");
            SetResourceReference(BorderBrushProperty, "HubCardBorderBrush");
            AutomationProperties.SetName(this, it.Title);
            // Starts as Waiting with empty text and detail and no percent, so Status shows the
            // Waiting label and the bar stays hidden.
            Apply(new WizardItemState(it.Id, WizardItemKind.Waiting, "", "", null));
        }

        public void Apply(WizardItemState st) {
            Kind = st.Kind;
            // Empty state text falls back to the kind's label.
            Status.Text = st.Text.Length > 0 ? st.Text : WizardText.Kind(st.Kind);
            Status.SetResourceReference(TextBlock.ForegroundProperty, st.Kind switch {
                WizardItemKind.Running => "HubAccentTextBrush",
                WizardItemKind.Done => "HubPillOkFg",
                WizardItemKind.Failed => "ErrBrush",
                WizardItemKind.Stopped => "WarnBrush",
                _ => "TextMutedBrush",
            });
            Bar.Visibility = st.Kind == WizardItemKind.Running ? Visibility.Visible : Visibility.Collapsed;
            // A null percent gives an indeterminate bar with value 0.
            Bar.IsIndeterminate = st.Percent == null;
            Bar.Value = st.Percent ?? 0;
            Detail.Text = st.Detail;
            // Detail is offered only when the state is Failed or Stopped and the detail text is
            // not empty.
            var hasDetail = st.Detail.Length > 0 && st.Kind is WizardItemKind.Failed or WizardItemKind.Stopped;
            DetailButton.Visibility = hasDetail ? Visibility.Visible : Visibility.Collapsed;
            // When detail is no longer offered, it is hidden; otherwise its open or closed state
            // is left as it is.
            if (!hasDetail) Detail.Visibility = Visibility.Collapsed;
            // The label is reset to ShowError at first use or when detail is unavailable, so an
            // open detail keeps its HideError label across updates.
            if (DetailButton.Content == null || !hasDetail)
                DetailButton.Content = WizardText.ShowError;
            // Screen readers get the current status as the row's help text.
            AutomationProperties.SetHelpText(this, Status.Text);
        }

        void ToggleDetail(object sender, RoutedEventArgs e) {
            bool show = Detail.Visibility != Visibility.Visible;
            Detail.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            DetailButton.Content = show ? WizardText.HideError : WizardText.ShowError;
        }
    }
}
