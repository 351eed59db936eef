/*
 * Adds or removes an Office language pack by running Microsoft's Office Deployment Tool with a
 * generated configuration. DoLanguageAsync checks the picked language against the installed list,
 * asks the user to confirm, takes an exclusive Click-to-Run operation lease, writes language.xml
 * beside setup.exe and runs it off the UI thread with a time limit. Success is judged by detecting
 * Office again afterwards, not by the exit code. Once the lease is taken, the finally block
 * releases it and unlocks the window whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WpfUi = Wpf.Ui;
using WpfUiControls = Wpf.Ui.Controls;
using SysInfoWpf.Services;
using System.IO;

namespace SysInfoWpf.Views
{
    internal sealed partial class OfficeManagerWindow : Window
    {
        async System.Threading.Tasks.Task DoLanguageAsync(bool add)
        {
            // target is null when nothing is selected or the Tag is not a string. The
            // OfficeToolsLogic checks run before anything else, so a rejected pick returns
            // silently, with no busy message or prompt.
            var target = (_langPick.SelectedItem as ComboBoxItem)?.Tag as string;
            // When no installation was detected, the installed-language list is treated as empty.
            var current = _installed?.Languages ?? Array.Empty<string>();
            if (!(add ? Services.Office.OfficeToolsLogic.CanAddLanguage(current, target)
                      : Services.Office.OfficeToolsLogic.CanRemoveLanguage(current, target))) return;
            if (SayIfBusy()) return;
            string langName = LangName(target!);
            string ask = add
                ? L("Thêm " + langName + " cho Office?\n\nEVVOVO tải Office Deployment Tool chính thức của Microsoft rồi để Microsoft tải gói ngôn ngữ (cần mạng, vài phút). Ứng dụng Office đang mở có thể cần đóng.",
                    "Add " + langName + " to Office?\n\nEVVOVO downloads Microsoft's official Office Deployment Tool, which then downloads the language pack (internet, a few minutes). Open Office apps may need to close.")
                : L($"Gỡ {langName} khỏi Office?\n\nGiao diện và soát chính tả {langName} sẽ mất; thêm lại được bất cứ lúc nào. Ứng dụng Office đang mở có thể cần đóng.",
                    $"Remove {langName} from Office?\n\nThe {langName} interface and proofing tools will be removed; you can add it back any time. Open Office apps may need to close.");
            string title = add ? L("Thêm ngôn ngữ", "Add Language") : L("Gỡ ngôn ngữ", "Remove Language");
            if (!AskYes(ask, ask, title, title, add ? MessageBoxImage.Information : MessageBoxImage.Warning)) return;
            // If another Click-to-Run operation holds the lease, the busy message is shown and
            // nothing has been changed yet.
            if (!SysInfoWpf.Services.OfficeDeployService.TryBeginC2ROperation(out var installLease)) { SayIfBusy(); return; }
            // These UI locks are undone in the finally block below.
            _langBusy = true; LockTabs(true); PaintTools(false);
            _langNote.Foreground = _sub; _langNote.Text = L("Đang lấy Office Deployment Tool của Microsoft…", "Getting Microsoft's Office Deployment Tool…");
            var odtDir = Path.Combine(AppPaths.Temp, "OfficeLanguage");
            string? setup = null;
            string? runDir = null;
            // done starts as the error colour so the catch path needs no extra assignment. msg is
            // assigned on both the try and catch paths.
            var done = _err;
            string msg;
            try
            {
                var deployService = new SysInfoWpf.Services.OfficeDeployService(_detector);
                setup = await deployService.EnsureOdtAsync(odtDir);
                // The config file and the working directory both use setup.exe's own folder.
                runDir = Path.GetDirectoryName(setup)!;
                var cfg = Path.Combine(runDir, "language.xml");
                File.WriteAllText(cfg, Services.Office.OfficeToolsLogic.LanguageConfigXml(target!, add));
                _langNote.Text = add ? L($"Microsoft đang cài {langName} — làm theo cửa sổ của Office…", $"Microsoft is installing {langName} — follow Office's window…")
                                     : L($"Microsoft đang gỡ {langName} — làm theo cửa sổ của Office…", $"Microsoft is removing {langName} — follow Office's window…");
                // The config path is quoted so a temp path containing spaces stays one argument.
                var psi = new ProcessStartInfo(setup, "/configure \"" + cfg + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runDir };
                // Task.Run keeps the blocking WaitForExit off the UI thread. A null result means
                // the time limit passed.
                int? exit = await Task.Run(delegate
                {
                    using var p = Process.Start(psi) ?? throw new IOException(L("Không chạy được setup.exe.", "Could not run setup.exe."));
                    if (p.WaitForExit((int)LanguageSetupTimeout.TotalMilliseconds)) return (int?)p.ExitCode;
                    // Kill(true) also ends child processes. A failed kill is only logged, and null
                    // is still returned.
                    try { p.Kill(true); p.WaitForExit(15000); }
                    catch (Exception ex) { Diag.Silent("OfficeTools.language.kill", ex); }
                    return null;
                });
                await DetectAsync();
                // Success means the language's presence now matches the request, compared
                // case-insensitively. For example, add=true needs target listed, and add=false
                // needs it gone.
                bool success = add == (_installed?.Languages ?? Array.Empty<string>()).Any(x => string.Equals(x, target, StringComparison.OrdinalIgnoreCase));
                done = success ? _ok : _warn;
                // On failure, a null exit means the tool was stopped at the timeout; otherwise the
                // exit code is shown.
                msg = success ? (add ? L($"✓ Đã thêm {langName}. Chọn làm ngôn ngữ hiển thị: Tệp > Tùy chọn > Ngôn ngữ.", $"✓ {langName} added. Make it the display language: File > Options > Language.") : L($"✓ Đã gỡ {langName}.", $"✓ {langName} removed."))
                    : exit == null ? L($"Office Deployment Tool chạy quá {(int)LanguageSetupTimeout.TotalMinutes} phút nên EVVOVO đã dừng. Khởi động lại máy rồi thử lại.", $"The Office Deployment Tool ran for more than {(int)LanguageSetupTimeout.TotalMinutes} minutes, so EVVOVO stopped it. Restart the PC and try again.")
                      : L($"Office Deployment Tool kết thúc (mã {exit}) nhưng chưa thấy thay đổi. Kiểm tra mạng rồi thử lại.", $"Office Deployment Tool finished (code {exit}) but nothing changed. Check the internet connection and try again.");
            }
            catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "language " + target, ex); msg = L("Không làm được: " + Err(ex), "Failed: " + Err(ex)); }
            finally
            {
                // Only a folder whose name starts with "odt-" is deleted, so any other setup.exe
                // location, such as odtDir itself, is kept.
                try { if (runDir != null && Directory.Exists(runDir) && Path.GetFileName(runDir).StartsWith("odt-", StringComparison.OrdinalIgnoreCase)) Directory.Delete(runDir, true); }
                catch (Exception ex) { Diag.Silent("OfficeTools.odt.cleanup", ex); }
                installLease.Dispose(); _langBusy = false; LockTabs(false); PaintTools(false);
            }
            // Set after finally, so the final status replaces the progress text.
            _langNote.Foreground = done; _langNote.Text = msg;
        }
    }
}
