using System;
using System.Collections.Generic;

namespace ZenneLor
{
    // Un câmp AcroForm semnabil găsit în PDF
    internal class SigField
    {
        public PRef Ref;           // widget-ul (sau câmpul fuzionat widget+camp)
        public string Name;        // /T din dicționarul câmpului
        /// <summary>
        /// ToString adds 1, so an unbound field shows as "pagina 0".
        /// </summary>
        public int Page = -1;      // 0-based, -1 dacă nu e legat de nicio pagină
        public PRef PageRef;
        public double[] Rect;      // x1 y1 x2 y2 în sistemul paginii
        public bool Xfa;           // formular XFA
        public bool Signed;        // are deja /V
        public double W, H;
        public string LockAction; // /Lock din SigFieldLock, "All" = tot documentul
        public List<string> LockFields;

        /// <summary>
        /// Example output: "SignatureField1 | pagina 1 | 50 60 250 120 | liber".
        /// </summary>
        public override string ToString()
        {
            return (Xfa ? "[XFA] " : "") + Name + " | pagina " + (Page + 1) + " | "
                + (Rect == null ? "-" : string.Join(" ", Array.ConvertAll(Rect, x => x.ToString("0"))))
                + (Signed ? " | SEMNAT" : " | liber");
        }
    }
}
