/*
 * Gathers operating-system, security, licensing, audio, input, firmware (DMI) and display-panel
 * details and records each one as a row through Put, grouped by page and section keys such as
 * "os", "sec", "mm", "per", "dmi" and "disp". Values come from cached WMI objects (_os, _bios,
 * _cs, _csp, _bb, _enc), live queries through Wmi, the registry, and helpers such as QuickSpecs
 * and AudioEndpointFormat. A failed read is logged through Diag and leaves the field empty or
 * marked unknown, so collection carries on. The static helpers at the end parse EDID descriptor
 * blocks and normalise panel names, resolutions and diagonals for the display page. AttachGoogleIn
 * decorates a display row that was already added, so it only has an effect after that row has been
 * Put.
 */
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

public sealed partial class Collector
{
    // ---------- PC · OS · Firmware · TPM ----------
    private void OsInfo()
    {
        // up stays empty when the last boot time is unknown, so the uptime row is written with an
        // empty value.
        var up = "";
        var lastBoot = _os?.Dt("LastBootUpTime");
        if (lastBoot is DateTime lb)
        {
            // Uptime is measured against the local clock; for example, a span of 1 day, 3 hours
            // and 20 minutes reads "1 day 3 h 20 min" in English.
            var span = DateTime.Now - lb;
            up = LanguageManager.IsEnglish
                ? $"{span.Days} {(span.Days == 1 ? "day" : "days")} {span.Hours} h {span.Minutes} min"
                : $"{span.Days} ngày {span.Hours} giờ {span.Minutes} phút";
        }

        // _os can be null, since its date reads use ?., and each row still gets written whether or
        // not it has a value.
        Put("os", "Windows", "os", "Tên",           Sx(_os, "Caption"), sum: true);
        // Version and build are joined into one value, e.g. "10.0.22631  (build 22631)".
        Put("os", "Windows", "os", "Phiên bản",     Sx(_os, "Version") + "  (build " + Sx(_os, "BuildNumber") + ")");
        Put("os", "Windows", "os", "Kiến trúc",     Sx(_os, "OSArchitecture"));
        // Dates are written day-first; a missing WMI date passes null to Put.
        Put("os", "Windows", "os", "Ngày cài đặt",  _os?.Dt("InstallDate")?.ToString("dd/MM/yyyy HH:mm"));
        Put("os", "Windows", "os", "Khởi động lần cuối", lastBoot?.ToString("dd/MM/yyyy HH:mm"));
        Put("os", "Windows", "os", "Thời gian đã chạy", up);
        Put("os", "Windows", "os", "Tên máy",        Environment.MachineName);
        Put("os", "Windows", "os", "Tài khoản",      Environment.UserDomainName + "\\" + Environment.UserName);

        #pragma warning disable CA1416
        // Both values stay null when they cannot be read, and null later maps to the NA state
        // rather than to a warning.
        object? firmware = null;
        object? secureBootVal = null;
        // The PEFirmwareType registry value is tried first; GetFirmwareType runs only when that
        // value is absent or the read threw.
        try { firmware = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control", "PEFirmwareType", null); }
        catch (Exception ex) { Diag.Log("OS", "Warn", "PEFirmwareType: " + Diag.Reason(ex), ex); }
        if (firmware == null)
        {
            try
            {
                uint fw = 0;
                // Only 1 (BIOS) and 2 (UEFI) are accepted. A failed call or any other result
                // leaves firmware null, so boot mode shows as unknown.
                if (GetFirmwareType(ref fw) && (fw == 1 || fw == 2)) firmware = (int)fw;
            }
            catch (Exception ex) { Diag.Log("OS", "Warn", "GetFirmwareType: " + Diag.Reason(ex), ex); }
        }
        try { secureBootVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", null); }
        catch (Exception ex) { Diag.Log("OS", "Warn", "Secure Boot registry: " + Diag.Reason(ex), ex); }
        // Convert.ToInt32 turns the boxed registry DWORD into a number; only 1 counts as enabled,
        // and any other value such as 0 reads as off.
        var sb = secureBootVal == null ? "Không xác định (Legacy BIOS hoặc firmware không công bố)"
               : Convert.ToInt32(secureBootVal) == 1 ? "Đang bật" : "Đang tắt";

        // A null result covers both an unreadable namespace (no admin rights) and a machine
        // without a TPM; both share the same label.
        var tpm = Wmi.First("Win32_Tpm", @"root\cimv2\Security\MicrosoftTpm", null, "OS");
        Put("os", "Bảo mật", "sec", "Chế độ boot", firmware == null ? "Không rõ" : Convert.ToInt32(firmware) == 2 ? "UEFI" : "Legacy BIOS");
        // Each SetLastState call comes right after the Put it grades, so NA/Ok/Warn pairs with
        // that row; UEFI is Ok and Legacy BIOS is Warn.
        SetLastState(firmware == null ? "NA" : Convert.ToInt32(firmware) == 2 ? "Ok" : "Warn");
        Put("os", "Bảo mật", "sec", "Secure Boot", sb);
        SetLastState(secureBootVal == null ? "NA" : Convert.ToInt32(secureBootVal) == 1 ? "Ok" : "Warn");
        // spec drives both the label and the state. For example, "2.0, 0, 1.59" starts with "2.0",
        // so it gets the TPM 2.0 mark and Ok, while "1.2, 2, 3" gets Warn.
        var spec = tpm == null ? "" : tpm.S("SpecVersion");
        Put("os", "Bảo mật", "sec", "TPM", tpm == null ? "Không đọc được (cần quyền Admin) hoặc không có"
                     : "Có  (spec " + spec + ")" + (spec.TrimStart().StartsWith("2.0", StringComparison.Ordinal) ? "  ·  TPM 2.0 ✓" : ""));
        SetLastState(tpm == null ? "NA" : spec.TrimStart().StartsWith("2.0", StringComparison.Ordinal) ? "Ok" : "Warn");

        // BitLocker is read through Safe under its own label, apart from the reads around it.
        Safe("BitLocker", BitLocker);

        // The VBS row only appears when the Device Guard namespace answers. A status of 2 means
        // running, 1 means enabled but not running, and anything else reads as off.
        var dg = Wmi.First("Win32_DeviceGuard", @"root\Microsoft\Windows\DeviceGuard", null, "OS");
        if (dg != null)
        {
            var vbs = dg.L("VirtualizationBasedSecurityStatus");
            Put("os", "Bảo mật", "sec", "Bảo mật ảo hóa (VBS)", vbs == 2 ? "Đang chạy" : vbs == 1 ? "Đã bật nhưng chưa chạy" : "Tắt");
        }
        // Each registered antivirus product's display name is joined into one row; if none is
        // registered, no row is written.
        var av = Wmi.Query("AntiVirusProduct", @"root\SecurityCenter2", null, "OS");
        if (av.Count > 0) Put("os", "Bảo mật", "sec", "Phần mềm diệt virus", string.Join("   ,   ", av.Select(a => a.S("displayName"))));

        // ---------- Giấy phép Windows ----------
        // ApplicationId 55c92734-… is Windows itself.
        using (var regLic = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            // Missing registry values join in as empty text, e.g. "23H2   (build 22631.2861)", or
            // "   (build .)" when every value is absent.
            if (regLic != null)
            {
                Put("os", "Windows", "os", "Phiên bản phát hành", regLic.GetValue("DisplayVersion") + "   (build " + regLic.GetValue("CurrentBuild") + "." + regLic.GetValue("UBR") + ")");
                Put("os", "Windows", "os", "Mã phiên bản Windows", regLic.GetValue("EditionID")?.ToString());
            }
        }
        // Only Windows licenses that have an installed partial product key are candidates.
        var winLics = Wmi.Query("SoftwareLicensingProduct", @"root\cimv2",
            "ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL", "License");
        // LicenseStatus is clamped into uint range (a negative value becomes 0) before
        // PickLicenseIndex chooses an entry; a negative index means no license rows are written.
        var pickedIdx = RepairParsers.PickLicenseIndex(winLics.Select(o => (uint)Math.Max(0L, Math.Min(uint.MaxValue, o.L("LicenseStatus")))).ToList());
        var pickedLic = pickedIdx >= 0 ? winLics[pickedIdx] : null;
        if (pickedLic != null)
        {
            // The same clamp is applied here, so the label matches the value that was used when
            // picking.
            var licStatus = (uint)Math.Max(0L, Math.Min(uint.MaxValue, pickedLic.L("LicenseStatus")));
            Put("os", "Bản quyền", "sec", "Tình trạng kích hoạt", RepairParsers.LicenseStatusLabel(licStatus), warn: true);
            Put("os", "Bản quyền", "sec", "Loại bản quyền", pickedLic.S("ProductKeyChannel"));
            Put("os", "Bản quyền", "sec", "Tên sản phẩm", pickedLic.S("Name"));
            Put("os", "Bản quyền", "sec", "5 ký tự cuối của key", pickedLic.S("PartialProductKey"));
        }
        // Key OEM gắn thẳng trong BIOS (OA3.0). Masked.
        var oem = Wmi.First("SoftwareLicensingService", @"root\cimv2", null, "License")?.S("OA3xOriginalProductKey");
        // oem is null when the licensing service or its OA3 property cannot be read, and it is
        // passed to MaskProductKey as it stands.
        Put("os", "Bản quyền", "sec", "Key OEM gắn trong BIOS", SecretRedactor.MaskProductKey(oem), warn: true);

        // ---------- Thành phần khác ----------
        Put("os", "Thành phần khác", "os", ".NET đang chạy", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        // Culture and time zone share one row, separated by a dash.
        Put("os", "Thành phần khác", "os", "Ngôn ngữ / Vùng", System.Globalization.CultureInfo.CurrentCulture.DisplayName + "   -   " + TimeZoneInfo.Local.DisplayName);

        #pragma warning restore CA1416
    }

    /// <summary>
    /// Connects to the BitLocker WMI namespace and builds one text per lettered volume from its
    /// protection and conversion status, then writes them as a single row. If the connection fails,
    /// it logs and returns without writing a row.
    /// </summary>
    private void BitLocker()
    {
        var scope = new ManagementScope(@"\\.\root\cimv2\Security\MicrosoftVolumeEncryption");
        try { scope.Connect(); }
        catch (Exception ex) { Diag.Log("OS", "Warn", "BitLocker: " + Diag.Reason(ex), ex); return; }

        var parts = new List<string>();
        // Each enumerated ManagementObject is disposed after its iteration through using (v).
        using (var vol = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceID, DriveLetter FROM Win32_EncryptableVolume")))
        using (var cVols = vol.Get())
            foreach (ManagementObject v in cVols) using (v)
            {
                var letter = v["DriveLetter"] as string;
                if (string.IsNullOrEmpty(letter)) continue;                 // volumes without a drive letter are skipped
                var stateTxt = "?"; var encTxt = "";

                try
                {
                    // ProtectionStatus 1 means on and 0 means off; any other value is unknown, and
                    // if the call throws, stateTxt keeps "?".
                    var ret = v.InvokeMethod("GetProtectionStatus", null, null);
                    stateTxt = Convert.ToUInt32(ret["ProtectionStatus"]) switch { 1 => "Đang bật", 0 => "Tắt", _ => "Không rõ" };
                }
                catch (Exception ex) { Diag.Log("OS", "Warn", $"BitLocker {letter} GetProtectionStatus: " + Diag.Reason(ex), ex); }

                try
                {
                    // The method's parameter object has to be fetched and PrecisionFactor set
                    // before GetConversionStatus is invoked.
                    var cg = v.GetMethodParameters("GetConversionStatus"); cg["PrecisionFactor"] = 0u;
                    var cr = v.InvokeMethod("GetConversionStatus", cg, null);
                    var cs = Convert.ToUInt32(cr["ConversionStatus"]);
                    string[] enc = { "đã giải mã hoàn toàn", "đã mã hóa hoàn toàn", "đang mã hóa", "đang giải mã", "mã hóa tạm dừng", "giải mã tạm dừng" };
                    // ConversionStatus indexes enc in order 0 to 5; a value of 6 or higher leaves
                    // encTxt empty, so only the protection state is shown.
                    if (cs < enc.Length) encTxt = " - " + enc[cs];
                }
                catch (Exception ex) { Diag.Log("OS", "Warn", $"BitLocker {letter} GetConversionStatus: " + Diag.Reason(ex), ex); }

                parts.Add(letter + " " + stateTxt + encTxt);
            }
        // When no volume has a drive letter, no BitLocker row is written.
        if (parts.Count > 0) Put("os", "Bảo mật", "sec", "BitLocker", string.Join("   ,   ", parts));
    }

    // ---------- Âm thanh ----------
    private void Multimedia()
    {
        // Every sound adapter goes to both the summary and the multimedia pages.
        foreach (var so in Wmi.Query("Win32_SoundDevice", "root\\cimv2", null, "Audio"))
            Put(new[] { "sum", "mm" }, "Loa & Micro", "audio", "Bộ điều hợp âm thanh", so.S("Name"), sum: true);
        // PnP AudioEndpoint lists the capture/render endpoints; the kind is guessed from the friendly name.
        var seenAudio = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // seenAudio drops repeated endpoint names, ignoring case, and empty names are skipped, so
        // each endpoint appears once.
        foreach (var so in Wmi.Query("Win32_PnPEntity", "root\\cimv2", "PNPClass='AudioEndpoint' AND Status='OK'", "Audio", "Name", all: true))
        {
            var n = so.S("Name"); if (n.Length == 0 || !seenAudio.Add(n)) continue;
            // The microphone test runs first, so a name matching both patterns is classed as
            // Micro; a name matching neither falls back to a generic audio device.
            var kind = Regex.IsMatch(n, @"(?i)micro|mic\b|array") ? "Micro"
                     : Regex.IsMatch(n, @"(?i)speaker|headphone|loa|tai nghe|headset") ? "Loa / Tai nghe" : "Thiết bị âm thanh";
            Put("mm", "Loa & Micro", "audio", kind, n);
        }
        // Default endpoints: which output and which input Windows will actually use.
        foreach (var capture in new[] { false, true })
        {
            // The loop handles output (false) before input (true) and skips a side whose default
            // cannot be read; without format data only the name is shown.
            if (!AudioEndpointFormat.TryReadDefault(capture, out var name, out var fmt)) continue;
            var txt = fmt == null ? name : $"{name}   ·   {fmt.Channels} kênh   ·   {fmt.SampleRate} Hz   ·   {fmt.Bits}-bit";
            Put("mm", "Loa & Micro", "audio", capture ? "Micro mặc định (Windows)" : "Loa mặc định (Windows)", txt);
        }
    }

    // ---------- Bàn phím / Chuột ----------
    private void InputDevices()
    {
        foreach (var so in Wmi.Query("Win32_Keyboard", "root\\cimv2", null, "Input"))
            Put(new[] { "sum", "per" }, "Thiết bị nhập", "key", "Bàn phím", so.S("Name"));
        foreach (var so in Wmi.Query("Win32_PointingDevice", "root\\cimv2", null, "Input"))
            Put(new[] { "sum", "per" }, "Thiết bị nhập", "key", "Chuột", so.S("Name"));
        // Touchscreen, touchpad and pen are picked from the HID class by name.
        var seenIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Unlike audio, de-duplication here is by kind: only the first HID device of each kind is
        // shown, and a name matching no pattern gives a null kind and is skipped.
        foreach (var so in Wmi.Query("Win32_PnPEntity", "root\\cimv2", "PNPClass='HIDClass' AND Status='OK'", "Input", "Name", all: true))
        {
            var n = so.S("Name");
            // "touch ?screen" matches both "Touchscreen" and "Touch Screen"; the word boundaries
            // around pen keep names such as "Open" from matching.
            var kind = Regex.IsMatch(n, @"(?i)touch ?screen") ? "Màn hình cảm ứng"
                     : Regex.IsMatch(n, @"(?i)touch ?pad")     ? "Touchpad"
                     : Regex.IsMatch(n, @"(?i)\bpen\b")        ? "Bút cảm ứng" : null;
            if (kind != null && seenIn.Add(kind))
                Put(new[] { "sum", "per" }, "Thiết bị nhập", "key", kind, n);
        }
        // The touch-point count is only added when it is positive and touch is detected.
        var touchPts = QuickSpecs.MaxTouchPoints();
        if (QuickSpecs.DetectTouch())
            Put("disp", "Cảm ứng", "disp", "Màn hình cảm ứng", "Có" + (touchPts > 0 ? " - tối đa " + touchPts + " điểm chạm" : ""));
    }

    // ---------- BIOS / MB / Chassis (SMBIOS DMI) ----------
    private void Dmi()
    {
        // A sends a row to both the summary and DMI pages; the BIOS date is written only to the
        // DMI page.
        var A = new[] { "sum", "dmi" };
        Put(A, "Chi tiết BIOS", "dmi", "Hãng BIOS",            Sx(_bios, "Manufacturer"));
        Put(A, "Chi tiết BIOS", "dmi", "Phiên bản BIOS",       Sx(_bios, "SMBIOSBIOSVersion"));
        Put("dmi", "Chi tiết BIOS", "dmi", "Ngày BIOS",        _bios?.Dt("ReleaseDate")?.ToString("dd/MM/yyyy"));
        Put(A, "Chi tiết BIOS", "dmi", "Hãng hệ thống",        Sx(_cs,  "Manufacturer"));
        Put(A, "Chi tiết BIOS", "dmi", "Sản phẩm hệ thống",    Sx(_cs,  "Model"));
        Put(A, "Chi tiết BIOS", "dmi", "Phiên bản hệ thống",   Sx(_csp, "Version"));
        Put(A, "Chi tiết BIOS", "dmi", "Số Serial hệ thống (Service Tag)", _tag, warn: true);
        Put(A, "Chi tiết BIOS", "dmi", "UUID hệ thống",        Sx(_csp, "UUID"));
        Put(A, "Chi tiết BIOS", "dmi", "Hãng bo mạch",         Sx(_bb, "Manufacturer"));
        Put(A, "Chi tiết BIOS", "dmi", "Sản phẩm bo mạch",     Sx(_bb, "Product"));
        Put(A, "Chi tiết BIOS", "dmi", "Phiên bản bo mạch",    Sx(_bb, "Version"));
        // A slash-wrapped serial is split into parts, e.g. "/AB12/CN34/" becomes "AB12 / CN34";
        // the length check leaves "/" and "//" unchanged.
        var bbSn = (Sx(_bb, "SerialNumber") ?? "").Trim();
        if (bbSn.StartsWith('/') && bbSn.EndsWith('/') && bbSn.Length > 2)
            bbSn = string.Join(" / ", bbSn.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries));
        Put(A, "Chi tiết BIOS", "dmi", "Số Serial bo mạch",    bbSn);
        Put(A, "Chi tiết BIOS", "dmi", "Hãng vỏ máy",          Sx(_enc, "Manufacturer"));
        Put(A, "Chi tiết BIOS", "dmi", "Phiên bản vỏ máy",     Sx(_enc, "Version"));
        Put(A, "Chi tiết BIOS", "dmi", "Số Serial vỏ máy",     Sx(_enc, "SerialNumber"));
        Put(A, "Chi tiết BIOS", "dmi", "Asset Tag vỏ máy",     Sx(_enc, "SMBIOSAssetTag"));
        Put(A, "Chi tiết BIOS", "dmi", "Loại vỏ máy",          _chassis);
    }

    // ---------- LCD: panel / EDID ----------
    /// <summary>
    /// Reads the raw EDID the OS cached for a display instance
    /// (HKLM\SYSTEM\CurrentControlSet\Enum\&lt;InstanceName minus "_N"&gt;\Device Parameters\EDID).
    /// </summary>
    private static byte[]? GetEdidBytes(string instName)
    {
        try
        {
            // The trailing "_N" instance suffix is removed, e.g. "X\Y\Z_0" becomes "X\Y\Z",
            // because the Enum key path has no such suffix.
            var prefix = Regex.Replace(instName ?? "", @"_\d+$", "");
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + prefix + @"\Device Parameters");
            return k?.GetValue("EDID") as byte[];
        }
        catch (Exception ex) { Diag.Log("Display", "Warn", "Đọc EDID registry lỗi: " + Diag.Reason(ex), ex); return null; }
    }

    /// <summary>
    /// Walks the four descriptor blocks at EDID 0x36/0x48/0x5A/0x6C and decodes the text
    /// descriptors: tag 0xFC (display product name), tag 0xFE (unspecified text, collected
    /// as part numbers) and tag 0xFF (serial). Other descriptors and blank text are skipped.
    /// </summary>
    private static void EdidDescriptorStrings(byte[]? e, out string monName, out string partNo, out string serial)
    {
        monName = "";
        partNo = "";
        serial = "";
        // Input shorter than the 128-byte base block returns three empty strings.
        if (e == null || e.Length < 128) return;
        var plusModels = new List<string>();
        foreach (var off in new[] { 0x36, 0x48, 0x5A, 0x6C })
        {
            // off + 17 is the last byte of the 18-byte descriptor, so a descriptor that would run
            // past the data ends the walk.
            if (off + 17 >= e.Length) break;
            // Display descriptors start with three zero bytes; a detailed timing block starts
            // with its non-zero pixel-clock word, so it is never misread as a tag.
            if (!(e[off] == 0 && e[off + 1] == 0 && e[off + 2] == 0)) continue;
            var tag = e[off + 3];
            if (tag != 0xFC && tag != 0xFE && tag != 0xFF) continue;  // 0xFC display name, 0xFE text, 0xFF serial string
            var sb = new System.Text.StringBuilder();
            // Up to 13 payload bytes are read; 0x0A or 0x00 ends the text, and other non-printable
            // bytes are dropped.
            for (var i = off + 5; i <= off + 17; i++)
            {
                var ch = e[i];
                if (ch == 0x0A || ch == 0x00) break;
                if (ch >= 0x20 && ch < 0x7F) sb.Append((char)ch);
            }
            var name = sb.ToString().Trim();
            if (name.Length == 0) continue;
            // A later descriptor of the same tag overwrites monName or serial, while 0xFE texts
            // accumulate and Distinct removes duplicates.
            if (tag == 0xFC) monName = name;
            else if (tag == 0xFE) plusModels.Add(name);
            else serial = name;
        }
        partNo = string.Join(" / ", plusModels.Distinct());
    }

    /// <summary>
    /// True if the name is empty or a generic placeholder rather than the panel's own model.
    /// </summary>
    private static bool IsGenericMonitorName(string n)
        => string.IsNullOrWhiteSpace(n) ||
           Regex.IsMatch(n.Trim(), @"^(generic\s+(pnp\s+)?monitor|default\s+monitor|lcd(\s+monitor)?|monitor|digital\s+flat\s+panel|internal\s+display|built-?in\s+display)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Known depths get a colour count; any other positive value gives "N-bit", and zero or a
    /// negative value gives an empty string.
    /// </summary>
    private static string FmtBitDepth(int bits) => bits switch
    {
        6 => "6-bit (262 nghìn màu)", 8 => "8-bit (16.7 triệu màu)", 10 => "10-bit (1.07 tỷ màu)",
        12 => "12-bit (68.7 tỷ màu)", 14 => "14-bit (4.4 nghìn tỷ màu)", 16 => "16-bit (281 nghìn tỷ màu)",
        _ => bits > 0 ? bits + "-bit" : ""
    };

    internal static string SourceDomainLabel(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return "";
        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) && host.Length > 4 ? host[4..] : host;
    }

    /// <summary>
    /// Marketing name of common resolutions; others fall back to WxH.
    /// </summary>
    private static string ResLabel(int w, int h)
    {
        if (w <= 0 || h <= 0) return "";

        // Only exact pairs are named, e.g. 1920x1080 gives FHD, while 2560x1080 falls through to
        // "2560x1080".
        if ((w == 1280 && h == 720) || (w == 1366 && h == 768)) return "HD";
        if (w == 1600 && h == 900) return "HD+";
        if (w == 1920 && h == 1080) return "FHD";
        if (w == 1920 && h == 1200) return "WUXGA";
        if (w == 2560 && (h == 1440 || h == 1600)) return "QHD";
        if (w == 2880 && h == 1800) return "2.8K";
        if (w == 3200 && h == 1800) return "QHD+";
        if (w == 3000 && h == 2000) return "3K";
        if (w == 3440 && h == 1440) return "UWQHD";
        if (w == 3840 && h == 2160) return "UHD";
        if (w == 3840 && h == 2400) return "WQUXGA";
        return w + "x" + h;
    }

// ---------- NOTEBOOK panel → marketing size ----------

    /// <summary>
    /// Snaps the raw EDID-derived diagonal to the standard marketing size when it falls in
    /// a known band; otherwise uses a size named in the model hint if the raw diagonal agrees
    /// within an inch, else shows the raw diagonal rounded to one decimal.
    /// </summary>
    private static double SnapInches(double rawDiag, string hint)
    {
        // The fixed bands win over any hint; e.g. a raw 15.55 gives 15.6. Values in the gaps, such
        // as 15.85, fall through to the hint check.
        if (rawDiag >= 15.3 && rawDiag <= 15.8) return 15.6;
        if (rawDiag >= 17.0 && rawDiag <= 17.5) return 17.3;
        if (rawDiag >= 13.8 && rawDiag <= 14.2) return 14.0;
        if (rawDiag >= 15.9 && rawDiag <= 16.2) return 16.0;
        if (rawDiag >= 13.1 && rawDiag <= 13.5) return 13.3;

        // A size named in the model hint counts only when the raw diagonal agrees with it.
        var h = hint ?? "";
        // The digit lookarounds stop a pattern from matching inside a longer number. With no raw
        // diagonal, the first matching hint wins unconditionally; otherwise, e.g. a raw 14.9
        // accepts a 15.6 hint because they differ by 0.7.
        foreach (var (pattern, inches) in InchHints)
            if (Regex.IsMatch(h, @"(?<!\d)" + pattern + @"(?!\d)") &&
                (rawDiag <= 0 || Math.Abs(inches - rawDiag) <= 1.0)) return inches;

        // With no band and no agreeing hint, e.g. 18.43 gives 18.4, and a raw value of zero or
        // less gives 0.
        return rawDiag > 0 ? Math.Round(rawDiag, 1) : 0;
    }

    /// <summary>Panel vendor's model prefix placed before a bare numeric panel code.</summary>
    private static string NotebookPrefix(string vendorCode) =>
        (vendorCode ?? "").ToUpperInvariant() switch
        {
            "CMN" or "CMO" or "INX" => "N",
            "BOE" => "NV",
            "AUO" => "B",
            "LGD" => "LP",
            _ => ""
        };

    /// <summary>
    /// Zero words split the array into groups that are then joined with "_", so "ABC\0\0DEF" gives
    /// "ABC_DEF"; blank groups are dropped and null gives "".
    /// </summary>
    private static string DecodeKeepSeparators(ushort[]? a)
    {
        if (a == null) return "";
        var groups = new List<string>();
        var sb = new System.Text.StringBuilder();
        foreach (var w in a)
        {
            if (w == 0) { if (sb.Length > 0) { groups.Add(sb.ToString()); sb.Clear(); } }
            else sb.Append((char)w);
        }
        if (sb.Length > 0) groups.Add(sb.ToString());
        return string.Join("_", groups.Select(x => x.Trim()).Where(x => x.Length > 0));
    }

    /// <summary>
    /// Monitor display name from the panel string: "BOE NV156FHM-N4P" for a plain panel code,
    /// or "vendor panel (Dell part)" when a Dell machine reports "PART5_panel".
    /// </summary>
    private static string BuildMonitorName(string raw, string vendorCode, string vendorName,
                                           string monitorId, bool isDellMachine, out string panelModel, out string oemPart, out string normRaw)
    {
        // normRaw always leaves holding the trimmed input, even on the early return below.
        panelModel = ""; oemPart = ""; normRaw = (raw ?? "").Trim();
        var vc = (vendorCode ?? "").Trim();
        // With no panel string, the vendor name (or the code when the name is empty) is followed
        // by monitorId.
        if (string.IsNullOrWhiteSpace(raw)) return (string.IsNullOrEmpty(vendorName) ? vc : vendorName) + " " + monitorId;
        raw = raw.Trim();
        // Restore the missing underscore (CMN_156BHM → CMN156BHM back to CMN_156BHM) only when
        // the tail is 3 digits + 2-to-4 letters + an optional digit.
        if (isDellMachine && raw.IndexOf('_') < 0)
        {
            // The first five characters become the part and the tail the panel code, e.g.
            // "AB12C140FHD" becomes "AB12C_140FHD".
            var m = Regex.Match(raw, @"^([A-Za-z0-9]{5})(\d{3}[A-Za-z]{2,4}\d?)$");
            if (m.Success) raw = m.Groups[1].Value + "_" + m.Groups[2].Value;
        }
        normRaw = raw;
        if (isDellMachine && raw.IndexOf('_') > 0)
        {
            var parts = raw.Split('_');
            var dellPart = parts[0].Trim();
            var display = string.Join("_", parts.Skip(1)).Trim();
            // The part must be exactly five alphanumerics with a non-empty code after it, e.g.
            // "AB12C_140FHD" with vendor "BOE" gives "BOE NV140FHD (Dell AB12C)"; anything else
            // falls through to the plain handling below.
            if (dellPart.Length == 5 && Regex.IsMatch(dellPart, @"^[A-Za-z0-9]{5}$") && display.Length > 0)
            {
                // A panel code starting with a digit gets the vendor's prefix (127HCM → N127HCM for CMN).
                if (char.IsDigit(display[0])) display = NotebookPrefix(vc) + display;
                panelModel = display;
                oemPart = "Dell " + dellPart;
                return (vc.Length > 0 ? vc + " " : "") + display + " (" + oemPart + ")";
            }
        }
        panelModel = raw;
        // Supplier's own block already carries the vendor code (ATNA45AH08-4, AUO_B140QAN03 …):
        // don't prepend it a second time.
        if (vc.Length > 0 && raw.StartsWith(vc, StringComparison.OrdinalIgnoreCase)) return raw;
        // For example, vendor "AUO" and raw "B140HAN" give "AUO B140HAN".
        return (vc.Length > 0 ? vc + " " : "") + raw;
    }

    private void AttachGoogleIn(string section, string field, string url, string buttonText)
    {
        // Rows are searched in _cur when it is set, else in _out, and the last matching display
        // row receives the link. If IsSafeWebUrl rejects the URL or no row matches, nothing
        // changes.
        if (!InfoRow.IsSafeWebUrl(url)) return;
        var r = (_cur ?? _out).FindLast(x => x.Page == "disp" && x.Section == section && x.Field == field);
        if (r == null) return;
        r.GoogleUrl = url;
        r.GoogleButtonText = buttonText;
    }
}
