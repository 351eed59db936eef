using System.Windows;
using SysInfoWpf.Models;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>The SEQ1M/RND4K disk suite (DiskSuitePanel) in its own window, for one volume of the selected disk.</summary>
public sealed class DiskSuiteWindow : Window
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private DiskSuiteWindow(Window owner, string? driveLetter, int sizeMB, string title)
    {
        Owner = owner;
        Title = L("Đo tốc độ ổ - ", "Disk benchmark - ") + title;
        Width = 720; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        // The panel reads its volume and test size from a DiskViewModel.
        var vm = new DiskViewModel(new DiskDriveInfo { Model = title });
        if (!string.IsNullOrWhiteSpace(driveLetter))
        {
            if (!vm.AvailableDrives.Contains(driveLetter)) vm.AvailableDrives.Add(driveLetter);
            vm.SelectedDriveLetter = driveLetter;
        }
        vm.SelectedFileSizeMB = sizeMB;
        Content = new System.Windows.Controls.Border
        {
            Padding = new Thickness(16),
            Child = new DiskSuitePanel { DataContext = vm },
        };
    }

    public static void ShowFor(Window owner, string? driveLetter, int sizeMB, string title) =>
        new DiskSuiteWindow(owner, driveLetter, sizeMB, title).Show();
}
