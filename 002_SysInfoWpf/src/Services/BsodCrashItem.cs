/*
 * Carries the details of one crash dump and derives display text from them.
 */
using System;

namespace SysInfoWpf.Services
{
    public sealed class BsodCrashItem
    {
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public DateTime CrashTime { get; set; }
        public string BugCheckCode { get; set; } = "";
        public string CausedByDriver { get; set; } = "";

        /// <summary>
        /// Day first, with a 24-hour clock and no seconds.
        /// </summary>
        public string CrashTimeDisplay => CrashTime.ToString("dd/MM/yyyy HH:mm");
        public string Summary
        {
            get
            {
                // The driver is appended only when CausedByDriver is non-blank; an empty
                // BugCheckCode still yields the label prefix.
                if (!string.IsNullOrWhiteSpace(CausedByDriver))
                    return $"Mã lỗi: {BugCheckCode} · {CausedByDriver}";
                return $"Mã lỗi: {BugCheckCode}";
            }
        }
    }
}
