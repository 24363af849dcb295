/*
 * Covers the helper's start: serving index.html from beside the exe, read fresh on each request,
 * or else unpacking the built-in page into the data folder. It also covers opening the form in the
 * Chrome stub, the /ping answer, and the guards that run before each request with their status
 * codes. Other tests check cleanup of old Versand folders, rewriting of helper.txt, and a headless
 * Chromium run in which the page finds the helper through the `#helper` fragment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Teil 1 und der Helfer: Start, Seite, Browser, /ping und die Wächter vor jeder Anfrage.
public class StartTests
{
    [Fact]
    public void StartNebenIndexHtmlLiefertDieSeiteFrisch()
    {
        using (Programm p = new Programm().Start()) {
            Assert.Matches("^[0-9a-f]{32}$", p.Token);
            Assert.Equal(File.ReadAllText(Path.Combine(p.Ordner, "index.html")), p.Rufe("GET", "/").Body);
            // Changing the file after start must show up on the next GET, so the page is not
            // cached.
            File.WriteAllText(Path.Combine(p.Ordner, "index.html"), "geändert");
            Assert.Equal((200, "geändert"), p.Rufe("GET", "/index.html"));
        }
    }

    [Fact]
    public void StartOhneIndexHtmlPacktDieEingebauteSeiteAus()
    {
        using (Programm p = new Programm(mitSeite: false).Start()) {
            // Without index.html beside the exe, the built-in page is written under the data
            // folder and served from there.
            string seite = File.ReadAllText(Path.Combine(p.Home, ".local", "share", "E-Rechnung", "Seite", "index.html"));
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "index.html")), seite);
            Assert.Equal(seite, p.Rufe("GET", "/").Body);
        }
    }

    [Fact]
    public void FormularOeffnetSichInChrome()
    {
        using (Programm p = new Programm().Start(browser: true)) {
            // Port and token travel in the URL fragment `#helper=port:token`, with a fixed window
            // size.
            Assert.Contains("chrome.exe \"--app=http://127.0.0.1:" + p.Port + "/#helper=" + p.Port + ":" + p.Token +
                            "\" \"--window-size=1440,960\"", p.WarteAufLog("chrome.exe"));
        }
    }

    [Fact]
    public void PingNenntMailprogrammeStandardUndVersion()
    {
        using (Programm p = new Programm().Start()) {
            var a = p.Post("/ping", new Dictionary<string, object>());
            Assert.True(a.GetProperty("ok").GetBoolean());
            Assert.Equal("1.7", a.GetProperty("version").GetString());
            Assert.Equal("standard", a.GetProperty("default").GetString());
            // This fresh HOME has no registry associations, so the default is `standard` and no
            // .eml program is known.
            Assert.Equal("", a.GetProperty("emlApp").GetString());
            // Both stubs exist under `stubs/ProgramFiles` and are reported in this order.
            Assert.Equal(new[] { "outlook", "thunderbird" }, a.GetProperty("clients").EnumerateArray().Select(c => c.GetString()));
        }
    }

    [Fact]
    public void WaechterUndFehlerantworten()
    {
        using (Programm p = new Programm().Start()) {
            string ok = "{\"token\":\"" + p.Token + "\"}", host = "Host: 127.0.0.1:" + p.Port + "\r\n";
            Assert.Equal(403, p.Rufe("POST", "/ping", ok, "Host: localhost:" + p.Port + "\r\n").Code);
            Assert.Equal(403, p.Rufe("POST", "/ping", ok, host + "Origin: http://example.org\r\n").Code);
            // An Origin of `null` passes while a foreign origin is refused.
            Assert.Equal(200, p.Rufe("POST", "/ping", ok, host + "Origin: null\r\n").Code);
            // A wrong token, no body, or GET on an endpoint all give 403, while an unknown path
            // with a valid token gives 404.
            Assert.Equal(403, p.Rufe("POST", "/ping", "{\"token\":\"falsch\"}").Code);
            Assert.Equal(403, p.Rufe("POST", "/ping").Code);
            Assert.Equal(403, p.Rufe("GET", "/ping", ok).Code);
            Assert.Equal(404, p.Rufe("POST", "/gibtsnicht", ok).Code);
            Assert.Equal(404, p.Rufe("GET", "/favicon.ico").Code);
            // A negative Content-Length is answered with 400.
            Assert.Equal(400, p.Roh("POST /ping HTTP/1.1\r\n" + host + "Content-Length: -1\r\n\r\n").Code);
            // Invalid base64 fails inside /mail and comes back as 500 with a JSON `error` field.
            var (code, body) = p.Rufe("POST", "/mail", "{\"token\":\"" + p.Token + "\",\"eml\":\"kein base64!\"}");
            Assert.Equal(500, code);
            Assert.Contains("\"error\":\"", body);
        }
    }

    [Fact]
    public void HelperTxtKommtWiederUndAlteVersandordnerGehen()
    {
        using (Programm p = new Programm()) {
            // Both names carry the same timestamp, and only `alt` disappears, so age is judged by
            // file-system time, not by the name.
            string alt = Path.Combine(p.Tmp, "E-Rechnung", "Versand", "RE-1_20200101_120000");
            string neu = Path.Combine(p.Tmp, "E-Rechnung", "Versand", "RE-2_20200101_120000");
            Directory.CreateDirectory(alt); Directory.CreateDirectory(neu);
            // Mono nimmt als Erstellzeit die ältere von Änderungs- und Schreibzeit.
            Directory.SetLastWriteTime(alt, DateTime.Now.AddDays(-15));
            p.Start();
            // The GET ensures the helper is serving before the folder checks.
            p.Rufe("GET", "/");
            Assert.False(Directory.Exists(alt));
            Assert.True(Directory.Exists(neu));
            string state = p.State();
            // After deletion the helper writes helper.txt again with the same `port:token`.
            File.Delete(p.StateFile);
            Assert.Equal(state, Programm.Warte(p.State));
        }
    }

    [Fact]
    public void SeiteFindetDenHelferInChromium()
    {
        using (Programm p = new Programm().Start()) {
            string url = "http://127.0.0.1:" + p.Port + "/#helper=" + p.Port + ":" + p.Token;
            ProcessStartInfo psi = new ProcessStartInfo("chromium") { UseShellExecute = false, RedirectStandardOutput = true };
            // `--virtual-time-budget` gives the page's scripts up to 5 s of virtual time before
            // `--dump-dom` prints the DOM.
            foreach (string a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                                         "--user-data-dir=" + Path.Combine(p.Tmp, "chromium"), "--virtual-time-budget=5000", "--dump-dom", url })
                psi.ArgumentList.Add(a);
            using (Process c = Process.Start(psi)) {
                string dom = c.StandardOutput.ReadToEnd();
                c.WaitForExit();
                // The status text the page shows once its /ping to the helper has succeeded.
                Assert.Contains("Hilfsprogramm 1.7 bereit. Gefundene Mailprogramme: outlook, thunderbird. Standard: standard.", dom);
            }
        }
    }
}
