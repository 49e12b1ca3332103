/*
 * Holds the database choice, either a local SQLite file or an MSSQL server, and persists it as
 * JSON in the data directory. Load and Save round-trip the fields through veritabani.json. The SQL
 * password lives in that file only in machine-protected, base64 form, and the Pass property
 * converts between that form and plain text. Cs builds connection strings from the fields.
 * OpenMaster and OpenTenant pick the SQLite path layout or the MSSQL database names from Mode.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace WebPos
{
    /// <summary>
    /// Kurulum/Veritabanı Seçeneği modülü: SQLite dosyası ya da MSSQL sunucusu
    /// (ön ek ile master ve işletme veritabanları).
    /// </summary>
    public class DbCfg
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect, so a stored password only decrypts
        /// when the same bytes are supplied.
        /// </summary>
        static readonly byte[] Ent = System.Text.Encoding.UTF8.GetBytes("FenveRex-vt");
        public string Mode = "sqlite", Server = "", Auth = "windows", User = "", PassProt = "",
            Prefix = "MimeroPOS";
        public bool Mssql { get { return Mode == "mssql"; } }
        static string File(string dir) { return Path.Combine(dir, "veritabani.json"); }

        public static DbCfg Load(string dir)
        {
            var c = new DbCfg();
            try
            {
                // A missing file is not an error and yields the SQLite defaults.
                if (!System.IO.File.Exists(File(dir))) return c;
                // If anything below throws, the error is logged and the caller still gets c, with
                // whatever fields were assigned before the failure.
                var o = Alfa.J.DD(Alfa.J.Parse(System.IO.File.ReadAllText(File(dir))));
                // Any stored value other than exactly "mssql" falls back to SQLite, and the same
                // happens for auth, where anything but "sql" means Windows authentication.
                c.Mode = Alfa.J.S(o, "mode") == "mssql" ? "mssql" : "sqlite";
                c.Server = Alfa.J.S(o, "server");
                c.Auth = Alfa.J.S(o, "auth") == "sql" ? "sql" : "windows";
                c.User = Alfa.J.S(o, "user");
                c.PassProt = Alfa.J.S(o, "pass");
                // An empty or absent prefix keeps the default rather than leaving the master
                // database unnamed.
                if (Alfa.J.S(o, "prefix").Length > 0) c.Prefix = Alfa.J.S(o, "prefix");
            }
            catch (Exception e) { Alfa.Log.Write("[veritabani] ayar okunamadi: " + e.Message); }
            return c;
        }
        public void Save(string dir)
        {
            System.IO.File.WriteAllText(File(dir), Alfa.J.Str(Alfa.J.Obj(
                "mode", Mode, "server", Server, "auth", Auth, "user", User, "pass", PassProt, "prefix", Prefix)));
        }
        public string Pass
        {
            get
            {
                try
                {
                    // Any failure, such as bad base64 or a value protected on another machine
                    // under LocalMachine scope, yields an empty password instead of throwing.
                    return PassProt.Length == 0 ? "" : System.Text.Encoding.UTF8.GetString(
                        System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(PassProt), Ent,
                        System.Security.Cryptography.DataProtectionScope.LocalMachine));
                }
                catch { return ""; }
            }
            set
            {
                // Null or empty clears the stored value, so Cs then sends an empty SQL password.
                PassProt = string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(
                    System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), Ent,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine));
            }
        }

        public string Cs(string db)
        {
            // An empty Server falls back to "." (the local default instance), and connection
            // attempts time out after 8 seconds.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = Server.Length > 0 ? Server : ".",
                InitialCatalog = db, ConnectTimeout = 8,
                ApplicationName = "MimeroPOS Web", Pooling = true
            };
            if (Auth == "sql") { b.UserID = User; b.Password = Pass; }
            else b.IntegratedSecurity = true;
            return b.ConnectionString;
        }
        public string ServerCs() { return Cs("master"); }
        /// <summary>Master veritabanı adı (ön ekin kendisi).</summary>
        public string MasterDb { get { return Prefix; } }
        /// <summary>
        /// For example, prefix "Shop" and code "lezzet" give the database "Shop_lezzet".
        /// </summary>
        public string TenantDbName(string code) { return Prefix + "_" + code; }
        public static bool ValidPrefix(string p)
        {
            // Requires a leading letter followed by 1 to 40 letters, digits or underscores, so
            // names are 2 to 41 characters; null is treated as "" and fails.
            return System.Text.RegularExpressions.Regex.IsMatch(p ?? "", "^[A-Za-z][A-Za-z0-9_]{1,40}$");
        }

        public IVt OpenMaster(string dir, string baseDir)
        {
            if (!Mssql) return new SqliteVt(Path.Combine(dir, "master.db"), baseDir);
            // Each MSSQL open first makes sure the database exists, using a connection to the
            // server's master catalog.
            MssqlVt.EnsureDb(ServerCs(), MasterDb);
            return new MssqlVt(Cs(MasterDb));
        }
        public IVt OpenTenant(string dir, string baseDir, string code)
        {
            if (!Mssql) return new SqliteVt(Path.Combine(dir, "t", code, "pos.db"), baseDir);
            MssqlVt.EnsureDb(ServerCs(), TenantDbName(code));
            return new MssqlVt(Cs(TenantDbName(code)));
        }

        /// <summary>
        /// Every field is a string, so a shallow copy can be edited without touching the original,
        /// for example before passing it to Tenants.Switch.
        /// </summary>
        public DbCfg Clone() { return (DbCfg)MemberwiseClone(); }
    }
}
