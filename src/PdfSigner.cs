/*
 * Signs a PDF by appending an incremental update after the untouched original bytes. The update
 * holds a /Sig dictionary with placeholder /ByteRange and /Contents, the signed field or a new
 * invisible widget, the rewritten page, AcroForm or catalog, and a new xref section chained to the
 * old one through /Prev. Sign builds every object, Put writes each one and records its offset, and
 * WriteXref turns those offsets into a classic table or an xref stream, whichever the file's last
 * xref is. The real offsets are known only once the whole update is in memory, so Sign then
 * patches /ByteRange in place, signs everything outside /Contents and writes the CMS hex into the
 * reserved zeros.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZenneLor
{
    // Semnarea PDF: actualizare incrementală adăugată după octeții originali, cu /Sig ETSI.CAdES.detached
    internal static class PdfSigner
    {
        /// <summary>
        /// Code page 28591 maps each byte to exactly one char, so an index in a decoded string is
        /// also a byte offset in the file.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// With a null field a new invisible signature field is created. A named field must exist
        /// and be unsigned, or PdfException is thrown before anything is written.
        /// </summary>
        public static byte[] Sign(byte[] pdf, X509Certificate2 cert, X509Certificate2[] chain,
                                  string name, string reason, string field, AsymmetricAlgorithm key)
        {
            PdfDoc doc = new PdfDoc(pdf);
            // New objects are numbered upward from the document's current /Size, each taking
            // next++. The final value becomes the new trailer /Size.
            int next = doc.Size;
            SigField sf = null;
            if (field != null)
            {
                sf = Forms.All(doc).FirstOrDefault(f => f.Name == field);
                if (sf == null) throw new PdfException("Câmpul de semnătură „" + field + "” nu există în document.");
                if (sf.Signed) throw new PdfException("Câmpul de semnătură „" + field + "” este deja semnat.");
            }
            // One timestamp feeds both /M and the visible appearance, so the two always agree.
            DateTime now = DateTime.Now;

            // Spațiul pentru CMS: certificatele, plus semnătura și atributele.
            int room = 4096 + cert.RawData.Length + (chain == null ? 0 : chain.Sum(c => c.RawData.Length));
            PRef sigRef = new PRef(next++, 0);
            PDict sig = new PDict();
            sig.Set("Type", new PName("Sig"));
            sig.Set("Filter", new PName("Adobe.PPKLite"));
            sig.Set("SubFilter", new PName("ETSI.CAdES.detached"));
            PArr range = new PArr();
            range.Items.Add(new PNum("0"));
            // Each offset placeholder is ten zeros, so "[0 0000000000 0000000000 0000000000]" is
            // 36 characters wide. The real range, padded with spaces, later overwrites it without
            // shifting any byte.
            for (int i = 0; i < 3; i++) range.Items.Add(new PNum("0000000000"));
            sig.Set("ByteRange", range);
            // room bytes of CMS need room*2 hex digits. With a 1500-byte certificate and no chain,
            // room is 5596 and the placeholder holds 11192 zeros between the angle brackets.
            sig.Set("Contents", new PStr(Encoding.ASCII.GetBytes("<" + new string('0', room * 2) + ">")));
            // /M is written in UTC with a Z suffix, whatever the machine's time zone.
            sig.Set("M", Text("D:" + now.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
            sig.Set("Name", Text(name));
            if (!string.IsNullOrEmpty(reason)) sig.Set("Reason", Text(reason));
            // Only a field that carries a lock action gets a /Reference entry. Its Fields list is
            // copied as text strings when present.
            if (sf != null && sf.LockAction != null)
            {
                // Blocarea câmpului (SigFieldLock) devine transformarea FieldMDP a semnăturii.
                PDict tp = new PDict();
                tp.Set("Type", new PName("TransformParams"));
                tp.Set("Action", new PName(sf.LockAction));
                if (sf.LockFields != null)
                {
                    PArr lf = new PArr();
                    foreach (string f in sf.LockFields) lf.Items.Add(Text(f));
                    tp.Set("Fields", lf);
                }
                tp.Set("V", new PName("1.2"));
                PDict sr = new PDict();
                sr.Set("Type", new PName("SigRef"));
                sr.Set("TransformMethod", new PName("FieldMDP"));
                sr.Set("TransformParams", tp);
                sr.Set("Data", doc.RootRef);
                PArr refs = new PArr();
                refs.Items.Add(sr);
                sig.Set("Reference", refs);
            }

            MemoryStream ms = new MemoryStream();
            ms.Write(pdf, 0, pdf.Length);
            // Makes sure the first appended object starts on its own line even when the original
            // file has no trailing newline.
            if (pdf[pdf.Length - 1] != '\n') PdfWriter.Str(ms, "\n");
            List<long[]> xref = new List<long[]>();
            // Offset of the signature object. The later text searches start here, so a /ByteRange
            // or /Contents from an earlier signature is never matched.
            long sigAt = ms.Position;
            // The /Sig object is written before every other appended object, so the first match
            // after sigAt is its own placeholder.
            Put(ms, xref, sigRef, sig, null);

            PDict root = (PDict)doc.Get(doc.RootRef);
            PRef acroRef = root.Get("AcroForm") as PRef;
            // AcroForm may be indirect (acroRef is set), direct in the catalog, or absent; when
            // absent, an empty dictionary is started.
            PDict acro = doc.Resolve(root.Get("AcroForm")) as PDict ?? new PDict();
            // A field known by object number gets /V pointing to the signature and is rewritten
            // under its own number. A field without a Ref goes to the else branch, just like a
            // null field.
            if (sf != null && sf.Ref != null)
            {
                PDict fd = (PDict)doc.Get(sf.Ref);
                fd.Set("V", sigRef);
                // A visible appearance is built only when the field has positive width and height.
                // It takes the next object number and replaces /AP.
                if (sf.W > 0 && sf.H > 0)
                {
                    PRef apRef = new PRef(next++, 0);
                    Put(ms, xref, apRef, AppearanceDict(sf.W, sf.H), Appearance(sf.W, sf.H, name, reason, now));
                    PDict ap = new PDict();
                    ap.Set("N", apRef);
                    fd.Set("AP", ap);
                }
                Put(ms, xref, sf.Ref, fd, null);
            }
            else
            {
                // Câmp nou, invizibil, pe prima pagină.
                PRef pageRef = doc.FirstPageRef();
                // The widget is named "Semnatura" plus its object number. The name is unique
                // because that number is new.
                PRef wRef = new PRef(next++, 0);
                PDict wd = new PDict();
                wd.Set("Type", new PName("Annot"));
                wd.Set("Subtype", new PName("Widget"));
                wd.Set("FT", new PName("Sig"));
                wd.Set("T", Text("Semnatura" + wRef.Num));
                wd.Set("V", sigRef);
                // A zero-size rectangle keeps the widget invisible while it stays attached to the
                // first page.
                wd.Set("Rect", Nums(0, 0, 0, 0));
                wd.Set("P", pageRef);
                Put(ms, xref, wRef, wd, null);
                PDict page = (PDict)doc.Get(pageRef);
                // Append copies the page's existing annotations into a new direct array, even when
                // they were in an indirect array. The page is then rewritten under its own number.
                page.Set("Annots", Append(doc, page.Get("Annots"), wRef));
                Put(ms, xref, pageRef, page, null);
                acro.Set("Fields", Append(doc, acro.Get("Fields"), wRef));
            }
            // SigFlags 3 sets both SignaturesExist and AppendOnly.
            acro.Set("SigFlags", new PNum("3"));
            // A direct or newly created AcroForm lives inside the catalog, so in that case the
            // catalog itself is rewritten.
            if (acroRef != null) Put(ms, xref, acroRef, acro, null);
            else { root.Set("AcroForm", acro); Put(ms, xref, doc.RootRef, root, null); }

            WriteXref(ms, xref, doc, next);
            byte[] res = ms.ToArray();

            // /ByteRange acoperă tot fișierul, mai puțin /Contents <...>.
            string tail = Latin1.GetString(res, (int)sigAt, res.Length - (int)sigAt);
            // "/ByteRange [" has 12 characters, so +11 lands on the opening bracket, which is
            // where the new range text begins.
            int br = (int)sigAt + tail.IndexOf("/ByteRange [", StringComparison.Ordinal) + 11;
            // "/Contents <" has 11 characters, so +10 is the offset of '<'. This offset is the
            // second ByteRange number.
            int cStart = (int)sigAt + tail.IndexOf("/Contents <", StringComparison.Ordinal) + 10;
            // cEnd is just past '>'. With room 5596, cEnd = cStart + 11194, and the last two
            // numbers cover from there to the end of the file.
            int cEnd = cStart + room * 2 + 2;
            string brText = "[0 " + cStart + " " + cEnd + " " + (res.Length - cEnd) + "]";
            // Padding to 36 overwrites exactly the placeholder, so no offset already recorded in
            // the xref moves.
            Encoding.ASCII.GetBytes(brText.PadRight(36)).CopyTo(res, br);
            // The signed content is the file with the hex string and its brackets cut out, exactly
            // matching the range just written.
            byte[] content = new byte[res.Length - (cEnd - cStart)];
            Buffer.BlockCopy(res, 0, content, 0, cStart);
            Buffer.BlockCopy(res, cEnd, content, cStart, res.Length - cEnd);
            byte[] cms = Cms.SignDetached(content, cert, chain, key);
            // A CMS larger than the reservation would spill into the following bytes, so it is
            // refused instead.
            if (cms.Length > room) throw new PdfException("Semnătura nu încape în spațiul rezervat din PDF.");
            // Hex digits start right after '<'. The unused rest of the reservation stays as zeros.
            Encoding.ASCII.GetBytes(BitConverter.ToString(cms).Replace("-", "")).CopyTo(res, cStart + 1);
            return res;
        }

        /// <summary>
        /// Writes one indirect object and records its number, generation and start offset for the
        /// xref. A non-null stream also sets /Length on the dictionary, which must then be a PDict.
        /// </summary>
        private static void Put(MemoryStream ms, List<long[]> xref, PRef r, PdfObj o, byte[] stream)
        {
            // The offset is taken before the "obj" header, because that is where an xref entry
            // points.
            xref.Add(new long[] { r.Num, r.Gen, ms.Position });
            if (stream != null) ((PDict)o).Set("Length", new PNum(stream.Length.ToString(CultureInfo.InvariantCulture)));
            PdfWriter.Str(ms, r.Num + " " + r.Gen + " obj\n");
            PdfWriter.Obj(ms, o);
            if (stream != null) { PdfWriter.Str(ms, "\nstream\n"); ms.Write(stream, 0, stream.Length); PdfWriter.Str(ms, "\nendstream"); }
            PdfWriter.Str(ms, "\nendobj\n");
        }

        // Tabel xref clasic + trailer, sau flux xref dacă ultimul xref al fișierului e flux.
        private static void WriteXref(MemoryStream ms, List<long[]> xref, PdfDoc doc, int next)
        {
            PDict tr = new PDict();
            // An xref stream is itself an object, so it takes the next number and lists its own
            // offset.
            PRef xrefRef = doc.XrefIsStream ? new PRef(next++, 0) : null;
            long at = ms.Position;
            if (xrefRef != null) xref.Add(new long[] { xrefRef.Num, 0, at });
            // Sorting by object number lets runs of consecutive numbers form subsections.
            xref.Sort((a, b) => a[0].CompareTo(b[0]));
            // Subsecțiuni de numere consecutive: perechi „primul număr, câte”.
            List<int> index = new List<int>();
            for (int i = 0; i < xref.Count; i++)
            {
                // A number one past the previous one extends the last count; any gap starts a new
                // pair. For example, objects 7, 12, 13 and 14 give [7 1 12 3].
                if (i > 0 && xref[i][0] == xref[i - 1][0] + 1) index[index.Count - 1]++;
                else { index.Add((int)xref[i][0]); index.Add(1); }
            }
            if (xrefRef != null)
            {
                tr.Set("Type", new PName("XRef"));
                PArr ix = new PArr();
                foreach (int v in index) ix.Items.Add(new PNum(v.ToString(CultureInfo.InvariantCulture)));
                tr.Set("Index", ix);
                // Each stream entry is 1 byte of type, 4 bytes of offset and 2 bytes of
                // generation.
                tr.Set("W", Nums(1, 4, 2));
            }
            // next already includes the xref stream's own number, so Size is one past the highest
            // number used.
            tr.Set("Size", new PNum(next.ToString(CultureInfo.InvariantCulture)));
            foreach (string k in new[] { "Root", "Info", "ID" })
                if (doc.Trailer.Get(k) != null) tr.Set(k, doc.Trailer.Get(k));
            // Prev chains to the previous xref, so readers still find the original objects.
            tr.Set("Prev", new PNum(doc.LastXref.ToString(CultureInfo.InvariantCulture)));
            if (xrefRef != null)
            {
                MemoryStream d = new MemoryStream();
                foreach (long[] e in xref)
                {
                    // Type 1 marks an in-use object at a byte offset. The offset and generation
                    // are written big-endian.
                    d.WriteByte(1);
                    for (int s = 24; s >= 0; s -= 8) d.WriteByte((byte)(e[2] >> s));
                    d.WriteByte((byte)(e[1] >> 8)); d.WriteByte((byte)e[1]);
                }
                // A fresh list is passed because this object's entry is already inside the stream
                // data.
                Put(ms, new List<long[]>(), xrefRef, tr, d.ToArray());
            }
            else
            {
                PdfWriter.Str(ms, "xref\n");
                int n = 0;
                for (int i = 0; i < index.Count; i += 2)
                {
                    PdfWriter.Str(ms, index[i] + " " + index[i + 1] + "\n");
                    // n walks the sorted entries in step with the subsection counts. Each classic
                    // entry is a 10-digit offset, a 5-digit generation and "n" with CR LF: exactly
                    // 20 bytes.
                    for (int j = 0; j < index[i + 1]; j++, n++)
                        PdfWriter.Str(ms, xref[n][2].ToString("D10") + " " + xref[n][1].ToString("D5") + " n\r\n");
                }
                PdfWriter.Str(ms, "trailer\n");
                PdfWriter.Obj(ms, tr);
                PdfWriter.Str(ms, "\n");
            }
            // startxref points at the xref stream object or at the "xref" keyword; both positions
            // were recorded as at.
            PdfWriter.Str(ms, "startxref\n" + at + "\n%%EOF\n");
        }

        /// <summary>
        /// Form XObject dictionary for the visible signature: a box of the field's size, with
        /// Helvetica as F1. Its content comes from Appearance.
        /// </summary>
        private static PDict AppearanceDict(double w, double h)
        {
            PDict font = new PDict();
            font.Set("Type", new PName("Font"));
            font.Set("Subtype", new PName("Type1"));
            font.Set("BaseFont", new PName("Helvetica"));
            PDict fonts = new PDict();
            fonts.Set("F1", font);
            PDict res = new PDict();
            res.Set("Font", fonts);
            PDict d = new PDict();
            d.Set("Type", new PName("XObject"));
            d.Set("Subtype", new PName("Form"));
            d.Set("BBox", Nums(0, 0, w, h));
            d.Set("Resources", res);
            return d;
        }

        // Numele semnatarului, data și motivul, în Helvetica, pe cât încap în căsuță.
        private static byte[] Appearance(double w, double h, string name, string reason, DateTime now)
        {
            List<string> lines = new List<string> { "Semnat de: " + name, "Data: " + now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) };
            if (!string.IsNullOrEmpty(reason)) lines.Add("Motiv: " + reason);
            // Font size is the smallest of 10, the size that fits all lines in the height at 1.2
            // leading, and the size that fits the longest line at about 0.55 em per character. For
            // a 144 by 36 box with three lines, the longest 20 chars: fs = min(10, 36/4, 140/11) =
            // 9.
            double fs = Math.Min(10, Math.Min(h / (lines.Count * 1.2 + 0.4), (w - 4) / (lines.Max(l => l.Length) * 0.55)));
            // Text starts 2 points from the left and about one line below the top. T* moves down
            // by the leading after each line.
            StringBuilder sb = new StringBuilder("BT /F1 " + N(fs) + " Tf " + N(fs * 1.2) + " TL 2 " + N(h - fs * 1.1) + " Td");
            foreach (string l in lines)
            {
                // Helvetica standard are doar ASCII sigur: diacriticele se scriu fără semne.
                string a = new string(l.Normalize(NormalizationForm.FormD).Where(c => c < 128).ToArray());
                sb.Append(" " + Literal(a) + " Tj T*");
            }
            return Encoding.ASCII.GetBytes(sb.Append(" ET").ToString());
        }

        // Șir text PDF: literal dacă e ASCII, altfel UTF-16BE hex cu FE FF.
        private static PStr Text(string s)
        {
            // Printable ASCII stays a readable literal. Anything else, such as a diacritic in the
            // signer's name, becomes UTF-16BE hex with the FE FF marker.
            if (s.All(c => c >= 32 && c < 127))
                return new PStr(Encoding.ASCII.GetBytes(Literal(s)));
            return new PStr(Encoding.ASCII.GetBytes("<FEFF" + BitConverter.ToString(Encoding.BigEndianUnicode.GetBytes(s)).Replace("-", "") + ">"));
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added before parentheses are not
        /// doubled.
        /// </summary>
        private static string Literal(string s) { return "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")"; }

        /// <summary>
        /// Returns a new direct array with the old items plus r. A null or non-array old value
        /// yields just [r].
        /// </summary>
        private static PArr Append(PdfDoc doc, PdfObj arr, PRef r)
        {
            PArr a = new PArr();
            PArr old = doc.Resolve(arr) as PArr;
            if (old != null) a.Items.AddRange(old.Items);
            a.Items.Add(r);
            return a;
        }

        private static PArr Nums(params double[] v)
        {
            PArr a = new PArr();
            foreach (double x in v) a.Items.Add(new PNum(N(x)));
            return a;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot, and at most two decimals are kept:
        /// 56.6929 prints as 56.69 and 10.0 as 10.
        /// </summary>
        private static string N(double x) { return x.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
