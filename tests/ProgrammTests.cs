/*
 * Drives the program like an MCP client, one Lauf per test, against a Browser fixture shared by
 * the whole class. Most tests open one of two local pages, seite.html and zweite.html, and then
 * check the exact text that each tool returns, often reading the page state back through
 * lanvedor_skript. Tab ids are never known in advance; they are parsed out of the reply text of
 * lanvedor_oeffnen. Two tests start their own browsers or extra program runs to check how the
 * connection is refused, lost and regained.
 */
using System;
using System.Linq;
using System.Text.Json;
using Xunit;

/// <summary>
/// Jeder Test faehrt das Programm wie ein MCP-Client ueber stdio gegen headless Firefox ESR.
/// Firefox erlaubt nur eine Sitzung, daher laufen die Tests dieser Klasse nacheinander.
/// </summary>
public class ProgrammTests : IClassFixture<Browser>
{
    readonly Browser browser;
    /// <summary>
    /// File URIs of the test pages, which are copied next to the test binaries in the seiten
    /// folder.
    /// </summary>
    static readonly string SEITE = Lauf.Seite("seite.html"), ZWEITE = Lauf.Seite("zweite.html");

    public ProgrammTests(Browser b) { browser = b; }

    /// <summary>
    /// Cuts the tab id out of an open reply, for example "Geoeffnet in Tab abc: Testseite (...)"
    /// gives "abc".
    /// </summary>
    static string Tab(string geoeffnet) => geoeffnet.Substring("Geoeffnet in Tab ".Length).Split(':')[0];

    [Fact]
    public void Initialize_Ping_und_Zeilen_ohne_Antwort()
    {
        using var p = new Lauf(browser.Adresse);
        var r = p.Rufe("initialize", new { protocolVersion = "2024-11-05" }).GetProperty("result");
        Assert.Equal("2024-11-05", r.GetProperty("protocolVersion").GetString());
        Assert.Equal("lanvedor-browser", r.GetProperty("serverInfo").GetProperty("name").GetString());
        // The notification carries no id and the next line is not valid JSON; neither may produce
        // an output line, otherwise Rufe for ping would read a reply with the wrong id.
        p.Schreibe("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
        p.Schreibe("{kaputt");
        // Die naechste Antwort gehoert schon zum ping.
        Assert.Equal(JsonValueKind.Object, p.Rufe("ping").GetProperty("result").ValueKind);
    }

    [Fact]
    public void Werkzeugliste_und_Fehlercodes()
    {
        using var p = new Lauf(browser.Adresse);
        var werkzeuge = p.Rufe("tools/list").GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        // Assert.Equal on the sequence checks the order of the tools as well as their names.
        Assert.Equal(new[] { "lanvedor_tabs", "lanvedor_oeffnen", "lanvedor_tab_waehlen", "lanvedor_tab_schliessen", "lanvedor_zurueck",
            "lanvedor_text", "lanvedor_elemente", "lanvedor_bild", "lanvedor_klicken", "lanvedor_tippen", "lanvedor_taste", "lanvedor_scrollen", "lanvedor_skript" },
            werkzeuge.Select(w => w.GetProperty("name").GetString()));
        // Index 9 in the list above is lanvedor_tippen.
        var tippen = werkzeuge[9].GetProperty("inputSchema");
        Assert.Equal("text", tippen.GetProperty("required")[0].GetString());
        Assert.Equal("string", tippen.GetProperty("properties").GetProperty("kontext").GetProperty("type").GetString());
        // These are the JSON-RPC codes for an unknown method and for invalid parameters; an
        // unknown tool name is a protocol error, not an isError result.
        Assert.Equal(-32601, p.Rufe("gibt/es/nicht").GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(-32602, p.Rufe("tools/call", new { name = "lanvedor_fliegen" }).GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public void Oeffnen_Tabs_Waehlen_Schliessen()
    {
        using var p = new Lauf(browser.Adresse);
        // Without neuer_tab a new tab is opened; the reply ends with the page title and the URI in
        // brackets.
        string erster = p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE });
        Assert.Equal("Testseite (" + SEITE + ")", erster.Substring(erster.IndexOf(": ") + 2));
        string x = Tab(erster);
        // With neuer_tab = false the page loads into the same tab x, so the reply names x again.
        Assert.Equal("Geoeffnet in Tab " + x + ": Zweite (" + ZWEITE + ")", p.Werkzeug("lanvedor_oeffnen", new { adresse = ZWEITE, neuer_tab = false }));
        string y = Tab(p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE }));
        Assert.NotEqual(x, y);
        string tabs = p.Werkzeug("lanvedor_tabs");
        // The list marks the active tab with "* " and the others with two spaces, then id, title
        // and URI separated by " | ".
        Assert.Contains("* " + y + " | Testseite | " + SEITE, tabs);
        Assert.Contains("  " + x + " | Zweite | " + ZWEITE, tabs);

        Assert.Equal("Tab " + x + " ist jetzt aktiv.", p.Werkzeug("lanvedor_tab_waehlen", new { kontext = x }));
        Assert.Contains("* " + x + " | Zweite", p.Werkzeug("lanvedor_tabs"));
        // The selected tab must really be in the foreground, not only marked active by the
        // program.
        Assert.Equal("visible", p.Werkzeug("lanvedor_skript", new { code = "document.visibilityState" }));

        Assert.Equal("Tab geschlossen.", p.Werkzeug("lanvedor_tab_schliessen", new { kontext = y }));
        Assert.DoesNotContain(y, p.Werkzeug("lanvedor_tabs"));
    }

