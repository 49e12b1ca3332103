/*
 * Wraps each tenant's database connection in TenantDb. Writes go through a per-tenant lock and
 * reads do not. When a TenantDb is created, its constructor brings the schema up to date: Migrate
 * creates every table for a brand-new database, then Aktarma.EnsureSchema runs, then Upgrade
 * applies the numbered steps. Progress is tracked in the database's user_version. IVt is the
 * contract that both the SQLite and MSSQL backends satisfy. SqliteVt implements it over a single
 * connection with WAL journaling, and uses its own lock so that insert-id reads and transactions
 * are not interleaved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WebPos
{
    /// <summary>Kiracı veri katmanı - POS'taki TenantDb + Schema ile AYNI tablo/kolonlar
    ///  (alanlar POS DTO'larından).</summary>
    public class TenantDb
    {
        public readonly string Code;
        public readonly IVt Db;
        /// <summary>
        /// Write lock for this tenant; Run, Insert, Tx and both upsert methods take it, while All
        /// and Get do not.
        /// </summary>
        public readonly object W = new object();

        public TenantDb(string code, IVt db)
        {
            Code = code; Db = db;
            // The order matters: Migrate sets user_version to 1 on a new database, so that Upgrade
            // then runs from step 2 onward.
            Schema.Migrate(this);
            Aktarma.EnsureSchema(this);
            Schema.Upgrade(this);
        }
        public List<Dictionary<string, object>> All(string sql, params object[] a) { return Db.All(sql, a); }
        public Dictionary<string, object> Get(string sql, params object[] a)
        { var l = Db.All(sql, a); return l.Count > 0 ? l[0] : null; }
        public void Run(string sql, params object[] a) { lock (W) Db.Run(sql, a); }
        public long Insert(string sql, params object[] a) { lock (W) return Db.Insert(sql, a); }
        public T Tx<T>(Func<T> f) { lock (W) return Db.Tx(f); }
        public void Upsert(string table, string[] keys, string[] cols, params object[] vals)
        { lock (W) Db.Upsert(table, keys, cols, vals, false); }
        public void InsertIgnore(string table, string[] keys, string[] cols, params object[] vals)
        { lock (W) Db.Upsert(table, keys, cols, vals, true); }
        public string Setting(string k, string def = "")
        {
            var r = Get("SELECT v FROM settings WHERE k=?", k);
            // A missing key returns def; a stored null converts to an empty string rather than to
            // def.
            return r != null ? Convert.ToString(r["v"]) : def;
        }
        /// <summary>
        /// Inserts the key, or overwrites v when the key already exists, because k is the settings
        /// primary key.
        /// </summary>
        public void SetSetting(string k, string v) { Upsert("settings", new[] { "k" }, new[] { "k", "v" }, k, v); }
        /// <summary>Yinelenmez adisyon/ödeme no (settings tablosundaki "seq_" sayacı).</summary>
        public long NextSeq(string name)
        {
            // The read and write happen under one lock, so two callers cannot get the same number;
            // SetSetting locks W again, which is allowed because C# locks are reentrant on the
            // same thread.
            lock (W)
            {
                // With no counter yet the default "0" gives 1; a stored "41" gives 42, which is
                // written back and returned.
                long n = long.Parse(Setting("seq_" + name, "0"), CultureInfo.InvariantCulture) + 1;
                SetSetting("seq_" + name, n.ToString(CultureInfo.InvariantCulture));
                return n;
            }
        }
    }

    /// <summary>Tüm kiracıların ham ADO.NET şeması (SQLite/MSSQL ortak).</summary>
    public static class Schema
    {
        const int Version = 3;
        /// <summary>
        /// Local time to the second, with no offset, in a sortable text form such as
        /// 2000-01-31T13:05:09.
        /// </summary>
        public static string Now() { return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        public static void Migrate(TenantDb t)
        {
            int v = t.Db.UserVersion;
            // Any database already at version 1 or later skips the whole creation script.
            if (v >= 1) return;
            t.Db.Exec(@"
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS settings(k TEXT PRIMARY KEY, v TEXT);
-- kullanicilar
CREATE TABLE IF NOT EXISTS roles(id INTEGER PRIMARY KEY, name TEXT NOT NULL, is_admin INTEGER DEFAULT 0, perms TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY, name TEXT NOT NULL, pin TEXT NOT NULL, role_id INTEGER, active INTEGER DEFAULT 1);
-- departman / adisyon tipi
CREATE TABLE IF NOT EXISTS ticket_types(id INTEGER PRIMARY KEY, name TEXT NOT NULL, screen_menu_id INTEGER, entity_types TEXT DEFAULT '', sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS departments(id INTEGER PRIMARY KEY, name TEXT NOT NULL, ticket_type_id INTEGER, sort INTEGER DEFAULT 0);
-- urunler (MenuItem) + porsiyon/fiyat
CREATE TABLE IF NOT EXISTS menu_items(id INTEGER PRIMARY KEY, name TEXT NOT NULL, group_code TEXT DEFAULT '', barcode TEXT DEFAULT '', tag TEXT DEFAULT '', active INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS portions(id INTEGER PRIMARY KEY, menu_item_id INTEGER NOT NULL, name TEXT NOT NULL DEFAULT 'Normal', price REAL NOT NULL DEFAULT 0, multiplier REAL DEFAULT 1, sort INTEGER DEFAULT 0);
CREATE INDEX IF NOT EXISTS ix_portion_mi ON portions(menu_item_id);
-- ekran menusu (ScreenMenu)
CREATE TABLE IF NOT EXISTS screen_menus(id INTEGER PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sm_categories(id INTEGER PRIMARY KEY, menu_id INTEGER NOT NULL, name TEXT NOT NULL, color TEXT DEFAULT '', sort INTEGER DEFAULT 0, columns INTEGER DEFAULT 0, fast INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS sm_items(id INTEGER PRIMARY KEY, category_id INTEGER NOT NULL, menu_item_id INTEGER NOT NULL, name TEXT DEFAULT '', color TEXT DEFAULT '', sort INTEGER DEFAULT 0, auto_select INTEGER DEFAULT 0, default_tags TEXT DEFAULT '');
-- siparis etiketleri (OrderTagGroup / OrderTag / OrderTagMap)
CREATE TABLE IF NOT EXISTS tag_groups(id INTEGER PRIMARY KEY, name TEXT NOT NULL, color TEXT DEFAULT '', min_sel INTEGER DEFAULT 0, max_sel INTEGER DEFAULT 1, free_tagging INTEGER DEFAULT 0, add_price_to_order INTEGER DEFAULT 0, sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS tags(id INTEGER PRIMARY KEY, group_id INTEGER NOT NULL, name TEXT NOT NULL, price REAL DEFAULT 0, max_qty INTEGER DEFAULT 0, sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS tag_maps(id INTEGER PRIMARY KEY, group_id INTEGER NOT NULL, menu_item_id INTEGER DEFAULT 0, group_code TEXT DEFAULT '', ticket_type_id INTEGER DEFAULT 0);
-- adisyon etiketleri (TicketTagGroup)
CREATE TABLE IF NOT EXISTS ticket_tag_groups(id INTEGER PRIMARY KEY, name TEXT NOT NULL, kind TEXT DEFAULT 'list', tags TEXT DEFAULT '', color TEXT DEFAULT '', sort INTEGER DEFAULT 0);
-- varliklar (Entity) - masalar, musteriler...
CREATE TABLE IF NOT EXISTS entity_types(id INTEGER PRIMARY KEY, name TEXT NOT NULL, entity_name TEXT DEFAULT '', fields TEXT DEFAULT '[]', sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS entities(id INTEGER PRIMARY KEY, type_id INTEGER NOT NULL, name TEXT NOT NULL, custom TEXT DEFAULT '{}', notes TEXT DEFAULT '', created_at TEXT);
CREATE INDEX IF NOT EXISTS ix_entity_type ON entities(type_id, name);
CREATE TABLE IF NOT EXISTS entity_screens(id INTEGER PRIMARY KEY, name TEXT NOT NULL, type_id INTEGER, ticket_type_id INTEGER, mode TEXT DEFAULT 'grid', columns INTEGER DEFAULT 6, sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS screen_entities(screen_id INTEGER NOT NULL, entity_id INTEGER NOT NULL, sort INTEGER DEFAULT 0, PRIMARY KEY(screen_id, entity_id));
-- hesaplamalar (CalculationType / CalculationSelector)
CREATE TABLE IF NOT EXISTS calc_types(id INTEGER PRIMARY KEY, name TEXT NOT NULL, method INTEGER DEFAULT 0, amount REAL DEFAULT 0, max_amount REAL DEFAULT 0, decrease INTEGER DEFAULT 0, use_plain_sum INTEGER DEFAULT 0, toggle INTEGER DEFAULT 1, sort INTEGER DEFAULT 0, perm TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS calc_selectors(id INTEGER PRIMARY KEY, name TEXT NOT NULL, header TEXT DEFAULT '', calc_types TEXT DEFAULT '', sort INTEGER DEFAULT 0);
-- odeme tipleri
CREATE TABLE IF NOT EXISTS payment_types(id INTEGER PRIMARY KEY, name TEXT NOT NULL, color TEXT DEFAULT '', sort INTEGER DEFAULT 0, active INTEGER DEFAULT 1, is_cash INTEGER DEFAULT 0, account_entity INTEGER DEFAULT 0);
-- gun basi / gun sonu
CREATE TABLE IF NOT EXISTS work_periods(id INTEGER PRIMARY KEY, start_at TEXT, start_by TEXT, end_at TEXT, end_by TEXT, start_desc TEXT DEFAULT '', end_desc TEXT DEFAULT '');
-- adisyon / siparis / hesaplama / odeme
CREATE TABLE IF NOT EXISTS tickets(id INTEGER PRIMARY KEY, number INTEGER, ticket_type_id INTEGER, department_id INTEGER, wp_id INTEGER, date TEXT, last_order_date TEXT, last_payment_date TEXT,
  last_modified_user TEXT, is_closed INTEGER DEFAULT 0, is_locked INTEGER DEFAULT 0, plain_sum REAL DEFAULT 0, total REAL DEFAULT 0, paid REAL DEFAULT 0, remaining REAL DEFAULT 0,
  note TEXT DEFAULT '', tags TEXT DEFAULT '[]', states TEXT DEFAULT '[]', version INTEGER DEFAULT 1, created_by TEXT, closed_at TEXT);
CREATE INDEX IF NOT EXISTS ix_ticket_open ON tickets(is_closed);
CREATE INDEX IF NOT EXISTS ix_ticket_wp ON tickets(wp_id);
CREATE TABLE IF NOT EXISTS ticket_entities(ticket_id INTEGER NOT NULL, type_id INTEGER NOT NULL, entity_id INTEGER, name TEXT, custom TEXT DEFAULT '{}', PRIMARY KEY(ticket_id, type_id));
CREATE INDEX IF NOT EXISTS ix_te_entity ON ticket_entities(entity_id);
CREATE TABLE IF NOT EXISTS orders(id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL, menu_item_id INTEGER, name TEXT, portion TEXT, price REAL, qty REAL, price_tag TEXT DEFAULT '',
  calculate_price INTEGER DEFAULT 1, decrease_inventory INTEGER DEFAULT 1, locked INTEGER DEFAULT 0, order_number INTEGER DEFAULT 0, group_code TEXT DEFAULT '',
  tags TEXT DEFAULT '[]', states TEXT DEFAULT '[]', note TEXT DEFAULT '', user TEXT, date TEXT);
CREATE INDEX IF NOT EXISTS ix_order_ticket ON orders(ticket_id);
CREATE TABLE IF NOT EXISTS calculations(id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL, calc_type_id INTEGER, name TEXT, method INTEGER, amount REAL, calc_amount REAL, decrease INTEGER, use_plain_sum INTEGER, sort INTEGER);
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL, payment_type_id INTEGER, name TEXT, amount REAL, tendered REAL, date TEXT, user TEXT, wp_id INTEGER);
CREATE INDEX IF NOT EXISTS ix_payment_ticket ON payments(ticket_id);
CREATE TABLE IF NOT EXISTS calls(id INTEGER PRIMARY KEY, phone TEXT, entity_id INTEGER, date TEXT, device TEXT, handled INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY, date TEXT, user TEXT, action TEXT, detail TEXT);");
            // Setting the version only after the script succeeds means that a failed script is
            // tried again on the next open.
            t.Db.UserVersion = 1;
        }

        public static void Upgrade(TenantDb t)
        {
            int v = t.Db.UserVersion;
            // Each step raises the version right after it finishes, so an interrupted upgrade
            // resumes at the step that did not complete.
            if (v < 2)
            {
                Seed.UpgradeV2(t);
                t.Db.UserVersion = 2;
                // The local copy is advanced so that a database coming from version 1 also runs
                // the version-3 step in the same call.
                v = 2;
            }
            if (v < 3)
            {
                // This has no IF NOT EXISTS guard and relies on the version check to run only
                // once.
                t.Db.Exec("ALTER TABLE entities ADD COLUMN active INTEGER DEFAULT 1");
                t.Db.UserVersion = 3;
            }
        }
    }

    /// <summary>Kiracı/master veritabanı arayüzü (SQLite ya da MSSQL).</summary>
    public interface IVt : IDisposable
    {
        bool Mssql { get; }
        string Describe { get; }
        /// <summary>
        /// Returns one dictionary per row, keyed by column name; a is the positional ? parameters.
        /// </summary>
        List<Dictionary<string, object>> All(string sql, params object[] a);
        void Run(string sql, params object[] a);
        long Insert(string sql, params object[] a);
        void Exec(string script);
        T Tx<T>(Func<T> f);
        /// <summary>
        /// The schema step number stored in the database; Schema reads it to decide which steps to
        /// run.
        /// </summary>
        int UserVersion { get; set; }
        /// <summary>
        /// When ignore is true, an existing row with the same keys is left unchanged; otherwise its
        /// non-key columns are overwritten.
        /// </summary>
        void Upsert(string table, string[] keys, string[] cols, object[] vals, bool ignore);
        List<string> Tables();
    }

    /// <summary>SQLite (ham ADO.NET) kiracı veritabanı.</summary>
    public class SqliteVt : IVt, IDisposable
    {
        readonly Alfa.Sqlite _d;
        readonly string _file;
        readonly object _w = new object();    // yazma kilidi: aynı bağlantı üzerinde last_insert_rowid guvenli
        public SqliteVt(string file, string baseDir)
        {
            _file = file;
            // Creates the tenant's folder, such as t/{code}, so the first open of a new tenant
            // does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            _d = new Alfa.Sqlite(file, baseDir);
            _d.Exec("PRAGMA journal_mode=WAL;");
        }
        public bool Mssql { get { return false; } }
        public string Describe { get { return "SQLite " + _file; } }
        public List<Dictionary<string, object>> All(string sql, object[] a) { return _d.All(sql, a); }
        public void Run(string sql, object[] a) { _d.Run(sql, a); }
        public long Insert(string sql, object[] a)
        {
            lock (_w)
            {
                _d.Run(sql, a);
                // last_insert_rowid reports the connection's most recent insert, so it is read
                // under the same lock as the insert it belongs to.
                return Convert.ToInt64(_d.Get("SELECT last_insert_rowid() AS id")["id"]);
            }
        }
        public void Exec(string script) { _d.Exec(script); }
        public T Tx<T>(Func<T> f)
        {
            lock (_w)
            {
                // IMMEDIATE takes the write lock at the start of the transaction. If f throws, the
                // transaction is rolled back, any rollback error is ignored, and the original
                // exception propagates.
                _d.Exec("BEGIN IMMEDIATE");
                try { T r = f(); _d.Exec("COMMIT"); return r; }
                catch { try { _d.Exec("ROLLBACK"); } catch { } throw; }
            }
        }
        public int UserVersion { get { return Convert.ToInt32(_d.Get("PRAGMA user_version")["user_version"]); } set { _d.Exec("PRAGMA user_version=" + value.ToString(CultureInfo.InvariantCulture)); } }
        public void Upsert(string table, string[] keys, string[] cols, object[] vals, bool ignore)
        {
            // For table settings, keys [k] and cols [k,v], this builds "INSERT INTO settings(k,v)
            // VALUES(?,?) ON CONFLICT(k) DO " followed by "UPDATE SET v=excluded.v". SQLite
            // requires a unique index or key on exactly those key columns.
            string ph = "INSERT INTO " + table + "(" + string.Join(",", cols) + ") VALUES(" + string.Join(",", cols.Select(c => "?")) + ") ON CONFLICT(" + string.Join(",", keys) + ") DO ";
            var rest = cols.Where(c => !keys.Contains(c)).ToList();
            // It falls back to DO NOTHING when ignoring, or when every column is a key and there
            // is nothing to update.
            _d.Run(ph + (ignore || rest.Count == 0 ? "NOTHING" : "UPDATE SET " + string.Join(",", rest.Select(c => c + "=excluded." + c))), vals);
        }
        public List<string> Tables()
        { return _d.All("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name").Select(r => Convert.ToString(r["name"])).ToList(); }
        public void Dispose() { _d.Dispose(); }
    }
}
