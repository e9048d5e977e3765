/*
 * Bridges an AI client speaking MCP over standard input and output to a browser's WebDriver BiDi
 * server. Main reads one JSON-RPC message per line and hands it to Anfrage. Anfrage answers
 * initialize, ping and tools/list itself. Each tools/call passes through Bereit, which opens the
 * connection and a session on demand, and then Ausfuehren dispatches on the tool name. Most tools
 * resolve their tab through Kontext, which keeps the last used tab in the shared field aktiv. Page
 * work runs as JavaScript through Js and Wert, input runs through input.performActions, and every
 * reply leaves through Senden as a single JSON line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

// =====================================================
// LANVEDOR KI-Verbindung - Bruecke zwischen einer KI und dem
// WebDriver-BiDi-Server des LANVEDOR Browsers auf diesem Rechner.
//
// Oberflaeche: MCP ueber stdio (JSON-RPC, eine Zeile je
// Nachricht). Der Bediener muss die Steuerung im LANVEDOR
// Browser unter Einstellungen > KI einschalten.
//
// Die Adresse des WebDriver-BiDi-Servers kommt aus der
// Umgebungsvariable LANVEDOR_BIDI_ADRESSE, sonst
// ws://127.0.0.1:9222/session.
// =====================================================

internal static class Programm
{
    /// <summary>
    /// Reported as the server version in the initialize reply.
    /// </summary>
    private const string VERSION = "1.0.0";
    /// <summary>
    /// Read once when the class is first used, so changing the variable later has no effect on a
    /// running process.
    /// </summary>
    private static string adresse = Environment.GetEnvironmentVariable("LANVEDOR_BIDI_ADRESSE") ?? "ws://127.0.0.1:9222/session";
    /// <summary>
    /// The length limit is raised to the largest int so that base64 screenshots and long page texts
    /// are not rejected by the serializer's default limit. The same instance is shared with Bidi
    /// and used for every message in both directions.
    /// </summary>
    private static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 1000 };
    private static Bidi bidi = new Bidi(json);
    /// <summary>
    /// Set by Kontext, by opening a new tab and by choosing a tab. It is cleared when that tab is
    /// closed here. When it is null, Kontext picks a tab again.
    /// </summary>
    private static string aktiv;           // zuletzt benutzter Tab (Kontext-Kennung)
    /// <summary>
    /// Assigned in Main before the read loop starts. Senden locks on it, so it must be set before
    /// the first message is sent.
    /// </summary>
    private static TextWriter aus;
    /// <summary>
    /// Keys are lowercase English and German key names, because Tasten lowercases its input before
    /// the lookup. Values are the WebDriver special-key characters, except that both space names
    /// map to a plain space.
    /// </summary>
    private static readonly Dictionary<string, string> TASTEN = new Dictionary<string, string> {
        {"enter","\uE007"},{"return","\uE006"},{"tab","\uE004"},{"escape","\uE00C"},{"esc","\uE00C"},{"backspace","\uE003"},{"delete","\uE017"},{"entf","\uE017"},{"space"," "},{"leertaste"," "},
        {"arrowup","\uE013"},{"arrowdown","\uE015"},{"arrowleft","\uE012"},{"arrowright","\uE014"},{"hoch","\uE013"},{"runter","\uE015"},{"links","\uE012"},{"rechts","\uE014"},
        {"pageup","\uE00E"},{"pagedown","\uE00F"},{"home","\uE011"},{"end","\uE010"},{"pos1","\uE011"},{"ende","\uE010"},
        {"control","\uE009"},{"ctrl","\uE009"},{"strg","\uE009"},{"shift","\uE008"},{"alt","\uE00A"},{"meta","\uE03D"},
        {"f1","\uE031"},{"f2","\uE032"},{"f3","\uE033"},{"f4","\uE034"},{"f5","\uE035"},{"f6","\uE036"},{"f7","\uE037"},{"f8","\uE038"},{"f9","\uE039"},{"f10","\uE03A"},{"f11","\uE03B"},{"f12","\uE03C"}
    };
    /// <summary>
    /// Only elements at least 2x2 px that are not hidden, not display:none and not fully
    /// transparent get a number. The number is written into data-lanvedor-nr so ElementJs can find
    /// it later. Counting stops at 400. The doubled quotes are verbatim-string escaping and yield
    /// [contenteditable=""]. Numbers from an earlier run are removed first, so none is left on an
    /// element that is no longer counted.
    /// </summary>
    private const string ELEMENTE_JS =
    @"(() => {
  const sel = 'a[href],button,input:not([type=hidden]),textarea,select,[role=button],[role=link],[role=tab],[role=menuitem],[role=checkbox],[contenteditable=""""],[contenteditable=true],summary,label[for]';
  const liste = [];
  let nr = 0;
  for (const alt of document.querySelectorAll('[data-lanvedor-nr]')) alt.removeAttribute('data-lanvedor-nr');
  for (const el of document.querySelectorAll(sel)) {
    const r = el.getBoundingClientRect();
    if (r.width < 2 || r.height < 2) continue;
    const st = getComputedStyle(el);
    if (st.visibility === 'hidden' || st.display === 'none' || st.opacity === '0') continue;
    nr++;
    el.setAttribute('data-lanvedor-nr', String(nr));
    let text = (el.getAttribute('aria-label') || el.innerText || el.value || el.placeholder || el.title || el.alt || '').replace(/\s+/g, ' ').trim().slice(0, 80);
    const art = el.tagName.toLowerCase() + (el.type && el.tagName !== 'BUTTON' ? '[' + el.type + ']' : '');
    const imBild = r.bottom > 0 && r.top < innerHeight;
    liste.push(nr + ' ' + art + (imBild ? '' : ' (ausserhalb, scrollen)') + ': ' + text + (el.href ? ' -> ' + String(el.href).slice(0, 100) : ''));
    if (nr >= 400) break;
  }
  return liste.join('\n');
})()";

    /// <summary>
    /// Pairs alternating arguments into a dictionary. Keys must be strings, or the cast throws. A
    /// lone trailing argument is ignored, and a repeated key keeps its last value. For example,
    /// D("a", 1, "b") yields {a: 1}.
    /// </summary>
    private static Dictionary<string, object> D(params object[] kv)
    {
        var r = new Dictionary<string, object>();
        for (int i = 0; i + 1 < kv.Length; i += 2) r[(string)kv[i]] = kv[i + 1];
        return r;
    }
    /// <summary>
    /// The serializer escapes line breaks inside strings, so each message is exactly one line, as
    /// the stdio framing needs. The lock keeps the write, the newline and the flush of one message
    /// together. The flush is explicit because AutoFlush is off.
    /// </summary>
    private static void Senden(object o)
    {
        lock (aus) { aus.Write(json.Serialize(o)); aus.Write("\n"); aus.Flush(); }
    }

    // ---------- MCP-Server ----------
    private static int Main()
    {
        var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // The encoding is created without a byte order mark, so the first reply does not start
        // with BOM bytes that the client would have to parse.
        aus = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = false };
        string zeile;
        // The loop ends only when standard input is closed, which is taken as the signal to shut
        // down.
        while ((zeile = reader.ReadLine()) != null)
        {
            zeile = zeile.Trim();
            if (zeile.Length == 0) continue;
            Dictionary<string, object> m;
            // Lines that are not valid JSON, and JSON that is not an object (such as an array),
            // are dropped without any reply.
            try { m = json.DeserializeObject(zeile) as Dictionary<string, object>; }
            catch { continue; }
            if (m == null) continue;
            // A message without an id is a notification. Failures while handling it are swallowed
            // rather than answered.
            object id = m.ContainsKey("id") ? m["id"] : null;
            try { Anfrage(m, id); }
            catch (Exception ex) {
                // -32603 is the JSON-RPC code for an internal error.
                if (id != null) Senden(D("jsonrpc", "2.0", "id", id, "error", D("code", -32603, "message", ex.Message)));
            }
        }
        // Ends the browser session with a short 2-second timeout and ignores any failure, so
        // shutdown cannot hang or throw here.
        try { if (bidi.Offen && bidi.Sitzung != null) bidi.Rufe("session.end", null, 2000); } catch { }
        bidi.Schliessen();
        return 0;
    }

    /// <summary>
    /// Sends at most one reply per message. Unknown methods are answered only when the message has
    /// an id, so notifications such as the client's initialized notice get no reply.
    /// </summary>
    private static void Anfrage(Dictionary<string, object> m, object id)
    {
        string methode = m.ContainsKey("method") ? m["method"] as string : null;
        var par = m.ContainsKey("params") ? m["params"] as Dictionary<string, object> : null;

        if (methode == "initialize")
        {
            // Echoes the protocol version the client asked for, and falls back to the built-in
            // value only when none is given.
            object version = par != null && par.ContainsKey("protocolVersion") ? par["protocolVersion"] : "2025-06-18";
            Senden(D("jsonrpc", "2.0", "id", id, "result", D(
                "protocolVersion", version,
                "capabilities", D("tools", D()),
                "serverInfo", D("name", "lanvedor-browser", "version", VERSION),
                "instructions",
                    "Steuert den LANVEDOR Browser auf diesem Rechner (nur wenn im LANVEDOR Browser unter Einstellungen > KI 'KI darf den Browser steuern' an ist). " +
                    "Ablauf: lanvedor_tabs oder lanvedor_oeffnen, dann lanvedor_text/lanvedor_elemente lesen, mit lanvedor_klicken/lanvedor_tippen handeln, mit lanvedor_bild pruefen.")));
            return;
        }
        if (methode == "ping") { Senden(D("jsonrpc", "2.0", "id", id, "result", D())); return; }
        if (methode == "tools/list")
        {
            // Each cached entry of name, description and schema becomes one tool description, in
            // list order.
            Senden(D("jsonrpc", "2.0", "id", id, "result", D("tools",
                Werkzeuge().Select(w => (object)D("name", w[0], "description", w[1], "inputSchema", w[2])).ToArray())));
            return;
        }
        if (methode == "tools/call")
        {
            string name = par != null && par.ContainsKey("name") ? par["name"] as string : null;
            var a = par != null && par.ContainsKey("arguments") ? par["arguments"] as Dictionary<string, object> : null;
            if (a == null) a = new Dictionary<string, object>();
            // An unknown tool name is a protocol error (-32602) and is rejected before any
            // connection attempt. Failures inside a known tool are instead returned as a normal
            // result with isError set, so the model can read the message.
            if (!Werkzeuge().Any(w => (string)w[0] == name))
            {
                Senden(D("jsonrpc", "2.0", "id", id, "error", D("code", -32602, "message", "Unbekanntes Werkzeug")));
                return;
            }
            try
            {
                Bereit();
                object ergebnis = Ausfuehren(name, a);
                // A BildDaten result becomes PNG image content. Any other result is turned into
                // text, and null becomes an empty string.
                object[] teile = ergebnis is BildDaten
                    ? new object[] { D("type", "image", "data", ((BildDaten)ergebnis).Daten, "mimeType", "image/png") }
                    : new object[] { D("type", "text", "text", Convert.ToString(ergebnis)) };
                Senden(D("jsonrpc", "2.0", "id", id, "result", D("content", teile)));
            }
            catch (Exception ex)
            {
                // For an AggregateException, the message of its inner exception is shown instead
                // of the wrapper's generic text.
                string txt = ex is AggregateException && ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                Senden(D("jsonrpc", "2.0", "id", id, "result", D(
                    "content", new object[] { D("type", "text", "text", "Fehler: " + txt) }, "isError", true)));
            }
            return;
        }
        if (id != null)
            Senden(D("jsonrpc", "2.0", "id", id, "error", D("code", -32601, "message", "Methode nicht unterstuetzt: " + methode)));
    }

    /// <summary>
    /// Returns immediately when the connection is open and a session exists. An open connection
    /// without a session skips Verbinden and only requests a session. A reply without sessionId
    /// stores an empty string, which is non-null, so no further session is requested.
    /// </summary>
    private static void Bereit()
    {
        if (bidi.Offen && bidi.Sitzung != null) return;
        if (!bidi.Offen)
        {
            try { bidi.Verbinden(adresse); }
            catch {
                throw new Fehler("Der LANVEDOR Browser ist nicht erreichbar (" + adresse + "). " +
                    "Bitte den LANVEDOR Browser starten und unter Einstellungen > KI den Schalter \"KI darf den Browser steuern\" einschalten.");
            }
        }
        try
        {
            var r = bidi.Rufe("session.new", D("capabilities", D()), 30000);
            bidi.Sitzung = r.ContainsKey("sessionId") ? r["sessionId"] as string : "";
        }
        catch (Exception ex)
        {
            // Closes the connection after a refused session, so the next tool call starts again
            // with Verbinden.
            bidi.Schliessen();
            throw new Fehler("Der LANVEDOR Browser hat die Steuerung abgelehnt: " + ex.Message +
                ". Vermutlich steuert gerade schon ein anderes Programm. Dieses beenden oder den Schalter im LANVEDOR Browser aus- und wieder einschalten.");
        }
    }

    // ---------- Tabs und Ziel ----------
    private static List<Dictionary<string, object>> Tabs()
    {
        // maxDepth 0 asks only for top-level contexts, so frames inside pages are not listed. A
        // reply without contexts, or with entries that are not objects, yields fewer or no tabs.
        var r = bidi.Rufe("browsingContext.getTree", D("maxDepth", 0), 30000);
        var liste = new List<Dictionary<string, object>>();
        var k = r.ContainsKey("contexts") ? r["contexts"] as System.Collections.IEnumerable : null;
        if (k != null)
            foreach (var x in k) { var d = x as Dictionary<string, object>; if (d != null) liste.Add(d); }
        return liste;
    }
    /// <summary>
    /// Picks the tab in this order: an explicit kontext argument (stored in aktiv without checking
    /// it exists), then aktiv if it is still in the tree, then the first visible tab, then the
    /// first tab. For example, if aktiv was closed in the browser, it is missing from the tree and
    /// the visible tab is chosen.
    /// </summary>
    private static string Kontext(Dictionary<string, object> a)
    {
        string k = S(a, "kontext");
        if (!String.IsNullOrEmpty(k)) { aktiv = k; return k; }
        var tabs = Tabs();
        if (aktiv != null && tabs.Any(c => (string)c["context"] == aktiv)) return aktiv;
        if (tabs.Count == 0) throw new Fehler("Kein Tab offen.");
        // der sichtbare Tab zaehlt als aktuell, sonst der erste
        foreach (var c in tabs)
        {
            try {
                // Each probe has its own 5-second limit, and a failing tab is skipped, so one
                // broken page does not stop the search.
                var v = bidi.Rufe("script.evaluate", D("expression", "document.visibilityState", "target", D("context", c["context"]), "awaitPromise", false), 5000);
                var rv = v.ContainsKey("result") ? v["result"] as Dictionary<string, object> : null;
                if (rv != null && rv.ContainsKey("value") && (rv["value"] as string) == "visible") { aktiv = (string)c["context"]; return aktiv; }
            } catch { }
        }
        aktiv = (string)tabs[0]["context"];
        return aktiv;
    }
    private static object Js(string ctx, string ausdruck, int ms = 30000)
    {
        // awaitPromise makes the command wait for promise results. resultOwnership none asks the
        // browser not to keep a handle to the returned value.
        var r = bidi.Rufe("script.evaluate", D("expression", ausdruck, "target", D("context", ctx), "awaitPromise", true, "resultOwnership", "none"), ms);
        string typ = r.ContainsKey("type") ? r["type"] as string : "";
        // A script exception becomes a Fehler carrying the page's own error text, or "unbekannt"
        // when no text is given.
        if (typ == "exception")
        {
            var details = r.ContainsKey("exceptionDetails") ? r["exceptionDetails"] as Dictionary<string, object> : null;
            throw new Fehler("Fehler auf der Seite: " + (details != null && details.ContainsKey("text") ? details["text"] : "unbekannt"));
        }
        return Wert(r.ContainsKey("result") ? r["result"] as Dictionary<string, object> : null);
    }
    private static string JsText(string ctx, string ausdruck, int ms = 30000)
    {
        // Convert.ToString turns a null result from undefined or null into an empty string, so
        // callers always get a string.
        return Convert.ToString(Js(ctx, ausdruck, ms));
    }
    /// <summary>
    /// Converts a BiDi serialized value into plain .NET values. Primitives pass through unchanged,
    /// arrays become object arrays, and objects become dictionaries. Object members arrive as [key,
    /// value] pairs; for example, [["x", {type: number, value: 5}]] becomes {x: 5}. Other types
    /// return their value if one is present, otherwise "[type]".
    /// </summary>
    private static object Wert(Dictionary<string, object> v)
    {
        if (v == null) return null;
        string typ = v.ContainsKey("type") ? v["type"] as string : "";
        object val = v.ContainsKey("value") ? v["value"] : null;
        switch (typ)
        {
            case "string": case "number": case "boolean": return val;
            case "undefined": case "null": return null;
            case "array":
                var liste = new List<object>();
                var an = val as System.Collections.IEnumerable;
                if (an != null) foreach (var e in an) liste.Add(Wert(e as Dictionary<string, object>));
                return liste.ToArray();
            case "object":
                var d = new Dictionary<string, object>();
                var eintraege = val as System.Collections.IEnumerable;
                if (eintraege != null) foreach (var e in eintraege)
                {
                    // Entries that are not an array with at least two elements are skipped.
                    var paar = e as object[];
                    if (paar != null && paar.Length >= 2)
                    {
                        // A key can be a plain string or a serialized value. A serialized key is
                        // converted with Wert and then turned into text.
                        string schl = paar[0] as string ?? Convert.ToString(Wert(paar[0] as Dictionary<string, object>));
                        d[schl] = Wert(paar[1] as Dictionary<string, object>);
                    }
                }
                return d;
            default:
                return val ?? ("[" + typ + "]");
        }
    }
    /// <summary>
    /// Missing keys and null values give null, and anything else gives invariant-culture text. For
    /// example, the number 3 gives "3" and true gives "True".
    /// </summary>
    private static string S(Dictionary<string, object> a, string k)
    {
        if (!a.ContainsKey(k) || a[k] == null) return null;
        return Convert.ToString(a[k], CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only a real JSON boolean true counts, so the string "true" gives false.
    /// </summary>
    private static bool B(Dictionary<string, object> a, string k)
    {
        return a.ContainsKey(k) && a[k] is bool && (bool)a[k];
    }
    /// <summary>
    /// Accepts numbers and numeric strings in invariant culture, so "1.5" gives 1.5. Missing or
    /// unparsable values give null, which lets callers fall back to their defaults.
    /// </summary>
    private static double? N(Dictionary<string, object> a, string k)
    {
        if (!a.ContainsKey(k) || a[k] == null) return null;
        try { return Convert.ToDouble(a[k], CultureInfo.InvariantCulture); } catch { return null; }
    }
    /// <summary>
    /// Builds the lookup script for one target. The target is embedded with json.Serialize, so
    /// quotes or backslashes in it cannot end the script string. Lookup order: an all-digit target
    /// is matched against data-lanvedor-nr from the last lanvedor_elemente run. Next it is tried as
    /// a CSS selector, and an invalid selector is swallowed. Then comes exact visible text, and
    /// finally a substring match limited to elements with fewer than 4 children, so large
    /// containers that merely include the text are passed over. The element is scrolled to the
    /// centre before its rectangle is read, so the returned x/y are viewport coordinates valid
    /// after that scroll.
    /// </summary>
    private static string ElementJs(string ziel)
    {
        // The script returns null when nothing matches. Js passes that back as null, which
        // ElementFinden reports as not found. An all-digit target that matches no number still
        // falls through to the selector and text steps.
        return "(() => {\r\n" +
"    const z = " + json.Serialize(ziel) + ";\r\n" +
"    let el = null;\r\n" +
"    if (/^\\d+$/.test(z)) el = document.querySelector('[data-lanvedor-nr=\"' + z + '\"]');\r\n" +
"    if (!el) { try { el = document.querySelector(z); } catch (e) {} }\r\n" +
"    if (!el) {\r\n" +
"      const kl = z.toLowerCase();\r\n" +
"      const kand = [...document.querySelectorAll('a,button,input,textarea,select,[role=button],[role=link],[role=tab],[role=menuitem],label,summary,span,div,li,td')];\r\n" +
"      el = kand.find(e => (e.innerText || e.value || e.getAttribute('aria-label') || '').trim().toLowerCase() === kl)\r\n" +
"        || kand.find(e => (e.innerText || e.value || e.getAttribute('aria-label') || '').trim().toLowerCase().includes(kl) && e.children.length < 4);\r\n" +
"    }\r\n" +
"    if (!el) return null;\r\n" +
"    el.scrollIntoView({ block: 'center', inline: 'center' });\r\n" +
"    const r = el.getBoundingClientRect();\r\n" +
"    return { x: Math.round(r.left + r.width / 2), y: Math.round(r.top + r.height / 2), art: el.tagName.toLowerCase(), text: (el.innerText || el.value || '').trim().slice(0, 60) };\r\n" +
"  })()";
    }
    // liefert {x, y, art, text} des Ziels (Nummer aus lanvedor_elemente, CSS-Selektor oder sichtbarer Text)
    private static Dictionary<string, object> ElementFinden(string ctx, string ziel)
    {
        var r = Js(ctx, ElementJs(ziel)) as Dictionary<string, object>;
        if (r == null) throw new Fehler("Element nicht gefunden: " + ziel + ". Tipp: erst lanvedor_elemente aufrufen und die Nummer nehmen.");
        return r;
    }

    // ---------- Eingabe ----------
    private static void Klicken(string ctx, double x, double y, bool doppelt)
    {
        // One mouse source moves to the rounded viewport point (10.6 becomes 11), presses the left
        // button (0), holds it for 60 ms and releases it. A double click appends a second press
        // and release after another 60 ms pause.
        var a = new List<object> {
            D("type", "pointerMove", "x", (int)Math.Round(x), "y", (int)Math.Round(y), "origin", "viewport"),
            D("type", "pointerDown", "button", 0),
            D("type", "pause", "duration", 60),
            D("type", "pointerUp", "button", 0)
        };
        if (doppelt)
        {
            a.Add(D("type", "pause", "duration", 60));
            a.Add(D("type", "pointerDown", "button", 0));
            a.Add(D("type", "pause", "duration", 60));
            a.Add(D("type", "pointerUp", "button", 0));
        }
        bidi.Rufe("input.performActions", D("context", ctx, "actions",
            new[] { D("type", "pointer", "id", "maus", "parameters", D("pointerType", "mouse"), "actions", a.ToArray()) }), 30000);
        // Releasing the input state after each sequence ensures no button or key stays pressed for
        // the next tool call.
        bidi.Rufe("input.releaseActions", D("context", ctx), 30000);
    }
    private static void Tasten(string ctx, string kombi)
    {
        // '+' always acts as the separator, so "Ctrl+A" splits into "Ctrl" and "A", and empty
        // pieces from "Ctrl++" are dropped.
        var teile = kombi.Split('+').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        var zeichen = new List<string>();
        foreach (var t in teile)
        {
            // Known names map through TASTEN. Any other single character is sent as typed, keeping
            // its case. Longer unknown names abort with a Fehler before any input is sent.
            string kod; if (TASTEN.TryGetValue(t.ToLowerInvariant(), out kod)) zeichen.Add(kod);
            else if (t.Length == 1) zeichen.Add(t);
            else throw new Fehler("Unbekannte Taste in: " + kombi);
        }
        var a = new List<object>();
        // All keys go down in the given order and come up in reverse, so modifiers stay held
        // around the last key: Ctrl down, A down, A up, Ctrl up.
        foreach (var z in zeichen) a.Add(D("type", "keyDown", "value", z));
        for (int i = zeichen.Count - 1; i >= 0; i--) a.Add(D("type", "keyUp", "value", zeichen[i]));
        bidi.Rufe("input.performActions", D("context", ctx, "actions",
            new[] { D("type", "key", "id", "tastatur", "actions", a.ToArray()) }), 30000);
        bidi.Rufe("input.releaseActions", D("context", ctx), 30000);
    }
    private static void Tippen(string ctx, string text)
    {
        var a = new List<object>();
        // Splitting by text elements sends a surrogate pair, or a base character with its
        // combining marks, as one key value instead of separate halves.
        var en = StringInfo.GetTextElementEnumerator(text);
        while (en.MoveNext()) { string z = (string)en.Current; a.Add(D("type", "keyDown", "value", z)); a.Add(D("type", "keyUp", "value", z)); }
        bidi.Rufe("input.performActions", D("context", ctx, "actions",
            new[] { D("type", "key", "id", "tastatur", "actions", a.ToArray()) }), 120000);
        bidi.Rufe("input.releaseActions", D("context", ctx), 30000);
    }
    /// <summary>
    /// Polls document.readyState about every 300 ms until it reads "complete" or the deadline
    /// passes. Errors during navigation are ignored. On timeout it returns silently and never
    /// throws, and the last probe can run up to 3 seconds past the deadline.
    /// </summary>
    private static void SeiteGeladen(string ctx, int ms = 15000)
    {
        var bis = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < bis)
        {
            try { if (JsText(ctx, "document.readyState", 3000) == "complete") break; }
            catch { }
            Thread.Sleep(300);
        }
    }

    // ---------- Werkzeuge ----------
    private static List<object[]> liste;
    /// <summary>
    /// The list is built once and then cached. Each entry is name, description and input schema.
    /// Its order is the tools/list order, and Anfrage checks tools/call names against it.
    /// </summary>
    private static List<object[]> Werkzeuge()
    {
        if (liste != null) return liste;
        // Adds the optional kontext property to a properties dictionary in place and returns that
        // same dictionary.
        Func<Dictionary<string, object>, Dictionary<string, object>> mitKontext = pr => { pr["kontext"] = D("type", "string", "description", "Tab-Kennung aus lanvedor_tabs (leer = aktueller Tab)"); return pr; };
        // The required list is added only when one is given.
        Func<Dictionary<string, object>, string[], Dictionary<string, object>> schema = (pr, pflicht) => {
            var o = D("type", "object", "properties", pr);
            if (pflicht != null) o["required"] = pflicht;
            return o;
        };
        Func<string, Dictionary<string, object>> prop = t => D("type", t);
        liste = new List<object[]> {
            new object[] { "lanvedor_tabs", "Listet alle offenen Tabs des LANVEDOR Browsers mit Kennung, Titel und Adresse. Der zuletzt benutzte Tab ist markiert.", schema(D(), null) },
            new object[] { "lanvedor_oeffnen", "Oeffnet eine Adresse im LANVEDOR Browser, standardmaessig in einem neuen Tab, und wartet, bis die Seite geladen ist.",
                schema(mitKontext(D("adresse", D("type", "string", "description", "z. B. https://example.com"),
                    "neuer_tab", D("type", "boolean", "description", "Standard true; false = im aktuellen Tab"))), new[] { "adresse" }) },
            new object[] { "lanvedor_tab_waehlen", "Holt einen Tab nach vorne und benutzt ihn fuer die folgenden Schritte.",
                schema(D("kontext", prop("string")), new[] { "kontext" }) },
            new object[] { "lanvedor_tab_schliessen", "Schliesst einen Tab.",
                schema(D("kontext", prop("string")), new[] { "kontext" }) },
            new object[] { "lanvedor_zurueck", "Geht im Tab eine Seite zurueck (oder mit schritte=1 vor).",
                schema(mitKontext(D("schritte", D("type", "number", "description", "-1 = zurueck (Standard), 1 = vor"))), null) },
            new object[] { "lanvedor_text", "Liest den sichtbaren Text der Seite (Titel, Adresse, Inhalt). Lange Seiten werden gekuerzt; mit ab= weiterlesen.",
                schema(mitKontext(D("ab", D("type", "number", "description", "Startzeichen (Standard 0)"), "laenge", D("type", "number", "description", "Hoechstens so viele Zeichen (Standard 20000)"))), null) },
            new object[] { "lanvedor_elemente", "Listet klickbare und ausfuellbare Elemente der Seite mit Nummern. Die Nummer kann bei lanvedor_klicken und lanvedor_tippen als ziel benutzt werden.",
                schema(mitKontext(D()), null) },
            new object[] { "lanvedor_bild", "Macht ein Bildschirmfoto des sichtbaren Seitenbereichs (oder der ganzen Seite).",
                schema(mitKontext(D("ganze_seite", prop("boolean"))), null) },
            new object[] { "lanvedor_klicken", "Klickt auf ein Element: Nummer aus lanvedor_elemente, CSS-Selektor oder sichtbarer Text. Alternativ x/y im sichtbaren Bereich.",
                schema(mitKontext(D("ziel", prop("string"), "x", prop("number"), "y", prop("number"), "doppelt", prop("boolean"))), null) },
            new object[] { "lanvedor_tippen", "Tippt Text. Mit ziel (Nummer, Selektor oder Text) wird das Feld vorher angeklickt; leeren=true loescht den alten Inhalt; enter=true drueckt danach Enter.",
                schema(mitKontext(D("text", prop("string"), "ziel", prop("string"), "leeren", prop("boolean"), "enter", prop("boolean"))), new[] { "text" }) },
            new object[] { "lanvedor_taste", "Drueckt eine Taste oder Kombination, z. B. Enter, Escape, Tab, Ctrl+A, Shift+Tab, PageDown.",
                schema(mitKontext(D("taste", prop("string"))), new[] { "taste" }) },
            new object[] { "lanvedor_scrollen", "Scrollt die Seite nach unten (positiv) oder oben (negativ), in Bildschirmhoehen.",
                schema(mitKontext(D("seiten", D("type", "number", "description", "z. B. 1 oder -1"))), null) },
            new object[] { "lanvedor_skript", "Fuehrt JavaScript auf der Seite aus und gibt das Ergebnis zurueck (Ausdruck, Promises werden abgewartet). Fuer Faelle, die die anderen Werkzeuge nicht abdecken.",
                schema(mitKontext(D("code", prop("string"))), new[] { "code" }) }
        };
        return liste;
    }

    /// <summary>
    /// Holds the base64 screenshot data from captureScreenshot. It is a separate type so Anfrage
    /// can tell an image result from text.
    /// </summary>
    private class BildDaten { public string Daten; }

    /// <summary>
    /// Each case returns either text or a BildDaten. A name without a case falls through to the
    /// final throw.
    /// </summary>
    private static object Ausfuehren(string name, Dictionary<string, object> a)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (name)
        {
            case "lanvedor_tabs":
            {
                // Each line has the form "id | title | url", and the remembered tab is marked with
                // a star. A title that cannot be read within 3 seconds stays blank and does not
                // fail the listing.
                var sb = new StringBuilder();
                foreach (var c in Tabs())
                {
                    string id = (string)c["context"];
                    string titel = "";
                    try { titel = JsText(id, "document.title", 3000) ?? ""; } catch { }
                    if (titel.Length > 80) titel = titel.Substring(0, 80);
                    sb.Append((id == aktiv ? "* " : "  ") + id + " | " + titel + " | " + c["url"] + "\n");
                }
                return sb.Length > 0 ? sb.ToString().TrimEnd('\n') : "Keine Tabs.";
            }
            case "lanvedor_oeffnen":
            {
                string ctx;
                // Only an explicit boolean false reuses a tab. A missing or non-boolean value
                // opens a new tab.
                if (a.ContainsKey("neuer_tab") && a["neuer_tab"] is bool && !(bool)a["neuer_tab"])
                {
                    ctx = Kontext(a);
                }
                else
                {
                    var neu = bidi.Rufe("browsingContext.create", D("type", "tab"), 30000);
                    ctx = (string)neu["context"];
                    // The new tab becomes the remembered tab at once, even if the navigation that
                    // follows fails.
                    aktiv = ctx;
                }
                string adr = (S(a, "adresse") ?? "").Trim();
                if (!Regex.IsMatch(adr, @"^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase)) adr = "https://" + adr;
                // Waits up to 60 seconds for a complete load. An error whose message contains
                // "Zeitueberschreitung" is ignored, so a slow page is still reported as opened;
                // other errors propagate.
                try { bidi.Rufe("browsingContext.navigate", D("context", ctx, "url", adr, "wait", "complete"), 60000); }
                catch (Fehler fe) { if (!fe.Message.Contains("Zeitueberschreitung")) throw; }
                // Bringing the tab to the front is best effort and does not fail the tool.
                try { bidi.Rufe("browsingContext.activate", D("context", ctx), 30000); } catch { }
                string titel = ""; try { titel = JsText(ctx, "document.title", 30000); } catch { }
                return "Geoeffnet in Tab " + ctx + ": " + titel + " (" + adr + ")";
            }
            case "lanvedor_tab_waehlen":
                // The given id is not checked against the tab tree. aktiv changes only after the
                // browser has accepted the activation.
                bidi.Rufe("browsingContext.activate", D("context", S(a, "kontext")), 30000);
                aktiv = S(a, "kontext");
                return "Tab " + aktiv + " ist jetzt aktiv.";
            case "lanvedor_tab_schliessen":
                bidi.Rufe("browsingContext.close", D("context", S(a, "kontext")), 30000);
                // The remembered tab is forgotten only when it is the one closed.
                if (aktiv == S(a, "kontext")) aktiv = null;
                return "Tab geschlossen.";
            case "lanvedor_zurueck":
            {
                string ctx = Kontext(a);
                double? s = N(a, "schritte");
                // A missing or zero step count becomes -1 (back). Other values are truncated, so
                // 2.7 becomes 2.
                bidi.Rufe("browsingContext.traverseHistory", D("context", ctx, "delta", s.HasValue && s.Value != 0 ? (int)s.Value : -1), 30000);
                SeiteGeladen(ctx);
                return "Jetzt: " + JsText(ctx, "location.href");
            }
            case "lanvedor_text":
            {
                string ctx = Kontext(a);
                // A single script reads the title, the URL and the body text as a three-element
                // array, so all three come from the same page state.
                var z = Js(ctx, "[document.title, location.href, (document.body ? document.body.innerText : '')]") as object[];
                int ab = (int)(N(a, "ab") ?? 0);
                int laenge = (int)(N(a, "laenge") ?? 20000);
                string text = z != null && z.Length > 2 ? Convert.ToString(z[2]) ?? "" : "";
                // The start is clamped to the range 0 to the text length. For a 50000-character
                // text with the defaults, characters 0 to 19999 are returned together with the
                // hint ab=20000.
                if (ab < 0) ab = 0; if (ab > text.Length) ab = text.Length;
                string stueck = text.Substring(ab, Math.Min(laenge, text.Length - ab));
                return "Titel: " + (z != null ? z[0] : "") + "\nAdresse: " + (z != null ? z[1] : "") + "\n\n" + stueck +
                    (ab + laenge < text.Length ? "\n\n[... gekuerzt, " + text.Length + " Zeichen gesamt, weiter mit ab=" + (ab + laenge) + "]" : "");
            }
            case "lanvedor_elemente":
            {
                // The script renumbers on every call, so numbers from an earlier listing may point
                // to different elements afterwards.
                string s = JsText(Kontext(a), ELEMENTE_JS);
                return string.IsNullOrEmpty(s) ? "Keine Elemente gefunden." : s;
            }
            case "lanvedor_bild":
            {
                string ctx = Kontext(a);
                // With ganze_seite the whole document is captured, otherwise only the viewport,
                // with a 60-second limit.
                var r = bidi.Rufe("browsingContext.captureScreenshot", D("context", ctx, "origin", B(a, "ganze_seite") ? "document" : "viewport"), 60000);
                return new BildDaten { Daten = (string)r["data"] };
            }
            case "lanvedor_klicken":
            {
                string ctx = Kontext(a);
                double? x = N(a, "x"), y = N(a, "y");
                string beschreibung = "Punkt " + x + "," + y;
                string ziel = S(a, "ziel");
                // A given ziel takes precedence over any x and y, which are replaced by the centre
                // of the found element.
                if (!String.IsNullOrEmpty(ziel))
                {
                    var el = ElementFinden(ctx, ziel);
                    x = Convert.ToDouble(el["x"], inv); y = Convert.ToDouble(el["y"], inv);
                    beschreibung = el["art"] + " \"" + el["text"] + "\"";
                    // Gives the scroll done during the lookup time to take effect before the click
                    // uses the returned coordinates.
                    Thread.Sleep(150);
                }
                if (!x.HasValue || !y.HasValue) throw new Fehler("ziel oder x/y angeben.");
                // Seite vor dem Klick merken, um zu erkennen, ob danach neu geladen wird
                string vorher = "";
                try { vorher = JsText(ctx, "location.href"); } catch { }
                string sicht = ""; try { sicht = JsText(ctx, "document.visibilityState", 3000); } catch { }
                // The DOM click is used only for a hidden tab together with a ziel. Plain x and y
                // in a hidden tab still go through pointer actions.
                if (sicht == "hidden" && !String.IsNullOrEmpty(ziel))
                {
                    // Bei verdecktem Tab wird das Element per HTMLElement.click() direkt auf der Seite angeklickt.
                    Js(ctx, "(() => { const p = " + ElementJs(ziel) + "; const el = document.elementFromPoint(p.x, p.y); if (el) { el.click(); } return !!el; })()");
                }
                else
                {
                    Klicken(ctx, x.Value, y.Value, B(a, "doppelt"));
                }
                Thread.Sleep(300);
                // Checks up to 10 times at 300 ms (about 3 seconds) whether the URL has changed,
                // and stops early once it differs. It then waits up to 10 seconds for the load to
                // complete.
                for (int i = 0; i < 10; i++)
                {
                    string jetzt; try { jetzt = JsText(ctx, "location.href", 3000); } catch { jetzt = ""; }
                    if (jetzt != vorher) break;
                    Thread.Sleep(300);
                }
                SeiteGeladen(ctx, 10000);
                // A title that cannot be read is shown as "?", so the click is still reported as
                // done.
                string titel; try { titel = JsText(ctx, "document.title + ' (' + location.href + ')'"); } catch { titel = "?"; }
                return "Geklickt: " + beschreibung + ". Seite jetzt: " + titel;
            }
            case "lanvedor_tippen":
            {
                string ctx = Kontext(a);
                string ziel = S(a, "ziel");
                // The field is focused first with a single click at the centre of the element.
                if (!String.IsNullOrEmpty(ziel))
                {
                    var el = ElementFinden(ctx, ziel);
                    Klicken(ctx, Convert.ToDouble(el["x"], inv), Convert.ToDouble(el["y"], inv), false);
                    Thread.Sleep(150);
                }
                // Select-all followed by Backspace runs after focusing, so it clears only the
                // focused field's content.
                if (B(a, "leeren")) { Tasten(ctx, "Ctrl+A"); Tasten(ctx, "Backspace"); }
                Tippen(ctx, S(a, "text") ?? "");
                // After Enter there is a 500 ms pause, then a wait of up to 10 seconds for a page
                // the form may have loaded.
                if (B(a, "enter")) { Tasten(ctx, "Enter"); Thread.Sleep(500); SeiteGeladen(ctx, 10000); }
                return "Getippt" + (B(a, "enter") ? " und Enter gedrueckt" : "") + ".";
            }
            case "lanvedor_taste":
            {
                string ctx = Kontext(a);
                // A missing taste becomes an empty string, which yields an empty key sequence.
                Tasten(ctx, S(a, "taste") ?? "");
                Thread.Sleep(300);
                return "Taste gedrueckt: " + S(a, "taste");
            }
            case "lanvedor_scrollen":
            {
                string ctx = Kontext(a);
                // Scrolls 90 percent of the viewport height per page, so some content stays
                // visible across a step. Invariant formatting keeps 0.5 as "0.5" in the script
                // instead of "0,5". The reply is the current scroll position out of the maximum.
                double s = N(a, "seiten") ?? 1;
                return "Position: " + JsText(ctx, "window.scrollBy(0, innerHeight * " + s.ToString(inv) + " * 0.9), Math.round(scrollY) + ' von ' + Math.round(document.documentElement.scrollHeight - innerHeight)");
            }
            case "lanvedor_skript":
            {
                // Strings are returned as they are. Any other result is JSON-encoded, so an array
                // becomes "[1,2]" and undefined becomes "null".
                var r = Js(Kontext(a), S(a, "code") ?? "");
                return r is string ? (string)r : json.Serialize(r);
            }
        }
        // Reached only by a name that passed the check in Anfrage but has no case above.
        throw new Fehler("Unbekanntes Werkzeug");
    }
}
