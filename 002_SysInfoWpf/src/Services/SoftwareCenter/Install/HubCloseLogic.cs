namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// The close-while-busy rule in one place so the window and the page agree: an idle page closes
/// for real; a busy one waits for the operator's explicit choice.
/// </summary>
public static class HubCloseLogic
{
    /// <summary>Map the operator's choice on the busy dialog to the shell action.</summary>
    public static CloseAction Decide(bool busy, CloseChoice choice)
        => !busy ? CloseAction.CloseNow
                 : choice == CloseChoice.RunInBackground ? CloseAction.Hide
                 : choice == CloseChoice.StopAllAndClose ? CloseAction.CloseNow
                 : CloseAction.StayOpen;

    /// <summary>
    /// True when a hidden "keep running" close should now actually finish: hidden and busy →
    /// keep waiting; hidden and idle → close now.
    /// </summary>
    public static bool CloseWhenDrained(bool hiddenInBackground, bool busy)
        => hiddenInBackground && !busy;
}
