/*
 * Checks that remote signing counts as enabled only when its flag file holds 1, with a trailing
 * newline tolerated. Whatever flag file existed before is restored.
 */
using System.IO;
using Xunit;

namespace ZenneLor.Tests {
    public class RemoteTests {
        [Fact]
        public void EnabledOnlyWhenFlagFileHoldsOne() {
            var flag = Path.Combine(Remote.Dir, "aprobare-telefon.txt");
            var old = File.Exists(flag) ? File.ReadAllText(flag) : null;
            Directory.CreateDirectory(Remote.Dir);
            try {
                File.WriteAllText(flag, "1\r\n");
                Assert.True(Remote.Enabled);
                File.WriteAllText(flag, "true");
                Assert.False(Remote.Enabled);
                File.Delete(flag);
                Assert.False(Remote.Enabled);
            } finally {
                // Puts back the user's previous flag, or removes the one the test created.
                if (old != null) File.WriteAllText(flag, old); else File.Delete(flag);
            }
        }
    }
}
