/*
 * Keeps a single process-wide master database of tenant rows plus a cache of opened per-tenant
 * databases. Init must run first, because every other member uses the master connection and
 * configuration it sets. Create validates a code, opens and seeds the tenant database, and only
 * then records the tenant in the master table. Switch replaces the master connection and
 * configuration at runtime and drops the cached tenants, which Open then reopens lazily under the
 * new configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace WebPos
{
    /// <summary>İşletme (kiracı) havuzu: master + işletme başına POS DB; POS'taki ile aynı
    ///  tasarım (MSSQL'de ön ek_işletmeKodu, SQLite'ta t/{kod}/pos.db).</summary>
    public static class Tenants
    {
        /// <summary>
        /// The code column uses NOCASE collation, so codes that differ only in letter case count as
        /// duplicates.
        /// </summary>
        public const string MasterDdl =
            "CREATE TABLE IF NOT EXISTS tenants(id INTEGER PRIMARY KEY, code TEXT UNIQUE NOT NULL COLLATE NOCASE, name TEXT, created_at TEXT, active INTEGER DEFAULT 1, plan TEXT DEFAULT '');";
        static IVt _m;
        /// <summary>
        /// Keys are tenant codes compared case-insensitively, and Open also lowercases them before
        /// lookup.
        /// </summary>
        static readonly ConcurrentDictionary<string, TenantDb> _open = new ConcurrentDictionary<string, TenantDb>(StringComparer.OrdinalIgnoreCase);
        static string _dir, _base;
        public static DbCfg Cfg { get; private set; }

        public static void Init(string dataDir, string baseDir)
        {
            _dir = dataDir; _base = baseDir;
            Cfg = DbCfg.Load(dataDir);
            _m = Cfg.OpenMaster(dataDir, baseDir);
            // The master table is created on every start, and CREATE TABLE IF NOT EXISTS makes
            // this repeatable.
            _m.Exec(MasterDdl);
            Alfa.Log.Write("[veritabani] " + _m.Describe);
        }
        public static string Describe { get { return _m != null ? _m.Describe : ""; } }
        public static string DataDir { get { return _dir; } }
        public static string BaseDir { get { return _base; } }

        public static Dictionary<string, object> Find(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            // The code is trimmed and lowercased to match how Create stores it, so " Lezzet "
            // finds "lezzet".
            var l = _m.All("SELECT id,code,name,active FROM tenants WHERE code=?", code.Trim().ToLowerInvariant());
            return l.Count > 0 ? l[0] : null;
        }
        /// <summary>Tek aktif işletme varsa onu döner; değilse null.</summary>
        public static Dictionary<string, object> Default()
        {
            // Returns a tenant only when exactly one is active, so zero active or two or more
            // active tenants both give null.
            var list = List().Where(t => Convert.ToInt64(t["active"]) == 1).ToList();
            return list.Count == 1 ? list[0] : null;
        }
        public static List<Dictionary<string, object>> List()
        { return _m.All("SELECT id,code,name,created_at,active FROM tenants ORDER BY id", null); }
        public static void Rename(string code, string name)
        { if (!string.IsNullOrWhiteSpace(name)) _m.Run("UPDATE tenants SET name=? WHERE code=?", name.Trim(), code); }
        public static List<TenantDb> Opened() { return _open.Values.ToList(); }

        public static TenantDb Open(string code)
        { return _open.GetOrAdd(code.ToLowerInvariant(), c => new TenantDb(c, Cfg.OpenTenant(_dir, _base, c))); }

        public static TenantDb Create(string code, string name, bool demoData)
        {
            code = (code ?? "").Trim().ToLowerInvariant();
            // After trimming and lowercasing, the code must start with a letter or digit and then
            // have 1 to 30 letters, digits or hyphens; " Lezzet-Dunyasi " becomes "lezzet-dunyasi"
            // and passes.
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[a-z0-9][a-z0-9-]{1,30}$"))
                throw new PosError(400, "İşletme kodu 2-31 karakter olmalı: küçük harf, rakam ve tire (ör. lezzet-dunyasi).");
            if (Find(code) != null) throw new PosError(400, "Bu işletme kodu kullanılıyor.");
            var t = Open(code);
            // Seeding happens before the master row is inserted, so if seeding throws, the tenant
            // is never listed in the master table.
            if (demoData) Seed.Demo(t); else Seed.Minimal(t, name);
            _m.Run("INSERT INTO tenants(code,name,created_at) VALUES(?,?,?)", code, name, Schema.Now());
            return t;
        }

        /// <summary>Veritabanı seçeneğini anında değiştirir; açık bağlantılar kapatılır,
        ///  yeni ayar kalıcı olarak kaydedilir.</summary>
        public static void Switch(DbCfg cfg)
        {
            var old = _m; var keep = _open.Values.ToList();
            var m = cfg.OpenMaster(_dir, _base);
            // The new master must accept the DDL before anything is swapped; on failure it is
            // disposed and the error rethrown, leaving the current master, configuration and cache
            // in place.
            try { m.Exec(MasterDdl); } catch { try { m.Dispose(); } catch { } throw; }
            _m = m; Cfg = cfg; cfg.Save(_dir);
            // Clearing the cache makes the next Open for each code reopen under the new
            // configuration.
            _open.Clear();
            // Old tenant connections are disposed only after the switch is committed, and errors
            // from closing are ignored.
            foreach (var t in keep) { try { t.Db.Dispose(); } catch { } }
            try { old.Dispose(); } catch { }
            Alfa.Log.Write("[veritabani] geçildi: " + _m.Describe);
        }
    }
}
