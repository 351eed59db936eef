/*
 * Describes one expansion slot and maps its numeric Usage code to availability flags and a status
 * text.
 */
namespace SysInfoWpf.Services
{
    public sealed class ExpansionSlotInfo
    {
        public int    Usage;
        public bool   IsAvailable => Usage == 3;
        public bool   IsInUse     => Usage == 4;
        /// <summary>
        /// Only 3 and 4 set the flags; 5 and 1 get text only, and any other value reads as unknown.
        /// </summary>
        public string UsageText   => Usage switch
        {
            3 => "Khe cắm còn trống",
            4 => "Đang sử dụng",
            5 => "Không khả dụng",
            1 => "Khác",
            _ => "Không rõ trạng thái"
        };
        public string Designation = "";
        public string Tag         = "";
        public string Kind        = "";
    }
}
