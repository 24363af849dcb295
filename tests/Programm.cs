using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

// Startet die gebaute E-Rechnung.exe unter Mono wie das README, mit eigenem HOME und TMPDIR
// (also eigenem LocalAppData, Mono-Registry und Versand-Ordner) und den Platzhaltern aus stubs/.
sealed class Programm : IDisposable
{
    /// <summary>
    /// Output folder of the test build, where E-Rechnung.exe and index.html are expected.
    /// </summary>
    static readonly string Bin = AppContext.BaseDirectory;
    public readonly string Home, Tmp, Ordner, StateFile;
    public int Port;
    public string Token;
    readonly string root;
    Process proc;

    public Programm(bool mitSeite = true)
    {
        // A unique root per instance keeps tests from sharing state, logs or Versand folders.
        root = Directory.CreateTempSubdirectory("erechnung-").FullName;
        Home = Path.Combine(root, "home"); Tmp = Path.Combine(root, "tmp"); Ordner = Path.Combine(root, "app");
        foreach (string d in new[] { Home, Tmp, Ordner }) Directory.CreateDirectory(d);
        StateFile = Path.Combine(Home, ".local", "share", "E-Rechnung", "helper.txt");
        File.Copy(Path.Combine(Bin, "E-Rechnung.exe"), Path.Combine(Ordner, "E-Rechnung.exe"));
        if (mitSeite) File.Copy(Path.Combine(Bin, "index.html"), Path.Combine(Ordner, "index.html"));
    }

    public Programm Start(bool browser = false)
    {
        DirectoryInfo top = new DirectoryInfo(Bin);
        while (!Directory.Exists(Path.Combine(top.FullName, "stubs"))) top = top.Parent;
        ProcessStartInfo psi = new ProcessStartInfo("mono") { UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Ordner, "E-Rechnung.exe"));
        // Without the flag the helper skips opening the form, so the Chrome stub logs nothing;
        // only `FormularOeffnetSichInChrome` passes `browser: true`.
        if (!browser) psi.ArgumentList.Add("--no-browser");
        psi.Environment["HOME"] = Home;
        psi.Environment["TMPDIR"] = Tmp;
        // Removed so the data folder falls back to `~/.local/share` under this HOME, which is
        // where StateFile points.
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment["ProgramFiles"] = Path.Combine(top.FullName, "stubs", "ProgramFiles");
        // Lets Mono resolve Windows-style backslash paths and case-mismatched names on Linux.
        psi.Environment["MONO_IOMAP"] = "all";
        proc = Process.Start(psi);
        // Waits for the helper to publish its state; for example, `41234:3f…` gives Port 41234 and
        // the token after the colon.
        string[] pt = Warte(State).Split(':');
        Port = int.Parse(pt[0]); Token = pt[1];
        return this;
    }

    // Inhalt von helper.txt, sobald er ganz geschrieben ist.
    public string State()
    {
        string s = File.Exists(StateFile) ? File.ReadAllText(StateFile) : "";
        // Null until a colon is present, so an empty or half-written file keeps Warte polling.
        return s.Contains(':') ? s : null;
    }

    // Setzt einen ProgId-Wert dort, wo Mono die Registry von HKCU für dieses HOME hält.
    public void ProgId(string key, string progId)
    {
        // For example, `Software\…\UserChoice` becomes the lowercased path `software/…/userchoice`
        // under `.mono/registry/CurrentUser`.
        string dir = Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"),
            "<values><value name=\"ProgId\" type=\"string\">" + progId + "</value></values>");
    }

    public static T Warte<T>(Func<T> f) where T : class
    {
        // 100 tries of 100 ms, about 10 s in all; an IOException from a file being written counts
        // as not ready yet.
        for (int i = 0; i < 100; i++) {
            try { T v = f(); if (v != null) return v; } catch (IOException) { }
            Thread.Sleep(100);
        }
        throw new TimeoutException();
    }

    // Was die Platzhalter aus stubs/ an Aufrufen bekommen haben.
    public string Log()
    {
        string log = Path.Combine(Tmp, "E-Rechnung", "stubs.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    /// <summary>
    /// Polls because stubs are launched asynchronously, then returns the whole log once the exe
    /// name appears.
    /// </summary>
    public string WarteAufLog(string exe) { return Warte(() => Log().Contains(exe) ? Log() : null); }

    public (int Code, string Body) Roh(string request)
    {
        // One connection per request; ReadToEnd returns only when the helper closes the
        // connection.
        using (TcpClient c = new TcpClient("127.0.0.1", Port)) {
            NetworkStream s = c.GetStream();
            s.Write(Encoding.UTF8.GetBytes(request));
            string a = new StreamReader(s, Encoding.UTF8).ReadToEnd();
            // The status code is the second token of the status line, and the body starts after
            // the first blank line.
            return (int.Parse(a.Split(' ')[1]), a.Substring(a.IndexOf("\r\n\r\n") + 4));
        }
    }

    public (int Code, string Body) Rufe(string method, string path, string body = "", string head = null)
    {
        // `head` replaces the default Host line entirely, letting tests send other Host or Origin
        // headers. Content-Length counts UTF-8 bytes, not characters.
        return Roh(method + " " + path + " HTTP/1.1\r\n" + (head ?? "Host: 127.0.0.1:" + Port + "\r\n") +
                   "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
    }

    public JsonElement Post(string path, Dictionary<string, object> req)
    {
        // Writes the token into the caller's dictionary.
        req["token"] = Token;
        var (code, body) = Rufe("POST", path, JsonSerializer.Serialize(req));
        // On failure the response body becomes the assertion message.
        Assert.True(code == 200, body);
        return JsonDocument.Parse(body).RootElement;
    }

    public void Dispose()
    {
        // `Kill(true)` also ends child processes such as launched stubs.
        try { proc?.Kill(true); proc?.WaitForExit(); } catch (InvalidOperationException) { }
        Directory.Delete(root, true);
    }
}
