/*
 * Signs a PDF with a hardware-token key by running the current executable again as a child
 * process. A flag file turns the feature on or off, and the code tries to keep the token from
 * being locked by wrong PINs. Sign holds a lock while it writes the PDF to a temporary folder and
 * sends a JSON request with the paths, thumbprint, field, PIN and name to the child's stdin. It
 * then maps the child's exit code: 0 is success, 3 is a wrong PIN, 4 is a blocked token, and
 * anything else is a failure. Child finds the certificate, opens its key with the PIN through CNG
 * or a legacy CSP, and signs. A wrong-PIN counter, also reset by the Enabled setter, turns the
 * flag off, and every outcome goes to a log capped at 500 lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenneLor
{
    static class Remote
    {
        /// <summary>
        /// Folder under per-user local application data that holds the flag file and the log; the
        /// Enabled setter and Log create it on demand.
        /// </summary>
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneLor");
        static string FlagFile { get { return Path.Combine(Dir, "aprobare-telefon.txt"); } }

        public static string LogFile { get { return Path.Combine(Dir, "jurnal-semnari-la-distanta.txt"); } }

        public static bool Enabled
        {
            // The flag is on only when the file exists and its trimmed text is exactly "1"; a
            // missing or unreadable file counts as off.
            get { try { return File.Exists(FlagFile) && File.ReadAllText(FlagFile).Trim() == "1"; } catch { return false; } }
            // Any write resets the wrong-PIN counter, so re-enabling gives two fresh attempts.
            // Write errors are swallowed, so a failed write leaves the old value on disk.
            set { try { Directory.CreateDirectory(Dir); File.WriteAllText(FlagFile, value ? "1" : "0"); failures = 0; } catch { } }
        }

        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
                var lines = File.ReadAllLines(LogFile, Encoding.UTF8);
                // The whole file is re-read after every append; at 501 lines the oldest line is
                // dropped so the newest 500 remain. Errors are ignored so logging never breaks
                // signing.
                if (lines.Length > 500) File.WriteAllLines(LogFile, lines.Skip(lines.Length - 500), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Serializes Sign calls so only one child uses the token at a time and failures is updated
        /// without races.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Counts wrong-PIN and blocked results since the last success or the last write to
        /// Enabled.
        /// </summary>
        static int failures;

        /// <summary>
        /// Pdf is set only on success, and Error holds a user-facing message otherwise. Disabled is
        /// true when this call switched the flag off.
        /// </summary>
        public class Result { public byte[] Pdf; public string Error; public bool Disabled; }

        public static Result Sign(byte[] pdf, X509Certificate2 cert, string field, string pin, string name, string requester)
        {
            lock (gate)
            {
                // The flag is checked inside the lock, so a disable made by the previous call
                // stops this one.
                if (!Enabled) return new Result { Error = "Aprobarea de pe telefon este oprită pe calculator." };
                // A unique folder per call avoids clashing with leftovers; the finally deletes it
                // together with both PDFs.
                string dir = Path.Combine(Path.GetTempPath(), "zennelor-" + Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(dir);
                string inFile = Path.Combine(dir, "in.pdf"), outFile = Path.Combine(dir, "out.pdf");
                try
                {
                    File.WriteAllBytes(inFile, pdf);
                    // The child is the same executable started with --remote-child; Child below
                    // reads the request it is sent.
                    var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--remote-child")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true,
                        StandardErrorEncoding = Encoding.UTF8,
                    };
                    // These keys must match the ones Child reads, and the PIN travels over stdin
                    // rather than on the command line.
                    var input = new Dictionary<string, object>
                    {
                        { "in", inFile }, { "out", outFile }, { "thumb", cert.Thumbprint },
                        { "field", field }, { "pin", pin }, { "name", name },
                    };
                    using (var p = Process.Start(psi))
                    {
                        // UTF-8 without a byte-order mark so the JSON starts at its first brace;
                        // closing the writer ends stdin so the child's ReadToEnd returns.
                        var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                        w.Write(new JavaScriptSerializer().Serialize(input));
                        w.Close();
                        // Reading stderr while waiting keeps the child from blocking on a full
                        // error pipe, and a child that hangs is killed after two minutes.
                        var errRead = p.StandardError.ReadToEndAsync();
                        if (!p.WaitForExit(120000))
                        {
                            try { p.Kill(); } catch { }
                            // On a timeout the counter is left unchanged and nothing is logged.
                            return new Result { Error = "Tokenul nu a răspuns la timp." };
                        }
                        string err = errRead.Result;
                        // Success needs both exit code 0 and an existing output file.
                        if (p.ExitCode == 0 && File.Exists(outFile))
                        {
                            failures = 0;
                            Log("SEMNAT  " + name + (string.IsNullOrEmpty(requester) ? "" : "  (cerut de " + requester + ")") + "  cu " + Program.Cn(cert.Subject) + (field == null ? "" : "  în " + field));
                            return new Result { Pdf = File.ReadAllBytes(outFile) };
                        }
                        if (p.ExitCode == 3 || p.ExitCode == 4)
                        {
                            failures++;
                            // Trace: the first wrong PIN sets failures to 1 and off stays false;
                            // the second sets 2, so off is true. Setting Enabled to false then
                            // resets failures to 0. Exit code 4 disables immediately.
                            bool off = p.ExitCode == 4 || failures >= 2;
                            Log((p.ExitCode == 4 ? "TOKEN BLOCAT" : "PIN GREȘIT") + "  " + name + (off ? "  -> aprobarea de pe telefon a fost oprită" : ""));
                            if (off) Enabled = false;
                            return new Result { Disabled = off, Error = p.ExitCode == 4
                                ? "Tokenul este blocat (prea multe PIN-uri greșite). Deblocați-l cu aplicația furnizorului."
                                : off ? "PIN greșit de două ori. Ca tokenul să nu se blocheze, aprobarea de pe telefon a fost oprită - reporniți-o de pe calculator."
                                : "PIN greșit. Atenție: după câteva PIN-uri greșite tokenul se blochează." };
                        }
                        // Every other outcome, including exit code 0 with no output file, reports
                        // the first line of the child's stderr.
                        Log("EȘUAT  " + name + "  " + FirstLine(err));
                        return new Result { Error = "Semnarea nu a reușit: " + FirstLine(err) };
                    }
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
            }
        }

        /// <summary>
        /// Empty input gives a fixed message; otherwise returns the first trimmed line, cut to 200
        /// characters.
        /// </summary>
        static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "eroare necunoscută";
            string l = s.Trim().Split('\n')[0].Trim();
            return l.Length > 200 ? l.Substring(0, 200) : l;
        }

        /// <summary>
        /// Returns the process exit code that Sign interprets: 0 when signed, 1 when the
        /// certificate is missing, or the code PinCode derives from any exception.
        /// </summary>
        public static int Child()
        {
            try
            {
                string raw;
                using (var r = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8)) raw = r.ReadToEnd();
                var input = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);

                string thumb = (string)input["thumb"];
                string pin = (string)input["pin"];
                // field may be absent or null, and as keeps it null; the casts for thumb and pin
                // throw if those keys are missing, which the catch handles.
                string field = input["field"] as string;
                X509Certificate2 cert = null;
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The thumbprint comparison ignores case, and if several certificates match, the
                // last one wins.
                foreach (var c in store.Certificates) if (c.Thumbprint.Equals(thumb, StringComparison.OrdinalIgnoreCase)) cert = c;
                store.Close();
                if (cert == null) { Console.Error.WriteLine("Certificatul nu mai este disponibil (tokenul a fost scos?)."); return 1; }

                using (AsymmetricAlgorithm key = KeyWithPin(cert, pin))
                {
                    byte[] pdf = File.ReadAllBytes((string)input["in"]);
                    byte[] signed = PdfSigner.Sign(pdf, cert, Program.Chain(cert), Program.Cn(cert.Subject),
                        "Aprobat de pe telefon", field, key);
                    File.WriteAllBytes((string)input["out"], signed);
                }
                return 0;
            }
            catch (Exception e)
            {
                int code = PinCode(e);
                // Sign shows the first line of this text to the user.
                Console.Error.WriteLine(code == 3 ? "PIN greșit" : code == 4 ? "token blocat" : e.Message);
                return code;
            }
        }

        /// <summary>
        /// Walks the exception and its inner exceptions, and the first match decides. At each level
        /// it checks for blocked wording (4), then specific HResults (3 or 4), then any
        /// case-sensitive PIN or case-insensitive incorrect text (3). If nothing matches, it
        /// returns 1.
        /// </summary>
        static int PinCode(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
            {
                uint hr = (uint)x.HResult;
                string m = x.Message ?? "";
                if (m.IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("blocat", StringComparison.OrdinalIgnoreCase) >= 0) return 4;
                if (hr == 0x8010006Bu || (hr == 0x80090027u && m.IndexOf("PIN", StringComparison.OrdinalIgnoreCase) >= 0)) return 3;
                if (hr == 0x8010006Cu) return 4;
                if (m.IndexOf("PIN", StringComparison.Ordinal) >= 0 || m.IndexOf("incorrect", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            }
            return 1;
        }

        /// <summary>
        /// Called twice: first with a null buffer to learn the size, then to fill an allocated
        /// buffer.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CertGetCertificateContextProperty(IntPtr ctx, uint prop, IntPtr data, ref uint size);

        /// <summary>
        /// Sequential Unicode layout that PtrToStructure fills from the key-provider property of
        /// the certificate context.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string Container;
            [MarshalAs(UnmanagedType.LPWStr)] public string Provider;
            public uint ProvType; public uint Flags; public uint ProvParamCount; public IntPtr ProvParams; public uint KeySpec;
        }

        static CRYPT_KEY_PROV_INFO ProvInfo(X509Certificate2 c)
        {
            uint sz = 0;
            // A failed call or a zero size means there is no provider information, reported as no
            // private key.
            if (!CertGetCertificateContextProperty(c.Handle, Program.KEY_PROV_INFO, IntPtr.Zero, ref sz) || sz == 0)
                throw new CryptographicException("Certificatul nu are cheie privată.");
            IntPtr p = Marshal.AllocHGlobal((int)sz);
            try
            {
                if (!CertGetCertificateContextProperty(c.Handle, Program.KEY_PROV_INFO, p, ref sz)) throw new CryptographicException("Certificatul nu are cheie privată.");
                // The structure and its strings are marshaled into managed memory before the
                // buffer is freed.
                return (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(p, typeof(CRYPT_KEY_PROV_INFO));
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        static AsymmetricAlgorithm KeyWithPin(X509Certificate2 cert, string pin)
        {
            var info = ProvInfo(cert);
            bool minidriver = (info.Provider ?? "").IndexOf("Smart Card", StringComparison.OrdinalIgnoreCase) >= 0;

            // Provider type 0 takes the CNG path; any other value is opened as a legacy CSP.
            if (info.ProvType == 0)
            {
                // Silent prevents a PIN dialog, and flag bit 0x20 selects the machine key store,
                // as mapped here.
                var opts = CngKeyOpenOptions.Silent | ((info.Flags & 0x20u) != 0 ? CngKeyOpenOptions.MachineKey : 0);
                var k = CngKey.Open(info.Container, new CngProvider(info.Provider), opts);
                // The PIN is set as UTF-16 with a terminating null. A failure is ignored unless
                // the provider name contains Smart Card, in which case it is rethrown for PinCode.
                try { k.SetProperty(new CngProperty("SmartCardPin", Encoding.Unicode.GetBytes(pin + "\0"), CngPropertyOptions.None)); }
                catch { if (minidriver) throw; }
                // RSA keys get RSACng; every other algorithm group is treated as ECDSA.
                return k.AlgorithmGroup == CngAlgorithmGroup.Rsa ? (AsymmetricAlgorithm)new RSACng(k) : new ECDsaCng(k);
            }

            var csp = new CspParameters((int)info.ProvType, info.Provider, info.Container)
            {
                KeyNumber = (int)(info.KeySpec == 0 ? 2u : info.KeySpec),
                Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt | ((info.Flags & 0x20u) != 0 ? CspProviderFlags.UseMachineKeyStore : 0),
                KeyPassword = new System.Security.SecureString(),
            };
            // With NoPrompt set, a wrong PIN surfaces as an exception rather than a dialog; the
            // CSP path always returns an RSA provider.
            foreach (char ch in pin) csp.KeyPassword.AppendChar(ch);
            csp.KeyPassword.MakeReadOnly();
            return new RSACryptoServiceProvider(csp);
        }
    }
}
