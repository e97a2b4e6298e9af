// One test a feature of the service: the host's call on the monitor, what the PBX received, what the clients got.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PbxStandIn;
using PopcV3.MODULEPOPC;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.VTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

public class MonitorTests
{
    /// <summary>
    /// Short aliases for the connection states the tests wait for through Rig.Connection. Consulted
    /// is the state a consultation call reaches; Rig.Consulting waits for QueryConference too.
    /// </summary>
    const EConnectionState Connected = EConnectionState.CallState_Connected, Ringing = EConnectionState.CallState_Ringing,
        Held = EConnectionState.OnHold, Consulted = EConnectionState.QueryConference;

    /// <summary>
    /// Drops the first two characters of a connection id. The queries test compares this with
    /// GetActiveCCo().m_ccoId, so the tests take that remainder as the id of the connection's CCo.
    /// The offering test passes it where a CCo id is asked for.
    /// </summary>
    static string Cco(CGenericConnection c) { return c.m_connectionId.Substring(2); }

    /// <summary>
    /// True once the device has no CCo left, polled every 20 ms by Rig.Wait. False if a CCo is
    /// still there after 5 seconds, which makes the Assert.True around it fail.
    /// </summary>
    static bool Released(Rig r, string device) { return Rig.Wait(() => r.Monitor.QueryGenericCCosByDevice(device).Length == 0); }

