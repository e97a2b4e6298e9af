// Example host: does the TWS server's part for one domain and no more. It builds the domain and its PBX
// links from the command line, creates CMonitor, calls Init and Start, then reads lines "Method arg..."
// and calls the CMonitor / IGenericMonitor member of that name, printing what it returns.
// Usage: Example HOST:PORT[:SITES] ... [+NUMBER ...] [NAME=VALUE ...]
//   (+NUMBER adds a user of the domain whose CTI station NUMBER is monitored by AutoStartAllDevices, NAME=VALUE sets a host parameter)
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.VTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;

public static class Program
{
    public static int Main(string[] args)
    {
        // Parameters are set before any link, user or monitor is built, so Init and Start already
        // see them; the value is everything after the first '=', so "A=B=C" sets A to "B=C".
        foreach (string p in args.Where(a => a.Contains('=')))
            CContext.Controllers.Parameters.Set(p.Substring(0, p.IndexOf('=')), p.Substring(p.IndexOf('=') + 1));
        // Every argument with neither '=' nor a leading '+' is a link, named link1, link2 and so
        // on in command-line order.
        CPbxLink[] links = args.Where(a => !a.Contains('=') && !a.StartsWith('+')).Select((a, i) => Link("link" + (i + 1), a)).ToArray();
        if (links.Length == 0)
        {
            Console.Error.WriteLine("usage: Example HOST:PORT[:SITES] ... [+NUMBER ...] [NAME=VALUE ...]");
            return 2;
        }

        CDomain domain = new CDomain { Guid = "domain1", Name = "example" };
        // Each "+NUMBER" adds a domain user "user" + NUMBER owning one device with that number.
        foreach (string n in args.Where(a => a.StartsWith('+')).Select(a => a.Substring(1)))
            CContext.Database.Add(new CContact { Guid = "user" + n, IsUser = true, DomainGuid = domain.Guid,
                Devices = { new CDevice { Number = n, Protocole = EProtocol.PROTOCOL_VTIXML, MediaProtocole = EMediaProtocol.PROTOCOL_APP } } });
        CGenericEventProvider events = new CGenericEventProvider();
        CMonitor monitor = new CMonitor(EMonitorType.STANDARD_MONITOR_TYPE);
        monitor.Init(events, domain, links);
        monitor.Start(false);
        Console.WriteLine("monitor started on {0} link(s); type: Method arg...", links.Length);

        string line;
        // The loop ends only at end of input, and the monitor is then shut down.
        while ((line = Console.ReadLine()) != null)
        {
            // Words are split on spaces with empties dropped, so no argument can contain a space.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                Console.WriteLine("=> " + Show(Call(monitor, words[0], words.Skip(1).ToArray())));
            }
            catch (Exception e)
            {
                // Invoke wraps anything the called member throws in an outer exception, so the
                // inner one is unwrapped to show the member's own message.
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
        }
        ((IGenericMonitor)monitor).Shutdown();
        return 0;
    }

    // A PBX link "HOST:PORT[:SITES]" (sites "1.1;2.*").
    static CPbxLink Link(string guid, string address)
    {
        string[] part = address.Split(':');
        // "pbx:5000:1.1;2.*" gives Ip "pbx", Port 5000 and SiteGrappe "1.1;2.*"; a port is
        // required, and any part after the sites is ignored.
        return new CPbxLink { Guid = guid, Ip = part[0], Port = int.Parse(part[1]), SiteGrappe = part.Length > 2 ? part[2] : null };
    }

    // The CMonitor or IGenericMonitor member of that name whose parameters the words fill.
    static object Call(CMonitor monitor, string name, string[] words)
    {
        // Names match case-insensitively, and the first candidate whose parameter count fits the
        // words is invoked.
        var candidates = typeof(CMonitor).GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Concat(typeof(IGenericMonitor).GetMethods())
            .Where(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        foreach (MethodInfo m in candidates)
        {
            ParameterInfo[] ps = m.GetParameters();
            ParameterInfo[] given = ps.Where(p => !p.IsOut).ToArray();
            // The word count must lie between the required and all non-out parameters: for (string
            // a, out int b, int c = 0), one or two words fit.
            if (words.Length > given.Length || words.Length < given.Count(p => !p.IsOptional)) continue;
            object[] values = new object[ps.Length];
            for (int i = 0, w = 0; i < ps.Length; i++)
            {
                // Ref and out parameter types are by-ref types, so their element type is the one
                // to convert to.
                Type t = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                // Out parameters get a placeholder and take no word; what the member writes to
                // them is never printed.
                if (ps[i].IsOut) values[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
                else if (w >= words.Length) values[i] = ps[i].DefaultValue;
                else values[i] = Convert(monitor, words[w++], t);
            }
            return m.Invoke(monitor, values);
        }
        throw new ArgumentException("no member " + name + " taking " + words.Length + " argument(s)");
    }

    static object Convert(CMonitor monitor, string word, Type t)
    {
        // The word "null" passes null whatever the parameter type.
        if (word == "null") return null;
        // A device parameter is looked up by its number, and an unknown number raises an error.
        if (t == typeof(IGenericDevice)) return monitor.getDeviceByNumber(word) ?? throw new ArgumentException("unknown device " + word);
        if (t.IsEnum) return Enum.Parse(t, word);
        // A link parameter is written "guid@HOST:PORT[:SITES]", e.g. "link9@pbx:5000".
        if (t == typeof(CPbxLink)) { string[] at = word.Split('@', 2); return Link(at[0], at[1]); }
        // A forwarding parameter built from one word sets only Imm.
        if (t == typeof(CForwardInfo)) return new CForwardInfo { Imm = word };
        return System.Convert.ChangeType(word, t);
    }

    static string Show(object value)
    {
        if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value == null ? "null" : value.ToString();
        // Strings are caught by the line above, so they print whole rather than as character
        // lists; collection items are shown recursively.
        if (value is IEnumerable list) return "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]";
        // Other objects print as {Name=value ...} from public fields and non-indexed properties,
        // skipping fields that hold a non-string collection; values here use their own ToString.
        return "{" + string.Join(" ", value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !(f.GetValue(value) is IEnumerable) || f.FieldType == typeof(string))
            .Select(f => f.Name + "=" + f.GetValue(value))
            .Concat(value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name + "=" + p.GetValue(value)))) + "}";
    }
}
