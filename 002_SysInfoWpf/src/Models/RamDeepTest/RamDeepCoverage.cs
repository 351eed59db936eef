/*
 * Byte counts for how much memory a deep RAM test touched and checked, serialized with snake_case
 * JSON names, plus the excluded reasons, pattern list and sweep kind. The two ratios are computed
 * on each read, so they always follow the current counts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Models.RamDeepTest
{
    /// <summary>
    /// `VerifiedOfInstalled` = VerifiedBytes / InstalledBytes; `VerifiedOfAllocated` = / AllocatedBytes.
    /// </summary>
    public sealed class RamDeepCoverage
    {
        [JsonPropertyName("installed_bytes")]       public long InstalledBytes { get; set; }
        [JsonPropertyName("usable_bytes")]          public long UsableBytes { get; set; }
        [JsonPropertyName("allocated_bytes")]       public long AllocatedBytes { get; set; }
        [JsonPropertyName("verified_bytes")]        public long VerifiedBytes { get; set; }
        [JsonPropertyName("excluded_bytes")]        public long ExcludedBytes { get; set; }
        [JsonPropertyName("excluded_reasons")]      public List<string> ExcludedReasons { get; set; } = new();
        [JsonPropertyName("pattern_coverage")]      public List<string> PatternCoverage { get; set; } = new();
        [JsonPropertyName("sweep_kind")]            public string SweepKind { get; set; } = "";

        /// <summary>
        /// Both ratios are fractions, not percentages: 6 GiB verified of 8 GiB allocated gives
        /// 0.75. A zero or negative denominator returns 0 instead of dividing.
        /// </summary>
        public double VerifiedOfAllocated => AllocatedBytes > 0 ? (double)VerifiedBytes / AllocatedBytes : 0;
        public double VerifiedOfInstalled => InstalledBytes > 0 ? (double)VerifiedBytes / InstalledBytes : 0;
    }
}
