// Stand-in for the PopcV3 classes generated from the vendor's Popc.asn (POPC V3 protocol of the PBX),
// which we do not have: only the types and members that src uses, on top of the Unigone.Asn1RT stand-in.
// Field tags, operation codes and value-set numbers are ours (context tags by field order).
// Per field x: x() gets or creates it, X is the field (or its plain value for a primitive) or null/0
// when absent, HasX() tells an optional field is present; per CHOICE alternative: IsX(), x(), X.
using System.Collections.Generic;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;
using PopcV3.MODULEPOPC;
using PopcV3.Remote_Operations_Generic_ROS_PDUs;
using INTEGER = Unigone.Asn1RT.Type.Asn1IntegerType;
using ENUMERATED = Unigone.Asn1RT.Type.Asn1EnumeratedType;
using OCTET_STRING = Unigone.Asn1RT.Type.Asn1OctetStringType;
using BIT_STRING = Unigone.Asn1RT.Type.Asn1BitStringType;

namespace PopcV3
{
    public static class PopcFactory
    {
        public static IEncoder CreateEncoder() => new BerEncoder();
        public static IDecoder CreateDecoder() => new BerDecoder();

        // The argument type of each operation, used to type Invoke.argument when decoding.
        private static readonly Dictionary<long, System.Type> arguments = new Dictionary<long, System.Type>
        {
            { pretelComValue_object.operationCode, typeof(PreTelComArgument) },
            { telComValue_object.operationCode, typeof(TelComArgument) },
            { serviceCxValue_object.operationCode, typeof(ServiceCxArgument) },
            { serviceLibValue_object.operationCode, typeof(ServiceLibArgument) },
            { serviceAuditValue_object.operationCode, typeof(ServiceAuditArgument) },
            { serverValue_object.operationCode, typeof(ServerArgument) },
            { voiceOrdersValue_object.operationCode, typeof(VoiceOrdersArgument) },
        };

        internal static System.Type ArgumentType(long opcode) => arguments.TryGetValue(opcode, out System.Type t) ? t : null;
    }
}

namespace PopcV3.Remote_Operations_Generic_ROS_PDUs
{
    public class ROS : Asn1ChoiceType
    {
        [Tag(1)] public Invoke invoke() => Get<Invoke>(1);
        public Invoke Invoke => invoke();   // get-or-create
        public bool IsInvoke() => Is(1);
    }

    public class Invoke : Asn1SequenceType
    {
        [Tag(0)] public InvokeId invokeId() => Get<InvokeId>(0);
        [Tag(1)] public INTEGER opcode() => Get<INTEGER>(1);
        [Tag(2)] public Asn1OpenType argument() => Get<Asn1OpenType>(2);
        public bool HasArgument() => Has(2);

        protected internal override void OnDecoded()
        {
            System.Type t = Has(1) && Has(2) ? PopcFactory.ArgumentType(opcode().IntValue) : null;
            if (t != null) argument().Decode(t);
        }
    }

    public class InvokeId : Asn1ChoiceType
    {
        [Tag(0)] public INTEGER present() => Get<INTEGER>(0);
    }
}

namespace PopcV3.MODULEPOPC
{
    // ---- operation codes ----
    public static class pretelComValue_object { public const long operationCode = 1; }
    public static class telComValue_object { public const long operationCode = 2; }
    public static class serviceCxValue_object { public const long operationCode = 3; }
    public static class serviceLibValue_object { public const long operationCode = 4; }
    public static class serviceAuditValue_object { public const long operationCode = 5; }
    public static class serverValue_object { public const long operationCode = 6; }
    public static class voiceOrdersValue_object { public const long operationCode = 7; }

    // ---- value sets ----
    public enum MODULEPOPC_TelCom
    {
        mt_alerting = 1, mt_connecting = 2, mt_active = 3, mt_release = 4,
        mt_supervisionEvt = 0x80, mt_supervisionRelEvt = 0x81,
    }

    public static class EMPOPC
    {
        public enum EMMode { notPresent = 0, exist = 1 }
    }

