// Stand-in for the TWS server framework: Telvirex.TWS.GenericClass device base (state, connections and CCos, the virtual
// call members a service overrides, the events sent to the domain's event provider), the device list and the application.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Interfaces;
using TWS_Logger;

namespace TWS_Interfaces
{
  using Telvirex.TWS.GenericClass;

  /// <summary>The monitor's devices, keyed by device number.</summary>
  public interface IGenericDeviceList : IDictionary
  {
    object GetByIndex(int i);
    IGenericDevice createDevice(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication app);
    IGenericDevice createDevice(CContact user, CDevice device, CDomain domain, ref CGenericApplication app);
    void Add(object device);
    bool AddSupervisor(string szSupervisor, string szSupervised, string szLabel, int iType, int iOptions);
  }
}

namespace Telvirex.TWS.GenericClass
{
  /// <summary>What a service of the domain is attached to: its monitor and the domain's event provider.</summary>
  public class CGenericApplication
  {
    public IGenericMonitor m_genericMonitor;
    public IGenericEventProvider m_genericEventProvider;

    public CGenericApplication(IGenericMonitor monitor, IGenericEventProvider genericEventProvider)
    {
      m_genericMonitor = monitor;
      m_genericEventProvider = genericEventProvider;
    }
  }

  public interface IGenericDevice
  {
    void getMyProperties();
    void StartMonitor(bool allwaysSend);
    void StopMonitor();
    void ResetMonitor();
  }

  /// <summary>Device list (SortedList keyed by device number) of a monitor.</summary>
  [Serializable]
  public class CGenericDeviceList : SortedList
  {
    /// <summary>Adds (or replaces) the device under its number; a device with no provider yet gets one from its monitor.</summary>
    public void Add(object device)
    {
      CGenericDevice d = device as CGenericDevice;
      if (d == null || d.m_Device == null)
        throw new ArgumentException("not a device with a number", nameof(device));
      lock (SyncRoot) this[d.m_Device] = d;
      IGenericMonitor monitor = d.m_genericApplication?.m_genericMonitor;
      if (d.m_provider == null && monitor != null)
      {
        try { monitor.GetMyProvider(d, true); }
        catch (Exception ex) { d.writeException(ex, "CGenericDeviceList.Add"); }
      }
    }

    /// <summary>Records szSupervisor (guid) as a supervisor of the device szSupervised.</summary>
    public bool AddSupervisor(string szSupervisor, string szSupervised, string szLabel, int iType, int iOptions)
    {
      CGenericDevice d = szSupervised == null ? null : this[szSupervised] as CGenericDevice;
      if (d == null || szSupervisor == null) return false;
      lock (d.m_Intercoms) d.m_Intercoms[szSupervisor] = szLabel;
      return true;
    }
  }

  /// <summary>
  /// One monitored device. Plain data is serializable (a monitor saves its device list with BinaryFormatter); the links
  /// to the provider, application, connections and CCos are not.
  /// </summary>
  [Serializable]
  public class CGenericDevice : IGenericDevice
  {
    public delegate void DeviceEventHandler(CGenericCCo[] ccos);

    // ---- serialized ----
    public string m_Device;
    public EServiceDeviceType m_DeviceType;
    public string m_domainGuid;
    public string m_domainName;
    public string m_UserGuid;
    public string m_DeviceGuid;
    public EProtocol m_ProtocolType = EProtocol.PROTOCOL_VTIXML;
    public CForwardInfo m_forwardInfo = new CForwardInfo();
    public EServerError m_LastError;
    public EDeviceAction m_currentAction;
    public EDeviceAction m_lastDeviceAction;
    public DateTime m_lastActionDate;
    public string m_vmNumber;
    public int m_vmNumberOfMessage;
    public bool m_VMTWSFIRST;
    public bool isNameServiceEnable;
    public string m_autoAnswerFrom;
    public int m_agentState;
    public int m_monitorSet;
    public string m_DeviceTypeName;
    public string m_currentRingTone;
    public string m_lastCalledNumber;
    public int m_lastEvent;
    public int m_ccoNumber = 2;
    public bool m_fakeSingleStepTrans;
    public string supervisorGuid;
    public string queueGuid;

