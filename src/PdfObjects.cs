/*
 * Defines the in-memory PDF object kinds, a byte-based Parser that reads them from a position in
 * an array, and PdfWriter, which writes them back as bytes. Parser keeps string and number tokens
 * in their original text, so writing an object it read reproduces those tokens. Stream objects
 * come only from ReadIndirect, which needs a callback to learn the stream length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZenneLor
{
    // Obiecte PDF de bază
    internal abstract class PdfObj { }
    internal sealed class PNull : PdfObj { public static readonly PNull I = new PNull(); }
    internal sealed class PBool : PdfObj { public bool V; public PBool(bool v) { V = v; } }
    /// <summary>
    /// Raw keeps the token exactly as read. L parses it as a double and truncates toward zero, so
    /// "3.7" gives 3 and "-2.5" gives -2.
    /// </summary>
    internal sealed class PNum : PdfObj { public string Raw; public long L { get { return (long)double.Parse(Raw, CultureInfo.InvariantCulture); } } public PNum(string r) { Raw = r; } }
    internal sealed class PName : PdfObj { public string V; public PName(string v) { V = v; } }
    internal sealed class PStr : PdfObj { public byte[] Raw; public PStr(byte[] raw) { Raw = raw; } }
    internal sealed class PRef : PdfObj { public int Num, Gen; public PRef(int n, int g) { Num = n; Gen = g; } }
    internal sealed class PArr : PdfObj { public List<PdfObj> Items = new List<PdfObj>(); }
    internal sealed class PDict : PdfObj
    {
        /// <summary>
        /// A list instead of a map keeps key order for writing. Get returns the first match, and
        /// Set replaces it in place or appends.
        /// </summary>
        public List<KeyValuePair<string, PdfObj>> Items = new List<KeyValuePair<string, PdfObj>>();
        public PdfObj Get(string k) { foreach (var kv in Items) if (kv.Key == k) return kv.Value; return null; }
        public void Set(string k, PdfObj v)
        {
            for (int i = 0; i < Items.Count; i++) if (Items[i].Key == k) { Items[i] = new KeyValuePair<string, PdfObj>(k, v); return; }
            Items.Add(new KeyValuePair<string, PdfObj>(k, v));
        }
    }
    internal sealed class PStream : PdfObj { public PDict Dict; public byte[] Data; }

    internal class PdfException : Exception { public PdfException(string m) : base(m) { } }

    // Parser sintactic pentru obiecte PDF, bazat pe bytes
    internal class Parser
    {
        private readonly byte[] b;
        public int Pos;

        public Parser(byte[] data, int pos) { b = data; Pos = pos; }

        private static bool IsWs(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
        private static bool IsDelim(byte c) { return c == 40 || c == 41 || c == 60 || c == 62 || c == 91 || c == 93 || c == 123 || c == 125 || c == 47 || c == 37; }

        /// <summary>
        /// Skips whitespace bytes, and on byte 37 skips everything up to the next CR or LF.
        /// </summary>
        public void SkipWs()
        {
            while (Pos < b.Length)
            {
                if (IsWs(b[Pos])) Pos++;
                else if (b[Pos] == 37) { while (Pos < b.Length && b[Pos] != 10 && b[Pos] != 13) Pos++; }
                else break;
            }
        }

        private string Word()
        {
            int s = Pos;
            while (Pos < b.Length && !IsWs(b[Pos]) && !IsDelim(b[Pos])) Pos++;
            return Encoding.ASCII.GetString(b, s, Pos - s);
        }

        public PdfObj Read()
        {
            SkipWs();
            if (Pos >= b.Length) throw new PdfException("Sfârșit neașteptat");
            byte c = b[Pos];
            if (c == '/')
            {
                Pos++;
                return new PName(Word());
            }
            if (c == '[')
            {
                Pos++;
                PArr a = new PArr();
                while (true)
                {
                    SkipWs();
                    if (b[Pos] == ']') { Pos++; break; }
                    a.Items.Add(Read());
                }
                return a;
            }
            if (c == '<' && Pos + 1 < b.Length && b[Pos + 1] == '<')
            {
                Pos += 2;
                PDict d = new PDict();
                while (true)
                {
                    SkipWs();
                    if (b[Pos] == '>' && b[Pos + 1] == '>') { Pos += 2; break; }
                    PName k = Read() as PName;
                    if (k == null) throw new PdfException("Cheie de dicționar invalidă");
                    d.Items.Add(new KeyValuePair<string, PdfObj>(k.V, Read()));
                }
                return d;
            }
            // Hex strings keep their angle brackets, so the bytes are stored and written back
            // unchanged.
            if (c == '<')
            {
                int s = Pos; while (b[Pos] != '>') Pos++; Pos++;
                return new PStr(Sub(s, Pos));
            }
            if (c == '(')
            {
                // Copies the literal string with its parentheses. A backslash skips two bytes, so
                // escaped parentheses do not change the depth count.
                int s = Pos; int depth = 0;
                do
                {
                    if (b[Pos] == '\\') Pos += 2;
                    else { if (b[Pos] == '(') depth++; else if (b[Pos] == ')') depth--; Pos++; }
                } while (depth > 0);
                return new PStr(Sub(s, Pos));
            }
            string w = Word();
            if (w == "true") return new PBool(true);
            if (w == "false") return new PBool(false);
            if (w == "null") return PNull.I;
            if (w.Length == 0) throw new PdfException("Simbol PDF neașteptat la " + Pos);
            int save = Pos;
            int num;
            // A reference needs two unsigned integers followed by a standalone R. "12 0 R" gives
            // PRef(12,0). "12 0 obj" fails the R test, so Pos returns to just after "12", which is
            // read as PNum.
            if (int.TryParse(w, NumberStyles.None, CultureInfo.InvariantCulture, out num))
            {
                SkipWs();
                string w2 = Word(); int gen;
                // NumberStyles.None rejects signs and decimal points, so "-1" or "1.5" never start
                // a reference.
                if (int.TryParse(w2, NumberStyles.None, CultureInfo.InvariantCulture, out gen))
                {
                    SkipWs();
                    if (Pos < b.Length && b[Pos] == 'R' && (Pos + 1 >= b.Length || IsWs(b[Pos + 1]) || IsDelim(b[Pos + 1])))
                    { Pos++; return new PRef(num, gen); }
                }
                Pos = save;
            }
            return new PNum(w);
        }

        private byte[] Sub(int s, int e) { byte[] r = new byte[e - s]; Buffer.BlockCopy(b, s, r, 0, e - s); return r; }

        /// <summary>
        /// Expects "num gen obj" at Pos. The numbers are read and discarded, so the object is not
        /// checked against the number it was requested under.
        /// </summary>
        public PdfObj ReadIndirect(Func<PdfObj, long> lengthOf)
        {
            Read(); Read(); // numărul de obiect și generația
            SkipWs();
            string kw = Word();
            if (kw != "obj") throw new PdfException("Lipsește „obj”");
            PdfObj o = Read();
            SkipWs();
            int save = Pos;
            if (Pos + 6 <= b.Length && Encoding.ASCII.GetString(b, Pos, 6) == "stream")
            {
                Pos += 6;
                // Skips the end-of-line after "stream", which may be CR LF or LF alone, so the
                // data starts exactly at the first content byte.
                if (b[Pos] == 13) Pos++;
                if (b[Pos] == 10) Pos++;
                // Length is resolved by the caller's callback; a non-dictionary object followed by
                // "stream" fails the cast.
                long len = lengthOf(((PDict)o).Get("Length"));
                PStream s = new PStream { Dict = (PDict)o, Data = Sub(Pos, (int)(Pos + len)) };
                Pos += (int)len;
                return s;
            }
            // No stream keyword follows, so the position returns to just after the object.
            Pos = save;
            return o;
        }
    }

    // Scriere obiecte PDF
    internal static class PdfWriter
    {
        /// <summary>
        /// Writes arrays with single spaces between items and dictionaries as "/Key value " pairs.
        /// PStream is not handled and throws.
        /// </summary>
        public static void Obj(MemoryStream ms, PdfObj o)
        {
            if (o is PNull) Str(ms, "null");
            else if (o is PBool) Str(ms, ((PBool)o).V ? "true" : "false");
            else if (o is PNum) Str(ms, ((PNum)o).Raw);
            else if (o is PName) Str(ms, "/" + ((PName)o).V);
            else if (o is PStr) { byte[] d = ((PStr)o).Raw; ms.Write(d, 0, d.Length); }
            else if (o is PRef) Str(ms, ((PRef)o).Num + " " + ((PRef)o).Gen + " R");
            else if (o is PArr) { Str(ms, "["); bool f = true; foreach (PdfObj e in ((PArr)o).Items) { if (!f) Str(ms, " "); Obj(ms, e); f = false; } Str(ms, "]"); }
            else if (o is PDict) { Str(ms, "<<"); foreach (var kv in ((PDict)o).Items) { Str(ms, "/" + kv.Key + " "); Obj(ms, kv.Value); Str(ms, " "); } Str(ms, ">>"); }
            else throw new PdfException("Obiect de nescris");
        }

        /// <summary>
        /// Encoding.ASCII turns any non-ASCII character into '?', so names and numbers must be
        /// plain ASCII.
        /// </summary>
        public static void Str(MemoryStream ms, string s) { byte[] d = Encoding.ASCII.GetBytes(s); ms.Write(d, 0, d.Length); }
    }
}
