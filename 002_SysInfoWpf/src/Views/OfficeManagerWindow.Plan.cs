using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Views;

/// <summary>
/// Trình quản lý Office — cài Office 2016‑2021 (Office Deployment Tool) và kích hoạt.
/// Bố cục học từ "MAS All-in-One": hero tông ấm, thẻ chức năng có icon, mục có đường
/// kẻ, chi tiết cài đặt nhận xét. Glyph Segoe MDL2 — nguồn nghệ thuật Microsoft, không
/// phải icon của bên thứ ba.
/// </summary>
internal sealed partial class OfficeManagerWindow : Window
{
    // ===================== Bố cục =====================

    /// <summary>
    /// Hero np-hero: dải gradient ấm (đỏ‑cam → hồng → tím mộng), hai quầng tròn mờ, logo
    /// trong ô kính.
    /// </summary>
    private Border Hero(ImageSource logo, string eyebrow, string title, UIElement body,
        params string[] pills)
    {
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#C2410C"), 0.0));
        g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#BE185D"), 0.55));
        g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#6D28D9"), 1.0));

        var art = new Grid();
        // The circles are pushed partly outside the hero by negative margins and cut off by
        // ClipToBounds on the outer Border. IsHitTestVisible is false so they never block clicks.
        art.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 240, Height = 240,
            Fill = B("#14FFFFFF"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, -120, -60, 0),
            IsHitTestVisible = false
        });
        art.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 150, Height = 150,
            Fill = B("#0FFFFFFF"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 220, -80),
            IsHitTestVisible = false
        });

        var row = new DockPanel();
        var tile = new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = B("#F2FFFFFF"),
            BorderBrush = B("#40FFFFFF"),
            BorderThickness = new Thickness(1),
            Child = new System.Windows.Controls.Image
            {
                Source = logo, Width = 42, Height = 42,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        DockPanel.SetDock(tile, Dock.Left);
        row.Children.Add(tile);

        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.Children.Add(Text(eyebrow, B("#D9FFFFFF"), 11.5, new Thickness(0, 0, 0, 4), FontWeights.Bold));
        text.Children.Add(Text(title, Brushes.White, 22, new Thickness(0, 0, 0, 6), FontWeights.Bold));
        // A null body is skipped, so the title sits directly above the pills.
        if (body != null)
        {
            text.Children.Add(body);
        }
        // With no pills, no pill row or its 10 px top margin is added.
        if (pills.Length > 0)
        {
            var pillRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var p in pills)
            {
                pillRow.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 4, 8, 0),
                    Background = B("#26FFFFFF"),
                    Child = Text("✓  " + p, Brushes.White, 12, new Thickness(0), FontWeights.SemiBold)
                });
            }
            text.Children.Add(pillRow);
        }
        row.Children.Add(text);

        // Added after both ellipses so the Grid draws the logo and text above the decoration.
        art.Children.Add(row);
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24, 22, 24, 22),
            Margin = new Thickness(0, 0, 0, 18),
            Background = g,
            ClipToBounds = true,
            Child = art,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18, ShadowDepth = 3, Direction = 270, Opacity = 0.16, Color = Colors.Black
            }
        };
    }

    /// <summary>Đầu mục — tiêu đề semibold + mô tả phụ (khử trùng lặp giữa Office/Kích hoạt).</summary>
    private StackPanel GroupHead(string title, string sub)
    {
        var h = new StackPanel { Margin = new Thickness(2, 4, 2, 10) };
        h.Children.Add(Text(title, _fg, 17, new Thickness(0), FontWeights.SemiBold));
        // An empty or null subtitle adds no line, so the head takes only the title's height.
        if (!string.IsNullOrEmpty(sub))
        {
            h.Children.Add(Text(sub, _sub, 12.5, new Thickness(0, 2, 0, 0)));
        }
        return h;
    }

    /// <summary>Thẻ chức năng thành UniformGrid 2 cột — đặt icon + mô tả + nút như MAS
    /// "Phạm vi". Tile rỗng (null) chiếm ô để giữ lưới ổn khi còn ít thẻ.</summary>
    private UniformGrid TileGrid(params UIElement[] tiles)
    {
        // The -12 right margin cancels the 12 px right margin each tile carries, so the last
        // column lines up with the content edge.
        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, -12, 6) };
        grid.SizeChanged += (_, e) =>
        {
            // Picks one column per 360 px of width, clamped to 1–3. For example, 300 px gives 0,
            // raised to 1; 800 px gives 2; 1100 px gives 3. The columns are only reassigned when
            // the count changes, so a resize inside the same band does not trigger another layout.
            var cols = Math.Max(1, Math.Min(3, (int)(e.NewSize.Width / 360)));
            if (grid.Columns != cols)
            {
                grid.Columns = cols;
            }
        };
        foreach (var t in tiles)
        {
            grid.Children.Add(t);
        }
        return grid;
    }

    /// <summary>Thẻ chức năng — icon ô màu + tên + mô tả (DockPanel trả lại chiều cao nội
    /// dung cho cây Wrap Panel) + nút ở đáy phải. Optional action=null cho thẻ chỉ mô tả.</summary>
    private Border Tile(string glyph, string c1, string c2, string title, UIElement desc, UIElement action)
    {
        var inner = new DockPanel { LastChildFill = true };

        // Nút nằm dưới, phải.
        if (action != null)
        {
            // Action buttons lose their own margin, so only the footer's 14 px top margin controls
            // the gap above them.
            if (action is FrameworkElement fe)
            {
                fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                if (fe is System.Windows.Controls.Button btn)
                {
                    btn.Margin = new Thickness(0);
                }
            }
            var foot = new Border
            {
                Margin = new Thickness(0, 14, 0, 0),
                Child = action
            };
            // DockPanel lays out children in the order they are added. The footer has to be added
            // before the description, because the description is the last child and fills whatever
            // space remains.
            DockPanel.SetDock(foot, Dock.Bottom);
            inner.Children.Add(foot);
        }

        // Tiêu đề + icon trên cùng.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var badge = IconBadge(glyph, c1, c2);
        badge.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(badge, Dock.Left);
        head.Children.Add(badge);
        var titleTb = Text(title, _fg, 15, new Thickness(0), FontWeights.SemiBold);
        titleTb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        head.Children.Add(titleTb);
        DockPanel.SetDock(head, Dock.Top);
        inner.Children.Add(head);

        if (desc is TextBlock tb)
        {
            tb.FontSize = 12.5;
            tb.Foreground = _sub;
            tb.LineHeight = 18;
        }
        // If there is no description, an empty Border takes the fill slot. Without it the head
        // would become the last child and be stretched to fill the card.
        inner.Children.Add(desc ?? new Border());

        var card = new Border
        {
            Background = _card,
            BorderBrush = _line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 16, 18, 16),
            Margin = new Thickness(0, 0, 12, 12),
            Child = inner
        };
        // Hiệu ứng hover viền — UI thuần.
        card.MouseEnter += (_, _) => card.BorderBrush = _accent;
        card.MouseLeave += (_, _) => card.BorderBrush = _line;
        return card;
    }

    /// <summary>Mục MAS kiểu "group-item" — thẻ + tiêu đề + mô tả + hàng con, đường kẻ
    /// giữa các hàng. Trả về StackPanel có thể bổ sung hàng sau này (kích hoạt).</summary>
    private Border SectionI(string? glyph, string? c1, string? c2, string title, string? sub,
        UIElement? right, params UIElement?[] rows)
    {
        var panel = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(20, 16, 16, 16) };
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            head.Children.Add(right);
        }
        if (glyph != null)
        {
            // Without c1 the icon is a soft accent square. With c1 but no c2, the badge uses c1
            // for both colours.
            var icon = c1 == null
                ? new Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                    Background = _accentSoft,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 17, Foreground = _accent,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    }
                }
                : IconBadge(glyph, c1, c2 ?? c1);
            icon.Margin = new Thickness(0, 0, 14, 0);
            DockPanel.SetDock(icon, Dock.Left);
            head.Children.Add(icon);
        }
        var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0) };
        stack.Children.Add(Text(title, _fg, 16, new Thickness(0), FontWeights.SemiBold));
        if (!string.IsNullOrEmpty(sub))
        {
            stack.Children.Add(Text(sub, _sub, 12.5, new Thickness(0, 2, 0, 0)));
        }
        head.Children.Add(stack);
        panel.Children.Add(head);

        foreach (var row in rows)
        {
            if (row == null)
            {
                continue;
            }
            // Đường kẻ NGAY TRÊN hàng — vẽ bên dưới mọi hàng trừ hàng đầu;
            // ẩn cùng hàng (binding Visibility) để không lộ đường kẻ mồ côi.
            var divider = new Border { Height = 1, Background = _line, Opacity = 0.7 };
            // Binding the divider to the row's Visibility means collapsing a row, e.g. through
            // PlanHide, also collapses its divider.
            if (row is FrameworkElement feR)
            {
                divider.SetBinding(System.Windows.UIElement.VisibilityProperty,
                    new System.Windows.Data.Binding("Visibility") { Source = feR });
            }
            panel.Children.Add(divider);
            panel.Children.Add(row);
        }

        return new Border
        {
            Background = _card,
            BorderBrush = _line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 14),
            Child = panel
        };
    }

    /// <summary>Hàng mục — nhãn + mô tả mỏng ở trái, điều khiển ở phải. Đồng bộ chiều cao
    /// hàng và bề rộng control-cỡ-nhật — chia ở wizard nhìn ngay là lệch nhau.</summary>
    private Grid Row(string title, UIElement desc, UIElement control, double controlWidth = 300)
    {
        var row = new Grid { Margin = new Thickness(20, 12, 20, 12), MinHeight = 36 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(Text(title, _fg, 13.5, new Thickness(0)));
        if (desc != null)
        {
            if (desc is TextBlock db)
            {
                db.FontSize = 13; // Body size mặc định quá nhỏ với tiếng Việt — chia ở wizard nhìn ngay.
                db.Margin = new Thickness(0, 2, 0, 0);
            }
            text.Children.Add(desc);
        }
        row.Children.Add(text);

        if (control != null)
        {
            // A width of 0 or less skips sizing. CheckBoxes keep their natural size so the switch
            // track is not stretched.
            if (control is FrameworkElement f && controlWidth > 0 && control is not CheckBox)
            {
                f.Width = controlWidth;
            }
            if (control is FrameworkElement fa)
            {
                fa.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
        }
        return row;
    }

    /// <summary>Công tắc kiểu toggle (giống MAS): track bo viên, núm tròn. CheckBox thường
    /// cũng ăn cùng template.</summary>
    private CheckBox Switch(CheckBox c)
    {
        // The style is built once per window on first use, so it captures the accent and sub
        // colours current at that moment.
        _switchStyle ??= BuildSwitchStyle();
        c.Style = _switchStyle;
        c.Foreground = _fg;
        return c;
    }

    /// <summary>
    /// _accent and _sub must be SolidColorBrush, otherwise the casts below throw. Color.ToString
    /// yields an #AARRGGBB string that XAML accepts as a brush value.
    /// </summary>
    private Style BuildSwitchStyle()
    {
        // Màu cứng: Style build theo theme hiện hành; đổi theme = dựng lại lúc mở cửa sổ.
        var track = ((SolidColorBrush)_accent).Color.ToString();
        var border = ((SolidColorBrush)_sub).Color.ToString();
        // Doubled braces escape {x:Null} inside the interpolated string. A CheckBox with no
        // content drops the 10 px gap beside the track.
        return (Style)System.Windows.Markup.XamlReader.Parse($@"
<Style TargetType='CheckBox' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Setter Property='Cursor' Value='Hand'/>
  <Setter Property='FocusVisualStyle' Value='{{x:Null}}'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='CheckBox'>
        <StackPanel Orientation='Horizontal' Background='Transparent'>
          <Grid Width='40' Height='20' VerticalAlignment='Center'>
            <Border x:Name='Track' CornerRadius='10' Background='Transparent'
                    BorderBrush='{border}' BorderThickness='1.5'/>
            <Ellipse x:Name='Thumb' Width='10' Height='10' Fill='{border}'
                     HorizontalAlignment='Left' Margin='5,0,0,0'/>
          </Grid>
          <ContentPresenter x:Name='Cp' Margin='10,0,0,0' VerticalAlignment='Center'
                            RecognizesAccessKey='True'/>
        </StackPanel>
        <ControlTemplate.Triggers>
          <Trigger Property='IsChecked' Value='True'>
            <Setter TargetName='Track' Property='Background' Value='{track}'/>
            <Setter TargetName='Track' Property='BorderBrush' Value='{track}'/>
            <Setter TargetName='Thumb' Property='Fill' Value='White'/>
            <Setter TargetName='Thumb' Property='Width' Value='12'/>
            <Setter TargetName='Thumb' Property='Height' Value='12'/>
            <Setter TargetName='Thumb' Property='HorizontalAlignment' Value='Right'/>
            <Setter TargetName='Thumb' Property='Margin' Value='0,0,4,0'/>
          </Trigger>
          <Trigger Property='Content' Value='{{x:Null}}'>
            <Setter TargetName='Cp' Property='Margin' Value='0'/>
          </Trigger>
          <Trigger Property='IsKeyboardFocused' Value='True'>
            <Setter TargetName='Track' Property='BorderThickness' Value='2'/>
            <Setter TargetName='Track' Property='BorderBrush' Value='{track}'/>
          </Trigger>
          <Trigger Property='IsEnabled' Value='False'>
            <Setter Property='Opacity' Value='0.4'/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
    }

    /// <summary>Tab nắn vào toggle pill trung thành MAS: nền track xám, tab chọn là viên nền
    /// chính + chữ trắng đậm, hover đổi nền. Style bám token theme hiện hành (build lúc mở
    /// cửa sổ — đổi theme thì mở lại để ăn theo).</summary>
    private void StyleTabs(bool dark)
    {
        var track = dark ? "#2C2C2C" : "#EAEAEA";
        var hover = dark ? "#383838" : "#DEDEDE";
        // Same SolidColorBrush requirement as the switch style.
        var sub = ((SolidColorBrush)_sub).Color.ToString();
        var accent = ((SolidColorBrush)_accent).Color.ToString();
        // In dark mode the selected tab text is black, because it sits on the accent fill.
        var selText = dark ? "#000000" : "#FFFFFF";
        var style = $@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='TabItem'>
    <Setter Property='Foreground' Value='{sub}'/>
    <Setter Property='FontSize' Value='13.5'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='TabItem'>
          <Border x:Name='Bd' CornerRadius='8' Padding='18,8' Margin='2' Background='Transparent'>
            <ContentPresenter ContentSource='Header' RecognizesAccessKey='True'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsSelected' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='{accent}'/>
              <Setter Property='Foreground' Value='{selText}'/>
              <Setter Property='FontWeight' Value='SemiBold'/>
            </Trigger>
            <MultiTrigger>
              <MultiTrigger.Conditions>
                <Condition Property='IsMouseOver' Value='True'/>
                <Condition Property='IsSelected' Value='False'/>
              </MultiTrigger.Conditions>
              <Setter TargetName='Bd' Property='Background' Value='{hover}'/>
            </MultiTrigger>
            <Trigger Property='IsEnabled' Value='False'>
              <Setter Property='Opacity' Value='0.45'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='TabControl'>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='TabControl'>
          <DockPanel>
            <Border DockPanel.Dock='Top' HorizontalAlignment='Left' CornerRadius='9'
                    Background='{track}' Padding='3' Margin='0,0,0,14'>
              <TabPanel IsItemsHost='True'/>
            </Border>
            <ContentPresenter ContentSource='SelectedContent'/>
          </DockPanel>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>";
        // Gắn vào Resources của TabControl — style không khóa chỉ áp cho tab bên trong.
        _tabs.Resources.MergedDictionaries.Add(
            (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(style));
    }

    // ===================== Trạng thái =====================

    /// <summary>Đổi gói trên đầu form — wizard bắt tín hiệu thay đổi qua đây.</summary>
    internal event System.Action? PlanChanged;

    /// <summary>
    /// Only these six preference keys are stored in the plan. Any other key returns null, and
    /// GetText/GetList then read Prefs even when a plan is attached.
    /// </summary>
    private static string? PlanKey(string prefKey) => prefKey switch
    {
        "office.product" => "product",
        "office.apps" => "apps",
        "office.lang" => "lang",
        "office.arch" => "arch",
        "office.channel" => "channel",
        "office.addons" => "addons",
        _ => null
    };

    /// <summary>Đọc tên control Office: gói ý định trước, rỗi là prefs phiên (đứng một mình).</summary>
    private string? GetText(string prefKey)
    {
        // With a plan attached, a mapped key that has no entry returns null. It never falls back
        // to the session Prefs value.
        if (_plan != null && PlanKey(prefKey) is { } key)
        {
            return _plan.TryGetValue(key, out var v) ? v : null;
        }
        return Prefs.Get<string?>(prefKey);
    }

    /// <summary>Đọc danh sách chọn (TileToggle) — tách '.' trừ gói ý định.</summary>
    private string[]? GetList(string prefKey)
    {
        // The plan stores lists as a single '.'-joined string, e.g. "a.b" splits to ["a","b"].
        // RemoveEmptyEntries turns an empty entry into an empty array rather than [""].
        return _plan != null && PlanKey(prefKey) != null
            ? GetText(prefKey)?.Split('.', StringSplitOptions.RemoveEmptyEntries)
            : Prefs.Get<string[]?>(prefKey);
    }

    /// <summary>Khôi phục Ngôn ngữ/Cấu trúc từ gói ý định (OS ngôn ngữ làm mặc định).</summary>
    private void SelectLangArch()
    {
        var lang = GetText("office.lang");
        var li = IndexOfTag(_lang, lang);
        // If the saved tag is missing or not found, the default index depends only on whether the
        // OS UI culture's two-letter code is "vi". Reordering the _lang items changes which entry
        // these indexes select.
        _lang.SelectedIndex = li >= 0
            ? li
            : (CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "vi" ? 0 : 2);
        var arch = GetText("office.arch");
        // A missing or unparsable arch falls back to default(OfficeArch). Math.Max selects the
        // first item when that tag is not in the list.
        _arch.SelectedIndex = Math.Max(0,
            IndexOfTag(_arch, Enum.TryParse<OfficeArch>(arch, out var ap) ? ap : default(OfficeArch)));
    }

    /// <summary>Ghi chọn Office vào gói ý định (no-op khi không gắn / đang khôi phục).</summary>
    private void SnapshotPlan()
    {
        if (_plan == null)
        {
            return;
        }
        var p = Product;
        // The product key is always written, as "" when none is selected. The remaining keys are
        // only written when a product exists, so in that case they keep their earlier values.
        _plan["product"] = p?.Key ?? "";
        if (p != null)
        {
            _plan["apps"] = string.Join(".", SelectedApps());
            // When no language item is selected, "MatchOS" is stored, so the plan never holds an
            // empty language.
            _plan["lang"] = (_lang.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "MatchOS";
            _plan["arch"] = Arch.ToString();
            // A disabled channel combo stores "", so a channel that does not apply to the chosen
            // product is not carried in the plan.
            _plan["channel"] = _deployChannel.IsEnabled
                ? (_deployChannel.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? ""
                : "";
            _plan["addons"] = string.Join(".", SelectedAddOns());
            // Flags are stored as "1"/"0" and read back through NewPcOffice.ParseFlag.
            _plan["keepCache"] = _keepCache.IsChecked == true ? "1" : "0";
            _plan["desktopLnk"] = _desktopLnk.IsChecked == true ? "1" : "0";
        }
        // Raised after every snapshot, including one where no product is selected.
        PlanChanged?.Invoke();
    }

    /// <summary>Ý định Cache âm thầm.</summary>
    private bool? PlanKeepCache()
    {
        // Null means there is no plan or the flag has not been written yet. ReloadPlan then leaves
        // the checkbox unchanged.
        return _plan != null && _plan.TryGetValue("keepCache", out var v)
            ? NewPcOffice.ParseFlag(v)
            : null;
    }

    /// <summary>Ý định Tắt đường dẫn âm thầm.</summary>
    private bool? PlanDesktopLnk()
    {
        return _plan != null && _plan.TryGetValue("desktopLnk", out var v)
            ? NewPcOffice.ParseFlag(v)
            : null;
    }

    /// <summary>Mọi đổi chọn trên cửa sổ → đệm lại gói (trừ lúc khôi phục gói).</summary>
    private void PlanTouched()
    {
        // While ReloadPlan is setting controls, each change would otherwise snapshot a
        // half-restored window and overwrite plan entries that have not been read back yet.
        if (_plan == null || _restoring)
        {
            return;
        }
        SnapshotPlan();
    }

    /// <summary>Item "Không cài Office" cho lưới phiên bản khi gắn gói ý định.</summary>
    private PickCardItem NoOfficeItem()
    {
        // Tag is null, so this card carries no product. The "none" id is how the grid identifies
        // the skip option.
        return new PickCardItem
        {
            Id = "none",
            Title = L("Không cài Office", "Don't install Office"),
            Sub = L("Bỏ qua bước Office", "Skip the Office step"),
            Tag = null,
            Icon = OfficeLogo()
        };
    }

    /// <summary>Giấu giá trị mặc định (Office chỉ giới thiệu). Trả control cho `PlanHide(...)`
    /// khi gắn vào hàng Grid; trả nguyên không gì khi đứng một mình.</summary>
    private UIElement PlanHide(UIElement e)
    {
        // With a plan attached, the element is collapsed but still returned, so callers can place
        // it in a row in either mode.
        if (_plan != null)
        {
            e.Visibility = Visibility.Collapsed;
        }
        return e;
    }

    /// <summary>Wizard gọi khi gói ý định đổi tay ngoài (Quay lại vẫn hiện chọn cũ).
    /// Đọc lại ngôn ngữ/cấu trúc/bộ nhớ đệm từ gói. Chọn phiên bản + gói ứng dụng dựng lại
    /// qua FillProducts.</summary>
    internal void ReloadPlan()
    {
        if (_plan == null)
        {
            return;
        }
        // Set before any control changes, so handlers that reach PlanTouched skip the snapshot.
        _restoring = true;
        try
        {
            SelectLangArch();
            if (PlanKeepCache() is { } kc)
            {
                _keepCache.IsChecked = kc;
            }
            if (PlanDesktopLnk() is { } dl)
            {
                _desktopLnk.IsChecked = dl;
            }
        }
        finally
        {
            // Cleared in finally. If it stayed set after an exception, every later change would be
            // dropped from the plan.
            _restoring = false;
        }
        FillProducts();
        // One explicit snapshot after the restore writes the plan back from the controls,
        // including normalised defaults, and raises PlanChanged once.
        SnapshotPlan();
    }
}
