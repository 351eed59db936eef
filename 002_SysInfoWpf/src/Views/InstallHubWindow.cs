using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EVVOVO.Licensing;
using WpfImage = System.Windows.Controls.Image;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.History;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.AutoUpdate;
using UninstallEntry = SysInfoWpf.Services.UninstallEntry;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Filled only by BeforeAntivirusAsync, with one entry per antivirus item instance, and only
    /// when its probe finished without throwing. A missing key means no reading was taken for that
    /// item.
    /// </summary>
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<AppItem, bool> _avWriteBefore = new();
#endif
    bool _avGuideShown;
    Border? _syncBar;
    TextBlock? _syncText;
    Button? _syncApply;
    Button? _syncRefreshBtn;
    SysInfoWpf.Services.SoftwareCenter.CatalogLoadResult? _syncPending;
    SysInfoWpf.Services.SoftwareCenter.CatalogLoadResult _shownResult;
    bool _syncInFlight, _syncDeferred;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly DispatcherTimer _syncTimer, _syncResume;
    readonly List<AppItem> _apps;
    readonly Services.SoftwareDetectService _detector;
    readonly ISoftwareInstaller _installer;
#endif
    bool _inventoryAvailable;
    bool _usingSignedCatalog;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string? _catalogSource;
    List<AppItem> _updates;
#endif
    SoftwareCatalog? _catalogModel;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly HashSet<LicenseLabel> _lic;
    readonly DispatcherTimer _searchTimer;
#endif
    /// <summary>
    /// AntivirusToEnd rebuilds this queue by clearing it and re-enqueuing, so its order can change
    /// between dequeues.
    /// </summary>
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Queue<AppItem> _queue = new();
#endif
    AppItem? _running;
    int _queueTotal, _queueDone;

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly ListBox _nav;
    readonly TextBlock _pageTitle;
    readonly TextBlock _pageSub;
    readonly TextBox _query;
    readonly TextBlock _queryHint;
    readonly Grid _searchWrap;
    readonly PickCardGrid _grid;        // PickCardGrid thay _cards/_cardsScroll tay.
#endif
    const double CardCell = 380;        // thẻ dày giống Ninite, ~3 cột
    readonly WrapPanel _cards;          // (alias của _grid.Panel, giữ API cũ)
    readonly ScrollViewer _cardsScroll; // (alias của _grid.Scroll)
    readonly Border _emptyBox;          // (alias của _grid.Empty)
    readonly TextBlock _emptyText;      // (alias của _grid.EmptyText)
    readonly Button _btnStore, _btnSearchAll;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Grid _appsPage;
    readonly Grid _cardsHost;          // chứa lưới thẻ + thanh ⌕ nổi
    readonly ContentControl _officeHost;
    readonly DockPanel _officeWrap=new() { HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch,LastChildFill=true };
#endif
    readonly Border _officeBusyNote=new()
    {
        Background=ToB("#16FFFFFF"),BorderBrush=ToB("#30FFFFFF"),BorderThickness=new Thickness(1),
        CornerRadius=new CornerRadius(6),Padding=new Thickness(10),Margin=new Thickness(0,0,0,10),Visibility=Visibility.Collapsed
    };
    readonly FrameworkElement _footer;
    readonly Border _progressBox;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly TextBlock _selInfo;
#endif
    readonly Button _btnGo, _btnClear, _btnSelectAll, _btnRemove;
    OfficeManagerWindow? _office;
    bool _loading;
    bool _compact;
    /// <summary>
    /// Static, so this flag is shared by every instance of the window in the process.
    /// </summary>
    static bool _hasWinget;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string _navKey, _status;
    readonly ComboBox _sort;
#endif
    Border? _searchBox;
    bool _syncNav;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly SysInfoWpf.Services.HubStartTiming? _startTiming; // mốc hiện cửa sổ
#endif
    const double SideWide=252,SideNarrow=212;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly ColumnDefinition _sideCol=new();
