/*
 * Keeps live, in-memory editing sessions for tickets, keyed by a random draft id, so the client
 * sends commands and gets back the recalculated ticket plus ui jobs. Open loads or builds a Ticket
 * and registers a Draft in the shared static dictionary. Op, Command, Bill and Pay find the draft,
 * lock on it, apply ops and fire rule events through a RuleCtx, then answer through Result.
 * CloseDraft and Persist save inside a database transaction after comparing the stored version
 * with the draft's BaseVersion; CloseDraft also removes the draft. Drafts untouched for more than
 * three hours are dropped by Sweep, which runs on each Open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;

namespace WebPos
{
    // Canlı adisyon oturumları. İstemci tam adisyon göndermez: sâdece KOMUT
    // gönderilir, sunucu uygular, SONUCU (adisyonun güncel hali +
    // yazıcı/gösterim işleri) istemciye döner.
    public static class Terminal
    {
        /// <summary>
        /// Shared by all requests and tenants; keys are draft ids, and each Draft records its
        /// tenant so Find can refuse an id from another tenant.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Draft> _d = new ConcurrentDictionary<string, Draft>();
        public static void ClearAll() { _d.Clear(); }
        public static int Count { get { return _d.Count; } }

        /// <summary>
        /// Rounds to cents with halves away from zero, so 0.125 becomes 0.13 where banker's
        /// rounding would give 0.12.
        /// </summary>
        private static double R2(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Converts a database value to long with invariant culture; null gives 0.
        /// </summary>
        private static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        private static double Num(Dictionary<string, object> d, string k)
        {
            // Values that J.Finite rejects become 0, so callers that cast the result to long never
            // get NaN or infinity.
            double v = J.Num(d, k); return J.Finite(v) ? v : 0;
        }

        private static Draft Find(Session s, Dictionary<string, object> body)
        {
            string id = J.S(body, "draftId");
            // An unknown id and a draft of another tenant get the same 410 answer.
            Draft d; if (!_d.TryGetValue(id, out d) || d.Tenant != s.T.Code) throw new PosError(410, "Adisyon oturumu kapanmış (sunucu yeniden başlamış olabilir). Masayı yeniden açın.");
            // Each successful lookup refreshes Touched, which keeps an active draft out of Sweep.
            d.Touched = DateTime.UtcNow; return d;
        }
        private static void Sweep()
        {
            // ToList snapshots the expired entries before any removal; a draft last touched 3.5
            // hours ago is removed, one touched 2 hours ago stays.
            foreach (var x in _d.Where(x => (DateTime.UtcNow - x.Value.Touched).TotalHours > 3).ToList()) { Draft dd; _d.TryRemove(x.Key, out dd); }
        }

        // --- sonuç/yan etki -------------------------------------------------
        private static RuleCtx Ctx(Session s, Ticket t) { return new RuleCtx { Db = s.T, S = s, T = t }; }
        /// <summary>
        /// Runs only for stored tickets (Id not 0). With no rule-requested print jobs it falls back
        /// to sending fresh orders to the kitchen, unless rules handle printing or the
        /// print_kitchen setting is "0". Otherwise each distinct job name is classed by keyword as
        /// a bill or kitchen job, and when the server prints it, the matching print ui entries get
        /// server=true.
        /// </summary>
        private static void FlushPrints(RuleCtx c, Ticket t, List<TOrder> fresh)
        {
            if (t.Id == 0) return;
            var db = c.Db; var user = c.S == null ? "" : c.S.UserName;
            // Every print ui job is stamped with the ticket id, which is only known once the
            // ticket is stored.
            foreach (var x in c.Ui.Select(J.DD).Where(x => J.S(x, "type") == "print")) x["ticketId"] = t.Id;
            if (c.Prints.Count == 0)
            {
                // Kuralsız klasik mod: yeni ürünler mutfağa gönderilir.
                if (fresh != null && fresh.Count > 0 && !Kural.RulesPrint(db) && db.Setting("print_kitchen", "1") != "0")
                    Yazici.Kitchen(db, t, fresh, user);
                return;
            }
            foreach (var job in c.Prints.Distinct().ToList())
            {
                // Lowercases with Turkish rules and then folds dotless ı to i, so "HESAP" gives
                // "hesap", "FİŞ" gives "fiş" and "PRINT BILL" gives "print bill", and one pattern
                // covers each spelling.
                string k = Lower(job).Replace('ı', 'i');
                string kind = System.Text.RegularExpressions.Regex.IsMatch(k, "hesap|adisyon|bill|fiş|fis|receipt|makbuz") ? "bill" : "kitchen";
                if (kind == "bill")
                {
                    // The last argument is true only when the job name names a receipt (fiş, fis,
                    // receipt, makbuz), false for a plain bill.
                    if (Yazici.Bill(db, t, user, System.Text.RegularExpressions.Regex.IsMatch(k, "fiş|fis|receipt|makbuz")))
                        foreach (var x in c.Ui.Select(J.DD).Where(x => J.S(x, "type") == "print" && J.S(x, "job") == job)) x["server"] = true;
                }
                else
                {
                    // With no fresh orders, a kitchen job reprints the locked orders carrying the
                    // highest order number, the last submitted batch; DefaultIfEmpty(0) keeps Max
                    // from throwing on a ticket without orders.
                    var list = fresh != null && fresh.Count > 0 ? fresh : t.Orders.Where(o => o.Locked && o.OrderNumber == t.Orders.Select(x => x.OrderNumber).DefaultIfEmpty(0).Max()).ToList();
                    if (Yazici.Kitchen(db, t, list, user) > 0)
                        foreach (var x in c.Ui.Select(J.DD).Where(x => J.S(x, "type") == "print" && J.S(x, "job") == job)) x["server"] = true;
                }
            }
            // Clearing the job list keeps a later flush on the same context from printing these
            // jobs again.
            c.Prints.Clear();
        }
        private static Dictionary<string, object> Result(Draft d, RuleCtx c)
        {
            // Totals are recalculated before serialising so the reply reflects every op applied so
            // far.
            Adisyon.Recalc(d.T);
            var j = Adisyon.ToJson(d.T); j["draftId"] = d.Id; j["dirty"] = d.Dirty;
            // Get passes no context, so its reply carries an empty ui list; ruleLog is added only
            // when the log has entries.
            j["ui"] = c == null ? (object)new List<object>() : c.Ui;
            if (c != null && c.Log.Count > 0) j["ruleLog"] = c.Log.Cast<object>().ToList();
            return j;
        }

        // --- open: adisyon ac ve canli oturum olustur ------------------------
        public static Dictionary<string, object> Open(Session s, Dictionary<string, object> body)
        {
            Sweep();
            var db = s.T;
            // A ticketId above 0 reopens a stored ticket; 0 or a missing value builds a new one.
            long id = (long)Num(body, "ticketId");
            Ticket t; bool fresh = false;
            if (id > 0)
            {
                t = Adisyon.Load(db, id);
                if (t.IsClosed) throw new PosError(409, "Adisyon kapanmış.");
            }
            else
            {
                // Falls back from the requested department to the session's, and if no row
                // matches, to the first department by sort order.
                long dep = (long)Num(body, "departmentId"); if (dep == 0) dep = s.DepartmentId;
                var dept = db.Get("SELECT id,ticket_type_id FROM departments WHERE id=?", dep) ?? db.Get("SELECT id,ticket_type_id FROM departments ORDER BY sort LIMIT 1");
                long tt = (long)Num(body, "ticketTypeId"); if (tt == 0) tt = L(dept["ticket_type_id"]);
                t = new Ticket { DepartmentId = L(dept["id"]), TypeId = tt, Date = Schema.Now(), CreatedBy = s.UserName, WpId = Adisyon.OpenWorkPeriod(db) };
                if (!Kural.SambaMode(db)) t.SetState("Status", "Unpaid");
                fresh = true;
            }
            // BaseVersion records the version the draft started from, so CheckVersion can later
            // detect a save made on another device.
            var d = new Draft { Id = Alfa.Crypto.RandomHex(12), Tenant = db.Code, UserId = s.UserId, T = t, BaseVersion = t.Version };
            _d[d.Id] = d;
            var c = Ctx(s, t);
            // TicketCreated fires before any initial ops, so those rules see the empty new ticket.
            if (fresh) Kural.Fire(c, "TicketCreated", null);
            var ops = J.LL(J.Get(body, "ops"));
            if (ops.Count > 0) ApplyOps(d, c, ops);
            return Result(d, c);
        }
        public static Dictionary<string, object> Get(Session s, Dictionary<string, object> body)
        {
            var d = Find(s, body);
            // The lock keeps the reply from being built while another request is changing the same
            // draft.
            lock (d) return Result(d, null);
        }
        public static Dictionary<string, object> Discard(Session s, Dictionary<string, object> body)
        {
            // Drops the draft without saving anything; an unknown id still answers ok.
            Draft d; _d.TryRemove(J.S(body, "draftId"), out d);
            return J.Obj("ok", true);
        }

        // --- islemler --------------------------------------------------------
        private static void ApplyOps(Draft d, RuleCtx c, List<object> ops)
        {
            var t = d.T;
            foreach (var o in ops)
            {
                var dd = J.DD(o); string op = J.S(dd, "op");
                // Order count and entity names are taken before applying, to spot a newly added
                // order and to pass the previous entity names to rules.
                int beforeOrders = t.Orders.Count;
                string oldEnt = string.Join(",", t.Entities.Select(e => e.Name));
                // Ops are applied one at a time so each op's rule events fire before the next op
                // runs.
                Adisyon.Apply(c.Db, c.S, t, new List<object> { dd });
                d.Dirty = true;
                // A new order is the last in the list; it is made the selection only while
                // OrderAdded fires, then the selection is emptied.
                if (op == "add" && t.Orders.Count > beforeOrders)
                { var n = t.Orders[t.Orders.Count - 1]; c.Selected = new List<TOrder> { n }; Kural.Fire(c, "OrderAdded", J.Obj("MenuItemName", n.Name, "PortionName", n.Portion, "Quantity", (decimal)n.Qty, "Price", (decimal)n.Price, "GroupCode", n.GroupCode, "MenuItemGroupCode", n.GroupCode)); c.Selected = new List<TOrder>(); }
                else if (op == "entity")
                {
                    long typeId = (long)Num(dd, "typeId");
                    var m = t.Entities.FirstOrDefault(y => y.TypeId == typeId);
                    Kural.Fire(c, "TicketEntityChanged", J.Obj("EntityTypeName", m == null ? "" : m.TypeName, "EntityName", m == null ? "" : m.Name, "OldEntityName", oldEnt));
                    // TicketMoved fires only for a stored ticket with locked orders that already
                    // had at least one entity.
                    if (t.Id > 0 && t.Orders.Any(x => x.Locked) && oldEnt.Length > 0) Kural.Fire(c, "TicketMoved", J.Obj("EntityName", m == null ? "" : m.Name));
                }
            }
        }
        public static Dictionary<string, object> Op(Session s, Dictionary<string, object> body)
        {
            var d = Find(s, body); var c = Ctx(s, d.T);
            lock (d) { ApplyOps(d, c, J.LL(J.Get(body, "ops"))); return Result(d, c); }
        }
        public static Dictionary<string, object> Command(Session s, Dictionary<string, object> body)
        {
            var d = Find(s, body); var c = Ctx(s, d.T);
            lock (d)
            {
                var ops = J.LL(J.Get(body, "ops"));
                if (ops.Count > 0) ApplyOps(d, c, ops);
                var selected = new HashSet<string>(J.LL(J.Get(body, "selected")).Select(v => J.S(v)));
                // Selected keys are "i" plus Id for stored orders and "t" plus Tmp for unsaved
                // ones, such as "i42" or "t3".
                c.Selected = d.T.Orders.Where(o => selected.Contains(o.Id > 0 ? "i" + o.Id : "t" + o.Tmp)).ToList();
                string name = J.S(body, "name"), value = J.S(body, "value");
                Kural.Fire(c, "AutomationCommandExecuted", J.Obj("AutomationCommandName", name, "CommandValue", value, "Value", value, "SelectedOrderCount", c.Selected.Count));
                // The audit text reads like "Name = value #Number", or "Name #Number" when the
                // value is empty.
                Adisyon.Audit(s.T, s, "Komut", name + (value.Length > 0 ? " = " + value : "") + " #" + d.T.Number);
                d.Dirty = true;
                // A rule can set CloseRequested during the event, which turns the command into a
                // full close.
                if (c.CloseRequested) return CloseDraft(d, c);
                return Result(d, c);
            }
        }
        private static Dictionary<string, object> Locals(Dictionary<string, object> body)
        {
            var x = new Dictionary<string, object>();
            // Each local is stored under a "Local:" prefix with a string value, so key "table"
            // becomes "Local:table".
            foreach (var kv in J.DD(J.Get(body, "locals"))) x["Local:" + kv.Key] = J.S(kv.Value);
            return x;
        }
        // Açık masalar/paketler üzerinde global komut çalıştırma (Toplu Komut).
        // `AutomationCommandExecuted` sistem kurallarının tamamı her adisyonda ayrı ayrı
        // çalıştırılır; adisyonlar arası geçiş/yazdırma ekran tarafından ui işleriyle yapılır.
        public static Dictionary<string, object> CommandOnTickets(Session s, Dictionary<string, object> body)
        {
            var db = s.T;
            var ui = new List<object>(); var log = new List<object>();
            string name = J.S(body, "name"), value = J.S(body, "value");
            foreach (var tid in J.LL(J.Get(body, "ticketIds")))
            {
                // Ids of 0 or below are skipped, and so are tickets that are already closed.
                long id = (long)J.Num(tid); if (id <= 0) continue;
                var t = Adisyon.Load(db, id);
                if (t.IsClosed) continue;
                // Each ticket gets its own registered draft so CloseDraft can save and remove it
                // like any other session.
                var d = new Draft { Id = Alfa.Crypto.RandomHex(12), Tenant = db.Code, UserId = s.UserId, T = t, BaseVersion = t.Version };
                _d[d.Id] = d;
                var c = Ctx(s, t);
                var lc = Locals(body);
                lc["AutomationCommandName"] = name; lc["CommandValue"] = value; lc["Value"] = value;
                lock (d) { Kural.Fire(c, "AutomationCommandExecuted", lc); }
                Adisyon.Audit(db, s, "Komut", name + " #" + t.Number);
                log.AddRange(c.Log);
                // When rules ask for payment or a ticket display, the loop returns at once with
                // this ticket open; ids after it are not processed.
                bool move = c.PaymentRequested || c.Ui.Select(J.DD).Any(u => J.S(u, "type") == "displayTicket");
                if (move)
                {
                    // Ödeme ya da gösterim istenirse adisyon açık oturum olarak döner; önceki
                    // adisyonların ekran işleri ve kural kayıtları da onunla döner.
                    c.Ui = ui.Concat(c.Ui.Select(J.DD).Where(u => J.S(u, "type") != "displayTicket")).ToList();
                    d.Dirty = true;
                    var r = Result(d, c); r["open"] = true; if (log.Count > 0) r["ruleLog"] = log; return r;
                }
                // Otherwise the ticket is saved and closed right away, and its ui jobs are queued
                // for the combined reply.
                lock (d) { CloseDraft(d, c); }
                ui.AddRange(c.Ui);
            }
            return J.Obj("ok", true, "ui", ui, "ruleLog", log);
        }
        // Adisyona bağlı olmayan ekran komutu
        public static Dictionary<string, object> CommandOnScreen(Session s, Dictionary<string, object> body)
        {
            // No ticket is attached, so these rules run with only the database and session.
            var c = new RuleCtx { Db = s.T, S = s, T = null };
            var lc = Locals(body);
            lc["AutomationCommandName"] = J.S(body, "name"); lc["CommandValue"] = J.S(body, "value"); lc["Value"] = J.S(body, "value");
            Kural.Fire(c, "AutomationCommandExecuted", lc);
            return J.Obj("ok", true, "ui", c.Ui, "ruleLog", c.Log.Cast<object>().ToList());
        }
        public static Dictionary<string, object> Close(Session s, Dictionary<string, object> body)
        {
            var d = Find(s, body); var c = Ctx(s, d.T);
            lock (d) return CloseDraft(d, c);
        }
        // adisyonu kapat / şube gibi kaydet ve oturumu sonlandır
        private static Dictionary<string, object> CloseDraft(Draft d, RuleCtx c)
        {
            var db = c.Db; var s = c.S; var t = d.T; bool rules = Kural.SambaMode(db);
            // All checks, rule events, deletes and stores below run in one transaction.
            var r = db.Tx(() =>
            {
                // The version check comes first, so a conflict throws before any rule runs or
                // anything is stored.
                CheckVersion(db, d);
                if (t.Orders.Count == 0 && t.Id == 0) return J.Obj("empty", true);
                Kural.Fire(c, "BeforeTicketClosing", null);
                // Fresh orders are locked and numbered between BeforeTicketClosing and
                // TicketClosing.
                var fresh = SubmitFresh(t, rules);
                Kural.Fire(c, "TicketClosing", null);
                t.LastUser = s.UserName;
                // Rules may have removed every order; a stored ticket is then deleted with its
                // orders, entities and calculations, but not when it has payments.
                if (t.Orders.Count == 0)
                {
                    if (t.Id == 0) return J.Obj("empty", true);
                    if (t.Payments.Count > 0) throw new PosError(400, "Ödemesi olan adisyonun tüm siparişleri silinemez.");
                    db.Run("DELETE FROM orders WHERE ticket_id=?", t.Id); db.Run("DELETE FROM ticket_entities WHERE ticket_id=?", t.Id);
                    db.Run("DELETE FROM calculations WHERE ticket_id=?", t.Id); db.Run("DELETE FROM tickets WHERE id=?", t.Id);
                    Adisyon.Audit(db, s, "Adisyon silindi", "#" + t.Number);
                    return J.Obj("deleted", true, "id", t.Id);
                }
                // A ticket number is taken only on first save.
                if (t.Id == 0) t.Number = db.NextSeq("ticket");
                Paket.OnSave(db, t); Adisyon.Store(db, t);
                Kural.Fire(c, "AfterTicketClosing", null);
                if (t.IsClosed) Kural.Fire(c, "TicketClosed", null);
                // Storing again keeps the changes that AfterTicketClosing and TicketClosed rules
                // made after the first store.
                Adisyon.Store(db, t);
                // Prints are flushed after storing, when the ticket has its Id.
                FlushPrints(c, t, fresh);
                // Null marks a normal close; the empty and deleted cases return their own objects.
                return null;
            });
            // If the transaction throws, this line is not reached and the draft stays registered.
            Draft dd; _d.TryRemove(d.Id, out dd);
            if (r != null) { r["ui"] = c.Ui; return r; }
            var j = Adisyon.ToJson(t); j["ui"] = c.Ui; j["closed"] = true;
            if (c.Log.Count > 0) j["ruleLog"] = c.Log.Cast<object>().ToList();
            return j;
        }
        private static void CheckVersion(TenantDb db, Draft d)
        {
            // An unsaved ticket has no stored version to compare.
            if (d.T.Id == 0) return;
            var row = db.Get("SELECT version, is_closed FROM tickets WHERE id=?", d.T.Id);
            if (row == null) throw new PosError(409, "Adisyon başka bir cihazda silinmiş.");
            // A draft opened at version 5 fails here once another device has saved the ticket as
            // version 6.
            if ((int)L(row["version"]) != d.BaseVersion) throw new PosError(409, "Bu adisyon başka bir cihazda değiştirildi. Değişiklikleriniz kaydedilmedi; masayı yeniden açın.");
        }
        // Kaydedilmişler kilitlenir, yeniler siparişe çevrilir (istemcideki SubmitLockedNow)
        private static List<TOrder> SubmitFresh(Ticket t, bool rules)
        {
            var fresh = t.Orders.Where(o => !o.Locked).ToList();
            if (fresh.Count == 0) return fresh;
            // New orders get one number above the highest locked one: locked numbers 1 and 2 give
            // 3, and no locked orders give 1.
            int num = t.Orders.Where(o => o.Locked).Select(o => o.OrderNumber).DefaultIfEmpty(0).Max() + 1;
            foreach (var o in fresh) { o.Locked = true; o.OrderNumber = num; if (!rules) o.SetState("Status", "Submitted", ""); }
            t.LastOrderDate = Schema.Now();
            // Outside SAMBA mode, sending orders also clears the Hesap state.
            if (!rules) t.SetState("Hesap", "");
            return fresh;
        }
        // Adisyon açık kalır (yazıcı/masa modu "kayıt" tuşu)
        private static void Persist(Draft d, RuleCtx c)
        {
            var db = c.Db; var t = d.T;
            // Same save as CloseDraft without the closing rule events, so the ticket stays open.
            db.Tx(() => { CheckVersion(db, d); var fresh = SubmitFresh(t, Kural.SambaMode(db)); t.LastUser = c.S.UserName; if (t.Id == 0) t.Number = db.NextSeq("ticket"); Paket.OnSave(db, t); Adisyon.Store(db, t); FlushPrints(c, t, fresh); return 0; });
            // The new version becomes the base, so the next save is compared against this one.
            d.BaseVersion = t.Version; d.Dirty = false;
        }

        public static Dictionary<string, object> Bill(Session s, Dictionary<string, object> body)
        {
            var d = Find(s, body); var c = Ctx(s, d.T);
            lock (d)
            {
                // A bill needs at least one order.
                if (d.T.Orders.Count == 0) throw new PosError(400, "Adisyonda sipariş yok.");
                bool toPrinter = false;
                // Matches a configured command named "hesap yaz", "hesap yazdır" or "print bill",
                // compared case-insensitively under Turkish rules.
                var named = Kural.Commands(s.T).Select(J.DD).FirstOrDefault(x => { string n = Lower(J.S(x, "name")); return n == "hesap yaz" || n == "hesap yazdır" || n.Replace('ı', 'i') == "print bill"; });
                // In SAMBA mode with such a command, rules handle the bill; otherwise a Hesap
                // print job is added and printed here.
                if (Kural.SambaMode(s.T) && named != null)
                    Kural.Fire(c, "AutomationCommandExecuted", J.Obj("AutomationCommandName", J.S(named, "name"), "CommandValue", "", "Value", ""));
                else
                { c.UiAdd("print", "job", "Hesap", "ticketId", d.T.Id); toPrinter = true; }
                if (c.CloseRequested) return CloseDraft(d, c);
                // Saved before printing so the printed bill comes from a stored ticket. Sending
                // fresh orders clears Hesap, so the bill request is stored after them.
                Persist(d, c);
                // Hesap is set to "İstendi" only after the first Persist, because sending fresh
                // orders clears it; the second Persist stores that state.
                if (toPrinter) { d.T.SetState("Hesap", "İstendi"); Persist(d, c); }
                if (toPrinter && Yazici.Bill(s.T, d.T, s.UserName, false))
                    foreach (var x in c.Ui.Select(J.DD).Where(x => J.S(x, "type") == "print")) x["server"] = true;
                return Result(d, c);
            }
        }
        /// <summary>
        /// Lowercases with Turkish rules, so "I" becomes "ı"; null gives "".
        /// </summary>
        private static string Lower(string s) { return (s ?? "").ToLower(new CultureInfo("tr-TR")); }

        // --- payment: ödeme al (işlemleri birlikte uygula) -------------------
        public static Dictionary<string, object> Pay(Session s, Dictionary<string, object> body)
        {
            var d = Find(s, body); var c = Ctx(s, d.T); var db = s.T; var t = d.T;
            double change = 0;
            lock (d)
            {
                var ops = J.LL(J.Get(body, "ops"));
                // Ops sent with a payment are applied as one batch without the per-op rule events
                // of ApplyOps.
                if (ops.Count > 0) { Adisyon.Apply(db, s, t, ops); d.Dirty = true; }
                Adisyon.Recalc(t);
                foreach (var pv in J.LL(J.Get(body, "payments")))
                {
                    // The permission is checked only when at least one payment is sent.
                    s.Need("pay", "ödeme alma");
                    var p = J.DD(pv);
                    var pay = db.Get("SELECT * FROM payment_types WHERE id=? AND active=1", (long)Num(p, "typeId"));
                    if (pay == null) throw new PosError(400, "Ödeme tipi bulunamadı.");
                    // A payment type with account_entity set needs an entity whose type looks like
                    // a customer by name or by a Telefon field.
                    if (L(pay["account_entity"]) == 1 && !t.Entities.Any(e => e.EntityId > 0 && db.Get("SELECT id FROM entity_types WHERE id=? AND (name LIKE 'Müşteri%' OR fields LIKE '%Telefon%')", e.TypeId) != null))
                        throw new PosError(400, "\"" + Convert.ToString(pay["name"]) + "\" için adisyona müşteri seçilmeli.");
                    double amt = R2(Num(p, "amount"));
                    // Zero or negative amounts are skipped, and the loop stops once nothing
                    // remains.
                    if (amt <= 0) continue;
                    Adisyon.Recalc(t);
                    if (t.Remaining <= 0) break;
                    double apply = Math.Min(amt, t.Remaining);
                    if (amt > t.Remaining && L(pay["is_cash"]) != 1) throw new PosError(400, Convert.ToString(pay["name"]) + " ile kalan tutardan fazla ödeme alınamaz.");
                    // With 80 remaining, a cash payment of 100 applies 80 and adds 20 to change; a
                    // non-cash payment of 100 throws instead.
                    change += R2(amt - apply);
                    // Amount is the applied part and Tendered the full amount given.
                    t.Payments.Add(new TPay { TypeId = L(pay["id"]), Name = Convert.ToString(pay["name"]), Amount = R2(apply), Tendered = amt, Date = Schema.Now(), User = s.UserName });
                    t.LastPaymentDate = Schema.Now(); d.Dirty = true;
                    Adisyon.Recalc(t);
                    Kural.Fire(c, "PaymentProcessed", J.Obj("PaymentTypeName", Convert.ToString(pay["name"]), "Amount", (decimal)apply, "TenderedAmount", (decimal)amt, "RemainingAmount", (decimal)t.Remaining));
                }
                Adisyon.Recalc(t);
                // A remaining amount up to 0.004 counts as paid, so 0.003 left from rounding still
                // closes the ticket.
                if (t.Remaining <= 0.004 && t.Orders.Count > 0)
                {
                    // The ticket is closed here unless rules are set to close tickets themselves.
                    if (!Kural.RulesCloseTickets(db)) { t.IsClosed = true; t.ClosedAt = Schema.Now(); if (!Kural.SambaMode(db)) { t.SetState("Status", "Paid"); t.SetState("Hesap", ""); } }
                    var r = CloseDraft(d, c); r["change"] = R2(change);
                    // A receipt prints only when the ticket ended up closed and print_receipt is
                    // "1".
                    if (t.IsClosed && db.Setting("print_receipt", "") == "1" && Yazici.Bill(db, t, s.UserName, true)) r["receiptPrinted"] = true;
                    return r;
                }
                // A partial payment is saved and the draft stays open for further payments.
                Persist(d, c);
                var j = Result(d, c); j["change"] = R2(change); return j;
            }
        }
    }
}
