using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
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
    // Main part of the new-PC panel: the constructor and the state the other parts share.
    // Work in progress: only the members whose type the parts show plainly are declared here so far
    // (see /work/probe/newpc-panel-gaps.txt for the rest).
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
            Host = new WizardHost(this);
            Content = Host;
        }

        // ---- the run ----
        private List<NewPcTask> _job = new();
        private readonly HashSet<string> _cancelled = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _doneBefore = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _offlineSkip = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _runCards = new();
        private IProgress<WizardItemState>? _wizProgress;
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
        private readonly Dictionary<string, (NewPcTask Task, NewPcFound f)> _foundTasks = new(StringComparer.OrdinalIgnoreCase);
        private List<NewPcFound> _found = new();
        private string? _foundQ, _foundSig;
        private NewPcTask? _batPick;
        private SysInfoWpf.Services.Office.InstalledOffice? _officeInst;
        private CancellationTokenSource? _officeStop;
        private readonly HashSet<string> _avDeclined = new(StringComparer.OrdinalIgnoreCase);
        private bool _avUnattended, _profileAgreed, _headerHook, _summaryShown, _swIconLoading, _firstRefreshLogged;
        private bool _refreshQueued, _decorateQueued, _planQueued, _wuGuard;
        private bool? _hasBattery;
        private DateTime _profileStartUtc;
        private string? _profileNote, _bextListSig, _sideSig, _tabSig;
        private string _consentSig = "";
        private readonly Stopwatch _runSw = new();
        private readonly TextBlock _statusPick = new(), _statusRun = new();
        private Border? _stuckBanner, _tabBar;
        private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal };
        private readonly StackPanel _progressHost = new();
        private FrameworkElement? _hubSideCol;
        private readonly List<Button> _toolsButtons = new();
        private readonly Dictionary<string, ImageSource> _kindIcons = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FrameworkElement> _termsCards = new(StringComparer.OrdinalIgnoreCase);
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, string> _cardSig = new();
    }
}
