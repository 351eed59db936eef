using System;
using System.IO;
using System.Text.Json;
using SysInfoWpf.Models.RamDeepTest;

namespace SysInfoWpf.Services.RamDeepTest;

/// <summary>
/// The boot-time (UEFI) RAM test engine shipped next to the program
/// (RamDeep\EFI\BOOT\BOOTX64.EFI, version in RamDeep\version.txt), and staging of the files that
/// the user copies to a FAT32 USB stick. The program never writes or formats the USB itself.
/// </summary>
public static class RamDeepArtifactService
{
    public sealed record ArtifactStatus(bool Available, string Version, string Reason);

    public static string EngineRoot => Path.Combine(AppContext.BaseDirectory, "RamDeep");
    public static string EfiPath => Path.Combine(EngineRoot, "EFI", "BOOT", "BOOTX64.EFI");

    public static ArtifactStatus Status()
    {
        try
        {
            if (!File.Exists(EfiPath)) return new(false, "", "Chưa có file BOOTX64.EFI của engine test RAM khi khởi động.");
            string vf = Path.Combine(EngineRoot, "version.txt");
            string ver = File.Exists(vf) ? File.ReadAllText(vf).Trim() : "";
            return new(true, ver.Length > 0 ? ver : "không rõ phiên bản", "");
        }
        catch (Exception ex) { Diag.Silent("RamDeepArtifact.Status", ex); return new(false, "", Diag.UserReason(ex)); }
    }

    /// <summary>
    /// Seals the manifest and writes it (plus the EFI engine when present) to a staging folder
    /// named after the session; returns that folder.
    /// </summary>
    public static string StageUsbFiles(RamDeepManifest manifest)
    {
        string folder = Path.Combine(RamDeepSessionStore.DefaultRoot, "usb", manifest.SessionUuid);
        Directory.CreateDirectory(folder);
        manifest.Seal();
        File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(manifest, RamDeepManifest.JsonOptions));
        if (Status().Available)
        {
            string dst = Path.Combine(folder, "EFI", "BOOT");
            Directory.CreateDirectory(dst);
            File.Copy(EfiPath, Path.Combine(dst, "BOOTX64.EFI"), true);
        }
        return folder;
    }
}
