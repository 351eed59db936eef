/*
 * Declares private nested types for the setup panel: an option record, toggle definitions that
 * pair Vi/En labels with async read and apply delegates, and a header border whose width is
 * controlled only from code.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : System.Windows.Controls.UserControl,
    SysInfoWpf.Controls.Wizard.IWizardFlow
{
    private sealed record BatOpt(string Name, string Brief, string Spec, NewPcTask Mode, bool Enabled);

    private sealed class GroupHeader : Border
    {
        /// <summary>
        /// Starts as NaN, so until it is assigned, coerced widths fall back to WPF auto-sizing.
        /// </summary>
        public double Full = double.NaN;

        /// <summary>
        /// The coerce callback ignores the requested value, so any Width assigned to a GroupHeader
        /// is replaced with the current Full.
        /// </summary>
        static GroupHeader() =>
            WidthProperty.OverrideMetadata(typeof(GroupHeader),
                new FrameworkPropertyMetadata(double.NaN, null, (d, _) => ((GroupHeader)d).Full));
    }

    /// <summary>
    /// All members after Set are optional and default to null or false; Read reports state as a
    /// nullable bool and Set receives the target state.
    /// </summary>
    private sealed record ToggleDef(string Id, NewPcTab Tab, string Vi, string En, string SubVi, string SubEn,
        bool NeedsRestart, Func<Task<bool?>> Read, Func<bool, Task> Set,
        Func<bool>? Applicable = null,
        Func<Task<(string Vi, string En)?>>? Block = null,
        Func<Task<bool>>? RestartNow = null,
        Func<bool, Task<(string Vi, string En)?>>? Refuse = null,
        Func<Task<bool>>? FixPending = null,
        bool OnOnly = false,
        Func<bool, Task<NewPcResult>>? Run = null);
}
