/*
 * Checks startup options in a separate process, the generic admin table API, automation actions,
 * rules, commands and states, database settings, and the SQLite to T-SQL translation. The other
 * tests use the shared in-process server and their own tenant codes, and rely on data the tenant
 * creation adds, such as the Salon screen, menu item 1 and the demo user with PIN 1111.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alfa;
using WebPos;
using Xunit;
using static Sunucu;

// Başlatma seçenekleri, yönetim tabloları, otomasyon yönetimi, veritabanı ayarları.
[Collection("sunucu")]
public class YonetimTests
{
    readonly Sunucu S;
    public YonetimTests(Sunucu s) { S = s; }

    [Fact]
    public void KiraciVeOrnekSecenekleri()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        string data = Path.Combine(Path.GetTempPath(), "webpos-kiraci-" + Guid.NewGuid().ToString("N"));
        // Runs WebPos.exe under mono from the test output folder with a new tenant option and the
        // demo option; standard output is redirected so startup can be awaited.
        var p = Process.Start(new ProcessStartInfo("mono", "WebPos.exe /console /port:" + port + " /data:" + data + " /bind:127.0.0.1 /kiraci:lezzet-dunyasi:Lezzet /ornek")
        { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        try
        {
            string line;
            // The line mentioning Ctrl+C is taken as the sign the server listens; if the process
            // exits first, ReadLine returns null and the requests below fail instead.
            while ((line = p.StandardOutput.ReadLine()) != null && !line.Contains("Ctrl+C")) { }
            var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 };
            string b = "http://127.0.0.1:" + port;
            Assert.Contains("\"Lezzet\"", wc.DownloadString(b + "/api/tenant?code=lezzet-dunyasi"));
            Assert.Contains("Demo Restoran", wc.DownloadString(b + "/api/tenant?code=demo"));
            wc.Headers["Content-Type"] = "application/json";
            // The login to the demo tenant with PIN 1111 is expected to return a demo user's name.
            Assert.Contains("Ali Garson", wc.UploadString(b + "/api/login", "{\"tenant\":\"demo\",\"pin\":\"1111\"}"));
            // With these options no restaurant tenant folder is expected, unlike on the shared
            // server's first start.
            Assert.False(Directory.Exists(Path.Combine(data, "t", "restoran")));
        }
        finally { p.Kill(); }
    }

    [Fact]
    public void YonetimTablolari()
    {
        string c = "yon21", tok = S.Isletme(c);
        // Posts one row to the generic admin save endpoint; the reply carries the saved row's id.
        Func<string, object, Sunucu.Yanit> kaydet = (tb, row) => S.Post("/api/admin/save", O("table", tb, "row", row), tok);
        // Each returned id becomes the foreign key of the next row: menu item, portion, tag group
        // and tag, tag map, then screen-menu category and item.
        long mi = (long)J.Num(S.Ok(kaydet("menu_items", O("name", "Pide", "group_code", "Fırın"))), "id");
        long por = (long)J.Num(S.Ok(kaydet("portions", O("menu_item_id", mi, "name", "Normal", "price", 100))), "id");
        long grp = (long)J.Num(S.Ok(kaydet("tag_groups", O("name", "Ekstra"))), "id");
        S.Ok(kaydet("tags", O("group_id", grp, "name", "Kaşar", "price", 10)));
        S.Ok(kaydet("tag_maps", O("group_id", grp, "menu_item_id", mi)));
        long cat = (long)J.Num(S.Ok(kaydet("sm_categories", O("menu_id", 1, "name", "Fırın"))), "id");
        S.Ok(kaydet("sm_items", O("category_id", cat, "menu_item_id", mi)));
        // parent and parentId filter by a column; the new menu item has exactly one portion.
        Assert.Single(L(S.Ok(S.Get("/api/admin/list?table=portions&parent=menu_item_id&parentId=" + mi, tok))["rows"]));
        // Three changes on one portion: base price 110, a Paket tag price 120, then base price -1.
        // The asserts below still read 110, so the negative price is expected to be ignored.
        S.Ok(S.Post("/api/admin/prices/save", O("changes", new object[] { O("portion_id", por, "price", 110), O("portion_id", por, "tag", "Paket", "price", 120), O("portion_id", por, "price", -1) }), tok));
        var pr = S.Ok(S.Get("/api/admin/prices", tok));
        Assert.Equal(new object[] { "Paket" }, J.LL(pr["tags"]));
        var it = L(pr["items"]).First(x => J.Num(x, "portion_id") == por);
        // The item row holds the base price in price and an object mapping each tag name to its
        // price, here Paket to 120.
        Assert.Equal(110, J.Num(it, "price")); Assert.Equal(120, J.Num(J.DD(it["tags"]), "Paket"));
        S.Ok(S.Post("/api/admin/delete", O("table", "menu_items", "id", mi), tok));
        S.Ok(S.Post("/api/admin/delete", O("table", "tag_groups", "id", grp), tok));
        var db = Tenants.Open(c);
        // The four counts are summed so one zero proves that deleting the menu item removed its
        // portions, screen-menu items and tag maps, and that deleting the group removed its tags.
        Assert.Equal(0L, db.Get("SELECT (SELECT COUNT(*) FROM portions WHERE menu_item_id=?)+(SELECT COUNT(*) FROM sm_items WHERE menu_item_id=?)+(SELECT COUNT(*) FROM tag_maps WHERE menu_item_id=?)+(SELECT COUNT(*) FROM tags WHERE group_id=?) AS n", mi, mi, mi, grp)["n"]);

        long se = Convert.ToInt64(db.Get("SELECT id FROM entity_screens WHERE name='Salon'")["id"]);
        // Order is kept: ids saved as 3 then 1 read back as 3, 1.
        S.Ok(S.Post("/api/admin/screen-entities?screenId=" + se, O("entityIds", new object[] { 3, 1 }), tok));
        Assert.Equal(new object[] { 3, 1 }, J.LL(S.Ok(S.Get("/api/admin/screen-entities?screenId=" + se, tok))["entityIds"]));

        var st = S.Ok(S.Get("/api/admin/settings", tok));
        // callerid_key is expected to be 16 characters and equal across two reads, so it is not
        // regenerated on each request.
        Assert.Equal(16, J.S(st, "callerid_key").Length);
        Assert.Equal(st["callerid_key"], S.Ok(S.Get("/api/admin/settings", tok))["callerid_key"]);
        S.Ok(S.Post("/api/admin/settings", O("name", "Yeni Ad"), tok));
        Assert.Equal("Yeni Ad", S.Ok(S.Get("/api/tenant?code=" + c, null))["name"]);
        Assert.NotNull(S.Ok(S.Get("/api/admin/lan", tok))["urls"]);
        // The bulk price save above is expected to leave an audit row with this action text.
        Assert.Contains(L(S.Ok(S.Get("/api/admin/audit", tok))["rows"]), x => J.S(x, "action") == "Toplu fiyat değişimi");
    }

    [Fact]
    public void Yonetim_BeyazListeVePinKurallari()
    {
        string c = "yonpin", tok = S.Isletme(c);
        // settings, audit and work_periods are outside the tables the generic list, save and
        // delete accept, so each gets 400.
        Assert.Equal(400, S.Get("/api/admin/list?table=settings", tok).Status);
        Assert.Equal(400, S.Post("/api/admin/save", O("table", "audit", "row", O("user", "x")), tok).Status);
        Assert.Equal(400, S.Post("/api/admin/delete", O("table", "work_periods", "id", 1), tok).Status);
        Func<object, Sunucu.Yanit> kullanici = row => S.Post("/api/admin/save", O("table", "users", "row", row), tok);
        // A two-digit PIN, one with letters, 1234 (which the login user already holds) and an
        // empty PIN are all refused with 400 for a new user.
        Assert.Equal(400, kullanici(O("name", "A", "pin", "12", "role_id", 2)).Status);
        Assert.Equal(400, kullanici(O("name", "A", "pin", "12ab", "role_id", 2)).Status);
        Assert.Equal(400, kullanici(O("name", "A", "pin", "1234", "role_id", 2)).Status);
        Assert.Equal(400, kullanici(O("name", "A", "pin", "", "role_id", 2)).Status);
        long id = (long)J.Num(S.Ok(kullanici(O("name", "Garson", "pin", "5555", "role_id", 2, "active", 1))), "id");
        // On update an empty PIN keeps the stored one; the login with 5555 below returns the new
        // name.
        S.Ok(kullanici(O("id", id, "name", "Garson 2", "pin", "")));
        Assert.Equal("Garson 2", J.DD(S.Ok(S.Post("/api/login", O("tenant", c, "pin", "5555"), null))["me"])["name"]);
        // Every listed user row is expected to come back with an empty pin.
        Assert.All(L(S.Ok(S.Get("/api/admin/list?table=users", tok))["rows"]), r => Assert.Equal("", r["pin"]));
        Assert.Equal(400, S.Post("/api/admin/delete", O("table", "users", "id", 1), tok).Status);
        // A role 2 user gets 403 from the admin endpoints.
        Assert.Equal(403, S.Get("/api/admin/list?table=users", S.Login(c, "5555")).Status);
    }

    [Fact]
    public void OtomasyonYonetimiVeKuralinCalismasi()
    {
        string c = "yon22", tok = S.Isletme(c, true);
        // Parameter is a JSON string of key and value pairs. TagValue holds [:Deger], which the
        // rule container maps to Deger=[:CommandValue], so the command value ends up as the tag
        // value in the terminal run below.
        long act = (long)J.Num(S.Ok(S.Post("/api/admin/cfg/save", O("tbl", "AppActions", "row", O("Name", "Etiket", "ActionType", "UpdateTicketTag",
            "Parameter", J.Str(new object[] { O("Key", "TagName", "Value", "Masa Notu"), O("Key", "TagValue", "Value", "[:Deger]") }))), tok)), "id");
        // users is not accepted as a configuration table, so cfg/save gives 400.
        Assert.Equal(400, S.Post("/api/admin/cfg/save", O("tbl", "users", "row", O()), tok).Status);
        // The rule fires on AutomationCommandExecuted when the command name equals Etiketle, and
        // runs the action through one container.
        long rule = (long)J.Num(S.Ok(S.Post("/api/admin/rule/save", O("rule", O("Name", "Etiketle", "EventName", "AutomationCommandExecuted",
            "RuleConstraints", J.Str(new object[] { O("L", "AutomationCommandName", "O", "Equal", "R", "Etiketle") })),
            "containers", new object[] { O("AppActionId", act, "ParameterValues", "Deger=[:CommandValue]") }, "map", O()), tok)), "id");
        Assert.Equal(400, S.Post("/api/admin/rule/save", O("rule", O("Name", "")), tok).Status);
        // bootstrap is expected to strip the markup from ButtonHeader and the leading alpha byte
        // from the color, turning #FF336699 into #336699.
        long cmd = (long)J.Num(S.Ok(S.Post("/api/admin/command/save", O("command", O("Name", "Etiketle", "ButtonHeader", "<b>Etiketle</b>", "Color", "#FF336699"),
            "maps", new object[] { O("DisplayOnTicket", true) }), tok)), "id");
        var k = L(S.Ok(S.Get("/api/bootstrap", tok))["commands"]).Single();
        Assert.Equal("Etiketle", k["header"]); Assert.Equal("#336699", k["color"]);
        var a = S.Ok(S.Get("/api/admin/automation", tok));
        Assert.Single(J.LL(a["rules"])); Assert.Single(J.LL(a["containers"])); Assert.Single(J.LL(a["commandMaps"]));

        // Opens a draft with menu item 1, runs the command with value Pencere and expects exactly
        // one ticket tag holding it; the draft is then discarded.
        var r = S.Ok(S.Post("/api/terminal/open", O("ops", new object[] { O("op", "add", "menuItemId", 1) }), tok));
        r = S.Ok(S.Post("/api/terminal/command", O("draftId", r["draftId"], "name", "Etiketle", "value", "Pencere"), tok));
        Assert.Equal("Pencere", J.S(L(r["tags"]).Single(), "tag"));
        S.Ok(S.Post("/api/terminal/discard", O("draftId", r["draftId"]), tok));

        // Deleting the rule is expected to remove its containers and rule maps, and deleting the
        // command its command maps; the action stays until it is deleted itself.
        S.Ok(S.Post("/api/admin/cfg/delete", O("tbl", "AppRules", "id", rule), tok));
        S.Ok(S.Post("/api/admin/cfg/delete", O("tbl", "AutomationCommands", "id", cmd), tok));
        a = S.Ok(S.Get("/api/admin/automation", tok));
        Assert.Empty(J.LL(a["rules"])); Assert.Empty(J.LL(a["containers"])); Assert.Empty(J.LL(a["ruleMaps"])); Assert.Empty(J.LL(a["commandMaps"]));
        S.Ok(S.Post("/api/admin/cfg/delete", O("tbl", "AppActions", "id", act), tok));
        Assert.Empty(J.LL(S.Ok(S.Get("/api/admin/automation", tok))["actions"]));

        // states/save inserts without an id and updates with one; a blank name gets 400.
        long st = (long)J.Num(S.Ok(S.Post("/api/admin/states/save", O("group_name", "Status", "name", "Rezerve", "color", "#00f"), tok)), "id");
        S.Ok(S.Post("/api/admin/states/save", O("id", st, "group_name", "Status", "name", "Rezerve 2"), tok));
        Assert.Equal(400, S.Post("/api/admin/states/save", O("name", " "), tok).Status);
        Assert.Equal("Rezerve 2", J.S(L(S.Ok(S.Get("/api/admin/automation", tok))["states"]).Single(), "name"));
        S.Ok(S.Post("/api/admin/states/delete", O("id", st), tok));
        Assert.Empty(J.LL(S.Ok(S.Get("/api/admin/automation", tok))["states"]));
    }

    [Fact]
    public void VeritabaniAyarlari()
    {
        // once keeps the describe text from before the failed SQL Server attempts, so the end of
        // the test can check the setting did not change.
        string tok = S.Isletme("yon24"), once = J.S(S.Ok(S.Get("/api/system/db", tok)), "describe");
        Assert.StartsWith("SQLite ", once);
        Assert.Equal("Dahili (SQLite)", S.Ok(S.Post("/api/system/db/test", O("mode", "sqlite"), tok))["version"]);
        // Burada SQL Server yok: her yol kendi okunur hatasıyla biter, SQLite kullanımda kalır.
        var ms = O("mode", "mssql", "server", "127.0.0.1,1", "auth", "sql", "user", "sa", "pass", "x");
        // The server value points at a port with no SQL Server, so test reports ok false, use
        // answers 400 and migrate 500, each with an error starting with SQL Server.
        var t = S.Ok(S.Post("/api/system/db/test", ms, tok));
        Assert.Equal(false, t["ok"]); Assert.StartsWith("SQL Server", J.S(t, "error"));
        var u = S.Post("/api/system/db/use", ms, tok);
        Assert.Equal(400, u.Status); Assert.StartsWith("SQL Server", J.S(u.Json, "error"));
        var m = S.Post("/api/system/db/migrate", ms, tok);
        Assert.Equal(500, m.Status); Assert.StartsWith("SQL Server", J.S(m.Json, "error"));
        // Unchanged describe text and a working bootstrap show that a failed switch leaves SQLite
        // in use.
        Assert.Equal(once, S.Ok(S.Get("/api/system/db", tok))["describe"]);
        Assert.Equal(200, S.Get("/api/bootstrap", tok).Status);
        var uzak = new Dictionary<string, string> { { "X-Forwarded-For", "203.0.113.5" } };
        Assert.Equal(403, S.Ask("POST", "/api/system/db/test", "{\"mode\":\"sqlite\"}", tok, uzak).Status);
        S.Isletme("yon24b", true);
        // The demo tenant's PIN 1111 user is refused the system endpoint with 403.
        Assert.Equal(403, S.Get("/api/system/db", S.Login("yon24b", "1111")).Status);
    }

    [Fact]
    public void Veritabani_OnEkVeAyarHatalari()
    {
        // A 41-character prefix passes and a 42-character one fails, as does a single letter, so
        // accepted lengths run from 2 to 41. A leading digit or underscore is rejected, and so are
        // a hyphen, a space and a semicolon.
        Assert.True(DbCfg.ValidPrefix("MimeroPOS")); Assert.True(DbCfg.ValidPrefix("ab")); Assert.True(DbCfg.ValidPrefix("A" + new string('x', 40)));
        foreach (var bad in new[] { null, "", "a", "1abc", "_x", "a-b", "a b", "a;DROP", "A" + new string('x', 41) }) Assert.False(DbCfg.ValidPrefix(bad));
        string tok = S.Isletme("yonayar");
        Func<object, string> hata = b => J.S(S.Post("/api/system/db/test", b, tok).Json, "error");
        // Each invalid setting gets its own message in the error field: a bad prefix, a missing
        // server, and a missing SQL user under sql auth.
        Assert.StartsWith("Veritabanı adı harfle", hata(O("mode", "mssql", "server", "x", "prefix", "1abc")));
        Assert.StartsWith("SQL Server adresini", hata(O("mode", "mssql")));
        Assert.StartsWith("SQL kullanıcı adını", hata(O("mode", "mssql", "server", "x", "auth", "sql")));
        Assert.Equal(400, S.Post("/api/system/db/migrate", O("mode", "sqlite"), tok).Status);
    }

    [Fact]
    public void TSql_SunucununGonderdigiCumleler()
    {
        // LIMIT 1 turns into TOP (1) right after SELECT.
        Assert.Equal("SELECT TOP (1) id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC", TSql.Dml("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1"));
        // ? placeholders become numbered @p parameters in order, and user is wrapped in brackets.
        Assert.Equal("INSERT INTO payments(ticket_id,name,date,[user],wp_id) VALUES(@p0,@p1,@p2,@p3,@p4)", TSql.Dml("INSERT INTO payments(ticket_id,name,date,user,wp_id) VALUES(?,?,?,?,?)"));
        // IFNULL becomes COALESCE and string literals gain the N prefix.
        Assert.Equal("SELECT COALESCE(tt.name,N'') AS name FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE t.wp_id=@p0",
            TSql.Dml("SELECT IFNULL(tt.name,'') AS name FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE t.wp_id=?"));
        // A LIMIT inside a subquery moves to TOP in that subquery; the removed clause leaves two
        // spaces before the closing parenthesis, which the expected text keeps.
        Assert.Equal("DELETE FROM tasks WHERE type=@p0 AND id NOT IN (SELECT TOP (2000) id FROM tasks WHERE type=@p1 ORDER BY id DESC  )",
            TSql.Dml("DELETE FROM tasks WHERE type=? AND id NOT IN (SELECT id FROM tasks WHERE type=? ORDER BY id DESC LIMIT 2000)"));
        Assert.Equal("SELECT o.[user] FROM orders o WHERE o.states LIKE N'%\"Void\"%'", TSql.Dml("SELECT o.user FROM orders o WHERE o.states LIKE '%\"Void\"%'"));

        var ddl = TSql.Ddl(Tenants.MasterDdl + "\nPRAGMA journal_mode=WAL;\n" + Yazici.Ddl
            + "\nCREATE TABLE IF NOT EXISTS samba_cfg(tbl TEXT NOT NULL, id INTEGER NOT NULL, data TEXT, PRIMARY KEY(tbl,id));"
            + "\nCREATE INDEX IF NOT EXISTS ix_portion_mi ON portions(menu_item_id);\nALTER TABLE departments ADD COLUMN price_tag TEXT DEFAULT ''");
        // Expected mapping: INTEGER to BIGINT, and TEXT to NVARCHAR(MAX), but to NVARCHAR(200) for
        // unique or key text columns. Empty string defaults become N'', and existence is checked
        // through OBJECT_ID, sys.indexes and COL_LENGTH.
        Assert.Equal(new[] {
            "IF OBJECT_ID(N'[dbo].[tenants]', N'U') IS NULL CREATE TABLE [tenants]([id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, [code] NVARCHAR(200) UNIQUE NOT NULL, [name] NVARCHAR(MAX), [created_at] NVARCHAR(MAX), [active] BIGINT DEFAULT 1, [plan] NVARCHAR(MAX) DEFAULT N'')",
            "IF OBJECT_ID(N'[dbo].[printers]', N'U') IS NULL CREATE TABLE [printers]([id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, [name] NVARCHAR(MAX) NOT NULL, [device] NVARCHAR(MAX) DEFAULT N'', [width] BIGINT DEFAULT 42, [copies] BIGINT DEFAULT 1, [active] BIGINT DEFAULT 1, [departments] NVARCHAR(MAX) DEFAULT N'', [station] NVARCHAR(MAX) DEFAULT N'', [sort] BIGINT DEFAULT 0)",
            "IF OBJECT_ID(N'[dbo].[print_routes]', N'U') IS NULL CREATE TABLE [print_routes]([id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, [printer_id] BIGINT NOT NULL, [group_code] NVARCHAR(MAX) DEFAULT N'', [menu_item_id] BIGINT DEFAULT 0, [job] NVARCHAR(MAX) DEFAULT N'kitchen')",
            "IF OBJECT_ID(N'[dbo].[samba_cfg]', N'U') IS NULL CREATE TABLE [samba_cfg]([tbl] NVARCHAR(200) NOT NULL, [id] BIGINT NOT NULL, [data] NVARCHAR(MAX), PRIMARY KEY([tbl],[id]))",
            "IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name=N'ix_portion_mi' AND object_id=OBJECT_ID(N'[portions]')) CREATE INDEX [ix_portion_mi] ON [portions]([menu_item_id])",
            "IF COL_LENGTH(N'[departments]', N'price_tag') IS NULL ALTER TABLE [departments] ADD [price_tag] NVARCHAR(MAX) DEFAULT N''" }, ddl);
        // VARCHAR maps like TEXT, SMALLINT to BIGINT and NUMERIC(10,2) to FLOAT; COLLATE NOCASE is
        // dropped from the index column while DESC stays.
        Assert.Equal(new[] {
            "IF OBJECT_ID(N'[dbo].[ek]', N'U') IS NULL CREATE TABLE [ek]([ad] NVARCHAR(200) NOT NULL, [adet] BIGINT DEFAULT 0, [tutar] FLOAT)",
            "IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name=N'ix_ek_ad' AND object_id=OBJECT_ID(N'[ek]')) CREATE INDEX [ix_ek_ad] ON [ek]([ad] DESC)",
            "IF COL_LENGTH(N'[ek]', N'kod') IS NULL ALTER TABLE [ek] ADD [kod] NVARCHAR(MAX) DEFAULT N''" },
            TSql.Ddl("CREATE TABLE IF NOT EXISTS ek(ad VARCHAR(40) NOT NULL, adet SMALLINT DEFAULT 0, tutar NUMERIC(10,2));\nCREATE INDEX IF NOT EXISTS ix_ek_ad ON ek(ad COLLATE NOCASE DESC);\nALTER TABLE ek ADD COLUMN kod VARCHAR(20) DEFAULT ''"));
        // A LIMIT after a UNION is expected to throw NotSupportedException rather than be
        // translated.
        Assert.Throws<NotSupportedException>(() => TSql.Dml("SELECT a FROM x UNION SELECT b FROM y LIMIT 5"));
    }
}
