// Stand-in for the PBX (an SMG node) that the VTI-XML service drives over POPC V3: it listens on
// 127.0.0.1, reads and writes TPKT frames (03 00 LL LL E8 + PDU) with the PopcV3 stand-in, prints and
// keeps each PDU it receives, answers ServiceCx / ServiceLib / ServiceAudit, answers each call action
// with the TelCom(s) a PBX would send, and sends what a PBX sends unasked on typed commands.
// Telcom types, statuses and action codes are those of src/VTI/VTIConst.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PopcV3;
using PopcV3.MODULEPOPC;
using PopcV3.Remote_Operations_Generic_ROS_PDUs;
using Unigone.Asn1RT.Type;

namespace PbxStandIn
{
    // One PDU received from the service.
    public class PbxPdu
    {
        public string Operation, Device, Action, Number, Text;
        public long Cco;
        public long[] FacTel = new long[0], SpecialKeys = new long[0];
        public byte[] Dtmf;
        public override string ToString() { return Text; }
    }

    public class PbxServer
    {
        // Telcom types (MODULEPOPC_TelCom), statuses, Call.status, action codes
        const int Alerting = 1, Connecting = 2, Active = 3, Release = 4, SupervisionEvt = 0x80, SupervisionRelEvt = 0x81;
        const int NotInUse = 0, Offering = 2, ActiveStatus = 3, Waiting = 6, PreOffering = 8;
        const int Delivered = 0, Offered = 1, Established = 2, Hold = 3, Released = 4;
        const int Unhold = 0, Alternate = 2, Conference = 3, Intrude = 11, Callback = 12, NumAction = 27, Accept = 39, Decline = 40;
        const int Answer = 38, Answer2 = 41, Clear = 100, Flash = 101, HoldKey = 110;

        class Cco
        {
            public int Ref, Status1, RemoteStatus, Status2 = -1;
            public string Device, Remote, Remote2;
            public bool PreOffering;
        }

        public int Site = 1, Cluster = 1, MonitoredSet = 3, AnswerDelayMs = 300, Port;
        public string VmNumber = "8000";
        public bool AnswerAudits = true;
        public Action<string> Log = Console.WriteLine;
        public readonly List<PbxPdu> Received = new List<PbxPdu>();

        TcpListener m_listener;
        readonly List<Socket> m_clients = new List<Socket>();
        readonly Dictionary<string, Socket> m_devices = new Dictionary<string, Socket>();
        readonly Dictionary<int, Cco> m_ccos = new Dictionary<int, Cco>();
        // CCO ref of each supervision in progress, by "SUPERVISOR SUPERVISED"
        readonly Dictionary<string, int> m_supervisions = new Dictionary<string, int>();
        int m_nextCco = 1, m_invoke;

        public void Start(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
            Drop();
        }

        // Closes every link (the service must reconnect).
        public void Drop()
        {
            lock (m_clients)
            {
                foreach (Socket s in m_clients) s.Close();
                m_clients.Clear();
            }
        }

        public int Connections { get { lock (m_clients) return m_clients.Count; } }

        public PbxPdu[] Pdus(string operation = null)
        {
            lock (Received) return Received.Where(p => operation == null || p.Operation == operation).ToArray();
        }

        void AcceptLoop()
        {
            while (true)
            {
                Socket s;
                try { s = m_listener.AcceptSocket(); }
                catch (Exception) { return; }
                lock (m_clients) m_clients.Add(s);
                Log("PBX: link connected");
                new Thread(() => ReadLoop(s)) { IsBackground = true }.Start();
            }
        }

        static byte[] ReadExact(Socket s, int length)
        {
            byte[] data = new byte[length];
            for (int offset = 0; offset < length;)
            {
                int n = s.Receive(data, offset, length - offset, SocketFlags.None);
                if (n == 0) return null;
                offset += n;
            }
            return data;
        }

        void ReadLoop(Socket s)
        {
            try
            {
                byte[] head;
                while ((head = ReadExact(s, 5)) != null)
                {
                    byte[] pdu = ReadExact(s, head[2] * 256 + head[3] - 5);
                    if (pdu == null) break;
                    ROS ros = new ROS();
                    PopcFactory.CreateDecoder().Decode(pdu, ros);
                    lock (this) Handle(s, ros.Invoke.argument().GetTypeValue());
                }
            }
            catch (Exception e) { Log("PBX: link error: " + e.Message); }
            lock (m_clients) m_clients.Remove(s);
            s.Close();
            Log("PBX: link closed");
        }

