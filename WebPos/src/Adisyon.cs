/*
 * Loads, edits, totals and saves point-of-sale tickets ("adisyon") held in a tenant database, and
 * builds the JSON the client receives. The write entry points (Save, Pay, BillRequest, Merge,
 * CancelTicket) each run inside db.Tx. Each one loads a Ticket together with its entity, order,
 * calculation and payment rows, changes it directly or through Apply (which runs client ops), and
 * then calls Store. Store first calls Recalc, so the saved totals always match the saved rows, and
 * it raises the ticket's Version counter. Save and Pay compare that counter with the client's copy
 * to reject stale edits. ScreenState and OpenTickets only read data and build summaries for entity
 * screens and ticket lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Alfa;

namespace WebPos
{
    public static class Adisyon
    {
        /// <summary>
        /// Rounds to cents with midpoints going away from zero, so 0.125 becomes 0.13 instead of
        /// the banker's-rounding result 0.12. Every stored or returned money total goes through
        /// this helper.
        /// </summary>
        static double R2(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// L, D and S turn a null column value into 0, 0 or "" and parse with the invariant
        /// culture, so a stored "1.5" reads the same whatever the server locale is.
        /// </summary>
        static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null ? 0 : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Sipariş/ödeme tutarlarından toplamları yeniden hesaplar.</summary>
        public static void Recalc(Ticket t)
        {
            // PlainSum is the rounded total of the orders before any calculation. Calculations are
            // applied on top of it in Sort order.
            t.PlainSum = R2(t.Orders.Sum(o => o.Total));
            // baseAmt is the running total that each calculation in turn builds on, and addAmt
            // collects the net adjustment that is later added to PlainSum.
            double addAmt = 0, baseAmt = t.PlainSum;
            // Iterates a sorted copy because the loop body can remove entries from t.Calcs.
            // Removing from the list being enumerated would throw. The order matters because
            // methods 1, 3 and 4 depend on the adjustments made earlier.
            foreach (var c in t.Calcs.OrderBy(x => x.Sort).ToList())
            {
                // When UsePlain is set, only orders that still decrease inventory count toward the
                // base, so voided orders (see the void op) drop out. Only method 0 uses this base.
                double baseForC = c.UsePlain ? t.Orders.Where(o => o.DecreaseInventory).Sum(o => o.Value) : t.PlainSum;
                double amt = 0, input = c.Amount;
                switch (c.Method)
                {
                    // Percentage of a fixed base. For example, an input of 10 on a base of 200
                    // gives 20. A zero or negative rate gives 0.
                    case 0: amt = input > 0 ? baseForC * input / 100 : 0; break;              // fixed rate
                    // Percentage of the running total, which includes earlier calculations. For
                    // example, plain 200 plus an earlier +20 gives 220, so 10% yields 22.
                    case 1: amt = input > 0 ? baseAmt * input / 100 : 0; break;               // rate on running total
                    // Method 3 makes the running total equal a target: amt = input - baseAmt. With
                    // a base of 237.5 and a decreasing target of 230, amt is -7.5. A target equal
                    // to the base, or one pointing the wrong way for the Decrease flag while the
                    // base is positive, zeroes the input instead.
                    case 3:                                                                 // complete the amount
                        if (input == baseAmt) input = 0;
                        else if (baseAmt > 0 && c.Decrease && input > baseAmt) input = 0;
                        else if (baseAmt > 0 && !c.Decrease && input < baseAmt) input = 0;
                        else amt = input - baseAmt;
                        // Writes the zeroed input back, so an unusable method-3 target is removed
                        // by the check at the end of the loop.
                        c.Amount = input;
                        break;
                    case 4:                                                                 // round the amount (decrease kuralı ile)
                        // Method 4 rounds the running total to a multiple of input. For base 237.4
                        // and input 5: round(47.48)=47, 47*5=235, amt -2.4. A negative input
                        // truncates instead: 237.4/-5=-47.48, truncated to -47, times -5 gives
                        // 235.
                        if (input > 0) amt = Math.Round(baseAmt / input, MidpointRounding.AwayFromZero) * input - baseAmt;
                        else if (input < 0) amt = Math.Truncate(baseAmt / input) * input - baseAmt;
                        // Keeps only rounding in the permitted direction. A decreasing rounding
                        // that would add money (237.6 to 240) becomes 0, and a non-decreasing one
                        // that would subtract becomes 0.
                        if (c.Decrease && amt > 0) amt = 0;
                        if (!c.Decrease && amt < 0) amt = 0;
                        break;
                    // Methods 2, 5 and any other value add the input as a fixed amount.
                    default: amt = input; break;                                            // fixed amount
                }
                amt = R2(amt);
                // A decreasing calculation always subtracts. A fixed 15 with Decrease set becomes
                // -15 whatever the sign of the input.
                if (c.Decrease && amt > 0) amt = -amt;
                c.CalcAmount = amt;
                addAmt += amt;
                // Raises the running total so later calculations see this adjustment.
                baseAmt += amt;
                // Calculations with a zero Amount are dropped from the ticket, except for methods
                // 4 and 5, which stay even at zero. Dropping them here keeps Store from writing
                // empty calculations back.
                if (c.Amount == 0 && c.Method != 5 && c.Method != 4) t.Calcs.Remove(c);
            }
            // Remaining is the rounded difference between the adjusted total and the sum of the
            // payment amounts.
            t.Sum = R2(t.PlainSum + addAmt);
            t.Paid = R2(t.Payments.Sum(p => p.Amount));
            t.Remaining = R2(t.Sum - t.Paid);
        }

        /// <summary>
        /// Parses an order's tag JSON array into TagV items. A missing or non-positive qty becomes
        /// 1, and a non-finite price or qty is read as 0 before that floor applies.
        /// </summary>
        private static List<TagV> Tags(string json)
        {
            return J.LL(Parse(json)).Select(o =>
            {
                var d = J.DD(o);
                return new TagV { TagName = J.S(d, "tagName"), Tag = J.S(d, "tag"), Price = Num(d, "price"), Qty = Math.Max(1, Num(d, "qty")), AddToPrice = J.IsTrue(d, "addToPrice") };
            }).ToList();
        }
        /// <summary>
        /// Parses an s/v/sv JSON array. Ticket tags and states (on tickets and orders) all use this
        /// shape.
        /// </summary>
        private static List<StateV> States(string json)
        {
            return J.LL(Parse(json)).Select(o => { var d = J.DD(o); return new StateV { S = J.S(d, "s"), V = J.S(d, "v"), SV = J.S(d, "sv") }; }).ToList();
        }
        /// <summary>
        /// An empty or null column parses as an empty array, and malformed JSON becomes an empty
        /// list instead of an exception. A damaged column therefore loads as having no entries.
        /// </summary>
        private static object Parse(string s) { try { return J.Parse(string.IsNullOrEmpty(s) ? "[]" : s); } catch { return new List<object>(); } }
        /// <summary>
        /// Turns NaN or infinity from client or stored JSON into 0, so one bad number cannot spread
        /// through the totals.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string k) { double x = J.Num(d, k); return J.Finite(x) ? x : 0; }
        /// <summary>
        /// Inverse of Tags. It writes the same keys that Tags reads, so a stored order round-trips
        /// unchanged.
        /// </summary>
        private static string TagsJson(List<TagV> l) { return J.Str(l.Select(x => J.Obj("tagName", x.TagName, "tag", x.Tag, "price", x.Price, "qty", x.Qty, "addToPrice", x.AddToPrice)).ToList()); }
        /// <summary>
        /// Also used for ticket tags, which Load reads back with States.
        /// </summary>
        private static string StatesJson(List<StateV> l) { return J.Str(l.Select(x => J.Obj("s", x.S, "v", x.V, "sv", x.SV)).ToList()); }

        /// <summary>
        /// Builds a Ticket from the ticket row and its four child tables. It throws a 404 PosError
        /// when the id does not exist.
        /// </summary>
        public static Ticket Load(TenantDb db, long id)
        {
            var r = db.Get("SELECT * FROM tickets WHERE id=?", id);
            if (r == null) throw new PosError(404, "Adisyon bulunamadı.");
            var t = new Ticket
            {
                Id = id, Number = L(r["number"]), TypeId = L(r["ticket_type_id"]), DepartmentId = L(r["department_id"]), WpId = L(r["wp_id"]),
                Date = S(r["date"]), LastOrderDate = S(r["last_order_date"]), LastPaymentDate = S(r["last_payment_date"]), LastUser = S(r["last_modified_user"]),
                CreatedBy = S(r["created_by"]), ClosedAt = S(r["closed_at"]), Note = S(r["note"]),
                IsClosed = L(r["is_closed"]) == 1, IsLocked = L(r["is_locked"]) == 1, Version = (int)L(r["version"]),
                PlainSum = D(r["plain_sum"]), Sum = D(r["total"]), Paid = D(r["paid"]), Remaining = D(r["remaining"]),
                Tags = States(S(r["tags"])), States = States(S(r["states"]))
            };
            // The LEFT JOIN keeps an entity whose type row is gone; its TypeName is then empty.
            // Rows are ordered by entity type sort.
            foreach (var e in db.All("SELECT te.*, et.name AS type_name FROM ticket_entities te LEFT JOIN entity_types et ON et.id=te.type_id WHERE te.ticket_id=? ORDER BY et.sort", id))
                t.Entities.Add(new TEnt { TypeId = L(e["type_id"]), EntityId = L(e["entity_id"]), TypeName = S(e["type_name"]), Name = S(e["name"]), Custom = S(e["custom"]) });
            // Ordering by id keeps orders in the sequence they were inserted, which ToJson and
            // order numbering rely on.
            foreach (var o in db.All("SELECT * FROM orders WHERE ticket_id=? ORDER BY id", id))
                t.Orders.Add(new TOrder
                {
                    Id = L(o["id"]), MenuItemId = L(o["menu_item_id"]), Name = S(o["name"]), Portion = S(o["portion"]), Price = D(o["price"]), Qty = D(o["qty"]),
                    PriceTag = S(o["price_tag"]), CalculatePrice = L(o["calculate_price"]) == 1, DecreaseInventory = L(o["decrease_inventory"]) == 1,
                    Locked = L(o["locked"]) == 1, OrderNumber = (int)L(o["order_number"]), GroupCode = S(o["group_code"]),
                    Tags = Tags(S(o["tags"])), States = States(S(o["states"])), Note = S(o["note"]), User = S(o["user"]), Date = S(o["date"])
                });
            // Loaded in Sort order, which Recalc also applies.
            foreach (var c in db.All("SELECT * FROM calculations WHERE ticket_id=? ORDER BY sort", id))
                t.Calcs.Add(new TCalc { TypeId = L(c["calc_type_id"]), Name = S(c["name"]), Method = (int)L(c["method"]), Amount = D(c["amount"]), CalcAmount = D(c["calc_amount"]), Decrease = L(c["decrease"]) == 1, UsePlain = L(c["use_plain_sum"]) == 1, Sort = (int)L(c["sort"]) });
            foreach (var p in db.All("SELECT * FROM payments WHERE ticket_id=? ORDER BY id", id))
                t.Payments.Add(new TPay { Id = L(p["id"]), TypeId = L(p["payment_type_id"]), Name = S(p["name"]), Amount = D(p["amount"]), Tendered = D(p["tendered"]), Date = S(p["date"]), User = S(p["user"]) });
            // Closed tickets keep the totals saved when they closed. Open ones are recalculated
            // from their current orders and calculations.
            if (!t.IsClosed) Recalc(t);
            return t;
        }

        public static void Store(TenantDb db, Ticket t)
        {
            // Recalc runs before any write, so the total columns always match the child rows
            // written below.
            Recalc(t);
            // A new ticket gets a minimal row first to obtain its id. The UPDATE below then fills
            // the remaining columns for new and existing tickets alike.
            if (t.Id == 0)
            {
                t.Id = db.Insert("INSERT INTO tickets(number,ticket_type_id,department_id,wp_id,date,created_by,version) VALUES(?,?,?,?,?,?,1)",
                    t.Number, t.TypeId, t.DepartmentId, t.WpId, t.Date, t.CreatedBy);
                t.Version = 1;
            }
            else t.Version++;
            db.Run("UPDATE tickets SET last_order_date=?,last_payment_date=?,last_modified_user=?,is_closed=?,is_locked=?,plain_sum=?,total=?,paid=?,remaining=?,note=?,tags=?,states=?,version=?,closed_at=?,department_id=?,ticket_type_id=? WHERE id=?",
                t.LastOrderDate, t.LastPaymentDate, t.LastUser, t.IsClosed ? 1 : 0, t.IsLocked ? 1 : 0, t.PlainSum, t.Sum, t.Paid, t.Remaining, t.Note,
                StatesJson(t.Tags), StatesJson(t.States), t.Version, t.ClosedAt, t.DepartmentId, t.TypeId, t.Id);

            // Ticket entities are replaced in full on every store. A null Custom is written as an
            // empty JSON object.
            db.Run("DELETE FROM ticket_entities WHERE ticket_id=?", t.Id);
            foreach (var e in t.Entities)
                db.Run("INSERT INTO ticket_entities(ticket_id,type_id,entity_id,name,custom) VALUES(?,?,?,?,?)", t.Id, e.TypeId, e.EntityId, e.Name, e.Custom ?? "{}");

            // Order rows whose ids are no longer in the ticket (cancelled, or removed by void
            // before sending) are deleted. If no order has an id yet, all of the ticket's order
            // rows are deleted.
            var keep = t.Orders.Where(o => o.Id > 0).Select(o => o.Id).ToList();
            db.Run("DELETE FROM orders WHERE ticket_id=?" + (keep.Count > 0 ? " AND id NOT IN (" + string.Join(",", keep) + ")" : ""), t.Id);
            foreach (var o in t.Orders)
            {
                // Parameter values in the exact column order shared by the UPDATE and the INSERT.
                // The ticket id is appended to the INSERT text, not passed as a parameter.
                object[] a = { o.MenuItemId, o.Name, o.Portion, o.Price, o.Qty, o.PriceTag, o.CalculatePrice ? 1 : 0, o.DecreaseInventory ? 1 : 0, o.Locked ? 1 : 0, o.OrderNumber, o.GroupCode, TagsJson(o.Tags), StatesJson(o.States), o.Note, o.User, o.Date };
                if (o.Id > 0)
                    db.Run("UPDATE orders SET menu_item_id=?,name=?,portion=?,price=?,qty=?,price_tag=?,calculate_price=?,decrease_inventory=?,locked=?,order_number=?,group_code=?,tags=?,states=?,note=?,user=?,date=? WHERE id=" + o.Id, a);
                else
                    o.Id = db.Insert("INSERT INTO orders(menu_item_id,name,portion,price,qty,price_tag,calculate_price,decrease_inventory,locked,order_number,group_code,tags,states,note,user,date,ticket_id) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?," + t.Id + ")", a);
            }
            // Calculations are also replaced in full, carrying the CalcAmount that Recalc has just
            // set.
            db.Run("DELETE FROM calculations WHERE ticket_id=?", t.Id);
            foreach (var c in t.Calcs)
                db.Run("INSERT INTO calculations(ticket_id,calc_type_id,name,method,amount,calc_amount,decrease,use_plain_sum,sort) VALUES(?,?,?,?,?,?,?,?,?)",
                    t.Id, c.TypeId, c.Name, c.Method, c.Amount, c.CalcAmount, c.Decrease ? 1 : 0, c.UsePlain ? 1 : 0, c.Sort);
            // Payments are never updated in place. Rows missing from the ticket are deleted, and
            // only payments with Id 0 are inserted.
            var payKeep = t.Payments.Where(p => p.Id > 0).Select(p => (object)p.Id).ToList();
            // Adds one placeholder per kept id. The parameter array starts with t.Id to match the
            // first placeholder.
            db.Run("DELETE FROM payments WHERE ticket_id=?" + (payKeep.Count > 0 ? " AND id NOT IN (" + string.Join(",", payKeep.Select(x => "?")) + ")" : ""), new object[] { t.Id }.Concat(payKeep).ToArray());
            foreach (var p in t.Payments.Where(x => x.Id == 0))
                p.Id = db.Insert("INSERT INTO payments(ticket_id,payment_type_id,name,amount,tendered,date,user,wp_id) VALUES(?,?,?,?,?,?,?,?)", t.Id, p.TypeId, p.Name, p.Amount, p.Tendered, p.Date, p.User, t.WpId);
        }

        /// <summary>
        /// Builds the client view of the ticket. Ticket tags are renamed from S/V to tagName/tag,
        /// entity Custom is parsed back into an object, each order's tmp is echoed so the client
        /// can match new orders to their ids, and calculations are listed in Sort order.
        /// </summary>
        public static Dictionary<string, object> ToJson(Ticket t)
        {
            return J.Obj(
                "id", t.Id, "number", t.Number, "typeId", t.TypeId, "departmentId", t.DepartmentId, "date", t.Date, "lastOrderDate", t.LastOrderDate, "lastUser", t.LastUser,
                "createdBy", t.CreatedBy, "isClosed", t.IsClosed, "isLocked", t.IsLocked, "note", t.Note, "version", t.Version,
                "tags", t.Tags.Select(x => J.Obj("tagName", x.S, "tag", x.V)).ToList(), "states", t.States.Select(x => J.Obj("s", x.S, "v", x.V)).ToList(),
                "entities", t.Entities.Select(e => J.Obj("typeId", e.TypeId, "typeName", e.TypeName, "entityId", e.EntityId, "name", e.Name, "custom", Parse(e.Custom))).ToList(),
                "orders", t.Orders.Select(o => J.Obj("id", o.Id, "tmp", o.Tmp, "menuItemId", o.MenuItemId, "name", o.Name, "portion", o.Portion, "price", o.Price, "qty", o.Qty,
                    "calculatePrice", o.CalculatePrice, "locked", o.Locked, "orderNumber", o.OrderNumber, "note", o.Note, "user", o.User, "date", o.Date,
                    "total", R2(o.Total), "value", R2(o.Value),
                    "tags", o.Tags.Select(x => J.Obj("tagName", x.TagName, "tag", x.Tag, "price", x.Price, "qty", x.Qty)).ToList(),
                    "states", o.States.Select(x => J.Obj("s", x.S, "v", x.V, "sv", x.SV)).ToList())).ToList(),
                "calculations", t.Calcs.OrderBy(c => c.Sort).Select(c => J.Obj("typeId", c.TypeId, "name", c.Name, "method", c.Method, "amount", c.Amount, "calcAmount", c.CalcAmount)).ToList(),
                "payments", t.Payments.Select(p => J.Obj("id", p.Id, "typeId", p.TypeId, "name", p.Name, "amount", p.Amount, "tendered", p.Tendered, "date", p.Date, "user", p.User)).ToList(),
                "plainSum", t.PlainSum, "sum", t.Sum, "paid", t.Paid, "remaining", t.Remaining);
        }

        // ---- istemci işlemlerini (ops) doğrulayıp uygular ----

        static TOrder FindOrder(Ticket t, Dictionary<string, object> op)
        {
            // An op identifies an order either by its saved id or by the client's tmp key. The tmp
            // key lets later ops in the same request target an order that an earlier "add"
            // created. Zero ids and empty tmp strings never match.
            long id = (long)Num(op, "orderId");
            string tmp = J.S(op, "tmp");
            var o = t.Orders.FirstOrDefault(x => (id > 0 && x.Id == id) || (tmp.Length > 0 && x.Tmp == tmp));
            if (o == null) throw new PosError(400, "Sipariş bulunamadı (başka cihazda silinmiş olabilir).");
            return o;
        }

        /// <summary>
        /// Chooses the portion named by the client, or the first one by sort and id when the name
        /// does not match. It resets PriceTag and then, if the department's price tag has a price
        /// for that portion, uses that price and records the tag. Otherwise the base portion price
        /// stays.
        /// </summary>
        static void SetPortion(TenantDb db, TOrder o, string portion, string priceTag)
        {
            var ps = db.All("SELECT id,name,price FROM portions WHERE menu_item_id=? ORDER BY sort,id", o.MenuItemId);
            // A menu item without portions cannot be priced, so the whole operation is rejected.
            if (ps.Count == 0) throw new PosError(400, "Ürünün porsiyonu yok: " + o.Name);
            var p = ps.FirstOrDefault(x => S(x["name"]) == portion) ?? ps[0];
            o.Portion = S(p["name"]); o.Price = D(p["price"]); o.PriceTag = "";
            if (!string.IsNullOrEmpty(priceTag))
            {
                var pp = db.Get("SELECT price FROM portion_prices WHERE portion_id=? AND price_tag=?", p["id"], priceTag);
                if (pp != null) { o.Price = D(pp["price"]); o.PriceTag = priceTag; }
            }
        }

        /// <summary>
        /// Adds or removes a tag on an order. The group must exist. An unknown tag name is accepted
        /// only in a free-tagging group, with price 0.
        /// </summary>
        static void ToggleTag(TenantDb db, TOrder o, string groupName, string tagName, double qty)
        {
            var g = db.Get("SELECT * FROM tag_groups WHERE name=?", groupName);
            if (g == null) throw new PosError(400, "Etiket grubu yok: " + groupName);
            var tg = db.Get("SELECT * FROM tags WHERE group_id=? AND name=?", g["id"], tagName);
            double price = tg == null ? 0 : D(tg["price"]);
            if (tg == null && L(g["free_tagging"]) != 1) throw new PosError(400, "Etiket yok: " + tagName);
            var ex = o.Tags.FirstOrDefault(x => x.TagName == groupName && x.Tag == tagName);
            // The tag is already present, so this call removes it. qty is ignored in that case,
            // and sending the same tag twice in one request cancels out.
            if (ex != null) { o.Tags.Remove(ex); return; }
            int max = (int)L(g["max_sel"]);
            // max_sel 1 replaces the group's current tag. A larger limit evicts the oldest entries
            // first: with max 2 and A, B present, adding C removes A. A limit of 0 or less means
            // no limit.
            if (max == 1) o.Tags.RemoveAll(x => x.TagName == groupName);
            else if (max > 1) { var same = o.Tags.Where(x => x.TagName == groupName).ToList(); while (same.Count >= max) { o.Tags.Remove(same[0]); same.RemoveAt(0); } }
            o.Tags.Add(new TagV { TagName = groupName, Tag = tagName, Price = price, Qty = qty > 0 ? qty : 1, AddToPrice = L(g["add_price_to_order"]) == 1 });
        }

        /// <summary>
        /// Runs the client's ops in order against the in-memory ticket. The first error stops the
        /// remaining ops and propagates to the caller. The department price tag is read once and
        /// used by every portion lookup.
        /// </summary>
        public static void Apply(TenantDb db, Session s, Ticket t, List<object> ops)
        {
            var dept = db.Get("SELECT price_tag FROM departments WHERE id=?", t.DepartmentId);
            string priceTag = dept == null ? "" : S(dept["price_tag"]);
            foreach (var opo in ops)
            {
                var op = J.DD(opo);
                string name = J.S(op, "op");
                switch (name)
                {
                    case "add":
                        // Once the ticket is locked, new orders are refused until it is unlocked.
                        if (t.IsLocked) throw new PosError(409, "Adisyon kilitli (hesap yazdırılmış). Sipariş eklemek için önce kilidi kaldırın.");
                        long mid = (long)Num(op, "menuItemId");
                        var mi = db.Get("SELECT id,name,group_code FROM menu_items WHERE id=? AND active=1", mid);
                        if (mi == null) throw new PosError(400, "Ürün bulunamadı.");
                        // A missing or non-positive qty becomes 1, and any result is at least
                        // 0.001. The order starts unlocked with Status "New"; Save locks it and
                        // numbers it later.
                        var o = new TOrder { Tmp = J.S(op, "tmp"), MenuItemId = mid, Name = S(mi["name"]), GroupCode = S(mi["group_code"]),
                            Qty = Math.Max(0.001, Num(op, "qty") > 0 ? Num(op, "qty") : 1), User = s.UserName, Date = Schema.Now() };
                        o.SetState("Status", "New", "");
                        SetPortion(db, o, J.S(op, "portion"), priceTag);
                        // Initial tags go through ToggleTag, so group limits and free-tagging
                        // rules apply here too.
                        foreach (var tagO in J.LL(J.Get(op, "tags")))
                        {
                            var tg = J.DD(tagO);
                            ToggleTag(db, o, J.S(tg, "tagName"), J.S(tg, "tag"), Num(tg, "qty"));
                        }
                        o.Note = J.Clip(J.S(op, "note"), 200);
                        t.Orders.Add(o);
                        break;
                    case "qty":
                        var qOrder = FindOrder(t, op);
                        // A sent (locked) order's quantity can only change with the "unlock"
                        // permission.
                        if (qOrder.Locked && !s.Can("unlock")) throw new PosError(403, "Gönderilmiş siparişin miktarı değiştirilemez (iade/ikram kullanın).");
                        double nq = Num(op, "qty");
                        if (nq <= 0) throw new PosError(400, "Geçersiz miktar.");
                        qOrder.Qty = nq;
                        break;
                    case "portion":
                        var pOrder = FindOrder(t, op);
                        if (pOrder.Locked && !s.Can("unlock")) throw new PosError(403, "Gönderilmiş sipariş değiştirilemez.");
                        SetPortion(db, pOrder, J.S(op, "portion"), priceTag);
                        break;
                    case "tag":
                        var tOrder = FindOrder(t, op);
                        if (tOrder.Locked && !s.Can("unlock")) throw new PosError(403, "Gönderilmiş siparişe etiket eklenemez.");
                        ToggleTag(db, tOrder, J.S(op, "tagName"), J.S(op, "tag"), Num(op, "qty"));
                        break;
                    case "note":
                        // Notes can be edited on sent orders without any permission check.
                        var nOrder = FindOrder(t, op);
                        nOrder.Note = J.Clip(J.S(op, "note"), 200);
                        break;
                    case "cancel":
                        var cOrder = FindOrder(t, op);
                        // Only unsent orders can be cancelled; sent orders must be voided.
                        if (cOrder.Locked) throw new PosError(400, "Gönderilmiş sipariş silinemez; iade (void) yapın.");
                        t.Orders.Remove(cOrder);
                        break;
                    case "gift":
                        s.Need("gift", "ikram");
                        var gOrder = FindOrder(t, op);
                        // "on" counts as true unless it is explicitly false, so the same op can
                        // also undo a gift. Turning it off clears GStatus and restores
                        // CalculatePrice.
                        bool gOn = !J.IsFalse(J.Get(op, "on"));
                        gOrder.CalculatePrice = !gOn;
                        gOrder.SetState("GStatus", gOn ? "Gift" : "", J.Clip(J.S(op, "reason"), 100));
                        break;
                    case "void":
                        var vOrder = FindOrder(t, op);
                        // An unsent order is simply removed, with no permission needed. A sent
                        // order needs the void permission and is kept, flagged as excluded from
                        // price and inventory, which also removes it from the UsePlain base in
                        // Recalc.
                        if (!vOrder.Locked) { t.Orders.Remove(vOrder); break; }
                        s.Need("void", "iade");
                        bool vOn = !J.IsFalse(J.Get(op, "on"));
                        vOrder.CalculatePrice = !vOn; vOrder.DecreaseInventory = !vOn;
                        vOrder.SetState("GStatus", vOn ? "Void" : "", J.Clip(J.S(op, "reason"), 100));
                        break;
                    case "ticketNote":
                        t.Note = J.Clip(J.S(op, "note"), 500);
                        break;
                    case "ticketTag":
                        string n = J.S(op, "tagName");
                        string v = J.Clip(J.S(op, "tag"), 100);
                        // A ticket holds at most one value per tag name. An empty value only
                        // removes the existing one.
                        t.Tags.RemoveAll(y => y.S == n);
                        if (v.Length > 0) t.Tags.Add(new StateV { S = n, V = v });
                        break;
                    case "entity":
                        {
                            long typeId = (long)Num(op, "typeId");
                            long eid = (long)Num(op, "entityId");
                            var et = db.Get("SELECT id,name FROM entity_types WHERE id=?", typeId);
                            if (et == null) throw new PosError(400, "Varlık tipi yok.");
                            bool had = t.Entities.Any(e => e.TypeId == typeId);
                            // A ticket holds one entity per type. The old one is removed first, so
                            // an entityId of 0 just clears it.
                            t.Entities.RemoveAll(e => e.TypeId == typeId);
                            if (eid > 0)
                            {
                                var ent = db.Get("SELECT id,name,custom FROM entities WHERE id=? AND type_id=? AND active=1", eid, typeId);
                                if (ent == null) throw new PosError(400, "Varlık bulunamadı.");
                                // Changing the entity of an existing type on a saved ticket that
                                // has sent orders needs the "move" permission. Setting it for the
                                // first time does not.
                                if (t.Id > 0 && had && t.Orders.Any(o2 => o2.Locked)) s.Need("move", "masa/varlık değiştirme");
                                t.Entities.Add(new TEnt { TypeId = typeId, EntityId = eid, TypeName = S(et["name"]), Name = S(ent["name"]), Custom = S(ent["custom"]) });
                            }
                        }
                        break;
                    case "calc":
                        {
                            long ct = (long)Num(op, "typeId");
                            var crow = db.Get("SELECT * FROM calc_types WHERE id=?", ct);
                            if (crow == null) throw new PosError(400, "Hesaplama tipi yok.");
                            // A calculation type with a non-empty perm column needs that
                            // permission before it can be applied.
                            if (S(crow["perm"]).Length > 0) s.Need(S(crow["perm"]), S(crow["name"]));
                            var cex = t.Calcs.FirstOrDefault(y => y.TypeId == ct);
                            double amount = D(crow["amount"]);
                            // tipte miktar yoksa ya da override istenmişse istemcinin miktarı kullanılır
                            if (J.Has(op, "amount") && (amount == 0 || J.IsTrue(op, "override"))) amount = Num(op, "amount");
                            if (cex != null)
                            {
                                // toggle tipinde miktarsız çağrı ya da remove: mevcut hesaplama kaldırılır
                                if ((L(crow["toggle"]) == 1 && !J.Has(op, "amount")) || J.IsTrue(op, "remove"))
                                {
                                    t.Calcs.Remove(cex);
                                    break;
                                }
                            }
                            // Adds the calculation if it is missing and refreshes every field from
                            // the type row. A remove request for a calculation the ticket does not
                            // have does nothing.
                            if (!J.IsTrue(op, "remove"))
                            {
                                if (cex == null) { cex = new TCalc { TypeId = ct }; t.Calcs.Add(cex); }
                                cex.Name = S(crow["name"]); cex.Method = (int)L(crow["method"]); cex.Amount = amount;
                                cex.Decrease = L(crow["decrease"]) == 1; cex.UsePlain = L(crow["use_plain_sum"]) == 1; cex.Sort = (int)L(crow["sort"]);
                            }
                        }
                        break;
                    // Unknown op names reject the whole request.
                    default: throw new PosError(400, "Bilinmeyen işlem: " + name);
                }
            }
        }

        /// <summary>Açık çalışma periyodunun id'si; gün başı yapılmamışsa hata verir.</summary>
        public static long OpenWorkPeriod(TenantDb db)
        {
            // The newest work period with no end is the open one. New tickets are stamped with its
            // id, and Save refuses to create tickets without one.
            var r = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1");
            if (r == null) throw new PosError(409, "Gün başı yapılmamış. Yönetici \"Gün Başı\" yapmalı.");
            return L(r["id"]);
        }

        /// <summary>Adisyon kaydı: ops uygular, gönderilmemiş siparişleri kilitler ve kaydeder.</summary>
        public static Dictionary<string, object> Save(Session s, Dictionary<string, object> body)
        {
            // Creates or updates a ticket from a client body of ops inside a single transaction.
            var db = s.T;
            return db.Tx(() =>
            {
                long id = (long)Num(body, "id");
                Ticket t;
                if (id > 0)
                {
                    t = Load(db, id);
                    if (t.IsClosed) throw new PosError(409, "Adisyon kapanmış.");
                    int clientVer = (int)Num(body, "version");
                    // A client version of 0 or missing skips the conflict check. Any other value
                    // must equal the stored Version, which Store raises on every save.
                    if (clientVer > 0 && clientVer != t.Version) throw new PosError(409, "Bu adisyon başka bir cihazda değiştirildi. Yeniden açın.");
                }
                else
                {
                    // For a new ticket the department comes from the body, then the session, and
                    // finally the first department by sort. The ticket type falls back to the
                    // department's default.
                    long deptId = (long)Num(body, "departmentId");
                    if (deptId == 0) deptId = s.DepartmentId;
                    var dept = db.Get("SELECT id,ticket_type_id FROM departments WHERE id=?", deptId) ?? db.Get("SELECT id,ticket_type_id FROM departments ORDER BY sort LIMIT 1");
                    long type = (long)Num(body, "ticketTypeId");
                    if (type == 0) type = L(dept["ticket_type_id"]);
                    t = new Ticket { DepartmentId = L(dept["id"]), TypeId = type, Date = Schema.Now(), CreatedBy = s.UserName, WpId = OpenWorkPeriod(db) };
                    t.SetState("Status", "Unpaid");
                }

                Apply(db, s, t, J.LL(J.Get(body, "ops")));

                // gönderilmemiş siparişleri kilitle + sıra no ver
                var unsent = t.Orders.Where(o => !o.Locked).ToList();
                if (unsent.Count > 0)
                {
                    int num = t.Orders.Count == 0 ? 1 : t.Orders.Max(o => o.OrderNumber) + 1;
                    foreach (var o in unsent) { o.Locked = true; o.OrderNumber = num; o.SetState("Status", "Submitted", ""); }
                    t.LastOrderDate = Schema.Now();
                    // Clearing "Hesap" means a ticket that had its bill requested needs a fresh
                    // request after new orders.
                    t.SetState("Hesap", "");      // yeni sipariş: hesap tekrar istenmeli
                }
                t.LastUser = s.UserName;

                // A ticket left with no orders is never stored. A new one is just reported as
                // empty. A saved one is deleted along with its child rows unless it has payments.
                if (t.Orders.Count == 0)
                {
                    if (t.Id == 0) return J.Obj("empty", true);   // boş adisyon kaydedilmez
                    if (t.Payments.Count > 0) throw new PosError(400, "Ödemesi olan adisyonun tüm siparişleri silinemez.");
                    db.Run("DELETE FROM orders WHERE ticket_id=?", t.Id);
                    db.Run("DELETE FROM ticket_entities WHERE ticket_id=?", t.Id);
                    db.Run("DELETE FROM calculations WHERE ticket_id=?", t.Id);
                    db.Run("DELETE FROM tickets WHERE id=?", t.Id);
                    Audit(db, s, "Adisyon silindi", "#" + t.Number);
                    return J.Obj("deleted", true);
                }
                // A ticket number is drawn from the sequence only when the ticket is first stored.
                if (t.Id == 0) t.Number = db.NextSeq("ticket");
                Store(db, t);
                return ToJson(t);
            });
        }

        /// <summary>
        /// Records payments against an open ticket and closes it once the balance is covered. Any
        /// ops in the same body are applied first so that payment uses their totals.
        /// </summary>
        public static Dictionary<string, object> Pay(Session s, long id, Dictionary<string, object> body)
        {
            var db = s.T;
            return db.Tx(() =>
            {
                var t = Load(db, id);
                if (t.IsClosed) throw new PosError(409, "Adisyon zaten kapalı.");
                int clientVer = (int)Num(body, "version");
                if (clientVer > 0 && clientVer != t.Version) throw new PosError(409, "Bu adisyon başka bir cihazda değiştirildi. Yeniden açın.");
                var pendingOps = J.LL(J.Get(body, "ops"));
                if (pendingOps.Count > 0) Apply(db, s, t, pendingOps);      // ödeme öncesi aynı isteğin ops kısmını uygula
                Recalc(t);

                double change = 0;
                foreach (var pO in J.LL(J.Get(body, "payments")))
                {
                    // The pay permission is checked only when the body contains at least one
                    // payment.
                    s.Need("pay", "ödeme alma");
                    var p = J.DD(pO);
                    var row = db.Get("SELECT * FROM payment_types WHERE id=? AND active=1", (long)Num(p, "typeId"));
                    if (row == null) throw new PosError(400, "Ödeme tipi bulunamadı.");
                    // Account-type payments need an entity on the ticket whose type name equals
                    // the customer type name in the code.
                    if (L(row["account_entity"]) == 1 && !t.Entities.Any(e => e.TypeName == "Müşteriler"))
                        throw new PosError(400, "\"" + S(row["name"]) + "\" için adisyona müşteri seçilmeli.");
                    double amount = R2(Num(p, "amount"));
                    // Non-positive amounts are skipped. Once nothing remains, later payments are
                    // ignored.
                    if (amount <= 0) continue;
                    // Recalculates before each payment because the previous iteration added one.
                    Recalc(t);
                    if (t.Remaining <= 0) break;
                    // Only the remaining balance is recorded. Cash may exceed it and the excess
                    // becomes change: with 87.50 remaining, cash 100 gives Amount 87.50, Tendered
                    // 100 and change 12.50. The same 100 on a non-cash type is rejected.
                    double applied = Math.Min(amount, t.Remaining);
                    if (amount > t.Remaining && L(row["is_cash"]) != 1)
                        throw new PosError(400, S(row["name"]) + " ile kalan tutardan fazla ödeme alınamaz.");
                    change += R2(amount - applied);
                    t.Payments.Add(new TPay { TypeId = L(row["id"]), Name = S(row["name"]), Amount = R2(applied), Tendered = amount, Date = Schema.Now(), User = s.UserName });
                    t.LastPaymentDate = Schema.Now();
                }
                Recalc(t);
                t.LastUser = s.UserName;
                // 0.004 absorbs rounding leftovers below half a cent. A ticket with no orders is
                // never closed here.
                if (t.Remaining <= 0.004 && t.Orders.Count > 0)
                {
                    // kilitlenmemiş siparişler kilitlenir
                    int num = Math.Max(1, t.Orders.Max(y => y.OrderNumber) + 1);
                    foreach (var o in t.Orders.Where(o => !o.Locked)) { o.Locked = true; o.OrderNumber = num; o.SetState("Status", "Submitted", ""); }
                    t.IsClosed = true; t.ClosedAt = Schema.Now();
                    t.SetState("Status", "Paid"); t.SetState("Hesap", "");
                }
                Store(db, t);
                var res = ToJson(t);
                // Change belongs only to this response and is not stored with the ticket.
                res["change"] = R2(change);
                return res;
            });
        }

        /// <summary>"Hesap İste": yalnızca adisyonun "Hesap" durumunu ayarlar ya da temizler.</summary>
        public static Dictionary<string, object> BillRequest(Session s, long id, bool on)
        {
            // Sets or clears the "Hesap" state that ScreenState reports as "bill". Store raises
            // Version, so other devices holding the older version get a conflict on their next
            // save.
            var db = s.T;
            return db.Tx(() =>
            {
                var t = Load(db, id);
                if (t.IsClosed) throw new PosError(409, "Adisyon kapalı.");
                t.SetState("Hesap", on ? "İstendi" : "");
                t.LastUser = s.UserName;
                Store(db, t);
                return ToJson(t);
            });
        }

        /// <summary>Adisyon birleştirme. İlk seçilen ana adisyondur; diğerlerinin
        /// siparişleri ve ödemeleri ona aktarılır, eskileri silinir.</summary>
        public static Dictionary<string, object> Merge(Session s, List<long> ids)
        {
            // The permission and the count check run before the transaction starts.
            s.Need("merge", "adisyon birleştirme");
            var db = s.T;
            if (ids.Count < 2) throw new PosError(400, "En az iki adisyon seçin.");
            return db.Tx(() =>
            {
                // Every ticket must load, so an unknown id fails with 404 before anything moves.
                var ts = ids.Select(i => Load(db, i)).ToList();
                if (ts.Any(x => x.IsClosed)) throw new PosError(409, "Kapalı adisyon birleştirilemez.");
                var keep = ts[0];
                // Orders and payments are moved to the first ticket by SQL. The other tickets'
                // entities and calculations are discarded, and their rows deleted.
                foreach (var other in ts.Skip(1))
                {
                    db.Run("UPDATE orders SET ticket_id=? WHERE ticket_id=?", keep.Id, other.Id);
                    db.Run("UPDATE payments SET ticket_id=? WHERE ticket_id=?", keep.Id, other.Id);
                    db.Run("DELETE FROM ticket_entities WHERE ticket_id=?", other.Id);
                    db.Run("DELETE FROM calculations WHERE ticket_id=?", other.Id);
                    db.Run("DELETE FROM tickets WHERE id=?", other.Id);
                }
                // Reloads the target so the moved rows are part of it. Store then recalculates the
                // totals using the target's own calculations and bumps its version.
                var t = Load(db, keep.Id);
                t.LastUser = s.UserName;
                Store(db, t);
                Audit(db, s, "Adisyon birleştirildi", string.Join(",", ts.Select(x => "#" + x.Number)));
                return ToJson(t);
            });
        }

        /// <summary>Adisyon iptali: t.states Status = Cancelled.
        /// Ödemesi olan adisyon iptal edilemez.</summary>
        public static Dictionary<string, object> CancelTicket(Session s, long id, string reason)
        {
            // Voids and closes a ticket that has no payments, keeping the orders for the record.
            s.Need("cancel_ticket", "adisyon iptali");
            var db = s.T;
            return db.Tx(() =>
            {
                var t = Load(db, id);
                if (t.Payments.Count > 0) throw new PosError(400, "Ödemesi olan adisyon iptal edilemez.");
                // Each order is excluded from price and inventory and tagged Void with the reason,
                // so Store's Recalc brings the totals down to any remaining calculations.
                foreach (var o in t.Orders) { o.CalculatePrice = false; o.DecreaseInventory = false; o.SetState("GStatus", "Void", reason); }
                t.IsClosed = true; t.ClosedAt = Schema.Now();
                t.SetState("Status", "Cancelled");
                t.LastUser = s.UserName;
                Store(db, t);
                Audit(db, s, "Adisyon iptal", "#" + t.Number + " " + reason);
                return ToJson(t);
            });
        }

        /// <summary>
        /// Writes one audit row stamped with the current time and the session user.
        /// </summary>
        public static void Audit(TenantDb db, Session s, string action, string detail)
        {
            db.Run("INSERT INTO audit(date,user,action,detail) VALUES(?,?,?,?)", Schema.Now(), s.UserName, action, detail);
        }

        /// <summary>EntityScreen görünümü: kendi listesi varsa (screen_entities) o, yoksa tipin varlıkları (durum filtresi varsa yalnız açık adisyonlu olanlar)</summary>
        public static List<object> ScreenState(TenantDb db, long screenId)
        {
            // Uses the entities listed for the screen, if any. Inactive ones are filtered out of
            // the result.
            var list = db.All(
                "SELECT e.id, e.name FROM screen_entities se JOIN entities e ON e.id=se.entity_id WHERE se.screen_id=? AND e.active=1 ORDER BY se.sort, e.name", screenId);
            var extraCnt = db.Get("SELECT COUNT(*) AS n FROM screen_entities WHERE screen_id=?", screenId);
            // Falls back to the screen's entity type only when the screen has no listed rows at
            // all. A screen whose listed entities are all inactive stays empty.
            if (list.Count == 0 && L(extraCnt["n"]) == 0)
            {
                var sc = db.Get("SELECT type_id, IFNULL(state_filter,'') AS sf FROM entity_screens WHERE id=?", screenId);
                if (sc != null && L(sc["type_id"]) > 0)
                    list = S(sc["sf"]).Length > 0
                        ? db.All("SELECT DISTINCT e.id, e.name FROM entities e JOIN ticket_entities te ON te.entity_id=e.id JOIN tickets t ON t.id=te.ticket_id WHERE e.type_id=? AND e.active=1 AND t.is_closed=0 ORDER BY e.name", sc["type_id"])
                        : db.All("SELECT id, name FROM entities WHERE type_id=? AND active=1 ORDER BY name LIMIT 300", sc["type_id"]);
            }
            // "0" keeps the IN lists below syntactically valid when no entity was found.
            string ids = list.Count == 0 ? "0" : string.Join(",", list.Select(r => L(r["id"])));
            var tickets = db.All("SELECT te.entity_id, t.id, t.number, t.remaining, t.total, t.date, t.last_order_date, t.last_modified_user, t.states " +
                "FROM ticket_entities te JOIN tickets t ON t.id=te.ticket_id WHERE t.is_closed=0 AND te.entity_id IN (" + ids + ")");
            // Groups open tickets by entity. One entity can have several open tickets.
            var byE = tickets.GroupBy(x => L(x["entity_id"])).ToDictionary(g => g.Key, g => g.ToList());
            // The entity's own Status state and its color, keeping the first row per entity.
            var custom = db.All("SELECT es.entity_id, es.state, s.color FROM entity_states es LEFT JOIN states s ON s.name=es.state " +
                                "WHERE es.state_name='Status' AND es.entity_id IN (" + ids + ")")
                           .GroupBy(x => L(x["entity_id"])).ToDictionary(g => g.Key, g => g.First());
            return list.Select(r =>
            {
                List<Dictionary<string, object>> ts;
                byE.TryGetValue(L(r["id"]), out ts);
                var e = J.Obj("id", L(r["id"]), "name", S(r["name"]));
                Dictionary<string, object> ce;
                if (custom.TryGetValue(L(r["id"]), out ce)) { e["estate"] = S(ce["state"]); e["ecolor"] = S(ce["color"]); }
                if (ts != null)
                {
                    // An entity is "bill" when the raw states JSON of any of its open tickets
                    // contains the quoted "Hesap" key. Otherwise it is "busy".
                    bool bill = ts.Any(x => S(x["states"]).Contains("\"Hesap\""));
                    e["state"] = bill ? "bill" : "busy";
                    e["tickets"] = ts.Select(x => J.Obj("id", L(x["id"]), "number", L(x["number"]), "remaining", D(x["remaining"]),
                        "date", S(x["date"]), "lastOrder", S(x["last_order_date"]), "user", S(x["last_modified_user"]))).ToList();
                    // Remaining adds up the balances of all open tickets on the entity, and
                    // "since" is the smallest date string among them.
                    e["remaining"] = R2(ts.Sum(x => D(x["remaining"])));
                    e["since"] = ts.Min(x => S(x["date"]));
                }
                else e["state"] = "free";
                return (object)e;
            }).ToList();
        }

        public static List<object> OpenTickets(TenantDb db, long typeId)
        {
            // Loads the entities of every open ticket in one query, keyed by ticket id, so tickets
            // need no per-row lookup.
            var ents = db.All("SELECT te.ticket_id, te.name, et.name AS tn FROM ticket_entities te JOIN tickets t ON t.id=te.ticket_id LEFT JOIN entity_types et ON et.id=te.type_id WHERE t.is_closed=0")
                         .GroupBy(x => L(x["ticket_id"])).ToDictionary(g => g.Key, g => g.ToList());
            // A positive typeId limits the list to that ticket type. Tickets are listed newest
            // first, and a ticket without entities gets an empty list.
            return db.All("SELECT t.*, tt.name AS type_name FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id WHERE t.is_closed=0" + (typeId > 0 ? " AND t.ticket_type_id=" + typeId : "") + " ORDER BY t.id DESC")
                .Select(t =>
                {
                    List<Dictionary<string, object>> ens;
                    ents.TryGetValue(L(t["id"]), out ens);
                    return (object)J.Obj("id", L(t["id"]), "number", L(t["number"]), "typeName", S(t["type_name"]), "date", S(t["date"]),
                    "remaining", D(t["remaining"]), "total", D(t["total"]), "user", S(t["last_modified_user"]), "note", S(t["note"]),
                    "entities", (ens ?? new List<Dictionary<string, object>>()).Select(x => (object)J.Obj("type", S(x["tn"]), "name", S(x["name"]))).ToList());
                }).ToList();
        }
    }
}
