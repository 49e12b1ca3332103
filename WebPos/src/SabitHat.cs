/*
 * Reads caller ID from serial lines, with at most one background reader per tenant, kept in a
 * shared dictionary keyed by tenant code. Restart replaces a tenant's reader using its cid_com,
 * cid_baud and cid_mode settings. The reader thread opens the port, sending AT setup commands in
 * modem mode, splits incoming text into lines, and hands each line to Isle. Isle records the line
 * in a 30-line history shared by all tenants, extracts a number with Numara and passes it to
 * App.CallerId. A port error closes the port and retries after about ten seconds; State reports
 * settings, status and recent lines.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// Sabit hat ile Caller ID — iki yöntem:
    ///
    ///  "kutu" (Caller ID kutusu): seri port açık tutulur, gelen satırlar okunur ve
    ///  satırdan telefon numarası çıkarılır.
    ///
    ///  "modem": port açılınca modeme ATZ / AT+VCID=1 / AT#CID=1 gönderilir, ardından CID akışı okunur.
    /// </summary>
    public static class SabitHat
    {
        /// <summary>
        /// Holds one reader's state. Status and Sp are written by the reader thread and read from
        /// other threads.
        /// </summary>
        sealed class Okuyucu
        {
            public string Tenant, Port, Mode;
            public int Baud;
            public SerialPort Sp;
            public Thread Th;
            /// <summary>
            /// Volatile, so the reader loop sees the flag that Kapat sets from another thread.
            /// </summary>
            public volatile bool Stop;
            public string Status = "";
            public string LastNum = "";
            /// <summary>
            /// LastNum and LastAt suppress repeats of the same call.
            /// </summary>
            public DateTime LastAt;
        }
        /// <summary>
        /// Keyed by tenant code. Every access goes through lock(_r).
        /// </summary>
        static readonly Dictionary<string, Okuyucu> _r = new Dictionary<string, Okuyucu>();
        /// <summary>
        /// Holds the newest line first and is shared by all readers.
        /// </summary>
        static readonly LinkedList<string> _lines = new LinkedList<string>();
        /// <summary>
        /// Captures the value after NMBR=, allowing a leading + and spaces or dashes inside.
        /// </summary>
        static readonly Regex RxNmbr = new Regex(@"NMBR\s*=\s*([+\d][\d \-]*)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches an optional +90 or 0 prefix followed by ten digits in 3-3-2-2 groups with
        /// optional separators, for example "0212 555 12 34". The lookarounds stop it matching
        /// inside a longer digit run.
        /// </summary>
        static readonly Regex RxTr = new Regex(@"(?<!\d)(?:\+?90[ \-]?|0)?[2-5]\d{2}[ \-]?\d{3}[ \-]?\d{2}[ \-]?\d{2}(?!\d)");
        /// <summary>
        /// Fallback pattern for any standalone run of 7 to 13 digits.
        /// </summary>
        static readonly Regex RxTok = new Regex(@"(?<!\d)\d{7,13}(?!\d)");

        public static string[] Ports()
        {
            // Sorting by length and then by name puts COM2 before COM10. Any failure yields an
            // empty list.
            try { return SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToArray(); }
            catch { return new string[0]; }
        }

        /// <summary>COM portu ayarlı her aktif tenant için okumayı başlatır.</summary>
        public static void StartAll()
        {
            // Only tenants whose active value is 1 are started. A failure is logged per tenant, so
            // the remaining tenants are still started.
            foreach (var t in Tenants.List().Where(x => Convert.ToInt64(x["active"]) == 1))
            {
                try
                {
                    var db = Tenants.Open(Convert.ToString(t["code"]));
                    if (db.Setting("cid_com", "").Trim().Length > 0) Restart(db);
                }
                catch (Exception ex) { Log.Write("[sabithat] " + ex.Message); }
            }
        }

        public static void StopAll()
        {
            List<Okuyucu> all;
            // The map is copied and cleared under the lock, but readers are closed outside it,
            // because Kapat can wait up to two seconds per thread.
            lock (_r) { all = _r.Values.ToList(); _r.Clear(); }
            foreach (var o in all) Kapat(o);
        }

        /// <summary>Varsa eski okuyucuyu kapatır, ayarlara göre yeniden başlatır.</summary>
        public static void Restart(TenantDb db)
        {
            Okuyucu old;
            // The old reader is removed under the lock and closed outside it, before a new one is
            // built.
            lock (_r) { if (_r.TryGetValue(db.Code, out old)) _r.Remove(db.Code); }
            if (old != null) Kapat(old);

            string com = db.Setting("cid_com", "").Trim().ToUpperInvariant();
            if (com.Length == 0) return;
            // A missing, unparsable or below-300 baud setting falls back to 9600.
            int baud; if (!int.TryParse(db.Setting("cid_baud", ""), out baud) || baud < 300) baud = 9600;
            var o = new Okuyucu
            {
                Tenant = db.Code, Port = com, Baud = baud, Mode = db.Setting("cid_mode", "") == "modem" ? "modem" : "kutu",
                Status = "Başlatılıyor…",
            };
            // Runs as a background thread, so it does not keep the process alive.
            o.Th = new Thread(() => Dongu(o)) { IsBackground = true, Name = "sabithat-" + com };
            lock (_r) _r[db.Code] = o;
            o.Th.Start();
        }

        public static Dictionary<string, object> State(TenantDb db)
        {
            Okuyucu o;
            lock (_r) _r.TryGetValue(db.Code, out o);
            List<object> lines;
            // The lines are snapshotted under the lock. Because the history is shared, every
            // tenant sees lines from all ports.
            lock (_lines) lines = _lines.Cast<object>().ToList();
            return J.Obj(
                "ports", Ports().Cast<object>().ToList(),
                "com", db.Setting("cid_com", ""),
                "baud", db.Setting("cid_baud", "9600"),
                "mode", db.Setting("cid_mode", "kutu"),
                "status", o == null ? "Kapalı" : o.Status,
                "lines", lines);
        }

        static void Kapat(Okuyucu o)
        {
            // Stop is set first. Closing the port then makes a pending read throw, and the loop
            // exits on seeing Stop. The join waits at most two seconds and is skipped when called
            // on the reader thread itself.
            o.Stop = true;
            try { if (o.Sp != null) o.Sp.Close(); } catch { }
            try { if (o.Th != null && o.Th != Thread.CurrentThread) o.Th.Join(2000); } catch { }
        }

        static void Satir(string port, string s)
        {
            lock (_lines)
            {
                // The history is capped at 30 entries by dropping the oldest.
                _lines.AddFirst(DateTime.Now.ToString("HH:mm:ss") + "  " + port + "  " + s);
                while (_lines.Count > 30) _lines.RemoveLast();
            }
        }

        static void Dongu(Okuyucu o)
        {
            var buf = new StringBuilder();
            var lastByte = DateTime.MinValue;
            while (!o.Stop)
            {
                SerialPort sp = null;
                try
                {
                    // The port is opened on the first pass, and again after an error has cleared
                    // Sp.
                    if (o.Sp == null || !o.Sp.IsOpen)
                    {
                        sp = new SerialPort(o.Port, o.Baud, Parity.None, 8, StopBits.One)
                        {
                            DtrEnable = true, RtsEnable = true, ReadTimeout = 500, WriteTimeout = 1000,
                            Encoding = Encoding.GetEncoding(28599),
                        };
                        sp.Open();
                        o.Sp = sp;
                        if (o.Mode == "modem")
                        {
                            // Each command is followed by a 700 ms pause, and replies are not
                            // checked here. Numara later ignores reply lines such as OK and AT
                            // echoes.
                            foreach (var cmd in new[] { "ATZ", "AT+VCID=1", "AT#CID=1" })
                            {
                                sp.Write(cmd + "\r");
                                Thread.Sleep(700);
                            }
                        }
                        o.Status = "Dinleniyor: " + o.Port + " (" + o.Baud + ", " + (o.Mode == "modem" ? "modem" : "Caller ID kutusu") + ")";
                        Log.Write("[sabithat] " + o.Tenant + ": " + o.Status);
                    }
                    // Mono'da boş portta ReadExisting zaman aşımı atar; yalnız bekleyen veri okunur.
                    string chunk = o.Sp.BytesToRead > 0 ? o.Sp.ReadExisting() : "";
                    if (chunk.Length > 0) { buf.Append(chunk); lastByte = DateTime.Now; }
                    string s = buf.ToString();
                    int i;
                    // Either CR or LF ends a line, so CRLF also yields an empty piece, which Isle
                    // drops.
                    while ((i = s.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                    {
                        Isle(o, s.Substring(0, i));
                        s = s.Substring(i + 1);
                    }
                    // Satır sonu gelmezse: 700 ms yeni veri yoksa kalan metni tek satır olarak işle.
                    if (s.Length > 0 && (DateTime.Now - lastByte).TotalMilliseconds > 700) { Isle(o, s); s = ""; }
                    buf.Clear().Append(s);
                    // The loop sleeps only when nothing was read, so pending data is drained
                    // quickly.
                    if (chunk.Length == 0) Thread.Sleep(150);
                }
                catch (Exception ex)
                {
                    // An exception raised after Stop, such as one caused by Kapat closing the
                    // port, ends the loop instead of retrying.
                    if (o.Stop) break;
                    o.Status = o.Port + " açılamadı / okunamadı: " + ex.Message + " (10 sn sonra yeniden denenecek)";
                    try { if (o.Sp != null) o.Sp.Close(); } catch { }
                    o.Sp = null;
                    // 100 sleeps of 100 ms give the ten-second wait while checking Stop every 100
                    // ms.
                    for (int k = 0; k < 100 && !o.Stop; k++) Thread.Sleep(100);
                }
            }
        }

        static void Isle(Okuyucu o, string line)
        {
            // Control characters below space are removed before trimming.
            line = new string(line.Where(c => c >= 32).ToArray()).Trim();
            if (line.Length == 0) return;
            // Only the first 120 characters go into the history.
            Satir(o.Port, line.Length > 120 ? line.Substring(0, 120) : line);
            string num = Numara(line);
            if (num == null) return;
            // The same number seen again within 30 seconds is treated as a repeat and ignored.
            if (num == o.LastNum && (DateTime.Now - o.LastAt).TotalSeconds < 30) return; // aynı aramanın tekrarı
            o.LastNum = num; o.LastAt = DateTime.Now;
            try
            {
                var db = Tenants.Open(o.Tenant);
                // A failure while handling the call is logged without stopping the reader.
                App.CallerId(db, num, "Sabit hat " + o.Port);
                Log.Write("[sabithat] arama: " + o.Port);
            }
            catch (Exception ex) { Log.Write("[sabithat] arama işlenemedi: " + ex.Message); }
        }

        /// <summary>Bir seri port hattından gelen satırdan telefon numarası çıkarır; yoksa null.</summary>
        public static string Numara(string line)
        {
            // Uppercasing makes the prefix checks and NMBR matching case-insensitive.
            string u = line.Trim().ToUpperInvariant();
            string num = null;
            Match m = RxNmbr.Match(u);
            if (m.Success) num = m.Groups[1].Value;
            else
            {
                // Modem replies and DATE, TIME and NAME lines without an NMBR field are skipped,
                // so their digits are not taken for a number.
                if (u.StartsWith("AT") || u == "OK" || u == "RING" || u.StartsWith("ERROR") || u.StartsWith("DATE") || u.StartsWith("TIME") || u.StartsWith("NAME")) return null;
                if ((m = RxTr.Match(u)).Success) num = m.Value;
                else foreach (Match t in RxTok.Matches(u)) if (num == null || t.Value.Length > num.Length) num = t.Value;
            }
            if (num == null) return null;
            // For example, "+90 212 555 12 34" becomes "902125551234", 12 digits, which passes the
            // 7 to 13 length check.
            string d = Regex.Replace(num, @"\D", "");
            return d.Length < 7 || d.Length > 13 ? null : d;
        }
    }
}
