/*
 * Registers the tweak toggles as wizard tasks and runs the Office install task. The Office run
 * first finds the cache folder and builds a request, and a null request skips the task. It then
 * validates the request, detects installed Office and refuses on an architecture conflict. Next it
 * waits for the install queue and for other Office work, deploys with progress sent to the log and
 * records telemetry. Finally it may create desktop shortcuts and turns the run result into the
 * task's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Office;
using SysInfoWpf.ViewModels;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    /// <summary>
    /// Each toggle is added to _toggleDefs, which is what IsToggleTask checks, and becomes a
    /// Tweak-stage task. Because order is passed by ref, calls in a row get values in sequence:
    /// order 3 gives this task Order 3 and leaves 4 for the next call.
    /// </summary>
    private void AddToggle(ref int order, ToggleDef d)
    {
        _toggleDefs.Add(d);
        NewPcTask task = new NewPcTask
        {
            Id = d.Id,
            Tab = d.Tab,
            Stage = NewPcStage.Tweak,
            Order = order++,
            Vi = d.Vi,
            En = d.En,
            SubVi = d.SubVi,
            SubEn = d.SubEn,
            IconKey = d.Tab == NewPcTab.Windows ? "power" : ChipTweak,
            SystemTask = true,
            Toggle = true,
            NeedsRestart = d.NeedsRestart
        };
        // Saved options are loaded first. An OnOnly toggle then gets "want" forced to "on", and
        // options are saved only when the stored value differed.
        LoadOptions(task);
        if (d.OnOnly)
        {
            if (!task.Options.TryGetValue("want", out var value) || value != "on")
            {
                task.Options["want"] = "on";
                SaveOptions(task);
            }
        }
        task.Set(NewPcState.Pending, "\u0110ang ki\u1EC3m tra…", "Checking…");
        Tasks.Add(task);
    }

    private bool IsToggleTask(NewPcTask t)
    {
        // Tasks are matched only by Id against the registered defs.
        return _toggleDefs.Any((d) => d.Id == t.Id);
    }

    private async Task<NewPcResult> RunOfficeCoreAsync(NewPcTask t, IProgress<string> log, CancellationToken ct)
    {
        string text = Prefs?.Get<string>("office.cache_dir", null);
        // A null or empty cache_dir preference falls back to QA98\OfficeSetup under the user's
        // temp folder.
        string cacheRoot = (string.IsNullOrEmpty(text) ? Path.Combine(Path.GetTempPath(), "QA98", "OfficeSetup") : text);
        // Keep-cache is taken from the task option if it is set, then from the preference, and is
        // false when neither exists.
        OfficeInstallRequest request = NewPcOffice.Request(t.Options, cacheRoot, NewPcOffice.KeepCache(t.Options) ?? (Prefs?.Get("office.keep_cache", false) ?? false));
        if (request == null)
        {
            return new NewPcResult(NewPcState.Skipped, "Kh\u00F4ng c\u00E0i Office", "Office not installed");
        }
        bool is64BitOs = Environment.Is64BitOperatingSystem;
        // The default error code means the request passed validation; any other code is returned
        // through OfficeFail with the summary.
        OfficeErrorCode officeErrorCode = OfficeConfigXml.Validate(request, is64BitOs, out string summary);
        if (officeErrorCode != default)
        {
            return OfficeFail(officeErrorCode, summary);
        }
        // The cached _officeInst is kept unless detection on a worker thread returns a non-null
        // result; a detection exception is only logged.
        InstalledOffice installed = _officeInst;
        try
        {
            InstalledOffice detected = await Task.Run(() => new OfficeDetectService().Detect());
            installed = detected ?? installed;
        }
        catch (Exception ex)
        {
            Diag.Silent("NewPc.office.detect.run", ex);
        }
        string arch = OfficeConfigXml.ResolveArch(request.Arch, is64BitOs, installed);
        if (OfficeDeployLogic.ArchConflict(installed, arch))
        {
            // otherArch is simply the opposite of the resolved arch, so "64" gives "32" for the
            // message.
            string otherArch = ((arch == "64") ? "32" : "64");
            OfficeErrorInfo officeErrorInfo = OfficeErrorCatalog.Describe(OfficeErrorCode.WrongArchitecture);
            return new NewPcResult(NewPcState.NeedsAction, $"{officeErrorInfo.Id}: {officeErrorInfo.TitleVi} · M\u00E1y \u0111ang c\u00F3 Office {otherArch}-bit, kh\u00F4ng c\u00E0i ch\u1ED3ng b\u1EA3n {arch}-bit \u0111\u01B0\u1EE3c. Ch\u1ECDn ki\u1EBFn tr\u00FAc T\u1EF1 \u0111\u1ED9ng (ho\u1EB7c {otherArch}-bit) trong tab Office", $"{officeErrorInfo.Id}: {officeErrorInfo.TitleEn} · This PC has {otherArch}-bit Office; {arch}-bit cannot be installed alongside it. Choose Automatic architecture (or {otherArch}-bit) on the Office tab");
        }
        // Each wait returning false ends the task as Failed, and the message shows the
        // OfficeWaitLimit minutes truncated to an integer.
        if (!await WaitHubIdleAsync(log, ct))
        {
            return new NewPcResult(NewPcState.Failed, $"Ch\u1EDD h\u00E0ng \u0111\u1EE3i C\u00E0i ph\u1EA7n m\u1EC1m qu\u00E1 {(int)OfficeWaitLimit.TotalMinutes} ph\u00FAt — x\u1EED l\u00FD g\u00F3i \u0111ang c\u00E0i r\u1ED3i b\u1EA5m Th\u1EED l\u1EA1i", $"Waited more than {(int)OfficeWaitLimit.TotalMinutes} minutes for the install queue — resolve the package being installed, then press Retry");
        }
        if (!await WaitOfficeIdleAsync(log, ct))
        {
            return new NewPcResult(NewPcState.Failed, $"Ch\u1EDD thao t\u00E1c Office kh\u00E1c trong QA98 qu\u00E1 {(int)OfficeWaitLimit.TotalMinutes} ph\u00FAt — \u0111\u1EE3i n\u00F3 xong r\u1ED3i b\u1EA5m Th\u1EED l\u1EA1i", $"Waited more than {(int)OfficeWaitLimit.TotalMinutes} minutes for another Office operation in QA98 — let it finish, then press Retry");
        }
        // Cancellation is checked again after the waits and before any deployment starts.
        ct.ThrowIfCancellationRequested();
        log?.Report(L("Office: b\u1EAFt \u0111\u1EA7u c\u00E0i " + request.Product.NameVi, "Office: installing " + request.Product.NameEn));
        OfficeRunResult runResult = await new OfficeDeployService(new OfficeDetectService()).RunAsync(request, new Progress<OfficeProgress>(p => log?.Report(L(p.DetailVi, p.DetailEn))), ct);
        // Telemetry is recorded for every deploy result, including busy refusals.
        AppTelemetryService.TrackOfficeInstall(request, runResult);
        if (OfficeDeployLogic.IsBusyRefusal(runResult))
        {
            var (busyVi, busyEn) = OfficeDeployLogic.BusyText;
            return new NewPcResult(NewPcState.Failed, busyVi, busyEn);
        }
        // Shortcuts are tried only after a real install, and only when the task option or the
        // preference (default true) allows them.
        if (runResult.Installed && (NewPcOffice.DesktopShortcuts(t.Options) ?? (Prefs?.Get("office.desktop_shortcuts", true) ?? true)))
        {
            try
            {
                OfficeDesktopShortcuts.Result shortcuts = await Task.Run(() => OfficeDesktopShortcuts.Create());
                string created = string.Join(", ", shortcuts.Created);
                string existing = string.Join(", ", shortcuts.AlreadyThere);
                // Newly created shortcuts are reported first; existing ones are reported only when
                // none were created.
                if (shortcuts.Created.Count > 0)
                {
                    log?.Report(L("Office: \u0111\u00E3 t\u1EA1o l\u1ED1i t\u1EAFt ngo\u00E0i Desktop: " + created, "Office: Desktop shortcuts created: " + created));
                }
                else if (shortcuts.AlreadyThere.Count > 0)
                {
                    log?.Report(L("Office: l\u1ED1i t\u1EAFt Desktop \u0111\u00E3 c\u00F3 s\u1EB5n: " + existing, "Office: Desktop shortcuts already exist: " + existing));
                }
            }
            catch (Exception ex)
            {
                // Shortcut failures are logged silently, so they never change the install result.
                Diag.Silent("NewPc.office.shortcuts", ex);
            }
        }
        return NewPcOffice.ResultOf(runResult);
    }
}
