using System.Collections.Generic;

namespace SysInfoWpf.Models
{
    public sealed class RamModuleInfo
    {
        /// <summary>
        /// Public fields, not properties, with non-null string defaults.
        /// </summary>
        public int Index;
        public string Locator = "";
        public string CapacityText = "";
        public long SpeedMts;
        public long RunMts;
        public int Rank;
        public bool Ecc;
        public bool Onboard;
        public string Type = "RAM";
        public string Vendor = "";
        public string PartNumber = "";
        public string Form = "";
        public string Voltage = "";
        public string GoogleUrl = "";
        public string Section = "";
        public List<InfoRow> Rows = new();

        // Từng module RAM là MỘT thẻ riêng: tiêu đề = nhà sản xuất + dung lượng + loại + tốc độ
        // (RAM: Corsair 16G DDR4-3200 / SKhynix 16G DDR4-3200); GoogleUrl = URL tra thông số chuẩn.
        public string TypeSpeed => SpeedMts <= 0 ? Type : Type + "-" + SpeedMts;   // "DDR5-4800"
        /// <summary>
        /// Trim drops the leading space when Vendor is empty. Example: Vendor "", CapacityText
        /// "16G", Type "DDR4", SpeedMts 0 gives "16G DDR4".
        /// </summary>
        public string Title => (Vendor + " " + CapacityText + " " + TypeSpeed).Trim();   // "Corsair 16G DDR5-4800"
    }
}
