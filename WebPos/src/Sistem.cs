/*
 * Serves first-run setup, server info and database-settings endpoints. IsLocal gates every change:
 * setup, the setup connection test, and the database test, migrate and use routes only run for
 * loopback requests without proxy headers, and setup only while the tenant list is empty. CfgFrom
 * turns a JSON body into a DbCfg, validating prefix, server and user and carrying over the stored
 * protected password when the field is left empty. SQL Server failures are turned into readable
 * messages by SqlMsg. After a migrate or use switch, all sessions and terminal state are cleared
 * so clients continue on the new backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Alfa;

namespace WebPos
{
    // Kurulum + ağ erişimi + veritabanı ayarları
    public static class Sistem
    {
        // Yalnız sunucunun kurulu olduğu bilgisayar (loopback). Tünel üzerinden gelen
        // istek yerel sayılmaz.
        public static bool IsLocal(Req r)
        {
            // The tunnel flag overrides the address check entirely, whatever the socket address
            // is.
            if (r.IsTunnel) return false;
            string ip = (r.RemoteIp ?? "").Replace("::ffff:", "");
            if (ip != "127.0.0.1" && ip != "::1") return false;
            // sunucu localhost'tan bir reverse proxy arkasında dinlenişinde gerçek
            // istemci adresi proxy headerlardan gelir, loopback olsa bile artık yerel değil
            return r.Header("X-Forwarded-For") == null && r.Header("Cf-Connecting-Ip") == null
                && r.Header("X-Real-Ip") == null && r.Header("Forwarded") == null;
        }

        // Aktif adapter'ların IPv4 adresleri; ağ geçidi olan adapter'ların adresleri öne alınır,
        // ağ geçidi olmayanlar sona gider.
        public static List<string> LanUrls(int port)
        {
            var list = new List<string>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down, loopback or tunnel types contribute no URLs.
                    if (ni.OperationalStatus != OperationalStatus.Up ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    var ip = ni.GetIPProperties();
                    // An adapter counts as having a gateway only if it lists an IPv4 gateway other
                    // than 0.0.0.0.
                    bool gw = ip.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                    foreach (var u in ip.UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string a = u.Address.ToString();
                        // Link-local 169.254.x and loopback 127.x addresses are dropped, since
                        // other LAN devices cannot use them.
                        if (a.StartsWith("169.254.") || a.StartsWith("127.")) continue;
                        string url = "http://" + a + ":" + port;
                        // Insert(0) puts gateway URLs first but in reverse discovery order:
                        // gateway addresses found as A then B end up as B, A, followed by
                        // non-gateway ones in order.
                        if (gw) list.Insert(0, url); else list.Add(url);
                    }
                }
            }
            catch { }
            // Any enumeration failure is swallowed and the URLs collected so far are returned;
            // Distinct drops duplicates and keeps each URL's first position.
            return list.Distinct().ToList();
        }

        public static Dictionary<string, object> Info(Req r)
        {
            // Only tenants whose active column converts to 1 count here, so setup is reported as
            // needed when no tenant is active.
            var tenants = Tenants.List().Where(t => Convert.ToInt64(t["active"]) == 1).ToList();
            // single carries code and name only when exactly one active tenant exists; with zero
            // or several it is null.
            return J.Obj("version", App.Version, "setup", tenants.Count == 0,
                "local", IsLocal(r),
                "demo", tenants.Any(t => Convert.ToString(t["code"]) == "demo"),
                "single", tenants.Count == 1 ? J.Obj("code", Convert.ToString(tenants[0]["code"]), "name", Convert.ToString(tenants[0]["name"])) : null,
                "db", Tenants.Cfg.Mssql ? "SQL Server" : "Dahili");
        }

        // ---------------- veritabanı ayarı ----------------

        static DbCfg CfgFrom(Dictionary<string, object> b, DbCfg cur)
        {
            // Unrecognised mode or auth values fall back to sqlite and windows; server and user
            // are trimmed, then clipped to 200 and 120 characters.
            var cfg = new DbCfg
            {
                Mode = J.S(b, "mode") == "mssql" ? "mssql" : "sqlite",
                Server = J.Clip(J.S(b, "server").Trim(), 200),
                Auth = J.S(b, "auth") == "sql" ? "sql" : "windows",
                User = J.Clip(J.S(b, "user").Trim(), 120),
            };
            var pre = J.S(b, "prefix").Trim();
            // An empty prefix falls back to the built-in default before validation, so only a
            // supplied prefix can fail ValidPrefix.
            cfg.Prefix = pre.Length > 0 ? pre : "MimeroPOS";
            if (!DbCfg.ValidPrefix(cfg.Prefix))
                throw new PosError(400, "Veritabanı adı harfle başlamalı; harf, rakam ve _ içerebilir.");
            // şifre gelmediyse (boş alan = değiştirme) mevcut kayıttaki şifreyi koru
            string passIn = J.S(b, "pass");
            // The protected password is reused only when the current config is SQL Server with the
            // same server and user; e.g. changing just the prefix keeps it, changing the user
            // drops it. Setup passes cur as null, so nothing is carried over there.
            if (passIn.Length > 0) cfg.Pass = passIn;
            else if (cur != null && cur.Mssql && cur.Server == cfg.Server && cur.User == cfg.User)
                cfg.PassProt = cur.PassProt;
            // Server, and the user under SQL auth, are required only in mssql mode; sqlite configs
            // pass with both empty.
            if (cfg.Mssql && cfg.Server.Length == 0)
                throw new PosError(400, "SQL Server adresini yazın (ör. .\\SQLEXPRESS veya 192.168.1.10).");
            if (cfg.Mssql && cfg.Auth == "sql" && cfg.User.Length == 0)
                throw new PosError(400, "SQL kullanıcı adını yazın.");
            return cfg;
        }

        static string SqlMsg(Exception ex)
        {
            // Also looks one level into InnerException, so a wrapped SqlException gets the same
            // mapped messages.
            var se = ex as System.Data.SqlClient.SqlException ?? ex.InnerException as System.Data.SqlClient.SqlException;
            if (se != null)
            {
                if (se.Number == 18456) return "Giriş başarısız: kullanıcı adı / şifre hatalı ya da bu Windows hesabının SQL Server'a erişimi yok.";
                if (se.Number == 53 || se.Number == -1 || se.Number == 2) return "SQL Server'a ulaşılamadı. Adresi (ör. .\\SQLEXPRESS), SQL Server hizmetinin çalıştığını ve TCP/IP'nin açık olduğunu kontrol edin.";
                if (se.Number == 262 || se.Number == 1802) return "Bu kullanıcının veritabanı oluşturma yetkisi yok (dbcreator ya da sysadmin gerekli) veya veritabanını önceden oluşturun.";
                return "SQL Server: " + se.Message;
            }
            return ex.Message;
        }

        // İlk kurulum: yalnız yerelden, yalnız ilk açılışta (sunucu + isteğe bağlı
        // veritabanı ayarı + ilk işletme).
        public static Dictionary<string, object> Setup(Req req)
        {
            // The empty-list check counts inactive tenants too, so once any tenant exists a
            // repeated setup gets 409.
            if (!IsLocal(req)) throw new PosError(403, "İlk kurulum yalnızca sunucunun kurulu olduğu bilgisayardan yapılabilir (http://localhost:" + App.Port + ").");
            if (Tenants.List().Count > 0) throw new PosError(409, "Kurulum zaten yapılmış.");
            var b = req.JsonBody();
            string name = J.Clip(J.S(b, "name").Trim(), 80);
            string code = J.S(b, "code").Trim().ToLowerInvariant();
            string admin = J.Clip(J.S(b, "adminName").Trim(), 60);
            string pin = J.S(b, "pin").Trim();
            if (name.Length == 0) throw new PosError(400, "İşletme adını yazın.");
            // The PIN must be 4 to 12 characters, all digits, after trimming; "0123" passes,
            // "12a4" and "123" fail.
            if (pin.Length < 4 || pin.Length > 12 || !pin.All(char.IsDigit)) throw new PosError(400, "Yönetici PIN'i 4-12 rakam olmalı.");
            if (admin.Length == 0) admin = "Yönetici";
            // Örnek verideki garson/kasa PIN'leri (Seed.Demo) işletme oluşmadan denetlenir; sonra
            // reddedilse kurulum yarım kalır ve tekrar denenemez.
            if (J.IsTrue(b, "sample") && (pin == "1111" || pin == "2222")) throw new PosError(400, "Bu PIN örnek verideki başka bir kullanıcıda var; farklı bir PIN seçin.");
            // When db.mode is anything but mssql, no switch happens and the tenant is created on
            // the current backend.
            var db = J.DD(J.Get(b, "db"));
            if (J.S(db, "mode") == "mssql")
            {
                var cfg = CfgFrom(db, null);
                // The server is probed before Switch; failures of either the probe or the switch
                // become 400 with SqlMsg text.
                try { MssqlVt.ServerVersion(cfg.ServerCs()); }
                catch (Exception ex) { throw new PosError(400, SqlMsg(ex)); }
                try { Tenants.Switch(cfg); }
                catch (Exception ex) { throw new PosError(400, SqlMsg(ex)); }
            }
            // The code is passed lowercased; this method does no other check on it.
            var t = Tenants.Create(code, name, J.IsTrue(b, "sample"));
            // ilk yönetici hesabının adını/PIN'ini ayarla
            var first = t.Get("SELECT u.id FROM users u JOIN roles r ON r.id=u.role_id WHERE r.is_admin=1 ORDER BY u.id LIMIT 1");
            if (first != null)
            {
                // başka kullanıcıda aynı PIN varsa oturum PIN ile karışır; çakışmada reddet
                if (t.Get("SELECT id FROM users WHERE pin=? AND id<>?", pin, first["id"]) != null)
                    throw new PosError(400, "Bu PIN örnek verideki başka bir kullanıcıda var; farklı bir PIN seçin.");
                t.Run("UPDATE users SET name=?, pin=? WHERE id=?", admin, pin, first["id"]);
            }
            // The business name is stored as a tenant setting as well as being passed to Create.
            t.SetSetting("name", name);
            Log.Write("[kurulum] işletme oluşturuldu: " + code + " (" + (Tenants.Cfg.Mssql ? "SQL Server" : "dahili") + ")");
            return J.Obj("ok", true, "code", code, "name", name);
        }

        // kurulum öncesi SQL Server bağlantı testi (yalnız yerelden, yalnız kurulum öncesi)
        public static Dictionary<string, object> SetupTest(Req req)
        {
            // Returns 403 both to remote callers and after setup, so this test works only during
            // first run.
            if (!IsLocal(req) || Tenants.List().Count > 0) throw new PosError(403, "Yetkisiz.");
            var cfg = CfgFrom(req.JsonBody(), null);
            try
            {
                string ver = MssqlVt.ServerVersion(cfg.ServerCs());
                // canCreate and exists use the server-level connection string; exists looks for
                // the master database name.
                return J.Obj("ok", true, "version", ver, "canCreate", MssqlVt.CanCreateDb(cfg.ServerCs()), "exists", MssqlVt.DbExists(cfg.ServerCs(), cfg.MasterDb));
            }
            catch (Exception ex) { return J.Obj("ok", false, "error", SqlMsg(ex)); }
        }

        // ---------------- veritabanı yönetimi (yönetici; değişiklik yalnız yerelden) ----------------

        public static void Handle(Session s, Req req, Res res)
        {
            // Reading settings needs only admin rights; every route after the read also needs a
            // local request.
            if (!s.Admin) throw new PosError(403, "Veritabanı ayarları için yönetici olmalısınız.");
            string p = req.Path, m = req.Method;
            var cur = Tenants.Cfg;
            if (p == "/api/system/db")
            {
                // Only hasPass is exposed, never the password or its protected form.
                res.Json(200, J.Obj("local", IsLocal(req), "mode", cur.Mode, "server", cur.Server, "auth", cur.Auth,
                    "user", cur.User, "hasPass", cur.PassProt.Length > 0, "prefix", cur.Prefix,
                    "describe", Tenants.Describe, "tenants", Tenants.List().Count, "dataDir", Tenants.DataDir));
                return;
            }
            if (!IsLocal(req)) throw new PosError(403, "Veritabanı ayarları yalnızca sunucunun kurulu olduğu bilgisayardan değiştirilebilir.");
            if (p == "/api/system/db/test" && m == "POST")
            {
                var cfg = CfgFrom(req.JsonBody(), cur);
                // SQLite needs no connection test, so success is reported without contacting
                // anything.
                if (!cfg.Mssql) { res.Json(200, J.Obj("ok", true, "version", "Dahili (SQLite)")); return; }
                try
                {
                    string ver = MssqlVt.ServerVersion(cfg.ServerCs());
                    bool can = MssqlVt.CanCreateDb(cfg.ServerCs());
                    bool ex = MssqlVt.DbExists(cfg.ServerCs(), cfg.MasterDb);
                    int n = 0;
                    // Counts tenants in an existing master database; any failure, e.g. a missing
                    // tenants table, leaves the count at 0.
                    if (ex) try { n = new MssqlVt(cfg.Cs(cfg.MasterDb)).All("SELECT COUNT(*) AS n FROM tenants").Select(r => Convert.ToInt32(r["n"])).FirstOrDefault(); } catch { }
                    res.Json(200, J.Obj("ok", true, "version", ver, "canCreate", can, "exists", ex, "tenants", n));
                }
                catch (Exception ex) { res.Json(200, J.Obj("ok", false, "error", SqlMsg(ex))); }
                return;
            }
            if (p == "/api/system/db/migrate" && m == "POST")
            {
                var b = req.JsonBody();
                var cfg = CfgFrom(b, cur);
                if (!cfg.Mssql) throw new PosError(400, "Taşıma hedefi SQL Server olmalı.");
                // Only server and prefix are compared, so a target that differs just in auth or
                // user is still refused.
                if (cur.Mssql && cur.Server == cfg.Server && cur.Prefix == cfg.Prefix)
                    throw new PosError(400, "Zaten bu SQL Server veritabanı kullanılıyor.");
                Dictionary<string, object> result;
                // PosError from MigrateTo, such as the 409 overwrite guard, passes through
                // unchanged; other exceptions become 500 with SqlMsg text.
                try { result = MigrateTo(cfg, J.IsTrue(b, "overwrite")); }
                catch (PosError) { throw; }
                catch (Exception ex) { throw new PosError(500, SqlMsg(ex)); }
                // The backend has changed, so all sessions and terminal state are dropped before
                // replying.
                App.ClearSessions(); Terminal.ClearAll();
                res.Json(200, result);
                return;
            }
            if (p == "/api/system/db/use" && m == "POST")
            {
                var cfg = CfgFrom(req.JsonBody(), cur);
                // Switches without copying any data; a SQL Server target is probed first, a sqlite
                // target switches directly.
                try { if (cfg.Mssql) MssqlVt.ServerVersion(cfg.ServerCs()); Tenants.Switch(cfg); }
                catch (Exception ex) { throw new PosError(400, SqlMsg(ex)); }
                App.ClearSessions(); Terminal.ClearAll();
                res.Json(200, J.Obj("ok", true, "describe", Tenants.Describe, "tenants", Tenants.List().Count));
                return;
            }
            throw new PosError(404, "Bulunamadı");
        }

        // Mevcut tüm işletmeleri yeni SQL Server veritabanına taşır.
        // overwrite=false iken hedefte işletme varsa reddeder.
        static Dictionary<string, object> MigrateTo(DbCfg cfg, bool overwrite)
        {
            // The server is probed before any database is created, so an unreachable server fails
            // without side effects.
            string ver = MssqlVt.ServerVersion(cfg.ServerCs());
            var existing = Tenants.List();
            MssqlVt.EnsureDb(cfg.ServerCs(), cfg.MasterDb);
            var mdb = new MssqlVt(cfg.Cs(cfg.MasterDb));
            // Master DDL runs first so the tenants table exists for the overwrite check that
            // follows.
            mdb.Exec(Tenants.MasterDdl);
            var hasAny = mdb.All("SELECT code FROM tenants").Select(r => Convert.ToString(r["code"])).ToList();
            // The overwrite flag only skips this refusal; the method does no separate cleanup of
            // target tenants.
            if (hasAny.Count > 0 && !overwrite) throw new PosError(409, "Hedef SQL Server'da zaten işletme var (" + string.Join(", ", hasAny) + "). Üzerine yazmak için onaylayın.");
            var report = new List<object>();
            foreach (var t in existing)
            {
                string code = Convert.ToString(t["code"]);
                var src = Tenants.Open(code);
                MssqlVt.EnsureDb(cfg.ServerCs(), cfg.TenantDbName(code));
                var dstDb = new MssqlVt(cfg.Cs(cfg.TenantDbName(code)));
                new TenantDb(code, dstDb);
                int rows = 0; var skipped = new List<object>();
                // Holds the source tenant's W lock over the whole table copy and version transfer,
                // so other code locking W cannot interleave writes with this tenant's copy.
                lock (src.W)
                {
                    foreach (var tab in src.Db.Tables())
                    {
                        var data = src.All("SELECT * FROM " + tab);
                        int n = dstDb.CopyFrom(tab, data);
                        // A negative count from CopyFrom marks a skipped table; it is listed in
                        // the report and the loop continues.
                        if (n < 0) skipped.Add(tab + " (atlandı)"); else rows += n;
                    }
                    // The source schema version is carried over so the target reports the same
                    // version number.
                    dstDb.UserVersion = src.Db.UserVersion;
                }
                report.Add(J.Obj("code", code, "rows", rows, "skipped", skipped));
            }
            // Tenant registry rows are copied last, after every tenant database has been filled.
            mdb.CopyFrom("tenants", existing);
            string oldDesc = Tenants.Describe;
            // Switch runs only after all tenants are copied; an exception earlier in the loop
            // leaves the current backend active.
            Tenants.Switch(cfg);
            Log.Write("[veritabani] taşındı: " + oldDesc + " -> " + Tenants.Describe);
            return J.Obj("ok", true, "version", ver, "tenants", report, "describe", Tenants.Describe);
        }
    }
}
