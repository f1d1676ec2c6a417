/*
 * Reads the cross-reference data of a PDF held entirely in memory and returns objects by number.
 * The constructor follows the chain from the last startxref through /Prev and /XRefStm, filling a
 * map from object number to location. Get then parses objects from that map, directly from the
 * bytes or out of compressed object streams, and caches them. Decode unpacks FlateDecode stream
 * data, including PNG row predictors, and is used both for xref streams and for object streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZenneLor
{
    // Citirea structurii PDF: xref clasic și xref-stream, cu secțiuni multiple și XRefStm
    internal class PdfDoc
    {
        public readonly byte[] Data;
        public PDict Trailer;
        public long LastXref;
        public bool XrefIsStream;
        public int Size;
        /// <summary>
        /// Each object number is recorded once. The first section read wins, and free or unknown
        /// entries are stored as {0, 0}; a table's free entries as {0, table offset}, which its own
        /// XRefStm may still fill.
        /// </summary>
        private readonly Dictionary<int, long[]> xref = new Dictionary<int, long[]>(); // tip 1: {1, offset}; tip 2: {2, streamObj, index}
        /// <summary>
        /// Keyed by object number only. Repeated Get calls return the same instance, so changes to
        /// it are seen by every caller.
        /// </summary>
        private readonly Dictionary<int, PdfObj> cache = new Dictionary<int, PdfObj>();

        public PdfDoc(byte[] data)
        {
            Data = data;
            // Looks for startxref only in the last 2048 bytes, or the whole file if it is shorter.
            // The offset is the first line after the keyword.
            string tail = Encoding.ASCII.GetString(data, Math.Max(0, data.Length - 2048), Math.Min(2048, data.Length));
            int i = tail.LastIndexOf("startxref", StringComparison.Ordinal);
            if (i < 0) throw new PdfException("Nu este un PDF valid (lipsește startxref).");
            LastXref = long.Parse(tail.Substring(i + 9).Trim().Split('\n', '\r')[0].Trim(), CultureInfo.InvariantCulture);
            long at = LastXref;
            bool first = true;
            HashSet<long> seen = new HashSet<long>();
            // Walks from the newest section back through /Prev. The seen set stops a cycle of
            // offsets from looping forever, and because the first section read wins, newer entries
            // shadow older ones.
            while (at >= 0 && seen.Add(at))
            {
                PDict d = ReadXrefSection(at, first);
                if (first) { Trailer = d; first = false; }
                PNum prev = d.Get("Prev") as PNum;
                PNum xrefStm = d.Get("XRefStm") as PNum;
                // A hybrid file's XRefStm is read right after its own table. The table's offset is
                // passed so that it may fill only the free entries that this table left.
                if (xrefStm != null && seen.Add(xrefStm.L)) ReadXrefSection(xrefStm.L, false, at);
                at = prev == null ? -1 : prev.L;
            }
            PNum sz = Trailer.Get("Size") as PNum;
            if (sz == null) throw new PdfException("Trailer fără /Size");
            Size = (int)sz.L;
            // An /Encrypt entry stops everything, because objects are read here without any
            // decryption.
            if (Trailer.Get("Encrypt") != null) throw new PdfException("PDF-ul este criptat (cu parolă) - nu poate fi semnat.");
        }

        /// <summary>
        /// Parses one section at the given offset, either a classic "xref" table or an xref stream,
        /// and returns its trailer or stream dictionary. The first flag records which kind the
        /// newest section is.
        /// </summary>
        private PDict ReadXrefSection(long at, bool first, long table = -1)
        {
            Parser p = new Parser(Data, (int)at);
            p.SkipWs();
            if (Encoding.ASCII.GetString(Data, p.Pos, 4) == "xref")
            {
                if (first) XrefIsStream = false;
                p.Pos += 4;
                while (true)
                {
                    p.SkipWs();
                    // The "trailer" keyword ends the subsections; the dictionary after it is
                    // returned as the section's trailer.
                    if (Encoding.ASCII.GetString(Data, p.Pos, 7) == "trailer") { p.Pos += 7; return (PDict)p.Read(); }
                    int firstNum = (int)((PNum)p.Read()).L;
                    int count = (int)((PNum)p.Read()).L;
                    p.SkipWs();
                    for (int i = 0; i < count; i++)
                    {
                        long off = ((PNum)p.Read()).L;
                        p.Read();
                        PNum kind = p.Read() as PNum;
                        int num = firstNum + i;
                        // Only an entry whose third word is "n" is in use. Any other entry records
                        // the table offset so that a matching XRefStm can still override it.
                        if (!xref.ContainsKey(num))
                            xref[num] = kind != null && kind.Raw == "n" ? new long[] { 1, off } : new long[] { 0, at };
                    }
                }
            }
            else
            {
                if (first) XrefIsStream = true;
                // Not a table, so the offset must hold an indirect stream object. Its /W widths
                // give the byte size of each of the three entry fields.
                PStream s = (PStream)p.ReadIndirect(LengthOf);
                byte[] d = Decode(s);
                PArr wArr = (PArr)s.Dict.Get("W");
                int w0 = (int)((PNum)wArr.Items[0]).L, w1 = (int)((PNum)wArr.Items[1]).L, w2 = (int)((PNum)wArr.Items[2]).L;
                PArr index = s.Dict.Get("Index") as PArr;
                List<int> secs = new List<int>();
                // /Index lists pairs of first number and count; without it one run covers 0 to
                // /Size-1.
                if (index != null) foreach (PdfObj o in index.Items) secs.Add((int)((PNum)o).L);
                else { secs.Add(0); secs.Add((int)((PNum)s.Dict.Get("Size")).L); }
                int pos = 0;
                for (int si = 0; si < secs.Count; si += 2)
                {
                    for (int i = 0; i < secs[si + 1]; i++)
                    {
                        // A zero-width first field means type 1, per the PDF rule.
                        long typ = w0 == 0 ? 1 : Field(d, pos, w0); pos += w0;
                        long a = Field(d, pos, w1); pos += w1;
                        long gen = Field(d, pos, w2); pos += w2;
                        int num = secs[si] + i;
                        // Skips numbers already known, unless the entry is free and was left by
                        // the very table passed in. With table = -1, free entries from classic
                        // tables stay untouched.
                        if (xref.ContainsKey(num) && (xref[num][0] != 0 || xref[num][1] != table)) continue;
                        if (typ == 1) xref[num] = new long[] { 1, a };
                        else if (typ == 2) xref[num] = new long[] { 2, a, gen };
                        else xref[num] = new long[] { 0, 0 };
                    }
                }
                return s.Dict;
            }
        }

        /// <summary>
        /// Reads w bytes as a big-endian integer. For example, bytes 0x01 0x2C with w=2 give 256+44
        /// = 300, and w=0 gives 0.
        /// </summary>
        private static long Field(byte[] d, int pos, int w)
        {
            long v = 0;
            for (int i = 0; i < w; i++) v = (v << 8) | d[pos + i];
            return v;
        }

        /// <summary>
        /// Lets the parser handle a /Length stored as an indirect reference by fetching that number
        /// object through Get.
        /// </summary>
        private long LengthOf(PdfObj o)
        {
            if (o is PNum) return ((PNum)o).L;
            if (o is PRef) return ((PNum)Get((PRef)o)).L;
            throw new PdfException("/Length invalid");
        }

        public PdfObj Resolve(PdfObj o) { return o is PRef ? Get((PRef)o) : o; }

        public PdfObj Get(PRef r)
        {
            PdfObj cached;
            if (cache.TryGetValue(r.Num, out cached)) return cached;
            long[] loc;
            // Unknown or free numbers resolve to the shared PNull instance instead of throwing.
            if (!xref.TryGetValue(r.Num, out loc) || loc[0] == 0) return PNull.I;
            PdfObj obj;
            if (loc[0] == 1) obj = new Parser(Data, (int)loc[1]).ReadIndirect(LengthOf);
            else
            {
                // For a compressed object, loc[1] is the number of the object stream. Its header
                // of N number/offset pairs is scanned for r.Num, and the offset is added to
                // /First.
                PStream os = (PStream)Get(new PRef((int)loc[1], 0));
                byte[] d = Decode(os);
                int n = (int)((PNum)os.Dict.Get("N")).L;
                int first = (int)((PNum)os.Dict.Get("First")).L;
                Parser hdr = new Parser(d, 0);
                int off = -1;
                for (int i = 0; i < n; i++)
                {
                    int num = (int)((PNum)hdr.Read()).L;
                    int objOff = (int)((PNum)hdr.Read()).L;
                    if (num == r.Num) off = objOff;
                }
                if (off < 0) return PNull.I;
                obj = new Parser(d, first + off).Read();
            }
            cache[r.Num] = obj;
            return obj;
        }

        public static byte[] Decode(PStream s)
        {
            PdfObj f = s.Dict.Get("Filter");
            if (f == null) return s.Data;
            string name = f is PName ? ((PName)f).V : (f is PArr && ((PArr)f).Items.Count == 1) ? ((PName)((PArr)f).Items[0]).V : null;
            if (name != "FlateDecode") throw new PdfException("Filtru PDF nesuportat: " + (name ?? "multiplu"));
            byte[] raw;
            // DeflateStream reads raw deflate data, so the two-byte zlib header is skipped.
            using (MemoryStream ms = new MemoryStream(s.Data, 2, s.Data.Length - 2))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream())
            { ds.CopyTo(outMs); raw = outMs.ToArray(); }
            PDict parms = s.Dict.Get("DecodeParms") as PDict;
            // Predictor values below 10 are returned undecoded; 10 and above are treated as PNG
            // row filters.
            if (parms == null || parms.Get("Predictor") == null || ((PNum)parms.Get("Predictor")).L < 10) return raw;
            int cols = parms.Get("Columns") == null ? 1 : (int)((PNum)parms.Get("Columns")).L;
            // Each row is one filter-type byte followed by Columns data bytes. With Columns 5, for
            // instance, each row takes 6 bytes and yields 5, and a trailing partial row is
            // dropped.
            int per = cols + 1;
            MemoryStream outP = new MemoryStream();
            byte[] prev = new byte[cols];
            for (int i = 0; i + per <= raw.Length; i += per)
            {
                int ft = raw[i];
                byte[] cur = new byte[cols];
                for (int j = 0; j < cols; j++)
                {
                    int c = raw[i + 1 + j];
                    int a = j > 0 ? cur[j - 1] : 0, bb = prev[j], cc = j > 0 ? prev[j - 1] : 0;
                    switch (ft)
                    {
                        case 0: cur[j] = (byte)c; break;
                        case 1: cur[j] = (byte)(c + a); break;
                        case 2: cur[j] = (byte)(c + bb); break;
                        case 3: cur[j] = (byte)(c + ((a + bb) >> 1)); break;
                        case 4:
                            int pp = a + bb - cc, pa = Math.Abs(pp - a), pb = Math.Abs(pp - bb), pc = Math.Abs(pp - cc);
                            // Paeth: picks the left, up or up-left neighbour closest to a+b-c,
                            // with ties going in that order.
                            cur[j] = (byte)(c + (pa <= pb && pa <= pc ? a : pb <= pc ? bb : cc)); break;
                        default: throw new PdfException("Predictor PNG necunoscut");
                    }
                }
                outP.Write(cur, 0, cols);
                prev = cur;
            }
            return outP.ToArray();
        }

        public PRef RootRef { get { return (PRef)Trailer.Get("Root"); } }

        // Prima pagină găsită în arborele de pagini
        public PRef FirstPageRef()
        {
            PDict root = (PDict)Get(RootRef);
            PRef node = root.Get("Pages") as PRef;
            // Descends through the first kid of each node, at most 64 levels, and throws if no
            // /Type /Page node is reached.
            for (int guard = 0; guard < 64; guard++)
            {
                PDict d = (PDict)Resolve(node);
                PName t = d.Get("Type") as PName;
                if (t != null && t.V == "Page") return node;
                PArr kids = (PArr)Resolve(d.Get("Kids"));
                node = (PRef)kids.Items[0]; // nod intern - intrăm în primul copil
            }
            throw new PdfException("Structura paginilor nu poate fi citită.");
        }
    }
}
