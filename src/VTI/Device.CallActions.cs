/*
 * Exposes the remote media parameters of a call and the call-control actions of a device. The
 * read-only properties take codec, frame count, remote network address, RTP/RTCP ports and payload
 * type from m_voiceOrders. When m_PbxVersion is 1280 or more they read the newMediaIP layout;
 * otherwise they read the older mediaIP layout. Most call actions have a string overload and an
 * Active, Offering or Queued overload. These find a TelComArgument and pass it by ref to a core
 * overload, which checks that the action is allowed on that call and then sends it through
 * SendAction_CallList, SendAction_Factel, SendAction_SpecialKeys or SendAction_NumList. Several
 * core overloads first call the repeat guard isLastActionTimeToShort and then record
 * m_lastDeviceAction, so together they share m_lastActionDate and m_lastDeviceAction.
 */
using System;
using TWS_Constants;
using TWS_Context;
using TWS_Logger;
using Telvirex.TWS.GenericClass;
using PopcV3;

namespace Telvirex.TWS.Server.VTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Gives the remote frame count. At version 1280 or more it reads the first frameRate of
        /// the first encodingParams entry, and returns 0 when there is no media link, the link is
        /// not newMediaIP, or it has no emission media. Below 1280 it reads mediaIP framesNumber
        /// directly, without those presence checks.
        /// </summary>
        public int m_distantframesNumber
        {
            get
            {
                // The value 1280 is the version split used by every property in this file to
                // choose between the newMediaIP and mediaIP structures.
                if (m_PbxVersion >= 1280)
                {
                    if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().IsNewMediaIP() && m_voiceOrders.mediaLinkType().newMediaIP().EmissionMedia != null)
                    {
                        // Only element 0 of encodingParams and of frameRate is read; any other
                        // entries are ignored.
                        MODULEPOPC.EncodingParamsData encodingParamsData = m_voiceOrders.mediaLinkType().newMediaIP().emissionMedia().encodingParams().Get(0);
                        MODULEPOPC.FrameRateData frameRateData = encodingParamsData.frameRate().Get(0);

                        return (int)frameRateData.IntValue;
                    }
                }
                else
                {
                    return (int)m_voiceOrders.mediaLinkType().mediaIP().emissionMedia().framesNumber().IntValue;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gives the remote coding type: the encodingLaw of the first encodingParams entry in the
        /// newMediaIP layout, or codageType in the mediaIP layout. The fallback is 0, as in the
        /// frame-count property.
        /// </summary>
        public int m_distantcodageType
        {
            get
            {
                if (m_PbxVersion >= 1280)
                {
                    if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().IsNewMediaIP() && m_voiceOrders.mediaLinkType().newMediaIP().EmissionMedia != null)
                    {
                        MODULEPOPC.EncodingParamsData encodingParamsData = m_voiceOrders.mediaLinkType().newMediaIP().emissionMedia().encodingParams().Get(0);
                        return encodingParamsData.encodingLaw().IntValue;
                    }
                }
                else
                {
                    return m_voiceOrders.mediaLinkType().mediaIP().emissionMedia().codageType().IntValue;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gives the remote coding subtype, taken as the first encodingSubLaw of the first
        /// encodingParams entry. Below version 1280 there is no such field, so the result is always
        /// 0.
        /// </summary>
        public int m_distantcodageSubType
        {
            get
            {
                if (m_PbxVersion >= 1280)
                {
                    if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().IsNewMediaIP() && m_voiceOrders.mediaLinkType().newMediaIP().EmissionMedia != null)
                    {
                        MODULEPOPC.EncodingParamsData encodingParamsData = m_voiceOrders.mediaLinkType().newMediaIP().emissionMedia().encodingParams().Get(0);
                        return encodingParamsData.encodingSubLaw().Get(0).IntValue;
                    }
                }
                else
                {
                    return 0;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gives the remote network address as text by passing the distantNetwork byte array to
        /// ToolsBox.IpToString. Both layouts check for the media link, its kind and its emission
        /// media. Any exception is written to the trace and the event log instead of being thrown,
        /// and the caller then gets string.Empty, as it does when the data is absent.
        /// </summary>
        public string m_distantNetwork
        {
            get
            {
                try
                {
                    byte[] data;

                    if (m_PbxVersion >= 1280)
                    {
                        if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().IsNewMediaIP() && m_voiceOrders.mediaLinkType().newMediaIP().EmissionMedia != null)
                        {
                            data = m_voiceOrders.mediaLinkType().newMediaIP().emissionMedia().distantNetwork().ByteArrayValue;
                            return ToolsBox.IpToString(ref data);
                        }
                    }
                    else
                    {
                        if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().IsMediaIP() && m_voiceOrders.mediaLinkType().mediaIP().EmissionMedia != null)
                        {
                            data = m_voiceOrders.mediaLinkType().mediaIP().emissionMedia().distantNetwork().ByteArrayValue;
                            return ToolsBox.IpToString(ref data);
                        }
                    }
                }
                catch (Exception e)
                {
                    ClTrace.WriteLine("m_distantNetwork: {0}-{1}", m_Device, e.Message);
                    ClTraceEvt.WriteEvt("Exception : {0}-{1}\n{2}n{3}", System.Diagnostics.EventLogEntryType.Error, m_Device, e.Message, e.Source, e.StackTrace);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gives the remote RTP TSAP identifier from whichever layout the version selects. Each
        /// branch checks the link kind and emission media, and the result is 0 when a check fails.
        /// </summary>
        public Int32 m_distantRTPTsapId
        {
            get
            {
                if (m_PbxVersion >= 1280)
                {
                    if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().IsNewMediaIP() && m_voiceOrders.mediaLinkType().newMediaIP().EmissionMedia != null)
                    {
                        return (Int32)m_voiceOrders.mediaLinkType().newMediaIP().emissionMedia().distantRTPTsapId().IntValue;
                    }
                }
                else if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().IsMediaIP() && m_voiceOrders.mediaLinkType().mediaIP().EmissionMedia != null)
                {
                    return (Int32)m_voiceOrders.mediaLinkType().mediaIP().emissionMedia().distantRTPTsapId().IntValue;
                }

                return 0;
            }
        }

        public Int32 m_distantRTCPTsapId
        {
            get
            {
                if (m_PbxVersion >= 1280)
                {
                    // This branch checks that NewMediaIP is not null, where the other properties
                    // call IsNewMediaIP(). The branch below 1280 reads mediaIP without any
                    // presence check.
                    if (m_voiceOrders.HasMediaLinkType() && m_voiceOrders.mediaLinkType().NewMediaIP != null && m_voiceOrders.mediaLinkType().newMediaIP().EmissionMedia != null)
                    {
                        return (Int32)m_voiceOrders.mediaLinkType().newMediaIP().emissionMedia().distantRTCPTsapId().IntValue;
                    }
                }
                else
                {
                    return (Int32)m_voiceOrders.mediaLinkType().mediaIP().emissionMedia().distantRTCPTsapId().IntValue;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gives the emitted RTP payload type only when the version is 1280 or more and payload
        /// types are present; in every other case it returns 0.
        /// </summary>
        public Int32 m_rtpPayloadType
        {
            get
            {
                if (m_PbxVersion >= 1280 && m_voiceOrders.HasRtpPayloadTypes())
                {
                    return (Int32)m_voiceOrders.RtpPayloadTypes.EmiRtpPayloadType;
                }

                return 0;
            }
        }

        /// <summary>
        /// Stores the local voice IP, port, codec name and frame rate exactly as given, with no
        /// check on the values.
        /// </summary>
        public void SetMediaConfig(string szIpVoice, int iPortVoice, string szCodec, int frameRate)
        {
            m_szIpVoice = szIpVoice;
            m_iPortVoice = iPortVoice;
            m_szCodec = szCodec;
            m_frameRate = frameRate;
        }

        /// <summary>
        /// Repeat guard for device actions. It returns true when the same action as
        /// m_lastDeviceAction comes again within disabledDoubleClickTime seconds. It never sets
        /// m_lastDeviceAction itself; the callers do that after it returns false.
        /// </summary>
        public bool isLastActionTimeToShort(EDeviceAction deviceAction)
        {
            // A value of -1 marks the guard as not loaded yet. On first use the window is read
            // from the "TWS_CTI-disabledDoubleClickTime" parameter, with a default of 1 second,
            // and the reference time starts at now.
            if (disabledDoubleClickTime == -1)
            {
                disabledDoubleClickTime = CContext.Controllers.Parameters.GetValue("TWS_CTI-disabledDoubleClickTime", 1);

                m_lastActionDate = DateTime.Now;
            }

            TimeSpan delay = DateTime.Now - m_lastActionDate;
            // Example with a 1-second window: ANSWER is accepted at t=0, and a second ANSWER at
            // t=0.4 s is rejected. A HOLD at t=0.4 s passes because the action differs, and
            // another ANSWER at t=1.2 s passes because 1.2 s is past the window.
            if (delay.Ticks < new TimeSpan(0, 0, disabledDoubleClickTime).Ticks && deviceAction == m_lastDeviceAction)
            {
                ClTrace.WriteLine("CDevice({0})->isLastActionTimeToShort({1})", m_Device, true);
                return true;
            }

            // The timestamp is refreshed only when an action is accepted. A rejected repeat
            // therefore does not extend the window: it is always measured from the last accepted
            // action.
            m_lastActionDate = DateTime.Now;

            return false;
        }

        /// <summary>
        /// Sends the alternate (swap calls) facility, code 2. The repeat guard runs before the null
        /// check, so a call with a null telCom still records ALTERNATE and refreshes the timestamp
        /// before it returns ERR_INEXISTE.
        /// </summary>
        public EError AlternateCall(ref MODULEPOPC.TelComArgument telCom)
        {
            ClTrace.WriteLine("CDevice({0})->AlternateCall()", m_Device);

            if (isLastActionTimeToShort(EDeviceAction.ALTERNATE))
            {
                return EError.ERR_TOO_SHORT_ACTIONS;
            }

            m_lastDeviceAction = EDeviceAction.ALTERNATE;

            MODULEPOPC.ActionCallList actionCallList;
            MODULEPOPC.ActionChoice actionChoice;

            if (telCom == null)
            {
                return EError.ERR_INEXISTE;
            }

            if (!isFactelActionOk(ref telCom, 2))
            {
                ClTrace.WriteLine("CDevice({0})->AlternateCall() - failed", m_Device);
                return EError.ERR_CONNEXION;
            }

            // Builds a FacTel action list with the single element 2 and sends it through
            // SendAction_CallList.
            actionCallList = new MODULEPOPC.ActionCallList();

            actionChoice = actionCallList.action_FacTel().NewElement();
            actionChoice.SetValue(2L);
            actionCallList.action_FacTel().Add(actionChoice);

            return SendAction_CallList(ref telCom, 2, actionCallList);
        }

        /// <summary>
        /// Finds the call from its identifier and alternates it through the core overload.
        /// </summary>
        public override EError AlternateCall(string szActiveCall, string szHeldCall)
        {
            ClTrace.WriteLine("CDevice->AlternateCall({0}-{1})", szActiveCall, m_Device);

            // getTelcom may give null for an unknown identifier; the core overload then returns
            // ERR_INEXISTE.
            MODULEPOPC.TelComArgument telCom = getTelcom(szActiveCall);
            return AlternateCall(ref telCom);
        }

        /// <summary>
        /// Alternates the call that getActiveTelCom returns.
        /// </summary>
        public override EError AlternateCallActive()
        {
            ClTrace.WriteLine("CDevice({0})->AlternateCallActive()", m_Device);

            MODULEPOPC.TelComArgument telCom = getActiveTelCom();
            return AlternateCall(ref telCom);
        }

        /// <summary>
        /// Answers the call. It first tries special key 38, then falls back to facility 41 if the
        /// key is not allowed. It returns ERR_CONNEXION when neither is allowed, and ERR_INEXISTE
        /// for a null telCom.
        /// </summary>
        public EError AnswerCall(ref MODULEPOPC.TelComArgument telCom)
        {
            ClTrace.WriteLine("CDevice({0})->AnswerCall()", m_Device);

            if (isLastActionTimeToShort(EDeviceAction.ANSWER))
            {
                return EError.ERR_TOO_SHORT_ACTIONS;
            }

            m_lastDeviceAction = EDeviceAction.ANSWER;

            if (telCom != null)
            {
                if (isSpecialKeysActionOk(ref telCom, 38))
                {
                    return SendAction_SpecialKeys(ref telCom, 1, 38L);
                }

                if (isFactelActionOk(ref telCom, 41))
                {
                    return SendAction_Factel(ref telCom, 1, 41L);
                }

                ClTrace.WriteLine("VTIControl->AnswerCall({0}) - failed", m_Device);
                return EError.ERR_CONNEXION;
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// A null identifier returns ERR_INEXISTE before any lookup, so the repeat guard is neither
        /// checked nor updated.
        /// </summary>
        public override EError AnswerCall(string szCall)
        {
            ClTrace.WriteLine("CDevice({0})->AnswerCall({1})", m_Device, szCall);

            if (szCall == null)
            {
                return EError.ERR_INEXISTE;
            }

            MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
            return AnswerCall(ref telCom);
        }

        /// <summary>
        /// Answers the connection that getQueueDeliveredConnection returns, using its connection
        /// identifier and the string overload, so the repeat guard still applies.
        /// </summary>
        public override EError AnswerCallQueued()
        {
            CGenericConnection connection = getQueueDeliveredConnection();
            if (connection != null)
            {
                ClTrace.WriteLine("CDevice({0})->AnswerCallQueued({1})", m_Device, connection.m_connectionId);
                return AnswerCall(connection.m_connectionId);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Only stores the number whose calls are to be answered automatically. It sends nothing
        /// and does not go through the repeat guard.
        /// </summary>
        public override EError AutoAnswerCallFrom(string szFrom)
        {
            ClTrace.WriteLine("CDevice({0})->AutoAnswerCallFrom({1})", m_Device, szFrom);
            m_autoAnswerFrom = szFrom;
            return EError.ERR_NONE;
        }

        /// <summary>
        /// Releases the call with special key 100 once the key is confirmed as allowed on this
        /// telCom.
        /// </summary>
        public EError ClearConnection(ref MODULEPOPC.TelComArgument telCom)
        {
            ClTrace.WriteLine("CDevice({0})->ClearConnection()", m_Device);

            if (isLastActionTimeToShort(EDeviceAction.CLEAR))
            {
                return EError.ERR_TOO_SHORT_ACTIONS;
            }

            m_lastDeviceAction = EDeviceAction.CLEAR;


            if (telCom != null)
            {
                if (!isSpecialKeysActionOk(ref telCom, 100))
                {
                    ClTrace.WriteLine("CDevice->ClearConnection({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }
                return SendAction_SpecialKeys(ref telCom, 1, 100L);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Releases the call that getActiveTelCom returns.
        /// </summary>
        public override EError ClearConnectionActive()
        {
            ClTrace.WriteLine("CDevice->ClearActiveConnection({0})", m_Device);
            MODULEPOPC.TelComArgument telCom = getActiveTelCom();
            return ClearConnection(ref telCom);
        }

        /// <summary>
        /// Finds the call by identifier and releases it through the core overload.
        /// </summary>
        public override EError ClearConnection(string szCall)
        {
            ClTrace.WriteLine("CDevice({0}->ClearConnection({1})", szCall, m_Device);

            MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
            return ClearConnection(ref telCom);
        }

        /// <summary>
        /// Conferences with facility code 3, built as a one-element FacTel list in the same way as
        /// AlternateCall. Here the repeat guard also runs before the null check.
        /// </summary>
        public EError ConferenceCall(ref MODULEPOPC.TelComArgument telCom)
        {
            ClTrace.WriteLine("CDevice({0})->ConferenceCall()", m_Device);

            if (isLastActionTimeToShort(EDeviceAction.CONFERENCE))
            {
                return EError.ERR_TOO_SHORT_ACTIONS;
            }

            m_lastDeviceAction = EDeviceAction.CONFERENCE;

            MODULEPOPC.ActionCallList actionCallList;
            MODULEPOPC.ActionChoice actionChoice;

            if (telCom != null)
            {
                if (!isFactelActionOk(ref telCom, 3))
                {
                    ClTrace.WriteLine("CDevice->ConferenceCall({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                actionCallList = new MODULEPOPC.ActionCallList();

                actionChoice = actionCallList.action_FacTel().NewElement();
                actionChoice.SetValue(3L);
                actionCallList.action_FacTel().Add(actionChoice);

                return SendAction_CallList(ref telCom, 2, actionCallList);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Both identifiers lose their first two characters before being compared. For example,
        /// "A1xyz" and "B2xyz" both give "xyz", so one telCom conference is sent. Different
        /// remainders start a separate CConferenceCall sequence instead. Because of Substring, an
        /// identifier shorter than two characters throws ArgumentOutOfRangeException, and a null
        /// one throws NullReferenceException.
        /// </summary>
        public override EError ConferenceCall(string szCall, string szHeldCall)
        {
            ClTrace.WriteLine("CDevice({0})->ConferenceCall({1})", m_Device, szCall);

            string szCall2 = szCall.Substring(2, szCall.Length - 2);
            string szHeldCall2 = szHeldCall.Substring(2, szHeldCall.Length - 2);

            if (szHeldCall2 == szCall2)
            {
                MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
                return ConferenceCall(ref telCom);
            }
            else
            {
                CConferenceCall conferenceCall = new CConferenceCall(this, szCall, szHeldCall);
                return conferenceCall.Start();
            }
        }

        /// <summary>
        /// Conferences the call that getActiveTelCom returns.
        /// </summary>
        public override EError ConferenceCallActive()
        {
            ClTrace.WriteLine("CDevice({0})->ConferenceCallActive()", m_Device);

            MODULEPOPC.TelComArgument telCom = getActiveTelCom();
            return ConferenceCall(ref telCom);
        }

        /// <summary>
        /// Starts a consultation call to szTo. The telCom must have com2 with a ComNum, and its
        /// action list must offer MakeConsultCall; if any of these is missing the result is
        /// ERR_CONNEXION.
        /// </summary>
        public EError ConsultationCall(ref MODULEPOPC.TelComArgument telCom, string szTo)
        {
            ClTrace.WriteLine("CDevice({0}->ConsultationCall({1})", m_Device, szTo);

            MODULEPOPC.ActionNumList actionNumList;
            Byte[] returnConverted;

            if (isLastActionTimeToShort(EDeviceAction.CONSULTATION))
            {
                return EError.ERR_TOO_SHORT_ACTIONS;
            }

            m_lastDeviceAction = EDeviceAction.CONSULTATION;

            if (telCom != null)
            {
                if (!telCom.HasCom2())
                {
                    ClTrace.WriteLine("CDevice->ConsultationCall({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                if (telCom.com2().ComNum == null)
                {
                    ClTrace.WriteLine("CDevice->ConsultationCall({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                if (!telCom.com2().comNum().actionNumList().HasAction_MakeConsultCall())
                {
                    ClTrace.WriteLine("CDevice->ConsultationCall({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                actionNumList = new MODULEPOPC.ActionNumList();
                // The byte buffer is sized to szTo.Length before ToolsBox.StringToByte fills it,
                // so a null szTo throws here.
                returnConverted = new Byte[szTo.Length];
                ToolsBox.StringToByte(szTo, ref returnConverted);
                actionNumList.action_MakeConsultCall().returnValue().SetValue(returnConverted);
                // The number goes in as the action's return value, with dialNormal set to 1, and
                // the list is sent through SendAction_NumList.
                actionNumList.action_MakeConsultCall().dialNormal().SetValue(1);

                m_lastDeviceAction = EDeviceAction.CONSULTATION;

                return SendAction_NumList(ref telCom, 2, actionNumList);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Finds the call by identifier and makes the consultation call through the core overload.
        /// </summary>
        public override EError ConsultationCall(string szCall, string szTo, bool isTransfer = false)
        {
            ClTrace.WriteLine("CDevice({0}->ConsultationCall({1})", m_Device, szTo);

            MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
            return ConsultationCall(ref telCom, szTo);
        }

        /// <summary>
        /// Makes a consultation call from the call that getActiveTelCom returns.
        /// </summary>
        public override EError ConsultationCallActive(string szTo)
        {
            ClTrace.WriteLine("CDevice({0})->ConsultationCallActive({1})", m_Device, szTo);

            MODULEPOPC.TelComArgument telCom = getActiveTelCom();
            return ConsultationCall(ref telCom, szTo);
        }

        /// <summary>
        /// Redirects the call to szTo with a Redirect num-list action built in the same way as the
        /// consultation call. This overload does not use the repeat guard, and it reads com2()
        /// without first checking HasCom2. DIVERT is recorded only once every check has passed.
        /// </summary>
        public EError DivertCall(ref MODULEPOPC.TelComArgument telCom, string szTo)
        {
            ClTrace.WriteLine("CDevice({0})->DivertCall({1})", m_Device, szTo);


            MODULEPOPC.ActionNumList actionNumList;
            Byte[] returnConverted;

            if (telCom != null)
            {
                if (telCom.com2().ComNum == null)
                {
                    ClTrace.WriteLine("CDevice->DivertCall({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                if (!telCom.com2().comNum().actionNumList().HasAction_Redirect())
                {
                    ClTrace.WriteLine("CDevice->DivertCall({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                actionNumList = new MODULEPOPC.ActionNumList();
                returnConverted = new Byte[szTo.Length];
                ToolsBox.StringToByte(szTo, ref returnConverted);
                actionNumList.action_Redirect().returnValue().SetValue(returnConverted);
                actionNumList.action_Redirect().dialNormal().SetValue(1);

                m_lastDeviceAction = EDeviceAction.DIVERT;

                return SendAction_NumList(ref telCom, 2, actionNumList);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Finds the call by identifier and diverts it.
        /// </summary>
        public override EError DivertCall(string szCall, string szTo)
        {
            ClTrace.WriteLine("CDevice({0})->DivertCall({1})", m_Device, szTo);

            MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
            return DivertCall(ref telCom, szTo);
        }

        /// <summary>
        /// Follows the same path as DivertCall(string, string), by identifier lookup.
        /// </summary>
        public override EError DivertCallFromQueue(string szCall, string szTo)
        {
            ClTrace.WriteLine("CDevice({0})->DivertCallFromQueue({1})", m_Device, szTo);

            MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
            return DivertCall(ref telCom, szTo);
        }

        /// <summary>
        /// Takes the offering call from getOfferingTelCom, not the active call.
        /// </summary>
        public override EError DivertCallActive(string szTo)
        {
            ClTrace.WriteLine("CDevice({0})->DivertCallActive({1})", m_Device, szTo);

            MODULEPOPC.TelComArgument telCom = getOfferingTelCom();
            return DivertCall(ref telCom, szTo);
        }

        /// <summary>
        /// Applies the repeat guard for DIVERT here, because the core DivertCall does not.
        /// m_lastDeviceAction is set only later, inside the core overload, and only when the
        /// redirect is actually sent.
        /// </summary>
        public override EError DivertCallQueued(string szTo)
        {
            ClTrace.WriteLine("CDevice->DivertCallQueued({0})", m_Device);

            if (isLastActionTimeToShort(EDeviceAction.DIVERT))
            {
                return EError.ERR_TOO_SHORT_ACTIONS;
            }

            CGenericConnection connection = getQueueDeliveredConnection();

            if (connection != null)
            {
                // Diverts through the string overload, using the identifier of the connection
                // delivered from the queue.
                return DivertCall(connection.m_connectionId, szTo);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Intrudes with facility 11. It neither checks nor updates the repeat guard or
        /// m_lastDeviceAction.
        /// </summary>
        public EError IntrudeConnection(ref MODULEPOPC.TelComArgument telCom)
        {
            ClTrace.WriteLine("CDevice({0})->IntrudeConnection", m_Device);

            if (telCom != null)
            {
                if (!isFactelActionOk(ref telCom, 11))
                {
                    ClTrace.WriteLine("CDevice->IntrudeConnection({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                return SendAction_Factel(ref telCom, 1, 11L);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Intrudes on the call that getActiveTelCom returns.
        /// </summary>
        public override EError IntrudeConnectionActive()
        {
            ClTrace.WriteLine("CDevice({0})->IntrudeConnectionActive()", m_Device);

            MODULEPOPC.TelComArgument telCom = getActiveTelCom();
            return IntrudeConnection(ref telCom);
        }

        /// <summary>
        /// Finds the call by identifier and intrudes on it.
        /// </summary>
        public override EError IntrudeConnection(string szCall)
        {
            ClTrace.WriteLine("CDevice({0})->IntrudeConnection({1})", m_Device, szCall);

            MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
            return IntrudeConnection(ref telCom);
        }

        /// <summary>
        /// Holds the call with special key 110. HOLD is recorded before the null and permission
        /// checks, so a failed attempt still counts for the repeat guard.
        /// </summary>
        public EError HoldCall(ref MODULEPOPC.TelComArgument telCom)
        {
            ClTrace.WriteLine("CDevice({0})->HoldCall()", m_Device);

            if (isLastActionTimeToShort(EDeviceAction.HOLD))
            {
                return EError.ERR_TOO_SHORT_ACTIONS;
            }

            m_lastDeviceAction = EDeviceAction.HOLD;


            if (telCom != null)
            {
                if (!isSpecialKeysActionOk(ref telCom, 110))
                {
                    ClTrace.WriteLine("CDevice->HoldCall({0}) - failed", m_Device);
                    return EError.ERR_CONNEXION;
                }

                m_lastDeviceAction = EDeviceAction.HOLD;
                return SendAction_SpecialKeys(ref telCom, 1, 110L);
            }

            return EError.ERR_INEXISTE;
        }

        /// <summary>
        /// Finds the call by identifier and holds it.
        /// </summary>
        public override EError HoldCall(string szCall)
        {
            ClTrace.WriteLine("CDevice({0})->HoldCall({1})", m_Device, szCall);

            MODULEPOPC.TelComArgument telCom = getTelcom(szCall);
            return HoldCall(ref telCom);
        }

        /// <summary>
        /// Holds the call that getActiveTelCom returns.
        /// </summary>
        public override EError HoldCallActive()
        {
            ClTrace.WriteLine("CDevice({0})->HoldCallActive()", m_Device);

            MODULEPOPC.TelComArgument telCom = getActiveTelCom();
            return HoldCall(ref telCom);
        }
    }
}
