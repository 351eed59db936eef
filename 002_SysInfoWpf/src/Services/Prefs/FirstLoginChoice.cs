namespace SysInfoWpf.Services.Prefs;

/// <summary>The user's answer to the first-login offer: take the account's settings, keep this PC's, or decide later.</summary>
public enum FirstLoginChoice
{
    Later,
    UseAccount,
    KeepLocal,
}
