/*
 * Models the results of two storage scans. The first finds duplicate files, grouped by a shared
 * size and hash and reported through progress snapshots while it runs. The second finds large
 * files that have not been modified for a long time. Sizes are formatted through
 * StorageToolsService.FormatBytes, and header texts follow LanguageManager.IsEnglish on each read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SysInfoWpf.Services
{
    public sealed class DuplicateFileItem
    {
        public string FullPath { get; set; }
        /// <summary>
        /// Empty string when FullPath is null or empty, instead of passing it to Path.GetFileName.
        /// </summary>
        public string FileName => !string.IsNullOrEmpty(FullPath) ? Path.GetFileName(FullPath) : "";
        public DateTime LastModified { get; set; }
        public string LastModifiedFormatted => LastModified.ToString("dd/MM/yyyy HH:mm");
        public bool IsOriginal { get; set; }
        public bool IsMarkedForDeletion { get; set; }
    }

    public sealed class DuplicateFileGroup
    {
        public int GroupId { get; set; }
        public long FileSize { get; set; }
        public string FileSizeFormatted => StorageToolsService.FormatBytes(FileSize);
        public string Hash { get; set; }
        public List<DuplicateFileItem> Files { get; set; } = new();
        /// <summary>
        /// A null Files list counts as 0 instead of throwing.
        /// </summary>
        public int Count => Files?.Count ?? 0;
        /// <summary>
        /// Every copy beyond the first is counted as waste: 3 copies of 10 MB give 20 MB. Math.Max
        /// keeps a group of 0 or 1 files at 0 rather than negative.
        /// </summary>
        public long WastedBytes => FileSize * Math.Max(0, Count - 1);
        public string WastedFormatted => StorageToolsService.FormatBytes(WastedBytes);

        public string GroupHeaderText => LanguageManager.IsEnglish
            ? $"Group #{GroupId}  ·  {FileSizeFormatted} each ({Count} copies)"
            : $"Nhóm #{GroupId}  ·  Mỗi tệp {FileSizeFormatted} ({Count} bản sao)";

        public string WastedHeaderText => LanguageManager.IsEnglish
            ? "Wasted: " + WastedFormatted
            : "Lãng phí: " + WastedFormatted;
    }

    public sealed class DuplicateScanProgress
    {
        public string CurrentStatus { get; set; }
        public long FilesScanned { get; set; }
        public int GroupsFound { get; set; }
        public long PotentialWasteBytes { get; set; }
    }

    public sealed class StaleLargeFileItem
    {
        public string FullPath { get; set; }
        public string FileName { get; set; }
        public string DirectoryPath { get; set; }
        public long SizeBytes { get; set; }
        public string SizeFormatted => StorageToolsService.FormatBytes(SizeBytes);
        public DateTime LastModified { get; set; }
        public int DaysInactive { get; set; }

        /// <summary>
        /// Only a positive DaysInactive shows the day count, formatted with N0 and the current
        /// culture's group separator. A value of 0 or below shows the "recently" text instead.
        /// </summary>
        public string InactivityText => DaysInactive > 0
            ? (LanguageManager.IsEnglish ? $"Not modified for {DaysInactive:N0} days ({LastModified:dd/MM/yyyy})" : $"Không sửa đổi {DaysInactive:N0} ngày ({LastModified:dd/MM/yyyy})")
            : (LanguageManager.IsEnglish ? "Modified recently" : "Vừa sửa đổi gần đây");

        public bool IsSelected { get; set; }
    }
}
