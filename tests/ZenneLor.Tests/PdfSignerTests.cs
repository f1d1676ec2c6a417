/*
 * Signs sample files directly and checks the results. An xref-stream file gets a new field on its
 * first page and keeps its original bytes as a prefix. A second signature in another field leaves
 * the first one verifiable and carries a FieldMDP lock. An unknown or already signed field is
 * refused.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ZenneLor.Tests {
    public class PdfSignerTests {
        [Fact]
        public void XrefStreamFileGetsNewFieldOnFirstPage() {
            var pdf = Util.Data("flux.pdf");
            var signed = Util.Sign(pdf, null);
            Util.Verify(signed, 1);
            // An incremental update leaves every original byte in place.
            Assert.Equal(pdf, signed.Take(pdf.Length).ToArray());
            var doc = new PdfDoc(signed);
            Assert.True(doc.XrefIsStream);
            var f = Forms.SignatureFields(doc).Single();
            Assert.True(f.Signed);
            Assert.Equal(0, f.Page);
        }

        [Fact]
        public void SecondSignatureKeepsFirstValid() {
            var once = Util.Sign(Util.Data("doua-campuri.pdf"), "SignatureField1");
            var twice = Util.Sign(once, "SignatureField2", "Ștefan Țăranu");
            Util.Verify(twice, 2);
            var doc = new PdfDoc(twice);
            Assert.False(doc.XrefIsStream);
            Assert.True(Forms.SignatureFields(doc).All(f => f.Signed));
            // Only the bytes appended by the second signing are inspected, so these matches come
            // from the new signature alone.
            var text = Encoding.ASCII.GetString(twice, once.Length, twice.Length - once.Length);
            Assert.Contains("/Name <FEFF0218", text);
            Assert.Contains("/TransformMethod /FieldMDP /TransformParams <</Type /TransformParams /Action /Include /Fields [(SignatureField1)] /V /1.2", text);
        }

        [Fact]
        public void RefusesUnknownAndSignedField() {
            var pdf = Util.Data("doua-campuri.pdf");
            Assert.Contains("„Director”", Assert.Throws<PdfException>(() => Util.Sign(pdf, "Director")).Message);
            Assert.Contains("deja semnat", Assert.Throws<PdfException>(() => Util.Sign(Util.Sign(pdf, "SignatureField1"), "SignatureField1")).Message);
        }
    }
}