    [Fact]
    public void Link_ConnectsFramesReconnectsAndIsManaged()
    {
        using Rig r = new Rig();
        Assert.Equal(1, r.Pbx.Connections);
        CProviderInfos state = r.Monitor.GetProvidersState().Single();
        Assert.True(state.Connected);
        Assert.Equal(r.Pbx.Port, state.Port);
        Assert.Equal("[1.1]", state.Site);
        r.Cti("1001");
        r.Pbx.Drop();
        Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "1001", nth: 2));
        // A new site grappe on the live link shows at once: "2.*" is reported as "[2.*]", and a
        // link with no SiteGrappe as "[0.0]".
        r.Monitor.UpdatePbxLinkProperties(new CPbxLink { Guid = "link1", Ip = "127.0.0.1", Port = r.Pbx.Port, SiteGrappe = "2.*" });
        Assert.Equal("[2.*]", r.Monitor.GetProvidersState().Single().Site);
        r.Monitor.UpdatePbxLinkProperties(new CPbxLink { Guid = "link1", Ip = "127.0.0.1", Port = r.Pbx.Port });
        Assert.Equal("[0.0]", r.Monitor.GetProvidersState().Single().Site);
        r.Monitor.StopOneProvider("link1");
        Assert.True(Rig.Wait(() => r.Pbx.Connections == 0));
        Assert.False(r.Monitor.GetProvidersState().Single().Connected);
        r.Monitor.RemoveOneProvider("link1");
        Assert.Empty(r.Monitor.GetProvidersState());
    }

    [Fact]
    public void Audit_AnsweredKeepsTheLinkSiteMessagesAndSilenceRestartsIt()
    {
        using Rig r = new Rig(parameters: new (string, object)[] { ("TWS_VTIXML-Audit", 100), ("TWS_VTIXML-AuditLost", 2) });
        // A sixth ServiceAudit while the log still shows one "link connected" line means answered
        // audits keep the same link up rather than restarting it.
        Assert.NotNull(r.Pdu("ServiceAudit", nth: 6));
        Assert.Equal(1, r.PbxLog.Count(l => l == "PBX: link connected"));
        Device d = r.Cti("1001");
        // Taking the site out must reach the device as SERVER_ERROR_TCP_FAILURE; putting it back
        // must bring a second ServiceCx for 1001.
        r.Pbx.Command("siteout 1");
        Assert.True(Rig.Wait(() => d.m_LastError == EServerError.SERVER_ERROR_TCP_FAILURE));
        r.Pbx.Command("sitein 1");
        Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "1001", nth: 2));
        r.Pbx.Command("audit off");
        Assert.True(Rig.Wait(() => r.PbxLog.Count(l => l == "PBX: link connected") >= 2));
    }

    [Fact]
    public void CtiMonitor_ServiceCxAnswerSetsTheDeviceAndStopSendsServiceLib()
    {
        using Rig r = new Rig(pbx: new PbxServer { Site = 4, Cluster = 2, VmNumber = "8123", MonitoredSet = 7 });
        Device d = r.Cti("1001");
        Assert.Equal("1001", r.Pdu("ServiceCx").Device);
        Assert.Equal((4, 2, "8123", 107, "link1"), (d.m_Site, d.m_Cluster, d.m_vmNumber, d.m_monitorSet, d.m_provider.m_Id));
        // Stopping the monitor sends ServiceLib and leaves m_LastError at eLogIn; the same Device
        // object can then be started again.
        Assert.Equal(EError.NOERROR, r.M.StopMonitor(d));
        Assert.Equal("1001", r.Pdu("ServiceLib").Device);
        Assert.True(Rig.Wait(() => d.m_LastError == EServerError.eLogIn));
        // With no match, nth counts ServiceCx PDUs of every device. After the first one from Cti,
        // the 2nd and 3rd are those sent by StartAdminMonitor and StartMonitor.
        Assert.Equal(EError.NOERROR, r.M.StartAdminMonitor(d, ""));
        Assert.NotNull(r.Pdu("ServiceCx", nth: 2));
        Assert.Equal(EError.NOERROR, r.M.StartMonitor(d));
        Assert.NotNull(r.Pdu("ServiceCx", nth: 3));
    }

    [Fact]
    public void Softphone_ServiceCxCarriesTheMediaAddressAndCodecs()
    {
        using Rig r = new Rig();
        // The softphone start puts the given media address and port into the ServiceCx text, which
        // is expected to read "codecs 3" for "G711A".
        Assert.Equal(EError.NOERROR, r.Monitor.WebStartVoipMonitor("TWS-CAL", "1002", "127.0.0.1", 40000, "G711A", 20));
        Assert.Contains("media 127.0.0.1:40000 codecs 3", r.Pdu("ServiceCx", p => p.Device == "1002").Text);
        // Ready waits for the PreTelCom answer, after which the device is typed XTD, not as a CTI
        // station.
        Assert.Equal(EServiceDeviceType.XTD, r.Ready("1002").m_DeviceType);
        // Restoring a monitored softphone resends its ServiceCx; a number never monitored gets
        // ERROR_UNKNOWN_DEVICE.
        Assert.Equal(EError.NOERROR, r.Monitor.RestoreSoftphoneMonitor("1002"));
        Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "1002", nth: 2));
        Assert.Equal(EError.NOERROR, r.Monitor.StartVoipMonitor("TWS-CAL", "1003", "127.0.0.1", 40002, "G711A", 20));
        Assert.Contains("media 127.0.0.1:40002", r.Pdu("ServiceCx", p => p.Device == "1003").Text);
        Assert.Equal(EError.NOERROR, r.Monitor.WebStopVoipMonitor("TWS-CAL", "1002"));
        Assert.Equal(EError.ERROR_UNKNOWN_DEVICE, r.Monitor.RestoreSoftphoneMonitor("1999"));
    }

    [Fact]
    public void CallEvents_TelComsBecomeConnectionsCCosAndSupervisionEvents()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        CGenericConnection c = r.Incoming("1001", "5555");
        Assert.Equal(EConnectionDirection.eIncoming, c.m_connectionDirection);
        Assert.NotNull(r.Event(EEventType.EVENT_CCOS, e => ((CGenericCCo[])e.Data).Any(x => x.m_ccoState == ECCoState.CCoState_Offering)));
        // On hang-up the client gets a connection event in CallState_Null and a connection event
        // with null Data, and the device ends with no CCo.
        r.Pbx.Command("hangup 1001");
        Assert.NotNull(r.Event(EEventType.EVENT_CONNECTION, e => e.Data is CGenericConnection x && x.m_currentState == EConnectionState.CallState_Null));
        Assert.NotNull(r.Event(EEventType.EVENT_CONNECTION, e => e.Data == null));
        Assert.True(Released(r, "1001"));
        TelComArgument connecting = new TelComArgument();
        connecting.refCCO().SetValue(90);
        connecting.telComType().SetValue((int)ETelComMessageTypes.TelComDestroy);
        connecting.telComStatus().SetValue((int)ETelComValues.ActiveTelCom);
        connecting.directoryNumber().internalNumber().SetValue(Encoding.ASCII.GetBytes("1001"));
        connecting.com1().comCall().remoteUser().identity().directoryNumber().internalNumber().SetValue(Encoding.ASCII.GetBytes("6000"));
        r.Pbx.SendRaw(null, r.Pbx.Frame(connecting, telComValue_object.operationCode));
        Assert.NotNull(r.Connection("1001", EConnectionState.CallState_Initiated, "6000"));
        // Supervision start and stop each raise EVENT_SUPERVISION. The stop event must name the
        // same connection id as the start and be in CallState_Null.
        r.Pbx.Command("supervise 1001 1003 start");
        CGenericConnection supervised = ((CGenericConnectionSupervision)r.Event(EEventType.EVENT_SUPERVISION).Data).m_connection;
        Assert.Equal("1003", supervised.m_deviceNumber);
        r.Pbx.Command("supervise 1001 1003 stop");
        Assert.NotNull(r.Event(EEventType.EVENT_SUPERVISION, e => e.Data is CGenericConnectionSupervision stop
            && stop.m_connection.m_connectionId == supervised.m_connectionId && stop.m_connection.m_currentState == EConnectionState.CallState_Null));
    }

    [Fact]
    public void MakeCall_SendsThePreTelComAndTheCallConnects()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        r.Cti("1002");
        // MakeCall sends no TelCom but a PreTelCom naming the device, the MakeCall action and the
        // dialled number. Each r.Pdu call waits on its own and returns the same first PreTelCom.
        r.Outgoing("1001", "2002");
        Assert.Equal(("1001", "MakeCall", "2002"), (r.Pdu("PreTelCom").Device, r.Pdu("PreTelCom").Action, r.Pdu("PreTelCom").Number));
        // Calling voicemail from 1002 must end with 1002 connected to 8000.
        Assert.Equal(EError.NOERROR, r.M.MakeCallTovmNumber("1002"));
        Assert.NotNull(r.Connection("1002", Connected, "8000"));
        Assert.Equal(EError.CTI_NOT_IMPLEMENTED, r.M.MakeCallWithID("1001", "2002", "id"));
        r.Cti("1003");
        r.Pbx.Stop();
        Assert.True(Rig.Wait(() => ((CProvider)r.Device("1003").m_provider).m_Status != EProviderStatus.Connected));
        Assert.Equal(EError.CTI_CONNECTION_FAIL, r.M.MakeCall("1003", "2003"));
    }

    [Fact]
    public void Answer_ByIdQueuedAndAutomaticallyFromANumber()
    {
        using Rig r = new Rig();
        foreach (string d in new[] { "1001", "1002", "1003" }) r.Cti(d);
        CGenericConnection c = r.Incoming("1001", "5555");
        // Answering by connection id sends a TelCom whose special keys are exactly {38}.
        Assert.Equal(EError.NOERROR, r.M.AnswerCall("1001", c.m_connectionId));
        Assert.Equal(new long[] { 38 }, r.Pdu("TelCom", p => p.Device == "1001").SpecialKeys);
        Assert.NotNull(r.Connection("1001", Connected, "5555"));
        r.Incoming("1002", "6666");
        // The queued variant takes no connection id and answers the ringing call of 1002.
        Assert.Equal(EError.NOERROR, r.M.AnswerCallQueued("1002"));
        Assert.NotNull(r.Connection("1002", Connected, "6666"));
        // Auto answer is armed before the call exists. The call from 7777 then has to reach
        // Connected without the test answering it.
        Assert.Equal(EError.NOERROR, r.M.AutoAnswerCallFrom("1003", "7777"));
        r.Pbx.Command("call 1003 7777");
        Assert.NotNull(r.Connection("1003", Connected, "7777"));
        r.Cti("1004");
        // This hand-built offering for 1004 from 8888 lists action 41 in its actionCallList.
        // Answering it must send FacTel {41} instead of the special key {38} seen for 1001, so the
        // answer follows the action the PBX offered.
        TelComArgument t = new TelComArgument();
        t.refCCO().SetValue(90);
        t.telComType().SetValue((int)ETelComMessageTypes.TelComEstablish);
        t.telComStatus().SetValue((int)ETelComValues.OfferingTelCom);
        t.directoryNumber().internalNumber().SetValue(Encoding.ASCII.GetBytes("1004"));
        t.com1().comCall().status().SetValue((int)ESatusChoice.offered);
        t.com1().comCall().remoteUser().identity().directoryNumber().internalNumber().SetValue(Encoding.ASCII.GetBytes("8888"));
        ActionChoiceSeqOf32._element_ answer = t.com1().comCall().actionCallList().action_FacTel().NewElement();
        answer.SetValue(41);
        t.com1().comCall().actionCallList().action_FacTel().Add(answer);
        r.Pbx.SendRaw(null, r.Pbx.Frame(t, telComValue_object.operationCode));
        Assert.Equal(EError.NOERROR, r.M.AnswerCall("1004", r.Connection("1004", Ringing, "8888").m_connectionId));
        Assert.Equal(new long[] { 41 }, r.Pdu("TelCom", p => p.Device == "1004").FacTel);
    }

    [Fact]
    public void ClearAndTransferByHangingUp()
    {
        using Rig r = new Rig();
        foreach (string d in new[] { "1001", "1002", "1003", "1004" }) r.Cti(d);
        CGenericConnection c = r.Outgoing("1001", "2001");
        // Clearing by connection id sends special keys {100}; both clear calls must leave the
        // device with no CCo.
        Assert.Equal(EError.NOERROR, r.M.ClearConnection("1001", c.m_connectionId));
        Assert.Equal(new long[] { 100 }, r.Pdu("TelCom", p => p.Device == "1001").SpecialKeys);
        Assert.True(Released(r, "1001"));
        r.Outgoing("1002", "2002");
        Assert.Equal(EError.NOERROR, r.M.ClearConnectionActive("1002"));
        Assert.True(Released(r, "1002"));
        var (held, consult) = r.Consulting("1003", "2003", "3003");
        Assert.Equal(EError.NOERROR, r.M.TransferCall("1003", consult.m_connectionId, "", held.m_connectionId));
        r.Outgoing("1004", "2004");
        r.M.ConsultationCallActive("1004", "3004");
        Assert.NotNull(r.Connection("1004", Consulted, "3004"));
        Assert.Equal(EError.NOERROR, r.M.TransferCallActive("1004"));
        Assert.True(Rig.Wait(() => r.PbxLog.Count(l => l.EndsWith(" transferred")) == 2));
        Assert.True(Released(r, "1004"));
    }

    [Fact]
    public void HoldRetrieveReconnectAlternate()
    {
        using Rig r = new Rig();
        foreach (string d in new[] { "1001", "1002", "1003", "1004", "1005", "1006" }) r.Cti(d);
        CGenericConnection c = r.Outgoing("1001", "2001");
        // Outgoing sends only a PreTelCom, so 1001's first TelCom is the hold and nth 2 is the
        // retrieve, whose special keys must be {Flash}.
        Assert.Equal(EError.NOERROR, r.M.HoldCall("1001", c.m_connectionId));
        Assert.NotNull(r.Connection("1001", Held));
        Assert.Equal(EError.NOERROR, r.M.RetrieveCall("1001", c.m_connectionId));
        Assert.Equal(new long[] { (long)VTIConst.ActionSpecialKeys.Flash }, r.Pdu("TelCom", p => p.Device == "1001", nth: 2).SpecialKeys);
        Assert.NotNull(r.Connection("1001", Connected));
        r.Outgoing("1002", "2002");
        Assert.Equal(EError.NOERROR, r.M.HoldCallActive("1002"));
        Assert.NotNull(r.Connection("1002", Held));
        Assert.Equal(EError.NOERROR, r.M.RetrieveCallHeld("1002"));
        Assert.NotNull(r.Connection("1002", Connected));
        c = r.Outgoing("1003", "2003");
        r.M.HoldCall("1003", c.m_connectionId);
        Assert.NotNull(r.Connection("1003", Held));
        Assert.Equal(EError.NOERROR, r.M.ReconnectCall("1003", c.m_connectionId));
        // Reconnecting a held call sends FacTel {0} as 1003's second TelCom; the hold was its
        // first.
        Assert.Equal(new long[] { 0 }, r.Pdu("TelCom", p => p.Device == "1003", nth: 2).FacTel);
        Assert.NotNull(r.Connection("1003", Connected));
        r.Outgoing("1004", "2004");
        r.M.HoldCallActive("1004");
        Assert.NotNull(r.Connection("1004", Held));
        Assert.Equal(EError.NOERROR, r.M.ReconnectCallActive("1004"));
        Assert.NotNull(r.Connection("1004", Connected));
        // 1005 uses the explicit connection ids, 1006 the active variant. The consultation sent
        // the first TelCom, so nth 2 is the alternate with FacTel {2}. Afterwards 3005 is held and
        // 2005 is connected again.
        foreach (string d in new[] { "1005", "1006" })
        {
            (c, CGenericConnection consult) = r.Consulting(d, "2005", "3005");
            Assert.Equal(EError.NOERROR, d == "1005" ? r.M.AlternateCall(d, c.m_connectionId, "", consult.m_connectionId) : r.M.AlternateCallActive(d));
            Assert.Equal(new long[] { 2 }, r.Pdu("TelCom", p => p.Device == d, nth: 2).FacTel);
            Assert.NotNull(r.Connection(d, Held, "3005"));
            Assert.NotNull(r.Connection(d, Connected, "2005"));
        }
    }

    [Fact]
    public void Consultation_HoldsTheCallAndCallsTheNumber()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        r.Cti("1002");
        CGenericConnection c = r.Outgoing("1001", "2001");
        // The consultation TelCom names MakeConsultCall and 3001 with FacTel {27}. The new call is
        // then in QueryConference and the original call to 2001 is held.
        Assert.Equal(EError.NOERROR, r.M.ConsultationCall("1001", c.m_connectionId, "3001"));
        PbxPdu sent = r.Pdu("TelCom", p => p.Device == "1001");
        Assert.Equal(("MakeConsultCall", "3001"), (sent.Action, sent.Number));
        Assert.Equal(new long[] { 27 }, sent.FacTel);
        Assert.NotNull(r.Connection("1001", Consulted, "3001"));
        Assert.NotNull(r.Connection("1001", Held, "2001"));
        r.Outgoing("1002", "2002");
        Assert.Equal(EError.NOERROR, r.M.ConsultationCallActive("1002", "3002"));
        Assert.NotNull(r.Connection("1002", Consulted, "3002"));
    }

    [Fact]
    public void SingleStepTransferAndMake2CallTransfer()
    {
        using Rig r = new Rig();
        foreach (string d in new[] { "1001", "1002", "1003" }) r.Cti(d);
        CGenericConnection c = r.Outgoing("1001", "2001");
        // Single step transfer sends a TelCom with the BlindTransfer action and the target, then
        // the device has no CCo.
        Assert.Equal(EError.NOERROR, r.M.SingleStepTransfer("1001", "4001", c.m_connectionId));
        Assert.Equal(("BlindTransfer", "4001"), (r.Pdu("TelCom", p => p.Device == "1001").Action, r.Pdu("TelCom", p => p.Device == "1001").Number));
        Assert.True(Released(r, "1001"));
        r.Outgoing("1002", "2002");
        Assert.Equal(EError.NOERROR, r.M.SingleStepTransferActive("1002", "4002"));
        Assert.Equal("4002", r.Pdu("TelCom", p => p.Device == "1002").Number);
        // Make2CallTransfer returns an int. It is 0 for 1003, after a PreTelCom to 2003 and a
        // BlindTransfer TelCom to 4003, and -1 for the unmonitored 1999.
        Assert.Equal(0, r.Monitor.Make2CallTransfer("1003", "2003", "4003"));
        Assert.Equal("2003", r.Pdu("PreTelCom", p => p.Device == "1003").Number);
        Assert.Equal(("BlindTransfer", "4003"), (r.Pdu("TelCom", p => p.Device == "1003").Action, r.Pdu("TelCom", p => p.Device == "1003").Number));
        Assert.Equal(-1, r.Monitor.Make2CallTransfer("1999", "2003", "4003"));
    }

    [Fact]
    public void Conference_OfTheTwoCallsOfOneCCo()
    {
        using Rig r = new Rig();
        foreach (string d in new[] { "1001", "1002", "1003" }) r.Cti(d);
        foreach (string d in new[] { "1001", "1002" })
        {
            // After consulting 3001 from a call to 2001, the conference is the device's second
            // TelCom and carries FacTel {3}. Both connections then have to be Connected.
            var (c, consult) = r.Consulting(d, "2001", "3001");
            Assert.Equal(EError.NOERROR, d == "1001" ? r.M.ConferenceCall(d, c.m_connectionId, "", consult.m_connectionId) : r.M.ConferenceCallActive(d));
            Assert.Equal(new long[] { 3 }, r.Pdu("TelCom", p => p.Device == d, nth: 2).FacTel);
            Assert.NotNull(r.Connection(d, Connected, "3001"));
            Assert.NotNull(r.Connection(d, Connected, "2001"));
        }
        // Here the two connections come from an outgoing and a separate incoming call.
        // ConferenceCall still returns NoError, and Count, which does not wait, must find no
        // TelCom for 1003.
        CGenericConnection first = r.Outgoing("1003", "2003"), second = r.Incoming("1003", "5003");
        Assert.Equal(EError.NoError, r.M.ConferenceCall("1003", first.m_connectionId, "", second.m_connectionId));
        Assert.Equal(0, r.Count("TelCom", p => p.Device == "1003"));
    }

    [Fact]
    public void DivertAndIntercept()
    {
        using Rig r = new Rig();
        foreach (string d in new[] { "1001", "1002", "1003", "1004", "1005" }) r.Cti(d);
        CGenericConnection c = r.Incoming("1001", "5001");
        // Four redirect variants: by connection id, active, queued, and from queue with an id.
        Assert.Equal(EError.NOERROR, r.M.DivertCall("1001", c.m_connectionId, "4001"));
        r.Incoming("1002", "5002");
        Assert.Equal(EError.NOERROR, r.M.DivertCallActive("1002", "4002"));
        r.Incoming("1003", "5003");
        Assert.Equal(EError.NOERROR, r.M.DivertCallQueued("1003", "4003"));
        c = r.Incoming("1004", "5004");
        Assert.Equal(EError.NOERROR, r.M.DivertCallFromQueue("1004", c.m_connectionId, "4004"));
        // Each divert sends Redirect to "400" plus the device's last digit ("1003" gives "4003"),
        // and the device ends with no CCo.
        foreach (string d in new[] { "1001", "1002", "1003", "1004" })
        {
            PbxPdu sent = r.Pdu("TelCom", p => p.Device == d);
            Assert.Equal(("Redirect", "400" + d[3]), (sent.Action, sent.Number));
            Assert.True(Released(r, d));
        }
        r.Incoming("1001", "3008");
        // Intercepting 1001's ringing call sends a PreTelCom with the Intercept action naming
        // 1001. 1005 must then be connected to the caller 3008, its first connection event must
        // have reason None, and 1001 loses the call.
        Assert.Equal(EError.NOERROR, r.M.InterceptCall("1005", "1001"));
        Assert.Equal(("Intercept", "1001"), (r.Pdu("PreTelCom").Action, r.Pdu("PreTelCom").Number));
        Assert.NotNull(r.Connection("1005", Connected, "3008"));
        Assert.Equal(EStateReason.None, ((CGenericConnection)r.Event(EEventType.EVENT_CONNECTION, e => e.Device == "1005").Data).m_currentReason);
        Assert.True(Released(r, "1001"));
    }

    [Fact]
    public void IntrudeAndCallbackOnARingingCall()
    {
        using Rig r = new Rig(pbx: new PbxServer { AnswerDelayMs = -1 });
        foreach (string d in new[] { "1001", "1002", "1003", "1004" })
        {
            r.Cti(d);
            // Plain MakeCall is used because Rig.Outgoing waits for Connected.
            r.M.MakeCall(d, "2001");
        }
        CGenericConnection c = r.Connection("1001", Ringing);
        // Intrude is tried by connection id on 1001 and active on 1002; callback likewise on 1003
        // and 1004.
        Assert.Equal(EError.NOERROR, r.M.IntrudeConnection("1001", c.m_connectionId));
        Assert.NotNull(r.Connection("1002", Ringing));
        Assert.Equal(EError.NOERROR, r.M.IntrudeConnectionActive("1002"));
        c = r.Connection("1003", Ringing);
        Assert.Equal(EError.NOERROR, r.M.CallbackConnection("1003", c.m_connectionId));
        Assert.NotNull(r.Connection("1004", Ringing));
        Assert.Equal(EError.NOERROR, r.M.CallbackConnectionActive("1004"));
        // Intrude sends FacTel {11} and the device becomes Connected; callback sends FacTel {12}
        // and the device's call is released.
        foreach (string d in new[] { "1001", "1002" })
        {
            Assert.Equal(new long[] { 11 }, r.Pdu("TelCom", p => p.Device == d).FacTel);
            Assert.NotNull(r.Connection(d, Connected));
        }
        foreach (string d in new[] { "1003", "1004" })
        {
            Assert.Equal(new long[] { 12 }, r.Pdu("TelCom", p => p.Device == d).FacTel);
            Assert.True(Released(r, d));
        }
    }

    [Fact]
    public void Offering_AcceptRejectForwardAndTheAutomaticAnswer()
    {
        using Rig r = new Rig();
        // All three softphones are monitored before Ready is awaited for each.
        foreach (string d in new[] { "1002", "1003", "1004" })
            r.Monitor.WebStartVoipMonitor("TWS-MSR", d, "127.0.0.1", 40000, "G711A", 20);
        foreach (string d in new[] { "1002", "1003", "1004" }) r.Ready(d);
        // Each offer must reach Ringing from 6666 before the next is sent; Cco takes the CCo id
        // from that connection.
        string[] ccos = new[] { "1002", "1003", "1004" }.Select(d =>
        {
            r.Pbx.Command("offer " + d + " 6666");
            return Cco(r.Connection(d, Ringing, "6666"));
        }).ToArray();
        // Accept sends FacTel {39}. Reject sends {40} and releases the call. Accepting with
        // forward info sends Forward to 4004.
        Assert.Equal(EError.NOERROR, r.M.AcceptOfferingCall("1002", ccos[0]));
        Assert.Equal(EError.NOERROR, r.M.RejectOfferingCall("1003", ccos[1]));
        Assert.Equal(EError.NOERROR, r.M.AcceptOfferingCallWithForwardInfo("1004", ccos[2], "4004", 0));
        Assert.Equal(new long[] { 39 }, r.Pdu("TelCom", p => p.Device == "1002").FacTel);
        Assert.Equal(new long[] { 40 }, r.Pdu("TelCom", p => p.Device == "1003").FacTel);
        Assert.Equal(("Forward", "4004"), (r.Pdu("TelCom", p => p.Device == "1004").Action, r.Pdu("TelCom", p => p.Device == "1004").Number));
        Assert.True(Released(r, "1003"));
        // A CTI station gets FacTel {39} for its offered call without the test accepting it.
        r.Cti("1001");
        r.Pbx.Command("offer 1001 7777");
        Assert.Equal(new long[] { 39 }, r.Pdu("TelCom", p => p.Device == "1001").FacTel);
    }

    [Fact]
    public void Forwards_SetAndUsedByTheOffering()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        // An immediate forward to 4001 is stored on the device. An offered call then draws a
        // Forward TelCom to 4001 whose text carries "mode 3 delay 0".
        Assert.Equal(EError.NOERROR, r.M.SetForward("1001", 0, 0, "4001", out long cookie));
        Assert.Equal("4001", r.M.QueryDeviceForwardInfo("1001").Imm);
        r.Pbx.Command("offer 1001 5555");
        PbxPdu sent = r.Pdu("TelCom", p => p.Device == "1001");
        Assert.Equal(("Forward", "4001"), (sent.Action, sent.Number));
        Assert.Contains("mode 3 delay 0", sent.Text);
        // The result has an empty Imm beside the second argument's Busy and NoAns, so Imm "x" of
        // the first argument is not in it.
        CForwardInfo all = r.M.SetAllForwards("1001", new CForwardInfo { Imm = "x" }, new CForwardInfo { Busy = "4002", NoAns = "4003" });
        Assert.Equal(("", "4002", "4003"), (all.Imm, all.Busy, all.NoAns));
    }

    [Fact]
    public void Dtmf_SentOnTheActiveCall()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        r.Outgoing("1001", "2001");
        // Digits map to their value, A to D to 10 to 13, # to 14 and * to 15: "0189ABCD#*" gives
        // {0,1,8,9,10,11,12,13,14,15}.
        Assert.Equal(EError.NOERROR, r.M.ActionSendDTMFCallActive("1001", "0189ABCD#*"));
        Assert.Equal(new byte[] { 0, 1, 8, 9, 10, 11, 12, 13, 14, 15 }, r.Pdu("TelCom", p => p.Dtmf != null).Dtmf);
        // Hyphens and spaces add no byte: "12-34 5" gives {1,2,3,4,5} in the second DTMF TelCom.
        r.M.ActionSendDTMFCallActive("1001", "12-34 5");
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, r.Pdu("TelCom", p => p.Dtmf != null, nth: 2).Dtmf);
        // A 70000-digit string is refused with TECHNICAL.
        Assert.Equal(EError.TECHNICAL, r.M.ActionSendDTMFCallActive("1001", new string('1', 70000)));
    }

    [Fact]
    public void VoiceOrders_RtpMediaDtmfToPlayDtmfEventAndTheirXml()
    {
        using Rig r = new Rig();
        r.Monitor.WebStartVoipMonitor("TWS-CAL", "1002", "127.0.0.1", 40000, "G711A", 20);
        Device d = r.Ready("1002");
        r.Pbx.Command("rtp 1002 127.0.0.1 5000");
        CGenericRTPEvent rtp = (CGenericRTPEvent)r.Event(EEventType.EVENT_RTP).Data;
        Assert.Equal(("127.0.0.1", 5000, 5001, 20, 8), (rtp.m_distantNetwork, rtp.m_distantRTPTsapId, rtp.m_distantRTCPTsapId, rtp.m_framesNumber, rtp.m_rtpPayloadType));
        Assert.Contains("<distantRTPTsapId>5000</distantRTPTsapId>", (string)r.Event(EEventType.EVENT_VOICE_ORDER).Data);
        // Tones to play and detected tones arrive as separate events holding the digits as sent.
        // The device's DTMF voice order XML then holds the last detected "9D".
        r.Pbx.Command("dtmfplay 1002 12AB");
        Assert.Equal("12AB", ((CGenericDTMFToPlay)r.Event(EEventType.EVENT_DTMF_TO_PLAY).Data).dtmfEvent);
        r.Pbx.Command("dtmfevent 1002 9D");
        Assert.Equal("9D", ((CGenericDTMFEvent)r.Event(EEventType.EVENT_DTMF).Data).dtmfEvent);
        Assert.Contains("<value>9D</value>", d.getXMLVoiceOrderDTMFEvent("TWS"));
    }

    [Fact]
    public void ServerFacilities_VoicemailForwardAndAgentGroup()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        // Voicemail count, forward change and agent group arrive as notification, forward and
        // agent events. The agent value 2 can also be read back with QueryAgentState.
        r.Pbx.Command("mwi 1001 3");
        Assert.Equal("3", ((CNotification)r.Event(EEventType.EVENT_NOTIFICATION).Data).Summary);
        r.Pbx.Command("forward 1001 4001");
        Assert.NotNull(r.Event(EEventType.EVENT_FORWARD));
        r.Pbx.Command("agent 1001 2");
        Assert.Equal(2, r.Event(EEventType.EVENT_AGENT).Data);
        Assert.Equal(2, r.M.QueryAgentState("1001"));
    }

    [Fact]
    public void Queries_DevicesActiveCallsCCosAndDeviceSets()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        CGenericConnection c = r.Outgoing("1001", "2001");
        // The range "1000" to "1010" holds only 1001, reported with site and cluster 1, the link
        // address as provider and its one CCo.
        CDeviceInfos info = r.Monitor.GetDevicesState("1000", "1010").Single();
        Assert.Equal(("1001", 1, 1, "127.0.0.1", 1), (info.Device, info.Site, info.Cluster, info.Provider, info.Ccos));
        r.Cti("1060");
        Assert.Equal(new[] { "1001" }, r.Monitor.GetDevicesState("1000", "9999").Select(i => i.Device));
        Assert.Equal(Cco(c), r.Monitor.GetActiveCCo("1001").m_ccoId);
        Assert.Equal(c.m_connectionId, r.Monitor.GetActiveConnection("1001").m_connectionId);
        Assert.Single(r.Monitor.QueryGenericCCosByDevice("1001"));
        // The device belongs to one device set, named "CTI", and QueryDevice answers CTI_OK.
        Assert.Equal("CTI", r.M.getMyDeviceSetList("1001").Single().Name);
        Assert.Equal(EError.CTI_OK, r.M.QueryDevice("1001", 0, out long cookie));
        // ResetAllConnections leaves the device with no CCo, the live call to 2001 included.
        r.Monitor.ResetAllConnections();
        Assert.Empty(r.Monitor.QueryGenericCCosByDevice("1001"));
    }

    [Fact]
    public void SavedDevicesAreMonitoredAgainOnARestoringStart()
    {
        // Both rigs use domain "saved", the name found in the expected file. The first rig is
        // disposed before the check, so the monitor has shut down and the file must already exist.
        string file = AppDomain.CurrentDomain.BaseDirectory + "TWS_VTIXMLServices_saved.ser";
        using (Rig first = new Rig(domain: "saved"))
        {
            first.Cti("1001");
            first.Monitor.SaveMonitoredDevice();
        }
        Assert.True(File.Exists(file));
        using Rig second = new Rig(restore: true, domain: "saved");
        Assert.NotNull(second.Pdu("ServiceCx", p => p.Device == "1001"));
        Assert.Equal(EServiceDeviceType.SERVICE_DEVICE_TYPE_VTIXML_SIP, second.Device("1001").m_DeviceType);
        File.Delete(file);
    }

    [Fact]
    public void PduTracesRawPduTraceAndSysLog()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        // Traces go to a Trace folder in the base directory. The PDU trace file name is the domain
        // name, "_PduTraces.", the day of the month and ".txt", so domain "test3" on day 9 gives
        // "test3_PduTraces.9.txt".
        string dir = AppDomain.CurrentDomain.BaseDirectory + "Trace\\";
        r.Monitor.TWS_StartPduTrace("1001");
        r.Outgoing("1001", "2001");
        r.Monitor.TWS_StopPduTrace();
        string trace = File.ReadAllText(dir + r.Domain.Name + "_PduTraces." + DateTime.Now.Day + ".txt");
        Assert.Contains("Device: 1001 InOut: Out", trace);
        Assert.Contains("\"2001\"", trace);
        // With the raw trace on, the seven bytes sent must produce PDU_00000000.txt holding
        // exactly the two trailing 0xFF bytes.
        r.Monitor.TWS_StartRawPduTrace();
        r.Pbx.SendRaw(null, new byte[] { 3, 0, 0, 7, 0xE8, 0xFF, 0xFF });
        Assert.True(Rig.Wait(() => File.Exists(dir + "PDU_00000000.txt") && File.ReadAllBytes(dir + "PDU_00000000.txt").SequenceEqual(new byte[] { 0xFF, 0xFF })));
        r.Monitor.TWS_StopRawPduTrace();
        using UdpClient syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        syslog.Client.ReceiveTimeout = 5000;
        r.Monitor.StartSysLog("127.0.0.1:" + ((IPEndPoint)syslog.Client.LocalEndPoint).Port);
        // The hold only makes the monitor log something; the first datagram must contain
        // "VTIXML_provider".
        r.M.HoldCallActive("1001");
        IPEndPoint from = null;
        Assert.Contains("VTIXML_provider", Encoding.ASCII.GetString(syslog.Receive(ref from)));
        r.Monitor.StopSysLog();
    }

    [Fact]
    public void AutoStartOfTheDatabaseUsersAndConfigChanges()
    {
        // A user of domain "auto" with one VTIXML device, 3001, is added to the shared database
        // before the Rig so the start can find it.
        CContext.Database.Add(new CContact { Guid = "user1", IsUser = true, DomainGuid = "auto", Devices = { new CDevice { Number = "3001", Protocole = EProtocol.PROTOCOL_VTIXML } } });
        try
        {
            using Rig r = new Rig(domain: "auto", parameters: new (string, object)[] { ("TWS_VTIXML-AutoStartMonitor", true) });
            // With AutoStartMonitor set, Start alone sends the ServiceCx for 3001; the explicit
            // call for user1 sends a second.
            Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "3001"));
            r.Monitor.AutoStartMonitor("3001", "user1");
            Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "3001", nth: 2));
            // The two config change notices plus AutoStartAllDevices must bring a third ServiceCx
            // for 3001.
            r.Monitor.DoOnConfigChange("tws_users.config.xml");
            r.Monitor.DoOnConfigChange("tws_autostartdevices.config.xml");
            r.Monitor.AutoStartAllDevices();
            Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "3001", nth: 3));
        }
        finally
        {
            // The database is cleared even when an assertion fails, so the contact does not reach
            // later tests.
            CContext.Database.Clear();
        }
    }
}
