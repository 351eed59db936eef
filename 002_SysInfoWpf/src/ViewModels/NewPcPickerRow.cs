/*
 * A bindable row for the optional app picker that WPF updates through PropertyChanged. Setting
 * Icon always raises both Icon and HasIcon, because HasIcon is computed from the icon. Setting
 * Checked to a new value raises the change and then calls the owner's Changed callback with this
 * row.
 */
using System.ComponentModel;
using System.Windows.Media;
using SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.ViewModels;

/// <summary>One row in the optional app picker.</summary>
public sealed class NewPcPickerRow : INotifyPropertyChanged
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Letter { get; init; } = "?";

    private ImageSource? _icon;
    public ImageSource? Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            Raise(nameof(Icon));
            Raise(nameof(HasIcon));
        }
    }
    public bool HasIcon => _icon is not null;
    public bool CanTick { get; init; }
    internal string Hay { get; init; } = "";

    private bool _checked;
    public bool Checked
    {
        get => _checked;
        set
        {
            // Returning early on an unchanged value means repeated assignments raise no event and
            // never call Changed.
            if (_checked == value) return;
            _checked = value;
            Raise(nameof(Checked));
            Changed?.Invoke(this);
        }
    }
    internal int Cat { get; init; }

    internal System.Action<NewPcPickerRow>? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