#endif
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly DispatcherTimer _navTimer;
#endif
    Border? _termsBox;
    Border? _header, _statusBar;
    Border? _wingetCard;
    Button? _btnPopular, _btnRetryLoad, _btnClearSearch;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string? _wingetTech;
#endif
    bool _cachedReady;
    bool _wingetChecking;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string? _wingetBootstrapError;
#endif
    bool _afterUninstallBusy;
    bool _navPicked;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    bool _appsOpen;
#endif
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string _appsKey;                    // nav key đang hiển thị lưới app ('' = bỏ nav)
    string _navCountSig;                // chữ ký số đếm — chống vẽ lại lưới nav
#endif
    bool _navRebuilding;                // chặn InstalledRefreshed cascade khi đang vẽ lại nav
    bool _installStale;                 // inventory đổi khi đang cài => quét lại sau khi xong
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    HashSet<AppItem> _aiOnly = new(); // mục chỉ hiện ở Cài đặt cho tôi
    readonly WrapPanel _licBar;
#endif
    bool _rebootPendingMsi;
    int _runDoneMark;
    bool _draining; // khóa nạp queue
    /// <summary>
    /// Initial count 1 and maximum 1 allow only one holder at a time. A Release without a matching
    /// wait throws SemaphoreFullException.
    /// </summary>
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly SemaphoreSlim _machineGate = new(1, 1);
#endif
    CancellationTokenSource? _gateCts;
    bool _unHooked;
    Button? _btnNewPc; // nút "Thêm tính năng cho máy" trên trang Cài đặt
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string _installLocale; // "vi","en" hoặc "" (Mặc định)
#endif
    AppItem? _progPaintItem; long _progPaintAt; // throttle vẽ lại bảng
    CancellationTokenSource? _directCts, _wingetCts;
    CancellationTokenSource? _itemStop;
    bool _stopAsked;                    // tránh bấm Dừng nhiều lần
    internal Func<string, MessageBoxResult>? CloseAsk; // test: hỏi thay vì đóng — không khai báo thì MessageBox như cũ
    bool _forceClose;
    bool _hiddenInBackground;
    bool _bgApps, _bgUn, _bgNewPc, _bgOffice;
    bool _restartAsk;
    const long IconCacheGeneration = 1;

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    List<AppItem>? _shownList;                               // mục đang hiện
#endif
    const double CardStatusWidth = 170;              // cột trạng thái cố định
    const double HistoryNameMinWidth = 220;

    /// <summary>
    /// OrdinalIgnoreCase makes keys that differ only in letter case share one entry, whatever the
    /// current culture.
    /// </summary>
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<string, DeepTarget> _unSnap = new(StringComparer.OrdinalIgnoreCase);
#endif
    bool _unAvAsked;
    Button? _unForceBtn;
    Button? _btnDockClose;    // nút đóng nhanh của khung phải
    Border? _dock;            // panel trượt bên phải
    Border? _dockHead;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly TextBlock _dockTitle;
#endif
    ScrollViewer? _dockScroll;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly ColumnDefinition _dockCol;
    readonly TranslateTransform _dockSlide;
#endif
    bool _overlay;            // panel đang hiện đè bên trên
    bool _dockOpen;
    bool _dockLaidOut;        // đã sắp vị trí lần đầu
    Border? _queueEmpty;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly StackPanel _dockQueue;
    readonly StackPanel _pickPlan;     // danh sách đã chọn trong thẻ "Lựa chọn của bạn" (khung phải)
    readonly StackPanel _planList;
    readonly TextBlock _planCount,_planSize,_planSizeNote,_planEmpty;
    readonly Border _planTerms;
#endif
    Border? _planCountPill,_planSizeBox,_planGoBar;
    Button? _planGo;
    string _planSig,_planTermsKey;     // chữ ký đã vẽ — bỏ qua nếu y nguyên
    const string ExtGroupStore="*cws";
    StackPanel? _extBrowseBox;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string? _extBrowseSlug;
    readonly Dictionary<string,ExtBrowseState> _extBrowse=new(StringComparer.OrdinalIgnoreCase);
