using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>Error raised by the firewall app-blocker.</summary>
public sealed class FirewallBlockerException : Exception
{
    /// <summary>
    /// The inner exception is optional and may be null.
    /// </summary>
    public FirewallBlockerException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Snapshot of the Windows Firewall profile + service state for the status bar.</summary>
public sealed class FirewallStatusInfo
{
    public bool ServiceRunning;
    public string ServiceState = "";
    public Dictionary<int, bool> FirewallEnabled = new();   // profile -> enabled
    public Dictionary<int, int> DefaultOutbound = new();    // profile -> 0 Block / 1 Allow (computer default)
    /// <summary>
    /// Uses the ProfileDomain/ProfilePrivate/ProfilePublic bits. For example, 6 means Private and
    /// Public are both active.
    /// </summary>
    public int CurrentProfiles;       // bitmask of active profiles
    public bool WhitelistActive;
    public bool BackupExists;
    public string? Error;
}
