using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Eine ganz feste Fehlermeldung für den LANVEDOR Fall. Was der Anwender lesen soll, gehört in die Nachricht.
/// </summary>
class Fehler : Exception
{
    public Fehler(string m) : base(m) { }
}

/// <summary>
/// Die Verbindung zu einem Google Chrome in WebDriver BiDi Fassung.
/// </summary>
class Bidi
{
    ClientWebSocket ws;
    public string Sitzung;
    readonly JavaScriptSerializer json;
    MemoryStream angefangen;
    Task<WebSocketReceiveResult> wartend;
    int naechste = 1;
    byte[] puffer = new byte[1024 * 64];

    public Bidi(JavaScriptSerializer j)
    {
        json = j;
    }

    public bool Offen => ws != null && ws.State == WebSocketState.Open;

    /// <summary>
    /// Baut die Verbindung neu auf; nach fünf Sekunden ohne Antwort wird aufgegeben.
    /// </summary>
    public void Verbinden(string adresse)
    {
        Schliessen();
        var v = new ClientWebSocket();
        try
        {
            // Wait rethrows connect errors as AggregateException; on any failure the new socket is
            // disposed and the old one stays closed.
            if (!v.ConnectAsync(new Uri(adresse), CancellationToken.None).Wait(5000))
                throw new Fehler("keine Antwort");
        }
        catch (Exception)
        {
            try { v.Dispose(); } catch { }
            throw;
        }
        ws = v;
        Sitzung = null;
    }

    public void Schliessen()
    {
        if (ws == null) return;
        try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); } catch { }
        try { ws.Dispose(); } catch { }
        ws = null;
        Sitzung = null;
        // A pending receive or a partial message of the old socket must not reach the next one.
        wartend = null;
        angefangen = null;
    }

    /// <summary>
    /// Schickt einen Befehl und wartet auf seine Antwort.
    ///
    /// Ereignisse und Antworten auf andere Befehle werden übergangen.
    /// </summary>
    public Dictionary<string, object> Rufe(string methode, Dictionary<string, object> p, int ms = 30000)
    {
        if (!Offen) throw new Fehler("keine Verbindung");
        int id = naechste++;
        var befehl = new Dictionary<string, object> { { "id", id }, { "method", methode }, { "params", p ?? new Dictionary<string, object>() } };
        var s = json.Serialize(befehl);
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(s)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        var bis = DateTime.UtcNow.AddMilliseconds(ms);

        for (;;)
        {
            // The deadline is fixed once, so events do not extend the wait: with ms 30000 and 12 s
            // spent on events, rest is 18000.
            int rest = (int)(bis - DateTime.UtcNow).TotalMilliseconds;
            if (rest <= 0) throw new Fehler(methode + ": Zeitueberschreitung");
            string nachricht = Empfange(rest);
            if (nachricht == null) throw new Fehler(methode + ": Zeitueberschreitung");
            var antwort = json.DeserializeObject(nachricht) as Dictionary<string, object>;
            if (antwort == null || !antwort.ContainsKey("id") || antwort["id"] == null) continue; // ein Ereignis
            // A late reply to an earlier command that timed out arrives here and is skipped.
            if (Convert.ToInt32(antwort["id"]) != id) continue; // die eines anderen, vergessenen Befehls
            if (antwort.ContainsKey("type") && (string)antwort["type"] == "error")
                throw new Fehler(antwort["error"] + (antwort.ContainsKey("message") ? ": " + antwort["message"] : ""));
            // A missing or non-object result gives an empty dictionary, never null.
            return antwort.ContainsKey("result") ? (antwort["result"] as Dictionary<string, object>) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }
    }

    string Empfange(int ms)
    {
        if (angefangen == null) angefangen = new MemoryStream();
        for (;;)
        {
            if (wartend == null)
                wartend = ws.ReceiveAsync(new ArraySegment<byte>(puffer), CancellationToken.None);
            try
            {
                // On timeout the pending receive stays in wartend, and the next call waits on it
                // instead of starting a second ReceiveAsync, so a late reply is not lost.
                if (!wartend.Wait(ms)) return null; // die Aufgabe bleibt und wird nachgenommen
            }
            catch (Exception)
            {
                // Closing makes Offen false, so the next Rufe fails at once with "keine
                // Verbindung".
                Schliessen();
                throw new Fehler("Verbindung zum LANVEDOR Browser getrennt");
            }
            var r = wartend.Result;
            wartend = null;
            if (r.MessageType == WebSocketMessageType.Close)
            {
                Schliessen();
                throw new Fehler("Verbindung zum LANVEDOR Browser getrennt");
            }
            // Fragments collect across frames and across calls until EndOfMessage, so a timeout
            // mid-message keeps the part already read.
            angefangen.Write(puffer, 0, r.Count);
            if (r.EndOfMessage) break;
        }
        string s = Encoding.UTF8.GetString(angefangen.ToArray());
        angefangen = new MemoryStream();
        return s;
    }
}
