/*
 * Loads a tenant's rule configuration (rules, rule maps, action containers, actions, automation
 * commands) as JSON rows from samba_cfg, caches it per tenant code, and runs the rules when an
 * event is fired. Fire builds a flat data dictionary from the ticket and session in RuleCtx,
 * filters rules by event, map and constraints, then runs each matching rule's containers in order
 * through Exec. Pre expands {…} and [:…] placeholders in constraint values, container values,
 * parameters and custom conditions. Actions change the ticket, write to the database or queue UI
 * instructions on RuleCtx, and some fire further events recursively, bounded by Depth. The cache
 * is loaded once per tenant code, so configuration changes need Invalidate before they take
 * effect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    public static class Kural
    {
        // Kural belleği — tenant başına; Invalidate ile boşaltılır.
        private sealed class Cache
        {
            /// <summary>
            /// Sorted by SortOrder, then Id, when loaded, so Fire evaluates rules for one event in
            /// that order.
            /// </summary>
            public List<Dictionary<string, object>> Rules;          // AppRules (Sort sırası + Id)
            /// <summary>
            /// Rows tying an AppRuleId to a department, ticket type and user role; MapOk reads them
            /// to limit where a rule applies.
            /// </summary>
            public List<Dictionary<string, object>> Maps;
            /// <summary>
            /// Links a rule to an action through AppRuleId and AppActionId, with its own SortOrder,
            /// ParameterValues and CustomConstraint.
            /// </summary>
            public List<Dictionary<string, object>> Containers;
            public List<Dictionary<string, object>> Actions;        // AppActions
            public List<Dictionary<string, object>> Commands;       // AutomationCommands
            public List<Dictionary<string, object>> CmdMaps;        // AutomationCommandMaps
            /// <summary>
            /// Built from Actions keyed by Id; when two rows share an Id the first one loaded wins.
            /// </summary>
            public Dictionary<long, Dictionary<string, object>> ActionById;
            /// <summary>
            /// Set when any action row has type MarkTicketAsClosed, whether or not a container
            /// references it.
            /// </summary>
            public bool HasClosingRule;
        }
        /// <summary>
        /// Keyed by the tenant code; an entry stays until Invalidate removes it, so configuration
        /// edits are not seen until then.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Cache> _cache = new ConcurrentDictionary<string, Cache>();
        /// <summary>
        /// Turkish culture used for lowercasing and date text; under it "I" lowercases to dotless
        /// "ı", which RulesPrint has to undo.
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        public static void Invalidate(string tenant)
        {
            Cache c;
            // Removing an absent key is a silent no-op; the next Get call reloads every
            // configuration table for the tenant.
            _cache.TryRemove(tenant, out c);
        }

        private static List<Dictionary<string, object>> Raw(TenantDb db, string tbl)
        {
            // Rows come back in id order, so Maps, Containers, Actions and the command lists keep
            // their stored order unless sorted later.
            var rows = db.All("SELECT data FROM samba_cfg WHERE tbl=? ORDER BY id", tbl);
            return rows.Select(r => J.DD(J.Parse(Convert.ToString(r["data"])))).ToList();
        }

        private static Cache Get(TenantDb db)
        {
            // GetOrAdd with a factory can run the loader more than once under concurrent first
            // access, but only one Cache is stored and returned.
            return _cache.GetOrAdd(db.Code, _ =>
            {
                // Ties on SortOrder fall back to Id; rows with a missing SortOrder read as 0
                // through L and so sort first.
                var rules = Raw(db, "AppRules").OrderBy(r => L(r, "SortOrder")).ThenBy(r => L(r, "Id")).ToList();
                var b = new Cache
                {
                    Rules = rules,
                    Maps = Raw(db, "AppRuleMaps"),
                    Containers = Raw(db, "ActionContainers"),
                    Actions = Raw(db, "AppActions"),
                    Commands = Raw(db, "AutomationCommands"),
                    CmdMaps = Raw(db, "AutomationCommandMaps")
                };
                // GroupBy before ToDictionary keeps duplicate Ids from throwing; rows with no Id
                // collect under key 0.
                b.ActionById = b.Actions.GroupBy(d => L(d, "Id")).ToDictionary(g => g.Key, g => g.First());
                b.HasClosingRule = b.Actions.Any(e => S(e, "ActionType") == "MarkTicketAsClosed");
                return b;
            });
        }

        public static bool HasRules(TenantDb db)
        {
            // Loads the cache if needed; true once at least one AppRules row exists for the
            // tenant.
            return Get(db).Rules.Count > 0;
        }

        // Kurallar varsa ve düzen dışarıdan aktarıldıysa (imported_from) Kural Motoru esastır.
        public static bool SambaMode(TenantDb db)
        {
            // Needs both a rule and a non-empty imported_from setting; a tenant with rules but no
            // imported_from returns false.
            return HasRules(db) && db.Setting("imported_from", "").Length > 0;
        }

        // Bir olayın kurallarında verilen sol tarafa karşılık sabit olarak geçen sağ taraf değerleri.
        public static List<string> ConstraintValues(TenantDb db, string evt, string left)
        {
            var outp = new List<string>();
            // Only rules whose EventName matches evt exactly (ordinal, case-sensitive) are
            // scanned.
            foreach (var rule in Get(db).Rules.Where(x => S(x, "EventName") == evt))
            {
                try
                {
                    // An empty RuleConstraints reads as an empty list. Right-hand values are
                    // collected in rule order without duplicates: with constraints
                    // {L:"State",R:"Paid"} and {L:"State",R:"Paid"} in two rules, the result holds
                    // "Paid" once; entries with an empty R are ignored.
                    foreach (var c in J.LL(J.Parse(S(rule, "RuleConstraints").Length > 0 ? S(rule, "RuleConstraints") : "[]")).Select(J.DD))
                        if (S(c, "L") == left && S(c, "R").Length > 0 && !outp.Contains(S(c, "R"))) outp.Add(S(c, "R"));
                }
                catch { }
            }
            // A rule whose constraints fail to parse is skipped by the catch, and values from
            // earlier rules are kept.
            return outp;
        }

        public static bool RulesCloseTickets(TenantDb db)
        {
            return Get(db).HasClosingRule;
        }

        // Hesap/fiş dışında bir yazdırma işi çalıştıran eylem var mı?
        public static bool RulesPrint(TenantDb db)
        {
            // True when an ExecutePrintJob action's Parameter text mentions none of the receipt
            // words. The Turkish lowercase turns "FİŞ" into "fiş" and "FIS" into "fıs", and
            // replacing ı with i makes the latter "fis", so both spellings are caught.
            return Get(db).Actions.Any(x =>
                S(x, "ActionType") == "ExecutePrintJob"
                && !Regex.IsMatch(Lower(S(x, "Parameter")).Replace('ı', 'i'), "hesap|adisyon|bill|fiş|fis|receipt|makbuz"));
        }

        /// <summary>
        /// Reads a number through J.Num and casts to long, truncating any fraction (3.7 gives 3);
        /// values J.Finite rejects become 0.
        /// </summary>
        private static long L(Dictionary<string, object> d, string k)
        {
            var v = J.Num(d, k);
            return J.Finite(v) ? (long)v : 0;
        }

        private static string S(Dictionary<string, object> d, string k)
        {
            return J.S(d, k);
        }

        private static string Lower(string s)
        {
            // Null becomes "" so callers can lowercase without a null check.
            return (s ?? "").ToLower(Tr);
        }

        // ---------- veri ----------
        public static Dictionary<string, object> Data(RuleCtx c, Dictionary<string, object> extra)
        {
            // Builds the flat key/value view that constraints and placeholders read; it is rebuilt
            // on every call and holds no ticket keys when c.T is null.
            var t = c.T; var db = c.Db;
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            if (t != null)
            {
                // Recalculates totals first so Remaining and Sum reflect the current orders,
                // payments and calculations.
                Adisyon.Recalc(t);
                var ty = db.Get("SELECT name FROM ticket_types WHERE id=?", t.TypeId);
                var dp = db.Get("SELECT name FROM departments WHERE id=?", t.DepartmentId);
                d["TicketId"] = t.Id;
                // Invariant culture keeps the number free of culture-specific group separators
                // when compared as text.
                d["TicketNumber"] = t.Number.ToString(CultureInfo.InvariantCulture);
                d["TicketTypeName"] = ty == null ? "" : Convert.ToString(ty["name"]);
                d["DepartmentName"] = dp == null ? "" : Convert.ToString(dp["name"]);
                // Stored as decimal so One treats these keys numerically: TicketTotal 150 with
                // "Greater" and right side "100" compares 150 > 100.
                d["RemainingAmount"] = (decimal)t.Remaining;
                d["TicketTotal"] = (decimal)t.Sum;
                d["TotalAmount"] = (decimal)t.Sum;
                d["TicketNote"] = t.Note;
                d["IsClosed"] = t.IsClosed;
                d["IsLocked"] = t.IsLocked;
                d["OrderCount"] = t.Orders.Count;
                // EntityName and EntityTypeName are overwritten per entity, so the last entity
                // wins; Entity:<TypeName> keeps one name per type, again the last one.
                foreach (var e in t.Entities)
                {
                    d["EntityName"] = e.Name;
                    d["EntityTypeName"] = e.TypeName;
                    d["Entity:" + e.TypeName] = e.Name;
                    // Ek alanlar ({EntityData:Tip:Alan})
                    try
                    {
                        // Custom is a JSON object of extra fields; each becomes
                        // EntityData:<Type>:<Field> as invariant text. Malformed JSON is skipped
                        // without removing fields already added.
                        foreach (var kv in J.DD(J.Parse(string.IsNullOrEmpty(e.Custom) ? "{}" : e.Custom)))
                            d["EntityData:" + e.TypeName + ":" + kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
                // Each ticket tag and ticket state gets its own prefixed key, read by {TICKET
                // TAG:x} and {TICKET STATE:x}.
                foreach (var tg in t.Tags)
                    d["TicketTag:" + tg.S] = tg.V;
                foreach (var st in t.States)
                    d["TicketState:" + st.S] = st.V;
            }
            // With no session the user name and role name are empty strings, so IsNull constraints
            // on them succeed.
            d["UserName"] = c.S == null ? "" : c.S.UserName;
            d["UserRoleName"] = c.S == null ? "" : c.S.RoleName;
            // Always the fixed text "Server" here.
            d["TerminalName"] = "Server";
            // DB tanıtıcısı (ifade çözümlemesi için)
            d[DbKey] = db;
            // Extra entries are applied last, so event arguments such as State or PreviousState
            // override any ticket field of the same name.
            if (extra != null)
                foreach (var kv in extra) d[kv.Key] = kv.Value;
            return d;
        }
        private const string DbKey = "\u0001db";

        // ---------- kısıt ----------
        private static bool Numeric(object v) { return v is int || v is long || v is double || v is decimal || v is float; }
        /// <summary>
        /// Invariant parse with NumberStyles.Any, so "1,234.5" gives 1234.5; anything unparsable,
        /// including "", gives 0 rather than failing.
        /// </summary>
        private static decimal Dec(object v) { decimal x; decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out x); return x; }

        /// <summary>
        /// Evaluates one constraint {L, O, R} against the data dictionary; R is always expanded
        /// through Pre before comparing.
        /// </summary>
        private static bool One(Dictionary<string, object> data, Dictionary<string, object> c)
        {
            string left = S(c, "L");
            string op = S(c, "O");
            string right = Pre(S(c, "R"), data);
            // A left side that is not a data key is treated as a template and expanded, so it can
            // hold placeholders like {TICKET TOTAL}; expansion yields a string, so the string
            // branch below applies to it. Plain text naming no data key, such as an unset
            // TicketTag:X, reads as empty.
            bool tpl = left.IndexOf('{') >= 0 || left.IndexOf("[:", StringComparison.Ordinal) >= 0;
            object lv = data.ContainsKey(left) ? data[left] : tpl ? Pre(left, data) : "";
            // Null data values read as "" so IsNull and the string comparisons below still work.
            if (lv == null) lv = "";

            // Numeric left values support only Equal, Greater, Less and NotEquals; any other
            // operator, such as Contains, falls back to equality. A right side that does not parse
            // becomes 0, so TicketTotal 0 is "Equal" to "abc".
            if (Numeric(lv))
            {
                decimal l = Dec(lv), r = Dec(right);
                switch (op)
                {
                    case "Equal": return l == r;
                    case "Greater": return l > r;
                    case "Less": return l < r;
                    case "NotEquals": return l != r;
                    default: return l == r;
                }
            }
            // Template results and text values land here; == and Contains compare ordinally, while
            // StartsWith and EndsWith use the current culture.
            string s = Convert.ToString(lv, CultureInfo.InvariantCulture);
            switch (op)
            {
                case "Equal": return s == right;
                case "NotEquals": return s != right;
                case "Contains": return s.Contains(right);
                case "Starts": return s.StartsWith(right);
                case "Ends": return s.EndsWith(right);
                case "IsNull": return string.IsNullOrWhiteSpace(s);
                case "IsNotNull": return !string.IsNullOrWhiteSpace(s);
                // Both sides parse as decimals here, so "12.5" Greater "3" is true even though the
                // text would sort the other way.
                case "Greater": return Dec(s) > Dec(right);
                case "Less": return Dec(s) < Dec(right);
                case "LengthEquals":
                {
                    int len;
                    // The right side must be an integer: s "1234" with R "4" is true, and a
                    // non-numeric R is always false.
                    return int.TryParse(right, out len) && s.Length == len;
                }
                case "Matches":
                {
                    // An invalid pattern makes Matches false and NotMatches true instead of
                    // throwing.
                    try { return Regex.IsMatch(s, right); } catch { return false; }
                }
                case "NotMatches":
                {
                    try { return !Regex.IsMatch(s, right); } catch { return true; }
                }
                case "Before":
                {
                    DateTime a, b;
                    // Both sides must parse as dates under the current culture; if either fails,
                    // Before and After are false.
                    return DateTime.TryParse(s, out a) && DateTime.TryParse(right, out b) && a < b;
                }
                case "After":
                {
                    DateTime a, b;
                    return DateTime.TryParse(s, out a) && DateTime.TryParse(right, out b) && a > b;
                }
            }
            // Unknown operators compare as plain string equality.
            return s == right;
        }

        /// <summary>
        /// A rule passes when its RuleConstraints match under its ConstraintMatch mode and every
        /// applicable EventConstraints part holds.
        /// </summary>
        private static bool Satisfies(Dictionary<string, object> rule, Dictionary<string, object> data)
        {
            List<Dictionary<string, object>> cons;
            string raw = S(rule, "RuleConstraints");
            try
            {
                // Empty text means no constraints; malformed JSON makes the whole rule fail rather
                // than pass.
                cons = raw.Length == 0 ? new List<Dictionary<string, object>>() : J.LL(J.Parse(raw)).Select(J.DD).ToList();
            }
            catch { return false; } // Invalid* → false

            if (cons.Count > 0)
            {
                // Mode 0 or any unlisted value groups constraints by left side: with A=1, A=2 and
                // B=x the rule needs (A=1 or A=2) and B=x.
                switch ((int)L(rule, "ConstraintMatch"))
                {
                    case 1: // Any
                        if (!cons.Any(x => One(data, x))) return false;
                        break;
                    case 2: // All (her bileşen ayrı)
                        if (!cons.All(x => One(data, x))) return false;
                        break;
                    case 3: // NotAll
                        if (cons.All(x => One(data, x))) return false;
                        break;
                    case 4: // None
                        if (cons.Any(x => One(data, x))) return false;
                        break;
                    default: // AllByVariableName: aynı değişken → OR, farklı değişken → AND
                        var grp = cons.GroupBy(x => S(x, "L"));
                        if (!grp.All(g => g.Any(x => One(data, x)))) return false;
                        break;
                }
            }

            // EventConstraints is "key;op;value" parts joined by '#'. Parts with fewer than two
            // fields, or whose key is absent from the data, are skipped rather than failing the
            // rule; "=" is read as Equal and a missing value as "". Example: "State;=;Paid" passes
            // only when data State equals "Paid".
            string ev = S(rule, "EventConstraints");
            if (ev.Length > 0)
                foreach (var part in ev.Split('#'))
                {
                    var kv = part.Split(new[] { ';' });
                    if (kv.Length < 2) continue;
                    if (!data.ContainsKey(kv[0])) continue;
                    if (!One(data, J.Obj("L", kv[0], "O", kv[1] == "Equal" || kv[1] == "=" ? "Equal" : kv[1], "R", kv.Length > 2 ? kv[2] : "")))
                        return false;
                }
            return true;
        }

        private static bool MapOk(Cache cache, Dictionary<string, object> rule, RuleCtx c)
        {
            // Maps matched on AppRuleId; a rule with no maps applies everywhere.
            var maps = cache.Maps.Where(m => L(m, "AppRuleId") == L(rule, "Id")).ToList();
            if (maps.Count == 0) return true;
            // No ticket gives department and ticket type 0, and no session gives role 0, so only
            // maps with 0 in those columns can match then.
            long dep = c.T == null ? 0 : c.T.DepartmentId, tt = c.T == null ? 0 : c.T.TypeId, role = c.S == null ? 0 : c.S.RoleId;
            // A 0 in a map column is a wildcard: a map {DepartmentId:2, TicketTypeId:0,
            // UserRoleId:0} admits any ticket in department 2 for any role.
            return maps.Any(m =>
                (L(m, "DepartmentId") == 0 || L(m, "DepartmentId") == dep) &&
                (L(m, "TicketTypeId") == 0 || L(m, "TicketTypeId") == tt) &&
                (L(m, "UserRoleId") == 0 || L(m, "UserRoleId") == role));
        }

        // ---------- metin önekleri ----------
        private static string Dv(Dictionary<string, object> data, string k)
        {
            object v;
            // Missing keys and null values both give "", so unknown placeholders expand to empty
            // text rather than failing.
            if (!data.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // {AD} [:Alan] {:yerel} parantezleri — yuvalı ({Biri:{:ayar}}) da desteklenir.
        private static string Pre(string s, Dictionary<string, object> data)
        {
            // Text with no '{' and no "[:" is returned unchanged without touching the data; null
            // becomes "".
            if (string.IsNullOrEmpty(s) || (s.IndexOf('{') < 0 && s.IndexOf("[:", StringComparison.Ordinal) < 0)) return s ?? "";
            // [:Key] is replaced once, before the loop, only for keys present in the data; unknown
            // ones stay literally in the text.
            s = Regex.Replace(s, @"\[:([^\]]+)\]", m => data.ContainsKey(m.Groups[1].Value) ? Convert.ToString(data[m.Groups[1].Value], CultureInfo.InvariantCulture) : m.Value);
            // The handle is put in by Data or Expand; without it the setting, entity state and
            // detail-tag lookups give "" or are skipped.
            TenantDb db = data.ContainsKey(DbKey) ? data[DbKey] as TenantDb : null;
            // The patterns exclude nested braces, so inner placeholders resolve first and outer
            // ones on a later pass: {ENTITY DATA:{:Tip}} becomes {ENTITY DATA:Masa:...} and then
            // its value. At most four passes run, stopping early when a pass changes nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                string before = s;
                // {:ayar} — yerel (bilgisayar) ayarı
                s = Regex.Replace(s, @"\{:([^{}]+)\}", m => Dv(data, "Local:" + m.Groups[1].Value));
                // Yerleşik {Ad}, {Ad:param}; bilinmiyorsa bırak.
                s = Regex.Replace(s, @"\{([A-Z][A-Z ]*)(?::([^{}]*))?\}", m =>
                {
                    // The name pattern is case-sensitive and allows only capital letters and
                    // spaces, so "{Ticket Total}" is not recognised here; trailing spaces are
                    // trimmed before the switch.
                    string name = m.Groups[1].Value.Trim(), arg = m.Groups[2].Value;
                    switch (name)
                    {
                        case "TICKET TOTAL": return Dv(data, "TicketTotal");
                        case "REMAINING": case "TICKET REMAINING": return Dv(data, "RemainingAmount");
                        case "TICKET NO": case "TICKET NUMBER": return Dv(data, "TicketNumber");
                        case "TICKET ID": return Dv(data, "TicketId");
                        case "TICKET NOTE": return Dv(data, "TicketNote");
                        case "USER NAME": return Dv(data, "UserName");
                        case "DATE":
                            // Defaults to dd.MM.yyyy in Turkish culture; an invalid custom format
                            // throws, and the catch falls back to dd.MM.yyyy under the current
                            // culture.
                            try { return DateTime.Now.ToString(arg.Length > 0 ? arg : "dd.MM.yyyy", Tr); } catch { return DateTime.Now.ToString("dd.MM.yyyy"); }
                        case "TIME":
                            try { return DateTime.Now.ToString(arg.Length > 0 ? arg : "HH:mm", Tr); } catch { return DateTime.Now.ToString("HH:mm"); }
                        case "TICKET TAG": return Dv(data, "TicketTag:" + arg);
                        case "TICKET STATE": return Dv(data, "TicketState:" + arg);
                        // The argument is an entity type: {ENTITY NAME:Masa} gives that type's
                        // entity. With no argument it gives the last entity's name, and an unknown
                        // type gives "".
                        case "ENTITY NAME": return data.ContainsKey("Entity:" + arg) ? Dv(data, "Entity:" + arg) : (arg.Length == 0 ? Dv(data, "EntityName") : "");
                        case "ENTITY DATA":
                        {
                            int colon = arg.IndexOf(':');
                            // Splits at the first colon, so {ENTITY DATA:Müşteri:Tel} reads
                            // EntityData:Müşteri:Tel; no colon, or a colon at index 0, gives "".
                            return colon > 0 ? Dv(data, "EntityData:" + arg.Substring(0, colon) + ":" + arg.Substring(colon + 1)) : "";
                        }
                        case "ENTITY STATE BY NAME":
                        {
                            // {Entity State By Name:Tür.Varlık:Durum}
                            var mm = Regex.Match(arg, @"^([^.]+)\.(.*):([^:]+)$");
                            // Without a database handle, or with an argument not in
                            // Type.Entity:State form, the result is "".
                            if (!mm.Success || db == null) return "";
                            var st = db.Get("SELECT s.state FROM entity_states s JOIN entities e ON e.id=s.entity_id JOIN entity_types t ON t.id=e.type_id WHERE t.name=? AND e.name=? AND s.state_name=?",
                                mm.Groups[1].Value, mm.Groups[2].Value, mm.Groups[3].Value);
                            return st == null ? "" : Convert.ToString(st["state"]);
                        }
                        // Program settings live under a "ps_" prefix, the same prefix
                        // UpdateProgramSetting writes.
                        case "SETTING": return db == null ? "" : db.Setting("ps_" + arg, "");
                        case "LOCAL SETTING": return Dv(data, "Local:" + arg);
                    }
                    // Unknown names stay in the text unchanged, so the detail-tag step and later
                    // passes can still see them.
                    return m.Value;
                });
                // Detail tags need the database, so they are only expanded when a handle is
                // present.
                if (db != null)
                {
                    var afterBuiltin = s;
                    // Dengeli parantezli detay etiketleri.
                    s = Etiket.ReplaceBalanced(afterBuiltin, (tag, arg) =>
                    {
                        // Returns null for tags that are not detail tags, and for arguments that
                        // still hold a '{' not followed by digits and '}'. Otherwise each detail
                        // row's values are joined with spaces and the rows with ", ".
                        if (!Etiket.IsDetailTag(tag) || Regex.IsMatch(arg, @"\{(?!\d+\})")) return null;
                        return string.Join(", ", Etiket.Details(db, tag, arg, true).Select(r => string.Join(" ", r)));
                    });
                }
                // Yuvalı parantezler için metin değişmeyene dek (en çok 4 kez) tekrarla.
                if (s == before) break;
            }
            return s;
        }

        // Dışarıdan tek satır çözümleme — kural motoruyla aynı sözdizimi.
        public static string Expand(TenantDb db, string s, Dictionary<string, object> extra)
        {
            // Only the database handle and extra are available, so ticket placeholders like
            // {TICKET TOTAL} give "" unless extra supplies TicketTotal.
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d[DbKey] = db;
            if (extra != null) foreach (var kv in extra) d[kv.Key] = kv.Value;
            return Pre(s, d);
        }

        // ---------- eylem ----------
        private static Dictionary<string, string> Params(Dictionary<string, object> action, string containerValues, Dictionary<string, object> data)
        {
            // Builds the action's final string parameters from its Parameter JSON, the container's
            // ParameterValues and the rule data.
            var p = new Dictionary<string, string>();
            string ps = S(action, "Parameter");
            if (ps.Length > 0)
            {
                try
                {
                    // Parameter may be a JSON array of {Key, Value} items (a null Value becomes
                    // "") or a plain object; a parse failure leaves whatever was read before it.
                    var pj = J.Parse(ps);
                    if (J.IsArray(pj))
                        foreach (var kv in J.LL(pj).Select(J.DD))
                            p[S(kv, "Key")] = J.Get(kv, "Value") == null ? "" : S(kv, "Value");
                    else
                        foreach (var kv in J.DD(pj))
                            p[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                }
                catch { }
            }
            // Kapsayıcı değerleri (Ad=Değer, ` veya # ile ayrılmış) eylem parametrelerindeki [:Ad] yerlerine konur.
            string cv = Pre(containerValues ?? "", data);
            // Pairs split at the first '=', so values may contain '='; pairs with no '=' or
            // starting with '=' are dropped, and later duplicates overwrite. "Ad=Masa
            // 1#Durum=Dolu" gives Ad and Durum. Splitting happens after expansion, so an expanded
            // value holding '#' or '`' is split too.
            var vals = new Dictionary<string, string>();
            foreach (var pair in cv.Split(new[] { '`', '#' }))
            {
                int i = pair.IndexOf('=');
                if (i > 0) vals[pair.Substring(0, i)] = pair.Substring(i + 1);
            }
            var outp = new Dictionary<string, string>();
            foreach (var kv in p)
            {
                string raw = kv.Value ?? "";
                // [:Name] looks in container values first, then in the data, and becomes "" when
                // neither has it (unlike Pre, which leaves it); the rest is then expanded by Pre.
                string s = Regex.Replace(raw, @"\[:([^\]]+)\]", m => vals.ContainsKey(m.Groups[1].Value) ? vals[m.Groups[1].Value] : (data.ContainsKey(m.Groups[1].Value) ? Convert.ToString(data[m.Groups[1].Value], CultureInfo.InvariantCulture) : ""));
                outp[kv.Key] = Pre(s, data);
            }
            return outp;
        }

        private static string P(Dictionary<string, string> p, string k)
        {
            string v;
            // Missing keys and null values give "", so the actions below test Length instead of
            // null.
            return p.TryGetValue(k, out v) ? (v ?? "") : "";
        }

        /// <summary>
        /// Runs every rule registered for evt against the current context; actions may fire further
        /// events through this same method.
        /// </summary>
        public static void Fire(RuleCtx c, string evt, Dictionary<string, object> extra)
        {
            // Each active Fire adds one to Depth, so calls arriving with Depth above 6 return at
            // once and a rule chain that keeps triggering itself ends.
            if (c == null || c.Depth > 6) return; // kural→olay zincirinin sonsuz döngüsüne girmesin

            var cache = Get(c.Db);
            if (cache.Rules.Count == 0) return;
            var rules = cache.Rules.Where(r => S(r, "EventName") == evt).ToList();
            if (rules.Count == 0) return;
            // Depth is raised only once there are rules to run; the finally block lowers it again
            // even when a PosError escapes.
            c.Depth++;
            try
            {
                foreach (var rule in rules)
                {
                    // Rebuilt per rule because earlier rules' actions may have changed the ticket,
                    // so later constraints see the updated state.
                    var data = Data(c, extra);
                    // Maps are checked before constraints; a rule failing either runs none of its
                    // containers and is not logged.
                    if (!MapOk(cache, rule, c)) continue;
                    if (!Satisfies(rule, data)) continue;
                    c.Log.Add("kural: " + S(rule, "Name"));

                    // Containers run in SortOrder, then Id.
                    var myContainers = cache.Containers.Where(x => L(x, "AppRuleId") == L(rule, "Id"))
                        .OrderBy(x => L(x, "SortOrder")).ThenBy(x => L(x, "Id"));
                    foreach (var con in myContainers)
                    {
                        Dictionary<string, object> act;
                        // Containers whose AppActionId names no loaded action are skipped.
                        if (!cache.ActionById.TryGetValue(L(con, "AppActionId"), out act)) continue;
                        string custom = S(con, "CustomConstraint").Trim();
                        if (custom.Length > 0)
                        {
                            // Satır ifadesi: [:Alan] ve {..} değerleri çözülür, sonra değerlendirilir.
                            string expr = Pre(Regex.Replace(custom, @"\[:([^\]]+)\]", m => { var d = Data(c, extra); return d.ContainsKey(m.Groups[1].Value) ? Convert.ToString(d[m.Groups[1].Value], CultureInfo.InvariantCulture) : ""; }), Data(c, extra));
                            bool ok; object val = Expr.Eval(expr, out ok);
                            if (!ok) { c.Log.Add("eylem atlandı (koşul çözülemedi): " + S(act, "Name") + " → " + expr); continue; }
                            if (!Expr.Truthy(val)) continue;
                        }
                        // Parameters are built from freshly rebuilt data, so they see changes made
                        // by earlier containers of the same rule.
                        var param = Params(act, S(con, "ParameterValues"), Data(c, extra));
                        // PosError propagates and stops all remaining rules and containers; any
                        // other exception is logged and the next container still runs.
                        try { Exec(c, S(act, "ActionType"), param, extra); }
                        catch (PosError) { throw; }
                        catch (Exception ex) { c.Log.Add("eylem hatası " + S(act, "ActionType") + ": " + ex.Message); }
                    }
                }
            }
            finally { c.Depth--; }
        }

        /// <summary>
        /// Selected orders are kept only if still on the ticket. With nothing selected, allIfNone
        /// picks all orders or none; callers check c.T is not null first.
        /// </summary>
        private static List<TOrder> Targets(RuleCtx c, bool allIfNone)
        {
            if (c.Selected.Count > 0) return c.Selected.Where(o => c.T.Orders.Contains(o)).ToList();
            if (!allIfNone) return new List<TOrder>();
            return c.T.Orders.ToList();
        }

        /// <summary>
        /// Returns null for empty or unrecognised text; callers treat null as "leave the field
        /// unchanged".
        /// </summary>
        private static bool? Bool(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim().ToLowerInvariant();
            if (s == "true" || s == "1" || s == "evet") return true;
            if (s == "false" || s == "0" || s == "hayır" || s == "hayir") return false;
            return null;
        }

        /// <summary>
        /// Carries out one action type with its resolved parameters; every ticket action here
        /// returns early when there is no ticket.
        /// </summary>
        private static void Exec(RuleCtx c, string type, Dictionary<string, string> p, Dictionary<string, object> extra)
        {
            var t = c.T; var db = c.Db;
            switch (type)
            {
                case "UpdateTicketState":
                {
                    if (t == null) return;
                    string sn = P(p, "StateName"), sv = P(p, "State"), cur = P(p, "CurrentState");
                    if (sn.Length == 0) return;
                    // CurrentState acts as a guard: a state of "Open" with CurrentState "Closed"
                    // leaves it alone. Setting the value it already has does nothing and fires no
                    // event.
                    string oldv = t.State(sn);
                    if (cur.Length > 0 && oldv != cur) return;
                    if (oldv == sv) return;
                    t.SetState(sn, sv);
                    // Fires TicketStateUpdated with the new and previous value, which can trigger
                    // further rules one Depth deeper.
                    Fire(c, "TicketStateUpdated", J.Obj("StateName", sn, "State", sv, "PreviousState", oldv));
                    break;
                }
                case "UpdateOrderState":
                {
                    if (t == null) return;
                    // StateValue is passed to the order as a third value; CurrentState skips
                    // orders whose state differs.
                    string sn = P(p, "StateName"), sv = P(p, "State"), cur = P(p, "CurrentState"), ci = P(p, "StateValue");
                    if (sn.Length == 0) return;
                    // With no selection every order on the ticket is updated.
                    foreach (var o in Targets(c, true))
                    {
                        if (cur.Length > 0 && o.State(sn) != cur) continue;
                        o.SetState(sn, sv, ci);
                    }
                    break;
                }
                case "UpdateOrder":
                {
                    if (t == null) return;
                    // Only selected orders are changed; with no selection this action does
                    // nothing.
                    foreach (var o in Targets(c, false))
                    {
                        if (Bool(P(p, "CalculatePrice")) is bool cp) o.CalculatePrice = cp;
                        if (Bool(P(p, "DecreaseInventory")) is bool dv) o.DecreaseInventory = dv;
                        if (Bool(P(p, "Locked")) is bool lk) o.Locked = lk;
                        // Quantity applies only when it parses and is above zero; Price applies
                        // for any parsed value, including 0 or a negative number.
                        if (decimal.TryParse(P(p, "Quantity"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal q) && q > 0) o.Qty = (double)q;
                        if (decimal.TryParse(P(p, "Price"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pr) && P(p, "Price").Length > 0) o.Price = (double)pr;
                        if (P(p, "PriceTag").Length > 0) o.PriceTag = P(p, "PriceTag");
                    }
                    break;
                }
                case "UpdateEntityState":
                {
                    var etn = P(p, "EntityTypeName");
                    string en = P(p, "EntityName"), sn = P(p, "EntityStateName"), sv = P(p, "EntityState"), cur = P(p, "CurrentState");
                    // The state name defaults to "Status" when none is given.
                    if (sn.Length == 0) sn = "Status";
                    if (sv.Length == 0) sv = P(p, "State"); // EntityState boşsa değer State parametresinden alınır.
                    var ids = new List<long>();
                    if (en.Length > 0)
                    {
                        // An empty EntityTypeName makes the type test pass, so the first entity
                        // with that name in any type is picked.
                        var e = db.Get("SELECT e.id FROM entities e JOIN entity_types et ON et.id=e.type_id WHERE e.name=? AND (?='' OR et.name=?)", en, etn, etn);
                        if (e != null) ids.Add(Convert.ToInt64(e["id"]));
                    }
                    else if (t != null)
                    {
                        // Without an entity name, the ticket's entities are used, limited to one
                        // type when EntityTypeName is given.
                        ids.AddRange(t.Entities.Where(e => etn.Length == 0 || e.TypeName == etn).Select(e => e.EntityId));
                    }
                    foreach (long eid in ids)
                    {
                        // The current value is read first so CurrentState can skip entities whose
                        // state differs; a missing state counts as "".
                        var cs = db.Get("SELECT state FROM entity_states WHERE entity_id=? AND state_name=?", eid, sn);
                        string had = cs == null ? "" : Convert.ToString(cs["state"]);
                        if (cur.Length > 0 && had != cur) continue;
                        // (entity_id,state_name) anahtarıyla ekle ya da güncelle.
                        db.Upsert("entity_states", new[] { "entity_id", "state_name" }, new[] { "entity_id", "state_name", "state" }, eid, sn, sv);
                    }
                    break;
                }
                case "UpdateTicketTag":
                {
                    if (t == null) return;
                    string n = P(p, "TagName"), v = P(p, "TagValue");
                    if (n.Length == 0) return;
                    // Removes every tag with this name, so an empty TagValue deletes the tag and a
                    // non-empty one replaces it.
                    t.Tags.RemoveAll(x => x.S == n);
                    if (v.Length > 0) t.Tags.Add(new StateV { S = n, V = v });
                    break;
                }
                case "MarkTicketAsClosed":
                {
                    // Closing stamps ClosedAt with Schema.Now; reopening below clears it to "".
                    if (t != null) { t.IsClosed = true; t.ClosedAt = Schema.Now(); }
                    break;
                }
                case "ReopenClosedTicket":
                {
                    if (t != null) { t.IsClosed = false; t.ClosedAt = ""; }
                    break;
                }
                case "LockTicket":
                {
                    if (t != null) t.IsLocked = true;
                    break;
                }
                case "UnlockTicket":
                {
                    if (t != null) t.IsLocked = false;
                    break;
                }
                // These actions only set flags or queue UI instructions on the context for the
                // caller to act on.
                case "CloseActiveTicket": { c.CloseRequested = true; c.UiAdd("closeTicket"); break; }
                case "DisplayPaymentScreen": { c.PaymentRequested = true; c.UiAdd("payment"); break; }
                case "CreateTicket": { c.UiAdd("newTicket"); break; }
                case "DisplayTicket":
                case "LoadTicket":
                {
                    // DisplayTicket and LoadTicket both need a TicketId; without one nothing is
                    // queued.
                    string tid = P(p, "TicketId");
                    if (tid.Length > 0) c.UiAdd("displayTicket", "id", tid);
                    break;
                }
                case "ShowMessage":
                    c.UiAdd("message", "text", P(p, "Message"));
                    break;
                case "AskQuestion":
                    // The question, its buttons, the automation command to run and a description
                    // go to the UI as one instruction.
                    c.UiAdd("question", "text", P(p, "Question"), "buttons", P(p, "Buttons"), "command", P(p, "AutomationCommand"),
                            "description", P(p, "Description"));
                    break;
                case "ExecuteAutomationCommand":
                {
                    var cmd = P(p, "AutomationCommandName");
                    if (cmd.Length == 0) return;
                    // "Command Value" with a space is preferred over "CommandValue"; the chosen
                    // value is passed under both CommandValue and Value.
                    string cv = P(p, "Command Value").Length > 0 ? P(p, "Command Value") : P(p, "CommandValue");
                    // Komut adı ve değeriyle AutomationCommandExecuted olayı tetiklenir.
                    Fire(c, "AutomationCommandExecuted", J.Obj("AutomationCommandName", cmd,
                        "CommandValue", cv, "Value", cv));
                    break;
                }
                case "ChangeTicketEntity":
                {
                    if (t == null) return;
                    var etn = P(p, "EntityTypeName"); string en = P(p, "EntityName");
                    // An unknown entity type stops the action before anything is removed.
                    var ty = db.Get("SELECT id,name FROM entity_types WHERE name=?", etn);
                    if (ty == null) return;
                    long tid = Convert.ToInt64(ty["id"]);
                    // Any entity of that type is removed first, so an empty name, or a name not
                    // found, leaves the ticket without that type.
                    t.Entities.RemoveAll(e => e.TypeId == tid);
                    if (en.Length > 0)
                    {
                        var e = db.Get("SELECT id,name,custom FROM entities WHERE type_id=? AND name=?", tid, en);
                        if (e != null) t.Entities.Add(new TEnt { TypeId = tid, TypeName = Convert.ToString(ty["name"]), EntityId = Convert.ToInt64(e["id"]), Name = Convert.ToString(e["name"]), Custom = Convert.ToString(e["custom"]) });
                    }
                    break;
                }
                case "TagOrder":
                case "UntagOrder":
                {
                    if (t == null) return;
                    string g = P(p, "OrderTagName"), v = P(p, "OrderTagValue");
                    if (g.Length == 0) return;
                    decimal prc;
                    // An empty or unparsable OrderTagPrice leaves prc at 0, so the tag adds no
                    // price.
                    decimal.TryParse(P(p, "OrderTagPrice"), NumberStyles.Any, CultureInfo.InvariantCulture, out prc);
                    foreach (var o in Targets(c, false))
                    {
                        // TagOrder removes the whole group before adding, so one value per group
                        // remains; UntagOrder removes only the matching value, or the whole group
                        // when OrderTagValue is empty.
                        o.Tags.RemoveAll(x => x.TagName == g && (v.Length == 0 || x.Tag == v || type == "TagOrder"));
                        if (type == "TagOrder" && v.Length > 0)
                            o.Tags.Add(new TagV { TagName = g, Tag = v, Price = (double)prc, Qty = 1 });
                    }
                    break;
                }
                case "CancelOrders":
                {
                    if (t != null)
                        foreach (var o in Targets(c, false).Where(o => !o.Locked).ToList())
                            t.Orders.Remove(o);
                    break;
                }
                case "CancelTicketPayments":
                {
                    // Removes every payment on the ticket.
                    if (t != null) t.Payments.RemoveAll(x => true);
                    break;
                }
                case "PayTicket":
                {
                    if (t == null) return;
                    // Totals are recalculated so Remaining is current before paying.
                    Adisyon.Recalc(t);
                    var typ = db.Get("SELECT id,name FROM payment_types WHERE name=?", P(p, "PaymentTypeName"));
                    if (typ == null || t.Remaining <= 0) return;
                    decimal amt;
                    // A missing, invalid or non-positive Amount pays the whole remainder; any
                    // amount is capped, so Remaining 80 with Amount 100 pays 80.
                    if (!decimal.TryParse(P(p, "Amount"), NumberStyles.Any, CultureInfo.InvariantCulture, out amt) || amt <= 0) amt = (decimal)t.Remaining;
                    amt = Math.Min(amt, (decimal)t.Remaining);
                    t.Payments.Add(new TPay { TypeId = Convert.ToInt64(typ["id"]), Name = Convert.ToString(typ["name"]), Amount = (double)amt, Tendered = (double)amt, Date = Schema.Now(), User = c.S == null ? "" : c.S.UserName });
                    // Fires PaymentProcessed with the type name and the decimal amount actually
                    // paid.
                    Fire(c, "PaymentProcessed", J.Obj("PaymentTypeName", Convert.ToString(typ["name"]), "Amount", amt));
                    break;
                }
                case "UpdateTicketService":
                case "UpdateTicketCalculation":
                {
                    if (t == null) return;
                    // ServiceName is used when present, otherwise CalculationType; an unknown
                    // calc_types name does nothing.
                    string name = P(p, "ServiceName").Length > 0 ? P(p, "ServiceName") : P(p, "CalculationType");
                    var ct = db.Get("SELECT * FROM calc_types WHERE name=?", name);
                    if (ct == null) return;
                    decimal amt;
                    bool hasAmt = decimal.TryParse(P(p, "Amount"), NumberStyles.Any, CultureInfo.InvariantCulture, out amt) && P(p, "Amount").Length > 0;
                    // One calculation per type: an existing entry is updated in place rather than
                    // added again.
                    var existing = t.Calcs.FirstOrDefault(x => x.TypeId == Convert.ToInt64(ct["id"]));
                    if (existing == null)
                    {
                        existing = new TCalc { TypeId = Convert.ToInt64(ct["id"]) };
                        t.Calcs.Add(existing);
                    }
                    existing.Name = Convert.ToString(ct["name"]);
                    existing.Method = Convert.ToInt32(ct["method"]);
                    // An explicit Amount overrides the type's stored amount; with none, the
                    // calc_types amount is used.
                    existing.Amount = hasAmt ? (double)amt : Convert.ToDouble(ct["amount"]);
                    existing.Decrease = Convert.ToInt64(ct["decrease"]) == 1;
                    existing.UsePlain = Convert.ToInt64(ct["use_plain_sum"]) == 1;
                    existing.Sort = Convert.ToInt32(ct["sort"]);
                    break;
                }
                case "ChangeTicketProperties":
                {
                    // Only a non-empty TicketNote changes the note, so this action cannot clear
                    // it.
                    if (t != null && P(p, "TicketNote").Length > 0) t.Note = P(p, "TicketNote");
                    break;
                }
                case "UpdateEntityData":
                {
                    var etn = P(p, "EntityTypeName");
                    string en = P(p, "EntityName"), fld = P(p, "FieldName"), val = P(p, "FieldValue");
                    Dictionary<string, object> row;
                    // With a name the entity is looked up in the database (any type when
                    // EntityTypeName is empty); otherwise the first ticket entity of the type is
                    // used.
                    if (en.Length > 0)
                        row = db.Get("SELECT e.id,e.custom FROM entities e JOIN entity_types et ON et.id=e.type_id WHERE e.name=? AND (?='' OR et.name=?)", en, etn, etn);
                    else
                        row = t != null && t.Entities.Any(x => etn.Length == 0 || x.TypeName == etn)
                            ? db.Get("SELECT id,custom FROM entities WHERE id=?", t.Entities.First(x => etn.Length == 0 || x.TypeName == etn).EntityId) : null;
                    if (row == null || fld.Length == 0) return;
                    // The stored custom JSON is merged: only FieldName is set, as text, and all
                    // other fields are kept before writing it back.
                    var cu = J.DD(J.Parse(Convert.ToString(row["custom"]).Length > 0 ? Convert.ToString(row["custom"]) : "{}"));
                    cu[fld] = val;
                    db.Run("UPDATE entities SET custom=? WHERE id=?", J.Str(cu), row["id"]);
                    break;
                }
                case "UpdateEntityNote":
                {
                    if (t == null) return;
                    var etn = P(p, "EntityTypeName");
                    // Writes the same Note to every ticket entity of the type, or to all of them
                    // when no type is given.
                    foreach (var e in t.Entities.Where(x => etn.Length == 0 || x.TypeName == etn))
                        db.Run("UPDATE entities SET notes=? WHERE id=?", P(p, "Note"), e.EntityId);
                    break;
                }
                case "UpdateProgramSetting":
                {
                    string sn = P(p, "SettingName"), sv = P(p, "SettingValue"), mode = P(p, "UpdateType");
                    if (sn.Length == 0) return;
                    // Increase and Decrease work on numbers; unparsable values count as 0, so a
                    // current "5" with SettingValue "2" and Increase stores "7".
                    if (mode == "Increase" || mode == "Decrease")
                    {
                        decimal cur, d;
                        decimal.TryParse(db.Setting("ps_" + sn, ""), NumberStyles.Any, CultureInfo.InvariantCulture, out cur);
                        decimal.TryParse(sv, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
                        sv = (mode == "Increase" ? cur + d : cur - d).ToString(CultureInfo.InvariantCulture);
                    }
                    else if (mode == "Toggle")
                        sv = db.Setting("ps_" + sn, "") == sv ? "" : sv;
                    db.SetSetting("ps_" + sn, sv);
                    break;
                }
                case "ExecutePrintJob":
                {
                    string job = P(p, "PrintJobName");
                    if (job.Length == 0) return;
                    // Queues a print instruction with the ticket id (0 without a ticket) and
                    // "StateName=State", which is just "=" when both are empty; the job name is
                    // also added to Prints.
                    c.UiAdd("print", "job", job, "ticketId", t == null ? 0 : t.Id, "orderState", P(p, "OrderStateName") + "=" + P(p, "OrderState"));
                    c.Prints.Add(job);
                    break;
                }
                case "AddTask":
                {
                    string tt = P(p, "TaskTypeName");
                    if (tt.Length == 0) return;
                    var cf = new Dictionary<string, object>();
                    // Splits only at commas followed by a key and '=', so values may hold commas:
                    // "a=1,2, b=3" gives a="1,2" and b="3".
                    foreach (var frag in Regex.Split(P(p, "CustomFields"), @",(?=\s*[^,=]+=)"))
                    {
                        int i = frag.IndexOf('=');
                        if (i > 0) cf[frag.Substring(0, i).Trim()] = frag.Substring(i + 1).Trim();
                    }
                    db.Insert("INSERT INTO tasks(type,identifier,name,content,state,custom,start_date,end_date,completed,created_at,user) VALUES(?,?,?,?,?,?,?,?,?,?,?)",
                        tt, P(p, "Identifier"), P(p, "Name"), P(p, "Content"), P(p, "State"), J.Str(cf),
                        P(p, "StartDate").Length > 0 ? P(p, "StartDate") : Schema.Now(), P(p, "EndDate"),
                        Bool(P(p, "Completed")) == true ? 1 : 0, Schema.Now(), c.S == null ? "" : c.S.UserName);
                    // Keeps at most the 2000 newest tasks of this type, by id, deleting older
                    // ones.
                    db.Run("DELETE FROM tasks WHERE type=? AND id NOT IN (SELECT id FROM tasks WHERE type=? ORDER BY id DESC LIMIT 2000)", tt, tt);
                    c.TasksChanged = true;
                    break;
                }
                case "SetWidgetValue":
                    c.UiAdd("widget", "name", P(p, "WidgetName"), "value", P(p, "Value"));
                    break;
                case "NavigateModule":
                    c.UiAdd("navigate", "module", P(p, "ModuleName"), "parameter", P(p, "Parameter"));
                    break;
                // Unknown action types are logged and otherwise ignored.
                default:
                    c.Log.Add("desteklenmeyen eylem: " + type);
                    break;
            }
        }

        // ---------- otomasyon komutları ----------
        public static List<object> Commands(TenantDb db)
        {
            // Shapes automation commands for the UI, in SortOrder then Id order, each with its
            // display maps.
            var cache = Get(db);
            return cache.Commands
                .OrderBy(x => L(x, "SortOrder")).ThenBy(x => L(x, "Id"))
                .Select(cmd =>
                {
                    // Each map gives display flags plus department, role and ticket type ids,
                    // where 0 reads as any, and the enabled and visible state lists.
                    var maps = cache.CmdMaps.Where(m => L(m, "AutomationCommandId") == L(cmd, "Id")).Select(m => (object)J.Obj(
                        "onTicket", J.Get(m, "DisplayOnTicket"), "onOrders", J.Get(m, "DisplayOnOrders"),
                        "onPayment", J.Get(m, "DisplayOnPayment"), "underTicket", J.Get(m, "DisplayUnderTicket"),
                        "underTicket2", J.Get(m, "DisplayUnderTicket2"),
                        "dep", L(m, "DepartmentId"), "role", L(m, "UserRoleId"), "ticketType", L(m, "TicketTypeId"),
                        "enabled", S(m, "EnabledStates"), "visible", S(m, "VisibleStates"))).ToList();
                    // Başlıktaki biçim etiketleri atılır; boş kalırsa komut adı kullanılır.
                    string header = Regex.Replace(S(cmd, "ButtonHeader"), "<[^>]+>", "").Trim();
                    // The header has markup tags stripped and falls back to the command name when
                    // empty; the color goes through Aktarma.Color.
                    return (object)J.Obj(
                        "name", S(cmd, "Name"),
                        "header", header.Length > 0 ? header : S(cmd, "Name"),
                        "color", Aktarma.Color(J.Get(cmd, "Color")),
                        "values", S(cmd, "Values"),
                        "confirm", L(cmd, "ConfirmationType"),
                        "clearSelection", J.Get(cmd, "ClearSelection"),
                        "maps", maps);
                }).ToList();
        }
    }
}
