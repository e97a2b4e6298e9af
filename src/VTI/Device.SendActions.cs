/*
 * Converts remote-user data received from the switch into local values, and builds and sends
 * outgoing telCom invoke PDUs that carry special-key, FacTel, call-list, number-list or DTMF
 * actions, plus monitor start, stop and reset requests. Each send method first writes its action
 * into the caller's TelComArgument. It then, under lock(m_pdu), puts the telComValue opcode and
 * that argument into the shared m_pdu, sends it through m_provider and logs it as "Out". A send
 * result of -1 is logged again as "Err" and returned as EError.TECHNICAL.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Timers;
using System.Threading;
using PopcV3;
using PopcV3.MODULEPOPC;
using Unigone.Asn1RT.Type;
using PopcV3.Remote_Operations_Generic_ROS_PDUs;

using TWS_Constants;
using Telvirex.TWS.GenericClass;


/* CTI Service Desk
 * ATTENTION
 * GENERATION l'assembly SpcrPopc2Proxy permettant d'avoir le type
 * Ros a partir de Popc.asn
 * Menu : Tools/Generate Proxy pour PopcV3 CStiService
 */

namespace Telvirex.TWS.Server.VTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        #region réception PDU

        // Transformation de RemoteUser status d'obligine en connectionSate
        private EConnectionState getUserStatus(RemoteUserStatus ru)
        {
            // Maps the numeric remote-user status to a connection state. Several codes fold into
            // one state: 0, 1 and 2 all give OFFHOOK_ACTIVE. Codes with no case, such as 9 or 20,
            // fall to the default and read as IDLE, the same result as code 6.
            switch (ru.IntValue)
            {
                case 0:
                case 1:
                case 2:
                    return EConnectionState.OFFHOOK_ACTIVE;
                case 4:
                    return EConnectionState.HOLD;
                case 5:
                case 14:
                case 8:
                case 7:
                case 3:
                case 18:
                case 10:
                case 11:
                    return EConnectionState.BUSY;
                case 6:
                    return EConnectionState.IDLE;
                case 19:
                    return EConnectionState.DIALING;
                case 21:
                    return EConnectionState.RINGING;
                default:
                    return EConnectionState.IDLE;
            }
        }

        private string getRemoteUserNumber(RemoteUser ru)
        {
            // The directory number is read as an internal number first, then as an external
            // number's digits. Either one is turned into a string by ToolsBox.ByteToString.
            if (ru.identity().directoryNumber().IsInternalNumber())
            {
                return (ToolsBox.ByteToString(ru.identity().directoryNumber().internalNumber().ByteArrayValue));
            }
            else if (ru.identity().directoryNumber().IsExternalNumber())
            {
                return (ToolsBox.ByteToString(ru.identity().directoryNumber().externalNumber().digits().ByteArrayValue));
            }
            else
            {
                // A directory number that is neither internal nor external gives an empty string,
                // not null, so callers can use the result without a null check.
                return string.Empty;
            }
        }

        private int getRemoteUserType(RemoteUser ru)
        {
            return ru.Type_;
        }

        #endregion

        #region envoi PDU

        private void DevicePrintPdu(ROS pdu, string InOut)
        {
            // While the device is changing provider, the PDU is logged under the old provider's
            // id. The send itself still goes through m_provider.
            if (m_currentAction == EDeviceAction.CHANGE_PROVIDER)
            {
                p_genericApplication.m_genericMonitor.PrintPdu(m_Device, pdu, InOut, m_oldProvider.m_Id);
                return;
            }
            p_genericApplication.m_genericMonitor.PrintPdu(m_Device, pdu, InOut, m_provider.m_Id);
        }

        public EError SendAction_SpecialKeys(ref TelComArgument pCom, int CallID, long Action)
        {
            lock (this)
            {
                try
                {
                    // sRet stays OK unless the send returns -1 or an exception is caught.
                    EError		sRet	= EError.OK;
                    long		nRet	= 0;

                    // A null pCom sends nothing and returns BAD_CALL_ID.
                    if (pCom != null)
                    {
                        // telCom refers to the same object as pCom, so the action list written
                        // below stays on the caller's TelComArgument after the call.
                        TelComArgument telCom = pCom;
                        ActionCallList VoieAction = new ActionCallList();

                        // CallID 1 targets com1 and CallID 2 targets com2. Any other CallID, or a
                        // CallID whose com part is absent, leaves telCom unchanged, but the PDU is
                        // still sent.
                        if (CallID == 1)
                        {
                            if (pCom.Com1 != null)
                            {
                                // The action-list choice is reset before the new list is set, so
                                // the call carries only this one special-key action in place of
                                // whatever choice it held before.
                                telCom.com1().comCall().actionCallList().ResetType();
                                ActionChoice Action1 = VoieAction.action_SpecialKeys().NewElement();
                                Action1.SetValue(Action);
                                VoieAction.action_SpecialKeys().Add((ActionChoiceSeqOf3._element_)Action1);
                                telCom.com1().comCall().actionCallList().SetValue(VoieAction);
                            }
                        }

                        if (CallID == 2)
                        {
                            if (pCom.HasCom2())
                            {
                                telCom.com2().comCall().actionCallList().ResetType();
                                ActionChoice Action2 = VoieAction.action_SpecialKeys().NewElement();
                                Action2.SetValue(Action);
                                VoieAction.action_SpecialKeys().Add((ActionChoiceSeqOf3._element_)Action2);
                                telCom.com2().comCall().actionCallList().SetValue(VoieAction);
                            }
                        }

                        // m_pdu is a single PDU shared by every send method. Locking it keeps the
                        // opcode, the argument and the send together, so another thread cannot
                        // overwrite the argument between SetValue and SendPDU.
                        lock (m_pdu)
                        {
                            m_pdu.Invoke.opcode().SetValue(telComValue_object.operationCode);
                            m_pdu.Invoke.argument().SetValue(telCom);

                            nRet = m_provider.SendPDU(m_pdu);
                            // The PDU is logged as "Out" before the result is checked. A failed
                            // send therefore shows up as both an "Out" and an "Err" entry.
                            DevicePrintPdu(m_pdu, "Out");
                            if (nRet == -1)
                            {
                                DevicePrintPdu(m_pdu, "Err");
                                sRet = EError.TECHNICAL;
                            }
                        }

                    } else 
                        sRet = EError.BAD_CALL_ID;

                    return (sRet);
                }
                catch (Exception ex)
                {
                    writeException(ex, "SendAction_SpecialKeys()");
                    return EError.TECHNICAL;
                }
            }
            
        }

        /// <summary>
        /// Works the same way as SendAction_SpecialKeys: the same CallID rules, null handling and
        /// send path. The single action goes into the FacTel list instead of the special-keys list.
        /// </summary>
        public EError SendAction_Factel(ref TelComArgument pCom, int CallID, long Action)
        {
            lock (this)
            {
                try
                {
                    // sRet stays OK unless the send returns -1 or an exception is caught.
                    EError sRet = EError.OK;
                    long nRet = 0;

                    if (pCom != null)
                    {
                        TelComArgument telCom = pCom;
                        ActionCallList VoieAction = new ActionCallList();

                        if (CallID == 1)
                        {
                            if (pCom.Com1 != null)
                            {
                                telCom.com1().comCall().actionCallList().ResetType();
                                ActionChoice Action1 = VoieAction.action_FacTel().NewElement();
                                Action1.SetValue(Action);
                                VoieAction.action_FacTel().Add((ActionChoiceSeqOf32._element_)Action1);
                                telCom.com1().comCall().actionCallList().SetValue(VoieAction);
                            }
                        }

                        if (CallID == 2)
                        {
                            if (pCom.HasCom2())
                            {

                                telCom.com2().comCall().actionCallList().ResetType();
                                ActionChoice Action2 = VoieAction.action_FacTel().NewElement();
                                Action2.SetValue(Action);
                                VoieAction.action_FacTel().Add((ActionChoiceSeqOf32._element_)Action2);
                                telCom.com2().comCall().actionCallList().SetValue(VoieAction);
                            }
                        }


                        lock (m_pdu)
                        {
                            m_pdu.Invoke.opcode().SetValue(telComValue_object.operationCode);
                            m_pdu.Invoke.argument().SetValue(telCom);

                            nRet = m_provider.SendPDU(m_pdu);
                            DevicePrintPdu(m_pdu, "Out");
                            if (nRet == -1)
                            {
                                DevicePrintPdu(m_pdu, "Err");
                                sRet = EError.TECHNICAL;
                            }
                        }

                    }
                    else
                        sRet = EError.BAD_CALL_ID;

                    return (sRet);
                }
                catch (Exception ex)
                {
                    writeException(ex, "SendAction_SpecialKeys()");
                    return EError.TECHNICAL;
                }
            }
        }

        /// <summary>
        /// Installs the whole given ActionCallList on com1 whenever pCom is not null. CallID is not
        /// read. A null pCom returns BAD_DEVICE_TYPE rather than BAD_CALL_ID.
        /// </summary>
        public EError SendAction_CallList(ref TelComArgument pCom, int CallID, ActionCallList Action)
        {
            lock (this)
            {
                try
                {
                    EError	sRet	= EError.OK;
                    long	nRet	= 0;

                    if (pCom != null)
                    {
                        TelComArgument telCom = pCom;

                        // The action-list choice is reset and then replaced by the caller's list.
                        // Any action already on com1 is dropped.
                        telCom.com1().comCall().actionCallList().ResetType();
                        telCom.com1().comCall().actionCallList().SetValue(Action);

                        lock (m_pdu)
                        {
                            m_pdu.Invoke.opcode().SetValue(telComValue_object.operationCode);
                            m_pdu.Invoke.argument().SetValue(telCom);

                            nRet = m_provider.SendPDU(m_pdu);
                            DevicePrintPdu(m_pdu, "Out");
                            if (nRet == -1)
                            {
                                DevicePrintPdu(m_pdu, "Err");
                                sRet = EError.TECHNICAL;
                            }
                        }

                    }
                    else 
                        sRet = EError.BAD_DEVICE_TYPE;

                    return (sRet);
                }
                catch (Exception ex)
                {
                    writeException(ex, "SendAction_CallList()");
                    return EError.TECHNICAL;
                }
            }
        }

        /// <summary>
        /// With CallID 2, com1 gets a one-element FacTel list holding action 27 and com2 gets the
        /// given number-list action, and both go out in a single PDU. With any other CallID the
        /// argument is sent as it is.
        /// </summary>
        public EError SendAction_NumList(ref TelComArgument pCom, int CallID, ActionNumList Action)
        {
            lock (this)
            {
                try
                {
                    EError	sRet	= EError.OK;
                    long	nRet	= 0;

                    if (pCom != null)
                    {
                        TelComArgument telCom = pCom;

                        if (CallID == 2)
                        {
                            // The com1 action list is reset before the FacTel list is built, so
                            // the fixed action 27 is the only com1 action in this PDU.
                            telCom.com1().comCall().actionCallList().ResetType();
                            ActionCallList VoieAction = new ActionCallList();
                            ActionChoice Action1opa = VoieAction.action_FacTel().NewElement();
                            Action1opa.SetValue(27);
                            VoieAction.action_FacTel().Add((ActionChoiceSeqOf32._element_)Action1opa);
                            telCom.com1().comCall().actionCallList().SetValue(VoieAction);

                            telCom.com2().comNum().actionNumList().ResetType();
                            telCom.com2().comNum().actionNumList().SetValue(Action);
                        }

                        lock (m_pdu)
                        {
                            m_pdu.Invoke.opcode().SetValue(telComValue_object.operationCode);
                            m_pdu.Invoke.argument().SetValue(telCom);

                            nRet = m_provider.SendPDU(m_pdu);
                            DevicePrintPdu(m_pdu, "Out");
                            if (nRet == -1)
                            {
                                DevicePrintPdu(m_pdu, "Err");
                                sRet = EError.TECHNICAL;
                            }
                        }

                    }
                    else 
                        sRet = EError.BAD_CALL_ID;

                    return (sRet);
                }
                catch (Exception ex)
                {
                    // Errors are logged under the label "SendAction_SpecialKeys()", the same label
                    // used by the other send methods.
                    writeException(ex, "SendAction_SpecialKeys()");
                    return EError.TECHNICAL;
                }
            }
        }

        /// <summary>
        /// Returns true when any element of com1's FacTel action list has the value of action. The
        /// loop does not stop at the first match. The result is false when the list holds a
        /// different choice, and pCom must not be null.
        /// </summary>
        public bool isFactelActionOk(ref TelComArgument pCom, int action)
        {
            bool isCallIdOk = false;

            if (pCom.com1().comCall().actionCallList().HasAction_FacTel())
            {
                for(int i = 0; i < pCom.com1().comCall().actionCallList().action_FacTel().Count; i++)
                {
                    if(action == pCom.com1().comCall().actionCallList().action_FacTel().Get(i).IntValue)
                    {
                        isCallIdOk = true;
                    }
                }
            }
            return isCallIdOk;
        }

        /// <summary>
        /// Same check as isFactelActionOk, run against com1's special-keys action list.
        /// </summary>
        public bool isSpecialKeysActionOk(ref TelComArgument pCom, int action)
        {
            bool isCallIdOk = false;
            if(pCom.com1().comCall().actionCallList().HasAction_SpecialKeys())
            {
                for(int i = 0; i < pCom.com1().comCall().actionCallList().action_SpecialKeys().Count; i++)
                {
                    if(action == pCom.com1().comCall().actionCallList().action_SpecialKeys().Get(i).IntValue)
                    {
                        isCallIdOk = true;
                    }
                }
            }
            return isCallIdOk;
        }

        #endregion

        #region Services

        /// <summary>
        /// Packs a dial string into one DTMF code per byte: digits map to 0 to 9, 'A' to 'D' map to
        /// 10 to 13, '#' to 14 and '*' to 15. The listed punctuation and any other character,
        /// lowercase letters included, are skipped. For example, "1-2#*" becomes {1, 2, 14, 15}.
        /// </summary>
        public void StringToDTMF(string szString, ref byte[] sByte)
        {
            // n counts only the characters that are kept. sByte must have at least that many
            // slots, which a buffer of szString.Length bytes always has.
            int n = 0;
            for (int i = 0; i < szString.Length; i++)
            {
                switch(szString[i])
                {
                    case '$': break;
                    case '%': break;
                    case '&': break;
                    case '\'':break;
                    case '(': break;
                    case ')': break;
                    case '+': break;
                    case ',': break;
                    case '-': break;
                    case '.': break;
                    case '/': break;
                    case '0': case '1': 
                    case '2': case '3':
                    case '4': case '5': 
                    case '6': case '7': 
                    case '8': case '9':
                        // Parsing the one-character string gives the digit's value; '7' becomes
                        // the byte 7.
                        sByte[n++] = (byte)Int16.Parse(szString[i].ToString());
                        break;
                    case 'A': sByte[n++] = 10; break;
                    case 'B': sByte[n++] = 11; break;
                    case 'C': sByte[n++] = 12; break;
                    case 'D': sByte[n++] = 13; break;
                    case '#': sByte[n++] = 14; break;
                    case '*': sByte[n++] = 15; break;
                }
            }
            // Trims the buffer to the codes actually written. "0-1A" leaves a 4-byte buffer as {0,
            // 1, 10}.
            Array.Resize(ref sByte, n);
        }

        /// <summary>
        /// Unlike the SendAction methods, this method takes no lock on the device and catches no
        /// exceptions. A null telCom returns OK and sends nothing.
        /// </summary>
        public EError ActionSendDTMF(ref TelComArgument telCom, string szDTMF)
        {
        	string szLog = "CDevice({0})->ActionSendDTMF({1})";
            TWS_Logger.ClTrace.WriteLine(szLog, m_Device, szDTMF);
            EError sRet = EError.OK;

            if (telCom != null)
            {
                // The buffer is sized to the whole input string, which is enough because
                // StringToDTMF writes at most one byte per character.
                byte[] sByte = new byte[szDTMF.Length];
                StringToDTMF(szDTMF, ref sByte);

                ActionCallList VoieAction = new ActionCallList();
                // VoieAction is set from the call's current action list before that list is reset
                // to carry only the DTMF digits. It is set back on telCom after the send.
                VoieAction.SetValue(telCom.Com1.ComCall.ActionCallList);
                telCom.Com1.ComCall.ActionCallList.ResetType();
                telCom.Com1.ComCall.ActionCallList.action_SendDTMF().SetValue(sByte);

                lock (m_pdu)
                {
                    m_pdu.Invoke.opcode().SetValue(telComValue_object.operationCode);
                    m_pdu.Invoke.argument().SetValue(telCom);

                    long nRet = m_provider.SendPDU(m_pdu);
                    DevicePrintPdu(m_pdu, "Out");
                    if (nRet == -1)
                    {
                        DevicePrintPdu(m_pdu, "Err");
                        sRet = EError.TECHNICAL;
                    }
                    // Restores the earlier action list on telCom, inside the lock and after the
                    // send. This happens whether the send failed or not.
                    telCom.Com1.ComCall.ActionCallList.SetValue(VoieAction);
                }
            }

            return (sRet);
        }

        /// <summary>
        /// Finds the call's TelComArgument by its identifier. An unknown call returns BAD_CALL_ID
        /// and sends nothing.
        /// </summary>
        public EError ActionSendDTMF(string szCall, string szDTMF)
        {
        	string szLog = "CDevice()->ActionSendDTMF({0}-{1}-{2})";
            TWS_Logger.ClTrace.WriteLine(szLog, szCall, m_Device, szDTMF);
            TelComArgument telCom = getTelcom(szCall);

            if (telCom != null)
                return ActionSendDTMF(ref telCom, szDTMF);
            else
                return EError.BAD_CALL_ID;
        }

        /// <summary>
        /// Sends the digits on whatever call getActiveTelCom returns. When there is no active call,
        /// it returns BAD_CALL_ID.
        /// </summary>
        public override EError ActionSendDTMFCallActive(string szDTMF)
        {
        	string szLog = "CDevice->ActionSendDTMFCallActive({0})";
            TWS_Logger.ClTrace.WriteLine(szLog, m_Device);
			TelComArgument telCom = getActiveTelCom();

            if (telCom != null)
                return ActionSendDTMF(ref telCom, szDTMF);
            else
                return EError.BAD_CALL_ID;
        }

        /// <summary>
        /// Demarrage du Monitor du poste
        /// </summary>
        /// <param name="allwaysSend">Force le changement du Provider</param>
        public override void StartMonitor(bool allwaysSend)
        {
        	string szLog = "CDevice()->StartMonitor({0})";
            TWS_Logger.ClTrace.WriteLine(szLog, m_Device);

            // An XTD device is connected with SendServiceCxPhone, and allwaysSend is not used on
            // that path. Every other device type passes allwaysSend on to SendServiceCxCTI.
            if (m_DeviceType == EServiceDeviceType.XTD)
                SendServiceCxPhone();
            else
                SendServiceCxCTI(allwaysSend);

        }

        /// <summary>
        /// Arret du Monitor du poste
        /// </summary>
        public override void StopMonitor()
        {
        	string szLog = "CDevice()->StopMonitor({0})";
            TWS_Logger.ClTrace.WriteLine(szLog, m_Device);

            // Stopping the monitor only sends the release service request through SendServiceLib.
            SendServiceLib();
        }

        /// <summary>
        /// Arrete le monitor et le redemarre vers le sitenode principal
        /// </summary>
        public override void ChangeProviderMonitor()
        {
            lock (this)
            {
                try
                {
                    string szLog = "CDevice()->ChangeProviderMonitor: {0}";
                    TWS_Logger.ClTrace.WriteLine(szLog, m_Device);
                    // The device hands itself to a CResetProvider and calls that object's
                    // StopMonitor. Exceptions are logged under "ResetMonitor" and are not
                    // rethrown.
                    CResetProvider resetMonitor = new CResetProvider(this);
                    resetMonitor.StopMonitor();
                }

                catch (Exception ex)
                {
                    writeException(ex, "ResetMonitor");
                }
            }
        }

        /// <summary>
        /// Reset monitor du device
        /// </summary>
        public override void ResetMonitor()
        {
            lock (this)
            {
                try
                {
                    string szLog = "CDevice()->ResetMonitor: {0}";
                    TWS_Logger.ClTrace.WriteLine(szLog, m_Device);
                    // Same pattern as ChangeProviderMonitor, but using CResetMonitor. It runs
                    // under lock(this), so it cannot overlap with the SendAction methods on this
                    // device.
                    CResetMonitor resetMonitor = new CResetMonitor(this);
                    resetMonitor.StopMonitor();
                }

                catch (Exception ex)
                {
                    writeException(ex, "ResetMonitor");
                }
            }
        }
        #endregion
    }
}