    public static class EMMODULEPOPC
    {
        public enum EMRtpPayloadHandling { notsent = 0, sent = 1 }
        public enum EMCodingLawMode { defaultMode = 0 }
        public enum EMCodingLaw { g711alaw = 0, g711mulaw = 1, g723 = 2 }
        public enum EMEncodingSubLaw { g721_32 = 0, g711alaw = 1, coderegA = 2, iTU_G_7234E = 3 }
        public enum EMserviceLibStatus { msgOK = 0, free = 0, msgCancelled = 1, msgResourceUnavailable = 2 }
    }

    // ---- operation arguments ----
    public class PreTelComArgument : Asn1SequenceType
    {
        [Tag(0)] public ENUMERATED telComType() => Get<ENUMERATED>(0);
        [Tag(1)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(1);
        [Tag(2)] public ActionChoiceSeqOf2 actionCCO() => Get<ActionChoiceSeqOf2>(2);
        [Tag(3)] public Com com1() => Get<Com>(3);
    }

    public class TelComArgument : Asn1SequenceType
    {
        [Tag(0)] public INTEGER refCCO() => Get<INTEGER>(0);
        [Tag(1)] public ENUMERATED telComType() => Get<ENUMERATED>(1);
        [Tag(2)] public ENUMERATED telComStatus() => Get<ENUMERATED>(2);
        [Tag(3)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(3);
        [Tag(4)] public DirectoryNumber mainDirectoryNumber() => Get<DirectoryNumber>(4);
        [Tag(5)] public Com com1() => Get<Com>(5);
        [Tag(6)] public Com com2() => Get<Com>(6);
        public Com Com1 => Opt<Com>(5);
        public Com Com2 => Opt<Com>(6);
        public bool HasCom2() => Has(6);
    }

    public class ServiceCxArgument : Asn1SequenceType
    {
        [Tag(0)] public INTEGER versionNumber() => Get<INTEGER>(0);
        [Tag(1)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(1);
        [Tag(2)] public OCTET_STRING password() => Get<OCTET_STRING>(2);
        [Tag(3)] public VariousParameters variousParameters() => Get<VariousParameters>(3);
        [Tag(4)] public NewMediaIPDataSeqOf4 newMediaIP() => Get<NewMediaIPDataSeqOf4>(4);
        [Tag(5)] public MediaIPDataSeqOf3 mediaIP() => Get<MediaIPDataSeqOf3>(5);
        [Tag(6)] public SignallingAddress signallingAddress() => Get<SignallingAddress>(6);
        [Tag(7)] public SupplementaryDatas supplementaryDatas() => Get<SupplementaryDatas>(7);
        public SupplementaryDatas SupplementaryDatas => Opt<SupplementaryDatas>(7);
        public bool HasSignallingAddress() => Has(6);
        public bool HasSupplementaryDatas() => Has(7);
    }

    public class ServiceLibArgument : Asn1SequenceType
    {
        [Tag(0)] public DirectoryNumber mainDirectoryNumber() => Get<DirectoryNumber>(0);
        [Tag(1)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(1);
        [Tag(2)] public ENUMERATED serviceLibStatus() => Get<ENUMERATED>(2);
    }

    public class ServiceAuditArgument : Asn1SequenceType
    {
        [Tag(0)] public INTEGER auditValue() => Get<INTEGER>(0);
        [Tag(1)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(1);
        [Tag(2)] public ServiceMsg serviceMsg() => Get<ServiceMsg>(2);
        public bool HasServiceMsg() => Has(2);
    }

    public class ServerArgument : Asn1SequenceType
    {
        [Tag(0)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(0);
        [Tag(1)] public ServerFacilityList serverFacilityList() => Get<ServerFacilityList>(1);
        public ServerFacilityList ServerFacilityList => Opt<ServerFacilityList>(1);
    }