#endif
    CancellationTokenSource? _extBrowseCts;
    const string ExtNavKey="*browserext";
    const string ExtGroupInstalled="*installed";
    Grid? _extPage;
    ComboBox? _extGroupBox;
    TextBox? _extSearch;
    TextBlock? _extSearchHint;
    TextBlock? _extMsg,_extSel,_extEmpty;
    Border? _extMsgBox;
    SysInfoWpf.Controls.CardFlowPanel? _extList; // lưới dạng Card — không ListBox
    Border? _extListCard;
    bool _extPainting; bool _extRepaintQueued;
    Button? _extInstall,_extRescan;
    DispatcherTimer? _extSearchTimer;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<string,ExtWebItem> _extWebPicked=new(StringComparer.OrdinalIgnoreCase); // web store giữ lại khi đổi nhóm/tìm
    readonly Dictionary<string,string> _extInstPicked=new(StringComparer.OrdinalIgnoreCase);    // Installed giữ lại (key→tên)
    readonly HashSet<string> _extShownCat=new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string,ExtWebItem> _extShownWeb=new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string,ExtWebItem> _extShownBrowse=new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string,string> _extShownInst=new(StringComparer.OrdinalIgnoreCase);
#endif
    TextBlock? _extBulkSel;
    Button? _extSelAll,_extSelNone;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<(bool web,ExtTarget),Button> _extBulkBtns=new();
    readonly List<UIElement> _extBulkMore=new();
#endif
    Grid? _extBar;
    Services.CardGridLogic.CardSize _cardSize=Services.CardGridLogic.CardSize.Large; // nhớ qua gõ tìm/lọc nhóm; xem CardGridLogic
    DispatcherTimer? _cardSizeTimer;
    BrowserExtSnapshot? _extSnap;
    bool _extBusy;
    bool _extGroupSync;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string? _extBusyText;
    string? _extGroup;
    readonly HashSet<string> _extPicked=new(StringComparer.OrdinalIgnoreCase);
    readonly ContentControl _extEnableHost;
#endif
    ComboBox? _extTargetBox;
    ExtTarget _extTarget=ExtTarget.Chrome;
    bool _extTargetReady,_extTargetSync;
    ScrollViewer? _extScroll;
    bool _extScrollPending; double _extScrollKeep;
    int _extRowsGen;
    bool _extAddAll;
    const int ExtRowsBatch=12;
    Grid? _extDetailLayer;
    Border? _extDetailPanel;
    StackPanel? _extDetailBody;
    TextBlock? _extDetailNote; Func<ExtDetailSpec>? _extDetailSrc;
    bool _extDetailNoteWarn;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string? _extDetailNoteText;
#endif
    /// <summary>
    /// 256*1024 = 262,144 bytes.
    /// </summary>
    const long ExtWebMaxIconBytes=256*1024; // rác / data URI khổng lồ
    StackPanel? _extWebBox; DispatcherTimer? _extWebTimer; CancellationTokenSource? _extWebCts;
    string? _extWebQuery; bool _extWebLoading; ExtWebError _extWebErr=ExtWebError.None;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    List<ExtWebItem>? _extWebItems;
    DateTime _extWebLastCall=DateTime.MinValue;
