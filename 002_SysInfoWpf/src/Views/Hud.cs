using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Short passing notes about the program's own workings, such as how long a dialog took to open.
/// The program has no on-screen overlay for such notes, so each one goes to the diagnostic log.
/// </summary>
internal static class Hud
{
    public static void Message(string text) => Diag.Log("Hud", "Info", text ?? "");
}
