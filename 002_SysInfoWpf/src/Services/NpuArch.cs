using System;
using System.Management;

namespace SysInfoWpf.Services
{
    /// <summary>Kiến trúc NPU suy ra từ Vendor + tên phần cứng (logic thuần để test).</summary>
    public sealed class NpuArch
    {
        public string Vendor = "";
        public string Family = "";
        public string Generation = "";
        public string Platform = "";
        public string Engines = "";
        public int TopsMin;
        public int TopsMax;
        public string Precision = "INT8 · FP16";
        public string Frameworks = "DirectML · ONNX Runtime";

        /// <summary>Copilot+ PC theo Microsoft: NPU ≥ 40 TOPS.</summary>
        public bool CopilotPlus => TopsMax >= 40;

        /// <summary>
        /// TopsMin 0 gives "". 40 and 40 give "40 TOPS"; 10 and 16 give "10–16 TOPS".
        /// </summary>
        public string TopsText => TopsMin > 0
            ? (TopsMin == TopsMax ? $"{TopsMin} TOPS" : $"{TopsMin}–{TopsMax} TOPS")
            : "";

        /// <summary>
        /// Empty Generation or Platform parts are left out, for example Family only gives just the
        /// family name.
        /// </summary>
        public string Display => ($"{Family}{(Generation.Length > 0 ? " · " + Generation : "")}"
                                 + $"{(Platform.Length > 0 ? " (" + Platform + ")" : "")}").Trim();
    }
}
