namespace SysInfoWpf.Services.Licensing;

public enum FeatureState
{
    Free,
    Licensed,
    Locked,
    ClockRollback,
    Off
}

public static class LicensingHost
{
    /// <summary>
    /// Unset unless the host assigns it; invoke with ?. so logging stays optional.
    /// </summary>
    public static Action<string, string, string, Exception?>? LogSink;

    /// <summary>
    /// Цей шлях для операцій, де exception очікуваний (racy parallel
    /// BaselineRebind/ReloadFromDisk), але поведінка «fail-silent»
    /// необхідна.
    /// </summary>
    public static Action<string, Exception?>? SilentSink;
}
