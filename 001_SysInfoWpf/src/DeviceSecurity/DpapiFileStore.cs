/*
 * Keeps a string in a file encrypted with DPAPI for the current Windows user, forwards log entries
 * to host sinks and reports the product version. Reads and writes signal failure as null or false
 * rather than throwing, and log calls do nothing when no sink is set.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Localization;
using SysInfoWpf.Services.Licensing;

namespace DeviceSecurity
{
    internal static class DpapiFileStore
    {
        /// <summary>
        /// Returns null for an empty path, a missing or empty file, or data the current user cannot
        /// decrypt.
        /// </summary>
        public static string? ReadProtectedFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                var bytes = File.ReadAllBytes(path); if (bytes == null || bytes.Length == 0) return null;
                var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception) { return null; }
        }

        public static bool WriteProtectedFile(string path, string? content)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Null content is stored as StringResource1.
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(content ?? StringTable.StringResource1()), null, DataProtectionScope.CurrentUser);
                // Writes to a sibling temporary file with a GUID suffix, then moves it over the
                // target with overwrite, so a write that fails before the move leaves an existing
                // file untouched.
                var temp = path + StringTable.StringResource64() + Guid.NewGuid().ToString(StringTable.StringResource65());
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, path, true);
                return true;
            }
            catch (Exception)
            {
                // Deletes temporary files matching a pattern built from the file name and
                // StringResource67. Errors during this cleanup are ignored.
                try { foreach (var leftover in Directory.GetFiles(Path.GetDirectoryName(path) ?? StringTable.StringResource66(), Path.GetFileName(path) + StringTable.StringResource67())) File.Delete(leftover); } catch (Exception) { }
                return false;
            }
        }
    }

    internal static class LicenseLog
    {
        /// <summary>
        /// Forwards a log entry to the host's log sink.
        /// </summary>
        public static void WriteLog(string message, string operation, string detail, Exception? ex = null)
        {
            // A null sink makes this a no-op, and exceptions thrown by the sink are swallowed so
            // that logging never fails the caller.
            try { LicensingHost.LogSink?.Invoke(message, operation, detail, ex); }
            catch (Exception) { }
        }

        /// <summary>
        /// Forwards a silent diagnostic entry to the host's silent sink.
        /// </summary>
        public static void WriteSilentLog(string reason, Exception? ex = null)
        {
            try { LicensingHost.SilentSink?.Invoke(reason, ex); }
            catch (Exception) { }
        }

        /// <summary>
        /// Product version from the entry assembly (Major.Minor.Build).
        /// </summary>
        public static string GetVersionString()
        {
            try
            {
                var v = (Assembly.GetEntryAssembly() ?? typeof(LicenseLog).Assembly).GetName().Version;
                return v == null ? StringTable.StringResource68() : $"{v.Major}{StringTable.StringResource66()}{v.Minor}{StringTable.StringResource66()}{v.Build}";
            }
            catch (Exception) { return StringTable.StringResource68(); }
        }
    }
}
