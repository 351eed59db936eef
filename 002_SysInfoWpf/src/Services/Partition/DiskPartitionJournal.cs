using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services.Partition
{
    /// <summary>
    /// Nhật ký thao tác phân vùng: mỗi dòng "thời điểm | lô | trạng thái | nội dung".
    /// Lô BEGIN gần nhất chưa có END là lô bị gián đoạn.
    /// </summary>
    public static class DiskPartitionJournal
    {
        public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysInfo", "partition_operations.journal");
        private static readonly object Gate = new object();

        public static void Write(string batch, string state, string text)
        {
            try
            {
                // The lock serialises writers in this process; Flush(true) puts a BEGIN on disk
                // before the risky step. CR/LF are replaced so each entry stays on one line.
                lock (Gate) { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); using var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read); using var w = new StreamWriter(fs, new UTF8Encoding(false)); w.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + batch + " | " + state + " | " + (text ?? "").Replace("\r", " ").Replace("\n", " ")); w.Flush(); fs.Flush(true); }
            }
            catch (Exception ex) { Diag.Silent("Partition.Journal", ex); }
        }
        /// <summary>Các dòng của lô BEGIN gần nhất nếu lô đó chưa có END; rỗng nếu không có.</summary>
        public static List<string> Interrupted()
        {
            try
            {
                if (!File.Exists(FilePath)) return new();
                var lines = new System.Collections.Generic.List<string>();
                // Lines without the " | " separator are ignored.
                foreach (var l in File.ReadAllLines(FilePath)) if (l.Contains(" | ")) lines.Add(l);
                var b = lines.LastOrDefault(l => l.Split(new[] { " | " }, StringSplitOptions.None).ElementAtOrDefault(2) == "BEGIN");
                if (b == null) return new();
                string batch = b.Split(new[] { " | " }, StringSplitOptions.None)[1];
                var batchLines = lines.Where(l => l.Split(new[] { " | " }, StringSplitOptions.None).ElementAtOrDefault(1) == batch).ToList();
                // Any END line for that batch means it finished, so nothing is reported.
                return batchLines.Any(l => l.Split(new[] { " | " }, StringSplitOptions.None).ElementAtOrDefault(2) == "END") ? new() : batchLines;
            }
            catch (Exception) { return new(); }
        }
        /// <summary>Đánh dấu END cho lô bị gián đoạn sau khi người dùng đã xem cảnh báo.</summary>
        public static void Acknowledge()
        {
            var batchLines = Interrupted();
            if (batchLines.Count == 0) return;
            // Write swallows its own errors; if this END cannot be written, the same batch is
            // reported again next time.
            Write(batchLines[0].Split(new[] { " | " }, StringSplitOptions.None)[1], "END", "Người dùng đã xem cảnh báo lô bị gián đoạn");
        }
    }
}
