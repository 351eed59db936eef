/*
 * Two enums naming shop licensing statuses and per-feature licensing modes.
 */
namespace SysInfoWpf.Services.Licensing;

public enum ShopStatusKind
{
    NotActivated,
    Activated,
    Perpetual,
    ClockRollback,
    NotRequired
}

public enum ShopFeatureMode
{
    Free,
    License,
    Off
}
