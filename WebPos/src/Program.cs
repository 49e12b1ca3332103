/*
 * Entry point that either installs or removes the Windows service through sc.exe, runs as that
 * service, or runs in the foreground as a console app. Command-line switches are parsed into Opts
 * before any mode is chosen.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using Alfa;

namespace WebPos {
 public static class Program {
  public const string ServiceName = "FenveRex";
  public static Dictionary<string, string> Opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Returns null both for a missing key and for a key given with no value.
  /// </summary>
  public static string Opt(string k){ string v; return Opts.TryGetValue(k, out v) && v.Length>0 ? v : null; }

  public static void Main(string[] args) {
   // Relative paths then resolve against the executable's folder rather than the launching
   // directory.
   Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
   // Leading slashes or dashes are stripped, and text after the first colon becomes the value. For
   // example, "-port:9000" gives Opts["port"] = "9000". A colon at index 0 or 1 is not treated as
   // a separator, so the whole switch becomes a key with an empty value.
   foreach (string a in args) { string raw = a.TrimStart('/', '-'); int c = raw.IndexOf(':'); if (c > 1) Opts[raw.Substring(0, c)] = raw.Substring(c + 1); else Opts[raw] = ""; }
   if (Opts.ContainsKey("install")) { Environment.ExitCode = SvcTool.Install(ServiceName, "MimeroPOS Web", "MimeroPOS Web bulut POS sunucusu - port 8795"); return; }
   if (Opts.ContainsKey("uninstall")) { Environment.ExitCode = SvcTool.Uninstall(ServiceName); return; }
   // The service control manager starts the process non-interactively. The console switch forces
   // foreground mode anyway.
   if (!Opts.ContainsKey("console") && !Environment.UserInteractive) { ServiceBase.Run(new Svc()); return; }
   try { App.Start(); } catch (Exception x) { Console.WriteLine("BASLATILAMADI: " + x); Environment.ExitCode = 1; return; }
   Console.WriteLine("MimeroPOS Web http://127.0.0.1:" + App.Port + " - Ctrl+C ile durdurun"); Thread.Sleep(-1);
  }
 }

 public static class SvcTool {
  /// <summary>
  /// Runs sc.exe hidden, echoes its output, and returns its exit code.
  /// </summary>
  static int Sc(string args){ var p = Process.Start(new ProcessStartInfo("sc.exe", args){UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true}); string o=p.StandardOutput.ReadToEnd(); p.WaitForExit(); Console.WriteLine(o.Trim()); return p.ExitCode; }
  /// <summary>
  /// Any existing service with this name is stopped and deleted before being created again, with
  /// pauses between steps. Failures restart it after 5, 10 and 30 seconds, and the failure count
  /// resets after 86400 seconds. Only the create step's exit code is returned.
  /// </summary>
  public static int Install(string name,string display,string desc){ string path = Process.GetCurrentProcess().MainModule.FileName; Sc("stop "+name); Thread.Sleep(1500); Sc("delete "+name); Thread.Sleep(1000); int r = Sc("create "+name+" binPath= \"\\\""+path+"\\\"\" start= delayed-auto DisplayName= \""+display+"\""); Sc("description "+name+" \""+desc+"\""); Sc("failure "+name+" reset= 86400 actions= restart/5000/restart/10000/restart/30000"); Sc("start "+name); return r; }
  public static int Uninstall(string name){ Sc("stop "+name); Thread.Sleep(1500); return Sc("delete "+name); }
 }

 public class Svc : ServiceBase {
  public Svc(){ ServiceName = Program.ServiceName; CanStop = true; CanShutdown = true; }
  protected override void OnStart(string[] a){ App.Start(); }
  protected override void OnStop(){ App.Stop(); }
 }
}
