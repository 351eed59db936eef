namespace SysInfoWpf.Services;

public static partial class TweakLogic
{
    // Định dạng vùng của tài khoản và cách lấy định dạng mặc định của vùng hiện tại.
    public static Func<string, string?>? LocaleDefault { get; set; } = TweakLocale.Default;
    /// <summary>
    /// Either delegate may be null or may throw. SafeName and SafeDefault guard the calls.
    /// </summary>
    public static Func<string?>? LocaleName { get; set; } = TweakLocale.Name;

    /// <summary>
    /// Region tweaks are recognised by this exact path (see IsLocaleFormat).
    /// </summary>
    public const string Intl = "Control Panel\\International";

    // Tiền tố khóa sao lưu khi đặt định dạng vùng về mặc định.
    public const string OffBackupPrefix = "off:";
}
