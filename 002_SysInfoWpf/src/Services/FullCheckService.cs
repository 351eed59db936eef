using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>The technician's Full Check list (FullCheckWindow): builds a new session with the
/// standard steps, and gives the advice shown when a step fails.</summary>
public static class FullCheckService
{
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    // id, category (vi, en), title (vi, en), guidance (vi, en), advice on failure (vi, en)
    static IEnumerable<(string Id, string CatVi, string CatEn, string TVi, string TEn, string GVi, string GEn, string AVi, string AEn)> Steps() => new[]
    {
        ("body", "Ngoại hình", "Exterior", "Vỏ máy, bản lề, ốc vít", "Case, hinges, screws",
            "Xem vết nứt, móp, bản lề lỏng, ốc thiếu; mở gập màn hình vài lần.", "Look for cracks, dents, loose hinges, missing screws; open and close the lid a few times.",
            "Ghi rõ vị trí hư hỏng; bản lề lỏng cần siết hoặc thay trước khi giao máy.", "Note where the damage is; a loose hinge should be tightened or replaced before handing the PC over."),
        ("screen", "Màn hình", "Display", "Điểm chết, hở sáng, ám màu", "Dead pixels, backlight bleed, tint",
            "Bấm \"Màn hình\" để chạy bài test màu toàn màn hình.", "Click \"Screen\" to run the full-screen colour test.",
            "Điểm chết hoặc hở sáng nặng: báo khách, cân nhắc thay tấm nền. Kiểm tra lại cáp màn hình nếu chập chờn.", "Dead pixels or heavy bleed: tell the customer, consider a panel swap. Re-seat the display cable if it flickers."),
        ("keyboard", "Bàn phím", "Keyboard", "Mọi phím đều nhận", "Every key registers",
            "Bấm \"Bàn phím\" và gõ lần lượt mọi phím.", "Click \"Keyboard\" and press every key in turn.",
            "Phím không nhận: vệ sinh hoặc thay bàn phím; kiểm tra cáp bàn phím.", "Keys not registering: clean or replace the keyboard; check its ribbon cable."),
        ("touchpad", "Chuột cảm ứng", "Touchpad", "Di chuột, nhấp, cuộn hai ngón", "Pointer, clicks, two-finger scroll",
            "Di khắp bề mặt, nhấp trái/phải, cuộn hai ngón.", "Move across the whole surface, left/right click, two-finger scroll.",
            "Cài lại driver touchpad (Precision/Synaptics/ELAN); nếu vẫn lỗi kiểm tra cáp.", "Reinstall the touchpad driver (Precision/Synaptics/ELAN); if it still fails, check the cable."),
        ("audio", "Âm thanh", "Audio", "Loa trái/phải, micro", "Left/right speakers, microphone",
            "Phát âm thanh thử từng bên; ghi âm thử bằng micro.", "Play a test sound on each side; record a short clip with the microphone.",
            "Kiểm tra thiết bị phát mặc định và driver âm thanh; loa rè cần thay.", "Check the default playback device and the audio driver; a rattling speaker needs replacing."),
        ("camera", "Camera", "Camera", "Webcam có hình", "Webcam shows a picture",
            "Bấm \"Camera\" để mở ứng dụng Camera của Windows.", "Click \"Camera\" to open the Windows Camera app.",
            "Kiểm tra công tắc/nắp che camera, quyền Camera trong Settings và driver.", "Check the camera shutter/switch, the Camera privacy setting and the driver."),
        ("wifi", "Kết nối", "Connectivity", "Wi-Fi và Bluetooth", "Wi-Fi and Bluetooth",
            "Kết nối Wi-Fi, mở một trang web; bật Bluetooth và dò thiết bị.", "Join a Wi-Fi network and open a web page; turn on Bluetooth and scan for devices.",
            "Cài lại driver card mạng; kiểm tra phím tắt chế độ máy bay.", "Reinstall the network adapter driver; check the airplane-mode key."),
        ("ports", "Cổng kết nối", "Ports", "USB, HDMI, jack tai nghe, khe thẻ", "USB, HDMI, headphone jack, card slot",
            "Cắm thử từng cổng với thiết bị thật.", "Try each port with a real device.",
            "Cổng lỏng hoặc không nhận: ghi rõ cổng nào, kiểm tra driver chipset/USB.", "Loose or dead port: note which one, check the chipset/USB drivers."),
        ("battery", "Pin & sạc", "Battery & charging", "Sạc vào pin, dung lượng pin", "Charging, battery capacity",
            "Cắm sạc và xem pin có tăng; xem dung lượng pin ở trang Pin.", "Plug in the charger and watch the level rise; read the capacity on the Battery page.",
            "Pin chai nặng (dưới ~60% thiết kế) nên thay; không sạc được thì thử sạc khác và kiểm tra cổng sạc.", "A badly worn battery (below ~60% of design) should be replaced; if it won't charge, try another charger and check the charging port."),
        ("storage", "Ổ cứng", "Storage", "Sức khỏe ổ (SMART)", "Drive health (SMART)",
            "Xem trang Ổ cứng: tình trạng SMART, nhiệt độ, giờ chạy.", "See the Storage page: SMART status, temperature, power-on hours.",
            "SMART cảnh báo: sao lưu dữ liệu ngay và thay ổ.", "SMART warning: back up the data now and replace the drive."),
        ("thermal", "Nhiệt độ", "Thermals", "Nhiệt độ và quạt khi tải nặng", "Temperatures and fan under load",
            "Chạy Stress test vài phút, xem nhiệt độ CPU/GPU và tiếng quạt.", "Run the stress test for a few minutes and watch CPU/GPU temperatures and the fan.",
            "Quá nhiệt: vệ sinh quạt, thay keo tản nhiệt.", "Overheating: clean the fan and replace the thermal paste."),
        ("windows", "Windows", "Windows", "Bản quyền, driver, cập nhật", "Activation, drivers, updates",
            "Xem trang Hệ điều hành và Device Manager: không còn thiết bị thiếu driver.", "See the OS page and Device Manager: no device left without a driver.",
            "Cài driver còn thiếu; kích hoạt bản quyền Windows.", "Install the missing drivers; activate Windows."),
    };

    /// <summary>A fresh session with every standard step pending.</summary>
    public static FullCheckSession CreateSession() => new()
    {
        DeviceLabel = "Laptop / PC",
        Technician = Environment.UserName,
        Steps = Steps().Select(s => new FullCheckStep
        {
            Id = s.Id,
            Category = L(s.CatVi, s.CatEn),
            Title = L(s.TVi, s.TEn),
            Guidance = L(s.GVi, s.GEn),
        }).ToList(),
    };

    /// <summary>What to do when the step with this id fails; a general line for an unknown id.</summary>
    public static string RecommendationFor(string id)
    {
        var s = Steps().FirstOrDefault(x => x.Id == id);
        return s.Id != null ? L(s.AVi, s.AEn)
            : L("Ghi rõ lỗi vào ghi chú và kiểm tra lại sau khi xử lý.", "Write the fault in the notes and check again after fixing it.");
    }
}
