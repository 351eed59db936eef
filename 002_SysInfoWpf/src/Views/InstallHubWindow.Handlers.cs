/*
 * Event handlers and helper types for the install hub window: navigation, search, sort, selection
 * and button events feed into render, paint and run methods. Typing is debounced by a timer that
 * restarts on every keystroke. Which step page shows depends on ShownStep, which falls back to the
 * Pick step whenever the navigation is off the apps page. The static caches, gates and lookup
 * tables are shared by every instance of the window. AppItem holds one catalog entry's install
 * state, card elements and two-language result text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AiSearch;
using static SysInfoWpf.Services.AppCenterService;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Views
{
    internal sealed partial class InstallHubWindow : Window
    {
        /// <summary>
        /// Moves the single progress box to the top of the run page while the Run step shows, and
        /// to the end of the dock queue otherwise. The old parent is detached first because a WPF
        /// element can belong to only one panel, and adding it elsewhere while attached throws.
        /// </summary>
        private void PlaceProgress()
        {
            // Nothing to move until both hosts exist.
            if (_runStack == null || _progressBox == null) return;
            var step = ShownStep;
            var host = step == HubStep.Run ? _runStack : _dockQueue;
            // Already in the right host, so a repeated call changes nothing and PaintDock is
            // skipped.
            if (ReferenceEquals(_progressBox.Parent, host)) return;
            (_progressBox.Parent as Panel)?.Children.Remove(_progressBox);
            // Index 0 keeps the box above the rest of the run page; in the dock it goes after the
            // queued items.
            if (step == HubStep.Run) host.Children.Insert(0, _progressBox);
            else host.Children.Add(_progressBox);
            _progressBox.Margin = step == HubStep.Run ? new Thickness(24, 8, 24, 16) : new Thickness(12, 0, 12, 12);
            PaintDock();
        }

        /// <summary>
        /// The stored step only counts on the apps page; e.g. with _step at Run and another page
        /// selected, Pick is shown and the run page stays hidden.
        /// </summary>
        private HubStep ShownStep => PageKind(_navKey) == "apps" ? _step : HubStep.Pick;

        /// <summary>
        /// Sets each step layer's visibility from ShownStep: the pick layer only while picking, the
        /// step bar only outside Pick, and the review and run pages only on their own step. The
        /// step bar gets the step as an int, and the run header repaints with the current busy
        /// flag.
        /// </summary>
        private void PaintSteps()
        {
            if (_navRow == null || _reviewPage == null) return;
            var step = ShownStep;
            bool picking = step == HubStep.Pick;
            _pickLayer.Visibility = picking ? Visibility.Visible : Visibility.Collapsed;
            // The navigation row needs both Pick and the apps page.
            _navRow.Visibility = picking && PageKind(_navKey) == "apps" ? Visibility.Visible : Visibility.Collapsed;
            _stepBar.Visibility = picking ? Visibility.Collapsed : Visibility.Visible;
            _reviewPage.Visibility = step == HubStep.Review ? Visibility.Visible : Visibility.Collapsed;
            _runPage.Visibility = step == HubStep.Run ? Visibility.Visible : Visibility.Collapsed;
            if (_searchBox != null)
                _searchBox.Visibility = picking && !IsOffice && !NewPcOwnsSearch && !IsBrowserExt ? Visibility.Visible : Visibility.Collapsed;
            _stepBar.Paint((int)step);
            PaintRunHead(AppsBusy);
        }

        /// <summary>
        /// Both fields are static, so all window instances share this lock and this task.
        /// </summary>
        private static readonly object AiRegGate = new();
        private static Task _aiRegChain = Task.CompletedTask;
        /// <summary>
        /// Local extension icons are keyed case-insensitively, while the web caches below use
        /// ordinal, case-sensitive keys.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ImageSource> _extLocalIcons = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HttpClient ExtWebHttp = MakeExtWebHttp();
        private static readonly ConcurrentDictionary<string, ImageSource> _extWebIcons = new(StringComparer.Ordinal);
        private static readonly ExtWebCache ExtWebCacheMem = new(null);
        private static readonly ConcurrentDictionary<string, int> ExtWebServerHiddenMem = new(StringComparer.Ordinal);
        private static readonly HttpClient ExtStoreHttp = MakeExtStoreHttp();
        private static readonly ConcurrentDictionary<string, Task<ImageSource>> _extWebImgInflight = new(StringComparer.Ordinal);
        /// <summary>
        /// Entries are weakly tied to their image, so caching a tint never keeps an image alive.
        /// The box holds a nullable tuple, so a stored "no tint" (null) differs from a missing
        /// entry.
        /// </summary>
        private static readonly ConditionalWeakTable<ImageSource, StrongBox<(byte, byte, byte)?>> _tintOf = new();
        private static readonly DropShadowEffect LiftShadow = MakeLift();
        private static readonly ConcurrentDictionary<string, ImageSource> _extWebHeroes = new(StringComparer.Ordinal);
        private static readonly DependencyProperty RangeBase_Value = RangeBase.ValueProperty;
        /// <summary>
        /// At most three callers can hold this gate at once.
        /// </summary>
        private static readonly SemaphoreSlim TermsGate = new(3);

        /// <summary>
        /// Each tuple is level, Vietnamese label, English label, Vietnamese description, English
        /// description, ordered from the narrowest scan to the widest.
        /// </summary>
        private static readonly (LeftoverLevel, string, string, string, string)[] LevelDefs =
        {
            (LeftoverLevel.Safe, "An toàn", "Safe", "Chỉ thư mục cài và khóa gỡ cài đặt.", "Only the install folder and the uninstall entry."),
            (LeftoverLevel.Moderate, "Vừa", "Moderate", "Khớp đúng tên phần mềm / nhà phát hành (khuyên dùng).", "Exact app / publisher name matches (recommended)."),
            (LeftoverLevel.Advanced, "Nâng cao", "Advanced", "Thêm thư mục / khóa bắt đầu bằng tên app — không tích sẵn, kiểm tra kỹ.", "Also folders / keys starting with the app name — not pre-ticked, review carefully."),
        };

        private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs _) => OnNav();

        /// <summary>
        /// Only for the entry whose key is empty: Right passes true and Left false to
        /// ToggleAppsBranch. Marking the key handled keeps the list from also treating it as
        /// navigation.
        /// </summary>
        private void Nav_KeyDown(object sender, KeyEventArgs e)
        {
            if (_nav.SelectedItem is NavEntry entry && entry.Key == "")
            {
                if (e.Key == Key.Right || e.Key == Key.Left)
                {
                    ToggleAppsBranch(e.Key == Key.Right);
                    e.Handled = true;
                }
            }
        }

        private void NavTimer_Tick(object sender, EventArgs _)
        {
            PaintNavBusy();
            CloseIfDrainedInBackground();
        }

        /// <summary>
        /// The hint shows only for an empty query. Stopping and restarting the timer resets its
        /// interval, so SearchTimer_Tick fires once after typing pauses rather than on every key.
        /// </summary>
        private void Query_TextChanged(object sender, TextChangedEventArgs _)
        {
            _queryHint.Visibility = _query.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void SearchTimer_Tick(object sender, EventArgs _)
        {
            // Stopped first so the tick acts once per pause in typing.
            _searchTimer.Stop();
            // Navigation is rebuilt before rendering only if some paused item is not installed.
            if (_apps.Any(a => a.Paused && !a.IsInstalled))
                BuildNav();
            Render();
        }

        private void Query_KeyDown(object sender, KeyEventArgs e)
        {
            // Clearing the text raises TextChanged, which restarts the debounce and re-renders.
            if (e.Key == Key.Escape)
                _query.Text = "";
        }

        private void QueryHint_MouseDown(object sender, MouseButtonEventArgs _) => _query.Focus();

        private void RestartSearchIfAny()
        {
            // A query of only spaces does not restart the search.
            if (_query.Text.Trim().Length > 0)
                _searchTimer.Start();
        }

        private void Sort_SelectionChanged(object sender, SelectionChangedEventArgs _)
        {
            // SelectedIndex is -1 when nothing is selected; Math.Max stores 0 instead.
            HubPrefs?.Set<long>("hub.sort", Math.Max(0, _sort.SelectedIndex));
            Render();
        }

        private void StoreButton_Click(object sender, RoutedEventArgs _) => OpenStore();

        private void HomeButton_Click(object sender, RoutedEventArgs _) => GoNav("");

        private async void ReloadButton_Click(object sender, RoutedEventArgs _)
        {
            // A click during a load is ignored rather than starting a second load.
            if (!_loading)
                await StartSafeAsync(true);
        }

        private void ClearQuery()
        {
            _query.Text = "";
            _query.Focus();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs _)
        {
            // Only visible, selectable items that are missing or have an update get ticked; an
            // installed app with no update stays unticked.
            foreach (var item in Visible().Where(a => a.Selectable && (!a.IsInstalled || a.HasUpdate)))
                item.Selected = true;
            RenderStates();
        }

        private void ClearSelectionButton_Click(object sender, RoutedEventArgs _)
        {
            foreach (var item in AllItems())
                item.Selected = false;
            // The detail panel is closed if it showed a selectable item, since its tick was just
            // cleared.
            if (_detailFor?.Selectable ?? false)
                _detailFor = null;
            RenderStates();
            PaintDetail();
        }

        private void NewPcButton_Click(object sender, RoutedEventArgs _) => OneClickNewPc();

        private void InstallButton_Click(object sender, RoutedEventArgs _) => ConfirmAndRun();

        private void RemoveButton_Click(object sender, RoutedEventArgs _) => ConfirmRemove();

        private void PopularButton_Click(object sender, RoutedEventArgs _)
        {
            foreach (var item in PopularPick())
                item.Selected = true;
            RenderStates();
        }

        /// <summary>
        /// Keeps the awake guard set for as long as any work is busy.
        /// </summary>
        private void AwakeGuard_Tick(object sender, EventArgs _) => InstallAwakeGuard.Set(AnyWorkBusy);

        private void Window_Closed(object sender, EventArgs _)
        {
            // Items in both the app list and the batch whose background work is still pending are
            // passed to ClearBackground, over a copied list.
            foreach (var item in _apps.Concat(_batch).ToList())
            {
                if (item.BgPending)
                    ClearBackground(item);
            }
            _searchTimer.Stop();
            _navTimer.Stop();
            // A failure closing the Office object is only logged, so closing the window still
            // finishes and _office is cleared.
            try
            {
                _office?.Close();
            }
            catch (Exception ex)
            {
                Diag.Silent("InstallHub.CloseOffice", ex);
            }
            _office = null;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs _)
        {
            // Hardware facts are watched before loading starts.
            _startTiming.Mark("loaded");
            WatchHwFacts();
            await StartSafeAsync(false);
        }

        private void Window_ContentRendered(object sender, EventArgs _) => _startTiming.Mark("rendered");

        private void AddExtGroup(string tag, string text, string icon)
        {
            var item = new ComboBoxItem { Content = text, Tag = tag };
            ActionGlyph.SetIcon(item, Icons.Get(icon));
            _extGroupBox.Items.Add(item);
        }

        /// <summary>
        /// Builds a soft-styled button that runs the given action on click. The tooltip also shows
        /// when the button is disabled, and the automation name is set separately from the visible
        /// text.
        /// </summary>
        internal static Button MakeSoftButton(string text, string tip, string autoName, bool enabled, Action click)
        {
            var button = new Button
            {
                Content = text,
                ToolTip = tip,
                IsEnabled = enabled,
                FontSize = 13,
                Padding = new Thickness(10, 3, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A resource reference is looked up dynamically, so the button follows later changes
            // to the HubBtnSoft style.
            button.SetResourceReference(StyleProperty, "HubBtnSoft");
            ToolTipService.SetShowOnDisabled(button, true);
            AutomationProperties.SetName(button, autoName);
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>
        /// One app's catalog data, install progress, result text and card elements, read and
        /// changed by the hub's render and run code.
        /// </summary>
        private sealed class AppItem
        {
            public string Id, Name;
            public CatalogApp Catalog;
            public SoftwarePackage Package;
            public HubListLogic.UpdateHold Hold;
            public bool IconLoaded;
            /// <summary>
            /// A null catalog gives false, because a null compared with 0 is false.
            /// </summary>
            public bool Remote => Catalog?.Revision > 0;
            /// <summary>
            /// The package's publisher wins when non-empty; otherwise it comes from the id and
            /// catalog.
            /// </summary>
            public string Publisher => Package?.Publisher is { Length: > 0 } p
                ? p
                : HubSearchLogic.Publisher(Id, Catalog);
            public bool Selected;
            public ItemState State;
            public string CategoryVi = "", CategoryEn = "", CategoryKey = "";
            /// <summary>
            /// Empty category names fall back to the "other apps" label in the current language.
            /// </summary>
            public string Category => L(CategoryVi.Length > 0 ? CategoryVi : "Ứng dụng khác", CategoryEn.Length > 0 ? CategoryEn : "Other apps");
            public string Site = "";
            public WingetAction Action;
            public WingetProgress Progress;
            public bool ResultOk;
            public int? ExitCode;
            public SoftwareInstallError? DirectError;
            public ImageSource Icon;
            public Task<ImageSource> IconTask;
            public SoftwareInstallStage? DirectStage;
            public InstallNotice Notice;
            public bool RebootWarn;
            public int StalledMin;
            public InstallWatchdog Watch;
            public DateTime MovedAt;
            public string MoveSig = "";
            public bool DialogHint;
            public bool AdminWarn;
            public string Locale;
            public VersionFallback Fallback;
            public string InstalledName = "";
            public string FlowNote = "";
            public bool VerifySkip;
            public bool VerifyReboot;
            public bool HwSkip;
            public bool Reinstall;
            public bool Uninstalling;
            public bool Remove;
            public bool Unverified;
            public bool Rechecking;
            public bool BgPending;
            public InstallerProcessTree BgTree;
            public CancellationTokenSource BgStop;
            public string Installed = "", Available = "";
            public string Result = "";
            public string DownloadHost = "";
            public bool ByWinget;
            public string ResultVi = "", ResultEn = "";
            public bool Paused;
            public string DirectDetail = "";
            public string GateNote = "";
            public string HoldNote = "";
            public Border Card;
            public Border Avatar;
            public Border Chip;
            public TextBlock Status;
            public TextBlock Sub;
            public UIElement Tick;
            public ProgressBar Bar;
            public Border Hero;
            public Image HeroImg;
            public FrameworkElement AiTag;
            public Button CardAct;
            public BrowserExtension Ext;
            public bool SuggestAll;
            public FeatureEntry Feature;
            public ExtWebItem Web;

            /// <summary>
            /// Needs a remote entry, a non-empty approved version and a current Unix time before
            /// ExpiresAt; e.g. with ExpiresAt 1000, time 999 allows install and 1000 does not.
            /// </summary>
            public bool CanInstall => Remote && Catalog.ApprovedVersion.Length > 0 && ApiSigner.UnixNow() < Catalog.ExpiresAt;
            public bool Direct => Catalog?.DirectVersion != null;
            public bool IsInstalled => Installed.Length > 0;
            public bool HasUpdate => Available.Length > 0;

            /// <summary>
            /// Also needs the item not paused, a direct version or winget present, and a state of
            /// idle, done or failed, so running or queued items cannot be ticked.
            /// </summary>
            public bool Selectable => CanInstall && !Paused && (Direct || _hasWinget)
                && (State == ItemState.Idle || State == ItemState.Done || State == ItemState.Failed);

            public bool NeedsClick
            {
                get
                {
                    if (!CanInstall) return false;
                    // The direct version is checked before the approved winget version.
                    var version = Catalog.DirectVersion ?? Catalog.ApprovedWinget;
                    return version != null && version.NeedsUserClick;
                }
            }

            public bool HwMismatch => HwVendorLogic.Mismatch(Catalog?.HwVendor, HardwareFactsService.Current);
            /// <summary>
            /// Extension, suggest-all, feature and web cards count as special.
            /// </summary>
            public bool Special => Ext != null || SuggestAll || Feature != null || Web != null;
            /// <summary>A special card keeps the accent frame while its item runs.</summary>
            public bool Tentative => State == ItemState.Running;

            /// <summary>
            /// Builds both language texts from one factory, then shows the one for the current
            /// language.
            /// </summary>
            public void SetResult(Func<string> make)
            {
                (ResultVi, ResultEn) = LanguageManager.Both(make);
                Result = LanguageManager.IsEnglish ? ResultEn : ResultVi;
            }

            /// <summary>
            /// Starts from ResultPair rather than the stored pair, so text assigned straight to
            /// Result still keeps its counterpart when more is appended.
            /// </summary>
            public void AppendResult(Func<string> make)
            {
                var (vi, en) = ResultPair();
                var (addVi, addEn) = LanguageManager.Both(make);
                ResultVi = vi + addVi;
                ResultEn = en + addEn;
                Result = LanguageManager.IsEnglish ? ResultEn : ResultVi;
            }

            /// <summary>
            /// Returns the stored pair when Result still equals the current-language text.
            /// Otherwise Result was set directly, so the other language is made by translation. In
            /// English the Vietnamese side is kept only if translation changed the text or it holds
            /// Vietnamese characters; in Vietnamese the English side is dropped if it still holds
            /// Vietnamese characters.
            /// </summary>
            public (string Vi, string En) ResultPair()
            {
                var shown = Result ?? "";
                bool english = LanguageManager.IsEnglish;
                if (shown == (english ? ResultEn : ResultVi)) return (ResultVi, ResultEn);
                if (shown.Length == 0) return ("", "");
                if (english)
                {
                    var vi = LanguageManager.Translate(shown, false);
                    return (vi != shown || LanguageManager.HasVietnamese(vi) ? vi : "", shown);
                }
                var en = LanguageManager.Translate(shown, true);
                return (shown, LanguageManager.HasVietnamese(en) ? "" : en);
            }
        }

        /// <summary>
        /// A navigation list row; only IsBusy and Busy raise change notifications, so other
        /// properties must be set before the row is bound.
        /// </summary>
        private sealed class NavEntry : INotifyPropertyChanged
        {
            private bool _isBusy;
            private string _busy = "";

            public bool Header { get; set; }
            public Thickness Indent { get; set; }
            public string Key { get; set; } = "";
            public string Text { get; set; } = "";
            public string Icon { get; set; } = "apps";
            public int Count { get; set; } = -1;
            public string Chevron { get; set; } = "";

            /// <summary>
            /// A negative count shows no badge.
            /// </summary>
            public string CountText => Count < 0 ? "" : Count.ToString();

            public bool IsBusy
            {
                get => _isBusy;
                set
                {
                    if (_isBusy == value) return;
                    _isBusy = value;
                    Changed(nameof(IsBusy));
                }
            }

            public string Busy
            {
                get => _busy;
                set
                {
                    // Null is stored as empty, and an unchanged value raises no event.
                    if (_busy == (value ?? "")) return;
                    _busy = value ?? "";
                    Changed(nameof(Busy));
                }
            }

            public string BusyTip => L("Đang chạy — bấm để xem tiến độ", "Running — click to view progress");

            public event PropertyChangedEventHandler PropertyChanged;

            private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            public override string ToString() => Text ?? "";
        }

        /// <summary>
        /// Releases the semaphore once on dispose. Exchange swaps the field to null first, so a
        /// second or concurrent Dispose releases nothing.
        /// </summary>
        private sealed class GateRelease : IDisposable
        {
            private SemaphoreSlim _gate;

            public GateRelease(SemaphoreSlim gate) => _gate = gate;

            public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
        }

        private sealed class ExtBrowseState
        {
            public int NextView;
            public bool Loading, ParseFailed;
            public ExtWebError Err;
            public readonly List<ExtWebItem> Items = new();
        }

        private sealed class ExtRowSpec
        {
            public Border Icon;
            public string Name = "", Publisher = "", Desc = "", Stats = "", Note = "";
            /// <summary>
            /// Each chip pairs a browser with that extension's chip state there.
            /// </summary>
            public readonly List<(BrowserKind Kind, ExtChipKind State)> Chips = new();
            public bool? Picked;
            public bool CanPick;
            public Action<bool> OnPick;
            public bool Unreviewed;
            public bool Zip;
            public readonly List<(string Label, Action A)> Remove = new();
            /// <summary>
            /// Null when the row offers no install button.
            /// </summary>
            public (string Label, string Verb, Action Run, bool Primary)? Install;
            public Action Detail;
            public string HeroUrl = "";
            public Func<Task<ImageSource>> IconSource;
            public string ColorKey = "";
        }

        private sealed class ExtDetailSpec
        {
            public FrameworkElement Header;
            public bool Unreviewed;
            public string Desc = "", Note = "";
            /// <summary>
            /// Each permission line carries a flag marking it risky.
            /// </summary>
            public readonly List<(string Text, bool Risky)> Permissions = new();
            public readonly List<string> Status = new();
            public readonly List<FrameworkElement> Addresses = new();
            public string StoreUrl = "";
            public readonly List<(string Label, string Tip, Action Click, bool Enabled)> Actions = new();
        }

        internal sealed partial record NewPcAppInfo(
            string Id,
            string NameVi,
            string NameEn,
            string Installed,
            string Approved,
            bool Present,
            bool HasUpdate,
            bool CanInstall,
            bool HasWinget,
            bool Direct,
            bool Interactive,
            bool Busy,
            string Publisher,
            HubListLogic.UpdateHold Hold = HubListLogic.UpdateHold.None,
            IReadOnlyList<string> HwVendorMismatch = null,
            bool Paused = false,
            string BlockVi = "",
            string BlockEn = "",
            bool HasNext = false,
            string DescVi = "",
            string DescEn = "");
    }
}
