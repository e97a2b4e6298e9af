/*
 * Implements IGenericMonitor explicitly by forwarding each member to the CGenericMonitor base with
 * the same arguments, returning the base result unchanged. The interface surface seen by remote or
 * generic callers therefore runs the shared call-control and supervision logic, while CMonitor
 * contributes the VTIXML-specific device and provider handling elsewhere. Because the members are
 * explicit, these forwarders can be reached only through an IGenericMonitor reference.
 */
using System;
using System.Net.NetworkInformation;

using TWS_Constants;
using Telvirex.TWS.GenericClass;
using TWS_Database;
using TWS_Logger;
using Unigone.Asn1RT;

namespace Telvirex.TWS.Server.VTI
{
  public partial class CMonitor : CGenericMonitor, IMonitor, IGenericMonitor
  {
    #region IControl
    /// <summary>
    /// Calling through base pins each forwarder to the CGenericMonitor version, so a member with
    /// the same name added later to CMonitor would not change what the interface does. The
    /// call-control forwarders in this region take a device number string and pass the base's
    /// EError back untouched.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.AlternateCall(String device, String id1, String url, String id3)
    {
      return base.AlternateCall(device, id1, url, id3);
    }

    /// <summary>
    /// The Active variants take only the device. Which of its calls they act on is decided in the
    /// base, not here.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.AlternateCallActive(string device)
    {
      return base.AlternateCallActive(device);
    }

    TWS_Constants.EError IGenericMonitor.AcceptOfferingCall(String device, String textInfo)
    {
      return base.AcceptOfferingCall(device, textInfo);
    }

    TWS_Constants.EError IGenericMonitor.AcceptOfferingCallWithForwardInfo(string device, string textInfo, string forwardType, int hops)
    {
      return base.AcceptOfferingCallWithForwardInfo(device, textInfo, forwardType, hops);
    }

    TWS_Constants.EError IGenericMonitor.AnswerCall(String device, String id)
    {
      return base.AnswerCall(device, id);
    }

    /// <summary>
    /// The Queued variants, like the Active ones, take no connection id, so the choice of call is
    /// again left entirely to the base.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.AnswerCallQueued(string device)
    {
      return base.AnswerCallQueued(device);
    }

    TWS_Constants.EError IGenericMonitor.AutoAnswerCallFrom(String device, String phone)
    {
      return base.AutoAnswerCallFrom(device, phone);
    }

    TWS_Constants.EError IGenericMonitor.ClearConnectionActive(string device)
    {
      return base.ClearConnectionActive(device);
    }

    TWS_Constants.EError IGenericMonitor.ClearConnection(String device, String connectionId)
    {
      return base.ClearConnection(device, connectionId);
    }

    TWS_Constants.EError IGenericMonitor.ConferenceCall(String source, String id1, String url, String id3)
    {
      return base.ConferenceCall(source, id1, url, id3);
    }

    TWS_Constants.EError IGenericMonitor.ConferenceCallActive(string device)
    {
      return base.ConferenceCallActive(device);
    }

    /// <summary>
    /// ConsultationCall passes its first argument, named type, straight into the base's first
    /// parameter without interpreting it.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.ConsultationCall(String type, String id, String url)
    {
      return base.ConsultationCall(type, id, url);
    }

    TWS_Constants.EError IGenericMonitor.ConsultationCallActive(string type, string url)
    {
      return base.ConsultationCallActive(type, url);
    }

    TWS_Constants.EError IGenericMonitor.DivertCall(String device, String phone1, String phone2)
    {
      return base.DivertCall(device, phone1, phone2);
    }

    TWS_Constants.EError IGenericMonitor.DivertCallActive(string device, string phone)
    {
      return base.DivertCallActive(device, phone);
    }

    TWS_Constants.EError IGenericMonitor.DivertCallQueued(string device, string phone)
    {
      return base.DivertCallQueued(device, phone);
    }

    TWS_Constants.EError IGenericMonitor.IntrudeConnectionActive(string device)
    {
      return base.IntrudeConnectionActive(device);
    }

