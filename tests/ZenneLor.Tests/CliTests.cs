using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenneLor.Tests {
    // Comenzile programului, rulate ca un utilizator: mono ZenneLor.exe ..., în modul test.
    public class CliTests {
        [Fact]
        public void ListPrintsTestCertificate() {
            var o = Util.Run("--list");
            Assert.Contains("Test JALDALIX Director | Test JALDALIX Director | până la ", o);
            Assert.EndsWith("(gata)", o.TrimEnd());
        }

        [Fact]
        public void SignWritesValidSignatureIntoField() {
            var output = Path.GetTempFileName();
            Assert.Contains("Semnat cu Test JALDALIX", Util.Run("--sign", Path.Combine(Util.Dir, "data", "doua-campuri.pdf"), output, "", "SignatureField1"));
            var signed = File.ReadAllBytes(output);
            Util.Verify(signed, 1);
            Assert.True(Forms.SignatureFields(new PdfDoc(signed)).Single(f => f.Name == "SignatureField1").Signed);
        }

        [Fact]
        public void FieldsPrintsPagesSizesLockAndSignedState() {
            var input = Path.GetTempFileName();
            File.WriteAllBytes(input, Util.Sign(Util.Data("doua-campuri.pdf"), "SignatureField1"));
            Assert.Equal(new[] {
                "XFA: nu | pagini: 2 | xref: clasic",
                "SignatureField1 | pagina 1 | 50 600 250 660 | SEMNAT | desen 200x60pt | blocare - ",
                "SignatureField2 | pagina 2 | 300 600 500 660 | liber | desen 200x60pt | blocare Include SignatureField1" },
                Util.Run("--fields", input).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // Fișier hibrid: câmpul stă într-un flux de obiecte, dat doar de /XRefStm (tabelul îl are liber);
            // numele (C\342mp\040nr\0562) are un octet Latin-1 brut și escape-uri octale.
            Assert.StartsWith("Câmp nr.2 | pagina 1 | 50 600 250 660 | liber", Util.Run("--fields", Path.Combine(Util.Dir, "data", "hibrid.pdf")).Split('\n')[1]);
        }
    }
}
