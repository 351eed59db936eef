/*
 * Converts bytes to and from hex text, hashes data with SHA-256 into hex, and checks strings for
 * fixed-length lowercase hex.
 */
using System;
using System.Globalization;
using Localization;

namespace SysInfoWpf.Services.Licensing
{
    public static class ShopHex
    {
        public static string ToHex(byte[]? b)
        {
            // Null gives StringResource1. The builder's capacity allows two characters per byte.
            if (b == null) return StringTable.StringResource1();
            var s = new System.Text.StringBuilder(b.Length * 2);
            foreach (var x in b) s.Append(x.ToString(StringTable.StringResource124(), CultureInfo.InvariantCulture));
            return s.ToString();
        }

        public static byte[]? FromHex(string? hex)
        {
            // Null, empty or odd-length text, and any pair that does not parse, give null. "0aFF"
            // yields the bytes 0x0A and 0xFF, since parsing accepts either case.
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return null;
            var b = new byte[hex.Length / 2];
            for (var o = 0; o < b.Length; o++)
            {
                if (!byte.TryParse(hex.AsSpan(o * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b[o])) return null;
            }
            return b;
        }

        /// <summary>
        /// SHA-256 of the data as lowercase hex.
        /// </summary>
        public static string Sha256Hex(byte[] data)
        {
            using var i = System.Security.Cryptography.SHA256.Create();
            // Null data is hashed as empty input.
            return ToHex(i.ComputeHash(data ?? Array.Empty<byte>()));
        }

        /// <summary>
        /// True when the string has the given length and only lowercase hex digits.
        /// </summary>
        public static bool IsHex(string? s, int len)
        {
            if (s == null || s.Length != len) return false;
            // Uppercase digits fail here, so "AB" is rejected although FromHex accepts it.
            foreach (var b in s) if (!(b >= '0' && b <= '9') && !(b >= 'a' && b <= 'f')) return false;
            return true;
        }
    }
}
