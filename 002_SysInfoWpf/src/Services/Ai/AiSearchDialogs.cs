/*
 * Builds the localized texts and confirmation dialogs for turning AI search on or removing it, and
 * switches its state from one button. Every text goes through L, which picks English or Vietnamese
 * from the current language. The turn-on notice reports this PC's RAM, and a longer explanation is
 * shown only when a download is needed. Toggle reads the service state and then cancels, turns off
 * or starts turning on.
 */
using System;
using System.Windows;

namespace SysInfoWpf.Services.Ai
{
    internal static class AiSearchDialogs
    {
        /// <summary>
        /// Picks the English text when the UI language is English, otherwise the Vietnamese one.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Below 1 GiB, shifting right by 20 gives whole MiB, rounded down and never under 1: 500
        /// bytes show 1 MB and 300,000,000 bytes show 286 MB. From 1 GiB up it shows GB with one
        /// decimal, so 1,610,612,736 bytes show 1.5 GB.
        /// </summary>
        public static string Size(long bytes)
            => bytes < 1024L * 1024 * 1024
                ? L($"{Math.Max(1, bytes >> 20)} MB", $"{Math.Max(1, bytes >> 20)} MB")
                : L($"{bytes / 1073741824.0:0.0} GB", $"{bytes / 1073741824.0:0.0} GB");

        public static bool ConfirmTurnOn(Window owner, bool needDownload)
        {
            // Total memory available to the GC, converted to GB. Under 6 GB the notice adds a
            // low-RAM warning.
            var ramGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0;
            var notice = L(
                $"⚠ Tìm bằng AI tốn tài nguyên máy:\n" +
                $"• Lúc đang tìm dùng khoảng 0,7–0,9 GB RAM và nhiều nhân CPU.\n" +
                $"• Chỉ nạp khi bạn gõ tìm; không tìm 45 giây thì tự trả lại RAM. Lần tìm sau nạp lại khoảng 2–5 giây (kết quả theo tên vẫn hiện ngay).\n" +
                $"• Máy này có {ramGb:0.#} GB RAM" + (ramGb < 6 ? " — RAM ít, máy có thể chậm khi đang tìm, cân nhắc trước khi bật." : "."),
                $"⚠ AI search uses a lot of resources:\n" +
                $"• While searching it uses about 0.7–0.9 GB of RAM and several CPU cores.\n" +
                $"• It loads only when you type a search and frees the RAM after 45 seconds without searching. The next search reloads in about 2–5 seconds (name matches still show at once).\n" +
                $"• This PC has {ramGb:0.#} GB of RAM" + (ramGb < 6 ? " — low RAM, the PC may slow down while searching; think before turning it on." : "."));

            // With nothing to download, only the resource notice is shown, with a warning icon.
            if (!needDownload)
                return SysInfoWpf.Views.AppDialog.Confirm(owner, notice, L("Bật tìm bằng AI?", "Turn on AI search?"),
                    L("Đồng ý", "Agree"), L("Huỷ", "Cancel"), MessageBoxImage.Warning);

            // Converts the download size to whole MiB, rounded down.
            var sizeMb = AiModelManifest.DownloadBytes >> 20;
            var msg = L(
                $"Tìm bằng AI là gì?\n" +
                $"Bạn gõ điều mình cần, không phải nhớ đúng tên phần mềm hay công cụ. AI hiểu nghĩa câu gõ để gợi ý thêm:\n" +
                $"• \"làm ảnh\" ra Photoshop, GIMP…\n" +
                $"• \"máy chạy chậm\" ra Dọn rác, Ứng dụng khởi động…\n" +
                $"• Hiểu cả tiếng Việt lẫn tiếng Anh, gõ có dấu hay không dấu đều được.\n" +
                $"• Kết quả khớp tên vẫn đứng đầu; gợi ý AI có nhãn ✦ xếp sau.\n" +
                $"• Chạy hoàn toàn trên máy này, câu tìm không gửi đi đâu.\n\n" +
                $"Chuẩn bị một lần:\n" +
                $"• Tải model bge-m3 khoảng {sizeMb} MB từ máy chủ tải của EVVOVO (dự phòng HuggingFace), có kiểm mã SHA-256. Hiện % tải và thời gian còn lại.\n" +
                $"• Máy tính chỉ mục khoảng 1–2 phút (máy yếu 3–5 phút), chạy nền; bấm nút AI để huỷ.\n" +
                $"\n{notice}\n\n" +
                $"Gỡ lúc nào cũng được: rê chuột lên nút AI hoặc vào Cài đặt › Tìm kiếm AI.",
                $"What is AI search?\n" +
                $"Type what you need; you don't have to remember the exact name of an app or tool. AI understands the meaning to suggest more:\n" +
                $"• \"photo editing\" finds Photoshop, GIMP…\n" +
                $"• \"slow PC\" finds Junk cleanup, Startup apps…\n" +
                $"• Understands Vietnamese and English, with or without accents.\n" +
                $"• Name matches still come first; AI suggestions marked ✦ follow.\n" +
                $"• Runs entirely on this PC; your searches are never sent anywhere.\n\n" +
                $"One-time setup:\n" +
                $"• Downloads the bge-m3 model, about {sizeMb} MB, from the EVVOVO download server (HuggingFace as backup), verified by SHA-256. Shows the progress and time left.\n" +
                $"• Builds the index in about 1–2 minutes (3–5 minutes on slow PCs) in the background; click the AI button to cancel.\n" +
                $"\n{notice}\n\n" +
                $"Remove it any time: hover the AI button or go to Settings › AI Search.");
            // The first-time message wraps the resource notice inside the full explanation and
            // uses a question icon; the result is whatever Confirm returns.
            return SysInfoWpf.Views.AppDialog.Confirm(owner, msg, L("Bật tìm bằng AI?", "Turn on AI search?"),
                L("Đồng ý", "Agree"), L("Huỷ", "Cancel"), MessageBoxImage.Question);
        }

        public static bool ConfirmRemove(Window owner, long bytes)
        {
            // The freed size comes from the bytes passed in, formatted by Size.
            var msg = L("Xoá model AI và chỉ mục đã tính khỏi máy này, lấy lại khoảng " + Size(bytes) + ".\n" +
                        "Các ô tìm quay về tìm theo chữ. Muốn dùng lại thì bật lại (sẽ tải lại từ đầu).",
                        "Delete the AI model and computed index from this PC, freeing about " + Size(bytes) + ".\n" +
                        "Search boxes go back to text search. To use it again, turn it back on (it downloads again).");
            return SysInfoWpf.Views.AppDialog.Confirm(owner, msg, L("Gỡ tìm kiếm AI?", "Remove AI search?"),
                L("Gỡ AI", "Remove AI"), L("Huỷ", "Cancel"), MessageBoxImage.Warning);
        }

        public static void Toggle(Window owner)
        {
            var s = SemanticSearchService.Instance;
            // The busy state is checked first, so a press while work is in progress only cancels
            // it.
            if (s.Busy) { s.Cancel(); return; }
            // Only a ready and enabled service is turned off. Any other idle state falls through
            // to turning on.
            if (s.State == AiSearchState.Ready && s.Enabled) { s.TurnOff(); return; }
            // The turn-on task is started but not awaited, so Toggle returns right away.
            s.TurnOnAsync(owner, false);
        }
    }
}
