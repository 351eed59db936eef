using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// How the Hibernate and Fast Startup switches of the new-PC setup hang together: Fast Startup needs
/// hibernation, so a plan that turns Hibernate off cannot keep Fast Startup on. Pure, no OS calls.
/// </summary>
public static class NewPcPowerRules
{
    /// <summary>The two switches whose results are read back together after a run.</summary>
    public static readonly IReadOnlySet<string> InteractingIds =
        new HashSet<string>(StringComparer.Ordinal) { "win:hibernate", "win:faststartup" };

    public static (string vi, string en) FastStartupNeedsHibernate =>
        ("Khởi động nhanh cần Ngủ đông: tắt Ngủ đông thì Khởi động nhanh cũng tắt.",
         "Fast Startup needs Hibernate: turning Hibernate off turns Fast Startup off too.");

    /// <summary>True when the user put the Hibernate line in the plan.</summary>
    public static bool HibernateChosen(NewPcTask hibernate) => hibernate is { Selected: true };

    /// <summary>Fast Startup cannot be switched on while the plan turns Hibernate off.</summary>
    public static bool FastStartupOnLocked(bool hibernateChosen, bool hibernateWantOn)
        => hibernateChosen && !hibernateWantOn;

    /// <summary>
    /// The Fast Startup choice the rule forces. With Hibernate planned off, Fast Startup is planned off
    /// too when it was planned on, or when it is left alone but on now. Anything else stays as it is.
    /// </summary>
    public static (bool Changed, bool Selected, bool WantOn) ResolveFastStartup(
        bool hibernateChosen, bool hibernateWantOn, bool fastSelected, bool fastWantOn, bool? fastNow)
    {
        if (!FastStartupOnLocked(hibernateChosen, hibernateWantOn)) return (false, fastSelected, fastWantOn);
        if (fastSelected ? fastWantOn : fastNow == true) return (true, true, false);
        return (false, fastSelected, fastWantOn);
    }

    /// <summary>Whether Hibernate ends up off: the planned choice when the line is picked, else the
    /// current state (unknown counts as on).</summary>
    public static bool BatteryHibernateOff(bool hibernateSelected, bool hibernateWantOn, bool? hibernateNow)
        => hibernateSelected ? !hibernateWantOn : hibernateNow == false;

    /// <summary>
    /// The final read-back of a power switch that reported Present or Success; null when the reading
    /// agrees (or is missing). Hibernate that stays on because Fast Startup was wanted is explained,
    /// anything else that did not move is a failure.
    /// </summary>
    public static NewPcResult? FinalCheck(string id, NewPcState state, bool wantOn, bool? isOn, bool fastWanted)
    {
        if (state is not (NewPcState.Present or NewPcState.Success) || isOn is not bool on || on == wantOn) return null;
        if (id == "win:hibernate" && on && fastWanted)
            return new NewPcResult(NewPcState.NeedsAction, "Ngủ đông vẫn bật vì Khởi động nhanh cần nó",
                "Hibernate stays on because Fast Startup needs it");
        return new NewPcResult(NewPcState.Failed, "đọc lại: trạng thái chưa đổi", "read-back: the state did not change");
    }
}
