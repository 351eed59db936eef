/*
 * Mutable holder for one report row. Every property is a public auto-property with no logic on
 * assignment. The string properties have no initializer, so any left unset are null.
 */
using System.Text.Json;
using System.Windows;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services;

public sealed class ReportRow
{
    public string Page { get; set; }
    public string Section { get; set; }
    public string Icon { get; set; }
    public string Field { get; set; }
    public string Value { get; set; }
    public bool Link { get; set; }
    public bool Hi { get; set; }
    public string Url { get; set; }
    public string State { get; set; }
    public string Src { get; set; }
    public string Est { get; set; }
    public string StT { get; set; }
    public string Unit { get; set; }
    public bool Mono { get; set; }
    public string Temp { get; set; }
    public string G { get; set; }
    public string GT { get; set; }
    public bool Hl { get; set; }
    public double? Use { get; set; }
}
