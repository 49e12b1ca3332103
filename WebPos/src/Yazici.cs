/*
 * Builds fixed-width kitchen, bill and test slips as lists of styled text lines, stores each as a
 * pending row in print_queue, and prints those rows from a background thread through
 * System.Drawing.Printing. Kitchen spreads a ticket's orders over printers using print_routes,
 * Bill sends the whole ticket to the printer named in the print_bill_printer setting, and Test
 * prints a sample slip. All three end in Queue, which inserts the row and signals the shared
 * AutoResetEvent. StartWorker's thread wakes on that signal or every 3 seconds and drains each
 * opened tenant's queue into PrintLines. EnsureSchema has to run first, because Queue and Drain
 * use the printer tables and the added print_queue columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Threading;
using Alfa;

// Mutfak/hesap/fiş yazdırma. Fişler print_queue tablosuna yazılır; arka plan işçisi bunları
// System.Drawing.Printing üzerinden Windows yazıcısına basar.
namespace WebPos {
public static class Yazici {
    /// <summary>
    /// Turkish culture for money, quantities and upper-casing printer names, so that "i" becomes
    /// "İ".
    /// </summary>
    static readonly CultureInfo Tr = new CultureInfo("tr-TR");

    // Sabit genişlikli satır listesi
    class Fis {
        /// <summary>
        /// Clamped to 24..64 characters, so a stored width of 80 gives 64 and a width of 0 gives
        /// 24.
        /// </summary>
        public readonly int W;
        public readonly List<object> Lines = new List<object>();
        public Fis(int w) { W = Math.Max(24, Math.Min(64, w)); }
        public Fis T(string t, bool bold = false, bool big = false, string align = "l") {
            // Each line becomes an object with keys t (text, null turned into ""), b (bold), d
            // (double size) and a (alignment). It returns this so calls can be chained, as Test
            // does.
            Lines.Add(J.Obj("t", t ?? "", "b", bold, "d", big, "a", align)); return this; }
        public Fis Hr() { return T(new string('-', W)); }
        public Fis Two(string l, string r, bool bold = false, bool big = false) {
            // Double-size text takes twice the room, so the usable width is halved.
            int w = big ? W / 2 : W; l = l ?? ""; r = r ?? "";
            // The +1 keeps at least one space between the two sides. When both sides do not fit,
            // the left text gets its own line and the right text is right-aligned on the next;
            // with W=42, a left text of 40 characters and "120,00" gives 40+6+1=47>42, so the
            // second line is 36 spaces plus "120,00".
            if (l.Length + r.Length + 1 > w) { T(l, bold, big); return T(new string(' ', Math.Max(0, w - r.Length)) + r, bold, big); }
            // With W=42, a left text of 30 characters and a right text of 6 characters get
            // 42-30-6=6 spaces of padding.
            return T(l + new string(' ', w - l.Length - r.Length) + r, bold, big);
        }
    }
    /// <summary>
    /// In printers, departments holds comma-separated department ids, and a non-empty station keeps
    /// the printer out of Drain. In print_routes, menu_item_id 0 marks a group route, and
    /// group_code may be "*" for a route that catches everything.
    /// </summary>
    public const string Ddl =
        "\nCREATE TABLE IF NOT EXISTS printers(id INTEGER PRIMARY KEY, name TEXT NOT NULL, device TEXT DEFAULT '', width INTEGER DEFAULT 42, copies INTEGER DEFAULT 1, active INTEGER DEFAULT 1, departments TEXT DEFAULT '', station TEXT DEFAULT '', sort INTEGER DEFAULT 0);"
        + "\nCREATE TABLE IF NOT EXISTS print_routes(id INTEGER PRIMARY KEY, printer_id INTEGER NOT NULL, group_code TEXT DEFAULT '', menu_item_id INTEGER DEFAULT 0, job TEXT DEFAULT 'kitchen');";

    /// <summary>
    /// Null-tolerant conversions: null gives 0 or "", and all values are read with the invariant
    /// culture.
    /// </summary>
    static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
    static double D(object o) { return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
    static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Money uses Turkish grouping and two decimals, so 1234.5 becomes "1.234,50".
    /// </summary>
    static string M(double n) { return n.ToString("N2", Tr); }

    public static void EnsureSchema(TenantDb t) {
        t.Db.Exec(Ddl);
        // Adding a column that already exists throws. The try blocks therefore make repeated calls
        // harmless, but they also hide any other failure of these statements.
        try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN printer_id INTEGER DEFAULT 0"); } catch { }
        try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN body TEXT DEFAULT ''"); } catch { }
        try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN error TEXT DEFAULT ''"); } catch { }
        try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN tries INTEGER DEFAULT 0"); } catch { }
    }

    // varlık özeti: "Lokasyon: Masa 5 | Müşteri: Ahmet"
    static string Ents(Ticket t) {
        // Entities with an empty name are skipped, and each one is shown as "Type: Name" with the
        // type made singular.
        return string.Join(" | ", t.Entities.Where(e => e.Name.Length > 0)
            .Select(e => (e.TypeName.Length > 0 ? Singular(e.TypeName) + ": " : "") + e.Name));
    }
    /// <summary>
    /// Cuts a trailing "ler"/"lar" from any name, so "Masalar" becomes "Masa" and "Müşteriler"
    /// becomes "Müşteri".
    /// </summary>
    static string Singular(string n) { return n.EndsWith("ler") || n.EndsWith("lar") ? n.Substring(0, n.Length - 3) : n; }
    static Dictionary<string, object> Cust(string json) {
        // Empty or unparsable JSON gives an empty dictionary, so callers can read keys without
        // null checks.
        try { return J.DD(J.Parse(string.IsNullOrEmpty(json) ? "{}" : json)); } catch { return new Dictionary<string, object>(); }
    }

    // Mutfak fişleri: siparişleri yönlendirmelere göre yazıcılara dağıtıp kuyruğa atar.
    public static int Kitchen(TenantDb db, Ticket t, List<TOrder> orders, string user) {
        // Returns the number of printers that received a slip. It is 0 for no orders, for a ticket
        // with Id 0, or when no printer is active.
        if (orders == null || orders.Count == 0 || t.Id == 0) return 0;
        var printers = db.All("SELECT * FROM printers WHERE active=1").ToDictionary(p => L(p["id"]));
        if (printers.Count == 0) return 0;
        var routes = db.All("SELECT printer_id,group_code,menu_item_id FROM print_routes WHERE job='kitchen'");
        var byPrinter = new Dictionary<long, List<TOrder>>();
        foreach (var o in orders) {
            // Routes are chosen by precedence. Exact menu-item routes come first, then
            // case-insensitive group-code routes only if there were none, then "*" routes as the
            // last resort. Every route at the chosen level applies, so one order can reach several
            // printers.
            var hit = routes.Where(r => L(r["menu_item_id"]) == o.MenuItemId && o.MenuItemId > 0).ToList();
            if (hit.Count == 0) hit = routes.Where(r => L(r["menu_item_id"]) <= 0 && S(r["group_code"]).Length > 0
                && string.Equals(S(r["group_code"]), o.GroupCode ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            if (hit.Count == 0) hit = routes.Where(r => L(r["menu_item_id"]) <= 0 && S(r["group_code"]) == "*").ToList();
            foreach (var rt in hit) {
                long pid = L(rt["printer_id"]);
                // Routes pointing to a missing or inactive printer are dropped.
                if (pid == 0 || !printers.TryGetValue(pid, out var pr)) continue;
                string dep = S(pr["departments"]);
                // Wrapping both sides in commas makes ids match whole, so ",1,12," matches
                // department 12 but not 2. An empty list accepts every department.
                if (dep.Length > 0 && ("," + dep + ",").IndexOf("," + t.DepartmentId + ",") < 0) continue;
                List<TOrder> lst;
                if (!byPrinter.TryGetValue(pid, out lst)) byPrinter[pid] = lst = new List<TOrder>();
                // Stops a second route to the same printer from listing the order twice.
                if (!lst.Contains(o)) lst.Add(o);
            }
        }
        // Prices are printed only when the setting is exactly "1".
        bool withPrice = db.Setting("print_kitchen_prices", "") == "1";
        var dept = db.Get("SELECT name FROM departments WHERE id=?", t.DepartmentId);
        foreach (var kv in byPrinter) {
            var pr = printers[kv.Key];
            var f = new Fis((int)L(pr["width"]));
            f.T(S(pr["name"]).ToUpper(Tr), true, true, "c");
            f.T("#" + t.Number + " · " + (dept == null ? "" : S(dept["name"])), false, false, "c");
            string ents = Ents(t);
            if (ents.Length > 0) f.T(ents, true, true);
            f.T((user ?? "") + " · " + DateTime.Now.ToString("dd.MM HH:mm"), false, false);
            f.Hr();
            foreach (var o in kv.Value) {
                // Whole quantities print without decimals, so 2.0 gives "2", while 1.5 gives
                // "1,5".
                string qty = o.Qty == Math.Floor(o.Qty) ? ((long)o.Qty).ToString(CultureInfo.InvariantCulture) : o.Qty.ToString("0.###", Tr);
                // The "Normal" portion is left unnamed.
                string line = qty + " x " + o.Name + (o.Portion.Length > 0 && o.Portion != "Normal" ? " (" + o.Portion + ")" : "");
                if (withPrice) f.Two(line, M(o.Total), true, true);
                else f.T(line, true, true);
                if (o.Tags.Count > 0) f.T("   + " + string.Join(", ", o.Tags.Select(x => x.Tag)));
                if (!string.IsNullOrEmpty(o.Note)) f.T("   * " + o.Note, true);
                // Orders whose price is not calculated are flagged as complimentary.
                if (!o.CalculatePrice) f.T("   (İKRAM)");
            }
            f.Hr();
            if (!string.IsNullOrEmpty(t.Note)) f.T("Not: " + t.Note, true);
            // The footer shows the highest order number among this printer's orders.
            int num = kv.Value.Select(o => o.OrderNumber).DefaultIfEmpty(0).Max();
            f.T("Sipariş " + num, false, false, "c");
            Queue(db, kv.Key, "Mutfak", t.Id, f, user, (int)L(pr["copies"]));
        }
        return byPrinter.Count;
    }

    // Hesap yazıcısı; ayarlanmamışsa ya da aktif değilse 0
    public static long BillPrinterId(TenantDb db) {
        // A non-numeric setting, or a printer id that is missing or inactive, yields 0.
        long pid; if (!long.TryParse(db.Setting("print_bill_printer", ""), out pid)
            || db.Get("SELECT id FROM printers WHERE id=? AND active=1", pid) == null) return 0;
        return pid;
    }

    // Hesap/fiş: print_bill_printer ayarındaki yazıcıya gider (yoksa yazdırılmaz)
    public static bool Bill(TenantDb db, Ticket t, string user, bool receipt) {
        long pid = BillPrinterId(db);
        if (pid == 0 || t.Id == 0) return false;
        var pr = db.Get("SELECT * FROM printers WHERE id=?", pid);
        var f = new Fis((int)L(pr["width"]));
        // Runs before any totals are read below.
        Adisyon.Recalc(t);
        f.T(db.Setting("name", "Restoran"), true, true, "c");
        // The header setting is split on newlines after carriage returns are removed. Blank lines
        // are skipped, and each remaining line is centred.
        foreach (string line in db.Setting("receipt_header", "").Replace("\r", "").Split('\n').Where(x => x.Trim().Length > 0)) f.T(line, false, false, "c");
        f.Hr();
        f.Two("Adisyon #" + t.Number, DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        long ctype = App.CustomerType(db);
        foreach (var e in t.Entities.Where(x => x.Name.Length > 0)) {
            f.T(Singular(e.TypeName) + ": " + e.Name, true);
            var cust = Cust(e.Custom);
            // Telefon: müşteri kartında adı "tel" içeren alan. Adres: adisyondaki tag → müşteri kartı alanı.
            string tel = e.TypeId != ctype ? null : cust.Keys.FirstOrDefault(k => k.IndexOf("tel", StringComparison.OrdinalIgnoreCase) >= 0);
            if (tel != null && S(cust[tel]).Length > 0) f.T("Tel: " + S(cust[tel]), true);
            var ta = t.Tags.FirstOrDefault(x => x.S == "Adres");
            string adKey = cust.Keys.FirstOrDefault(k => k.StartsWith("Adres", StringComparison.OrdinalIgnoreCase));
            // For customer entities, the ticket's "Adres" tag wins over a card field starting with
            // "Adres". Other entity types get no address.
            string adres = e.TypeId != ctype ? "" : ta != null ? ta.V : adKey != null ? S(cust[adKey]) : "";
            if (adres.Length > 0) { if (ta != null) f.T("Adres: " + adres, false, false, "l"); else if (adKey != null) f.T("Adres: " + adres); }
        }
        var pay = t.Tags.FirstOrDefault(x => x.S == "Ödeme"); if (pay != null && pay.V.Length > 0) f.T("Ödeme: " + pay.V, true);
        if (!string.IsNullOrEmpty(t.Note)) f.T("Not: " + t.Note);
        if (!string.IsNullOrEmpty(t.CreatedBy)) f.T("Garson: " + t.CreatedBy);
        f.Hr();
        // Priced orders are printed, and unpriced ones only when they carry a "Gift" state, shown
        // as 0,00. Other unpriced orders are left off.
        foreach (var o in t.Orders.Where(o => o.CalculatePrice || o.States.Any(x => x.V == "Gift"))) {
            string qty = o.Qty == Math.Floor(o.Qty) ? ((long)o.Qty).ToString(CultureInfo.InvariantCulture) : o.Qty.ToString("0.###", Tr);
            string line = qty + " " + o.Name + (o.Portion.Length > 0 && o.Portion != "Normal" ? " (" + o.Portion + ")" : "") + (o.CalculatePrice ? "" : " İKRAM");
            f.Two(line, o.CalculatePrice ? M(o.Total) : "0,00");
            if (o.Tags.Count > 0) f.T("  " + string.Join(", ", o.Tags.Select(x => x.Tag + (x.Price != 0 ? " +" + M(x.Price) : ""))));
        }
        f.Hr();
        // The subtotal and calculation lines appear only when the ticket has calculations.
        if (t.Calcs.Count > 0) {
            f.Two("Ara Toplam", M(t.PlainSum));
            foreach (var c in t.Calcs) f.Two(c.Name, M(c.CalcAmount));
        }
        f.Two("TOPLAM", M(t.Sum), true, true);
        foreach (var p in t.Payments) f.Two(p.Name, M(p.Amount));
        // KALAN is shown only after a partial payment, and the 0.004 threshold ignores rounding
        // residue.
        if (t.Paid > 0 && t.Remaining > 0.004) f.Two("KALAN", M(t.Remaining), true);
        f.Hr();
        foreach (string line in db.Setting("receipt_footer", "").Replace("\r", "").Split('\n').Where(x => x.Trim().Length > 0)) f.T(line, false, false, "c");
        f.T("Mali değeri yoktur", false, false, "c");
        Queue(db, pid, receipt ? "Fiş" : "Hesap", t.Id, f, user, (int)L(pr["copies"]));
        return true;
    }

    // Fişi print_queue'ya bekleyen iş olarak yazar ve yazdırma işçisini uyandırır.
    static void Queue(TenantDb db, long printerId, string job, long ticketId, Fis f, string user, int copies) {
        // Drain reads back the keys w, copies (at least 1) and lines.
        string body = J.Str(J.Obj("w", f.W, "copies", Math.Max(1, copies), "lines", f.Lines));
        db.Run("INSERT INTO print_queue(date,job,ticket_id,ticket_json,status,user,printer_id,body,tries) VALUES(?,?,?,'','pending',?,?,?,0)",
            Schema.Now(), job, ticketId, user ?? "", printerId, body);
        // Wakes the worker now instead of after its 3-second timeout.
        Kick();
    }

    // Deneme fişi
    public static void Test(TenantDb db, long printerId, string user) {
        var pr = db.Get("SELECT * FROM printers WHERE id=?", printerId);
        // An unknown printer id raises PosError 404. Inactive printers are not rejected here.
        if (pr == null) throw new PosError(404, "Yazıcı bulunamadı.");
        var f = new Fis((int)L(pr["width"]));
        // The ruler prints blocks of ten 1s, 2s and 3s, then 4s up to W. With W=42 that is
        // 10+10+10+12, so a misconfigured width shows as wrapping or a gap.
        f.T("MimeroPOS", true, true, "c").T("Yazıcı testi", false, false, "c").Hr()
         .T("Yazıcı: " + S(pr["name"]), false, false, "l").T("Windows: " + S(pr["device"]), false, false, "l").T("Genişlik: " + f.W + " karakter", false, false, "l")
         .T(new string('1', 10) + new string('2', 10) + new string('3', 10) + new string('4', Math.Max(0, f.W - 30)))
         .Hr().T("Çift boy satır", true, true).Two("Sol", "Sağ").Hr().T(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), false, false, "c");
        Queue(db, printerId, "Test", 0, f, user, 1);
    }

    /// <summary>
    /// Several Set calls before one wait collapse into a single wake-up. Each pass still reads up
    /// to 20 pending rows per tenant.
    /// </summary>
    static readonly AutoResetEvent _kick = new AutoResetEvent(false);
    static void Kick() { _kick.Set(); }

    static Thread _worker;
    public static void StartWorker() {
        // Later calls return without starting a second thread.
        if (_worker != null) return;
        _worker = new Thread(() => {
            while (true) {
                // The timeout also ends the wait, so pending retries are picked up even without a
                // signal.
                _kick.WaitOne(3000);
                foreach (var db in Tenants.Opened()) {
                    // Errors are caught per tenant, so one tenant's failure neither skips the
                    // others nor ends the thread.
                    try { Drain(db); } catch (Exception ex) { Log.Write("[yazici] " + db.Code + ": " + ex.Message); }
                }
            }
        }) { IsBackground = true, Name = "yazici" };
        _worker.Start();
    }

    // Bekleyen işleri Windows yazıcısına basar; hata olursa 3 denemeye kadar bekler, sonra "error" olarak işaretler.
    static void Drain(TenantDb db) {
        // Only pending rows whose printer has an empty station are taken, oldest first, 20 per
        // pass. The inner join skips rows whose printer_id matches no printer.
        var rows = db.All("SELECT q.id,q.job,q.body,q.tries,p.device,p.name AS pname FROM print_queue q JOIN printers p ON p.id=q.printer_id "
            + "WHERE q.status='pending' AND (p.station IS NULL OR p.station='') ORDER BY q.id LIMIT 20");
        foreach (var r in rows) {
            try {
                var b = J.DD(J.Parse(S(r["body"])));
                PrintLines(S(r["device"]), (int)J.Num(b, "w"), J.LL(J.Get(b, "lines")).Select(x => J.DD(x)).ToList(), Math.Max(1, (int)J.Num(b, "copies")));
                db.Run("UPDATE print_queue SET status='printed', printed_at=?, error='' WHERE id=?", Schema.Now(), r["id"]);
            } catch (Exception ex) {
                // Each failure increments tries. A row already at tries 2 reaches 3 and becomes
                // "error", so it is attempted three times in all.
                int tries = (int)L(r["tries"]) + 1;
                db.Run("UPDATE print_queue SET status=?, tries=?, error=? WHERE id=?",
                    tries >= 3 ? "error" : "pending", tries, J.Clip(ex.Message, 400), r["id"]);
                Log.Write("[yazici] " + S(r["pname"]) + " (" + S(r["device"]) + "): " + ex.Message);
                // The 1.5-second pause before the next row blocks the whole worker thread.
                if (tries < 3) Thread.Sleep(1500);
            }
        }
    }

    public static List<string> SystemPrinters() {
        var l = new List<string>();
        // If enumeration fails, the list returned is empty or partial.
        try { foreach (string p in PrinterSettings.InstalledPrinters) l.Add(p); } catch { }
        return l;
    }

    // Satırları genişliğe göre kırıp Windows yazıcısına basar; "d" bayrağı çift boy, "b" kalın, "a" hizalama.
    static void PrintLines(string device, int width, List<Dictionary<string, object>> lines, int copies) {
        // This exception reaches Drain's catch and counts as a failed attempt.
        if (string.IsNullOrWhiteSpace(device)) throw new Exception("Windows yazıcısı seçilmemiş.");
        width = Math.Max(24, Math.Min(64, width));
        var rows = new List<Tuple<string, bool, bool, string>>();
        foreach (var l in lines) {
            string t = J.S(l, "t"); bool two = J.IsTrue(l, "d"), bold = J.IsTrue(l, "b"); string align = J.S(l, "a");
            // Double-size rows wrap at half the width.
            int cap = two ? width / 2 : width;
            // Empty texts stay as blank rows, which keeps spacing.
            if (t.Length == 0) { rows.Add(Tuple.Create("", bold, two, align)); continue; }
            while (t.Length > cap) {
                // Wrapping breaks at the last space at or before cap. If that space lies in the
                // first third, or there is none (-1), the line is cut hard at cap; with cap 42 and
                // the last space at 10, 10≤14 forces a cut at 42.
                int cut = t.LastIndexOf(' ', cap);
                if (cut <= cap / 3) cut = cap;
                rows.Add(Tuple.Create(t.Substring(0, cut).TrimEnd(), bold, two, align));
                t = t.Substring(cut).TrimStart();
            }
            rows.Add(Tuple.Create(t, bold, two, align));
        }
        var doc = new PrintDocument();
        doc.DocumentName = "MimeroPOS";
        // "DOSYA:path.pdf" → Microsoft Print to PDF (fiziksel yazıcı olmadan baskı doğrulaması)
        if (device.StartsWith("DOSYA:", StringComparison.OrdinalIgnoreCase)) {
            doc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = device.Substring(6).Trim();
            // Sizes are in hundredths of an inch, so 315×1169 is about 80×297 mm.
            doc.DefaultPageSettings.PaperSize = new PaperSize("Fis", 315, 1169); // ~80 mm fiş
        } else {
            doc.PrinterSettings.PrinterName = device;
        }
        if (!doc.PrinterSettings.IsValid) throw new Exception("Yazıcı bulunamadı: " + device);
        // Copies are clamped to 1..5.
        doc.PrinterSettings.Copies = (short)Math.Max(1, Math.Min(5, copies));
        // The margins are 0.04 inch on each side.
        doc.DefaultPageSettings.Margins = new Margins(4, 4, 4, 4);
        // idx lives outside the handler, so each PrintPage call resumes at the row where the
        // previous page stopped.
        int idx = 0;
        doc.PrintPage += (s, e) => {
            var g = e.Graphics; g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            float wA = e.MarginBounds.Width > 0 ? e.MarginBounds.Width : e.PageBounds.Width - 8;
            float xL = e.MarginBounds.Left, top = e.MarginBounds.Top, mb = e.MarginBounds.Bottom;
            // Punto: "width" karakterlik satırın yazdırılabilir genişliğe sığacağı boyut.
            float pt = 9f;
            using (var fRef = new Font("Consolas", 10f, GraphicsUnit.Point)) {
                var sz = g.MeasureString(new string('M', width), fRef, int.MaxValue, StringFormat.GenericTypographic);
                // Scales the 10-point font so that width characters fill the printable width, with
                // a 2% margin. With wA=300 and a measured width of 600, 10×300/600×0.98=4.9, which
                // the next line raises to 5.
                if (sz.Width > 0) pt = 10f * wA / sz.Width * 0.98f; // kenar payıyla aşağı
            }
            pt = Math.Max(5f, Math.Min(14f, pt));
            float y = top;
            using (var fStd = new Font("Consolas", pt, FontStyle.Regular, GraphicsUnit.Point))
            using (var fBold = new Font("Consolas", pt, FontStyle.Bold, GraphicsUnit.Point))
            using (var fBig = new Font("Consolas", pt * 1.9f, FontStyle.Bold, GraphicsUnit.Point)) {
                while (idx < rows.Count) {
                    var r = rows[idx]; var f = r.Item3 ? fBig : r.Item2 ? fBold : fStd;
                    float h = f.GetHeight(g);
                    // When a row does not fit, a new page starts, except for the first row on a
                    // page. That check keeps an oversized row from producing endless empty pages.
                    if (y + h > mb && y > top) { e.HasMorePages = true; return; }
                    var mz = g.MeasureString(r.Item1, f, int.MaxValue, StringFormat.GenericTypographic);
                    // Centre and right alignment never start left of the margin, so overlong text
                    // is drawn from the left edge.
                    float ax = r.Item4 == "c" ? xL + Math.Max(0, (wA - mz.Width) / 2) : r.Item4 == "r" ? xL + Math.Max(0, wA - mz.Width) : xL;
                    g.DrawString(r.Item1, f, Brushes.Black, ax, y, StringFormat.GenericTypographic);
                    y += h; idx++;
                }
            }
            e.HasMorePages = false;
        };
        // Exceptions from Print reach Drain's catch, which records them as a failed try.
        doc.Print();
    }
}
}
