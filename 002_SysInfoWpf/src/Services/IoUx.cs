using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;

namespace SysInfoWpf.Services;

/// <summary>Small cues for keyboard and screen-reader users.</summary>
public static class IoUx
{
    /// <summary>
    /// Tells a screen reader that an action finished, naming it (e.g. a button's automation name),
    /// through the focused element. Nothing happens without a name or a focused element.
    /// </summary>
    public static void Cue(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            if (Keyboard.FocusedElement is UIElement e)
                UIElementAutomationPeer.CreatePeerForElement(e)?.RaiseNotificationEvent(
                    AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent, text, "IoUx.Cue");
        }
        catch (Exception ex) { Diag.Silent("IoUx.cue", ex); }
    }
}
