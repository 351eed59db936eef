using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views
{
    // Main part of the new-PC panel: the constructor, the state and catalogs the other parts share,
    // the runners, and the helpers the parts call.
    internal sealed partial class NewPcSetupPanel
    {
        /// <summary>The install hub that hosts this panel and runs its app installs.</summary>
        internal InstallHubWindow Hub { get; }

        /// <summary>The shared wizard (pick → review → progress) that shows the cards.</summary>
        internal WizardHost Host { get; }

        /// <summary>Every line of the plan (apps, runtimes, extensions, Office, Windows toggles).</summary>
        internal List<NewPcTask> Tasks { get; } = new();

        /// <summary>The runners that carry out plan lines, tried in order.</summary>
        private readonly List<INewPcExecutor> Executors = new();

        public NewPcSetupPanel(InstallHubWindow hub)
        {
            Hub = hub;
            // Alive is set before anything else runs.
            Alive = true;
            // The tab and the filter picked last time come back; an unknown value falls back to the first.
            try
            {
                // With no Prefs the defaults apply. The checks below the try also cover values
                // that failed to load.
                _chip = Prefs?.Get("newpc.chip", ChipSw) ?? ChipSw;
                _filter = Prefs?.Get("newpc.filter", 0) ?? 0;
            }
            catch (Exception ex) { Diag.Silent("NewPc.prefs.chip", ex); }
            // A saved tab key that no longer exists falls back to the software tab.
            if (!ChipDefs.Any(d => d.Key == _chip)) _chip = ChipSw;
            // A saved filter index outside Filters falls back to "All".
            if (_filter < 0 || _filter >= Filters.Length) _filter = 0;
            Host = new WizardHost(this);

            // The plan lines, tab by tab; each builder registers the runner for its lines.
            BuildSoftware();
            BuildComponents();
            BuildBrowserExt();
            // This runs right after BuildBrowserExt, on the extension lines that builder made.
            ApplyBrowserExtDefaults();
            BuildOffice();
            BuildWindows();
            BuildToggles();
            BuildTweaks();
            // LoadAdvanced runs after every builder, once all plan lines exist.
            LoadAdvanced();

            // Layout: the tab row above the wizard; the grouped progress and the stuck-installer
            // hint under the run rows.
            Content = BuildTabBar();
            // The stuck-installer banner is added before the progress host, so it sits above it.
            Host.Run.Stack.Children.Add(StuckBanner());
            Host.Run.Stack.Children.Add(_progressHost);
            Host.Chips.SideChipChanged += SideChip;
            PaintSide();
            AttachSoftwareSearch();
            AttachSidePlan();
            AttachRunner();
            AttachProfile();
            // The time from construction to Loaded is recorded, and a refresh is queued again
            // after load. The call below queues one at once.
            Loaded += (_, _) => { _loadedAt = OpenTiming.ElapsedMilliseconds; QueueRefresh(); };
            QueueRefresh();
        }

        // ---- the run ----
        private List<NewPcTask> _job = new();
        /// <summary>
        /// Every id set and map here compares case-insensitively, so ids differing only in case are
        /// the same line.
        /// </summary>
        private readonly HashSet<string> _cancelled = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _doneBefore = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _offlineSkip = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _runCards = new();
        private IProgress<WizardItemState>? _wizProgress;
        /// <summary>
        /// A source that already exists, so cancellation code can use it before any run starts.
        /// </summary>
        private CancellationTokenSource _abort = new();
        private CancellationTokenSource? _dlCts;
        private NewPcCheckpoint? _resume;
        private bool _stop, _closing, _sessionEnded, _quiet;
        private readonly Stopwatch _runClock = new();
        private DispatcherTimer? _watchTick, _clockTick;
        private ProfileService.PendingRun? _profileRun;

        // ---- cards and their state ----
        private readonly Dictionary<string, PickCardItem> _items = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, NewPcResult> _toggleBlock = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool?> _now = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<NewPcSystemLogic.TogglePart>> _parts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<NewPcTask> _batModes = new();
        private readonly List<NewPcTask> _sw = new();
        private readonly Dictionary<string, ImageSource> _swIcons = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string>? _remember, _extra;
        private (bool, bool, bool, bool, bool) _wuSnap;
        private NewPcTask? _bl, _wu, _officeTask;
        private string _chip = "";
        private int _filter;

        // ---- browser extensions ----
        private readonly List<(BrowserExtension Ext, NewPcTask Task)> _bext = new();
        private readonly List<(BrowserExtension Ext, NewPcTask Task)> _bextShown = new();
        private readonly HashSet<string> _bextExplicit = new(StringComparer.OrdinalIgnoreCase);
        private BrowserExtSnapshot? _bextSnap;
        private ExtTarget? _bextTarget;
        private StackPanel? _bextListPanel;
        private ScrollViewer? _bextView;
        private ContentControl? _bextTargetHost, _bextBulkHost;

        // ---- layout ----
        private ReviewPage? _review;
        private Panel _side = new StackPanel();
        private Grid? _cardsOverlay;
        private FrameworkElement? _hubSide;
        private readonly Popup _fly = new() { StaysOpen = false, AllowsTransparency = true };
        private TextBlock? _progTime;

        // ---- Office ----
        private OfficeManagerWindow? _officeEditor;
        private FrameworkElement? _officeView;
        private string? _officeSig;
        private bool _officeReloading, _officeIdleQueued;

        // ---- card ids and chip keys (internal keys: the chips' text comes from ChipDefs) ----
        internal const string BatteryCardId = "battery";
        private const string ChipSw = "sw", ChipBext = "bext", ChipComp = "comp", ChipWin = "win", ChipOffice = "office", ChipTweak = "tweak";

        // ---- more state the parts share ----
        private readonly Dictionary<string, (NewPcState State, string Vi, string En)> _swBase = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (NewPcTask Task, NewPcFound Found)> _foundTasks = new(StringComparer.OrdinalIgnoreCase);
        private List<NewPcFound> _found = new();
        private string? _foundQ, _foundSig;
        private NewPcTask? _batPick;
        private SysInfoWpf.Services.Office.InstalledOffice? _officeInst;
        private CancellationTokenSource? _officeStop;
        private readonly HashSet<string> _avDeclined = new(StringComparer.OrdinalIgnoreCase);
        private bool _avUnattended, _profileAgreed, _headerHook, _summaryShown, _firstRefreshLogged;
        private readonly HashSet<string> _swIconLoading = new(StringComparer.OrdinalIgnoreCase);
        private bool _refreshQueued, _decorateQueued, _planQueued, _wuGuard;
        private bool _hasBattery;
        private DateTime _profileStartUtc;
        private string? _bextListSig, _sideSig, _tabSig;
        private (string Vi, string En)? _profileNote;
        private string _consentSig = "";
        private readonly Stopwatch _runSw = new();
        private readonly TextBlock _statusPick = new(), _statusRun = new();
        private Border? _stuckBanner, _tabBar;
        private Button? _addSw;
        private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal };
        private readonly StackPanel _progressHost = new();
        private ColumnDefinition? _hubSideCol;
        private readonly List<Button> _toolsButtons = new();
        private static readonly Dictionary<string, ImageSource> _kindIcons = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FrameworkElement> _termsCards = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A weak table: a card's stored signature does not keep the card alive and goes away with
        /// it.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, string> _cardSig = new();
        // ---- timings ----
        private readonly Stopwatch OpenTiming = Stopwatch.StartNew();
        private long _loadedAt;
        internal HubStartTiming? LastRefreshTiming { get; private set; }
        internal HubStartTiming? LastFullRefreshTiming { get; private set; }

        // ---- sizes and limits ----
        private const double BtnH = 32, ToggleCell = 320, GridCell = 172;
        private static readonly TimeSpan OfficeWaitLimit = TimeSpan.FromMinutes(30);
        private const int BextWebMax = 20;
        private const string BextWebKey = "newpc.bext_web", BextSeenKey = "newpc.bext_seen";
        internal const string VcGroupId = "vc:group";
        private const string VnTimeId = NewPcOrder.VnTimeId;
        private const string Net48Url = "https://dotnet.microsoft.com/download/dotnet-framework/net48";
        private const string Net35Url = "https://dotnet.microsoft.com/download/dotnet-framework/net35-sp1";

        // ---- more state ----
        private readonly List<ToggleDef> _toggleDefs = new();
        private readonly List<(VcChild Child, NewPcTask Task)> _vc = new();
        private int _pickOrder = 500, _bextWebOrder = 1000;
        private NetFx35Path _net35Path;
        private Dictionary<string, (NewPcFound Info, int Order)>? _foundBy;
        private static DataTemplate? _batTemplate;
        private DataTemplate? _pickerTemplate;
        private NewPcPlanView? _planOverride;
        private Button? _bextQ;
        private StackPanel? _bextWebList;
        private List<ExtWebItem> _bextWebItems = new();
        private ExtWebError _bextWebErr;
        private bool _bextWebLoading;
        private readonly HashSet<string> _bextOptLoaded = new(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource? _bextWebCts;

        // ---- catalogs ----
        /// <summary>Card filters (side chip): everything, what is still to do, what is picked.</summary>
        private static readonly (string Vi, string En, Func<NewPcTask, bool> Pass)[] Filters =
        {
            F("Tất cả", "All", _ => true),
            F("Còn phải làm", "Still to do", t => t.State is not (NewPcState.Present or NewPcState.Success)),
            F("Đã chọn", "Picked", t => t.Selected),
        };

        /// <summary>The tabs, in order; the keys are the chip keys above.</summary>
        private static readonly IReadOnlyList<ChipItem> ChipDefs = new[]
        {
            new ChipItem(ChipSw, "Phần mềm", "Software"),
            new ChipItem(ChipBext, "Tiện ích trình duyệt", "Browser extensions"),
            new ChipItem(ChipComp, "Thành phần", "Components"),
            new ChipItem(ChipOffice, "Office", "Office"),
            new ChipItem(ChipWin, "Windows", "Windows"),
            new ChipItem(ChipTweak, "Tinh chỉnh", "Tweaks"),
        };

        /// <summary>Basic apps, ticked by default: (winget id, fallback name, group Vi, group En); the
        /// groups are the catalog's (AppCatalog.Apps).</summary>
        private static readonly (string, string, string, string)[] BasicApps =
        {
            ("Google.Chrome", "Google Chrome", "Trình duyệt", "Browsers"),
            ("7zip.7zip", "7-Zip", "Nén / giải nén", "Archivers"),
            ("VNGCorp.Zalo", "Zalo", "Liên lạc", "Communication"),
            ("DucFabulous.UltraViewer", "UltraViewer", "Điều khiển từ xa", "Remote access"),
            ("Foxit.FoxitReader", "Foxit PDF Reader", "Văn phòng / PDF", "Office / PDF"),
            ("VideoLAN.VLC", "VLC media player", "Đa phương tiện", "Media"),
        };

        /// <summary>Optional groups, not ticked: (group Vi, group En, winget ids).</summary>
        private static readonly (string, string, string[])[] OptionalGroups =
        {
            ("Trình duyệt", "Browsers", new[] { "Mozilla.Firefox", "CocCoc.CocCoc" }),
            ("Liên lạc", "Communication", new[] { "Zoom.Zoom", "Telegram.TelegramDesktop" }),
            ("Điều khiển từ xa", "Remote access", new[] { "TeamViewer.TeamViewer", "AnyDesk.AnyDesk" }),
            ("Văn phòng / PDF", "Office / PDF", new[] { "Notepad++.Notepad++" }),
        };

        /// <summary>Groups of the Windows tab, in display order.</summary>
        private static readonly (string Key, string Vi, string En)[] WinGroups =
        {
            ("power", "Nguồn & pin", "Power & battery"),
            ("time", "Ngày giờ", "Date & time"),
            ("security", "Bảo mật & cập nhật", "Security & updates"),
        };

        /// <summary>Card id → Windows group key.</summary>
        private static readonly Dictionary<string, string> WinGroupOf = new(StringComparer.OrdinalIgnoreCase)
        {
            [BatteryCardId] = "power", ["win:hibernate"] = "power", ["win:faststartup"] = "power",
            ["win:sleeps3"] = "power", ["win:autobright"] = "power",
            [NewPcOrder.VnTimeId] = "time", ["tweak:region_date_vn"] = "time", ["tweak:region_time_24h"] = "time",
            ["bitlocker:os"] = "security", ["wu:block"] = "security", ["win:telemetry"] = "security",
        };

        /// <summary>Own glyph (Segoe MDL2) and tile colour of single system lines.</summary>
        private static readonly Dictionary<string, (string Glyph, Color Color)> TaskGlyphs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["win:hibernate"] = ("\uE708", Color.FromRgb(0x3A, 0x4B, 0x8C)),
            ["win:faststartup"] = ("\uE945", Color.FromRgb(0x00, 0x63, 0xB1)),
            ["win:sleeps3"] = ("\uE708", Color.FromRgb(0x51, 0x2B, 0xD4)),
            ["win:autobright"] = ("\uE706", Color.FromRgb(0xC2, 0x7C, 0x0E)),
            [NewPcOrder.VnTimeId] = ("\uE823", Color.FromRgb(0xC5, 0x0F, 0x1F)),
            ["win:telemetry"] = ("\uE9D9", Color.FromRgb(0x5C, 0x5C, 0x70)),
            ["sys:classicmenu"] = ("\uE700", Color.FromRgb(0x48, 0x4E, 0x8A)),
            ["sys:gamedvr"] = ("\uE7FC", Color.FromRgb(0x10, 0x7C, 0x10)),
            ["sys:dualboot"] = ("\uE823", Color.FromRgb(0x00, 0x7A, 0x6E)),
        };

        /// <summary>The BitLocker blocks the BitLocker line sets: block, name Vi, name En.</summary>
        private static readonly (BitLockerService.Block, string, string)[] BlBlocks =
        {
            (BitLockerService.Block.AutoEncrypt, "Chặn Windows tự mã hóa", "Stop automatic encryption"),
            (BitLockerService.Block.RemovableDrives, "Chặn mã hóa ổ USB", "Block USB drive encryption"),
            (BitLockerService.Block.ContextMenu, "Ẩn BitLocker ở menu chuột phải", "Hide BitLocker from the right-click menu"),
        };

        /// <summary>One row of the optional app picker (a NewPcPickerRow).</summary>
        private const string PickerRowTemplate = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
  <DockPanel Margin=""2,3"">
    <CheckBox DockPanel.Dock=""Left"" VerticalAlignment=""Center"" IsChecked=""{Binding Checked, Mode=TwoWay}"" IsEnabled=""{Binding CanTick}"" Margin=""0,0,8,0""/>
    <Grid DockPanel.Dock=""Left"" Width=""28"" Height=""28"" Margin=""0,0,10,0"">
      <TextBlock Text=""{Binding Letter}"" FontWeight=""SemiBold"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
      <Image Source=""{Binding Icon}"" Width=""28"" Height=""28""/>
    </Grid>
    <StackPanel>
      <TextBlock Text=""{Binding Name}"" FontWeight=""SemiBold"" TextTrimming=""CharacterEllipsis""/>
      <TextBlock Text=""{Binding Sub}"" FontSize=""12"" Opacity=""0.75"" TextTrimming=""CharacterEllipsis""/>
    </StackPanel>
  </DockPanel>
</DataTemplate>";

        // ---- small helpers the parts share ----
        /// <summary>Joins the non-empty parts with " · ".</summary>
        private static string JoinParts(params string[] parts) => string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));

        private static void Mi(ContextMenu menu, string header, Action run)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => run();
            menu.Items.Add(mi);
        }

        /// <summary>The search frame follows the box: accent while focused, stronger line on hover.</summary>
        private static void ApplySearchFrameState(TextBox box, Border frame)
            => frame.SetResourceReference(Border.BorderBrushProperty,
                box.IsKeyboardFocusWithin ? "AccentBrush" : box.IsMouseOver ? "TextMutedBrush" : "LineStrongBrush");

        /// <summary>
        /// Null when the key is missing, instead of the exception FindResource throws.
        /// </summary>
        private object? Res(string key) => TryFindResource(key);

        /// <summary>Semantic scores arrived: the extension list is drawn again.</summary>
        private void ReflowCards() => Dispatcher.BeginInvoke(new Action(PaintBrowserExtList));

        private void SetTaskSelected(NewPcTask t, bool on)
        {
            // Nothing happens when the state is already the same: no remember, no event, no
            // refresh.
            if (t.Selected == on) return;
            t.Selected = on;
            t.Touched = true;
            // Every line the user sets through here is marked as explicitly chosen.
            _bextExplicit.Add(t.Id);
            if (_items.TryGetValue(t.Id, out var it)) it.Selected = on;
            Remember(t);
            SelectionChanged?.Invoke(t);
            QueueRefresh();
        }

        /// <summary>Reads the machine for one web extension; the result counts only while the line
        /// still waits for it and no run has started.</summary>
        private async Task DetectWebAsync(BrowserExtension e, NewPcTask t)
        {
            BrowserExtSnapshot? snap = null;
            try { snap = await Task.Run(() => BrowserExtSnapshot.TakeMachine(new List<BrowserExtension> { e })); }
            catch (Exception ex) { Diag.Silent("NewPc.bext.web", ex); }
            // Checked after the await: once a run has started, or the line no longer waits, the
            // result is dropped.
            if (Busy || t.State != NewPcState.Waiting) return;
            // A failed read leaves the line Pending with empty texts.
            var b = snap == null ? (NewPcState.Pending, "", "")
                : NewPcBrowserExt.BaseState(NewPcBrowserExt.ForTarget(e, snap.StatesOf(e.Id), KidTarget(t)));
            t.Set(b.Item1, b.Item2, b.Item3);
            QueueRefresh();
        }
        // ---- the runners ----
        /// <summary>Catalog packages (apps, runtimes, Visual C++, .NET 4.8 through the hub): installed by
        /// the hub's own install queue.</summary>
        private sealed class HubAppExecutor(NewPcSetupPanel panel) : INewPcExecutor
        {
            /// <summary>
            /// Group lines never go to the hub, and neither does anything without a winget id.
            /// </summary>
            public bool Handles(NewPcTask t) => !t.IsGroup && t.Options.ContainsKey("wingetId");
            public Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
                => panel.InstallViaHub(t, log!, ct);
        }

        /// <summary>.NET Framework lines the hub cannot install: Windows Features or Microsoft's own
        /// installer; the line tells the user where.</summary>
        private sealed class NetFxExecutor : INewPcExecutor
        {
            /// <summary>
            /// The netfx lines come here only without a winget id; with one, HubAppExecutor takes
            /// them.
            /// </summary>
            public bool Handles(NewPcTask t) => t.Id is "netfx48" or "netfx35" && !t.Options.ContainsKey("wingetId");
            public Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
                => Task.FromResult(new NewPcResult(NewPcState.NeedsAction, t.ReasonVi, t.ReasonEn));
        }

        /// <summary>Browser extensions picked for this run: a fresh read of the machine, then the
        /// install keys for the chosen browsers.</summary>
        private sealed class BrowserExtExecutor(NewPcSetupPanel panel) : INewPcExecutor
        {
            public bool Handles(NewPcTask t) => NewPcBrowserExt.IsChild(t);
            public async Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
            {
                // With no matching entry the default tuple is returned, and Ext is null.
                var e = panel._bext.FirstOrDefault(x => x.Task == t).Ext;
                if (e == null) return NewPcBrowserExt.Run(null!, null!, null!);
                if (e.UsesZip)
                {
                    // Read before the unpack, as the install hub does, so the guide tells an update apart.
                    bool update = panel._bextSnap?.ZipOf(e.Id) == ExtZipState.UpdateAvailable;
                    var zr = await NewPcBrowserExt.RunZipAsync(e);
                    // Nobody answers the guide in an unattended session.
                    if (zr.State == NewPcState.Success && !panel.Unattended)
                        panel.Dispatcher.Invoke(() => ExtZipGuide.ShowInstalled(Window.GetWindow(panel), e, ExtZipGuide.FolderOf(e), update));
                    return zr;
                }
                var target = panel.KidTarget(t);
                // A fresh snapshot of just this extension is taken on a worker; ct only prevents
                // the start.
                return await Task.Run(() =>
                {
                    var snap = BrowserExtSnapshot.TakeMachine(new List<BrowserExtension> { e });
                    return NewPcBrowserExt.Run(e, snap, new Win32ExtRegistry(), target);
                }, ct);
            }
        }

        /// <summary>Lines that need the network while the PC is offline: postponed, not failed.</summary>
        private sealed class OfflineSkipExecutor(ISet<string> skip) : INewPcExecutor
        {
            /// <summary>
            /// The set is read at each call, so ids added after the runner was made still count.
            /// </summary>
            public bool Handles(NewPcTask t) => skip.Contains(t.Id);
            public Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
                => Task.FromResult(new NewPcResult(NewPcState.Skipped, "hoãn: máy đang không có mạng", "postponed: this PC is offline"));
        }

        // ---- the cart (the flyout listing what the plan holds; the plan's count badge opens it) ----
        private bool CartOpen => _fly.IsOpen && Equals(_fly.Tag, "cart");

        /// <summary>Opens the cart under <paramref name="anchor"/>.</summary>
        private void OpenCart(FrameworkElement anchor)
        {
            ShowFly(anchor, CartBox());
            _fly.Tag = "cart";
        }

        /// <summary>Draws the open cart again; keepPlan = false repaints the side plan as well.</summary>
        private void PaintCart(bool keepPlan)
        {
            if (!keepPlan) PaintSidePlan();
            // A closed cart is not rebuilt.
            if (CartOpen) _fly.Child = CartBox();
        }

        private FrameworkElement CartBox()
        {
            var box = new StackPanel { Margin = new Thickness(14), Width = ToggleCell };
            var lines = NewPcCart.Lines(Tasks);
            if (lines.Count == 0) box.Children.Add(Note(L("Chưa chọn việc nào.", "Nothing is picked yet."), 13));
            foreach (var (group, items) in NewPcCart.Groups(lines))
            {
                var (gv, ge) = NewPcCart.GroupName(group);
                box.Children.Add(new TextBlock { Text = L(gv, ge), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
                foreach (var line in items)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                    // Busy is read when the box is built, so the buttons change state only when
                    // the cart is painted again.
                    var rm = new Button { Content = "✕", Padding = new Thickness(6, 0, 6, 0), IsEnabled = !Busy };
                    rm.SetResourceReference(StyleProperty, "HubBtnSoft");
                    System.Windows.Automation.AutomationProperties.SetName(rm, L("Bỏ " + line.Task.Vi, "Remove " + line.Task.En));
                    rm.Click += (_, _) => CartRemove(line.Task);
                    DockPanel.SetDock(rm, Dock.Right);
                    row.Children.Add(rm);
                    var icon = new Image { Source = TaskIcon(line.Task), Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(icon, Dock.Left);
                    row.Children.Add(icon);
                    // The tooltip joins only the publisher and category that are not empty.
                    if (AppDetail(line.Task) is { } d) row.ToolTip = string.Join(" · ", new[] { d.Publisher, d.Category }.Where(x => x.Length > 0));
                    var (sv, se) = NewPcCart.Status(line.Task);
                    row.Children.Add(PropLine(L(line.Task.Vi, line.Task.En), L(sv, se)));
                    box.Children.Add(row);
                }
            }
            // "Remove all" appears only with at least two lines.
            if (lines.Count > 1)
            {
                var all = new Button { Content = L("Bỏ tất cả", "Remove all"), Margin = new Thickness(0, 8, 0, 0), IsEnabled = !Busy, HorizontalAlignment = HorizontalAlignment.Right };
                all.SetResourceReference(StyleProperty, "HubBtnSoft");
                all.Click += (_, _) => CartRemoveAll();
                box.Children.Add(all);
            }
            var frame = new Border { Child = box, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
            frame.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
            return frame;
        }

        // ---- web-store search on the browser-extension tab ----
        /// <summary>A button under the tab's search: searches the web store for the typed text (only
        /// when the hub's search config allows it), and the results with an Add button each.</summary>
        private void BrowserExtWebSearch(StackPanel body)
        {
            // In Off mode there is neither button nor list, so _bextQ stays null and
            // BextWebQueryChanged does nothing.
            if (BextWebConfig.Mode == ExtSearchMode.Off) return;
            _bextQ = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Left };
            _bextQ.SetResourceReference(StyleProperty, "HubBtnSoft");
            _bextQ.Click += (_, _) => _ = BextWebSearchAsync();
            _bextWebList = new StackPanel();
            body.Children.Add(_bextQ);
            body.Children.Add(_bextWebList);
            BextWebQueryChanged();
        }

        /// <summary>The typed text changed: the button names it; old results go.</summary>
        private void BextWebQueryChanged()
        {
            if (_bextQ == null) return;
            var q = ExtWebSearchLogic.NormalizeQuery(Host?.Search.Text);
            _bextQ.Content = q is null ? L("Gõ tên tiện ích để tìm trên cửa hàng", "Type an extension name to search the store")
                : L($"Tìm \"{q}\" trên cửa hàng tiện ích", $"Search the extension store for \"{q}\"");
            _bextQ.IsEnabled = q is not null && !Busy;
            // Any change to the typed text cancels a search in flight and clears its results.
            _bextWebCts?.Cancel();
            _bextWebItems = new(); _bextWebErr = ExtWebError.None; _bextWebLoading = false;
            PaintBrowserExtWeb();
        }

        private async Task BextWebSearchAsync()
        {
            var q = ExtWebSearchLogic.NormalizeQuery(Host?.Search.Text);
            if (q is null || Busy) return;
            _bextWebCts?.Cancel();
            // The source is also kept locally, so the check after the await can tell whether a
            // newer search replaced it.
            var cts = _bextWebCts = new CancellationTokenSource();
            _bextWebLoading = true; _bextWebErr = ExtWebError.None; _bextWebItems = new();
            PaintBrowserExtWeb();
            List<ExtWebItem> items = new();
            var err = ExtWebError.None;
            try { (items, err) = await ExtWebFetch.SearchAsync(BextWebConfig, q, LanguageManager.IsEnglish, cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Diag.Silent("NewPc.bext.webSearch", ex); err = ExtWebError.Network; }
            // Results count only while no newer search has started.
            if (cts != _bextWebCts) return;
            _bextWebLoading = false; _bextWebErr = err;
            // The filter is given the ids already listed.
            _bextWebItems = ExtWebSearchLogic.Filter(items, BextWebConfig, _bext.Select(x => x.Ext.Id));
            PaintBrowserExtWeb();
        }

        private void PaintBrowserExtWeb()
        {
            if (_bextWebList == null) return;
            _bextWebList.Children.Clear();
            if (_bextWebLoading) { _bextWebList.Children.Add(Note(L("Đang tìm…", "Searching…"))); return; }
            if (_bextWebErr != ExtWebError.None) { _bextWebList.Children.Add(Note(ExtWebSearchLogic.ErrorText(_bextWebErr, LanguageManager.IsEnglish))); return; }
            foreach (var it in _bextWebItems)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                // A result counts as listed when a task's extension id ends with the store id
                // (ordinal, case-sensitive).
                bool have = _bext.Any(x => NewPcBrowserExt.ExtId(x.Task).EndsWith(it.Id, StringComparison.Ordinal));
                var add = new Button { Content = have ? L("Đã có trong danh sách", "Already listed") : L("Thêm", "Add"), IsEnabled = !have && !Busy, Padding = new Thickness(12, 3, 12, 3), VerticalAlignment = VerticalAlignment.Center };
                add.SetResourceReference(StyleProperty, "HubBtnSoft");
                // Adding ticks the new line and repaints both lists, so this result turns into
                // "Already listed".
                add.Click += (_, _) => { AddWebTask(it, select: true); PaintBrowserExtList(); PaintBrowserExtWeb(); };
                DockPanel.SetDock(add, Dock.Right);
                row.Children.Add(add);
                var col = new StackPanel();
                col.Children.Add(new TextBlock { Text = it.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                if (it.Description.Length > 0) col.Children.Add(Note(it.Description));
                row.Children.Add(InstallHubWindow.WithIcon(ExtWebFetch.Icon(it.IconUrl), col));
                _bextWebList.Children.Add(row);
            }
        }
    }
}
