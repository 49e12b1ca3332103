/*
 * Tests rule and calculation logic both in-process and over HTTP. Adisyon.Recalc runs directly on
 * an in-memory Ticket. Rule constraints are written into samba_cfg and fired with Kural.Fire after
 * the tenant's cached rules are invalidated. Expr.Eval is checked on valid and malformed text, and
 * the last test builds actions and rules over HTTP and runs them through terminal commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;
using WebPos;
using Xunit;
using static Sunucu;

// İşlerin dayandığı kurallar: adisyon toplamları, kural koşulları, ifade motoru, kural eylemleri.
[Collection("sunucu")]
public class KuralTests
{
    readonly Sunucu S;
    public KuralTests(Sunucu s) { S = s; }

    /// <summary>
    /// Builds an order with only price and quantity set; all other fields keep their defaults.
    /// </summary>
    static TOrder Sip(double price, double qty = 1) { return new TOrder { Price = price, Qty = qty }; }

    [Fact]
    public void Recalc_EtiketIkramIadeVeHesaplamalar()
    {
        var t = new Ticket();
        var a = Sip(100, 2); a.Tags.Add(new TagV { Price = 10, Qty = 2 });        // (100 + 20) x 2 = 240
        var gift = Sip(50); gift.CalculatePrice = false;                         // ikram: toplama girmez
        var v = Sip(30); v.CalculatePrice = false; v.DecreaseInventory = false;  // iade
        t.Orders.AddRange(new[] { a, gift, v });
        Adisyon.Recalc(t);
        Assert.Equal(240, t.PlainSum); Assert.Equal(240, t.Sum);

        t.Calcs.Add(new TCalc { Method = 0, Amount = 10, Decrease = true, Sort = 1 });       // %10 iskonto: -24
        t.Calcs.Add(new TCalc { Method = 1, Amount = 10, Sort = 2 });                        // ara toplamın %10'u: +21.6
        t.Calcs.Add(new TCalc { Method = 2, Amount = 5, Sort = 3 });                         // sabit +5
        Adisyon.Recalc(t);
        // Calcs run in Sort order. Method 0 takes 10% of 240, giving -24. Method 1 takes 10% of
        // the running 216, giving 21.6. Method 2 adds 5. So 240 - 24 + 21.6 + 5 = 242.6.
        Assert.Equal(new[] { -24, 21.6, 5 }, t.Calcs.Select(c => c.CalcAmount));
        Assert.Equal(242.6, t.Sum);

        t.Calcs.Clear();
        t.Calcs.Add(new TCalc { Method = 0, Amount = 10, UsePlain = true });                 // iade hariç, ikram dahil: 290
        Adisyon.Recalc(t);
        // UsePlain puts the gift into the base: 240 + 50 = 290, and 10% of that is 29.
        Assert.Equal(29, t.Calcs[0].CalcAmount);

        t.Calcs.Clear();
        t.Calcs.Add(new TCalc { Method = 4, Amount = -5, Decrease = true });                 // 5'e aşağı yuvarla
        t.Orders[0].Price = 101; Adisyon.Recalc(t);                                          // 242 -> 240
        Assert.Equal(240, t.Sum);
        // With the price now 101, the order gives (101 + 20) x 2 = 242, and method 3 brings the
        // total to its 200 target.
        t.Calcs.Add(new TCalc { Method = 3, Amount = 200, Decrease = true, Sort = 1 });      // tutarı tamamla
        Adisyon.Recalc(t);
        Assert.Equal(200, t.Sum);

        t.Calcs.Clear();
        t.Calcs.Add(new TCalc { Method = 0, Amount = 0 });                                   // tutarsız hesaplama düşer
        t.Payments.Add(new TPay { Amount = 100 });
        Adisyon.Recalc(t);
        // The zero-amount calc is removed, so Remaining is Sum 242 minus the 100 payment.
        Assert.Empty(t.Calcs); Assert.Equal(142, t.Remaining);
    }

    /// <summary>
    /// Writes a rule row directly into samba_cfg and reads lor as left, operator, right triples. A
    /// trailing partial triple is ignored, and no triples gives an empty constraint list.
    /// </summary>
    static void Kural(TenantDb db, long id, string evt, int match, params string[] lor)
    {
        var cons = new List<object>();
        for (int i = 0; i + 2 < lor.Length; i += 3) cons.Add(O("L", lor[i], "O", lor[i + 1], "R", lor[i + 2]));
        db.Upsert("samba_cfg", new[] { "tbl", "id" }, new[] { "tbl", "id", "data" }, "AppRules", id,
            J.Str(O("Id", id, "Name", "k" + id, "EventName", evt, "RuleConstraints", J.Str(cons), "ConstraintMatch", match)));
    }

    [Fact]
    public void Kural_KosullarVeEslesmeTurleri()
    {
        Tenants.Create("kosul", "Koşul", false);
        var db = Tenants.Open("kosul");
        Kural(db, 1, "E", 0, "Masa", "Equal", "A", "Masa", "Equal", "B", "Tutar", "Greater", "10");   // aynı sol: VEYA, farklı: VE
        Kural(db, 2, "E", 1, "Masa", "Equal", "Z", "Tutar", "Less", "5");                            // Any
        Kural(db, 3, "E", 2, "Masa", "Equal", "B", "Tutar", "Greater", "10");                        // All
        Kural(db, 4, "E", 3, "Masa", "Equal", "B", "Tutar", "Greater", "10");                        // NotAll
        Kural(db, 5, "E", 4, "Masa", "Contains", "Z", "Not", "IsNotNull", "");                       // None
        Kural(db, 6, "E", 0, "Not", "Matches", "^a+$", "Masa", "Starts", "B");
        Kural(db, 7, "E", 0, "Not", "Matches", "(", "Masa", "NotEquals", "B");                      // bozuk düzenli ifade: eşleşmez
        Kural(db, 8, "Başka", 0);
        Kural(db, 10, "F", 0, "TicketTag:Yok", "IsNull", "");                                       // atanmamış etiket boş sayılır
        // Rule 9 holds unparsable constraint text, and none of the expected logs include it.
        db.Upsert("samba_cfg", new[] { "tbl", "id" }, new[] { "tbl", "id", "data" }, "AppRules", 9L, J.Str(O("Id", 9, "Name", "k9", "EventName", "E", "RuleConstraints", "[bozuk")));
        // Clears the tenant's cached rules so that Fire sees the rows written directly above.
        WebPos.Kural.Invalidate("kosul");
        Func<object, object, string, List<string>> fire = (masa, tutar, not) =>
        {
            var c = new RuleCtx { Db = db };
            // Fire adds one "kural: name" log entry for each rule that matches.
            WebPos.Kural.Fire(c, "E", O("Masa", masa, "Tutar", tutar, "Not", not));
            return c.Log.Select(x => x.Replace("kural: ", "")).ToList();
        };
        // B, 12, aaa: k1 matches through B and 12 > 10, k3 because all hold, and k6 through ^a+$
        // and Starts B. k4 fails because all hold, k5 because Not is set, and k7 because the
        // pattern "(" is invalid.
        Assert.Equal(new[] { "k1", "k3", "k6" }, fire("B", 12m, "aaa"));
        // C, 3, empty: k2 matches through 3 < 5, k4 because not all hold, and k5 because neither
        // holds; the empty Not counts as null.
        Assert.Equal(new[] { "k2", "k4", "k5" }, fire("C", 3m, ""));
        // A, 3, x: k1 fails because the amount condition is ANDed with the ORed Masa conditions.
        Assert.Equal(new[] { "k2", "k4" }, fire("A", 3m, "x"));
        var cf = new RuleCtx { Db = db };
        WebPos.Kural.Fire(cf, "F", null);
        Assert.Equal(new[] { "kural: k10" }, cf.Log);
        // ConstraintValues gathers the distinct right-hand values for a left name across one
        // event's rules; rule 8 has no constraints.
        Assert.Empty(WebPos.Kural.ConstraintValues(db, "Başka", "Masa"));
        Assert.Equal(new[] { "A", "B", "Z" }, WebPos.Kural.ConstraintValues(db, "E", "Masa"));
    }

    [Fact]
    public void Expr_IyiVeBozukIfadeler()
    {
        bool ok;
        Assert.Equal(7.0, Expr.Eval("1 + 2 * 3", out ok)); Assert.True(ok);
        // '10' > '9' is true, so numeric strings compare as numbers.
        Assert.Equal(true, Expr.Eval("'10' > '9' && !(2 == 3)", out ok));
        // With a string operand, + concatenates.
        Assert.Equal("12", Expr.Eval("'1' + 2", out ok));
        // The ternary groups to the right, and null == '' is true, so the result is 'b'.
        Assert.Equal("b", Expr.Eval("false ? 'a' : null == '' ? 'b' : 'c'", out ok));
        Assert.Equal(-5.0, Expr.Eval("-'5'", out ok));
        Assert.Null(Expr.Eval("null", out ok)); Assert.True(ok);
        // Each malformed input, from extra tokens to an unterminated string or an incomplete
        // ternary, yields null with ok false.
        foreach (var bad in new[] { "1 2", "'açık", "a.b", "2.", "(1", "1 +", "#", "1 ? 2" })
        {
            Assert.Null(Expr.Eval(bad, out ok)); Assert.False(ok);
        }
        // 0.0 and the empty string are falsy, while the string "0" is truthy.
        Assert.False(Expr.Truthy(0.0)); Assert.False(Expr.Truthy("")); Assert.True(Expr.Truthy("0"));
    }

    [Fact]
    public void KuralEylemleri_OdemeIptaliKomutDegeriHesaplamaSilme()
    {
        // Tenant created without the flag; the test adds its own items, portions and calc type.
        string c = "eylem", tok = S.Isletme(c);
        Func<string, object, long> kaydet = (tb, row) => (long)J.Num(S.Ok(S.Post("/api/admin/save", O("table", tb, "row", row), tok)), "id");
        long cay = kaydet("menu_items", O("name", "Çay", "group_code", "İçecek")); kaydet("portions", O("menu_item_id", cay, "name", "Normal", "price", 20));
        long kola = kaydet("menu_items", O("name", "Kola", "group_code", "İçecek")); kaydet("portions", O("menu_item_id", kola, "name", "Normal", "price", 50));
        long ct = kaydet("calc_types", O("name", "Servis Net", "method", 0, "amount", 10, "use_plain_sum", 1, "toggle", 1));
        // Saves an AppActions row whose Parameter is the dictionary turned into a JSON list of
        // Key/Value pairs, and returns the new id.
        Func<string, string, object, long> eylem = (ad, tip, ps) => (long)J.Num(S.Ok(S.Post("/api/admin/cfg/save", O("tbl", "AppActions", "row",
            O("Name", ad, "ActionType", tip, "Parameter", J.Str(J.DD(ps).Select(kv => (object)O("Key", kv.Key, "Value", kv.Value)).ToList()))), tok)), "id");
        Func<string, long[], string, object> zincir = (ad, acts, pv) => acts.Select(a => (object)O("AppActionId", a, "ParameterValues", pv)).ToArray();
        // Saves an AutomationCommandExecuted rule whose first constraint matches the command name,
        // followed by any extra constraints given.
        Action<string, string, long[], string, object[]> kural2 = (ad, komut, acts, pv, kons) => S.Ok(S.Post("/api/admin/rule/save", O("rule", O("Name", ad, "EventName", "AutomationCommandExecuted",
            "RuleConstraints", J.Str(new List<object> { O("L", "AutomationCommandName", "O", "Equal", "R", komut) }.Concat(kons).ToList())),
            "containers", zincir(ad, acts, pv), "map", O()), tok));
        kural2("İptal", "Ödeme İptal", new[] { eylem("İptal Et", "CancelTicketPayments", O()) }, "", new object[0]);
        // Dış runs the İç command and passes its Deger=7 as the command value; İç fires only when
        // Value equals 7.
        kural2("Dış", "Dış", new[] { eylem("Komut", "ExecuteAutomationCommand", O("AutomationCommandName", "İç", "Command Value", "[:Deger]")) }, "Deger=7", new object[0]);
        kural2("İç", "İç", new[] { eylem("Not", "ChangeTicketProperties", O("TicketNote", "iç çalıştı")) }, "", new object[] { O("L", "Value", "O", "Equal", "R", "7") });
        kural2("Servis", "Servis", new[] { eylem("Servis Ekle", "UpdateTicketCalculation", O("CalculationType", "Servis Net")) }, "", new object[0]);
        // The order is unlocked before CancelOrders removes it, then the ticket is closed; with no
        // orders left the ticket is deleted.
        kural2("Sil", "Sil", new[] { eylem("Aç", "UpdateOrder", O("Locked", "False")), eylem("Sil", "CancelOrders", O()), eylem("Kapat", "CloseActiveTicket", O()) }, "", new object[0]);

        var r = S.Ok(S.Post("/api/terminal/open", O("ops", Ops(O("op", "add", "menuItemId", cay))), tok));
        string d = J.S(r, "draftId");
        // Pays 5 against the 20 drink, which leaves a partial payment on an open ticket.
        long tid = (long)J.Num(S.Ok(S.Post("/api/terminal/pay", O("draftId", d, "payments", Ops(O("typeId", 1, "amount", 5))), tok)), "id");
        // The cancel-payments action clears that payment, and it stays cleared after close.
        Assert.Equal(0, J.Num(S.Ok(S.Post("/api/terminal/command", O("draftId", d, "name", "Ödeme İptal"), tok)), "paid"));
        S.Ok(S.Post("/api/terminal/close", O("draftId", d), tok));
        Assert.Equal(0, J.Num(S.Ok(S.Get("/api/ticket?id=" + tid, tok)), "paid"));

        d = J.S(S.Ok(S.Post("/api/terminal/open", O("ticketId", tid), tok)), "draftId");
        Assert.Equal("iç çalıştı", S.Ok(S.Post("/api/terminal/command", O("draftId", d, "name", "Dış"), tok))["note"]);
        S.Ok(S.Post("/api/terminal/op", O("draftId", d, "ops", Ops(O("op", "add", "menuItemId", kola, "tmp", "g"), O("op", "gift", "tmp", "g"))), tok));
        // Records the sum after adding the calc by hand, then removes the calc, so the Servis
        // command must rebuild the same total.
        double op = J.Num(S.Ok(S.Post("/api/terminal/op", O("draftId", d, "ops", Ops(O("op", "calc", "typeId", ct))), tok)), "sum");
        S.Ok(S.Post("/api/terminal/op", O("draftId", d, "ops", Ops(O("op", "calc", "typeId", ct, "remove", true))), tok));
        Assert.Equal(op, J.Num(S.Ok(S.Post("/api/terminal/command", O("draftId", d, "name", "Servis"), tok)), "sum"));
        S.Ok(S.Post("/api/terminal/discard", O("draftId", d), tok));

        r = S.Ok(S.Post("/api/terminal/open", O("ticketId", tid), tok));
        // Selected orders are identified by "i" plus the order id.
        var sil = S.Ok(S.Post("/api/terminal/command", O("draftId", r["draftId"], "name", "Sil", "selected", Ops("i" + J.Num(J.LL(r["orders"]).Select(J.DD).First(), "id"))), tok));
        // With its only order removed, the ticket is deleted and its id is returned.
        Assert.Equal(true, sil["deleted"]); Assert.Equal((double)tid, J.Num(sil, "id"));
        Assert.Equal(404, S.Get("/api/ticket?id=" + tid, tok).Status);

        // toplu komutta ödeme isteyen adisyon, önceki adisyonların kural kayıtlarını da döndürür
        kural2("Öde Not", "Öde", new[] { eylem("Öde Not", "ChangeTicketProperties", O("TicketNote", "öde")) }, "", new object[0]);
        // This payment rule fires only when the total exceeds 30, which holds for the 50 Kola
        // ticket but not for the 20 Çay ticket.
        kural2("Öde", "Öde", new[] { eylem("Ödeme", "DisplayPaymentScreen", O()) }, "", new object[] { O("L", "TicketTotal", "O", "Greater", "R", "30") });
        Func<long, object> kapali = mi => J.Num(S.Ok(S.Post("/api/terminal/close", O("draftId", S.Ok(S.Post("/api/terminal/open", O("ops", Ops(O("op", "add", "menuItemId", mi))), tok))["draftId"]), tok)), "id");
        var ode = S.Ok(S.Post("/api/terminal/command-tickets", O("ticketIds", Ops(kapali(cay), kapali(kola)), "name", "Öde"), tok));
        // Three entries: the note rule on both tickets plus the payment rule on the second.
        Assert.Equal(true, ode["open"]); Assert.Equal(3, J.LL(ode["ruleLog"]).Count);
    }
}