#endif
    int _extWebServerHidden;
    ExtSort _extSort=ExtSort.Featured;
    bool? _gridViewPref; // null = tự chọn theo nhóm; true/false = anh đã bấm tay (giữ khi đổi sang nhóm khác)
    bool _gridResizeHooked; // chỉ nối 1 lần lên panel của trình duyệt
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly List<(Button active,Button off)> _viewToggles=new();
#endif
    const double ExtSearchMin=170;
    const double DenseTile=52; // Dense giống Ubuntu (carousel ~50px), không phải tile 110 kiểu thẻ app nguyên ô
    /// <summary>
    /// 3L*1024*1024 = 3,145,728 bytes, twelve times the icon limit of 262,144.
    /// </summary>
    const long ExtWebMaxHeroBytes=3L*1024*1024; // ảnh quảng cáo chi tiết có thể to hơn icon extension, nhưng vẫn chặn ảnh khổng lồ
    FrameworkElement? _histPage;        // cột Lịch sử
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly StackPanel _histList;
    readonly WrapPanel _histChips;
    readonly WrapPanel _histRangeChips; // khoảng thời gian
    readonly StackPanel _histStats;
    readonly TextBlock _histStatus;
#endif
    HistoryResult? _histResult;
    HistoryRange _histRange=HistoryRange.Week;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    internal Func<SysInfoWpf.Services.SoftwareCenter.Install.InstallJobStore?>? HistoryLoad;
#endif

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Services.HubInstalledWatch _instWatch;
    readonly DispatcherTimer _instTimer;
#endif
    bool _instProbing,_instRefreshing;

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    SysInfoWpf.Services.SoftwareCenter.Install.InstallJobStore? _jobs;
    readonly Dictionary<AppItem,SysInfoWpf.Services.SoftwareCenter.Install.InstallJob> _jobOf=new();
#endif
    DateTime _lastJobSave; // gom ghi khi cập nhật %
    DispatcherTimer? _heartbeat;
    int _resumeCount;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<SysInfoWpf.Services.SoftwareCenter.Install.InstallJob,int> _jobsUnsynced=new();
    readonly HashSet<SysInfoWpf.Services.SoftwareCenter.Install.InstallJob> _jobsDirty=new();
#endif
    bool _jobRetryArmed; int _jobRetryCount;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly SysInfoWpf.Services.SoftwareCenter.Install.InstallJobSaveQueue _jobSaver;
#endif
    int _jobSaveSeq;
    bool _jobFlushHooked;
    CheckBox? _keepBox; TextBlock? _keepDir, _keepSize;
    Button? _keepClear;
    int _keepPaintSeq;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<string,string> _launchOf=new();
    readonly Dictionary<string,List<Action>> _launchWait=new();
#endif
    Task<(HashSet<string>,List<(string,string,string)>)>? _launchScan;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly SemaphoreSlim _launchGate;
    readonly HashSet<Action> _launchRepaint=new();
#endif
    bool _launchRepaintQueued;

    /// <summary>
    /// The presentation namespace is declared inside the string because a standalone XAML fragment
    /// has no enclosing document to inherit it from.
    /// </summary>
    const string LogoXaml=
        "\r\n<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n        Width='38' Height='38' CornerRadius='8.5' Margin='0,0,10,0' VerticalAlignment='Center' SnapsToDevicePixels='True'\r\n        BorderThickness='1.5' BorderBrush='#38BDF8' ClipToBounds='True' Background='#0B2559'>\r\n  <Grid>\r\n    <Grid.RowDefinitions><RowDefinition Height='13'/><RowDefinition Height='1'/><RowDefinition Height='*'/></Grid.RowDefinitions>\r\n    <Border Grid.Row='0' CornerRadius='7,7,0,0' Background='#005FB8'>\r\n      <TextBlock Text='QA' FontSize='8.8' FontWeight='Black' Foreground='#FFFFFF' HorizontalAlignment='Left' VerticalAlignment='Center' Margin='4,-0.5,0,0'/>\r\n    </Border>\r\n    <Border Grid.Row='1' Background='#7DD3FC'/>\r\n    <TextBlock Grid.Row='2' Text='98' FontSize='17' FontWeight='Black' Foreground='#FFFFFF' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='0,-1,0,0'/>\r\n    <Canvas Grid.RowSpan='3' Width='35' Height='35' HorizontalAlignment='Center' VerticalAlignment='Center' IsHitTestVisible='False'>\r\n      <Path Data='M28.2,1.2 L33.8,3.0 L33.3,8.2 C33.3,11.2 30.8,13.4 28.2,14.6 C25.6,13.4 23.1,11.2 23.1,8.2 L22.6,3.0 Z' Fill='#10B981' Stroke='#A7F3D0' StrokeThickness='0.9' StrokeLineJoin='Round'/>\r\n      <Path Data='M25.4,7.8 L27.4,9.8 L31.2,5.6' Stroke='#FFFFFF' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/>\r\n    </Canvas>\r\n  </Grid>\r\n</Border>";

    string _newPcEndId;
    NewPcSetupPanel? _newPc;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Border _newPcPlanHost; readonly StackPanel _dockSel;
