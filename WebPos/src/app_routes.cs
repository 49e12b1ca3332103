/*
 * Dispatches each request by exact path and method through one ordered chain. Static files come
 * first, then endpoints that need no session (info, setup, tenant lookup, login, caller ID), then
 * Auth. Every handler after Auth works on the session's tenant database. Most handlers read query
 * or JSON body values, run SQL, and answer with JSON. Handlers that change tickets call Changed so
 * other clients of the tenant get a live event. Helpers below normalise phone numbers, auto-create
 * customers for incoming calls, and build the bootstrap payload a client loads after login.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace WebPos
{
    public static partial class App
    {
        /// <summary>
        /// Order matters. Anything placed above the Auth call works without a token, and a path
        /// that matches nothing falls through to the JSON 404 at the end. Errors thrown here are
        /// turned into JSON by Handle.
        /// </summary>
        private static void Route(Alfa.Req req, Alfa.Res res)
        {
            string path = req.Path; bool post = req.Method == "POST";

            // ---------- Statik + kimliksiz uçlar
            if (path == "/" || path == "/index.html") { Static(res, "index.html"); return; }
            // Any path outside /api/ is treated as a file under the public folder, with the
            // leading slash removed.
            if (!path.StartsWith("/api/")) { Static(res, path.TrimStart('/')); return; }

            // These three endpoints are answered by Sistem with no session at all.
            if (path == "/api/info") { res.Json(200, Sistem.Info(req)); return; }
            if (path == "/api/setup" && post) { res.Json(200, Sistem.Setup(req)); return; }
            if (path == "/api/setup/test" && post) { res.Json(200, Sistem.SetupTest(req)); return; }

            // Allows any origin so the name can be read from other sites. A missing code falls
            // back to the default tenant. Missing or inactive tenants give 404, and only code and
            // name are returned.
            if (path == "/api/tenant") // kimliksiz, sadece işletme adı
            {
                res.SetHeader("Access-Control-Allow-Origin", "*");
                Dictionary<string, object> tn = Tenants.Find(req.Q("code")) ?? Tenants.Default();
                if (tn == null || L(tn["active"]) != 1) { res.Json(404, Alfa.J.Obj("error", "İşletme bulunamadı.")); return; }
                res.Json(200, Alfa.J.Obj("code", S(tn["code"]), "name", S(tn["name"]), "app", "MimeroPOS Web"));
                return;
            }

            // The rate check runs before any lookup: 6 failures for this IP and lowercased tenant
            // code, or 20 for the IP alone, within 5 minutes give 429. After six wrong PINs even
            // the right PIN is refused until the oldest failure is older than 5 minutes. An
            // unknown tenant and a wrong PIN both count against both keys.
            if (path == "/api/login" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                string code = Alfa.J.S(b, "tenant").Trim(), pin = Alfa.J.S(b, "pin").Trim();
                string ipk = Ip(req) + "|" + code.ToLowerInvariant();
                if (Fails(ipk) >= 6 || Fails(Ip(req)) >= 20) throw new PosError(429, "Çok fazla hatalı deneme. 5 dakika sonra tekrar deneyin.");
                Dictionary<string, object> tn = Tenants.Find(code) ?? (code.Length == 0 ? Tenants.Default() : null);
                if (tn == null || L(tn["active"]) != 1) { Fail(ipk); Fail(Ip(req)); throw new PosError(404, "İşletme bulunamadı."); }
                TenantDb tdb = Tenants.Open(S(tn["code"]));
                // The user is found by PIN alone among active users. The LEFT JOIN means a user
                // with no role gets null role fields, which L and S turn into no admin flag and no
                // permissions.
                Dictionary<string, object> u = tdb.Get("SELECT u.id,u.name,u.role_id,r.name AS role,r.is_admin,r.perms FROM users u LEFT JOIN roles r ON r.id=u.role_id WHERE u.pin=? AND u.active=1", pin);
                // An empty PIN is refused even when some user row has an empty PIN.
                if (pin.Length == 0 || u == null) { Fail(ipk); Fail(Ip(req)); throw new PosError(401, "PIN hatalı."); }
                // The token comes from Crypto.RandomHex, and the 16-hour expiry matches the
                // sliding window in Auth.
                var s = new Session { T = tdb, UserId = L(u["id"]), UserName = S(u["name"]), RoleId = L(u["role_id"]), RoleName = S(u["role"]), Admin = L(u["is_admin"]) == 1, Token = Alfa.Crypto.RandomHex(24), Exp = DateTime.UtcNow.AddHours(16) };
                // Permissions are stored comma-separated; blank pieces are skipped and the rest
                // trimmed.
                foreach (string p in S(u["perms"]).Split(',')) if (p.Trim().Length > 0) s.Perms.Add(p.Trim());
                _sessions[s.Token] = s;
                // Every login sweeps out expired sessions; apart from logout, this is the only
                // removal. ToList takes a snapshot before anything is removed.
                foreach (KeyValuePair<string, Session> x in _sessions.Where(x => x.Value.Exp < DateTime.UtcNow).ToList()) { Session o; _sessions.TryRemove(x.Key, out o); }
                res.Json(200, Alfa.J.Obj("token", s.Token, "tenant", S(tn["code"]), "tenantName", S(tn["name"]), "me", Me(s)));
                return;
            }

            // Caller ID — üçüncü taraf mobil uygulama (Tasker/LlamaLab) için anahtarla (kimliksiz)
            if (path == "/api/callerid" && post)
            {
                // The tenant is chosen the way login chooses it, and a blank value means the
                // default tenant. Authentication is a per-tenant key instead of a session.
                Dictionary<string, object> b = req.JsonBody();
                Dictionary<string, object> tn = Tenants.Find(Alfa.J.S(b, "tenant")) ?? (Alfa.J.S(b, "tenant").Trim().Length == 0 ? Tenants.Default() : null);
                if (tn == null) throw new PosError(404, "İşletme bulunamadı.");
                TenantDb tdb = Tenants.Open(S(tn["code"]));
                string key = tdb.Setting("callerid_key", "");
                // If the callerid_key setting is empty, every call is refused with 401. Otherwise
                // the key is compared with FixedEquals.
                if (key.Length == 0 || !Alfa.Crypto.FixedEquals(Alfa.J.S(b, "key"), key)) throw new PosError(401, "Caller ID anahtarı hatalı.");
                res.Json(200, CallerId(tdb, Alfa.J.S(b, "phone"), Alfa.J.S(b, "device")));
                return;
            }

            // Every route below requires a valid session. T is the session's own tenant database,
            // so these handlers only reach the tenant the user logged in to.
            Session se = Auth(req);
            TenantDb T = se.T;

            // ---------- Anlık olaylar (SSE)
            if (path == "/api/events")
            {
                // The event-stream type, no-cache and a disabled X-Accel-Buffering make reverse
                // proxies such as nginx pass events through immediately instead of holding them.
                res.SetHeader("Content-Type", "text/event-stream");
                res.SetHeader("Cache-Control", "no-cache");
                res.SetHeader("X-Accel-Buffering", "no");
                // The open stream is handed to Hub.Serve for this tenant and the response is
                // marked handled instead of getting a JSON body.
                res.Streamer = st => Hub.Serve(T.Code, st);
                res.Handled = true;
                return;
            }

            // Removes only the caller's own token; other sessions of the same user stay valid.
            if (path == "/api/logout" && post) { Session x; _sessions.TryRemove(se.Token, out x); res.Json(200, Alfa.J.Obj("ok", true)); return; }
            if (path == "/api/bootstrap") { res.Json(200, Bootstrap(se)); return; }
            if (path == "/api/screen") { res.Json(200, Alfa.J.Obj("items", Adisyon.ScreenState(T, L(req.Q("id"))))); return; }
            // A missing or non-numeric type leaves ty at 0 before OpenTickets is called.
            if (path == "/api/tickets/open") { long ty; long.TryParse(req.Q("type"), out ty); res.Json(200, Alfa.J.Obj("tickets", Adisyon.OpenTickets(T, ty))); return; }
            if (path == "/api/ticket") { res.Json(200, Adisyon.ToJson(Adisyon.Load(T, L(req.Q("id"))))); return; }

            // ---------- Bilgi ekranı (widget düzeni)
            if (path == "/api/dashboard")
            {
                // Widgets are JSON rows in samba_cfg, and only those whose EntityScreenId equals
                // this screen id are kept.
                long sid = L(req.Q("id"));
                Dictionary<string, object> s = T.Get("SELECT id,name,mode,type_id,ticket_type_id,IFNULL(layout,'') AS layout,IFNULL(bg,'') AS bg FROM entity_screens WHERE id=?", sid);
                if (s == null) throw new PosError(404, "Ekran yok.");
                List<object> widgets = T.All("SELECT data FROM samba_cfg WHERE tbl='Widgets'").Select(r => Alfa.J.DD(Alfa.J.Parse(S(r["data"])))).Where(w => Alfa.J.Num(w, "EntityScreenId") == sid).Select(w =>
                {
                    // Properties is itself a JSON string. If it is empty or invalid it becomes an
                    // empty object, so one broken widget does not fail the whole screen.
                    object props; try { props = Alfa.J.Parse(Alfa.J.S(w, "Properties").Length > 0 ? Alfa.J.S(w, "Properties") : "{}"); } catch { props = new Dictionary<string, object>(); }
                    return (object)Alfa.J.Obj("uid", Alfa.J.S(w, "UniqueId"), "type", Alfa.J.S(w, "CreatorName"), "name", Alfa.J.S(w, "Name"), "x", Alfa.J.Num(w, "XLocation"), "y", Alfa.J.Num(w, "YLocation"), "w", Alfa.J.Num(w, "Width"), "h", Alfa.J.Num(w, "Height"), "z", Alfa.J.Num(w, "Zindex"), "props", props);
                }).ToList();
                res.Json(200, Alfa.J.Obj("id", L(s["id"]), "name", S(s["name"]), "mode", S(s["mode"]), "typeId", L(s["type_id"]), "ticketTypeId", L(s["ticket_type_id"]), "layout", S(s["layout"]), "bg", S(s["bg"]), "widgets", widgets));
                return;
            }

            if (path == "/api/report/custom" && post)
            {
                // tarayıcı bilgi ekranı: veritabanındaki raporu yerel @Tag'lerle
                Dictionary<string, object> b = req.JsonBody();
                // Each entry under "locals" is stored with the key prefixed "Local:", so
                // {"Table":"5"} becomes "Local:Table" = "5". Keys are compared ordinally, which
                // makes them case-sensitive.
                Dictionary<string, object> lk = new Dictionary<string, object>(StringComparer.Ordinal);
                var rd = Alfa.J.DD(Alfa.J.Get(b, "locals"));
                foreach (var kv in rd) lk["Local:" + kv.Key] = Alfa.J.S(kv.Value);
                res.Json(200, Etiket.CustomReport(T, Alfa.J.S(b, "name"), lk));
                return;
            }

            if (path == "/api/me/pin" && post)
            {
                // Uses the same thresholds as login, but the key is built from the stored tenant
                // code rather than lowercased user input.
                string np = Alfa.J.S(req.JsonBody(), "pin").Trim();
                // başka kullanıcının PIN'ine çarpan denemeler girişteki gibi sayılır
                string ipk = Ip(req) + "|" + se.T.Code;
                if (Fails(ipk) >= 6 || Fails(Ip(req)) >= 20) throw new PosError(429, "Çok fazla hatalı deneme. 5 dakika sonra tekrar deneyin.");
                // char.IsDigit also accepts non-ASCII decimal digits, so the check is on digit
                // class, not only on 0-9.
                if (np.Length < 4 || np.Length > 12 || !np.All(char.IsDigit)) throw new PosError(400, "PIN 4-12 rakam olmalı.");
                // Refuses the factory PIN, the value Bootstrap reports as defaultPin.
                if (np == "1234") throw new PosError(400, "1234 dışında bir PIN seçin.");
                // PINs must be unique because login identifies the user by PIN alone.
                if (T.Get("SELECT id FROM users WHERE pin=? AND id<>?", np, se.UserId) != null) { Fail(ipk); Fail(Ip(req)); throw new PosError(400, "Bu PIN başka bir kullanıcıda var."); }
                // The change is written first and then recorded in the audit log under the user's
                // own name.
                T.Run("UPDATE users SET pin=? WHERE id=?", np, se.UserId);
                Adisyon.Audit(T, se, "PIN değiştirildi", se.UserName);
                res.Json(200, Alfa.J.Obj("ok", true));
                return;
            }

            if (path == "/api/print/ticket" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                // "kitchen" prints only the ticket's locked orders and succeeds when Kitchen
                // reports more than zero printed. Any other kind prints the bill, and passes the
                // receipt flag only when kind is exactly "receipt".
                Ticket t = Adisyon.Load(T, (long)Alfa.J.Num(b, "ticketId"));
                string kind = Alfa.J.S(b, "kind");
                bool ok = kind == "kitchen" ? Yazici.Kitchen(T, t, t.Orders.Where(o => o.Locked).ToList(), se.UserName) > 0
                        : Yazici.Bill(T, t, se.UserName, kind == "receipt");
                res.Json(200, Alfa.J.Obj("ok", ok));
                return;
            }

            if (path == "/api/entities/history")
            {
                // Lists the 50 newest tickets linked to the entity.
                long id = L(req.Q("id"));
                Dictionary<string, object> e = T.Get("SELECT id,name,custom,type_id FROM entities WHERE id=?", id);
                if (e == null) throw new PosError(404, "Kayıt bulunamadı.");
                List<Dictionary<string, object>> rows = T.All("SELECT t.id,t.number,t.date,t.total,t.remaining,t.is_closed,t.tags FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.entity_id=? ORDER BY t.id DESC LIMIT 50", id);
                // "0" stands in for an empty id list so the IN clause stays valid SQL. The ids
                // come through L, so the inlined list is numeric.
                string idList = rows.Count == 0 ? "0" : string.Join(",", rows.Select(r => L(r["id"])));
                // Gives each ticket one comma-joined string of its distinct payment names.
                var pays = T.All("SELECT ticket_id,name FROM payments WHERE ticket_id IN (" + idList + ")")
                    .GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => S(x["name"])).Distinct()));
                // Counts and totals only closed tickets, across all of history rather than just
                // the 50 listed. SUM over no rows is NULL, which D turns into 0.
                Dictionary<string, object> agg = T.Get("SELECT COUNT(*) AS n, SUM(t.total) AS total FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.entity_id=? AND t.is_closed=1", id);
                // Adds up only payments whose type is marked as an account type, so this is the
                // entity's account balance figure.
                Dictionary<string, object> acct = T.Get("SELECT SUM(p.amount) AS a FROM payments p JOIN payment_types pt ON pt.id=p.payment_type_id JOIN ticket_entities te ON te.ticket_id=p.ticket_id WHERE te.entity_id=? AND pt.account_entity=1", id);
                res.Json(200, Alfa.J.Obj("entity", Alfa.J.Obj("id", L(e["id"]), "name", S(e["name"]), "custom", Alfa.J.Parse(S(e["custom"]).Length > 0 ? S(e["custom"]) : "{}")),
                    "count", L(agg["n"]), "total", D(agg["total"]), "account", D(acct["a"]),
                    "tickets", rows.Select(r => { string pm; pays.TryGetValue(L(r["id"]), out pm); return Alfa.J.Obj("id", L(r["id"]), "number", L(r["number"]), "date", S(r["date"]), "total", D(r["total"]), "remaining", D(r["remaining"]), "closed", L(r["is_closed"]) == 1, "payments", pm ?? ""); }).ToList()));
                return;
            }

            if (path == "/api/tickets/list")
            {
                // Defaults to "open".
                string kind = req.Q("kind") ?? "open";
                string from = req.Q("from") ?? "", to = req.Q("to") ?? "";
                // A from or to value not in yyyy-MM-dd form is replaced: from by today's local
                // date, and to by from.
                if (!Regex.IsMatch(from, @"^\d{4}-\d{2}-\d{2}$")) from = DateTime.Now.ToString("yyyy-MM-dd");
                if (!Regex.IsMatch(to, @"^\d{4}-\d{2}-\d{2}$")) to = from;
                // The upper bound is exclusive, so it is moved to the next day. A request for day
                // D compares t.date < D+1 and includes all of day D.
                DateTime to1 = DateTime.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);
                string to2 = to1.ToString("yyyy-MM-dd");

                // İptaller/İkramlar: adisyon kartı değil, hareket bazlı liste
                if (kind == "void" || kind == "gift")
                {
                    // Matches orders whose states JSON text contains "Void" or "Gift" with its
                    // quotes, capped at 500 rows and filtered by the ticket's date.
                    List<Dictionary<string, object>> orders = T.All("SELECT o.id,o.ticket_id,o.name,o.portion,o.qty,o.price,o.states,o.user,o.date,t.number FROM orders o JOIN tickets t ON t.id=o.ticket_id WHERE o.states LIKE ? AND t.date>=? AND t.date<? ORDER BY o.id DESC LIMIT 500",
                        kind == "void" ? "%\"Void\"%" : "%\"Gift\"%", from, to2);
                    res.Json(200, Alfa.J.Obj("kind", kind, "from", from, "to", to, "orders", orders.Select(o =>
                    {
                        // The reason is the "sv" value of the GStatus entry in the order's states
                        // list; it is empty when that entry is missing.
                        Dictionary<string, object> gs = Alfa.J.LL(Alfa.J.Parse(S(o["states"]).Length > 0 ? S(o["states"]) : "[]")).Select(Alfa.J.DD).FirstOrDefault(x => Alfa.J.S(x, "s") == "GStatus");
                        // The amount is quantity times price rounded to 2 places, for example 3 ×
                        // 12.5 = 37.5.
                        return (object)Alfa.J.Obj("id", L(o["id"]), "ticketId", L(o["ticket_id"]), "number", L(o["number"]), "name", S(o["name"]), "portion", S(o["portion"]), "qty", D(o["qty"]), "amount", Math.Round(D(o["qty"]) * D(o["price"]), 2), "reason", gs == null ? "" : Alfa.J.S(gs, "sv"), "user", S(o["user"]), "date", S(o["date"]));
                    }).ToList()));
                    return;
                }

                // "open" ignores dates. "closed" leaves out cancelled tickets. Any unknown kind
                // lists open tickets plus those dated in the range. Every branch except "open" has
                // two placeholders.
                string q = kind == "open" ? "t.is_closed=0"
                         : kind == "closed" ? "t.is_closed=1 AND t.states NOT LIKE '%Cancelled%' AND t.date>=? AND t.date<?"
                         : kind == "cancel" ? "t.states LIKE '%Cancelled%' AND t.date>=? AND t.date<?"
                         : "(t.is_closed=0 OR (t.date>=? AND t.date<?))";
                // That is why the "open" query is run without the from and to2 arguments.
                List<Dictionary<string, object>> rows = kind == "open" ? T.All("SELECT t.id,t.number,t.date,t.total,t.remaining,t.is_closed,t.last_modified_user,tt.name AS tname FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE " + q + " ORDER BY t.id DESC LIMIT 500")
                    : T.All("SELECT t.id,t.number,t.date,t.total,t.remaining,t.is_closed,t.last_modified_user,tt.name AS tname FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE " + q + " ORDER BY t.id DESC LIMIT 500", from, to2);
                // As in history, "0" keeps the IN lists valid when nothing matched.
                string idList = rows.Count == 0 ? "0" : string.Join(",", rows.Select(r => L(r["id"])));
                // Entity names per ticket are joined with commas and not de-duplicated, unlike
                // payment names.
                Dictionary<long, string> ents = T.All("SELECT ticket_id,name FROM ticket_entities WHERE ticket_id IN (" + idList + ")")
                    .GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => S(x["name"]))));
                Dictionary<long, string> pays = T.All("SELECT ticket_id,name FROM payments WHERE ticket_id IN (" + idList + ")")
                    .GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => S(x["name"])).Distinct()));
                res.Json(200, Alfa.J.Obj("kind", kind, "from", from, "to", to, "tickets", rows.Select(r =>
                {
                    string en; ents.TryGetValue(L(r["id"]), out en); string py; pays.TryGetValue(L(r["id"]), out py);
                    return (object)Alfa.J.Obj("id", L(r["id"]), "number", L(r["number"]), "date", S(r["date"]), "type", S(r["tname"]), "entities", en ?? "", "total", D(r["total"]), "remaining", D(r["remaining"]), "closed", L(r["is_closed"]) == 1, "user", S(r["last_modified_user"]), "payments", py ?? ""); }).ToList()));
                return;
            }

            // paket / adres teslimat takibi
            if (path == "/api/paket/board") { res.Json(200, Paket.Board(se, L(req.Q("type")))); return; }
            // The delivery changes publish with ticket 0 instead of a specific ticket id.
            if (path == "/api/paket/assign" && post) { object r = Paket.Assign(se, req.JsonBody()); Changed(se, 0); res.Json(200, r); return; }
            if (path == "/api/paket/unassign" && post) { object r = Paket.Unassign(se, req.JsonBody()); Changed(se, 0); res.Json(200, r); return; }
            if (path == "/api/paket/deliver" && post) { object r = Paket.Deliver(se, req.JsonBody()); Changed(se, 0); res.Json(200, r); return; }
            if (path == "/api/paket/couriers") { res.Json(200, Paket.Couriers(se, L(req.Q("wp")), req.Q("from"), req.Q("to"))); return; }
            if (path == "/api/calls")
            {
                // Clamped to 1..200 with a default of 60, so 500 becomes 200 and 0 becomes 1. A
                // non-numeric value throws in L and ends as 500.
                int limit = (int)Math.Max(1, Math.Min(200, L(req.Q("limit") ?? "60")));
                // The entity is joined only if it belongs to the customer type. The order count is
                // 0 for calls with no entity.
                List<Dictionary<string, object>> calls = T.All("SELECT c.id,c.phone,c.date,c.device,c.entity_id,IFNULL(e.name,'') AS name,IFNULL(e.custom,'') AS custom,(SELECT COUNT(*) FROM ticket_entities te WHERE te.entity_id=c.entity_id AND c.entity_id>0) AS orders FROM calls c LEFT JOIN entities e ON e.id=c.entity_id AND e.type_id=? ORDER BY c.id DESC LIMIT ?", CustomerType(T), limit);
                // customer is null when the call has no entity or the joined name is empty.
                res.Json(200, Alfa.J.Obj("calls",calls.Select(r=>(object)Alfa.J.Obj("id",L(r["id"]),"phone",S(r["phone"]),"date",S(r["date"]),"device",S(r["device"]),"orders",L(r["orders"]),"customer",L(r["entity_id"])>0&&S(r["name"]).Length>0?Alfa.J.Obj("id",L(r["entity_id"]),"name",S(r["name"]),"custom",Alfa.J.Parse(S(r["custom"]).Length>0?S(r["custom"]):"{}")):null)).ToList()));
                return;
            }

            // kapalı değil + seçilen duruma sahip adisyonlar
            if (path == "/api/tickets/lister")
            {
                // An empty state or "***" lists every open ticket. Otherwise the ticket's states
                // text must contain the state name in quotes, with quotes stripped from the input
                // first. The type filter is a long inlined into the SQL.
                string lst = req.Q("state") ?? ""; long lt = L(req.Q("type"));
                List<object> tickets = new List<object>();
                foreach (Dictionary<string, object> r in T.All("SELECT id, states FROM tickets WHERE is_closed=0" + (lt > 0 ? " AND ticket_type_id=" + lt : "") + " ORDER BY id"))
                {
                    if (lst.Length > 0 && lst != "***" && !S(r["states"]).Contains("\"" + lst.Replace("\"", "") + "\"")) continue;
                    // Each matching ticket is fully loaded one at a time.
                    tickets.Add(Adisyon.ToJson(Adisyon.Load(T, L(r["id"]))));
                }
                res.Json(200, Alfa.J.Obj("tickets", tickets));
                return;
            }

            if (path == "/api/settings/program")
            {
                // Keys are stored with the "ps_" prefix, and saved values are clipped to 1000
                // characters. A GET with no name reads the bare "ps_" key.
                string name = req.Q("name") ?? "";
                if (post)
                {
                    Dictionary<string, object> b = req.JsonBody();
                    T.SetSetting("ps_" + Alfa.J.S(b, "name"), Alfa.J.Clip(Alfa.J.S(b, "value"), 1000));
                    res.Json(200, Alfa.J.Obj("ok", true));
                }
                else res.Json(200, Alfa.J.Obj("name", name, "value", T.Setting("ps_" + name, "")));
                return;
            }

            if (path == "/api/tickets/by-entity")
            {
                // Open tickets linked to the entity, oldest first, each fully loaded.
                List<Dictionary<string, object>> rows = T.All("SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=0 AND te.entity_id=? ORDER BY t.id", L(req.Q("entityId")));
                res.Json(200, Alfa.J.Obj("tickets", rows.Select(r => Adisyon.ToJson(Adisyon.Load(T, L(r["id"])))).ToList()));
                return;
            }

            // sayaçlı ürünler / tartı: diyaloglu, olaylı akış
            if (path.StartsWith("/api/terminal/") && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                Dictionary<string, object> r;
                // Substring(14) removes the 14-character "/api/terminal/" prefix. An unknown
                // action gives 404.
                switch (path.Substring(14))
                {
                    case "open": r = Terminal.Open(se, b); break;
                    case "get": r = Terminal.Get(se, b); break;
                    case "op": r = Terminal.Op(se, b); break;
                    case "command": r = Terminal.Command(se, b); break;
                    case "close": r = Terminal.Close(se, b); break;
                    case "bill": r = Terminal.Bill(se, b); break;
                    case "pay": r = Terminal.Pay(se, b); break;
                    case "discard": r = Terminal.Discard(se, b); break;
                    case "command-tickets": r = Terminal.CommandOnTickets(se, b); break;
                    case "command-screen": r = Terminal.CommandOnScreen(se, b); break;
                    default: throw new PosError(404, "Bulunamadı");
                }
                string act = path.Substring(14);
                // close, bill, pay and command publish only when the result carries a positive id.
                // open, get, op and discard publish nothing.
                if ((act == "close" || act == "bill" || act == "pay" || act == "command") && Alfa.J.Get(r, "id") != null && Alfa.J.Num(r, "id") > 0) Changed(se, Alfa.J.Get(r, "id"));
                if (act == "command-tickets" || act == "command-screen") Changed(se, 0);
                res.Json(200, r);
                return;
            }

            if (path == "/api/tickets/save" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                Dictionary<string, object> r = Adisyon.Save(se, b);
                Changed(se, Alfa.J.Get(r, "id"));
                res.Json(200, r);
                return;
            }
            if (path == "/api/tickets/pay" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                Dictionary<string, object> r = Adisyon.Pay(se, (long)Alfa.J.Num(b, "id"), b);
                Changed(se, Alfa.J.Get(r, "id"));
                res.Json(200, r);
                return;
            }
            if (path == "/api/tickets/bill" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                // A missing "on" counts as true; only an explicit false value turns the bill
                // request off.
                Dictionary<string, object> r = Adisyon.BillRequest(se, (long)Alfa.J.Num(b, "id"), !Alfa.J.IsFalse(Alfa.J.Get(b, "on")));
                Changed(se, Alfa.J.Get(r, "id"));
                res.Json(200, r);
                return;
            }
            if (path == "/api/tickets/merge" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                // Every element of "ids" is converted to a long before the tickets are merged.
                Dictionary<string, object> r = Adisyon.Merge(se, Alfa.J.LL(Alfa.J.Get(b, "ids")).Select(x => (long)Alfa.J.Num(x)).ToList());
                Changed(se, Alfa.J.Get(r, "id"));
                res.Json(200, r);
                return;
            }
            if (path == "/api/tickets/cancel" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                Dictionary<string, object> r = Adisyon.CancelTicket(se, (long)Alfa.J.Num(b, "id"), Alfa.J.S(b, "reason"));
                Changed(se, Alfa.J.Get(r, "id"));
                res.Json(200, r);
                return;
            }

            // ---------- Varlık arama / kaydetme
            if (path == "/api/entities")
            {
                long typeId = L(req.Q("typeId"));
                string q = (req.Q("q") ?? "").Trim();
                // Removes a label prefix of 2–30 characters with no digits or colons.
                Match am = Regex.Match(q, @"^[^:\d]{2,30}:(.+)$"); if (am.Success) q = am.Groups[1].Value.Trim(); // "Adres:2" → 2
                string digits = new string(q.Where(char.IsDigit).ToArray());
                // Needs at least 3 digits, and no more than 3 other non-space characters. "0532
                // 123 45 67" has 11 digits out of 11 non-space characters, so it counts as a
                // phone. "Kat 3 Daire 12" has 3 digits out of 11, so it is searched as text.
                bool phoneish = digits.Length >= 3 && digits.Length >= q.Replace(" ", "").Length - 3; // boşluklu satır aramaları hariç
                // An empty query returns the 50 newest entities. A phone search strips spaces,
                // dashes, parentheses and dots from the custom JSON and matches the Digits form,
                // which has the country code and leading 0 dropped.
                List<Dictionary<string, object>> rows = q.Length == 0
                    ? T.All("SELECT id,name,custom,notes FROM entities WHERE type_id=? AND active=1 ORDER BY id DESC LIMIT 50", typeId)
                    : !phoneish
                        ? T.All("SELECT id,name,custom,notes FROM entities WHERE type_id=? AND active=1 AND (name LIKE ? OR custom LIKE ?) ORDER BY name LIMIT 50", typeId, "%" + q + "%", "%" + q + "%")
                        : T.All("SELECT id,name,custom,notes FROM entities WHERE type_id=? AND active=1 AND REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(custom,' ',''),'-',''),'(',''),')',''),'.','') LIKE ? ORDER BY name LIMIT 50", typeId, "%" + Digits(digits) + "%");
                res.Json(200, Alfa.J.Obj("entities", rows.Select(r => Alfa.J.Obj("id", L(r["id"]), "name", S(r["name"]), "custom", Alfa.J.Parse(S(r["custom"]) == "" ? "{}" : S(r["custom"])), "notes", S(r["notes"]))).ToList()));
                return;
            }
            if (path == "/api/entities/save" && post)
            {
                Dictionary<string, object> b = req.JsonBody();
                // An id above 0 updates only a row of that same type. The id is returned even if
                // no row matched.
                long id = (long)Alfa.J.Num(b, "id");
                long typeId = (long)Alfa.J.Num(b, "typeId");
                string name = Alfa.J.Clip(Alfa.J.S(b, "name").Trim(), 100);
                if (name.Length == 0) throw new PosError(400, "Ad gerekli.");
                // The type must exist whether the entity is new or an update.
                if (T.Get("SELECT id FROM entity_types WHERE id=?", typeId) == null) throw new PosError(400, "Varlık tipi yok.");
                // custom is re-serialised from the parsed object rather than stored as raw text.
                string custom = Alfa.J.Str(Alfa.J.DD(Alfa.J.Get(b, "custom")));
                if (id > 0) T.Run("UPDATE entities SET name=?,custom=?,notes=? WHERE id=? AND type_id=?", name, custom, Alfa.J.S(b, "notes"), id, typeId);
                else id = T.Insert("INSERT INTO entities(type_id,name,custom,notes,created_at) VALUES(?,?,?,?,?)", typeId, name, custom, Alfa.J.S(b, "notes"), Schema.Now());
                res.Json(200, Alfa.J.Obj("id", id, "name", name));
                return;
            }

            // ---------- Gün
            if (path == "/api/workperiod/start" && post)
            {
                // Only one work period may be open at a time; a second start gives 409.
                se.Need("workperiod", "gün başı");
                if (T.Get("SELECT id FROM work_periods WHERE end_at IS NULL") != null) throw new PosError(409, "Gün zaten açık.");
                T.Insert("INSERT INTO work_periods(start_at,start_by,start_desc) VALUES(?,?,?)", Schema.Now(), se.UserName, Alfa.J.S(req.JsonBody(), "desc"));
                Hub.Publish(T.Code, "workperiod", Alfa.J.Obj("open", true));
                res.Json(200, Alfa.J.Obj("ok", true));
                return;
            }
            if (path == "/api/workperiod/end" && post)
            {
                se.Need("workperiod", "gün sonu");
                // Refuses while any ticket is still open, and returns the report of the period it
                // closed.
                Dictionary<string, object> wp = T.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
                if (wp == null) throw new PosError(409, "Açık gün yok.");
                Dictionary<string, object> open = T.Get("SELECT COUNT(*) AS n FROM tickets WHERE is_closed=0");
                if (L(open["n"]) > 0) throw new PosError(409, L(open["n"]) + " açık adisyon var. Gün sonu için tüm adisyonlar kapatılmalı.");
                T.Run("UPDATE work_periods SET end_at=?,end_by=?,end_desc=? WHERE id=?", Schema.Now(), se.UserName, Alfa.J.S(req.JsonBody(), "desc"), wp["id"]);
                Hub.Publish(T.Code, "workperiod", Alfa.J.Obj("open", false));
                res.Json(200, Alfa.J.Obj("ok", true, "report", Raporlar.WorkPeriod(T, L(wp["id"]))));
                return;
            }
            if (path == "/api/reports/workperiod")
            {
                se.Need("reports", "raporlar");
                long id = L(req.Q("id"));
                // An id of 0 means the latest period; with none at all, 0 is passed to WorkPeriod.
                if (id == 0) { Dictionary<string, object> wp = T.Get("SELECT id FROM work_periods ORDER BY id DESC LIMIT 1"); id = wp == null ? 0 : L(wp["id"]); }
                res.Json(200, Raporlar.WorkPeriod(T, id));
                return;
            }

            if (path == "/api/reports/periods")
            {
                se.Need("reports", "raporlar");
                // Returns the 60 most recent periods.
                res.Json(200, Alfa.J.Obj("periods", T.All("SELECT * FROM work_periods ORDER BY id DESC LIMIT 60").Cast<object>().ToList()));
                return;
            }

            // The remaining system and admin routes are handed to their own handlers; anything
            // else is a 404.
            if (path.StartsWith("/api/system/")) { Sistem.Handle(se, req, res); return; }
            if (path.StartsWith("/api/admin/")) { Yonetim.Handle(se, req, res); return; }
            res.Json(404, Alfa.J.Obj("error", "Bulunamadı"));
        }

        /// <summary>
        /// Keeps only the digits. A leading "90" is removed only when more than 10 digits remain,
        /// then one leading 0 is removed. "+90 (532) 123-4567" gives "905321234567", then
        /// "5321234567". A 10-digit number starting with 90 is left alone.
        /// </summary>
        private static string Digits(string s) { string d = new string((s ?? "").Where(char.IsDigit).ToArray()); if (d.StartsWith("90") && d.Length > 10) d = d.Substring(2); if (d.StartsWith("0")) d = d.Substring(1); return d; }
        /// <summary>
        /// A 10-digit number starting with 5 gets the spaced display form. Other numbers use the
        /// raw digits, and no digits gives the bare word.
        /// </summary>
        private static string AutoCustomerName(string phone)
        {
            string d = Digits(phone);
            if (d.Length == 10 && d.StartsWith("5")) return "Müşteri " + DisplayPhone(d);
            return d.Length > 0 ? "Müşteri " + d : "Müşteri";
        }
        private static string DisplayPhone(string phone)
        {
            string d = Digits(phone);
            // "5321234567" is shown as "0532 123 45 67".
            if (d.Length == 10 && d.StartsWith("5")) return "0" + d.Substring(0,3) + " " + d.Substring(3,3) + " " + d.Substring(6,2) + " " + d.Substring(8,2);
            if (d.Length == 11 && d.StartsWith("5")) return "0" + d.Substring(1,3) + " " + d.Substring(4,3) + " " + d.Substring(7,2) + " " + d.Substring(9,2);
            return d;
        }
        /// <summary>
        /// The callerid_device setting wins. Otherwise the first DeviceName used in
        /// DeviceEventGenerated rule constraints is chosen, unless those values already include the
        /// default name or are empty, in which case the default is returned.
        /// </summary>
        public static string CidDeviceName(TenantDb db)
        {
            string configured = db.Setting("callerid_device", "").Trim();
            if (configured.Length > 0) return configured;
            List<string> values = Kural.ConstraintValues(db, "DeviceEventGenerated", "DeviceName");
            if (!values.Contains("CellularCallerId") && values.Count > 0) return values[0];
            return "CellularCallerId";
        }

        /// <summary>
        /// Numbers with fewer than 7 digits after normalising are refused. If no customer type
        /// exists, one is created with phone, address and note fields.
        /// </summary>
        public static Dictionary<string, object> CallerId(TenantDb db, string phone, string device)
        {
            string d = Digits(phone);
            if (d.Length < 7) throw new PosError(400, "Geçersiz numara.");
            long cust = CustomerType(db);
            if (cust == 0) cust = db.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Müşteriler','Müşteri',?,99)",
                Alfa.J.Str(new List<object> { Alfa.J.Obj("name", "Telefon", "type", "phone"), Alfa.J.Obj("name", "Adres", "type", "text"), Alfa.J.Obj("name", "Not", "type", "text") }));
            // Matches the newest entity whose custom JSON, with punctuation stripped, contains the
            // digits. A stored "0532 123 45 67" becomes "05321234567", which contains
            // "5321234567".
            var row = db.Get("SELECT id,name,custom FROM entities WHERE type_id=? AND REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(custom,' ',''),'-',''),'(',''),')',''),'.','') LIKE ? ORDER BY id DESC LIMIT 1", cust, "%" + d + "%");
            long id = row == null ? 0 : L(row["id"]);
            if (row != null)
            {
                // Numara kaydı varsa otomatik "Müşteri"/boş ada gerçek müşteri addı ver.
                string currentName = S(row["name"]).Trim();
                // Only empty or placeholder names are replaced; a name a user typed is kept.
                if (currentName.Length == 0 || currentName.Equals("Müşteri", StringComparison.OrdinalIgnoreCase) || currentName.Equals("Musteri", StringComparison.OrdinalIgnoreCase))
                {
                    string autoName = AutoCustomerName(d);
                    db.Run("UPDATE entities SET name=? WHERE id=?", autoName, id);
                    row["name"] = autoName;
                }
            }
            if (row == null)
            {
                string autoName = AutoCustomerName(d);
                // A new customer stores its phone in display form, which the LIKE match above
                // finds on the next call, plus the device in the note.
                id = db.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,?,?,?)", cust, autoName, Alfa.J.Str(Alfa.J.Obj("Telefon", DisplayPhone(d), "Adres", "", "Not", "Caller ID: " + Alfa.J.Clip(device, 60))), Schema.Now());
                row = db.Get("SELECT id,name,custom FROM entities WHERE id=?", id);
            }
            // pos.exe Caller ID mantığı: cihaza özel event data + canlı CID uyarısı.
            // İsim arama sonucu listede görünür; cihazdaki gerçek görüşmede de müşteri otomatik bulunup hareket açılır.
            db.Insert("INSERT INTO calls(phone,entity_id,date,device) VALUES(?,?,?,?)", d, id, Schema.Now(), Alfa.J.Clip(device, 60));
            // Falls back to the automatic name if the row is missing or its name is blank.
            string liveName = row == null ? AutoCustomerName(d) : S(row["name"]);
            if (string.IsNullOrWhiteSpace(liveName)) liveName = AutoCustomerName(d);
            string livePhone = DisplayPhone(d);
            string displayName = liveName + " • " + livePhone;
            var payload = Alfa.J.Obj("phone", d, "phoneDisplay", livePhone, "displayName", displayName, "date", Schema.Now(), "customer", row == null ? null : Alfa.J.Obj("id", id, "name", liveName, "phone", livePhone, "custom", Alfa.J.Parse(S(row["custom"]))));
            if (row != null)
            {
                // Known customers also get their 5 newest tickets and the total number of ticket
                // links.
                var last = db.All("SELECT t.id,t.number,t.date,t.total FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.entity_id=? ORDER BY t.id DESC LIMIT 5", id);
                payload["lastTickets"] = last.Cast<object>().ToList();
                payload["ticketCount"] = L(db.Get("SELECT COUNT(*) AS n FROM ticket_entities WHERE entity_id=?", id)["n"]);
            }
            // Rules run only when the tenant has any. Exceptions are caught into the rule log, so
            // the call is still recorded, returned and published.
            if (Kural.HasRules(db))
            {
                var rctx = new RuleCtx { Db = db };
                try { Kural.Fire(rctx, "DeviceEventGenerated", Alfa.J.Obj("DeviceName", CidDeviceName(db), "EventName", "CID_Event", "EventData", d, "DeviceInfo", device)); }
                catch (Exception e) { rctx.Log.Add("hata: " + e.Message); }
                if (rctx.Ui.Count > 0) payload["ui"] = rctx.Ui;
                if (rctx.TasksChanged) payload["tasks"] = true;
                if (rctx.Log.Count > 0) Alfa.Log.Write("[callerid] " + string.Join(" | ", rctx.Log));
            }
            Hub.Publish(db.Code, "call", payload);
            return Alfa.J.Obj("ok", true, "known", row != null, "customerId", id, "customerName", liveName, "phone", livePhone, "displayName", displayName);
        }

        /// <summary>
        /// A type whose name starts with a customer word wins, in sort order. Otherwise any type
        /// whose fields mention a phone is used, and 0 means none exists.
        /// </summary>
        public static long CustomerType(TenantDb db)
        {
            // Önce "Müşteri/Müşteriler" adıyla yazılmış olanı seç; telefon alanlı rastgele bir varış tipine düşme.
            Dictionary<string, object> r = db.Get("SELECT id FROM entity_types WHERE name LIKE 'Müşteri%' OR name LIKE 'Musteri%' OR name LIKE 'Customer%' ORDER BY sort,id LIMIT 1")
                                         ?? db.Get("SELECT id FROM entity_types WHERE fields LIKE '%phone%' OR fields LIKE '%Telefon%' ORDER BY sort,id LIMIT 1");
            return r == null ? 0 : L(r["id"]);
        }

        private static Dictionary<string, object> Me(Session s)
        {
            // Admins get the full permission list whatever their role stores.
            return Alfa.J.Obj("id", s.UserId, "name", s.UserName, "role", s.RoleName, "roleId", s.RoleId, "admin", s.Admin,
                "perms", (s.Admin ? Seed.AllPerms.Split(',').ToList() : s.Perms.ToList()).Cast<object>().ToList());
        }

        /// <summary>
        /// Reads each table once and joins them in memory. Menu entries whose item is inactive or
        /// missing are dropped. Categories and their items are still queried once per menu and per
        /// category.
        /// </summary>
        private static Dictionary<string, object> Bootstrap(Session s)
        {
            TenantDb T = s.T;
            Func<string, List<object>> Q = sql => T.All(sql).Cast<object>().ToList();
            List<Dictionary<string, object>> groups = T.All("SELECT * FROM tag_groups WHERE IFNULL(hidden,0)=0 ORDER BY sort,id");
            List<Dictionary<string, object>> tags = T.All("SELECT * FROM tags ORDER BY sort,id");
            List<Dictionary<string, object>> maps = T.All("SELECT * FROM tag_maps");
            var portions = T.All("SELECT * FROM portions ORDER BY sort,id").GroupBy(p => L(p["menu_item_id"])).ToDictionary(g => g.Key, g => g.ToList());
            var tagPrices = T.All("SELECT * FROM portion_prices").GroupBy(p => L(p["portion_id"])).ToDictionary(g => g.Key, g => g.ToList());
            var items = T.All("SELECT * FROM menu_items WHERE active=1").ToDictionary(m => L(m["id"]));

            var menus = new Dictionary<string, object>();
            foreach (Dictionary<string, object> menu in T.All("SELECT * FROM screen_menus"))
            {
                var cats = T.All("SELECT * FROM sm_categories WHERE menu_id=? ORDER BY sort,id", menu["id"]);
                var catsObj = cats.Select(c => (object)Alfa.J.Obj("id", L(c["id"]), "name", S(c["name"]), "color", S(c["color"]),
                    "items", T.All("SELECT * FROM sm_items WHERE category_id=? ORDER BY sort,id", c["id"])
                        .Where(i => items.ContainsKey(L(i["menu_item_id"])))
                        .Select(i =>
                        {
                            Dictionary<string, object> m = items[L(i["menu_item_id"])];
                            long mid = L(m["id"]);
                            string gc = S(m["group_code"]);
                            List<Dictionary<string, object>> ports;
                            portions.TryGetValue(mid, out ports);
                            // A map applies to an item if it names the item directly, or if it is
                            // generic (item 0) with an empty or matching group code.
                            var groupIds = maps.Where(mp => L(mp["menu_item_id"]) == mid || (L(mp["menu_item_id"]) == 0 && (S(mp["group_code"]) == "" || S(mp["group_code"]) == gc)))
                                .Select(mp => (object)L(mp["group_id"])).Distinct().ToList();
                            // A name on the screen entry overrides the menu item name.
                            return (object)Alfa.J.Obj("menuItemId", mid, "name", S(i["name"]).Length > 0 ? S(i["name"]) : S(m["name"]),
                                "color", S(i["color"]), "groupCode", gc,
                                "portions", (ports ?? new List<Dictionary<string, object>>()).Select(p => (object)Alfa.J.Obj("name", S(p["name"]), "price", D(p["price"]),
                                    "prices", ((Func<Dictionary<string, object>>)(() => { List<Dictionary<string, object>> ps; tagPrices.TryGetValue(L(p["id"]), out ps); var o = new Dictionary<string, object>(); if (ps != null) foreach (Dictionary<string, object> q in ps) o[S(q["price_tag"])] = D(q["price"]); return o; }))())).ToList(),
                                "tagGroups", groupIds);
                        }).ToList())).ToList();
                // Keyed by the menu id as a string.
                menus[S(menu["id"])] = Alfa.J.Obj("id", L(menu["id"]), "name", S(menu["name"]), "categories", catsObj);
            }

            Dictionary<string, object> period = T.Get("SELECT id,start_at,start_by FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
            // defaultPin is true only for an admin whose own PIN is still the factory value.
            return Alfa.J.Obj("settings", Alfa.J.Obj("name", T.Setting("name", ""), "currency", T.Setting("currency", "₺"), "receiptFooter", T.Setting("receipt_footer", ""), "receiptHeader", T.Setting("receipt_header", "")),
                "me", Me(s), "version", Version,
                "defaultPin", s.Admin && T.Get("SELECT id FROM users WHERE id=? AND pin='1234'", s.UserId) != null,
                "departments", Q("SELECT id,name,ticket_type_id AS ticketTypeId,IFNULL(price_tag,'') AS priceTag,IFNULL(screen_menu_id,0) AS screenMenuId FROM departments ORDER BY sort,id"),
                "states", Q("SELECT group_name AS g,name,state_type AS type,color FROM states"),
                "commands", Kural.Commands(T), "hasRules", Kural.HasRules(T), "sambaMode", Kural.SambaMode(T),
                "ticketTypes", T.All("SELECT * FROM ticket_types ORDER BY sort,id").Select(t => (object)Alfa.J.Obj("id", L(t["id"]), "name", S(t["name"]), "menuId", L(t["screen_menu_id"]), "entityTypes", S(t["entity_types"]).Split(',').Where(x => x.Trim().Length > 0).Select(x => (object)long.Parse(x.Trim())).ToList())).ToList(),
                "entityTypes", T.All("SELECT * FROM entity_types ORDER BY sort,id").Select(e => (object)Alfa.J.Obj("id", L(e["id"]), "name", S(e["name"]), "entityName", S(e["entity_name"]), "fields", Alfa.J.Parse(S(e["fields"]) == "" ? "[]" : S(e["fields"])))).ToList(),
                "screens", T.All("SELECT * FROM entity_screens ORDER BY sort,id").Select(x => (object)Alfa.J.Obj("id", L(x["id"]), "name", S(x["name"]), "typeId", L(x["type_id"]), "ticketTypeId", L(x["ticket_type_id"]), "mode", S(x["mode"]), "columns", L(x["columns"]), "departments", S(x.ContainsKey("departments") ? x["departments"] : "").Split(',').Where(v => v.Trim().Length > 0).Select(v => (object)long.Parse(v.Trim())).ToList())).ToList(),
                "menus", menus,
                "tagGroups", groups.Select(g => (object)Alfa.J.Obj("id", L(g["id"]), "name", S(g["name"]), "min", L(g["min_sel"]), "max", L(g["max_sel"]), "free", L(g["free_tagging"]) == 1,
                    "tags", tags.Where(x => L(x["group_id"]) == L(g["id"])).Select(x => (object)Alfa.J.Obj("name", S(x["name"]), "price", D(x["price"]))).ToList())).ToList(),
                "ticketTagGroups", Q("SELECT id,name,kind,tags FROM ticket_tag_groups ORDER BY sort,id"),
                "calcTypes", Q("SELECT id,name,method,amount,decrease,perm FROM calc_types ORDER BY sort,id"),
                "calcSelectors", Q("SELECT id,name,header,calc_types AS calcTypes FROM calc_selectors ORDER BY sort,id"),
                "paymentTypes", Q("SELECT id,name,color,is_cash AS isCash,account_entity AS accountEntity FROM payment_types WHERE active=1 ORDER BY sort,id"),
                "printing", Alfa.J.Obj("bill", Yazici.BillPrinterId(T) > 0, "receipt", T.Setting("print_receipt", "") == "1"),
                "workPeriod", period == null ? null : Alfa.J.Obj("id", L(period["id"]), "start", S(period["start_at"]), "by", S(period["start_by"])));
        }

        private static void Static(Alfa.Res res, string rel)
        {
            string pub = Path.Combine(Root, "public");
            string p;
            // Decodes percent escapes and resolves "..", so the prefix check below sees the real
            // target. Characters that make GetFullPath fail give 400.
            try { p = Path.GetFullPath(Path.Combine(pub, Uri.UnescapeDataString(rel).Replace('/', Path.DirectorySeparatorChar))); }
            catch { res.Text(400, "Geçersiz yol"); return; }
            // Anything resolving outside the public folder, or not an existing file, gets 404. The
            // comparison ignores case.
            if (!p.StartsWith(pub + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(p)) { res.Text(404, "Bulunamadı"); return; }
            string ct;
            if (!Types.TryGetValue(Path.GetExtension(p), out ct)) ct = "application/octet-stream";
            res.Send(200, ct, File.ReadAllBytes(p), "no-cache");
        }
    }
}