    public class VoiceOrdersArgument : Asn1SequenceType
    {
        [Tag(0)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(0);
        [Tag(1)] public OperationType operationType() => Get<OperationType>(1);
        [Tag(2)] public MediaLinkType mediaLinkType() => Get<MediaLinkType>(2);
        [Tag(3)] public RtpPayloadTypes rtpPayloadTypes() => Get<RtpPayloadTypes>(3);
        public OperationType OperationType => Opt<OperationType>(1);
        public RtpPayloadTypes RtpPayloadTypes => Opt<RtpPayloadTypes>(3);
        public bool HasMediaLinkType() => Has(2);
        public bool HasRtpPayloadTypes() => Has(3);
    }

    // ---- numbers and calls ----
    public class DirectoryNumber : Asn1ChoiceType
    {
        [Tag(0)] public OCTET_STRING internalNumber() => Get<OCTET_STRING>(0);
        [Tag(1)] public ExternalNumber externalNumber() => Get<ExternalNumber>(1);
        public bool IsInternalNumber() => Is(0);
        public bool IsExternalNumber() => Is(1);
    }

    public class ExternalNumber : Asn1SequenceType
    {
        [Tag(0)] public OCTET_STRING digits() => Get<OCTET_STRING>(0);
    }

    public class Com : Asn1ChoiceType
    {
        [Tag(0)] public Call comCall() => Get<Call>(0);
        [Tag(1)] public Num comNum() => Get<Num>(1);
        public Call ComCall => Opt<Call>(0);
        public Num ComNum => Opt<Num>(1);
        public bool IsComCall() => Is(0);
        public bool IsComNum() => Is(1);
    }

    public class Call : Asn1SequenceType
    {
        [Tag(0)] public ENUMERATED status() => Get<ENUMERATED>(0);
        [Tag(1)] public RemoteUser remoteUser() => Get<RemoteUser>(1);
        [Tag(2)] public RemoteUser remoteUser2() => Get<RemoteUser>(2);
        [Tag(3)] public ActionCallList actionCallList() => Get<ActionCallList>(3);
        public int Status { get => EnumOf(0); set => status().SetValue(value); }
        public RemoteUser RemoteUser => Opt<RemoteUser>(1);
        public RemoteUser RemoteUser2 => Opt<RemoteUser>(2);
        public ActionCallList ActionCallList => Opt<ActionCallList>(3);
        public bool HasRemoteUser2() => Has(2);
    }

    public class Num : Asn1SequenceType
    {
        [Tag(0)] public ActionNumList actionNumList() => Get<ActionNumList>(0);
        public ActionNumList ActionNumList => Opt<ActionNumList>(0);
    }

    public class RemoteUserStatus : ENUMERATED { }

    public class RemoteUser : Asn1SequenceType
    {
        [Tag(0)] public RemoteUserStatus status() => Get<RemoteUserStatus>(0);
        [Tag(1)] public Identity identity() => Get<Identity>(1);
        [Tag(2)] public ENUMERATED type() => Get<ENUMERATED>(2);
        public int Status { get => EnumOf(0); set => status().SetValue(value); }
        public Identity Identity => Opt<Identity>(1);
        public int Type_ { get => EnumOf(2); set => type().SetValue(value); }
    }

    public class Identity : Asn1SequenceType
    {
        [Tag(0)] public DirectoryNumber directoryNumber() => Get<DirectoryNumber>(0);
        [Tag(1)] public ENUMERATED unlisted() => Get<ENUMERATED>(1);
        [Tag(2)] public OCTET_STRING sNameAscii() => Get<OCTET_STRING>(2);
        [Tag(3)] public OCTET_STRING gNameAscii() => Get<OCTET_STRING>(3);
        public int Unlisted { get => EnumOf(1); set => unlisted().SetValue(value); }
        public byte[] SNameAscii { get => BytesOf(2); set => sNameAscii().SetValue(value); }
        public byte[] GNameAscii { get => BytesOf(3); set => gNameAscii().SetValue(value); }
        public bool HasUnlisted() => Has(1);
        public bool HasSNameAscii() => Has(2);
        public bool HasGNameAscii() => Has(3);
    }

    // ---- actions ----
    public class ActionChoice : INTEGER { }

    public class ActionChoiceSeqOf32 : Asn1SequenceOfType<ActionChoice, ActionChoiceSeqOf32._element_>
    {
        public class _element_ : ActionChoice { }
    }

