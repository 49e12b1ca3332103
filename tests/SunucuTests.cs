/*
 * Checks the shared server end to end: first-start files and info, stopping and restarting the
 * service object, static files, setup refusal, login with PIN change and lockout, and the event
 * stream. Tests share one process and data folder, so tests that change data mostly work in their
 * own tenant code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using WebPos;
using Xunit;
using static Sunucu;

// Başlatma, web istemcisi, kurulum, işletme bilgisi, giriş ve anlık olaylar.
[Collection("sunucu")]
public class SunucuTests
{
    readonly Sunucu S;
    public SunucuTests(Sunucu s) { S = s; }

    [Fact]
    public void IlkAcilistaRestoranKurulurVeInfoCevaplar()
    {
        var info = S.Ok(S.Get("/api/info", null));
        Assert.Equal(false, info["setup"]);
        // local is expected to be true because the request comes from loopback with no forwarding
        // header.
        Assert.Equal(true, info["local"]);
        Assert.True(File.Exists(Path.Combine(S.Data, "master.db")));
        Assert.True(File.Exists(Path.Combine(S.Data, "t", "restoran", "pos.db")));
        // The first file in the logs folder is expected to name the bound address and port.
        Assert.Contains("http://127.0.0.1:" + S.Port, File.ReadAllText(Directory.GetFiles(Path.Combine(S.Data, "logs"))[0]));
        Assert.Equal("Restoran", S.Ok(S.Get("/api/tenant?code=restoran", null))["name"]);
        Assert.Equal(404, S.Get("/api/tenant?code=yok", null).Status);
    }

    [Fact]
    public void ServisBaslatmaVeDurdurma()
    {
        // mono-service'in yaptığı çağrılar: OnStop (SIGTERM) ve OnStart.
        var svc = new Svc();
        // Invokes the non-public service hooks by reflection; OnStart gets an empty argument
        // array, OnStop none.
        Action<string> cagir = m => typeof(Svc).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(svc, m == "OnStart" ? new object[] { new string[0] } : null);
        cagir("OnStop");
        // Status 0 means Ask got no response, so the listener is really closed between the two
        // calls.
        Assert.Equal(0, S.Get("/api/info", null).Status);
        cagir("OnStart");
        Assert.Equal(200, S.Get("/api/info", null).Status);
        Assert.Equal(200, S.Post("/api/login", O("tenant", "restoran", "pin", "1234"), null).Status);
    }

    [Fact]
    public void StatikDosyalarVeYolKacisi()
    {
        var y = S.Get("/", null);
        Assert.Equal(200, y.Status);
        Assert.StartsWith("text/html", y.Type);
        Assert.Contains("/api/login", y.Text);
        Assert.Equal(200, S.Get("/index.html", null).Status);
        // A file written at run time is expected to be served at once, with a UTF-8 CSS content
        // type.
        File.WriteAllText(Path.Combine(App.Root, "public", "deneme.css"), "b{}");
        y = S.Get("/deneme.css", null);
        Assert.Equal("b{}", y.Text); Assert.Equal("text/css; charset=utf-8", y.Type);
        // Encoded dot segments must not leave the public folder; both spellings get 404, the same
        // as a missing file.
        Assert.Equal(404, S.Get("/%2e%2e/app.cs", null).Status);
        Assert.Equal(404, S.Get("/..%2FWebPos.exe", null).Status);
        Assert.Equal(404, S.Get("/yok.js", null).Status);
    }

    [Fact]
    public void KurulumAcilistanSonraReddedilir()
    {
        Assert.Equal(409, S.Post("/api/setup", O("name", "X", "code", "xx", "pin", "5678"), null).Status);
        Assert.Equal(403, S.Post("/api/setup/test", O("mode", "mssql", "server", "."), null).Status);
        // The forwarding header makes the request count as remote: setup gets 403 and info reports
        // local false.
        var uzak = new Dictionary<string, string> { { "X-Forwarded-For", "203.0.113.9" } };
        Assert.Equal(403, S.Ask("POST", "/api/setup", "{}", null, uzak).Status);
        Assert.Equal(false, S.Ok(S.Ask("GET", "/api/info", null, null, uzak))["local"]);
    }

    [Fact]
    public void GirisCikisVePinDegisimi()
    {
        string tok = S.Isletme("giris");
        Assert.Equal(401, S.Post("/api/login", O("tenant", "giris", "pin", "9999"), null).Status);
        // Reusing the current PIN and a PIN with a letter both get 400.
        Assert.Equal(400, S.Post("/api/me/pin", O("pin", "1234"), tok).Status);
        Assert.Equal(400, S.Post("/api/me/pin", O("pin", "12a"), tok).Status);
        S.Ok(S.Post("/api/me/pin", O("pin", "4321"), tok));
        string tok2 = S.Login("giris", "4321");
        S.Ok(S.Post("/api/logout", null, tok2));
        // Logout revokes only the token it was sent with; the token issued before the PIN change
        // keeps working.
        Assert.Equal(401, S.Get("/api/bootstrap", tok2).Status);
        Assert.Equal(200, S.Get("/api/bootstrap", tok).Status);
    }

    [Fact]
    public void TekrarliHataliPinKilitler()
    {
        Tenants.Create("kilit", "Kilit", false);
        var ip = new Dictionary<string, string> { { "X-Forwarded-For", "203.0.113.7" } };
        string body = "{\"tenant\":\"kilit\",\"pin\":\"0000\"}";
        // Six wrong PINs from one forwarded address each get 401, then the right PIN from that
        // address gets 429. A request without the header still logs in, so the lock is keyed on
        // the address.
        for (int i = 0; i < 6; i++) Assert.Equal(401, S.Ask("POST", "/api/login", body, null, ip).Status);
        Assert.Equal(429, S.Ask("POST", "/api/login", "{\"tenant\":\"kilit\",\"pin\":\"1234\"}", null, ip).Status);
        Assert.Equal(200, S.Post("/api/login", O("tenant", "kilit", "pin", "1234"), null).Status);
        // başka kullanıcının PIN'ine çarpan değişim denemeleri de kilitler
        Tenants.Open("kilit").Run("INSERT INTO users(name,pin,role_id) VALUES('İkinci','5555',1)");
        string tok = S.Login("kilit", "1234");
        var ip2 = new Dictionary<string, string> { { "X-Forwarded-For", "203.0.113.8" } };
        // A PIN change that collides with another user's PIN gets 400 and counts as a failure, so
        // after six of them a valid change is refused with 429.
        for (int i = 0; i < 6; i++) Assert.Equal(400, S.Ask("POST", "/api/me/pin", "{\"pin\":\"5555\"}", tok, ip2).Status);
        Assert.Equal(429, S.Ask("POST", "/api/me/pin", "{\"pin\":\"4321\"}", tok, ip2).Status);
    }

    [Fact]
    public void OlaylarHelloSonraAdisyon()
    {
        string tok = S.Isletme("olay", true);
        // A raw request is used because the stream stays open; the token travels in the query
        // string.
        var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + S.Port + "/api/events?token=" + tok);
        r.Timeout = 20000; r.ReadWriteTimeout = 20000;
        using (var resp = r.GetResponse())
        using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            Assert.StartsWith("text/event-stream", resp.ContentType);
            string l;
            // Skips lines until one starts with event:. ReadLine blocks, so the 20 second timeouts
            // bound a missing event.
            while ((l = rd.ReadLine()) != null && !l.StartsWith("event:")) { }
            Assert.Equal("event: hello", l);
            long mid = Convert.ToInt64(Tenants.Open("olay").Get("SELECT id FROM menu_items WHERE name='Ayran'")["id"]);
            // Saving a ticket in this tenant is expected to push a tickets event on the open
            // stream.
            S.Ok(S.Post("/api/tickets/save", O("ops", new object[] { O("op", "add", "menuItemId", mid) }), tok));
            while ((l = rd.ReadLine()) != null && !l.StartsWith("event:")) { }
            Assert.Equal("event: tickets", l);
        }
    }
}