    // ---- runtime only ----
    [NonSerialized] public IGenericProvider m_provider;
    [NonSerialized] public IGenericProvider m_oldProvider;
    [NonSerialized] public string m_cpNumber;
    [NonSerialized] public string m_cpNumberOld;
    [NonSerialized] public bool m_needToReconnect;
    [NonSerialized] public CDevice m_CDevice;
    [NonSerialized] public EPbxType m_pbxType;
    [NonSerialized] public int m_PbxVersion;
    [NonSerialized] public EProcoleSubType m_ProtocolSubType;
    [NonSerialized] public CGenericApplication m_genericApplication;
    /// <summary>Hook of the scripts (CCallback, CResetMonitor...): called with the CCos after each call event.</summary>
    [NonSerialized] public DeviceEventHandler OnDeviceEvent;
    [NonSerialized] public Hashtable p_genericConnections;
    [NonSerialized] public Hashtable p_genericCCos;
    [NonSerialized] public CGenericConnection p_genericActiveConnection;
    [NonSerialized] public string p_activeCCoId;
    /// <summary>Offered (ringing) connections, oldest first.</summary>
    [NonSerialized] public ArrayList m_Delivered;
    /// <summary>Held connections, oldest first.</summary>
    [NonSerialized] public ArrayList m_Held;
    /// <summary>Supervisors of this device (guid → label).</summary>
    [NonSerialized] public Hashtable m_Intercoms;

    public CGenericApplication p_genericApplication
    {
      get { return m_genericApplication; }
      set { m_genericApplication = value; }
    }

    public CGenericDevice()
    {
      InitRuntime();
      m_ccoNumber = CContext.Controllers.Parameters.GetValue<int>("TWS_CTI-ccoNumber", 2);
      m_fakeSingleStepTrans = CContext.Controllers.Parameters.GetValue<bool>("TWS_CTI-fakeSingleStepTransfer", false);
    }

    public CGenericDevice(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication app)
      : this()
    {
      m_Device = szDevice;
      m_DeviceType = deviceType;
      m_domainGuid = domain?.Guid;
      m_domainName = domain?.Name;
      m_genericApplication = app;
      getMyProperties();
    }

    public CGenericDevice(CContact user, CDevice device, CDomain domain, ref CGenericApplication app)
      : this()
    {
      m_Device = device.Number;
      m_CDevice = device;
      m_UserGuid = user?.Guid;
      m_DeviceType = device.MediaProtocole == EMediaProtocol.PROTOCOL_APP ? EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_SIP : EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT;
      m_domainGuid = domain?.Guid ?? user?.DomainGuid;
      m_domainName = domain?.Name;
      m_genericApplication = app;
    }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
      InitRuntime();
    }

    private void InitRuntime()
    {
      ResetConnections();
      m_Intercoms = new Hashtable();
      if (m_forwardInfo == null) m_forwardInfo = new CForwardInfo();
    }

    // ---------------- properties from the host's database ----------------

    /// <summary>Reads the device's record (and its user) from CContext.Database; a device it does not know gets a blank record.</summary>
    public virtual void getMyProperties()
    {
      try
      {
        foreach (CContact contact in CContext.Database.Queryable<CContact>())
        {
          if (contact.Devices == null || (m_domainGuid != null && contact.DomainGuid != null && contact.DomainGuid != m_domainGuid))
            continue;
          CDevice device = contact.Devices.FirstOrDefault(d => d != null && d.Number == m_Device);
          if (device != null)
          {
            m_CDevice = device;
            m_UserGuid = contact.Guid;
            return;
          }
        }
        if (m_CDevice == null)
          m_CDevice = new CDevice { Number = m_Device };
      }
      catch (Exception ex)
      {
        writeException(ex, "getMyProperties");
      }
    }

    public string getMyPassword()
    {
      return m_CDevice?.Password ?? string.Empty;
    }

    public virtual void PrepareVirtualSipDevice(IGenericDevice device)
    {
      ClTrace.WriteLine("CGenericDevice({0})->PrepareVirtualSipDevice()", m_Device);
    }

    public virtual void writeException(Exception ex, string source)
    {
      ClTrace.WriteLine("CGenericDevice({0})->" + source + "->Exception: {1}", m_Device, ex.Message);
    }

    // ---------------- connections and CCos ----------------

    /// <summary>The CCos of the device (ordered by id).</summary>
    public CGenericCCo[] genericCCos
    {
      get
      {
        Hashtable ccos = p_genericCCos;
        if (ccos == null) return new CGenericCCo[0];
        lock (ccos.SyncRoot)
          return ccos.Values.OfType<CGenericCCo>().OrderBy(c => c.m_ccoId, StringComparer.Ordinal).ToArray();
      }
    }

