using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views;

/// <summary>
/// "Microsoft <fn>Office</fn> Manager" — the <fn>Office</fn> hub window. It acts on an Office install
/// that already exists on the PC.
/// </summary>
internal sealed partial class OfficeManagerWindow : Window
{
    /// <summary>COM engine for the template presets: drives Excel or PowerPoint late-bound, on its own
    /// STA thread.</summary>
    private static partial class OfficeTemplateCom
    {
        /// <summary>Runs a template-preset pass off the UI thread, on its own STA thread. A failure
        /// surfaces through the returned task.</summary>
        internal static Task<Result> RunAsync(OfficeConvApp app, WordFormatPreset p)
        {
            var tcs = new TaskCompletionSource<Result>();
            // As a background thread, an unfinished pass does not keep the process alive at exit.
            var t = new Thread(() =>
            {
                // Any exception from Run becomes a task fault; otherwise an unhandled throw on
                // this thread would end the process.
                try { tcs.SetResult(Run(app, p)); }
                catch (Exception ex) { tcs.SetException(ex); }
            }) { IsBackground = true, Name = "OfficeTemplate" };
            // COM objects from Office expect an STA caller, and the apartment can only be set
            // before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return tcs.Task;
        }

        /// <summary>Starts the app. Binds by ProgID (<c>GetTypeFromProgID</c> +
        /// <c>Activator.CreateInstance</c>), so this assembly needs no Office PIA reference. Macros are
        /// forced off and read back; if that does not take, the instance is shut and nothing is
        /// written. The instance is then silenced.</summary>
        private static object Open(OfficeConvApp app)
        {
            bool excel = app == OfficeConvApp.Excel;
            var type = Type.GetTypeFromProgID(excel ? "Excel.Application" : "PowerPoint.Application")
                       ?? throw new InvalidOperationException(excel
                           ? L("Máy chưa có Microsoft Excel.", "Microsoft Excel is not installed on this PC.")
                           : L("Máy chưa có Microsoft PowerPoint.", "Microsoft PowerPoint is not installed on this PC."));
            dynamic a = Activator.CreateInstance(type)!;
            // AutomationSecurity 3 = macros force-disabled; verified by reading it back.
            int mode = -1;
            try
            {
                a.AutomationSecurity = 3;
                mode = (int)a.AutomationSecurity;
            }
            catch { }
            // mode stays -1 if setting or reading the property throws, so any failure there also
            // stops the run.
            if (mode != 3)
            {
                Close(a);
                throw new InvalidOperationException(L("Không tắt được macro của Office (chính sách tổ chức?) — dừng, không ghi gì.", "Could not turn off Office macros (organization policy?) — stopped, nothing written."));
            }
            // EnableEvents off — keeps the instance inert. Failures ignored.
            if (excel)
            {
                try { a.EnableEvents = false; } catch { }
                try { a.DisplayAlerts = false; } catch { }
                try { a.Visible = false; } catch { }
            }
            else
            {
                try { a.DisplayAlerts = 1; } catch { }
            }
            return a;
        }

        private static void Close(dynamic a)
        {
            // Each step is guarded on its own, so a failed Quit still releases the object.
            try { a.Quit(); } catch { }
            // Drops every runtime reference to the COM object at once rather than one.
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(a); } catch { }
        }

        private static string Dir(OfficeConvApp app)
        {
            string? dir = null;
            // A missing key or value, or any registry error, leaves dir null.
            try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Office\\16.0\\" + (app == OfficeConvApp.Excel ? "Excel" : "PowerPoint") + "\\Options", false);
                  dir = k?.GetValue("PersonalTemplates") as string; } catch { }
            return OfficeTemplatePreset.TemplateDir(dir,
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        }
    }
}
