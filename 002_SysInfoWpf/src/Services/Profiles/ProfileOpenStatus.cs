namespace SysInfoWpf.Services.Profiles;

/// <summary>Outcome of opening a profile file.</summary>
public enum ProfileOpenStatus
{
    /// <summary>Integrity hash matches.</summary>
    Ok,
    /// <summary>Openable, but the content changed after it was sealed.</summary>
    Modified,
    /// <summary>Openable, but carries no integrity hash.</summary>
    NoIntegrity,
    /// <summary>Openable and unsealed on purpose (not approved by a hash); runs like Ok.</summary>
    Unapproved,
    /// <summary>Written in a newer format than this client reads.</summary>
    NeedsClientUpdate,
    /// <summary>Not a valid profile.</summary>
    Rejected,
}
