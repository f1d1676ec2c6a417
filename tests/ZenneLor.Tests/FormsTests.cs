/*
 * Checks that the XFA sample yields two signature fields with SOM names. Only the first is joined
 * to an AcroForm widget (Ref set, page 0); the second has no Ref and page -1. Template sizes given
 * in mm, cm, pt and bare inches are checked after conversion to points, rounded to whole numbers.
 */
using System.Linq;
using Xunit;

namespace ZenneLor.Tests {
    public class FormsTests {
        [Fact]
        public void XfaFieldsTakeSomNamesAndJoinTheirWidgets() {
            var doc = new PdfDoc(Util.Data("xfa.pdf"));
            // Widget-ul AcroForm își ia numele din părinții /Kids: form1[0] / #subform[0] / SignatureField1[0].
            Assert.Equal("form1[0].#subform[0].SignatureField1[0]", Forms.SignatureFields(doc).Single().Name);
            var x = Forms.All(doc);
            Assert.Equal(new[] { "form1[0].#subform[0].SignatureField1[0]", "form1[0].#subform[1].SignatureField2[0]" }, x.Select(f => f.Name));
            Assert.True(x.All(f => f.Xfa));
            Assert.NotNull(x[0].Ref);
            Assert.Equal(0, x[0].Page);
            Assert.Equal(227, x[0].W, 0);   // 80mm
            Assert.Equal(57, x[0].H, 0);    // 2cm
            Assert.Null(x[1].Ref);
            Assert.Equal(-1, x[1].Page);
            Assert.Equal(144, x[1].W, 0);   // 144pt
            Assert.Equal(36, x[1].H, 0);    // 0.5 = inch
        }
    }
}
