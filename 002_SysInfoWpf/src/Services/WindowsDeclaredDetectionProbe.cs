using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services;

/// <summary>Answers the catalog's declared detection signals from this PC: the uninstall lists
/// (machine 64/32-bit and current user), MSI upgrade codes, Inno Setup keys, Squirrel folders,
/// product files and packaged apps. A source that cannot be read answers Unreadable.</summary>
public sealed class WindowsDeclaredDetectionProbe : IDeclaredDetectionProbe
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private static IEnumerable<(RegistryKey Root, bool PerUser)> UninstallRoots()
    {
        yield return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), false);
        yield return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), false);
        yield return (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default), true);
    }

    public ProbeAnswer Arp(string displayName, string publisher, string keyName)
    {
        try
        {
            ProbeAnswer? best = null;
            foreach (var (root, perUser) in UninstallRoots())
                using (root)
                using (var list = root.OpenSubKey(UninstallPath))
                {
                    if (list == null) continue;
                    var names = string.IsNullOrEmpty(keyName) ? list.GetSubKeyNames() : new[] { keyName };
                    foreach (var n in names)
                    {
                        using var k = list.OpenSubKey(n);
                        if (k == null) continue;
                        var dn = k.GetValue("DisplayName") as string ?? "";
                        var pub = k.GetValue("Publisher") as string ?? "";
                        if (string.IsNullOrEmpty(keyName))
                        {
                            if (displayName.Length == 0 || !dn.StartsWith(displayName, StringComparison.OrdinalIgnoreCase)) continue;
                            if (publisher.Length > 0 && !pub.Contains(publisher, StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        var ver = k.GetValue("DisplayVersion") as string ?? "";
                        if (best == null || SoftwareCenterPlanner.CompareVersion(ver, best.Version) > 0)
                            best = new ProbeAnswer { Found = true, Version = ver, Name = dn, PerUser = perUser };
                    }
                }
            return best ?? ProbeAnswer.NotFound;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Diag.Silent("DeclaredProbe.Arp", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    public ProbeAnswer MsiUpgradeCode(string upgradeCode)
    {
        var packed = Packed(upgradeCode);
        if (packed == null) return ProbeAnswer.NotFound;
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var uc = lm.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + packed);
            if (uc == null) return ProbeAnswer.NotFound;
            string version = "";
            foreach (var product in uc.GetValueNames())
            {
                using var props = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + product + @"\InstallProperties");
                var v = props?.GetValue("DisplayVersion") as string ?? "";
                if (SoftwareCenterPlanner.CompareVersion(v, version) > 0) version = v;
            }
            return ProbeAnswer.At(version);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Diag.Silent("DeclaredProbe.Msi", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    public ProbeAnswer InnoUninstall(string appId) =>
        string.IsNullOrWhiteSpace(appId) ? ProbeAnswer.NotFound : Arp("", "", appId.Trim() + "_is1");

    public ProbeAnswer Squirrel(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) return ProbeAnswer.NotFound;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            if (!Directory.Exists(Path.Combine(dir, "current"))) return ProbeAnswer.NotFound;
            // Squirrel keeps each version in app-X.Y.Z; the highest is the installed one.
            var ver = Directory.EnumerateDirectories(dir, "app-*").Select(d => Path.GetFileName(d)[4..])
                .Aggregate("", (a, b) => SoftwareCenterPlanner.CompareVersion(b, a) > 0 ? b : a);
            return new ProbeAnswer { Found = true, Version = ver, PerUser = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diag.Silent("DeclaredProbe.Squirrel", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    public ProbeAnswer File(string root, string relativePath)
    {
        var baseDir = (root ?? "").ToLowerInvariant() switch
        {
            "programfiles" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "programfilesx86" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "localappdata" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "programdata" => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            _ => "",
        };
        if (baseDir.Length == 0 || string.IsNullOrWhiteSpace(relativePath)) return ProbeAnswer.NotFound;
        try
        {
            var full = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            if (!full.StartsWith(baseDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return ProbeAnswer.NotFound;
            if (!System.IO.File.Exists(full)) return ProbeAnswer.NotFound;
            var fv = FileVersionInfo.GetVersionInfo(full);
            return new ProbeAnswer { Found = true, Version = (fv.ProductVersion ?? fv.FileVersion ?? "").Trim(),
                PerUser = root!.Equals("localappdata", StringComparison.OrdinalIgnoreCase) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Diag.Silent("DeclaredProbe.File", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    public ProbeAnswer Appx(string packageName)
    {
        try
        {
            var pkgs = new Windows.Management.Deployment.PackageManager().FindPackagesForUser("")
                .Select(p => (p.Id.Name, $"{p.Id.Version.Major}.{p.Id.Version.Minor}.{p.Id.Version.Build}.{p.Id.Version.Revision}"))
                .ToList();
            return DeclaredDetection.PickAppx(pkgs, packageName);
        }
        catch (Exception ex)
        {
            Diag.Silent("DeclaredProbe.Appx", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    /// <summary>MSI's packed form of a GUID: each of the first three groups reversed, then each byte's
    /// two hex digits swapped. Null for text that is not a GUID.</summary>
    private static string? Packed(string? guid)
    {
        if (!Guid.TryParse(guid, out var g)) return null;
        var h = g.ToString("N").ToUpperInvariant();
        static string Rev(string s) => new string(s.Reverse().ToArray());
        var sb = new System.Text.StringBuilder(Rev(h[..8]) + Rev(h[8..12]) + Rev(h[12..16]));
        for (int i = 16; i < 32; i += 2) sb.Append(h[i + 1]).Append(h[i]);
        return sb.ToString();
    }
}