#endif
    bool _openNewPcWhenReady; bool _newPcBuildQueued;
    Border? _newPcWait;

    // ---- Auto-update (Week 7) ----
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    AutoUpdateStore? _au;
    Dictionary<string,SysInfoWpf.Services.AutoUpdate.WingetPin> _auPins=new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<AppItem,TextBlock> _policyTag=new();
#endif
    Border? _pendingBar; TextBlock? _pendingText;

    /// <summary>
    /// A public const is copied into the code of any assembly that reads it, so changing the value
    /// needs those assemblies rebuilt too.
    /// </summary>
    public const int MaxPrefetch=3;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly HashSet<AppItem> _prefetching=new();
    readonly HashSet<AppItem> _prefetched=new();
#endif

    CancellationTokenSource? _prefetchCts;

    SysInfoWpf.Services.SoftwareCenter.Install.DownloadFirstPlan? _flow;
    bool _downloadPhase;
    DateTime _flowNoteAt;

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly HashSet<AppItem> _newPcDl=new();
    readonly List<AppItem> _batch=new();             // gói đang chạy lúc này
#endif

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly TextBlock _pTitle,_pSub,_pPct;
    readonly Border _pIcon;
    readonly TextBlock _pBig;
    readonly ProgressBar _pBar;
    readonly StackPanel _qList;
#endif
    Button? _btnStop,_btnRetry,_btnDetail;
    ScrollViewer? _pScroll;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    bool _pDetailOpen;
#endif
    bool _pDetailUser; // đóng tay thì thôi — đừng mở lại giữa chừng
    AppItem? _speedFor;               // đang phần mềm nào
    DateTime _speedAt;                // & lúc nào
    long _speedBytes;                 // số đã gom
    double _bps;                      // tốc độ đang dùng
    AppItem? _qRunFor;
    TextBlock? _qRunStep,_qRunPct;
    ProgressBar? _qRunBar;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly StackPanel _pNotices;
#endif

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly StackPanel _pNow;
#endif
    string _runNoticeSig;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly ContentControl _pAdminHost,_reviewAdminHost; // khung xin lại khi quyền thiếu
#endif
    string _pAdminSig,_reviewAdminSig;
    string _batchSig;
    Border? _rebootBanner;
    string _rebootLaterSig;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<AppItem,Border> _failRows=new();
#endif
    TextBlock? _qRunTime;
    AppItem? _curFor;                 // món đang nắm
    DateTime _curSince;               // lúc nắm món này
    DispatcherTimer? _dockTick;

    // ---- E85 Uninstall integration ----
    CancellationTokenSource? _removeCts;

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<string,AppItem> _extItems=new(StringComparer.OrdinalIgnoreCase);
#endif
    AppItem? _suggestAll;
    DispatcherTimer? _allWebTimer; CancellationTokenSource? _allWebCts;
    string? _allWebWant,_allWebQuery;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    List<ExtWebItem>? _allWebItems;
#endif
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<string,AppItem> _webItems=new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string,AppItem> _featItems=new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string,Border> _extRowOf=new(StringComparer.OrdinalIgnoreCase);
#endif
    string? _focusExtWhenReady;

    Border? _selPanel; ScrollViewer? _selScroll;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly StackPanel _selList;
