/*
 * Helpers shared by the tests. They read sample files stored beside the test binaries, launch the
 * built program under mono in test mode, sign with the test certificate from the user's store, and
 * check every signature in a PDF against its /ByteRange.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenneLor.Tests {
    // Fișierele de test, programul construit (rulat cu mono) și verificarea semnăturilor din PDF.
    static class Util {
        public static string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static byte[] Data(string name) { return File.ReadAllBytes(Path.Combine(Dir, "data", name)); }

        public static ProcessStartInfo Exe(params string[] args) {
            // Each argument is wrapped in double quotes, so values containing spaces reach the
            // program intact.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "ZenneLor.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            psi.EnvironmentVariables["ZENNELOR_TEST"] = "1";
            return psi;
        }
        public static string Run(params string[] args) {
            using (var p = Process.Start(Exe(args))) {
                var o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                // A non-zero exit code fails the calling test.
                Assert.Equal(0, p.ExitCode);
                return o;
            }
        }

        // Certificatul de test din magazinul utilizatorului, ca în modul test al programului.
        public static X509Certificate2 Cert() {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser); store.Open(OpenFlags.ReadOnly);
            // Takes the first certificate with a private key whose subject contains that CN. First
            // throws when none is installed.
            return store.Certificates.Cast<X509Certificate2>().First(c => c.HasPrivateKey && c.Subject.Contains("CN=Test JALDALIX"));
        }
        public static byte[] Sign(byte[] pdf, string field, string name = "Test JALDALIX Director") {
            // An empty chain is passed, so the space reserved in the PDF covers only the signer's
            // certificate.
            return PdfSigner.Sign(pdf, Cert(), new X509Certificate2[0], name, "Test", field, null);
        }

        // Fiecare semnătură: CMS-ul din /Contents verifică octeții din /ByteRange.
        public static void Verify(byte[] pdf, int count) {
            var s = Encoding.GetEncoding(28591).GetString(pdf);
            // Every signature in the file is checked, and their number must equal count.
            var ranges = Regex.Matches(s, @"/ByteRange \[0 (\d+) (\d+) (\d+)\]");
            Assert.Equal(count, ranges.Count);
            foreach (Match m in ranges) {
                int b = int.Parse(m.Groups[1].Value), c = int.Parse(m.Groups[2].Value), d = int.Parse(m.Groups[3].Value);
                var content = pdf.Take(b).Concat(pdf.Skip(c).Take(d)).ToArray();
                // The angle brackets are skipped: the hex runs from b+1 up to just before c-1.
                var hex = s.Substring(b + 1, c - b - 2);
                var der = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                // The hex still carries zero padding, so the DER length is read from its header,
                // assuming the long form with der[1] & 0x7F length bytes. For example, 0x82 means
                // the next two bytes give the body length, and only 2 + n + len bytes are decoded.
                int n = der[1] & 0x7F, len = 0;
                for (var i = 0; i < n; i++) len = (len << 8) | der[2 + i];
                var cms = new SignedCms(new ContentInfo(content), true);
                cms.Decode(der.Take(2 + n + len).ToArray());
                // true checks only the signature value and skips certificate chain validation.
                cms.CheckSignature(true);
            }
            // The file must end with the last update's %%EOF followed by a newline.
            Assert.EndsWith("%%EOF\n", s);
        }
    }
}