    TWS_Constants.EError IGenericMonitor.IntrudeConnection(String device, String id)
    {
      return base.IntrudeConnection(device, id);
    }

    TWS_Constants.EError IGenericMonitor.HoldCall(String device, String id)
    {
      return base.HoldCall(device, id);
    }

    TWS_Constants.EError IGenericMonitor.HoldCallActive(string device)
    {
      return base.HoldCallActive(device);
    }
    TWS_Constants.EError IGenericMonitor.MakeCallTovmNumber(String device)
    {
      return base.MakeCallTovmNumber(device);
    }

    TWS_Constants.EError IGenericMonitor.MakeCall(String device, String ccPhone)
    {
      return base.MakeCall(device, ccPhone);
    }

    TWS_Constants.EError IGenericMonitor.MakeCallWithID(String device, String ccPhone, String id)
    {
      return base.MakeCallWithID(device, ccPhone, id);
    }

    TWS_Constants.EError IGenericMonitor.Bis(String device)
    {
      return base.Bis(device);
    }

    String IGenericMonitor.GetBisNumber(String phone)
    {
      return base.GetBisNumber(phone);
    }

    TWS_Constants.EError IGenericMonitor.InterceptCall(String device, String id)
    {
      return base.InterceptCall(device, id);
    }

    TWS_Constants.EError IGenericMonitor.ReconnectCall(String device, String id)
    {
      return base.ReconnectCall(device, id);
    }

    TWS_Constants.EError IGenericMonitor.ReconnectCallActive(string device)
    {
      return base.ReconnectCallActive(device);
    }

    TWS_Constants.EError IGenericMonitor.RetrieveCall(String device, String id)
    {
      return base.RetrieveCall(device, id);
    }

    TWS_Constants.EError IGenericMonitor.RetrieveCallHeld(string device)
    {
      return base.RetrieveCallHeld(device);
    }

    TWS_Constants.EError IGenericMonitor.RejectOfferingCall(String device, String id)
    {
      return base.RejectOfferingCall(device, id);
    }

    TWS_Constants.EError IGenericMonitor.SingleStepTransfer(String device, String ccPhone, String id1)
    {
      return base.SingleStepTransfer(device, ccPhone, id1);
    }

    TWS_Constants.EError IGenericMonitor.SingleStepTransferActive(string device, string ccPhone)
    {
      return base.SingleStepTransferActive(device, ccPhone);
    }

    TWS_Constants.EError IGenericMonitor.TransferCall(String device, String id1, String phone, String id3)
    {
      return base.TransferCall(device, id1, phone, id3);
    }

    TWS_Constants.EError IGenericMonitor.TransferCallActive(string device)
    {
      return base.TransferCallActive(device);
    }

    TWS_Constants.EError IGenericMonitor.SnapshotDevice(String device)
    {
      return base.SnapshotDevice(device);
    }

    TWS_Constants.EError IGenericMonitor.DivertCallFromQueue(String device, String url, String targetPhone)
    {
      return base.DivertCallFromQueue(device, url, targetPhone);
    }

    /// <summary>
    /// The cookie is the base's out value, handed directly back to the caller. SetForward below
    /// returns its cookie the same way.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.QueryDevice(String device, Int16 queryType, out long cookie)
    {
      return base.QueryDevice(device, queryType, out cookie);
    }

    TWS_Database.CForwardInfo IGenericMonitor.QueryDeviceForwardInfo(String device)
    {
      return base.QueryDeviceForwardInfo(device);
    }

    TWS_Constants.EError IGenericMonitor.SetForward(String device, Int16 forwardType, Int16 forwardTarget, String url, out long cookie)
    {
      return base.SetForward(device, forwardType, forwardTarget, url, out cookie);
    }

    /// <summary>
    /// SetAllForwards returns the base's CForwardInfo object instead of an error code; the internal
    /// and external forward settings go through as given.
    /// </summary>
    TWS_Database.CForwardInfo IGenericMonitor.SetAllForwards(String device, TWS_Database.CForwardInfo forwardAllInternal, TWS_Database.CForwardInfo forwardAllExternal)
    {
      return base.SetAllForwards(device, forwardAllInternal, forwardAllExternal);
    }

