using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

// Members the other parts of the Office window call and no part held: the stage list, the
// process names, time limits, the inventory read and the uninstall run of the wizard flow.
internal sealed partial class OfficeManagerWindow
{
    /// <summary>Install stages shown on the run page, in order.</summary>
    private static readonly OfficeStage[] Stages =
    {
        OfficeStage.CheckSystem, OfficeStage.CheckOffice, OfficeStage.VerifyConfig, OfficeStage.DownloadOdt,
        OfficeStage.DownloadOffice, OfficeStage.Install, OfficeStage.Verify,
    };

    /// <summary>Process names of the Office apps (no ".exe").</summary>
    private static readonly string[] OfficeProcs =
        { "WINWORD", "EXCEL", "POWERPNT", "OUTLOOK", "ONENOTE", "MSACCESS", "MSPUB", "VISIO", "WINPROJ" };

    /// <summary>How long a Click-to-Run client run is watched before the page unlocks.</summary>
    private static readonly TimeSpan C2RWatchLimit = TimeSpan.FromMinutes(30);

    /// <summary>How long the ODT may take to add or remove a language.</summary>
    private static readonly TimeSpan LanguageSetupTimeout = TimeSpan.FromMinutes(45);

    /// <summary>Nearest visual ancestor of type T.</summary>
    private static T? Find<T>(DependencyObject? d) where T : DependencyObject
    {
        // The walk starts at the parent, so d itself is never returned even when it is a T; a null
        // d gives null.
        for (var p = d is null ? null : VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is T t) return t;
        return null;
    }

