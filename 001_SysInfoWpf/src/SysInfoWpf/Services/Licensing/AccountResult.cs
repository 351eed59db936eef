using System.Collections.Generic;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// Outcome of an account request (key activation, account or Windows sign-in). Failures carry
/// Reason and Message; a success sets Activated.
/// </summary>
public sealed class AccountResult
{
    public bool Activated;
    public string Reason = "";
    public string Message = "";
    public string Plan = "";
    public int MaxDevices;
    public int DevicesUsed;
    public List<string> Devices = new List<string>();
    public string DisplayName = "";
    public string Email = "";

    /// <summary>Read by the key-activation page: the request activated the licence.</summary>
    public bool Ok => Activated;

    /// <summary>Read by the key-activation page: the failure text ("" on success).</summary>
    public string Error => Activated ? "" : Message ?? "";
}
