/*
 * Builds and updates the Office install page of this window: the product cards, the app cards, the
 * architecture, channel and add-on controls, the summary column, and a banner describing the
 * Office found on the PC. FillProducts fills the product cards, restores the saved pick and calls
 * OnProductChanged. OnProductChanged rebuilds the app cards and the dependent controls, then calls
 * Refresh. Refresh repaints the notes, visibility, summary, bottom bar and review page from the
 * current state. The Selected flags on _prodItems and _appItems are the state that Product and
 * SelectedApps read back. DetectAsync fills _installed off the UI thread, then calls Refresh so
 * that architecture hints use the detected install.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using OfficeKit = SysInfoWpf.Services.Office;
using Tpl = SysInfoWpf.Services.Office.OfficeConfigXml;
using Wiz = SysInfoWpf.Services.Office.OfficeWizardLogic;

namespace SysInfoWpf.Views;

/// <summary>
/// The install page: product and app cards, the summary column, the
/// review hook and the line describing the Office already on the PC.
/// </summary>
internal sealed partial class OfficeManagerWindow
{
    // ── product ────────────────────────────────────────────────────────

    private void FillProducts()
    {
        // The setup flow (_plan set) lists NewPcOffice.Products, and otherwise the full catalog is
        // listed. Sub shows the support end date when there is one, and otherwise the audience
        // name. The badge is chosen in this order: portal, locked, then volume, and a product that
        // is none of these gets no badge. Tag holds the product object, which the restore step
        // below compares against.
        _prodItems = (_plan != null
                ? NewPcOffice.Products
                : OfficeKit.OfficeCatalog.All)
            .Select(p => new PickCardItem
            {
                Id = p.Key, Title = L(p.NameVi, p.NameEn),
                Sub = p.SupportEnds is { } d
                    ? L($"Hỗ trợ đến {d:MM/yyyy}", $"Supported until {d:yyyy-MM}")
                    : AudienceName(p.Audience),
                Tag = p,
                Icon = OfficeLogo(),
                Badge = p.Method == OfficeKit.OfficeInstallMethod.AccountPortal
                    ? L("Cài từ trang Microsoft", "Install from Microsoft")
                    : p.Method == OfficeKit.OfficeInstallMethod.Locked
                        ? L("Không cài qua EVVOVO", "Not via EVVOVO")
                        : p.IsVolume
                            ? L("Cần giấy phép Volume", "Needs a Volume license")
                            : "",
            }).ToList();

        // The setup flow gets a first card for installing no Office.
        if (_plan != null) _prodItems.Insert(0, NoOfficeItem());

        // In the setup flow the saved key is looked up directly. Otherwise Wiz.DefaultProduct
        // chooses from the catalog, using the stored preference as a hint.
        var restored = _plan != null
            ? NewPcOffice.ProductByKey(GetText("office.product"))
            : Wiz.DefaultProduct(OfficeKit.OfficeCatalog.All,
                Prefs.Get<string>("office.product", null));
        // Only cards whose Tag equals the restored product become selected. If nothing matches, no
        // card is selected and Product returns null.
        foreach (var it in _prodItems) it.Selected = it.Tag == restored;
        // The chip is set to the restored product's audience so that the restored card stays
        // visible under the filter. An empty chip means no filter, and the setup flow always
        // starts unfiltered.
        _prodChip = restored is { } && _plan == null ? restored.Audience.ToString() : "";

        _products.SetItems(_prodItems);
        PaintProductChips();
        // This note stays in place when the catalog is empty, because Refresh only rewrites
        // _productNote when a product is selected or in the setup flow.
        if (_prodItems.Count == 0)
            _productNote.Text = L("Chưa có phiên bản Office nào trong danh mục.",
                "No Office editions in the catalog yet.");
        // Passing user: false makes OnProductChanged restore the saved apps, channel and add-ons
        // instead of saving anything.
        OnProductChanged(user: false);
    }

    private void PaintProductChips()
    {
        // Chips are counted from the full catalog, and audiences with no products are dropped. For
        // example, 3 Personal, 0 Business and 2 Volume products give two chips, with counts 3 and
        // 2. Each chip's id is the enum name, which is the same form used by _prodChip.
        var items = new[]
        {
            OfficeKit.OfficeAudience.Personal,
            OfficeKit.OfficeAudience.Business,
            OfficeKit.OfficeAudience.VolumeOrganization,
        }.Select(a => (a, n: OfficeKit.OfficeCatalog.All.Count(p => p.Audience == a)))
         .Where(x => x.n > 0)
         .Select(x => new ChipItem(x.a.ToString(), AudienceName(x.a),
             AudienceName(x.a), x.n))
         .ToList();
        _prodChips.SetChips(items, _prodChip);
        // The empty-chip test comes first, so Tag is only cast to OfficeProduct while a chip is
        // active.
        _products.SetFilter(it => _prodChip.Length == 0
            || ((OfficeKit.OfficeProduct)it.Tag).Audience.ToString() == _prodChip);
    }

    /// <summary>
    /// Any audience other than Personal or Business falls through to the Volume label.
    /// </summary>
    private static string AudienceName(OfficeKit.OfficeAudience a) => a switch
    {
        OfficeKit.OfficeAudience.Personal => L("Cá nhân", "Personal"),
        OfficeKit.OfficeAudience.Business => L("Doanh nghiệp", "Business"),
        _ => L("Tổ chức (Volume)", "Organization (Volume)"),
    };

    /// <summary>
    /// Returns null when no card is selected, or when the selected card's Tag is not an
    /// OfficeProduct.
    /// </summary>
    private OfficeKit.OfficeProduct? Product =>
        _prodItems.FirstOrDefault(i => i.Selected)?.Tag as OfficeKit.OfficeProduct;

    /// <summary>
    /// Unboxes the Tag of the chosen combo item. It falls back to Auto when nothing is chosen or
    /// the item has no Tag.
    /// </summary>
    private OfficeKit.OfficeArch Arch => (OfficeKit.OfficeArch)(
        _arch.SelectedItem is ComboBoxItem a && a.Tag is not null
            ? a.Tag
            : OfficeKit.OfficeArch.Auto);

    /// <summary>The apps ticked on enabled cards.</summary>
    private List<OfficeKit.OfficeApp> SelectedApps() =>
        _appItems.Where(i => i.Selected && i.Enabled).Select(i => (OfficeKit.OfficeApp)i.Tag).ToList();

    // ── selection changes ──────────────────────────────────────────────

    private void OnProductChanged(bool user)
    {
        var p = Product;
        // Only a user change is saved, so the restore path never overwrites the stored key.
        if (user) this.Save("office.product", p?.Key);
        // _restoring stays true while the controls are set from code, and the finally block clears
        // it even if a step throws.
        _restoring = true;
        try
        {
            // The wizard logic decides which apps stay picked.
            var apps = user
                ? Wiz.AppsAfterSwitch(p, _appItems.Where(i => i.Enabled && !i.Selected)
                    .Select(i => (OfficeKit.OfficeApp)i.Tag))
                : Wiz.RestoreApps(p, GetList("office.apps"));
            // One card is made for every OfficeApp value. When the product is not
            // ConfigurationXml, or does not contain an app, that card is disabled and unticked.
            // The apps list came either from AppsAfterSwitch, which was given the
            // enabled-but-unticked apps on the old cards, or from RestoreApps, which was given the
            // saved list.
            _appItems = Enum.GetValues(typeof(OfficeKit.OfficeApp)).Cast<OfficeKit.OfficeApp>().Select(a => new PickCardItem
            {
                Id = a.ToString(),
                Title = AppName(a),
                Tag = a,
                Enabled = p is { Method: OfficeKit.OfficeInstallMethod.ConfigurationXml } && p.Apps.Contains(a),
                Selected = p is { Method: OfficeKit.OfficeInstallMethod.ConfigurationXml }
                    && p.Apps.Contains(a) && apps.Contains(a),
                Icon = AppIcon(a),
            }).ToList();
            _appGrid.SetItems(_appItems);

            // When the new product has no 32-bit build and x86 was chosen, the picker goes back to
            // its first entry. The third entry is then enabled only when there is no product or
            // the product supports 32-bit.
            if (p is { Supports32Bit: false } && Arch == OfficeKit.OfficeArch.X86) _arch.SelectedIndex = 0;
            ((ComboBoxItem)_arch.Items[2]).IsEnabled = p is null || p.Supports32Bit;

            // The volume-license tick is cleared on every product change, so it must be confirmed
            // again for the new edition.
            _volume.IsChecked = false;
            _deployChannel.IsEnabled = Tpl.CanPickChannel(p);
            // When IndexOfTag finds no match, a negative result is clamped to 0, which picks the
            // first channel.
            _deployChannel.SelectedIndex = Math.Max(0,
                IndexOfTag(_deployChannel, Wiz.RestoreChannel(p, GetText("office.channel"))));

            var a2 = Wiz.RestoreAddOns(p, GetList("office.addons"));
            foreach (var (key, box) in _addOns)
            {
                // An add-on box is enabled only when the catalog gives an add-on product id for
                // this product. Its tick comes from the restored add-on set.
                box.IsEnabled = OfficeKit.OfficeCatalog.AddOnProductId(key, p) is not null;
                box.IsChecked = a2.Contains(key);
            }
        }
        finally { _restoring = false; }
        // Apps are saved after _restoring is cleared, and only for a user change.
        if (user) SaveApps();
        Refresh();
    }

    // ── side column: summary ───────────────────────────────────────────

    private StackPanel BuildSummary() => new()
    {
        Children =
        {
            HubPageLook.SideTitle(L("Tóm tắt triển khai", "Deployment summary")),
            HubPageLook.SumRow(L("Bản đã chọn", "Edition"), _sumProduct),
            HubPageLook.SumRow(L("Ứng dụng", "Apps"), _sumApps),
            HubPageLook.SumRow(L("Kiến trúc", "Architecture"), _sumArch),
            HubPageLook.SumRow(L("Ngôn ngữ", "Language"), _sumLang),
            HubPageLook.SumRow(L("Kênh cập nhật", "Update channel"), _sumChannel),
            HubPageLook.SumRow(L("Dung lượng tải", "Download size"), _sumSize),
            HubPageLook.InfoBox(
                L("Lưu ý bản quyền:", "License note:"),
                L("Cài xong bạn tự đăng nhập tài khoản Microsoft có giấy phép (Microsoft 365) hoặc dùng key của bạn (bản bán lẻ / LTSC) để kích hoạt. EVVOVO không làm bước này hộ.",
                  "After installing, sign in with your licensed Microsoft account (Microsoft 365) or use your own key (retail / LTSC) to activate. EVVOVO does not do this step for you."),
                new Thickness(0, 16, 0, 0)),
        },
    };

    private void PaintSummary()
    {
        // The setup flow has no summary to paint.
        if (_plan is not null) return;
        _sumProduct.Text = _prodItems.FirstOrDefault(i => i.Selected)?.Title ?? L("Chưa chọn", "None");
        _sumApps.Text = SelectedApps().Count.ToString(CultureInfo.InvariantCulture);
        // Uses the architecture the user picked, resolved against the OS and the installed Office.
        // The result is shown as, for example, "64-bit".
        _sumArch.Text = Tpl.ResolveArch(Arch, _os64, _installed) + "-bit";
        _sumLang.Text = (_lang.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        _sumChannel.Text = !_deployChannel.IsEnabled
            ? L("Mặc định của Microsoft", "Microsoft default")
            : (_deployChannel.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        // The estimate is asked for one main product plus the ticked add-ons. For example, two
        // add-ons call DownloadEstimateBytes(1, 2).
        _sumSize.Text = "≈ " + StorageToolsService.FormatBytes(
            Wiz.DownloadEstimateBytes(1, SelectedAddOns().Count));
    }

    // ── refresh ────────────────────────────────────────────────────────

    private void Refresh()
    {
        var p = Product;
        if (p is not null)
        {
            // The note is built from separate lines: the product's own note, then the support
            // date, then a line about the install method.
            var bits = new List<string>();
            var note = L(p.NoteVi, p.NoteEn);
            if (note.Length > 0) bits.Add(note);
            // The support date is compared with today. A past date reads as ended, and today or
            // later reads as supported until.
            if (p.SupportEnds is { } d)
                bits.Add(d < DateTime.Today
                    ? L($"Đã hết hỗ trợ từ {d:dd/MM/yyyy}.", $"Support ended on {d:yyyy-MM-dd}.")
                    : L($"Được hỗ trợ đến {d:dd/MM/yyyy}.", $"Supported until {d:yyyy-MM-dd}."));
            if (p.Method == OfficeKit.OfficeInstallMethod.Locked)
                bits.Add(L("Phiên bản này không cho cài qua EVVOVO.",
                    "This edition cannot be installed through EVVOVO."));
            else if (p.Method == OfficeKit.OfficeInstallMethod.AccountPortal)
                bits.Add(L(
                    "Phiên bản này cài từ trang tài khoản Microsoft của bạn. Bấm nút bên dưới để mở trang chính thức.",
                    "This edition installs from your Microsoft account page. Use the button below to open the official page."));
            _productNote.Text = string.Join("\n", bits);
            // Only Locked editions use the warning colour.
            _productNote.Foreground = p.Method == OfficeKit.OfficeInstallMethod.Locked ? _warn : _sub;
        }
        else if (_plan is not null)
        {
            // In the setup flow no selection means the no-Office card, so the note says nothing
            // will be installed.
            _productNote.Text = L("Không cài Office trong lần thiết lập này.",
                "Office is not installed in this setup.");
            _productNote.Foreground = _sub;
        }

        // The portal button is shown only for AccountPortal editions that have a non-empty URL.
        _btnPortal.Visibility = p is not null
                && p.Method == OfficeKit.OfficeInstallMethod.AccountPortal
                && p.PortalUrl.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // The volume checkbox appears only for volume editions that install through
        // ConfigurationXml.
        _volume.Visibility = p is { IsVolume: true, Method: OfficeKit.OfficeInstallMethod.ConfigurationXml }
            ? Visibility.Visible : Visibility.Collapsed;

        _conflicts.Text = string.Join("\n", Conflicts());
        // The conflicts box hides itself whenever there is no conflict text.
        _conflicts.Visibility = _conflicts.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Refresh does not await this call and carries on with the rest of the repaint.
        PaintDiskInfoAsync();

        // Keep-cache and the desktop shortcut only apply to an install, so both are disabled while
        // download-only is ticked.
        _keepCache.IsEnabled = _downloadOnly.IsChecked != true;
        _desktopLnk.IsEnabled = _downloadOnly.IsChecked != true;
        _configError.Text = "";
        _configError.Visibility = Visibility.Collapsed;

        // The hint always resolves Auto, so it shows this PC's suggestion whatever the user
        // picked. The summary, by contrast, shows the user's choice.
        var resolved = Tpl.ResolveArch(OfficeKit.OfficeArch.Auto, _os64, _installed);
        _archHint.Text = L($"Gợi ý cho máy này: {resolved}-bit.", $"Suggested for this PC: {resolved}-bit.");

        PaintSummary();

        var apps = SelectedApps();
        // Update runs first, and the texts below then replace what it wrote for the count and the
        // names.
        _bar.Update(apps.Count, apps.Select(AppName),
            L("Xem lại & tuỳ chọn", "Review & Options"),
            Wiz.CanContinue(p, apps.Count));

        // Quick install is handled only when that button exists.
        if (_btnQuick is not null)
        {
            // QuickPath also reads whether the terms were accepted earlier. None disables the
            // button, and Review means a volume edition that still needs license confirmation.
            var quick = Wiz.QuickPath(p, apps.Count, Prefs.Get<bool>("office.terms_ok", false));
            _btnQuick.IsEnabled = quick != Wiz.QuickInstall.None;
            _btnQuick.ToolTip = quick == Wiz.QuickInstall.None
                ? L("Chọn một bản cài được và ít nhất một ứng dụng.",
                    "Pick an installable edition and at least one app.")
                : quick == Wiz.QuickInstall.Review
                    ? L("Bản Volume: cần xác nhận giấy phép ở bước sau.",
                        "Volume edition: confirm the license on the next step.")
                    : L("Cài ngay với bản, ngôn ngữ và tuỳ chọn đang chọn.",
                        "Install now with the selected edition, language and options.");
        }

        _bar.CountText.Text = p is null ? WizardText.NoneSelected : L(p.NameVi, p.NameEn);
        // The app count is shown only for ConfigurationXml editions. For other editions the names
        // line is empty and the primary button's tooltip explains why.
        _bar.NamesText.Text = p is not null && p.Method == OfficeKit.OfficeInstallMethod.ConfigurationXml
            ? L($"{apps.Count} ứng dụng", $"{apps.Count} apps")
            : "";
        if (p is not null && p.Method != OfficeKit.OfficeInstallMethod.ConfigurationXml)
        {
            _bar.Primary.ToolTip = L("Bản này không cài qua EVVOVO — chọn bản khác.",
                "This edition does not install through EVVOVO — pick another one.");
        }

        PaintReview();
    }

    // ── review page ────────────────────────────────────────────────────

    private void PaintReview()
        => _review.Paint(Wiz.VolumeOk(Product, _volume.IsChecked == true)
            && _step == OfficeKit.OfficeWizardStep.Review);

    // ── detection banner ───────────────────────────────────────────────

    /// <summary>
    /// One readable sentence for the Office found on this PC: the
    /// products, Visio/Project, the install type, languages and how it
    /// gets updates.
    /// </summary>
    private static string ExistingSummary(OfficeKit.InstalledOffice o)
    {
        // Release ids are mapped to friendly names, and empty names and duplicates are dropped.
        var names = o.ProductReleaseIds
            .Select(OfficeKit.OfficeDetectLogic.FriendlyProduct)
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();
        // Visio and Project are added from the detection flags only when no release id already
        // produced them.
        if (o.HasVisio && !names.Contains("Visio")) names.Add("Visio");
        if (o.HasProject && !names.Contains("Project")) names.Add("Project");

        // Visio/Project go in brackets after the main products.
        var addOns = names.Where(n => n is "Visio" or "Project").ToList();
        // The main products make up the headline. When there are none, the first MSI product is
        // used, and then the generic "Microsoft Office".
        var todo = names.Except(addOns).ToList();
        var hdl = todo.Count > 0
            ? string.Join(", ", todo)
            : o.MsiProducts.Count > 0 ? o.MsiProducts[0] : "Microsoft Office";
        var extra = addOns.Count == 0 ? ""
            : L(" (kèm " + string.Join(", ", addOns) + ")",
                " (with " + string.Join(", ", addOns) + ")");
        var msi = o.Kind == OfficeKit.OfficeInstallKind.Msi
            ? L(" (bản cài kiểu cũ MSI)", " (older MSI install)")
            : "";
        // For example, main names A and B with Visio, on an MSI install, read "This PC has A, B
        // (with Visio) (older MSI install)".
        var parts = new List<string> { L($"Máy đã có {hdl}{extra}{msi}", $"This PC has {hdl}{extra}{msi}") };
        if (o.Languages.Count > 0)
        {
            // Vietnamese text continues with a lowercase start.
            var lang = string.Join(", ", o.Languages.Select(LangName));
            // The length check keeps lang[0] from being read when every language name came back
            // empty.
            parts.Add(LanguageManager.IsEnglish || lang.Length == 0
                ? lang
                : char.ToLower(lang[0], new CultureInfo("vi-VN")) + lang[1..]);
        }
        // A channel with no plain wording adds no part, so the sentence simply ends after the
        // languages.
        var ch = ChannelPlain(o.Channel);
        if (ch.Length > 0) parts.Add(ch);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Named channels match exactly and case-sensitively, while the PerpetualVL prefix is matched
    /// ignoring case. Any other value returns an empty string, which ExistingSummary drops.
    /// </summary>
    private static string ChannelPlain(string c) => c switch
    {
        "Current" or "MonthlyEnterprise" =>
            L("tự cập nhật hằng tháng", "updates monthly"),
        "CurrentPreview" or "BetaChannel" =>
            L("tự cập nhật bản dùng thử", "gets preview updates"),
        "SemiAnnual" or "SemiAnnualPreview" =>
            L("tự cập nhật 6 tháng một lần", "updates every 6 months"),
        _ when c.StartsWith("PerpetualVL", StringComparison.OrdinalIgnoreCase) =>
            L("bản cố định, chỉ nhận bản vá bảo mật", "fixed version, security fixes only"),
        _ => "",
    };

    // ── static bits ────────────────────────────────────────────────────

    /// <summary>
    /// The architecture picker's caption and the suggestion for this PC.
    /// </summary>
    private System.Windows.Controls.StackPanel ArchDesc()
    {
        var stack = new StackPanel();
        stack.Children.Add(Text(
            L("Tự động: theo Windows và Office đang có trên máy.", "Automatic: follows Windows and the Office already on this PC."),
            _sub, 12));
        // _archHint is the same TextBlock that Refresh fills. ArchDesc only places and styles it.
        stack.Children.Add(Styled(_archHint, _accent));
        _archHint.FontSize = 12.5;
        _archHint.FontWeight = FontWeights.SemiBold;
        _archHint.Margin = new Thickness(0, 2, 0, 0);
        return stack;
    }

    // ── detection ──────────────────────────────────────────────────────

    private async Task DetectAsync()
    {
        try
        {
            // Detection runs on the thread pool, and the await returns to the caller's context
            // before _installed is used here.
            _installed = await Task.Run(() => _detector.Detect());
        }
        catch (Exception ex)
        {
            // A failed detection becomes an InstalledOffice that carries only the message, so the
            // banner and Refresh still run.
            _installed = new OfficeKit.InstalledOffice { Error = ex.Message };
        }

        var o = _installed;
        // The tooltip is cleared first, so the error and not-installed cases do not keep details
        // from an earlier detection.
        _existing.ToolTip = null;
        if (o.Error.Length > 0)
        {
            _existing.Text = L("Không đọc được Office trên máy: " + o.Error,
                "Could not read Office on this PC: " + o.Error);
        }
        else if (o.Kind == OfficeKit.OfficeInstallKind.None)
        {
            _existing.Text = L("Chưa có Microsoft Office.", "Microsoft Office is not installed.");
        }
        else
        {
            // The summary line stays short; the details go in its tooltip.
            var kind = o.Kind switch
            {
                OfficeKit.OfficeInstallKind.ClickToRun => "Click-to-Run",
                OfficeKit.OfficeInstallKind.Msi => "MSI",
                OfficeKit.OfficeInstallKind.Both => "Click-to-Run + MSI",
                _ => L("không rõ loại", "unknown type"),
            };
            // TrimEnd removes the trailing spaces left when Version or Platform is empty.
            var lines = new List<string>
            {
                L($"Đang có Office ({kind}) {o.Version} {o.Platform}".TrimEnd(),
                    $"Office installed ({kind}) {o.Version} {o.Platform}".TrimEnd()),
            };
            if (o.ProductReleaseIds.Count > 0)
                lines.Add(L("Sản phẩm: " + string.Join(", ", o.ProductReleaseIds),
                    "Products: " + string.Join(", ", o.ProductReleaseIds)));
            if (o.Channel.Length > 0)
                lines.Add(L("Kênh cập nhật: " + o.Channel, "Update channel: " + o.Channel));
            if (o.Languages.Count > 0)
                lines.Add(L("Ngôn ngữ: " + string.Join(", ", o.Languages),
                    "Languages: " + string.Join(", ", o.Languages)));
            if (o.HasVisio || o.HasProject)
                lines.Add(L("Có Visio / Project trên máy.", "Visio / Project is installed."));
            // The banner shows the short sentence, and the tooltip lists the raw ids, channel and
            // languages one per line.
            _existing.Text = ExistingSummary(o);
            _existing.ToolTip = string.Join("\n", lines);
        }

        PaintTools(true);
        // Refresh runs after _installed is set, so the architecture hint and the summary resolve
        // against the detected Office.
        Refresh();
    }
}
