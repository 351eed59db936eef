/*
 * Small help button that opens a pinned card for the value it stands beside, with content from
 * HelpContent.For and display through GuessFlyout.Show. Its tooltip, accessible name and a "guess"
 * Tag are refreshed on Loaded and whenever its DataContext changes, so they reflect the language
 * at those moments.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls
{
    public class HelpDot : Button
    {
        private static void AutomationPropertiesHelper(HelpDot d) =>
            AutomationProperties.SetName(d, HelpCatalog.Ui("dot.tip", LanguageManager.IsEnglish));

        public static readonly DependencyProperty KeyProperty =
            DependencyProperty.Register(nameof(Key), typeof(string), typeof(HelpDot), new PropertyMetadata(null));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(HelpDot), new PropertyMetadata(null));

        public static readonly DependencyProperty SubjectProperty =
            DependencyProperty.Register(nameof(Subject), typeof(string), typeof(HelpDot), new PropertyMetadata(null));

        /// <summary>
        /// Key selects a catalog entry directly, Value is the text to explain, and Subject, when
        /// set, builds a search link; with no Key, the DataContext decides the content.
        /// </summary>
        public string Key { get => (string)GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
        public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public string Subject { get => (string)GetValue(SubjectProperty); set => SetValue(SubjectProperty, value); }

        public HelpDot()
        {
            Loaded += (_, _) => RefreshLook();
            DataContextChanged += (_, _) => RefreshLook();
        }

        private void RefreshLook()
        {
            ToolTip = HelpCatalog.Ui("dot.tip", LanguageManager.IsEnglish);
            // Tag becomes "guess" only for InfoRow or SpecItem data marked IsGuess; any other data
            // clears it.
            bool guess = DataContext is InfoRow ir && ir.IsGuess ||
                         DataContext is SpecItem si && si.IsGuess;
            Tag = guess ? "guess" : null;
            AutomationPropertiesHelper(this);
        }

        /// <summary>
        /// Raises Click first, and a handler that marks it handled stops the card from opening.
        /// </summary>
        protected override void OnClick()
        {
            var ev = new RoutedEventArgs(ClickEvent, this);
            RaiseEvent(ev);
            if (ev.Handled) return;
            try
            {
                // The card's owner is the data row when it is an InfoRow, SpecItem or SmartRowVm,
                // and otherwise the dot itself; suppression is checked on both the owner and the
                // dot.
                object lifetime = DataContext is InfoRow || DataContext is SpecItem ||
                    DataContext is SmartRowVm ? DataContext : (object)this;
                if (ValrolioDetailHost.IsSuppressed(lifetime) || ValrolioDetailHost.IsSuppressed(this)) return;

                var content = HelpContent.For(this);
                if (content == null) return;
                // The card opens pinned, so moving the pointer away does not close it.
                GuessFlyout.Show(this, content, pinned: true, owner: lifetime);
            }
            catch (System.Exception ex) { SysInfoWpf.Services.Diag.Silent("HelpDot.Click", ex); }
        }
    }
}
