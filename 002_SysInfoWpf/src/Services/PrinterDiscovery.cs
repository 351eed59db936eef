using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Chẩn đoán lỗi máy in mạng “mất sau khi khởi động lại”.
    ///
    /// Nguyên nhân thường gặp: cổng máy in là WSD (không lưu IP cố định) trong khi router cấp IP mới sau restart,
    /// hoặc dịch vụ tìm thiết bị chưa chạy lúc khởi động. Hướng sửa: chuyển sang cổng TCP/IP theo IP hiện tại
    /// + bật/chạy 4 dịch vụ tìm thiết bị kiểu Automatic.
    ///
    /// Mọi giá trị đo truyền từ ngoài vào qua DiscoveryInput → Evaluate() là hàm thuần, test được trên
    /// bất kỳ máy nào ngay cả khi không có máy in mạng thật.
    /// </summary>
    public static class PrinterDiscovery
    {
        /// <summary>4 dịch vụ tìm thiết bị UPnP/SSDP mà máy in mạng phụ thuộc.</summary>
        public static readonly string[] DiscoveryServiceNames = new[] { "fdPHost", "FDResPub", "SSDPSRV", "upnphost" };

        /// <summary>Một dịch vụ đã đọc xong trạng thái + kiểu khởi động.</summary>
        public sealed class DiscoveryServiceState
        {
            public string ServiceName;
            public string DisplayName;
            /// <summary>Dịch vụ có đang Running hay không.</summary>
            public bool Running;

            /// <summary>
            /// Kiểu khởi động: Automatic / Manual / Disabled / Boot / System / Unknown.
            /// "Automatic" là trạng thái chuẩn đề xuất.
            /// </summary>
            public string StartType = "Unknown";
        }

        /// <summary>
        /// Mọi thông số đọc từ máy in + PC, gom vào một chỗ để Evaluate() chạy thuần (không đụng máy thật),
        /// test được trên PC bất kỳ. Việc đọc là của lớp bên ngoài; đây chỉ chứa các giá trị đã đọc.
        /// </summary>
        public sealed class DiscoveryInput
        {
            public bool IsNetwork;
            /// <summary>Cổng đang dùng là WSD (Microsoft Web Services for Devices) — “mất sau restart”.</summary>
            public bool PortIsWsd;
            public bool? StoredAddressReachable;
            public bool? NetworkDiscoveryOn;
            public bool? FilePrinterSharingOn;
            public bool InRegistry;
            public bool ListedInSystem;
            public bool IsOffline;
            public string QueueName = "";
            public string PortName = "";
            public string PortStoredAddress = "";
            public List<DiscoveryServiceState> Services = new List<DiscoveryServiceState>();
        }

        /// <summary>
        /// Kết luận sau khi thu thập xong thông số đọc từ máy in + PC.
        /// AtRisk / ServicesNeedFix / AddressLikelyChanged là các cờ độc lập. MatchesRestartDisappearance
        /// = máy in mạng đã mất sau khởi động lại VÀ có nguyên nhân về đường truyền (cổng WSD, IP đổi,
        /// hoặc dịch vụ tìm thiết bị chưa sẵn sàng).
        /// </summary>
        public sealed class DiscoveryResult
        {
            public bool MatchesRestartDisappearance;
            /// <summary>
            /// Máy in mạng đang online nhưng dễ mất sau khi khởi động lại: WSD, hoặc dịch vụ tìm thiết bị
            /// chưa sẵn sàng. Khác MatchesRestartDisappearance vì chưa bị mất thật.
            /// </summary>
            public bool AtRisk;
            public bool ServicesNeedFix;
            public bool AddressLikelyChanged;
            public string Summary;
            public List<string> Findings = new List<string>();
            public List<string> Recommendations = new List<string>();
        }

        /// <summary>Tên hiển thị của một dịch vụ tìm thiết bị, cho dòng Findings.</summary>
        public static string DiscoveryServiceDisplayName(string serviceName) => serviceName switch
        {
            "fdPHost" => "Function Discovery Provider Host",
            "FDResPub" => "Function Discovery Resource Publication",
            "SSDPSRV" => "SSDP Discovery",
            "upnphost" => "UPnP Device Host",
            _ => serviceName,
        };

        /// <summary>
        /// Quyết định có khớp triệu chứng “mất sau khởi động lại” hay không, rồi tạo Findings +
        /// Recommendations.
        /// </summary>
        public static DiscoveryResult Evaluate(DiscoveryInput input)
        {
            // A null input becomes all defaults. Every flag is false and every optional state
            // unknown, so all four services report "not read", ServicesNeedFix is set, and the
            // summary is the non-network one.
            if (input == null) input = new DiscoveryInput();
            var result = new DiscoveryResult();

            // ---- Cổng máy in ----
            if (input.PortIsWsd)
            {
                result.Findings.Add("Máy in đang dùng cổng " + (string.IsNullOrWhiteSpace(input.PortName) ? "WSD" : input.PortName) + " — WSD không lưu IP cố định, phụ thuộc dịch vụ tìm thiết bị (SSDP/UPnP) nên hay bị “mồ côi” khi router đổi IP/DHCP.");
            }
            else if (!string.IsNullOrWhiteSpace(input.PortName))
            {
                result.Findings.Add("Máy in dùng cổng " + input.PortName + (string.IsNullOrWhiteSpace(input.PortStoredAddress) ? "." : " — địa chỉ lưu trong cổng: " + input.PortStoredAddress + "."));
            }

            // Reachability is reported only for a non-WSD port with a stored address. A WSD port
            // never sets AddressLikelyChanged.
            if (!input.PortIsWsd && !string.IsNullOrWhiteSpace(input.PortStoredAddress))
            {
                // Null means the check was not run. Only an explicit false marks the address as
                // likely changed.
                if (input.StoredAddressReachable == false)
                {
                    result.AddressLikelyChanged = true;
                    result.Findings.Add("Địa chỉ IP lưu trong cổng (" + input.PortStoredAddress + ") hiện KHÔNG tới được — rất có thể máy in đã đổi IP do DHCP (router cấp IP mới).");
                }
                else if (input.StoredAddressReachable == true)
                {
                    result.Findings.Add("Địa chỉ IP lưu trong cổng (" + input.PortStoredAddress + ") vẫn tới được.");
                }
                else
                {
                    result.Findings.Add("Không kiểm tra được khả năng tới được của địa chỉ lưu trong cổng (" + input.PortStoredAddress + ").");
                }
            }

            // ---- Dịch vụ tìm thiết bị ----
            var serviceLookup = new Dictionary<string, DiscoveryServiceState>(StringComparer.OrdinalIgnoreCase);
            // Matching ignores case. Null entries and blank names are skipped, and with duplicate
            // names the last entry wins.
            if (input.Services != null)
            {
                foreach (var service in input.Services)
                {
                    if (service != null && !string.IsNullOrWhiteSpace(service.ServiceName))
                        serviceLookup[service.ServiceName] = service;
                }
            }

            foreach (var serviceName in DiscoveryServiceNames)
            {
                var display = DiscoveryServiceDisplayName(serviceName);
                // A discovery service absent from the input counts as needing a fix, the same as a
                // stopped one.
                if (!serviceLookup.TryGetValue(serviceName, out var svc))
                {
                    result.Findings.Add("Dịch vụ " + display + " (" + serviceName + "): không đọc được trạng thái.");
                    result.ServicesNeedFix = true;
                }
                else if (!svc.Running || (!string.Equals(svc.StartType, "Automatic", StringComparison.OrdinalIgnoreCase) && !string.Equals(svc.StartType, "Auto", StringComparison.OrdinalIgnoreCase)))
                {
                    // This branch runs when the service is stopped or its StartType is neither
                    // "Automatic" nor "Auto". A null StartType lands here and prints as Unknown.
                    result.ServicesNeedFix = true;
                    result.Findings.Add("Dịch vụ " + display + " (" + serviceName + "): " + (svc.Running ? "đang chạy" : "CHƯA CHẠY") + " · StartType = " + (svc.StartType ?? "Unknown") + " — máy in mạng có thể không được tìm thấy sau khởi động.");
                }
                else
                {
                    result.Findings.Add("Dịch vụ " + display + " (" + serviceName + "): đang chạy · Automatic — OK.");
                }
            }

            // ---- Network discovery / File and Printer Sharing ----
            if (input.NetworkDiscoveryOn == false)
                result.Findings.Add("Network discovery đang TẮT — máy tính không tự tìm thiết bị mạng.");
            else if (input.NetworkDiscoveryOn == true)
                result.Findings.Add("Network discovery đang BẬT.");
            else
                result.Findings.Add("Không đọc được trạng thái Network discovery.");

            // The sharing state only adds a finding. It sets no flag and adds no recommendation.
            if (input.FilePrinterSharingOn == false)
                result.Findings.Add("File and Printer Sharing đang TẮT.");
            else if (input.FilePrinterSharingOn == true)
                result.Findings.Add("File and Printer Sharing đang BẬT.");
            else
                result.Findings.Add("Không đọc được trạng thái File and Printer Sharing.");

            // Missing from the system list takes precedence over Offline. A printer that is in the
            // registry, listed and online adds no finding here.
            if (input.InRegistry && !input.ListedInSystem)
                result.Findings.Add("Máy in CÓ trong registry nhưng hệ thống KHÔNG liệt kê — đúng hiện tượng “mất sau khởi động lại”.");
            else if (input.InRegistry && input.IsOffline)
                result.Findings.Add("Máy in có trong registry nhưng đang Offline.");
            else if (!input.InRegistry)
                result.Findings.Add("Máy in KHÔNG có trong registry — chưa từng cài / đã bị gỡ khỏi hệ thống.");

            // ---- Kết luận ----
            bool transportBroken = input.PortIsWsd || result.AddressLikelyChanged || result.ServicesNeedFix;
            // Every condition must hold. Example: network printer, WSD port, in the registry, not
            // listed gives true. The same printer missing from the registry never matches,
            // whatever the port or services.
            result.MatchesRestartDisappearance = input.IsNetwork && transportBroken && input.InRegistry && (input.IsOffline || !input.ListedInSystem);
            // This is false whenever MatchesRestartDisappearance is true, so the two flags never
            // both hold. AddressLikelyChanged is not a cause here; only a WSD port or unready
            // services make an online printer at risk.
            result.AtRisk = input.IsNetwork && !result.MatchesRestartDisappearance && input.ListedInSystem && !input.IsOffline && (input.PortIsWsd || result.ServicesNeedFix);

            // Both flags require IsNetwork, so a non-network printer always gets the third
            // summary.
            if (result.MatchesRestartDisappearance)
                result.Summary = "Windows chưa kịp tìm lại máy in mạng sau khi khởi động (máy in đổi IP, hoặc dịch vụ tìm thiết bị chưa chạy) — mở driver lên là kích hoạt tìm lại nên máy in hiện ra.";
            else if (result.AtRisk)
                result.Summary = "Máy in đang online, nhưng có nguy cơ mất sau khởi động lại (cổng WSD / dịch vụ tìm thiết bị chưa sẵn sàng).";
            else if (!input.IsNetwork)
                result.Summary = "Đây không phải máy in mạng — lỗi “mất sau khởi động lại” kiểu WSD/DHCP không áp dụng.";
            else
                result.Summary = "Không thấy dấu hiệu của lỗi “mất máy in sau khởi động lại” (WSD/DHCP/dịch vụ tìm thiết bị).";

            // Recommendations are independent and appended in this fixed order, so several can
            // appear together.
            if (result.ServicesNeedFix)
                result.Recommendations.Add("Bật + chạy 4 dịch vụ tìm thiết bị (nút “Bật + chạy 4 dịch vụ tìm thiết bị”).");
            if (result.MatchesRestartDisappearance || result.AtRisk)
                result.Recommendations.Add("Bấm “Tìm lại máy in ngay” — khởi động lại spooler + 4 dịch vụ tìm thiết bị + liệt kê lại (bản lập trình của việc “mở driver lên”).");
            if (input.PortIsWsd)
                result.Recommendations.Add("Chuyển cổng WSD → Standard TCP/IP theo IP hiện tại của máy in (xem IP trên màn hình máy in / router). ⚠ Phải đặt IP tĩnh / đặt trước IP (DHCP reservation) cho máy in trên router, không thì IP đổi lại mất tiếp. Giữ cổng cũ, không xóa máy in.");
            if (result.AddressLikelyChanged)
                result.Recommendations.Add("Xác nhận IP hiện tại của máy in (màn hình máy in / router), nhập vào ô “IP hiện tại” rồi bấm “Chuyển sang cổng TCP/IP”.");
            // An unknown Network discovery state gives no recommendation; only an explicit false
            // does.
            if (input.NetworkDiscoveryOn == false)
                result.Recommendations.Add("Bật Network discovery (Settings → Network → Advanced network settings → Network discovery), rồi bấm “Kiểm tra lại”.");

            return result;
        }
    }
}
