/*
 * Runs the point-of-sale web service. Start reads the root, data directory and port from
 * command-line options, sets up logging, tenants and the printer worker, and creates any bootstrap
 * tenants. It then starts the local HTTP host, which passes every request to Handle. Handle hands
 * the request to Route and turns any exception into a JSON error. Logged-in users live in an
 * in-memory map from token to Session, which Auth reads and keeps extending. Failed logins are
 * counted per key over a five-minute window by Fail and Fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace WebPos
{
    /// <summary>Servis uygulaması: yönlendirme, girişler ve adisyon API'si.</summary>
    public static partial class App
    {
        /// <summary>
        /// Reported in the startup log line and in the bootstrap payload.
        /// </summary>
        public const string Version = "1.0.0";
        /// <summary>
        /// Both stay null until Start has run, and Static builds its public folder from Root.
        /// </summary>
        public static string Root, DataDir;
        /// <summary>
        /// Default listening port, replaced by the "port" option only when that option parses as an
        /// integer.
        /// </summary>
        public static int Port = 8795;
        private static Alfa.LocalHost _host;
        /// <summary>
        /// Maps a bearer token to its session. It lives only in process memory, so every login is
        /// lost when the process stops.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        /// <summary>
        /// Keys are either a bare client IP or "IP|tenant". Lists are pruned of old timestamps but
        /// never removed from the dictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<DateTime>> _fails = new ConcurrentDictionary<string, List<DateTime>>();
        /// <summary>
        /// Case-insensitive, so ".PNG" finds the same entry as ".png". Any extension not listed
        /// here is served as application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".js", "application/javascript; charset=utf-8" }, { ".css", "text/css; charset=utf-8" },
            { ".png", "image/png" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".json", "application/json" },
            { ".webmanifest", "application/manifest+json" }, { ".woff2", "font/woff2" }, { ".apk", "application/vnd.android.package-archive" }
        };

        /// <summary>
        /// After this, every existing token fails in Auth with 401 until its user logs in again.
        /// </summary>
        public static void ClearSessions() { _sessions.Clear(); }

        public static void Start()
        {
            // Turned into a full path with no trailing separator so that Static's Path.Combine and
            // its prefix check work on the same form.
            Root = Path.GetFullPath(Program.Opt("root") ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            // Falls back to Root when the PROGRAMDATA environment variable is not set.
            string pd = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? Root;
            DataDir = Path.GetFullPath(Program.Opt("data") ?? Path.Combine(pd, "MimeroPOS", "WebPOS"));
            // Must exist before Log.Init, because the log folder sits inside it.
            Directory.CreateDirectory(DataDir);
            Alfa.Log.Init(Path.Combine(DataDir, "logs"));
            // A missing or non-numeric "port" option keeps the default.
            int p; if (int.TryParse(Program.Opt("port"), out p)) Port = p;

            // Raises the thread pool's minimum worker and I/O thread counts so that many
            // concurrent requests get threads without waiting for the pool's gradual growth.
            ThreadPool.SetMinThreads(64, 64);
            // Must run before the tenant lookups and creations below.
            Tenants.Init(DataDir, Root);
            Yazici.StartWorker();

            // Yerel araçlar (önyükleme)
            string c = Program.Opt("kiraci");
            // Takes "code" or "code:name". Split with a limit of 2 cuts only at the first colon:
            // "cafe:Bar: Garden" gives code "cafe" and name "Bar: Garden", and a value with no
            // colon uses the code as the name. The tenant is created only if that code is absent,
            // so repeated starts change nothing.
            if (c != null)
            {
                string[] a = c.Split(new[] { ':' }, 2);
                if (Tenants.Find(a[0]) == null) { Tenants.Create(a[0], a.Length > 1 ? a[1] : a[0], false); Alfa.Log.Write("[kiraci] oluşturuldu: " + a[0]); }
            }
            // The "ornek" flag creates the "demo" tenant once. It is the only Create call here
            // that passes true.
            if (Program.Opts.ContainsKey("ornek") && Tenants.Find("demo") == null) { Tenants.Create("demo", "Demo Restoran", true); Alfa.Log.Write("[kiraci] demo restoran oluşturuldu"); }
            // Runs after the optional creations, so a fresh install always ends up with at least
            // one tenant to log in to.
            if (Tenants.List().Count == 0) { Tenants.Create("restoran", "Restoran", false); Alfa.Log.Write("[kiraci] ilk açılış: Restoran oluşturuldu (yönetici PIN 1234)"); }

            SabitHat.StartAll();
            // Started last, so no request can arrive before tenants and the printer worker exist.
            // With no "bind" option an empty string is passed.
            _host = new Alfa.LocalHost(Port, Handle, Program.Opt("bind") ?? "");
            _host.Start();
            Alfa.Log.Write("MimeroPOS Web " + Version + ": http://127.0.0.1:" + Port + "  veri: " + DataDir);
        }

        public static void Stop()
        {
            // Each step has its own try, so a failing host stop still lets SabitHat stop. If Start
            // never ran, _host is null and the resulting exception is swallowed.
            try { _host.Stop(); } catch { }
            try { SabitHat.StopAll(); } catch { }
        }

        // ---------------------------------------------------------------- yönlendirme
        public static void Handle(Alfa.Req req, Alfa.Res res)
        {
            // The headers and body buffer are cleared first so that half-written output from a
            // route is thrown away. A PosError keeps its status and message. Any other exception
            // is logged with method and path and returned as 500.
            try { Route(req, res); }
            catch (PosError pe) { res.Headers.Clear(); res.Body.SetLength(0); res.Json(pe.Status, Alfa.J.Obj("error", pe.Message)); }
            catch (Exception e) { Alfa.Log.Write("HATA " + req.Method + " " + req.Path + ": " + e); res.Headers.Clear(); res.Body.SetLength(0); res.Json(500, Alfa.J.Obj("error", e.Message)); }
        }

        /// <summary>
        /// Takes the token from the Authorization header with "Bearer " removed, otherwise from the
        /// "token" query value. An empty, unknown or expired token gives 401. Each successful call
        /// pushes expiry to 16 hours from now, so a session dies only after 16 idle hours. Expired
        /// entries are not deleted here; the login sweep removes them.
        /// </summary>
        private static Session Auth(Alfa.Req req)
        {
            string tok = (req.Header("Authorization") ?? "").Replace("Bearer ", "").Trim();
            if (tok.Length == 0) tok = req.Q("token") ?? "";
            Session s;
            if (tok.Length == 0 || !_sessions.TryGetValue(tok, out s) || s.Exp < DateTime.UtcNow)
                throw new PosError(401, "Oturum süresi doldu, yeniden giriş yapın.");
            s.Exp = DateTime.UtcNow.AddHours(16); // etkin kullanımda kayar
            return s;
        }

        /// <summary>
        /// Uses the first present of the two proxy headers, otherwise the socket address. The
        /// header value is taken whole, so a comma-separated forwarding list becomes a single key.
        /// </summary>
        private static string Ip(Alfa.Req r) { return r.Header("Cf-Connecting-Ip") ?? r.Header("X-Forwarded-For") ?? r.RemoteIp; }

        /// <summary>
        /// Drops timestamps older than 5 minutes and returns what is left; a key never seen gives
        /// 0. It locks the list itself because Fail appends to the same List from other threads.
        /// </summary>
        private static int Fails(string k)
        {
            List<DateTime> l;
            if (!_fails.TryGetValue(k, out l)) return 0;
            lock (l) { l.RemoveAll(d => (DateTime.UtcNow - d).TotalMinutes > 5); return l.Count; }
        }
        /// <summary>
        /// GetOrAdd creates the list on the first failure. The lock is needed because List&lt;T&gt;
        /// is not thread-safe.
        /// </summary>
        private static void Fail(string k)
        {
            List<DateTime> l = _fails.GetOrAdd(k, _ => new List<DateTime>());
            lock (l) l.Add(DateTime.UtcNow);
        }

        /// <summary>
        /// L, D and S turn null into 0, 0 or "". They use invariant culture so "1.5" parses the
        /// same under a Turkish locale, where the comma is the decimal mark. Values that cannot be
        /// converted throw, and Handle reports that as 500.
        /// </summary>
        private static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture); }
        private static double D(object o) { return o == null ? 0 : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
        private static string S(object o) { return o == null ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Sends a "tickets" event on the tenant's channel carrying the user name and ticket id.
        /// Callers pass 0 when no single ticket applies.
        /// </summary>
        private static void Changed(Session s, object ticket)
        {
            Hub.Publish(s.T.Code, "tickets", Alfa.J.Obj("by", s.UserName, "ticket", ticket));
        }
    }
}
