using System.Collections.Generic;

namespace SysInfoWpf.Services.Bloat;

/// <summary>The account / provisioning scope of one Store package, from
/// <see cref="BloatScopePlan.ScanScript"/>.</summary>
public sealed class AppxScopeInfo
{
    /// <summary>The package name (identity name).</summary>
    public string Name { get; init; } = "";
    public string FullName { get; init; } = "";
    /// <summary>Provisioned for new accounts (a provisioned package of the same name exists).</summary>
    public bool Provisioned { get; init; }
    /// <summary>False when the provisioned list could not be read (or came back empty).</summary>
    public bool ProvisionKnown { get; init; }
    /// <summary>Provisioned but not installed for this account.</summary>
    public bool ProvisionedOnly { get; init; }
    /// <summary>Accounts that have it installed; -1 when unknown (not elevated or the query failed).</summary>
    public int AllUsersInstalled { get; init; } = -1;
    public IReadOnlyList<string> ProvisionedNames { get; init; } = System.Array.Empty<string>();
}