        // ---- emission ----

        static byte[] Bytes(string s) { return Encoding.ASCII.GetBytes(s ?? ""); }
        static string Text(Asn1OctetStringType o) { return Encoding.ASCII.GetString(o.ByteArrayValue ?? new byte[0]); }

        void Send(Socket s, Asn1Type argument, long opcode)
        {
            if (s != null) SendRaw(s, Frame(argument, opcode));
        }

        // The TPKT frame of that PDU, as the PBX sends it.
        public byte[] Frame(Asn1Type argument, long opcode)
        {
            ROS ros = new ROS();
            ros.Invoke.invokeId().present().SetValue(m_invoke++);
            ros.Invoke.opcode().SetValue(opcode);
            ros.Invoke.argument().SetValue(argument);
            var enc = PopcFactory.CreateEncoder();
            enc.Encode(ros);
            byte[] pdu = enc.Data, frame = new byte[pdu.Length + 5];
            frame[0] = 3;
            frame[2] = (byte)(frame.Length >> 8);
            frame[3] = (byte)frame.Length;
            frame[4] = 0xE8;
            Buffer.BlockCopy(pdu, 0, frame, 5, pdu.Length);
            return frame;
        }

        // Sends a frame as it is (to every link when s is null).
        public void SendRaw(Socket s, byte[] frame)
        {
            try
            {
                if (s != null) lock (s) s.Send(frame);
                else lock (m_clients) foreach (Socket c in m_clients) lock (c) c.Send(frame);
            }
            catch (Exception e) { Log("PBX: send error: " + e.Message); }
        }

        Socket DeviceLink(string device)
        {
            lock (m_devices) return m_devices.TryGetValue(device, out Socket s) ? s : null;
        }

        static void Remote(RemoteUser user, string number, int status)
        {
            user.status().SetValue(status);
            user.identity().directoryNumber().internalNumber().SetValue(Bytes(number));
        }

        static void List<E>(Asn1SequenceOfType<ActionChoice, E> list, params int[] codes) where E : ActionChoice, new()
        {
            foreach (int c in codes) { E e = list.NewElement(); e.SetValue(c); list.Add(e); }
        }

        static long[] Codes<E>(Asn1SequenceOfType<ActionChoice, E> list) where E : ActionChoice, new()
        {
            return Enumerable.Range(0, list.Count).Select(i => list.Get(i).IntValue).ToArray();
        }

        // The actions the PBX offers on a call, as the Device checks them.
        static void Offer(ActionCallList list, Cco c)
        {
            if (c.PreOffering) { List(list.action_FacTel(), Accept, Decline, NumAction); return; }
            if (c.Status2 >= 0) { List(list.action_FacTel(), Alternate, Conference); List(list.action_SpecialKeys(), Clear, Flash); return; }
            switch (c.Status1)
            {
                case Offered: List(list.action_FacTel(), NumAction); List(list.action_SpecialKeys(), Answer, Clear); break;
                case Hold: List(list.action_FacTel(), Unhold); List(list.action_SpecialKeys(), Flash, Clear); break;
                case Delivered: List(list.action_FacTel(), Intrude, Callback); List(list.action_SpecialKeys(), Clear); break;
                default: List(list.action_FacTel(), NumAction); List(list.action_SpecialKeys(), Clear, HoldKey); break;
            }
        }

