using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Helpers;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views;

// Office apps are used ONLY via COM late binding (no PIA references), so every
// call site is dynamic — the compiler can't check the member names.
#pragma warning disable CA1416


internal sealed partial class OfficeManagerWindow
{
    private static partial class OfficeTemplateCom
    {
        internal sealed record Result(string? Path, string? Backup, List<string> Mismatch, string? Error);
    }

    /// <summary>
    /// Applies a Word formatting preset through Word COM on a dedicated STA thread.
    /// </summary>
    private static partial class WordFormatCom
    {
        internal static Task<Result> RunAsync(WordFormatPreset p, bool toNormal)
        {
            var tcs = new TaskCompletionSource<Result>();
            // Background thread, so a hung Word call cannot keep the app alive on exit.
            var th = new Thread(() =>
            {
                try { tcs.SetResult(Run(p, toNormal)); }
                catch (Exception ex) { tcs.SetException(ex); }
            })
            { IsBackground = true, Name = "WordFormat" };
            // Office COM needs an STA thread, and the Word instance must stay on the thread that
            // created it.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            return tcs.Task;
        }

        /// <summary>Open an invisible, macro-silenced Word instance. Leaves it on the calling STA thread.</summary>
        private static dynamic Open()
        {
            dynamic w = Activator.CreateInstance(
                Type.GetTypeFromProgID("Word.Application")
                ?? throw new InvalidOperationException(L("Máy chưa có Microsoft Word.", "Microsoft Word is not installed on this PC.")))!;
            int sec = -1;
            try
            {
                w.AutomationSecurity = 3;
                sec = (int)w.AutomationSecurity;
            }
            catch { }
            // A failed read leaves sec at -1, so Word is closed and nothing is written unless 3
            // (force-disable macros) actually reads back; a policy can override the set.
            if (sec != 3)
            {
                Close(w);
                throw new InvalidOperationException(L("Không tắt được macro của Word (chính sách tổ chức?) — dừng, không ghi gì.",
                                                      "Could not turn off Word macros (organization policy?) — stopped, nothing written."));
            }
            // These steps are best-effort; unlike the macro setting, their failure does not stop
            // the run.
            try { w.WordBasic.DisableAutoMacros(1); } catch { }
            try { w.DisplayAlerts = 0; } catch { }
            try { w.Visible = false; } catch { }
            return w;
        }
    }
}
