/*
 * Picks RAM test settings from the detected memory size, type (ECC or DDR5 family) and CPU count.
 * Select fills a Result with level, headroom, chunk size, thread count, notes and a Vietnamese
 * reason sentence. A null info is handled as unknown memory and gets the standard level with
 * defaults. SweepFactor separately maps an algorithm id to its number of passes over the test
 * area.
 */
using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Tự chọn profile test RAM (cấp độ, headroom, chunk, số luồng) theo dung lượng,
    /// loại RAM (ECC / DDR5) và số CPU.
    /// </summary>
    public static class RamAutoProfile
    {
        // 1 GiB / 1 MiB
        public const long GiB = 1024L * 1024L * 1024L;
        /// <summary>
        /// These binary units drive every size threshold below, so 32L * GiB is 34359738368 bytes.
        /// </summary>
        public const long MiB = 1024L * 1024L;

        /// <summary>Tên hiển thị của một level.</summary>
        public static string LevelNameOf(string levelId)
        {
            // Any id not listed, including "standard" and null, shows as "Chuẩn".
            switch (levelId)
            {
                case "quick": return "Nhanh";
                case "deep": return "Sâu";
                case "extreme": return "Cực sâu";
                default: return "Chuẩn";
            }
        }

        /// <summary>
        /// A null info is handled as 0 bytes, no ECC and no DDR5. processorCount below 1 is treated
        /// as 1.
        /// </summary>
        public static Result Select(RamSmBios.RamSystemInfo info, int processorCount)
        {
            var result = new Result();
            long total = info != null ? info.TotalBytes : 0L;
            bool ecc = info != null && info.EccPresent;
            bool ddr5 = info != null && info.IsDdr5Family();
            string memType = info != null ? info.MainType() : "";
            // channelText is appended to the reason only when info reports a ChannelCount.
            string channelText = info != null ? info.ChannelText() : "không xác định";

            // 1) Chọn cấp độ test dựa trên dung lượng + loại RAM
            if (total >= 128L * GiB)
                result.LevelId = "deep";
            else if (ecc)
                result.LevelId = total >= 32L * GiB ? "extreme" : "deep";
            else if (ddr5)
                result.LevelId = total >= 32L * GiB ? "deep" : "standard";
            else
                result.LevelId = "standard";
            // Capacity of 128 GiB or more forces "deep" before ECC is checked. For example, 64 GiB
            // ECC gives "extreme", 64 GiB DDR5 gives "deep", and 16 GiB DDR5 gives "standard".
            result.LevelName = LevelNameOf(result.LevelId);

            // 2) Headroom theo dung lượng RAM
            if (total > 0 && total <= 16L * GiB)
            {
                result.HeadroomMinBytes = GiB;
                result.HeadroomFraction = 0.10;
            }
            else if (total > 64L * GiB)
            {
                result.HeadroomMinBytes = 4L * GiB;
                result.HeadroomFraction = 0.05;
            }
            else
            {
                // Covers both sizes between 16 and 64 GiB inclusive and an unreadable total of 0.
                result.HeadroomMinBytes = 2L * GiB;
                result.HeadroomFraction = 0.15;
            }

            // 3) Chunk size: RAM ≥ 128GB -> chunk 1 GiB, còn lại 256 MiB
            result.ChunkSizeBytes = total >= 128L * GiB ? GiB : 256L * MiB;

            // 4) Số luồng test song song (tối đa 8)
            int cpu = Math.Max(1, processorCount > 0 ? processorCount : 1);
            // Clamped to 1–8 threads, so 12 logical CPUs give 8 and an unknown count gives 1.
            result.ThreadCount = Math.Max(1, Math.Min(cpu, 8));

            // 5) Các lưu ý đặc thù theo loại RAM / dung lượng
            if (ecc)
            {
                result.Notes.Add("RAM có ECC — ECC sửa lỗi 1 bit; test tập trung lỗi đa bit/mẫu lớn (block-move, address-line, random).");
            }
            // ECC and DDR5 notes are independent, so an ECC DDR5 system gets both.
            if (ddr5)
            {
                result.Notes.Add("DDR5 có ECC trên chip (on-die ECC) — một số lỗi bit có thể bị che, test này vẫn phát hiện lỗi lớn hơn.");
            }
            if (total >= 128L * GiB)
            {
                result.Notes.Add("RAM ≥ 128GB — cấp phát theo khối 1 GiB, tiến độ + ước tính thời gian cho RAM lớn.");
            }
            if (total > 0 && total <= 16L * GiB)
            {
                result.Notes.Add("RAM nhỏ — profile tiết kiệm headroom (giữ lại max(1 GiB, 10%)).");
            }

            if (total <= 0)
                result.Reason = "Đã tự chọn bài test " + result.LevelName + " (không đọc được dung lượng RAM — dùng mặc định an toàn).";
            else
            {
                // Formatted with the current culture, unlike QuickSpecs, so 34359738368 bytes
                // gives "32GB", and 12.5 GiB may show a comma on some locales.
                string totalText = (total / 1073741824.0).ToString("0.#") + "GB";
                string memNote = memType.Length > 0 ? memType + " " : "";
                string chanNote = (info != null && info.ChannelCount.HasValue) ? " " + channelText : "";
                result.Reason = "Đã tự chọn bài test " + result.LevelName + " vì RAM " + memNote + totalText + chanNote + ".";
            }
            return result;
        }

        /// <summary>
        /// Hệ số số lần quét toàn vùng của một thuật toán (mặc định 2).
        /// </summary>
        public static double SweepFactor(string algorithmId)
        {
            // A null id gives the default of 2. "narrow" is the only id that returns 0.
            string id = algorithmId ?? "";
            switch (id)
            {
                case "address-derived": return 2.0;
                case "walking": return 256.0;
                case "walking-sampled": return 256.0;
                case "solid": case "checkerboard": return 8.0;
                case "moving-inversions": case "moving-inversions-random": return 4.0;
                case "march-c": return 10.0;
                case "march-b": return 17.0;
                case "address-line": return 1.0;
                case "random": return 2.0;
                case "block-move": return 4.0;
                case "stride": return 10.0;
                case "narrow": return 0.0;
                case "dwell": return 2.0;
                case "mixed": return 2.0;
                case "handoff": return 2.0;
                case "confirm": return 1.0;
                default: return 2.0;
            }
        }

        /// <summary>
        /// The field defaults match the standard outcome of Select: 256 MiB chunks (256 &lt;&lt;
        /// 20), one thread, and 2 GiB or 15% headroom.
        /// </summary>
        public sealed class Result
        {
            public string LevelId = "standard";
            public string LevelName = "Chuẩn";
            public long ChunkSizeBytes = 256L << 20;
            public int ThreadCount = 1;
            public long HeadroomMinBytes = 2L * GiB;
            public double HeadroomFraction = 0.15;
            public string Reason = "";
            public List<string> Notes = new List<string>();
        }
    }
}
