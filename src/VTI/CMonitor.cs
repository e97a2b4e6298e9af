/*
 * Core of the VTIXML monitor. The constructor reads tuning parameters, Init creates one CProvider
 * per PBX link and subscribes to its events, and Start launches worker threads, restores or
 * auto-starts devices, then marks the monitor started. Incoming provider PDUs reach ReceiveAlarm,
 * are decoded into ROS PDUs, and OnReceiveEvent routes each one by argument type to the device
 * named by its internal number, ignoring devices attached to another provider. Audit replies reset
 * the audit counters, and site in/out of service messages start background passes over all
 * devices. Optional tracing writes decoded PDUs to daily text files and undecodable ones to raw
 * files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml.XPath;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

using Unigone.Asn1RT;
using Unigone.Asn1RT.IO;
using Unigone.Asn1RT.Type;
using PopcV3;

namespace Telvirex.TWS.Server.VTI
{
  public partial class CMonitor : CGenericMonitor
  {
    /// <summary>
    /// A single decoder is shared by all providers. ReceiveEventWorkerThread locks on it directly,
    /// while ReceiveAlarm relies on the monitor lock around the decode.
    /// </summary>
    private IDecoder m_dec;
    /// <summary>
    /// Built in the constructor from the CallGuidGenerator parameter.
    /// </summary>
    private CallsGuid m_callsGuid;
    /// <summary>
    /// Static, so PrintPdu writes are serialized across every CMonitor instance in the process, not
    /// just within one domain.
    /// </summary>
    private static Object lockPduTrace = new object();
    /// <summary>
    /// Read from the parameters in the constructor and exposed through the facilityBypassForward
    /// property.
    /// </summary>
    private string m_facilityBypassForward;
    /// <summary>
    /// When true, Start skips restoring the saved device list and starts devices from the database
    /// through AutoStartAllDevices instead.
    /// </summary>
    private bool m_autoStartMonitor;
    private bool m_autoStartMonitorForApplication;
    public bool m_sipDisplayLayout;

    #region Config

    /// <summary>
    /// Dispatches on the exact file name with a case-sensitive match; any other file name is
    /// ignored.
    /// </summary>
    public void DoOnConfigChange(string fileName)
    {
      ClTrace.WriteLine("VTIControl()->DoOnConfigChanged: {0}", fileName);
      switch (fileName)
      {
        case "tws_users.config.xml":
          OnConfigChanged();
          break;
        case "tws_key.config.xml":
          OnKeyChanged();
          break;
        case "tws_intercomgroupsusers.config.xml":
          OnGroupIntercomChanged();
          break;
        case "tws_autostartdevices.config.xml":
          OnAutoStartDevicesChanged(true);
          break;
      }
    }

    /// <summary>
    /// After a 250 ms pause, does nothing unless the monitor is started. The loop walks devices
    /// from last to first, reading each type and returning early if the monitor is stopping, and it
    /// changes no device state.
    /// </summary>
    public void OnConfigChanged()
    {
      Thread.Sleep(250);
      ClTrace.WriteLine("VTIControl->OnConfigChanged({0})", m_domain.Name);
      if(m_Status != EServerStatus.SERVER_STATUS_STARTED)
        return;

      try
      {
        // UPDATE CONFIGURATIONS
        for(int i = Devices.Count - 1; i >= 0; i--)
        {
          if(m_Status == EServerStatus.SERVER_STATUS_STOPING)
            return;
          EServiceDeviceType serviceDeviceType = ((Device)Devices.GetByIndex(i)).m_DeviceType;
        }
      }
      catch(Exception ex)
      {
        CLogger.Error(ex, true);
      }
    }

    public void OnKeyChanged()
    {
      Thread.Sleep(250);
      ClTrace.WriteLine("VTIXMLControl->OnKeyChanged({0})", m_domain.Name);
    }

    /// <summary>
    /// Same shape as OnConfigChanged, but it walks devices from first to last and never checks for
    /// a started status.
    /// </summary>
    public void OnGroupIntercomChanged()
    {
      Thread.Sleep(250);
      ClTrace.WriteLine("VTIControl->OnGroupIntercomChanged({0})", m_domain.Name);

      // UPDATE CONFIGURATIONS
      for(int i = 0; i < Devices.Count; i++)
      {
        if(m_Status == EServerStatus.SERVER_STATUS_STOPING)
          return;
        Device previousElem = (Device)Devices.GetByIndex(i);
      }
    }

    /// <summary>
    /// Calls triggered by a file event are ignored while the monitor is still starting. Start calls
    /// this with false, so that call gets past the first test. Outside the starting and started
    /// states the method returns after the first pause.
    /// </summary>
    public void OnAutoStartDevicesChanged(bool byEvent)
    {
      Thread.Sleep(500);
      ClTrace.WriteLine("VTIControl->OnAutoStartDevicesChanged({0})", m_domain.Name);
      if (m_Status == EServerStatus.SERVER_STATUS_STARTING && byEvent)
        return;
      
      if(m_Status != EServerStatus.SERVER_STATUS_STARTED && m_Status != EServerStatus.SERVER_STATUS_STARTING)
        return;
      Thread.Sleep(250);
    }

    public override object getDeviceByNumber (string deviceNumber)
    {
      return Devices[deviceNumber];
    }

    #endregion

    #region ICTIControl members

    /// <summary>
    /// Null for an unknown device, otherwise whatever CCo the device reports as active.
    /// </summary>
    public CGenericCCo GetActiveCCo(string szDevice)
    {
      Device dev = GetDevice(szDevice);
      if(null == dev)
        return null;
      return dev.getGenericActiveCco();
    }

    public CGenericConnection GetActiveConnection(string szDevice)
    {
      Device dev = GetDevice(szDevice);
      if(null == dev)
        return null;
      return dev.getGenericActiveConnection();
    }

    /// <summary>
    /// Lock order is the Devices SyncRoot first, then each device object in turn, so a reset cannot
    /// interleave with other code that locks on the same device. An exception stops the pass and is
    /// logged.
    /// </summary>
    public void ResetAllConnections()
    {
      try
      {
        ClTrace.WriteLine("CMonitor()->ResetAllConnections()");
        lock (Devices.SyncRoot)
        {
          foreach (DictionaryEntry kvp in Devices)
          {
            lock (kvp.Value)
            {
              ((Device)kvp.Value).ResetConnections();
            }
          }
        }
      }
      catch (Exception ex)
      {
        CLogger.Error(ex, true);                
      }  

    }  

    public CGenericConnection[] QueryConnectionsByDevice(string szDevice)
    {
      return null;
    }

    public CGenericCCo[] QueryCCosByDevice(string szDevice)
    {
      return null;
    }

    /// <summary>
    /// Under the monitor lock, returns the device's genericCCos or null for an unknown device. An
    /// exception is logged and also gives null.
    /// </summary>
    public CGenericCCo[] QueryGenericCCosByDevice(string szDevice)
    {
      lock (this)
      {
        try
        {
          Device dev = (Device)Devices[szDevice];
          if (null != dev)
          {
            return dev.genericCCos;
          }
        }
        catch (Exception ex)
        {
          CLogger.Error(ex, true);
        }
      }
      return null;
    }

    public string facilityBypassForward 
    {
      get { return m_facilityBypassForward; }
      set { m_facilityBypassForward = value; }
    }

    #endregion

    /// <summary>
    /// The body runs only while m_Init is false, so repeated construction paths initialize once.
    /// auditLost starts at 5 and is then replaced by the parameter, whose default is 100. If
    /// reading a parameter throws, the error is logged, the remaining steps in the try block are
    /// skipped, and m_Init is still set.
    /// </summary>
    public CMonitor(EMonitorType monitorType)
     : base(monitorType)
    {
      auditLost = 5;
      if(!m_Init)
      {
        ClTrace.WriteLine("CMonitor->CMonitor()");
        try
        {      
          auditLost = CContext.Controllers.Parameters.GetValue<Int32>("TWS_VTIXML-AuditLost", 100);
          m_bCallGuidGenerator = CContext.Controllers.Parameters.GetValue<bool>("TWS_VTIXML-CallGuidGenerator", false);
          // Audit period in milliseconds (used with Thread.Sleep); it defaults to 5000, and 0 or
          // less means no audit thread.
          m_AuditTimer = CContext.Controllers.Parameters.GetValue<Int32>("TWS_VTIXML-Audit", 5000);
          m_facilityBypassForward = CContext.Controllers.Parameters.GetValue<string>("TWS_VTIXML-FacilityBypassForward", "*29");
          m_autoStartMonitor = CContext.Controllers.Parameters.GetValue<bool>("TWS_VTIXML-AutoStartMonitor", false);
          m_autoStartMonitorForApplication = CContext.Controllers.Parameters.GetValue<bool>("TWS_VTIXML-AutoStartMonitorForApplication", false);
          m_sipDisplayLayout = CContext.Controllers.Parameters.GetValue<bool>("TWS_VTIXML-SipDisplayLayout", true);

          ClTrace.WriteLine("CMonitor()->Settings auditLost:{0}, m_bCallGuidGenerator: {1}, m_Audit: {2}", auditLost, m_bCallGuidGenerator, m_AuditTimer);

          // Devices, the decoder and the call Guid helper are created only on this first-time
          // path; later code assumes they exist.
          Devices = new CDeviceList();
          m_dec = PopcFactory.CreateDecoder();
          m_callsGuid = new CallsGuid(m_bCallGuidGenerator);
        }
        catch(Exception ex)
        {
          CLogger.Error(ex, true);
        }

        m_Init = true;
      }
    }

    /// <summary>
    /// Stores the domain, then derives the save file names in the application base directory.
    /// Example: a domain named Sales gives TWS_VTIXMLServices_Sales.ser and
    /// TWS_VTIXMLSIPServices_Sales.ser. Returns the number of links, and zero links return 0 before
    /// any provider table is built. A failing link is logged and the loop moves on. An outer
    /// exception returns 0.
    /// </summary>
    public int Init(CGenericEventProvider genericEventProvider, CDomain domain, CPbxLink[] pbxLinks)
    {
      m_domain = domain;
      ClTrace.WriteLine("CMonitor->Init()({0} - {1})", m_domain.Guid, m_domain.Name);
      try
      {        
        base.Init(genericEventProvider, m_domain);
        m_SerFileName = AppDomain.CurrentDomain.BaseDirectory + "TWS_VTIXMLServices_" + m_domain.Name + ".ser";
        m_SerSIPFileName = AppDomain.CurrentDomain.BaseDirectory + "TWS_VTIXMLSIPServices_" + m_domain.Name + ".ser";
        m_ProviderLength = pbxLinks.Length;
        if(m_ProviderLength == 0)
          return m_ProviderLength;

        if(null == genericProvider)
          genericProvider = new Hashtable();

        CProvider provider;
        for(int i = 0; i < pbxLinks.Length; i++)
        {
          try
          {
            ClTrace.WriteLine("CMonitor->Init()->SMGIP: {0} - Port: {1} - Audit: {2}", pbxLinks[i].Ip, pbxLinks[i].Port, m_AuditTimer);

            // Providers are keyed by link Guid. A link already in the table only gets its
            // properties updated, so calling Init again neither duplicates providers nor
            // subscribes their events twice.
            if(!genericProvider.Contains(pbxLinks[i].Guid))
            {
              // Every link is forced to PBX_TYPE_CTI before use, whatever type it arrived with.
              pbxLinks[i].PbxType = EPbxType.PBX_TYPE_CTI;
              provider = new CProvider(pbxLinks[i].Guid, pbxLinks[i], m_domain);
              provider.m_SendAudit = 0;
              provider.m_RecvAudit = 0;
              provider.m_AuditLost = auditLost;

              genericProvider.Add(pbxLinks[i].Guid, provider);

              // Incoming PDUs go to ReceiveAlarm, restart requests to Restart, and disconnections
              // to the base Disconnected handler.
              provider.ProviderEvent +=
                   new ProviderEventHandler(ReceiveAlarm);
              provider.m_RestartEvent +=
                  new Telvirex.TWS.GenericClass.RestartEvent(Restart);
              provider.m_DisconnectedEvent +=
                  new Telvirex.TWS.GenericClass.DisconnectedEvent(base.Disconnected);
            }
            else
            {
              pbxLinks[i].PbxType = EPbxType.PBX_TYPE_CTI;
              provider = (CProvider)genericProvider[pbxLinks[i].Guid];
              provider.updateProperties(pbxLinks[i]);
            }
          }
          catch(Exception ex)
          {
            CLogger.Error(ex, true);
          }
        }
      }
      catch(Exception ex)
      {
        CLogger.Error(ex, true);
        return 0;
      }
      return m_ProviderLength;
    }

    /// <summary>
    /// Updates the provider for this link Guid; an unknown Guid is ignored.
    /// </summary>
    public void UpdatePbxLinkProperties(CPbxLink pbxLink)
    {
      if(genericProvider.Contains(pbxLink.Guid))
      {
        CProvider provider = (CProvider)genericProvider[pbxLink.Guid];
        provider.updateProperties(pbxLink);
      }
    }

    /// <summary>
    /// Returning null gives this remoting object an infinite lease, so it is not collected for
    /// inactivity.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }

    /// <summary>
    /// Order matters: base start, call-log and speaker threads, the audit thread, then restore or
    /// auto-start, then the reconnect and virtual SIP threads. The status becomes STARTED only at
    /// the very end. Until then SiteOutOfService and SiteInService ignore site messages, and
    /// OnConfigChanged returns. The method always returns true.
    /// </summary>
    public override bool Start(bool RestoreMonitor, string pbxLinkGuid = "")
    {
      ClTrace.WriteLine("CMonitor->Start(restore: {0})", RestoreMonitor);
      base.Start(RestoreMonitor, pbxLinkGuid);
      base.startCallLogThread();
      base.startSpeakerUpdateThread();
      StartAuditThread();        
      if(RestoreMonitor && !m_autoStartMonitor)
      {
        RestoreMonitoredDevice();
        OnAutoStartDevicesChanged(false);      
      }
      AutoStartDevicesForOneApplication(CTwsApplicationsGuids.STA);
      AutoStartDevicesForOneApplication(CTwsApplicationsGuids.REC);
      if (m_autoStartMonitor)
        AutoStartAllDevices(pbxLinkGuid);
      base.StartReconnectThread();
      base.StartVirtualSipRegisterThread();
      m_Status = EServerStatus.SERVER_STATUS_STARTED;
      return true;
    }

    /// <summary>
    /// Handler for a provider's restart event. In START_CONFIG mode it first waits up to 10 seconds
    /// for m_evtMonitorStarted. It then restarts the devices for that provider id, marks the
    /// monitor started and raises m_RestartEvent with the same id.
    /// </summary>
    public void Restart(String id)
    {
      ClTrace.WriteLine("CGenericMonitor()->Restart({0})", id);
      if(m_monitorType == EMonitorType.START_CONFIG_MONITOR_TYPE)
      {
        ClTrace.WriteLine("CMonitor->Restart(wait for EndConfig)");
        m_evtMonitorStarted.WaitOne(10000, false);
        ClTrace.WriteLine("CMonitor->Restart(return wait EndConfig)");
      }
      base.RestartMonitoredDevice(id);
      m_Status = EServerStatus.SERVER_STATUS_STARTED;
      if (this.m_RestartEvent != null)
      {
        m_RestartEvent(id);
      }
    }

    /// <summary>
    /// Runs the base disconnection handling before shutting the provider down. An unknown id leads
    /// to a null provider and an exception, which is logged.
    /// </summary>
    public void StopOneProvider(String id)
    {
      ClTrace.WriteLine("CMonitor->StopOneProvider({0})", id);
      try
      {
        base.Disconnected(id);
        CProvider provider = (CProvider)genericProvider[id];
        provider.Shutdown();
      }
      catch(Exception e)
      {
        ClTrace.WriteLine("CMonitor()->Start() Exception: {0}", e.Message);
        ClTraceEvt.WriteEvt("CMonitor Exception: {0} \n  {1}", EventLogEntryType.Error, e.Message, e.Source);
      }
    }

    /// <summary>
    /// StopOneProvider catches its own exceptions, so the provider is removed from the table even
    /// when stopping it failed.
    /// </summary>
    public void RemoveOneProvider(String id)
    {
      ClTrace.WriteLine("CMonitor->RemoveOneProvider({0})", id);
      try
      {
        StopOneProvider(id);
        genericProvider.Remove(id);
      }
      catch (Exception e )
      {
        ClTrace.WriteLine("CMonitor()->Start() Exception: {0}", e.Message);
        ClTraceEvt.WriteEvt("CMonitor Exception: {0} \n  {1}", EventLogEntryType.Error, e.Message, e.Source);
      }
    }

    /// <summary>
    /// The trace line gets only the message, while the event log entry also gets the source and
    /// stack trace.
    /// </summary>
    private void writeException(Exception ex, string source)
    {
      ClTrace.WriteLine("CMonitor()->" + source + "->Exception: {0}", ex.Message);
      ClTraceEvt.WriteEvt("CMonitor()->" + source + "->Exception:: {0}\n{1}\n{2}", EventLogEntryType.Error, ex.Message, ex.Source, ex.StackTrace);
    }

    /// <summary>
    /// Tracing runs only while bPduTrace is set. A null or "*" filter traces every device, and any
    /// other filter traces only that exact number. Entries go to one file per domain per day of
    /// month. Example: the 7th gives Trace\&lt;domain&gt;_PduTraces.7.txt, so the 7th of the next
    /// month appends to the same file. A non-ROS object or a missing Trace folder throws, and the
    /// error is logged.
    /// </summary>
    public void PrintPdu(string device, Object objPdu, string InOut, string providerNumber)
    {
      if (!bPduTrace)
      {
        return;
      }

      if (m_pduDeviceToTrace != null)
      {
        if (m_pduDeviceToTrace != "*")
        {
          if (m_pduDeviceToTrace != device)
          {
            return;
          }
        }
      }

      string sEntete = "Domain: " + m_domain.Name + " Device: " + device + " InOut: " + InOut + " Provider: " + providerNumber.ToString();

      lock (lockPduTrace)
      {
        TextWriter tw = null;
        try
        {
          PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS pduPopc = (PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS)objPdu;
          int CurDate = DateTime.Now.Day;
          string TraceFile = AppDomain.CurrentDomain.BaseDirectory + "Trace\\" + m_domain.Name + "_" + "PduTraces." + CurDate.ToString() + ".txt";

          if (!File.Exists(TraceFile))
          {
            tw = File.CreateText(TraceFile);
          }
          else
          {
            tw = File.AppendText(TraceFile);
          }
          tw.WriteLine("-------------------------------------------------------------");
          tw.WriteLine("Date: {0} - {1}", DateTime.Now, DateTime.Now.Millisecond);
          tw.WriteLine(sEntete);
          tw.WriteLine("-------------------------------------------------------------");
          Asn1PrintWriter pw = new DefaultAsn1PrintWriter(tw);
          pw.WriteLine(pduPopc);
          tw.Close();
          // m_Trace counts entries that were fully written.
          m_Trace++;
        }
        catch (Exception e)
        {
          CLogger.Error(e, true);
        }
        finally
        {
          // Closes the writer when the write failed part way; closing an already closed writer
          // again has no effect.
          tw?.Close();
        }
      }
    }

    private void VTIPrintRawPdu(ref byte[] rawdata, int lg)
    {
      BinaryWriter bw;
      // Each dump gets its own file, named from the counter padded to eight digits; for example
      // counter 42 gives PDU_00000042.txt. FileMode.Create overwrites any file with that name, and
      // the counter advances only after a successful write.
      string RawTraceFile = AppDomain.CurrentDomain.BaseDirectory + "Trace\\PDU_" + iRawPduCounter.ToString("00000000") + ".txt";
      using FileStream fs = new FileStream(RawTraceFile, FileMode.Create);
      bw = new BinaryWriter(fs);
      bw.Write(rawdata, 0, lg);
      bw.Close();
      fs.Close();
      iRawPduCounter++;
    }

    /// <summary>
    /// Only invoke PDUs with an argument are handled, and the argument type picks the branch. The
    /// device key comes from the PDU's internal number bytes through ToolsBox.ByteToString. A
    /// device attached to a different provider is logged and skipped. Returns the matched device so
    /// the caller can trace the PDU, or null. Exceptions are logged, and whatever device was found
    /// before the failure is still returned.
    /// </summary>
    private Device OnReceiveEvent(String providerId, ref PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS pdu)
    {
      Device device = null;
      Byte[] sip;
      string sipdevice;

      try
      {
        if(pdu.IsInvoke() && pdu.Invoke.HasArgument())
        {
          if(pdu.Invoke.argument().GetTypeValue() is PopcV3.MODULEPOPC.PreTelComArgument)
          {
            PopcV3.MODULEPOPC.PreTelComArgument pretelCom;
            pretelCom = (PopcV3.MODULEPOPC.PreTelComArgument)pdu.Invoke.argument().GetTypeValue();
            sip = pretelCom.directoryNumber().internalNumber().ByteArrayValue;
            ToolsBox.ByteToString(out sipdevice, ref sip);
            device = (Device)Devices[sipdevice];
            if (device != null)
            {
              if (device.m_provider.m_Id == providerId)
              {
                device.onPretelCom(pretelCom);
              }
              else
              {
                ClTrace.WriteLine("OnReceiveEvent->OnPretelCom->Error: wrong provider: {0} sould be: {1}", providerId, device.m_provider.m_Id);
              }
            }

            // The event is set for every pre-telecom PDU, even for an unknown device or the wrong
            // provider. It releases the 2-second pacing waits in restore, auto-start and
            // site-in-service.
            m_evtServiceCx.Set();
          }
          else if(pdu.Invoke.argument().GetTypeValue() is PopcV3.MODULEPOPC.TelComArgument)
          {
            PopcV3.MODULEPOPC.TelComArgument telCom = null;
            telCom = (PopcV3.MODULEPOPC.TelComArgument)pdu.Invoke.argument().GetTypeValue();

            sip = telCom.mainDirectoryNumber().internalNumber().ByteArrayValue;
            
            // Supervised start and stop messages name the device by the main directory number; all
            // others use the directory number. When that lookup finds no device and the type is
            // not supervised start or stop, the main number is tried as a second key.
            switch (telCom.telComType().IntValue)
            {
              case (int)ETelComMessageTypes.TelComSupervisedStart:
              case (int)ETelComMessageTypes.TelComSupervisedStop:
                sip = telCom.mainDirectoryNumber().internalNumber().ByteArrayValue;
                break;
              default:
                sip = telCom.directoryNumber().internalNumber().ByteArrayValue;
                break;
            }
           
            ToolsBox.ByteToString(out sipdevice, ref sip);
            device = (Device)Devices[sipdevice];
            
            if (device != null)
            {
              if (device.m_provider.m_Id == providerId)
              {
                device.onTelCom(telCom, EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_SIP);
              }
              else
              {
                ClTrace.WriteLine("OnReceiveEvent->OnTelCom->Error: wrong provider: {0} sould be: {1}", providerId, device.m_provider.m_Id);
              }
            }
            else
            {
              if (telCom.telComType().IntValue != (int)ETelComMessageTypes.TelComSupervisedStop &&
                  telCom.telComType().IntValue != (int)ETelComMessageTypes.TelComSupervisedStart)
              {
                sip = telCom.mainDirectoryNumber().internalNumber().ByteArrayValue;
                ToolsBox.ByteToString(out sipdevice, ref sip);
                device = (Device)Devices[sipdevice];
                if (device != null)
                {
                  if (device.m_provider.m_Id == providerId)
                  {
                    device.onTelCom(telCom, EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_SIP);
                  }
                }
              }
            }
          }
          else if(pdu.Invoke.argument().GetTypeValue() is PopcV3.MODULEPOPC.VoiceOrdersArgument)
          {
            PopcV3.MODULEPOPC.VoiceOrdersArgument voiceOrders;
            voiceOrders = (PopcV3.MODULEPOPC.VoiceOrdersArgument)pdu.Invoke.argument().GetTypeValue();

            sip = voiceOrders.directoryNumber().internalNumber().ByteArrayValue;
            ToolsBox.ByteToString(out sipdevice, ref sip);
            device = (Device)Devices[sipdevice];
            if (device != null)
            {
              if (device.m_provider.m_Id == providerId)
              {
                device.onVoiceOrder(voiceOrders);
              }
              else
              {
                ClTrace.WriteLine("OnReceiveEvent->OnVoiceOrder->Error: wrong provider: {0} sould be: {1}", providerId, device.m_provider.m_Id);
              }
            }

          }
          else if(pdu.Invoke.argument().GetTypeValue() is PopcV3.MODULEPOPC.ServiceCxArgument)
          {
            PopcV3.MODULEPOPC.ServiceCxArgument serviceCx;
            serviceCx = (PopcV3.MODULEPOPC.ServiceCxArgument)pdu.Invoke.argument().GetTypeValue();

            sip = serviceCx.directoryNumber().internalNumber().ByteArrayValue;
            ToolsBox.ByteToString(out sipdevice, ref sip);
            device = (Device)Devices[sipdevice];
            ClTrace.WriteLine("CMonitor({0})->ServiceCxArgument()", sipdevice);
            device = (Device)Devices[sipdevice];
            if (device != null)
            {
              if (device.m_provider.m_Id == providerId)
              {
                // The site and cluster are stored and the provider is chosen again (with bInit
                // false) when the device has no site yet or the signalling address gives a
                // different site or cluster. Example: a device at 2.1 receives 3.1, so a provider
                // serving "3.1" is looked for. If GetMyProvider moved the device, its last error
                // becomes SERVER_ERROR_CODEC_IP_CHNG and ChangeProviderMonitor runs. Otherwise the
                // current action is cleared.
                if (serviceCx.HasSignallingAddress())
                {
                  if (device.m_Site == -1 || (device.m_Site != (Int32)serviceCx.signallingAddress().site().site().IntValue ||
                                              device.m_Cluster != (Int32)serviceCx.signallingAddress().site().cluster().IntValue))
                  {
                    device.m_Site = (Int32)serviceCx.signallingAddress().site().site().IntValue;
                    device.m_Cluster = (Int32)serviceCx.signallingAddress().site().cluster().IntValue;
                    ClTrace.WriteLine("VTIControl->ServiceCxArgument->SetSiteCluster({0},{1})", device.m_Site, device.m_Cluster);

                    GetMyProvider(device, false);
                    if (device.m_needToReconnect == true)
                    {
                      ClTrace.WriteLine("VTIControl->ServiceCxArgument->ProviderChangedTo({0} - {1})", device.m_cpNumber, device.m_cpNumberOld);

                      device.m_LastError = EServerError.SERVER_ERROR_CODEC_IP_CHNG;
                      device.ChangeProviderMonitor();
                    }
                    else
                    {
                      device.m_oldProvider = device.m_provider;
                      device.m_currentAction = EDeviceAction.ACTION_NONE;

                      ClTrace.WriteLine("VTIControl->ServiceCxArgument->ProviderNotChanged({0})", device.m_cpNumber);
                    }
                  }
                  else
                  {
                    device.m_currentAction = EDeviceAction.ACTION_NONE;
                  }
                }
              }
              else
              {
                ClTrace.WriteLine("OnReceiveEvent->OnServiceCx->Error: wrong provider: {0} sould be: {1}", providerId, device.m_provider.m_Id);
              }
            }
            // This check reads m_provider after the site handling above. When the device was just
            // moved, the new provider id no longer equals providerId, and onServiceCx is not
            // called for this PDU.
            if (device != null)
            {
              if (device.m_provider.m_Id == providerId)
              {
                device.onServiceCx(serviceCx);
              }
            }           
          }
          else if(pdu.Invoke.argument().GetTypeValue() is PopcV3.MODULEPOPC.ServiceLibArgument)
          {
            PopcV3.MODULEPOPC.ServiceLibArgument serviceLib;
            serviceLib = (PopcV3.MODULEPOPC.ServiceLibArgument)pdu.Invoke.argument().GetTypeValue();

            sip = serviceLib.directoryNumber().internalNumber().ByteArrayValue;
            ToolsBox.ByteToString(out sipdevice, ref sip);
            device = (Device)Devices[sipdevice];
            if (device != null)
            {
              if (device.m_provider.m_Id == providerId)
              {
                device.onServiceLib(serviceLib);
                // A release that leaves SERVER_ERROR_SIP_NOT_FOUND removes the device from the
                // list entirely.
                if (device.m_LastError == EServerError.SERVER_ERROR_SIP_NOT_FOUND)
                  Devices.Remove(device.m_Device);
              }
              else
              {
                ClTrace.WriteLine("OnReceiveEvent->OnServiceLib->Error: wrong provider: {0} sould be: {1}", providerId, device.m_provider.m_Id);
              }
            }
          }
          else if(pdu.Invoke.argument().GetTypeValue() is PopcV3.MODULEPOPC.ServiceAuditArgument)
          {
            PopcV3.MODULEPOPC.ServiceAuditArgument auditResp;
            auditResp = (PopcV3.MODULEPOPC.ServiceAuditArgument)pdu.Invoke.argument().GetTypeValue();

            // Site out-of-service and in-service messages arrive inside audit arguments. Any audit
            // argument from a provider then zeroes both of its audit counters, which resets the
            // overdue count the audit thread checks.
            if(auditResp.HasServiceMsg())
            {
              ClTrace.WriteLine("VTIControl->OnReceiveEvent() ServiceMsg");
              if(auditResp.serviceMsg().SiteOutofService != null)
              {
                ClTrace.WriteLine("VTIControl->OnReceiveEvent() siteOutofService({0})", auditResp.serviceMsg().siteOutofService().site().IntValue);
                SiteOutOfService((Int32)auditResp.serviceMsg().siteOutofService().site().IntValue, providerId);
              }
              else if(auditResp.serviceMsg().SiteInService != null)
              {
                ClTrace.WriteLine("VTIControl->OnReceiveEvent() siteInService({0})", auditResp.serviceMsg().siteInService().site().IntValue);
                SiteInService((Int32)auditResp.serviceMsg().siteInService().site().IntValue, providerId);
              }
            }

            CProvider provider = (CProvider)genericProvider[providerId];
            if(provider != null)
            {
              provider.m_RecvAudit = provider.m_SendAudit = 0;
            }
          }
          else if(pdu.Invoke.argument().GetTypeValue() is PopcV3.MODULEPOPC.ServerArgument)
          {
            PopcV3.MODULEPOPC.ServerArgument server;
            server = (PopcV3.MODULEPOPC.ServerArgument)pdu.Invoke.argument().GetTypeValue();
            sip = server.directoryNumber().internalNumber().ByteArrayValue;
            ToolsBox.ByteToString(out sipdevice, ref sip);
            device = (Device)Devices[sipdevice];
            if (device != null)
            {
              // A server argument from another provider is also accepted while the device's
              // current action is ACTION_PROVIDER_CHANGED, so answers arriving during a provider
              // change are handled whichever link sends them.
              if (device.m_provider.m_Id == providerId || device.m_currentAction == EDeviceAction.ACTION_PROVIDER_CHANGED)
              {
                device.onServerArgument(server);
              }
              else
              {
                ClTrace.WriteLine("OnReceiveEvent->OnServerArgument->Error: wrong provider: {0} sould be: {1}", providerId, device.m_provider.m_Id);
              }
            }
          }
        }        
      }
      catch(Exception ex)      
      {
        writeException(ex, "OnReceiveEvent");
      }
      return device;
    }

    /// <summary>
    /// Entry point for every provider PDU. It waits up to one second for the monitor lock; if the
    /// lock is not obtained, it logs that and processes the PDU anyway, and skips Exit in the
    /// finally block. A decode failure is logged with the raw counter and, when raw tracing is on,
    /// the bytes are dumped. Only PDUs whose length is not 15 and that matched a device are traced.
    /// </summary>
    private void ReceiveAlarm(object sender, ProviderEventArgs e)
    {
      bool ok = System.Threading.Monitor.TryEnter(this, 1000);
      if(!ok)
      {
        ClTrace.WriteLine("CMonitor({0})->TryEnter: {1}", m_domain.Name, ok);
      }
      Device device = null;
      PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = null;
      try
      {        
        pdu = new PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS();
        try
        {
          m_dec.Decode(e.Pdu, pdu);
          device = OnReceiveEvent(e.Id, ref pdu);
          if (bPduTrace)
          {
            if (e.lgPdu != 15)
            {
              if (device != null)
              {
                PrintPdu(device.m_Device, pdu, "In", e.Id);
              }
            }
          }
        }
        catch (Exception ex)
        {
          writeException(ex, "Asn1decoder");
          ClTraceEvt.WriteEvt("Exception Asn1decoder:\nLgPduIn({0})\nLgCurrentPdu({1})\nLgPduLeft({2})\nPduNumber({3})\nPduOffset({4})", EventLogEntryType.Error, iRawPduCounter, e.Pdu, e.lgPdu, 0, 0, 0, 0);
          if (bRawPduTrace)
          {
            VTIPrintRawPdu(ref e.Pdu, e.lgPdu);
          }
        }
      }
      catch (Exception ex)
      {
        writeException(ex, "Asn1decoder");
        // PrintPdu is called with "*" as the device, so this trace is written only when the filter
        // is null or "*", not when tracing a single device.
        PrintPdu("*", pdu, "ExpRecEvt", e.Id);
      }
      finally
      {
        if (ok)
        {
          System.Threading.Monitor.Exit(this);
        }
      }
    }

    /// <summary>
    /// Thread-pool variant of ReceiveAlarm. Only the decode and the thread-count log run under the
    /// decoder lock. Dispatch happens outside it, so handlers for different PDUs can run at the
    /// same time.
    /// </summary>
    private void ReceiveEventWorkerThread(object o)
    {
      ProviderEventArgs e = o as ProviderEventArgs;
      Device device = null;
      PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = null;
      pdu = new PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS();
      
      lock (m_dec)
      {
        if (e.lgPdu != 15)
        {
          Int32 workerThreads;
          Int32 completionPortThreads;
          ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
          ClTrace.WriteLine("CTIControl->ReceiveAlarm->WorkerThreads({0})", workerThreads);
        }
        
        try
        {
          m_dec.Decode(e.Pdu, pdu);
        }
        catch (Exception ex)
        {
          writeException(ex, "Asn1decoder");
          ClTraceEvt.WriteEvt("Exception Asn1decoder:\nLgPduIn({0})\nLgCurrentPdu({1})\nLgPduLeft({2})\nPduNumber({3})\nPduOffset({4})", EventLogEntryType.Error, iRawPduCounter, e.Pdu, e.lgPdu, 0, 0, 0, 0);
          if (bRawPduTrace)
          {
            VTIPrintRawPdu(ref e.Pdu, e.lgPdu);
          }
        }
      }

      device = OnReceiveEvent(e.Id, ref pdu);
      if(bPduTrace)
      {
        if(e.lgPdu != 15)
        {
          if(device != null)
          {
            PrintPdu(device.m_Device, pdu, "In", e.Id);
          }
        }
      }
    }
    
    /// <summary>
    /// Queues each provider event to the thread pool for ReceiveEventWorkerThread, so the caller
    /// returns without waiting for decoding or dispatch.
    /// </summary>
    private void ReceiveAlarmOnThreadPool(object sender, ProviderEventArgs e)
    {        
      Int32 workerThreads;
      Int32 completionPortThreads;
      WaitCallback workerThread = new WaitCallback(ReceiveEventWorkerThread);
      ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
      ThreadPool.QueueUserWorkItem(workerThread, e);    
    }

    /// <summary>
    /// Acts only while the monitor is started and the reporting provider is connected. The device
    /// pass runs on a background thread so the PDU path returns quickly. A provider id missing from
    /// the table makes the cast null and throws.
    /// </summary>
    public void SiteOutOfService(int site, string providerId)
    {
      if(m_Status == EServerStatus.SERVER_STATUS_STARTED)
      {
        lock(this)
        {
          if ((genericProvider[providerId] as CProvider).m_Connected)
          {
            Thread UpdSiteOutOfService = new Thread(() => SiteOutOfServiceThread(site, providerId));
            UpdSiteOutOfService.IsBackground = true;
            UpdSiteOutOfService.Start();
          }
        }
      }
    }

    /// <summary>
    /// Holds the Devices lock for the whole pass. Devices on this site and provider that are not in
    /// the middle of a provider or SIP change are told of a TCP failure, marked with it and have
    /// their connections reset. Each such device adds 200 ms, so 50 devices keep the lock for about
    /// 10 seconds.
    /// </summary>
    public void SiteOutOfServiceThread(Int32 site, String providerId)
    {
      ClTrace.WriteLine("SiteOutOfService->Start({0}-{1})", site, providerId);

      lock(Devices.SyncRoot)
      {
        try
        {
          foreach(DictionaryEntry kvp in Devices)
          {
            Device device = (Device)kvp.Value;
            if(device.m_currentAction != EDeviceAction.ACTION_PROVIDER_CHANGED &&
               device.m_currentAction != EDeviceAction.ACTION_SIP_CHANGED &&
               device.m_Site == site && device.m_cpNumber == providerId)
            {
              device.WebClientSendServerErrorEvent(EServerError.SERVER_ERROR_TCP_FAILURE);
              device.m_LastError = EServerError.SERVER_ERROR_TCP_FAILURE;
              device.ResetConnections();
              Thread.Sleep(200);
            }
          }
        }
        catch(Exception ex)
        {
          writeException(ex, "SiteOutOfServiceThread()");
        }
      }
    }

    /// <summary>
    /// Unlike SiteOutOfService, this does not check that the provider is connected; only the
    /// started status gates the background pass.
    /// </summary>
    public void SiteInService(int site, string providerId)
    {
      if(m_Status == EServerStatus.SERVER_STATUS_STARTED)
      {
        lock(this)
        {
          Thread UpdSiteInService = new Thread(() => SiteInServiceThread(site, providerId));
          UpdSiteInService.IsBackground = true;
          UpdSiteInService.Start();
        }
      }
    }

    /// <summary>
    /// Restarts only devices on this site and provider whose last error is
    /// SERVER_ERROR_SITE_OUT_OF_SERVICE and that are not changing provider, and only while that
    /// provider reports STARTED. Agents re-send the service connection, while other types run a
    /// full StartMonitor. Each restart waits up to 2 seconds for m_evtServiceCx, and the pass stops
    /// if the monitor is stopping.
    /// </summary>
    public void SiteInServiceThread(Int32 site, String providerId)
    {
      ClTrace.WriteLine("SiteInService->Start({0})", site);

      lock (Devices.SyncRoot)
      {
        try
        {
          foreach (DictionaryEntry kvp in Devices)
          {
            if (m_Status == EServerStatus.SERVER_STATUS_STOPING)
              return;

            Device device = (Device)kvp.Value;
            if (device.m_currentAction != EDeviceAction.ACTION_PROVIDER_CHANGED && device.m_Site == site &&
                device.m_cpNumber == providerId && device.m_LastError == EServerError.SERVER_ERROR_SITE_OUT_OF_SERVICE)
            {
              if (device.m_cpNumber != null && (genericProvider[device.m_cpNumber] as CProvider).m_Status == EProviderStatus.PROVIDER_STATUS_STARTED)
              {
                if (device.m_DeviceType == EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT)
                {
                  device.SendServiceCxPhone();
                }
                else
                {
                  base.StartMonitor(device);
                }
                m_evtServiceCx.WaitOne(2000, false);
              }
            }
          }
        }
        catch (Exception ex)
        {
          writeException(ex, "SiteInServiceThread()");
        }
      }
    }
  }
}
