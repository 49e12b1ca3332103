/*
 * Runs the point-of-sale flows over HTTP, each test on its own tenant from the shared server
 * fixture. The static helpers read row ids by name straight from the tenant database so requests
 * can refer to seeded items, entities and screens. Covered are bootstrap data, ticket operations
 * and payments, the draft-based terminal, templated rules, entity search and screens, work periods
 * and reports, delivery assignment, program settings and role permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;
using WebPos;
using Xunit;
using static Sunucu;

// Adisyon, terminal, kurallar, ekranlar, gün ve raporlar, paket, ayarlar.
[Collection("sunucu")]
public class PosTests
{
    readonly Sunucu S;
    public PosTests(Sunucu s) { S = s; }
    /// <summary>
    /// Opens the tenant database by code and returns the id column of the first row the SQL
    /// selects.
    /// </summary>
    static long Id(string code, string sql) { return Convert.ToInt64(Tenants.Open(code).Get(sql)["id"]); }
    /// <summary>
    /// The name is pasted into the SQL text, so it must not contain a quote.
    /// </summary>
    static long Mi(string code, string name) { return Id(code, "SELECT id FROM menu_items WHERE name='" + name + "'"); }
    static long Ent(string code, string name) { return Id(code, "SELECT id FROM entities WHERE name='" + name + "'"); }

    [Fact]
    public void Bootstrap()
    {
        // Created with true, the tenant holds the settings, departments, menus and open work
        // period that bootstrap returns.
        string tok = S.Isletme("pos8", true);
        var b = S.Ok(S.Get("/api/bootstrap", tok));
        Assert.Equal("Demo Restoran", J.S(J.DD(b["settings"]), "name"));
        Assert.Equal(3, L(b["departments"]).Count);
        Assert.Contains(L(b["ticketTypes"]), x => J.S(x, "name") == "Paket Servis");
        Assert.Contains(L(b["paymentTypes"]), x => J.S(x, "name") == "Nakit");
        // Takes the first menu in the dictionary regardless of its key.
        var menu = J.DD(J.DD(b["menus"]).Values.First());
        Assert.Contains(L(menu["categories"]).SelectMany(c => L(c["items"])), i => J.S(i, "name") == "Adana Kebap" && L(i["portions"]).Count == 2);
        Assert.NotNull(b["workPeriod"]);
        Assert.Empty(J.LL(b["commands"]));
    }

    [Fact]
    public void AdisyonIslemleriOdemeBirlestirmeIptalListeler()
    {
        string c = "pos9", tok = S.Isletme(c, true);
        long adana = Mi(c, "Adana Kebap"), salata = Mi(c, "Mevsim Salata"), s1 = Ent(c, "S1");
        // Ops apply in order and address new orders by their tmp key; c is added and then
        // cancelled, so only a and b remain.
        var t = S.Ok(S.Post("/api/tickets/save", O("ops", Ops(
            O("op", "add", "menuItemId", adana, "tmp", "a", "portion", "1,5 Porsiyon", "tags", Ops(O("tagName", "Pişirme", "tag", "Orta"))),
            O("op", "add", "menuItemId", salata, "tmp", "b", "qty", 2), O("op", "qty", "tmp", "b", "qty", 3),
            O("op", "portion", "tmp", "a", "portion", "Normal"), O("op", "tag", "tmp", "b", "tagName", "Ekstra", "tag", "Ekstra Kaşar"),
            O("op", "note", "tmp", "a", "note", "acele"), O("op", "add", "menuItemId", salata, "tmp", "c"), O("op", "cancel", "tmp", "c"),
            O("op", "ticketNote", "note", "cam"), O("op", "ticketTag", "tagName", "Kişi Sayısı", "tag", "4"),
            O("op", "entity", "typeId", 1, "entityId", s1), O("op", "calc", "typeId", 4))), tok));
        // 320 + 3 x (100 + 30) = 710, %10 servis 71
        Assert.Equal(710, J.Num(t, "plainSum")); Assert.Equal(781, J.Num(t, "sum"));
        var orders = L(t["orders"]);
        Assert.Equal(2, orders.Count); Assert.Equal("acele", J.S(orders[0], "note"));
        long tid = (long)J.Num(t, "id");
        // Gifting b and voiding a bring the sum, service charge included, to 0.
        t = S.Ok(S.Post("/api/tickets/save", O("id", tid, "ops", Ops(O("op", "gift", "orderId", orders[1]["id"]), O("op", "void", "orderId", orders[0]["id"], "reason", "yanlış"))), tok));
        Assert.Equal(0, J.Num(t, "sum"));
        t = S.Ok(S.Post("/api/tickets/save", O("id", tid, "ops", Ops(O("op", "gift", "orderId", orders[1]["id"], "on", false))), tok));
        // Ungifting b restores 3 x 130 = 390, plus 10% service of 39, giving 429.
        Assert.Equal(429, J.Num(t, "sum"));
        t = S.Ok(S.Post("/api/tickets/pay", O("id", tid, "payments", Ops(O("typeId", 2, "amount", 29))), tok));
        Assert.Equal(400, J.Num(t, "remaining")); Assert.Equal(false, t["isClosed"]);
        // Paying 500 with type 2 against 400 remaining is refused, while type 1 below accepts 500
        // and returns 100 change.
        Assert.Equal(400, S.Post("/api/tickets/pay", O("id", tid, "payments", Ops(O("typeId", 2, "amount", 500))), tok).Status);
        t = S.Ok(S.Post("/api/tickets/bill", O("id", tid), tok));
        // Asking for the bill adds a Hesap state.
        Assert.Contains(L(t["states"]), x => J.S(x, "s") == "Hesap");
        t = S.Ok(S.Post("/api/tickets/pay", O("id", tid, "payments", Ops(O("typeId", 1, "amount", 500))), tok));
        Assert.Equal(true, t["isClosed"]); Assert.Equal(100, J.Num(t, "change"));
        // kapalı adisyon kayıtlı toplamlarıyla okunur
        t = S.Ok(S.Get("/api/ticket?id=" + tid, tok));
        // A paid ticket is read back with its stored 429, paid as 29 + 400.
        Assert.Equal(429, J.Num(t, "sum")); Assert.Equal(429, J.Num(t, "paid"));

        // ödemede eklenen siparişler tek tur numarası alır
        long a = (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("ops", Ops(O("op", "add", "menuItemId", salata))), tok)), "id");
        t = S.Ok(S.Post("/api/tickets/pay", O("id", a, "ops", Ops(O("op", "add", "menuItemId", salata), O("op", "add", "menuItemId", adana)), "payments", Ops(O("typeId", 1, "amount", 1000))), tok));
        // The two orders added in the pay request share order number 2, after the first order's 1.
        Assert.Equal(new[] { 1.0, 2.0, 2.0 }, L(t["orders"]).Select(o => J.Num(o, "orderNumber")));

        long x1 = (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("ops", Ops(O("op", "add", "menuItemId", salata), O("op", "entity", "typeId", 1, "entityId", s1))), tok)), "id");
        long x2 = (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("ops", Ops(O("op", "add", "menuItemId", adana))), tok)), "id");
        // The earlier S1 ticket is closed, so only x1 is listed.
        Assert.Single(L(S.Ok(S.Get("/api/tickets/by-entity?entityId=" + s1, tok))["tickets"]));
        t = S.Ok(S.Post("/api/tickets/merge", O("ids", Ops(x1, x2)), tok));
        // x2's orders move into x1: salad 100 plus kebab 320 gives 420, and x2 is removed.
        Assert.Equal(420, J.Num(t, "sum"));
        Assert.Equal(404, S.Get("/api/ticket?id=" + x2, tok).Status);
        // Only x1 is still open and unpaid; ticket a was paid in full.
        Assert.Single(L(S.Ok(S.Get("/api/tickets/lister?state=Unpaid", tok))["tickets"]));
        Assert.Single(L(S.Ok(S.Get("/api/tickets/open", tok))["tickets"]));
        t = S.Ok(S.Post("/api/tickets/cancel", O("id", x1, "reason", "gitti"), tok));
        Assert.Equal(true, t["isClosed"]);
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        // Counts today's tickets or orders by kind; some kinds answer with orders instead of
        // tickets, so whichever key is present is counted.
        Func<string, int> count = k => { var r = S.Ok(S.Get("/api/tickets/list?kind=" + k + "&from=" + today, tok)); return J.LL(r.ContainsKey("orders") ? r["orders"] : r["tickets"]).Count; };
        // Closed means tid and a; x1 is counted as cancelled.
        Assert.Equal(0, count("open")); Assert.Equal(2, count("closed")); Assert.Equal(1, count("cancel"));
        // iade: ilk adisyondaki + iptal edilen adisyonun iki siparişi
        Assert.Equal(3, count("void")); Assert.Equal(0, count("gift")); Assert.Equal(3, count("all"));
    }

    [Fact]
    public void TerminalAkisi()
    {
        string c = "pos10", tok = S.Isletme(c, true);
        long salata = Mi(c, "Mevsim Salata"), s2 = Ent(c, "S2");
        var r = S.Ok(S.Post("/api/terminal/open", O("ops", Ops(O("op", "entity", "typeId", 1, "entityId", s2), O("op", "add", "menuItemId", salata))), tok));
        string d = J.S(r, "draftId");
        r = S.Ok(S.Post("/api/terminal/op", O("draftId", d, "ops", Ops(O("op", "add", "menuItemId", salata))), tok));
        // Two salads at 100 give 200, and dirty marks the draft as unsaved.
        Assert.Equal(200, J.Num(r, "sum")); Assert.Equal(true, r["dirty"]);
        Assert.Equal(2, L(S.Ok(S.Post("/api/terminal/get", O("draftId", d), tok))["orders"]).Count);
        // Billing saves the draft as a ticket, which gets an id and a Hesap state.
        r = S.Ok(S.Post("/api/terminal/bill", O("draftId", d), tok));
        long tid = (long)J.Num(r, "id");
        Assert.Contains(L(r["states"]), x => J.S(x, "s") == "Hesap");
        // hesap istenen masa ekranda "bill" görünür
        var screen = L(S.Ok(S.Get("/api/screen?id=" + Id(c, "SELECT id FROM entity_screens WHERE name='Salon'"), tok))["items"]);
        Assert.Equal("bill", J.S(screen.First(x => J.S(x, "name") == "S2"), "state"));
        // An unknown command name still returns success.
        S.Ok(S.Post("/api/terminal/command", O("draftId", d, "name", "Yok"), tok));
        r = S.Ok(S.Post("/api/terminal/pay", O("draftId", d, "payments", Ops(O("typeId", 1, "amount", 250))), tok));
        // Paying 250 against 200 closes the ticket with 50 change.
        Assert.Equal(true, r["isClosed"]); Assert.Equal(50, J.Num(r, "change"));
        // Once the ticket is paid the draft is gone, and further calls get 410.
        Assert.Equal(410, S.Post("/api/terminal/get", O("draftId", d), tok).Status);

        r = S.Ok(S.Post("/api/terminal/open", O("ops", Ops(O("op", "add", "menuItemId", salata))), tok));
        r = S.Ok(S.Post("/api/terminal/close", O("draftId", r["draftId"]), tok));
        tid = (long)J.Num(r, "id");
        // closed refers to the draft, which is saved and ended, while the ticket stays open and
        // unpaid.
        Assert.Equal(true, r["closed"]); Assert.Equal(false, r["isClosed"]);
        d = J.S(S.Ok(S.Post("/api/terminal/open", O("ticketId", tid), tok)), "draftId");
        S.Ok(S.Post("/api/terminal/discard", O("draftId", d), tok));
        Assert.Equal(410, S.Post("/api/terminal/op", O("draftId", d), tok).Status);
        // Unknown commands on a ticket list or on the screen are accepted as no-ops.
        Assert.Equal(true, S.Ok(S.Post("/api/terminal/command-tickets", O("ticketIds", Ops(tid), "name", "Yok"), tok))["ok"]);
        Assert.Equal(true, S.Ok(S.Post("/api/terminal/command-screen", O("name", "Yok"), tok))["ok"]);
    }

    [Fact]
    public void SablonKurallariTerminaldenCalisir()
    {
        string c = "pos11", tok = S.Isletme(c, true);
        // Installs three automation templates; an unknown template name gets 400.
        foreach (var n in new[] { "hesapyaz", "masarenk", "mutfak" }) S.Ok(S.Post("/api/admin/automation/template", O("name", n), tok));
        Assert.Equal(400, S.Post("/api/admin/automation/template", O("name", "yok"), tok).Status);
        long s3 = Ent(c, "S3"), screenId = Id(c, "SELECT id FROM entity_screens WHERE name='Salon'");
        // Re-reads S3 from the Salon screen on each call so that entity state changes are visible.
        Func<Dictionary<string, object>> masa = () => L(S.Ok(S.Get("/api/screen?id=" + screenId, tok))["items"]).First(x => J.S(x, "name") == "S3");
        var r = S.Ok(S.Post("/api/terminal/open", O("ops", Ops(O("op", "entity", "typeId", 1, "entityId", s3), O("op", "add", "menuItemId", Mi(c, "Ayran")))), tok));
        // The templates set the new order's Mutfak state to Yeni.
        Assert.Equal("Yeni", J.S(L(L(r["orders"])[0]["states"]).First(x => J.S(x, "s") == "Mutfak"), "v"));
        r = S.Ok(S.Post("/api/terminal/close", O("draftId", r["draftId"]), tok));
        long tid = (long)J.Num(r, "id");
        Assert.Equal("Dolu", J.S(masa(), "estate"));
        string d = J.S(S.Ok(S.Post("/api/terminal/open", O("ticketId", tid), tok)), "draftId");
        // Hesap Yaz closes the draft, locks the ticket, asks the client to print a Hesap job and
        // changes the table state.
        r = S.Ok(S.Post("/api/terminal/command", O("draftId", d, "name", "Hesap Yaz"), tok));
        Assert.Equal(true, r["closed"]); Assert.Equal(true, r["isLocked"]);
        Assert.Contains(L(r["ui"]), x => J.S(x, "type") == "print" && J.S(x, "job") == "Hesap");
        Assert.Equal("Hesap İstendi", J.S(masa(), "estate"));
        d = J.S(S.Ok(S.Post("/api/terminal/open", O("ticketId", tid), tok)), "draftId");
        // A locked ticket refuses new orders with 409 but still takes payment, which clears the
        // table state.
        Assert.Equal(409, S.Post("/api/terminal/op", O("draftId", d, "ops", Ops(O("op", "add", "menuItemId", Mi(c, "Ayran")))), tok).Status);
        r = S.Ok(S.Post("/api/terminal/pay", O("draftId", d, "payments", Ops(O("typeId", 1, "amount", 100))), tok));
        Assert.Equal(true, r["isClosed"]);
        Assert.Equal("", J.S(masa(), "estate"));
    }

    [Fact]
    public void EkranVeVarlikArama()
    {
        string c = "pos12", tok = S.Isletme(c, true);
        // Searches type-2 entities; queries match names and phone digits regardless of spaces or a
        // leading 0.
        Func<string, List<string>> ara = q => L(S.Ok(S.Get("/api/entities?typeId=2&q=" + Uri.EscapeDataString(q), tok))["entities"]).Select(x => J.S(x, "name")).ToList();
        Assert.Equal(new[] { "Zeynep Kaya" }, ara("Zeynep"));
        Assert.Equal(new[] { "Zeynep Kaya" }, ara("0533 987"));
        long id = (long)J.Num(S.Ok(S.Post("/api/entities/save", O("typeId", 2, "name", "Ali Veli", "custom", O("Telefon", "0555 111 22 33")), tok)), "id");
        // Saving with an id updates the row, so only the new name is found.
        S.Ok(S.Post("/api/entities/save", O("id", id, "typeId", 2, "name", "Ali Veli 2", "custom", O("Telefon", "0555 111 22 33")), tok));
        Assert.Equal(new[] { "Ali Veli 2" }, ara("5551112233"));
        Assert.Equal(400, S.Post("/api/entities/save", O("typeId", 2, "name", " "), tok).Status);
        long tid = (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("ops", Ops(O("op", "entity", "typeId", 2, "entityId", id), O("op", "add", "menuItemId", Mi(c, "Ayran")))), tok)), "id");
        S.Ok(S.Post("/api/tickets/pay", O("id", tid, "payments", Ops(O("typeId", 4, "amount", 35))), tok));
        var h = S.Ok(S.Get("/api/entities/history?id=" + id, tok));
        // The ticket paid with type 4 appears as one ticket and 35 in account.
        Assert.Equal(1, J.Num(h, "count")); Assert.Equal(35, J.Num(h, "account"));
        var items = L(S.Ok(S.Get("/api/screen?id=" + Id(c, "SELECT id FROM entity_screens WHERE name='Bahçe'"), tok))["items"]);
        // No ticket uses the Bahçe items, so all ten are free.
        Assert.Equal(10, items.Count); Assert.All(items, x => Assert.Equal("free", J.S(x, "state")));
    }

    [Fact]
    public void GunBasiGunSonuVeRaporlar()
    {
        string c = "pos13", tok = S.Isletme(c, true);
        // A period is already open, so start gives 409; below, end is refused while a ticket is
        // unpaid.
        Assert.Equal(409, S.Post("/api/workperiod/start", null, tok).Status);
        long tid = (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("ops", Ops(O("op", "add", "menuItemId", Mi(c, "Ayran")))), tok)), "id");
        Assert.Equal(409, S.Post("/api/workperiod/end", null, tok).Status);
        S.Ok(S.Post("/api/tickets/pay", O("id", tid, "payments", Ops(O("typeId", 1, "amount", 35))), tok));
        // Ending returns the period report: one ticket totalling 35, broken down by payment type
        // and product group.
        var rep = J.DD(S.Ok(S.Post("/api/workperiod/end", O("desc", "akşam"), tok))["report"]);
        Assert.Equal(1, J.Num(rep, "ticketCount")); Assert.Equal(35, J.Num(rep, "total"));
        Assert.Equal("Nakit", J.S(L(rep["payments"])[0], "name"));
        Assert.Equal("İçecekler", J.S(L(rep["groups"])[0], "name"));
        // With no open period, new tickets are refused.
        Assert.Equal(409, S.Post("/api/tickets/save", O("ops", Ops(O("op", "add", "menuItemId", Mi(c, "Ayran")))), tok).Status);
        S.Ok(S.Post("/api/workperiod/start", null, tok));
        // The closed period and the newly started one.
        Assert.Equal(2, J.LL(S.Ok(S.Get("/api/reports/periods", tok))["periods"]).Count);
        Assert.Equal(35, J.Num(S.Ok(S.Get("/api/reports/workperiod?id=1", tok)), "total"));
        string garson = S.Login(c, "1111");
        // The PIN 1111 user lacks report and work-period rights.
        Assert.Equal(403, S.Get("/api/reports/workperiod", garson).Status);
        Assert.Equal(403, S.Post("/api/workperiod/end", null, garson).Status);
    }

    [Fact]
    public void PaketciAtamaTeslim()
    {
        string c = "pos15", tok = S.Isletme(c, true);
        // Two delivery tickets in department 2, one for each seeded customer.
        var ids = new[] { "Mehmet Yılmaz", "Zeynep Kaya" }.Select(n => (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("departmentId", 2,
            "ops", Ops(O("op", "entity", "typeId", 2, "entityId", Ent(c, n)), O("op", "add", "menuItemId", Mi(c, "Ayran")))), tok)), "id")).ToArray();
        var b = S.Ok(S.Get("/api/paket/board?type=2", tok));
        Assert.Equal(2, J.LL(b["waiting"]).Count);
        long kurye = Ent(c, "Paketçi 1");
        // Both move to the courier; unassigning sends one back to waiting.
        Assert.Equal(2, J.Num(S.Ok(S.Post("/api/paket/assign", O("courierId", kurye, "ticketIds", Ops(ids[0], ids[1])), tok)), "count"));
        S.Ok(S.Post("/api/paket/unassign", O("ticketIds", Ops(ids[1])), tok));
        b = S.Ok(S.Get("/api/paket/board?type=2", tok));
        Assert.Single(J.LL(b["waiting"])); Assert.Single(J.LL(b["onRoad"]));
        Assert.Equal(true, S.Ok(S.Post("/api/paket/deliver", O("ticketIds", Ops(ids[0])), tok))["ok"]);
        // Delivery adds a Teslim Edildi state.
        Assert.Contains(L(S.Ok(S.Get("/api/ticket?id=" + ids[0], tok))["states"]), x => J.S(x, "v") == "Teslim Edildi");
        var k = L(S.Ok(S.Get("/api/paket/couriers", tok))["couriers"]).First(x => J.S(x, "name") == "Paketçi 1");
        // Courier stats count the one delivered ticket and its 35.
        Assert.Equal(1, J.Num(k, "delivered")); Assert.Equal(35, J.Num(k, "deliveredAmount"));
        Assert.Equal(404, S.Post("/api/paket/assign", O("courierId", 999, "ticketIds", Ops(ids[1])), tok).Status);
    }

    [Fact]
    public void ProgramAyari()
    {
        string tok = S.Isletme("pos19");
        // Program settings are stored and read back by name as strings.
        S.Ok(S.Post("/api/settings/program", O("name", "Kasa", "value", "12"), tok));
        Assert.Equal("12", S.Ok(S.Get("/api/settings/program?name=Kasa", tok))["value"]);
    }

    [Fact]
    public void Yetkiler_403()
    {
        string c = "posyetki", tok = S.Isletme(c, true);
        // A non-admin role whose perms hold only pay.
        long rol = (long)J.Num(S.Ok(S.Post("/api/admin/save", O("table", "roles", "row", O("name", "Stajyer", "is_admin", 0, "perms", "pay")), tok)), "id");
        S.Ok(S.Post("/api/admin/save", O("table", "users", "row", O("name", "Stajyer", "pin", "7777", "role_id", rol, "active", 1)), tok));
        string u = S.Login(c, "7777");
        long tid = (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("ops", Ops(O("op", "entity", "typeId", 1, "entityId", Ent(c, "S4")), O("op", "add", "menuItemId", Mi(c, "Ayran")))), u)), "id");
        long oid = (long)J.Num(L(S.Ok(S.Get("/api/ticket?id=" + tid, u))["orders"])[0], "id");
        // gönderilmiş siparişli masa "move" yetkisi olmadan değiştirilemez
        Assert.Equal(403, S.Post("/api/tickets/save", O("id", tid, "ops", Ops(O("op", "entity", "typeId", 1, "entityId", Ent(c, "S5")))), u).Status);
        // Gift, void, quantity change, adding a calc, cancel, merge and the admin list each return
        // 403 for this role.
        Assert.Equal(403, S.Post("/api/tickets/save", O("id", tid, "ops", Ops(O("op", "gift", "orderId", oid))), u).Status);
        Assert.Equal(403, S.Post("/api/tickets/save", O("id", tid, "ops", Ops(O("op", "void", "orderId", oid))), u).Status);
        Assert.Equal(403, S.Post("/api/tickets/save", O("id", tid, "ops", Ops(O("op", "qty", "orderId", oid, "qty", 3))), u).Status);
        Assert.Equal(403, S.Post("/api/tickets/save", O("id", tid, "ops", Ops(O("op", "calc", "typeId", 1))), u).Status);
        Assert.Equal(403, S.Post("/api/tickets/cancel", O("id", tid), u).Status);
        Assert.Equal(403, S.Post("/api/tickets/merge", O("ids", Ops(tid, tid)), u).Status);
        Assert.Equal(403, S.Get("/api/admin/list?table=users", u).Status);
        // After the refused requests the ticket is still on S4.
        Assert.Equal("S4", J.S(L(S.Ok(S.Get("/api/ticket?id=" + tid, u))["entities"])[0], "name"));
    }
}
