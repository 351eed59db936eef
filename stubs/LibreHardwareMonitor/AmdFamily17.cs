// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.PawnIo.AmdFamily17, an MSR reader over a
// PawnIO driver module), which no registry here serves. A plain stand-in: it reaches no driver,
// so every read fails.
namespace LibreHardwareMonitor.PawnIo;

public class AmdFamily17
{
    /// <summary>Reads model-specific register <paramref name="index"/>; false (nothing read) here.</summary>
    public bool ReadMsr(uint index, out uint eax, out uint edx)
    {
        eax = 0;
        edx = 0;
        return false;
    }
}
