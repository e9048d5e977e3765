/*
 * Starts the two outside processes the tests need: a headless Firefox that accepts
 * remote-debugging connections on a loopback port, and the built program under mono, which reads
 * one JSON-RPC message per line on stdin and answers on stdout. Browser exposes the WebSocket
 * address, and each Lauf hands it to the program through an environment variable. Lauf numbers its
 * requests itself and expects each reply on the next output line, so calls on one Lauf must be
 * strictly sequential. Both classes end their process in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

/// <summary>
/// Headless Firefox ESR als Ersatz fuer den LANVEDOR Browser, einmal fuer alle Tests gestartet;
/// der Test zum Neustart startet eigene auf festem Port.
/// </summary>
public sealed class Browser : IDisposable
{
    readonly Process firefox;
    /// <summary>
    /// Each instance gets its own fresh temporary profile, which Dispose deletes together with the
    /// process.
    /// </summary>
    readonly string profil = Directory.CreateTempSubdirectory("lanvedor-profil").FullName;
    public readonly string Adresse;

    public Browser() : this(FreierPort()) { }

    internal Browser(int port)
    {
        Adresse = "ws://127.0.0.1:" + port + "/session";
        // Both streams are redirected and drained asynchronously below, with no handler, so the
        // browser never blocks on a full pipe.
        var start = new ProcessStartInfo("firefox-esr") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "--headless", "--no-remote", "--profile", profil, "--remote-debugging-port", port.ToString() })
            start.ArgumentList.Add(arg);
        firefox = Process.Start(start);
        firefox.BeginOutputReadLine();
        firefox.BeginErrorReadLine();
        // Polls every 200 ms until the debugging port accepts a TCP connection; once the 60 s
        // deadline has passed, the filter no longer matches and the SocketException escapes the
        // constructor.
        var bis = DateTime.UtcNow.AddSeconds(60);
        for (;;)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < bis) { Thread.Sleep(200); }
        }
    }

    public static int FreierPort()
    {
        // Port 0 lets the system pick a free loopback port, and the listener is stopped again so
        // the browser can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes; failures are ignored so that deleting the profile
        // is still attempted.
        try { firefox.Kill(true); firefox.WaitForExit(10000); } catch { }
        try { Directory.Delete(profil, true); } catch { }
    }
}

/// <summary>
/// Ein Lauf des gebauten Programm.exe unter mono: JSON-RPC-Zeilen hinein, Antworten heraus.
/// Das Schliessen der Eingabe beendet den Lauf.
/// </summary>
public sealed class Lauf : IDisposable
{
    readonly Process mono;
    /// <summary>
    /// Request ids start at 100 and rise by one per Rufe; replies are matched against them.
    /// </summary>
    int naechste = 100;

    public Lauf(string adresse)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Exe());
        start.Environment["LANVEDOR_BIDI_ADRESSE"] = adresse;
        mono = Process.Start(start);
    }

    static string Exe()
    {
        // Walks up from the test output directory until src/bin/Release/net48/Programm.exe exists,
        // so the program must be built in Release before the tests run.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string p = Path.Combine(d.FullName, "src", "bin", "Release", "net48", "Programm.exe");
            if (File.Exists(p)) return p;
        }
        throw new FileNotFoundException("Programm.exe nicht gebaut");
    }

    public static string Seite(string datei) => new Uri(Path.Combine(AppContext.BaseDirectory, "seiten", datei)).AbsoluteUri;

    public void Schreibe(string zeile)
    {
        mono.StandardInput.WriteLine(zeile);
        mono.StandardInput.Flush();
    }

    public JsonElement Antwort()
    {
        var zeile = mono.StandardOutput.ReadLineAsync();
        // A null line means the program closed its output, which is reported the same way as no
        // reply within 120 s.
        if (!zeile.Wait(120000) || zeile.Result == null) throw new TimeoutException("keine Antwort");
        return JsonDocument.Parse(zeile.Result).RootElement;
    }

    public JsonElement Rufe(string methode, object parameter = null)
    {
        int id = naechste++;
        Schreibe(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method = methode, @params = parameter }));
        var a = Antwort();
        // Any unrequested output line would show up here as an id mismatch.
        Assert.Equal(id, a.GetProperty("id").GetInt32());
        return a;
    }

    /// <summary>Ruft ein Werkzeug auf und gibt den Text des Ergebnisses; isError muss passen.</summary>
    public string Werkzeug(string name, object argumente = null, bool fehler = false)
    {
        var r = Rufe("tools/call", new { name, arguments = argumente ?? new { } }).GetProperty("result");
        // A missing isError counts as false; the returned text is that of the first content item
        // only.
        Assert.Equal(fehler, r.TryGetProperty("isError", out var f) && f.GetBoolean());
        return r.GetProperty("content")[0].GetProperty("text").GetString();
    }

    public void Dispose()
    {
        // Closing stdin is what makes the program end; if it has not exited after 20 s it is
        // killed.
        try { mono.StandardInput.Close(); } catch { }
        if (!mono.WaitForExit(20000)) mono.Kill();
    }
}
