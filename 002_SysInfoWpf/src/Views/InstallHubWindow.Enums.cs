/*
 * Declares two private enums nested in the partial InstallHubWindow class: one for item states and
 * one for three hub steps.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Being private and nested, this enum is visible only inside InstallHubWindow, including its
    /// other partial files.
    /// </summary>
    private enum ItemState { Idle, Queued, Running, Done, Failed, Skipped, Selected, Updating, Installing, Uninstalling }
    /// <summary>
    /// With no explicit values, Pick, Review and Run are 0, 1 and 2.
    /// </summary>
    private enum HubStep { Pick, Review, Run }
}
