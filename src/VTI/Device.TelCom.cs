/*
 * Turns telephony events from the VTI link into the device's generic call model and pushes the
 * results to listeners. onDeviceTelCom keeps three lazily built hashtables, tied to the CCO
 * reference, that hold the last TelCom, the CGenericCCo and the connections looked up as "c1" or
 * "c2" plus that reference. It updates them according to the message type, emits generic,
 * web-client and queue events, and then drops entries whose state has reached Null. It calls
 * onPreOfferingTelCom to forward, answer or reject a call before it rings, using m_forwardInfo and
 * the CCO limit. onSupervisionTelCom and onSupervisorTelCom handle supervised start and stop
 * messages, and onVoiceOrder relays RTP and DTMF voice orders while holding a lock on the device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PopcV3.MODULEPOPC;
using TWS_Logger;
using TWS_Constants;
using Telvirex.TWS.GenericClass;
using System.Threading;

namespace Telvirex.TWS.Server.VTI
{
    public partial class Device : Telvirex.TWS.GenericClass.CGenericDevice, IDevice
    {
        /// <summary>
        /// Dispatch du OnTelCom
        /// </summary>
        /// <param name="telCom"></param>
        /// <param name="deviceType"></param>
        public void onDeviceTelCom(TelComArgument telCom, EServiceDeviceType deviceType)
        {
            // Each call is traced with the device number and the numeric TelCom type before any
            // filtering, so ignored events still appear in the log.
            TWS_Logger.ClTrace.WriteLine("CDevice({0})-onTelCom({1})", new Object[] { base.m_Device, telCom.telComType().IntValue });
            try
            {
                // Set only when the side journal CCO, keyed "*" plus the CCO id, is created or
                // closed below; the removal near the end tests it.
                CGenericCCo saveJournalisationCCO = null;

                // These stay null when the switch does not fill them; the processing after the
                // switch handles each one only when it is not null.
                CGenericConnection genericConnection1 = null;
                CGenericConnection genericConnection2 = null;



                //Standard
                if (telCom.Com1.IsComCall() == true)
                {
                    // A call part with status 5 is ignored: the method returns before any table is
                    // touched, and the closing trace is not written.
                    if (telCom.Com1.ComCall.Status == 5)
                        return;
                }

                // The three tables are created on first use, so the device's first event builds
                // them and later events reuse them.
                if (p_telComs == null)
                    p_telComs = new Hashtable();

                if (p_genericConnections == null)
                    p_genericConnections = new Hashtable();

                if (p_genericCCos == null)
                    p_genericCCos = new Hashtable();

                // The printable CCO reference keys all three tables; connection keys add the "c1"
                // or "c2" prefix, so reference "12" gives "c112" and "c212".
                string CCOKey = telCom.refCCO().PrintableValue;

                // Only the latest TelCom per CCO is kept; a repeated reference overwrites the
                // earlier one.
                if (p_telComs.ContainsKey(CCOKey) == false)
                {
                    p_telComs.Add(CCOKey, telCom);
                }
                else
                {
                    p_telComs[CCOKey] = telCom;
                }

                // A teleservice request goes through the forward, answer or reject decision only
                // when pre-offering auto-answer is on; processing continues afterwards in both
                // cases.
                if ((uint)telCom.telComStatus().IntValue == (int)EutTelComStatus.rqtTeleServiceRequest &&
                    this.m_preOfferingAutoAnswer == true)
                {
                    this.onPreOfferingTelCom(telCom);
                }

                
                // The called number is the directory internal number converted from bytes; it is
                // later passed to setCalledSpeaker for both connections.
                byte[] arr = telCom.directoryNumber().internalNumber().ByteArrayValue;
                string calledPhoneNumber;
                Telvirex.TWS.GenericClass.ToolsBox.ByteToString(out calledPhoneNumber, ref arr);

                int intstatus = telCom.telComStatus().IntValue; ;
                // An active or waiting TelCom becomes the current one: its CCO key is remembered,
                // and the active connection is looked up as "c1" plus the integer CCO reference.
                if (intstatus == (int)ETelComValues.ActiveTelCom || intstatus == (int)ETelComValues.WaitingTelCom)
                {
                    this.p_activeTelCom = telCom;
                    this.p_activeCCoId = CCOKey;
                    this.p_genericActiveConnection = base.getGenericConnection(EConnectionNumber.c1.ToString() + this.p_activeTelCom.refCCO().IntValue.ToString());
                }

               
                // The offering TelCom is kept separately and is not cleared here when the call
                // moves on.
                if (intstatus == (int)ETelComValues.OfferingTelCom)
                {
                    this.p_offeringTelCom = telCom;
                }
                

                CGenericCCo genericCCo;
                // A new CCO gets a conference bridge id equal to the milliseconds since midnight:
                // at 10:15:30.250 this is 36,000,000 + 900,000 + 30,000 + 250 = 36,930,250.
                if (p_genericCCos.ContainsKey(CCOKey) == false)
                {
                    genericCCo = new CGenericCCo();
                    genericCCo.m_conferenceBridgeId = ((System.DateTime.Now.Hour * 3600 * 1000) + (System.DateTime.Now.Minute * 60 * 1000) + (System.DateTime.Now.Second * 1000) + (System.DateTime.Now.Millisecond));
                    p_genericCCos.Add(CCOKey, genericCCo);

                }
                else
                {
                    // An existing CCO is reused as it is, including its bridge id.
                    genericCCo = (CGenericCCo)p_genericCCos[CCOKey];

                }

                // The type is read before updateCCo, so the switch branches on the type the CCO
                // had before this message was applied.
                ECCoType ccoType = genericCCo.m_ccoType;

                // Both values are passed by ref, so updateCCo can replace the TelCom and the CCO
                // used from here on.
                updateCCo(ref telCom, ref genericCCo);

                string key1 = null;
                string key2 = null;
                // Each message type fills connection 1 and/or 2 from the com1 and com2 parts;
                // those connections then drive the common processing after the switch.
                switch (telCom.telComType().IntValue)
                {
                    case (int)ETelComMessageTypes.TelComEstablish:
                        // On Establish, connection 1 is updated only when com1 is a call, and
                        // connection 2 only when com2 exists and is a call.
                        if(telCom.Com1.IsComCall() == true)
                        {
                            key1 = EConnectionNumber.c1.ToString() + CCOKey;
                            genericConnection1 = updateConnection(key1, telCom.com1(), null);
                        }
                        
                        // For an internal incoming CCO, current values are saved, both connections
                        // and the CCO are set to Null with the internal-call reason, the whole CCO
                        // list is sent once, and the saved values are then put back, so listeners
                        // see a fresh internal call before the real state.
                        if (ccoType == ECCoType.internalIn)
                        {
                            key2 = EConnectionNumber.c2.ToString() + CCOKey;
                            genericConnection2 = getConnection(key2);

                            EConnectionState GCcurrentState = genericConnection1.m_currentState;
                            EStateReason GCCurrentReason = genericConnection1.m_currentReason;

                            EConnectionState GC2currentState = genericConnection2.m_currentState;
                            EStateReason GC2CurrentReason = genericConnection2.m_currentReason;

                            ECCoState CCoCurrentState = genericCCo.m_ccoState;
                            ECCoType CCoCurrentType = genericCCo.m_ccoType;


                            genericConnection1.m_currentState = EConnectionState.CallState_Null;
                            genericConnection2.m_currentState = EConnectionState.CallState_Null;

                            genericConnection1.m_currentReason = EStateReason.InitiationReason_internalCall;
                            genericConnection2.m_currentReason = EStateReason.InitiationReason_internalCall;



                            // updateCCoConnections runs while the connections still show Null, so
                            // the event sent next carries the reset values.
                            updateCCoConnections(ref genericCCo);

                            genericCCo.m_ccoState = ECCoState.CCoState_Null;
                            genericCCo.m_ccoType = ECCoType.internalIn;
                            base.sendGenericEvent(base.genericCCos);

                            //Reset
                            genericConnection1.m_currentState = GCcurrentState;
                            genericConnection1.m_currentReason = GCCurrentReason;
                            
                            // After the restore, connection 1 is marked OldNewEvent; connection
                            // 2's state and reason are not put back and stay Null with the
                            // internal-call reason unless the com2 update below sets them.
                            genericConnection1.m_eventReason = EEventReason.OldNewEvent;
                            genericCCo.m_ccoState = CCoCurrentState;
                            genericCCo.m_ccoType = CCoCurrentType;
                        }
                        if (telCom.HasCom2())
                        {
                            if(telCom.Com2.IsComCall())
                            {
                                key2 = EConnectionNumber.c2.ToString() + CCOKey;

                                genericConnection2 = updateConnection(key2, telCom.com2(), null, false);
                            }

                        }
                        // On Establish, the call action is computed for connection 1.
                        updateConnectionCallAction(genericConnection1, telCom);
                        //Gestion du CALLLOG de la connexion dont le cart broadworks est specifique -Normalement reçu pendant le sonnerie
                        if (genericConnection1.m_currentReason == EStateReason.InitiationReason_vicarié)
                        {
                            genericConnection1.m_currentReason = this.getStateReason(telCom.com1().comCall().remoteUser().status());
                            if (genericConnection1.m_currentReason == EStateReason.CLEARING_CAUSE_NO_ANSWER)
                            {
                                genericConnection1.m_connectionDirection = EConnectionDirection.eOut;
                            }
                        }
                        break;
                    case (int)ETelComMessageTypes.TelComAnswer:
                        // On Answer, connections 1 and 2 are updated from com1 and com2 whenever
                        // each is a call.
                        if (telCom.Com1.IsComCall() == true)
                        {
                            key1 = EConnectionNumber.c1.ToString() + CCOKey;
                            genericConnection1 = updateConnection(key1, telCom.com1(), null);
                        }

                        if (telCom.Com2.IsComCall() == true)
                        {
                            key2 = EConnectionNumber.c2.ToString() + CCOKey;
                            genericConnection2 = updateConnection(key2, telCom.com2(), null);
                        }

                        if (ccoType == ECCoType.internalIn)
                        {
                            // When both parties already show connected, the CCO simply stays
                            // internal incoming; otherwise the same save, reset, send and restore
                            // as on Establish is applied, and here both connections are restored.
                            if (genericConnection1.m_currentState == EConnectionState.CallState_Connected && genericConnection2.m_currentState == EConnectionState.CallState_Connected)
                            {
                                genericCCo.m_ccoType = ECCoType.internalIn;
                            }
                            else
                            {
                                EConnectionState CalledState = genericConnection1.m_currentState;
                                EConnectionState CalledState2 = genericConnection2.m_currentState;

                                EStateReason CalledReason = genericConnection1.m_currentReason;
                                EStateReason CalledReason2 = genericConnection2.m_currentReason;

                                ECCoState CCoCurrentState = genericCCo.m_ccoState;
                                ECCoType CCoCurrentType = genericCCo.m_ccoType;

                                genericConnection1.m_currentState = EConnectionState.CallState_Null;
                                genericConnection2.m_currentState = EConnectionState.CallState_Null;


                                genericConnection1.m_currentReason = EStateReason.InitiationReason_internalCall;
                                genericConnection2.m_currentReason = EStateReason.InitiationReason_internalCall;

                                
                                updateCCoConnections(ref genericCCo);

                                genericCCo.m_ccoState = ECCoState.CCoState_Null;
                                genericCCo.m_ccoType = ECCoType.internalIn;

                                //Pour ne pas avoir de latence entre l'evenement et le callaction de l'appel en cours 
                                //Raison: lorsque l'on arrive ici les 2 postes sont en etat connecté d'ou l'evenement callaction incohérent
                                genericConnection1.m_callAction = new CCallAction();
                                genericConnection2.m_callAction = new CCallAction();
                                base.sendGenericEvent(base.genericCCos);
                                

                                genericConnection1.m_currentState = CalledState;
                                genericConnection2.m_currentState = CalledState2;
                                genericConnection1.m_currentReason = CalledReason;
                                genericConnection2.m_currentReason = CalledReason2;
                                genericCCo.m_ccoState = CCoCurrentState;
                                genericCCo.m_ccoType = CCoCurrentType;
                            }
                        }
                        // The call action goes to the side that started the call: connection 1 if
                        // its last state was Initiated, otherwise connection 2; the other side
                        // gets an empty CCallAction.
                        if (genericConnection1.m_lastState == EConnectionState.CallState_Initiated)
                        {
                            updateConnectionCallAction(genericConnection1, telCom);
                            genericConnection2.m_callAction = new CCallAction();
                        }
                        else
                        {
                            updateConnectionCallAction(genericConnection2, telCom);
                            genericConnection1.m_callAction = new CCallAction();
                        }

                        break;
                    case (int)ETelComMessageTypes.TelComDestroy:
                        // On Destroy, connection 2 is optional, and each use of it below is
                        // guarded by a null test.
                        if (telCom.Com1 != null)
                        {
                            key1 = EConnectionNumber.c1.ToString() + CCOKey;
                            genericConnection1 = updateConnection(key1, telCom.com1(), null);
                        }

                        if (telCom.HasCom2())
                        {
                            key2 = EConnectionNumber.c2.ToString() + CCOKey;
                            genericConnection2 = updateConnection(key2, telCom.com2(), null);
                        }
                        // An external outgoing CCO is first reported as cleared: connections set
                        // to Null with empty actions, the CCO set to Null, connections saved when
                        // the name service is on, and the full list sent.
                        if (ccoType == ECCoType.externalOut)
                        {
                            genericConnection1.m_currentState = EConnectionState.CallState_Null;
                            if (genericConnection2 != null)
                                genericConnection2.m_currentState = EConnectionState.CallState_Null;
                            genericConnection1.m_callAction = new CCallAction();
                            if (genericConnection2 != null)
                                genericConnection2.m_callAction = new CCallAction();

                            updateCCoConnections(ref genericCCo);

                            genericCCo.m_ccoState = ECCoState.CCoState_Null;
                            if (isNameServiceEnable == true)
                            {
                                CGenericConnection.save(genericConnection1, false);
                                if (genericConnection2 != null)
                                    CGenericConnection.save(genericConnection2, false);
                            }
                            base.sendGenericEvent(base.genericCCos);

                        }
                        // Whatever the type was, the CCO then takes state Outgoing with type
                        // internalIn, and the connections become Initiated before the common
                        // processing.
                        genericCCo.m_ccoState = ECCoState.CCoState_Outgoing;
                        genericCCo.m_ccoType = ECCoType.internalIn;
                        genericConnection1.m_currentState = EConnectionState.CallState_Initiated;
                        if (genericConnection2 != null)
                            genericConnection2.m_currentState = EConnectionState.CallState_Initiated;
                        // This test matches the case label itself, so connection 1's call action
                        // is updated on each Destroy.
                        if ((uint)telCom.telComType().IntValue == (int)ETelComMessageTypes.TelComDestroy)
                        {
                            updateConnectionCallAction(genericConnection1, telCom);
                        }

                        break;

                    case (int)ETelComMessageTypes.TelComConclusion:
                        // Conclusion updates only connections already present in the table; an
                        // unknown key leaves the connection null and skips its later processing.
                        if (telCom.Com1 != null)
                        {
                            key1 = EConnectionNumber.c1.ToString() + CCOKey;
                            if (p_genericConnections.ContainsKey(key1))
                            {
                                genericConnection1 = updateConnection(key1, telCom.com1(), null);
                            }
                        }


                        if (telCom.HasCom2() == true)
                        {
                            if (telCom.Com2.IsComCall() == true)
                            {
                                key2 = EConnectionNumber.c2.ToString() + CCOKey;
                                if (p_genericConnections.ContainsKey(key2))
                                {
                                    genericConnection2 = updateConnection(key2, telCom.com2(), null);
                                }
                            }
                        }
                        // On Conclusion, the call action is computed for connection 1 only.
                        updateConnectionCallAction(genericConnection1, telCom);
                        break;
                    // On this path, supervised start or stop only notifies the web client and
                    // returns, skipping CCO processing, cleanup, auto-answer and the closing
                    // trace; without com1 the message falls through to the common processing.
                    case (int)ETelComMessageTypes.TelComSupervisedStart:
                    case (int)ETelComMessageTypes.TelComSupervisedStop:

                        if (telCom.Com1 != null)
                        {
                            string keysup1 = EConnectionNumber.c1.ToString() + CCOKey;
                            CGenericConnectionSupervision connection = updateSupervisionConnection(keysup1, telCom);
                            this.WebClientSendSupervisionEvent(ref connection);
                            return;
                        }
                        break;


                }

                // The CCO's connection list is refreshed from the updated connections before any
                // event is built.
                updateCCoConnections(ref genericCCo);

                // A conference CCO sends only itself and returns, so no per-connection event, call
                // log, cleanup or auto-answer runs, and m_autoAnswerFrom is left as it is.
                if (genericCCo.m_ccoState == ECCoState.CCoState_Conference)
                {
                    genericConnection1.updateGenericUser();
                    sendGenericEvent(genericCCo);
                    return;
                }


                if (genericConnection1 != null)
                {
                    // A queue id, when set, is copied onto connection 1 so that the queue event
                    // sent later refers to the same queue.
                    if (queueGuid != null)
                        genericConnection1.m_queueGuid = queueGuid;

                    // setCurrentState runs before the Unknown test; an Unknown state skips the
                    // speakers, the user and the web event, but still reaches the statistics call
                    // log.
                    genericConnection1.setCurrentState();

                    if (genericConnection1.m_currentState != EConnectionState.CallState_Unknown)
                    {
                        updateConversationSpeakers(genericConnection1);
                        genericConnection1.updateGenericUser();
                        // The same called number from the directory is used for both connections
                        // of this event.
                        genericConnection1.setCalledSpeaker(m_domainGuid, genericConnection1.m_connectionDirection, calledPhoneNumber);

                        if (this != null)
                        {

                            WebClientSendConnectionEvent(genericConnection1);
                        }

                    }

                    this.setSpeakerCallLogForStats(ref genericConnection1);
                }

                if (genericConnection2 != null)
                {
                    // Connection 2 goes through the same steps as connection 1, except for the
                    // queue id.
                    genericConnection2.setCurrentState();

                    if (genericConnection2.m_currentState != EConnectionState.CallState_Unknown)
                    {
                        updateConversationSpeakers(genericConnection2);
                        genericConnection2.updateGenericUser();
                        genericConnection2.setCalledSpeaker(m_domainGuid, genericConnection2.m_connectionDirection, calledPhoneNumber);
                        if (this != null)
                        {

                            WebClientSendConnectionEvent(genericConnection2);
                        }

                    }

                    this.setSpeakerCallLogForStats(ref genericConnection2);
                }

                // When the facility action check with 0x29 passes and com1 has a second remote
                // user, a side journal CCO with one ringing connection is built under "*" plus the
                // CCO id; Hashtable.Add throws if that id already exists, and the handler below
                // then logs the exception and stops processing.
                if (this.isFactelActionOk(ref telCom, 0x29))
                {
                    if (telCom.Com1.ComCall.RemoteUser2.Status != 0)
                    {
                        saveJournalisationCCO = new CGenericCCo();
                        saveJournalisationCCO.m_ccoId = "*" + genericCCo.m_ccoId;
                        saveJournalisationCCO.m_ccoState = ECCoState.CCoState_Offering;
                        saveJournalisationCCO.m_ccoType = ECCoType.internalOut;
                        CGenericConnection saveJournalisationConnection = new CGenericConnection();
                        // The connection key takes the prefix too: CCO id "12" gives "*12" and
                        // connection key "c1*12".
                        string keySaveJournalisation = EConnectionNumber.c1.ToString() + saveJournalisationCCO.m_ccoId;
                        saveJournalisationConnection = updateConnection(keySaveJournalisation, telCom.com1(), null);
                        // The connection is forced to Ringing and its speaker is taken from
                        // remoteUser2's number; the direction is set to internal only after the
                        // user update.
                        saveJournalisationConnection.m_currentState = EConnectionState.CallState_Ringing;
                        saveJournalisationConnection.setSpeaker(0, this.m_domainGuid, saveJournalisationConnection.m_connectionDirection, getRemoteUserNumber(telCom.com1().comCall().remoteUser2()));
                        updateConversationSpeakers(saveJournalisationConnection);
                        saveJournalisationConnection.updateGenericUser();
                        saveJournalisationConnection.m_connectionDirection = EConnectionDirection.eInt;
                        saveJournalisationCCO.m_Connections = new CGenericConnection[1];
                        saveJournalisationCCO.m_Connections[0] = saveJournalisationConnection;

                        p_genericCCos.Add(saveJournalisationCCO.m_ccoId, saveJournalisationCCO);
                    }
                }
                else if (p_genericCCos.ContainsKey("*" + genericCCo.m_ccoId))
                {
                    // Otherwise, an existing journal CCO for this call is closed: state Null, type
                    // free, its single connection set to Null and logged; the CCO itself is
                    // removed after the connection cleanup below.
                    saveJournalisationCCO = (CGenericCCo)p_genericCCos["*" + genericCCo.m_ccoId];
                    saveJournalisationCCO.m_ccoState = ECCoState.CCoState_Null;
                    saveJournalisationCCO.m_ccoType = ECCoType.CCOStateFree;
                    CGenericConnection saveJournalisationConnection = saveJournalisationCCO.m_Connections[0];
                    saveJournalisationConnection.m_currentState = EConnectionState.CallState_Null;
                    base.updateConverssationCallLog(saveJournalisationConnection);
                }
                // The full CCO list is sent after each event, and OnDeviceEvent subscribers then
                // receive the same list.
                base.sendGenericEvent(base.genericCCos);

                if (OnDeviceEvent != null)
                    OnDeviceEvent(base.genericCCos);

                if (base.m_DeviceType == EServiceDeviceType.ePhoneDevice)
                {
                    // Phone devices also receive the current ring tone as a sound event.
                    CGenericSoundEvent genericSoundEvent = new CGenericSoundEvent(m_currentRingTone);
                    base.sendGenericEvent(genericSoundEvent);
                }

                if (queueGuid != null)
                {
                    if (base.m_Device == "2014")
                    {
                        // An extra trace step is written for this one device number only.
                        TWS_Logger.ClTrace.WriteLine("CDevice({0})-onTelCom({1}->Step8)", new Object[] { base.m_Device, telCom.telComType().IntValue });
                    }
                    base.sendGenericQueueEvent(genericConnection1);
                }

                // A connection that reached Null is logged, unset as the active connection,
                // removed from m_Delivered and dropped from the table, unless it cleared as busy,
                // in which case it stays listed.
                if (genericConnection1 != null)
                {
                    if (genericConnection1.m_currentState == EConnectionState.CallState_Null)
                    {
                        base.updateConverssationCallLog(genericConnection1);
                        if (this.p_genericActiveConnection != null && this.p_genericActiveConnection.m_connectionId == genericConnection1.m_connectionId)
                        {
                            this.p_genericActiveConnection = null;
                        }

                        if (m_Delivered.Contains(genericConnection1))
                        {
                            m_Delivered.Remove(genericConnection1);
                        }

                        if (genericConnection1.m_currentReason != EStateReason.CLEARING_CAUSE_BUSY)
                        {
                            p_genericConnections.Remove(genericConnection1.m_connectionId);
                        }
                    }
                    else if (genericConnection1.m_currentState == EConnectionState.CallState_Idle)
                    {
                        // An Idle connection is cleared through ClearConnection only when
                        // auto-clear on disconnect is on.
                        if (m_disconnectAutoclear == true)
                        {
                            this.ClearConnection(genericConnection1.m_connectionId);
                        }
                    }
                    else if (genericConnection1.m_currentState == EConnectionState.CallState_Ringing &&
                             genericConnection1.m_connectionDirection == EConnectionDirection.eOut)
                    {
                        // For an outgoing ringing call with no forwarded or redirected user and
                        // exactly one user, that user's raw number becomes m_lastCalledNumber.
                        if (genericConnection1.genericForwardedUser == null &&
                            genericConnection1.genericLastRedirectedUser == null &&
                            genericConnection1.m_Users != null && genericConnection1.m_Users.Length == 1)
                        {
                            m_lastCalledNumber = genericConnection1.m_Users[0].m_rawUserNumber;
                        }
                    }
                }

                // Connection 2 gets the same cleanup as connection 1, without the Idle auto-clear
                // step.
                if (genericConnection2 != null)
                {
                    if (genericConnection2.m_currentState == EConnectionState.CallState_Null)
                    {
                        base.updateConverssationCallLog(genericConnection2);

                        if (this.p_genericActiveConnection != null && this.p_genericActiveConnection.m_connectionId == genericConnection2.m_connectionId)
                        {
                            this.p_genericActiveConnection = null;
                        }
                        if (m_Delivered.Contains(genericConnection2))
                        {
                            m_Delivered.Remove(genericConnection2);
                        }
                        if (genericConnection2.m_currentReason != EStateReason.CLEARING_CAUSE_BUSY)
                        {
                            p_genericConnections.Remove(genericConnection2.m_connectionId);
                        }
                    }
                    else if (genericConnection2.m_currentState == EConnectionState.CallState_Ringing &&
                             genericConnection2.m_connectionDirection == EConnectionDirection.eOut)
                    {
                        if (genericConnection2.genericForwardedUser == null &&
                            genericConnection2.genericLastRedirectedUser == null &&
                            genericConnection2.m_Users != null && genericConnection2.m_Users.Length == 1)
                        {
                            m_lastCalledNumber = genericConnection2.m_Users[0].m_rawUserNumber;
                        }

                    }

                    // When connection 1 ended but connection 2 is still live, connection 2 moves
                    // to connection 1's id: with ids "c112" and "c212", one entry "c112" remains
                    // and holds connection 2.
                    if (genericConnection1 != null && genericConnection1.m_currentState == EConnectionState.CallState_Null && genericConnection2.m_currentState != EConnectionState.CallState_Null)
                    {
                        p_genericConnections.Remove(genericConnection2.m_connectionId);
                        genericConnection2.m_connectionId = genericConnection1.m_connectionId;
                        p_genericConnections[genericConnection2.m_connectionId] =  genericConnection2;
                        
                    }

                }

                // The closed journal CCO is removed, looked up as "*" plus the main CCO's id.
                if (saveJournalisationCCO != null && saveJournalisationCCO.m_ccoState == ECCoState.CCoState_Null)
                {
                    p_genericCCos.Remove("*" + genericCCo.m_ccoId);
                }
                // A Null CCO removes both its CCO entry and its stored TelCom, each looked up by
                // the CCO id.
                if (genericCCo.m_ccoState == ECCoState.CCoState_Null)
                {
                    p_genericCCos.Remove(genericCCo.m_ccoId);
                    p_telComs.Remove(genericCCo.m_ccoId);
                }

                // With no connection left, the web client receives a null connection event.
                if (p_genericConnections.Count == 0)
                {
                    CGenericConnection connectionNull = null;
                    WebClientSendConnectionEvent(connectionNull);


                }


                // A pending auto-answer number is compared with the last redirected user if there
                // is one, otherwise with the first user; on a match it is cleared, and the call is
                // answered after a pause of 150 ms or 500 ms that blocks this thread.
                if (base.m_autoAnswerFrom != null && genericCCo.m_ccoState == ECCoState.CCoState_Offering)
                {
                    if (genericCCo.m_Connections[0].genericLastRedirectedUser != null)
                    {
                        if (genericCCo.m_Connections[0].genericLastRedirectedUser.m_internalPublicUserNumber == base.m_autoAnswerFrom)
                        {
                            base.m_autoAnswerFrom = null;
                            System.Threading.Thread.Sleep(150);
                            this.AnswerCall(ref telCom);
                        }
                    }
                    else if (genericCCo.m_Connections[0].m_Users[0] != null)
                    {
                        if (genericCCo.m_Connections[0].m_Users[0].m_internalPublicUserNumber == base.m_autoAnswerFrom)
                        {
                            base.m_autoAnswerFrom = null;
                            System.Threading.Thread.Sleep(500);
                            this.AnswerCall(ref telCom);
                        }
                    }
                }

                // The auto-answer number is cleared after every event that reaches this point,
                // matched or not, so it applies to one event only.
                base.m_autoAnswerFrom = null;
            }
            catch (Exception exc)
            {
                // Any exception in the processing is logged with the method name and not rethrown,
                // and the closing trace still runs.
                base.writeException(exc, "onDeviceTelCom");
            }

            // The closing trace shows the table sizes after the event; the returns inside the try
            // skip it.
            ClTrace.WriteLine("CDevice({0})->OnTelCom()->CCos: {1} - Connections: {2}", new Object[] { base.m_Device, this.p_genericCCos.Count, this.p_genericConnections.Count });

        }



        /// <summary>
        /// Forwarding rules are tried in a fixed order and the first match wins: immediate (all,
        /// internal, external), busy (all, internal, external), then no-answer (all, internal,
        /// external). A caller counts as internal when its number is no longer than the device
        /// number, so with device "301", "305" is internal and "0145" is external. Each rule passes
        /// its own last argument to AcceptOfferingCallWithForwardInfo.
        /// </summary>
        public void onPreOfferingTelCom(TelComArgument telCom)
        {
            if (m_forwardInfo != null)
            {
                if (m_forwardInfo.Imm != null && m_forwardInfo.Imm != string.Empty)
                {
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.Imm, 0, 3);
                    return;
                }
                else if (m_forwardInfo.ImmInt != null && m_forwardInfo.ImmInt != string.Empty &&
                         this.getRemoteUserNumber(telCom.Com1.ComCall.RemoteUser).Length <= base.m_Device.Length)
                {
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.ImmInt, 0, 1);
                    return;
                }
                else if (m_forwardInfo.ImmExt != null && m_forwardInfo.ImmExt != string.Empty &&
                         this.getRemoteUserNumber(telCom.Com1.ComCall.RemoteUser).Length > base.m_Device.Length)
                {
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.ImmExt, 0, 2);
                    return;
                }
                else if (m_forwardInfo.Busy != null && m_forwardInfo.Busy != string.Empty && p_genericConnections.Count >= 1)
                {
                    // The busy rules apply only when at least one connection is already in the
                    // table.
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.Busy, 0, 6);
                    return;
                }
                else if (m_forwardInfo.BusyInt != null && m_forwardInfo.BusyInt != string.Empty && p_genericConnections.Count >= 1 &&
                         this.getRemoteUserNumber(telCom.Com1.ComCall.RemoteUser).Length <= base.m_Device.Length)
                {
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.BusyInt, 0, 4);
                    return;
                }
                else if (m_forwardInfo.BusyExt != null && m_forwardInfo.BusyExt != string.Empty && p_genericConnections.Count >= 1 &&
                         this.getRemoteUserNumber(telCom.Com1.ComCall.RemoteUser).Length > base.m_Device.Length)
                {
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.BusyExt, 0, 5);
                    return;
                }
                else if (m_forwardInfo.NoAns != null && m_forwardInfo.NoAns != string.Empty)
                {
                    // The no-answer rules pass 1500 instead of 0 as the third argument.
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.NoAns, 1500, 9);
                    return;
                }
                else if (m_forwardInfo.NoAnsInt != null && m_forwardInfo.NoAnsInt != string.Empty &&
                         this.getRemoteUserNumber(telCom.Com1.ComCall.RemoteUser).Length <= base.m_Device.Length)
                {
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.NoAnsInt, 1500, 7);
                    return;
                }
                else if (m_forwardInfo.NoAnsExt != null && m_forwardInfo.NoAnsExt != string.Empty &&
                         this.getRemoteUserNumber(telCom.Com1.ComCall.RemoteUser).Length > base.m_Device.Length)
                {
                    this.AcceptOfferingCallWithForwardInfo(ref telCom, m_forwardInfo.NoAnsExt, 1500, 8);
                    return;
                }

                else if (p_genericCCos.Count == 0)
                {
                    // When no rule matches, the call is answered if there are no CCOs or fewer
                    // than m_ccoNumber, and rejected otherwise: with m_ccoNumber 2, one CCO means
                    // answer and two mean reject.
                    this.AnswerOfferingCall(ref telCom);
                    return;

                }
                else if (m_ccoNumber > p_genericCCos.Count)
                {
                    this.AnswerOfferingCall(ref telCom);
                    return;
                }
                else
                {
                    this.RejectOfferingCall(ref telCom);
                    return;
                }
            }
            else
            {
                // Without forwarding info, only the CCO-count check applies.
                if (p_genericCCos.Count == 0)
                {
                    this.AnswerOfferingCall(ref telCom);
                    return;

                }
                else if (m_ccoNumber > p_genericCCos.Count)
                {
                    this.AnswerOfferingCall(ref telCom);
                    return;
                }
                else
                {
                    this.RejectOfferingCall(ref telCom);
                    return;
                }
            }

        }

        /// <summary>
        /// Handles supervised start and stop only: the connection keyed "c1" plus the CCO reference
        /// is updated and sent to the web client, then to a supervisor when supervisorGuid is set,
        /// otherwise as a generic event unless supervision is limited to intercom calls. Other
        /// types, or a missing com1, produce only the trace.
        /// </summary>
        public void onSupervisionTelCom(TelComArgument telCom)
        {
            TWS_Logger.ClTrace.WriteLine("CDevice({0})-onSupervisionTelCom({1})", new Object[] { base.m_Device, telCom.telComType().IntValue });
            string key = telCom.refCCO().PrintableValue;
            switch (telCom.telComType().IntValue)
            {
                case (int)ETelComMessageTypes.TelComSupervisedStart:
                case (int)ETelComMessageTypes.TelComSupervisedStop:
                    if (telCom.Com1 != null)
                    {
                        string key1 = EConnectionNumber.c1.ToString() + key;
                        CGenericConnectionSupervision supervisedConnection = updateSupervisionConnection(key1, telCom);
                        WebClientSendSupervisionEvent(ref supervisedConnection);
                        if (!string.IsNullOrEmpty(this.supervisorGuid))
                        {
                            sendGenericSupervisionEvent(supervisedConnection);
                        }
                        else
                        {
                            if (!VTIXMLCallSupervisionOfIntercomOnly)
                                sendGenericEvent(supervisedConnection);
                        }
                    }

                    break;
            }
        }


        /// <summary>
        /// Performs the same update for the supervisor-side start and stop types, but sends the
        /// generic event once per intercom user, with m_UserGuid set to that user's key and
        /// restored afterwards, before the web client is notified.
        /// </summary>
        public void onSupervisorTelCom(TelComArgument telCom)
        {
            TWS_Logger.ClTrace.WriteLine("CDevice({0})-onSupervisorTelCom({1})", new Object[] { base.m_Device, telCom.telComType().IntValue });
            string key = telCom.refCCO().PrintableValue;
            switch (telCom.telComType().IntValue)
            {
                case (int)ETelComMessageTypes.SupervisorTelComSupervisedStart:
                case (int)ETelComMessageTypes.SupervisorTelComSupervisedStop:
                    if (telCom.Com1 != null)
                    {
                        string key1 = EConnectionNumber.c1.ToString() + key;
                        CGenericConnectionSupervision supervisedConnection = updateSupervisionConnection(key1, telCom);
                        string UserGuid = m_UserGuid;
                        foreach (DictionaryEntry item in m_intercomUsers)
                        {
                            m_UserGuid = (string)item.Key;
                            sendGenericEvent(supervisedConnection);
                        }
                        m_UserGuid = UserGuid;
                        WebClientSendSupervisionEvent(ref supervisedConnection);
                    }

                    break;
            }
        }

        public void onVoiceOrder(VoiceOrdersArgument voiceOrder)
        {
            // Voice orders are handled under a lock on the device, so two orders for one device
            // are processed one after the other.
            lock (this)
            {
                TWS_Logger.ClTrace.WriteLine("CDevice({0})-onVoiceOrder(VoiceOrdersArgument)", new Object[] { base.m_Device });
                try
                {
                    // An order without an operation type, or a device without a voice-order
                    // holder, is ignored.
                    if (voiceOrder.OperationType != null && m_voiceOrders != null)
                    {
                        // The order is stored in m_voiceOrders and m_lastEvent is set before
                        // dispatching on the operation.
                        m_voiceOrders.SetValue(voiceOrder);
                        m_lastEvent = 7;

                        OperationType operation = voiceOrder.operationType();
                        // A command produces an RTP event built from the stored distant network,
                        // ports, coding and payload fields, plus a voice-order event for the web
                        // client; DTMF to play and received DTMF are each reported with success
                        // set.
                        if (operation.IsVOCommand())
                        {

                            Telvirex.TWS.GenericClass.CGenericRTPEvent genericRTPEvent = new Telvirex.TWS.GenericClass.CGenericRTPEvent();
                            genericRTPEvent.setFromVTIVoiceOrder(m_voCommand, this.m_distantNetwork, m_distantRTPTsapId, m_distantRTCPTsapId, m_distantcodageType, m_distantcodageSubType, m_distantframesNumber, m_rtpPayloadType);
                            base.sendGenericEvent(genericRTPEvent);
                            this.WebClientSendVoiceOrderEvent();
                        }
                        else if (operation.IsVODTMFtoPlay())
                        {
                            CGenericDTMFToPlay genericDTMFToPlay = new CGenericDTMFToPlay();
                            genericDTMFToPlay.dtmfEvent = m_voDTMFToPlay;
                            genericDTMFToPlay.success = true;
                            base.sendGenericEvent(genericDTMFToPlay);
                        }
                        else if (operation.IsVOEventDTMF())
                        {
                            CGenericDTMFEvent genericDTMFEvent = new CGenericDTMFEvent();
                            genericDTMFEvent.dtmfEvent = m_voDTMFEvent;
                            genericDTMFEvent.success = true;
                            base.sendGenericEvent(genericDTMFEvent);
                        }

                    }

                }
                catch (Exception exc)
                {
                    // Errors are logged inside the lock block, and the lock is released when the
                    // block is left.
                    base.writeException(exc, "onVoiceOrder");
                }
            }
        }

    } //EndClass
} // EndNameSpace
