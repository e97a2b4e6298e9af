/*
 * Handles the device side of the monitor. It starts VoIP monitoring for web clients, attaches
 * devices to a provider link by spare capacity and site.cluster, and reports provider and device
 * state. A background audit loop restarts providers whose audit replies fall behind. The device
 * list and the virtual SIP list are saved to and reloaded from binary files. Shared state is the
 * Devices list, the genericProvider hashtable (guarded through its SyncRoot) and m_evtServiceCx,
 * which the restore and auto-start loops wait on between device starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.XPath;
using System.Diagnostics;
using System.Net.NetworkInformation;

using Unigone.Asn1RT;
using Unigone.Asn1RT.IO;
using Unigone.Asn1RT.Type;
using PopcV3;
using TWS_Constants;
using Telvirex.TWS.GenericClass;
using TWS_Database;
using TWS_Logger;
using TWS_Context;

namespace Telvirex.TWS.Server.VTI
{
  public partial class CMonitor : CGenericMonitor
  {
    /// <summary>
    /// Re-sends the service connection request for an already known device. An unknown number
    /// returns ERROR_UNKNOWN_DEVICE. GetMyProvider is called with bInit true, so a device with a
    /// site and no fixed link does not simply keep its current provider; it is placed again by
    /// capacity. If no provider can be found, nothing is sent and ERROR_PROVIDER_NOT_AVAILABLE is
    /// returned.
    /// </summary>
    public TWS_Constants.EError RestoreSoftphoneMonitor(string szDevice)
    {
      Device device = (Device)Devices[szDevice];
      if(null == device)
      {
        return EError.ERROR_UNKNOWN_DEVICE;
      }
      if (null == GetMyProvider(device, true))
      {
        return EError.ERROR_PROVIDER_NOT_AVAILABLE;
      }
      device.SendServiceCxPhone();
      return EError.NOERROR;
    }

    #region WebSmartClient

    /// <summary>
    /// Runs the whole start sequence under the monitor lock: create or refresh the device, force
    /// the VTIXML agent type, clear its connections, apply the media settings and start monitoring.
    /// Unlike WebStartVoipMonitor, it calls SetMediaConfig and StartMonitor on every call, even
    /// when IP, port and codec are unchanged. It sends no error or voicemail event to the client.
    /// Any exception is logged and turned into ERROR_UNKNOWN.
    /// </summary>
    public override EError StartVoipMonitor(string szApp, string szDevice, string szIpVoice, Int32 iPortVoice, string szCodec, int frameRate)
    {
      lock (this)
      {
        try
        {
          ClTrace.WriteLine("CMonitor->WebStartVoipMonitor({0}-{1}-{2})", szDevice, szIpVoice, iPortVoice);

          if (EError.NOERROR == EError.NOERROR)
          {
            Device device = (Device)Devices[szDevice];
            if(null == device)
            {
              // A device seen for the first time gets its own CGenericApplication bound to this
              // monitor and its event provider; createDevice receives it by reference.
              CGenericApplication genericApplication = new CGenericApplication(this, this.m_genericEventProvider);
              device = (Device)Devices.createDevice(szDevice, m_domain, EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT, ref genericApplication);
            }
            else
            {
              device.getMyProperties();
            }

            device.m_DeviceType = EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT;
            // Connections are reset on every start, including for a device that already existed,
            // so any call state it held is dropped before monitoring starts again.
            device.ResetConnections();
            device.m_preOfferingAutoAnswer = true;

            // Only the exact string "TWS-MSR" gets this profile: pre-offering auto answer off,
            // disconnect auto clear on and name service on. Every other application keeps
            // pre-offering auto answer on.
            if (szApp == "TWS-MSR")
            {
              device.m_preOfferingAutoAnswer = false;
              device.m_disconnectAutoclear = true;
              device.isNameServiceEnable = true;
            }

            device.SetMediaConfig(szIpVoice, iPortVoice, szCodec, frameRate);
            device.StartMonitor(true);
          }         }
        catch(Exception ex)
        {
          base.writeException(ex, "WebStartVTIMonitor()", szDevice);
          return TWS_Constants.EError.ERROR_UNKNOWN;
        }
      }
      return TWS_Constants.EError.NOERROR;
    }

    /// <summary>
    /// Follows the same create-or-refresh and reset sequence as StartVoipMonitor, but reconfigures
    /// media only when something changed. The device's m_LastError after that step then decides
    /// between ResetMonitor, StartMonitor or neither. The resulting error state is always sent back
    /// to the web client. A voicemail count may then be pushed. Exceptions are logged and return
    /// ERROR_UNKNOWN.
    /// </summary>
    public EError WebStartVoipMonitor(string szApp, string szDevice, string szIpVoice, Int32 iPortVoice, string szCodec, int frameRate)
    {
      lock (this)
      {
        try
        {
          CGenericApplication genericApplication;
          Device device;
          bool abCodecIpChanged = false;

          ClTrace.WriteLine("CGenericMonitor({0})->WebStartVoipMonitor({1}-{2}-{3}-{4})", m_domain.Name, szApp, szDevice, szIpVoice, iPortVoice);

          device = (Device)Devices[szDevice];
          if(device == null)
          {
            genericApplication = new CGenericApplication(this, this.m_genericEventProvider);
            device = (Device)Devices.createDevice(szDevice, m_domain, EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT, ref genericApplication);
          }
          else
          {
            device.getMyProperties();
          }

          device.m_DeviceType = EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT;
          device.m_preOfferingAutoAnswer = true;
          device.ResetConnections();

          if (szApp == "TWS-MSR")
          {
            device.m_preOfferingAutoAnswer = false;
            device.m_disconnectAutoclear = true;

            device.isNameServiceEnable = true;
          }

          // Only IP, port and codec are compared; a new frame rate with the same three values does
          // not reach SetMediaConfig. Example: the device holds port 4000 and the client sends
          // 4002, so SetMediaConfig runs and abCodecIpChanged becomes true.
          if (szIpVoice != device.m_szIpVoice ||
               iPortVoice != device.m_iPortVoice ||
               szCodec != device.m_szCodec)
          {
            ClTrace.WriteLine("CGenericMonitor({0})->WebStartVoipMonitor()->SetMediaConfig({1}-{2})", m_domain.Name, szApp, szDevice);
            device.SetMediaConfig(szIpVoice, iPortVoice, szCodec, frameRate);
            abCodecIpChanged = true;
          }

          // There are three outcomes. If the media changed and left SERVER_ERROR_CODEC_IP_CHNG,
          // the monitor is reset. If the last error is anything other than CODEC_IP_CHNG,
          // monitoring is started. If the last error is CODEC_IP_CHNG but nothing changed on this
          // call, neither method runs.
          if(abCodecIpChanged && device.m_LastError == EServerError.SERVER_ERROR_CODEC_IP_CHNG)
          {
            device.ResetMonitor();
          }
          else if(device.m_LastError != EServerError.SERVER_ERROR_CODEC_IP_CHNG)
          {
            device.StartMonitor(true);
          }

          // The client is told the device's last error whatever path was taken above, so it sees
          // the state this call left behind.
          device.WebClientSendServerErrorEvent(device.m_LastError);

          // The voicemail count is pushed only to "TWS-CAL" clients, only when m_VMTWSFIRST is
          // false and at least one message waits. Example: 3 messages give the payload
          // <numberMsg>3</numberMsg>.
          if(device.m_VMTWSFIRST == false && device.m_vmNumberOfMessage > 0 && szApp == "TWS-CAL")
          {
            device.m_genericApplication.m_genericEventProvider.sendGenericEvent(new CGenericEvent(EEventType.EVENT_VOICEMAIL_NB_MSG, device.m_UserGuid, device.m_DeviceGuid, device.m_Device, "<numberMsg>" + device.m_vmNumberOfMessage.ToString() + "</numberMsg>"), true);
          }
        }
        catch(Exception ex)
        {
          base.writeException(ex, "WebStartVoipMonitor()", szDevice);
          return TWS_Constants.EError.ERROR_UNKNOWN;
        }
      }
      return TWS_Constants.EError.NOERROR;
    }

    /// <summary>
    /// Returns NOERROR without looking up or changing any device.
    /// </summary>
    public EError WebStopVoipMonitor(string szApp, string szDevice)
    {
      return TWS_Constants.EError.NOERROR;
    }
    #endregion

    #region PRIVATE

    /// <summary>
    /// Among connected providers, picks the one with the most free slots (m_maxDevices minus
    /// m_curDevices). Only strictly positive free counts qualify, and on a tie the first one
    /// enumerated wins. Example: A has 10 max and 7 current (3 free), B has 20 max and 18 current
    /// (2 free), so A is chosen. Returns null when no connected provider has room.
    /// </summary>
    private string GetFreeProvider()
    {
      int reste = 0, resteMax = 0;
      string cpNumber = null;
      lock(this.genericProvider.SyncRoot)
      {
        foreach(CProvider prov in genericProvider.Values)
        {
          if(prov.m_Connected)
          {
            reste = prov.m_maxDevices - prov.m_curDevices;
            if(reste > 0)
            {
              if(reste > resteMax)
              {
                resteMax = reste;
                cpNumber = prov.m_Id;
              }
            }
          }
        }
      }
      return cpNumber;
    }

    /// <summary>
    /// Among providers whose IsMyProvider accepts the site.cluster key, picks the largest free
    /// count. Zero free counts are allowed, and on a tie the last one enumerated wins, because of
    /// the &gt;= comparisons. m_Connected is not checked here. A full provider can be returned,
    /// which GetMyProvider then handles. A negative free count (current above max) is skipped. An
    /// exception during the scan is logged and the best match found so far is returned.
    /// </summary>
    private string GetFreeProvider(String szSiteGrappe)
    {
      int reste = 0, resteMax = 0;
      string cpNumber = null;

      lock(this.genericProvider.SyncRoot)
      {
        try
        {
          foreach(CProvider prov in genericProvider.Values)
          {
            if(prov.IsMyProvider(szSiteGrappe))
            {
              reste = prov.m_maxDevices - prov.m_curDevices;
              if(reste >= 0)
              {
                if(reste >= resteMax)
                {
                  resteMax = reste;
                  cpNumber = prov.m_Id;
                }
              }
            }
          }
        }
        catch(Exception ex)
        {
          writeException(ex, "GetFreeProvider()");
        }
      }
      return cpNumber;
    }

    /// <summary>
    /// Scans without taking the hashtable's SyncRoot. Returns the last connected provider whose PBX
    /// link Guid equals the argument, or null when none is connected with that Guid.
    /// </summary>
    private CProvider GetProviderByGuid(String providerGuid)
    {
      CProvider cpNumber = null;

      foreach(CProvider prov in genericProvider.Values)
      {
        if(prov.m_Connected && prov.m_pbxLink.Guid == providerGuid)
        {
          cpNumber = prov;
        }
      }
      return cpNumber;
    }

    /// <summary>
    /// Attaches the device to a provider and copies that provider's PBX type, version and protocol
    /// fields onto the device. A device whose configuration names a PbxLinkGuid is bound to that
    /// exact link. Otherwise the provider is chosen by capacity, first by site.cluster when the
    /// site is known. On failure m_LastError becomes SERVER_ERROR_INVALID_PROVIDER. Returns the
    /// provider id or null.
    /// </summary>
    public String GetMyProvider(IGenericDevice genericDevice, bool bInit)
    {
      Device device = (Device)genericDevice;

      if(device.m_CDevice == null || String.IsNullOrWhiteSpace(device.m_CDevice.PbxLinkGuid))
      {
        // The previous provider id and object are kept so the change test below can detect a move.
        // The service connection handler also traces the old id next to the new one.
        device.m_cpNumberOld = device.m_cpNumber;
        device.m_oldProvider = device.m_provider;

        // A site of -1 means no site has been learned yet; the service connection handler treats
        // -1 as unset. The device leaves its current provider and goes to the connected provider
        // with the most room. The old id is overwritten with the same value, so the move test
        // below never flags a reconnect on this path.
        if(device.m_Site == -1)
        {
          if(device.m_cpNumber != null && genericProvider.Contains(device.m_cpNumber))
            ((CProvider)genericProvider[device.m_cpNumber]).RemoveDevice(device.m_Device);
          device.m_cpNumber = device.m_cpNumberOld = GetFreeProvider();
          if(device.m_cpNumber != null)
            ((CProvider)genericProvider[device.m_cpNumber]).AddDevice(device.m_Device);

          ClTrace.WriteLine("GetMyProvider first connection: {0}-{1}", device.m_Device, device.m_cpNumber);
        }
        else
        {
          string cpNumber = null;
          // Builds the key that IsMyProvider matches, for example "3.1" for site 3, cluster 1.
          string szSiteGrappe = device.m_Site.ToString() + "." + device.m_Cluster.ToString();
          // On a non-initial call, a device already on a provider serving its site.cluster stays
          // there. The method returns at once, skipping AddDevice and the move test.
          if(!bInit && device.m_cpNumber != null)
          {
            if(((CProvider)genericProvider[device.m_cpNumber]).IsMyProvider(szSiteGrappe))
            {
              device.m_provider = genericProvider[device.m_cpNumber] as IProvider;
              device.m_pbxType = device.m_provider.m_pbxType;
              device.m_PbxVersion = device.m_provider.m_PbxVersion;
              device.m_ProtocolSubType = device.m_provider.m_ProtocolSubType;
              device.m_ProtocolType = device.m_provider.m_ProtocolType;
              return device.m_cpNumber;
            }
          }

          cpNumber = GetFreeProvider(szSiteGrappe);
          if(cpNumber != null)
          {
            // If the site provider is full (0 free with a non-zero maximum), the device falls back
            // to any connected provider with room. A site provider with a maximum of 0 yields no
            // provider at all. Example: maximum 50 and current 50 fall back to the global choice.
            // Maximum 0 leaves cpNumber null, which leads to SERVER_ERROR_INVALID_PROVIDER below.
            if(((CProvider)genericProvider[cpNumber]).m_maxDevices - ((CProvider)genericProvider[cpNumber]).m_curDevices == 0 && ((CProvider)genericProvider[cpNumber]).m_maxDevices > 0)
            {
              cpNumber = null;
              cpNumber = GetFreeProvider();
            }
            else if(((CProvider)genericProvider[cpNumber]).m_maxDevices == 0)
            {
              cpNumber = null;
            }
          }
          else
          {
            // No provider serves this site.cluster, so the choice falls back to the provider with
            // the most room across all sites.
            cpNumber = GetFreeProvider();
          }

          device.m_cpNumber = cpNumber;
          if(device.m_cpNumber != null)
          {
            ((CProvider)genericProvider[device.m_cpNumber]).AddDevice(device.m_Device);
          }
          ClTrace.WriteLine("GetMyProvider reconnection: {0}-{1} pbxLinkId={2}", device.m_Device, device.m_cpNumber, (device.m_CDevice == null ? "" : (device.m_CDevice.PbxLinkGuid ?? "")));
        }

        // A move from one provider to another frees the slot on the old provider and sets
        // m_needToReconnect, which the service connection handler reads. A first assignment, where
        // the old id is null, sets no flag. The flag is not cleared here.
        if(device.m_cpNumberOld != device.m_cpNumber)
        {
          if(device.m_cpNumberOld != null)
          {
            device.m_needToReconnect = true;
            ((CProvider)genericProvider[device.m_cpNumberOld]).RemoveDevice(device.m_Device);
          }
        }

        if(device.m_cpNumber == null)
        {
          device.m_LastError = EServerError.SERVER_ERROR_INVALID_PROVIDER;
        }

        if(device.m_cpNumber != null)
        {
          device.m_provider = genericProvider[device.m_cpNumber] as IProvider;
          device.m_pbxType = device.m_provider.m_pbxType;
          device.m_PbxVersion = device.m_provider.m_PbxVersion;
          device.m_ProtocolSubType = device.m_provider.m_ProtocolSubType;
          device.m_ProtocolType = device.m_provider.m_ProtocolType;
        }
      }
      else
      {
        // Fixed-link path: only a connected provider with the matching link Guid is accepted.
        // Otherwise the device gets SERVER_ERROR_INVALID_PROVIDER and null is returned without
        // touching its current assignment.
        CProvider provider = GetProviderByGuid(device.m_CDevice.PbxLinkGuid);
        if(provider == null)
        {
          device.m_LastError = EServerError.SERVER_ERROR_INVALID_PROVIDER;
          return null;
        }

        provider.AddDevice(device.m_Device);
        if(provider != null)
        {
          device.m_cpNumber = provider.m_Id;
          device.m_provider = provider as IProvider;
          device.m_pbxType = device.m_provider.m_pbxType;
          device.m_PbxVersion = device.m_provider.m_PbxVersion;
          device.m_ProtocolSubType = device.m_provider.m_ProtocolSubType;
          device.m_ProtocolType = device.m_provider.m_ProtocolType;
        }
      }

      return device.m_cpNumber;
    }

    /// <summary>
    /// Builds one CProviderInfos per provider while holding the table's SyncRoot. Returns an empty
    /// array when the table does not exist. If an exception occurs, the entries gathered before it
    /// are returned.
    /// </summary>
    public CProviderInfos[] GetProvidersState()
    {
      IProvider prov;
      List<CProviderInfos> list = new List<CProviderInfos>();
      if(genericProvider != null)
      {
        lock(this.genericProvider.SyncRoot)
        {
          try
          {
            foreach(CProvider gprov in genericProvider.Values)
            {
              prov = gprov;
              CProviderInfos item = new CProviderInfos();
              item.Guid = prov.m_Id;
              item.Domain = m_domain.Name;
              item.Host = prov.endPoint.Address.ToString();
              item.Port = prov.endPoint.Port;
              item.Site = prov.m_szSiteGrappe;
              item.Current = prov.m_curDevices;
              item.Count = prov.m_maxDevices;
              item.Connected = prov.m_Connected;

              list.Add(item);
            }
          }
          catch(Exception ex)
          {
            writeException(ex, "GetProvidersState()");
          }
        }
      }

      return (list.ToArray()); 
    }

    /// <summary>
    /// Returns devices whose numeric number lies between the two bounds. Bounds that cannot be
    /// parsed as Int64 give null. Each device is handled in its own try block. A device whose
    /// number is not numeric (other than "*") throws on conversion and is logged and skipped, so
    /// one bad entry does not empty the result.
    /// </summary>
    public CDeviceInfos[] GetDevicesState(string DeviceStart, string DeviceEnd)
    {
      long startNum, endNum;
      try
      {
        startNum = Convert.ToInt64(DeviceStart);
        endNum = Convert.ToInt64(DeviceEnd);
        // fixe problème de Dévices = "1 4000000 500"
        if(endNum - startNum >= 50)
          endNum = startNum + 50;
      }
      catch
      {
        return null;
      }
      try
      {
        List<CDeviceInfos> list = new List<CDeviceInfos>();
        for(int i = 0; i < Devices.Count; i++)
        {
          Device drv = null;
          try
          {
            drv = (Device)(Devices.GetByIndex(i));
            if(drv.m_Device != "*" && Convert.ToInt32(drv.m_Device) >= startNum && Convert.ToInt32(drv.m_Device) <= endNum)
            {
              CDeviceInfos item = new CDeviceInfos();
              item.Device = drv.m_Device;
              item.Site = drv.m_Site;
              item.Cluster = drv.m_Cluster;
              if(drv.m_provider != null)
              {
                // The provider is reported as its endpoint address text. It stays null when the
                // device has no provider or the endpoint has no address.
                item.Provider = drv.m_provider.endPoint.Address == null ? null : drv.m_provider.endPoint.Address.ToString();
              }
              item.vmNumber = drv.m_vmNumber;
              item.State = Convert.ToString(drv.m_LastError);
              item.Type = Convert.ToString(drv.m_DeviceType);
              // Reports how many entries the device's genericCCos array holds, not their contents.
              item.Ccos = drv.genericCCos.Length;
              list.Add(item);
            }
          }
          catch(Exception e)
          {
            if(drv != null && !String.IsNullOrEmpty(drv.m_Device))
            {
              CLogger.Error("device = " + drv.m_Device);
            }
            CLogger.Error(e);
          }
        }
        return (list.ToArray());
      }
      catch(Exception e)
      {
        CLogger.Error(e);
        return null;
      }
    }
    #endregion

    #region Utilitaires
    /// <summary>
    /// Hands the two numbers to a new CCallback for the device and returns 0 once Make2CallTransfer
    /// has been called, without waiting for the transfer's outcome. Returns -1 when the device
    /// number is unknown.
    /// </summary>
    public Int32 Make2CallTransfer(string device, string num1, string num2)
    {
      Device dev = (Device)Devices[device];
      if(dev != null)
      {
        CCallback cb = new CCallback(dev, num1, num2);
        cb.Make2CallTransfer();
        return 0;
      }
      else
      {
        return -1;
      }
    }

    /// <summary>
    /// Same as Make2CallTransfer, except the group name is used as the key into the device list.
    /// </summary>
    public Int32 Make2CallTransferInGroup(string groupName, string num1, string num2)
    {
      Device dev = (Device)Devices[groupName];
      if(dev != null)
      {
        CCallback cb = new CCallback(dev, num1, num2);
        cb.Make2CallTransfer();
        return 0;
      }
      else
      {
        return -1;
      }
    }
    #endregion

    public void AutoStart()
    {
    }

    /// <summary>
    /// Under the monitor lock, starts admin monitoring for an already known device with an empty
    /// PBX link Guid. An unknown phone number is ignored, and exceptions are only logged.
    /// </summary>
    public void AutoStartMonitor(string szPhone, string szUserName)
    {
      Int32 iOpError = 0;
      lock(this)
      {
        try
        {
          ClTrace.WriteLine("AutoStartMonitor: {0}", szPhone);

          if(iOpError == 0)
          {
            Device dev = (Device)Devices[szPhone];
            if(dev != null)
            {
              StartAdminMonitor(dev, "");
            }
          }
        }
        catch(Exception ex)
        {
          CLogger.Error(ex, true);
          iOpError = -1;
        }
      }
    }

    /// <summary>
    /// Returns true at once if the audit thread already exists, so repeated calls start at most one
    /// thread. The thread is created only when m_AuditTimer is positive; the constructor reads it
    /// in milliseconds with a default of 5000. The result is true even when starting failed.
    /// </summary>
    public bool StartAuditThread()
    {
      if(m_thAudit != null)
      {
        return true;
      }
      ClTrace.WriteLine("VTIControl->StartAudit()");
      try
      {
        if(m_AuditTimer > 0)
        {
          m_thAudit = new Thread(new ThreadStart(SendAuditService));
          m_thAudit.IsBackground = true;
          m_thAudit.Priority = ThreadPriority.AboveNormal;
          m_thAudit.Start();
        }
      }
      catch(Exception ex)
      {
        CLogger.Error(ex, true);
      }
      return true;
    }

    /// <summary>
    /// Builds a ROS invoke carrying the service audit operation code and an audit argument with
    /// value 0 and an empty internal number, then sends it on the given provider. Returns SendPDU's
    /// result, or 0 on any exception, including an unknown provider id. The audit loop counts only
    /// positive results as sent.
    /// </summary>
    private long SendServiceAudit(string cpNumber)
    {
      PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS rosPdu = new PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS();
      long res;
      try
      {
        PopcV3.MODULEPOPC.ServiceAuditArgument auditArg = new PopcV3.MODULEPOPC.ServiceAuditArgument();

        auditArg.auditValue().SetValue(0);
        auditArg.directoryNumber().internalNumber().BinaryStringValue = "";

        rosPdu.Invoke.opcode().SetValue(PopcV3.MODULEPOPC.serviceAuditValue_object.operationCode);
        rosPdu.Invoke.argument().SetValue(auditArg);

        res = ((CProvider)genericProvider[cpNumber]).SendPDU(rosPdu);
      }
      catch(Exception e)
      {
        CLogger.Error(e, true);
        res = 0;
      }
      return res;
    }

    /// <summary>
    /// Sleeps m_AuditTimer, then sends an audit to each provider under the table's SyncRoot.
    /// SendAudit minus RecvAudit counts audits sent since the last reply, because any audit
    /// argument from a provider zeroes both counters in OnReceiveEvent. Example with m_AuditLost
    /// 100 and a 5000 ms timer: about 101 unanswered audits (roughly eight and a half minutes)
    /// trigger a warning, a counter reset and CRestartProvider.Restart.
    /// </summary>
    private void SendAuditService()
    {
      String cpNumber;
      long res;
      try
      {
        // The loop only exits when the thread is in AbortRequested. An abort lands in the
        // ThreadAbortException handler below, which just traces the stop.
        while(m_thAudit.ThreadState != System.Threading.ThreadState.AbortRequested)
        {
          Thread.Sleep(m_AuditTimer);
          try
          {
            lock(this.genericProvider.SyncRoot)
            {
              foreach(CProvider prov in genericProvider.Values)
              {
                cpNumber = prov.m_Id;
                res = SendServiceAudit(cpNumber);
                if(prov.m_SendAudit - prov.m_RecvAudit > prov.m_AuditLost)
                {
                  ClTrace.WriteLine("VTIControl->SendServiceAudit:{0} - {1}", prov.m_SendAudit, prov.m_RecvAudit);
                  ClTraceEvt.WriteEvt("VTIControl->SendServiceAudit:{0} - {1}", EventLogEntryType.Warning, prov.m_SendAudit, prov.m_RecvAudit);
                  prov.m_SendAudit = 0;
                  prov.m_RecvAudit = 0;
                  CRestartProvider reset = new CRestartProvider((IGenericProvider)genericProvider[prov.m_Id]);

                  reset.Restart();
                }

                // The counter rises only after the overdue check and only for sends that returned
                // a positive result. A failed send therefore never moves a provider toward a
                // restart.
                if(res > 0)
                {
                  prov.m_SendAudit++;
                }
              }
            }
          }
          catch(Exception ex)
          {
            writeException(ex, "SendAuditService()");
          }
        }
      }
      catch(ThreadAbortException)
      {
        ClTrace.WriteLine("AuditThread stopped");
      }
      catch(Exception e)
      {
        CLogger.Error(e, true);
      }
    }

    /// <summary>
    /// Sends a notification mail naming the provider id, this domain's name and the site number.
    /// </summary>
    public void SendMailOnSiteDisconnected(int provId, int siteId)
    {
      IGenericProvider prov = (IGenericProvider)genericProvider[provId];

      ClTrace.SendMail("VTIService: Site deconnection -> link: {0}-{1} - site: {2}", provId, m_domain.Name, siteId);
    }

    /// <summary>
    /// Same as the disconnection mail but for a site coming back; the provider looked up from the
    /// table is not used in the message.
    /// </summary>
    public void SendMailOnSiteConnected(int provId, int siteId)
    {
      IGenericProvider prov = (IGenericProvider)genericProvider[provId];

      ClTrace.SendMail("VTIService: Site connection -> link: {0}-{1} - site: {2}", provId, m_domain.Name, siteId);
    }

    /// <summary>
    /// Replaces Devices with the list saved by SaveMonitoredDevice and reloads the virtual SIP
    /// list; a missing file skips that step. Restored devices are dropped if their properties fail
    /// to reload, if they belong to another domain, or if their protocol is neither CTI nor VTIXML.
    /// The rest have their runtime state rebuilt and admin monitoring started one by one, paced by
    /// m_evtServiceCx. Exceptions in each stage are logged and the next stage still runs.
    /// </summary>
    public void RestoreMonitoredDevice()
    {
      string sSerFileName = m_SerFileName;
      string sSerSIPFileName = m_SerSIPFileName;
      ClTrace.WriteLine("CMonitor->RestoreMonitoredDevice({0}-{1})", sSerFileName, m_domain.Name);
      ClTrace.WriteLine("CMonitor->RestoreMonitoredDevice({0}-{1})", sSerSIPFileName, m_domain.Name);
      if(File.Exists(sSerFileName))
      {
        Stream s = new FileStream(sSerFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        try
        {
          try
          {
            ClTrace.WriteLine("CMonitor->Deserialize Start({0}-{1})", sSerFileName, m_domain.Name);
            lock (this)
            {
              IFormatter formatter = new BinaryFormatter();
              Devices = (CDeviceList)formatter.Deserialize(s);
              s.Close();
            }
            ClTrace.WriteLine("CMonitor->Deserialize Stop({0}-{1})", sSerFileName, m_domain.Name);

            ClTrace.WriteLine("CMonitor->RemoveDevice Start({0}-{1})", sSerFileName, m_domain.Name);
            // Walks from the last index down because entries are removed inside the loop. Removing
            // index i then cannot shift entries that have not been visited yet.
            for(int i = Devices.Count - 1; i >= 0; i--)
            {
              Device device = (Device)(Devices.GetByIndex(i));
              try
              {
                // Each restored device gets a fresh CGenericApplication bound to this monitor
                // before its properties are reloaded.
                device.m_genericApplication = new CGenericApplication(this, this.m_genericEventProvider);

                device.getMyProperties();
              }
              catch(Exception e)
              {
                Devices.Remove(device.m_Device);
                writeException(e, "RestoreMonitoredDevice");
              }
              if(device.m_domainGuid != m_domain.Guid)
              {
                Devices.Remove(device.m_Device);
                continue;
              }
              if(device.m_ProtocolType != EProtocol.PROTOCOL_CTI &&
                  device.m_ProtocolType != EProtocol.PROTOCOL_VTIXML)
              {
                Devices.Remove(device.m_Device);
                continue;
              }
            }
            ClTrace.WriteLine("CMonitor->RemoveDevice Stop({0}-{1})", sSerFileName, m_domain.Name);

            ClTrace.WriteLine("VTIControl->DeviceInit Start({0}-{1})", sSerFileName, m_domain.Name);
            lock (Devices.SyncRoot)
            {
              // Call lists, held calls, intercoms and the pending PDU objects are replaced with
              // new empty ones. The last error is set to SERVER_ERROR_TCP_FAILURE, so every
              // restored device starts with no calls and a failure status until it is monitored
              // again.
              foreach (DictionaryEntry kvp in Devices)
              {
                ((Device)kvp.Value).m_Delivered = new ArrayList();
                ((Device)kvp.Value).m_Held = new ArrayList();
                ((Device)kvp.Value).m_Intercoms = new Hashtable();
                ((Device)kvp.Value).m_voiceOrders = new PopcV3.MODULEPOPC.VoiceOrdersArgument();
                ((Device)kvp.Value).m_pdu = new PopcV3.Remote_Operations_Generic_ROS_PDUs.ROS();
                ((Device)kvp.Value).m_LastError = EServerError.SERVER_ERROR_TCP_FAILURE;
              }
            }
            ClTrace.WriteLine("VTIControl->DeviceInit Stop({0}-{1})", sSerFileName, m_domain.Name);
          }
          catch(Exception ex)
          {
            CLogger.Error(ex, true);
            ClTrace.WriteLine("VTIXMLService->VTIXMLMonitor->Deserialisation1: Exception: {0}", ex.Message);
          }
        }
        finally
        {
          s.Close();
        }
      }

      if(File.Exists(sSerSIPFileName))
      {
        Stream s = new FileStream(sSerSIPFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        try
        {
          try
          {
            ClTrace.WriteLine("CMonitor->Deserialize VirtualSipRegister Start({0}-{1})", sSerSIPFileName, m_domain.Name);
            lock (this)
            {
              IFormatter formatter = new BinaryFormatter();
              virtualSipDevice = (System.Collections.Generic.List<string>)formatter.Deserialize(s);
              s.Close();
            }
          }
          catch(Exception ex)
          {
            CLogger.Error(ex, true);
            ClTrace.WriteLine("VTIXMLService->VTIXMLMonitor->Deserialisation2: Exception: {0}", ex.Message);
          }
        }
        finally
        {
          s.Close();
        }
      }

      int numDev = 0;
      // send service cx / cti & sip
      try
      {
        ClTrace.WriteLine("VTIControl->SendAdminServiceCxCTI Start({0}-{1})", sSerFileName, m_domain.Name);
        lock (Devices.SyncRoot)
        {
          foreach (DictionaryEntry kvp in Devices)
          {
            Device device = (Device)kvp.Value;
            // Stops restarting devices as soon as the monitor is stopping; leaving through return
            // also releases the Devices lock.
            if (m_Status == EServerStatus.SERVER_STATUS_STOPING)
              return;

            if (device.m_DeviceType == EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT)
            {
              EError error = StartAdminMonitor(device, "");
              if (error == EError.NOERROR)
              {
                numDev++;
              }
            }
            else
            {
              // Devices of other types are also started with admin monitoring. Those named in the
              // restored virtual SIP list are then prepared as virtual SIP devices whether or not
              // the start succeeded.
              EError error = StartAdminMonitor(device, "");
              if (virtualSipDevice != null)
              {
                if (virtualSipDevice.Contains(device.m_Device))
                {
                  device.PrepareVirtualSipDevice(device);
                }
              }
              if (error == EError.NOERROR)
              {
                numDev++;
              }
            }
            // Pacing: after each successful start the loop waits up to 2000 ms for m_evtServiceCx,
            // which OnReceiveEvent sets when a pre-telecom PDU arrives. The counter then drops
            // back, so it never exceeds 1 between devices. Failed starts do not wait. Example:
            // three devices that start well wait at most 6 seconds in total.
            if (numDev >= 1)
            {
              // attente réception service-cx, puis SIP enregistré, ...
              // attente choix SIP, puis SetBulitIn, ...
              m_evtServiceCx.WaitOne(2000, false);
              numDev--;
            }
          }
        }
        ClTrace.WriteLine("VTIControl->SendAdminServiceCxCTI Stop({0}-{1})", sSerFileName, m_domain.Name);
      }
      catch (Exception ex)
      {
        CLogger.Error(ex, true);
        ClTrace.WriteLine("VTIXMLService->VTIXMLMonitor->Deserialisation3: Exception: {0}", ex.Message);
      }
    }

    /// <summary>
    /// Writes Devices and the virtual SIP list to their two files under the monitor lock, replacing
    /// any earlier content. The writes are independent, so a failure on the first is logged and the
    /// second is still attempted. RestoreMonitoredDevice reads these same files.
    /// </summary>
    public void SaveMonitoredDevice()
    {
      string sSerFileName = m_SerFileName;
      string sSerSIPFileName = m_SerSIPFileName;
      ClTrace.WriteLine("VTIControl->SaveMonitoredDevice({0})", sSerFileName);
      ClTrace.WriteLine("VTIControl->SaveMonitoredDevice({0})", sSerSIPFileName);
      lock (this)
      {
        try
        {
          Stream s = new FileStream(sSerFileName, FileMode.Create, FileAccess.Write, FileShare.None);
          using (s)
          {
            IFormatter formatter = new BinaryFormatter();
            formatter.Serialize(s, Devices);
          }
        }
        catch (Exception ex)
        {
          CLogger.Error(ex, true);
          ClTrace.WriteLine("VTIServices->VTIControl->Shutdown1");
        }
        try
        {
          Stream s = new FileStream(sSerSIPFileName, FileMode.Create, FileAccess.Write, FileShare.None);
          using (s)
          {
            IFormatter formatter = new BinaryFormatter();
            formatter.Serialize(s, virtualSipDevice);
          }
        }
        catch (Exception ex)
        {
          CLogger.Error(ex, true);
          ClTrace.WriteLine("VTIServices->VTIControl->Shutdown2");
        }
      }
    }

    /// <summary>
    /// Does nothing for a configuration-only monitor. Otherwise it loads every user contact of this
    /// domain that has devices, and only the first device of each is considered, and only when its
    /// protocol is VTIXML. Unknown numbers are created as SIP devices when the media protocol is
    /// PROTOCOL_APP and as agents otherwise. Each is then started with the optional link Guid and
    /// paced by m_evtServiceCx like the restore loop.
    /// </summary>
    public void AutoStartAllDevices(string pbxLinkGuid = "")
    {
      IGenericDevice gDev;
      Int32 count = 0;

      if (EMonitorType.CONFIG_MONITOR_TYPE == m_monitorType)
        return;

      CContact[] list_contact = (from c in CContext.Database.Queryable<CContact>()
                                 where c.IsUser == true &&
                                       c.DomainGuid == this.m_domain.Guid &&
                                       c.Devices != null &&
                                       c.Devices.Count > 0
                                 select c).ToArray();
      foreach (CContact contact in list_contact)
      {
        CDevice dev = contact.Devices[0];
        if (dev != null && dev.Protocole == EProtocol.PROTOCOL_VTIXML)
        {
          gDev = (IGenericDevice)Devices[dev.Number];
          if (null == gDev)
          {
            CGenericApplication application = new CGenericApplication(this, m_genericEventProvider);
            if (dev.MediaProtocole == EMediaProtocol.PROTOCOL_APP)
            {
              gDev = Devices.createDevice(dev.Number, m_domain, EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_SIP,
                                                        ref application);
            }
            else
            {
              gDev = Devices.createDevice(dev.Number, m_domain, EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_AGENT,
                                                        ref application);
            }
          }
          else
          {
            gDev.getMyProperties();
          }
          EError error = StartAdminMonitor(gDev, pbxLinkGuid);
          if (error == EError.NOERROR)
          {
            count++;
          }
          if (count >= 1)
          {
            // attente réception service-cx, puis SIP enregistré, ...
            // attente choix SIP, puis SetBulitIn, ...
            m_evtServiceCx.WaitOne(2000, false);
            count--;
          }
        }
      }
    }

    /// <summary>
    /// Only traces the call; no device is started for the given application Guid.
    /// </summary>
    public override void AutoStartDevicesForOneApplication(string appGuid)
    {
      ClTrace.WriteLine("CMonitor()->AutoStartDevicesForOneApplication()->TODO");
    }

    #region TRACE
    /// <summary>
    /// Turns decoded PDU tracing on for every device by clearing the device filter.
    /// </summary>
    public void TWS_StartPduTrace()
    {
      bPduTrace = true;
      m_pduDeviceToTrace = null;
    }

    /// <summary>
    /// A null or empty device clears the filter, so every device is traced, and PrintPdu treats "*"
    /// the same way. Any other value limits tracing to PDUs for that exact device number.
    /// </summary>
    public void TWS_StartPduTrace(string device)
    {
      bPduTrace = true;
      if (device != null)
      {
        if (device == String.Empty)
        {
          m_pduDeviceToTrace = null;
          return;
        }
      }
      m_pduDeviceToTrace = device;
    }

    public void TWS_StopPduTrace()
    {
      bPduTrace = false;
    }

    /// <summary>
    /// Raw tracing only applies when decoding fails; ReceiveAlarm then dumps the undecodable bytes
    /// to a numbered file.
    /// </summary>
    public void TWS_StartRawPduTrace()
    {
      bRawPduTrace = true;
    }

    public void TWS_StopRawPduTrace()
    {
      bRawPduTrace = false;
    }

    public void StartSysLog(string Ip)
    {
      ClTrace.StartSysLog(Ip, "VTIXML_provider");
    }

    public void StopSysLog()
    {
      ClTrace.StopSysLog();
    }
    #endregion

    #region intercom
    /// <summary>
    /// True only when the device is known and its m_Intercoms table has the supervisor Guid as a
    /// key.
    /// </summary>
    private bool IsInSameIntercomGroup(string supervisorGuid, string szDevice)
    {
      Device dev = (Device)Devices[szDevice];
      if(null != dev && dev.m_Intercoms.ContainsKey(supervisorGuid))
      {
        return true;
      }
      return false;
    }
    #endregion

    /// <summary>
    /// Returns null for an unknown number; the callers in this class test for that.
    /// </summary>
    public Device GetDevice(string szDevice)
    {
      Device dev = (Device)Devices[szDevice];
      return dev;
    }
  }
}