    public class ActionChoiceSeqOf3 : Asn1SequenceOfType<ActionChoice, ActionChoiceSeqOf3._element_>
    {
        public class _element_ : ActionChoice { }
    }

    public class ActionChoiceSeqOf2 : Asn1SequenceOfType<ActionChoice, ActionChoiceSeqOf2._element_>
    {
        public class _element_ : ActionChoice { }
    }

    public class ActionCallList : Asn1SequenceType
    {
        [Tag(0)] public ActionChoiceSeqOf32 action_FacTel() => Get<ActionChoiceSeqOf32>(0);
        [Tag(1)] public ActionChoiceSeqOf3 action_SpecialKeys() => Get<ActionChoiceSeqOf3>(1);
        [Tag(2)] public OCTET_STRING action_SendDTMF() => Get<OCTET_STRING>(2);
        public bool HasAction_FacTel() => Has(0);
        public bool HasAction_SpecialKeys() => Has(1);
    }

    public class ActionNumList : Asn1SequenceType
    {
        [Tag(0)] public NumToolbox action_MakeCall() => Get<NumToolbox>(0);
        [Tag(1)] public NumToolbox action_MakeConsultCall() => Get<NumToolbox>(1);
        [Tag(2)] public NumToolbox action_Redirect() => Get<NumToolbox>(2);
        [Tag(3)] public NumToolbox action_BlindTransfer() => Get<NumToolbox>(3);
        [Tag(4)] public NumToolbox action_Pickup() => Get<NumToolbox>(4);
        [Tag(5)] public _action_Forward action_Forward() => Get<_action_Forward>(5);
        public bool HasAction_MakeCall() => Has(0);
        public bool HasAction_MakeConsultCall() => Has(1);
        public bool HasAction_Redirect() => Has(2);
        public bool HasAction_BlindTransfer() => Has(3);
        public bool HasAction_Pickup() => Has(4);
        public bool HasAction_Forward() => Has(5);

        public class _action_Forward : ForwardInfo { }
    }

    public class NumToolbox : Asn1SequenceType
    {
        [Tag(0)] public OCTET_STRING returnValue() => Get<OCTET_STRING>(0);
        [Tag(1)] public INTEGER dialNormal() => Get<INTEGER>(1);
    }

    public class ForwardInfo : Asn1SequenceType
    {
        [Tag(0)] public DirectoryNumber forwardNumber() => Get<DirectoryNumber>(0);
        [Tag(1)] public ENUMERATED forwardMode() => Get<ENUMERATED>(1);
        [Tag(2)] public _forwardParams forwardParams() => Get<_forwardParams>(2);

        public class _forwardParams : ForwardParams { }
    }

    public class ForwardParams : Asn1SequenceType
    {
        [Tag(0)] public _delayedForward delayedForward() => Get<_delayedForward>(0);

        public class _delayedForward : INTEGER { }
    }

    // ---- ServiceCx parameters ----
    public class VariousParameters : Asn1SequenceType
    {
        [Tag(0)] public SupervisionParams supervisionParams() => Get<SupervisionParams>(0);
        [Tag(1)] public RtpPayload rtpPayloadDTMF() => Get<RtpPayload>(1);
        public SupervisionParams SupervisionParams => supervisionParams();   // get-or-create (src sets through it)
        public RtpPayload RtpPayloadDTMF => rtpPayloadDTMF();                // get-or-create (src sets through it)
    }

    public class SupervisionParams : Asn1SequenceType
    {
        [Tag(0)] public ENUMERATED mode() => Get<ENUMERATED>(0);
        public int Mode { get => EnumOf(0); set => mode().SetValue(value); }
    }

    public class RtpPayload : Asn1SequenceType
    {
        [Tag(0)] public ENUMERATED rtpPayloadHandling() => Get<ENUMERATED>(0);
        public int RtpPayloadHandling { get => EnumOf(0); set => rtpPayloadHandling().SetValue(value); }
    }

    public class SignallingAddress : Asn1SequenceType
    {
        [Tag(0)] public CSSite site() => Get<CSSite>(0);
    }