    public CGenericConnection getGenericConnection(string connectionId)
    {
      return connectionId == null ? null : p_genericConnections?[connectionId] as CGenericConnection;
    }

    public CGenericCCo getGenericActiveCco()
    {
      return p_activeCCoId == null ? null : p_genericCCos?[p_activeCCoId] as CGenericCCo;
    }

    public CGenericConnection getGenericActiveConnection()
    {
      return p_genericActiveConnection;
    }

    public CGenericConnection getQueueDeliveredConnection()
    {
      return m_Delivered != null && m_Delivered.Count > 0 ? m_Delivered[0] as CGenericConnection : null;
    }

    public CGenericConnection getLastHeldConnection()
    {
      return m_Held != null && m_Held.Count > 0 ? m_Held[m_Held.Count - 1] as CGenericConnection : null;
    }

    public void ResetConnections()
    {
      p_genericConnections = new Hashtable();
      p_genericCCos = new Hashtable();
      m_Delivered = new ArrayList();
      m_Held = new ArrayList();
      p_genericActiveConnection = null;
      p_activeCCoId = null;
    }

    // Call-log and speaker bookkeeping of the host: the stand-in keeps no call log.
    public void updateConverssationCallLog(CGenericConnection connection) { }
    public void updateConversationSpeakers(CGenericConnection connection) { }

    // ---------------- events to the domain's event provider ----------------

    /// <summary>Sends CGenericCCo[] / CGenericCCo / CGenericConnectionSupervision / CGenericRTPEvent / CGenericDTMFToPlay /
    /// CGenericDTMFEvent / CGenericSoundEvent / CGenericForwardEvent to the event provider.</summary>
    public virtual void sendGenericEvent(object e)
    {
      switch (e)
      {
        case CGenericCCo[] ccos:
          CGenericCCo[] copy = ccos.Select(c => c?.Copy()).ToArray();
          Send(EEventType.EVENT_CCOS, copy, "ccos=" + copy.Length + (copy.Length > 0 ? " " : "") + string.Join(" | ", copy.Select(c => c == null ? "null" : c.ToString())));
          break;
        case CGenericCCo cco:
          Send(EEventType.EVENT_CCOS, new[] { cco.Copy() }, "ccos=1 " + cco);
          break;
        case CGenericConnectionSupervision supervision: Send(EEventType.EVENT_SUPERVISION, supervision, supervision.ToString()); break;
        case CGenericRTPEvent rtp: Send(EEventType.EVENT_RTP, rtp, rtp.ToString()); break;
        case CGenericDTMFToPlay dtmf: Send(EEventType.EVENT_DTMF_TO_PLAY, dtmf, dtmf.ToString()); break;
        case CGenericDTMFEvent dtmf: Send(EEventType.EVENT_DTMF, dtmf, dtmf.ToString()); break;
        case CGenericSoundEvent sound: Send(EEventType.EVENT_SOUND, sound, sound.ToString()); break;
        case CGenericForwardEvent forward: Send(EEventType.EVENT_FORWARD, forward, forward.ToString()); break;
        default: ClTrace.WriteLine("CGenericDevice({0})->sendGenericEvent: unknown event {1}", m_Device, e); break;
      }
    }

    public virtual void sendGenericSupervisionEvent(CGenericConnectionSupervision supervision)
    {
      Send(EEventType.EVENT_SUPERVISION, supervision, "supervisor=" + supervisorGuid + " " + supervision);
    }

    public virtual void sendGenericQueueEvent(CGenericConnection connection)
    {
      Send(EEventType.EVENT_QUEUE, connection?.Copy(), "queue=" + queueGuid + " " + connection);
    }

    public virtual void WebClientSendServerErrorEvent(EServerError error)
    {
      m_LastError = error;
      Send(EEventType.EVENT_SERVER_ERROR, error, Tools.Name(error));
    }

    public virtual void WebClientSendConnectionEvent(CGenericConnection connection)
    {
      Send(EEventType.EVENT_CONNECTION, connection?.Copy(), connection == null ? "no connection" : connection.ToString());
    }

    public virtual void WebClientSendSupervisionEvent(ref CGenericConnectionSupervision supervision)
    {
      Send(EEventType.EVENT_SUPERVISION, supervision, supervision?.ToString());
    }

