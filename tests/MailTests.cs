/*
 * Exercises the /mail endpoint through a freshly started helper: each test posts JSON with the
 * session token, reads `client`, `route` and `folder` from the JSON answer, then checks the files
 * written into that folder. Where a mail program should be launched, it reads the stubs log for
 * the exact command line. In dry runs files are still written but nothing is launched, so the log
 * must stay empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

// /mail: die Wege zu Thunderbird, Outlook und dem Programm für .eml, wie die Seite sie aufruft.
public class MailTests
{
    /// <summary>
    /// Attachments, inline images and `eml` travel base64-encoded (of their UTF-8 bytes) inside the
    /// JSON body.
    /// </summary>
    static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
    /// <summary>
    /// One file entry as `name` plus base64 `data`; callers add `cid` to make it an inline image.
    /// </summary>
    static Dictionary<string, object> Datei(string name, string data) { return new Dictionary<string, object> { { "name", name }, { "data", B64(data) } }; }
    static string Get(JsonElement a, string k) { return a.GetProperty(k).GetString(); }
    static string Uri(string path) { return new Uri(path).AbsoluteUri; }

    [Fact]
    public void ThunderbirdBekommtDateienUndCompose()
    {
        using (Programm p = new Programm().Start()) {
            Dictionary<string, object> sig = Datei("logo.png", "PNG");
            // The cid matches the `cid:` reference in the HTML, so the helper saves the image as
            // `sig_logo.png` and rewrites the reference to that file's URI.
            sig["cid"] = "sig1@e-rechnung";
            var a = p.Post("/mail", new Dictionary<string, object> {
                { "client", "thunderbird" }, { "nr", "RE-1" }, { "to", "kunde@example.org" }, { "subject", "Rechnung \"1\" für 'Sie'" },
                { "html", "<p>Hallo</p><img src=\"cid:sig1@e-rechnung\">" }, { "inline", new[] { sig } },
                { "attachments", new[] { Datei("RE-1.pdf", "PDF"), Datei("RE-1.xml", "<xml/>") } } });
            Assert.Equal("thunderbird", Get(a, "client"));
            string folder = Get(a, "folder");
            // The folder is named after `nr` plus an 8-digit and a 6-digit timestamp, under
            // `E-Rechnung/Versand`.
            Assert.Matches(@"/E-Rechnung/Versand/RE-1_\d{8}_\d{6}$", folder);
            Assert.Equal("PDF", File.ReadAllText(Path.Combine(folder, "RE-1.pdf")));
            Assert.Equal("<xml/>", File.ReadAllText(Path.Combine(folder, "RE-1.xml")));
            Assert.Equal("PNG", File.ReadAllText(Path.Combine(folder, "sig_logo.png")));
            Assert.Contains("<p>Hallo</p><img src=\"" + Uri(Path.Combine(folder, "sig_logo.png")) + "\">",
                            File.ReadAllText(Path.Combine(folder, "Nachricht.html")));
            // Straight quotes in the subject arrive as typographic ones, so they cannot break the
            // single- or double-quoted compose argument. The message is a plain path, while
            // attachments are comma-joined file URIs.
            Assert.Contains("thunderbird.exe \"-compose\" \"to='kunde@example.org',subject='Rechnung ”1” für ’Sie’',format=html," +
                            "message='" + Path.Combine(folder, "Nachricht.html") + "',attachment='" +
                            Uri(Path.Combine(folder, "RE-1.pdf")) + "," + Uri(Path.Combine(folder, "RE-1.xml")) + "'\"",
                            p.WarteAufLog("thunderbird.exe"));
        }
    }

    [Fact]
    public void OutlookOhneComOeffnetDieEml()
    {
        using (Programm p = new Programm().Start()) {
            var a = p.Post("/mail", new Dictionary<string, object> { { "client", "outlook" }, { "nr", "RE-2" }, { "eml", B64("X-Unsent: 1\r\n\r\nHallo") } });
            Assert.Equal("outlook", Get(a, "client"));
            // Under Mono the COM route fails and the error is reported, yet the helper still falls
            // back to opening the saved .eml with `OUTLOOK.EXE /eml`.
            Assert.NotEqual("", Get(a, "comError"));
            string eml = Path.Combine(Get(a, "folder"), "E-Mail_RE-2.eml");
            Assert.Equal("X-Unsent: 1\r\n\r\nHallo", File.ReadAllText(eml));
            Assert.Contains("OUTLOOK.EXE \"/eml\" \"" + eml + "\"", p.WarteAufLog("OUTLOOK.EXE"));
        }
    }

    [Fact]
    public void ProbelaufSchreibtDateienUndStartetNichts()
    {
        using (Programm p = new Programm().Start()) {
            // The slash in `nr` becomes an underscore in the file name, so `RE/3` yields
            // `E-Mail_RE_3.eml`.
            var a = p.Post("/mail", new Dictionary<string, object> { { "client", "standard" }, { "nr", "RE/3" }, { "dry", true }, { "eml", B64("Hallo") } });
            Assert.Equal("standard", Get(a, "client"));
            Assert.Equal("Hallo", File.ReadAllText(Path.Combine(Get(a, "folder"), "E-Mail_RE_3.eml")));
            // A blank `nr` falls back to `Rechnung` for both the folder and the file name.
            a = p.Post("/mail", new Dictionary<string, object> { { "client", "standard" }, { "nr", " " }, { "dry", true }, { "eml", B64("Hallo") } });
            Assert.Matches(@"/Rechnung_\d{8}_\d{6}$", Get(a, "folder"));
            Assert.True(File.Exists(Path.Combine(Get(a, "folder"), "E-Mail_Rechnung.eml")));
            // A plain `body` without `html` is turned into HTML: `<` is escaped and newlines
            // become `<br>`.
            a = p.Post("/mail", new Dictionary<string, object> { { "client", "thunderbird" }, { "nr", "RE-4" }, { "dry", true }, { "body", "a < b\nc" } });
            Assert.Contains(">a &lt; b<br>c</div>", File.ReadAllText(Path.Combine(Get(a, "folder"), "Nachricht.html")));
            Assert.Equal("", p.Log());
        }
    }

    [Fact]
    public void WegeNachDerRegistry()
    {
        // Not started yet, so the registry values exist before the helper reads them.
        using (Programm p = new Programm()) {
            // A mailto choice of `Thunderbird.Url.mailto` makes `auto` resolve to thunderbird.
            p.ProgId(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice", "Thunderbird.Url.mailto");
            // An .eml association with Outlook makes `standard` take the outlook route.
            p.ProgId(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.eml\UserChoice", "Outlook.File.eml.15");
            p.Start();
            var a = p.Post("/mail", new Dictionary<string, object> { { "client", "auto" }, { "nr", "RE-5" }, { "dry", true } });
            Assert.Equal("thunderbird", Get(a, "client"));
            a = p.Post("/mail", new Dictionary<string, object> { { "client", "standard" }, { "nr", "RE-6" }, { "dry", true } });
            Assert.Equal(("outlook", "outlook"), (Get(a, "client"), Get(a, "route")));
            Assert.Equal("", p.Log());
        }
    }
}
