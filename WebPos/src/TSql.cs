/*
 * Translates SQLite-flavoured SQL into SQL Server T-SQL along two paths. For queries, Dml caches
 * the output of DmlCore, which lexes the text into tokens tagged with kind and parenthesis depth,
 * rewrites them in place, turns LIMIT n into TOP (n) and joins the tokens back together. For
 * schema scripts, Ddl splits the script into statements and first collects the indexed columns of
 * each table. It then rewrites CREATE TABLE, CREATE INDEX and ALTER TABLE ADD COLUMN into guarded
 * T-SQL and passes any other statement through Dml. INSERT OR, ON CONFLICT, LIMIT with OFFSET and
 * LIMIT after UNION, EXCEPT or INTERSECT raise NotSupportedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WebPos
{
    /// <summary>
    /// SQLite diline özel SQL'i Microsoft SQL Server T-SQL'ine çevirir ve
    /// veritabanı şemasını (DDL) T-SQL'e dönüştürür.
    /// DML'de `?`, `@p0,@p1,...` ile değiştirilir.
    /// </summary>
    public static class TSql
    {
        /// <summary>
        /// Keyed by the exact input text, so queries that differ only in spacing or case get
        /// separate entries; entries are only added here, never removed.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();

        // T-SQL'de ayrılmış olduğu için tanımlayıcı olarak köşeli parantez içine alınması gereken kelimeler.
        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "user", "plan", "key", "file", "open", "close", "percent", "current"
        };

        // ---- DML (parameterized queries; executed as-is) ---------------------

        /// <summary>MSSQL'e gönderilecek T-SQL'i döndür. Sonuç önbelleğe alınır.</summary>
        public static string Dml(string sql)
        {
            // Null is cached under the empty string. If DmlCore throws, ConcurrentDictionary
            // stores nothing, so the same unsupported query throws again on every call.
            return _cache.GetOrAdd(sql ?? "", DmlCore);
        }

        public static string Q(string id)
        {
            // Doubling ']' keeps the name inside one bracket pair, e.g. a]b becomes [a]]b]; null
            // gives [].
            return "[" + (id ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>Metni token'lara ayırır (boşluk, yorum, string, tanımlayıcı, sayı, parametre, operatör) ve
        /// her token'a parantez derinliğini atar.</summary>
        static List<Tok> Lex(string s)
        {
            // Produces one token per run of input, so concatenating every T value rebuilds the
            // statement with blanks collapsed and comments removed.
            var tok = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '\'')
                {
                    // metin string — 'it''s'de '' kaçış.
                    int j = i + 1; var sb = new StringBuilder("'");
                    while (j < s.Length)
                    {
                        // A doubled quote stays inside the literal; an unclosed literal runs to
                        // the end of the input and still gets a closing quote.
                        if (s[j] == '\'') { if (j + 1 < s.Length && s[j + 1] == '\'') { sb.Append("''"); j += 2; continue; } break; }
                        sb.Append(s[j++]);
                    }
                    sb.Append('\'');
                    tok.Add(new Tok { K = 's', T = sb.ToString() });
                    // Skips the closing quote; with an unclosed literal j is already past the end,
                    // so the loop stops.
                    i = j + 1;
                }
                else if (c == '"' || c == '[')
                {
                    char close = c == '"' ? '"' : ']';
                    // An unclosed "..." or [...] identifier takes the rest of the input.
                    int j = s.IndexOf(close, i + 1); if (j < 0) j = s.Length - 1;
                    tok.Add(new Tok { K = 'i', T = s.Substring(i, j - i + 1) });
                    i = j + 1;
                }
                else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    // The comment becomes a single blank, and the newline is left for the
                    // whitespace branch.
                    int j = s.IndexOf('\n', i); if (j < 0) j = s.Length;
                    tok.Add(new Tok { K = 'b', T = " " });
                    i = j;
                }
                else if (char.IsWhiteSpace(c))
                {
                    int j = i; while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
                    tok.Add(new Tok { K = 'b', T = " " });
                    i = j;
                }
                else if (char.IsLetter(c) || c == '_' || c == '@')
                {
                    // A leading '@' keeps named parameters such as @id together as a single word
                    // token.
                    int j = i + 1; while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                    tok.Add(new Tok { K = 'w', T = s.Substring(i, j - i) });
                    i = j;
                }
                else if (char.IsDigit(c))
                {
                    // Digits and dots only, so 1.5 is one token and a sign stays a separate
                    // operator.
                    int j = i; while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                    tok.Add(new Tok { K = 'n', T = s.Substring(i, j - i) });
                    i = j;
                }
                else if (c == '?') { tok.Add(new Tok { K = 'p', T = "?" }); i++; }
                else if (c == '|' && i + 1 < s.Length && s[i + 1] == '|') { tok.Add(new Tok { K = 'o', T = "+" }); i += 2; }
                else { tok.Add(new Tok { K = 'o', T = c.ToString() }); i++; }
            }
            // derinlik: ( ile başla, ) ile kapat
            {
                // A ')' is tagged after the decrement and a '(' before the increment, so each
                // bracket pair shares its outer depth: in SELECT (a), SELECT, ( and ) are at 0 and
                // a is at 1.
                int d = 0;
                foreach (var t in tok)
                {
                    if (t.T == ")") d--;
                    t.D = d;
                    if (t.T == "(") d++;
                }
            }
            return tok;
        }

        /// <summary>
        /// Next and Prev skip blank tokens and return null at either end; W matches a word token
        /// case-insensitively and is false for null.
        /// </summary>
        static Tok Next(List<Tok> l, int i) { for (int k = i + 1; k < l.Count; k++) { if (l[k].K != 'b') return l[k]; } return null; }
        static Tok Prev(List<Tok> l, int i) { for (int k = i - 1; k >= 0; k--) { if (l[k].K != 'b') return l[k]; } return null; }
        static bool W(Tok t, string w) { return t != null && t.K == 'w' && t.T.Equals(w, StringComparison.OrdinalIgnoreCase); }

        static string DmlCore(string sql)
        {
            // Upsert forms are rejected before any token work.
            if (Regex.IsMatch(sql, @"^\s*INSERT\s+OR\s+", RegexOptions.IgnoreCase) || Regex.IsMatch(sql, @"\bON\s+CONFLICT\b", RegexOptions.IgnoreCase))
                throw new NotSupportedException("SQL Server için Upsert kullanın: " + sql);
            var t = Lex(sql);
            int p = 0;
            // 1) ? → @pN ; '...' → N'...' ; kelimeler: IFNULL → COALESCE, LENGTH → LEN, ayrılmış kelimeler [..], AS tipleri
            for (int i = 0; i < t.Count; i++)
            {
                var tok = t[i];
                // Placeholders are numbered left to right from zero per statement: a=? AND b=?
                // becomes a=@p0 AND b=@p1.
                if (tok.K == 'p') tok.T = "@p" + p++.ToString(CultureInfo.InvariantCulture);
                else if (tok.K == 's') { Tok pv = i > 0 ? t[i - 1] : null; if (pv == null || pv.K != 'w' || !pv.T.Equals("N", StringComparison.OrdinalIgnoreCase)) tok.T = "N" + tok.T; }
                else if (tok.K == 'w')
                {
                    var next = Next(t, i);
                    var prev = Prev(t, i);
                    // Renamed only when a '(' follows, so a column that happens to be named ifnull
                    // or length keeps its name.
                    if (W(tok, "IFNULL") && next != null && next.T == "(") { tok.T = "COALESCE"; }
                    else if (W(tok, "LENGTH") && next != null && next.T == "(") { tok.T = "LEN"; }          // dize uzunluğu
                    else // alias'lı kelimeler
                    {
                        // A reserved word not used as a function call is bracketed, and continue
                        // skips the type mapping below.
                        if (Reserved.Contains(tok.T) && (next == null || !(next.T == "(")))
                            { if (!W(prev, "AS")) { tok.T = Q(tok.T); continue; } }             // SELECT user kolon olmak istiyorsa bunu köşeli parantez içinde bu şekilde alacak.
                        // After AS, a reserved word is bracketed as an alias name.
                        if (Reserved.Contains(tok.T) && W(prev,"AS"))
                            tok.T = Q(tok.T);
                        else if (W(prev, "AS") && W(tok, "TEXT") && i >= 2) tok.T = "NVARCHAR(MAX)";    // SQLite type → T-SQL
                        else if (W(prev, "AS") && W(tok, "REAL")) tok.T = "FLOAT";
                        else if (W(prev, "AS") && W(tok, "INTEGER")) tok.T = "BIGINT";
                    }
                }
            }
            // 2) LIMIT n: aynı derinlikteki SELECT/SELECT DISTINCT sonrasına TOP ekleyip LIMIT n'i kaldırır.
            for (int i = 0; i < t.Count; i++)
            {
                // Runs after step 1, so LIMIT ? arrives here as LIMIT @p0 and becomes TOP (@p0).
                if (!W(t[i], "LIMIT")) continue;
                int d = t[i].D, m = i + 1;
                while (m < t.Count && t[m].K == 'b') m++;
                // LIMIT as the last token leaves the rest untouched.
                if (m >= t.Count) break;
                var num = t[m].T;
                var off = Next(t, m);
                if (W(off, "OFFSET"))
                    throw new NotSupportedException("LIMIT/OFFSET: " + sql);
                // LIMIT ile aynı parantez derinliğindeki en yakın önceki SELECT aranır.
                int s = -1;
                // Matching depth ties the LIMIT to its own query level; a subquery's SELECT sits
                // at a deeper depth and is skipped.
                for (int j = i - 1; j >= 0; j--) if (t[j].D == d && W(t[j], "SELECT")) { s = j; break; }
                if (s >= 0) // eşleşme yoksa sorguyu DOKUNMADAN bırakın
                {
                    // TOP on one SELECT of a UNION would limit that branch only, not the result.
                    for (int j = s - 1; j >= 0 && t[j].D >= d; j--)
                        if (t[j].D == d && (W(t[j], "UNION") || W(t[j], "EXCEPT") || W(t[j], "INTERSECT"))) throw new NotSupportedException("LIMIT/UNION: " + sql);
                    // The LIMIT word and its value are blanked; the blank tokens between them
                    // remain. Example: SELECT a FROM t LIMIT 5 becomes SELECT TOP (5) a FROM t.
                    t[i].T = "";
                    for (int j = i + 1; j <= m; j++) t[j].T = (j == m) ? "" : t[j].T;
                    // SELECT DISTINCT ise TOP, DISTINCT'ten sonra gelir.
                    int top = s;
                    var after = Next(t, s);
                    // IndexOf finds this exact token object, since Tok does not override equality.
                    if (W(after, "DISTINCT")) top = t.IndexOf(after);
                    t[top].T = t[top].T + " TOP (" + num + ")";
                }
            }
            // Trim removes the blanks left over where LIMIT n stood at the end of the statement.
            var sb = new StringBuilder(); foreach (var tok in t) sb.Append(tok.T); return sb.ToString().Trim();
        }

        // ---- DDL -------------------------------------------------------------

        /// <summary>Betiği '--' yorumlarını atlayarak ve '...' string'leri içindeki ';' karakterlerini yok sayarak cümlelere böler.</summary>
        private static List<string> SplitStatements(string script)
        {
            // The text before each top-level ';' becomes one trimmed statement, and empty pieces
            // such as ;; are dropped.
            var list = new List<string>();
            var sb = new StringBuilder(); bool inStr = false;
            for (int i = 0; i < script.Length; i++)
            {
                char c = script[i];
                // An unquoted -- comment is dropped up to its newline, keeping the newline as a
                // separator; a final comment with no newline ends the scan, and text gathered
                // before it is still kept below.
                if (!inStr && c == '-' && i + 1 < script.Length && script[i + 1] == '-') { int j = script.IndexOf('\n', i); if (j < 0) break; i = j; sb.Append('\n'); continue; }
                // Toggling on each quote means a doubled '' flips twice, so it leaves the string
                // state unchanged.
                if (c == '\'') inStr = !inStr;
                if (c == ';' && !inStr) { if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString().Trim());
            return list;
        }

        /// <summary>Metni parantez ve string dışındaki virgüllerden böler.</summary>
        private static List<string> SplitTop(string s)
        {
            // Example: a INT, PRIMARY KEY (a, b) splits into a INT and PRIMARY KEY (a, b); empty
            // input yields one empty item.
            var list = new List<string>();
            int d = 0, start = 0; bool inStr = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'') inStr = !inStr;
                if (inStr) continue;
                if (c == '(') d++;
                else if (c == ')') d--;
                else if (c == ',' && d == 0) { list.Add(s.Substring(start, i - start).Trim()); start = i + 1; }
            }
            list.Add(s.Substring(start).Trim());
            return list;
        }

        /// <summary>SQLite type → T-SQL type. Anahtar sütunlar NVARCHAR(200), diğer metin sütunları NVARCHAR(MAX) alır.</summary>
        private static string ColType(string sqliteType, bool key)
        {
            // Examples: VARCHAR gives NVARCHAR(200) for a key column and NVARCHAR(MAX) otherwise,
            // DOUBLE gives FLOAT, and an empty type gives text.
            string u = (sqliteType ?? "").ToUpperInvariant();
            // As in SQLite, any name containing INT (INTEGER, BIGINT, SMALLINT, ...) is an integer.
            if (u.Contains("INT"))  return "BIGINT";
            if (u == "REAL"   || u.StartsWith("FLOA") || u.StartsWith("DOUB") || u.StartsWith("NUM")) return "FLOAT";
            if (u == "BLOB") return "VARBINARY(MAX)";
            // SQL Server cannot use NVARCHAR(MAX) as an index key column, so key columns get a
            // bounded length.
            return key ? "NVARCHAR(200)" : "NVARCHAR(MAX)";
        }

        /// <summary>Sütun tanımının geri kalanında COLLATE NOCASE kaldırılır, N öneki olmayan '...' string'lerine N eklenir.</summary>
        private static string Defaults(string rest)
        {
            // The leading whitespace is removed too, so no double space is left behind.
            string r = Regex.Replace(rest, @"\s*COLLATE\s+NOCASE", "", RegexOptions.IgnoreCase);
            // A literal right after N or any other word character is left alone, so N'x' keeps a
            // single prefix; DEFAULT 'a' becomes DEFAULT N'a'.
            r = Regex.Replace(r, @"(?<![N\w])'((?:[^']|'')*)'", "N'$1'");
            return r;
        }

        /// <summary>
        /// SQLite DDL betiğini, sunucuda çalıştırılabilecek T-SQL cümlelerinin sıralı bir listesine dönüştürür. IF NOT EXISTS karşılıkları OBJECT_ID, sys.indexes ve COL_LENGTH kontrolleriyle üretilir.
        /// </summary>
        public static List<string> Ddl(string script)
        {
            // Index statements are read in a first pass, so a CREATE TABLE placed before its
            // indexes already knows which columns are keys.
            var stmts = SplitStatements(script);
            var stmtList = new List<string>();
            var idxPk = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var st in stmts)
            {
                var im = Regex.Match(st, @"^CREATE\s+(?:UNIQUE\s+)?INDEX\s+IF\s+NOT\s+EXISTS\s+\w+\s+ON\s+(\w+)\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
                if (im.Success)
                {
                    HashSet<string> k; if (!idxPk.TryGetValue(im.Groups[1].Value, out k)) idxPk[im.Groups[1].Value] = k = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Only the first word of each indexed column is kept, dropping suffixes such
                    // as DESC or COLLATE NOCASE.
                    foreach (var c in im.Groups[2].Value.Split(',')) k.Add(c.Trim().Split(' ')[0]);
                }
            }
            foreach (var st in stmts)
            {
                // These statements are skipped and produce no output.
                if (Regex.IsMatch(st, @"^PRAGMA\b", RegexOptions.IgnoreCase) || Regex.IsMatch(st, @"^(BEGIN|COMMIT|END)\b", RegexOptions.IgnoreCase)) continue; // out of this job
                // The greedy group runs to the last ')' of the statement, so nested parentheses in
                // defaults or constraints stay inside the body.
                var tm = Regex.Match(st, @"^CREATE\s+TABLE\s+IF\s+NOT\s+EXISTS\s+(\w+)\s*\(([\s\S]*)\)\s*$", RegexOptions.IgnoreCase);
                if (tm.Success)
                {
                    string table = tm.Groups[1].Value;
                    var defs = SplitTop(tm.Groups[2].Value);
                    // Anahtar sütunlar (PRIMARY KEY/UNIQUE ve indeks sütunları) NVARCHAR(200) alır.
                    var keyCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> ik; if (idxPk.TryGetValue(table, out ik)) keyCols.UnionWith(ik);
                    foreach (var d in defs)
                    {
                        var pm = Regex.Match(d, @"^(PRIMARY\s+KEY|UNIQUE)\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
                        // A table constraint adds its listed columns; an inline PRIMARY KEY or
                        // UNIQUE marks the column named by the definition's first word.
                        if (pm.Success) foreach (var c in pm.Groups[2].Value.Split(',')) keyCols.Add(c.Trim());
                        else if (Regex.IsMatch(d, @"\b(PRIMARY\s+KEY|UNIQUE)\b", RegexOptions.IgnoreCase)) keyCols.Add(d.Split(' ')[0]);
                    }
                    var cols = new List<string>();
                    foreach (var d in defs)
                    {
                        var km = Regex.Match(d, @"^(PRIMARY\s+KEY|UNIQUE)\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
                        // The constraint is re-emitted with bracketed column names; only its
                        // keyword is upper-cased.
                        if (km.Success) { cols.Add(km.Groups[1].Value.ToUpperInvariant() + "(" + string.Join(",", km.Groups[2].Value.Split(',').Select(c => Q(c.Trim()))) + ")"); continue; }
                        // Splits a definition into name, optional type word and the rest, e.g.
                        // price REAL NOT NULL gives price, REAL and NOT NULL.
                        var cm = Regex.Match(d, @"^(\w+)\s*(\w+)?\s*([\s\S]*)$");
                        string name = cm.Groups[1].Value, typ = cm.Groups[2].Value, rest = cm.Groups[3].Value;
                        // A constraint word in the type slot means no type was given, so the word
                        // returns to the rest and ColType falls back to text.
                        if (Regex.IsMatch(typ, @"^(NOT|DEFAULT|PRIMARY|UNIQUE|COLLATE)$", RegexOptions.IgnoreCase)) { rest = typ + " " + rest; typ = ""; }
                        // A size such as VARCHAR(40) or NUMERIC(10,2) is dropped; ColType gives the size.
                        else rest = Regex.Replace(rest, @"^\([^)]*\)", "");
                        // INTEGER PRIMARY KEY (rowid takma adı) → BIGINT IDENTITY.
                        bool bigIntId = Regex.IsMatch(rest, @"PRIMARY\s+KEY", RegexOptions.IgnoreCase) && typ.ToUpperInvariant().StartsWith("INT");
                        // An identity column drops the rest entirely: id INTEGER PRIMARY KEY
                        // AUTOINCREMENT becomes [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY.
                        cols.Add(Q(name) + " " + (bigIntId ? "BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY" : ColType(typ, keyCols.Contains(name)) + (rest.Trim().Length > 0 ? " " + Defaults(rest.Trim()) : "")));
                    }
                    // OBJECT_ID with type U returns NULL while no such user table exists, standing
                    // in for SQLite's IF NOT EXISTS; quotes are doubled because the name sits
                    // inside a string literal.
                    stmtList.Add("IF OBJECT_ID(N'[dbo]." + Q(table).Replace("'", "''") + "', N'U') IS NULL CREATE TABLE " + Q(table) + "(" + string.Join(", ", cols) + ")");
                    continue;
                }
                tm = Regex.Match(st, @"^CREATE\s+(UNIQUE\s+)?INDEX\s+IF\s+NOT\s+EXISTS\s+(\w+)\s+ON\s+(\w+)\s*\(([^)]*)\)\s*$", RegexOptions.IgnoreCase);
                if (tm.Success)
                {
                    // The existence check matches the index name on the same table; each column
                    // loses any COLLATE clause, its name is bracketed and a second word such as
                    // ASC or DESC is kept.
                    stmtList.Add("IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name=N'" + tm.Groups[2].Value + "' AND object_id=OBJECT_ID(N'" + Q(tm.Groups[3].Value) + "')) CREATE " + (tm.Groups[1].Success && tm.Groups[1].Value.Length > 0 ? "UNIQUE " : "") + "INDEX " + Q(tm.Groups[2].Value) + " ON " + Q(tm.Groups[3].Value) + "(" + string.Join(",", tm.Groups[4].Value.Split(',').Select(c => { var f = Regex.Replace(c, @"\s+COLLATE\s+\w+", "", RegexOptions.IgnoreCase).Trim().Split(' '); return Q(f[0]) + (f.Length > 1 ? " " + f[1] : ""); })) + ")");
                    continue;
                }
                tm = Regex.Match(st, @"^ALTER\s+TABLE\s+(\w+)\s+ADD\s+COLUMN\s+(\w+)\s+(\w+)\s*([\s\S]*)$", RegexOptions.IgnoreCase);
                if (tm.Success)
                {
                    // A size after the type, such as (40), is dropped as in CREATE TABLE.
                    string add = Regex.Replace(tm.Groups[4].Value, @"^\([^)]*\)", "").Trim();
                    // COL_LENGTH returns NULL when the column is absent, so a repeated script does
                    // not add it twice; added columns always get a non-key type.
                    stmtList.Add("IF COL_LENGTH(N'" + Q(tm.Groups[1].Value) + "', N'" + tm.Groups[2].Value + "') IS NULL ALTER TABLE " + Q(tm.Groups[1].Value) + " ADD " + Q(tm.Groups[2].Value) + " " + ColType(tm.Groups[3].Value, false) + (add.Length > 0 ? " " + Defaults(add) : ""));
                    continue;
                }
                // Any other statement goes through the DML translation, and its
                // NotSupportedException propagates out of Ddl.
                stmtList.Add(Dml(st));
            }
            return stmtList;
        }

        /// <summary>
        /// K holds the token kind: s literal, i quoted identifier, b blank, w word, n number, p
        /// placeholder, o operator. T is the output text and D the parenthesis depth.
        /// </summary>
        private class Tok
        {
            public char K;
            public string T;
            public int D;
        }
    }
}
