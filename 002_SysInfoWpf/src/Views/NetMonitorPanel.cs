using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Network Monitor by App — lists local processes that hold network
    /// connections and what they connect to.
    /// </summary>
    public sealed partial class NetMonitorPanel : UserControl
    {
        private readonly NetRecordBook _book;
        private readonly DateTime _learnUntil;
        private readonly DispatcherTimer _timer;
        private readonly ListBox _list;
        private readonly ComboBox _sort, _range;
        private readonly TextBox _filter;
        private readonly CheckBox _chkLan, _chkScroll, _chkOnline, _chkTitle;
        private readonly Button _btnSync, _btnBlocked, _btnPause, _btnGroup;
        private readonly TextBlock _status;
        private readonly TextBlock _stOpen, _stTotal, _stBlocked, _stNew, _stThreat;
        private readonly TextBlock _bannerText;
        private readonly Border _banner;
        private readonly TextBlock _stSpeed;

        private bool _paused;

        private string _flash;
        private DateTime _flashUntil;

        private StackPanel _detail;
        private Window _detailWin;
        private NetMonitorPanel.RowVm _detailVm;
        private NetMonitorPanel.Quick _quick;
        private bool _busy;

        private bool _descDirty;
        private bool _knownDirty;

        private bool _seeded;

        private string _headPath;
        private ListSortDirection _headDir;
        private bool _headSorting;

        private const int SortSpeedDesc = 6;
        private const int SortSpeedAsc = 7;
        private const int SortByHeader = 8;

        private int _historySaving;

        /// <summary>
        /// Static, so the retry time and the expiry timer are shared by every panel instance in the
        /// process, not kept per panel.
        /// </summary>
        private static DateTime _expireRetryAt;
        private static DispatcherTimer _expTimer;

        /// <summary>
        /// Static as well, so this flag applies to all panels at once.
        /// </summary>
        private static bool _dryRun;

        /// <summary>Icon font for every action icon in the panel.</summary>
        private const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

        private Canvas _spark;
        private Polyline _sparkDown, _sparkUp;

        /// <summary>
        /// The Vietnamese text comes first and the English second. The choice is made on each call,
        /// so text built after a language switch follows the new language.
        /// </summary>
        private static string L(string vi, string en) =>
            LanguageManager.IsEnglish ? en : vi;

        private static bool En => LanguageManager.IsEnglish;

        /// <summary>
        /// Null while the panel is not placed in a window, so callers must allow for that.
        /// </summary>
        private Window Host => Window.GetWindow(this);
    }
}
