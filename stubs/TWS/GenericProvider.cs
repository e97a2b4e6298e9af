// Stand-in for the TWS server framework: Telvirex.TWS.GenericClass provider base (one TCP link to a PBX node:
// connect with retries, receive thread, restart on loss, shutdown) and its event types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
  public class ProviderEventArgs : EventArgs
  {
    public string Id;
    public EPbxType PbxType;
    public string Ip;
    /// <summary>The received PDU (without its TPKT header).</summary>
    public byte[] Pdu;
    public int lgPdu;

    public ProviderEventArgs(string id, EPbxType pbxType, string ip, byte[] pdu, int lgPdu)
    {
      Id = id;
      PbxType = pbxType;
      Ip = ip;
      Pdu = pdu;
      this.lgPdu = lgPdu;
    }
  }

  public delegate void ProviderEventHandler(object sender, ProviderEventArgs e);
  public delegate void RestartEvent(string id);
  public delegate void DisconnectedEvent(string id);

  public interface IGenericProvider
  {
    string m_Id { get; }
    EPbxType m_pbxType { get; }
    int m_PbxVersion { get; }
    EProcoleSubType m_ProtocolSubType { get; }
    EProtocol m_ProtocolType { get; }
    EProviderStatus m_Status { get; }
    bool m_Connected { get; }
    IPEndPoint endPoint { get; }
    int m_curDevices { get; }
    int m_maxDevices { get; }
    long SendPDU(object pdu);
    long SendAdminPDU(object pdu);
    void AddDevice(string device);
    void RemoveDevice(string device);
    void Restart();
    void Shutdown();
  }

  /// <summary>
  /// One TCP link to a PBX node. Start() connects in the background (retrying every second); once connected the receive
  /// thread runs the overridable ReceivePdu(). Restart() drops the link, fires m_DisconnectedEvent, reconnects (retrying)
  /// and fires m_RestartEvent; Shutdown() stops it for good (until Start() again).
  /// </summary>
  public class CGenericProvider : IGenericProvider
  {
    // Generation of the connection a receive thread serves; flows into the threads it starts (so into its Restart thread).
    private static readonly AsyncLocal<int> s_receiveGeneration = new AsyncLocal<int>();

    public string m_Id { get; set; }
    public string m_szId;
    public string m_szDomain;
    public CPbxLink m_pbxLink;
    public int m_maxDevices { get; set; }
    public EPbxType m_pbxType { get; set; }
    public int m_PbxVersion { get; set; }
    public EProtocol m_ProtocolType { get; set; }
    public EProcoleSubType m_ProtocolSubType { get; set; }
    public EProviderStatus m_Status { get { return m_status; } set { m_status = value; } }
    public bool m_Connected { get { return m_connected; } set { m_connected = value; } }
    public IPEndPoint endPoint { get; set; }
    public int m_curDevices { get { lock (m_devices) return m_devices.Count; } }

    public Socket s;
    public byte[] m_PduOut;
    public MemoryStream m_msOut;
    public BinaryWriter m_bwOut;
    public bool m_ResynchronizeNeeded;
    public Thread oThRead;
    public int m_DeconnexionNumber;
    public int m_SendAudit;
    public int m_RecvAudit;
    public int m_AuditLost;

    public event ProviderEventHandler ProviderEvent;
    public event RestartEvent m_RestartEvent;
    public event DisconnectedEvent m_DisconnectedEvent;

    private volatile EProviderStatus m_status = EProviderStatus.NotStarted;
    private volatile bool m_connected;
    private volatile bool m_shutdown;
    private volatile int m_generation;
    private int m_busy;                       // 1 while a connect or restart loop runs
    private int m_failures;
    private readonly object m_sync = new object();
    private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
    private readonly HashSet<string> m_devices = new HashSet<string>();

    public CGenericProvider(string id, CPbxLink pbxLink, CDomain domain)
    {
      m_Id = id;
      m_szId = id;
      m_szDomain = domain?.Name;
      m_PduOut = new byte[65536];
      m_msOut = new MemoryStream(m_PduOut);
      m_bwOut = new BinaryWriter(m_msOut);
      SetLink(pbxLink);
      m_pbxType = pbxLink.PbxType;
    }

    public virtual bool updateProperties(CPbxLink pbxLink)
    {
      SetLink(pbxLink);
      return true;
    }

    private void SetLink(CPbxLink pbxLink)
    {
      m_pbxLink = pbxLink;
      m_maxDevices = pbxLink.MaxDevices;
      try { endPoint = ResolveEndPoint(); }
      catch (Exception) { endPoint = new IPEndPoint(IPAddress.None, pbxLink.Port); }
    }

    private IPEndPoint ResolveEndPoint()
    {
      IPAddress address;
      if (!IPAddress.TryParse(m_pbxLink.Ip, out address))
      {
        IPAddress[] all = Dns.GetHostAddresses(m_pbxLink.Ip);
        address = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.First();
      }
      return new IPEndPoint(address, m_pbxLink.Port);
    }

    public virtual bool IsMyProvider(object providerKey) { return false; }
    public virtual long SendPDU(object pdu) { return 0; }
    public virtual long SendAdminPDU(object pdu) { return 0; }

    public virtual long SendPDU(byte[] pdu)
    {
      Socket sock = s;
      if (sock == null || !m_connected || pdu == null) return 0;
      try { return sock.Send(pdu); }
      catch (Exception) { return -1; }
    }

    /// <summary>Run by the receive thread while connected; the derived provider reads and dispatches the PDUs.</summary>
    public virtual void ReceivePdu() { }

    /// <summary>Raises ProviderEvent (a failing handler is logged).</summary>
    protected virtual void OnEvent(ProviderEventArgs e)
    {
      try { ProviderEvent?.Invoke(this, e); }
      catch (Exception ex) { CLogger.Error(ex, true); }
    }

    public void AddDevice(string device)
    {
      if (device == null) return;
      lock (m_devices) m_devices.Add(device);
    }

    public void RemoveDevice(string device)
    {
      if (device == null) return;
      lock (m_devices) m_devices.Remove(device);
    }

    /// <summary>Connects to CPbxLink.Ip:Port in the background, retrying every second until connected or shut down.</summary>
    public virtual void Start()
    {
      m_shutdown = false;
      m_stop.Reset();
      if (m_connected || Interlocked.CompareExchange(ref m_busy, 1, 0) != 0)
        return;
      Thread t = new Thread(() =>
      {
        try { ConnectLoop(); }
        finally { Interlocked.Exchange(ref m_busy, 0); }
      });
      t.IsBackground = true;
      t.Name = "TWS provider connect " + m_Id;
      t.Start();
    }

    /// <summary>
    /// Drops the link, fires m_DisconnectedEvent, reconnects (retrying) and fires m_RestartEvent. Does nothing once shut
    /// down, while another connect/restart runs, or when called for a connection that was already replaced.
    /// </summary>
    public virtual void Restart()
    {
      if (m_shutdown) return;
      int gen = s_receiveGeneration.Value;
      if (gen != 0 && gen != m_generation) return;   // started by the receive thread of a link closed on purpose
      s_receiveGeneration.Value = 0;
      if (Interlocked.CompareExchange(ref m_busy, 1, 0) != 0) return;
      bool reconnected = false;
      try
      {
        ClTrace.WriteLine("CGenericProvider({0})->Restart()", m_Id);
        CloseConnection();
        try { m_DisconnectedEvent?.Invoke(m_Id); }
        catch (Exception ex) { CLogger.Error(ex, true); }
        reconnected = ConnectLoop();
      }
      finally
      {
        Interlocked.Exchange(ref m_busy, 0);
      }
      if (reconnected)
      {
        try { m_RestartEvent?.Invoke(m_Id); }
        catch (Exception ex) { CLogger.Error(ex, true); }
      }
    }

    /// <summary>Closes the link for good (a later Start() opens it again).</summary>
    public virtual void Shutdown()
    {
      ClTrace.WriteLine("CGenericProvider({0})->Shutdown()", m_Id);
      m_shutdown = true;
      m_stop.Set();
      CloseConnection();
    }

    private bool ConnectLoop()
    {
      while (!m_shutdown)
      {
        if (TryConnect()) return true;
        m_stop.WaitOne(1000);
      }
      return false;
    }

    private bool TryConnect()
    {
      Socket sock = null;
      try
      {
        IPEndPoint ep = ResolveEndPoint();
        sock = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        sock.NoDelay = true;
        if (!sock.ConnectAsync(ep).Wait(3000))
          throw new TimeoutException("connect timeout");
        lock (m_sync)
        {
          if (m_shutdown)
          {
            sock.Close();
            return false;
          }
          int gen = ++m_generation;
          s = sock;
          endPoint = ep;
          m_ResynchronizeNeeded = false;
          m_status = EProviderStatus.Connected;
          m_connected = true;
          Thread th = new Thread(() => ReceiveThread(gen));
          th.IsBackground = true;
          th.Name = "TWS provider receive " + m_Id;
          oThRead = th;
          th.Start();
        }
        m_failures = 0;
        ClTrace.WriteLine("CGenericProvider({0})->Connected to {1}", m_Id, ep);
        return true;
      }
      catch (Exception ex)
      {
        try { sock?.Close(); } catch (Exception) { }
        if (m_failures++ % 60 == 0)
          ClTrace.WriteLine("CGenericProvider({0})->Connect to {1}:{2} failed: {3}", m_Id, m_pbxLink.Ip, m_pbxLink.Port, (ex.InnerException ?? ex).Message);
        return false;
      }
    }

    private void ReceiveThread(int gen)
    {
      s_receiveGeneration.Value = gen;
      try
      {
        ReceivePdu();
      }
      catch (Exception ex)
      {
        CLogger.Error(ex, true);
        if (!m_shutdown && gen == m_generation)
        {
          Thread t = new Thread(Restart);
          t.IsBackground = true;
          t.Start();
        }
      }
    }

    // Marks the link down, wakes the receive thread (shutdown of the socket) and waits for it before closing the socket.
    private void CloseConnection()
    {
      Socket old;
      Thread th;
      lock (m_sync)
      {
        m_generation++;
        m_status = EProviderStatus.Disconnected;
        m_connected = false;
        old = s;
        th = oThRead;
      }
      if (old == null) return;
      try { old.Shutdown(SocketShutdown.Both); } catch (Exception) { }
      if (th != null && th != Thread.CurrentThread && th.IsAlive && !th.Join(5000))
        return;   // the receive thread is stuck in a handler: leave the socket to it
      try { old.Close(); } catch (Exception) { }
    }
  }

  /// <summary>Restarts a provider (on a background thread: the caller does not wait for the reconnection).</summary>
  public class CRestartProvider
  {
    private readonly IGenericProvider m_provider;

    public CRestartProvider(IGenericProvider provider)
    {
      m_provider = provider;
    }

    public void Restart()
    {
      if (m_provider == null) return;
      Thread t = new Thread(m_provider.Restart);
      t.IsBackground = true;
      t.Name = "TWS provider restart " + m_provider.m_Id;
      t.Start();
    }
  }
}
