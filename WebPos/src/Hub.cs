/*
 * Streams server-sent events to connected clients, grouped by tenant. Serve registers a client
 * with its own bounded queue, Publish fans an event out to every queue of the matching tenant, and
 * Serve's loop drains its queue onto the stream until a write fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Alfa;

namespace WebPos {
 public static class Hub {
  /// <summary>
  /// The queue holds at most 200 messages, so Publish's TryAdd drops events for a client that falls
  /// behind instead of blocking.
  /// </summary>
  class Client { public string Tenant; public BlockingCollection<string> Q = new BlockingCollection<string>(200); }
  static readonly List<Client> _c = new List<Client>();
  public static void Publish(string tenant, string type, object data) {
   string m = "event: " + type + "\ndata: " + J.Str(data) + "\n\n";
   lock (_c) foreach (var x in _c.Where(x => x.Tenant == tenant)) x.Q.TryAdd(m);
  }
  public static void Serve(string tenant, Stream s) {
   var c = new Client { Tenant = tenant }; lock (_c) _c.Add(c);
   // The opening frame tells the browser to reconnect after 3000 ms.
   try { var b0 = Encoding.UTF8.GetBytes("retry: 3000\nevent: hello\ndata: {}\n\n"); s.Write(b0, 0, b0.Length); s.Flush();
    // When nothing arrives within 20 seconds, an SSE comment line is written as a keep-alive. A
    // write to a closed stream throws, which ends the loop.
    while (true) { string m; if (!c.Q.TryTake(out m, 20000)) m = ": ping\n\n"; var b = Encoding.UTF8.GetBytes(m); s.Write(b, 0, b.Length); s.Flush(); } }
   catch { } finally { lock (_c) _c.Remove(c); }
  }
  public static int Count(string tenant){ lock(_c) return _c.Count(x=>x.Tenant==tenant); }
 }
}
