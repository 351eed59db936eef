using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Runs the partition self-test suite (PartitionSuite, on two temporary VHDX) and shows its log live.</summary>
public sealed class SuiteDialog : PDialog
{
    protected override bool AutoCard => false;
    private readonly TextBox _log;
    private readonly TextBlock _state;
    private readonly CancellationTokenSource _cts = new();
    private bool _running = true;

    public SuiteDialog(Window owner)
        : base(owner, L("Tự kiểm tra mọi thao tác chia ổ", "Self-test every partition operation"), L("Đóng", "Close"), 760)
    {
        _state = Text(L("Đang chạy… (không đụng ổ cứng thật)", "Running… (real disks are not touched)"), 14, true);
        _log = new TextBox { IsReadOnly = true, Height = 420, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"), FontSize = 11.5 };
        Body.Children.Add(_log);
        Ok.IsEnabled = false;
        Cancel.Content = L("Dừng", "Stop");
        // Stop only asks for cancellation and then disables itself, so a second click does
        // nothing. The dialog stays open until the suite returns.
        Cancel.Click += (_, _) => { if (_running) { _cts.Cancel(); Cancel.IsEnabled = false; } };
        // Closing is refused while the suite runs, so the window cannot go away under the task
        // that still posts log lines to it.
        Closing += (_, e) => { if (_running) e.Cancel = true; };
        Loaded += async (_, _) =>
        {
            PartitionSuite.Report? rep = null;
            try
            {
                // The suite runs off the UI thread. Each log line is posted with BeginInvoke,
                // which does not wait, so the UI never holds the suite up.
                rep = await Task.Run(() => PartitionSuite.Run(line => Dispatcher.BeginInvoke(() => { _log.AppendText(line + Environment.NewLine); _log.ScrollToEnd(); }), _cts.Token));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Diag.Log("Partition", "Warn", "Bộ tự kiểm tra lỗi: " + Diag.Reason(ex), ex); _log.AppendText(Diag.UserReason(ex) + Environment.NewLine); }
            // From here on, Close is the only way out.
            _running = false;
            Ok.IsEnabled = true;
            Cancel.Visibility = Visibility.Collapsed;
            _state.Text = rep == null ? L("Đã dừng.", "Stopped.")
                : rep.Passed ? L($"✅ ĐẠT - {rep.Steps.Count} bước", $"✅ PASSED - {rep.Steps.Count} steps")
                : L($"❌ CÓ LỖI - {rep.Steps.Count(s => !s.Ok)}/{rep.Steps.Count} bước", $"❌ FAILED - {rep.Steps.Count(s => !s.Ok)}/{rep.Steps.Count} steps");
        };
    }
}