    TWS_Constants.EError IGenericMonitor.ForwardUpdate(string device)
    {
      return base.ForwardUpdate(device);
    }

    TWS_Constants.EError IGenericMonitor.SetMessageLight(String device, Boolean msgLight)
    {
      return base.SetMessageLight(device, msgLight);
    }

    /// <summary>
    /// QueryAgentState returns the base's Int32 as is, not an EError, so callers must read it as
    /// the base defines it.
    /// </summary>
    Int32 IGenericMonitor.QueryAgentState(String device)
    {
      return base.QueryAgentState(device);
    }

    String IGenericMonitor.GetDevicevmNumber(string device)
    {
      return base.GetDevicevmNumber(device);
    }

    /// <summary>
    /// Send a message to a user 
    /// </summary>
    /// <param name="messageType">"INFO","WARNING","FATAL"</param>
    void IGenericMonitor.WebClientSendUdpMessage(String device, String senderName, String messageType, String messageText)
    {
      // The message is forwarded unchanged; any check of messageType against the documented values
      // happens in the base, if at all.
      base.WebClientSendUdpMessage(device, senderName, messageType, messageText);
    }
    #endregion

    #region Supervision
    /// <summary>
    /// The supervision forwarders cover DTMF, callback, monitor lifecycle, web CTI sessions,
    /// virtual SIP registration and next-action handling. All follow the same pass-through pattern.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.ActionSendDTMFCallActive(String device, String codeDTMF)
    {
      return base.ActionSendDTMFCallActive(device, codeDTMF);
    }

    TWS_Constants.EError IGenericMonitor.CallbackConnection(String device, String rappelAlphanum)
    {
      return base.CallbackConnection(device, rappelAlphanum);
    }

    TWS_Constants.EError IGenericMonitor.CallbackConnectionActive(string device)
    {
      return base.CallbackConnectionActive(device);
    }

    /// <summary>
    /// StartMonitor, StartMonitorOnly, StartAdminMonitor, StopMonitor and ResetMonitor receive the
    /// device object itself rather than its number. The restore and auto-start code in this class
    /// calls the same base StartAdminMonitor directly with an empty or given link Guid.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.StartMonitor(IGenericDevice device)
    {
      return base.StartMonitor(device);
    }

    TWS_Constants.EError IGenericMonitor.StartMonitorOnly(IGenericDevice device)
    {
      return base.StartMonitorOnly(device);
    }

    TWS_Constants.EError IGenericMonitor.StartAdminMonitor(IGenericDevice device, String pbxLinkGuid)
    {
      return base.StartAdminMonitor(device, pbxLinkGuid);
    }

    TWS_Constants.EError IGenericMonitor.StopMonitor(IGenericDevice device)
    {
      return base.StopMonitor(device);
    }

    TWS_Constants.EError IGenericMonitor.ResetMonitor(IGenericDevice device)
    {
      return base.ResetMonitor(device);
    }

    /// <summary>
    /// The web CTI members come in password and token forms. A second WebStartCTIMonitor overload
    /// further down also carries application and user Guids with failure counters; all of them
    /// forward unchanged.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.WebStartCTIMonitor(String device, String password)
    {
      return base.WebStartCTIMonitor(device, password);
    }

    TWS_Constants.EError IGenericMonitor.WebStartCTIMonitorByToken(String device, String token)
    {
      return base.WebStartCTIMonitorByToken(device, token);
    }

    TWS_Constants.EError IGenericMonitor.WebStopCTIMonitorByToken(String device, String token)
    {
      return base.WebStopCTIMonitorByToken(device, token);
    }

    TWS_Constants.EError IGenericMonitor.WebResetCTIMonitorByToken(String device, String token)
    {
      return base.WebResetCTIMonitorByToken(device, token);
    }

    TWS_Constants.EError IGenericMonitor.WebStopCTIMonitor(String device, String password)
    {
      return base.WebStopCTIMonitor(device, password);
    }

