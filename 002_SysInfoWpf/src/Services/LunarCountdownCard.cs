using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SysInfoWpf.Services;

/// <summary>
/// A countdown / countup card: caption, title, target date, day count,
/// the Mine flag and an icon key.
/// </summary>
public sealed record LunarCountdownCard(string Caption, string Title, DateTime Date, int Days, bool Mine, string Icon);
