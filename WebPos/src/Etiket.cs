/*
 * Expands report detail tags inside text templates and runs stored custom reports. ReplaceBalanced
 * finds each {UPPER TAG:arg} whose braces balance and lets a callback replace it. Details turns
 * one detail tag into a SELECT over a fixed join: field names are mapped to columns through the
 * Cols whitelist, and rows are then filtered, optionally grouped with .Sum or .Count, and
 * optionally reformatted. CustomReport reads a report template from samba_cfg line by line and
 * builds titled tables. Their rows come from Details or from Kural.Expand applied to the caller's
 * local values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// Rapor detay etiketleri ({REPORT ORDER DETAILS:alanlar[:süzgeçler][::biçim]}) ve
    /// içe aktarılan özel raporlar (samba_cfg, tbl='CustomReports').
    /// </summary>
    public static class Etiket
    {
        /// <summary>
        /// \G anchors the match at the index passed to Match, so a tag is recognized only where '{'
        /// is directly followed by an uppercase name and a colon; "{lower:x}" never matches.
        /// </summary>
        static readonly Regex RxTag = new Regex(@"\G\{([A-Z][A-Z ]*):");

        /// <summary>Her {ETİKET:arg} için f(etiket, arg) çağrılır; arg açılan parantezi dengeleyen paranteze kadardır. null dönerse metin aynen kalır.</summary>
        public static string ReplaceBalanced(string s, Func<string, string, string> f)
        {
            // Null gives an empty string, and an empty string is returned as it is.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                Match m = s[i] == '{' ? RxTag.Match(s, i) : Match.Empty;
                int end = -1;
                if (m.Success)
                {
                    // Depth starts at 1 for the tag's own brace and counts nested braces, so in
                    // "{X:1{:b}}" the tag ends at the last brace and its argument is "1{:b}".
                    int depth = 1;
                    for (int j = i + m.Length; j < s.Length && end < 0; j++)
                        if (s[j] == '{') depth++;
                        else if (s[j] == '}' && --depth == 0) end = j;
                }
                // When there is no tag or no balancing close brace, one character is copied and
                // scanning continues, so an unclosed "{A:{b}" survives unchanged.
                if (end < 0) { sb.Append(s[i]); i++; continue; }
                int a = i + m.Length;
                // The tag name is trimmed, but the argument is passed untrimmed, exactly as it
                // appears between the colon and the closing brace.
                string r = f(m.Groups[1].Value.Trim(), s.Substring(a, end - a));
                // A null result keeps the whole original tag text, braces included.
                sb.Append(r ?? s.Substring(i, end + 1 - i));
                // Scanning resumes after the closing brace, so tags nested inside a replaced
                // argument are not visited again here.
                i = end + 1;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every FROM clause aliases tickets as t, because Details filters on t.wp_id and orders by
        /// t.id for all tags.
        /// </summary>
        static readonly Dictionary<string, string> Bases = new Dictionary<string, string>
        {
            { "REPORT TICKET DETAILS", "FROM tickets t" },
            { "REPORT ORDER DETAILS", "FROM orders o JOIN tickets t ON t.id=o.ticket_id" },
            { "REPORT PAYMENT DETAILS", "FROM payments p JOIN tickets t ON t.id=p.ticket_id" },
            { "REPORT ENTITY DETAILS", "FROM ticket_entities te JOIN tickets t ON t.id=te.ticket_id LEFT JOIN entity_types et ON et.id=te.type_id" },
        };
        /// <summary>Şablondaki alan adı → sütun. SQL'e yalnız bu tablodaki metin girer.</summary>
        static readonly Dictionary<string, string> Cols = new Dictionary<string, string>
        {
            { "T.TicketNumber", "t.number" }, { "T.Date", "t.date" }, { "T.TotalAmount", "t.total" }, { "T.RemainingAmount", "t.remaining" },
            { "T.Note", "t.note" }, { "T.User", "t.created_by" },
            { "T.TicketType", "(SELECT name FROM ticket_types WHERE id=t.ticket_type_id)" },
            { "T.Department", "(SELECT name FROM departments WHERE id=t.department_id)" },
            { "O.MenuItemName", "o.name" }, { "O.PortionName", "o.portion" }, { "O.Quantity", "o.qty" }, { "O.Price", "o.price" },
            { "O.Total", "o.qty*o.price" }, { "O.GroupCode", "o.group_code" }, { "O.User", "o.user" },
            { "P.Name", "p.name" }, { "P.Amount", "p.amount" }, { "P.Date", "p.date" }, { "P.User", "p.user" },
            { "E.Name", "te.name" }, { "E.EntityType", "et.name" },
        };

        public static bool IsDetailTag(string tag) { return tag != null && Bases.ContainsKey(tag); }

        /// <summary>
        /// Doubles print in the invariant culture with at most two decimals and no trailing zeros,
        /// e.g. 70.0 gives "70" and 12.5 gives "12.5". Filters and grouping compare these strings,
        /// so a double 2.0 and a long 2 match.
        /// </summary>
        static string Cell(object v)
        {
            if (v is double) return ((double)v).ToString("0.##", CultureInfo.InvariantCulture);
            return J.S(v);
        }

        /// <summary>Etiketin tablosundaki satırlar, hücre metinleri olarak. arg = alanlar[:süzgeçler][::biçim].</summary>
        public static List<List<string>> Details(TenantDb db, string tag, string arg, bool currentPeriod)
        {
            if (!IsDetailTag(tag)) throw new PosError(400, "Bilinmeyen rapor etiketi: " + tag);
            string format = null;
            // The first "::" splits off the format, then the first ':' splits fields from filters.
            // For example, "O.MenuItemName,O.Quantity.Sum:O.GroupCode=X::- {0} x {1}" gives two
            // fields, one filter and the format "- {0} x {1}".
            int fi = arg.IndexOf("::", StringComparison.Ordinal);
            if (fi >= 0) { format = arg.Substring(fi + 2); arg = arg.Substring(0, fi); }
            int ci = arg.IndexOf(':');
            string filterText = ci >= 0 ? arg.Substring(ci + 1) : "";
            var fields = (ci >= 0 ? arg.Substring(0, ci) : arg).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // Filters are comma-separated name=value pairs split at the first '='. Pieces without
            // '=' are dropped.
            var filters = filterText.Split(',').Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2)
                .Select(x => new KeyValuePair<string, string>(x[0].Trim(), x[1].Trim())).ToList();

            // ".Sum" / ".Count" eki alanı düz alanlara göre gruplayıp toplar / sayar.
            Func<string, string> plain = f => f.EndsWith(".Sum") ? f.Substring(0, f.Length - 4) : f.EndsWith(".Count") ? f.Substring(0, f.Length - 6) : f;
            // Plain field names and filter names are merged without duplicates, so a filter column
            // is fetched even when it is not displayed.
            var names = fields.Select(plain).Concat(filters.Select(x => x.Key)).Distinct().ToList();
            // Names missing from Cols select an empty string literal, so only whitelisted text
            // reaches the SQL and unknown fields give empty cells. Each column is aliased c0, c1
            // and so on by its position in names.
            string sql = "SELECT " + string.Join(",", names.Select((n, k) => (Cols.ContainsKey(n) ? Cols[n] : "''") + " AS c" + k)) + " " + Bases[tag];
            var args = new List<object>();
            if (currentPeriod)
            {
                // Picks the open work period (end_at NULL) if there is one, otherwise the one with
                // the highest id. With no work period at all, 0 is bound as the id.
                var wp = db.Get("SELECT id FROM work_periods ORDER BY CASE WHEN end_at IS NULL THEN 0 ELSE 1 END, id DESC LIMIT 1");
                sql += " WHERE t.wp_id=?";
                args.Add(wp == null ? 0L : Convert.ToInt64(wp["id"]));
            }
            // Filters are applied in memory after all rows are read, as exact, case-sensitive
            // comparisons of the formatted cell text.
            var rows = db.All(sql + " ORDER BY t.id", args.ToArray())
                .Select(r => names.Select((n, k) => r["c" + k]).ToList())
                .Where(r => filters.All(x => Cell(r[names.IndexOf(x.Key)]) == x.Value)).ToList();

            // keys holds the positions of the plain fields. If every field is plain, rows map one
            // to one; otherwise rows are grouped by their key cells.
            var keys = fields.Where(f => plain(f) == f).Select(f => names.IndexOf(f)).ToList();
            List<List<string>> cells;
            if (keys.Count == fields.Count) cells = rows.Select(r => fields.Select(f => Cell(r[names.IndexOf(f)])).ToList()).ToList();
            else
                cells = rows.GroupBy(r => string.Join("\u0001", keys.Select(k => Cell(r[k]))))
                    .Select(g => fields.Select(f =>
                    {
                        int k = names.IndexOf(plain(f));
                        if (f.EndsWith(".Count")) return g.Count().ToString(CultureInfo.InvariantCulture);
                        // .Count counts the group's rows, and .Sum adds the values with
                        // non-numbers counted as 0. Plain fields take the group's first row, e.g.
                        // Ayran rows with quantities 2 and 1 give "Ayran","3".
                        if (f.EndsWith(".Sum")) return Cell(g.Sum(r => J.Finite(J.Num(r[k])) ? J.Num(r[k]) : 0));
                        return Cell(g.First()[k]);
                    }).ToList()).ToList();
            if (format == null) return cells;
            // Each {n} takes cell n, or empty when out of range. The result is then split at '|'
            // into new cells, so "{0}|{1}" yields two cells.
            return cells.Select(c => Regex.Replace(format, @"\{(\d+)\}", m => { int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); return n < c.Count ? c[n] : ""; })
                .Split('|').ToList()).ToList();
        }

        /// <summary>Bilgi ekranı: samba_cfg'deki özel raporu yerel değerlerle çalıştırır.</summary>
        public static Dictionary<string, object> CustomReport(TenantDb db, string name, Dictionary<string, object> locals)
        {
            // Every CustomReports row is parsed, and the first whose Name matches exactly is used;
            // when none matches, the result is 404.
            var rep = db.All("SELECT data FROM samba_cfg WHERE tbl='CustomReports' ORDER BY id").Select(r => J.DD(J.Parse(J.S(r["data"]))))
                .FirstOrDefault(r => J.S(r, "Name") == name);
            if (rep == null) throw new PosError(404, "Rapor bulunamadı: " + name);
            var tables = new List<object>();
            Dictionary<string, object> cur = null;
            // table() starts a new table only when none is open, so header or row lines before any
            // title get an untitled table.
            Func<Dictionary<string, object>> table = () =>
            {
                if (cur == null) { cur = J.Obj("title", "", "header", new List<object>(), "rows", new List<object>()); tables.Add(cur); }
                return cur;
            };
            foreach (string raw in J.S(rep, "Template").Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                Match m;
                // A line like "[Title]" or "[Title:extra]" closes the current table and opens a
                // new one titled with the text before the colon.
                if ((m = Regex.Match(line, @"^\[([^:\]]*)(:[^\]]*)?\]$")).Success)
                {
                    cur = null; table()["title"] = m.Groups[1].Value.Trim();
                }
                else if (line.StartsWith(">"))
                    table()["header"] = line.TrimStart('>').Split('|').Select(x => (object)x.Trim()).ToList();
                else if ((m = Regex.Match(line, @"^\{([A-Z][A-Z ]*):(.*)\}$")).Success && IsDetailTag(m.Groups[1].Value.Trim()))
                {
                    // Bilgi ekranının yerel değerlerinde tarih aralığı yok; POS rapor ekranı gibi
                    // açık (yoksa son) çalışma dönemi gösterilir.
                    foreach (var r in Details(db, m.Groups[1].Value.Trim(), m.Groups[2].Value, true))
                        J.LL(table()["rows"]).Add(r.Cast<object>().ToList());
                }
                else J.LL(table()["rows"]).Add(Kural.Expand(db, line, locals).Split('|').Select(x => (object)x.Trim()).ToList());
            }
            return J.Obj("name", name, "tables", tables);
        }
    }
}
