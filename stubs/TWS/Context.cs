// Stand-in for the TWS server framework: TWS_Context (the host's parameters, notification service and in-memory database).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telvirex.TWS.GenericClass;
using TWS_Constants;

namespace TWS_Context
{
  public static class CContext
  {
    public static CControllers Controllers { get; } = new CControllers();
    public static CDatabase Database { get; } = new CDatabase();
  }

  public class CControllers
  {
    public CParameters Parameters { get; } = new CParameters();
    public CNotifications Notifications { get; } = new CNotifications();
  }

  /// <summary>Named values the host was given (Set), read by the services (GetValue).</summary>
  public class CParameters
  {
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public void Set(string name, object value)
    {
      lock (m_values) m_values[name] = value;
    }

    public void Clear()
    {
      lock (m_values) m_values.Clear();
    }

    /// <summary>The value set for name, converted to T; otherwise (or when it does not convert) defaultValue.</summary>
    public T GetValue<T>(string name, T defaultValue, object a = null, object b = null)
    {
      object value;
      lock (m_values)
      {
        if (name == null || !m_values.TryGetValue(name, out value) || value == null)
          return defaultValue;
      }
      if (value is T typed)
        return typed;
      try
      {
        Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (target.IsEnum)
          return (T)Enum.Parse(target, value.ToString(), true);
        if (target == typeof(bool) && value is string s && (s.Trim() == "1" || s.Trim() == "0"))
          return (T)(object)(s.Trim() == "1");
        return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
      }
      catch (Exception)
      {
        return defaultValue;
      }
    }
  }

  public class CNotifications
  {
    /// <summary>Hands the notification to every live CGenericEventProvider as an EVENT_NOTIFICATION event.</summary>
    public void SendNotification(CNotification notification, bool b)
    {
      if (notification == null) return;
      foreach (CGenericEventProvider provider in CGenericEventProvider.Live())
      {
        CGenericEvent e = new CGenericEvent(EEventType.EVENT_NOTIFICATION, notification.OwnerGuid, null, null, null);
        e.Data = notification;
        e.Text = "guid=" + notification.NotifGuid + " owner=" + notification.OwnerGuid + " action=" + notification.ActionType
               + " summary=" + notification.Summary + " acls=" + (notification.Acls == null ? "" : string.Join(",", notification.Acls));
        provider.sendGenericEvent(e, b);
      }
    }
  }

  /// <summary>In-memory store of the host's records (CContact, ...).</summary>
  public class CDatabase
  {
    private readonly List<object> m_items = new List<object>();

    public void Add(object item)
    {
      if (item == null) return;
      lock (m_items) m_items.Add(item);
    }

    public void Clear()
    {
      lock (m_items) m_items.Clear();
    }

    /// <summary>A snapshot of the stored records of type T.</summary>
    public IQueryable<T> Queryable<T>()
    {
      lock (m_items) return m_items.OfType<T>().ToList().AsQueryable();
    }
  }
}
