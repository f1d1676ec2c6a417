/*
 * Runs either as a command-line tool or as a tray-resident loopback HTTP helper that signs PDFs
 * with a certificate whose key sits on a smart-card token. The command-line switches sign a file,
 * list token certificates, print a PDF's signature fields, or hand off to Remote.Child, and each
 * returns an exit code without starting the tray UI. Otherwise Main takes a single-instance mutex,
 * creates a hidden form whose thread owns every dialog and tray call, and starts Serve on a
 * background thread. Serve accepts connections, and Handle parses one request per connection,
 * rejects origins outside Origins, and dispatches to status, field listing, interactive signing
 * marshalled onto the UI thread, or PIN-based signing through Remote.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZenneLor {
  static class Program {
    const string VERSION = "1.1"; const int PORT = 47321;
    static Form ui;
    static NotifyIcon Tray;
    /// <summary>
    /// Handle compares the Origin header against this set by exact string match. Main may add
    /// entries from --origin= arguments, but only before the server thread starts; after that the
    /// set is only read.
    /// </summary>
    static readonly HashSet<string> Origins = new HashSet<string>{ "https://chat.scoala.example" };
    /// <summary>
    /// A request body is capped at 62914560 bytes, which decodes to at most that many characters,
    /// so this 100*1024*1024 limit never rejects an accepted base64 PDF.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer{ MaxJsonLength = 100*1024*1024 };

    [STAThread]
    static int Main(string[] args) {
      // Arguments are input path, output path, an optional thumbprint (absent or empty means the
      // newest certificate) and an optional field name. Exit code 2 means no matching certificate
      // and 1 means any exception.
      if(args.Length>=3 && args[0]=="--sign"){
        try{ var cs=Certs(); var c=cs.FirstOrDefault(x=> args.Length<4 || args[3]=="" || x.Thumbprint.Equals(args[3],StringComparison.OrdinalIgnoreCase));
          if(c==null){ Console.Error.WriteLine("Niciun certificat."); return 2; }
          File.WriteAllBytes(args[2], PdfSigner.Sign(File.ReadAllBytes(args[1]),c,Chain(c),Cn(c.Subject),"Test ZenneLor",args.Length>=5?args[4]:null,null));
          Console.WriteLine("Semnat cu "+Cn(c.Subject)); return 0;
        } catch(Exception ex){ Console.Error.WriteLine(ex); return 1; }
      }
      if(args.Length>=1 && args[0]=="--remote-child") return Remote.Child();
      // Prints diagnostics only: XFA presence, page count, xref kind, then each field with its
      // widget size in points and any lock action and locked fields.
      if(args.Length>=2 && args[0]=="--fields"){ var d=new PdfDoc(File.ReadAllBytes(args[1]));
        Console.WriteLine("XFA: "+(Forms.HasXfa(d)?"DA":"nu")+" | pagini: "+Forms.PageRefs(d).Count+" | xref: "+(d.XrefIsStream?"flux":"clasic"));
        foreach(var f in Forms.All(d)) Console.WriteLine(f+" | desen "+f.W.ToString("0")+"x"+f.H.ToString("0")+"pt | blocare "+(f.LockAction??"-")+" "+(f.LockFields==null?"":string.Join(",",f.LockFields)));
        return 0; }
      if(args.Length>=1 && args[0]=="--list"){ foreach(var c in Certs()) Console.WriteLine(Cn(c.Subject)+" | "+Cn(c.Issuer)+" | până la "+c.NotAfter.ToString("dd.MM.yyyy")); Console.WriteLine("(gata)"); return 0; }
      // This runs before the mutex and server start, so pool threads never see Origins change.
      foreach(var a in args) if(a.StartsWith("--origin=")) Origins.Add(a.Substring(9));
      // The mutex is requested as owned, so a second launch gets fresh == false and exits with a
      // message instead of starting another server.
      bool fresh; var mutex = new Mutex(true,"ZenneLor.Single",out fresh);
      if(!fresh){ MessageBox.Show("ZenneLor rulează deja.","ZenneLor"); return 0; }
      Application.EnableVisualStyles();
      // The form is never shown; it exists so that ui.Invoke and ui.BeginInvoke from pool threads
      // run their delegates on this thread, which Application.Run pumps.
      ui = new Form{ShowInTaskbar=false, WindowState=FormWindowState.Minimized, Visible=false};
      var uiHandle = ui.Handle;  // creează handle-ul acum, în firul UI
      Tray = new NotifyIcon{Icon=SystemIcons.Shield, Text="ZenneLor - pregătit", Visible=true};
      // Switching off is immediate, while switching on needs a Yes in a warning dialog whose
      // default button is No; both paths write to Remote.Log.
      MenuItem remoteItem = new MenuItem("Aprobare de pe telefon") { Checked = Remote.Enabled };
      remoteItem.Click += delegate {
        if (Remote.Enabled) { Remote.Enabled = false; remoteItem.Checked = false;
          Remote.Log("Aprobarea de pe telefon a fost OPRITĂ de pe calculator."); }
        else {
          var go = MessageBox.Show("Porniți aprobarea de pe telefon?\n\nTitularul tokenului va putea semna documente din aplicația JALDALIX Chat de pe telefonul lui, tastând PIN-ul acolo. PIN-ul ajunge criptat doar la acest calculator și nu se salvează.\n\nCondiții: tokenul rămâne introdus, acest calculator rămâne pornit, iar JALDALIX Chat Web rămâne deschis aici, conectat cu contul titularului.\n\nFolosiți-o doar pe un calculator la care nu au acces alte persoane. După 2 PIN-uri greșite se oprește singură.", "ZenneLor - aprobare de pe telefon", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
          if (go != DialogResult.Yes) return;
          Remote.Enabled = true; remoteItem.Checked = true;
          Remote.Log("Aprobarea de pe telefon a fost PORNITĂ de pe calculator."); } };
      Tray.ContextMenu = new ContextMenu(new[] {
        remoteItem,
        new MenuItem("Jurnalul semnărilor de la distanță", delegate { try { System.Diagnostics.Process.Start("notepad.exe", "\"" + Remote.LogFile + "\""); } catch {} }),
        new MenuItem("-"),
        new MenuItem("Ieșire", delegate { Tray.Visible=false; Application.Exit(); }) });
      // Re-reading Remote.Enabled on every popup keeps the check mark right even if the flag
      // changed without this menu.
      Tray.ContextMenu.Popup += delegate { remoteItem.Checked = Remote.Enabled; };
      new Thread(Serve){IsBackground=true}.Start();
      Application.Run();
      // Keeps the mutex reachable until Application.Run returns; if it were collected earlier,
      // ownership could be released and a second instance could start.
      GC.KeepAlive(mutex);
      return 0;
    }

    /// <summary>
    /// Returns the first CN= component with surrounding quotes removed, or the whole string when
    /// there is none. Example: "CN=Ion Pop, O=Firma" gives "Ion Pop".
    /// </summary>
    internal static string Cn(string dn) { foreach (string p in dn.Split(',')) { string x = p.Trim(); if (x.StartsWith("CN=")) return x.Substring(3).Trim('"'); } return dn; }

    /// <summary>
    /// Keeps certificates that have a private key and are currently valid, then either test-mode
    /// subjects or token-backed keys. Sorting by NotBefore descending puts the newest at index 0,
    /// which --sign, test autoconfirm and /sign-remote without certId all rely on.
    /// </summary>
    static List<X509Certificate2> Certs() {
      var list = new List<X509Certificate2>();
      var store = new X509Store(StoreName.My, StoreLocation.CurrentUser); store.Open(OpenFlags.ReadOnly);
      bool testMode = Environment.GetEnvironmentVariable("ZENNELOR_TEST")=="1";
      foreach(var c in store.Certificates){
        if(!c.HasPrivateKey || c.NotAfter<DateTime.Now || c.NotBefore>DateTime.Now) continue;
        if(testMode){ if(Cn(c.Subject).StartsWith("Test JALDALIX")) list.Add(c); continue; }  // mod test: doar certificatul de test
        // OnSmartCard runs first, so a key acquisition is attempted only for certificates whose
        // provider name looks like a smart-card provider.
        if(!OnSmartCard(c) || !KeyPresentSilently(c)) continue;  // doar tokenuri - fără PIN-ul Windows
        list.Add(c);
      }
      store.Close();
      return list.OrderByDescending(c=>c.NotBefore).ToList();
    }
    [DllImport("crypt32.dll",SetLastError=true)] static extern bool CertGetCertificateContextProperty(IntPtr ctx, uint prop, IntPtr data, ref uint size);
    internal const uint KEY_PROV_INFO = 2;
    [DllImport("crypt32.dll",SetLastError=true)] static extern bool CryptAcquireCertificatePrivateKey(IntPtr ctx, uint flags, IntPtr para, out IntPtr key, out uint keySpec, out bool callerFree);
    [DllImport("ncrypt.dll")] static extern int NCryptFreeObject(IntPtr h);
    [DllImport("advapi32.dll")] static extern bool CryptReleaseContext(IntPtr h, uint flags);
    /// <summary>
    /// Only whether the acquisition succeeds matters. When callerFree says this method owns the
    /// handle, it is released at once: with NCryptFreeObject for key spec 0xFFFFFFFF, otherwise
    /// with CryptReleaseContext.
    /// </summary>
    static bool KeyPresentSilently(X509Certificate2 c) {
      IntPtr hProv; uint spec; bool free;
      if(!CryptAcquireCertificatePrivateKey(c.Handle, 0x40|0x10000, IntPtr.Zero, out hProv, out spec, out free)) return false;
      if(free){ if(spec==0xFFFFFFFF) NCryptFreeObject(hProv); else CryptReleaseContext(hProv,0); }
      return true;
    }

    /// <summary>
    /// Reads the key-provider-info property twice, first with a null buffer to learn its size and
    /// then into an unmanaged buffer of that size. The provider-name pointer is the second pointer
    /// in that structure, hence offset IntPtr.Size. The finally block frees the buffer on every
    /// return.
    /// </summary>
    static bool OnSmartCard(X509Certificate2 c){
      uint size=0;
      if(!CertGetCertificateContextProperty(c.Handle,KEY_PROV_INFO,IntPtr.Zero,ref size)||size==0) return false;
      IntPtr ptr=Marshal.AllocHGlobal((int)size);
      try{
        if(!CertGetCertificateContextProperty(c.Handle,KEY_PROV_INFO,ptr,ref size)) return false;
        IntPtr provPtr=Marshal.ReadIntPtr(ptr,IntPtr.Size);
        string prov=Marshal.PtrToStringUni(provPtr)??"";
        return prov.IndexOf("Smart Card",StringComparison.OrdinalIgnoreCase)>=0;
      } finally { Marshal.FreeHGlobal(ptr); }
    }
    /// <summary>
    /// Revocation is not checked, so building the chain needs no network. Self-issued elements
    /// (Subject equal to Issuer) are dropped, leaving the leaf and any intermediates.
    /// </summary>
    internal static X509Certificate2[] Chain(X509Certificate2 c) { var ch = new X509Chain(); ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; ch.Build(c); return ch.ChainElements.Cast<X509ChainElement>().Select(e=>e.Certificate).Where(x=>x.Subject!=x.Issuer).ToArray(); }

    /// <summary>
    /// Listens on loopback only. Each client runs on the thread pool and is always closed in
    /// finally; exceptions are swallowed so one bad request never stops the accept loop.
    /// </summary>
    static void Serve() {
      var listener = new TcpListener(IPAddress.Loopback, PORT);
      listener.Start();
      while(true){ var client=listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_=>{ try{ Handle(client); }catch{} finally{ client.Close(); } }); }
    }

    /// <summary>
    /// Headers are read byte by byte up to the blank line, so no body bytes are consumed with them.
    /// The connection is dropped without a reply on EOF or once the header passes 32768 bytes.
    /// </summary>
    static void Handle(TcpClient client) {
      var ns = client.GetStream(); ns.ReadTimeout=30000;
      var head = new MemoryStream();
      while(true){ int b=ns.ReadByte(); if(b<0) return; head.WriteByte((byte)b);
        var hb=head.GetBuffer(); long n=head.Length;
        if(n>=4 && hb[n-4]==13&&hb[n-3]==10&&hb[n-2]==13&&hb[n-1]==10) break;
        if(n>32768) return; }
      var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None);
      var req = lines[0].Split(' ');
      string method = req[0]; string path = req.Length>1?req[1]:"/";
      var hdr = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
      // A header name is the text before the first colon; a repeated header overwrites the earlier
      // value.
      foreach(var l in lines.Skip(1)){ int i=l.IndexOf(':'); if(i>0) hdr[l.Substring(0,i).Trim()]=l.Substring(i+1).Trim(); }
      string origin; hdr.TryGetValue("Origin", out origin);
      // This check comes before the OPTIONS answer, so preflights also need an allowed origin. A
      // rejection is sent without CORS headers, so a page from another origin cannot read it.
      if(origin==null || !Origins.Contains(origin)){ Reply(ns,403,null,"{\"error\":\"origine nepermisă\"}"); return; }
      if(method=="OPTIONS"){ Reply(ns,204,origin,null); return; }
      int len=0; string cl;
      // A missing or unparsable Content-Length leaves len at 0, so the body is empty.
      if(hdr.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out len);
      // 62914560 bytes is 60 MiB; the check happens before the buffer is allocated.
      if(len>62914560){ Reply(ns,413,origin,"{\"error\":\"fișier prea mare\"}"); return; }
      var body = new byte[len]; int o=0;
      while(o<len){ int r=ns.Read(body,o,len-o); if(r<=0) return; o+=r; }

      if(method=="GET" && path=="/status"){
        // The id is the thumbprint, the same value /sign-remote accepts as certId.
        var list = Certs().Select(c=> new Dictionary<string,object>{{"id",c.Thumbprint},{"name",Cn(c.Subject)},{"issuer",Cn(c.Issuer)},{"notAfter",c.NotAfter.ToString("yyyy-MM-dd")}}).ToList();
        Reply(ns,200,origin,Json.Serialize(new Dictionary<string,object>{{"ok",true},{"version",VERSION},{"certs",list},{"remote",Remote.Enabled}}));
        return;
      }
      if(method=="POST" && path=="/sign"){
        var d = Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body));
          string n = Clean(d.ContainsKey("name") ? d["name"] as string : null,120) ?? "document.pdf";
          string rq = Clean(d.ContainsKey("requester") ? d["requester"] as string : null,120) ?? "";
          byte[] p = Convert.FromBase64String((string)d["pdf"]);
          // Only the first five bytes are checked here; deeper parsing happens later.
          if(p.Length < 5 || Encoding.ASCII.GetString(p,0,5)!="%PDF-"){ Reply(ns,400,origin,"{\"error\":\"nu este PDF\"}"); return; }
          byte[] result = null; string err = null;
          // Invoke blocks this pool thread until the delegate finishes on the UI thread, so result
          // and err are settled when read below. result stays null on every failure path.
          ui.Invoke(new Action(delegate {
            var certs = Certs();
            if(certs.Count==0){ err="Niciun certificat pe token. Introduceți tokenul și reîncercați."; return; }
            // With both test variables set, the dialog is skipped and the newest test certificate
            // signs the field named by a third variable.
            if(Environment.GetEnvironmentVariable("ZENNELOR_TEST")=="1" && Environment.GetEnvironmentVariable("ZENNELOR_AUTOCONFIRM")=="1"){ try{ result=PdfSigner.Sign(p,certs[0],Chain(certs[0]),Cn(certs[0].Subject),"Test automat",Environment.GetEnvironmentVariable("ZENNELOR_FIELD"),null); }catch(Exception e){ err="Semnarea nu a reușit: "+e.Message; } return; }
            // Parsing happens before the dialog, so an unreadable PDF is reported without
            // prompting, and only unsigned fields are offered.
            List<SigField> free; try{ free = Forms.All(new PdfDoc(p)).Where(f=>!f.Signed).ToList(); }catch(Exception e){ err="PDF-ul nu poate fi citit: "+e.Message; return; }
            var dlg = new ConfirmForm(n, rq, certs, Cn, free);
            if(dlg.ShowDialog()!=DialogResult.OK){ err="Semnarea a fost refuzată."; return; }
            try{ result=PdfSigner.Sign(p,dlg.Chosen,Chain(dlg.Chosen),Cn(dlg.Chosen.Subject),dlg.Reason,dlg.Field,null); }catch(Exception e){ err="Semnarea nu a reușit: "+e.Message; }
          }));
          // Every failure, including a refusal in the dialog, is reported as 409 with err as the
          // message.
          if(result==null){ Reply(ns,409,origin,Json.Serialize(new Dictionary<string,object>{{"error",err}})); return; }
          Reply(ns,200,origin,Json.Serialize(new Dictionary<string,object>{{"pdf",Convert.ToBase64String(result)}}));
        return;
      }
      if(method=="POST" && path=="/fields"){
        var d = Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body));
        var free = new List<object>();
        try{
          foreach(var f in Forms.All(new PdfDoc(Convert.FromBase64String((string)d["pdf"])))) if(!f.Signed) free.Add(f.Name);
        } catch(Exception e){ Reply(ns,400,origin,Json.Serialize(new Dictionary<string,object>{{"error","PDF-ul nu poate fi citit: "+e.Message}})); return; }
        Reply(ns,200,origin,Json.Serialize(new Dictionary<string,object>{{"fields",free}}));
        return;
      }
      if(method=="POST" && path=="/sign-remote"){
        // Checked before the body is parsed, so while the feature is off a PIN is never read.
        if(!Remote.Enabled){ Reply(ns,403,origin,Json.Serialize(new Dictionary<string,object>{{"error","Aprobarea de pe telefon nu este pornită în ZenneLor pe calculator (meniul pictogramei cu scut)."}})); return; }
        var d = Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body));
          string n = Clean(d.ContainsKey("name") ? d["name"] as string : null,120) ?? "document.pdf";
          string rq = Clean(d.ContainsKey("requester") ? d["requester"] as string : null,120) ?? "";
          string field = d.ContainsKey("field") ? d["field"] as string : null;
          string pin = d.ContainsKey("pin") ? d["pin"] as string : null;
          string certId = d.ContainsKey("certId") ? d["certId"] as string : null;
          if(string.IsNullOrEmpty(pin) || pin.Length>64){ Reply(ns,400,origin,"{\"error\":\"PIN lipsă\"}"); return; }
          byte[] pdf = Convert.FromBase64String((string)d["pdf"]);
          if(pdf.Length<5 || Encoding.ASCII.GetString(pdf,0,5)!="%PDF-"){ Reply(ns,400,origin,"{\"error\":\"nu este PDF\"}"); return; }
          var certs = Certs();
          // A null certId selects the newest certificate; a certId matching no thumbprint yields
          // null and a 409.
          var cert = certs.FirstOrDefault(c=> certId==null || c.Thumbprint.Equals(certId,StringComparison.OrdinalIgnoreCase));
          if(cert==null){ Reply(ns,409,origin,Json.Serialize(new Dictionary<string,object>{{"error","Niciun certificat pe token - tokenul nu este introdus în calculator."}})); return; }
          Remote.Result res = Remote.Sign(pdf, cert, field, pin, n, rq); pin = null;
          if(res.Pdf==null){
            // BeginInvoke does not wait for the balloon, so the reply is not delayed by the UI
            // thread.
            if(Tray!=null && res.Disabled) ui.BeginInvoke(new Action(delegate { Tray.ShowBalloonTip(15000,"ZenneLor","Aprobarea de pe telefon a fost oprită: "+res.Error,ToolTipIcon.Warning); }));
            Reply(ns,409,origin,Json.Serialize(new Dictionary<string,object>{{"error",res.Error}})); return; }
          if(Tray!=null) ui.BeginInvoke(new Action(delegate { Tray.ShowBalloonTip(10000,"ZenneLor","Semnat de pe telefon: "+n,ToolTipIcon.Info); }));
          Reply(ns,200,origin,Json.Serialize(new Dictionary<string,object>{{"pdf",Convert.ToBase64String(res.Pdf)}}));
        return;
      }
      Reply(ns,404,origin,"{\"error\":\"necunoscut\"}");
    }

    /// <summary>
    /// Returns null for null or whitespace input, otherwise removes control characters, trims, and
    /// truncates to max. Example: "  a\nb  " gives "ab", and a 130-character name keeps its first
    /// 120.
    /// </summary>
    static string Clean(string s, int max) { if(String.IsNullOrWhiteSpace(s)) return null; var x = new string(s.Where(c=>!char.IsControl(c)).ToArray()).Trim(); return x.Length>max ? x.Substring(0,max) : x; }

    /// <summary>
    /// The reason phrase is a fixed "X" and Connection: close matches the
    /// one-request-per-connection handling. CORS headers echo the caller's exact origin and are
    /// omitted when origin is null; Content-Length is always sent, 0 when json is null as in the
    /// 204 preflight.
    /// </summary>
    static void Reply(NetworkStream ns, int code, string origin, string json) {
      var sb = new StringBuilder();
      sb.Append("HTTP/1.1 "+code+" X\r\nConnection: close\r\nCache-Control: no-store\r\n");
      if(origin!=null){ sb.Append("Access-Control-Allow-Origin: "+origin+"\r\nVary: Origin\r\n");
        sb.Append("Access-Control-Allow-Methods: GET, POST\r\nAccess-Control-Allow-Headers: Content-Type\r\n");
        sb.Append("Access-Control-Allow-Private-Network: true\r\n"); }
      var b = json==null ? new byte[0] : Encoding.UTF8.GetBytes(json);
      if(json!=null) sb.Append("Content-Type: application/json; charset=utf-8\r\n");
      sb.Append("Content-Length: "+b.Length+"\r\n\r\n");
      var h = Encoding.ASCII.GetBytes(sb.ToString());
      ns.Write(h,0,h.Length); ns.Write(b,0,b.Length);
    }
  }
}
