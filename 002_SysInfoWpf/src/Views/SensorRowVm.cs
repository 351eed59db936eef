/*
 * Holds one sensor row for data binding. Identifying fields are plain properties. The displayed
 * readings and the admin flag raise PropertyChanged only when their value really changes, so a
 * bound view refreshes just those cells on each update.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Một dòng cảm biến. Bindable để giá trị tự cập nhật.</summary>
public sealed class SensorRowVm : System.ComponentModel.INotifyPropertyChanged
{
    public string Key { get; set; } = "";
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public SensorKind Kind { get; set; }
    public string KindText { get; set; } = "";
    public int Order { get; set; }
    /// <summary>
    /// The setter compares before raising, so assigning the same text again sends no notification.
    /// </summary>
    private string _cur = ""; public string Cur { get => _cur; set { if (_cur != value) { _cur = value; Raise(nameof(Cur)); } } }
    /// <summary>
    /// The name is translated only when the UI language is English; a null Name becomes an empty
    /// string.
    /// </summary>
    public override string ToString() => (LanguageManager.IsEnglish ? LanguageManager.Translate(Name ?? "", true) : Name ?? "") + ": " + Cur;
    private string _min = ""; public string Min { get => _min; set { if (_min != value) { _min = value; Raise(nameof(Min)); } } }
    private string _max = ""; public string Max { get => _max; set { if (_max != value) { _max = value; Raise(nameof(Max)); } } }
    private string _avg = ""; public string Avg { get => _avg; set { if (_avg != value) { _avg = value; Raise(nameof(Avg)); } } }
    private bool _needsAdmin;
    /// <summary>
    /// Changing NeedsAdmin also raises AdminTip, because that value is computed from it and has no
    /// setter of its own.
    /// </summary>
    public bool NeedsAdmin { get => _needsAdmin; set { if (_needsAdmin != value) { _needsAdmin = value; Raise(nameof(NeedsAdmin)); Raise(nameof(AdminTip)); } } }
    public string? AdminTip => _needsAdmin ? SensorsView.NeedsAdminTip : null;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