    TWS_Constants.EError IGenericMonitor.WebRegisterVirtualSip(String device, String password)
    {
      return base.WebRegisterVirtualSip(device, password);
    }

    TWS_Constants.EError IGenericMonitor.WebUnRegisterVirtualSip(String device, String password)
    {
      return base.WebUnRegisterVirtualSip(device, password);
    }

    void IGenericMonitor.StartWatchDogCallThread()
    {
      base.StartWatchDogCallThread();
    }

    void IGenericMonitor.addConversationInCallLogQueue(CGenericConnection conn)
    {
      base.addConversationInCallLogQueue(conn);
    }

    /// <summary>
    /// The ref parameters let the base replace the caller's device or connection variable, since
    /// the references are passed straight through.
    /// </summary>
    void IGenericMonitor.addConversationInSpeakerUpdateQueue(ref CGenericDevice device, ref CGenericConnection conn)
    {
      base.addConversationInSpeakerUpdateQueue(ref device, ref conn);
    }

    void IGenericMonitor.addQueueConversationInSpeakerUpdateQueue(ref CGenericDevice device, ref CGenericConnection conn)
    {
      base.addQueueConversationInSpeakerUpdateQueue(ref device, ref conn);
    }

    TWS_Constants.EError IGenericMonitor.SetNextActionCall(String device, String phone, String typePostaction)
    {
      return base.SetNextActionCall(device, phone, typePostaction);
    }

    TWS_Constants.EError IGenericMonitor.SetNextActionCallActive(String device, String phone)
    {
      return base.SetNextActionCallActive(device, phone);
    }

    String IGenericMonitor.GetNextActionCall(String device, String ccPhone)
    {
      return base.GetNextActionCall(device, ccPhone);
    }

    String IGenericMonitor.GetNextActionCallActive(String device)
    {
      return base.GetNextActionCallActive(device);
    }

    TWS_Constants.EError IGenericMonitor.WebStartCTIMonitor(String device, String appGuid, String userGuid, Int32 countFailed, Int32 MaxFailed)
    {
      return base.WebStartCTIMonitor(device, appGuid, userGuid, countFailed, MaxFailed);
    }

    TWS_Constants.EError IGenericMonitor.WebStopVTIMonitor(String device, String appGuid, String userGuid, Int32 forceStop)
    {
      return base.WebStopVTIMonitor(device, appGuid, userGuid, forceStop);
    }

    /// <summary>
    /// StopMonitor has both a device-object and a device-number overload, and both reach the base
    /// under the same name.
    /// </summary>
    TWS_Constants.EError IGenericMonitor.StopMonitor(String device)
    {
      return base.StopMonitor(device);
    }

    TWS_Constants.EError IGenericMonitor.WebResetDeviceMonitor(String device)
    {
      return base.WebResetDeviceMonitor(device);
    }

    /// <summary>
    /// Shutdown through the interface runs only the base shutdown; nothing CMonitor-specific is
    /// added at this point.
    /// </summary>
    void IGenericMonitor.Shutdown()
    {
      base.Shutdown();
    }

    /// <summary>
    /// The device-set members list a device's sets and activate one either by Guid or by name, each
    /// through the base.
    /// </summary>
    CGenericDeviceSet[] IGenericMonitor.getMyDeviceSetList(String device)
    {
      return base.getMyDeviceSetList(device);
    }

    TWS_Constants.EError IGenericMonitor.setMyActiveDeviceSet(String device, String deviceSetGuid)
    {
      return base.setMyActiveDeviceSet(device, deviceSetGuid);
    }

    TWS_Constants.EError IGenericMonitor.setMyActiveDeviceSetByName(String device, String deviceSetName)
    {
      return base.setMyActiveDeviceSetByName(device, deviceSetName);
    }

    /// <summary>
    /// Attribut monitorType.
    /// </summary>
    TWS_Constants.EMonitorType IGenericMonitor.MonitorType
    {
      // The getter and setter read and write the base MonitorType, so the interface and the class
      // always share one value.
      get { return base.MonitorType; }
      set { base.MonitorType = value; }
    }
    #endregion
  }
}
