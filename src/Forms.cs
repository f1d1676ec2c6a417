/*
 * Finds the signature fields of a PDF. All picks XFA-derived fields when there are any, and
 * otherwise the AcroForm tree. SignatureFields walks /Fields recursively, building dotted full
 * names and passing /FT down to children. Each terminal /Sig field gets its rectangle, lock
 * settings and page. Pages come from PageRefs, which flattens the /Pages tree in document order so
 * that a list index is the page number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenneLor {
    // ---------------------------------------------------- detecție XFA
    internal static class Forms {
        public static bool HasXfa(PdfDoc doc) {
            var root = (PDict)doc.Get(doc.RootRef);
            var acro = doc.Resolve(root.Get("AcroForm")) as PDict;
            return acro != null && acro.Get("XFA") != null;
        }

        // ------------------------------------------------- AcroForm: câmpuri de semnătură
        internal static string Text(PdfObj o) {
            var s = o as PStr;
            if (s == null) return null;
            var raw = Encoding.GetEncoding(28591).GetString(s.Raw);        // literalii stocați intact; hex separat
            byte[] b;
            if (raw.StartsWith("<")) {
                var hex = raw.Trim('<', '>');
                b = new byte[hex.Length / 2];
                // Two hex digits make one byte: "<4142>" gives 41 42, which decodes to "AB".
                for (var i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            } else {
                // \n \r \t \b \f and \ddd (octal) give one char, a backslash before an end of line
                // joins the lines, and before any other char it is dropped.
                var escaped = Regex.Replace(raw.Substring(1, raw.Length - 2), @"\\([0-7]{1,3}|\r\n|.)", m => {
                    var e = m.Groups[1].Value;
                    // An octal escape is cut to one byte: \101 gives 65, which is 'A'.
                    if (e[0] >= '0' && e[0] <= '7') return ((char)(Convert.ToInt32(e, 8) & 0xFF)).ToString();
                    var k = "nrtbf\r\n".IndexOf(e[0]);
                    // Indexes 0 to 4 map to the control chars. CR, LF, or a CRLF captured as a
                    // whole returns empty, which joins the lines. Any other char is returned
                    // itself, so \( gives '('.
                    return k < 0 ? e : k < 5 ? "\n\r\t\b\f"[k].ToString() : "";
                }, RegexOptions.Singleline);
                b = Encoding.GetEncoding(28591).GetBytes(escaped);
            }
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            return Encoding.GetEncoding(28591).GetString(b);
        }

        public static List<SigField> SignatureFields(PdfDoc doc) {
            var res = new List<SigField>();
            var root = (PDict)doc.Get(doc.RootRef);
            var acro = doc.Resolve(root.Get("AcroForm")) as PDict;
            if (acro == null) return res;
            var fields = doc.Resolve(acro.Get("Fields")) as PArr;
            if (fields == null) return res;
            var pages = PageRefs(doc);
            foreach (var f in fields.Items) Walk(doc, f as PRef, null, null, res, pages);
            return res;
        }

        private static void Walk(PdfDoc doc, PRef r, string parentName, string inheritedFt,
                                 List<SigField> res, List<PRef> pages) {
            if (r == null) return;
            var d = doc.Get(r) as PDict;
            if (d == null) return;
            var name = Text(d.Get("T"));
            // Example: a parent named "form" and /T "sig1" give "form.sig1". A node with no /T
            // keeps its parent's name.
            var full = name == null ? parentName : (parentName == null ? name : parentName + "." + name);
            var ft = d.Get("FT") as PName;
            var ftVal = ft != null ? ft.V : inheritedFt;
            var kids = doc.Resolve(d.Get("Kids")) as PArr;
            // A node that has Kids but no /Subtype is an intermediate field, so the walk goes down
            // into it. A node with /Subtype is handled as a terminal.
            if (kids != null && kids.Items.Count > 0 && d.Get("Subtype") == null) {
                foreach (var k in kids.Items) Walk(doc, k as PRef, full, ftVal, res, pages);
                return;
            }
            if (ftVal != "Sig") return;                         // câmp butoane/text, etc.
            // Signed only checks that /V is present; its contents are not examined.
            var sf = new SigField { Ref = r, Name = full ?? "(fără nume)", Signed = d.Get("V") != null };
            var rect = doc.Resolve(d.Get("Rect")) as PArr;
            if (rect != null && rect.Items.Count == 4)
                sf.Rect = new double[] { Num(doc, rect.Items[0]), Num(doc, rect.Items[1]), Num(doc, rect.Items[2]), Num(doc, rect.Items[3]) };
            // Abs keeps the size positive when corners are given swapped: [100 50 20 10] gives W
            // 80 and H 40.
            if (sf.Rect != null) { sf.W = Math.Abs(sf.Rect[2] - sf.Rect[0]); sf.H = Math.Abs(sf.Rect[3] - sf.Rect[1]); }
            var lk = doc.Resolve(d.Get("Lock")) as PDict;
            if (lk != null) {
                var act = lk.Get("Action") as PName;
                sf.LockAction = act == null ? null : act.V;
                var lf = doc.Resolve(lk.Get("Fields")) as PArr;
                // Lock field names are decoded with Text, so an entry that is not a string adds
                // null.
                if (lf != null) { sf.LockFields = new List<string>(); foreach (var o in lf.Items) sf.LockFields.Add(Text(doc.Resolve(o))); }
            }
            var pRef = d.Get("P") as PRef;
            // On each page, a /P that matches by object number wins at once. Otherwise that page's
            // /Annots are scanned for this field's object number. If neither matches on any page,
            // Page and PageRef stay unset.
            for (var i = 0; i < pages.Count; i++) {
                if (pRef != null && pages[i].Num == pRef.Num) { sf.Page = i; sf.PageRef = pages[i]; break; }
                var page = (PDict)doc.Get(pages[i]);
                var annots = doc.Resolve(page.Get("Annots")) as PArr;
                if (annots == null) continue;
                foreach (var o in annots.Items) {
                    var ar = o as PRef;
                    if (ar != null && ar.Num == r.Num) { sf.Page = i; sf.PageRef = pages[i]; }
                }
                if (sf.PageRef != null) break;
            }
            res.Add(sf);
        }

        private static double Num(PdfDoc doc, PdfObj o) {
            var n = doc.Resolve(o) as PNum;
            // A missing or non-numeric value reads as 0. The invariant culture parses "12.5" the
            // same under any locale.
            return n == null ? 0 : double.Parse(n.Raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Câmpurile sursă: din XFA, dacă există, altfel din AcroForm clasic.
        public static List<SigField> All(PdfDoc doc) {
            if (HasXfa(doc)) {
                var x = XfaForms.SignatureFields(doc);
                // An XFA result with no fields falls back to the AcroForm walk.
                if (x.Count > 0) return x;
            }
            return SignatureFields(doc);
        }

        public static List<PRef> PageRefs(PdfDoc doc) {
            var res = new List<PRef>();
            var root = (PDict)doc.Get(doc.RootRef);
            Collect(doc, root.Get("Pages") as PRef, res, 0);
            return res;
        }

        private static void Collect(PdfDoc doc, PRef r, List<PRef> res, int depth) {
            // The depth cap of 32 bounds the recursion over nested /Kids; nodes below it are
            // skipped.
            if (r == null || depth > 32) return;
            var d = doc.Get(r) as PDict;
            if (d == null) return;
            var type = d.Get("Type") as PName;
            // A /Type /Page node is added as a leaf. Any other node descends into its /Kids in
            // order, so res follows document order.
            if (type != null && type.V == "Page") { res.Add(r); return; }
            var kids = doc.Resolve(d.Get("Kids")) as PArr;
            if (kids != null) {
                foreach (var k in kids.Items) Collect(doc, k as PRef, res, depth + 1);
            }
        }
    }
}
