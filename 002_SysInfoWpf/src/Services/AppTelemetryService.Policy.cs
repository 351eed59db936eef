namespace SysInfoWpf.Services;

public static partial class AppTelemetryService
{
    /// <summary>The server version policy ("vpolicy": {doc, sig}) arrives with the config response.</summary>
    static partial void OnConfigResponse(string json) => VersionPolicyStore.OnServerResponse(json);
}