    [Fact]
    public void Zurueck_und_vor()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE });
        p.Werkzeug("lanvedor_oeffnen", new { adresse = ZWEITE, neuer_tab = false });
        // Without arguments the tab goes one history entry back; schritte = 1 then moves one entry
        // forward again.
        Assert.Equal("Jetzt: " + SEITE, p.Werkzeug("lanvedor_zurueck"));
        Assert.Equal("Jetzt: " + ZWEITE, p.Werkzeug("lanvedor_zurueck", new { schritte = 1 }));
    }

    [Fact]
    public void Text_in_Stuecken()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = ZWEITE });
        // The page text of zweite.html is "0123456789": ab = 2 and laenge = 3 give "234", and the
        // note points to ab = 5, where the next piece starts.
        Assert.Equal("Titel: Zweite\nAdresse: " + ZWEITE + "\n\n234\n\n[... gekuerzt, 10 Zeichen gesamt, weiter mit ab=5]",
            p.Werkzeug("lanvedor_text", new { ab = 2, laenge = 3 }));
        Assert.EndsWith("\n\n0123456789", p.Werkzeug("lanvedor_text"));
    }

    [Fact]
    public void Elemente_und_Klicken_nach_Nummer_Selektor_Text_und_Punkt()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE });
        // Interactive elements are numbered from 1 in page order, with tag, input type in brackets
        // and link target after the arrow.
        var zeilen = p.Werkzeug("lanvedor_elemente").Split('\n');
        Assert.Equal("1 button: Knopf", zeilen[0]);
        Assert.Equal("2 button: Zweimal", zeilen[1]);
        Assert.Equal("3 a: Weiter -> " + ZWEITE, zeilen[2]);
        Assert.Equal("4 input[text]: alt", zeilen[3]);
        // Returns the current text of aus and resets it to "nichts" in the same expression, so
        // each check only sees the effect of the click before it.
        Func<string> aus = () => p.Werkzeug("lanvedor_skript", new { code = "[aus.textContent, aus.textContent = 'nichts'][0]" });

        Assert.Equal("Geklickt: button \"Knopf\". Seite jetzt: Testseite (" + SEITE + ")", p.Werkzeug("lanvedor_klicken", new { ziel = "1" }));
        Assert.Equal("geklickt", aus());
        p.Werkzeug("lanvedor_klicken", new { ziel = "#knopf" });
        Assert.Equal("geklickt", aus());
        // A single click on "Zweimal" leaves aus unchanged; only doppelt = true changes it.
        p.Werkzeug("lanvedor_klicken", new { ziel = "Zweimal" });
        Assert.Equal("nichts", aus());
        p.Werkzeug("lanvedor_klicken", new { ziel = "Zweimal", doppelt = true });
        Assert.Equal("doppelt", aus());
        // x and y click a point on the page without naming an element; the page writes the
        // coordinates it received into aus.
        Assert.StartsWith("Geklickt: Punkt 350,150.", p.Werkzeug("lanvedor_klicken", new { x = 350, y = 150 }));
        Assert.Equal("punkt 350,150", aus());
        // Neu gezaehlt, nachdem Knopf verschwunden ist: Nummer 1 ist jetzt Zweimal.
        p.Werkzeug("lanvedor_skript", new { code = "knopf.style.display = 'none'" });
        // Numbers are assigned afresh on every call and skip hidden elements.
        Assert.StartsWith("1 button: Zweimal\n", p.Werkzeug("lanvedor_elemente"));
        Assert.StartsWith("Geklickt: button \"Zweimal\".", p.Werkzeug("lanvedor_klicken", new { ziel = "1" }));
        // Matching by visible text ignores case here, "weiter" finds the link "Weiter", and the
        // reply names the page reached after the navigation.
        Assert.Equal("Geklickt: a \"Weiter\". Seite jetzt: Zweite (" + ZWEITE + ")", p.Werkzeug("lanvedor_klicken", new { ziel = "weiter" }));
    }

    [Fact]
    public void Klicken_im_Tab_der_nicht_vorne_ist()
    {
        using var p = new Lauf(browser.Adresse);
        string hinten = Tab(p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE }));
        p.Werkzeug("lanvedor_oeffnen", new { adresse = ZWEITE });
        // The first tab is now in the background, yet kontext lets script and click run there.
        Assert.Equal("hidden", p.Werkzeug("lanvedor_skript", new { kontext = hinten, code = "document.visibilityState" }));
        p.Werkzeug("lanvedor_klicken", new { kontext = hinten, ziel = "#knopf" });
        Assert.Equal("geklickt", p.Werkzeug("lanvedor_skript", new { kontext = hinten, code = "aus.textContent" }));
        // HTMLElement.click() kennt kein doppelt: der Doppelklick bleibt hier ein einfacher Klick.
        p.Werkzeug("lanvedor_klicken", new { kontext = hinten, ziel = "Zweimal", doppelt = true });
        Assert.Equal("geklickt", p.Werkzeug("lanvedor_skript", new { kontext = hinten, code = "aus.textContent" }));
    }

    [Fact]
    public void Tippen_und_Tasten()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE });
        // leeren removes the old value "alt" before typing, and Enter submits the form, so the
        // browser lands on zweite.html with the typed value in the query.
        Assert.Equal("Getippt und Enter gedrueckt.", p.Werkzeug("lanvedor_tippen", new { ziel = "input", text = "neu", leeren = true, enter = true }));
        Assert.Equal(ZWEITE + "?q=neu", p.Werkzeug("lanvedor_skript", new { code = "location.href" }));

        p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE, neuer_tab = false });
        // Without leeren the text is appended to the existing value, and non-ASCII letters come
        // through unchanged.
        Assert.Equal("Getippt.", p.Werkzeug("lanvedor_tippen", new { ziel = "input", text = "äb" }));
        Assert.Equal("altäb", p.Werkzeug("lanvedor_skript", new { code = "document.querySelector('input').value" }));
        Assert.Equal("Taste gedrueckt: Ctrl+A", p.Werkzeug("lanvedor_taste", new { taste = "Ctrl+A" }));
        // Ctrl+A selected the whole field, so Backspace leaves it empty.
        p.Werkzeug("lanvedor_taste", new { taste = "Backspace" });
        Assert.Equal("", p.Werkzeug("lanvedor_skript", new { code = "document.querySelector('input').value" }));
    }

    [Fact]
    public void Scrollen()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE });
        // The page computes the expected reply itself: one page is 90 % of the window height, for
        // example 540 for a height of 600, followed by the largest possible scroll position.
        string schritt = p.Werkzeug("lanvedor_skript", new { code = "Math.round(innerHeight * 0.9) + ' von ' + Math.round(document.documentElement.scrollHeight - innerHeight)" });
        Assert.Equal("Position: " + schritt, p.Werkzeug("lanvedor_scrollen", new { seiten = 1 }));
        // Scrolling back one page from the first step ends at position 0.
        Assert.StartsWith("Position: 0 von", p.Werkzeug("lanvedor_scrollen", new { seiten = -1 }));
    }

    [Fact]
    public void Bild_sichtbar_und_ganze_Seite()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE });
        Func<object, int> hoehe = argumente =>
        {
            // Rufe is used directly because the result is an image part, while Werkzeug reads only
            // text.
            var teil = p.Rufe("tools/call", new { name = "lanvedor_bild", arguments = argumente }).GetProperty("result").GetProperty("content")[0];
            Assert.Equal("image", teil.GetProperty("type").GetString());
            Assert.Equal("image/png", teil.GetProperty("mimeType").GetString());
            var png = Convert.FromBase64String(teil.GetProperty("data").GetString());
            // Bytes 1 to 3 of a PNG signature spell "PNG".
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
            // The image height is the big-endian 32-bit value at bytes 20 to 23 of the PNG header.
            return (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        };
        int sichtbar = hoehe(new { });
        // The whole page must be more than 2000 pixels taller than the visible part.
        Assert.True(hoehe(new { ganze_seite = true }) > sichtbar + 2000);
    }

    [Fact]
    public void Skript_gibt_Text_oder_JSON()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = ZWEITE });
        Assert.Equal("Zweite", p.Werkzeug("lanvedor_skript", new { code = "document.title" }));
        // The promise is awaited, and a result that is not a string comes back as compact JSON.
        Assert.Equal("{\"n\":[1,null,true],\"t\":\"x\"}", p.Werkzeug("lanvedor_skript", new { code = "Promise.resolve({ n: [1, null, true], t: 'x' })" }));
    }

    [Fact]
    public void Fehler_kommen_als_isError_zurueck()
    {
        using var p = new Lauf(browser.Adresse);
        p.Werkzeug("lanvedor_oeffnen", new { adresse = SEITE });
        // With null arguments Werkzeug sends an empty object, so neither ziel nor x/y is present.
        Assert.Equal("Fehler: ziel oder x/y angeben.", p.Werkzeug("lanvedor_klicken", null, true));
        Assert.StartsWith("Fehler: Element nicht gefunden: #fehlt. Tipp:", p.Werkzeug("lanvedor_klicken", new { ziel = "#fehlt" }, true));
        Assert.Equal("Fehler: Unbekannte Taste in: Strg+Fliegen", p.Werkzeug("lanvedor_taste", new { taste = "Strg+Fliegen" }, true));
        string seite = p.Werkzeug("lanvedor_skript", new { code = "throw new Error('kaputt')" }, true);
        Assert.StartsWith("Fehler: Fehler auf der Seite: ", seite);
        Assert.Contains("kaputt", seite);
    }

    [Fact]
    public void Browser_nicht_erreichbar_und_nach_Neustart_wieder_da()
    {
        // No browser listens on this port yet, so the first call must fail.
        int port = Browser.FreierPort();
        string adresse = "ws://127.0.0.1:" + port + "/session";
        using var p = new Lauf(adresse);
        Assert.StartsWith("Fehler: Der LANVEDOR Browser ist nicht erreichbar (" + adresse + ").", p.Werkzeug("lanvedor_tabs", null, true));
        // The constructor waits until the port answers; leaving the block ends this browser again,
        // and the next call must report the broken connection.
        using (var weg = new Browser(port)) p.Werkzeug("lanvedor_tabs");
        Assert.Equal("Fehler: Verbindung zum LANVEDOR Browser getrennt", p.Werkzeug("lanvedor_tabs", null, true));
        // A new browser on the same port is found again by the same run without restarting the
        // program.
        using var wieder = new Browser(port);
        Assert.Contains(" | ", p.Werkzeug("lanvedor_tabs"));
    }

    [Fact]
    public void Zweites_Programm_abgelehnt_bis_das_erste_endet()
    {
        // Not in a using block, because the first run is ended in the middle of the test to free
        // the single browser session.
        var erstes = new Lauf(browser.Adresse);
        steuert(erstes);
        using (var zweites = new Lauf(browser.Adresse))
            Assert.StartsWith("Fehler: Der LANVEDOR Browser hat die Steuerung abgelehnt: ", zweites.Werkzeug("lanvedor_tabs", null, true));
        // Closing its input ends the first program, after which a third run may take control.
        erstes.Dispose();
        using var drittes = new Lauf(browser.Adresse);
        steuert(drittes);

        static void steuert(Lauf l) => Assert.Contains(" | ", l.Werkzeug("lanvedor_tabs"));
    }
}