    public class CSSite : Asn1SequenceType
    {
        [Tag(0)] public INTEGER site() => Get<INTEGER>(0);
        [Tag(1)] public INTEGER cluster() => Get<INTEGER>(1);
    }

    public class SupplementaryDatas : Asn1SequenceType
    {
        [Tag(0)] public DirectoryNumber vmNumber() => Get<DirectoryNumber>(0);
        [Tag(1)] public MonitoringData monitoringData() => Get<MonitoringData>(1);
        public DirectoryNumber VmNumber => Opt<DirectoryNumber>(0);
        public bool HasMonitoringData() => Has(1);
    }

    public class MonitoringData : Asn1SequenceType
    {
        [Tag(0)] public INTEGER monitoredSet() => Get<INTEGER>(0);
    }

    // ---- media ----
    public class NewMediaIPData : Asn1SequenceType
    {
        [Tag(0)] public OCTET_STRING distantNetwork() => Get<OCTET_STRING>(0);
        [Tag(1)] public INTEGER distantRTPTsapId() => Get<INTEGER>(1);
        [Tag(2)] public INTEGER distantRTCPTsapId() => Get<INTEGER>(2);
        [Tag(3)] public EncodingParamsDataSeqOf4 encodingParams() => Get<EncodingParamsDataSeqOf4>(3);
    }

    public class NewMediaIPDataSeqOf4 : Asn1SequenceOfType<NewMediaIPData, NewMediaIPDataSeqOf4._element_>
    {
        public class _element_ : NewMediaIPData { }
    }

    public class EncodingParamsData : Asn1SequenceType
    {
        [Tag(0)] public ENUMERATED encodingLawType() => Get<ENUMERATED>(0);
        [Tag(1)] public ENUMERATED encodingLawMode() => Get<ENUMERATED>(1);
        [Tag(2)] public ENUMERATED encodingLaw() => Get<ENUMERATED>(2);
        [Tag(3)] public EncodingSubLawDataSeqOf4 encodingSubLaw() => Get<EncodingSubLawDataSeqOf4>(3);
        [Tag(4)] public BIT_STRING flags() => Get<BIT_STRING>(4);
        [Tag(5)] public FrameRateDataSeqOf4 frameRate() => Get<FrameRateDataSeqOf4>(5);
    }

    public class EncodingParamsDataSeqOf4 : Asn1SequenceOfType<EncodingParamsData, EncodingParamsDataSeqOf4._element_>
    {
        public class _element_ : EncodingParamsData { }
    }

    public class EncodingSubLawData : ENUMERATED { }

    public class EncodingSubLawDataSeqOf4 : Asn1SequenceOfType<EncodingSubLawData, EncodingSubLawDataSeqOf4._element_>
    {
        public class _element_ : EncodingSubLawData { }
    }

    public class FrameRateData : INTEGER { }

    public class FrameRateDataSeqOf4 : Asn1SequenceOfType<FrameRateData, FrameRateDataSeqOf4._element_>
    {
        public class _element_ : FrameRateData { }
    }

    public class MediaIPData : Asn1SequenceType
    {
        [Tag(0)] public ENUMERATED codageType() => Get<ENUMERATED>(0);
        [Tag(1)] public INTEGER framesNumber() => Get<INTEGER>(1);
        [Tag(2)] public OCTET_STRING distantNetwork() => Get<OCTET_STRING>(2);
        [Tag(3)] public INTEGER distantRTPTsapId() => Get<INTEGER>(3);
        [Tag(4)] public INTEGER distantRTCPTsapId() => Get<INTEGER>(4);
    }

    public class MediaIPDataSeqOf3 : Asn1SequenceOfType<MediaIPData, MediaIPDataSeqOf3._element_>
    {
        public class _element_ : MediaIPData { }
    }

