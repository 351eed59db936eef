namespace SysInfoWpf.Services.Uninstall;

/// <summary>How an antivirus removal tool runs (manifest field "mode").</summary>
internal enum AvToolMode
{
    Gui,
    Silent,
    Captcha,
    SafeMode,
}
