/*
 * Provides the server's small runtime library: loose JSON access over JavaScriptSerializer's
 * dictionaries and lists, a daily log file mirrored to the console, random hex keys and a
 * length-independent string comparison, a thin P/Invoke wrapper over the SQLite C library, and an
 * HttpListener-based server. A request goes from LocalHost's accept thread to a thread-pool
 * worker. The worker wraps the raw request in Req and lets the handler fill a Res. It then copies
 * the status, the headers and either the buffered Body or a Streamer's output back to the client.
 * The J helpers turn missing or mistyped JSON values into empty strings, NaN, null or empty
 * collections rather than throwing, so callers test results instead of catching. Log writes only
 * to the console until Log.Init has set a directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Sunucunun kendi kitaplığı: JSON, günlük, rastgele anahtar, SQLite ve HTTP.
namespace Alfa
{
    /// <summary>JSON yardımcıları (JavaScriptSerializer üzerinde).</summary>
    public static class J
    {
        // İçe aktarma gövdesi (128 MiB) ve içe aktarma öncesi yedek sığsın diye sınırlar yüksek.
        static JavaScriptSerializer Ser() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }

        /// <summary>
        /// Builds a dictionary from alternating key, value arguments. Keys are converted with the
        /// invariant culture, and a later duplicate key overwrites the earlier one. A trailing key
        /// with no value is dropped, e.g. Obj("a", 1, "b") yields {a:1}.
        /// </summary>
        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[Convert.ToString(kv[i], CultureInfo.InvariantCulture)] = kv[i + 1];
            return d;
        }
        /// <summary>
        /// A new serializer is created on every call, so no serializer instance is shared between
        /// request threads. JSON objects come back as Dictionary&lt;string, object&gt; and arrays
        /// as object[].
        /// </summary>
        public static object Parse(string s) { return Ser().DeserializeObject(s); }
        public static string Str(object o) { return Ser().Serialize(o); }

        /// <summary>
        /// D is a soft cast that yields null for anything but a parsed JSON object. DD substitutes
        /// an empty dictionary so chained lookups never see null.
        /// </summary>
        public static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }
        public static Dictionary<string, object> DD(object o) { return D(o) ?? new Dictionary<string, object>(); }
        /// <summary>Dizi object[], ArrayList ya da List olarak gelebilir; liste değilse null.</summary>
        public static List<object> L(object o)
        {
            // An existing List<object> is returned as the same instance, so Add on the result
            // changes the stored list. Other sequences such as object[] are copied, and additions
            // to that copy are not seen by the original.
            if (o is List<object>) return (List<object>)o;
            // Strings and dictionaries are enumerable but are not JSON arrays, so they are
            // rejected here explicitly.
            if (o == null || o is string || o is IDictionary || !(o is IEnumerable)) return null;
            return ((IEnumerable)o).Cast<object>().ToList();
        }
        public static List<object> LL(object o) { return L(o) ?? new List<object>(); }
        public static bool IsArray(object o) { return L(o) != null; }

        /// <summary>
        /// A null dictionary, a null key and an absent key all give null, the same as a JSON null
        /// member.
        /// </summary>
        public static object Get(Dictionary<string, object> d, string k) { object v; return d != null && k != null && d.TryGetValue(k, out v) ? v : null; }
        public static bool Has(Dictionary<string, object> d, string k) { return d != null && k != null && d.ContainsKey(k); }

        /// <summary>
        /// Null becomes the empty string, and numbers format with the invariant culture, so 1.5
        /// prints as "1.5" and never "1,5".
        /// </summary>
        public static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        public static string S(Dictionary<string, object> d, string k) { return S(Get(d, k)); }

        /// <summary>Eksik ya da sayı olmayan değer NaN döner; çağıran Finite ile sınar.</summary>
        public static double Num(object o)
        {
            if (o == null) return double.NaN;
            if (o is bool) return (bool)o ? 1 : 0;
            // Strings are parsed with the invariant culture and the float style, so "3.5" gives
            // 3.5 while "3,5" or "abc" gives NaN.
            if (o is string)
            {
                double v;
                return double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
            }
            // Numbers the parser produced (int, decimal and so on) convert directly. Anything
            // unconvertible, such as a dictionary, becomes NaN instead of throwing.
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch { return double.NaN; }
        }
        public static double Num(Dictionary<string, object> d, string k) { return Num(Get(d, k)); }
        public static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }

        public static bool IsTrue(object o)
        {
            if (o is bool) return (bool)o;
            // For strings, only "true" and "1" (trimmed, case-insensitive) count, so "yes" or "2"
            // is not true here.
            if (o is string) { string s = ((string)o).Trim().ToLowerInvariant(); return s == "true" || s == "1"; }
            // Any other value is true when it is finite and non-zero, so the NaN from a missing or
            // non-numeric value is false.
            double n = Num(o);
            return Finite(n) && n != 0;
        }
        public static bool IsTrue(Dictionary<string, object> d, string k) { return IsTrue(Get(d, k)); }
        /// <summary>
        /// This is not the negation of IsTrue: null, non-numeric values and strings such as "yes"
        /// are neither true nor false, so an explicit false can be told apart from an absent value.
        /// </summary>
        public static bool IsFalse(object o)
        {
            if (o is bool) return !(bool)o;
            if (o is string) { string s = ((string)o).Trim().ToLowerInvariant(); return s == "false" || s == "0"; }
            // For non-strings, NaN compares unequal to 0, so a non-numeric value is not counted as
            // false.
            return o != null && Num(o) == 0;
        }

        /// <summary>
        /// Null becomes empty, and a longer string is cut to its first n UTF-16 code units, e.g.
        /// Clip("abcdef", 3) is "abc".
        /// </summary>
        public static string Clip(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n) : s; }
    }

    /// <summary>Günlük: veri klasöründe günlük dosya + konsol.</summary>
    public static class Log
    {
        /// <summary>
        /// Stays null until Init runs; while it is null, Write only prints to the console.
        /// </summary>
        static string _dir;
        static readonly object _k = new object();

        public static void Init(string dir) { Directory.CreateDirectory(dir); _dir = dir; }
        public static void Write(string line)
        {
            // The local-time timestamp is taken before the lock, so a line may wait behind another
            // thread's write.
            string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line;
            // The lock keeps the console and file lines of concurrent request threads from
            // interleaving.
            lock (_k)
            {
                Console.WriteLine(s);
                // The file name is recomputed on every write, so entries roll over to a new
                // yyyy-MM-dd.log after local midnight. Any failure to write the file is ignored.
                try { if (_dir != null) File.AppendAllText(Path.Combine(_dir, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"), s + Environment.NewLine); }
                catch { }
            }
        }
    }

    public static class Crypto
    {
        /// <summary>
        /// Returns n lowercase hex characters from a cryptographic generator. Each byte gives two
        /// characters and the extra one is cut for odd n, e.g. n=5 draws 3 bytes, makes 6
        /// characters and keeps 5.
        /// </summary>
        public static string RandomHex(int n)
        {
            var b = new byte[(n + 1) / 2];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2", CultureInfo.InvariantCulture))).Substring(0, n);
        }
        /// <summary>Süresi içerikten bağımsız karşılaştırma.</summary>
        public static bool FixedEquals(string a, string b)
        {
            // Null counts as empty. The loop runs to the longer length and ORs every character
            // difference, plus the length difference, into one value, so it never stops early at
            // the first mismatch.
            a = a ?? ""; b = b ?? "";
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
                diff |= (i < a.Length ? a[i] : 0) ^ (i < b.Length ? b[i] : 0);
            return diff == 0;
        }
    }

    /// <summary>Tek SQLite dosyası, SQLite C kitaplığı üzerinden. Bütün çağrılar tek kilitle sıralanır.</summary>
    public sealed class Sqlite : IDisposable
    {
        const string Lib = "sqlite3";
        /// <summary>
        /// Raw bindings to the SQLite C API. Strings cross the boundary as NUL-terminated UTF-8
        /// byte arrays built by Utf8.
        /// </summary>
        [DllImport(Lib)] static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Lib)] static extern int sqlite3_close_v2(IntPtr db);
        [DllImport(Lib)] static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(Lib)] static extern IntPtr sqlite3_errmsg(IntPtr db);
        [DllImport(Lib)] static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr cb, IntPtr arg, IntPtr err);
        [DllImport(Lib)] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n, out IntPtr stmt, IntPtr tail);
        [DllImport(Lib)] static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Lib)] static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Lib)] static extern int sqlite3_bind_null(IntPtr stmt, int i);
        [DllImport(Lib)] static extern int sqlite3_bind_int64(IntPtr stmt, int i, long v);
        [DllImport(Lib)] static extern int sqlite3_bind_double(IntPtr stmt, int i, double v);
        [DllImport(Lib)] static extern int sqlite3_bind_text(IntPtr stmt, int i, byte[] v, int n, IntPtr free);
        [DllImport(Lib)] static extern int sqlite3_column_count(IntPtr stmt);
        [DllImport(Lib)] static extern IntPtr sqlite3_column_name(IntPtr stmt, int i);
        [DllImport(Lib)] static extern int sqlite3_column_type(IntPtr stmt, int i);
        [DllImport(Lib)] static extern long sqlite3_column_int64(IntPtr stmt, int i);
        [DllImport(Lib)] static extern double sqlite3_column_double(IntPtr stmt, int i);
        [DllImport(Lib)] static extern IntPtr sqlite3_column_text(IntPtr stmt, int i);
        [DllImport(Lib)] static extern IntPtr sqlite3_column_blob(IntPtr stmt, int i);
        [DllImport(Lib)] static extern int sqlite3_column_bytes(IntPtr stmt, int i);
        /// <summary>
        /// On Windows, loading sqlite3.dll from an explicit path first means later DllImport
        /// lookups for "sqlite3" resolve to the module already loaded.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// Result codes of sqlite3_step: ROW means a row is ready and DONE means the statement
        /// finished. Any other value is treated as an error.
        /// </summary>
        const int ROW = 100, DONE = 101;
        /// <summary>
        /// SQLITE_TRANSIENT tells SQLite to copy bound text immediately, because the managed byte
        /// array is not pinned after the call returns.
        /// </summary>
        static readonly IntPtr Transient = new IntPtr(-1);
        IntPtr _db;
        /// <summary>
        /// One lock serializes every prepare, step, finalize and close on the connection, so the
        /// message Err reads from sqlite3_errmsg belongs to the call that just failed.
        /// </summary>
        readonly object _k = new object();

        public Sqlite(string file, string baseDir)
        {
            // Windows'ta sqlite3.dll programın yanında durur; Linux'ta sistem kitaplığı kullanılır.
            string dll = Path.Combine(baseDir ?? "", "sqlite3.dll");
            if (Path.DirectorySeparatorChar == '\\' && File.Exists(dll)) LoadLibrary(dll);
            // READWRITE | CREATE | FULLMUTEX
            if (sqlite3_open_v2(Utf8(file), out _db, 0x2 | 0x4 | 0x10000, IntPtr.Zero) != 0) throw new Exception("SQLite açılamadı: " + file + " " + Err());
            // A statement that meets a locked database file retries for up to 10 seconds before
            // failing as busy.
            sqlite3_busy_timeout(_db, 10000);
        }

        /// <summary>
        /// Appends a NUL so the C API sees a terminated string. A null path or SQL becomes an empty
        /// string.
        /// </summary>
        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes((s ?? "") + "\0"); }
        static string Text(IntPtr p, int n)
        {
            if (p == IntPtr.Zero) return null;
            // A negative length means a NUL-terminated string whose length is found by scanning.
            // Column text instead passes its exact byte count.
            if (n < 0) { n = 0; while (Marshal.ReadByte(p, n) != 0) n++; }
            var b = new byte[n]; Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }
        string Err() { return Text(sqlite3_errmsg(_db), -1); }

        /// <summary>
        /// Runs a parameterless script of one or more statements and discards any rows. The first
        /// failing statement throws with SQLite's message.
        /// </summary>
        public void Exec(string script)
        {
            lock (_k) if (sqlite3_exec(_db, Utf8(script), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0) throw new Exception(Err());
        }

        /// <summary>
        /// Prepares the statement and binds the arguments in order. It then steps through every
        /// row, copying each column into a dictionary keyed by column name. The statement is
        /// finalized even when binding or stepping throws.
        /// </summary>
        public List<Dictionary<string, object>> All(string sql, params object[] a)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (_k)
            {
                IntPtr st;
                if (sqlite3_prepare_v2(_db, Utf8(sql), -1, out st, IntPtr.Zero) != 0) throw new Exception(Err() + " | " + sql);
                try
                {
                    // SQLite placeholders are 1-based, so argument 0 binds to the first ?.
                    for (int i = 0; a != null && i < a.Length; i++) Bind(st, i + 1, a[i]);
                    int n = sqlite3_column_count(st), rc;
                    // Column names are read once. If two columns share a name, the later one
                    // replaces the earlier in each row dictionary, which is why Etiket aliases its
                    // columns c0, c1 and so on.
                    var names = Enumerable.Range(0, n).Select(i => Text(sqlite3_column_name(st, i), -1)).ToArray();
                    while ((rc = sqlite3_step(st)) == ROW)
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < n; i++) row[names[i]] = Col(st, i);
                        rows.Add(row);
                    }
                    // Any final step result other than DONE, such as a constraint failure on an
                    // INSERT, throws.
                    if (rc != DONE) throw new Exception(Err());
                }
                finally { sqlite3_finalize(st); }
            }
            return rows;
        }
        /// <summary>
        /// Returns the first row or null. The whole result is still read.
        /// </summary>
        public Dictionary<string, object> Get(string sql, params object[] a) { var l = All(sql, a); return l.Count > 0 ? l[0] : null; }
        /// <summary>
        /// Statements without output go through All, so their errors surface the same way.
        /// </summary>
        public void Run(string sql, params object[] a) { All(sql, a); }

        /// <summary>
        /// Booleans and integer types bind as 64-bit integers, and float, double and decimal bind
        /// as doubles. Null and DBNull bind as NULL. Anything else binds as its invariant-culture
        /// text, e.g. a DateTime is stored as a string.
        /// </summary>
        void Bind(IntPtr st, int i, object v)
        {
            if (v == null || v is DBNull) sqlite3_bind_null(st, i);
            else if (v is bool) sqlite3_bind_int64(st, i, (bool)v ? 1 : 0);
            else if (v is int || v is long || v is short || v is byte || v is uint || v is ushort || v is sbyte) sqlite3_bind_int64(st, i, Convert.ToInt64(v));
            else if (v is double || v is float || v is decimal) sqlite3_bind_double(st, i, Convert.ToDouble(v, CultureInfo.InvariantCulture));
            else { var b = Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)); sqlite3_bind_text(st, i, b, b.Length, Transient); }
        }
        /// <summary>
        /// Maps the storage classes 1 to 4 (integer, float, text, blob) to long, double, string and
        /// byte[]; NULL and anything else give null. Integers therefore come back as long, so
        /// callers use Convert.ToInt64 rather than casting to int.
        /// </summary>
        static object Col(IntPtr st, int i)
        {
            switch (sqlite3_column_type(st, i))
            {
                case 1: return sqlite3_column_int64(st, i);
                case 2: return sqlite3_column_double(st, i);
                // column_text is called before column_bytes, so the byte count matches the UTF-8
                // text returned. The exact length keeps embedded NUL characters.
                case 3: { IntPtr p = sqlite3_column_text(st, i); return Text(p, sqlite3_column_bytes(st, i)); }
                // A zero-length blob can have a null pointer, so the copy is skipped and an empty
                // array is returned.
                case 4: { IntPtr p = sqlite3_column_blob(st, i); var b = new byte[sqlite3_column_bytes(st, i)]; if (b.Length > 0) Marshal.Copy(p, b, 0, b.Length); return b; }
                default: return null;
            }
        }

        /// <summary>
        /// Closes under the same lock, so it waits for a running query. The handle is zeroed, so a
        /// second call does nothing.
        /// </summary>
        public void Dispose() { lock (_k) { if (_db != IntPtr.Zero) sqlite3_close_v2(_db); _db = IntPtr.Zero; } }
    }

    /// <summary>HTTP sunucusu (HttpListener); her istek bir işçi iş parçacığında handler'a gider.</summary>
    public sealed class LocalHost
    {
        readonly HttpListener _l = new HttpListener();
        readonly Action<Req, Res> _h;

        public LocalHost(int port, Action<Req, Res> handler, string bind)
        {
            _h = handler;
            _l.Prefixes.Add("http://" + (string.IsNullOrEmpty(bind) ? "+" : bind) + ":" + port + "/");
        }
        /// <summary>
        /// Starts listening and one background accept thread. Each accepted context goes to the
        /// thread pool, so a slow handler does not hold up accepting the next request.
        /// </summary>
        public void Start()
        {
            _l.Start();
            new Thread(() =>
            {
                while (_l.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Stop closes the listener, and that ends the accept
                    // loop.
                    try { c = _l.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }) { IsBackground = true, Name = "http" }.Start();
        }
        public void Stop() { _l.Stop(); _l.Close(); }

        /// <summary>
        /// Runs the handler, then copies its status and headers onto the real response. Exceptions
        /// that escape the handler are only logged, and the response is closed in every case.
        /// </summary>
        void Serve(HttpListenerContext c)
        {
            var res = new Res();
            try
            {
                _h(new Req(c.Request), res);
                var o = c.Response;
                o.StatusCode = res.Status;
                foreach (var kv in res.Headers)
                {
                    if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) o.ContentType = kv.Value;
                    else o.Headers[kv.Key] = kv.Value;
                }
                if (res.Handled)
                {
                    // Anlık olaylar: yanıt açık kalır, Streamer dönene dek yazar.
                    o.SendChunked = true;
                    if (res.Streamer != null) res.Streamer(o.OutputStream);
                }
                else
                {
                    // Buffered path: the length comes from Body, which is rewound because Send
                    // leaves its position at the end.
                    o.ContentLength64 = res.Body.Length;
                    res.Body.Position = 0;
                    res.Body.CopyTo(o.OutputStream);
                }
            }
            catch (Exception e) { Log.Write("[http] " + e.Message); }
            finally { try { c.Response.Close(); } catch { } }
        }
    }

    public sealed class Req
    {
        readonly HttpListenerRequest _r;
        public Req(HttpListenerRequest r) { _r = r; }
        public string Method { get { return _r.HttpMethod; } }
        public string Path { get { return _r.Url.AbsolutePath; } }
        /// <summary>
        /// Returns an empty string when the remote end point is unknown.
        /// </summary>
        public string RemoteIp { get { return _r.RemoteEndPoint == null ? "" : _r.RemoteEndPoint.Address.ToString(); } }
        /// <summary>Bu dinleyici yalnız doğrudan bağlantı alır.</summary>
        public bool IsTunnel { get { return false; } }
        /// <summary>
        /// Returns null when the query parameter is absent.
        /// </summary>
        public string Q(string name) { return _r.QueryString[name]; }
        public string Header(string name) { return _r.Headers[name]; }

        /// <summary>
        /// The default body limit is 8 MiB.
        /// </summary>
        public Dictionary<string, object> JsonBody() { return JsonBody(8 * 1024 * 1024); }
        public Dictionary<string, object> JsonBody(int limit)
        {
            // A declared Content-Length above the limit is refused with 413 before anything is
            // read. The running total is also checked while reading, so a body without a declared
            // length cannot pass the limit by more than one 64 KiB buffer.
            if (_r.ContentLength64 > limit) throw new WebPos.PosError(413, "İstek çok büyük.");
            var ms = new MemoryStream();
            var buf = new byte[65536]; int n;
            while ((n = _r.InputStream.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > limit) throw new WebPos.PosError(413, "İstek çok büyük.");
            }
            // An empty or whitespace-only body yields an empty object rather than an error.
            string s = Encoding.UTF8.GetString(ms.ToArray()).Trim();
            if (s.Length == 0) return new Dictionary<string, object>();
            // The serializer reports malformed JSON as ArgumentException, which becomes a 400.
            // Valid JSON that is not an object, e.g. an array, becomes an empty dictionary through
            // DD.
            try { return J.DD(J.Parse(s)); }
            catch (ArgumentException) { throw new WebPos.PosError(400, "Geçersiz JSON."); }
        }
    }

    public sealed class Res
    {
        public int Status = 200;
        /// <summary>
        /// Header names are case-insensitive, so "content-type" and "Content-Type" are one entry.
        /// </summary>
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly MemoryStream Body = new MemoryStream();
        /// <summary>
        /// When Handled is set, Serve switches to chunked output through Streamer and Body is not
        /// sent.
        /// </summary>
        public bool Handled;
        public Action<Stream> Streamer;

        public void SetHeader(string k, string v) { Headers[k] = v; }
        public void Send(int status, string contentType, byte[] bytes, string cacheControl)
        {
            Status = status;
            Headers["Content-Type"] = contentType;
            if (cacheControl != null) Headers["Cache-Control"] = cacheControl;
            // Body is replaced, not appended to, so the last Send wins.
            Body.SetLength(0); Body.Write(bytes, 0, bytes.Length);
        }
        public void Json(int status, object o) { Send(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(J.Str(o)), null); }
        public void Text(int status, string text) { Send(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? ""), null); }
    }
}
