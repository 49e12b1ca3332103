/*
 * xUnit tests that share one running server through the "sunucu" collection. They drive the
 * transfer tool as an external process and the server's import, export, backup restore, custom
 * report, dashboard and rule endpoints over HTTP. Most tests create their own tenant, log in, then
 * check both the API responses and the tenant database opened directly through Tenants. The
 * package fixture is read from paket.json next to the test binaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Alfa;
using WebPos;
using Xunit;
using static Sunucu;

// Aktarım aracı, içe/dışa aktarma, geri yükleme, özel raporlar ve pano.
[Collection("sunucu")]
public class AktarmaTests
{
    readonly Sunucu S;
    public AktarmaTests(Sunucu s) { S = s; }
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The package is re-read on every call, so a test can modify its copy without affecting other
    /// tests.
    /// </summary>
    static Dictionary<string, object> Paket() { return J.DD(J.Parse(File.ReadAllText(Path.Combine(Dir, "paket.json")))); }

    /// <summary>
    /// Runs the tool under mono in the test directory and returns its standard output once it
    /// exits. A PIN, when given, is passed through the EPOS_PIN environment variable.
    /// </summary>
    static string Arac(string args, string pin = null)
    {
        var si = new ProcessStartInfo("mono", "VelreNex.exe " + args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Dir };
        if (pin != null) si.EnvironmentVariables["EPOS_PIN"] = pin;
        using (var p = Process.Start(si)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
    }

    [Fact]
    public void JsonPaketiDosyaya()
    {
        string a = Path.GetTempFileName(), b = Path.GetTempFileName();
        // Both output files are written from the same package, the second with the customer
        // switch.
        Assert.Contains("Dosyaya yazıldı", Arac("/json:paket.json /sessiz /dosya:" + a));
        Arac("/json:paket.json /sessiz /musteriler /dosya:" + b);
        var kaynak = J.DD(Paket()["tables"]);
        var t1 = J.DD(J.DD(J.Parse(File.ReadAllText(a)))["tables"]);
        var t2 = J.DD(J.DD(J.Parse(File.ReadAllText(b)))["tables"]);
        // The written package keeps every table key of the source package.
        Assert.Equal(kaynak.Keys.OrderBy(x => x), t1.Keys.OrderBy(x => x));
        // Without the customer switch, three entities are written in this order; with it, four are
        // written.
        Assert.Equal(new[] { "M1", "M2", "Kurye Ali" }, L(t1["Entities"]).Select(e => J.S(e, "Name")));
        Assert.Equal(3, J.LL(t1["EntityScreenItems"]).Count);
        Assert.Equal(4, J.LL(t2["Entities"]).Count);
        // Tables whose names do not start with "Entit" pass through with unchanged row counts.
        Assert.All(kaynak.Keys.Where(k => !k.StartsWith("Entit")), k => Assert.Equal(J.LL(kaynak[k]).Count, J.LL(t1[k]).Count));
    }

    [Fact]
    public void SunucuyaGonderme()
    {
        // The tenant must exist before the tool posts the package to it.
        Tenants.Create("aktar", "Aktar", false);
        string o = Arac("/json:paket.json /sessiz /adres:http://127.0.0.1:" + S.Port + " /isletme:aktar", "1234");
        Assert.Contains("AKTARILDI", o);
        Assert.Contains("Geçmiş adisyon", o);
        string tok = S.Login("aktar", "9999");
        var b = S.Ok(S.Get("/api/bootstrap", tok));
        var items = J.DD(b["menus"]).Values.SelectMany(m => L(J.DD(m)["categories"])).SelectMany(c => L(c["items"])).ToList();
        Assert.Equal(new[] { "Lahmacun", "Ayran" }, items.Select(i => J.S(i, "name")));
        // The first item's first portion carries price 100 under the price key "Paket".
        Assert.Equal(100, J.Num(J.DD(L(items[0]["portions"])[0]["prices"]), "Paket"));
        var ekran = L(b["screens"]).First(x => J.S(x, "name") == "İç Salon");
        Assert.Equal(new[] { "M1", "M2" }, L(S.Ok(S.Get("/api/screen?id=" + J.Num(ekran, "id"), tok))["items"]).Select(x => J.S(x, "name")));
        // The customer list screen from the package is not imported as a screen.
        Assert.DoesNotContain(L(b["screens"]), x => J.S(x, "name") == "Müşteri Listesi");
        // içe aktaran yöneticinin PIN'i korunur
        Assert.Equal("Yönetici (MimeroPOS)", J.S(J.DD(S.Ok(S.Post("/api/login", O("tenant", "aktar", "pin", "1234"), null))["me"]), "name"));
        Assert.Equal("Garson Can", J.S(J.DD(S.Ok(S.Post("/api/login", O("tenant", "aktar", "pin", "3333"), null))["me"]), "name"));
        // The calculation type is read back straight from the tenant database.
        Assert.Equal("İskonto %10", Tenants.Open("aktar").Get("SELECT name FROM calculations")["name"]);
    }

    [Fact]
    public void YedekDosyasiDenetimleri()
    {
        string txt = Path.GetTempFileName(), zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        // Two empty .bak entries make the "exactly one backup" check fail.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) { z.CreateEntry("a.bak"); z.CreateEntry("b.bak"); }
        // Each invalid input makes the tool print a distinct error: a missing backup path, a temp
        // file that is not a .bak, the two-entry zip, and a missing JSON package.
        Assert.Contains("SambaPOS yedek dosyası bulunamadı", Arac("/bak:/yok/yedek.bak /sunucu:x /veritabani:y /sessiz"));
        Assert.Contains("Yalnızca SQL Server .bak", Arac("/bak:" + txt + " /sunucu:x /veritabani:y /sessiz"));
        Assert.Contains("tam olarak bir .bak", Arac("/zip:" + zip + " /sunucu:x /veritabani:y /sessiz"));
        Assert.Contains("Aktarım JSON dosyası bulunamadı", Arac("/json:/yok/paket.json /sessiz"));
    }

    [Fact]
    public void DisaAktarGeriAlVeGecmis()
    {
        string c = "yedek", tok = S.Isletme(c);
        S.Ok(S.Post("/api/admin/automation/template", O("name", "hesapyaz"), tok));
        S.Ok(S.Post("/api/admin/import", O("package", Paket()), tok));
        // Importing the same package a second time answers 409.
        Assert.Equal(409, S.Post("/api/admin/import", O("package", Paket()), tok).Status);
        tok = S.Login(c, "1234");
        var ex = S.Ok(S.Get("/api/admin/export", tok));
        Assert.Equal("ensaripos-v1", ex["format"]);
        S.Ok(S.Post("/api/admin/save", O("table", "menu_items", "row", O("name", "Sonradan")), tok));
        // Ayran is removed from the exported menu rows before re-import, and "Sonradan" was added
        // after the export, so the re-import leaves only Lahmacun.
        J.DD(ex["tables"])["menu_items"] = L(J.DD(ex["tables"])["menu_items"]).Where(m => J.S(m, "name") != "Ayran").Cast<object>().ToList();
        S.Ok(S.Post("/api/admin/import", O("package", ex), tok));
        tok = S.Login(c, "1234");
        var db = Tenants.Open(c);
        Func<string> menu = () => string.Join(",", db.All("SELECT name FROM menu_items ORDER BY id").Select(r => r["name"]));
        Assert.Equal("Lahmacun", menu());
        Assert.Equal(true, S.Ok(S.Get("/api/admin/import/backup", tok))["available"]);
        // Restoring the backup taken before the last import brings back both Ayran and the item
        // added after the export.
        S.Ok(S.Post("/api/admin/import/restore", null, tok));
        Assert.Equal("Lahmacun,Ayran,Sonradan", menu());
        Assert.Single(L(S.Ok(S.Get("/api/tickets/list?kind=closed&from=2026-12-01", tok))["tickets"]));
    }

    [Fact]
    public void Aktarma_PaketKurallari()
    {
        string c = "aktkural", tok = S.Isletme(c, true);
        Func<object, Sunucu.Yanit> ic = p => S.Post("/api/admin/import", O("package", p), tok);
        // A body without a package, and a package with an unknown format, both answer 400.
        Assert.Equal(400, S.Post("/api/admin/import", O(), tok).Status);
        Assert.Equal(400, ic(O("format", "baska", "tables", O("x", new object[0]))).Status);
        // A package in the native format that lacks required tables is rejected with an error
        // about missing tables.
        Assert.Contains("eksik tablolar", J.S(ic(O("format", "ensaripos-v1", "tables", O("settings", new object[0]))).Json, "error"));
        // Selecting Departments without TicketTypes is rejected with a message naming TicketTypes.
        Assert.Contains("TicketTypes", J.S(ic(O("format", "ensaripos-samba-v1", "selectedTables", new object[] { "Departments" }, "tables", O("Departments", new object[0]))).Json, "error"));
        Assert.Contains("liste değil", J.S(ic(O("format", "ensaripos-samba-v1", "selectedTables", new object[] { "PaymentTypes" }, "tables", O("PaymentTypes", "x"))).Json, "error"));
        // Two rows with the same Id in one table are rejected, and the error names the repeated
        // Id.
        Assert.Contains("tekrarlayan Id 1", J.S(ic(O("format", "ensaripos-samba-v1", "selectedTables", new object[] { "PaymentTypes" }, "tables", O("PaymentTypes", new object[] { O("Id", 1), O("Id", 1) }))).Json, "error"));
        var pk = Paket();
        pk["selectedTables"] = new object[] { "EntityTypes", "Departments", "TicketTypes" };
        // An open ticket makes the import answer 409 until the ticket is paid.
        long tid = (long)J.Num(S.Ok(S.Post("/api/tickets/save", O("ops", new object[] { O("op", "add", "menuItemId", 1) }), tok)), "id");
        Assert.Equal(409, ic(pk).Status);
        S.Ok(S.Post("/api/tickets/pay", O("id", tid, "payments", new object[] { O("typeId", 1, "amount", 1000) }), tok));
        S.Ok(ic(pk));
        // müşteriler istenmedikçe gelmez
        var db = Tenants.Open(c);
        // Customers are left out unless includeCustomers is set, while other entities are still
        // imported.
        Assert.Null(db.Get("SELECT id FROM entities WHERE name='Ahmet Kaya'"));
        Assert.NotNull(db.Get("SELECT id FROM entities WHERE name='Kurye Ali'"));
        pk["includeCustomers"] = true;
        S.Ok(ic(pk));
        Assert.NotNull(db.Get("SELECT id FROM entities WHERE name='Ahmet Kaya'"));
    }

    [Fact]
    public void OzelRaporPanoVeKuralEtiketi()
    {
        string c = "rapor", tok = S.Isletme(c);
        S.Ok(S.Post("/api/admin/import", O("package", Paket()), tok));
        tok = S.Login(c, "1234");
        var db = Tenants.Open(c);
        // Two tickets, with Lahmacun quantities 2 and 1 plus one Ayran each, so the report's first
        // table sums to Lahmacun 3 and Ayran 2.
        foreach (var q in new[] { 2, 1 })
            S.Ok(S.Post("/api/tickets/save", O("ops", new object[] { O("op", "add", "menuItemId", 1, "qty", q), O("op", "add", "menuItemId", 2) }), tok));
        // A program setting that the report's second table shows next to the local Masa value.
        S.Ok(S.Post("/api/settings/program", O("name", "Kasa", "value", "K1"), tok));
        var r = S.Ok(S.Post("/api/report/custom", O("name", "Satış Özeti", "locals", O("Masa", "M1")), tok));
        var tabs = L(r["tables"]);
        Assert.Equal("Ürünler", tabs[0]["title"]);
        Assert.Equal(new object[] { "Ürün", "Adet" }, J.LL(tabs[0]["header"]));
        Assert.Equal("Lahmacun|3;Ayran|2", string.Join(";", J.LL(tabs[0]["rows"]).Select(x => string.Join("|", J.LL(x)))));
        Assert.Equal("Masa|M1;Kasa|K1", string.Join(";", J.LL(tabs[1]["rows"]).Select(x => string.Join("|", J.LL(x)))));
        Assert.Equal(404, S.Post("/api/report/custom", O("name", "Yok"), tok).Status);

        // The dashboard screen from the package holds a single widget that names the custom
        // report.
        long pano = Convert.ToInt64(db.Get("SELECT id FROM entity_screens WHERE name='Pano'")["id"]);
        var w = L(S.Ok(S.Get("/api/dashboard?id=" + pano, tok))["widgets"]).Single();
        Assert.Equal("Ciro", w["name"]); Assert.Equal("Satış Özeti", J.S(J.DD(w["props"]), "ReportName"));

        // kural eylem parametresindeki detay etiketi Kural üzerinden açılır
        db.Upsert("samba_cfg", new[] { "tbl", "id" }, new[] { "tbl", "id", "data" }, "AppActions", 9L, J.Str(O("Id", 9, "Name", "Not", "ActionType", "ChangeTicketProperties",
            "Parameter", J.Str(new object[] { O("Key", "TicketNote", "Value", "{REPORT ORDER DETAILS:O.MenuItemName,O.Quantity.Sum:O.MenuItemName=Ayran}") }))));
        db.Upsert("samba_cfg", new[] { "tbl", "id" }, new[] { "tbl", "id", "data" }, "ActionContainers", 9L, J.Str(O("Id", 9, "AppRuleId", 1, "AppActionId", 9, "ParameterValues", "", "SortOrder", 1)));
        Kural.Invalidate(c);
        var d = S.Ok(S.Post("/api/terminal/open", O("ops", new object[] { O("op", "add", "menuItemId", 2) }), tok));
        Assert.Equal("Ayran 2", S.Ok(S.Post("/api/terminal/command", O("draftId", d["draftId"], "name", "Not Yaz"), tok))["note"]);
    }

    [Fact]
    public void Etiket_DengeliParantezVeDetaySatirlari()
    {
        var seen = new List<string>();
        // X keeps its nested braces in the argument. {c} has no colon, so it is not a tag. Y
        // reaches the callback, but its null result leaves it unchanged.
        Assert.Equal("a [X|1{:b}] {c} {Y:2} z", Etiket.ReplaceBalanced("a {X:1{:b}} {c} {Y:2} z", (t, x) => { seen.Add(t + "=" + x); return t == "X" ? "[X|" + x + "]" : null; }));
        Assert.Equal(new[] { "X=1{:b}", "Y=2" }, seen);
        // Unbalanced braces leave the text untouched, and the callback is never applied.
        Assert.Equal("{A:{b}", Etiket.ReplaceBalanced("{A:{b}", (t, x) => "!"));
        // Lowercase names are not tags, so the callback is never called.
        Assert.Equal("{lower:x}", Etiket.ReplaceBalanced("{lower:x}", (t, x) => "!"));

        string c = "etiket", tok = S.Isletme(c, true);
        long ayran = Convert.ToInt64(Tenants.Open(c).Get("SELECT id FROM menu_items WHERE name='Ayran'")["id"]), cay = Convert.ToInt64(Tenants.Open(c).Get("SELECT id FROM menu_items WHERE name='Çay'")["id"]);
        // Two tickets: Ayran x2 with one Çay, then one Ayran. Totals 70, 20 and 35 follow from
        // Ayran at 35 and Çay at 20.
        S.Ok(S.Post("/api/tickets/save", O("ops", new object[] { O("op", "add", "menuItemId", ayran, "qty", 2), O("op", "add", "menuItemId", cay) }), tok));
        S.Ok(S.Post("/api/tickets/save", O("ops", new object[] { O("op", "add", "menuItemId", ayran) }), tok));
        var db = Tenants.Open(c);
        Func<string, string, string> det = (tag, arg) => string.Join(";", Etiket.Details(db, tag, arg, true).Select(r => string.Join("|", r)));
        Assert.Equal("Ayran|2|70;Çay|1|20;Ayran|1|35", det("REPORT ORDER DETAILS", "O.MenuItemName,O.Quantity,O.Total"));
        // .Sum groups by name: Ayran gives 2+1=3.
        Assert.Equal("Ayran|3;Çay|1", det("REPORT ORDER DETAILS", "O.MenuItemName,O.Quantity.Sum"));
        // With only a .Count field, every row falls into one group, so the count is the two
        // tickets.
        Assert.Equal("2", det("REPORT TICKET DETAILS", "T.TicketNumber.Count"));
        Assert.Equal("Ayran|2", det("REPORT ORDER DETAILS", "O.MenuItemName,O.MenuItemName.Count:O.MenuItemName=Ayran"));
        Assert.Equal("- Ayran x 3;- Çay x 1", det("REPORT ORDER DETAILS", "O.MenuItemName,O.Quantity.Sum::- {0} x {1}"));
        // Both filters must match, and Ayran's totals add up to 70+35=105.
        Assert.Equal("Ayran|105", det("REPORT ORDER DETAILS", "O.MenuItemName,O.Total.Sum:O.GroupCode=İçecekler,O.MenuItemName=Ayran::{0}|{1}"));
        // Unknown fields select empty text, so the formatted row holds two empty cells, shown as a
        // lone separator.
        Assert.Equal("|", det("REPORT TICKET DETAILS", "T.Yok,T.Bilinmeyen:T.TicketNumber=1::{0}|{1}"));
        Assert.True(Etiket.IsDetailTag("REPORT PAYMENT DETAILS")); Assert.False(Etiket.IsDetailTag("TICKET TOTAL"));
    }
}