    /// <summary>Bytes under the Office install folders; measures install progress on disk.</summary>
    private static long OfficeFilesBytes()
    {
        long total = 0;
        // Reparse points are skipped so junctions and symbolic links are not followed, which would
        // count files twice or loop. Inaccessible folders are passed over instead of throwing.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // GetFolderPath gives an empty string for a folder that does not exist, and in a 32-bit
        // process both entries can name the same folder, so empties are dropped and duplicates
        // counted once.
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                     .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var dir = Path.Combine(pf, "Microsoft Office");
            // If enumeration throws partway, total is left unchanged, so that folder counts as
            // zero for this reading.
            try { if (Directory.Exists(dir)) total += new DirectoryInfo(dir).EnumerateFiles("*", opts).Sum(f => f.Length); }
            catch (Exception ex) { Diag.Silent("Office.FilesBytes", ex); }
        }
        return total;
    }

    private static string SourceText(OfficeProductSource s) => s switch
    {
        OfficeProductSource.ClickToRun => "Click-to-Run",
        OfficeProductSource.Msi => "MSI",
        OfficeProductSource.Store => "Microsoft Store",
        _ => "",
    };

    private static string MethodText(OfficeUninstallMethod m) => m switch
    {
        OfficeUninstallMethod.OdtRemove => L("Công cụ gỡ chính thức của Microsoft (ODT)", "Microsoft's official removal tool (ODT)"),
        OfficeUninstallMethod.RegisteredUninstaller => L("Bộ gỡ đã đăng ký với Windows", "Uninstaller registered with Windows"),
        OfficeUninstallMethod.StoreUninstall => L("Gỡ gói Microsoft Store", "Remove the Microsoft Store package"),
        _ => L("Không gỡ tự động được — xem hướng dẫn chính thức", "Cannot be removed automatically — see the official guide"),
    };

    private static string NotReadyText() => L("Chưa sẵn sàng gỡ Office trên máy này.", "Office removal is not available on this PC.");

    /// <summary>Reads the installed Office list in the background and refreshes the uninstall page.</summary>
    private async Task LoadInventoryAsync(bool force)
    {
        var reader = InventoryReader;
        // A load already running is never started twice. Without force, a list already read is
        // reused.
        if (reader == null || _invLoading || (!force && _inventory != null)) return;
        _invLoading = true;
        try
        {
            // The read runs on the thread pool. The label and grid updates after it rely on
            // resuming on the UI thread.
            _inventory = await Task.Run(reader.ReadInventory);
            _invLicense.Text = LicenseText(_inventory.License) + " · " + L(_inventory.LicenseDetailVi, _inventory.LicenseDetailEn);
            // A non-empty error replaces the product count.
            _invInfo.Text = _inventory.Error.Length > 0 ? _inventory.Error
                : L($"{_inventory.Products.Count} sản phẩm Office", $"{_inventory.Products.Count} Office products");
            _invGrid.ItemsSource = _inventory.Products;
        }
        catch (Exception ex) { Diag.Silent("Office.Inventory", ex); }
        finally { _invLoading = false; }
        // This runs even when the read failed, so the page shows whatever _inventory last held.
        FillUninstallList();
    }

    /// <summary>Runs the removal of the picked products (wizard step 3) and reports each row.</summary>
    private async Task RunUninstallAsync(IReadOnlyList<PickCardItem> picked, IProgress<WizardItemState> progress, CancellationToken ct)
    {
        var products = picked.Select(p => p.Tag).OfType<OfficeInstalledProduct>().ToList();
        if (_uninstaller == null || products.Count == 0) return;
        // The plan is taken before the run so rows that cannot be removed automatically can be
        // told apart afterwards.
        var plan = _uninstaller.Plan(UnMode, products);
        foreach (var it in picked) progress.Report(new WizardItemState(it.Id, WizardItemKind.Running, L("Đang gỡ…", "Removing…")));
        var req = new OfficeUninstallRequest
        {
            Mode = UnMode, UserConfirmed = true, DeepConfirmed = _deepConfirm.IsChecked == true, Products = products,
        };
        _unStart = DateTime.Now;
        // One run removes all products together, so every stage update puts the same detail on
        // every row.
        var stage = new Progress<OfficeUninstallProgress>(p =>
        {
            _unStage = p.Stage;
            _unDetail = L(p.DetailVi, p.DetailEn);
            foreach (var it in picked)
                progress.Report(new WizardItemState(it.Id, WizardItemKind.Running, _unDetail));
        });
        OfficeUninstallResult r;
        // Any exception, cancellation included, becomes a result with an Unknown error, so each
        // row still gets a final state below.
        try { r = await _uninstaller.RunAsync(req, stage, ct); }
        catch (Exception ex)
        {
            Diag.Silent("Office.Uninstall", ex);
            r = new OfficeUninstallResult { Error = OfficeErrorCode.Unknown, TechLog = ex.Message };
        }
        foreach (var it in picked)
        {
            var prod = (OfficeInstalledProduct)it.Tag!;
            // Plan items are matched by instance, so this relies on the plan holding the same
            // product objects it was given.
            var notSupported = plan.Any(i => ReferenceEquals(i.Product, prod) && i.Method == OfficeUninstallMethod.NotSupported);
            var (kind, text) = OfficeUninstallLogic.RowOutcome(prod, r, notSupported) switch
            {
                OfficeUninstallRow.Removed => (WizardItemKind.Done, L("Đã gỡ", "Removed")),
                OfficeUninstallRow.StillPresent => (WizardItemKind.Failed, L("Vẫn còn trên máy", "Still on this PC")),
                OfficeUninstallRow.ToolNotFinished => (WizardItemKind.Failed, L("Bộ gỡ chưa chạy xong", "The uninstaller did not finish")),
                OfficeUninstallRow.NotSupported => (WizardItemKind.Skipped, L("Gỡ tay theo hướng dẫn chính thức", "Remove it by hand with the official guide")),
                OfficeUninstallRow.Stopped => (WizardItemKind.Stopped, L("Đã dừng", "Stopped")),
                _ => (WizardItemKind.Failed, L(OfficeErrorCatalog.Describe(r.Error).TitleVi, OfficeErrorCatalog.Describe(r.Error).TitleEn)),
            };
            // The result covers the whole run, so the restart note goes on every row.
            progress.Report(new WizardItemState(it.Id, kind, text, r.RebootRequired ? L("Cần khởi động lại máy.", "Restart required.") : ""));
        }
        // This is never set when the early return above is taken.
        _unFinished = true;
    }

    /// <summary>Marks step n (1-based) of the install flow strip as done.</summary>
    private void MarkFlow(int n)
    {
        // n is 1-based; a value outside the strip does nothing. The dots and numbers are checked
        // on their own because their arrays may be shorter.
        int i = n - 1;
        if (_flowDone is null || i < 0 || i >= _flowDone.Length) return;
        _flowDone[i] = true;
        if (_flowDots is { } dots && i < dots.Length) dots[i].Background = _ok;
        if (_flowNums is { } nums && i < nums.Length) nums[i].Text = "✓";
    }

    private static Brush Gradient(string c1, string c2)
    {
        var a = (Color)ColorConverter.ConvertFromString(c1);
        var b = (Color)ColorConverter.ConvertFromString(c2);
        // The gradient runs along a 45-degree line. Freezing makes the brush read-only and usable
        // from any thread.
        var g = new LinearGradientBrush(a, b, 45);
        g.Freeze();
        return g;
    }

    /// <summary>A glyph on a rounded gradient square, as an element.</summary>
    private static Border IconBadge(string glyph, string c1, string c2) => new()
    {
        Width = 38, Height = 38, CornerRadius = new CornerRadius(9), Background = Gradient(c1, c2),
        Child = new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>A glyph on a rounded gradient square, as an image for the pick cards.</summary>
    private static ImageSource BadgeImage(string glyph, string c1, string c2, string font)
    {
        var text = new FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(font), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 20, Brushes.White, 1.0);
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawRoundedRectangle(Gradient(c1, c2), null, new Rect(0, 0, 40, 40), 9, 9);
            // This centres the glyph in the 40×40 square. For example, text 12 wide starts at (40
            // − 12) / 2 = 14.
            dc.DrawText(text, new Point((40 - text.Width) / 2, (40 - text.Height) / 2));
        }
        var img = new DrawingImage(group);
        // Freezing lets the same image be shared by many cards and across threads.
        img.Freeze();
        return img;
    }

    /// <summary>Office mark for the product cards.</summary>
    private static ImageSource OfficeLogo() => BadgeImage("O", "#F97316", "#C2410C", "Segoe UI");

    /// <summary>Letter badge in the app's colour.</summary>
    private static ImageSource AppIcon(OfficeApp a) => a switch
    {
        OfficeApp.Word => BadgeImage("W", "#2B7CD3", "#185ABD", "Segoe UI"),
        OfficeApp.Excel => BadgeImage("X", "#21A366", "#107C41", "Segoe UI"),
        OfficeApp.PowerPoint => BadgeImage("P", "#ED6C47", "#C43E1C", "Segoe UI"),
        OfficeApp.Outlook => BadgeImage("O", "#28A8EA", "#0364B8", "Segoe UI"),
        OfficeApp.OneNote => BadgeImage("N", "#9332BF", "#7719AA", "Segoe UI"),
        OfficeApp.Access => BadgeImage("A", "#C94F60", "#A4373A", "Segoe UI"),
        OfficeApp.Publisher => BadgeImage("P", "#19A5A0", "#077568", "Segoe UI"),
        OfficeApp.Teams => BadgeImage("T", "#7B83EB", "#5059C9", "Segoe UI"),
        _ => BadgeImage("\uE753", "#28A8EA", "#0364B8", "Segoe MDL2 Assets"),
    };

    // ---- Tools page pieces ----

    /// <summary>Detail panel of a group card: icon, title and its rows.</summary>
    private Border Expand(string glyph, string c1, string c2, string vi, string en, params UIElement?[] rows)
        => SectionI(glyph, c1, c2, L(vi, en), null, null, rows);

    /// <summary>Explanatory text at the top of a group panel.</summary>
    private TextBlock GroupNote(string vi, string en)
        => new() { Text = L(vi, en), Foreground = _sub, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };

    /// <summary>The controls of a group panel on one wrapping row.</summary>
    private static WrapPanel FirstWin(params FrameworkElement?[] controls)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var c in controls)
            if (c != null) { c.Margin = new Thickness(0, 0, 8, 6); c.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(c); }
        return row;
    }

    private async void ShowLicense() => await CheckLicenseAsync();

    private void ScanPst() => RunOutlookTool("scanpst");

    private void ResetFolderViews() => RunOutlookTool("/cleanviews");
}
