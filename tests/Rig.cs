// The real CMonitor, created, initialised and started as the host does, against the PBX stand-in on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PbxStandIn;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.VTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One rig per test. Parameters and the database are process-wide, which is why parallel test runs
/// are turned off for the whole assembly.
/// </summary>
public sealed class Rig : IDisposable
{
    static int s_count;
    public readonly PbxServer Pbx;
    public readonly List<string> PbxLog = new List<string>();
    public readonly CGenericEventProvider Events = new CGenericEventProvider { Print = false };
    public readonly CDomain Domain;
    public readonly CPbxLink[] Links;
    public readonly CMonitor Monitor;
    public IGenericMonitor M { get { return Monitor; } }

    // parameters: host parameters for this monitor; second: a started PBX stand-in for a second link
    public Rig(bool start = true, bool restore = false, string domain = null, PbxServer pbx = null, PbxServer second = null, string sites = null,
        params (string, object)[] parameters)
    {
        // Cleared first so that parameters set by an earlier rig do not carry into this monitor.
        CContext.Controllers.Parameters.Clear();
        foreach (var p in parameters) CContext.Controllers.Parameters.Set(p.Item1, p.Item2);
        Pbx = pbx ?? new PbxServer();
        Pbx.Log = line => { lock (PbxLog) PbxLog.Add(line); };
        Pbx.Start(0);
        // Each rig gets its own domain guid and name unless one is passed in.
        int n = Interlocked.Increment(ref s_count);
        Domain = new CDomain { Guid = domain ?? "domain" + n, Name = domain ?? "test" + n };
        Links = new[] { new CPbxLink { Guid = "link1", Ip = "127.0.0.1", Port = Pbx.Port, SiteGrappe = sites ?? Pbx.Site + "." + Pbx.Cluster } };
        if (second != null)
            Links = Links.Append(new CPbxLink { Guid = "link2", Ip = "127.0.0.1", Port = second.Port, SiteGrappe = second.Site + "." + second.Cluster, MaxDevices = 10 }).ToArray();
        Monitor = new CMonitor(EMonitorType.STANDARD_MONITOR_TYPE);
        Monitor.Init(Events, Domain, Links);
        if (start) Monitor.Start(restore);
    }

    /// <summary>
    /// Polls every 20 ms until the probe gives something other than null or false, or time runs
    /// out. The last value is returned, so a timeout yields null or false for the caller to assert
    /// on. Any other value, including 0, ends the wait at once.
    /// </summary>
    public static T Wait<T>(Func<T> probe, int ms = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        T value = probe();
        while ((value == null || value.Equals(false)) && DateTime.UtcNow < end)
        {
            Thread.Sleep(20);
            value = probe();
        }
        return value;
    }

    // The n-th PDU of that operation (and match) the PBX received, waiting for it.
    public PbxPdu Pdu(string operation, Func<PbxPdu, bool> match = null, int nth = 1, int ms = 5000)
    {
        // nth counts from 1.
        return Wait(() => Pbx.Pdus(operation).Where(match ?? (p => true)).Skip(nth - 1).FirstOrDefault(), ms);
    }

    public int Count(string operation, Func<PbxPdu, bool> match = null) { return Pbx.Pdus(operation).Count(match ?? (p => true)); }

    public Device Device(string number) { return Monitor.GetDevice(number); }

    // A CTI station, monitored, its ServiceCx and PreTelCom answered.
    public Device Cti(string number)
    {
        Assert.Equal(EError.NOERROR, M.WebStartCTIMonitor(number, "1234"));
        return Ready(number);
    }

    public Device Ready(string number)
    {
        // A device only counts as ready once its PreTelCom has been recorded, not as soon as it
        // exists.
        Device d = Wait(() => Device(number) != null && Device(number).m_pretelCom != null ? Device(number) : null);
        Assert.NotNull(d);
        return d;
    }

    // The connection of the CCo that the PBX gave that device, once in that state.
    public CGenericConnection Connection(string device, EConnectionState state, string remote = null, int ms = 5000)
    {
        // Null CCo or connection arrays count as empty. The remote party is taken from the first
        // user of the connection.
        return Wait(() => (Monitor.QueryGenericCCosByDevice(device) ?? new CGenericCCo[0]).SelectMany(c => c.m_Connections ?? new CGenericConnection[0])
            .FirstOrDefault(c => c != null && c.m_currentState == state && (remote == null || c.m_Users[0].m_rawUserNumber == remote)), ms);
    }

    public CGenericEvent Event(EEventType type, Func<CGenericEvent, bool> match = null, int ms = 5000)
    {
        return Events.WaitFor(e => e.Type == type && (match == null || match(e)), ms);
    }

    // An incoming call from that number, ringing at the device.
    public CGenericConnection Incoming(string device, string from)
    {
        Assert.True(Pbx.Command("call " + device + " " + from));
        CGenericConnection c = Connection(device, EConnectionState.CallState_Ringing, from);
        Assert.NotNull(c);
        return c;
    }

    // An outgoing call to that number, answered by the remote party.
    public CGenericConnection Outgoing(string device, string to)
    {
        Assert.Equal(EError.NOERROR, M.MakeCall(device, to));
        CGenericConnection c = Connection(device, EConnectionState.CallState_Connected, to);
        Assert.NotNull(c);
        return c;
    }

    // An outgoing call, then a consultation call to that number: (the held call, the consultation).
    public (CGenericConnection, CGenericConnection) Consulting(string device, string to, string consulted)
    {
        CGenericConnection c = Outgoing(device, to);
        M.ConsultationCall(device, c.m_connectionId, consulted);
        CGenericConnection consult = Connection(device, EConnectionState.QueryConference, consulted);
        Assert.NotNull(consult);
        return (c, consult);
    }

    public void Dispose()
    {
        // The monitor is shut down before its PBX so that it does not run against a closed socket.
        M.Shutdown();
        Pbx.Stop();
    }
}
