/*
 * Starts the application's Main in this process on a background thread, in console mode, with a
 * fresh temporary data folder and a free loopback port, and gives tests an HTTP client for it. Ask
 * builds every request, Get and Post wrap it, and Ok asserts status 200 and returns the parsed
 * JSON. Login and Isletme return bearer tokens that later calls pass back. One instance is shared
 * through the sunucu collection, so tenants made by one test stay visible to the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using WebPos;
using Xunit;

// Testlerin ortak sunucusu: WebPos.exe'nin Main'i /console ile boş bir veri klasöründe,
// boş bir loopback portunda başlatılır; testler HTTP ile konuşur.
public sealed class Sunucu
{
    public readonly int Port;
    public readonly string Data;

    public Sunucu()
    {
        // Port 0 lets the OS choose a free loopback port; the listener is stopped at once so the
        // server can bind the same number.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Data = Path.Combine(Path.GetTempPath(), "webpos-test-" + Guid.NewGuid().ToString("N"));
        new Thread(() => Program.Main(new[] { "/console", "/port:" + Port, "/data:" + Data, "/bind:127.0.0.1" })) { IsBackground = true }.Start();
        // Tries up to 100 times, 200 ms apart. Ask returns Status 0 while nothing listens, so the
        // loop keeps waiting. If startup never finishes, the constructor still returns.
        for (int i = 0; i < 100 && Ask("GET", "/api/info", null, null).Status != 200; i++) Thread.Sleep(200);
    }

    public sealed class Yanit
    {
        public int Status;
        public string Text;
        public Dictionary<string, object> Json;
        public string Type;
        public object this[string k] { get { object v; return Json != null && Json.TryGetValue(k, out v) ? v : null; } }
    }

    public Yanit Ask(string method, string path, object body, string token, Dictionary<string, string> headers = null)
    {
        var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
        r.Method = method; r.Timeout = 60000;
        if (token != null) r.Headers["Authorization"] = "Bearer " + token;
        if (headers != null) foreach (var kv in headers) r.Headers[kv.Key] = kv.Value;
        if (body != null)
        {
            // A string body is sent unchanged, so tests can post raw JSON; any other object is
            // serialized with no length cap.
            var b = Encoding.UTF8.GetBytes(body as string ?? new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body));
            r.ContentType = "application/json";
            using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)r.GetResponse(); }
        catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) return new Yanit { Status = 0, Text = e.Message }; }
        using (resp)
        using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            var y = new Yanit { Status = (int)resp.StatusCode, Text = rd.ReadToEnd(), Type = resp.ContentType };
            // Json stays null when the body is not JSON or is a JSON array; the parse error is
            // swallowed so Status and Text remain usable.
            try { y.Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(y.Text) as Dictionary<string, object>; } catch { }
            return y;
        }
    }
    public Yanit Get(string path, string token) { return Ask("GET", path, null, token); }
    /// <summary>
    /// A null body becomes an empty object, so a POST always carries a JSON body and content type.
    /// </summary>
    public Yanit Post(string path, object body, string token) { return Ask("POST", path, body ?? new Dictionary<string, object>(), token); }

    /// <summary>İstenen 200 değilse yanıt metniyle düşer.</summary>
    public Dictionary<string, object> Ok(Yanit y) { Assert.True(y.Status == 200, y.Status + " " + y.Text); return y.Json; }

    public static Dictionary<string, object> O(params object[] kv) { return Alfa.J.Obj(kv); }
    public static List<Dictionary<string, object>> L(object o) { return Alfa.J.LL(o).Select(Alfa.J.DD).ToList(); }
    public static object[] Ops(params object[] ops) { return ops; }

    public string Login(string tenant, string pin)
    {
        var y = Post("/api/login", new Dictionary<string, object> { { "tenant", tenant }, { "pin", pin } }, null);
        return (string)Ok(y)["token"];
    }

    /// <summary>Her test kendi işletmesiyle çalışır (/kiraci ile aynı yol: Tenants.Create).</summary>
    public string Isletme(string code, bool demo = false)
    {
        // The tenant is created only on first use because the fixture is shared; the login then
        // uses PIN 1234, which a new tenant is expected to accept.
        if (Tenants.Find(code) == null) Tenants.Create(code, code, demo);
        return Login(code, "1234");
    }
}

[CollectionDefinition("sunucu")]
public class SunucuKoleksiyonu : ICollectionFixture<Sunucu> { }
