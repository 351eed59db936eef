/*
 * Builds a keyboard-test window in code: a drawn 104-key layout (main block, navigation cluster,
 * numpad with lock LEDs) whose key faces light up as physical key events arrive. Each key face is
 * a KeySlot registered in _slots by a code string. The window's PreviewKeyDown/PreviewKeyUp
 * handlers turn each event into one of those codes via ResolvePhysicalCode, and RecordKeyEvent
 * updates the shared _held, _seen and _recent collections. PaintSlot then recolours the face and
 * RefreshStatsUi rewrites the counters, progress bar, rollover figure, history trail and
 * missing-key list from that same state. A timer polls the lock-key toggles for the LEDs, and
 * Deactivated clears held keys because key-ups sent to other windows never arrive here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

public sealed class KeyboardTestWindow : Window
{
    /// <summary>
    /// KeyEventArgs is searched for an "IsExtendedKey" property, public or not, once per type load.
    /// The result is null when no such property exists, and IsExtended then reports false for every
    /// event.
    /// </summary>
    private static readonly PropertyInfo? PropIsExtendedKey = 
        typeof(KeyEventArgs).GetProperty("IsExtendedKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Codes that get the extra "Windows may hold these" note in the missing-key text when any of
    /// them is still unseen.
    /// </summary>
    private static readonly HashSet<string> SystemKeyCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "LWin", "RWin", "PrintScreen", "Apps"
    };

    // Resource keys for the key faces, resolved as DynamicResources so they follow
    // the active theme. The "held" state uses fixed brushes below.
    private const string KeyIdleBg = "SurfaceBrush";
    private const string KeyIdleBorder = "LineStrongBrush";
    private const string KeyIdleFg = "TextBrush";
    private const string KeySubFg = "TextMutedBrush";
    // The green "confirmed tested" state: keeps its own greenish foreground so a
    // confirmed key still reads distinct from the idle key.
    private const string KeyTestedBg = "OkBgBrush";
    private const string KeyTestedBorder = "OkBrush";
    private const string KeyTestedFg = "OkBrush";
    // Excluded keys and the Fn key (handled inside the keyboard, never sent to the
    // OS) use this muted face and are not counted.
    private const string KeyExcludedBg = "NaBgBrush";
    private const string KeyExcludedBorder = "LineStrongBrush";
    private const string KeyExcludedFg = "TextDisabledBrush";
    /// <summary>
    /// Pressed-state brushes are fixed colours assigned as local values. They are frozen once so
    /// every slot can share the same instances.
    /// </summary>
    private static readonly Brush KeyDownBg = Freeze(new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)));
    private static readonly Brush KeyDownBorder = Freeze(new SolidColorBrush(Color.FromRgb(0x03, 0x69, 0xA1)));
    private static readonly Brush KeyDownFg = Brushes.White;

    // Slot geometry: one key unit, the gap between keys, and the row height.
    private const double UnitPx = 54d;
    private const double KeyGap = 6d;
    private const double RowH = 52d;

    /// <summary>
    /// Every drawn key by its code, compared case-insensitively, so "leftshift" and "LeftShift" hit
    /// the same slot. CreateKeySlot fills it, and a later key with the same code would replace the
    /// earlier entry.
    /// </summary>
    private readonly Dictionary<string, KeySlot> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Codes pressed at least once since the last reset. Entries are removed only by ResetTest.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Codes currently down. Its size is the live rollover count, and PaintSlot gives these keys
    /// first priority.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Codes left out of the totals. RecordKeyEvent drops a code from here as soon as that key is
    /// pressed, and every count filters on this set.
    /// </summary>
    private readonly HashSet<string> _excluded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Labels of the most recent presses, oldest first, capped at 12 by RecordKeyEvent.
    /// </summary>
    private readonly Queue<string> _recent = new();

    // UI
    private readonly TextBlock _countBig;
    private readonly TextBlock _countSub;
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _lastKeyBadge;
    private readonly TextBlock _rolloverText;
    private readonly TextBlock _recentTrailText;
    private readonly TextBlock _missingKeysText;
    private readonly Button _btnFullscreen;
    private readonly Ellipse _ledNum;
    private readonly Ellipse _ledCaps;
    private readonly Ellipse _ledScroll;
    private readonly DispatcherTimer _ledTimer;
    /// <summary>
    /// The three saved values below hold the pre-fullscreen window settings while this is true, so
    /// ToggleFullscreen can put them back.
    /// </summary>
    private bool _isFullscreen;
    private WindowStyle _savedStyle;
    private WindowState _savedState;
    private ResizeMode _savedResize;
    /// <summary>
    /// Highest _held.Count seen since the last reset. It only grows until ResetTest zeroes it.
    /// </summary>
    private int _maxRollover;

    /// <summary>
    /// Uses the same filter as RefreshStatsUi: non-Fn, not excluded, and present in _seen.
    /// </summary>
    public int TestedCount =>
        _slots.Values.Count(s => !s.IsFnInfo && !_excluded.Contains(s.Code) && _seen.Contains(s.Code));

    /// <summary>
    /// Every drawn key except the Fn face and excluded codes. Spacer slots are plain Borders and
    /// never enter _slots, so they are not counted.
    /// </summary>
    public int TotalCounted =>
        _slots.Values.Count(s => !s.IsFnInfo && !_excluded.Contains(s.Code));

    /// <summary>
    /// The peak number of keys held at once since the last reset.
    /// </summary>
    public int MaxRollover => _maxRollover;

    /// <summary>
    /// Freezes when possible and returns the same brush, so it can wrap a brush creation inline.
    /// </summary>
    private static Brush Freeze(Brush b)
    {
        if (b.CanFreeze) b.Freeze();
        return b;
    }

    /// <summary>
    /// Builds the whole visual tree in code. The DockPanel gets the header and status card docked
    /// top and the missing-keys card docked bottom, and the keyboard Viewbox is added last so it
    /// fills the remaining space. Handlers are wired at the end, after every slot exists.
    /// </summary>
    public KeyboardTestWindow()
    {
        // Title text is fixed here and not switched with the language check used in
        // RefreshStatsUi.
        Title = "EVVOVO Tools — Kiểm tra bàn phím (Full 104 phím)";
        Width = 1320;
        Height = 800;
        MinWidth = 1020;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;

        // Surface colours come from theme resources via the Res helpers.
        SetResourceReference(BackgroundProperty, "WindowBgBrush");
        // Resource references rather than local brushes, so the window recolours when the theme
        // dictionary changes.
        SetResourceReference(ForegroundProperty, KeyIdleFg);
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        // The window itself must accept focus, because Loaded calls Keyboard.Focus(this) to
        // receive key events.
        Focusable = true;

        var root = new DockPanel { Margin = new Thickness(24, 18, 24, 18) };
        Content = root;

        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var titleStack = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(new TextBlock
        {
            Text = "Kiểm tra bàn phím & Độ nhạy phím (Rollover)",
            FontSize = 22,
            FontWeight = FontWeights.Bold
        });
        titleRow.Children.Add(new SysInfoWpf.Controls.HelpDot { Key = "tools.kbwin", Margin = new Thickness(10, 4, 0, 0) });
        titleStack.Children.Add(titleRow);
        var subtitle = new TextBlock
        {
            Text = "Bấm lần lượt từng phím trên máy: phím đang nhấn sáng xanh dương đậm, thả ra giữ màu xanh lá (đã nhận). Phím Esc cũng được tính điểm — bấm nút Đóng ở góc phải khi kiểm tra xong.",
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        };
        // Res is used instead of a local Foreground so the muted colour follows theme changes.
        Res(subtitle, TextBlock.ForegroundProperty, KeySubFg);
        titleStack.Children.Add(subtitle);
        header.Children.Add(titleStack);

        var topBtns = new WrapPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(topBtns, 1);
        header.Children.Add(topBtns);

        // The fullscreen button is kept in a field because ToggleFullscreen swaps its caption.
        _btnFullscreen = MakeTopButton("⛶ Toàn màn hình");
        var btnReset = MakeTopButton("↺ Làm lại");
        var btnClose = MakeTopButton("✕ Đóng", primary: true);

        _btnFullscreen.Click += (_, _) => ToggleFullscreen();
        btnReset.Click += (_, _) => ResetTest();
        // Close is the only in-window exit, because Esc is captured as a test key and never closes
        // the window.
        btnClose.Click += (_, _) => Close();

        topBtns.Children.Add(_btnFullscreen);
        topBtns.Children.Add(btnReset);
        topBtns.Children.Add(btnClose);

        var statusCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 0, 0, 12)
        };
        statusCard.SetResourceReference(Border.BackgroundProperty, KeyIdleBg);
        statusCard.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        DockPanel.SetDock(statusCard, Dock.Top);
        root.Children.Add(statusCard);

        // Column layout for the status card: count (auto), progress bar (fixed 220), last-key
        // badge (auto), rollover (auto), and the history trail taking the remaining width.
        var statusGrid = new Grid();
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusCard.Child = statusGrid;

        // Count block
        var countStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        // Placeholder only; RefreshStatsUi overwrites it with the real tested/total figure on
        // Loaded.
        _countBig = new TextBlock { Text = $"0/{104}", FontSize = 24, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Bottom };
        _countSub = new TextBlock { Text = " phím đã nhận", FontSize = 13, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4, 0, 0, 0) };
        _countBig.SetResourceReference(TextBlock.ForegroundProperty, KeyIdleFg);
        _countSub.SetResourceReference(TextBlock.ForegroundProperty, KeySubFg);
        countStack.Children.Add(_countBig);
        countStack.Children.Add(_countSub);
        statusGrid.Children.Add(countStack);

        // Emerald/green progress bar: a confirmed-test accent.
        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 22, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81))
        };
        Grid.SetColumn(_progressBar, 1);
        statusGrid.Children.Add(_progressBar);

        // Last key badge
        var lastKeyStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 22, 0) };
        var lastKeyLabel = new TextBlock { Text = "Phím vừa bấm: ", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        lastKeyLabel.SetResourceReference(TextBlock.ForegroundProperty, KeySubFg);
        lastKeyStack.Children.Add(lastKeyLabel);

        // Last-key badge chip: accent-soft face with accent-coloured text.
        var badgeChrome = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            BorderThickness = new Thickness(1),
        };
        badgeChrome.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        badgeChrome.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        // The badge shows either "Label (Code)", the bare code for keys with no slot, or the
        // prompt set by a mouse click on a face.
        _lastKeyBadge = new TextBlock
        {
            Text = "—",
            FontFamily = new FontFamily("Consolas, Segoe UI"),
            FontWeight = FontWeights.Bold,
            FontSize = 13.5
        };
        _lastKeyBadge.SetResourceReference(TextBlock.ForegroundProperty, "AccentDarkBrush");
        badgeChrome.Child = _lastKeyBadge;
        lastKeyStack.Children.Add(badgeChrome);

        Grid.SetColumn(lastKeyStack, 2);
        statusGrid.Children.Add(lastKeyStack);

        // Rollover block
        _rolloverText = new TextBlock
        {
            Text = "Đang giữ: 0 phím (Tối đa: 0)",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 22, 0)
        };
        Grid.SetColumn(_rolloverText, 3);
        statusGrid.Children.Add(_rolloverText);

        // Recent trail (trailing trimmed text): muted secondary text.
        _recentTrailText = new TextBlock
        {
            Text = "Lịch sử: —",
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _recentTrailText.SetResourceReference(TextBlock.ForegroundProperty, KeySubFg);
        Grid.SetColumn(_recentTrailText, 4);
        statusGrid.Children.Add(_recentTrailText);

        // Missing keys card
        var missingCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 12, 0, 0)
        };
        missingCard.SetResourceReference(Border.BackgroundProperty, KeyIdleBg);
        missingCard.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // Docked bottom before the Viewbox is added, so it keeps its natural height and the
        // keyboard takes what is left.
        DockPanel.SetDock(missingCard, Dock.Bottom);
        root.Children.Add(missingCard);

        var footStack = new StackPanel();
        missingCard.Child = footStack;

        _missingKeysText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 20
        };
        footStack.Children.Add(_missingKeysText);

        var hintBits = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };

        var fnBadge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 10, 0),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Uses theme keys so the badge follows theme changes like the rest of the card.
        PaintFace(fnBadge, "SectionBgBrush", "LineBrush");
        var fnText = new TextBlock
        {
            Text = "Fn: xử lý nội bộ trong mạch phím (không gửi mã phím lên HĐH)",
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold
        };
        Res(fnText, TextBlock.ForegroundProperty, KeySubFg);
        fnBadge.Child = fnText;
        DockPanel.SetDock(fnBadge, Dock.Left);
        hintBits.Children.Add(fnBadge);

        var tip = new TextBlock
        {
            Text = "Mẹo: Kể cả khi tắt NumLock, EVVOVO vẫn tự phân biệt đúng cụm phím số Numpad và cụm điều hướng. Phím PrtSc được ghi nhận ngay khi nhả phím.",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Res(tip, TextBlock.ForegroundProperty, KeySubFg);
        hintBits.Children.Add(tip);
        footStack.Children.Add(hintBits);

        // Keyboard stage
        var stageViewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        root.Children.Add(stageViewbox);

        var stageFrame = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 16, 18, 18),
            BorderThickness = new Thickness(1.5, 1.5, 1.5, 4.0)
        };
        PaintFace(stageFrame, "TrackBrush", "LineStrongBrush");
        stageViewbox.Child = stageFrame;

        var stageRow = new StackPanel { Orientation = Orientation.Horizontal };
        stageFrame.Child = stageRow;

        stageRow.Children.Add(BuildMainBlock());

        var navBlock = BuildNavBlock();
        navBlock.Margin = new Thickness(16, 0, 0, 0);
        stageRow.Children.Add(navBlock);

        // The LED ellipses come back through out parameters straight into the readonly fields,
        // which is allowed because this runs inside the constructor.
        var numpadBlock = BuildNumpadBlock(out _ledNum, out _ledCaps, out _ledScroll);
        numpadBlock.Margin = new Thickness(16, 0, 0, 0);
        stageRow.Children.Add(numpadBlock);

        // Preview (tunnelling) handlers see keys before any child control. Marking them handled
        // also stops Tab from moving focus and Alt from activating menus while testing.
        PreviewKeyDown += KeyWasPressed;
        PreviewKeyUp += KeyWasReleased;
        // Key-ups released while another window is active never reach this one, so everything held
        // is cleared on deactivation to avoid stuck "pressed" keys.
        Deactivated += (_, _) => ReleaseAllHeld();

        // Lock states can change without a key event reaching this window, for example while it is
        // inactive, so the LEDs are also polled every 250 ms.
        _ledTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _ledTimer.Tick += (_, _) => UpdateLockLeds();
        Loaded += (_, _) =>
        {
            UpdateLockLeds();
            _ledTimer.Start();
            RefreshStatsUi();

            // Bring the window forward and take keyboard focus when it opens, so we
            // don't depend on the parent page having (or losing) foreground focus.
            // The PreviewKeyDown/Up handlers already live on this window.
            Activate();
            Keyboard.Focus(this);
        };
        // Stops the polling so the timer no longer ticks for a closed window.
        Closed += (_, _) => _ledTimer.Stop();
    }

    // Surface/border/foreground colours resolve through theme resources.
    private static void Res(FrameworkElement el, DependencyProperty prop, string key) =>
        el.SetResourceReference(prop, key);

    /// <summary>
    /// Sets background and border as resource references, which replaces any local brush PaintSlot
    /// assigned for the held state.
    /// </summary>
    private static void PaintFace(Border face, string bgKey, string borderKey)
    {
        face.SetResourceReference(Border.BackgroundProperty, bgKey);
        face.SetResourceReference(Border.BorderBrushProperty, borderKey);
    }

    /// <summary>
    /// Buttons are non-focusable so Space or Enter pressed during the test can never trigger Reset
    /// or Close through keyboard focus. A primary button takes the "PrimaryButton" style from
    /// resources.
    /// </summary>
    private static Button MakeTopButton(string content, bool primary = false)
    {
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(13, 8, 13, 8),
            MinHeight = 36,
            Margin = new Thickness(0, 0, 8, 6),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Focusable = false,
            Cursor = Cursors.Hand
        };
        if (primary)
            b.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        return b;
    }

    /// <summary>
    /// Width of a key spanning a number of units includes the gaps it would cover. For example, 2
    /// units gives 2×54 + 1×6 = 114, 1.5 gives 81 + 3 = 84, and a 0.5 spacer gives 27 − 3 = 24.
    /// </summary>
    private static double CalcWidth(double units) => Math.Round(units * UnitPx + (units - 1) * KeyGap);

    // --- Keyboard blocks ---

    private FrameworkElement BuildMainBlock()
    {
        // A vertical StackPanel gives each row just its natural height, so the
        // rows stack cleanly top-to-bottom.
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        // Function row. Empty codes become blank spacers, so Esc, the F-key groups and the
        // half-unit gaps line up by width alone.
        stack.Children.Add(BuildFlexRow(new[]
        {
            ("Escape", "Esc", "", 1), ("", "", "", 1), 
            ("F1", "F1", "", 1), ("F2", "F2", "", 1), ("F3", "F3", "", 1), ("F4", "F4", "", 1), ("", "", "", 0.5),
            ("F5", "F5", "", 1), ("F6", "F6", "", 1), ("F7", "F7", "", 1), ("F8", "F8", "", 1), ("", "", "", 0.5),
            ("F9", "F9", "", 1), ("F10", "F10", "", 1), ("F11", "F11", "", 1), ("F12", "F12", "", 1)
        }, isFunctionRow: true));
        // Number row. The explicit tuple type is needed here because the first element's Units
        // value is an int literal, and the array's element type must still be double.
        stack.Children.Add(BuildFlexRow(new (string, string, string, double)[]
        {
            ("Oem3", "`", "~", 1), ("D1", "1", "!", 1), ("D2", "2", "@", 1), ("D3", "3", "#", 1), ("D4", "4", "$", 1),
            ("D5", "5", "%", 1), ("D6", "6", "^", 1), ("D7", "7", "&", 1), ("D8", "8", "*", 1), ("D9", "9", "(", 1),
            ("D0", "0", ")", 1), ("OemMinus", "-", "_", 1), ("OemPlus", "=", "+", 1), ("Back", "⌫ Backspace", "", 2)
        }));
        stack.Children.Add(BuildFlexRow(new[]
        {
            ("Tab", "Tab ⇥", "", 1.5), ("Q", "Q", "", 1), ("W", "W", "", 1), ("E", "E", "", 1), ("R", "R", "", 1),
            ("T", "T", "", 1), ("Y", "Y", "", 1), ("U", "U", "", 1), ("I", "I", "", 1), ("O", "O", "", 1),
            ("P", "P", "", 1), ("OemOpenBrackets", "[", "{", 1), ("Oem6", "]", "}", 1), ("Oem5", "\\", "|", 1.5)
        }));
        // The "_" sub-label on F and J draws a small tic bar instead of text (see CreateKeySlot).
        stack.Children.Add(BuildFlexRow(new[]
        {
            ("Capital", "Caps Lock", "", 1.75), ("A", "A", "", 1), ("S", "S", "", 1), ("D", "D", "", 1), ("F", "F", "_", 1),
            ("G", "G", "", 1), ("H", "H", "", 1), ("J", "J", "_", 1), ("K", "K", "", 1), ("L", "L", "", 1),
            ("Oem1", ";", ":", 1), ("Oem7", "'", "\"", 1), ("Enter", "↵ Enter", "", 2.25)
        }));
        stack.Children.Add(BuildFlexRow(new[]
        {
            ("LeftShift", "⇧ Shift", "", 2.25), ("Z", "Z", "", 1), ("X", "X", "", 1), ("C", "C", "", 1), ("V", "V", "", 1),
            ("B", "B", "", 1), ("N", "N", "", 1), ("M", "M", "", 1), ("OemComma", ",", "<", 1), ("OemPeriod", ".", ">", 1),
            ("Oem2", "/", "?", 1), ("RightShift", "⇧ Shift", "", 2.75)
        }));
        // "__Fn" is the only code CreateKeySlot treats as the informational Fn face: muted, not
        // clickable, not counted. Key events can never resolve to that code.
        stack.Children.Add(BuildFlexRow(new[]
        {
            ("LeftCtrl", "Ctrl", "", 1.25), ("__Fn", "Fn", "", 1), ("LWin", "Win", "", 1.15),
            ("LeftAlt", "Alt", "", 1.15), ("Space", "Space", "", 5.7), ("RightAlt", "Alt", "", 1.15),
            ("RWin", "Win", "", 1.15), ("Apps", "Menu", "", 1.15), ("RightCtrl", "Ctrl", "", 1.3)
        }, isLastRow: true));

        return stack;
    }

    /// <summary>
    /// Builds the six rows of the navigation cluster so they align with the main block's six rows.
    /// The function-level row uses the 10 px bottom margin, the others 6 px, and the arrow rows sit
    /// at the bottom.
    /// </summary>
    private Border BuildNavBlock()
    {
        // Vertical StackPanel, as in BuildMainBlock.
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        
        // System row
        stack.Children.Add(BuildFlexRow(new (string, string, string, double)[]
        {
            ("PrintScreen", "PrtSc", "", 1), ("Scroll", "ScrLk", "", 1), ("Pause", "Pause", "", 1)
        }, isFunctionRow: true));

        // Nav top row
        stack.Children.Add(BuildFlexRow(new (string, string, string, double)[]
        {
            ("Insert", "Ins", "", 1), ("Home", "Home", "", 1), ("PageUp", "PgUp", "", 1)
        }));
        stack.Children.Add(BuildFlexRow(new (string, string, string, double)[]
        {
            ("Delete", "Del", "", 1), ("End", "End", "", 1), ("PageDown", "PgDn", "", 1)
        }));

        // Blank separator row matching numpad level
        stack.Children.Add(new Border { Height = RowH, Margin = new Thickness(0, 0, 0, 6) });

        // Arrow rows
        stack.Children.Add(BuildFlexRow(new (string, string, string, double)[]
        {
            ("", "", "", 1), ("Up", "↑", "", 1), ("", "", "", 1)
        }));
        stack.Children.Add(BuildFlexRow(new (string, string, string, double)[]
        {
            ("Left", "←", "", 1), ("Down", "↓", "", 1), ("Right", "→", "", 1)
        }, isLastRow: true));

        var wrap = new Border();
        wrap.Child = stack;
        return wrap;
    }

    /// <summary>
    /// Builds the numpad stack so its height matches the other blocks: the LED panel (52 + 10
    /// margin) stands in for the function row, and the grid rows of 58 = 52 + 6 gap carry the
    /// inter-row spacing. The total is 62 + 4×58 + 52 = 346, the same as six main-block rows with
    /// their margins.
    /// </summary>
    private Border BuildNumpadBlock(out Ellipse ledNum, out Ellipse ledCaps, out Ellipse ledScroll)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical };

        // LED panel — sits in the empty level that matches the system row.
        var ledContainer = new Border
        {
            Height = RowH,
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 0, 12, 0)
        };
        PaintFace(ledContainer, "Surface2Brush", "LineStrongBrush");

        // Three equal columns, one per lock indicator, in the order NUM, CAPS, SCR.
        var ledGrid = new UniformGrid { Columns = 3, VerticalAlignment = VerticalAlignment.Center };
        ledContainer.Child = ledGrid;

        ledGrid.Children.Add(MakeLedIndicator("NUM", out ledNum));
        ledGrid.Children.Add(MakeLedIndicator("CAPS", out ledCaps));
        ledGrid.Children.Add(MakeLedIndicator("SCR", out ledScroll));

        stack.Children.Add(ledContainer);

        var grid = new Grid();
        // Keypad grid: 5 rows by 4 columns; the last column holds the tall + and
        // Enter keys.
        for (int r = 0; r < 5; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(r < 4 ? 58 : RowH) });
        // The first three columns are 60 = 54 + 6 so the right gap of each key fits inside its
        // cell, and the last column is just the key width.
        for (int c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c < 3 ? 60 : UnitPx) });

        AddGridKey(grid, "NumLock", "Num", "Lock", 0, 0, 1, 1, isNumpad: true);
        AddGridKey(grid, "Divide", "/", "", 0, 1, 1, 1, isNumpad: true);
        AddGridKey(grid, "Multiply", "*", "", 0, 2, 1, 1, isNumpad: true);
        AddGridKey(grid, "Subtract", "−", "", 0, 3, 1, 1, isNumpad: true);

        AddGridKey(grid, "NumPad7", "7", "Home", 1, 0, 1, 1, isNumpad: true);
        AddGridKey(grid, "NumPad8", "8", "↑", 1, 1, 1, 1, isNumpad: true);
        AddGridKey(grid, "NumPad9", "9", "PgUp", 1, 2, 1, 1, isNumpad: true);
        // Add spans two rows, so AddGridKey makes it 52×2 + 6 = 110 px tall.
        AddGridKey(grid, "Add", "+", "", 1, 3, 2, 1, isNumpad: true);

        AddGridKey(grid, "NumPad4", "4", "←", 2, 0, 1, 1, isNumpad: true);
        AddGridKey(grid, "NumPad5", "5", "_", 2, 1, 1, 1, isNumpad: true);
        AddGridKey(grid, "NumPad6", "6", "→", 2, 2, 1, 1, isNumpad: true);

        AddGridKey(grid, "NumPad1", "1", "End", 3, 0, 1, 1, isNumpad: true);
        AddGridKey(grid, "NumPad2", "2", "↓", 3, 1, 1, 1, isNumpad: true);
        AddGridKey(grid, "NumPad3", "3", "PgDn", 3, 2, 1, 1, isNumpad: true);
        // The numpad Enter code matches what ResolvePhysicalCode returns for an extended Return.
        AddGridKey(grid, "NumpadEnter", "Enter", "↵", 3, 3, 2, 1, isNumpad: true);

        // Spans two columns, so its width is CalcWidth(2) = 114, which fits the two 60 px cells it
        // covers.
        AddGridKey(grid, "NumPad0", "0", "Ins", 4, 0, 1, 2, isNumpad: true);
        AddGridKey(grid, "Decimal", ".", "Del", 4, 2, 1, 1, isNumpad: true);

        stack.Children.Add(grid);

        var wrap = new Border();
        wrap.Child = stack;
        return wrap;
    }

    /// <summary>
    /// Returns the labelled LED and hands back the ellipse so UpdateLockLeds can recolour it. The
    /// initial fill is the same colour UpdateLockLeds uses for "off".
    /// </summary>
    private static StackPanel MakeLedIndicator(string label, out Ellipse dot)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // Off-state LED: a neutral mid-slate so the off/on contrast reads
        // in both light and dark themes.
        dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        };
        panel.Children.Add(dot);

        var text = new TextBlock
        {
            Text = label,
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Res(text, TextBlock.ForegroundProperty, KeySubFg);
        panel.Children.Add(text);
        return panel;
    }

    // The caller marks the last (bottom) row explicitly, which gets no bottom margin.
    private StackPanel BuildFlexRow((string Code, string Label, string Sub, double Units)[] items, bool isFunctionRow = false, bool isLastRow = false)
    {
        // Bottom spacing per row: none for the last row, 10 px under the function row, 6 px
        // otherwise. The nav and numpad blocks copy these figures to stay aligned.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, isLastRow ? 0 : (isFunctionRow ? 10 : 6))
        };

        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i];
            double w = CalcWidth(item.Units);
            // Each item except the last in the row gets a 6 px right margin, matching the KeyGap
            // built into CalcWidth.
            var thickness = new Thickness(0, 0, i < items.Length - 1 ? 6 : 0, 0);

            // An empty code makes a blank Border of the same footprint, which keeps the layout but
            // creates no slot.
            if (string.IsNullOrEmpty(item.Code))
            {
                row.Children.Add(new Border { Width = w, Height = RowH, Margin = thickness });
            }
            else
            {
                // Only key slots enter _slots (via CreateKeySlot), and the face is added to the
                // row here.
                var slot = CreateKeySlot(item.Code, item.Label, item.Sub, w, RowH, thickness, false);
                row.Children.Add(slot.Face);
            }
        }
        return row;
    }

    /// <summary>
    /// Places one numpad key in the keypad grid and sizes it to fill its span minus the trailing
    /// gap.
    /// </summary>
    private void AddGridKey(Grid grid, string code, string label, string sub, int row, int col, int rowSpan, int colSpan, bool isNumpad)
    {
        double w = colSpan == 1 ? UnitPx : CalcWidth(colSpan);
        // A multi-row key covers the gaps between the rows it spans. With rowSpan 2 the height is
        // 52×2 + 6 = 110.
        double h = rowSpan == 1 ? RowH : RowH * rowSpan + KeyGap * (rowSpan - 1);
        // Right and bottom gaps are dropped on the last column and row. For Add (row 1, col 3,
        // rowSpan 2), col+colSpan = 4 gives no right gap, and row+rowSpan = 3 < 5 keeps the 6 px
        // bottom gap.
        var margin = new Thickness(0, 0, col + colSpan < 4 ? 6 : 0, row + rowSpan < 5 ? 6 : 0);

        var slot = CreateKeySlot(code, label, sub, w, h, margin, isNumpad);
        Grid.SetRow(slot.Face, row);
        Grid.SetColumn(slot.Face, col);
        if (rowSpan > 1) Grid.SetRowSpan(slot.Face, rowSpan);
        if (colSpan > 1) Grid.SetColumnSpan(slot.Face, colSpan);
        grid.Children.Add(slot.Face);
    }

    /// <summary>
    /// Creates a key face with its labels, registers it in _slots under its code, and returns it.
    /// Every counted key passes through here, whether from BuildFlexRow or AddGridKey.
    /// </summary>
    private KeySlot CreateKeySlot(string code, string label, string sub, double width, double height, Thickness margin, bool isNumpad)
    {
        bool isFn = code == "__Fn";

        var face = new Border
        {
            Width = width,
            Height = height,
            Margin = margin,
            CornerRadius = new CornerRadius(7),
            BorderThickness = isFn ? new Thickness(1.5) : new Thickness(1, 1, 1, 3),
            Cursor = isFn ? Cursors.Arrow : Cursors.Hand,
            SnapsToDevicePixels = true,
            ToolTip = isFn
                ? "Phím Fn được xử lý trực tiếp bên trong vi điều khiển bàn phím, không gửi mã phím lên hệ điều hành."
                : $"Phím {label} (Mã: {code}) — Bấm phím thật trên bàn phím để kiểm tra"
        };
        if (isFn)
            PaintFace(face, KeyExcludedBg, "LineStrongBrush");
        else
            PaintFace(face, KeyIdleBg, "LineStrongBrush");

        var textPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        TextBlock? subText = null;
        // "_" is a marker, not text. It draws a tic below the label rather than a sub-label above
        // it.
        if (!string.IsNullOrEmpty(sub) && sub != "_")
        {
            subText = new TextBlock
            {
                Text = sub,
                FontSize = 10,
                FontWeight = FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 1)
            };
            Res(subText, TextBlock.ForegroundProperty, KeySubFg);
            textPanel.Children.Add(subText);
        }

        var mainText = new TextBlock
        {
            Text = label,
            FontSize = label.Length > 7 ? 11.5 : (label.Length > 3 ? 12.5 : 14),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        Res(mainText, TextBlock.ForegroundProperty, isFn ? KeyExcludedFg : KeyIdleFg);
        textPanel.Children.Add(mainText);

        // The tic bar marks the F, J and NumPad5 keys. Its negative bottom margin keeps it from
        // growing the text panel.
        if (sub == "_")
        {
            var ticBorder = new Border
            {
                Width = 12,
                Height = 2,
                CornerRadius = new CornerRadius(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, -2)
            };
            Res(ticBorder, Border.BackgroundProperty, KeySubFg);
            textPanel.Children.Add(ticBorder);
        }

        face.Child = textPanel;

        var slot = new KeySlot
        {
            Code = code,
            Label = label,
            SubLabel = sub,
            IsFnInfo = isFn,
            IsNumpad = isNumpad,
            Face = face,
            MainText = mainText,
            SubText = subText
        };

        // Only counted keys react to the mouse. The click just prompts for the real key and never
        // marks it seen.
        if (!isFn)
        {
            face.MouseLeftButtonDown += (_, e) =>
            {
                OnVirtualKeyClicked(slot);
                e.Handled = true;
            };
        }

        // Indexer assignment rather than Add, so a duplicate code replaces the earlier slot
        // instead of throwing.
        _slots[code] = slot;
        return slot;
    }

    // --- Event / state logic ---

    private void OnVirtualKeyClicked(KeySlot slot)
    {
        // Changes only the badge text. It touches no test state, so clicking can't make a key
        // count as tested.
        if (slot == null || slot.IsFnInfo) return;
        _lastKeyBadge.Text = $"Hãy bấm phím [{slot.Label}] thật trên bàn phím";
    }

    private void ToggleFullscreen()
    {
        // Entering fullscreen: the current style, state and resize mode are saved first, then the
        // window becomes borderless and non-resizable before it is maximized, so the maximized
        // window has no chrome.
        if (!_isFullscreen)
        {
            _savedStyle = WindowStyle;
            _savedState = WindowState;
            _savedResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _isFullscreen = true;
            _btnFullscreen.Content = "❐ Thoát toàn màn hình";
        }
        else
        {
            // Style and resize mode are restored before the state so the window returns with its
            // chrome when it un-maximizes.
            WindowStyle = _savedStyle;
            ResizeMode = _savedResize;
            WindowState = _savedState;
            _isFullscreen = false;
            _btnFullscreen.Content = "⛶ Toàn màn hình";
        }
    }

    private void UpdateLockLeds()
    {
        try
        {
            // New frozen brushes are made on each call, which runs every 250 ms and after every
            // key event.
            Brush onBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)));
            Brush offBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)));

            // The null checks guard calls that could arrive before the fields are set. Any
            // exception from reading the toggle state is swallowed by the empty catch.
            if (_ledNum != null) _ledNum.Fill = Keyboard.IsKeyToggled(Key.NumLock) ? onBrush : offBrush;
            if (_ledCaps != null) _ledCaps.Fill = Keyboard.IsKeyToggled(Key.CapsLock) ? onBrush : offBrush;
            if (_ledScroll != null) _ledScroll.Fill = Keyboard.IsKeyToggled(Key.Scroll) ? onBrush : offBrush;
        }
        catch { }
    }

    /// <summary>
    /// Recolours one face by priority: held (blue), then excluded (muted), then seen (green), then
    /// idle. The Fn face is skipped so it keeps its muted look.
    /// </summary>
    private void PaintSlot(KeySlot slot)
    {
        if (slot == null || slot.IsFnInfo) return;

        if (_held.Contains(slot.Code))
        {
            // The held colours are local values, which override the theme references. The other
            // branches call SetResourceReference again, which puts theme tracking back once the
            // key is released.
            slot.Face.Background = KeyDownBg;
            slot.Face.BorderBrush = KeyDownBorder;
            slot.MainText.Foreground = KeyDownFg;
            if (slot.SubText != null) slot.SubText.Foreground = KeyDownFg;
        }
        else if (_excluded.Contains(slot.Code))
        {
            PaintFace(slot.Face, KeyExcludedBg, "LineStrongBrush");
            Res(slot.MainText, TextBlock.ForegroundProperty, KeyExcludedFg);
            if (slot.SubText != null) Res(slot.SubText, TextBlock.ForegroundProperty, KeyExcludedFg);
        }
        else if (_seen.Contains(slot.Code))
        {
            PaintFace(slot.Face, KeyTestedBg, KeyTestedBorder);
            Res(slot.MainText, TextBlock.ForegroundProperty, KeyTestedFg);
            if (slot.SubText != null) Res(slot.SubText, TextBlock.ForegroundProperty, KeyTestedFg);
        }
        else
        {
            PaintFace(slot.Face, KeyIdleBg, KeyIdleBorder);
            Res(slot.MainText, TextBlock.ForegroundProperty, KeyIdleFg);
            if (slot.SubText != null) Res(slot.SubText, TextBlock.ForegroundProperty, KeySubFg);
        }
    }

    /// <summary>
    /// Reads the extended-key flag through reflection. A missing property, a non-bool value or any
    /// exception gives false.
    /// </summary>
    private static bool IsExtended(KeyEventArgs e)
    {
        try
        {
            if (PropIsExtendedKey != null)
            {
                var val = PropIsExtendedKey.GetValue(e);
                if (val is bool b) return b;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Maps a WPF key event to a slot code. For Alt combinations WPF reports Key.System and the
    /// real key in SystemKey, so that key is used.
    /// </summary>
    private static string ResolvePhysicalCode(KeyEventArgs e)
    {
        Key k = e.Key == Key.System ? e.SystemKey : e.Key;
        bool ext = IsExtended(e);

        return k switch
        {
            Key.Return => ext ? "NumpadEnter" : "Enter",
            Key.Insert => ext ? "Insert" : "NumPad0",
            Key.Delete => ext ? "Delete" : "Decimal",
            Key.Home => ext ? "Home" : "NumPad7",
            Key.End => ext ? "End" : "NumPad1",
            Key.PageUp => ext ? "PageUp" : "NumPad9",
            Key.PageDown => ext ? "PageDown" : "NumPad3",
            Key.Up => ext ? "Up" : "NumPad8",
            Key.Down => ext ? "Down" : "NumPad2",
            Key.Left => ext ? "Left" : "NumPad4",
            Key.Right => ext ? "Right" : "NumPad6",
            Key.Clear or Key.OemClear => "NumPad5",
            Key.PrintScreen => "PrintScreen",
            Key.OemPlus => "OemPlus",
            Key.OemMinus => "OemMinus",
            Key.OemQuestion => "Oem2",
            Key.OemQuotes => "Oem7",
            Key.OemSemicolon => "Oem1",
            Key.OemOpenBrackets => "OemOpenBrackets",
            Key.Oem6 => "Oem6",
            Key.Oem5 => "Oem5",
            Key.OemTilde => "Oem3",
            _ => k.ToString()
        };
    }

    /// <summary>
    /// The single state update for both real and synthetic events: it updates the held, seen and
    /// rollover state, repaints the slot, appends to the history and refreshes the status. Codes
    /// without a slot (or Fn) only change the badge, and only on key-down.
    /// </summary>
    private void RecordKeyEvent(string code, bool isDown, bool isRepeat)
    {
        if (string.IsNullOrEmpty(code)) return;

        if (_slots.TryGetValue(code, out var slot) && !slot.IsFnInfo)
        {
            if (isDown)
            {
                // A down event, repeats included, adds to _held and _seen, and un-excludes the
                // key. Adding to a set is idempotent, so auto-repeat doesn't inflate the rollover
                // count.
                _held.Add(code);
                _seen.Add(code);
                if (_excluded.Contains(code)) _excluded.Remove(code);
                // Rollover peak: holding A, S and D together raises _maxRollover to 3 even after
                // they are released.
                if (_held.Count > _maxRollover) _maxRollover = _held.Count;
            }
            else
            {
                _held.Remove(code);
            }

            PaintSlot(slot);

            if (isDown)
            {
                // Consecutive equal labels are skipped, so auto-repeat of one key adds one entry.
                // Both Shifts share the label "⇧ Shift", so pressing them in turn also adds just
                // one entry.
                if (_recent.Count == 0 || !string.Equals(_recent.Last(), slot.Label, StringComparison.Ordinal))
                {
                    // Oldest entries are dropped so the trail shows at most the last 12 presses.
                    _recent.Enqueue(slot.Label);
                    while (_recent.Count > 12) _recent.Dequeue();
                }
            }

            // The ⟳ mark flags an auto-repeat down event. Up events show the same label without
            // it.
            _lastKeyBadge.Text = $"{slot.Label} ({code}){(isRepeat ? " ⟳" : "")}";
        }
        else
        {
            if (isDown)
            {
                _lastKeyBadge.Text = code + (isRepeat ? " ⟳" : "");
            }
        }

        // Key events may have toggled a lock key, so the LEDs are refreshed at once rather than
        // waiting for the next timer tick.
        UpdateLockLeds();
        RefreshStatsUi();
    }

    private void KeyWasPressed(object sender, KeyEventArgs e)
    {
        // ResolvePhysicalCode always returns a string, so the nullable annotation never sees null
        // here.
        string? code = ResolvePhysicalCode(e);
        RecordKeyEvent(code, true, e.IsRepeat);
        // Handled in preview so no control in the window acts on the key.
        e.Handled = true;
    }

    /// <summary>
    /// Turns a key-up into a release. PrtSc and Shift get special handling before the generic
    /// release.
    /// </summary>
    private void KeyWasReleased(object sender, KeyEventArgs e)
    {
        string? code = ResolvePhysicalCode(e);

        // PrtSc: the OS often delivers only the key-up, so record it as a press
        // and auto-clear it after a short beat instead of leaving it "held".
        if (string.Equals(code, "PrintScreen", StringComparison.OrdinalIgnoreCase))
        {
            // Each PrtSc key-up records a full press: it goes "held" now, and its own timer
            // records the release 180 ms later. The timer stops itself after one tick.
            RecordKeyEvent("PrintScreen", true, false);

            var autoClear = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            autoClear.Tick += (_, _) =>
            {
                autoClear.Stop();
                RecordKeyEvent("PrintScreen", false, false);
            };
            autoClear.Start();

            e.Handled = true;
            return;
        }

        // On a Shift release, each Shift slot that the keyboard state no longer reports down is
        // cleared, whichever Shift code this event resolved to. The generic release below still
        // runs for the resolved code.
        if (code == "LeftShift" || code == "RightShift")
        {
            if (!Keyboard.IsKeyDown(Key.LeftShift) && _slots.TryGetValue("LeftShift", out var lsSlot))
            {
                _held.Remove("LeftShift");
                PaintSlot(lsSlot);
            }
            if (!Keyboard.IsKeyDown(Key.RightShift) && _slots.TryGetValue("RightShift", out var rsSlot))
            {
                _held.Remove("RightShift");
                PaintSlot(rsSlot);
            }
        }

        // The normal release path. An unmapped code only reaches RecordKeyEvent's else branch,
        // which ignores key-ups.
        RecordKeyEvent(code, false, false);
        e.Handled = true;
    }

    /// <summary>
    /// Called on Deactivated. It clears _held and repaints those keys, while seen state and the
    /// rollover peak are kept.
    /// </summary>
    private void ReleaseAllHeld()
    {
        // Iterates over a copy, because removing from the HashSet while enumerating it would
        // throw.
        foreach (var code in _held.ToList())
        {
            _held.Remove(code);
            if (_slots.TryGetValue(code, out var slot))
                PaintSlot(slot);
        }
        RefreshStatsUi();
    }

    /// <summary>
    /// Recomputes every status readout from _slots, _seen, _excluded, _held and _recent. It keeps
    /// no cached totals, so it can run after any state change.
    /// </summary>
    private void RefreshStatsUi()
    {
        // Same counting rule as TotalCounted: non-Fn keys that are not excluded.
        var listGrid = _slots.Values.Where(s => !s.IsFnInfo && !_excluded.Contains(s.Code)).ToList();
        int total = listGrid.Count;
        int tested = listGrid.Count(s => _seen.Contains(s.Code));

        _countBig.Text = $"{tested}/{total}";
        // The count turns green only when every counted key is seen. The total > 0 check stops an
        // empty layout from showing as complete.
        if (tested == total && total > 0)
            _countBig.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush");
        else
            _countBig.SetResourceReference(TextBlock.ForegroundProperty, KeyIdleFg);

        // A percentage on the 0–100 bar. Example: 26 of 104 tested gives 25. A zero total yields 0
        // rather than dividing by zero.
        _progressBar.Value = total > 0 ? (tested * 100.0 / total) : 0;
        _rolloverText.Text = $"Đang giữ: {_held.Count} phím  (Tối đa: {_maxRollover} NKRO)";
        _recentTrailText.Text = _recent.Count > 0 ? "Lịch sử: " + string.Join("  →  ", _recent) : "Lịch sử: —";

        // Missing keys follow _slots enumeration order, so the list follows the order in which the
        // faces were built.
        var missing = listGrid.Where(s => !_seen.Contains(s.Code)).ToList();

        if (missing.Count == 0 && total > 0)
        {
            _missingKeysText.Text = $"✓ ĐÃ NHẬN ĐỦ TẤT CẢ {total}/{total} PHÍM! Bàn phím hoạt động tốt, không phát hiện phím liệt.";
            _missingKeysText.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush");
            _missingKeysText.FontWeight = FontWeights.Bold;
        }
        else
        {
            // Only the first 32 missing labels are listed. With 40 missing, extra is 8 and the
            // "+8" suffix is added.
            string joined = string.Join("   ", missing.Take(32).Select(s => s.Label));
            // Only this message is switched by language. The other status strings keep a single
            // language.
            bool en = LanguageManager.IsEnglish;
            int extra = missing.Count - 32;
            string moreText = missing.Count > 32 ? (en ? $"   … (+{extra} more keys)" : $"   … (+{extra} phím nữa)") : "";

            // The note is appended only while at least one Win, PrtSc or Menu key is still
            // missing.
            string sysKeyNote = missing.Any(s => SystemKeyCodes.Contains(s.Code))
                ? (en
                    ? "\n(Note: Win / PrtSc / Menu keys may be held by Windows or only reported on release; if still not detected, press them again or skip them)."
                    : "\n(Lưu ý: Phím Win / PrtSc / Menu có thể được Windows giữ lại hoặc chỉ báo khi nhả phím; nếu vẫn không nhận, hãy thử bấm lại hoặc bỏ qua các phím này).")
                : "";

            _missingKeysText.Text = en
                ? $"{missing.Count} keys not detected yet:   {joined}{moreText}{sysKeyNote}"
                : $"Còn {missing.Count} phím chưa nhận:   {joined}{moreText}{sysKeyNote}";
            _missingKeysText.SetResourceReference(TextBlock.ForegroundProperty, KeyIdleFg);
            _missingKeysText.FontWeight = FontWeights.SemiBold;
        }
    }

    /// <summary>
    /// Starts the test over: seen, held, history and rollover are cleared and every face is
    /// repainted. _excluded is left as it is.
    /// </summary>
    private void ResetTest()
    {
        _seen.Clear();
        _held.Clear();
        _recent.Clear();
        _maxRollover = 0;
        _lastKeyBadge.Text = "—";
        foreach (var slot in _slots.Values)
        {
            // PaintSlot skips the Fn face, so it keeps its muted look.
            PaintSlot(slot);
        }
        RefreshStatsUi();
    }

    /// <summary>
    /// Plain mutable holder for one drawn key. CreateKeySlot fills every field and it lives in
    /// _slots for the window's lifetime. Face and MainText are always set there, and SubText is
    /// null when the key has no text sub-label.
    /// </summary>
    private sealed class KeySlot
    {
        public string Code = "";
        public string Label = "";
        public string SubLabel = "";
        public bool IsFnInfo;
        public bool IsNumpad;
        public Border Face = null!;
        public TextBlock MainText = null!;
        public TextBlock? SubText;
    }
}