        void SendTelCom(Cco c, int type, int status)
        {
            TelComArgument t = new TelComArgument();
            t.refCCO().SetValue(c.Ref);
            t.telComType().SetValue(type);
            t.telComStatus().SetValue(status);
            t.directoryNumber().internalNumber().SetValue(Bytes(c.Device));
            t.mainDirectoryNumber().internalNumber().SetValue(Bytes(c.Device));
            Call call = t.com1().comCall();
            call.status().SetValue(c.Status1);
            Remote(call.remoteUser(), c.Remote, c.RemoteStatus);
            Offer(call.actionCallList(), c);
            if (c.Status2 >= 0)
            {
                Call call2 = t.com2().comCall();
                call2.status().SetValue(c.Status2);
                Remote(call2.remoteUser(), c.Remote2, 0);
            }
            else
            {
                ActionNumList n = t.com2().comNum().actionNumList();
                n.action_MakeConsultCall(); n.action_BlindTransfer(); n.action_Redirect(); n.action_Forward();
            }
            Log(string.Format("PBX -> TelCom {0} cco {1} type {2} status {3} call {4}/{5}{6}", c.Device, c.Ref, type, status, c.Status1, c.Remote,
                c.Status2 >= 0 ? " call2 " + c.Status2 + "/" + c.Remote2 : ""));
            Send(DeviceLink(c.Device), t, telComValue_object.operationCode);
        }

        void ReleaseCco(Cco c, string why)
        {
            Log("PBX: cco " + c.Ref + " " + why);
            c.Status1 = Released;
            if (c.Status2 >= 0) c.Status2 = Released;
            c.PreOffering = false;
            SendTelCom(c, Release, NotInUse);
            m_ccos.Remove(c.Ref);
        }

        Cco NewCco(string device, string remote, int status1, int remoteStatus)
        {
            Cco c = new Cco { Ref = m_nextCco++, Device = device, Remote = remote, Status1 = status1, RemoteStatus = remoteStatus };
            m_ccos[c.Ref] = c;
            return c;
        }

        // ---- reception ----

        static PbxPdu Keep(string operation, string device, string text)
        {
            return new PbxPdu { Operation = operation, Device = device, Text = ("PBX <- " + operation + " " + device + text).TrimEnd() };
        }

        // Keeps and prints a PDU once read whole.
        void Print(PbxPdu p)
        {
            lock (Received) Received.Add(p);
            Log(p.Text);
        }

        void Handle(Socket s, Asn1Type argument)
        {
            if (argument is ServiceAuditArgument audit)
            {
                Print(Keep("ServiceAudit", "", ""));
                if (AnswerAudits) Send(s, audit, serviceAuditValue_object.operationCode);
            }
            else if (argument is ServiceCxArgument cx) OnServiceCx(s, cx);
            else if (argument is ServiceLibArgument lib)
            {
                string device = Text(lib.directoryNumber().internalNumber());
                Print(Keep("ServiceLib", device, ""));
                ServiceLibArgument answer = new ServiceLibArgument();
                answer.mainDirectoryNumber().internalNumber().SetValue(Bytes(device));
                answer.directoryNumber().internalNumber().SetValue(Bytes(device));
                answer.serviceLibStatus().SetValue((int)EMMODULEPOPC.EMserviceLibStatus.msgOK);
                Send(s, answer, serviceLibValue_object.operationCode);
                lock (m_devices) m_devices.Remove(device);
            }
            else if (argument is PreTelComArgument pre) OnPreTelCom(pre);
            else if (argument is TelComArgument tel) OnTelCom(tel);
        }

        void OnServiceCx(Socket s, ServiceCxArgument cx)
        {
            string device = Text(cx.directoryNumber().internalNumber());
            string media = cx.newMediaIP().Count > 0
                ? string.Format(" media {0}:{1} codecs {2}", new IPAddress(cx.newMediaIP().Get(0).distantNetwork().ByteArrayValue),
                    cx.newMediaIP().Get(0).distantRTPTsapId().IntValue, cx.newMediaIP().Get(0).encodingParams().Count)
                : "";
            PbxPdu p = Keep("ServiceCx", device, media);
            p.Number = media;
            Print(p);
            lock (m_devices) m_devices[device] = s;

            ServiceCxArgument answer = new ServiceCxArgument();
            answer.directoryNumber().internalNumber().SetValue(Bytes(device));
            answer.signallingAddress().site().site().SetValue(Site);
            answer.signallingAddress().site().cluster().SetValue(Cluster);
            answer.supplementaryDatas().vmNumber().internalNumber().SetValue(Bytes(VmNumber));
            answer.supplementaryDatas().monitoringData().monitoredSet().SetValue(MonitoredSet);
            Send(s, answer, serviceCxValue_object.operationCode);

            PreTelComArgument pre = new PreTelComArgument();
            pre.directoryNumber().internalNumber().SetValue(Bytes(device));
            ActionNumList offer = pre.com1().comNum().actionNumList();
            offer.action_MakeCall();
            offer.action_Pickup();
            Send(s, pre, pretelComValue_object.operationCode);
        }