#endif
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly TextBlock _selHead, _selNotes; readonly StackPanel _selNotices; readonly CheckBox _agree;
#endif

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly ComboBox _lang; string _agreeSig, _selSig, _selStateSig;
    readonly Dictionary<AppItem, Border> _selRows = new();
#endif
    bool _langSync; string? _localePref; string? _noticeSig;
    TextBlock? _goHint;

    // ---- Bảng chi tiết (panel phải) cho thẻ đang chọn ----
    Border? _detail;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly StackPanel _detailBody;
#endif
    AppItem? _detailFor; Button? _detailPick; TextBlock? _detailState;

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Border _wingetPill;
    readonly TextBlock _wingetPillText;
#endif

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly TextBlock _statusText;
    readonly System.Windows.Shapes.Ellipse _statusDot;
#endif
    Border? _banner; TextBlock? _bannerDesc;

    HashSet<string> _lnkBefore;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<string, Task<Services.WingetShowInfo>> _termsCache = new(StringComparer.OrdinalIgnoreCase);
#endif

    FrameworkElement? _unPage; WizardHost? _unWiz;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly StackPanel _unLeftList; readonly TextBlock _unStatus;
    readonly TextBlock _unLeftHead;readonly TextBlock _unInfo;
    readonly ComboBox _unSort; readonly WrapPanel _unLevelChips;
#endif
    Button? _unRefresh, _unUndo, _unUndoPick, _unLeftDel, _unLeftKeep;
    Border? _unLeftBox;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    List<InstalledApp>? _unApps;
    readonly Dictionary<InstalledApp,PickCardItem> _unItemOf=new();
#endif
    Dictionary<string,DateTime> _unPrefetch=new();
    bool _unLoaded,_unLoadingNow,_unBusy,_unShowSys;
    UninstallFilter _unFilter=UninstallFilter.User; UninstallSort _unSortBy=UninstallSort.InstallDateDesc;
    bool _unForce,_unRestorePoint=true;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    LeftoverLevel _unLevel=LeftoverLevel.Standard; bool _unScan=true;
#endif
    int _unRemoved; bool _unReboot; DateTime _unLoadedAt; string _unShownSig;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<InstalledApp,(string Proc,List<RelatedTarget> Targets)> _unRel=new();
    internal List<UnLeft> _unLeft=new();          // phần mềm bị gỡ không sạch
    readonly List<string> _unBackups=new();
    internal Func<(List<InstalledApp> Apps,Dictionary<string,DateTime> Prefetch)>? UninstallLoad;
    internal Func<UninstallEntry,bool>? UnStillThere;
#endif
    internal Func<string,string,CancellationToken,RunResult>? UnRunCmd;
    Border? _unSkipBar; TextBlock? _unSkipText; DispatcherTimer? _unSkipTick;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly List<Action> _unLeftSync=new();
#endif
    int _unIconGen;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Dictionary<InstalledApp,List<Border>> _unLogos=new();
#endif
    DateTime _unSkipStart; CancellationTokenSource? _unSkipCts; volatile bool _unSkipInteractive;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    string? _unSkipName;
#endif

#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly HashSet<AppItem> _pinnedRun=new();
#endif
    SoftwareInstallRequest? _pinnedReq;
    HubStep _step;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly Grid _pickLayer;
    readonly ChipBar _chipBar;          // chip trạng thái phía trên
    readonly StepHeader _stepBar;       // thanh 1→4 trong thẻ Chọn
    readonly ReviewPage _reviewWiz;     // bước 2 Kiểm tra
    readonly ProgressPage _runWiz;      // bước 3 Cài