    // ---- voice orders ----
    public class OperationType : Asn1ChoiceType
    {
        [Tag(0)] public ENUMERATED vOCommand() => Get<ENUMERATED>(0);
        [Tag(1)] public OCTET_STRING vODTMFtoPlay() => Get<OCTET_STRING>(1);
        [Tag(2)] public OCTET_STRING vOEventDTMF() => Get<OCTET_STRING>(2);
        public byte[] VODTMFtoPlay => BytesOf(1);
        public byte[] VOEventDTMF => BytesOf(2);
        public bool IsVOCommand() => Is(0);
        public bool IsVODTMFtoPlay() => Is(1);
        public bool IsVOEventDTMF() => Is(2);
    }

    public class MediaLinkType : Asn1ChoiceType
    {
        [Tag(0)] public MediaIP mediaIP() => Get<MediaIP>(0);
        [Tag(1)] public NewMediaIP newMediaIP() => Get<NewMediaIP>(1);
        public NewMediaIP NewMediaIP => Opt<NewMediaIP>(1);
        public bool IsMediaIP() => Is(0);
        public bool IsNewMediaIP() => Is(1);
    }

    public class MediaIP : Asn1SequenceType
    {
        [Tag(0)] public MediaIPData emissionMedia() => Get<MediaIPData>(0);
        public MediaIPData EmissionMedia => Opt<MediaIPData>(0);
    }

    public class NewMediaIP : Asn1SequenceType
    {
        [Tag(0)] public NewMediaIPData emissionMedia() => Get<NewMediaIPData>(0);
        public NewMediaIPData EmissionMedia => Opt<NewMediaIPData>(0);
    }

    public class RtpPayloadTypes : Asn1SequenceType
    {
        [Tag(0)] public INTEGER emiRtpPayloadType() => Get<INTEGER>(0);
        public long EmiRtpPayloadType { get => IntOf(0); set => emiRtpPayloadType().SetValue(value); }
    }

    // ---- audit / server facilities ----
    public class ServiceMsg : Asn1ChoiceType
    {
        [Tag(0)] public CSSite siteOutofService() => Get<CSSite>(0);
        [Tag(1)] public CSSite siteInService() => Get<CSSite>(1);
        public CSSite SiteOutofService => Opt<CSSite>(0);
        public CSSite SiteInService => Opt<CSSite>(1);
    }

    public class ServerFacilityList : Asn1SequenceOfType<ServerFacility, ServerFacilityList._element_>
    {
        public class _element_ : ServerFacility { }
    }

    public class ServerFacility : Asn1SequenceType
    {
        [Tag(0)] public Facility facility() => Get<Facility>(0);
        public Facility Facility => Opt<Facility>(0);
    }

    public class Facility : Asn1ChoiceType
    {
        [Tag(0)] public MWIInfo mWIInfo() => Get<MWIInfo>(0);
        [Tag(1)] public ForwardInfo forwardInfo() => Get<ForwardInfo>(1);
        [Tag(2)] public GroupInfo groupInfo() => Get<GroupInfo>(2);
        [Tag(3)] public PasswdInfo passwdInfo() => Get<PasswdInfo>(3);
        public MWIInfo MWIInfo => Opt<MWIInfo>(0);
        public ForwardInfo ForwardInfo => Opt<ForwardInfo>(1);
        public GroupInfo GroupInfo => Opt<GroupInfo>(2);
        public PasswdInfo PasswdInfo => Opt<PasswdInfo>(3);
    }

    public class MWIInfo : Asn1SequenceType
    {
        [Tag(0)] public INTEGER numberOfMessages() => Get<INTEGER>(0);
        [Tag(1)] public DirectoryNumber controllingUserNr() => Get<DirectoryNumber>(1);
        public DirectoryNumber ControllingUserNr => Opt<DirectoryNumber>(1);
    }

    public class GroupInfo : Asn1SequenceType
    {
        [Tag(0)] public ENUMERATED groupStatus() => Get<ENUMERATED>(0);
        public int GroupStatus { get => EnumOf(0); set => groupStatus().SetValue(value); }
    }

    public class PasswdInfo : Asn1SequenceType
    {
        [Tag(0)] public OCTET_STRING oldPasswd() => Get<OCTET_STRING>(0);
        public string OldPasswd { get => Opt<OCTET_STRING>(0)?.BinaryStringValue; set => oldPasswd().BinaryStringValue = value; }
    }
}
