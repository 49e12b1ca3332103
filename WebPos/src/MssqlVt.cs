/*
 * Runs the application's SQL against SQL Server through ADO.NET, passing each statement through
 * TSql first and returning rows as dictionaries whose cells are normalized to long, double, string
 * or null. Outside a transaction each call opens and disposes its own connection. Inside Tx, the
 * calling thread's connection and transaction sit in thread-local fields that Cmd picks up, so
 * work run under Tx joins that transaction. Inserts that supply an id into an identity table are
 * wrapped in IDENTITY_INSERT, using a lazily cached set of identity tables that Exec clears.
 * Static helpers probe a server and create the database, and CopyFrom replaces a table's rows by
 * bulk copy inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace WebPos
{
    // SQL Server backend: implements IVt so every repository/controller stays storage-agnostic.
    // Connection per call; a per-thread connection+transaction holds Tx() scope.
    public class MssqlVt : IVt, IDisposable
    {
        /// <summary>
        /// Connection string used for every connection this instance opens, including the one Tx
        /// holds.
        /// </summary>
        private readonly string _cs;
        private readonly string _db;
        /// <summary>
        /// Null until Ident() first loads it; setting it back to null forces a reload on the next
        /// lookup.
        /// </summary>
        private HashSet<string> _ident;                 // tables with IDENTITY(1,1)
        /// <summary>
        /// Both thread-locals are non-null only while Tx is running on that thread, and are cleared
        /// again in its finally block.
        /// </summary>
        private readonly ThreadLocal<SqlConnection> _txc = new ThreadLocal<SqlConnection>();
        private readonly ThreadLocal<SqlTransaction> _tx = new ThreadLocal<SqlTransaction>();
        /// <summary>
        /// A single lock per instance, so at most one top-level Tx runs at a time across all
        /// threads.
        /// </summary>
        private readonly object _w = new object();      // Tx() lock

        public MssqlVt(string cs) { _cs = cs; _db = new SqlConnectionStringBuilder(cs).InitialCatalog; }

        public bool Mssql { get { return true; } }
        public string Describe
        {
            get { var b = new SqlConnectionStringBuilder(_cs); return "SQL Server " + b.DataSource + " / " + b.InitialCatalog; }
        }

        // ---- connection + parameter marshalling ----
        private SqlCommand Cmd(string tsql, object[] a, out SqlConnection own)
        {
            // own stays null when the thread's transaction connection is reused, so callers
            // dispose only connections opened here.
            own = null;
            var c = _txc.Value;
            if (c == null) { own = new SqlConnection(_cs); own.Open(); c = own; }
            var cmd = c.CreateCommand();
            cmd.CommandText = tsql; cmd.CommandTimeout = 60;
            // SqlClient rejects commands on a connection with a pending transaction unless the
            // command is enlisted in it.
            if (_tx.Value != null && c == _txc.Value) cmd.Transaction = _tx.Value;
            // Arguments bind by position as @p0, @p1, …; for example a = {5, "x"} binds @p0=5 and
            // @p1="x".
            if (a != null) for (int i = 0; i < a.Length; i++) cmd.Parameters.Add(Param("@p" + i.ToString(CultureInfo.InvariantCulture), a[i]));
            return cmd;
        }
        private static SqlParameter Param(string name, object v)
        {
            // Nulls bind as an NVarChar(4000) DBNull, so a null parameter always has a concrete
            // type.
            if (v == null || v is DBNull) return new SqlParameter(name, SqlDbType.NVarChar, 4000) { Value = DBNull.Value };
            // Booleans travel as 1 or 0 in a BigInt, matching how Norm reads them back.
            if (v is bool) return new SqlParameter(name, SqlDbType.BigInt) { Value = ((bool)v) ? 1L : 0L };
            if (v is int || v is long || v is short || v is byte) return new SqlParameter(name, SqlDbType.BigInt) { Value = Convert.ToInt64(v) };
            if (v is double || v is float || v is decimal)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // Whole values below 9e15 are sent as BigInt, staying under 2^53 where doubles
                // hold integers exactly; 3.0 becomes 3, while 2.5 and 1e16 stay Float.
                return (d == Math.Floor(d) && Math.Abs(d) < 9e15) ? new SqlParameter(name, SqlDbType.BigInt) { Value = (long)d }
                                                                  : new SqlParameter(name, SqlDbType.Float) { Value = d };
            }
            string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            // Size -1 means NVARCHAR(MAX), used once a string exceeds 4000 characters.
            return new SqlParameter(name, SqlDbType.NVarChar, s.Length > 4000 ? -1 : 4000) { Value = s };
        }
        // Normalize a cell to the shapes the code expects: long / string / double / null.
        private static object Norm(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is long || v is string || v is double) return v;
            if (v is int || v is short || v is byte) return Convert.ToInt64(v);
            if (v is bool) return ((bool)v) ? 1L : 0L;
            if (v is decimal || v is float) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            // Dates become invariant strings to the second, with no fraction or offset, for
            // example 2000-01-02T03:04:05.
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            if (v is Guid) return v.ToString();
            return v;
        }

        private List<Dictionary<string, object>> Query(string tsql, object[] a)
        {
            SqlConnection own; var rows = new List<Dictionary<string, object>>();
            using (var cmd = Cmd(tsql, a, out own))
            {
                try
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        // First projection with columns wins (multi-statement scripts from Exec can return later empty sets).
                        do
                        {
                            // A result set without columns is skipped, and one with columns but no
                            // rows also lets the loop move to the next set.
                            if (r.FieldCount > 0)
                            {
                                var names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                                while (r.Read())
                                {
                                    var row = new Dictionary<string, object>();
                                    for (int i = 0; i < names.Length; i++) row[names[i]] = Norm(r.GetValue(i));
                                    rows.Add(row);
                                }
                            }
                        } while (rows.Count == 0 && r.NextResult());
                    }
                }
                catch (SqlException ex) { throw new Exception("SQL Server: " + ex.Message + " | " + Clip(tsql)); }
                finally { if (own != null) own.Dispose(); }
            }
            return rows;
        }
        /// <summary>
        /// Collapses whitespace runs to single spaces and caps the text at 300 characters plus an
        /// ellipsis, keeping error messages short.
        /// </summary>
        private static string Clip(string s) { s = Regex.Replace(s ?? "", "\\s+", " "); return s.Length > 300 ? s.Substring(0, 300) + "…" : s; }
        private void NonQuery(string tsql, object[] a)
        {
            SqlConnection own;
            using (var cmd = Cmd(tsql, a, out own))
                try { cmd.ExecuteNonQuery(); }
                catch (SqlException ex) { throw new Exception("SQL Server: " + ex.Message + " | " + Clip(tsql)); }
                finally { if (own != null) own.Dispose(); }
        }

        private HashSet<string> Ident()
        {
            // Lazy load into a local, so a concurrent reset of _ident does not affect the set
            // returned here.
            var h = _ident;
            // Only names are kept, compared case-insensitively, so same-named tables in different
            // schemas are not distinguished.
            if (h == null) _ident = h = new HashSet<string>(Query("SELECT OBJECT_NAME(object_id) AS t FROM sys.identity_columns WHERE OBJECTPROPERTY(object_id,'IsUserTable')=1", null)
                .Select(r => Convert.ToString(r["t"])), StringComparer.OrdinalIgnoreCase);
            return h;
        }

        // MSSQL forbids explicit ids into IDENTITY columns unless IDENTITY_INSERT is ON. An insert that lists the id column
        // of an identity table is wrapped as `SET ON; stmt; SET OFF;` (one batch, one connection), and the bound id value
        // is reported as explicitId.
        private string WrapIdentity(string sql, string tsql, out object explicitId, object[] a)
        {
            explicitId = null;
            // Matches only statements that begin INSERT INTO table(columns); group 1 is the table
            // and group 2 the column list.
            var m = Regex.Match(sql, @"^\s*INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
            if (!m.Success) return tsql;
            // Brackets and double quotes are trimmed so [id] and "id" are found like id.
            var cols = m.Groups[2].Value.Split(',').Select(x => x.Trim().Trim('[', ']', '"')).ToList();
            int i = cols.FindIndex(x => x.Equals("id", StringComparison.OrdinalIgnoreCase));
            if (i < 0 || !Ident().Contains(m.Groups[1].Value)) return tsql;
            var vv = Regex.Match(sql, @"VALUES\s*\(", RegexOptions.IgnoreCase);
            if (vv.Success && a != null)
            {
                // The id's argument index is the count of ? placeholders before VALUES plus the
                // column position; for INSERT INTO t(name,id) VALUES(?,?) that is 0+1, so a[1].
                int pr = sql.Substring(0, vv.Index).Count(ch => ch == '?') + i;
                // If the computed index falls outside the arguments, explicitId stays null while
                // the statement is still wrapped.
                if (pr < a.Length) explicitId = a[pr];
            }
            string t = "[" + m.Groups[1].Value + "]";
            // Wraps the translated statement, so all three parts run in one batch on the same
            // connection.
            return "SET IDENTITY_INSERT " + t + " ON; " + tsql + "; SET IDENTITY_INSERT " + t + " OFF;";
        }

        // ---- IVt implementation ----
        public List<Dictionary<string, object>> All(string sql, params object[] a) { return Query(TSql.Dml(sql), a); }
        /// <summary>
        /// Run uses the same identity wrapping as Insert but discards the bound id.
        /// </summary>
        public void Run(string sql, object[] a) { object eid; NonQuery(WrapIdentity(sql, TSql.Dml(sql), out eid, a), a); }
        public long Insert(string sql, object[] a)
        {
            object eid;
            string ts = WrapIdentity(sql, TSql.Dml(sql), out eid, a);
            // With an explicit id the server is not asked; the bound value itself is returned as
            // the new id.
            if (eid != null) { NonQuery(ts, a); return Convert.ToInt64(eid, CultureInfo.InvariantCulture); }
            // SCOPE_IDENTITY runs in the same batch and scope as the insert; for a table without
            // identity it is NULL, and 0 is returned.
            var r = Query(ts + "; SELECT CAST(SCOPE_IDENTITY() AS BIGINT) AS id", a);
            return r.Count > 0 && r[0]["id"] != null ? Convert.ToInt64(r[0]["id"]) : 0;
        }
        public void Exec(string script)
        {
            // Each piece TSql.Ddl yields runs as its own batch, in order.
            foreach (var s in TSql.Ddl(script)) NonQuery(s, null);
            // The script may have created or dropped identity tables, so the cache is reloaded on
            // the next lookup.
            _ident = null;      // schema changed
        }
        public T Tx<T>(Func<T> f)
        {
            // A nested Tx on the same thread just runs f inside the outer transaction; only the
            // outermost call commits or rolls back.
            if (_txc.Value != null) return f();
            // Monitor serializes concurrent transactions.
            lock (_w)
            {
                using (var c = new SqlConnection(_cs))
                {
                    c.Open();
                    var t = c.BeginTransaction(IsolationLevel.ReadCommitted);
                    _txc.Value = c; _tx.Value = t;
                    try { T r = f(); t.Commit(); return r; }
                    catch { try { t.Rollback(); } catch { } throw; }
                    finally { _txc.Value = null; _tx.Value = null; }
                }
            }
        }
        public int UserVersion
        {
            get
            {
                // Reading the version creates the __meta table if it is missing, so the getter
                // writes to the schema.
                NonQuery("IF OBJECT_ID(N'[__meta]', N'U') IS NULL CREATE TABLE [__meta](k NVARCHAR(100) NOT NULL PRIMARY KEY, v NVARCHAR(MAX))", null);
                var r = Query("SELECT v FROM [__meta] WHERE k=N'user_version'", null);
                // A missing row or a non-numeric value reads as 0.
                int v; return r.Count > 0 && int.TryParse(Convert.ToString(r[0]["v"]), out v) ? v : 0;
            }
            // Update first and insert only when no row changed, which keeps a single user_version
            // row; the getter must have created __meta beforehand.
            set { NonQuery("UPDATE [__meta] SET v=@p0 WHERE k=N'user_version'; IF @@ROWCOUNT=0 INSERT INTO [__meta](k,v) VALUES(N'user_version',@p0)", new object[] { value.ToString(CultureInfo.InvariantCulture) }); }
        }
        public void Upsert(string table, string[] keys, string[] cols, object[] vals, bool ignore)
        {
            // Parameters are named by each column's position in cols, so vals must line up with
            // cols and every key must also appear in cols.
            Func<string, string> P = c => "@p" + Array.IndexOf(cols, c).ToString(CultureInfo.InvariantCulture);
            // Keys travel as params, so WHERE key = @px.
            string where = string.Join(" AND ", keys.Select(k => TSql.Q(k) + "=" + P(k)));
            var upd = cols.Where(c => !keys.Contains(c)).ToList();
            string ins = "INSERT INTO " + TSql.Q(table) + "(" + string.Join(",", cols.Select(TSql.Q)) + ") VALUES(" + string.Join(",", cols.Select(P)) + ")";
            if (cols.Contains("id") && Ident().Contains(table))
                ins = "SET IDENTITY_INSERT " + TSql.Q(table) + " ON; " + ins + "; SET IDENTITY_INSERT " + TSql.Q(table) + " OFF;";
            // With ignore set, or with only key columns, an existing row is left untouched;
            // otherwise matching rows are updated and the row is inserted only when the update
            // touched nothing.
            string sql = ignore || upd.Count == 0
                ? "IF NOT EXISTS(SELECT 1 FROM " + TSql.Q(table) + " WHERE " + where + ") BEGIN " + ins + " END"
                : "UPDATE " + TSql.Q(table) + " SET " + string.Join(",", upd.Select(c => TSql.Q(c) + "=" + P(c))) + " WHERE " + where
                  + "; IF @@ROWCOUNT=0 BEGIN " + ins + " END";
            NonQuery(sql, vals);
        }
        public List<string> Tables()
        {
            // The internal __meta table is hidden from the table list.
            return Query("SELECT name FROM sys.tables WHERE name<>'__meta' ORDER BY name", null).Select(r => Convert.ToString(r["name"])).ToList();
        }

        // ---- admin-side helpers ----
        public void Dispose() { }
        // Cheap connection probe returning version and edition; no DML/DDL.
        public static string ServerVersion(string serverCs)
        {
            // Uses the given server-level connection string, not this instance's database.
            using (var c = new SqlConnection(serverCs))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(50)) + N' ' + CAST(SERVERPROPERTY('Edition') AS NVARCHAR(100))";
                    return Convert.ToString(cmd.ExecuteScalar());
                }
            }
        }
        // Whether the login can CREATE DATABASE: dbcreator/sysadmin server role, or granted CREATE ANY DATABASE.
        public static bool CanCreateDb(string serverCs)
        {
            using (var c = new SqlConnection(serverCs))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT CASE WHEN IS_SRVROLEMEMBER('sysadmin')=1 OR IS_SRVROLEMEMBER('dbcreator')=1 OR HAS_PERMS_BY_NAME(NULL,NULL,'CREATE ANY DATABASE')=1 THEN 1 ELSE 0 END";
                    // Returns true for a sysadmin or dbcreator member, or when CREATE ANY DATABASE
                    // is granted.
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                }
            }
        }
        public static bool DbExists(string serverCs, string db)
        {
            using (var c = new SqlConnection(serverCs))
            {
                c.Open();
                // DB_ID yields NULL when no database of that name exists.
                using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT DB_ID(@n)"; cmd.Parameters.AddWithValue("@n", db); return !(cmd.ExecuteScalar() is DBNull); }
            }
        }
        public static void EnsureDb(string serverCs, string db)
        {
            // Creation is skipped when the database already exists, so repeated calls are harmless
            // to existing data.
            if (DbExists(serverCs, db)) return;
            using (var c = new SqlConnection(serverCs))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandTimeout = 120;
                    string q = TSql.Q(db);
                    // New databases get the Turkish_CI_AS collation, which is case-insensitive and
                    // accent-sensitive.
                    cmd.CommandText = "CREATE DATABASE " + q + " COLLATE Turkish_CI_AS";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "ALTER DATABASE " + q + " SET READ_COMMITTED_SNAPSHOT ON; ALTER DATABASE " + q + " SET RECOVERY SIMPLE";
                    // Failures setting snapshot isolation or simple recovery are ignored; the
                    // database is already created at this point.
                    try { cmd.ExecuteNonQuery(); } catch { }
                }
            }
        }

        // Bulk replace a table's rows via SqlBulkCopy.
        public int CopyFrom(string table, List<Dictionary<string, object>> rows)
        {
            // The delete and the bulk load share one transaction (the caller's Tx() when there is
            // one), so a failed load leaves the old rows in place.
            if (_txc.Value == null) return Tx(() => CopyFrom(table, rows));
            // 1) destination schema -> required column order + column types
            var cols = Query("SELECT c.name, t.name AS type FROM sys.columns c JOIN sys.types t ON t.user_type_id=c.user_type_id WHERE c.object_id=OBJECT_ID(@p0)", new object[] { "[" + table + "]" });
            // No columns means OBJECT_ID found no such table, reported as -1 before anything is
            // deleted.
            if (cols.Count == 0) return -1;             // table not created
            // The delete comes before the empty check, so an empty rows list clears the table and
            // returns 0.
            NonQuery("DELETE FROM " + TSql.Q(table), null);
            if (rows.Count == 0) return 0;
            // 2) DataTable with that exact schema
            var dt = new DataTable();
            // Only destination columns present in the first row are loaded, in table order; every
            // other row must also contain those keys.
            var names = cols.Select(r => Convert.ToString(r["name"])).Where(n => rows[0].ContainsKey(n)).ToList();
            foreach (var cn in names)
            {
                var typ = Convert.ToString(cols.First(r => Convert.ToString(r["name"]) == cn)["type"]);
                // bigint and int map to long, float and real to double, and every other SQL type
                // is loaded from strings.
                dt.Columns.Add(cn, typ == "bigint" || typ == "int" ? typeof(long) : typ == "float" || typ == "real" ? typeof(double) : typeof(string));
            }
            foreach (var r in rows)
            {
                var dr = dt.NewRow();
                foreach (var cn in names)
                {
                    var v = r[cn];
                    if (v == null) { dr[cn] = DBNull.Value; continue; }
                    if (dt.Columns[cn].DataType == typeof(long))
                    {
                        double dv;
                        // Non-long values are parsed as doubles and truncated, so "12.7" loads as
                        // 12; text that cannot be parsed becomes NULL.
                        dr[cn] = v is long ? v : (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out dv) ? (object)(long)dv : DBNull.Value);
                    }
                    else if (dt.Columns[cn].DataType == typeof(double))
                    {
                        double dv; dr[cn] = double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out dv) ? (object)dv : DBNull.Value;
                    }
                    else dr[cn] = Convert.ToString(v, CultureInfo.InvariantCulture);
                }
                dt.Rows.Add(dr);
            }
            // 3) bulk copy, KEEP_IDENTITY (migrated rows keep their PKs)
            using (var bulk = new SqlBulkCopy(_txc.Value, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock, _tx.Value))
            {
                bulk.DestinationTableName = TSql.Q(table); bulk.BulkCopyTimeout = 600;
                foreach (var cn2 in names) bulk.ColumnMappings.Add(cn2, cn2);
                bulk.WriteToServer(dt);
            }
            // Reseeding moves the identity counter up to the highest loaded id, so later inserts
            // continue after the copied rows.
            if (Ident().Contains(table))
                NonQuery("DBCC CHECKIDENT(N'" + TSql.Q(table).Replace("'", "''") + "', RESEED)", null);
            // Returns the number of input rows, not a count reported by the server.
            return rows.Count;
        }
    }
}
