/*
 * Finds signature fields declared in an XFA template and gives them SOM names. Each one is joined
 * to the AcroForm widget of the same name, when there is one, so it keeps that widget's Ref and
 * page. SignatureFields locates the template packet and collects the widgets, Walk recurses
 * through subforms building names, and Len converts each field's w and h to points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZenneLor {
    // ---------------------------------------------------- XFA: câmpuri de semnătură din template
    internal static class XfaForms {
        public static List<SigField> SignatureFields(PdfDoc doc) {
            var res = new List<SigField>();
            var root = (PDict)doc.Get(doc.RootRef);
            var acro = doc.Resolve(root.Get("AcroForm")) as PDict;
            var xfa = acro == null ? null : doc.Resolve(acro.Get("XFA"));
            // Un singur flux (tot XDP-ul) sau perechi nume/flux, din care contează „template”.
            var packet = xfa as PStream;
            // XFA is either one stream holding the whole XDP or an array alternating names and
            // streams. When the array has several "template" pairs, the last one wins.
            var arr = xfa as PArr;
            if (arr != null)
                for (var i = 0; i + 1 < arr.Items.Count; i += 2)
                    if (Forms.Text(doc.Resolve(arr.Items[i])) == "template") packet = doc.Resolve(arr.Items[i + 1]) as PStream;
            if (packet == null) return res;
            var xml = new XmlDocument();
            xml.Load(new MemoryStream(PdfDoc.Decode(packet)));
            var template = xml.SelectSingleNode("//*[local-name()='template']");
            // A template-less XDP yields an empty list, not an error.
            if (template == null) return res;
            var widgets = new Dictionary<string, SigField>();
            // Widgets are keyed by full name, so a later duplicate name replaces an earlier one.
            foreach (var w in Forms.SignatureFields(doc)) widgets[w.Name] = w;
            Walk(template, null, res, widgets);
            return res;
        }

        // Calea SOM: subform-urile și câmpul, fiecare cu [index] între frații cu același nume,
        // un subform fără nume ca „#subform[n]”: form1[0].#subform[0].SignatureField1[0].
        private static void Walk(XmlNode parent, string path, List<SigField> res, Dictionary<string, SigField> widgets) {
            // Counts are kept per name among this parent's subform and field children only. For
            // example, the second unnamed subform becomes #subform[1].
            var seen = new Dictionary<string, int>();
            foreach (XmlNode c in parent.ChildNodes) {
                if (c.LocalName != "subform" && c.LocalName != "field") continue;
                var name = ((XmlElement)c).GetAttribute("name");
                if (name == "") name = "#" + c.LocalName;
                int n; seen.TryGetValue(name, out n); seen[name] = n + 1;
                var full = (path == null ? "" : path + ".") + name + "[" + n + "]";
                if (c.LocalName == "subform") { Walk(c, full, res, widgets); continue; }
                // Only fields whose ui element holds a signature element are kept; other fields
                // still take up an index.
                if (c.SelectSingleNode("*[local-name()='ui']/*[local-name()='signature']") == null) continue;
                SigField w;
                // A field with no matching widget gets a new SigField carrying only its name.
                var sf = widgets.TryGetValue(full, out w) ? w : new SigField { Name = full };
                sf.Xfa = true;
                sf.W = Len(((XmlElement)c).GetAttribute("w"));
                sf.H = Len(((XmlElement)c).GetAttribute("h"));
                res.Add(sf);
            }
        }

        // Măsura XFA în puncte: in, cm, mm, pt; un număr simplu e în inch.
        private static double Len(string m) {
            var x = Regex.Match(m, @"^\s*([-+]?[0-9.]+)\s*(in|cm|mm|pt)?\s*$");
            // An empty or unmatched measure gives 0, which Sign treats as having no visible
            // appearance.
            if (!x.Success) return 0;
            var v = double.Parse(x.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (x.Groups[2].Value) {
                case "pt": return v;
                case "cm": return v * 72 / 2.54;
                case "mm": return v * 72 / 25.4;
                // No unit means inches: 0.5 gives 36 points, and 80mm gives about 226.8.
                default: return v * 72;
            }
        }
    }
}
