/*
 * Manages delivery tickets: it finds the courier entity type and keeps each ticket's "Paket" state
 * in line with whether a courier is attached. It also serves a board, assign/unassign,
 * delivery-payment and per-courier report operations. Every operation resolves the courier type
 * through CourierType, which takes the first match ordered by sort and id; with no such type, most
 * paths return empty data or throw. OnSave, Assign, Unassign and Deliver all write the state
 * through SetPaket, so a ticket holds a single Paket entry. Board and Couriers read ticket, entity
 * and payment rows in bulk and group them in memory by ticket id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;

namespace WebPos {
// ===== paketçi modülü =====
// varlık tipi adında "Paketçi"/"Kurye" geçen tip paketçi tipidir; pakete paketçi atanınca paket durumu "Yolda",
// atanmamışsa "Bekliyor"; teslimde ödeme alınıp kapanan paket "Teslim Edildi" olur.
public static class Paket {
    /// <summary>
    /// Key of the ticket state entry; Board looks up the same key inside the raw states JSON.
    /// </summary>
    public const string StateName = "Paket";

    /// <summary>
    /// A null input becomes 0 or ""; other values go through Convert with the invariant culture, so
    /// decimal separators do not depend on the server locale.
    /// </summary>
    private static long L(object o) { return o != null ? Convert.ToInt64(o, CultureInfo.InvariantCulture) : 0; }
    private static double D(object o) { return o != null ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0; }
    private static string S(object o) { return o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : ""; }

    public static Dictionary<string, object> CourierType(TenantDb db) {
        // Matches on either name or entity_name, with and without the cedilla spelling; LIMIT 1
        // means that when several types match, only the lowest sort and then the lowest id is
        // used.
        return db.Get("SELECT id,name,entity_name FROM entity_types WHERE name LIKE 'Paketçi%' OR name LIKE 'Paketci%' OR name LIKE 'Kurye%' OR entity_name LIKE 'Paketçi%' OR entity_name LIKE 'Kurye%' ORDER BY sort,id LIMIT 1");
    }
    private static long CourierTypeId(TenantDb db) {
        Dictionary<string, object> t = CourierType(db);
        // 0 means no courier type is configured; the other methods read it as the module being
        // off.
        return t != null ? L(t["id"]) : 0;
    }

    // hareket şablonu paketçi varlık tipini içeriyor mu
    private static bool IsPaketType(TenantDb db, long ticketTypeId, long courierTypeId) {
        if (courierTypeId == 0) return false;
        Dictionary<string, object> tt = db.Get("SELECT entity_types FROM ticket_types WHERE id=?", ticketTypeId);
        // entity_types is a comma-separated id list, and wrapping both sides in commas forces a
        // whole-id match: with "3,12" and courier type 2, ",3,12," does not contain ",2,".
        return tt != null && ("," + S(tt["entity_types"]) + ",").Contains("," + courierTypeId + ",");
    }

    // pakete paketçi atanınca "Yolda", çıkarılınca "Bekliyor"
    public static void OnSave(TenantDb db, Ticket t) {
        long ct = CourierTypeId(db);
        // Closed tickets and ticket types without the courier type are left untouched.
        if (t.IsClosed || !IsPaketType(db, t.TypeId, ct)) return;
        // Only an entity with a positive id counts as an assigned courier; a courier row with
        // entity id 0 still reads as waiting.
        bool c = t.Entities.Any(e => e.TypeId == ct && e.EntityId > 0);
        string s = t.State(StateName);
        // The state is written only when it differs, so repeated saves keep the original timestamp
        // that Board shows as "since".
        if (c && s != "Yolda") SetPaket(t, "Yolda");
        else if (!c && s != "Bekliyor") SetPaket(t, "Bekliyor");
    }

    private static void SetPaket(Ticket t, string v) {
        // Removing first leaves exactly one Paket entry; SV stamps the current time of the change.
        t.States.RemoveAll(x => x.S == StateName);
        t.States.Add(new StateV { S = StateName, V = v, SV = Schema.Now() });
    }

    // etiketler = [{ "s": etiketAdı, "v": değer }, ...]
    private static Dictionary<string, string> Tags(string json) {
        var d = new Dictionary<string, string>();
        try {
            // Later duplicate tag names overwrite earlier ones; malformed JSON leaves an empty or
            // partly filled dictionary instead of throwing.
            foreach (var x in J.LL(J.Parse(string.IsNullOrEmpty(json) ? "[]" : json)).Select(J.DD)) d[J.S(x, "s")] = J.S(x, "v");
        } catch {}
        return d;
    }

    private static Dictionary<string, object> Cust(string json) {
        // Empty or malformed custom JSON yields an empty dictionary, so Field simply returns "".
        try { return J.DD(J.Parse(string.IsNullOrEmpty(json) ? "{}" : json)); } catch { return new Dictionary<string, object>(); }
    }

    // büyük/küçük harf duyarsız özel alan adlarından tel / adres / not seçer.
    private static string Field(Dictionary<string, object> c, string re) {
        // The first key in enumeration order whose name matches wins; "tel" matches anywhere in a
        // key such as "Telefon", while "^not" needs the key to start with "not".
        foreach (var kv in c) if (System.Text.RegularExpressions.Regex.IsMatch(kv.Key, re, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return S(kv.Value);
        return "";
    }

    // Paket paneli:
    //   waiting = paketçi atanmamış açık adisyonlar, onRoad = paketçi atanmış açık adisyonlar,
    //   couriers = aktif paketçi kartları (yoldaki ve açık iş periyodunda teslim edilen paketlerle), paymentTypes = ödeme tipleri.
    public static Dictionary<string, object> Board(Session s, long ticketTypeId) {
        TenantDb db = s.T;
        Dictionary<string, object> ct = CourierType(db);
        long courierTypeId = ct == null ? 0 : L(ct["id"]);
        long custId = App.CustomerType(db);
        // Only open tickets of the requested ticket type, in id order.
        List<Dictionary<string, object>> ts = db.All("SELECT id,number,date,last_order_date,last_modified_user,created_by,total,remaining,note,states,tags FROM tickets WHERE is_closed=0 AND ticket_type_id=? ORDER BY id", ticketTypeId);
        // "0" keeps the IN list valid when there are no tickets; the ids come from L, so only
        // digits are concatenated.
        string idList = ts.Count == 0 ? "0" : string.Join(",", ts.Select(r => L(r["id"])));
        Dictionary<long, List<Dictionary<string, object>>> ents = db.All("SELECT ticket_id,type_id,entity_id,name,custom FROM ticket_entities WHERE ticket_id IN (" + idList + ")")
            .GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => g.ToList());

        var waiting = new List<object>();
        var onRoad = new List<object>();
        foreach (var k in ts) {
            List<Dictionary<string, object>> lst;
            // A ticket with no entity rows gets an empty list, so it ends up with no customer and
            // lands in waiting.
            ents.TryGetValue(L(k["id"]), out lst); lst = lst ?? new List<Dictionary<string, object>>();
            Dictionary<string, object> custEnt = lst.FirstOrDefault(e => L(e["type_id"]) == custId);
            // A courier needs a configured type and a positive entity id, matching the rule in
            // OnSave.
            Dictionary<string, object> courier = lst.FirstOrDefault(e => courierTypeId > 0 && L(e["type_id"]) == courierTypeId && L(e["entity_id"]) > 0);
            Dictionary<string, object> cc = custEnt == null ? new Dictionary<string, object>() : Cust(S(custEnt["custom"]));
            // Reads the Paket state straight from the stored states JSON, without loading a
            // Ticket.
            var stl = J.LL(J.Parse(S(k["states"]).Length > 0 ? S(k["states"]) : "[]")).Select(J.DD).FirstOrDefault(x => J.S(x, "s") == StateName);
            Dictionary<string, string> tg = Tags(S(k["tags"]));
            // The "Adres" tag overrides the customer's address field, and payment comes from the
            // "Ödeme" tag. "since" is the Paket state's timestamp, or the ticket date when there
            // is none. The built object goes to onRoad only when a courier was found.
            Dictionary<string, object> o = J.Obj(
                "id", L(k["id"]), "number", L(k["number"]), "date", S(k["date"]), "lastOrder", S(k["last_order_date"]), "user", S(k["last_modified_user"]),
                "total", D(k["total"]), "remaining", D(k["remaining"]), "note", S(k["note"]),
                "customer", custEnt == null ? null : J.Obj(
                    "id", L(custEnt["entity_id"]), "name", S(custEnt["name"]),
                    "phone", Field(cc, "tel"), "address", tg.ContainsKey("Adres") ? tg["Adres"] : Field(cc, "adres|address"), "note", Field(cc, "^not")),
                "payment", tg.ContainsKey("Ödeme") ? tg["Ödeme"] : "",
                "courier", courier == null ? null : J.Obj("id", L(courier["entity_id"]), "name", S(courier["name"])),
                "since", stl != null && J.S(stl, "sv").Length > 0 ? J.S(stl, "sv") : S(k["date"]));
            (courier == null ? waiting : onRoad).Add(o);
        }

        // Paketçiler — açık iş periyodunda teslim edilen paket sayısı ve tutarı
        var couriers = new List<object>();
        // Courier cards are built only when a courier type exists; otherwise the list stays empty.
        if (courierTypeId > 0) {
            // Takes the open work period with the highest id; with no open period, every card
            // shows zero deliveries.
            Dictionary<string, object> wp = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
            // Counts closed tickets of that period per courier entity; the amount is the sum of
            // ticket totals, not of payments.
            Dictionary<long, Dictionary<string, object>> byCourier = wp == null ? new Dictionary<long, Dictionary<string, object>>() :
                db.All("SELECT te.entity_id, COUNT(*) AS n, SUM(t.total) AS amount FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=1 AND te.type_id=? AND t.wp_id=? GROUP BY te.entity_id", courierTypeId, L(wp["id"])).ToDictionary(r => L(r["entity_id"]), r => r);
            // Only active couriers get a card, sorted by name.
            foreach (Dictionary<string, object> a in db.All("SELECT id,name,custom FROM entities WHERE type_id=? AND active=1 ORDER BY name", courierTypeId)) {
                long id = L(a["id"]);
                Dictionary<string, object> d;
                byCourier.TryGetValue(id, out d);
                // Every onRoad entry has a non-null courier, so the cast and lookup hold;
                // onRoadAmount then sums the remaining balance, not the total.
                List<Dictionary<string, object>> mine = onRoad.Cast<Dictionary<string, object>>().Where(x => L(((Dictionary<string, object>)x["courier"])["id"]) == id).ToList();
                couriers.Add(J.Obj("id", id, "name", S(a["name"]), "phone", Field(Cust(S(a["custom"])), "tel"),
                    "onRoad", mine.Count, "onRoadAmount", Math.Round(mine.Sum(x => D(x["remaining"])), 2),
                    "delivered", d == null ? 0L : L(d["n"]), "deliveredAmount", d == null ? 0d : Math.Round(D(d["amount"]), 2)));
            }
        }

        // Boolean flags are derived from 1/0 columns; courierType is null when none is configured.
        return J.Obj("courierType", ct == null ? null : J.Obj("id", courierTypeId, "name", S(ct["name"]), "entityName", S(ct["entity_name"])),
            "waiting", waiting, "onRoad", onRoad, "couriers", couriers,
            "paymentTypes", db.All("SELECT id,name,color,is_cash,account_entity FROM payment_types WHERE active=1 ORDER BY sort,id").Select(p =>
                (object)J.Obj("id", L(p["id"]), "name", S(p["name"]), "color", S(p["color"]), "isCash", L(p["is_cash"]) == 1, "account", L(p["account_entity"]) == 1)).ToList());
    }

    private static List<long> Ids(Dictionary<string, object> b) {
        // Distinct keeps a ticket from being processed twice in one request; an element that does
        // not convert to a number throws.
        return J.LL(J.Get(b, "ticketIds")).Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).Distinct().ToList();
    }

    // seçili açık paketleri tek işlemde paketçiye ata; paket durumu "Yolda" olur.
    public static Dictionary<string, object> Assign(Session s, Dictionary<string, object> b) {
        TenantDb db = s.T;
        long ct = CourierTypeId(db);
        // Checks run in order: courier type, then courier, then selection. So with an unknown
        // courier and an empty selection, the 404 is what surfaces.
        if (ct == 0) throw new PosError(400, "Paketçi varlık tipi tanımlı değil (Yönetim → Paketçiler).");
        long cid = (long)J.Num(b, "courierId");
        List<long> ids = Ids(b);
        // The courier must be active and belong to the courier type.
        Dictionary<string, object> ce = db.Get("SELECT id,name,custom FROM entities WHERE id=? AND type_id=? AND active=1", cid, ct);
        if (ce == null) throw new PosError(404, "Paketçi bulunamadı.");
        if (ids.Count == 0) throw new PosError(400, "Önce bekleyen paket seçin.");
        string ctName = S(db.Get("SELECT name FROM entity_types WHERE id=?", ct)["name"]);
        int n = 0;
        // All tickets change in one transaction; closed tickets are skipped silently, so n counts
        // only the changed ones.
        db.Tx(() => {
            foreach (long id in ids) {
                Ticket t = Adisyon.Load(db, id);
                if (!t.IsClosed) {
                    // Removing existing courier entities first makes reassigning a ticket replace
                    // its courier rather than add a second one.
                    t.Entities.RemoveAll(e => e.TypeId == ct);
                    // An empty courier custom value is stored as "{}" so later parsing sees a
                    // valid object.
                    t.Entities.Add(new TEnt { TypeId = ct, TypeName = ctName, EntityId = cid, Name = S(ce["name"]), Custom = S(ce["custom"]).Length > 0 ? S(ce["custom"]) : "{}" });
                    SetPaket(t, "Yolda");
                    t.LastUser = s.UserName;
                    Adisyon.Store(db, t);
                    n++;
                }
            }
            return 0;
        });
        // The audit is written after the transaction and records the number of changed tickets.
        Adisyon.Audit(db, s, "Paketçiye verildi", S(ce["name"]) + ": " + n + " paket");
        return J.Obj("ok", true, "count", n);
    }

    public static Dictionary<string, object> Unassign(Session s, Dictionary<string, object> b) {
        TenantDb db = s.T;
        long ct = CourierTypeId(db);
        List<long> ids = Ids(b);
        int n = 0;
        // Each open ticket loses its courier entities and goes back to "Bekliyor", even if it had
        // no courier; closed tickets are skipped and not counted.
        db.Tx(() => {
            foreach (long id in ids) {
                Ticket t = Adisyon.Load(db, id);
                if (!t.IsClosed) { t.Entities.RemoveAll(e => e.TypeId == ct); SetPaket(t, "Bekliyor"); t.LastUser = s.UserName; Adisyon.Store(db, t); n++; }
            }
            return 0;
        });
        return J.Obj("ok", true, "count", n);
    }

    // "Teslim Al" — seçili yoldaki paketlerin kalanını tahsil eder. Ödeme tipi verilmemişse paketin "Ödeme" etiketindeki
    // ödeme tipi, o da yoksa ilk aktif nakit (yoksa ilk aktif) ödeme tipi kullanılır. Kapanan paket "Teslim Edildi" olur.
    public static Dictionary<string, object> Deliver(Session s, Dictionary<string, object> b) {
        // Requires the "pay" permission before anything is read.
        s.Need("pay", "ödeme alma");
        TenantDb db = s.T;
        double pf = J.Num(b, "paymentTypeId");
        // When J.Finite rejects the value, the id becomes 0, which selects the automatic fallback
        // below.
        long ptId = J.Finite(pf) ? (long)pf : 0;
        List<long> ids = Ids(b);
        // The fallback is looked up once for all tickets: the first active cash type, else the
        // first active type of any kind.
        Dictionary<string, object> cash = db.Get("SELECT id FROM payment_types WHERE active=1 AND is_cash=1 ORDER BY sort,id LIMIT 1") ?? db.Get("SELECT id FROM payment_types WHERE active=1 ORDER BY sort,id LIMIT 1");
        if (ids.Count == 0) throw new PosError(400, "Önce yoldaki paket seçin.");
        List<object> done = new List<object>(), errors = new List<object>();
        // Tickets are paid one by one: a PosError is recorded and the loop continues, and payments
        // already taken for earlier tickets stay.
        foreach (long id in ids) {
            try {
                Ticket t = Adisyon.Load(db, id);
                // Already closed tickets appear in neither done nor errors.
                if (t.IsClosed) continue;
                long amtType = ptId;
                if (amtType == 0) {
                    StateV tag = t.Tags.FirstOrDefault(x => x.S == "Ödeme");
                    // The "Ödeme" tag value is matched by exact name against active payment types
                    // only.
                    Dictionary<string, object> m = tag == null ? null : db.Get("SELECT id FROM payment_types WHERE active=1 AND name=?", tag.V);
                    amtType = m != null ? L(m["id"]) : cash == null ? 0 : L(cash["id"]);
                }
                // A ticket with nothing remaining is sent with an empty payment list.
                List<object> pay = t.Remaining > 0 ? new List<object> { J.Obj("typeId", amtType, "amount", t.Remaining) } : new List<object>();
                Dictionary<string, object> r = Adisyon.Pay(s, id, J.Obj("payments", pay));
                // Runs in its own transaction after Pay stores the ticket. The reload picks up
                // Pay's changes; a ticket still open gets its current state value written back
                // with a fresh timestamp.
                db.Tx(() => { Ticket t2 = Adisyon.Load(db, id); SetPaket(t2, t2.IsClosed ? "Teslim Edildi" : t2.State(StateName)); Adisyon.Store(db, t2); return 0; });
                done.Add(J.Obj("id", id, "number", r["number"], "closed", r["isClosed"]));
            } catch (PosError e) { errors.Add(J.Obj("id", id, "error", e.Message)); }
        }
        // ok is false as soon as any ticket failed, even if others were paid.
        return J.Obj("ok", errors.Count == 0, "done", done, "errors", errors);
    }

    // paketçi raporu. Varsayılan: verilen (yoksa en son) iş periyodunun paketleri + kapanmamış paketler;
    // geçerli tarih aralığı verilirse kayıt tarihine göre o aralığın paketleri (bitiş günü dahil — t.date < bitiş+1 gün).
    // Her paketçi için: teslim edilen / yoldaki sayı ve tutar, ödeme tiplerine göre tahsilatlar, paket listesi.
    public static Dictionary<string, object> Couriers(Session s, long wpId, string from, string to) {
        TenantDb db = s.T;
        long ct = CourierTypeId(db);
        // A positive wpId selects that period; otherwise the newest period is used, whether open
        // or closed.
        Dictionary<string, object> wp = wpId > 0 ? db.Get("SELECT * FROM work_periods WHERE id=?", wpId) : db.Get("SELECT * FROM work_periods ORDER BY id DESC LIMIT 1");
        // Range mode needs both bounds in yyyy-MM-dd form; if either is missing or malformed, the
        // work-period mode is used.
        bool range = from != null && System.Text.RegularExpressions.Regex.IsMatch(from, @"^\d{4}-\d{2}-\d{2}$") && to != null && System.Text.RegularExpressions.Regex.IsMatch(to, @"^\d{4}-\d{2}-\d{2}$");
        // Without a courier type, or without any period outside range mode, an empty report is
        // returned.
        if (ct == 0 || (wp == null && !range)) return J.Obj("couriers", new List<object>(), "workPeriod", null);
        long periodId = wp == null ? 0 : L(wp["id"]), custId = App.CustomerType(db);
        // In range mode the upper bound is "to" plus one day with a strict less-than, so tickets
        // dated on the "to" day are included. Otherwise the report takes the period's tickets plus
        // every open courier ticket from any period.
        List<Dictionary<string, object>> ts = range
            ? db.All("SELECT t.id,t.number,t.date,t.closed_at,t.total,t.remaining,t.is_closed,t.last_modified_user,t.tags,te.entity_id AS courier_id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.type_id=? AND t.date>=? AND t.date<? ORDER BY t.id",
                ct, from, DateTime.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd"))
            : db.All("SELECT t.id,t.number,t.date,t.closed_at,t.total,t.remaining,t.is_closed,t.last_modified_user,t.tags,te.entity_id AS courier_id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE te.type_id=? AND (t.wp_id=? OR t.is_closed=0) ORDER BY t.id", ct, periodId);
        string idList = ts.Count == 0 ? "0" : string.Join(",", ts.Select(r => L(r["id"])));
        // Payment rows are grouped per ticket for both the per-type totals and PayText.
        Dictionary<long, List<Dictionary<string, object>>> pays = db.All("SELECT ticket_id,name,amount FROM payments WHERE ticket_id IN (" + idList + ")")
            .GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => g.ToList());
        // Keeps the first customer entity per ticket.
        Dictionary<long, Dictionary<string, object>> cust = db.All("SELECT ticket_id,name,custom FROM ticket_entities WHERE type_id=? AND ticket_id IN (" + idList + ")", custId)
            .GroupBy(r => L(r["ticket_id"])).ToDictionary(g => g.Key, g => g.First());
        var couriers = new List<object>();
        // Unlike Board, inactive couriers are listed here too, so their past deliveries still
        // show.
        foreach (Dictionary<string, object> a in db.All("SELECT id,name FROM entities WHERE type_id=? ORDER BY name", ct)) {
            long id = L(a["id"]);
            List<Dictionary<string, object>> mine = ts.Where(r => L(r["courier_id"]) == id).ToList();
            var pm = new Dictionary<string, double>();
            // Totals per payment name come only from closed tickets and are rounded after each
            // addition.
            foreach (Dictionary<string, object> t in mine.Where(r => L(r["is_closed"]) == 1)) if (pays.TryGetValue(L(t["id"]), out List<Dictionary<string, object>> lst)) foreach (Dictionary<string, object> p in lst) { string nm = S(p["name"]); pm.TryGetValue(nm, out double v); pm[nm] = Math.Round(v + D(p["amount"]), 2); }
            couriers.Add(J.Obj(
                "id", id, "name", S(a["name"]),
                "delivered", mine.Count(r => L(r["is_closed"]) == 1), "deliveredAmount", Math.Round(mine.Where(r => L(r["is_closed"]) == 1).Sum(r => D(r["total"])), 2),
                "onRoad", mine.Count(r => L(r["is_closed"]) == 0), "onRoadAmount", Math.Round(mine.Where(r => L(r["is_closed"]) == 0).Sum(r => D(r["remaining"])), 2),
                "payments", pm.Select(kv => (object)J.Obj("name", kv.Key, "amount", kv.Value)).ToList(),
                "tickets", mine.Select(r => {
                    // x stays null for a ticket without a customer, giving empty customer, phone
                    // and address fields unless an "Adres" tag exists.
                    Dictionary<string, object> x; cust.TryGetValue(L(r["id"]), out x);
                    return (object)J.Obj("id", L(r["id"]), "number", L(r["number"]), "date", S(r["date"]), "closedAt", S(r["closed_at"]), "total", D(r["total"]), "remaining", D(r["remaining"]),
                        "closed", L(r["is_closed"]) == 1, "customer", x == null ? "" : S(x["name"]), "phone", x == null ? "" : Field(Cust(S(x["custom"])), "tel"),
                        "address", Tags(S(r["tags"])).ContainsKey("Adres") ? Tags(S(r["tags"]))["Adres"] : x == null ? "" : Field(Cust(S(x["custom"])), "adres|address"), "user", S(r["last_modified_user"]),
                        "payment", PayText(pays, L(r["id"]), S(r["tags"])));
                }).ToList()));
        }
        // from and to are echoed only in range mode; workPeriod is null when no period was found.
        return J.Obj("couriers", couriers, "workPeriod", wp == null ? null : J.Obj("id", periodId, "start", S(wp["start_at"]), "end", S(wp["end_at"])), "from", range ? from : "", "to", range ? to : "");
    }

    private static string PayText(Dictionary<long, List<Dictionary<string, object>>> pays, long id, string tags) {
        List<Dictionary<string, object>> p;
        // Distinct payment type names, joined, take precedence; otherwise the "Ödeme" tag is used,
        // else "".
        if (pays.TryGetValue(id, out p) && p.Count > 0) return string.Join(", ", p.Select(x => S(x["name"])).Distinct());
        string v; Tags(tags).TryGetValue("Ödeme", out v); return v ?? "";
    }
}
}
