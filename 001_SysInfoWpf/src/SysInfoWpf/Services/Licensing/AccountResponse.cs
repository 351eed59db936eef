using System.Collections.Generic;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// What one signed licence-server request (ShopLicenseService.PostAsync) came back with. Every
/// path returns one; a failure leaves Ok2 false and sets ErrorMessage or ErrorCode.
/// </summary>
internal sealed class AccountResponse
{
    /// <summary>A lease came back and was accepted.</summary>
    public bool Ok2;
    /// <summary>The server answered the request (ok flag set); the result code says how.</summary>
    public bool Revoked;
    public string ErrorCode = "";
    public string ErrorMessage = "";
    public string Plan2 = "";
    public int MaxDevices2;
    public int DevicesUsed2;
    public List<string> Devices2 = new List<string>();
}
