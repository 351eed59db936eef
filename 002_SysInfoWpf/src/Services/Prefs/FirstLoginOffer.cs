using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs;

/// <summary>The first-login offer payload: the device's local prefs and the account's synced set.</summary>
public sealed class FirstLoginOffer {
    /// <summary>
    /// The device's own prefs, shown against the account's synced set in Account.
    /// </summary>
    public PrefsDoc Local;
    public PrefsDoc Account;
}

/// <summary>The user's answer: the keep/discard choice plus the per-key keep overrides.</summary>
public sealed class FirstLoginDecision {
    public FirstLoginChoice Choice;
    /// <summary>
    /// Per-key keep overrides that accompany the overall Choice.
    /// </summary>
    public ISet<string> KeepLocalKeys;
}
