/*
 * Holds the fields of the Office manager window and one helper that creates Office desktop
 * shortcuts and reports the outcome. The helper appends one line to the result list, choosing its
 * wording from which of the shortcut lists came back non-empty. Any failure is logged and
 * swallowed so that the result page is not interrupted. All visible text goes through L, which
 * picks the Vietnamese or English string at the moment it is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

// Khach hang cua shell Wizard chung (WizardHost / ReviewPage / ProgressPage …).
// Mo 1 form, chon san pham Office, tuy chon cai dat (ngon ngu, arch, cau phan, cache,
// chi tai ve, kenh cap nhat), review, chay cai dat va hien tien do.
internal sealed partial class OfficeManagerWindow : Window
{
    /// <summary>
    /// The brushes are readonly, so they can be assigned only in a constructor and are shared by
    /// every element that later uses them.
    /// </summary>
    private readonly Brush _fg;
    private readonly Brush _sub;
    private readonly Brush _warn;
    private readonly Brush _ok;
    private readonly Brush _err;
    private readonly Brush _card;
    private readonly Brush _line;
    private readonly Brush _accent;
    private readonly Brush _accentSoft;
    private readonly IOfficeDetector _detector;
    private readonly TabControl _tabs;
    private TabItem? _tabInstall;
    private TabItem? _tabUninstall;
    private TabItem? _tabInspect;
    private readonly bool _os64;
    private readonly StepHeader _steps;
    private readonly ChipBar _prodChips;

    // ----- Buoc 1 — san pham -------
    private readonly PickCardGrid _products;
    private readonly PickCardGrid _appGrid;
    private readonly SelectionBar _bar;
    private Button? _btnQuick;
    private readonly FrameworkElement _pickPage;
    /// <summary>
    /// Built from the same PickCardItem type as the app grid and the tool items below, so a shared
    /// card grid control can show either list.
    /// </summary>
    private List<PickCardItem>? _prodItems;          // the san pham
    private List<PickCardItem>? _appItems;
    private string? _prodChip;
    private bool _restoring;
    private readonly TextBlock _existing;
    private readonly TextBlock _conflicts;
    private readonly TextBlock _productNote;
    private readonly TextBlock _configError;
    private readonly ComboBox _lang;
    private readonly ComboBox _arch;
    private readonly CheckBox _volume;
    private readonly CheckBox _keepCache;
    private readonly CheckBox _downloadOnly;
    private readonly CheckBox _desktopLnk;
    private readonly ComboBox _deployChannel;
    private readonly Dictionary<string, CheckBox> _addOns;
    private readonly TextBox _cacheDir;
    private readonly TextBlock _diskInfo;
    private readonly Button _btnPortal;
    private readonly TextBlock _archHint;
    private readonly TextBlock _reviewSize;
    private readonly TextBlock _reviewWarnText;
    private Border? _reviewWarn;
    private InstalledOffice? _installed;
    private readonly ReviewPage _review;
    private readonly ProgressPage _runPage;
    private readonly StackPanel _pRun;
    private readonly StackPanel _pResult;
    /// <summary>
    /// One TextBlock per OfficeStage, so a stage change can find and update its row with a single
    /// dictionary lookup.
    /// </summary>
    private readonly Dictionary<OfficeStage, TextBlock> _stageRows;
    private readonly ProgressBar _bar3;
    private readonly TextBlock _bytes;
    private readonly TextBox _log;
    private readonly TextBox _techLog;
    private readonly TextBlock _dlLine;
    private readonly TextBlock _instLine;
    private DispatcherTimer? _runTimer;
    private DateTime _runStart;
    private long _officeBase;
    private long _officeNow;
    private double _dlPct;
    private double _instPct;
    private readonly OfficeDownloadMeter _meter;
    private readonly Stopwatch _meterClock;
    private bool _officeMeasuring;
    /// <summary>
    /// Kept separate from _convCts, so cancelling the install run does not cancel a conversion and
    /// the reverse is also true.
    /// </summary>
    private CancellationTokenSource? _cts;
    private OfficeStage _stage;
    private readonly StackPanel _resultLines;
    private readonly TextBlock _errTitle;
    private readonly TextBlock _errCause;
    private readonly TextBlock _errFix;
    private readonly Border _errBox;
    private readonly Button _btnWord;
    private readonly TextBlock _status;
    private OfficeInstallRequest? _request;
    private OfficeWizardStep _step;
    private readonly TextBlock _sumProduct;
    private readonly TextBlock _sumApps;
    private readonly TextBlock _sumArch;
    private readonly TextBlock _sumLang;
    private readonly TextBlock _sumChannel;
    private readonly TextBlock _sumSize;
    private int _diskGen;
    private string? _failDetail;
    private Button? _btnClose;
    private UIElement? _flowCard;
    private bool _readsStarted;
    private OfficeInventory? _inventory;
    private bool _invLoading;
    private readonly ListView _invGrid;
    private readonly TextBlock _invInfo;
    private readonly TextBlock _invLicense;
    private Button? _btnInspect;
    /// <summary>
    /// The array references are readonly, but their elements can still be replaced or changed after
    /// construction.
    /// </summary>
    private readonly bool[] _flowDone;
    private readonly Border[] _flowDots;
    private readonly TextBlock[] _flowNums;
    private readonly TextBlock[] _flowNames;
    private Style? _switchStyle;
    private readonly IDictionary<string, string> _plan;
    private TabItem? _tabTools;
    private readonly TextBlock _toolsNote;
    private readonly TextBlock _toolsStatus;
    private readonly ComboBox _channel;
    private Button? _btnChannel;
    private CancellationTokenSource? _convCts;
    private readonly StackPanel _addinList;
    private bool _autoOn;
    private readonly ChipBar _toolChips;
    private readonly PickCardGrid _toolGrid;
    private readonly TextBlock _toolChipNote;
    private readonly ContentControl _toolDetail;
    private readonly Dictionary<string, PickCardItem> _toolItems;
    /// <summary>
    /// Each group carries its title and note in both Vietnamese and English, matching the vi/en
    /// argument pair that L takes.
    /// </summary>
    private readonly List<(string Id, string Vi, string En, string ViNote, string EnNote)> _toolGroups;
    private string? _toolChip;
    private string? _toolOpen;
    private ScrollViewer? _toolsScroll;
    private PickCardItem? _toolCur;
    private readonly TextBox _wfFont;
    private readonly TextBox _wfSize;
    private readonly TextBox _wfLine;
    private readonly TextBox _wfTop;
    private readonly TextBox _wfBottom;
    private readonly TextBox _wfLeft;
    private readonly TextBox _wfRight;
    private readonly TextBlock _wfPreview;
    private readonly TextBlock _wfStatus;
    private Button? _btnWfTemplate;
    private Button? _btnWfDefault;
    private Button? _btnWfExcel;
    private Button? _btnWfPpt;
    private bool _wfBusy;
    private readonly TextBox _rollVer;
    private readonly ComboBox _langPick;
    private readonly TextBlock _langNote;
    private readonly TextBlock _stVersion;
    private readonly TextBlock _stChannel;
    private readonly TextBlock _stArch;
    private readonly TextBlock _stLang;
    private readonly TextBlock _stUpdates;
    private readonly TextBlock _stLicense;
    private Button? _btnRoll;
    private Button? _btnLangAdd;
    private Button? _btnLangRemove;
    private Button? _btnLicense;
    private bool _langBusy;
    private bool _chanBusy;
    private bool _c2rBusy;
    private bool _addinSync;
    private bool _unFinished;
    private IOfficeUninstaller? _uninstaller;
    private OfficeUninstallStage _unStage;
    private WizardHost? _unHost;
    private FrameworkElement? _unPage;
    private Button? _btnUnBack;
    private UIElement? _unOptions;
    private List<PickCardItem>? _unPicked;
    private bool _unRunnable;
    private IProgress<WizardItemState>? _unProgress;
    private readonly StackPanel _planList;
    private readonly TextBlock _unListInfo;
    private readonly RadioButton _modeStd;
    private readonly RadioButton _modeDeep;
    private readonly CheckBox _deepConfirm;
    private readonly Border _deepWarn;
    private readonly TextBlock _deepPst;
    private DispatcherTimer? _unTimer;
    private DateTime _unStart;
    private DateTime _unStageStart;
    private string? _unDetail;
    private double _unShown;
    private long _unBaseBytes;
    private double _unMeasured;
    private bool _unMeasuring;
    private DateTime? _unTailStart;
    private const double UnTailThreshold = 0.97;
    private const int UnLongRunMinutes = 20;
    private IReadOnlyList<OfficeUninstallPlanItem>? _unPlan;

    /// <summary>
    /// The explicit cast selects the overload whose second parameter is IDictionary&lt;string,
    /// string&gt;?, so passing a bare null cannot become an ambiguous call.
    /// </summary>
    public OfficeManagerWindow(Window? owner) : this(owner, (IDictionary<string, string>?)null) { }

    /// <summary>
    /// Expression-bodied, so UserPrefs.Current is read again on every access instead of being
    /// cached by this window.
    /// </summary>
    private static UserPrefs Prefs => UserPrefs.Current;

    /// <summary>
    /// The language is checked on each call, so text built after a language switch follows the new
    /// language. The caller still builds both strings, even though one of them is discarded.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Creates the shortcuts first, then adds exactly one summary line to _resultLines, or no line
    /// if the work throws.
    /// </summary>
    private void AddDesktopShortcutsLine()
    {
        // Covers both the shortcut creation and the UI append, so an exception from either is
        // logged instead of escaping to the caller.
        try
        {
            var result = OfficeDesktopShortcuts.Create();
            // An empty list joins to an empty string. This is harmless, because the empty list is
            // not used in the message that gets picked.
            string created = string.Join(", ", result.Created);
            string existing = string.Join(", ", result.AlreadyThere);
            // Created takes priority over AlreadyThere. For example, if one shortcut is created
            // and two already exist, only the "created" message is shown and the existing names
            // are left out. The "none found" text appears only when both lists are empty.
            string line = result.Created.Count > 0
                ? L("Đã tạo lối tắt ngoài Desktop: " + created, "Desktop shortcuts created: " + created)
                : result.AlreadyThere.Count > 0
                    ? L("Lối tắt Desktop đã có sẵn: " + existing, "Desktop shortcuts already exist: " + existing)
                    : L("Không tìm thấy ứng dụng Office nào để tạo lối tắt.", "No installed Office app found to create shortcuts for.");
            // Uses the secondary _sub brush at 12.5 size with 3-unit top and bottom margins, so
            // the line sits among the other result lines as a minor note.
            _resultLines.Children.Add(Text(line, _sub, 12.5, new Thickness(0, 3, 0, 3), null));
        }
        catch (Exception ex)
        {
            // The tag identifies the source in the diagnostics log. The user sees nothing, and the
            // result page shows no shortcut line at all.
            Diag.Silent("Office.DesktopShortcuts", ex);
        }
    }
}