        static string Number(NumToolbox n) { return Text(n.returnValue()); }

        void OnPreTelCom(PreTelComArgument pre)
        {
            string device = Text(pre.directoryNumber().internalNumber());
            ActionNumList list = pre.com1().comNum().actionNumList();
            PbxPdu p = Keep("PreTelCom", device, "");
            p.Number = list.HasAction_MakeCall() ? Number(list.action_MakeCall()) : "";
            if (p.Number.Length > 0)
            {
                p.Action = "MakeCall";
                p.Text += " MakeCall " + p.Number;
                Print(p);
                Cco c = NewCco(device, p.Number, Delivered, 21);
                SendTelCom(c, Alerting, ActiveStatus);
                // The remote party answers on its own after AnswerDelayMs (300 ms by default; a
                // negative value leaves the call ringing), whereas on a real PBX the call becomes
                // Active only when the called party picks up.
                if (AnswerDelayMs >= 0) System.Threading.Tasks.Task.Delay(AnswerDelayMs).ContinueWith(_ => { lock (this) RemoteAnswers(c); });
            }
            else if (list.HasAction_Pickup() && (p.Number = Number(list.action_Pickup())).Length > 0)
            {
                p.Action = "Intercept";
                p.Text += " Intercept " + p.Number;
                Print(p);
                Cco ringing = m_ccos.Values.FirstOrDefault(x => x.Device == p.Number && x.Status1 == Offered);
                if (ringing == null) { Log("PBX: nothing rings at " + p.Number); return; }
                ReleaseCco(ringing, "intercepted by " + device);
                Cco c = NewCco(device, ringing.Remote, Delivered, 19);
                c.Remote2 = p.Number;
                c.Status2 = Delivered;
                SendTelCom(c, Connecting, ActiveStatus);
                c.Status1 = Established;
                c.RemoteStatus = 0;
                c.Status2 = Released;
                SendTelCom(c, Active, ActiveStatus);
                c.Status2 = -1;
            }
            else Print(p);
        }

        void RemoteAnswers(Cco c)
        {
            if (!m_ccos.ContainsKey(c.Ref) || c.Status1 != Delivered) return;
            c.Status1 = Established;
            c.RemoteStatus = 0;
            SendTelCom(c, Active, ActiveStatus);
        }