#endif
    Border? _navRow;
    Border? _reviewFoot;                // footer Bước 2
    Border? _runFoot;                  // footer Bước 3
    FrameworkElement? _reviewPage;      // Kiểm tra
    FrameworkElement? _runPage;         // Cài
    StackPanel? _runStack;
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    readonly TextBlock _pickNames;
#endif
    TextBlock? _runTitle; Border? _runWhy;
    Button? _btnNext, _btnBack, _btnDone, _btnProgress, _btnAdvanced;
    Popup? _advPopup;

    /// <summary>
    /// Classifies an item as antivirus and reports whether it has real-time protection. Null items
    /// and items marked for removal get default, so uninstalls never set either flag.
    /// </summary>
    static AntivirusLogic.AvInfo AvOf(AppItem? a)
    {
        if (a == null || a.Remove) return default;
        // The package category is used when it is non-empty. A null or empty category falls back
        // to the item's CategoryKey.
        string? category = a.Package?.Category;
        return AntivirusLogic.Classify(a.Package?.Slug, a.Id, a.Name, a.Package?.Publisher,
            string.IsNullOrEmpty(category) ? a.CategoryKey : category);
    }

    // Cảnh báo trước khi cài phần mềm diệt virus có bảo vệ thời gian thực; huỷ thì bỏ các mục đó khỏi danh sách.
    bool AskAntivirus(List<AppItem> pick)
    {
        // Only real-time products trigger the prompt. An antivirus item without Realtime passes
        // through without being asked about.
        var realtime = pick.Where(a => AvOf(a).Realtime).ToList();
        // No dialog is shown when nothing qualifies, and the pick is returned unchanged with true.
        // This includes an empty pick.
        if (realtime.Count == 0) return true;
        var (textVi, textEn) = AntivirusLogic.WarnText(realtime.Select(a => a.Name));
        var (titleVi, titleEn) = AntivirusLogic.WarnTitle;
        // Continue keeps every item, the antivirus ones included.
        if (AppDialog.Confirm(this, L(textVi, textEn), L(titleVi, titleEn), L("Tiếp tục", "Continue"), L("Huỷ", "Cancel"),
                MessageBoxImage.Warning, "\uEA18"))
            return true;
        // Cancel edits the caller's list itself, not a copy. Every occurrence is removed because
        // realtime holds one entry per occurrence in pick.
        foreach (var a in realtime) pick.Remove(a);
        // False only when cancelling left nothing to install. For example, picking two real-time
        // products alone and cancelling yields an empty list and false.
        return pick.Count > 0;
    }

    // Đưa phần mềm diệt virus xuống cuối hàng đợi.
    void AntivirusToEnd()
    {
        // Skips the rebuild when the queue holds no antivirus item in any state.
        if (!_queue.Any(a => AvOf(a).IsAv)) return;
        // Only Queued antivirus items are moved to the end, and an antivirus entry in any other
        // state keeps its place. ToList copies the queue first, because the Clear below would
        // otherwise empty the source being ordered.
        var ordered = AntivirusLogic.AvLast(_queue.ToList(), a => a.State == ItemState.Queued && AvOf(a).IsAv);
        _queue.Clear();
        foreach (var a in ordered) _queue.Enqueue(a);
    }

    async Task BeforeAntivirusAsync(AppItem a)
    {
        // A non-antivirus item returns at once with no save and no probe.
        if (!AvOf(a).IsAv) return;
        try
        {
            // Job state is saved before the antivirus install goes ahead. Values is copied to an
            // array so that later changes to _jobOf do not reach this save.
            SaveJobs(_jobOf.Values.ToArray());
            // Flush can block for up to 6 seconds, so it and the probe run on a thread-pool thread
            // rather than the dispatcher.
            bool writable = await Task.Run(() =>
            {
                // The flush completes or times out before SelfProbe runs, so the probe sees the
                // jobs as written so far.
                _jobSaver.Flush(TimeSpan.FromSeconds(6));
                return SelfProbe().Item4;
            });
            // Written after the await, back on the caller's synchronization context. A later call
            // for the same item overwrites the earlier reading.
            _avWriteBefore[a] = writable;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so this method never throws to its caller. On
            // failure, no entry is recorded for the item.
            Services.Diag.Silent("InstallHub.AvBefore", ex);
        }
    }
}
