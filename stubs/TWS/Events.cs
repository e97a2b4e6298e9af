// Stand-in for the TWS server framework: Telvirex.TWS.GenericClass event records and the event provider
// (what a client of the TWS server receives: it keeps and prints every event).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
  /// <summary>One event for the clients of a domain.</summary>
  public class CGenericEvent
  {
    public EEventType Type;
    public string UserGuid;
    public string DeviceGuid;
    /// <summary>The device number the event is about.</summary>
    public string Device;
    public string Xml;
    /// <summary>The object sent (a snapshot for CCos), e.g. CGenericCCo[], CGenericConnection, EServerError, CNotification.</summary>
    public object Data;
    /// <summary>Readable summary.</summary>
    public string Text;
    public DateTime Time = DateTime.Now;

    public CGenericEvent(EEventType type, string userGuid, string deviceGuid, string device, string xml)
    {
      Type = type;
      UserGuid = userGuid;
      DeviceGuid = deviceGuid;
      Device = device;
      Xml = xml;
      Text = xml;
    }

    public override string ToString()
    {
      return "[EVENT] " + Time.ToString("HH:mm:ss.fff") + " " + Type + " " + Device + ": " + Text;
    }
  }

  public interface IGenericEventProvider
  {
    void sendGenericEvent(CGenericEvent e, bool b);
  }

  /// <summary>
  /// Receives the events of a domain. Every event is kept in Events (lock Events to read it, or use Find/WaitFor)
  /// and printed as one line to Console.Out while Print is true.
  /// </summary>
  public class CGenericEventProvider : IGenericEventProvider
  {
    private static readonly List<WeakReference<CGenericEventProvider>> s_live = new List<WeakReference<CGenericEventProvider>>();

    public readonly List<CGenericEvent> Events = new List<CGenericEvent>();
    public bool Print = true;

    public CGenericEventProvider()
    {
      lock (s_live) s_live.Add(new WeakReference<CGenericEventProvider>(this));
    }

    public virtual void sendGenericEvent(CGenericEvent e, bool b)
    {
      if (e == null) return;
      lock (Events)
      {
        Events.Add(e);
        if (Print)
          Console.Out.WriteLine(e.ToString());
        Monitor.PulseAll(Events);
      }
      ClTrace.WriteLine("{0}", e);
    }

    /// <summary>The kept events of that type (and device, when given).</summary>
    public CGenericEvent[] Find(EEventType type, string device = null)
    {
      lock (Events) return Events.Where(e => e.Type == type && (device == null || e.Device == device)).ToArray();
    }

    /// <summary>The first kept event from index startIndex on that matches, waiting up to timeoutMs for it; null if none came.</summary>
    public CGenericEvent WaitFor(Func<CGenericEvent, bool> match, int timeoutMs, int startIndex = 0)
    {
      DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
      lock (Events)
      {
        int i = Math.Max(0, startIndex);
        while (true)
        {
          for (; i < Events.Count; i++)
            if (match(Events[i])) return Events[i];
          int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
          if (left <= 0) return null;
          Monitor.Wait(Events, left);
        }
      }
    }

    /// <summary>The event providers still alive (the notification service delivers to them).</summary>
    public static CGenericEventProvider[] Live()
    {
      List<CGenericEventProvider> list = new List<CGenericEventProvider>();
      lock (s_live)
      {
        s_live.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (WeakReference<CGenericEventProvider> w in s_live)
          if (w.TryGetTarget(out CGenericEventProvider p)) list.Add(p);
      }
      return list.ToArray();
    }
  }
}