        void OnTelCom(TelComArgument t)
        {
            string device = Text(t.directoryNumber().internalNumber());
            PbxPdu p = Keep("TelCom", device, "");
            p.Cco = t.refCCO().IntValue;
            ActionCallList calls = t.com1().comCall().actionCallList();
            if (calls.HasAction_FacTel()) p.FacTel = Codes(calls.action_FacTel());
            if (calls.HasAction_SpecialKeys()) p.SpecialKeys = Codes(calls.action_SpecialKeys());
            if (calls.action_SendDTMF().ByteArrayValue.Length > 0) p.Dtmf = calls.action_SendDTMF().ByteArrayValue;
            if (t.HasCom2() && t.com2().IsComNum())
            {
                ActionNumList n = t.com2().comNum().actionNumList();
                if (n.HasAction_MakeConsultCall() && Number(n.action_MakeConsultCall()).Length > 0) { p.Action = "MakeConsultCall"; p.Number = Number(n.action_MakeConsultCall()); }
                else if (n.HasAction_Redirect() && Number(n.action_Redirect()).Length > 0) { p.Action = "Redirect"; p.Number = Number(n.action_Redirect()); }
                else if (n.HasAction_BlindTransfer() && Number(n.action_BlindTransfer()).Length > 0) { p.Action = "BlindTransfer"; p.Number = Number(n.action_BlindTransfer()); }
                else if (n.HasAction_Forward() && n.action_Forward().forwardNumber().IsInternalNumber())
                {
                    ForwardInfo f = n.action_Forward();
                    p.Action = "Forward";
                    p.Number = Text(f.forwardNumber().internalNumber());
                    p.Text += string.Format(" mode {0} delay {1}", f.forwardMode().IntValue, f.forwardParams().delayedForward().IntValue);
                }
            }
            p.Text += string.Format(" cco {0} factel [{1}] keys [{2}]{3}{4}", p.Cco, string.Join(",", p.FacTel), string.Join(",", p.SpecialKeys),
                p.Action == null ? "" : " " + p.Action + " " + p.Number, p.Dtmf == null ? "" : " dtmf " + BitConverter.ToString(p.Dtmf));
            Print(p);

            if (p.Dtmf != null || !m_ccos.TryGetValue((int)p.Cco, out Cco c)) return;
            long action = p.SpecialKeys.Concat(p.FacTel).FirstOrDefault(a => a != NumAction);
            if (p.SpecialKeys.Length + p.FacTel.Length == 0) return;
            if (p.FacTel.Contains(NumAction) && p.Action != null) action = NumAction;
            switch (action)
            {
                case Answer: case Answer2: case Intrude:
                    c.Status1 = Established; c.RemoteStatus = 0;
                    SendTelCom(c, Active, ActiveStatus);
                    break;
                case HoldKey:
                    c.Status1 = Hold;
                    SendTelCom(c, Active, Waiting);
                    break;
                case Flash: case Unhold:
                    c.Status1 = Established;
                    if (c.Status2 >= 0) c.Status2 = Released;
                    SendTelCom(c, Active, ActiveStatus);
                    c.Status2 = -1;
                    break;
                case Alternate:
                    bool firstHeld = c.Status1 == Hold;
                    c.Status1 = firstHeld ? Established : Hold;
                    c.Status2 = firstHeld ? Hold : Established;
                    SendTelCom(c, Active, ActiveStatus);
                    break;
                case Conference:
                    c.Status1 = c.Status2 = Established;
                    SendTelCom(c, Active, ActiveStatus);
                    break;
                case Accept:
                    c.PreOffering = false;
                    SendTelCom(c, Alerting, Offering);
                    break;
                case Clear:
                    ReleaseCco(c, c.Status2 >= 0 && (c.Status1 == Hold || c.Status2 == Hold) ? "transferred" : "cleared");
                    break;
                case Decline: ReleaseCco(c, "declined"); break;
                case Callback: ReleaseCco(c, "callback booked"); break;
                case NumAction:
                    if (p.Action == "MakeConsultCall")
                    {
                        c.Status1 = Hold; c.Status2 = Delivered; c.Remote2 = p.Number;
                        SendTelCom(c, Active, ActiveStatus);
                    }
                    else ReleaseCco(c, p.Action + " to " + p.Number);
                    break;
            }
        }

        // ---- typed commands: what a PBX sends unasked ----

