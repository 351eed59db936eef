using System.ComponentModel;
using SysInfoWpf.Services;

namespace SysInfoWpf;

/// <summary>
/// Texts of the GPU page in the current language: <see cref="T"/> reads the GPU help table
/// (HelpCatalog.GpuText), <see cref="L"/> picks one of a Vietnamese / English pair. The single
/// instance raises PropertyChanged when the language changes, so open help flyouts refresh.
/// </summary>
public sealed class GpuHelpText : INotifyPropertyChanged
{
    public static GpuHelpText Instance { get; } = new();

    private GpuHelpText()
    {
        LanguageManager.LanguageChanged += () =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True when the program shows English.</summary>
    public static bool En => LanguageManager.IsEnglish;

    public static string L(string vi, string en) => En ? en : vi;

    /// <summary>Help text for a key of the GPU page, or empty when the key is unknown.</summary>
    public static string T(string key) => HelpCatalog.GpuText(key, En) ?? string.Empty;

    public string this[string key] => T(key);
}
