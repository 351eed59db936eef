namespace SysInfoWpf.Services;

/// <summary>
/// Text of a health reminder card: icon, title, body, the confirm button's text and an optional
/// countdown in seconds that the card runs after the button is pressed (0 = none).
/// </summary>
public readonly record struct HealthCardText(string Icon, string Title, string Body, string? Action, int Countdown = 0);
