/*
 * Checks caller identification and the print queue against the shared server fixture of the
 * "sunucu" collection. The HTTP test saves an action and a DeviceEventGenerated rule, then posts
 * numbers to /api/callerid while reading the event stream, and finally checks the call list and
 * the setting the rule wrote. A second test feeds raw serial-line text to SabitHat.Numara. The
 * print test creates printers and a route, triggers jobs from terminal and ticket endpoints, and
 * reads print_queue rows straight from the tenant database to check layout, job order and retry
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Alfa;
using WebPos;
using Xunit;
using static Sunucu;

// Arayan kimlik (HTTP ve seri hat satırları) ve yazdırma kuyruğu.
[Collection("sunucu")]
public class CihazTests
{
    readonly Sunucu S;
    public CihazTests(Sunucu s) { S = s; }

    [Fact]
    public void HttpArayanKimlik()
    {
        // The token from S.Isletme authenticates every admin and event call below. Created with
        // true, the tenant already holds the customer and menu rows that later assertions look up
        // by name.
        string c = "cid", tok = S.Isletme(c, true);
        // /api/callerid authenticates with this per-tenant key instead of the session token, which
        // is why those posts pass null as the token.
        string key = J.S(S.Ok(S.Get("/api/admin/settings", tok)), "callerid_key");
        // The action copies the event data into a program setting through the [:EventData]
        // placeholder, and the last assertion reads that setting back.
        long act = (long)J.Num(S.Ok(S.Post("/api/admin/cfg/save", O("tbl", "AppActions", "row", O("Name", "Son Arayan", "ActionType", "UpdateProgramSetting",
            "Parameter", J.Str(new object[] { O("Key", "SettingName", "Value", "SonArayan"), O("Key", "SettingValue", "Value", "[:EventData]") }))), tok)), "id");
        // Binds the action to DeviceEventGenerated so each accepted call runs it.
        S.Ok(S.Post("/api/admin/rule/save", O("rule", O("Name", "Arama", "EventName", "DeviceEventGenerated"), "containers", new object[] { O("AppActionId", act) }, "map", O()), tok));

        // A wrong key is refused with 401, while a malformed number with the right key gives 400.
        Assert.Equal(401, S.Post("/api/callerid", O("tenant", c, "key", "yanlis", "phone", "05321234567"), null).Status);
        Assert.Equal(400, S.Post("/api/callerid", O("tenant", c, "key", key, "phone", "12-34"), null).Status);
        var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + S.Port + "/api/events?token=" + tok);
        r.Timeout = 20000; r.ReadWriteTimeout = 20000;
        using (var resp = r.GetResponse())
        using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            // Skips stream lines until the hello event so the post below happens only once the
            // subscription is live; otherwise the call event could be missed.
            while (rd.ReadLine() != "event: hello") { }
            // The spaced number normalises to a seeded customer's phone, so the response carries
            // that customer's name.
            var y = S.Ok(S.Post("/api/callerid", O("tenant", c, "key", key, "phone", "0532 123 45 67", "device", "Telefon"), null));
            Assert.Equal("Mehmet Yılmaz", y["customerName"]);
            string l;
            // Skips data and blank lines until the next event header.
            while ((l = rd.ReadLine()) != null && !l.StartsWith("event:")) { }
            Assert.Equal("event: call", l);
            Assert.Contains("Mehmet Yılmaz", rd.ReadLine());
        }
        // For an unknown number, the +90 prefix is dropped and a placeholder customer is named
        // from the number with a leading 0 restored.
        var yeni = S.Ok(S.Post("/api/callerid", O("tenant", c, "key", key, "phone", "+90 555 987 65 43"), null));
        Assert.Equal("Müşteri 0555 987 65 43", yeni["customerName"]);
        var calls = J.LL(S.Ok(S.Get("/api/calls", tok))["calls"]).Select(J.DD).ToList();
        // Calls come newest first, stored as ten bare digits.
        Assert.Equal(new[] { "5559876543", "5321234567" }, calls.Select(x => J.S(x, "phone")));
        Assert.Equal("Müşteri 0555 987 65 43", J.S(J.DD(calls[0]["customer"]), "name"));
        Assert.Equal("5559876543", S.Ok(S.Get("/api/settings/program?name=SonArayan", tok))["value"]);
    }

    [Fact]
    public void SabitHat_SatirdanNumara()
    {
        // The NMBR field is read case-insensitively, and its digits keep the leading 0.
        Assert.Equal("05321234567", SabitHat.Numara("NMBR = 05321234567"));
        // A plus sign and spaces are removed, so "+90 212 555 12 34" becomes 902125551234.
        Assert.Equal("902125551234", SabitHat.Numara("nmbr=+90 212 555 12 34"));
        // In free text the detached leading 0 and the trailing token with letters are not part of
        // the result.
        Assert.Equal("2125551234", SabitHat.Numara("ARAYAN 0 212 555 12 34 HAT1"));
        // The two-digit prefix and the 15:42 time are skipped, and the ten-digit group is
        // returned.
        Assert.Equal("5321234567", SabitHat.Numara("01 15:42 5321234567"));
        Assert.Equal("1234567", SabitHat.Numara("L1 1234567 1"));
        // Modem replies, DATE/TIME/NAME fields, numbers too short or too long, a bare six-digit
        // line and the empty string all give null.
        foreach (var s in new[] { "RING", "OK", "ATZ", "AT+VCID=1", "ERROR", "DATE = 0412", "TIME = 1542", "NAME = AHMET 5321234567", "NMBR = 12345", "NMBR = 12345678901234", "123456", "" })
            Assert.Null(SabitHat.Numara(s));
    }

    /// <summary>
    /// Returns the lines of the newest queued job with this name; each line is a dictionary whose t
    /// key holds the text and whose d key is read as a boolean.
    /// </summary>
    static List<Dictionary<string, object>> Satirlar(TenantDb db, string job)
    {
        var r = db.Get("SELECT body FROM print_queue WHERE job=? ORDER BY id DESC LIMIT 1", job);
        return J.LL(J.DD(J.Parse(J.S(r["body"])))["lines"]).Select(J.DD).ToList();
    }

    [Fact]
    public void YazdirmaKuyruguVeFisDuzeni()
    {
        string c = "yazici", tok = S.Isletme(c, true);
        var db = Tenants.Open(c);
        Func<object, long> yazici = b => (long)J.Num(S.Ok(S.Post("/api/admin/printers/save", b, tok)), "id");
        long mutfak = yazici(O("name", "Mutfak", "device", "", "width", 100, "active", true));
        long kasa = yazici(O("name", "Kasa", "device", "", "width", 10, "active", true));
        // Widths are clamped on save: 100 becomes 64 and 10 becomes 24.
        Assert.Equal(new[] { 64L, 24L }, db.All("SELECT width FROM printers ORDER BY id").Select(x => (long)x["width"]));
        // Only the Salatalar group is routed to Mutfak, which is why Ayran is missing from the
        // kitchen ticket.
        S.Ok(S.Post("/api/admin/printing/routes", O("routes", new object[] { O("printer_id", mutfak, "group_code", "Salatalar") }), tok));
        // Bill jobs go to Kasa, whose 24-column width shapes the bill layout checked below.
        S.Ok(S.Post("/api/admin/printing/settings", O("bill", kasa.ToString()), tok));
        long salata = Convert.ToInt64(db.Get("SELECT id FROM menu_items WHERE name='Gavurdağı Salata'")["id"]), ayran = Convert.ToInt64(db.Get("SELECT id FROM menu_items WHERE name='Ayran'")["id"]);

        // terminalden gönderilen siparişler mutfağa gider; rota dışı ürün fişe girmez
        var d = S.Ok(S.Post("/api/terminal/open", O("ops", new object[] { O("op", "add", "menuItemId", salata, "note", "soğansız"), O("op", "add", "menuItemId", ayran) }), tok));
        long tid = (long)J.Num(S.Ok(S.Post("/api/terminal/close", O("draftId", d["draftId"]), tok)), "id");
        var k = Satirlar(db, "Mutfak").Select(x => J.S(x, "t")).ToList();
        Assert.Equal("MUTFAK", k[0]); Assert.Contains("1 x Gavurdağı Salata", k); Assert.Contains("   * soğansız", k);
        Assert.DoesNotContain(k, x => x.Contains("Ayran")); Assert.Contains(new string('-', 64), k);

        Assert.Equal(true, S.Ok(S.Post("/api/print/ticket", O("ticketId", tid, "kind", "bill"), tok))["ok"]);
        var h = Satirlar(db, "Hesap");
        var t = h.Select(x => J.S(x, "t")).ToList();
        Assert.Contains(new string('-', 24), t);
        // sığmayan iki sütun: sol metin kendi satırında, sağ metin sonraki satırda sağa yaslı
        int i = t.IndexOf("1 Gavurdağı Salata");
        Assert.Equal(new string(' ', 18) + "120,00", t[i + 1]);
        // Here 7 + 12 + 5 = 24 characters, so both columns fit on one line.
        Assert.Equal("1 Ayran" + new string(' ', 12) + "35,00", t[i + 2]);
        int top = t.IndexOf("TOPLAM");
        // The total line is padded to 12 characters and has a true d.
        Assert.Equal("      155,00", t[top + 1]); Assert.True(J.IsTrue(h[top + 1], "d"));
        Assert.Equal(true, S.Ok(S.Post("/api/print/ticket", O("ticketId", tid, "kind", "receipt"), tok))["ok"]);
        Assert.Equal(true, S.Ok(S.Post("/api/print/ticket", O("ticketId", tid, "kind", "kitchen"), tok))["ok"]);
        S.Ok(S.Post("/api/admin/printers/test", O("id", mutfak), tok));
        Assert.Equal(404, S.Post("/api/admin/printers/test", O("id", 999), tok).Status);
        // Jobs are queued in request order; the kitchen reprint adds a second Mutfak entry and the
        // printer test adds Test.
        Assert.Equal(new[] { "Mutfak", "Hesap", "Fiş", "Mutfak", "Test" }, db.All("SELECT job FROM print_queue ORDER BY id").Select(x => x["job"]));

        // yazıcısı seçilmemiş iş üç denemeden sonra hataya düşer; yeniden dene bekleyene alır
        long test = Convert.ToInt64(db.Get("SELECT id FROM print_queue WHERE job='Test'")["id"]);
        // Polls up to 120 times at 500 ms, about a minute, for the background worker to give up.
        for (int n = 0; n < 120 && J.S(db.Get("SELECT status FROM print_queue WHERE id=?", test)["status"]) != "error"; n++) Thread.Sleep(500);
        var q = db.Get("SELECT status,tries,error FROM print_queue WHERE id=?", test);
        // The printers were saved with an empty device, so the job stops after three tries with
        // this error.
        Assert.Equal("error", q["status"]); Assert.Equal(3L, q["tries"]); Assert.Equal("Windows yazıcısı seçilmemiş.", q["error"]);
        S.Ok(S.Post("/api/admin/print/retry", O("id", test), tok));
        Assert.Equal(0L, db.Get("SELECT tries FROM print_queue WHERE id=?", test)["tries"]);
    }
}
