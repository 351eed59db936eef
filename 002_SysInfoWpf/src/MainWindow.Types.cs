/*
 * Holds the nested helper types, static lookup tables and small helpers for the MainWindow partial
 * class. It keeps benchmark results as text, snapshots of a storage scan with a per-page row
 * cache, and an adapter that turns the quick spec summary's panel-type guess into a guess notice.
 * It also maps section titles to icon keys, unhooks the self-heal event, prefetches the partition
 * page without letting errors escape, and builds navigation tree nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Media;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfButton = System.Windows.Controls.Button;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Automation.Peers;
using Microsoft.Win32;

namespace SysInfoWpf
{
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan AutoPeriod = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Keeps one benchmark result as display strings, with the drive and the test size in
        /// megabytes.
        /// </summary>
        private sealed class BenchMemo
        {
            public string Read;
            public string Write;
            public string Status;
            public string Drive;
            public int SizeMB;
        }

        /// <summary>
        /// Groups a drive list with all rows built from it and a cache of page entries keyed by
        /// string; Sig is kept alongside them as a string.
        /// </summary>
        private sealed class StorageRescan
        {
            public string Sig;
            public IReadOnlyList<DiskDriveInfo> Drives;
            public List<InfoRow> All;
            public Dictionary<string, PageCacheEntry> Pages;
        }

        /// <summary>
        /// Pairs a page's rows with a ListCollectionView over them, so both are cached together.
        /// </summary>
        private sealed class PageCacheEntry
        {
            public List<InfoRow> Rows;
            public ListCollectionView View;
        }

        /// <summary>
        /// Exposes the quick spec summary as an IGuessSource; IsEstimateOnly is always false for
        /// it.
        /// </summary>
        private sealed class QuickSpecsGuess : IGuessSource
        {
            private readonly QuickSpecInfo _q;

            public QuickSpecsGuess(QuickSpecInfo q)
            {
                _q = q;
            }

            public bool IsEstimateOnly => false;

            public GuessDetail BuildGuessDetail()
            {
                // No summary, or a panel type that was not guessed, gives null, so no notice is
                // built.
                if (_q == null || !_q.PanelTypeGuess) return null;
                // A null lookup id becomes an empty string before trimming, so
                // SpecSearch.PanelType never receives null.
                string lookupId = (_q.PanelLookupId ?? "").Trim();
                // Only the label follows LanguageManager.IsEnglish; the value text keeps its fixed
                // prefix and uses the normalized panel type.
                return GuessNotice.Build(
                    GuessContext.Panel,
                    LanguageManager.IsEnglish ? "Panel type (in the spec summary)" : "Loại tấm nền (trong tóm tắt cấu hình)",
                    "Phỏng đoán " + QuickSpecs.NormalizePanelType(_q.PanelType),
                    PanelSpecDb.Source,
                    SpecSearch.PanelType(lookupId),
                    "");
            }
        }

        private static readonly string[] DeviceSections = new[] { "Cổng cắm & Ngoại vi", "Loa & Micro", "Thiết bị nhập" };
        private static readonly string[] DevicePages    = new[] { "per", "mm" };
        /// <summary>
        /// Several titles share one icon key; for example, all five battery and power titles map to
        /// "bat".
        /// </summary>
        private static readonly Dictionary<string, string> SectionIcons = new()
        {
            ["Máy tính"]="pc", ["Bo mạch chủ"]="board", ["Hệ thống"]="pc", ["BIOS"]="board",
            ["DMI"]="dmi", ["Chi tiết BIOS"]="dmi",
            ["Đa phương tiện"]="audio",
            ["Loa & Micro"]="audio", ["Thiết bị nhập"]="key",
            ["Tổng quan bộ nhớ"]="ram", ["Windows"]="os", ["Bảo mật"]="sec", ["Bản quyền"]="sec",
            ["Thành phần khác"]="os",
            ["Lỗi"]="err", ["Cảnh báo"]="warn", ["Thông tin"]="info",
            ["Thuộc tính pin"]="bat", ["Độ chai pin"]="bat", ["Thuộc tính nguồn"]="bat", ["Nguồn"]="bat", ["Nguồn & Pin"]="bat",
            ["Wi-Fi"]="net", ["Tốc độ kết nối"]="net", ["USB"]="usb", ["Máy in"]="usb",
            ["Màn hình"]="disp", ["Tản nhiệt"]="fan"
        };
        private static readonly Color NpuPurple = Color.FromRgb(43, 76, 126);
        private static readonly Color NpuDeep   = Color.FromRgb(43, 76, 126);
        private static readonly Color CpuSky    = Color.FromRgb(0, 95, 184);
        private static readonly string[] MainSpotlightChips = new[] { "Tất cả", "Trang", "Công cụ" };
        private static readonly Color Gold      = Color.FromRgb(201, 150, 26);

        /// <summary>
        /// Matches the (object, EventArgs) handler shape; removing OnSelfHealed from the static
        /// Healed event stops that event from keeping this window reachable.
        /// </summary>
        private void UnsubscribeSelfHeal(object s, EventArgs e) => SelfHealService.Healed -= OnSelfHealed;

        private void PrefetchPartitionPage()
        {
            // Any exception from Prefetch is passed to Diag.Silent and not rethrown, so the caller
            // carries on.
            try { PartitionPage.Prefetch(); } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        }

        /// <summary>
        /// The params array is copied into a new list, so a call with no children gives an empty
        /// list rather than null.
        /// </summary>
        internal static NavNode MakeNode(string title, string key, string icon, params NavNode[] children)
            => new NavNode { Title = title, Key = key, Icon = icon, Children = children.ToList() };
    }
}
