namespace SysInfoWpf.Services;

/// <summary>The remote config the server sends (AppTelemetryService.ConfigReceived): sponsor card, notice and update offer.
/// A part the server leaves out is null.</summary>
public sealed class RemoteConfig
{
    public RemoteAdConfig? Ad { get; set; }
    public RemoteNotice? Notice { get; set; }
    public RemoteUpdateInfo? Update { get; set; }
}
