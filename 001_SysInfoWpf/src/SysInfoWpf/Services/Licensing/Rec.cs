namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    /// <summary>
    /// The service's saved state record (SaveState writes it, ParseLicenseToken and
    /// ReadRecordFile read it back).
    /// </summary>
    private sealed class Rec
    {
        public string PolicyToken = "";
        public string LeaseToken = "";
        public string LicenseKey = "";
        public long MaxVersion;
        public long HighWaterMark;
        public long LastSeen;
        public string InstallationId = "";
        public long LastCounter;
        public bool Offline;
        public long? ClockSkew;
        public bool Disabled;
        /// <summary>Wrong emergency passwords since the last correct one.</summary>
        public long WrongSinceOk;
        public long EmergencyLockUntil;
    }
}