        public bool Command(string line)
        {
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            lock (this)
            {
                switch (a[0] + "/" + a.Length)
                {
                    case "call/3":
                    case "offer/3":
                        Cco c = NewCco(a[1], a[2], Offered, 21);
                        c.PreOffering = a[0] == "offer";
                        SendTelCom(c, Alerting, c.PreOffering ? PreOffering : Offering);
                        return true;
                    case "hangup/2":
                        foreach (Cco h in m_ccos.Values.Where(x => x.Device == a[1]).ToArray()) ReleaseCco(h, "released by the remote party");
                        return true;
                    case "mwi/3":
                        MWIInfo mwi = NewFacility(a[1], out ServerArgument mwiArg).mWIInfo();
                        mwi.numberOfMessages().SetValue(int.Parse(a[2]));
                        mwi.controllingUserNr().internalNumber().SetValue(Bytes(VmNumber));
                        Send(DeviceLink(a[1]), mwiArg, serverValue_object.operationCode);
                        return true;
                    case "forward/3":
                        NewFacility(a[1], out ServerArgument fwdArg).forwardInfo().forwardNumber().internalNumber().SetValue(Bytes(a[2]));
                        Send(DeviceLink(a[1]), fwdArg, serverValue_object.operationCode);
                        return true;
                    case "agent/3":
                        NewFacility(a[1], out ServerArgument agentArg).groupInfo().groupStatus().SetValue(int.Parse(a[2]));
                        Send(DeviceLink(a[1]), agentArg, serverValue_object.operationCode);
                        return true;
                    case "rtp/4":
                        VoiceOrdersArgument rtp = VoiceOrder(a[1]);
                        rtp.operationType().vOCommand().SetValue(1);
                        NewMediaIPData media = rtp.mediaLinkType().newMediaIP().emissionMedia();
                        media.distantNetwork().SetValue(IPAddress.Parse(a[2]).GetAddressBytes());
                        media.distantRTPTsapId().SetValue(int.Parse(a[3]));
                        media.distantRTCPTsapId().SetValue(int.Parse(a[3]) + 1);
                        EncodingParamsData law = media.encodingParams().NewElement();
                        media.encodingParams().Add(law);
                        law.encodingLaw().SetValue((int)EMMODULEPOPC.EMCodingLaw.g711alaw);
                        var sub = law.encodingSubLaw().NewElement(); sub.SetValue((int)EMMODULEPOPC.EMEncodingSubLaw.g711alaw); law.encodingSubLaw().Add(sub);
                        var rate = law.frameRate().NewElement(); rate.SetValue(20); law.frameRate().Add(rate);
                        rtp.rtpPayloadTypes().emiRtpPayloadType().SetValue(8);
                        Send(DeviceLink(a[1]), rtp, voiceOrdersValue_object.operationCode);
                        return true;
                    case "dtmfplay/3":
                    case "dtmfevent/3":
                        VoiceOrdersArgument dtmf = VoiceOrder(a[1]);
                        byte[] digits = a[2].Select(d => (byte)Convert.ToInt32(d.ToString(), 16)).ToArray();
                        if (a[0] == "dtmfplay") dtmf.operationType().vODTMFtoPlay().SetValue(digits);
                        else dtmf.operationType().vOEventDTMF().SetValue(digits);
                        Send(DeviceLink(a[1]), dtmf, voiceOrdersValue_object.operationCode);
                        return true;
                    case "siteout/2":
                    case "sitein/2":
                        ServiceAuditArgument msg = new ServiceAuditArgument();
                        msg.auditValue().SetValue(0);
                        msg.directoryNumber().internalNumber().SetValue(new byte[0]);
                        CSSite site = a[0] == "siteout" ? msg.serviceMsg().siteOutofService() : msg.serviceMsg().siteInService();
                        site.site().SetValue(int.Parse(a[1]));
                        site.cluster().SetValue(Cluster);
                        lock (m_clients) foreach (Socket s in m_clients) Send(s, msg, serviceAuditValue_object.operationCode);
                        return true;
                    case "supervise/4":
                        TelComArgument sup = new TelComArgument();
                        string pair = a[1] + " " + a[2];
                        if (!m_supervisions.TryGetValue(pair, out int supRef)) m_supervisions[pair] = supRef = m_nextCco++;
                        if (a[3] == "stop") m_supervisions.Remove(pair);
                        sup.refCCO().SetValue(supRef);
                        sup.telComType().SetValue(a[3] == "stop" ? SupervisionRelEvt : SupervisionEvt);
                        sup.telComStatus().SetValue(ActiveStatus);
                        sup.mainDirectoryNumber().internalNumber().SetValue(Bytes(a[1]));
                        sup.directoryNumber().internalNumber().SetValue(Bytes(a[2]));
                        Call supCall = sup.com1().comCall();
                        supCall.status().SetValue(a[3] == "stop" ? Released : Established);
                        Remote(supCall.remoteUser(), a[2], 0);
                        supCall.actionCallList();
                        Send(DeviceLink(a[1]), sup, telComValue_object.operationCode);
                        return true;
                    case "audit/2":
                        AnswerAudits = a[1] == "on";
                        return true;
                    case "drop/1":
                        Drop();
                        return true;
                }
            }
            return false;
        }

        static Facility NewFacility(string device, out ServerArgument server)
        {
            server = new ServerArgument();
            server.directoryNumber().internalNumber().SetValue(Bytes(device));
            ServerFacility f = server.serverFacilityList().NewElement();
            server.serverFacilityList().Add(f);
            return f.facility();
        }

        static VoiceOrdersArgument VoiceOrder(string device)
        {
            VoiceOrdersArgument v = new VoiceOrdersArgument();
            v.directoryNumber().internalNumber().SetValue(Bytes(device));
            return v;
        }
    }
}
