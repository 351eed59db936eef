using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Uninstall
{
    // Model + (de)serialize tree registry ↔ JSON. Tach rieng de test duoc khong can dung Windows.
    internal sealed class RegNode
    {
        public string Name { get; set; } = "";
        public List<RegVal> Values { get; set; } = new();
        public List<RegNode> Keys { get; set; } = new();

        /// <summary>
        /// Counts this key plus all subkeys, not values. A key with no subkeys gives 1.
        /// </summary>
        public int Count => 1 + Keys.Sum(k => k.Count);

        /// <summary>
        /// Null Text, Multi or B64 fields are left out of the written JSON.
        /// </summary>
        static readonly JsonSerializerOptions Opt = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public string ToJson() => JsonSerializer.Serialize(this, Opt);
        /// <summary>
        /// Malformed JSON returns null instead of throwing. Default options match the names ToJson
        /// writes.
        /// </summary>
        public static RegNode? FromJson(string json)
        {
            try { return JsonSerializer.Deserialize<RegNode>(json ?? ""); }
            catch (JsonException) { return null; }
        }
    }

    internal sealed class RegVal
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "String"; // String, ExpandString, MultiString, DWord, QWord, Binary
        public string? Text { get; set; }            // String / ExpandString
        public string[]? Multi { get; set; }         // MultiString
        /// <summary>
        /// A long holds both QWord and DWord, so one field serves both.
        /// </summary>
        public long Num { get; set; }               // DWord / QWord
        public string? B64 { get; set; }             // Binary (base64)
    }
}
