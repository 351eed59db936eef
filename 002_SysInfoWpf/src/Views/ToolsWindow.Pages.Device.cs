using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Device": the web test and the device tests (keyboard, screen, sound, camera), the
/// technician's full check and the RAM lab.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildDevicePage(StackPanel p)
    {
        p.Children.Add(Note(L("Kiểm tra nhanh bàn phím, màn hình, loa, micro, camera của máy.",
                              "Quick checks of the keyboard, screen, speakers, microphone and camera.")));
        var row = Section(p, L("Test thiết bị", "Device tests"));
        // The main window's web test (link built from this PC's model and Windows).
        var web = Opener(row, "BtnWebTest", L("🌐 Mở Test máy tính (Web)", "🌐 Open web test"), () => (Application.Current?.MainWindow as MainWindow)?.OpenWebTest());
        web.SetResourceReference(StyleProperty, "HubBtnMain");
        AddKeyboardButton(row);
        Opener(row, "BtnScreenTest", L("🖥 Test màn hình", "🖥 Screen test"), () => new DisplayTestWindow(0) { Owner = this }.ShowDialog());
        Opener(row, "BtnSoundTest", L("🔊 Loa & micro", "🔊 Speakers & microphone"), () => OpenUri("ms-settings:sound"));
        Opener(row, "BtnCameraTest", L("📷 Camera", "📷 Camera"), () => OpenUri("microsoft.windows.camera:"));

        var more = Section(p, L("Kiểm tra chuyên sâu", "In-depth checks"),
            L("Danh sách kiểm tra đầy đủ cho kỹ thuật viên, và phòng thử RAM.", "The technician's full checklist, and the RAM lab."));
        AddFullCheckButton(more);
        AddRamLabButton(more);
    }
}
