/*
 * Writes and slices DER with single-byte tags and definite lengths. Tlv produces tag, length and
 * value, and Seq, Set, Oct, Int, Ctx and Oid are thin wrappers over it. Children and ReadLen go
 * the other way: they cut a constructed element into complete child encodings without interpreting
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenneLor {
    // DER minimal pentru CMS/PKCS#7 (doar lungimi definite).
    internal static class Der {
        /// <summary>
        /// The parts are written back to back in the order given, and the length is their sum.
        /// Example: Seq(Int(1)) gives 30 03 02 01 01.
        /// </summary>
        public static byte[] Tlv(byte tag, params byte[][] parts) {
            var len = 0;
            foreach (var p in parts) len += p.Length;
            var ms = new MemoryStream();
            ms.WriteByte(tag);
            Len(ms, len);
            foreach (var p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }
        private static void Len(MemoryStream ms, int len) {
            // Lengths under 128 take one byte. Longer ones use the long form, with a count byte
            // and then big-endian bytes: 300 gives 82 01 2C.
            if (len < 128) { ms.WriteByte((byte)len); return; }
            var bytes = new List<byte>();
            while (len > 0) { bytes.Insert(0, (byte)(len & 0xFF)); len >>= 8; }
            ms.WriteByte((byte)(0x80 | bytes.Count));
            foreach (var b in bytes) ms.WriteByte(b);
        }
        public static byte[] Seq(params byte[][] p) { return Tlv(0x30, p); }
        public static byte[] Set(params byte[][] p) { return Tlv(0x31, p); }
        public static byte[] Oct(byte[] v) { return Tlv(0x04, v); }
        public static byte[] Null() { return new byte[] { 0x05, 0x00 }; }
        /// <summary>
        /// Writes minimal big-endian bytes, and the do-while makes 0 give a single 00. A set high
        /// bit gets a 00 prefix so the value stays positive: 128 gives 02 02 00 80.
        /// </summary>
        public static byte[] Int(long v) {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)(v & 0xFF)); v >>= 8; } while (v > 0);
            if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            return Tlv(0x02, bytes.ToArray());
        }
        // Context tag [n]; constructed=true pune bitul 0x20 (ex. [0] IMPLICIT SET OF).
        public static byte[] Ctx(int n, bool constructed, byte[] content) {
            // n is ORed into the low bits of the tag. Ctx(0, true) gives 0xA0 and Ctx(4, true)
            // gives 0xA4.
            return Tlv((byte)(0x80 | (constructed ? 0x20 : 0) | n), content);
        }
        public static byte[] Oid(string dotted) {
            var parts = dotted.Split('.');
            var ms = new MemoryStream();
            // The first two arcs share one byte as first*40 + second, so "1.2" gives 42.
            ms.WriteByte((byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])));
            for (var i = 2; i < parts.Length; i++) {
                var v = long.Parse(parts[i]);
                var stack = new Stack<byte>();
                // Each arc becomes base-128 groups. The lowest group is pushed without the 0x80
                // continuation bit and higher groups with it, and popping the stack writes the
                // most significant group first. Example: 840 gives 86 48.
                stack.Push((byte)(v & 0x7F)); v >>= 7;
                while (v > 0) { stack.Push((byte)(0x80 | (v & 0x7F))); v >>= 7; }
                while (stack.Count > 0) ms.WriteByte(stack.Pop());
            }
            return Tlv(0x06, ms.ToArray());
        }

        // Decupează copiii TLV-ului de la start, fiecare ca DER complet.
        public static List<byte[]> Children(byte[] der, int start, out int contentEnd) {
            // start + 1 skips the single tag byte. contentEnd is the offset just past the parent's
            // content, and each child is copied whole with its tag and length header.
            var p = start + 1;
            var len = ReadLen(der, ref p);
            contentEnd = p + len;
            var list = new List<byte[]>();
            while (p < contentEnd) {
                var s = p;
                p++;
                var l = ReadLen(der, ref p);
                p += l;
                var t = new byte[p - s];
                Buffer.BlockCopy(der, s, t, 0, p - s);
                list.Add(t);
            }
            return list;
        }
        private static int ReadLen(byte[] d, ref int p) {
            // In the long form, the low bits of the first byte give the number of length bytes
            // that follow. For example, 82 01 2C reads as 300.
            var b = d[p++];
            if (b < 0x80) return b;
            var n = b & 0x7F; var len = 0;
            for (var i = 0; i < n; i++) len = (len << 8) | d[p++];
            return len;
        }
    }
}
