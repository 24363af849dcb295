/*
 * Opens an invoice form page in a Chromium app window and, for the first instance in a session,
 * runs a small HTTP helper on loopback that the page calls to hand off emails to Outlook,
 * Thunderbird or the default .eml handler. Main finds index.html next to the EXE or unpacks an
 * embedded copy, then uses a named mutex to decide whether this process owns the helper. The
 * owning process creates a random token, binds a listener and writes "port:token" to a state file;
 * later launches read that file instead. Both pass the pair to the page in the URL fragment.
 * Handle checks Host and Origin, serves the page on GET and answers token-checked POST /ping and
 * /mail with JSON. Mail writes files under a temporary Versand folder and starts the chosen mail
 * program.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;

// --------------------------------------------------------------------------
// E-Rechnung - Startprogramm mit Hilfsprogramm.
//
// Starten:   Dieses Programm sitzt im selben Ordner wie index.html.
//            Doppelklick bei dieser EXE genügt.
//
// Bauen:     csc /nologo /target:winexe /optimize+ /reference:System.Web.Extensions.dll /out:"E-Rechnung.exe" ERechnungStart.cs
// --------------------------------------------------------------------------

internal static class ERechnungStart
{
    // ------------------ Teil 1: Starter --------------------
    const string MutexName = "Local\\ERechnungHelper_v1";
    /// <summary>
    /// State file inside StateDir holding "port:token" of the running helper, so later launches can
    /// find it.
    /// </summary>
    const string StateName = "helper.txt";
    /// <summary>
    /// Per-user folder under local application data that holds the state file and the unpacked
    /// page.
    /// </summary>
    static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "E-Rechnung");
    static readonly string StateFile = Path.Combine(StateDir, StateName);
    /// <summary>
    /// Each /mail request gets a timestamped subfolder here. CleanSendDir removes subfolders older
    /// than 14 days when a helper starts.
    /// </summary>
    static readonly string SendDir = Path.Combine(Path.GetTempPath(), "E-Rechnung", "Versand");
    /// <summary>
    /// Tried first by StartHelper. If binding fails, an OS-chosen port is used, so callers must
    /// take the real port from the state file or the URL fragment.
    /// </summary>
    const int PreferredPort = 47321;

    /// <summary>
    /// Manifest resource name read by ExtractEmbeddedPage. A null stream means no embedded copy,
    /// and Main then shows the missing-file error.
    /// </summary>
    const string PageResource = "ERechnung.index.html";

    /// <summary>
    /// Windows Forms message boxes and Application.Run need the main thread in a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // BaseDirectory is the EXE's folder, not the working directory, so shortcuts with another
        // start folder still find the neighbouring page.
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string page = Path.Combine(here, "index.html");

        // Liegt keine index.html neben der EXE, wird die eingebaute Seite
        // ausgepackt und verwendet.
        if (!File.Exists(page)) {
            string embedded = null;
            // Extraction errors are ignored; the File.Exists check below then reports the missing
            // page.
            try { embedded = ExtractEmbeddedPage(); } catch (Exception) { }
            if (embedded != null) page = embedded;
        }
        if (!File.Exists(page)) {
            MessageBox.Show(
                "Die Datei index.html wurde nicht gefunden.\n\n" +
                "E-Rechnung.exe muss im selben Ordner wie index.html liegen.\n\n" +
                "Gesucht in:\n" + here,
                "E-Rechnung", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        // Handle reads pageFile on every GET of the page, so it is set before StartHelper starts
        // the accept thread.
        pageFile = page;

        // With --no-browser no window opens, but a first instance still starts the helper and
        // keeps running in Application.Run.
        bool noBrowser = Array.IndexOf(args, "--no-browser") >= 0;

        bool first;
        // first is true only when this call created the mutex, meaning no other process in the
        // same session ("Local\\" namespace) holds it. That process becomes the helper owner.
        Mutex mutex = new Mutex(true, MutexName, out first);

        // An empty fragment means no helper; OpenBrowser then opens the page as a file URL.
        string hash = "";
        if (first) {
            // The fragment is built only after StartHelper returns, so port and token are set. If
            // it throws, hash stays empty.
            try { StartHelper(); hash = "#helper=" + port + ":" + token; }
            catch (Exception) { /* Formular läuft dann ohne Ablage */ }
        } else {
            // ein Helfer läuft schon -> den seiner Sitzung suchen
            for (int i = 0; i < 30 && hash == ""; i++) {
                try {
                    // The file must split into exactly two parts; "47321:3fa9…" becomes
                    // "#helper=47321:3fa9…". Any other content is ignored and the loop retries.
                    string[] pt = File.ReadAllText(StateFile).Trim().Split(':');
                    if (pt.Length == 2) hash = "#helper=" + pt[0] + ":" + pt[1];
                } catch { }
                // Up to 30 reads, 200 ms apart, give a starting first instance about 6 seconds to
                // write the state file before the page opens without the helper.
                if (hash == "") Thread.Sleep(200);
            }
        }

        // With --no-browser the exit code is 0; otherwise it is OpenBrowser's result.
        int code = noBrowser ? 0 : OpenBrowser(page, hash);

        // Only the helper owner blocks here, and only if a port was bound. Application.Run with no
        // form runs a message loop until Application.Exit, and the background accept and refresh
        // threads live that long.
        if (first && port != 0) {
            // hält den Helfer am Leben, solange das Programm läuft
            Application.Run();
            // Keeps the mutex referenced past the loop so the GC cannot collect it and release the
            // name while the helper runs.
            GC.KeepAlive(mutex);
        }
        return code;
    }

    static int OpenBrowser(string page, string hash)
    {
        // Mit Helfer wird die Seite über den Helfer geladen,
        // sonst direkt als Datei.
        string port = hash.StartsWith("#helper=") ? hash.Substring(8).Split(':')[0] : "";
        string url = port != ""
            ? "http://127.0.0.1:" + port + "/" + hash
            : new Uri(page).AbsoluteUri + hash;

        // Chrome is preferred over Edge. Both are located by Find, through the App Paths registry
        // first and then install folders.
        string browser = Find("chrome.exe", "Google\\Chrome\\Application\\chrome.exe")
                      ?? Find("msedge.exe", "Microsoft\\Edge\\Application\\msedge.exe");
        try {
            if (browser != null) {
                // --app opens the URL in a window without browser toolbars. UseShellExecute false
                // starts the EXE directly with these arguments.
                Process.Start(new ProcessStartInfo(browser,
                    "--app=\"" + url + "\" --window-size=1440,960") { UseShellExecute = false });
            } else {
                MessageBox.Show(
                    "Microsoft Edge oder Google Chrome wurde nicht gefunden. " +
                    "Die Datenablage funktioniert nur in diesen Browsern.\n\n" +
                    "Die Seite wird jetzt im Standardbrowser geöffnet.",
                    "E-Rechnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The shell opens the plain file path with no fragment, so the page gets no helper
                // port or token.
                Process.Start(page);
            }
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("Das Formular konnte nicht geöffnet werden:\n" + ex.Message,
                "E-Rechnung", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    // ------------------ Teil 2: Hilfsprogramm (Versand) --------------------

    static string token;
    /// <summary>
    /// token and port are written once by StartHelper before the accept thread starts, and are only
    /// read by handler threads afterwards. port stays 0 when no listener was bound, which Main
    /// checks before blocking.
    /// </summary>
    static int port;
    /// <summary>
    /// Path of the page served for GET / and /index.html; set in Main.
    /// </summary>
    static string pageFile;

    /// <summary>
    /// Copies the embedded page to StateDir\Seite\index.html and returns that path. Returns null
    /// when the EXE has no such resource.
    /// </summary>
    static string ExtractEmbeddedPage()
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(PageResource)) {
            if (s == null) return null;
            string dir = Path.Combine(StateDir, "Seite");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "index.html");
            // File.Create truncates an existing copy, so each launch overwrites it with this EXE's
            // resource.
            using (FileStream fs = File.Create(file)) s.CopyTo(fs);
            return file;
        }
    }

    /// <summary>
    /// Creates the token, binds the loopback listener, publishes "port:token" in the state file,
    /// and starts two background threads: one that accepts connections and one that keeps the state
    /// file current.
    /// </summary>
    static void StartHelper()
    {
        // 16 random bytes become 32 lowercase hex characters; for example, bytes 0A FF give
        // "0A-FF" and then "0aff".
        byte[] rnd = new byte[16];
        using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(rnd);
        token = BitConverter.ToString(rnd).Replace("-", "").ToLowerInvariant();

        TcpListener listener;
        try {
            // Bound to loopback only, so the helper accepts no connections from other machines.
            listener = new TcpListener(IPAddress.Loopback, PreferredPort);
            listener.Start();
        } catch (SocketException) {
            // Port 0 lets the OS choose a free port.
            listener = new TcpListener(IPAddress.Loopback, 0); // freier Port, falls belegt
            listener.Start();
        }
        // The actual port is read back from the endpoint, which is required when port 0 was used.
        port = ((IPEndPoint)listener.LocalEndpoint).Port;

        Directory.CreateDirectory(StateDir);
        // Written before any request is accepted, so a second launch polling the file gets a
        // usable pair.
        File.WriteAllText(StateFile, port + ":" + token);
        CleanSendDir();

        // Each accepted connection is handed to the thread pool so a slow request does not block
        // others. The loop ends when AcceptTcpClient throws.
        Thread acceptThread = new Thread(() => {
            while (true) {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
        });
        // Background threads do not keep the process alive; its lifetime comes from
        // Application.Run in Main.
        acceptThread.IsBackground = true;
        acceptThread.Start();

        // die Datei immer wieder auffrischen, falls sie weggeräumt wurde
        string state = port + ":" + token;
        // Every 2 seconds the file is rewritten if it is missing or holds another pair, so late
        // launches still reach this helper.
        Thread refresh = new Thread(() => {
            while (true) {
                Thread.Sleep(2000);
                try {
                    if (!File.Exists(StateFile) || File.ReadAllText(StateFile).Trim() != state) {
                        Directory.CreateDirectory(StateDir);
                        File.WriteAllText(StateFile, state);
                    }
                } catch { }
            }
        });
        refresh.IsBackground = true;
        refresh.Start();

        // On exit the state file is deleted so later launches do not read a port that no longer
        // answers.
        Application.ApplicationExit += (s, e) => { try { File.Delete(StateFile); } catch { } };
    }

    /// <summary>
    /// Handles one connection: one request, one response, then the using block closes the socket.
    /// Malformed requests get 400, wrong Host or Origin or token get 403, and unknown paths get
    /// 404.
    /// </summary>
    static void Handle(TcpClient client)
    {
        using (client) {
            try {
                // A 15 s receive timeout frees the pool thread when a client stalls. The read then
                // throws, and the catch below tries to send 500.
                client.ReceiveTimeout = 15000;
                NetworkStream ns = client.GetStream();

                string method, path; Dictionary<string, string> head; byte[] body;
                if (!ReadRequest(ns, out method, out path, out head, out body)) {
                    Respond(ns, 400, "{\"ok\":false}"); return;
                }

                string host, origin;
                head.TryGetValue("host", out host);
                head.TryGetValue("origin", out origin);
                if (host != "127.0.0.1:" + port || (origin != null && origin != "null" && origin != "http://127.0.0.1:" + port)) {
                    Respond(ns, 403, "{\"ok\":false,\"error\":\"nicht erlaubt\"}");
                    return;
                }

                // The page itself needs no token. The token travels in the URL fragment, which
                // browsers never send to the server.
                if (method == "GET" && (path == "/" || path == "/index.html")) {
                    byte[] page = File.ReadAllBytes(pageFile);
                    string h = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n" +
                               "X-Content-Type-Options: nosniff\r\nConnection: close\r\nContent-Length: " + page.Length + "\r\n\r\n";
                    byte[] hb = Encoding.ASCII.GetBytes(h);
                    ns.Write(hb, 0, hb.Length); ns.Write(page, 0, page.Length); ns.Flush();
                    return;
                }
                if (method == "GET" && path == "/favicon.ico") { Respond(ns, 404, "{}"); return; }

                JavaScriptSerializer js = new JavaScriptSerializer();
                // The limit is raised because bodies carry base64 files; ReadRequest already caps
                // bodies at 60 MB.
                js.MaxJsonLength = int.MaxValue;
                // An empty body becomes an empty dictionary, which then fails the token check.
                // Invalid JSON throws and produces a 500.
                Dictionary<string, object> req = body.Length > 0
                    ? js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body))
                    : new Dictionary<string, object>();

                object t;
                // Every API call must be POST with a JSON string "token" equal to the helper
                // token. A non-string value gives null and is rejected.
                if (method != "POST" || !req.TryGetValue("token", out t) || (t as string) != token) {
                    Respond(ns, 403, "{\"ok\":false,\"error\":\"Schlüssel ungültig\"}");
                    return;
                }

                object result;
                if (path == "/ping") {
                    // Reports which mail programs were found, the default mail route, the .eml
                    // handler ProgId and a version string.
                    result = new Dictionary<string, object> {
                        { "ok", true }, { "clients", Clients() }, { "default", DefaultClient() },
                        { "emlApp", EmlProgId() }, { "version", "1.7" }
                    };
                } else if (path == "/mail") {
                    result = Mail(req);
                } else {
                    Respond(ns, 404, "{\"ok\":false}"); return;
                }
                Respond(ns, 200, js.Serialize(result));
            } catch (Exception ex) {
                // The exception message is returned as a JSON error. If writing fails because the
                // connection is gone, that failure is ignored.
                try {
                    Respond(client.GetStream(), 500, new JavaScriptSerializer().Serialize(
                        new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }));
                } catch { }
            }
        }
    }

    /// <summary>
    /// Reads the header byte by byte up to the blank line (at most 16 KB), then exactly
    /// Content-Length body bytes (at most 60 MB). Returns false on any malformed input; the out
    /// values are always assigned.
    /// </summary>
    static bool ReadRequest(NetworkStream ns, out string method, out string path,
                            out Dictionary<string, string> head, out byte[] body)
    {
        method = path = null; head = new Dictionary<string, string>(); body = new byte[0];
        MemoryStream ms = new MemoryStream();
        int b; uint win = 0;
        while ((b = ns.ReadByte()) >= 0) {
            ms.WriteByte((byte)b);
            // Keeps the last four bytes in a rolling window; matching CR LF CR LF means the blank
            // line that ends an HTTP header.
            win = (win << 8) | (uint)b;
            if (win == 0x0D0A0D0Au) break;
            // Headers longer than 16384 bytes are rejected.
            if (ms.Length > 16 * 1024) return false;
        }
        // The stream ended before the blank line arrived.
        if (win != 0x0D0A0D0Au) return false;
        string[] lines = Encoding.ASCII.GetString(ms.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return false;
        string[] rl = lines[0].Split(' ');
        if (rl.Length < 2) return false;
        // The query string is dropped, so "/ping?x=1" is treated as "/ping".
        method = rl[0]; path = rl[1].Split('?')[0];
        for (int i = 1; i < lines.Length; i++) {
            int c = lines[i].IndexOf(':');
            // Header names are lowercased so lookups ignore case. A repeated header keeps its last
            // value; lines without a colon, or starting with one, are skipped.
            if (c > 0) head[lines[i].Substring(0, c).Trim().ToLowerInvariant()] = lines[i].Substring(c + 1).Trim();
        }
        string cl;
        int len = 0;
        if (head.TryGetValue("content-length", out cl)) {
            // With no Content-Length the body is empty. Non-numeric, negative or over-60-MiB
            // values reject the request.
            if (!int.TryParse(cl, out len) || len < 0 || len > 60 * 1024 * 1024) return false;
        }
        body = new byte[len];
        int got = 0;
        // Read may return fewer bytes than asked, so the loop continues until the body is full. A
        // return of 0 means the peer closed early.
        while (got < len) {
            int r = ns.Read(body, got, len - got);
            if (r <= 0) return false;
            got += r;
        }
        return true;
    }

    /// <summary>
    /// Codes other than 200 get the reason "Error". Content-Length counts UTF-8 bytes, not
    /// characters; for example, "ü" counts as 2.
    /// </summary>
    static void Respond(Stream s, int code, string json)
    {
        byte[] b = Encoding.UTF8.GetBytes(json);
        string h = "HTTP/1.1 " + code + (code == 200 ? " OK" : " Error") +
                   "\r\nContent-Type: application/json; charset=utf-8\r\nAccess-Control-Allow-Origin: *\r\n" +
                   "Cache-Control: no-store\r\nConnection: close\r\nContent-Length: " + b.Length + "\r\n\r\n";
        byte[] hb = Encoding.ASCII.GetBytes(h);
        s.Write(hb, 0, hb.Length); s.Write(b, 0, b.Length); s.Flush();
    }

    // ------------- Mail -------------

    static Dictionary<string, object> Mail(Dictionary<string, object> req)
    {
        // An empty or "auto" client becomes DefaultClient's answer: "thunderbird", "outlook" or
        // "standard".
        string client = Str(req, "client");
        if (client == "" || client == "auto") client = DefaultClient();

        // Öffnet Windows .eml-Dateien mit Outlook und ist Outlook installiert,
        // wird statt des Standardwegs Outlook angesteuert.
        if (client == "standard" && FindOutlook() != null && EmlProgId().ToLowerInvariant().Contains("outlook"))
            client = "outlook";
        // The number is made file-name safe; for example, "RE/17" becomes "RE_17", and the folder
        // becomes "RE_17_" plus the local time to the second.
        string nr = Safe(Str(req, "nr")); if (nr == "") nr = "Rechnung";
        string folder = Path.Combine(SendDir, nr + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(folder);
        // Only a JSON boolean true counts. Dry runs write every file but start no program, and the
        // response still names the client.
        bool dry = req.ContainsKey("dry") && req["dry"] is bool && (bool)req["dry"];

        string usedClient;
        string comError = null;

        // The Thunderbird route needs the EXE. Without it, even a "thunderbird" request takes the
        // .eml route and reports "standard".
        if (client == "thunderbird" && FindThunderbird() != null) {
            // Thunderbird: Anhänge als Dateien ablegen, den Nachrichtentext
            // als HTML-Datei schreiben und alles über -compose übergeben.
            List<string> att = new List<string>();
            // attachments is a JSON array of objects with name and base64 data;
            // JavaScriptSerializer turns these into ArrayList and Dictionary. Non-object entries
            // are skipped, and bad base64 throws, which becomes a 500.
            ArrayList alist = req.ContainsKey("attachments") ? req["attachments"] as ArrayList : null;
            if (alist != null) foreach (object a in alist) {
                Dictionary<string, object> d = a as Dictionary<string, object>;
                if (d == null) continue;
                string name = Safe(Str(d, "name"));
                string path = Path.Combine(folder, name);
                File.WriteAllBytes(path, Convert.FromBase64String(Str(d, "data")));
                // File URIs are collected and later joined with commas into the attachment
                // parameter.
                att.Add(new Uri(path).AbsoluteUri);
            }
            string html = Path.Combine(folder, "Nachricht.html");
            string bodyHtml = Str(req, "html");
            if (bodyHtml != "") {
                // eingebettete Bilder als Dateien ablegen und die cid:-Verweise
                // auf diese Dateien umstellen
                ArrayList inl = req.ContainsKey("inline") ? req["inline"] as ArrayList : null;
                if (inl != null) foreach (object a in inl) {
                    Dictionary<string, object> d = a as Dictionary<string, object>;
                    if (d == null) continue;
                    string path = Path.Combine(folder, "sig_" + Safe(Str(d, "name")));
                    File.WriteAllBytes(path, Convert.FromBase64String(Str(d, "data")));
                    // Each "cid:<id>" reference becomes the image's file URI, so the HTML shows
                    // images from disk.
                    bodyHtml = bodyHtml.Replace("cid:" + Str(d, "cid"), new Uri(path).AbsoluteUri);
                }
                File.WriteAllText(html,
                    "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + bodyHtml + "</body></html>",
                    new UTF8Encoding(false));
            } else {
                // CRLF is normalised first, so each line break becomes exactly one <br> after
                // HTML-encoding.
                File.WriteAllText(html,
                    "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><div style=\"font-family:sans-serif\">" +
                    WebUtility.HtmlEncode(Str(req, "body")).Replace("\r\n", "\n").Replace("\n", "<br>") +
                    "</div></body></html>", new UTF8Encoding(false));
            }
            // Builds to='…',subject='…',format=html,message='file',attachment='a,b'. Q removes
            // quotes and line breaks so a value cannot end its quoted part or the surrounding
            // argument.
            string parts = "to='" + Q(Str(req, "to")) + "'" +
                ",subject='" + Q(Str(req, "subject")) + "'" +
                ",format=html" +
                ",message='" + Q(html) + "'" +
                ",attachment='" + string.Join(",", att.ToArray()) + "'";
            if (!dry) Process.Start(new ProcessStartInfo(FindThunderbird(), "-compose \"" + parts + "\"") { UseShellExecute = false });
            usedClient = "thunderbird";
        } else {
            // This route needs the whole message as base64 in "eml". It is saved as
            // E-Mail_<nr>.eml in the folder.
            string path = Path.Combine(folder, "E-Mail_" + nr + ".eml");
            File.WriteAllBytes(path, Convert.FromBase64String(Str(req, "eml")));
            string outlook = FindOutlook();
            usedClient = (client == "outlook" && outlook != null) ? "outlook" : "standard";
            if (!dry) {
                if (client == "outlook" && outlook != null) {
                    string cerr;
                    // COM is tried first. On failure its message is returned as comError, and
                    // Outlook opens the saved file with /eml.
                    if (OutlookCom(req, folder, out cerr)) usedClient = "outlook-com";
                    else { comError = cerr; Process.Start(new ProcessStartInfo(outlook, "/eml \"" + path + "\"") { UseShellExecute = false }); }
                } else {
                    // The shell opens the .eml with whatever program is associated with it.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
        }

        // route is the requested or derived client, and client is what actually ran; for example,
        // route "outlook" with client "outlook-com".
        Dictionary<string, object> res = new Dictionary<string, object> {
            { "ok", true }, { "client", usedClient }, { "folder", folder }, { "route", client }
        };
        if (comError != null) res["comError"] = comError;
        return res;
    }

    // Neue Nachricht mit Anhängen über Outlook; ist Outlook nicht erreichbar,
    // kommt ein Fehler zurück und der Aufrufer öffnet die .eml-Datei direkt
    static bool OutlookCom(Dictionary<string, object> req, string folder, out string err)
    {
        string error = null;
        bool ok = false;
        // COM automation runs on its own STA thread, because handler code runs on
        // multithreaded-apartment pool threads. error and ok are captured and read after Join.
        Thread t = new Thread(() => {
            try {
                Type tOl = Type.GetTypeFromProgID("Outlook.Application");
                if (tOl == null) { error = "Outlook-COM ist nicht registriert"; return; }
                dynamic app = Activator.CreateInstance(tOl);
                // am Postfach anmelden; ist noch kein Outlook-Fenster offen,
                // den Posteingang anzeigen
                try {
                    dynamic ns = app.GetNamespace("MAPI");
                    ns.Logon();
                    // Logon and showing a folder are best effort; failures there do not stop the
                    // mail from being built.
                    if ((int)app.Explorers.Count == 0) ns.GetDefaultFolder(6).Display();
                } catch { }
                dynamic mail = app.CreateItem(0); // olMailItem
                try { mail.DeleteAfterSubmit = false; } catch { }
                string to = Str(req, "to");
                if (to != "") mail.To = to;
                mail.Subject = Str(req, "subject");
                ArrayList list = req.ContainsKey("attachments") ? req["attachments"] as ArrayList : null;
                if (list != null) foreach (object a in list) {
                    Dictionary<string, object> d = a as Dictionary<string, object>;
                    if (d == null) continue;
                    // Attachments are written into the request folder and attached from there.
                    string path = Path.Combine(folder, Safe(Str(d, "name")));
                    File.WriteAllBytes(path, Convert.FromBase64String(Str(d, "data")));
                    mail.Attachments.Add(path);
                }
                // eingebettete Bilder als Grafiken mit Content-ID, der HTML-Text
                // verweist mit "cid:" darauf.
                ArrayList inl = req.ContainsKey("inline") ? req["inline"] as ArrayList : null;
                if (inl != null) foreach (object a in inl) {
                    Dictionary<string, object> d = a as Dictionary<string, object>;
                    if (d == null) continue;
                    string path = Path.Combine(folder, "sig_" + Safe(Str(d, "name")));
                    File.WriteAllBytes(path, Convert.FromBase64String(Str(d, "data")));
                    // The Content-ID set on the next line lets "cid:" references in the HTML
                    // resolve to this attachment.
                    dynamic att = mail.Attachments.Add(path, 1, 0, Str(d, "name"));
                    att.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001F", Str(d, "cid"));
                }
                string html = Str(req, "html");
                if (html == "") html = "<div style=\"font-family:Arial,sans-serif;font-size:14px\">" +
                    WebUtility.HtmlEncode(Str(req, "body")).Replace("\r\n", "\n").Replace("\n", "<br>") + "</div>";
                bool ownSig = req.ContainsKey("ownSig") && req["ownSig"] is bool && (bool)req["ownSig"];
                // Displaying first means HTMLBody, read next, holds the body Outlook prepared for
                // the open window, which the insert below keeps.
                mail.Display(false);
                string baseHtml = Convert.ToString(mail.HTMLBody) ?? "";
                // Finds the end of the opening body tag: in "<html><body lang=de>…", bi points to
                // "<body" and gt to its ">", so inserting at gt+1 puts the text first inside the
                // body.
                int bi = baseHtml.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                int gt = bi >= 0 ? baseHtml.IndexOf('>', bi) : -1;
                // Ohne eigene Signatur kommt der Text vor die Outlook-Signatur;
                // mit eigener Signatur wird der ganze Inhalt ersetzt.
                if (!ownSig && gt > 0) mail.HTMLBody = baseHtml.Insert(gt + 1, html);
                else mail.HTMLBody = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + html + "</body></html>";
                ok = true;
            } catch (Exception ex) { error = ex.Message; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // After 60 s the call returns with a timeout error even if the thread is still working,
        // and the caller then falls back to /eml.
        if (!t.Join(60000)) error = "Zeitüberschreitung beim Ansteuern von Outlook";
        err = error;
        return ok;
    }

    /// <summary>
    /// A missing key or null value gives ""; any other value uses ToString, so the number 5 gives
    /// "5".
    /// </summary>
    static string Str(Dictionary<string, object> d, string k)
    {
        object v; if (!d.TryGetValue(k, out v) || v == null) return ""; return v.ToString();
    }
    /// <summary>
    /// Replaces every character invalid in file names with '_', then trims; for example, "a/b:c "
    /// becomes "a_b_c".
    /// </summary>
    static string Safe(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }
    /// <summary>
    /// Straight quotes become typographic quotes, and CR and LF become spaces, for Thunderbird's
    /// quoted compose values.
    /// </summary>
    static string Q(string s) { return s.Replace("'", "’").Replace("\"", "”").Replace("\r", " ").Replace("\n", " "); }

    /// <summary>
    /// Deletes Versand subfolders created more than 14 days ago. Errors on single folders, and on
    /// the whole scan, are ignored.
    /// </summary>
    static void CleanSendDir()
    {
        try {
            if (!Directory.Exists(SendDir)) return;
            foreach (string dir in Directory.GetDirectories(SendDir))
                if (Directory.GetCreationTime(dir) < DateTime.Now.AddDays(-14))
                    try { Directory.Delete(dir, true); } catch { }
        } catch { }
    }

    /// <summary>
    /// Lists found programs in fixed order, "outlook" before "thunderbird"; the list is empty when
    /// neither exists.
    /// </summary>
    static List<string> Clients()
    {
        List<string> list = new List<string>();
        if (FindOutlook() != null) list.Add("outlook");
        if (FindThunderbird() != null) list.Add("thunderbird");
        return list;
    }

    /// <summary>
    /// Takes the mailto UserChoice ProgId, otherwise the default value of Software\Clients\Mail
    /// under HKCU and then HKLM; the first non-empty value wins. A substring match picks the route.
    /// </summary>
    static string DefaultClient()
    {
        string p = "";
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\mailto\\UserChoice"))
                if (k != null) p = (k.GetValue("ProgId") as string) ?? "";
        } catch { }
        if (p == "") foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try { using (RegistryKey k = root.OpenSubKey("Software\\Clients\\Mail")) if (k != null && p == "") p = (k.GetValue("") as string) ?? ""; }
            catch { }
        p = p.ToLowerInvariant();
        if (p.Contains("thunderbird")) return "thunderbird";
        if (p.Contains("outlook")) return "outlook";
        return "standard";
    }

    /// <summary>
    /// ProgId of the .eml association: the user's choice first, then the HKCR default value.
    /// Returns "" when neither is set.
    /// </summary>
    static string EmlProgId()
    {
        string p = "";
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.eml\\UserChoice"))
                if (k != null) p = (k.GetValue("ProgId") as string) ?? "";
        } catch { }
        if (p == "") try { using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(".eml")) if (k != null) p = (k.GetValue("") as string) ?? ""; } catch { }
        return p;
    }

    /// <summary>
    /// Tries Find, then the App Paths "Path" folder under HKCU and HKLM, and accepts only a folder
    /// that actually contains OUTLOOK.EXE.
    /// </summary>
    static string FindOutlook()
    {
        string direct = Find("OUTLOOK.EXE", "Microsoft Office\\root\\Office16\\OUTLOOK.EXE");
        if (direct != null) return direct;
        foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try { using (RegistryKey k = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\OUTLOOK.EXE")) {
                string path = k == null ? null : k.GetValue("Path") as string;
                if (!string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "OUTLOOK.EXE"))) return Path.Combine(path, "OUTLOOK.EXE");
            } } catch { }
        return null;
    }

    static string FindThunderbird()
    {
        return Find("thunderbird.exe", "Mozilla Thunderbird\\thunderbird.exe");
    }

    /// <summary>
    /// Checks the App Paths default value under HKCU then HKLM, with surrounding quotes trimmed.
    /// Then checks relPath under ProgramFiles(x86), ProgramFiles and local app data. The first
    /// existing file wins; otherwise it returns null.
    /// </summary>
    static string Find(string exe, string relPath)
    {
        foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try { using (RegistryKey k = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exe)) {
                string path = k == null ? null : k.GetValue("") as string;
                if (!string.IsNullOrEmpty(path) && File.Exists(path.Trim('"'))) return path.Trim('"');
            } } catch { }
        foreach (string baseDir in new[] {
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetEnvironmentVariable("ProgramFiles"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) {
            if (string.IsNullOrEmpty(baseDir)) continue;
            string candidate = Path.Combine(baseDir, relPath);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