    public virtual void WebClientSendVoiceOrderEvent()
    {
      string xml = getXMLVoiceOrderEvent("TWS");
      Send(EEventType.EVENT_VOICE_ORDER, xml, xml);
    }

    public virtual void WebClientSendAgentEvent()
    {
      Send(EEventType.EVENT_AGENT, m_agentState, "agentState=" + m_agentState);
    }

    public virtual void WebClientSendUdpMessage(string senderName, string messageType, string messageText)
    {
      ClTrace.WriteLine("CGenericDevice({0})->WebClientSendUdpMessage({1}, {2}, {3})", m_Device, senderName, messageType, messageText);
    }

    private void Send(EEventType type, object data, string text)
    {
      IGenericEventProvider provider = m_genericApplication?.m_genericEventProvider;
      if (provider == null)
      {
        ClTrace.WriteLine("CGenericDevice({0})->{1} dropped (no event provider): {2}", m_Device, type, text);
        return;
      }
      CGenericEvent e = new CGenericEvent(type, m_UserGuid, m_DeviceGuid, m_Device, null);
      e.Data = data;
      e.Text = text;
      provider.sendGenericEvent(e, true);
    }

    // ---------------- monitoring (the service overrides these) ----------------

    public virtual void StartMonitor(bool allwaysSend) { }
    public virtual void StopMonitor() { }
    public virtual void ResetMonitor() { }
    public virtual void ChangeProviderMonitor() { }

    // ---------------- call control (the service overrides these) ----------------

    public virtual EError MakeCall(string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError MakeCallTovmNumber() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError MakeCallWithID(string szTo, string id) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError MakeCall2ForConference(string szTo, bool enableMerge) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError MakeCall2WithIDForConference(string szTo, string id, bool enableMerge) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError AnswerCall(string szCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError AnswerCallQueued() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError AutoAnswerCallFrom(string szFrom) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError AcceptOfferingCall(string telcomId) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError AcceptOfferingCallWithForwardInfo(string telcomId, string szForwardNumber, int delay) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError RejectOfferingCall(string telcomId) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ClearConnection(string szCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ClearConnectionActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError HoldCall(string szCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError HoldCallActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError RetrieveCall(string szCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError RetrieveCallHeld() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ReconnectCall(string szCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ReconnectCallActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError AlternateCall(string szActiveCall, string szHeldCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError AlternateCallActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ConsultationCall(string szCall, string szTo, bool isTransfer = false) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ConsultationCallActive(string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError TransferCall(string szCall, string szHeldCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError TransferCallActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError SingleStepTransfer(string szCall, string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError SingleStepTransferActive(string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ConferenceCall(string szCall, string szHeldCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ConferenceCallActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError DivertCall(string szCall, string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError DivertCallActive(string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError DivertCallQueued(string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError DivertCallFromQueue(string szCall, string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError InterceptCall(string szTo) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError IntrudeConnection(string szCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError IntrudeConnectionActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError CallbackConnection(string szCall) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError CallbackConnectionActive() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ActionSendDTMFCallActive(string szDTMF) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError QueryDevice(short intFeature, ref long Id) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual int QueryAgentState() { return m_agentState; }
    public virtual EError SetForward(short intFeature, short intForwardType, string szForwardNum, ref long Id) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual CForwardInfo SetAllForwards(CForwardInfo fwdToDelete, CForwardInfo fwdToSet) { return m_forwardInfo; }
    public virtual CGenericDeviceSet[] getMyDeviceSetList() { return new CGenericDeviceSet[0]; }
    public virtual EError setMyActiveDeviceSet(string szId) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError setMyActiveDeviceSetByName(string szName) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual string getXMLVoiceOrderEvent(string App) { return null; }
    public virtual string getXMLVoiceOrderDTMFEvent(string App) { return null; }

    // Features the VTI-XML service does not have.
    public virtual EError Bis() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual string GetBisNumber() { return m_lastCalledNumber; }
    public virtual EError SnapshotDevice() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError SetMessageLight(bool msgLight) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError ForwardUpdate() { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError SetNextActionCall(string szPhone, string typePostaction) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual EError SetNextActionCallActive(string szPhone) { return EError.CTI_NOT_IMPLEMENTED; }
    public virtual string GetNextActionCall(string szPhone) { return null; }
    public virtual string GetNextActionCallActive() { return null; }
  }
}
