// Stand-in for the TWS server framework: TWS_Logger (trace file, optional stderr and syslog copy, event-log and error helpers).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TWS_Logger
{
  public static class ClTrace
  {
    private static readonly object s_lock = new object();
    private static StreamWriter s_file;
    private static bool s_fileFailed;
    private static readonly bool s_stderr = Environment.GetEnvironmentVariable("TWS_TRACE") == "1";
    private static UdpClient s_syslog;
    private static string s_syslogApp;

    /// <summary>Appends a timestamped line to TWS_VTIXML.log (and stderr when TWS_TRACE=1, and syslog when started).</summary>
    public static void WriteLine(string format, params object[] args)
    {
      string text = Format(format, args);
      DateTime now = DateTime.Now;
      string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + Environment.CurrentManagedThreadId + "] " + text;
      lock (s_lock)
      {
        if (s_file == null && !s_fileFailed)
        {
          try { s_file = new StreamWriter(new FileStream(Path.Combine(AppContext.BaseDirectory, "TWS_VTIXML.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true }; }
          catch (Exception) { s_fileFailed = true; }
        }
        try { s_file?.WriteLine(line); } catch (Exception) { }
        if (s_stderr) Console.Error.WriteLine(line);
        if (s_syslog != null)
        {
          // RFC 3164: <PRI>Mmm dd hh:mm:ss HOST TAG: MSG  (facility user = 1, severity informational = 6)
          string msg = "<14>" + now.ToString("MMM", CultureInfo.InvariantCulture) + " " + now.Day.ToString(CultureInfo.InvariantCulture).PadLeft(2)
                     + now.ToString(" HH:mm:ss ", CultureInfo.InvariantCulture) + Environment.MachineName + " " + s_syslogApp + ": " + text;
          byte[] data = Encoding.UTF8.GetBytes(msg);
          try { s_syslog.Send(data, Math.Min(data.Length, 1024)); } catch (Exception) { }
        }
      }
    }

    /// <summary>The host would mail this; the stand-in only traces it.</summary>
    public static void SendMail(string format, params object[] args)
    {
      WriteLine("MAIL: " + Format(format, args));
    }

    /// <summary>Copies every trace line to a syslog server over UDP; address is "host" or "host:port" (default port 514).</summary>
    public static void StartSysLog(string address, string appName)
    {
      if (string.IsNullOrWhiteSpace(address)) return;
      string host = address.Trim();
      int port = 514;
      int colon = host.LastIndexOf(':');
      if (colon > 0 && host.IndexOf(':') == colon && int.TryParse(host.Substring(colon + 1), out int p))
      {
        port = p;
        host = host.Substring(0, colon);
      }
      try
      {
        UdpClient client = new UdpClient();
        client.Connect(host, port);
        lock (s_lock)
        {
          s_syslog?.Dispose();
          s_syslog = client;
          s_syslogApp = string.IsNullOrEmpty(appName) ? "TWS" : appName.Replace(' ', '_');
        }
        WriteLine("ClTrace->StartSysLog({0}:{1})", host, port);
      }
      catch (Exception ex)
      {
        WriteLine("ClTrace->StartSysLog({0}) failed: {1}", address, ex.Message);
      }
    }

    public static void StopSysLog()
    {
      lock (s_lock)
      {
        s_syslog?.Dispose();
        s_syslog = null;
      }
    }

    internal static string Format(string format, object[] args)
    {
      if (format == null) return string.Empty;
      if (args == null || args.Length == 0)
        return format;
      try { return string.Format(CultureInfo.InvariantCulture, format, args); }
      catch (FormatException) { return format + " | " + string.Join(" | ", args); }
    }
  }

  /// <summary>The host writes these to the Windows event log; the stand-in writes them to the trace.</summary>
  public static class ClTraceEvt
  {
    public static void WriteEvt(string format, EventLogEntryType type, params object[] args)
    {
      ClTrace.WriteLine("EVT " + type + ": " + ClTrace.Format(format, args));
    }
  }

  public static class CLogger
  {
    public static void Error(Exception ex, bool withStack)
    {
      if (ex == null) return;
      ClTrace.WriteLine("ERROR " + ex.GetType().Name + ": " + ex.Message + (withStack ? Environment.NewLine + ex.StackTrace : ""));
    }

    public static void Error(Exception ex)
    {
      Error(ex, false);
    }

    public static void Error(string message)
    {
      ClTrace.WriteLine("ERROR " + message);
    }
  }
}
