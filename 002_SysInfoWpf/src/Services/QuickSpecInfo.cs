using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Thông số máy: CPU/RAM/GPU/màn hình, model và service tag.
/// </summary>
public sealed class QuickSpecInfo
{
    public int Cores, Threads;
    public double? TurboGhz;
    public double RamGB;
    public int RamMts;
    public List<long> RamStickBytes = new();   // kích thước từng thanh RAM (đơn vị byte)
    public bool RamOnboard;                    // RAM hàn bo mạch
    public List<QuickGpu> Gpus = new();
    public double PanelInches;
    public int ResW, ResH, RefreshHz;
    public bool Touch;
    public string PanelType = "";      // "IPS", "OLED", ...
    public bool PanelTypeGuess { get; set; }   // PanelType là ước đoán
    public string PanelKeyword { get; set; } = "";   // từ khoá tìm theo panel
    public string PanelLookupId { get; set; } = "";   // số model panel
    public string ModelName = "";
    public string ServiceTag = "";
    public string Cpu = "";
    public string RamType = "";
}

/// <summary>GPU của máy: Discrete=true là card rời, false là IGP/tích hợp.</summary>
public sealed class QuickGpu
{
    public string Name = "";
    public bool Discrete;

    public QuickGpu() { }

    public QuickGpu(string name, bool discrete) { Name = name ?? ""; Discrete = discrete; }
}
