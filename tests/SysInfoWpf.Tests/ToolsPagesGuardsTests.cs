using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using Xunit;

namespace SysInfoWpf.Tests;

// Tools pages BitLocker and Clean: what "Bật BitLocker" decides from manage-bde -status, the
// drive's protectors, the TPM and reagentc /info before it encrypts, and the temp scan taking the
// file-age mode kept in the pref clean.temp_age.
public class ToolsPagesGuardsTests
{
    private static readonly BitLockerProtectors.Kind[] None = Array.Empty<BitLockerProtectors.Kind>();

    // manage-bde -status as the page reads it (its tool runner puts the exit line first).
    private static BitLockerStatus Status(string conversion, string percent, string protection) =>
        BitLockerStatus.ParseManageBdeStatus("✔ manage-bde.exe (0)\r\n" +
            "BitLocker Drive Encryption: Configuration Tool version 10.0.22621\r\n\r\nVolume C: [Windows]\r\n[OS Volume]\r\n\r\n" +
            "    Size:                 475.69 GB\r\n    BitLocker Version:    2.0\r\n" +
            "    Conversion Status:    " + conversion + "\r\n    Percentage Encrypted: " + percent + "\r\n" +
            "    Protection Status:    " + protection + "\r\n    Lock Status:          Unlocked\r\n");

    private static string Reagentc(string status) =>
        "Windows Recovery Environment (Windows RE) and system reset configuration\r\nInformation:\r\n\r\n" +
        "    Windows RE status:         " + status + "\r\n    Windows RE location:       \r\n" +
        "    Boot Configuration Data (BCD) identifier: 00000000-0000-0000-0000-000000000000\r\n\r\nREAGENTC.EXE: Operation Successful.\r\n";

    private static readonly BitLockerStatus Plain = Status("Fully Decrypted", "0.0%", "Protection Off");

    [Fact]
    public void TurnOn_RefusesADriveThatAlreadyHasBitLocker_AndGoesOnForAPlainDrive()
    {
        var on = BitLockerLogic.TurnOnStop("C:", Status("Fully Encrypted", "100.0%", "Protection On"),
            new[] { BitLockerProtectors.Kind.Tpm, BitLockerProtectors.Kind.RecoveryPassword }, true, Reagentc("Enabled"), true);
        Assert.Contains(LanguageManager.IsEnglish ? "will not overwrite, add or remove protectors" : "không ghi đè, không thêm hay xoá bộ bảo vệ", on.Text);
        Assert.Contains("C:", on.Text);

        // A protector listed on a drive that is not encrypted yet is still BitLocker already there.
        Assert.NotNull(BitLockerLogic.TurnOnStop("D:", Plain, new[] { BitLockerProtectors.Kind.Password }, true, Reagentc("Enabled"), true).Text);

        Assert.Equal(((string?)null, BitLockerTpmPrecheck.Diagnosis.Unknown), BitLockerLogic.TurnOnStop("C:", Plain, None, true, Reagentc("Enabled"), true));
    }

    [Fact]
    public void TurnOn_NoTpmShowsTheExplainText_AnUnreadTpmDoesNotStopIt()
    {
        var noTpm = BitLockerLogic.TurnOnStop("C:", Plain, None, BitLockerTpmPrecheck.TpmReady(false, null, null), Reagentc("Enabled"), true);
        Assert.Equal((BitLockerTpmPrecheck.Explain(BitLockerTpmPrecheck.Diagnosis.TpmNotReady), BitLockerTpmPrecheck.Diagnosis.TpmNotReady), noTpm);
        Assert.Contains(LanguageManager.IsEnglish ? "does NOT encrypt without a TPM" : "KHÔNG mã hóa khi không có TPM", noTpm.Text);

        // Without admin the page passes an unknown TPM: that alone never stops the turn-on.
        Assert.Null(BitLockerLogic.TurnOnStop("C:", Plain, None, null, Reagentc("Enabled"), true).Text);
    }

    [Fact]
    public void TurnOn_DisabledWindowsRe_OffersEnableWinRe_OrTheImageMissingText()
    {
        var enable = BitLockerLogic.TurnOnStop("C:", Plain, None, true, Reagentc("Disabled"), true);
        Assert.Equal(BitLockerTpmPrecheck.Diagnosis.EnableWinRe, enable.Diagnosis);
        Assert.Contains(LanguageManager.IsEnglish ? "“Enable WinRE”" : "“Bật WinRE”", enable.Text);

        var missing = BitLockerLogic.TurnOnStop("C:", Plain, None, null, Reagentc("Disabled"), false);
        Assert.Equal((BitLockerTpmPrecheck.Explain(BitLockerTpmPrecheck.Diagnosis.WinReImageMissing), BitLockerTpmPrecheck.Diagnosis.WinReImageMissing), missing);

        // “Bật WinRE”: reagentc /enable failing on the missing image gives the image-missing text.
        Assert.True(BitLockerTpmPrecheck.IsFileNotFound(2, "REAGENTC.EXE: Operation failed: 0x80070002"));
        Assert.False(BitLockerTpmPrecheck.IsFileNotFound(0, "REAGENTC.EXE: Operation Successful."));
    }

    [Fact]
    public void TempScan_TakesTheFileAgeModeKeptInThePref()
    {
        var prefs = UserPrefs.Load(Path.Combine(CoreTestEnvironment.Root, "prefs-" + Guid.NewGuid().ToString("N") + ".json"));
        var fresh = Path.Combine(Path.GetTempPath(), "evv-age-fresh-" + Guid.NewGuid().ToString("N") + ".tmp");
        var days3 = Path.Combine(Path.GetTempPath(), "evv-age-3d-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(fresh, "x");
        File.WriteAllText(days3, "x");
        var old = DateTime.UtcNow.AddDays(-3);
        File.SetLastWriteTimeUtc(days3, old);
        File.SetLastAccessTimeUtc(days3, old);
        try
        {
            (bool, bool) Eligible(long mode)
            {
                Assert.True(prefs.Set("clean.temp_age", mode));
                var pv = StorageToolsService.PreviewTempByMode(CancellationToken.None, (int)prefs.Get<long>("clean.temp_age", 0));
                return (pv.EligibleFiles.Contains(fresh), pv.EligibleFiles.Contains(days3));
            }
            Assert.Equal((false, true), Eligible(0));   // An toàn: older than 1 hour
            Assert.Equal((true, true), Eligible(1));    // every unlocked temp file
            Assert.Equal((false, false), Eligible(2));  // older than 7 days only
        }
        finally { File.Delete(fresh); File.Delete(days3); }
    }
}
