/*
 * Builds SNMP GET requests as BER-encoded bytes by hand, sends each one as a single UDP datagram
 * to port 161, and parses the GetResponse back into VarBind entries. Encoding nests Tlv calls from
 * the inside out. Each OID becomes a varbind sequence with a NULL value, the varbinds are wrapped
 * in the PDU, and the PDU is wrapped in a message carrying the version and community.
 * DecodeResponse reverses this with the nested Reader class and returns an empty list when the
 * outer shape does not match. TryGetValues returns a general OID-to-text map. TryGetSupplyLevels
 * requests three supply columns for slots 1 to 4 and turns level and max into a percentage per
 * slot.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SysInfoWpf.Services
{
    /// <summary>Minimal SNMPv1/v2c GET client — no packages. Used for printer ink levels (Printer MIB).</summary>
    public static class SnmpClient
    {
        // prtMarkerSupplies (.1.3.6.1.2.1.43.11.1.1.<column>.1.<index>):
        //   6 = Description (e.g. "Black Ink"), 8 = Max capacity, 9 = Level remaining (both in markerUnit).
        // Percent = level * 100 / max (minus counters). Many vendor drivers report into this table.
        private const string SuppliesBase = "1.3.6.1.2.1.43.11.1.1";

        /// <summary>
        /// Encodes a BER length. Values below 128 use one byte (short form). Larger values use 0x80
        /// plus a byte count, followed by the big-endian length bytes, so 300 (0x012C) becomes 82
        /// 01 2C.
        /// </summary>
        private static byte[] EncodeLength(int len)
        {
            if (len < 128) return new[] { (byte)len };
            var tmp = new List<byte>();
            // Each pass prepends the low byte, so the result is big-endian with no leading zero
            // byte.
            for (int v = len; v > 0; v >>= 8) tmp.Insert(0, (byte)(v & 0xFF));
            var r = new List<byte> { (byte)(0x80 | tmp.Count) };
            r.AddRange(tmp);
            return r.ToArray();
        }

        /// <summary>
        /// Emits tag, then encoded length, then content; every element of the message is built
        /// through this.
        /// </summary>
        private static byte[] Tlv(byte tag, byte[] content)
        {
            var r = new List<byte> { tag };
            r.AddRange(EncodeLength(content.Length));
            r.AddRange(content);
            return r.ToArray();
        }

        /// <summary>
        /// Produces minimal big-endian two's-complement bytes. The loop stops once the shifted
        /// value is 0 or -1, meaning only sign bits remain.
        /// </summary>
        private static byte[] EncodeInteger(int value)
        {
            if (value == 0) return new byte[] { 0 };
            var bytes = new List<byte>();
            for (int v = value; v != 0 && v != -1; v >>= 8) bytes.Insert(0, (byte)(v & 0xFF));
            // Example: 200 yields C8, whose top bit would read as negative, so 00 is prepended to
            // give 00 C8.
            if (value > 0 && bytes.Count > 0 && (bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            // Example: -200 (0xFFFFFF38) yields 38, then the shift gives -1 and the loop stops.
            // Because 38 has its top bit clear, FF is prepended to give FF 38.
            if (value < 0 && bytes.Count > 0 && (bytes[0] & 0x80) == 0) bytes.Insert(0, 0xFF);
            return bytes.ToArray();
        }

        public static byte[] EncodeOid(string oid)
        {
            // Segments that do not parse as numbers, such as empty ones from a leading dot, are
            // skipped rather than rejected.
            var parts = (oid ?? "").Split('.');
            var nums = new List<long>();
            foreach (var p in parts)
            {
                if (long.TryParse(p, out long l)) nums.Add(l);
            }
            var content = new List<byte>();
            // With fewer than two numeric arcs the content stays empty.
            if (nums.Count >= 2)
            {
                // The first two arcs share one byte, so 1.3 becomes 1*40+3 = 43 (0x2B).
                content.Add((byte)(nums[0] * 40 + nums[1]));
                for (int i = 2; i < nums.Count; i++)
                {
                    long n = nums[i];
                    // Later arcs are base-128 with the high bit set on every byte except the last;
                    // 300 = 2*128+44 becomes 82 2C.
                    var enc = new List<byte> { (byte)(n & 0x7F) };
                    n >>= 7;
                    while (n > 0)
                    {
                        enc.Insert(0, (byte)((n & 0x7F) | 0x80));
                        n >>= 7;
                    }
                    content.AddRange(enc);
                }
            }
            return content.ToArray();
        }

        /// <summary>
        /// Encoding.ASCII replaces characters outside ASCII with '?'.
        /// </summary>
        private static byte[] EncodeOctetString(string s) => Encoding.ASCII.GetBytes(s ?? "");

        /// <summary>SNMP GET for one or more OIDs — v2c by default.</summary>
        public static byte[] EncodeGetRequest(IList<string> oids, int requestId)
            => EncodeGetRequest(oids, requestId, 1, "public");

        /// <summary>version: 0 = SNMPv1, 1 = SNMPv2c</summary>
        public static byte[] EncodeGetRequest(IList<string> oids, int requestId, int version, string community)
        {
            var varbinds = new List<byte>();
            foreach (var oid in oids)
            {
                var vb = new List<byte>();
                // Each varbind is a SEQUENCE of the OID and a NULL placeholder value, as a GET
                // carries no values.
                vb.AddRange(Tlv(0x06, EncodeOid(oid)));
                vb.AddRange(Tlv(0x05, Array.Empty<byte>()));
                varbinds.AddRange(Tlv(0x30, vb.ToArray()));
            }

            var pdu = new List<byte>();
            // PDU fields in order: request-id, error-status 0, error-index 0, then the varbind
            // list.
            pdu.AddRange(Tlv(0x02, EncodeInteger(requestId)));
            pdu.AddRange(Tlv(0x02, EncodeInteger(0)));
            pdu.AddRange(Tlv(0x02, EncodeInteger(0)));
            pdu.AddRange(Tlv(0x30, varbinds.ToArray()));

            var msg = new List<byte>();
            // Any version other than 0 is encoded as 1 (v2c).
            msg.AddRange(Tlv(0x02, EncodeInteger(version == 0 ? 0 : 1)));
            // A null or empty community falls back to "public".
            msg.AddRange(Tlv(0x04, EncodeOctetString(string.IsNullOrEmpty(community) ? "public" : community)));
            // 0xA0 is the GetRequest PDU tag; the outer 0x30 then wraps version, community and
            // PDU.
            msg.AddRange(Tlv(0xA0, pdu.ToArray()));

            return Tlv(0x30, msg.ToArray());
        }

        /// <summary>
        /// Accumulates bytes big-endian, then subtracts 2^(8*length) when the top bit is set.
        /// Example: FF 38 gives 65336 - 65536 = -200.
        /// </summary>
        private static int DecodeInteger(byte[] c)
        {
            int val = 0;
            foreach (var b in c) val = (val << 8) | b;
            // sign extend if negative
            if (c.Length > 0 && (c[0] & 0x80) != 0) val -= (1 << (c.Length * 8));
            return val;
        }

        /// <summary>
        /// Reverses EncodeOid: 0x2B splits into 43/40 = 1 and 43%40 = 3.
        /// </summary>
        private static string DecodeOid(byte[] c)
        {
            if (c.Length == 0) return "";
            var nums = new List<long>();
            int first = c[0];
            nums.Add(first / 40);
            nums.Add(first % 40);
            long acc = 0;
            // Bytes with the high bit set continue the current arc; the first byte with it clear
            // closes the arc and resets the accumulator.
            for (int i = 1; i < c.Length; i++)
            {
                byte b = c[i];
                acc = (acc << 7) | (long)(b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    nums.Add(acc);
                    acc = 0;
                }
            }
            return string.Join(".", nums);
        }

        /// <summary>
        /// Holds one decoded varbind. Only the field matching Tag is filled, and the others keep
        /// their defaults.
        /// </summary>
        public sealed class VarBind
        {
            public string Oid = "";
            public int Tag;         // 2 = INTEGER, 4 = OCTET STRING, 6 = OID, 5 = NULL, 0x80-0x82 = exception
            public int IntValue;
            public string StringValue = "";
            public bool IsMissing;
        }

        /// <summary>
        /// Expects SEQUENCE{version, community, PDU} where the PDU has tag 0xA2 (GetResponse) and
        /// its fourth child is the varbind list.
        /// </summary>
        public static List<VarBind> DecodeResponse(byte[] data)
        {
            var result = new List<VarBind>();
            try
            {
                if (data == null || data.Length < 2) return result;
                var r = new Reader(data);
                var top = r.ReadTlv();
                if (top.Item1 != 0x30) return result;
                var msg = new Reader(top.Item2);
                var children = msg.ReadAllChildren();
                if (children.Count < 3) return result;
                var pdu = children[2];
                if (pdu.Item1 != 0xA2) return result;
                var pr = new Reader(pdu.Item2);
                var pduChildren = pr.ReadAllChildren();
                if (pduChildren.Count < 4) return result;
                var vbList = new Reader(pduChildren[3].Item2);
                foreach (var vb in vbList.ReadAllChildren())
                {
                    // Varbinds that are not a SEQUENCE, or that have fewer than two parts, are
                    // skipped rather than failing the whole response.
                    if (vb.Item1 != 0x30) continue;
                    var vr = new Reader(vb.Item2);
                    var parts = vr.ReadAllChildren();
                    if (parts.Count < 2) continue;
                    var entry = new VarBind { Oid = DecodeOid(parts[0].Item2), Tag = parts[1].Item1 };
                    if (parts[1].Item1 == 0x02) entry.IntValue = DecodeInteger(parts[1].Item2);
                    else if (parts[1].Item1 == 0x04) entry.StringValue = Encoding.ASCII.GetString(parts[1].Item2);
                    else if (parts[1].Item1 == 0x06) entry.StringValue = DecodeOid(parts[1].Item2);
                    else if (parts[1].Item1 == 0x80 || parts[1].Item1 == 0x81 || parts[1].Item1 == 0x82) entry.IsMissing = true;
                    // Entries with other value tags, such as NULL, are still added with only Oid
                    // and Tag set.
                    result.Add(entry);
                }
            }
            catch { /* malformed packet */ }
            // If decoding throws partway through, the entries already added are still returned.
            return result;
        }

        /// <summary>
        /// Runs a GET for the given OIDs and returns a map OID → value string (INTEGER as decimal text, others as text).
        /// Returns false on network failure (printer unreachable, SNMP disabled, wrong community…).
        /// </summary>
        public static bool TryGetValues(string host, IList<string> oids, int timeoutMs,
                                        out Dictionary<string, string> values, int version = 1,
                                        string community = "public")
        {
            // Ordinal comparison matches OIDs exactly as DecodeOid renders them.
            values = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                int reqId = new Random().Next(1, 1_000_000);
                var req = EncodeGetRequest(oids, reqId, version, community);
                using var udp = new UdpClient();
                // Timeouts have a floor of 200 ms. A receive timeout raises SocketException, which
                // ends in the catch below returning false.
                udp.Client.ReceiveTimeout = Math.Max(200, timeoutMs);
                udp.Client.SendTimeout = Math.Max(200, timeoutMs);
                // Connect on UDP only fixes the default peer. Receive then waits for one datagram,
                // so only a single response packet is read.
                udp.Connect(host, 161);
                udp.Send(req, req.Length);
                var ep = new IPEndPoint(IPAddress.Any, 0);
                var data = udp.Receive(ref ep);
                foreach (var vb in DecodeResponse(data))
                {
                    if (vb.IsMissing) continue;
                    // INTEGER values become decimal text. Strings are stripped of NUL characters
                    // and trimmed.
                    string s = vb.Tag == 0x02 ? vb.IntValue.ToString() : (vb.StringValue ?? "").Replace("\0", "").Trim();
                    // NULL values and blank strings are left out of the map. True can still be
                    // returned with an empty map.
                    if (vb.Tag == 0x05 || string.IsNullOrWhiteSpace(s)) continue;
                    values[vb.Oid] = s;
                }
                return true;
            }
            catch { return false; }
        }

        // ---------- printer supply levels (Printer MIB) ----------

        public sealed class SupplyLevel
        {
            /// <summary>
            /// Index is the supply slot, 1 to 4. LevelPercent stays null when no percentage can be
            /// computed.
            /// </summary>
            public int Index;
            public int? LevelPercent;
            public string Description = "";
            public string RawDetail = "";
        }

        /// <summary>
        /// Example: SupplyOid(9, 2) gives "1.3.6.1.2.1.43.11.1.1.9.1.2".
        /// </summary>
        private static string SupplyOid(int field, int supplyIndex)
            => $"{SuppliesBase}.{field}.1.{supplyIndex}";

        /// <summary>
        /// Walks prtMarkerSupplies (first 4 slots, index 1..4) on the printer:
        /// level (field 9) / max (field 8) → percent, description (field 6). Returns whatever is supported.
        /// </summary>
        public static bool TryGetSupplyLevels(string host, int timeoutMs, out List<SupplyLevel> levels, out string error)
        {
            levels = new List<SupplyLevel>();
            error = "";
            try
            {
                // All twelve OIDs go into one request, sent as v2c with community "public" through
                // the short overload.
                var oids = new List<string>();
                for (int i = 1; i <= 4; i++)
                {
                    oids.Add(SupplyOid(9, i)); // level
                    oids.Add(SupplyOid(8, i)); // max
                    oids.Add(SupplyOid(6, i)); // description
                }
                int reqId = new Random().Next(1, 1_000_000);
                var req = EncodeGetRequest(oids, reqId);
                using var udp = new UdpClient();
                // Uses a higher timeout floor (500 ms) than TryGetValues.
                udp.Client.ReceiveTimeout = Math.Max(500, timeoutMs);
                udp.Client.SendTimeout = Math.Max(500, timeoutMs);
                udp.Connect(host, 161);
                udp.Send(req, req.Length);
                var ep = new IPEndPoint(IPAddress.Any, 0);
                var data = udp.Receive(ref ep);
                var vbs = DecodeResponse(data);

                // Group by supply index (last component = supply index, third-from-last = field)
                var byIndex = new Dictionary<int, (int? level, int? max, string desc)>();
                foreach (var vb in vbs)
                {
                    if (vb.IsMissing) continue;
                    var parts = vb.Oid.Split('.');
                    if (parts.Length < 2) continue;
                    if (!int.TryParse(parts[^1], out int supplyIdx)) continue;
                    // For the example OID above, the last part "2" is the slot and the
                    // third-from-last "9" is the field.
                    if (!int.TryParse(parts[^3], out int field)) continue;
                    // On the first sighting of a slot, TryGetValue leaves cur at its default, so
                    // level and max start null and desc starts null.
                    byIndex.TryGetValue(supplyIdx, out var cur);
                    int? level = cur.level, max = cur.max;
                    string desc = cur.desc ?? "";
                    // Each response OID fills one member of the slot's tuple, which is then
                    // written back, merging level, max and description across entries.
                    if (field == 9) level = vb.IntValue;
                    else if (field == 8) max = vb.IntValue;
                    else if (field == 6) desc = vb.StringValue;
                    byIndex[supplyIdx] = (level, max, desc);
                }

                foreach (var kv in byIndex)
                {
                    var (level, max, desc) = kv.Value;
                    // Slots with no reported level are dropped, even if they have a description or
                    // max.
                    if (level == null)
                        continue;
                    var item = new SupplyLevel { Index = kv.Key, Description = desc ?? "" };
                    // A percentage is only computed when level is non-negative and max is
                    // positive; otherwise the else branch records the raw values.
                    if (level.Value >= 0 && max.GetValueOrDefault() > 0)
                    {
                        // Example: level 45 with max 60 gives 75. The result is clamped to 0..100,
                        // so a level above max shows as 100.
                        item.LevelPercent = Math.Max(0, Math.Min(100, (int)Math.Round(100.0 * level.Value / max.Value)));
                        item.RawDetail = $"level={level.Value} / max={max.Value}";
                    }
                    else
                    {
                        item.LevelPercent = null;
                        // Appends a fixed note to the raw text; max is included only when
                        // positive.
                        item.RawDetail = $"level={level.Value}" + (max.GetValueOrDefault() > 0 ? $" / max={max.Value}" : "") + " (máy in báo không rõ)";
                    }
                    levels.Add(item);
                }
                // Dictionary enumeration order is not guaranteed, so results are sorted by slot.
                levels.Sort((a, b) => a.Index.CompareTo(b.Index));

                // Reaching the printer but getting no usable level still counts as failure, with
                // an explanatory message.
                if (levels.Count == 0)
                {
                    error = "Máy in không báo mức mực qua SNMP (không hỗ trợ Printer MIB / SNMP tắt / sai community).";
                    return false;
                }
                return true;
            }
            catch (SocketException ex)
            {
                // Covers unreachable hosts and receive timeouts, and names the host and port in
                // the message.
                error = $"Không kết nối SNMP tới {host} (port 161): {ex.Message}";
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is reported with its message instead of propagating.
                error = $"Lỗi SNMP: {ex.Message}";
                return false;
            }
        }

        // ---------- minimal decoder ----------

        private sealed class Reader
        {
            private readonly byte[] _data;
            /// <summary>
            /// Read position; it advances past every byte consumed, so TLVs are read strictly in
            /// sequence.
            /// </summary>
            public int Pos;
            public Reader(byte[] data) { _data = data; }
            public bool Eof => Pos >= _data.Length;
            /// <summary>
            /// Reading past the end throws IndexOutOfRangeException, which the catch blocks in
            /// DecodeResponse and its callers absorb.
            /// </summary>
            public int ReadByte() => _data[Pos++];
            public int ReadLength()
            {
                int b = ReadByte();
                // Short-form lengths are returned directly. In long form the low 7 bits give the
                // byte count, so 82 01 2C reads as 300.
                if ((b & 0x80) == 0) return b;
                int n = b & 0x7F, len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | ReadByte();
                return len;
            }
            public Tuple<int, byte[]> ReadTlv()
            {
                int tag = ReadByte();
                int len = ReadLength();
                var content = new byte[len];
                // Array.Copy throws if the declared length exceeds the remaining bytes.
                Array.Copy(_data, Pos, content, 0, len);
                Pos += len;
                return Tuple.Create(tag, content);
            }
            /// <summary>
            /// Reads consecutive sibling TLVs to the end of the buffer, so it is applied to the
            /// content of a constructed element.
            /// </summary>
            public List<Tuple<int, byte[]>> ReadAllChildren()
            {
                var result = new List<Tuple<int, byte[]>>();
                while (!Eof) result.Add(ReadTlv());
                return result;
            }
        }
    }
}
