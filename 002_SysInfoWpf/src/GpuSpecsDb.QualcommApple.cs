namespace SysInfoWpf;

public static partial class GpuSpecsDb
{
    /// <summary>
    /// Registers the Apple Silicon GPUs (seen when Windows runs in a virtual machine on a Mac and
    /// reports the Apple GPU name). They have no PCI device ids, so they are found by name only.
    /// The Qualcomm Adreno rows are in the embedded table. Figures are Apple's published maximum
    /// GPU core counts, memory bus and bandwidth; FP32 is left empty where Apple gives no number.
    /// </summary>
    private static void AddQualcommApple(Builder t)
    {
        const string Lp5 = "LPDDR5 (bộ nhớ hợp nhất)";
        const string Lp5X = "LPDDR5X (bộ nhớ hợp nhất)";
        Add(t, VendorApple, AppleGpu("Apple M1 GPU", "M1", "5nm (TSMC N5)", 8, 2.6, Lp5, 128, 68.25, false, "APPLE M1"));
        Add(t, VendorApple, AppleGpu("Apple M1 Pro GPU", "M1 Pro", "5nm (TSMC N5)", 16, 5.2, Lp5, 256, 200, false, "APPLE M1 PRO"));
        Add(t, VendorApple, AppleGpu("Apple M1 Max GPU", "M1 Max", "5nm (TSMC N5)", 32, 10.4, Lp5, 512, 400, false, "APPLE M1 MAX"));
        Add(t, VendorApple, AppleGpu("Apple M1 Ultra GPU", "M1 Ultra", "5nm (TSMC N5)", 64, 21.2, Lp5, 1024, 800, false, "APPLE M1 ULTRA"));
        Add(t, VendorApple, AppleGpu("Apple M2 GPU", "M2", "5nm (TSMC N5P)", 10, 3.6, Lp5, 128, 100, false, "APPLE M2"));
        Add(t, VendorApple, AppleGpu("Apple M2 Pro GPU", "M2 Pro", "5nm (TSMC N5P)", 19, 6.8, Lp5, 256, 200, false, "APPLE M2 PRO"));
        Add(t, VendorApple, AppleGpu("Apple M2 Max GPU", "M2 Max", "5nm (TSMC N5P)", 38, 13.6, Lp5, 512, 400, false, "APPLE M2 MAX"));
        Add(t, VendorApple, AppleGpu("Apple M2 Ultra GPU", "M2 Ultra", "5nm (TSMC N5P)", 76, 27.2, Lp5, 1024, 800, false, "APPLE M2 ULTRA"));
        Add(t, VendorApple, AppleGpu("Apple M3 GPU", "M3", "3nm (TSMC N3B)", 10, null, Lp5, 128, 100, true, "APPLE M3"));
        Add(t, VendorApple, AppleGpu("Apple M3 Pro GPU", "M3 Pro", "3nm (TSMC N3B)", 18, null, Lp5, 192, 150, true, "APPLE M3 PRO"));
        Add(t, VendorApple, AppleGpu("Apple M3 Max GPU", "M3 Max", "3nm (TSMC N3B)", 40, null, Lp5, 512, 400, true, "APPLE M3 MAX"));
        Add(t, VendorApple, AppleGpu("Apple M4 GPU", "M4", "3nm (TSMC N3E)", 10, null, Lp5X, 128, 120, true, "APPLE M4"));
        Add(t, VendorApple, AppleGpu("Apple M4 Pro GPU", "M4 Pro", "3nm (TSMC N3E)", 20, null, Lp5X, 256, 273, true, "APPLE M4 PRO"));
        Add(t, VendorApple, AppleGpu("Apple M4 Max GPU", "M4 Max", "3nm (TSMC N3E)", 40, null, Lp5X, 512, 546, true, "APPLE M4 MAX"));
    }
}
