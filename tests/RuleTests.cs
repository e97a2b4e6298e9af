// The rules, branches and error paths the features rest on.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using PbxStandIn;
using PopcV3.MODULEPOPC;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.VTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

/// <summary>
/// Rule tests each build their own Rig, which is disposed at the end of the test, so they share no
/// device or call state. The one exception is the static CContext.Database, which the provider test
/// fills and must clear again.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Short names for the two call states the tests match on, so that assertions stay readable.
    /// </summary>
    const EConnectionState Connected = EConnectionState.CallState_Connected, Ringing = EConnectionState.CallState_Ringing;

    [Fact]
    public void DoubleClick_TheSameActionTooSoonIsRefused()
    {
        using Rig r = new Rig();
        // The device must be under CTI monitoring before any call action is accepted.
        r.Cti("1001");
        Assert.Equal(EError.NOERROR, r.M.MakeCall("1001", "2001"));
        // A second MakeCall from the same device right after the first is refused, even though it
        // targets another number.
        Assert.Equal(EError.CTI_BAD_TIMING, r.M.MakeCall("1001", "2002"));
        Assert.NotNull(r.Connection("1001", Connected, "2001"));
        // HoldCallActive is a different action, so it goes through although it follows MakeCall at
        // once; the guard works per action.
        Assert.Equal(EError.NOERROR, r.M.HoldCallActive("1001"));
        // Only one PreTelCom is counted, so the refused MakeCall sent nothing to the PBX.
        Assert.Equal(1, r.Count("PreTelCom"));
        // After waiting 1100 ms, the same action from the same device is accepted again.
        Thread.Sleep(1100);
        Assert.Equal(EError.NOERROR, r.M.MakeCall("1001", "2003"));
        Assert.Equal("2003", r.Pdu("PreTelCom", nth: 2).Number);
        r.Cti("1002");
        string call = r.Incoming("1002", "5555").m_connectionId;
        Assert.Equal(EError.NOERROR, r.M.AnswerCall("1002", call));
        // Answering the same call a second time within the window is refused just like a repeated
        // MakeCall.
        Assert.Equal(EError.CTI_BAD_TIMING, r.M.AnswerCall("1002", call));
        r.Cti("1003");
        // Consulting leaves 1003 with a held call and an active consultation call, which
        // AlternateCallActive needs.
        r.Consulting("1003", "2004", "3004");
        Assert.Equal(EError.NOERROR, r.M.AlternateCallActive("1003"));
        Assert.Equal(EError.CTI_BAD_TIMING, r.M.AlternateCallActive("1003"));
    }

    [Fact]
    public void PreOffering_ForwardAnswerOrRejectByTheRules()
    {
        using Rig r = new Rig();
        // Each device has its own forward rule, and 1005 has none, so each offer below takes a
        // different branch.
        foreach (string d in new[] { "1001", "1002", "1003", "1004", "1005" }) r.Cti(d);
        r.M.SetForward("1001", 0, 14, "4001", out long cookie);
        r.M.SetForward("1002", 0, 16, "4002", out cookie);
        r.M.SetForward("1003", 0, 2, "4003", out cookie);
        r.M.SetForward("1004", 0, 4, "4004", out cookie);
        r.Outgoing("1003", "2003");
        r.Outgoing("1005", "2005");
        // Only 1002 is offered from 0612345678; the others are offered from 5555, which decides
        // its forward branch.
        foreach (string d in new[] { "1001", "1002", "1003", "1004", "1005" }) r.Pbx.Command("offer " + d + (d == "1002" ? " 0612345678" : " 5555"));
        foreach (var (d, mode) in new[] { ("1001", "mode 1 delay 0"), ("1002", "mode 2 delay 0"), ("1003", "mode 6 delay 0"), ("1004", "mode 9 delay 1500") })
        {
            PbxPdu sent = r.Pdu("TelCom", p => p.Device == d && p.Action == "Forward");
            // d[3] is the last digit of the device, so "1004" must have been forwarded to "4004",
            // the number given to SetForward.
            Assert.Equal("400" + d[3], sent.Number);
            Assert.Contains(mode, sent.Text);
        }
        // 1005 has no forward and an outgoing call, so the offer is handled through a TelCom with
        // FacTel 39. The second offer to the same device, made while the first is still present,
        // gets FacTel 40.
        Assert.Equal(new long[] { 39 }, r.Pdu("TelCom", p => p.Device == "1005", nth: 1).FacTel);
        r.Pbx.Command("offer 1005 5556");
        Assert.Equal(new long[] { 40 }, r.Pdu("TelCom", p => p.Device == "1005", nth: 2).FacTel);
        // After 1001's call is gone, a new offer from 0612345678 is no longer forwarded and gets
        // FacTel 39, like 1005's first offer.
        Assert.True(Rig.Wait(() => r.Monitor.QueryGenericCCosByDevice("1001").Length == 0));
        r.Pbx.Command("offer 1001 0612345678");
        Assert.Equal(new long[] { 39 }, r.Pdu("TelCom", p => p.Device == "1001", nth: 2).FacTel);
    }

    [Fact]
    public void RefusedActions_WhenTheTelComDoesNotOfferThem()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        CGenericConnection c = r.Incoming("1001", "5555");
        // An offered call that has not been answered does not allow hold, conference or alternate,
        // and each is refused before anything reaches the PBX.
        Assert.Equal(EError.ERR_CONNEXION, r.M.HoldCall("1001", c.m_connectionId));
        Assert.Equal(EError.ERR_CONNEXION, r.M.ConferenceCall("1001", c.m_connectionId, "", c.m_connectionId));
        Assert.Equal(EError.ERR_CONNEXION, r.M.AlternateCall("1001", c.m_connectionId, "", c.m_connectionId));
        // Reconnect and callback are refused with a different code from the three above.
        Assert.Equal(EError.CTI_FORBIDDEN_OPERATION, r.M.ReconnectCall("1001", c.m_connectionId));
        Assert.Equal(EError.CTI_FORBIDDEN_OPERATION, r.M.CallbackConnection("1001", c.m_connectionId));
        // No TelCom at all proves that none of the refused actions was sent.
        Assert.Equal(0, r.Count("TelCom"));
    }

    [Fact]
    public void UnknownCallsAndDevices_AreRefusedWithNothingSent()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        Assert.Equal(EError.BAD_CALL_ID, r.M.ActionSendDTMFCallActive("1001", "1"));
        Assert.Equal(EError.ERR_INEXISTE, r.M.AnswerCallQueued("1001"));
        Assert.Equal(EError.CTI_OBJECT_NOT_FOUND, r.M.RetrieveCallHeld("1001"));
        Assert.Equal(EError.ERROR_UNKNOWN_DEVICE, r.M.MakeCall("9999", "2001"));
        // The outgoing call is made and cleared so that 1001 is known but has no call; c199 then
        // matches nothing.
        r.Outgoing("1001", "2001");
        r.M.ClearConnectionActive("1001");
        Assert.True(Rig.Wait(() => r.Monitor.QueryGenericCCosByDevice("1001").Length == 0));
        Assert.Equal(EError.ERR_INEXISTE, r.M.HoldCall("1001", "c199"));
        Assert.Equal(EError.ERR_INEXISTE, r.M.AlternateCall("1001", "c199", "", "c199"));
        Assert.Equal(EError.ERR_INEXISTE, r.M.AnswerCall("1001", "c199"));
        Assert.Equal(EError.CTI_OBJECT_NOT_FOUND, r.M.RetrieveCall("1001", "c199"));
        // The single TelCom comes from the steps above; none of the refused actions added one.
        Assert.Equal(1, r.Count("TelCom"));
    }

    [Fact]
    public void IsMyProvider_MatchesTheSitesOfTheLink()
    {
        CDomain domain = new CDomain { Guid = "d", Name = "d" };
        // SiteGrappe is a list split by ';' where "2.*" accepts any site in group 2. So 2.7
        // matches, while 1.2 matches neither "1.1" nor "2.*".
        CProvider p = new CProvider("p", new CPbxLink { Guid = "p", Ip = "127.0.0.1", Port = 1, SiteGrappe = "1.1;2.*" }, domain);
        Assert.True(p.IsMyProvider("1.1"));
        Assert.True(p.IsMyProvider("2.7"));
        Assert.False(p.IsMyProvider("3.1"));
        Assert.False(p.IsMyProvider("1.2"));
        Assert.False(new CProvider("q", new CPbxLink { Guid = "q", Ip = "127.0.0.1", Port = 1, SiteGrappe = "1.1" }, domain).IsMyProvider("1.2"));
        // A link with no SiteGrappe accepts the site 0.0.
        Assert.True(new CProvider("s", new CPbxLink { Guid = "s", Ip = "127.0.0.1", Port = 1 }, domain).IsMyProvider("0.0"));
    }

    [Fact]
    public void GetMyProvider_FreestLinkThenTheLinkOfTheSiteOrOfTheRecord()
    {
        // Port 0 lets the second PBX take any free port.
        PbxServer b = new PbxServer { Site = 2, Log = _ => { } };
        b.Start(0);
        // The database record ties 1002 to link2, which must outweigh link choice by site.
        CContext.Database.Add(new CContact { Guid = "user2", Devices = { new CDevice { Number = "1002", PbxLinkGuid = "link2" } } });
        // The finally block clears the static database and stops the second PBX even when an
        // assertion fails, so later tests do not see user2.
        try
        {
            using Rig r = new Rig(pbx: new PbxServer { Site = 2 }, second: b, sites: "1.1");
            // 1001 has no record, so it is first tried on the primary link. It then appears on the
            // second PBX within 8 s and ends up on link2, with a line-not-ready server error
            // raised.
            Assert.Equal(EError.NOERROR, r.M.WebStartCTIMonitor("1001", ""));
            Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "1001"));
            Assert.NotNull(Rig.Wait(() => b.Pdus("ServiceCx").FirstOrDefault(p => p.Device == "1001"), 8000));
            Assert.Equal("link2", r.Device("1001").m_provider.m_Id);
            Assert.NotNull(r.Event(EEventType.EVENT_SERVER_ERROR, e => (EServerError)e.Data == EServerError.ERR_LINE_NOT_READY));
            r.M.WebStartCTIMonitor("1002", "");
            Assert.NotNull(Rig.Wait(() => b.Pdus("ServiceCx").FirstOrDefault(p => p.Device == "1002")));
            // 1002 goes straight to link2 from its record, and the primary PBX never sees its
            // ServiceCx.
            Assert.Equal(0, r.Count("ServiceCx", p => p.Device == "1002"));
        }
        finally
        {
            CContext.Database.Clear();
            b.Stop();
        }
        // two links as free as each other: the device counts once, on the link it was moved to
        PbxServer c = new PbxServer { Log = _ => { } };
        c.Start(0);
        using (Rig r = new Rig(second: c))
        {
            // Both links now allow up to 10 devices, so neither is freer than the other.
            r.Monitor.UpdatePbxLinkProperties(new CPbxLink { Guid = "link1", Ip = "127.0.0.1", Port = r.Pbx.Port, SiteGrappe = "1.1", MaxDevices = 10 });
            r.Cti("1001");
            // Sum of Current over all providers is 1, so the device is counted on one link only.
            Assert.Equal(1, r.Monitor.GetProvidersState().Sum(p => p.Current));
        }
        c.Stop();
    }

    [Fact]
    public void TpktFraming_SplitAndJoinedFramesAreReadWhole()
    {
        using Rig r = new Rig();
        r.Cti("1001");
        byte[] one = AgentFrame(r.Pbx, "1001", 5);
        // The first piece is 3 bytes, which stops inside the four-byte TPKT header; the sleeps
        // make each piece arrive separately.
        r.Pbx.SendRaw(null, one.Take(3).ToArray());
        Thread.Sleep(100);
        r.Pbx.SendRaw(null, one.Skip(3).Take(6).ToArray());
        Thread.Sleep(100);
        // The rest of the first frame arrives joined with two whole frames, so the reader must
        // carry leftovers and cut one buffer into several frames.
        r.Pbx.SendRaw(null, one.Skip(9).Concat(AgentFrame(r.Pbx, "1001", 6)).Concat(AgentFrame(r.Pbx, "1001", 7)).ToArray());
        Assert.True(Rig.Wait(() => r.Events.Find(EEventType.EVENT_AGENT).Length == 3));
        // The three events must come in send order, with status 5, 6 and 7.
        Assert.Equal(new object[] { 5, 6, 7 }, r.Events.Find(EEventType.EVENT_AGENT).Select(e => e.Data));
    }

    /// <summary>
    /// Builds one framed server message for a device that carries a single facility, whose group
    /// status is the given value.
    /// </summary>
    static byte[] AgentFrame(PbxServer pbx, string device, int status)
    {
        ServerArgument server = new ServerArgument();
        server.directoryNumber().internalNumber().SetValue(Encoding.ASCII.GetBytes(device));
        ServerFacility f = server.serverFacilityList().NewElement();
        server.serverFacilityList().Add(f);
        f.facility().groupInfo().groupStatus().SetValue(status);
        return pbx.Frame(server, serverValue_object.operationCode);
    }

    [Fact]
    public void Scripts_FakeSingleStepTransferAndResetMonitor()
    {
        using Rig r = new Rig(parameters: new (string, object)[] { ("TWS_CTI-fakeSingleStepTransfer", true) });
        r.Cti("1001");
        r.Outgoing("1001", "2001");
        Assert.Equal(EError.CTI_OK, r.M.SingleStepTransferActive("1001", "3001"));
        // The scripted transfer starts with a consultation call to the target number.
        Assert.Equal(("MakeConsultCall", "3001"), (r.Pdu("TelCom", p => p.Device == "1001").Action, r.Pdu("TelCom", p => p.Device == "1001").Number));
        // The second TelCom sends special key 100, which ends with 1001 having no call left.
        Assert.Equal(new long[] { 100 }, r.Pdu("TelCom", p => p.Device == "1001", nth: 2).SpecialKeys);
        Assert.True(Rig.Wait(() => r.Monitor.QueryGenericCCosByDevice("1001").Length == 0));
        r.Monitor.WebStartVoipMonitor("TWS-CAL", "1002", "127.0.0.1", 40000, "G711A", 20);
        Device d = r.Ready("1002");
        // ResetMonitor sends a ServiceLib, then a second ServiceCx for the same device within 3 s.
        Assert.Equal(EError.NOERROR, r.M.ResetMonitor(d));
        Assert.NotNull(r.Pdu("ServiceLib", p => p.Device == "1002"));
        Assert.NotNull(r.Pdu("ServiceCx", p => p.Device == "1002", nth: 2, ms: 3000));
    }
}
