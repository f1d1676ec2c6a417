/*
 * Runs the built program as a fixture and sends it HTTP requests from an allowed or a foreign
 * Origin. The tests check status, free-field listing, signing, and the refusal of remote signing.
 * Tray starts the process with automatic confirmation, a default field and a private data
 * directory, then waits for its port. Every test in HttpTests shares that one process, so anything
 * written into the data directory persists for later tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace ZenneLor.Tests {
    // Programul din tavă pornit o dată (sub Xvfb), în modul test cu confirmare automată.
    public class Tray : IDisposable {
        public const string Origin = "http://localhost:8080";
        /// <summary>
        /// The directory is unique per run, so the remote-signing flag file written by a test never
        /// touches the user's real data.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "zennelor-test-" + Guid.NewGuid().ToString("N"));
        readonly Process p;
        readonly HttpClient http = new HttpClient();

        public Tray() {
            var psi = Util.Exe("--origin=" + Origin);
            psi.EnvironmentVariables["ZENNELOR_AUTOCONFIRM"] = "1";
            psi.EnvironmentVariables["ZENNELOR_FIELD"] = "SignatureField1";
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Data;   // Remote.Dir
            p = Process.Start(psi);
            // Polls the listening port up to 100 times with 200 ms pauses, about 20 seconds,
            // before giving up.
            for (var i = 0; i < 100; i++) {
                try { new TcpClient("127.0.0.1", 47321).Close(); return; } catch (SocketException) { Thread.Sleep(200); }
            }
            throw new Exception("ZenneLor nu ascultă pe 47321");
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string origin, object body = null) {
            var req = new HttpRequestMessage(method, "http://127.0.0.1:47321" + path);
            req.Headers.Add("Origin", origin);
            if (body != null) req.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
            return http.SendAsync(req).Result;
        }

        public static Dictionary<string, object> Json(HttpResponseMessage r) {
            // MaxJsonLength is raised because a signed PDF returned as base64 can exceed the
            // serializer's default limit. JSON arrays come back as ArrayList and objects as
            // Dictionary.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(r.Content.ReadAsStringAsync().Result);
        }

        public void Dispose() {
            // Waiting for exit makes sure the process no longer uses the data directory before it
            // is deleted.
            p.Kill(); p.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    public class HttpTests : IClassFixture<Tray> {
        readonly Tray tray;
        public HttpTests(Tray tray) { this.tray = tray; }

        static Dictionary<string, object> Pdf(byte[] pdf) {
            return new Dictionary<string, object> { { "pdf", Convert.ToBase64String(pdf) }, { "name", "decizie.pdf" } };
        }

        [Fact]
        public void StatusListsCertificatesOnlyForKnownOrigin() {
            var r = tray.Send(HttpMethod.Get, "/status", Tray.Origin);
            var d = Tray.Json(r);
            Assert.Equal("1.1", d["version"]);
            Assert.Equal(false, d["remote"]);
            Assert.Equal("Test JALDALIX Director", ((Dictionary<string, object>)((ArrayList)d["certs"])[0])["name"]);
            // A foreign origin gets 403. A preflight OPTIONS from the known origin gets 204 and
            // has that origin echoed back.
            Assert.Equal(403, (int)tray.Send(HttpMethod.Get, "/status", "https://rau.example").StatusCode);
            r = tray.Send(HttpMethod.Options, "/sign", Tray.Origin);
            Assert.Equal(204, (int)r.StatusCode);
            Assert.Equal(Tray.Origin, r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public void FieldsReturnsFreeFieldNames() {
            // The first field is signed locally beforehand, so only the second one is reported
            // free.
            var r = tray.Send(HttpMethod.Post, "/fields", Tray.Origin, Pdf(Util.Sign(Util.Data("doua-campuri.pdf"), "SignatureField1")));
            Assert.Equal(new object[] { "SignatureField2" }, ((ArrayList)Tray.Json(r)["fields"]).ToArray());
        }

        [Fact]
        public void SignReturnsPdfSignedInField() {
            // Bytes that are not a PDF are rejected with 400.
            Assert.Equal(400, (int)tray.Send(HttpMethod.Post, "/sign", Tray.Origin, Pdf(Encoding.ASCII.GetBytes("nu e pdf"))).StatusCode);
            // The body names no field. The fixture set ZENNELOR_FIELD to SignatureField1, which is
            // the field checked as signed below.
            var r = tray.Send(HttpMethod.Post, "/sign", Tray.Origin, Pdf(Util.Data("doua-campuri.pdf")));
            var signed = Convert.FromBase64String((string)Tray.Json(r)["pdf"]);
            Util.Verify(signed, 1);
            Assert.True(Forms.SignatureFields(new PdfDoc(signed)).Single(f => f.Name == "SignatureField1").Signed);
        }

        [Fact]
        public void SignRemoteRefusedWhenOffOrWithoutPin() {
            var body = Pdf(Util.Data("doua-campuri.pdf"));
            Assert.Equal(403, (int)tray.Send(HttpMethod.Post, "/sign-remote", Tray.Origin, body).StatusCode);
            // Writing 1 to the flag file turns remote signing on, and it stays on for the rest of
            // the fixture's life.
            Directory.CreateDirectory(Path.Combine(tray.Data, "ZenneLor"));
            File.WriteAllText(Path.Combine(tray.Data, "ZenneLor", "aprobare-telefon.txt"), "1");
            var r = tray.Send(HttpMethod.Post, "/sign-remote", Tray.Origin, body);
            // With remote signing on, a body without a PIN is refused with 400 and that error
            // text.
            Assert.Equal(400, (int)r.StatusCode);
            Assert.Equal("PIN lipsă", Tray.Json(r)["error"]);
        }
    }
}
