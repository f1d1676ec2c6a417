/*
 * Shows the person signing a modal dialog with the document name, an optional requester, a
 * certificate list, a choice of signature box and an optional reason. Nothing is returned by the
 * constructor: the results land in the public fields Chosen, Reason and Field, and only when the
 * dialog closes with OK. A caller therefore runs ShowDialog first and reads those fields only
 * after an OK result. The certificate list must hold at least one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Drawing;

namespace ZenneLor
{
    // Dialogul pe care-l vede cel care semnează: ce certificat folosește și, dacă
    // documentul are casete de semnătură, în care dintre ele se semnează
    // (de obicei Director la prima și Contabil la a doua).
    internal class ConfirmForm : Form
    {
        /// <summary>
        /// Full name of the chosen box taken from SigField.Name, or null when the last "whole
        /// document" item was picked or the dialog was not accepted.
        /// </summary>
        public string Field;      // numele câmpului casetei sau null
        public X509Certificate2 Chosen;
        public string Reason;      // motivul consemnat în semnătură, poate fi gol

        /// <summary>
        /// Keeps the last dot-separated segment and cuts any bracketed index. For example,
        /// "form1[0].SignatureField1[0]" gives "SignatureField1[0]", where '[' sits at 15, so the
        /// result is "SignatureField1". A '[' at position 0 is left in place.
        /// </summary>
        private static string Short(string som) {
            string n = som.Split('.').Last();
            int i = n.IndexOf('[');
            return i > 0 ? n.Substring(0, i) : n;
        }

        public ConfirmForm(string name, string requester, List<X509Certificate2> certs, Func<string, string> cn,
                           List<SigField> fields)
        {
            Text = "ZenneLor - confirmați semnarea";
            Width = 560; Height = 370; StartPosition = FormStartPosition.CenterScreen;
            TopMost = true; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            var f = new Font("Segoe UI", 10);
            Controls.Add(new Label { Text = "Semnați electronic documentul:", Left = 16, Top = 14, Width = 520, Font = f });
            Controls.Add(new Label { Text = name, Left = 16, Top = 38, Width = 520, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
            if (!string.IsNullOrEmpty(requester))
                Controls.Add(new Label { Text = "Cerut de: " + requester, Left = 16, Top = 64, Width = 520, Font = f });
            Controls.Add(new Label { Text = "Certificat:", Left = 16, Top = 98, Width = 100, Font = f });
            var combo = new ComboBox { Left = 120, Top = 94, Width = 410, DropDownStyle = ComboBoxStyle.DropDownList, Font = f };
            // Each item is built from the subject and issuer as formatted by the caller's cn
            // function, plus the expiry date, so item i corresponds to certs[i].
            foreach (var c in certs) combo.Items.Add(cn(c.Subject) + "  (" + cn(c.Issuer) + ", până la " + c.NotAfter.ToString("dd.MM.yyyy") + ")");
            // Throws when certs is empty, so at least one certificate is a precondition.
            combo.SelectedIndex = 0;
            Controls.Add(combo);

            // Casetele din PDF (SignatureField1 = Director, SignatureField2 = Contabil).
            Controls.Add(new Label { Text = "Semnați în:", Left = 16, Top = 136, Width = 100, Font = f });
            var place = new ComboBox { Left = 120, Top = 132, Width = 410, DropDownStyle = ComboBoxStyle.DropDownList, Font = f };
            foreach (var fld in fields)
                place.Items.Add(Short(fld.Name) + (fld.Name.Contains("SignatureField1") ? "  (de obicei: director / ordonator)" :
                    fld.Name.Contains("SignatureField2") ? "  (de obicei: contabil)" : ""));
            // Always appended after the boxes, so its index equals fields.Count. The closing
            // handler relies on this to map it to a null Field.
            place.Items.Add(fields.Count == 0 ? "Semnătură pe tot documentul" : "Fără căsuță - semnătură pe tot documentul");
            // Dacă subiectul certificatului are rolul Director, se pune implicit pe prima căsuță, altfel pe ultima
            bool directorCert = certs.Count > 0 && System.Text.RegularExpressions.Regex.IsMatch(certs[0].Subject,
                "(^|,\\s*)(T|title|OID\\.2\\.5\\.4\\.12)=\"?Director", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // With two boxes the items are 0, 1 and 2 (whole document). A Director certificate
            // defaults to 0, any other to 1, the last box. With no boxes the only item, 0, is
            // chosen.
            place.SelectedIndex = fields.Count == 0 ? 0 : directorCert ? 0 : fields.Count - 1;
            // Without boxes the single whole-document item is fixed, so the list cannot be
            // changed.
            place.Enabled = fields.Count > 0;
            Controls.Add(place);

            Controls.Add(new Label { Text = "Motiv (opțional):", Left = 16, Top = 174, Width = 120, Font = f });
            var motiv = new TextBox { Left = 140, Top = 170, Width = 390, Font = f,
                MaxLength = 100 };
            Controls.Add(motiv);

            Controls.Add(new Label {
                Text = "Semnătura are valoarea semnăturii olografe. Verificați documentul înainte de a semna.\nPIN-ul tokenului îl cere Windows în fereastra următoare.",
                Left = 16, Top = 210, Width = 520, Height = 44, Font = new Font("Segoe UI", 9), ForeColor = Color.DimGray });
            var ok = new Button { Text = "Semnează", Left = 330, Top = 274, Width = 95, Height = 32, DialogResult = DialogResult.OK, Font = f };
            var no = new Button { Text = "Refuză", Left = 435, Top = 274, Width = 95, Height = 32, DialogResult = DialogResult.Cancel, Font = f };
            Controls.Add(ok); Controls.Add(no);
            AcceptButton = ok; CancelButton = no;
            // Copies the selections while the controls still exist. A Cancel or window close
            // leaves Chosen, Reason and Field at their defaults.
            FormClosing += delegate {
                if (DialogResult == DialogResult.OK) {
                    Chosen = certs[combo.SelectedIndex];
                    // Trimmed, so a reason made only of spaces becomes empty.
                    Reason = motiv.Text.Trim();
                    Field = place.SelectedIndex < fields.Count ? fields[place.SelectedIndex].Name : null;
                }
            };
        }
    }
}
