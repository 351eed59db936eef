using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Defender": checks why Windows Defender is off (DefenderLogic over a
/// snapshot read by DefenderService) and forces it back on with the planned steps.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildDefenderPage(StackPanel p)
    {
        var log = Log(null);
        var checks = new StackPanel { Name = "PnlDefenderChecks", Margin = new Thickness(0, 0, 0, 10) };
        DefenderSnapshot? snap = null;

        void Show(DefenderSnapshot s)
        {
            checks.Children.Clear();
            foreach (var c in DefenderLogic.Evaluate(s))
            {
                string mark = c.Level switch { DefenderLogic.Level.Ok => "✔", DefenderLogic.Level.Info => "ℹ", DefenderLogic.Level.Warn => "⚠", _ => "✖" };
                var t = new TextBlock { Text = mark + "  " + L(c.Label.Vi, c.Label.En) + (string.IsNullOrEmpty(L(c.Detail.Vi, c.Detail.En)) ? "" : " — " + L(c.Detail.Vi, c.Detail.En)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
                t.SetResourceReference(TextBlock.ForegroundProperty, c.Level == DefenderLogic.Level.Ok ? "TextBrush" : "WarnBrush");
                checks.Children.Add(t);
            }
        }

        var row = Section(p, L("Windows Defender — ép bật lại", "Windows Defender — force it back on"),
            L("Kiểm tra chính sách, dịch vụ, IFEO, loại trừ... đang tắt Defender, rồi sửa từng bước (có sao lưu để hoàn tác).",
              "Checks the policies, services, IFEO, exclusions... that keep Defender off, then fixes them step by step (backed up for undo)."));
        var check = Act(row, log, "BtnDefenderCheck", L("Kiểm tra Defender", "Check Defender"), async () =>
        {
            snap = await DefenderService.ReadAsync();
            Show(snap);
            var plan = DefenderLogic.BuildPlan(snap);
            return plan.AlreadyOn ? L("Defender đang chạy bình thường.", "Defender is running normally.")
                : plan.Blocked ? L(plan.Reason.Vi, plan.Reason.En)
                : L("Cần sửa: ", "To fix: ") + string.Join(", ", plan.Steps);
        }, main: true);
        Act(row, log, "BtnDefenderFix", L("Ép bật lại Defender", "Force Defender back on"), async () =>
        {
            if (!ElevationService.IsElevated) return L("Cần chạy EVVOVO với quyền Administrator.", "Run EVVOVO as Administrator.");
            snap ??= await DefenderService.ReadAsync();
            var plan = DefenderLogic.BuildPlan(snap);
            if (plan.AlreadyOn) return L("Defender đang chạy bình thường.", "Defender is running normally.");
            if (plan.Blocked) return L(plan.Reason.Vi, plan.Reason.En);
            var notes = string.Join("\n", plan.Notes.Select(n => "• " + L(n.Vi, n.En)));
            if (!Ask(L("Ép bật lại Defender", "Force Defender back on"), L("Các bước: ", "Steps: ") + string.Join(", ", plan.Steps) + (notes.Length > 0 ? "\n\n" + notes : ""))) return null;
            string result = await DefenderService.ApplyPlanAsync(plan, new Progress<string>(s => Write(log, s)));
            snap = await DefenderService.ReadAsync();
            Show(snap);
            return result;
        });
        Opener(row, "BtnDefenderSecurity", L("Mở Bảo mật Windows", "Open Windows Security"), () => OpenUri("windowsdefender:"));
        p.Children.Add(checks);
        p.Children.Add(log);
        // A fix that waited for a restart (App opens this page then): check again right away.
        if (DefenderService.FollowupPending)
            p.Loaded += (_, _) => { if (snap == null) check.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
    }
}
