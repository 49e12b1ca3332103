/*
 * Seeds a tenant database with its starting configuration and upgrades older tenants. Minimal
 * writes settings, roles, a first user, entity types, ticket types, departments, delivery screens,
 * optional tables, payment and calculation types, a tag group and an open work period, all inside
 * one t.Tx call. The ids returned by Insert are passed into later rows as foreign keys, so the
 * order of inserts matters. Demo runs Minimal without tables, then in a second t.Tx looks those
 * rows up by name and adds demo staff, modifiers, a menu, zoned tables, customers and couriers.
 * UpgradeV2 finds delivery ticket types in an existing database and attaches the courier type and
 * screens to them, reusing PaketScreens, which only inserts screens that are missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Alfa;

namespace WebPos
{
    public static class Seed
    {
        // Minimal çekirdek: sistemin çalışması için gereken TÜM şablonlar (meta veri) ve
        // müşteri sorulmadan açılamayacak makbuz türleri + masa (veri).
        public static void Minimal(TenantDb t, string name) { Minimal(t, name, true); }
        /// <summary>
        /// The tables flag controls only the Salon screen and its table entities; every other
        /// template and data row is written either way. Demo passes false so it can build its own
        /// zoned table screens instead.
        /// </summary>
        public static void Minimal(TenantDb t, string name, bool tables)
        {
            // Every insert below runs inside this single t.Tx call; the lambda returns 0 only to
            // satisfy the generic signature, and the result is discarded.
            t.Tx<int>(() =>
            {
                // A null name falls back to the default restaurant name; an empty string is stored
                // as given.
                t.SetSetting("name", name ?? "Restoran");
                t.SetSetting("currency", "₺");
                t.SetSetting("receipt_footer", "Afiyet olsun, yine bekleriz!");

                // The admin role gets the full AllPerms list. Its returned id is kept because the
                // default user below must reference it. The static field is initialized with the
                // class, so it is already set when this runs.
                long rAdmin = t.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Yönetici',1,?)", AllPerms);
                // Non-admin roles store their permissions as a comma-separated subset of AllPerms.
                t.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Garson',0,'gift,move')");
                t.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Kasiyer',0,'pay,discount,gift,move,merge')");
                // The default administrator user is linked to the admin role id captured above;
                // the PIN is stored as plain text in the pin column.
                t.Insert("INSERT INTO users(name,pin,role_id) VALUES('Yönetici','1234',?)", rAdmin);

                // One screen menu is shared by all three ticket types created below.
                long soloMenu = t.Insert("INSERT INTO screen_menus(name) VALUES('Menü')");

                // The table type has no custom fields, so its fields JSON is an empty array.
                long etMasa = t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Masalar','Masa','[]',1)");
                // The customer type declares three custom fields; Demo later fills entity custom
                // JSON with the same field names as keys.
                long etMus = t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Müşteriler','Müşteri',?,2)",
                    J.Str(new List<object> {
                      J.Obj("name", "Telefon", "type", "phone"),
                      J.Obj("name", "Adres", "type", "text"),
                      J.Obj("name", "Not", "type", "text") }));
                long etPaketci = t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Paketçiler','Paketçi',?,3)",
                    J.Str(new List<object> { J.Obj("name", "Telefon", "type", "phone") }));

                // entity_types on a ticket type is a comma-joined list of entity type ids. For
                // example, with etMasa=1 and etMus=2 the dine-in type stores "1,2", and the
                // delivery type stores etMus and etPaketci the same way. UpgradeV2 later parses
                // this format.
                long ttAd = t.Insert("INSERT INTO ticket_types(name,screen_menu_id,entity_types,sort) VALUES('Adisyon',?,?,1)", soloMenu, etMasa + "," + etMus);
                long ttPaket = t.Insert("INSERT INTO ticket_types(name,screen_menu_id,entity_types,sort) VALUES('Paket Servis',?,?,2)", soloMenu, etMus + "," + etPaketci);
                // Takeaway has an empty entity type list, so it references neither tables nor
                // customers.
                long ttGel = t.Insert("INSERT INTO ticket_types(name,screen_menu_id,entity_types,sort) VALUES('Gel-Al',?,'',3)", soloMenu);
                // Each department points to one ticket type; the three departments mirror the
                // three ticket types one to one.
                t.Insert("INSERT INTO departments(name,ticket_type_id,sort) VALUES('Restoran',?,1)", ttAd);
                t.Insert("INSERT INTO departments(name,ticket_type_id,sort) VALUES('Paket Servis',?,2)", ttPaket);
                t.Insert("INSERT INTO departments(name,ticket_type_id,sort) VALUES('Gel-Al',?,3)", ttGel);

                // Müşteri araması gereken şablonlar her zaman eklenir
                PaketScreens(t, ttPaket, etMus, etPaketci);

                // Skipped when tables is false; Demo relies on that and adds its own zoned table
                // screens afterwards.
                if (tables)
                {
                    // The grid screen ties the table entity type to the dine-in ticket type and is
                    // shown with 8 columns.
                    long scTables = t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Salon',?,?,'grid',8,0)", etMasa, ttAd);
                    // Creates "Masa 1" through "Masa 12"; the loop counter doubles as each table's
                    // sort order on the screen.
                    for (int i = 1; i <= 12; i++)
                    {
                        long id = t.Insert("INSERT INTO entities(type_id,name,created_at) VALUES(?,?,?)", etMasa, "Masa " + i, Schema.Now());
                        t.Run("INSERT INTO screen_entities(screen_id,entity_id,sort) VALUES(?,?,?)", scTables, id, i);
                    }
                }

                // Only the cash type sets is_cash, and only the account type sets account_entity;
                // the other two built-in types leave those columns at their defaults.
                t.Insert("INSERT INTO payment_types(name,color,sort,is_cash) VALUES('Nakit','#16a34a',1,1)");
                t.Insert("INSERT INTO payment_types(name,color,sort) VALUES('Kredi Kartı','#2563eb',2)");
                t.Insert("INSERT INTO payment_types(name,color,sort) VALUES('Yemek Kartı','#9333ea',3)");
                t.Insert("INSERT INTO payment_types(name,color,sort,account_entity) VALUES('Hesaba (Veresiye)','#b45309',4,1)");

                // Sort numbers for the optional payment types start at 10, after the four built-in
                // types sorted 1 to 4.
                int ps = 10;
                // Each entry is "name|color". The ten entries receive sort values 10 through 19
                // and are inserted inactive; Demo later switches some of them on.
                foreach (var n in new[] { "Sodexo|#e11d48", "Multinet|#0891b2", "Ticket Restaurant|#dc2626", "Setcard|#16a34a", "Metropol|#7c3aed", "Yemeksepeti Online|#ea004b", "Getir Online|#5d3ebc", "Trendyol Online|#f27a1a", "Migros Online|#f97316", "IBAN / Havale|#0f766e" })
                {
                    var s = n.Split('|');
                    t.Insert("INSERT INTO payment_types(name,color,sort,active) VALUES(?,?,?,0)", s[0], s[1], ps++);
                }

                // İskonto/yuvarlama/servis seçeneği: yerleşik hesaplama türleri
                long ctPct = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort,perm) VALUES('% 10 İskonto',0,10,1,1,'discount')");
                // The calc type ids are kept so the selector below can list them.
                long ctAmt = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort,perm) VALUES('Tutar İskonto',2,0,1,2,'discount')");
                long ctRnd = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort,perm) VALUES('Aşağı Yuvarla (5)',4,-5,1,9,'discount')");
                long ctSrv = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort) VALUES('% 10 Servis',0,10,0,5)");
                // The selector stores the four calc type ids as a comma-joined string in the order
                // percent, amount, rounding, service.
                t.Insert("INSERT INTO calc_selectors(name,header,calc_types,sort) VALUES('İskonto','İskonto',?,1)", string.Join(",", new[] { ctPct, ctAmt, ctRnd, ctSrv }));

                // A single number-kind tag group with an empty tag list is created.
                t.Insert("INSERT INTO ticket_tag_groups(name,kind,tags,sort) VALUES('Kişi Sayısı','number','',1)");
                // Kurulumdan hemen sonra bir iş dönemi açık gelir
                t.Insert("INSERT INTO work_periods(start_at,start_by,start_desc) VALUES(?,?,'')", Schema.Now(), "Sistem");
                // The return value only completes the t.Tx delegate and is not used.
                return 0;
            });
        }

        // Paket Servis adisyon türünün standart şablonları: Paket Servis,
        // Müşteri Ara, Gelen Aramalar ve Paketçi Hesabı.
        public static void PaketScreens(TenantDb t, long ttPaket, long etMus, long etPaketci)
        {
            // has checks whether this ticket type already has a screen in the given mode, which
            // makes PaketScreens safe to call repeatedly. UpgradeV2 depends on this, since it may
            // run it against ticket types that already have some of these screens.
            Func<string,bool> has = m => t.Get("SELECT id FROM entity_screens WHERE ticket_type_id=? AND mode=?", ttPaket, m) != null;
            // The delivery screen and the courier account screen use the courier entity type,
            // while the search and calls screens use the customer type; all four hang off the
            // delivery ticket type.
            if (!has("paket")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Paket Servis',?,?,'paket',0,1)", etPaketci, ttPaket);
            if (!has("search")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Müşteri Ara',?,?,'search',0,90)", etMus, ttPaket);
            if (!has("calls")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Gelen Aramalar',?,?,'calls',0,91)", etMus, ttPaket);
            if (!has("couriers")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Paketçi Hesabı',?,?,'couriers',0,92)", etPaketci, ttPaket);
        }

        // v2'ye geçiş: Paket Servis şablonları + Paketçiler.
        public static void UpgradeV2(TenantDb t)
        {
            // When a row exists in this config table, the database is left untouched and nothing
            // further runs.
            if (t.Get("SELECT tbl FROM samba_cfg LIMIT 1") != null) return; // içe aktarma: dokunma
            // The customer type is found by name prefix, taking the lowest sort and then the
            // lowest id when several match. Without one there is nothing to upgrade.
            var cus = t.Get("SELECT id FROM entity_types WHERE name LIKE 'Müşteri%' ORDER BY sort,id LIMIT 1");
            if (cus == null) return;
            long etMus = Convert.ToInt64(cus["id"]);
            var tbl = t.Get("SELECT id FROM entity_types WHERE name LIKE 'Masa%' ORDER BY sort,id LIMIT 1");
            // When no table type exists, -1 is used, so the table test below excludes only a list
            // that literally contains "-1".
            long etMasa = tbl == null ? -1 : Convert.ToInt64(tbl["id"]);
            // Müşteri içeren, masa içermeyen adisyon türleri = paket servis
            var paket = t.All("SELECT id,entity_types FROM ticket_types").Where(r => {
                // Splits the stored id list and trims each part, so "3, 4" yields ["3","4"] and
                // matches by exact string.
                var tt = Convert.ToString(r["entity_types"]).Split(',').Select(x => x.Trim()).ToList();
                return tt.Contains(etMus.ToString()) && !tt.Contains(etMasa.ToString());
            }).ToList();
            // Nothing is written unless at least one delivery ticket type was found.
            if (paket.Count == 0) return;
            t.Tx<int>(() => {
                // Reuses an existing courier type when Paket.CourierType returns a row. Otherwise
                // it creates one with the same name and phone field that Minimal uses.
                var ct = Paket.CourierType(t);
                // The insert's return value serves directly as the new courier type id.
                long etPaketci = ct != null ? Convert.ToInt64(ct["id"]) : t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Paketçiler','Paketçi',?,3)",
                    J.Str(new List<object> { J.Obj("name", "Telefon", "type", "phone") }));
                foreach (var r in paket) {
                    long id=Convert.ToInt64(r["id"]); string tyn=Convert.ToString(r["entity_types"]);
                    // Wrapping the list in commas makes the check match whole ids only. With tyn
                    // "5,7" and etPaketci 9, ",5,7," lacks ",9," so the list becomes "5,7,9", and
                    // an id of 19 would not count as 9. An empty list becomes just "9".
                    if(!( ","+tyn+",").Contains(","+etPaketci+",")) t.Run("UPDATE ticket_types SET entity_types=? WHERE id=?", tyn+(tyn.Length>0?",":"")+etPaketci, id);
                    // Adds any of the four delivery screens this ticket type is missing.
                    PaketScreens(t, id, etMus, etPaketci);
                }
                return 0;
            });
        }

        /// <summary>
        /// Comma-separated permission names granted to the admin role in Minimal; the two other
        /// roles get subsets of these names.
        /// </summary>
        public static string AllPerms = "pay,discount,gift,void,move,merge,unlock,reports,workperiod,manage,cancel_ticket";

        /// <summary>
        /// Runs Minimal without tables first, then adds demo data in a separate t.Tx. Minimal's own
        /// t.Tx has already finished by the time the second one starts.
        /// </summary>
        public static void Demo(TenantDb t) { Minimal(t, "Demo Restoran", false); t.Tx<int>(delegate()
            {
                // Looks up the roles by the exact names Minimal inserted. If such a row is
                // missing, Get returns null and indexing it throws.
                long rGarson = Convert.ToInt64(t.Get("SELECT id FROM roles WHERE name='Garson'")["id"]);
                long rKasiyer = Convert.ToInt64(t.Get("SELECT id FROM roles WHERE name='Kasiyer'")["id"]);
                t.Insert("INSERT INTO users(name,pin,role_id) VALUES('Ali Garson','1111',?)", rGarson);
                t.Insert("INSERT INTO users(name,pin,role_id) VALUES('Ayşe Kasa','2222',?)", rKasiyer);

                // Takes the first screen menu, which on a fresh database is the single one Minimal
                // created.
                long soloMenu = Convert.ToInt64(t.Get("SELECT id FROM screen_menus LIMIT 1")["id"]);

                // mod grupları
                Func<string,int,int,string[][],long> group = delegate(string name, int min, int max, string[][] tags)
                {
                    // group inserts a tag group with the given min and max selection counts. It
                    // then adds each tag as a [name, price] pair, with sort 0, 1, 2 and the price
                    // parsed using invariant culture, so "30" becomes 30 in any locale. The group
                    // id is returned for mapping.
                    long g = t.Insert("INSERT INTO tag_groups(name,min_sel,max_sel,sort) VALUES(?,?,?,?)", name, min, max, 0);
                    int s = 0;
                    foreach (var tg in tags) t.Insert("INSERT INTO tags(group_id,name,price,sort) VALUES(?,?,?,?)",
                        g, tg[0], double.Parse(tg[1], System.Globalization.CultureInfo.InvariantCulture), s++);
                    return g;
                };
                long gPismis = group("Pişirme", 0, 1, new[] { new[] { "Az Pişmiş", "0" }, new[] { "Orta", "0" }, new[] { "İyi Pişmiş", "0" } });
                long gAci = group("Acı", 0, 1, new[] { new[] { "Acılı", "0" }, new[] { "Acısız", "0" } });
                long gEk = group("Ekstra", 0, 0, new[] { new[] { "Ekstra Kaşar", "30" }, new[] { "Ekstra Kıyma", "40" }, new[] { "Yumurtalı", "15" } });
                long gSeker = group("Şeker", 0, 1, new[] { new[] { "Şekerli", "0" }, new[] { "Az Şekerli", "0" }, new[] { "Şekersiz", "0" } });
                long gCikar = group("Çıkar", 0, 0, new[] { new[] { "Soğansız", "0" }, new[] { "Domatessiz", "0" }, new[] { "Maydanozsuz", "0" } });
                // mod gruplarının ürün gruplarına eşlenmesi
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Izgaralar')", gPismis);
                // tag_maps link a modifier group to a menu group code. Because menu items below
                // use their category name as group_code, these rows attach modifiers to every item
                // in Izgaralar or Pide & Lahmacun.
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Izgaralar')", gAci);
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Pide & Lahmacun')", gEk);
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Pide & Lahmacun')", gCikar);
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Izgaralar')", gCikar);

                // Each item string is "name|price" optionally followed by "portion:price" entries,
                // and the category name is reused as each item's group code.
                var cats = new[] {
                    new { n = "Çorbalar", c = "#E67E22", items = new[] { "Mercimek Çorbası|90", "Ezogelin Çorbası|90", "İşkembe Çorbası|140", "Kelle Paça|160" } },
                    new { n = "Izgaralar", c = "#C0392B", items = new[] { "Adana Kebap|320|1,5 Porsiyon:450", "Urfa Kebap|320|1,5 Porsiyon:450", "Tavuk Şiş|260", "Izgara Köfte|280", "Kuzu Şiş|380", "Karışık Izgara|480" } },
                    new { n = "Pide & Lahmacun", c = "#D35400", items = new[] { "Lahmacun|90", "Kıymalı Pide|220", "Kaşarlı Pide|200", "Karışık Pide|260", "Kuşbaşılı Pide|280" } },
                    new { n = "Salatalar", c = "#27AE60", items = new[] { "Çoban Salata|90", "Mevsim Salata|100", "Gavurdağı Salata|120" } },
                    new { n = "Tatlılar", c = "#8E44AD", items = new[] { "Künefe|160", "Sütlaç|110", "Baklava|180|Duble:320", "Katmer|190" } },
                    new { n = "İçecekler", c = "#2980B9", items = new[] { "Ayran|35|Büyük:50", "Kola|50", "Şalgam|40", "Su|15", "Çay|20|Duble:30", "Türk Kahvesi|60", "Soda|30" } }
                };
                int co = 0;
                foreach (var k in cats)
                {
                    // Categories get sort 0, 1, 2 and so on, in array order, under the shared
                    // menu.
                    long cid = t.Insert("INSERT INTO sm_categories(menu_id,name,color,sort) VALUES(?,?,?,?)", soloMenu, k.n, k.c, co++);
                    int io = 0;
                    foreach (var it in k.items)
                    {
                        // For example, "Adana Kebap|320|1,5 Porsiyon:450" splits into three parts:
                        // a Normal portion at 320 with sort 0, then a "1,5 Porsiyon" portion at
                        // 450 with sort 2. The comma inside the name is harmless because only '|'
                        // and ':' are split.
                        var sp = it.Split('|');
                        long mid = t.Insert("INSERT INTO menu_items(name,group_code) VALUES(?,?)", sp[0], k.n);
                        t.Insert("INSERT INTO portions(menu_item_id,name,price,sort) VALUES(?,'Normal',?,0)", mid, double.Parse(sp[1], System.Globalization.CultureInfo.InvariantCulture));
                        // Extra portions use the part index as sort, so they start at 2 and come
                        // after Normal.
                        for (int i = 2; i < sp.Length; i++)
                        {
                            var pe = sp[i].Split(':');
                            t.Insert("INSERT INTO portions(menu_item_id,name,price,sort) VALUES(?,?,?,?)",
                                mid, pe[0], double.Parse(pe[1], System.Globalization.CultureInfo.InvariantCulture), i);
                        }
                        // The item is placed on the category's screen in source order.
                        t.Insert("INSERT INTO sm_items(category_id,menu_item_id,sort) VALUES(?,?,?)", cid, mid, io++);
                        // The sugar group is mapped per item rather than per group code, so only
                        // these two drinks get it.
                        if (sp[0] == "Çay" || sp[0] == "Türk Kahvesi")
                            t.Insert("INSERT INTO tag_maps(group_id,menu_item_id) VALUES(?,?)", gSeker, mid);
                    }
                }

                // These lookups use the exact names inserted by Minimal and fail with a null row
                // if those names differ.
                long etTables = Convert.ToInt64(t.Get("SELECT id FROM entity_types WHERE name='Masalar'")["id"]);
                long etCus = Convert.ToInt64(t.Get("SELECT id FROM entity_types WHERE name='Müşteriler'")["id"]);
                long ttAdisyon = Convert.ToInt64(t.Get("SELECT id FROM ticket_types WHERE name='Adisyon'")["id"]);
                // salonlar
                var zones = new[] {
                    new { n = "Salon", p = "S", k = 16 },
                    new { n = "Bahçe", p = "B", k = 10 },
                    new { n = "Teras", p = "T", k = 6 }
                };
                // Each zone becomes its own grid screen with sort 0, 1, 2, holding tables named by
                // prefix plus number. Salon yields S1 to S16, Bahçe B1 to B10 and Teras T1 to T6,
                // 32 tables in all.
                int so = 0;
                foreach (var z in zones)
                {
                    long scTables = t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES(?,?,?,'grid',8,?)",
                        z.n, etTables, ttAdisyon, so++);
                    for (int i = 1; i <= z.k; i++)
                    {
                        long id = t.Insert("INSERT INTO entities(type_id,name,created_at) VALUES(?,?,?)",
                            etTables, z.p + i, Schema.Now());
                        t.Run("INSERT INTO screen_entities(screen_id,entity_id,sort) VALUES(?,?,?)",
                            scTables, id, i);
                    }
                }

                // Demo müşteriler: paket servis + aç-hesap seçim akışı test edilebilsin diye
                var cust = new[] { "Mehmet Yılmaz|05321234567|Atatürk Cd. No:12 D:4 Nilüfer",
                    "Zeynep Kaya|05339876543|Fatih Sultan Mehmet Blv. 45/2",
                    "Can Demir|05441112233|Cumhuriyet Mah. 7. Sk. No:3",
                    "Elif Şahin|05055554433|Yıldırım Beyazıt Cd. 88" };
                // Each line splits into name, phone and address. The custom JSON keys match the
                // customer type's declared field names, with an empty note.
                foreach (var cc in cust) { var sp = cc.Split('|');
                    t.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,?,?,?)", etCus, sp[0],
                        J.Str(J.Obj("Telefon", sp[1], "Adres", sp[2], "Not", "")), Schema.Now()); }

                // Demo online ödeme türleri açık gelsin
                t.Run("UPDATE payment_types SET active=1 WHERE name IN ('Sodexo','Multinet','Yemeksepeti Online','Getir Online','IBAN / Havale')");

                // Demo paketçiler
                long etPaketci = Convert.ToInt64(t.Get("SELECT id FROM entity_types WHERE name='Paketçiler'")["id"]);
                // Couriers are created under the courier type Minimal made, each with only a phone
                // value in custom JSON.
                foreach (var pc in new[] { "Paketçi 1|05550000101", "Paketçi 2|05550000102", "Paketçi 3|05550000103" })
                { var sp = pc.Split('|');
                    t.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,?,?,?)", etPaketci, sp[0],
                        J.Str(J.Obj("Telefon", sp[1])), Schema.Now()); }

                // The name setting is written again here after the demo rows.
                t.SetSetting("name", "Demo Restoran");
                return 0;
            }); }
    }
}
