using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>ComboBox helpers for lists whose items carry their value in Tag.</summary>
internal static class ComboBoxExtensions
{
    extension(ComboBox cb)
    {
        /// <summary>Tag of the selected ComboBoxItem, or null when nothing is selected.</summary>
        public object? SelectedTag => (cb.SelectedItem as ComboBoxItem)?.Tag;
    }
}
