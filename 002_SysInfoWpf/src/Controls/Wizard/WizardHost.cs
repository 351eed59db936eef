using SysInfoWpf.Services;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>
/// Khung wizard dùng chung Pick → Review → Run. Nội dung đổi qua chiến lược
/// <see cref="IWizardFlow"/>; trừ <see cref="PickMode.Action"/>, khung này vẽ và giữ thanh chọn.
/// </summary>
public sealed class WizardHost : UserControl
{
    public readonly IWizardFlow Flow;
    public readonly WizardState State = new();
    public readonly StepHeader Steps = new() { Visibility = Visibility.Collapsed };
    public readonly ChipBar Chips = new();
    public readonly TextBox Search = new() { Width = 240, Height = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0) };
    public readonly PickCardGrid Cards = new();
    public readonly SelectionBar Bar = new(null, null);
    public readonly ReviewPage Review = new() { Visibility = Visibility.Collapsed };
    public readonly ProgressPage Run = new() { Visibility = Visibility.Collapsed };
    private readonly DockPanel _pick = new();
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly Stopwatch _clock = new();
    private CancellationTokenSource? _cts;
    private string _chip = "";
    /// <summary>
    /// Danh sách gốc mà chip lọc và ô tìm tinh chỉnh từ đó. Giữ riêng thay vì đọc lại qua
    /// <see cref="Cards"/>: thẻ ảo hóa nên chỉ thấy thẻ đang hiển thị.
    /// </summary>
    private List<PickCardItem> _items = [];
    /// <summary>Câu tìm vừa áp dụng (đã cắt khoảng trắng).</summary>
    public Action<string>? Searching;
    /// <summary>
    /// Xếp lại kết quả theo câu tìm: nhận câu tìm và danh sách đã lọc, trả danh sách
    /// theo thứ tự mới. Chỉ dùng khi câu tìm khác rỗng.
    /// </summary>
    public Func<string, IEnumerable<PickCardItem>, IEnumerable<PickCardItem>>? Reorder;
    private readonly Grid _searchWrap = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private TextBlock _searchHint = null!;
    /// <summary>Hàng ô tìm nằm ở cột phải, cạnh dải chip.</summary>
    private readonly StackPanel _searchRow = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Null until EnableAi, and null means search by meaning is off.
    /// </summary>
    private string _aiSource = null!;
    private Func<PickCardItem, string> _aiKey = it => it.Id;
    private Func<PickCardItem, SemanticItem?>? _aiDescribe;
    /// <summary>
    /// A hex string is never empty, so the first registration always differs from this.
    /// </summary>
    private string _aiVer = "";

    /// <summary>
    /// Cổng chờ tùy chọn trước khi chạy. Vật giữ trả về được giải phóng khi lượt kết thúc.
    /// </summary>
    public Func<CancellationToken, Task<IDisposable?>>? RunGate;

    /// <summary>Ghi chú hiện trên trang tiến độ trong lúc chờ cổng.</summary>
    public string RunGateNote = "";

    private bool _stopping;

    /// <summary>Có một lượt đang chạy.</summary>
    public bool IsRunning => State.Running;

    /// <summary>Pha hiện tại.</summary>
    public WizardStep Step => State.Step;

    /// <summary>Danh sách gốc đang hiển thị (chưa lọc theo chip lẫn câu tìm).</summary>
    public IReadOnlyList<PickCardItem> Items => _items;

    /// <summary>Chip đang chọn.</summary>
    public string ChipKey => _chip;

    /// <summary>Người dùng mở một thẻ để xem chi tiết.</summary>
    public event Action<PickCardItem>? CardInvoked;

    /// <summary>Một lượt chạy vừa kết thúc.</summary>
    public event Action? RunFinished;
    /// <summary>Thanh chọn vừa vẽ lại với danh sách đã chọn.</summary>
    public event Action<IReadOnlyList<PickCardItem>>? BarPainted;
    /// <summary>Một mục bị bỏ khỏi trang duyệt.</summary>
    public event Action<PickCardItem>? ReviewItemRemoved;

    public WizardHost(IWizardFlow flow)
    {
        Flow = flow ?? throw new ArgumentNullException(nameof(flow));
        Resources.MergedDictionaries.Add(WizardLook.Resources());
        State.Mode = Cards.Mode = flow.Mode;
        // Dải chip bên trái, ô tìm ở cột phải.
        Grid head = new() { Margin = new Thickness(20, 10, 20, 6) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Chips);
        _searchHint = WizardLook.Muted(new TextBlock { Text = WizardText.L("Tìm…", "Search…"), IsHitTestVisible = false,
            Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        _searchWrap.Children.Add(Search);
        _searchWrap.Children.Add(_searchHint);   // gợi ý phủ LÊN ô, không chèn trước
        AutomationProperties.SetName(Search, WizardText.L("Tìm", "Search"));
        _searchRow.Children.Add(_searchWrap);
        Grid.SetColumn(_searchRow, 1);
        head.Children.Add(_searchRow);
        Search.TextChanged += (_, _) =>
        {
            _searchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _searchTimer.Stop(); _searchTimer.Start();      // gõ dồn, lọc một nhịp
        };
        // Esc xóa ô tìm và bỏ lọc.
        Search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Search.Text = "";               // TextChanged lo phần lọc lại
        };
        // Stopping on each tick makes the timer fire once, 250 ms after the last keystroke.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); Refilter(); };
        Chips.ChipChanged += k =>
        {
            _chip = k;
            Chips.SetChips(flow.Chips, _chip);          // vẽ lại chip đang chọn
            Refilter();
        };
        Cards.SelectionChanged += SyncSelection;
        Cards.CardInvoked += it => CardInvoked?.Invoke(it);
        Cards.ClearSearchRequested += () => { Search.Text = ""; Search.Focus(); };
        DockPanel.SetDock(head, Dock.Top);
        _pick.Children.Add(head);
        // Action mode has no selection bar.
        if (flow.Mode != PickMode.Action)
        {
            DockPanel.SetDock(Bar, Dock.Bottom);
            _pick.Children.Add(Bar);
        }
        // DockPanel gives the last child the remaining space, so Cards must be added after the
        // head and the bar.
        _pick.Children.Add(Cards);          // trang trống: lưới vẫn phủ cả phần nó chiếm
        // During a run the primary button leads back to the progress page instead of the review
        // page.
        Bar.Primary.Click += (_, _) => GoTo(State.Running ? WizardStep.Run : WizardStep.Review);
        Steps.BackToFirst += () => GoTo(WizardStep.Pick);
        Review.BackRequested += () => GoTo(WizardStep.Pick);
        Review.StartRequested += () => _ = StartAsync();
        Review.AgreeChanged += () =>
        {
            State.Agreed = Review.Agree.IsChecked == true;
            // Start is offered when the state allows it or when no agreement is required.
            Review.Paint(WizardLogic.CanStart(State) || !State.RequireAgree);
        };
        Review.ItemRemoved += it =>
        {
            it.Selected = false; Cards.RefreshCards(); SyncSelection();
            ReviewItemRemoved?.Invoke(it);
            if (State.Step == WizardStep.Review) FillReview();   // cạn → về màn chọn
        };
        Run.StopRequested += StopAll;
        Run.RetryRequested += Retry;
        Run.DoneRequested += () => GoTo(WizardStep.Pick);
        Grid layout = new();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(Steps);
        foreach (FrameworkElement page in new FrameworkElement[] { _pick, Review, Run })
        {
            Grid.SetRow(page, 1);
            layout.Children.Add(page);
        }
        Content = layout;
        Chips.SetChips(flow.Chips, _chip);
        PaintBar();
    }

    /// <summary>Lấy danh mục từ strategy, giữ lại các mục đã chọn cùng Id.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        Cards.ShowEmpty(true, WizardText.Loading);
        // Ordinal comparison: a reload keeps an item selected only if its Id matches exactly.
        HashSet<string> keep = new(State.Selected, StringComparer.Ordinal);
        List<PickCardItem> items = [.. await Flow.LoadAsync(ct)];
        // Selection set by the flow on load is kept as well as the previous picks.
        foreach (PickCardItem i in items) i.Selected = i.Selected || keep.Contains(i.Id);
        SetItems(items);
    }

    /// <summary>
    /// Đặt danh mục dựng sẵn, lọc lại và đồng bộ lựa chọn.
    /// </summary>
    public void SetItems(IReadOnlyList<PickCardItem> items)
    {
        // The list is copied, and null becomes empty.
        _items = [.. items ?? []];
        RegisterAiItems();          // đăng ký lại chỉ mục ngữ nghĩa cho danh mục mới
        Cards.SetItems(_items);
        Refilter();
        SyncSelection();
        // If a reload removed every pick while on Review, return to Pick.
        if (State.Step == WizardStep.Review && State.Selected.Count == 0) GoTo(WizardStep.Pick);
    }

    /// <summary>Đặt văn bản ô tìm không kéo theo tính toán lại (host tự lọc).</summary>
    public void SetSearch(string text)
    {
        // Returning when the text is equal avoids restarting the debounce timer.
        if (Search.Text == (text ?? "")) return;
        Search.Text = text ?? "";
        // Setting Text fired TextChanged, which started the timer. Stopping it prevents a second
        // refilter, since the caller filters itself.
        _searchTimer.Stop();
    }

    /// <summary>Lọc theo chip + câu tìm, kèm xếp hạng ngữ nghĩa khi có.</summary>
    public void Refilter()
    {
        string q = Search.Text.Trim();
        Searching?.Invoke(q);
        // Tìm bằng nghĩa gộp cùng từ khóa thường: thẻ hợp chữ xếp trước, thẻ chỉ gần
        // nghĩa nằm sau. Kết quả nghĩa chưa sẵn thì lọc chữ thường; có rồi sẽ lọc lại.
        AiResult? res = _aiSource != null && q.Length > 0
            ? SemanticSearchService.Instance.Result(_aiSource, q, () =>
            {
                // The result arrives later. Refilter only if the box still holds the same query,
                // because a newer query does its own refilter.
                if (Search.Text.Trim() == q) Refilter();
            })
            : null;
        if (res == null)
        {
            Cards.SetFilter(it => Flow.Matches(it, _chip, q), searching: q.Length > 0,
                emptyText: q.Length > 0 ? WizardText.NoResults(q) : WizardText.NoMatch,
                order: Reorder == null || q.Length == 0 ? null
                    : r => Reorder?.Invoke(q, r) ?? r);
            return;
        }
        // Mục gần nghĩa nhưng không khớp chữ lên sau mục hợp chữ: một Ethernet "ping"
        // phải nằm dưới thẻ có chữ ping trong tên.
        IReadOnlyList<string> ai = res.Hits;
        int AiOrder(PickCardItem it) => SemanticRank.AiOrder(ai, _aiKey(it));
        // A card passes if its text matches, or if it is a meaning hit that still fits the current
        // chip with an empty query. AiOrder returns int.MaxValue for cards with no hit.
        Cards.SetFilter(it => Flow.Matches(it, _chip, q) || AiOrder(it) != int.MaxValue && Flow.Matches(it, _chip, ""),
            true, WizardText.NoResults(q), list =>
            {
                List<PickCardItem> all = [.. list];
                List<PickCardItem> byMeaning = SemanticRank.OrderByRelevance(all.Where(it => Flow.Matches(it, _chip, q)),
                    it => 0, _aiKey, res.Scores).ToList();
                HashSet<PickCardItem> have = [.. byMeaning];
                // Text matches come first, ranked by score, then meaning-only cards in hit order.
                // The set keeps a card from appearing twice.
                IEnumerable<PickCardItem> ordered = byMeaning.Concat(all.Where(it => !have.Contains(it)).OrderBy(AiOrder));
                // Reorder runs last, on the merged list, so it can still override the ordering by
                // meaning.
                return Reorder?.Invoke(q, ordered) ?? ordered;
            });
    }

    /// <summary>
    /// Bật tìm theo nghĩa cho nguồn <paramref name="sourceId"/> và đăng ký danh mục hiện tại.
    /// Lần đầu gọi còn gắn nút AI vào ô tìm (khi <paramref name="chip"/>) và hook lọc lại
    /// khi ô tìm có chữ. <paramref name="key"/> đổi khóa nhận diện thẻ.
    /// </summary>
    public void EnableAi(string sourceId, Func<PickCardItem, SemanticItem?>? describe = null,
        Func<PickCardItem, string>? key = null, bool chip = true)
    {
        // The button and the hook are attached once only. Later calls just swap the source, the
        // describe delegate and the key, then register again.
        bool first = _aiSource == null;
        _aiSource = sourceId;
        _aiDescribe = describe ?? DefaultAiItem;
        // A null key keeps the previous key.
        if (key != null) _aiKey = key;
        RegisterAiItems();
        if (!first) return;
        if (chip)
        {
            AiSearchBox box = new(Search, _searchHint, _searchWrap, new CornerRadius(5), default, Search, 56, null) { Button = { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 5, 0) } };
            Search.Padding = new Thickness(Search.Padding.Left, 0, 62, 0);   // chữ dừng trước nút
            _searchWrap.Children.Add(box.Button);
        }
        // Only refilter when there is text, because an empty query never uses a result by meaning.
        AiSearchHook.Attach(this, () => { if (Search.Text.Trim().Length > 0) Refilter(); });
    }

    /// <summary>Mặc định: ghép mọi chữ trên thẻ (tên, phụ đề, nhãn).</summary>
    public static SemanticItem? DefaultAiItem(PickCardItem it)
        => new(it.Id, SemanticRank.Text(it.Title, it.Sub, it.Badge));

    /// <summary>Đăng ký danh mục hiện tại với dịch vụ tìm ngữ nghĩa; bỏ qua khi chưa bật
    /// hoặc bản băm của danh mục không đổi.</summary>
    private void RegisterAiItems()
    {
        // An empty catalogue returns early, so the previous registration for the source stays in
        // place.
        if (_aiSource == null || _aiDescribe == null || _items.Count == 0) return;
        // Items that the describe delegate maps to null are left out of the index.
        List<SemanticItem> snap = [.. _items.Select(_aiDescribe).Where(x => x != null)];
        // The version hashes each key with its texts, in item order. The same catalogue gives the
        // same version and skips re-registering, while a reordered one registers again.
        string ver = SemanticIndexFile.Hash(string.Join("\n", snap.Select(s => s.Key + "\t" + string.Join("\t", s.Texts)))).ToString("x");
        if (ver == _aiVer) return;
        _aiVer = ver;
        // The factory returns the captured snapshot, so later changes to _items do not reach the
        // index until the next registration.
        SemanticSearchService.Instance.Register(_aiSource, () => (ver, snap));
    }

    /// <summary>Gọi lại sau khi đổi Selected ngoài thẻ.</summary>
    public void SyncPicked()
    {
        Cards.RefreshCards();
        SyncSelection();
        if (State.Step == WizardStep.Review && State.Selected.Count == 0) GoTo(WizardStep.Pick);
    }

    private void SyncSelection()
    {
        List<string> now = _items.Where(i => i.Selected).Select(i => i.Id).ToList();
        // Existing picks keep their order and new ones are appended in item order, so the bar
        // lists items in the order they were picked.
        State.Selected.RemoveAll(id => !now.Contains(id));
        foreach (string id in now.Where(id => !State.Selected.Contains(id))) State.Selected.Add(id);
        PaintBar();
    }

    private List<PickCardItem> Picked()
    {
        // Ids must be unique: ToDictionary throws on a duplicate Id.
        Dictionary<string, PickCardItem> byId = _items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        // Keeps the order of State.Selected, and ids with no loaded item are left out.
        return State.Selected.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    private void PaintBar()
    {
        List<PickCardItem> picked = Picked();
        Bar.Update(picked.Count, picked.Select(p => p.Title).ToList(),
            picked.Count == 0 ? Flow.PrimaryText(0) : WizardText.Continue,
            !State.Running || State.Step != WizardStep.Run);
        // While running, this overrides the text, tooltip and enabled state that Update just set.
        if (State.Running)
        {
            Bar.Primary.Content = WizardText.ViewProgress;
            Bar.Primary.ToolTip = WizardText.ViewProgressTip;
            Bar.Primary.IsEnabled = true;
        }
        BarPainted?.Invoke(picked);
    }

    public void GoTo(WizardStep to)
    {
        // WizardLogic.Go may return a different step than the one requested, and the rest of the
        // method uses the returned step.
        to = WizardLogic.Go(State, to);
        if (to == WizardStep.Review) FillReview();
        _pick.Visibility = to == WizardStep.Pick ? Visibility.Visible : Visibility.Collapsed;
        Review.Visibility = to == WizardStep.Review ? Visibility.Visible : Visibility.Collapsed;
        Run.Visibility = to == WizardStep.Run ? Visibility.Visible : Visibility.Collapsed;
        Steps.Visibility = to == WizardStep.Pick ? Visibility.Collapsed : Visibility.Visible;
        Steps.Paint((int)to);
        PaintBar();
        Control? focus = to switch
        {
            WizardStep.Review => !Review.Agree.IsVisible ? Review.Primary : Review.Agree,
            WizardStep.Run => !Run.Done.IsEnabled ? Run.Stop : Run.Done,
            _ => Bar.Primary
        };
        // Focus waits until Loaded priority because the page only became visible here. Visibility
        // and enabled state are checked again at that moment.
        Dispatcher.BeginInvoke(() => { if (focus.IsVisible && focus.IsEnabled) focus.Focus(); }, DispatcherPriority.Loaded);
    }
    /// <summary>Dựng trang duyệt cho các mục đã chọn; không còn mục nào thì về màn chọn.</summary>
    private void FillReview()
    {
        List<PickCardItem> picked = Picked();
        if (picked.Count == 0) { GoTo(WizardStep.Pick); return; }
        // Clear what the flow built last time before BuildReview fills the hosts again.
        Review.OptionsHost.Content = null;
        Review.TermsHost.Content = null;
        // Mặc định bắt đồng ý; Flow.BuildReview có thể hạ xuống. Đồng ý của lượt trước
        // không mang sang lượt này.
        Review.RequireAgree = true;
        Review.Agree.IsChecked = State.Agreed = false;
        Flow.BuildReview(Review, picked);
        // Copied after BuildReview so that it reflects whatever the flow decided.
        State.RequireAgree = Review.RequireAgree;
        Review.SetPicked(picked, Flow.PrimaryText(picked.Count));
    }

    private async Task StartAsync()
    {
        State.Agreed = Review.Agree.IsChecked == true;
        if (!WizardLogic.CanStart(State))
            return;
        // Bảo đảm continuation sau mỗi await quay về luồng UI.
        if (SynchronizationContext.Current is not DispatcherSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherSynchronizationContext(Dispatcher));
        // The run works on this snapshot, so selection changes during the run do not alter it.
        List<PickCardItem> picked = Picked();
        WizardLogic.Begin(State, picked.Select(p => p.Id));
        Run.SetRows(picked);
        _cts = new CancellationTokenSource();
        _stopping = false;
        _clock.Restart();
        GoTo(WizardStep.Run);
        Run.Paint(State, _clock.Elapsed);
        // Mỗi báo cáo tiến độ được áp vào WizardState rồi vẽ lại trang tiến độ trên luồng UI.
        Progress<WizardItemState> progress = new(st =>
        {
            WizardLogic.Report(State, st);
            Run.Paint(State, _clock.Elapsed, _stopping);
        });
        // Nhịp mỗi giây vẽ lại đồng hồ và ước lượng khi chưa có báo cáo mới.
        DispatcherTimer etaTick = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        etaTick.Tick += (_, _) =>
        {
            if (State.Running && _clock.IsRunning) Run.Paint(State, _clock.Elapsed, _stopping);
        };
        etaTick.Start();
        bool cancelled = false;
        IDisposable? gate = null;
        try
        {
            if (RunGate != null)
            {
                Run.WaitNote = RunGateNote;
                Run.Paint(State, _clock.Elapsed);
                // Cancelling while waiting at the gate throws OperationCanceledException and
                // counts as a stop. The gate is released in finally whether the run ends normally,
                // is stopped or fails.
                gate = await RunGate(_cts.Token);
                Run.WaitNote = "";
                Run.Paint(State, _clock.Elapsed, _stopping);
            }
            await Flow.RunAsync(picked, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        catch (Exception e)
        {
            // Other failures are logged, and the run then ends as not cancelled.
            Diag.Log("WizardHost", "Error", "run", e);
        }
        finally
        {
            // Cleared here too, in case the gate threw before the note was reset.
            Run.WaitNote = "";
            gate?.Dispose();
            etaTick.Stop();
        }
        // Nhường một nhịp để các báo cáo tiến độ còn xếp hàng được áp trước khi chốt.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        // Flow.RunAsync may return normally after Stop without throwing, so a requested
        // cancellation still counts as cancelled here.
        cancelled |= _cts.IsCancellationRequested;
        WizardLogic.End(State, cancelled);
        _stopping = false;
        _clock.Stop();
        // Cards that ended Done or Skipped are unselected, so only failed or unfinished items stay
        // picked for the next run or a retry.
        foreach (PickCardItem it in picked.Where(p => State.Items.TryGetValue(p.Id, out var st)
                     && st.Kind is WizardItemKind.Done or WizardItemKind.Skipped))
            it.Selected = false;
        Cards.RefreshCards();
        SyncSelection();
        Run.Paint(State, _clock.Elapsed);
        if (Run.IsVisible) (Run.Retry.IsVisible ? (UIElement)Run.Retry : Run.Done).Focus();
        // After disposal the field is nulled, so a later StopAll returns at its null check.
        _cts.Dispose();
        _cts = null;
        RunFinished?.Invoke();
    }

    /// <summary>Yêu cầu dừng lượt đang chạy.</summary>
    public void StopAll()
    {
        // Does nothing when no run is active.
        if (_cts == null || !State.Running) return;
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // If the source is already disposed, return without marking the run as stopping.
            return;
        }
        // Painting continues to show the stopping state until End clears the flag.
        _stopping = true;
        Run.Paint(State, _clock.Elapsed, true);
    }

    /// <summary>Đặt ghi chú chờ trên trang tiến độ.</summary>
    public void SetWaitNote(string note)
    {
        Run.WaitNote = note ?? "";
        Run.Paint(State, _clock.Elapsed, _stopping);
    }

    /// <summary>Hai số đếm cuối của lượt chạy.</summary>
    public (int, int) RunCounts
    {
        get
        {
            var counts = WizardLogic.Counts(State);
            return (counts.Item3, counts.Item4);
        }
    }

    private void Retry()
    {
        // Retry replaces the whole selection with the retry set. If the set is empty, FillReview
        // sends the user back to Pick.
        HashSet<string> again = new(WizardLogic.RetrySet(State), StringComparer.Ordinal);
        foreach (PickCardItem it in _items) it.Selected = again.Contains(it.Id);
        Cards.RefreshCards();
        SyncSelection();
        GoTo(WizardStep.Review);
    }
}
