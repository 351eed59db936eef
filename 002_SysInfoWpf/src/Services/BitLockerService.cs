/*
 * Reads BitLocker state for every encryptable volume through WMI, unlocks or decrypts a single
 * drive, and toggles registry switches that keep Windows from turning BitLocker on. Status and
 * unlock use Win32_EncryptableVolume method calls, and Ok, Invoke and TryInt turn failed calls or
 * odd property types into -1, null or a default value instead of throwing. Decrypt, resume and
 * clearing auto-unlock keys go through RunAsync, which only runs manage-bde from the system
 * directory. The block switches save each original registry value under a backup key before
 * writing, so unblocking can restore it or delete the value. Every member is static, and no state
 * is kept between calls except in the registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// BitLocker status + unlock via WMI root\CIMV2\Security\MicrosoftVolumeEncryption
    /// (Win32_EncryptableVolume). Needs admin.
    /// </summary>
    public static class BitLockerService
    {
        /// <summary>
        /// WMI namespace shared by every query in this class.
        /// </summary>
        const string Ns = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>
        /// Picks the Vietnamese or English form of a message from the current language setting.
        /// Exception reasons and manage-bde output are passed through untranslated.
        /// </summary>
        static string L(string vi, string en) { return LanguageManager.IsEnglish ? en : vi; }

        /// <summary>
        /// Escapes a value for a single-quoted WQL literal. Backslashes are doubled first and
        /// quotes prefixed afterwards, so the backslash added before a quote is not doubled again.
        /// For example, C: stays C:, O'x becomes O\'x, and null becomes an empty string.
        /// </summary>
        static string Wql(string? s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

        /// <summary>Quét an toàn cho bắt đầu ghi (mở dialog, đóng dialog): BỎ qua việc đọc
        /// mã khôi phục (chỉ các lần quét mở ra giao diện mới đọc) — giảm đáng kể thời gian
        /// quét trên máy có nhiều ổ; trạng thái giải mã/đang giải mã KHÔNG phụ thuộc mã.</summary>
        public static Task<List<BlVolume>> ScanStatusAsync()
        {
            // Skips the per-protector recovery key reads. Every other field is filled the same way
            // as in ScanAsync.
            return ScanCore(includeRecoveryKeys: false);
        }

        public static Task<List<BlVolume>> ScanAsync()
        {
            // Full scan that also reads recovery keys of unlocked volumes, which costs two extra
            // WMI calls per numerical-password protector.
            return ScanCore(includeRecoveryKeys: true);
        }

        static Task<List<BlVolume>> ScanCore(bool includeRecoveryKeys)
        {
            // Runs on the thread pool because each WMI enumeration and method call blocks. The
            // caller awaits the finished, sorted list.
            return Task.Run(() =>
            {
                var list = new List<BlVolume>();
                // Enumerates every encryptable volume, including ones with no drive letter. Each
                // ManagementObject is disposed once its row is built.
                using (var s = new ManagementObjectSearcher(Ns,
                           "SELECT * FROM Win32_EncryptableVolume"))
                using (var coll = s.Get())
                    foreach (ManagementObject mo in coll)
                        using (mo)
                        {
                            // Normalizes the drive letter to upper case, so ' c: ' becomes 'C:'.
                            // Volumes with no letter get an empty string and skip the DriveInfo
                            // lookup below.
                            string drive = ((mo["DriveLetter"] as string) ?? "").Trim().ToUpperInvariant();
                            // VolumeType and Protection fall back to -1 when the property is
                            // missing or cannot be converted. A -1 VolumeType is replaced further
                            // down by a guess based on the system drive.
                            var v = new BlVolume
                            {
                                Drive = drive,
                                DeviceId = (mo["DeviceID"] as string) ?? "",
                                VolumeType = TryInt(() => mo["VolumeType"], -1),
                                Protection = TryInt(() => mo["ProtectionStatus"], -1),
                            };
                            // Conversion and Percent are set only when this call reports
                            // ReturnValue 0. Otherwise they keep whatever BlVolume starts them at.
                            var conv = Invoke(mo, "GetConversionStatus");
                            if (Ok(conv))
                            {
                                v.Conversion = TryInt(() => conv["ConversionStatus"], -1);
                                v.Percent = TryInt(() => conv["EncryptionPercentage"], -1);
                            }
                            // The next two checks treat a LockStatus of 1 as locked.
                            var lk = Invoke(mo, "GetLockStatus");
                            if (Ok(lk)) v.Lock = TryInt(() => lk["LockStatus"], -1);
                            // Tự mở khóa chỉ cho ổ dữ liệu đã mở khóa (Windows ch ở chế độ chỉ-TPM)
                            if (v.VolumeType != 0 && v.Lock != 1)
                            {
                                // Asked only for volumes that are not type 0 and not locked. A
                                // VolumeType still at -1 passes this test too, because the
                                // fallback guess is applied later. The result counts only when the
                                // call succeeds and returns a true boolean, so any failure reads
                                // as false.
                                var au = Invoke(mo, "IsAutoUnlockEnabled");
                                v.AutoUnlock = Ok(au) && au["IsAutoUnlockEnabled"] is bool b && b;
                            }
                            // Mở khóa BẰNG MÃ: đọc mã 48 số khi ổ đã mở khóa — không cần mã cũ (chỉ khi cần)
                            if (includeRecoveryKeys && v.Lock != 1) v.RecoveryKeys = ReadRecoveryKeys(mo);
                            // Protector kinds are read on every scan, whether the volume is locked
                            // or not. Null means the WMI call failed, not that the volume has no
                            // protectors.
                            v.Protectors = ReadProtectorKinds(mo);
                            if (drive.Length > 0)
                                try
                                {
                                    // DriveInfo supplies label and size only when the volume is
                                    // ready. Any exception is swallowed, so one bad drive does not
                                    // abort the whole scan.
                                    var di = new DriveInfo(drive);
                                    if (di.IsReady)
                                    {
                                        v.Label = di.VolumeLabel ?? "";
                                        // Size is in decimal gigabytes: 500,107,862,016 bytes
                                        // gives about 500.1.
                                        v.SizeGb = di.TotalSize / 1e9;
                                    }
                                }
                                catch { }
                            // Fallback when WMI gave no VolumeType. The volume whose letter
                            // matches %SystemDrive% becomes 0 and every other volume becomes 1. A
                            // volume with no letter compares '' with, say, 'C:' and so becomes 1.
                            if (v.VolumeType < 0) v.VolumeType = drive.Equals(
                                Environment.GetEnvironmentVariable("SystemDrive"),
                                StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                            list.Add(v);
                        }
                // Sorted by drive letter, ignoring case, so volumes with an empty Drive come
                // first.
                return list.OrderBy(x => x.Drive, StringComparer.OrdinalIgnoreCase).ToList();
            });
        }

        /// <summary>Read 48-digit numerical recovery keys via GetKeyProtectors (KeyProtectorType=3).</summary>
        static List<string> ReadRecoveryKeys(ManagementObject mo)
        {
            // Never null. It stays empty when there are no numerical-password protectors, and keys
            // already read are still returned if a later call throws.
            var keys = new List<string>();
            try
            {
                // Filters GetKeyProtectors to a single protector type, then asks for each
                // protector's password by its ID.
                var p = mo.GetMethodParameters("GetKeyProtectors");
                p["KeyProtectorType"] = (uint)3;
                var res = mo.InvokeMethod("GetKeyProtectors", p, null);
                // A null result, or an ID property that is not a string array, skips the loop. The
                // ReturnValue is not checked on this path.
                if (res?["VolumeKeyProtectorID"] is string[] ids)
                    foreach (var id in ids)
                    {
                        var p2 = mo.GetMethodParameters("GetKeyProtectorNumericalPassword");
                        p2["VolumeKeyProtectorID"] = id;
                        var r2 = mo.InvokeMethod("GetKeyProtectorNumericalPassword", p2, null);
                        var pw = r2?["NumericalPassword"] as string;
                        // Empty or missing passwords are dropped, so the list can hold fewer
                        // entries than there are protector IDs.
                        if (!string.IsNullOrEmpty(pw)) keys.Add(pw!);
                    }
            }
            catch (Exception ex) { Diag.Silent("BitLocker.Keys", ex); }
            return keys;
        }

        /// <summary>Liệt kê cơ chế bảo vệ khóa của ổ — đường dẫn nhanh qua WMI (không dùng manage-bde).</summary>
        static List<BitLockerProtectors.Kind>? ReadProtectorKinds(ManagementObject mo)
        {
            // Returns null on a failed call or an exception, so ReadProtectorsAsync can fall back
            // to manage-bde. An empty list means the call succeeded and found no protectors.
            try
            {
                // No KeyProtectorType filter is set here, unlike in ReadRecoveryKeys.
                var p = mo.GetMethodParameters("GetKeyProtectors");
                var res = mo.InvokeMethod("GetKeyProtectors", p, null);
                if (!Ok(res)) return null;
                var kinds = new List<BitLockerProtectors.Kind>();
                if (res?["VolumeKeyProtectorID"] is string[] ids)
                    foreach (var id in ids)
                    {
                        var p2 = mo.GetMethodParameters("GetKeyProtectorType");
                        p2["VolumeKeyProtectorID"] = id;
                        var r2 = mo.InvokeMethod("GetKeyProtectorType", p2, null);
                        // A failed per-protector type call still adds the enum's default value, so
                        // the list keeps one entry per protector ID. A missing type property is
                        // passed to FromWmiType as 0.
                        kinds.Add(Ok(r2)
                            ? BitLockerProtectors.FromWmiType(TryInt(() => r2["KeyProtectorType"], 0))
                            : default(BitLockerProtectors.Kind));
                    }
                return kinds;
            }
            catch (Exception ex) { Diag.Silent("BitLocker.Protectors", ex); return null; }
        }

        /// <summary>Liệt kê cơ chế bảo vệ khóa của ổ. Đường nhanh: WMI GetKeyProtectors (không có
        /// tiến trình con, không tự dính mã thoát 42). WMI không dùng được thì fallback manage-bde.
        /// Lỗi/không nhận ra được → null (KHÔNG đoán; xem BitLockerProtectors).</summary>
        public static async Task<List<BitLockerProtectors.Kind>?> ReadProtectorsAsync(string drive)
        {
            // Tries WMI first. It yields null when no volume has that letter, when
            // ReadProtectorKinds fails, or when the query throws.
            var list = await Task.Run(() =>
            {
                try
                {
                    // Returns from inside the loop for the first matching volume, which disposes
                    // the searcher and the collection on the way out.
                    using (var s = new ManagementObjectSearcher(Ns,
                               "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '" + Wql(drive) + "'"))
                    using (var coll = s.Get())
                        foreach (ManagementObject mo in coll)
                            using (mo)
                                return ReadProtectorKinds(mo);
                }
                catch (Exception ex) { Diag.Silent("BitLocker.ProtectorsWmi", ex); }
                return null;
            });
            // Any non-null list is returned as is, even an empty one, and manage-bde is not run.
            if (list != null) return list;
            // Fallback: manage-bde (tiến trình có timeout — gián tiếp qua RunAsync)
            var r = await RunAsync("manage-bde -protectors -get " + drive, 30000);
            return BitLockerProtectors.ParseManageBde(r.Item2);
        }

        /// <summary>
        /// True only when the result exists and its ReturnValue converts to 0. A missing
        /// ReturnValue counts as 1, and a value that cannot be converted also counts as failure.
        /// </summary>
        static bool Ok(ManagementBaseObject? o)
        {
            try { return o != null && Convert.ToUInt32(o["ReturnValue"] ?? 1u) == 0; }
            catch { return false; }
        }

        /// <summary>
        /// Calls a WMI method with no parameters. An exception is passed to Diag.Silent and becomes
        /// null, which Ok then reports as failure.
        /// </summary>
        static ManagementBaseObject? Invoke(ManagementObject mo, string method)
        {
            try { return mo.InvokeMethod(method, null, null); }
            catch (Exception ex) { Diag.Silent("BitLocker." + method, ex); return null; }
        }

        /// <summary>
        /// Reads the value through a delegate so that an exception while reading or converting
        /// returns def, as does a null value. For example, a uint 2 gives 2, and null with def -1
        /// gives -1.
        /// </summary>
        static int TryInt(Func<object?> get, int def)
        {
            try
            {
                var v = get();
                return v == null ? def : Convert.ToInt32(v);
            }
            catch { return def; }
        }

        /// <summary>Unlock with a 48-digit recovery key. Returns (ok, msg, invalidSecret).</summary>
        public static Task<Tuple<bool, string, bool>> UnlockAsync(string drive, string secret)
        {
            // The third tuple item is true only when the unlock method returns a non-zero code. A
            // missing drive or an exception reports false there, so callers can tell a rejected
            // secret apart from other failures.
            return Task.Run(() =>
            {
                // A non-null result means the input is used as a numerical recovery key. Otherwise
                // the raw secret is sent as a passphrase.
                string? numeric = BitLockerLogic.NormalizeRecoveryKey(secret);
                try
                {
                    using (var s = new ManagementObjectSearcher(Ns,
                               "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '" + Wql(drive) + "'"))
                    using (var coll = s.Get())
                        foreach (ManagementObject mo in coll)
                            using (mo)
                            {
                                // The method name and the parameter name are chosen by the same
                                // test, so a key always goes to NumericalPassword and anything
                                // else to Passphrase.
                                string method = numeric != null ? "UnlockWithNumericalPassword" : "UnlockWithPassphrase";
                                var p = mo.GetMethodParameters(method);
                                p[numeric != null ? "NumericalPassword" : "Passphrase"] = numeric ?? secret;
                                var r = mo.InvokeMethod(method, p, null);
                                // A null result or a missing ReturnValue reads as 1, which is
                                // reported as a failure with code 0x00000001.
                                uint rc = Convert.ToUInt32(r?["ReturnValue"] ?? 1u);
                                // Only the first volume matching the letter is tried. The code is
                                // shown as eight upper-case hex digits.
                                return rc == 0
                                    ? Tuple.Create(true, L("✓ " + drive + ": đã mở khóa", "✓ " + drive + ": unlocked"), false)
                                    : Tuple.Create(false, L(
                                          "✗ " + drive + ": " + (numeric != null ? "mã khôi phục" : "mật khẩu") +
                                          " không đúng (mã lỗi 0x" + rc.ToString("X8") + ")",
                                          "✗ " + drive + ": wrong " + (numeric != null ? "recovery key" : "password") +
                                          " (error 0x" + rc.ToString("X8") + ")"), true);
                            }
                    // Reached only when the query returns no volume for that letter.
                    return Tuple.Create(false, L("✗ Không thấy ổ " + drive, "✗ Drive " + drive + " not found"), false);
                }
                catch (Exception ex)
                {
                    // The message comes from Diag.Reason, and invalidSecret stays false.
                    return Tuple.Create(false, "✗ " + drive + ": " + Diag.Reason(ex), false);
                }
            });
        }

        /// <summary>Giải mã 1 ổ (manage-bde -off, chạy nền — mất thời gian).</summary>
        public static async Task<Tuple<bool, string>> DecryptAsync(string drive)
        {
            // Exit code 0 only means manage-bde accepted the request. Decryption goes on in the
            // background, and its progress appears in later scans as Conversion and Percent.
            var r = await RunAsync("manage-bde -off " + drive, 60000);
            // On failure, stdout and stderr are joined and cut to their last 220 characters by
            // Tail.
            return Tuple.Create(r.Item1 == 0, r.Item1 == 0
                ? L("✓ " + drive + ": bắt đầu giải mã", "✓ " + drive + ": decryption started")
                : "✗ " + drive + ": " + Tail(r.Item2 + " " + r.Item3));
        }

        /// <summary>Manage-bde -resume: tiếp tục giải mã (nếu đang tạm dừng).</summary>
        public static async Task<Tuple<bool, string>> ResumeConversionAsync(string drive)
        {
            // Same exit-code test and 60-second limit as DecryptAsync.
            var r = await RunAsync("manage-bde -resume " + drive, 60000);
            return Tuple.Create(r.Item1 == 0, r.Item1 == 0
                ? L("✓ " + drive + ": tiếp tục giải mã đang tạm dừng", "✓ " + drive + ": paused decryption resumed")
                : "✗ " + drive + ": " + Tail(r.Item2 + " " + r.Item3));
        }

        /// <summary>Gỡ khóa tự mở khóa của các ổ dữ liệu (TRÊN ổ Windows). Bắt buộc khi
        /// GIẢI MÃ ổ Windows: khi một ổ còn được bảo vệ, BDESVC khóa Autounlock Enable cho
        /// MỌI ổ đĩa — Windows không giải mã được (0x80310032). `manage-bde -autounlock
        /// -ClearAllKeys Ổ-Windows` xóa khóa trích xuất của các ổ dữ liệu trên ổ đó, rồi mới
        /// giải mã được. Hệ quả: lúc khởi động các ổ dữ liệu có auto-unlock phải nhập mã
        /// khôi phục.</summary>
        public static async Task<Tuple<bool, string>> ClearAutoUnlockAsync(string osDrive)
        {
            // Takes the OS drive letter, not a data drive letter.
            var r = await RunAsync("manage-bde -autounlock -ClearAllKeys " + osDrive, 60000);
            return Tuple.Create(r.Item1 == 0, r.Item1 == 0
                ? L("✓ " + osDrive + ": gỡ khóa tự mở khóa của các ổ dữ liệu (để giải mã được ổ Windows)",
                    "✓ " + osDrive + ": cleared data-drive auto-unlock keys (so the Windows drive can be decrypted)")
                : "✗ " + osDrive + ": " + Tail(r.Item2 + " " + r.Item3));
        }

        /// <summary>Đuôi 220 ký tự — stdout không tách được stderr nên ghép cả hai.</summary>
        static string Tail(string? s)
        {
            // Trims first so surrounding whitespace does not use up the 220 characters. A
            // 300-character message keeps characters 80 through 299.
            s = (s ?? "").Trim();
            return s.Length <= 220 ? s : s.Substring(s.Length - 220);
        }

        static Task<Tuple<int, string, string>> RunAsync(string command, int timeoutMs)
        {
            // Only commands starting with 'manage-bde ' run, and the program path comes from the
            // system directory. -3 marks a refused command or an exception, and -1 a process that
            // did not start.
            return Task.Run(() =>
            {
                try
                {
                    if (!command.StartsWith("manage-bde ", StringComparison.OrdinalIgnoreCase))
                        return Tuple.Create(-3, "", "unsupported command");
                    // Everything after 'manage-bde ' becomes the argument string, so 'manage-bde
                    // -off D:' runs manage-bde.exe with '-off D:'.
                    using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Path.Combine(Environment.SystemDirectory, "manage-bde.exe"), command.Substring(
                            "manage-bde ".Length))
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                        // manage-bde in Unicode ra UTF-16 bị gãy khi đi qua ReadToEnd mặc định (UTF-8)
                        StandardOutputEncoding = ProcUtil.OemEncoding(),
                        StandardErrorEncoding = ProcUtil.OemEncoding(),
                    });
                    if (p == null) return Tuple.Create(-1, "", "manage-bde.exe");
                    // ProcUtil.Read takes the timeout and hands stderr back through its out
                    // parameter. A null result from either stream becomes an empty string.
                    string o = ProcUtil.Read(p, timeoutMs, out string e);
                    return Tuple.Create(p.ExitCode, o ?? "", e ?? "");
                }
                catch (Exception ex) { return Tuple.Create(-3, "", ex.Message); }
            });
        }

        // ---- chặn Windows tự mã hóa ổ / bật BitLocker ---------------------

        public enum Block { AutoEncrypt, RemovableDrives, ContextMenu, ControlPanel, Service }

        /// <summary>
        /// Every Block value in declaration order, for callers that walk through all the switches.
        /// </summary>
        public static readonly Block[] AllBlocks =
        {
            Block.AutoEncrypt, Block.RemovableDrives, Block.ContextMenu, Block.ControlPanel, Block.Service,
        };

        /// <summary>
        /// AutoEncKey, FveKey and SvcKey are opened under HKEY_LOCAL_MACHINE. ExplorerPol is opened
        /// under HKEY_CURRENT_USER, so the Control Panel block affects only the current user.
        /// </summary>
        const string AutoEncKey = @"SYSTEM\CurrentControlSet\Control\BitLocker";
        const string FveKey = @"SOFTWARE\Policies\Microsoft\FVE";
        const string SvcKey = @"SYSTEM\CurrentControlSet\Services\BDESVC";
        const string ExplorerPol = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        const string CplName = "Microsoft.BitLockerDriveEncryption";
        /// <summary>
        /// Value name this code writes into the DisallowCpl list. Unblocking removes every entry
        /// that names BitLocker, not just this one.
        /// </summary>
        const string CplValue = "QA98_BitLocker";
        /// <summary>
        /// Holds the original values as strings, each tagged by key and value name. A tag that is
        /// present means the original has already been saved.
        /// </summary>
        const string BlockBackupKey = @"SOFTWARE\VALROLIO\QA98\BitLockerBlockBackup";

        /// <summary>
        /// Drive shell verbs hidden from the right-click menu by marking them programmatic-only.
        /// unlock-bde is not in this list, but unblocking clears it as well.
        /// </summary>
        static readonly string[] HiddenVerbs =
        { "change-passphrase", "change-pin", "encrypt-bde", "encrypt-bde-elev", "manage-bde",
          "resume-bde", "resume-bde-elev" };
        /// <summary>
        /// Policy values written when removable drives are blocked, each paired with the value used
        /// while blocked. Each one is backed up and restored separately.
        /// </summary>
        static readonly (string name, int val)[] FveValues =
        { ("RDVConfigureBDE", 0), ("RDVAllowBDE", 0), ("RDVDenyCrossOrg", 1), ("RDVDisableBDE", 0) };

        /// <summary>
        /// Any enum value without a label falls back to its name.
        /// </summary>
        public static string BlockLabel(Block b) => b switch
        {
            Block.AutoEncrypt => L("Chặn Windows tự mã hóa ổ (Device Encryption sau khi cài / đăng nhập tài khoản Microsoft)", "Stop Windows auto-encrypting drives (Device Encryption after setup / Microsoft account sign-in)"),
            Block.RemovableDrives => L("Chặn mã hóa BitLocker cho USB / ổ cứng rời", "Block BitLocker on USB / removable drives"),
            Block.ContextMenu => L("Ẩn “Bật BitLocker” khỏi menu chuột phải ổ đĩa (giữ “Mở khóa ổ”)", "Hide “Turn on BitLocker” from the drive right-click menu (keeps “Unlock drive”)"),
            Block.ControlPanel => L("Ẩn BitLocker khỏi Control Panel", "Hide BitLocker from Control Panel"),
            Block.Service => L("Tắt dịch vụ BitLocker (BDESVC) — chỉ khi mọi ổ đã giải mã xong", "Disable the BitLocker service (BDESVC) — only when every drive is fully decrypted"),
            _ => b.ToString(),
        };

        /// <summary>
        /// Flattens the key path and value name into one backup value name. For example,
        /// SOFTWARE\Policies\Microsoft\FVE with RDVAllowBDE gives
        /// SOFTWARE|Policies|Microsoft|FVE|RDVAllowBDE.
        /// </summary>
        static string BackupTag(string key, string name) => key.Replace('\\', '|') + "|" + name;

        static void BackupThenSet(string key, string name, int blockedValue)
        {
            using (var bk = Registry.LocalMachine.CreateSubKey(BlockBackupKey, true)!)
            using (var k = Registry.LocalMachine.CreateSubKey(key, true)!)
            {
                string tag = BackupTag(key, name);
                if (bk.GetValue(tag) == null)
                    bk.SetValue(tag, k.GetValue(name) is int v ? v.ToString() : "<none>",
                        RegistryValueKind.String);
                // The blocked value is written after the backup, so a backup write that throws
                // leaves the target value unchanged.
                k.SetValue(name, blockedValue, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The backup tag is removed before the target is touched, so a second unblock finds no tag
        /// and simply deletes the value.
        /// </summary>
        static void RestoreOrDelete(string key, string name)
        {
            string tag = BackupTag(key, name);
            string? bkVal = null;
            using (var bk = Registry.LocalMachine.OpenSubKey(BlockBackupKey, true))
                if (bk != null) { bkVal = bk.GetValue(tag) as string; bk.DeleteValue(tag, false); }
            using (var k = Registry.LocalMachine.CreateSubKey(key, true)!)
            {
                // With no saved original, the value is deleted.
                if (bkVal == null) { k.DeleteValue(name, false); return; }
                // If RestoreValue returns anything other than an int, the value is deleted.
                var restored = BitLockerLogic.RestoreValue(bkVal);
                if (restored is int iv) k.SetValue(name, iv, RegistryValueKind.DWord);
                else k.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Matches a DisallowCpl entry naming BitLocker by either its canonical name or its display
        /// name, ignoring case.
        /// </summary>
        static bool IsBitLockerCpl(string? v) =>
            string.Equals(v, CplName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(v, "BitLocker Drive Encryption", StringComparison.OrdinalIgnoreCase);

        /// <summary>Máy có đối tượng để chặn không (Windows Home không có chính sách FVE; menu
        /// ngữ cảnh chỉ có ở Windows 11). BitLocker service vẫn có trên Home.</summary>
        public static bool IsApplicable(Block b)
        {
            // Only ContextMenu and Service are actually checked. Every other block reports true.
            try
            {
                // Applicable when at least one of the verbs exists under the Drive shell key.
                if (b == Block.ContextMenu)
                    return HiddenVerbs.Any(v =>
                    {
                        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Drive\shell\" + v);
                        return k != null;
                    });
                if (b == Block.Service)
                {
                    using var k = Registry.LocalMachine.OpenSubKey(SvcKey);
                    return k != null;
                }
            }
            catch (Exception ex) { Diag.Silent("BitLocker.Applicable", ex); }
            // Exceptions also end up here and report true.
            return true; // không chắc chắn → đừng ẩn ô
        }

        /// <summary>
        /// Reads the current registry state without looking at the backup. Any exception, missing
        /// key or unlisted enum value reports false.
        /// </summary>
        public static bool IsBlocked(Block b)
        {
            try
            {
                switch (b)
                {
                    // Blocked when PreventDeviceEncryption is the DWORD 1. A string value of "1"
                    // does not count.
                    case Block.AutoEncrypt:
                        using (var k = Registry.LocalMachine.OpenSubKey(AutoEncKey))
                            return k?.GetValue("PreventDeviceEncryption") is int v && v == 1;
                    // Only RDVAllowBDE is checked, not the other FveValues entries.
                    case Block.RemovableDrives:
                        using (var k = Registry.LocalMachine.OpenSubKey(FveKey))
                            return k?.GetValue("RDVAllowBDE") is int v && v == 0;
                    case Block.ContextMenu:
                        // Decided by the first verb that exists: blocked if it carries
                        // ProgrammaticAccessOnly. Later verbs are not looked at.
                        foreach (string v in HiddenVerbs)
                            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Drive\shell\" + v))
                                if (k != null) return k.GetValue("ProgrammaticAccessOnly") != null;
                        return false;
                    // Blocked when any DisallowCpl entry names BitLocker. The DisallowCpl DWORD
                    // flag itself is not read.
                    case Block.ControlPanel:
                        using (var list = Registry.CurrentUser.OpenSubKey(ExplorerPol + @"\DisallowCpl"))
                            return list != null && list.GetValueNames().Any(
                                n => IsBitLockerCpl(list.GetValue(n) as string));
                    // A Start value of 4 is the Windows service start type for a disabled service.
                    case Block.Service:
                        using (var k = Registry.LocalMachine.OpenSubKey(SvcKey))
                            return k?.GetValue("Start") is int v && v == 4;
                }
            }
            catch (Exception ex) { Diag.Silent("BitLocker.IsBlocked", ex); }
            return false;
        }

        /// <summary>Chặn / gỡ chặn; giá trị gốc lưu vào BlockBackupKey để Gỡ chặn khôi phục.</summary>
        public static Tuple<bool, string> SetBlock(Block b, bool on)
        {
            // Registry errors from any branch go to the catch at the end, and the exception reason
            // is put in the message.
            try
            {
                switch (b)
                {
                    case Block.AutoEncrypt:
                        // Unblocking restores the saved original or deletes the value.
                        if (on) BackupThenSet(AutoEncKey, "PreventDeviceEncryption", 1);
                        else RestoreOrDelete(AutoEncKey, "PreventDeviceEncryption");
                        break;
                    case Block.RemovableDrives:
                        // Each value is backed up and set, or restored, on its own. An exception
                        // partway through leaves the earlier values changed.
                        foreach (var (name, val) in FveValues)
                            if (on) BackupThenSet(FveKey, name, val);
                            else RestoreOrDelete(FveKey, name);
                        break;
                    case Block.ContextMenu:
                        // When none of the verbs exist, success is reported without writing
                        // anything.
                        if (!IsApplicable(b))
                            return Tuple.Create(true, "• " + BlockLabel(b) + L(" — Windows này không có mục đó", " — not present on this Windows"));
                        var failed = new List<string>();
                        // Unblocking also walks unlock-bde and clears any ProgrammaticAccessOnly
                        // mark on it.
                        foreach (string v in on ? (IEnumerable<string>)HiddenVerbs : HiddenVerbs.Concat(new[] { "unlock-bde" }))
                        {
                            try
                            {
                                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Drive\shell\" + v, true);
                                if (k == null) continue; // Windows này không có verb đó — không phải lỗi
                                // An empty string is enough, because IsBlocked only tests that the
                                // value exists.
                                if (on) k.SetValue("ProgrammaticAccessOnly", "", RegistryValueKind.String);
                                else k.DeleteValue("ProgrammaticAccessOnly", false);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one verb does not stop the others. The failed verbs
                                // are listed together, and the read-back check is skipped.
                                failed.Add(v);
                                Diag.Silent("BitLocker.Verb." + v, ex);
                            }
                        }
                        if (failed.Count > 0)
                            return Tuple.Create(false, "✗ " + BlockLabel(b) + L(": không ghi được ", ": could not write ") + string.Join(", ", failed));
                        break;
                    case Block.ControlPanel:
                        // Blocking adds one entry. Unblocking deletes every entry that names
                        // BitLocker, copying the names to a list first because values are deleted
                        // during the loop.
                        using (var list = Registry.CurrentUser.CreateSubKey(ExplorerPol + @"\DisallowCpl", true)!)
                        {
                            if (on) list.SetValue(CplValue, CplName, RegistryValueKind.String);
                            else
                                foreach (string n in list.GetValueNames().Where(
                                             n => IsBitLockerCpl(list.GetValue(n) as string)).ToList())
                                    list.DeleteValue(n, false);

                            // The DisallowCpl flag is set on block. On unblock it is cleared only
                            // when the list is left empty, so other blocked applets stay blocked.
                            using (var k = Registry.CurrentUser.CreateSubKey(ExplorerPol, true)!)
                            {
                                if (on) k.SetValue("DisallowCpl", 1, RegistryValueKind.DWord);
                                else if (list.ValueCount == 0) k.DeleteValue("DisallowCpl", false);
                            }
                        }
                        break;
                    case Block.Service:
                        using (var k = Registry.LocalMachine.OpenSubKey(SvcKey, true))
                        {
                            // A missing service key returns here, before the read-back check.
                            if (k == null) return Tuple.Create(false, L("Máy không có dịch vụ BDESVC (Windows không có BitLocker)", "No BDESVC service (this Windows has no BitLocker)"));
                            // Blocking sets 4. Unblocking sets 3 (manual start) instead of
                            // restoring an earlier value, and no backup is taken for this value.
                            k.SetValue("Start", on ? 4 : 3, RegistryValueKind.DWord);
                        }
                        break;
                }
                // The state is read back through IsBlocked, and success is reported only if it
                // matches the requested state.
                bool verified = IsBlocked(b) == on;
                return Tuple.Create(verified, (verified ? "✓ " : "✗ ") + (on ? "" : L("Gỡ chặn: ", "Unblocked: ")) + BlockLabel(b));
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, "✗ " + BlockLabel(b) + ": " + Diag.Reason(ex));
            }
        }
    }
}
