/*
 * Serves the management API: Handle runs one s.Need check, then matches the request path to
 * handlers for a fixed set of tenant tables, prices, printers, print routes, store settings and
 * the caller-ID line. Automation objects are kept in samba_cfg as one data column per (tbl, id).
 * SaveCfg assigns the next id within a tbl when none is given. Act, Rule, Cmd and StateDef build
 * on it and create named objects only when they are absent. Template uses them to install preset
 * rule sets inside one transaction. Many write handlers finish by publishing a config event for
 * the tenant, and the automation handlers also call Kural.Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;

namespace WebPos {
  /// <summary>
  /// Holds no instance state; its only static fields are the two read-only whitelists Tables and
  /// CfgTables.
  /// </summary>
  public static class Yonetim {
    // ---- Sambapos ayar nesneleri (samba_cfg) ---------------------------------
    // Kurallar/otomasyon/durumlar/zincirler istemci tarafinda duzenlenir; burada
    // ham JSON nesnesi olarak saklanir.
    // ---- Hazir sablonlar ------------------------------------------------------
    // Sablon masa varlik tipinin adini mevcut veriden secer; hic yoksa "Masalar" kullanilir.
    static long SaveCfg(TenantDb T, string tb, Dictionary<string, object> row) {
      // N turns a missing, non-finite or non-positive Id into 0, and an Id of 0 here means a new
      // object.
      long id = N(row, "Id");
      if (id <= 0) {
        var m = T.Get("SELECT MAX(id) AS m FROM samba_cfg WHERE tbl=?", tb);
        // A new id is one above the largest id already stored under this tbl, or 1 when none
        // exists. Ids are counted per tbl, so AppRules 3 and AppActions 3 can both exist.
        id = (m == null || m["m"] == null ? 0 : Convert.ToInt64(m["m"])) + 1;
      }
      // Id is written back into row before storing, so the stored data carries its own key and a
      // caller that reuses row sees the assigned id.
      row["Id"] = id;
      // The upsert is keyed on (tbl, id): an existing id has its data replaced, and a new id is
      // inserted.
      T.Upsert("samba_cfg", new[] { "tbl", "id" }, new[] { "tbl", "id", "data" }, tb, id, J.Str(row));
      return id;
    }
    static long FindCfg(TenantDb T, string tb, string name) {
      // Scans every object under tb, parses its data and compares Name with plain string equality.
      // It returns the first match's id, or 0 when nothing matches, and callers treat 0 as absent.
      foreach (var r in T.All("SELECT id,data FROM samba_cfg WHERE tbl=?", tb))
        if (J.S(J.DD(J.Parse(Convert.ToString(r["data"]))), "Name") == name) return Convert.ToInt64(r["id"]);
      return 0;
    }
    static long Act(TenantDb T, string name, string type, params string[] kv) {
      // An action that already exists under this name is returned as is, keeping its stored type
      // and parameters even if the arguments differ.
      long id = FindCfg(T, "AppActions", name);
      if (id > 0) return id;
      var ps = new List<object>();
      // A trailing unpaired element is ignored, so 5 strings yield 2 Key/Value pairs.
      for (int i = 0; i + 1 < kv.Length; i += 2) ps.Add(J.Obj("Key", kv[i], "Value", kv[i + 1]));   /* kv = anahtar/deger ciftleri */
      // Parameter holds the pair list passed through J.Str, not the list itself.
      return SaveCfg(T, "AppActions", J.Obj("Name", name, "ActionType", type, "Parameter", J.Str(ps)));
    }
    static void Rule(TenantDb T, string name, string evt, List<object> cons, params object[] acts) {
      if (FindCfg(T, "AppRules", name) > 0) return;               /* idempotent */
      // A new rule gets ConstraintMatch 0 and SortOrder 0, and its constraint list is stored
      // through J.Str.
      long rid = SaveCfg(T, "AppRules", J.Obj("Name", name, "EventName", evt,
        "RuleConstraints", J.Str(cons), "ConstraintMatch", 0, "SortOrder", 0));
      // acts alternates an action id and its parameter string, so (setTable, "Tip=X`Durum=Y")
      // makes one container. A trailing unpaired item is dropped, and SortOrder is the pair index
      // 0, 1, 2…, which keeps containers in argument order.
      for (int i = 0; i + 1 < acts.Length; i += 2)
        SaveCfg(T, "ActionContainers", J.Obj("AppRuleId", rid, "AppActionId", acts[i],
          "Name", "", "ParameterValues", acts[i + 1], "CustomConstraint", "", "SortOrder", i / 2));
      // Each new rule gets exactly one map, with every scope id set to 0.
      SaveCfg(T, "AppRuleMaps", J.Obj("AppRuleId", rid, "TerminalId", 0, "DepartmentId", 0,
        "UserRoleId", 0, "TicketTypeId", 0));
    }
    // Komut + buton haritasi.
    static void Cmd(TenantDb T, string name, string color, bool onTicket, bool onOrders) {
      // Commands are matched by name, so repeating a template does not duplicate the command or
      // its map.
      if (FindCfg(T, "AutomationCommands", name) > 0) return;
      // ButtonHeader repeats the name, and ClearSelection follows onOrders.
      long cid = SaveCfg(T, "AutomationCommands", J.Obj("Name", name, "ButtonHeader", name,
        "Color", color, "Values", "", "ConfirmationType", 0, "ClearSelection", onOrders, "SortOrder", 0));
      // One map per command, with EnabledStates and VisibleStates set to "*".
      SaveCfg(T, "AutomationCommandMaps", J.Obj("AutomationCommandId", cid,
        "DisplayOnTicket", onTicket, "DisplayOnOrders", onOrders, "DisplayOnPayment", false,
        "DisplayUnderTicket", false, "DepartmentId", 0, "UserRoleId", 0, "TicketTypeId", 0,
        "EnabledStates", "*", "VisibleStates", "*"));
    }
    static void StateDef(TenantDb T, string group, string name, string color) {
      // A state is inserted only when no row has the same group_name and name. An existing row
      // keeps its color and type, and new rows get state_type 0.
      if (T.Get("SELECT id FROM states WHERE group_name=? AND name=?", group, name) == null)
        T.Insert("INSERT INTO states(group_name,name,state_type,color) VALUES(?,?,0,?)", group, name, color);
    }
    static List<object> Cons(params string[] lor) {
      var l = new List<object>();
      // Groups lor into L/O/R triples, and leftover items are dropped: 3 strings give one
      // constraint and 5 give one.
      for (int i = 0; i + 2 < lor.Length; i += 3) l.Add(J.Obj("L", lor[i], "O", lor[i + 1], "R", lor[i + 2]));
      return l;
    }

    static void Template(TenantDb T, string name) {
      // Takes the first entity type whose name starts with Masa, ordered by sort and then id.
      var tipRow = T.Get("SELECT name FROM entity_types WHERE name LIKE 'Masa%' ORDER BY sort,id LIMIT 1");
      // With no such type, the literal "Masalar" is used as the type name in the parameter
      // strings.
      string tipAd = tipRow == null ? "Masalar" : Convert.ToString(tipRow["name"]);
      // Looked up or created before the switch, so the templates share one action. Each container
      // supplies Tip and Durum as backtick-separated key=value pairs matching the [:Tip] and
      // [:Durum] placeholders.
      long setTable = Act(T, "Masa Durumunu Değiştir", "UpdateEntityState",
        "EntityTypeName", "[:Tip]", "EntityStateName", "Status", "EntityState", "[:Durum]");

      switch (name) {
        // Hesap Yaz runs four actions in order: print the Hesap job, lock the ticket, set the
        // table to Hesap İstendi, then close the ticket screen.
        case "hesapyaz":
          StateDef(T, "Status", "Hesap İstendi", "#b91c1c");
          Cmd(T, "Hesap Yaz", "#b91c1c", true, false);
          Rule(T, "Hesap Yaz Kuralı", "AutomationCommandExecuted", Cons("AutomationCommandName", "Equal", "Hesap Yaz"),
            Act(T, "Hesap Yazdır", "ExecutePrintJob", "PrintJobName", "Hesap"), "",
            Act(T, "Adisyonu Kilitle", "LockTicket"), "",
            setTable, "Tip=" + tipAd + "`Durum=Hesap İstendi",
            Act(T, "Adisyon Ekranını Kapat", "CloseActiveTicket"), "");
          // Clears the table state by passing an empty Durum, applied to TicketClosed events whose
          // RemainingAmount equals 0.
          Rule(T, "Ödenince Masa Boşalt", "TicketClosed", Cons("RemainingAmount", "Equal", "0"),
            setTable, "Tip=" + tipAd + "`Durum=");
          break;
        // Reuses the rule name Ödenince Masa Boşalt from hesapyaz; because Rule skips existing
        // names, applying both templates installs that rule once.
        case "masarenk":
          StateDef(T, "Status", "Dolu", "#f59e0b");
          Rule(T, "Sipariş Gönderilince Masa Dolu", "TicketClosing", Cons("IsLocked", "Equal", "False"),
            setTable, "Tip=" + tipAd + "`Durum=Dolu");
          Rule(T, "Ödenince Masa Boşalt", "TicketClosed", Cons("RemainingAmount", "Equal", "0"),
            setTable, "Tip=" + tipAd + "`Durum=");
          break;
        case "mutfak":
          // The kitchen action moves an order's Mutfak state from [:Onceki] to [:Durum]. The three
          // rules chain it as empty → Yeni → Mutfakta → Servis Edildi.
          long setKitchen = Act(T, "Mutfak Durumu", "UpdateOrderState",
            "StateName", "Mutfak", "State", "[:Durum]", "CurrentState", "[:Onceki]");
          Cmd(T, "Servis Edildi", "#16a34a", false, true);
          Rule(T, "Yeni Sipariş Mutfak Durumu", "OrderAdded", new List<object>(),
            setKitchen, "Durum=Yeni`Onceki=");
          Rule(T, "Gönderilen Siparişler Mutfakta", "TicketClosing", new List<object>(),
            setKitchen, "Durum=Mutfakta`Onceki=Yeni");
          Rule(T, "Servis Edildi Komutu", "AutomationCommandExecuted", Cons("AutomationCommandName", "Equal", "Servis Edildi"),
            setKitchen, "Durum=Servis Edildi`Onceki=Mutfakta");
          break;
        // Any other template name is rejected with 400.
        default: throw new PosError(400, "Şablon bulunamadı.");
      }
    }

    /// <summary>
    /// Non-finite numbers become 0, and finite ones are truncated toward zero by the cast, so 3.9 →
    /// 3 and -2.5 → -2.
    /// </summary>
    static long N(Dictionary<string, object> d, string k) { double n = J.Num(d, k); return J.Finite(n) ? (long)n : 0; }
    /// <summary>
    /// The list, save and delete handlers reject tables not named here. Save writes only the listed
    /// columns present in the row, so id and unlisted columns such as created_at never come from
    /// the client.
    /// </summary>
    static readonly Dictionary<string, string[]> Tables = new Dictionary<string, string[]> {
      { "menu_items", new[] { "name", "group_code", "barcode", "tag", "active" } },
      { "portions", new[] { "menu_item_id", "name", "price", "multiplier", "sort" } },
      { "screen_menus", new[] { "name" } },
      { "sm_categories", new[] { "menu_id", "name", "color", "sort", "columns", "fast" } },
      { "sm_items", new[] { "category_id", "menu_item_id", "name", "color", "sort", "auto_select", "default_tags" } },
      { "tag_groups", new[] { "name", "color", "min_sel", "max_sel", "free_tagging", "add_price_to_order", "sort" } },
      { "tags", new[] { "group_id", "name", "price", "max_qty", "sort" } },
      { "tag_maps", new[] { "group_id", "menu_item_id", "group_code", "ticket_type_id" } },
      { "ticket_tag_groups", new[] { "name", "kind", "tags", "color", "sort" } },
      { "entity_types", new[] { "name", "entity_name", "fields", "sort" } },
      { "entities", new[] { "type_id", "name", "custom", "notes", "active" } },
      { "entity_screens", new[] { "name", "type_id", "ticket_type_id", "mode", "columns", "sort", "departments" } },
      { "users", new[] { "name", "pin", "role_id", "active" } },
      { "roles", new[] { "name", "is_admin", "perms" } },
      { "payment_types", new[] { "name", "color", "sort", "active", "is_cash", "account_entity" } },
      { "calc_types", new[] { "name", "method", "amount", "max_amount", "decrease", "use_plain_sum", "toggle", "sort", "perm" } },
      { "calc_selectors", new[] { "name", "header", "calc_types", "sort" } },
      { "departments", new[] { "name", "ticket_type_id", "sort", "price_tag", "screen_menu_id" } },
      { "ticket_types", new[] { "name", "screen_menu_id", "entity_types", "sort" } },
    };
    /// <summary>Istemciden dogrudan duzenlenebilen samba_cfg tablolari (JSON saklanir).</summary>
    static readonly string[] CfgTables = { "AppActions", "AppRules", "ActionContainers", "AppRuleMaps", "AutomationCommands", "AutomationCommandMaps" };
    /// <summary>
    /// bool becomes 1 or 0, and a dictionary or array value is passed through J.Str. Every other
    /// value is bound unchanged.
    /// </summary>
    static object Val(object v) { return v is bool ? ((bool)v ? 1 : 0) : (v is Dictionary<string, object> || J.IsArray(v) ? J.Str(v) : v); }

    /// <summary>Yonetim API'si. UI bu uclari kullanarak tum ayarlari yonetir.</summary>
    public static void Handle(Session s, Req req, Res res) {
      // Every endpoint below sits behind this single s.Need check.
      s.Need("manage", "yönetim");
      var T = s.T;
      string path = req.Path;

      if (path == "/api/admin/list") {                              // tum kayitlari liste icin getir
        string table = req.Q("table") ?? "";
        if (!Tables.ContainsKey(table)) throw new PosError(400, "Tablo yok.");
        // Tables with a sort column are ordered by sort and then id, and the others by id.
        string where = "", order = Tables[table].Contains("sort") ? " ORDER BY sort,id" : " ORDER BY id";
        var pv = new List<object>();
        string parent = req.Q("parent"), pid = req.Q("parentId");
        // The filter column is used only when it is one of this table's whitelisted columns, so
        // the name concatenated into the SQL comes from Tables.
        if (!string.IsNullOrEmpty(parent) && Tables[table].Contains(parent)) {
          where = " WHERE " + parent + "=?";
          // A parent without parentId filters on 0, and a non-numeric parentId makes long.Parse
          // throw.
          pv.Add(long.Parse(pid ?? "0", System.Globalization.CultureInfo.InvariantCulture));
        }
        var rows = T.All("SELECT * FROM " + table + where + order, pv.ToArray());
        if (table == "users")                                        /* PIN istemciye gitmez */
          foreach (var rw in rows) rw["pin"] = "";
        res.Json(200, J.Obj("rows", rows.Cast<object>().ToList()));   /* DB satirlari dictionary; JSON motoru List<object> bekler */
        return;
      }
      if (path == "/api/admin/save" && req.Method == "POST") {      // ekle veya guncelle
        var b = req.JsonBody();
        string table = J.S(b, "table");
        if (!Tables.ContainsKey(table)) throw new PosError(400, "Tablo yok.");
        var row = J.DD(J.Get(b, "row"));
        // The cast runs first and is then reset, so a missing or non-finite id means insert.
        long id = (long)J.Num(row, "id"); if (!J.Finite(J.Num(row, "id"))) id = 0;
        var cols = Tables[table].Where(c => row.ContainsKey(c)).ToList();
        if (table == "users" && cols.Contains("pin")) {
          string pin = J.S(row, "pin").Trim();
          if (pin.Length == 0 && id > 0) cols.Remove("pin");        /* bos => eski PIN korunur */
          else {
            // A new user must supply a PIN: an empty PIN with id 0 reaches this check and fails
            // the length rule.
            if (pin.Length < 4 || !pin.All(char.IsDigit)) throw new PosError(400, "PIN en az 4 rakam olmalı.");
            // The uniqueness check excludes the row itself; for a new user id is 0, so every
            // existing user is compared.
            if (T.Get("SELECT id FROM users WHERE pin=? AND id<>?", pin, id) != null) throw new PosError(400, "Bu PIN başka kullanıcıda var.");
          }
        }
        // A row carrying no whitelisted column, or only an empty PIN on update, is rejected.
        if (cols.Count == 0) throw new PosError(400, "Kaydedilecek alan yok.");
        // Values are built in the same order as cols, which both statements depend on for their
        // placeholders.
        var ps = cols.Select(c => Val(row[c])).ToList();
        if (id > 0) {
          T.Run("UPDATE " + table + " SET " + string.Join(",", cols.Select(c => c + "=?")) + " WHERE id=" + id, ps.ToArray());
        } else {
          // Only entities rows get a created_at, taken from Schema.Now() and written as a literal
          // value.
          id = T.Insert("INSERT INTO " + table + "(" + string.Join(",", cols) + (table == "entities" ? ",created_at" : "") + ") VALUES(" + string.Join(",", cols.Select(c => "?")) + (table == "entities" ? ",'" + Schema.Now() + "'" : "") + ")", ps.ToArray());
        }
        // The audit detail is "table#id", with the id newly assigned on insert.
        Adisyon.Audit(T, s, "Yönetim kaydet", table + "#" + id);
        Hub.Publish(T.Code, "config", J.Obj("table", table));
        res.Json(200, J.Obj("id", id));
        return;
      }
      if (path == "/api/admin/delete" && req.Method == "POST") {    // sil
        var b = req.JsonBody();
        string table = J.S(b, "table");
        long id = (long)J.Num(b, "id");
        if (!Tables.ContainsKey(table) || id <= 0) throw new PosError(400, "Geçersiz.");
        // Stops a user from deleting their own account.
        if (table == "users" && id == s.UserId) throw new PosError(400, "Kendinizi silemezsiniz.");
        // The row and its dependent rows are removed in one transaction.
        T.Tx(() => {
          T.Run("DELETE FROM " + table + " WHERE id=?", id);
          // A menu item also removes its portions, its screen-menu buttons and its tag mappings.
          if (table == "menu_items") { T.Run("DELETE FROM portions WHERE menu_item_id=?", id); T.Run("DELETE FROM sm_items WHERE menu_item_id=?", id); T.Run("DELETE FROM tag_maps WHERE menu_item_id=?", id); }
          if (table == "sm_categories") T.Run("DELETE FROM sm_items WHERE category_id=?", id);
          // A tag group also removes its tags and its tag mappings.
          if (table == "tag_groups") { T.Run("DELETE FROM tags WHERE group_id=?", id); T.Run("DELETE FROM tag_maps WHERE group_id=?", id); }
          if (table == "entity_screens") T.Run("DELETE FROM screen_entities WHERE screen_id=?", id);
          if (table == "entities") T.Run("DELETE FROM screen_entities WHERE entity_id=?", id);
          return 0;
        });
        Adisyon.Audit(T, s, "Yönetim sil", table + "#" + id);
        Hub.Publish(T.Code, "config", J.Obj("table", table));
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/screen-entities") {                   // varlik ekranı secimi (sırasıyla)
        // A missing screenId reads as 0.
        long sid = long.Parse(req.Q("screenId") ?? "0", System.Globalization.CultureInfo.InvariantCulture);
        if (req.Method == "POST") {
          var b = req.JsonBody();
          // Each element goes through J.Num and a long cast, so non-integer ids are truncated.
          var ids = J.LL(J.Get(b, "entityIds")).Select(x => (long)J.Num(x)).ToList();
          // Replace-all: existing links are deleted, then the ids are inserted with sort 0, 1, 2…
          // in the order given, so list order becomes display order.
          T.Tx(() => { T.Run("DELETE FROM screen_entities WHERE screen_id=?", sid); int o = 0;
            foreach (long eid in ids) T.Run("INSERT INTO screen_entities(screen_id,entity_id,sort) VALUES(?,?,?)", sid, eid, o++);
            return 0; });
          Hub.Publish(T.Code, "config", J.Obj("table", "screen_entities"));
          res.Json(200, J.Obj("ok", true));
        } else res.Json(200, J.Obj("entityIds", T.All("SELECT entity_id FROM screen_entities WHERE screen_id=? ORDER BY sort", sid).Select(r => r["entity_id"]).ToList()));
        return;
      }
      if (path == "/api/admin/prices") {                            // menü + porsiyonlar + fiyat etiketleri (düzenleme tablosu)
        var pr = T.All("SELECT portion_id,price_tag,price FROM portion_prices");
        // Tags are the union of the price tags in portion_prices and the non-empty department
        // price tags, with empty strings removed, duplicates dropped and the result sorted. For
        // example, {B, A} and {A, C} give [A, B, C].
        var tags = pr.Select(r => Convert.ToString(r["price_tag"])).Union(T.All("SELECT DISTINCT price_tag FROM departments WHERE price_tag IS NOT NULL AND price_tag<>''").Select(r => Convert.ToString(r["price_tag"]))).Where(x => x.Length > 0).Distinct().OrderBy(x => x).ToList();
        // byP maps a portion id to a tag→price dictionary, and a null price becomes 0.
        var byP = pr.GroupBy(r => Convert.ToInt64(r["portion_id"])).ToDictionary(g => g.Key, g => g.ToDictionary(x => Convert.ToString(x["price_tag"]), x => (object)Convert.ToDouble(x["price"] ?? 0)));
        // One row per portion, joined to its menu item and grouped for display by group_code, name
        // and portion sort.
        var items = T.All("SELECT p.id AS portion_id, p.menu_item_id, p.name AS portion, p.price, m.name, m.group_code, m.active FROM portions p JOIN menu_items m ON m.id=p.menu_item_id ORDER BY m.group_code, m.name, p.sort, p.id");
        // Each row gets a tags dictionary, which is empty when the portion has no tag overrides.
        res.Json(200, J.Obj("tags", tags.Cast<object>().ToList(), "items", items.Select(r => { Dictionary<string, object> tg; byP.TryGetValue(Convert.ToInt64(r["portion_id"]), out tg); r["tags"] = tg ?? new Dictionary<string, object>(); return (object)r; }).ToList()));
        return;
      }
      if (path == "/api/admin/prices/save" && req.Method == "POST") {   // toplu fiyat (etiket bosken tabandaki fiyat)
        // Each change names a portion, a price and an optional tag.
        var list = J.LL(J.Get(req.JsonBody(), "changes")).Select(J.DD).ToList();
        int n = 0;
        // The tag is clipped to 100 characters before use.
        T.Tx(() => { foreach (var c in list) { long pid = N(c, "portion_id"); double p = J.Num(c, "price"); string tag = J.Clip(J.S(c, "tag"), 100);
            // Prices are rounded to 2 decimals with Math.Round's default (to even), so 12.345 is
            // stored as 12.34.
            if (pid > 0 && J.Finite(p) && p >= 0) { p = Math.Round(p, 2);
              // An empty tag updates the base price in portions. Otherwise the price is upserted
              // per (portion_id, price_tag).
              if (tag.Length == 0) T.Run("UPDATE portions SET price=? WHERE id=?", p, pid);
              else T.Upsert("portion_prices", new[] { "portion_id", "price_tag" }, new[] { "portion_id", "price_tag", "price" }, pid, tag, p);
              n++; } }
          return 0; });
        Adisyon.Audit(T, s, "Toplu fiyat değişimi", n + " fiyat güncellendi");
        Hub.Publish(T.Code, "config", J.Obj("table", "portions"));
        res.Json(200, J.Obj("ok", true, "count", n));
        return;
      }
      if (path == "/api/admin/printing") {                          // yazıcılar + mutfak rotaları + gruplar + kuyruk
        res.Json(200, J.Obj("printers", T.All("SELECT * FROM printers ORDER BY sort,id").Cast<object>().ToList(),
          "routes", T.All("SELECT id,printer_id,group_code,menu_item_id FROM print_routes WHERE job='kitchen'").Cast<object>().ToList(),
          "groups", T.All("SELECT group_code AS code, COUNT(*) AS n FROM menu_items WHERE active=1 GROUP BY group_code ORDER BY group_code").Cast<object>().ToList(),
          "items", T.All("SELECT id,name,group_code FROM menu_items WHERE active=1 ORDER BY name").Cast<object>().ToList(),
          "departments", T.All("SELECT id,name FROM departments ORDER BY sort,id").Cast<object>().ToList(),
          "queue", T.All("SELECT q.id,q.date,q.job,q.ticket_id,q.status,q.error,q.printer_id,p.name AS printer,t.number FROM print_queue q LEFT JOIN printers p ON p.id=q.printer_id LEFT JOIN tickets t ON t.id=q.ticket_id ORDER BY q.id DESC LIMIT 30").Cast<object>().ToList(),
          "system", Yazici.SystemPrinters().Cast<object>().ToList(),
          "settings", J.Obj("kitchen", T.Setting("print_kitchen", "1"), "bill", T.Setting("print_bill_printer", ""), "receipt", T.Setting("print_receipt", "0"), "prices", T.Setting("print_kitchen_prices", "0")),
          "rulesPrint", Kural.RulesPrint(T)));
        return;
      }
      if (path == "/api/admin/printers/save" && req.Method == "POST") {   // yazıcı ekle/güncelle
        var b = req.JsonBody();
        long id = N(b, "id");
        // The name is trimmed and clipped to 60 characters, and an empty name is refused.
        string pname = J.Clip(J.S(b, "name").Trim(), 60); if (pname.Length == 0) throw new PosError(400, "Yazıcı adı gerekli.");
        long pwid = Math.Max(24, Math.Min(64, N(b, "width") > 0 ? N(b, "width") : 42));   /* satir genisligi 24..64 kolon */
        long pcop = Math.Max(1, Math.Min(5, N(b, "copies") > 0 ? N(b, "copies") : 1));    /* kopya sayisi 1..5 */
        // Width and copies default to 42 and 1 when not positive, then are clamped, so width 100 →
        // 64, width 10 → 24 and copies 9 → 5. The row order must match the column list in both
        // statements.
        object[] row = { pname, J.Clip(J.S(b, "device"), 200), pwid, pcop,
          J.IsTrue(b, "active") ? 1 : 0, J.Clip(J.S(b, "departments"), 200), N(b, "sort") };
        if (id > 0) T.Run("UPDATE printers SET name=?,device=?,width=?,copies=?,active=?,departments=?,sort=? WHERE id=" + id, row);
        else id = T.Insert("INSERT INTO printers(name,device,width,copies,active,departments,sort) VALUES(?,?,?,?,?,?,?)", row);
        res.Json(200, J.Obj("id", id));
        return;
      }
      if (path == "/api/admin/printers/delete" && req.Method == "POST") {
        long id = (long)J.Num(req.JsonBody(), "id");
        // Kitchen and other routes for the printer are deleted together with it in one
        // transaction.
        T.Tx(() => { T.Run("DELETE FROM print_routes WHERE printer_id=?", id); T.Run("DELETE FROM printers WHERE id=?", id); return 0; });
        // When the bill printer setting holds this id, written as an invariant string, it is
        // cleared.
        if (T.Setting("print_bill_printer", "") == id.ToString(System.Globalization.CultureInfo.InvariantCulture)) T.SetSetting("print_bill_printer", "");
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/printing/routes" && req.Method == "POST") {   // mutfak rotalarını toptan kaydet
        var list = J.LL(J.Get(req.JsonBody(), "routes")).Select(J.DD).ToList();
        // Only job='kitchen' routes are replaced; routes for other jobs are left untouched.
        T.Tx(() => { T.Run("DELETE FROM print_routes WHERE job='kitchen'");
          // A missing printer_id or menu_item_id is stored as 0, and group_code is clipped to 100
          // characters.
          foreach (var r in list) T.Insert("INSERT INTO print_routes(printer_id,group_code,menu_item_id,job) VALUES(?,?,?,'kitchen')",
            N(r, "printer_id"), J.Clip(J.S(r, "group_code"), 100), N(r, "menu_item_id"));
          return 0; });
        // count is the number of routes submitted, which is also the number inserted.
        res.Json(200, J.Obj("ok", true, "count", list.Count));
        return;
      }
      if (path == "/api/admin/printing/settings" && req.Method == "POST") {
        var b = req.JsonBody();
        // Maps each request key to its setting name. Only keys present in the body change, with
        // values clipped to 20 characters.
        foreach (string key in new[] { "kitchen", "bill", "receipt", "prices" })
          if (b.ContainsKey(key)) T.SetSetting(key == "bill" ? "print_bill_printer" : key == "kitchen" ? "print_kitchen" : key == "receipt" ? "print_receipt" : "print_kitchen_prices", J.Clip(J.S(b, key), 20));
        Hub.Publish(T.Code, "config", J.Obj("table", "printing"));
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/printers/test" && req.Method == "POST") {   // yazıcıya test fişi
        Yazici.Test(T, (long)J.Num(req.JsonBody(), "id"), s.UserName);
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/print/retry" && req.Method == "POST") {
        // Puts the queue entry back to pending with tries reset to 0 and the error cleared.
        T.Run("UPDATE print_queue SET status='pending', tries=0, error='' WHERE id=?", (long)J.Num(req.JsonBody(), "id"));
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/settings") {                          // mağaza ayarları
        string[] keys = { "name", "currency", "receipt_header", "receipt_footer", "callerid_device" };
        if (req.Method == "POST") {
          var b = req.JsonBody();
          // Only keys present in the body are written, each clipped to 500 characters.
          foreach (var key in keys) if (b.ContainsKey(key)) T.SetSetting(key, J.Clip(J.S(b, key), 500));
          // A new name is also passed to Tenants.Rename, along with the tenant code.
          if (b.ContainsKey("name")) Tenants.Rename(T.Code, J.S(b, "name"));
          Hub.Publish(T.Code, "config", J.Obj("table", "settings"));
          res.Json(200, J.Obj("ok", true)); return;
        }
        var o = new Dictionary<string, object>();
        // Settings never written come back as "".
        foreach (var key in keys) o[key] = T.Setting(key, "");
        // POS uygulamasının arayan kimlik kurulumu gösterdiği anahtar
        string ckey = T.Setting("callerid_key", "");
        // The key is generated on the first GET that finds it empty and is then stored, so later
        // reads return the same value.
        if (ckey.Length == 0) { ckey = Alfa.Crypto.RandomHex(16); T.SetSetting("callerid_key", ckey); }
        o["callerid_key"] = ckey;
        o["callerid_device_auto"] = App.CidDeviceName(T);
        /* kurallarda DeviceEventGenerated icin kullanilan cihaz adlari */
        o["callerid_device_names"] = Kural.ConstraintValues(T, "DeviceEventGenerated", "DeviceName").Cast<object>().ToList();
        // True only when Kural.HasRules holds and some stored AppRules data contains the text
        // DeviceEventGenerated.
        o["callerid_rules"] = Kural.HasRules(T)                          /* gelen aramaya tepki veren otomasyon kurali var mi */
          && T.All("SELECT id FROM samba_cfg WHERE tbl='AppRules' AND data LIKE '%DeviceEventGenerated%' LIMIT 1").Count > 0;
        res.Json(200, o); return;
      }
      if (path == "/api/admin/sabithat") {                          /* arayan kimlik seri hat: port + baud + mod */
        if (req.Method == "POST") {
          var b = req.JsonBody();
          // The port name is trimmed and uppercased, so "com3" is accepted as COM3. An empty value
          // passes the check and is stored.
          string com = J.S(b, "com").Trim().ToUpperInvariant();
          if (com.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(com, @"^COM\d{1,3}$")) throw new PosError(400, "Port adı COM1, COM3 gibi olmalı.");
          // An unparsable baud or one outside 300..921600 becomes 9600.
          int baud; if (!int.TryParse(J.S(b, "baud"), out baud) || baud < 300 || baud > 921600) baud = 9600;
          T.SetSetting("cid_com", com); T.SetSetting("cid_baud", baud.ToString());
          // Any mode other than "modem" is stored as "kutu".
          T.SetSetting("cid_mode", J.S(b, "mode") == "modem" ? "modem" : "kutu");
          SabitHat.Restart(T);
          System.Threading.Thread.Sleep(com.Length > 0 ? 1500 : 0);     /* yeni kanalin ilk turunu bekle */
        }
        // GET and POST both answer with the line's current state.
        res.Json(200, SabitHat.State(T));
        return;
      }
      if (path == "/api/admin/lan") { res.Json(200, J.Obj("urls", Sistem.LanUrls(App.Port).Cast<object>().ToList())); return; }   /* tablet adresleri */
      if (path == "/api/admin/import" && req.Method == "POST") {    /* eski Sambapos'tan geçiş: JSON paketinden menü/masalar/garsonlar */
        // This endpoint passes 128*1024*1024 to JsonBody.
        res.Json(200, Aktarma.Import(s, req.JsonBody(128 * 1024 * 1024)));
        return;
      }
      if (path == "/api/admin/import/backup") { res.Json(200, Aktarma.ImportBackupInfo(s)); return; }
      if (path == "/api/admin/import/restore" && req.Method == "POST") { res.Json(200, Aktarma.RestorePreImportBackup(s)); return; }
      if (path == "/api/admin/export") {                            // JSON yedeği (indirilir)
        // The download filename is built from the tenant code and the server's local time as
        // yyyyMMdd-HHmm.
        res.SetHeader("Content-Disposition", "attachment; filename=\"ensaripos-" + T.Code + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json\"");
        res.Json(200, Aktarma.Export(s));
        return;
      }

      if (path == "/api/admin/automation") {                        // kurallar + komutlar + haritalar
        // Returns each object's parsed data in id order. Scripts are reduced to Id, Name and
        // HandlerName.
        Func<string, List<object>> cfg = tb => T.All("SELECT data FROM samba_cfg WHERE tbl=? ORDER BY id", tb).Select(r => J.Parse(Convert.ToString(r["data"]))).ToList();
        res.Json(200, J.Obj(
          "rules", cfg("AppRules"), "actions", cfg("AppActions"), "containers", cfg("ActionContainers"), "ruleMaps", cfg("AppRuleMaps"),
          "commands", cfg("AutomationCommands"), "commandMaps", cfg("AutomationCommandMaps"),
          "printers", cfg("Printers"), "templates", cfg("PrinterTemplates"), "printJobs", cfg("PrintJobs"), "printerMaps", cfg("PrinterMaps"),
          "states", T.All("SELECT * FROM states").Cast<object>().ToList(),
          "scripts", T.All("SELECT data FROM samba_cfg WHERE tbl='Scripts' ORDER BY id").Select(r => { var d = J.DD(J.Parse(Convert.ToString(r["data"]))); return (object)J.Obj("Id", J.Get(d, "Id"), "Name", J.Get(d, "Name"), "HandlerName", J.Get(d, "HandlerName")); }).ToList(),
          "importedFrom", T.Setting("imported_from", "")));
        return;
      }
      if (path == "/api/admin/cfg/save" && req.Method == "POST") {  // samba_cfg nesnesi kaydet (Id=0 => yeni)
        var b = req.JsonBody();
        string tb = J.S(b, "tbl");
        var row = J.DD(J.Get(b, "row"));
        // Only the tables in CfgTables can be written here.
        if (Array.IndexOf(CfgTables, tb) < 0) throw new PosError(400, "Tablo yok.");
        long id = N(row, "Id");
        // Uses the same next-id rule as SaveCfg, one above the current maximum for this tbl.
        if (id <= 0) { var m = T.Get("SELECT MAX(id) AS m FROM samba_cfg WHERE tbl=?", tb); id = (m == null || m["m"] == null ? 0 : Convert.ToInt64(m["m"])) + 1; }
        row["Id"] = id;
        T.Upsert("samba_cfg", new[] { "tbl", "id" }, new[] { "tbl", "id", "data" }, tb, id, J.Str(row));
        // Invalidate follows each write, so later rule evaluation does not reuse a copy built
        // before the change.
        Kural.Invalidate(T.Code);
        Hub.Publish(T.Code, "config", J.Obj("table", tb));
        res.Json(200, J.Obj("id", id));
        return;
      }
      if (path == "/api/admin/cfg/delete" && req.Method == "POST") {// tek nesne sil (bagli alt kayitlarla)
        var b = req.JsonBody();
        // N turns a missing id into 0.
        string tb = J.S(b, "tbl"); long id = N(b, "id");
        if (Array.IndexOf(CfgTables, tb) < 0) throw new PosError(400, "Tablo yok.");
        T.Tx(() => {
          T.Run("DELETE FROM samba_cfg WHERE tbl=? AND id=?", tb, id);
          // Scans every object of the child table and deletes those whose key field equals the
          // deleted id.
          Action<string, string> cascade = (child, key) => {
            foreach (var r in T.All("SELECT id,data FROM samba_cfg WHERE tbl=?", child))
              if (J.Num(J.DD(J.Parse(Convert.ToString(r["data"]))), key) == id) T.Run("DELETE FROM samba_cfg WHERE tbl=? AND id=?", child, r["id"]);
          };
          // Deleting a rule removes its containers and its maps. Deleting a child table's object
          // cascades nothing.
          if (tb == "AppRules") { cascade("ActionContainers", "AppRuleId"); cascade("AppRuleMaps", "AppRuleId"); }
          if (tb == "AppActions") cascade("ActionContainers", "AppActionId");
          if (tb == "AutomationCommands") cascade("AutomationCommandMaps", "AutomationCommandId");
          return 0;
        });
        Kural.Invalidate(T.Code);
        Hub.Publish(T.Code, "config", J.Obj("table", tb));
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/rule/save" && req.Method == "POST") { // kural + aksiyon zinciri + harita (atomik)
        var b = req.JsonBody();
        var rule = J.DD(J.Get(b, "rule"));
        // The name must be non-blank after trimming, and the event name must be non-empty.
        if (J.S(rule, "Name").Trim().Length == 0 || J.S(rule, "EventName").Length == 0) throw new PosError(400, "Kural adı ve olay gerekli.");
        long rid = 0;
        T.Tx(() => {
          // Saving the rule first fixes rid, new or existing, before the chain is rewritten.
          rid = SaveCfg(T, "AppRules", rule);
          foreach (string tb in new[] { "ActionContainers", "AppRuleMaps" }) {            /* temiz yaz: zincir/harita yenilenir */
            foreach (var r in T.All("SELECT id,data FROM samba_cfg WHERE tbl=?", tb))
              if (J.Num(J.DD(J.Parse(Convert.ToString(r["data"]))), "AppRuleId") == rid) T.Run("DELETE FROM samba_cfg WHERE tbl=? AND id=?", tb, r["id"]);
          }
          int so = 0;
          // Id is dropped, so each container gets a fresh id. SortOrder is renumbered 0, 1, 2… in
          // request order, whatever the client sent.
          foreach (var c in J.LL(J.Get(b, "containers")).Select(J.DD)) { c.Remove("Id"); c["AppRuleId"] = rid; c["SortOrder"] = so++; SaveCfg(T, "ActionContainers", c); }
          // The map also loses its Id, is tied to rid and has TerminalId forced to 0.
          var map = J.DD(J.Get(b, "map")); map.Remove("Id"); map["AppRuleId"] = rid; map["TerminalId"] = 0;
          // Scope ids go through N, so missing or non-numeric values become 0.
          foreach (string f in new[] { "DepartmentId", "UserRoleId", "TicketTypeId" }) map[f] = N(map, f);
          // Each save leaves exactly one map for the rule.
          SaveCfg(T, "AppRuleMaps", map);
          return 0;
        });
        Kural.Invalidate(T.Code);
        Hub.Publish(T.Code, "config", J.Obj("table", "AppRules"));
        res.Json(200, J.Obj("id", rid));
        return;
      }
      if (path == "/api/admin/command/save" && req.Method == "POST") { // otomasyon komutu + harita
        var b = req.JsonBody();
        var cmd = J.DD(J.Get(b, "command"));
        if (J.S(cmd, "Name").Trim().Length == 0) throw new PosError(400, "Komut adı gerekli.");
        long cid = 0;
        T.Tx(() => {
          cid = SaveCfg(T, "AutomationCommands", cmd);
          // Every existing map of the command is deleted before the submitted ones are written.
          foreach (var r in T.All("SELECT id,data FROM samba_cfg WHERE tbl='AutomationCommandMaps'"))
            if (J.Num(J.DD(J.Parse(Convert.ToString(r["data"]))), "AutomationCommandId") == cid) T.Run("DELETE FROM samba_cfg WHERE tbl='AutomationCommandMaps' AND id=?", r["id"]);
          // An empty maps list leaves the command with no maps.
          foreach (var m in J.LL(J.Get(b, "maps")).Select(J.DD)) { m.Remove("Id"); m["AutomationCommandId"] = cid; SaveCfg(T, "AutomationCommandMaps", m); }
          return 0;
        });
        Kural.Invalidate(T.Code);
        Hub.Publish(T.Code, "config", J.Obj("table", "AutomationCommands"));
        res.Json(200, J.Obj("id", cid));
        return;
      }
      if (path == "/api/admin/automation/template" && req.Method == "POST") {
        string name = J.S(req.JsonBody(), "name");
        // All objects a template creates are written within one transaction.
        T.Tx(() => { Template(T, name); return 0; });
        Kural.Invalidate(T.Code);
        Hub.Publish(T.Code, "config", J.Obj("table", "AppRules"));
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/states/save" && req.Method == "POST") {
        var b = req.JsonBody();
        long si = N(b, "id");
        // The row is built before the name check, with group_name and name clipped to 60
        // characters and color to 20.
        object[] row = { J.Clip(J.S(b, "group_name"), 60), J.Clip(J.S(b, "name"), 60), N(b, "state_type"), J.Clip(J.S(b, "color"), 20) };
        // Only the name is required, and group_name may be empty.
        if (J.S(b, "name").Trim().Length == 0) throw new PosError(400, "Durum adı gerekli.");
        if (si > 0) T.Run("UPDATE states SET group_name=?,name=?,state_type=?,color=? WHERE id=" + si, row);
        else si = T.Insert("INSERT INTO states(group_name,name,state_type,color) VALUES(?,?,?,?)", row);
        Hub.Publish(T.Code, "config", J.Obj("table", "states"));
        res.Json(200, J.Obj("id", si));
        return;
      }
      if (path == "/api/admin/states/delete" && req.Method == "POST") {
        // Deletes by id only; no other rows are touched.
        T.Run("DELETE FROM states WHERE id=?", N(req.JsonBody(), "id"));
        res.Json(200, J.Obj("ok", true));
        return;
      }
      if (path == "/api/admin/audit") { res.Json(200, J.Obj("rows", T.All("SELECT * FROM audit ORDER BY id DESC LIMIT 300").Cast<object>().ToList())); return; }   /* DB satirlari dictionary; JSON motoru List<object> bekler */

      // Any path not matched above, or a matched path with the wrong method, ends here with 404.
      // For example, a GET to /api/admin/save lands here.
      throw new PosError(404, "Bulunamadı");
    }
  }
}
