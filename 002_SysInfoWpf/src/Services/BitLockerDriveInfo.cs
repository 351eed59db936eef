/*
 * Holds one drive's BitLocker state as settable properties, with defaults in place until something
 * fills them in.
 */
namespace SysInfoWpf.Services
{
    public sealed class BitLockerDriveInfo
    {
        public string DriveLetter { get; set; } = "C:";
        public bool IsEncrypted { get; set; }
        public string ProtectionStatus { get; set; } = "Đang kiểm tra...";
        public string EncryptionMethod { get; set; } = "";
        public string RecoveryKey { get; set; } = "";

        /// <summary>
        /// A recovery key counts as present only if it is non-blank and at least 48 characters
        /// long.
        /// </summary>
        public bool HasRecoveryKey => !string.IsNullOrWhiteSpace(RecoveryKey) && RecoveryKey.Length >= 48;
    }
}
