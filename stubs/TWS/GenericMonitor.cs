// Stand-in for the TWS server framework: Telvirex.TWS.GenericClass monitor base (the providers of a domain, its device
// list, and the IGenericMonitor requests routed by device number to the device) and the IGenericMonitor interface.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Database;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
  /// <summary>What the host (and the devices) call on the monitor of a service.</summary>
  public interface IGenericMonitor
  {
    EError AlternateCall(string device, string id1, string url, string id3);
    EError AlternateCallActive(string device);
    EError AcceptOfferingCall(string device, string textInfo);
    EError AcceptOfferingCallWithForwardInfo(string device, string textInfo, string forwardType, int hops);
    EError AnswerCall(string device, string id);
    EError AnswerCallQueued(string device);
    EError AutoAnswerCallFrom(string device, string phone);
    EError ClearConnectionActive(string device);
    EError ClearConnection(string device, string connectionId);
    EError ConferenceCall(string source, string id1, string url, string id3);
    EError ConferenceCallActive(string device);
    EError ConsultationCall(string type, string id, string url);
    EError ConsultationCallActive(string type, string url);
    EError DivertCall(string device, string phone1, string phone2);
    EError DivertCallActive(string device, string phone);
    EError DivertCallQueued(string device, string phone);
    EError IntrudeConnectionActive(string device);
    EError IntrudeConnection(string device, string id);
    EError HoldCall(string device, string id);
    EError HoldCallActive(string device);
    EError MakeCallTovmNumber(string device);
    EError MakeCall(string device, string ccPhone);
    EError MakeCallWithID(string device, string ccPhone, string id);
    EError Bis(string device);
    string GetBisNumber(string phone);
    EError InterceptCall(string device, string id);
    EError ReconnectCall(string device, string id);
    EError ReconnectCallActive(string device);
    EError RetrieveCall(string device, string id);
    EError RetrieveCallHeld(string device);
    EError RejectOfferingCall(string device, string id);
    EError SingleStepTransfer(string device, string ccPhone, string id1);
    EError SingleStepTransferActive(string device, string ccPhone);
    EError TransferCall(string device, string id1, string phone, string id3);
    EError TransferCallActive(string device);
    EError SnapshotDevice(string device);
    EError DivertCallFromQueue(string device, string url, string targetPhone);
    EError QueryDevice(string device, short queryType, out long cookie);
    CForwardInfo QueryDeviceForwardInfo(string device);
    EError SetForward(string device, short forwardType, short forwardTarget, string url, out long cookie);
    CForwardInfo SetAllForwards(string device, CForwardInfo forwardAllInternal, CForwardInfo forwardAllExternal);
    EError ForwardUpdate(string device);
    EError SetMessageLight(string device, bool msgLight);
    int QueryAgentState(string device);
    string GetDevicevmNumber(string device);
    void WebClientSendUdpMessage(string device, string senderName, string messageType, string messageText);
    EError ActionSendDTMFCallActive(string device, string codeDTMF);
    EError CallbackConnection(string device, string rappelAlphanum);
    EError CallbackConnectionActive(string device);
    EError StartMonitor(IGenericDevice device);
    EError StartMonitorOnly(IGenericDevice device);
    EError StartAdminMonitor(IGenericDevice device, string pbxLinkGuid);
    EError StopMonitor(IGenericDevice device);
    EError ResetMonitor(IGenericDevice device);
    EError WebStartCTIMonitor(string device, string password);
    EError WebStartCTIMonitorByToken(string device, string token);
    EError WebStopCTIMonitorByToken(string device, string token);
    EError WebResetCTIMonitorByToken(string device, string token);
    EError WebStopCTIMonitor(string device, string password);
    EError WebRegisterVirtualSip(string device, string password);
    EError WebUnRegisterVirtualSip(string device, string password);
    void StartWatchDogCallThread();
    void addConversationInCallLogQueue(CGenericConnection conn);
    void addConversationInSpeakerUpdateQueue(ref CGenericDevice device, ref CGenericConnection conn);
    void addQueueConversationInSpeakerUpdateQueue(ref CGenericDevice device, ref CGenericConnection conn);
    EError SetNextActionCall(string device, string phone, string typePostaction);
    EError SetNextActionCallActive(string device, string phone);
    string GetNextActionCall(string device, string ccPhone);
    string GetNextActionCallActive(string device);
    EError WebStartCTIMonitor(string device, string appGuid, string userGuid, int countFailed, int MaxFailed);
    EError WebStopVTIMonitor(string device, string appGuid, string userGuid, int forceStop);
    EError StopMonitor(string device);
    EError WebResetDeviceMonitor(string device);
    void Shutdown();
    CGenericDeviceSet[] getMyDeviceSetList(string device);
    EError setMyActiveDeviceSet(string device, string deviceSetGuid);
    EError setMyActiveDeviceSetByName(string device, string deviceSetName);
    EMonitorType MonitorType { get; set; }

    /// <summary>Chooses (and records in the device) the provider of the device; null when none is available.</summary>
    string GetMyProvider(IGenericDevice device, bool bInit);
    void PrintPdu(string device, object pdu, string inOut, string providerNumber);
    object getDeviceByNumber(string number);
  }

  /// <summary>
  /// Base of a service's monitor for one domain. The derived monitor is the IGenericMonitor: it routes each request to the
  /// public method of the same name here, which finds the device by number in Devices and calls the device.
  /// </summary>
  public class CGenericMonitor
  {
    public CDomain m_domain;
    public EServerStatus m_Status;
    public bool m_Init;
    public int auditLost;
    public bool m_bCallGuidGenerator;
    public int m_AuditTimer;
    public string m_SerFileName;
    public string m_SerSIPFileName;
    public int m_ProviderLength;
    /// <summary>The providers (links) of the domain, by id.</summary>
    public Hashtable genericProvider = new Hashtable();
    public CGenericEventProvider m_genericEventProvider;
    public EMonitorType m_monitorType;
    public ManualResetEvent m_evtMonitorStarted = new ManualResetEvent(false);
    public AutoResetEvent m_evtServiceCx = new AutoResetEvent(false);
    /// <summary>Called by the derived monitor once a provider has been restarted.</summary>
    public RestartEvent m_RestartEvent;
    public Thread m_thAudit;
    public bool bPduTrace;
    public bool bRawPduTrace;
    public string m_pduDeviceToTrace;
    public int m_Trace;
    public int iRawPduCounter;
    public List<string> virtualSipDevice = new List<string>();
    public IGenericDeviceList Devices;

    public CGenericMonitor(EMonitorType monitorType)
    {
      m_monitorType = monitorType;
    }

    public EMonitorType MonitorType
    {
      get { return m_monitorType; }
      set { m_monitorType = value; }
    }

    public void Init(CGenericEventProvider genericEventProvider, CDomain domain)
    {
      m_genericEventProvider = genericEventProvider;
      m_domain = domain;
    }

    public virtual object InitializeLifetimeService() { return null; }

    /// <summary>Connects every provider (or only the one of that PBX link) and waits up to 2 s for them.</summary>
    public virtual bool Start(bool restore, string pbxLinkGuid = "")
    {
      m_Status = EServerStatus.SERVER_STATUS_STARTING;
      List<CGenericProvider> providers = Providers().Where(p => string.IsNullOrEmpty(pbxLinkGuid) || p.m_pbxLink?.Guid == pbxLinkGuid).ToList();
      foreach (CGenericProvider provider in providers)
        provider.Start();
      DateTime end = DateTime.UtcNow.AddSeconds(2);
      while (DateTime.UtcNow < end && providers.Any(p => !p.m_Connected))
        Thread.Sleep(20);
      m_evtMonitorStarted.Set();
      return providers.All(p => p.m_Connected);
    }

    public void Shutdown()
    {
      m_Status = EServerStatus.SERVER_STATUS_STOPING;
      foreach (CGenericProvider provider in Providers())
        provider.Shutdown();
      m_Status = EServerStatus.SERVER_STATUS_STOPPED;
    }

    /// <summary>The provider came back: every device it served is monitored again.</summary>
    public void RestartMonitoredDevice(string providerId)
    {
      foreach (CGenericDevice device in AllDevices().Where(d => d.m_cpNumber == providerId))
      {
        try { device.StartMonitor(true); }
        catch (Exception ex) { writeException(ex, "RestartMonitoredDevice", device.m_Device); }
      }
    }

    /// <summary>The provider is lost: every device it served gets SERVER_ERROR_TCP_FAILURE.</summary>
    public void Disconnected(string providerId)
    {
      foreach (CGenericDevice device in AllDevices().Where(d => d.m_cpNumber == providerId))
        device.WebClientSendServerErrorEvent(EServerError.SERVER_ERROR_TCP_FAILURE);
    }

    protected void writeException(Exception ex, string source, string device)
    {
      ClTrace.WriteLine("CGenericMonitor({0})->{1}({2})->Exception: {3}\n{4}", m_domain?.Name, source, device, ex.Message, ex.StackTrace);
    }

    public virtual object getDeviceByNumber(string number)
    {
      return GetGenericDevice(number);
    }

    public virtual EError StartVoipMonitor(string szApp, string szDevice, string szIpVoice, int iPortVoice, string szCodec, int frameRate)
    {
      return EError.CTI_NOT_IMPLEMENTED;
    }

    public virtual void AutoStartDevicesForOneApplication(string appGuid) { }
    public void startCallLogThread() { }
    public void startSpeakerUpdateThread() { }
    public void StartReconnectThread() { }
    public void StartVirtualSipRegisterThread() { }
    public void StartWatchDogCallThread() { }
    public void addConversationInCallLogQueue(CGenericConnection conn) { }
    public void addConversationInSpeakerUpdateQueue(ref CGenericDevice device, ref CGenericConnection conn) { }
    public void addQueueConversationInSpeakerUpdateQueue(ref CGenericDevice device, ref CGenericConnection conn) { }

    // ---------------- monitoring ----------------

    public EError StartMonitor(IGenericDevice device)
    {
      CGenericDevice d = device as CGenericDevice;
      if (d == null) return EError.ERROR_UNKNOWN_DEVICE;
      try
      {
        if (Devices != null && d.m_Device != null && Devices[d.m_Device] == null)
          Devices.Add(d);
        IGenericMonitor monitor = this as IGenericMonitor;
        if (monitor == null || monitor.GetMyProvider(d, true) == null || d.m_provider == null)
          return EError.ERROR_PROVIDER_NOT_AVAILABLE;
        d.StartMonitor(true);
        return EError.NOERROR;
      }
      catch (Exception ex)
      {
        writeException(ex, "StartMonitor", d.m_Device);
        return EError.ERROR_UNKNOWN;
      }
    }

    public EError StartMonitorOnly(IGenericDevice device) { return StartMonitor(device); }
    public EError StartAdminMonitor(IGenericDevice device, string pbxLinkGuid) { return StartMonitor(device); }

    public EError StopMonitor(IGenericDevice device)
    {
      CGenericDevice d = device as CGenericDevice;
      if (d == null) return EError.ERROR_UNKNOWN_DEVICE;
      return Call(d.m_Device, x => { x.StopMonitor(); return EError.NOERROR; }, d);
    }

    public EError StopMonitor(string device) { return Call(device, d => { d.StopMonitor(); return EError.NOERROR; }); }

    public EError ResetMonitor(IGenericDevice device)
    {
      CGenericDevice d = device as CGenericDevice;
      if (d == null) return EError.ERROR_UNKNOWN_DEVICE;
      return Call(d.m_Device, x => { x.ResetMonitor(); return EError.NOERROR; }, d);
    }

    /// <summary>Monitors the CTI station of that number (created when unknown).</summary>
    public EError WebStartCTIMonitor(string device, string password)
    {
      if (string.IsNullOrEmpty(device) || Devices == null) return EError.ERROR_UNKNOWN_DEVICE;
      lock (this)
      {
        CGenericDevice d = GetGenericDevice(device);
        if (d == null)
        {
          CGenericApplication app = new CGenericApplication(this as IGenericMonitor, m_genericEventProvider);
          d = Devices.createDevice(device, m_domain, EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_SIP, ref app) as CGenericDevice;
        }
        else
        {
          d.getMyProperties();
        }
        return StartMonitor(d);
      }
    }

    public EError WebStartCTIMonitor(string device, string appGuid, string userGuid, int countFailed, int MaxFailed) { return WebStartCTIMonitor(device, null); }
    public EError WebStartCTIMonitorByToken(string device, string token) { return WebStartCTIMonitor(device, null); }
    public EError WebStopCTIMonitor(string device, string password) { return StopMonitor(device); }
    public EError WebStopCTIMonitorByToken(string device, string token) { return StopMonitor(device); }
    public EError WebStopVTIMonitor(string device, string appGuid, string userGuid, int forceStop) { return StopMonitor(device); }
    public EError WebResetDeviceMonitor(string device) { return Call(device, d => { d.ResetMonitor(); return EError.NOERROR; }); }
    public EError WebResetCTIMonitorByToken(string device, string token) { return WebResetDeviceMonitor(device); }

    /// <summary>Marks the device as a virtual SIP one (kept in virtualSipDevice).</summary>
    public EError WebRegisterVirtualSip(string device, string password)
    {
      return Call(device, d => { lock (virtualSipDevice) if (!virtualSipDevice.Contains(device)) virtualSipDevice.Add(device); d.PrepareVirtualSipDevice(d); return EError.NOERROR; });
    }

    public EError WebUnRegisterVirtualSip(string device, string password)
    {
      return Call(device, d => { lock (virtualSipDevice) virtualSipDevice.Remove(device); return EError.NOERROR; });
    }

    // ---------------- call control: routed to the device ----------------

    public EError MakeCall(string device, string ccPhone) { return Call(device, d => d.MakeCall(ccPhone)); }
    public EError MakeCallTovmNumber(string device) { return Call(device, d => d.MakeCallTovmNumber()); }
    public EError MakeCallWithID(string device, string ccPhone, string id) { return Call(device, d => d.MakeCallWithID(ccPhone, id)); }
    public EError AnswerCall(string device, string id) { return Call(device, d => d.AnswerCall(id)); }
    public EError AnswerCallQueued(string device) { return Call(device, d => d.AnswerCallQueued()); }
    public EError AutoAnswerCallFrom(string device, string phone) { return Call(device, d => d.AutoAnswerCallFrom(phone)); }
    public EError AcceptOfferingCall(string device, string textInfo) { return Call(device, d => d.AcceptOfferingCall(textInfo)); }
    public EError AcceptOfferingCallWithForwardInfo(string device, string textInfo, string forwardType, int hops) { return Call(device, d => d.AcceptOfferingCallWithForwardInfo(textInfo, forwardType, hops)); }
    public EError RejectOfferingCall(string device, string id) { return Call(device, d => d.RejectOfferingCall(id)); }
    public EError ClearConnection(string device, string connectionId) { return Call(device, d => d.ClearConnection(connectionId)); }
    public EError ClearConnectionActive(string device) { return Call(device, d => d.ClearConnectionActive()); }
    public EError HoldCall(string device, string id) { return Call(device, d => d.HoldCall(id)); }
    public EError HoldCallActive(string device) { return Call(device, d => d.HoldCallActive()); }
    public EError RetrieveCall(string device, string id) { return Call(device, d => d.RetrieveCall(id)); }
    public EError RetrieveCallHeld(string device) { return Call(device, d => d.RetrieveCallHeld()); }
    public EError ReconnectCall(string device, string id) { return Call(device, d => d.ReconnectCall(id)); }
    public EError ReconnectCallActive(string device) { return Call(device, d => d.ReconnectCallActive()); }
    public EError AlternateCall(string device, string id1, string url, string id3) { return Call(device, d => d.AlternateCall(id1, id3)); }
    public EError AlternateCallActive(string device) { return Call(device, d => d.AlternateCallActive()); }
    public EError ConsultationCall(string device, string callId, string number) { return Call(device, d => d.ConsultationCall(callId, number)); }
    public EError ConsultationCallActive(string device, string number) { return Call(device, d => d.ConsultationCallActive(number)); }
    public EError TransferCall(string device, string id1, string phone, string id3) { return Call(device, d => d.TransferCall(id1, id3)); }
    public EError TransferCallActive(string device) { return Call(device, d => d.TransferCallActive()); }
    public EError SingleStepTransfer(string device, string ccPhone, string id1) { return Call(device, d => d.SingleStepTransfer(id1, ccPhone)); }
    public EError SingleStepTransferActive(string device, string ccPhone) { return Call(device, d => d.SingleStepTransferActive(ccPhone)); }
    public EError ConferenceCall(string source, string id1, string url, string id3) { return Call(source, d => d.ConferenceCall(id1, id3)); }
    public EError ConferenceCallActive(string device) { return Call(device, d => d.ConferenceCallActive()); }
    public EError DivertCall(string device, string callId, string to) { return Call(device, d => d.DivertCall(callId, to)); }
    public EError DivertCallActive(string device, string phone) { return Call(device, d => d.DivertCallActive(phone)); }
    public EError DivertCallQueued(string device, string phone) { return Call(device, d => d.DivertCallQueued(phone)); }
    public EError DivertCallFromQueue(string device, string callId, string to) { return Call(device, d => d.DivertCallFromQueue(callId, to)); }
    public EError InterceptCall(string device, string id) { return Call(device, d => d.InterceptCall(id)); }
    public EError IntrudeConnection(string device, string id) { return Call(device, d => d.IntrudeConnection(id)); }
    public EError IntrudeConnectionActive(string device) { return Call(device, d => d.IntrudeConnectionActive()); }
    public EError CallbackConnection(string device, string id) { return Call(device, d => d.CallbackConnection(id)); }
    public EError CallbackConnectionActive(string device) { return Call(device, d => d.CallbackConnectionActive()); }
    public EError ActionSendDTMFCallActive(string device, string codeDTMF) { return Call(device, d => d.ActionSendDTMFCallActive(codeDTMF)); }

    public EError QueryDevice(string device, short queryType, out long cookie)
    {
      long c = 0;
      EError e = Call(device, d => d.QueryDevice(queryType, ref c));
      cookie = c;
      return e;
    }

    public EError SetForward(string device, short feature, short forwardType, string number, out long cookie)
    {
      long c = 0;
      EError e = Call(device, d => d.SetForward(feature, forwardType, number, ref c));
      cookie = c;
      return e;
    }

    public CForwardInfo SetAllForwards(string device, CForwardInfo toDelete, CForwardInfo toSet) { return GetGenericDevice(device)?.SetAllForwards(toDelete, toSet); }
    public CForwardInfo QueryDeviceForwardInfo(string device) { return GetGenericDevice(device)?.m_forwardInfo; }
    public int QueryAgentState(string device) { return GetGenericDevice(device)?.QueryAgentState() ?? -1; }
    public string GetDevicevmNumber(string device) { return GetGenericDevice(device)?.m_vmNumber; }
    public CGenericDeviceSet[] getMyDeviceSetList(string device) { return GetGenericDevice(device)?.getMyDeviceSetList(); }
    public EError setMyActiveDeviceSet(string device, string deviceSetGuid) { return Call(device, d => d.setMyActiveDeviceSet(deviceSetGuid)); }
    public EError setMyActiveDeviceSetByName(string device, string deviceSetName) { return Call(device, d => d.setMyActiveDeviceSetByName(deviceSetName)); }

    // Features the VTI-XML service does not have: routed the same way.
    public EError Bis(string device) { return Call(device, d => d.Bis()); }
    public string GetBisNumber(string phone) { return GetGenericDevice(phone)?.GetBisNumber(); }
    public EError SnapshotDevice(string device) { return Call(device, d => d.SnapshotDevice()); }
    public EError SetMessageLight(string device, bool msgLight) { return Call(device, d => d.SetMessageLight(msgLight)); }
    public EError ForwardUpdate(string device) { return Call(device, d => d.ForwardUpdate()); }
    public EError SetNextActionCall(string device, string phone, string typePostaction) { return Call(device, d => d.SetNextActionCall(phone, typePostaction)); }
    public EError SetNextActionCallActive(string device, string phone) { return Call(device, d => d.SetNextActionCallActive(phone)); }
    public string GetNextActionCall(string device, string ccPhone) { return GetGenericDevice(device)?.GetNextActionCall(ccPhone); }
    public string GetNextActionCallActive(string device) { return GetGenericDevice(device)?.GetNextActionCallActive(); }
    public void WebClientSendUdpMessage(string device, string senderName, string messageType, string messageText) { GetGenericDevice(device)?.WebClientSendUdpMessage(senderName, messageType, messageText); }

    // ---------------- helpers ----------------

    protected CGenericDevice GetGenericDevice(string number)
    {
      if (number == null || Devices == null) return null;
      return Devices[number] as CGenericDevice;
    }

    // Finds the device by number (or takes the one given) and runs the request; ERROR_UNKNOWN_DEVICE when there is none.
    private EError Call(string number, Func<CGenericDevice, EError> request, CGenericDevice given = null)
    {
      CGenericDevice d = given ?? GetGenericDevice(number);
      if (d == null) return EError.ERROR_UNKNOWN_DEVICE;
      try
      {
        return request(d);
      }
      catch (Exception ex)
      {
        writeException(ex, request.Method.Name, number);
        return EError.ERROR_UNKNOWN;
      }
    }

    private List<CGenericProvider> Providers()
    {
      lock (genericProvider.SyncRoot) return genericProvider.Values.OfType<CGenericProvider>().ToList();
    }

    private List<CGenericDevice> AllDevices()
    {
      if (Devices == null) return new List<CGenericDevice>();
      lock (Devices.SyncRoot) return Devices.Values.OfType<CGenericDevice>().ToList();
    }
  }
}
