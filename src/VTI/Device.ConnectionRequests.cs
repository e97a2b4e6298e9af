/*
 * Carries out call-control requests for one device: intercept, make call, reconnect, retrieve,
 * transfer, forwarding, callback, reject and accept. The string-based overloads look up a
 * TelComArgument with getTelcom, getActiveTelCom or getTelcomByCCoId and pass it to the ref
 * overloads. Those overloads refuse a null argument, check that the action is allowed, build an
 * action list and hand it to a SendAction_* helper. Several of them first check the throttle with
 * isLastActionTimeToShort and record m_lastDeviceAction. InterceptCallCTI and MakeCall instead
 * write into the shared m_pretelCom and send the shared m_pdu through m_provider. They lock this
 * first and then m_pdu. Forward settings live only in m_forwardInfo and are changed under the lock
 * on this.
 */
using System;
using Telvirex.TWS.GenericClass;
using TWS_Database;
using Unigone.Asn1RT.Type;
using PopcV3.MODULEPOPC;
using TWS_Logger;
using System.Threading;
using System.Net.NetworkInformation;

namespace Telvirex.TWS.Server.VTI
{
    public partial class Device : CGenericDevice, IDevice, IGenericDevice
    {
        // ******** COMMON ********
        //
        override public TWS_Constants.EError InterceptCall(string szTo)
        {
            // The override always takes the CTI path; InterceptCallSip is not reached from here.
            return InterceptCallCTI(szTo);
        }

        /// <summary>
        /// If the monitor knows szTo, the request becomes a divert of that device's queue-delivered
        /// connection. If szTo is unknown, it falls back to the CTI intercept request.
        /// </summary>
        public TWS_Constants.EError InterceptCallSip(string szTo)
        {
            Device deviceTo = (Device)m_genericApplication.m_genericMonitor.getDeviceByNumber(szTo);
            if (deviceTo != null)
            {
                CGenericConnection conn = deviceTo.getQueueDeliveredConnection();
                if (conn != null)
                {
                    // The divert is issued on the target device, with this device's number
                    // m_Device as destination, so the queued call is pulled to this device.
                    return deviceTo.DivertCall(conn.m_connectionId, m_Device);
                }
            }
            else
            {
                // A number the monitor does not manage is handled by sending the intercept request
                // itself.
                return InterceptCallCTI(szTo);
            }
            // Reached only when the target device exists but getQueueDeliveredConnection returned
            // null.
            return TWS_Constants.EError.CTI_INVALID_REFERENCE;
        }

        public TWS_Constants.EError InterceptCallCTI(string szTo)
        {
            long ret;
            TWS_Constants.EError result = TWS_Constants.EError.CTI_OK;
            const String m = "CDevice->InterceptCall({0}->{1})";
            ClTrace.WriteLine(m, m_Device, szTo);
            // lockTaken tells the finally block whether Monitor.Enter succeeded, so Exit runs only
            // for a lock that is actually held.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);

                // A local copy means the null check and every later use see the same reference,
                // even if m_pretelCom is replaced meanwhile.
                PreTelComArgument pretelCom = m_pretelCom;
                // Unlike MakeCall, the throttle is checked inside the lock. Returning here still
                // leaves through finally, which releases it.
                if (isLastActionTimeToShort(TWS_Constants.EDeviceAction.ACTION_ANSWER_OFF_CALL))
                    return TWS_Constants.EError.CTI_BAD_TIMING;

                if (pretelCom != null)
                {
                    // The buffer is sized to szTo.Length, so an empty number gives a zero-length
                    // array. A null szTo throws here, and the catch turns that into
                    // CTI_CONNECTION_FAIL.
                    byte[] convertedSzTo = new byte[szTo.Length];
                    Telvirex.TWS.GenericClass.ToolsBox.StringToByte(szTo, ref convertedSzTo);

                    // opCCo
                    ActionChoice opCCo = pretelCom.actionCCO().NewElement();
                    // The Intercept code is added to the actionCCO list of the shared pretelCom
                    // that is sent below.
                    opCCo.SetValue((long)VTIConst.ActionCCO.Intercept);
                    pretelCom.actionCCO().Add((ActionChoiceSeqOf2._element_)opCCo);

                    // Action_NumList
                    pretelCom.com1().comNum().actionNumList().ResetType();

                    ActionNumList numList = new ActionNumList();
                    // The pickup has dialNormal 1, and its returnValue holds the converted target
                    // number. This is what tells the other side which call to intercept.
                    numList.action_Pickup().dialNormal().SetValue(1);
                    numList.action_Pickup().returnValue().SetValue(convertedSzTo);
                    pretelCom.com1().comNum().actionNumList().SetValue(numList);

                    // The action is recorded before sending, so a failed send still counts for the
                    // next timing check.
                    m_lastDeviceAction = TWS_Constants.EDeviceAction.ACTION_ANSWER_OFF_CALL;

                    bool pduLockTaken = false;
                    try
                    {
                        // m_pdu is shared by the request methods. Holding its lock from setting
                        // the opcode through sending and printing stops another thread from
                        // overwriting the PDU in between. MakeCall takes the same locks in the
                        // same order (this, then m_pdu).
                        Monitor.Enter(m_pdu, ref pduLockTaken);

                        m_pdu.Invoke.opcode().SetValue(pretelComValue_object.operationCode);
                        m_pdu.Invoke.argument().SetValue(pretelCom);

                        // Only a return of -1 is treated as failure. Any other value leaves result
                        // at CTI_OK.
                        ret = m_provider.SendPDU(m_pdu);

                        // The PDU is always printed as "Out". A failed send adds a second print
                        // tagged "Err".
                        this.DevicePrintPdu(m_pdu, "Out");

                        if (ret == -1)
                        {
                            this.DevicePrintPdu(m_pdu, "Err");
                            result = TWS_Constants.EError.CTI_CONNECTION_FAIL;
                        }
                    }
                    finally
                    {
                        if (pduLockTaken) Monitor.Exit(m_pdu);
                    }
                }
                else
                {
                    const String me1 = "VTIControl->InterceptCall->PretelCom not found ({0})";
                    ClTraceEvt.WriteEvt(me1, System.Diagnostics.EventLogEntryType.Warning, m_Device);
                    const String m1 = "VTIControl->InterceptCall({0}->{1}) -> PretelCom not found";
                    ClTrace.WriteLine(m1, m_Device, szTo);
                    result = TWS_Constants.EError.CTI_COM_NOT_FOUND;
                }

            }
            catch (System.Exception e2)
            {
                // Any exception maps to CTI_CONNECTION_FAIL. Returning from the catch still runs
                // the finally that releases the device lock.
                CLogger.Error(e2, true);
                return TWS_Constants.EError.CTI_CONNECTION_FAIL;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this);
            }

            return result;
        }

        /// <summary>
        /// A null m_vmNumber returns CTI_INVALID_NUMBER without sending anything. An empty string
        /// is still passed to MakeCall.
        /// </summary>
        public override TWS_Constants.EError MakeCallTovmNumber()
        {
            if (m_vmNumber != null)
                return MakeCall(m_vmNumber);
            else
                return TWS_Constants.EError.CTI_INVALID_NUMBER;
        }

        /// <summary>
        /// This device does not support the call: it sends nothing and always answers
        /// CTI_NOT_IMPLEMENTED.
        /// </summary>
        public override TWS_Constants.EError MakeCallWithID(string szTo, string id)
        {
            //nothing to do
            return TWS_Constants.EError.CTI_NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Like MakeCallWithID, this is not supported here.
        /// </summary>
        public override TWS_Constants.EError MakeCall2WithIDForConference(string szTo, string id, bool enableMerge)
        {
            //nothing to do
            return TWS_Constants.EError.CTI_NOT_IMPLEMENTED;
        }


        /// <summary>
        /// The throttle check and the recording of m_lastDeviceAction happen before the device lock
        /// is taken. The target number is written into the existing action_MakeCall entry of
        /// m_pretelCom, which is then sent in the shared PDU.
        /// </summary>
        override public TWS_Constants.EError MakeCall(string szTo)
        {
            long ret;
            TWS_Constants.EError result = TWS_Constants.EError.CTI_OK;
            const String m = "CDevice->MakeCall({0}->{1})";
            ClTrace.WriteLine(m, m_Device, szTo);
            if (isLastActionTimeToShort(TWS_Constants.EDeviceAction.ACTION_MAKE_CALL))
                return TWS_Constants.EError.CTI_BAD_TIMING;
            m_lastDeviceAction = TWS_Constants.EDeviceAction.ACTION_MAKE_CALL;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                PreTelComArgument pretelCom = m_pretelCom;
                if (pretelCom != null)
                {
                    byte[] convertedSzTo = new byte[szTo.Length];
                    Telvirex.TWS.GenericClass.ToolsBox.StringToByte(szTo, ref convertedSzTo);
                    // When no number action list exists, the number is not written, yet the PDU is
                    // still sent with whatever pretelCom already holds.
                    if (pretelCom.com1().comNum().ActionNumList != null)
                        pretelCom.com1().comNum().actionNumList().action_MakeCall().returnValue().SetValue(convertedSzTo);
                    bool pduLockTaken = false;
                    try
                    {
                        Monitor.Enter(m_pdu, ref pduLockTaken);

                        m_pdu.Invoke.opcode().SetValue(pretelComValue_object.operationCode);
                        m_pdu.Invoke.argument().SetValue(pretelCom);
                        ret = m_provider.SendPDU(m_pdu);
                        DevicePrintPdu(m_pdu, "Out");
                        if (ret == -1)
                        {
                            DevicePrintPdu(m_pdu, "Err");
                            result = TWS_Constants.EError.CTI_CONNECTION_FAIL;
                        }
                    }
                    finally
                    {
                        if (pduLockTaken) Monitor.Exit(m_pdu);
                    }
                }
                else
                {
                    const String me1 = "CDevice->MakeCall->PretelCom not found ({0})";
                    ClTraceEvt.WriteEvt(me1, System.Diagnostics.EventLogEntryType.Warning, m_Device);
                    const String m1 = "CDevice->MakeCall({0}->{1}) -> PretelCom not found";
                    ClTrace.WriteLine(m1, m_Device, szTo);
                    result = TWS_Constants.EError.CTI_COM_NOT_FOUND;
                }

            }
            catch (System.Exception e2)
            {
                CLogger.Error(e2, true);
                // Unlike InterceptCallCTI, the exception path sets result and falls through to the
                // common return after the lock is released.
                result = TWS_Constants.EError.CTI_CONNECTION_FAIL;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this);
            }

            return result;
        }

        /// <summary>
        /// Conference calls are not supported by this device type either.
        /// </summary>
        public override TWS_Constants.EError MakeCall2ForConference(string szTo, bool enableMerge)
        {
            //nothing to do
            return TWS_Constants.EError.CTI_NOT_IMPLEMENTED;
        }


        // ****** connection requests ***********

        public TWS_Constants.EError ReconnectCall(ref TelComArgument telCom)
        {
            // Reconnect means Unhold. A null telCom gives CTI_OBJECT_NOT_FOUND, and a telCom that
            // does not allow c0_Unhold gives CTI_FORBIDDEN_OPERATION. In both cases the throttle
            // and m_lastDeviceAction have already been updated.
            const String m = "CDevice({0})->ReconnectCall()";
            ClTrace.WriteLine(m, m_Device);
            if (isLastActionTimeToShort(TWS_Constants.EDeviceAction.ACTION_RECONNECT_CALL))
                return TWS_Constants.EError.CTI_BAD_TIMING;
            m_lastDeviceAction = TWS_Constants.EDeviceAction.ACTION_RECONNECT_CALL;
            if (telCom != null)
            {
                if (!isFactelActionOk(ref telCom, (int)VTIConst.ActionFacTel.c0_Unhold))
                {
                    const String me = "VTIControl->ReconnectCall({0}) - failed";
                    ClTrace.WriteLine(me, m_Device);
                    return TWS_Constants.EError.CTI_FORBIDDEN_OPERATION;
                }

                // A new call list with a single Unhold entry is built; it is not taken from the
                // current telCom. It is sent with 1, where transfer, reject and accept use 2.
                ActionCallList acl = new ActionCallList();

                // action_facTel
                ActionChoice el3 = acl.action_FacTel().NewElement();
                el3.SetValue((long)VTIConst.ActionFacTel.c0_Unhold);
                acl.action_FacTel().Add((ActionChoiceSeqOf32._element_)el3);

                return SendAction_CallList(ref telCom, 1, acl);
            }
            return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
        }


        /// <summary>
        /// When getTelcom finds no match, the ref overload returns CTI_OBJECT_NOT_FOUND, but only
        /// after the timing check has run.
        /// </summary>
        override public TWS_Constants.EError ReconnectCall(String szCall)
        {
            const String m = "CDevice({0})->ReconnectCall({1})";
            ClTrace.WriteLine(m, m_Device, szCall);
            TelComArgument telCom = getTelcom(szCall);
            return ReconnectCall(ref telCom);
        }

        /// <summary>
        /// Same as the id-based overload, but for the device's active call.
        /// </summary>
        override public TWS_Constants.EError ReconnectCallActive()
        {
            const String m = "CDevice({0})->ReconnectCallActive()";
            ClTrace.WriteLine(m, m_Device);
            TelComArgument telCom = getActiveTelCom();
            return ReconnectCall(ref telCom);
        }

        
        /// <summary>
        /// Retrieve is sent as a Flash special key on 1 rather than as an Unhold. No
        /// isFactelActionOk check is made first.
        /// </summary>
        public TWS_Constants.EError RetrieveCall(ref TelComArgument telCom)
        {
            const String m = "CDevice({0})->RetrieveCall()";
            ClTrace.WriteLine(m, m_Device);
            if (isLastActionTimeToShort(TWS_Constants.EDeviceAction.ACTION_RETRIEVE_CALL))
                return TWS_Constants.EError.CTI_BAD_TIMING;
            m_lastDeviceAction = TWS_Constants.EDeviceAction.ACTION_RETRIEVE_CALL;
            if (telCom != null)
            {
                // Flash is sent without checking whether the call is actually held.
                return SendAction_SpecialKeys(ref telCom, 1, (long)VTIConst.ActionSpecialKeys.Flash);
            }
            return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
        }

        override public TWS_Constants.EError RetrieveCall(String szCall)
        {
            const String m = "CDevice({0})->RetrieveCall({1})";
            ClTrace.WriteLine(m, m_Device, szCall);
            TelComArgument telCom = getTelcom(szCall);
            return RetrieveCall(ref telCom);
        }

        override public TWS_Constants.EError RetrieveCallHeld()
        {
            const String m1 = "CDevice()->RetrieveCallHeld({0})";
            ClTrace.WriteLine(m1, m_Device);
            // Only the most recently held connection is used. Its id goes through the string
            // overload, so it is looked up again with getTelcom.
            CGenericConnection lastHeld = getLastHeldConnection();
            if (lastHeld != null)
            {
                const String m2 = "CDevice({0})->RetrieveCallHeld({1})";
                ClTrace.WriteLine(m2, m_Device, lastHeld.m_connectionId);
                return RetrieveCall(lastHeld.m_connectionId);
            }
            return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
        }

       
        /// <summary>
        /// Blind transfer needs com2 to be a number choice that already offers
        /// action_BlindTransfer. A new number list with the target and dialNormal 1 is then sent
        /// with 2.
        /// </summary>
        public TWS_Constants.EError SingleStepTransfer(ref TelComArgument telCom, String szTo)
        {
            const String m = "CDevice({0})->SingleStepTransfer({1})";
            ClTrace.WriteLine(m, m_Device, szTo);
            if (isLastActionTimeToShort(TWS_Constants.EDeviceAction.ACTION_BLIND_TRANSFER))
                return TWS_Constants.EError.CTI_BAD_TIMING;
            m_lastDeviceAction = TWS_Constants.EDeviceAction.ACTION_BLIND_TRANSFER;
            if (telCom != null)
            {
                // Both checks return the same CTI_FORBIDDEN_OPERATION code, so callers cannot tell
                // a missing number choice from a missing blind-transfer action.
                if (!telCom.com2().IsComNum())
                {
                    const String me = "CDevice()->SingleStepTransfer({0}) - failed";
                    ClTrace.WriteLine(me, m_Device);
                    return TWS_Constants.EError.CTI_FORBIDDEN_OPERATION;
                }
                if (!telCom.com2().comNum().actionNumList().HasAction_BlindTransfer())
                {
                    const String me = "CDevice()->SingleStepTransfer({0}) - failed";
                    ClTrace.WriteLine(me, m_Device);
                    return TWS_Constants.EError.CTI_FORBIDDEN_OPERATION;
                }

                ActionNumList actionA = new ActionNumList();

                // This method has no try/catch, so a null szTo throws here and the exception
                // reaches the caller.
                byte[] convertedSzTo = new byte[szTo.Length];
                Telvirex.TWS.GenericClass.ToolsBox.StringToByte(szTo, ref convertedSzTo);
                actionA.action_BlindTransfer().returnValue().SetValue(convertedSzTo);
                actionA.action_BlindTransfer().dialNormal().SetValue(1);

                return SendAction_NumList(ref telCom, 2, actionA);
            }
            return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
        }


        override public TWS_Constants.EError SingleStepTransfer(String szCall, String szTo)
        {
            const String m = "CDevice({0})->SingleStepTransfer({1})";
            ClTrace.WriteLine(m, m_Device, szTo);
            // A station device with both m_fakeSingleStepTrans and m_preOfferingAutoAnswer set
            // uses CSingleStepTransfer instead of a blind-transfer request. That path ignores
            // szCall, skips the timing check and returns CTI_OK whatever the outcome.
            if ((this.m_DeviceType == TWS_Constants.EServiceDeviceType.DEVICE_TYPE_STATION) && m_fakeSingleStepTrans && m_preOfferingAutoAnswer)
            {
                CSingleStepTransfer singleStepTransfer = new CSingleStepTransfer(this, szTo);
                singleStepTransfer.MakeSingleStepTransfer();
                return TWS_Constants.EError.CTI_OK;
            }

            TelComArgument telCom = getTelcom(szCall);
            return SingleStepTransfer(ref telCom, szTo);
        }

        override public TWS_Constants.EError SingleStepTransferActive(String szTo)
        {
            const String m = "CDevice({0})->SingleStepTransferActive({1})";
            ClTrace.WriteLine(m, m_Device, szTo);
            // Same shortcut as SingleStepTransfer(szCall, szTo), applied to the active call.
            if ((this.m_DeviceType == TWS_Constants.EServiceDeviceType.DEVICE_TYPE_STATION) && m_fakeSingleStepTrans && m_preOfferingAutoAnswer)
            {
                CSingleStepTransfer singleStepTransfer = new CSingleStepTransfer(this, szTo);
                singleStepTransfer.MakeSingleStepTransfer();
                return TWS_Constants.EError.CTI_OK;
            }
            TelComArgument telCom = getActiveTelCom();
            return SingleStepTransfer(ref telCom, szTo);
        }


        /// <summary>
        /// The transfer is done by clearing the connection found for szCall. szHeldCall is not
        /// used.
        /// </summary>
        override public TWS_Constants.EError TransferCall(String szCall, String szHeldCall)
        {
            const String m = "CDevice({0})->TransferCall()";
            ClTrace.WriteLine(m, m_Device);
            TelComArgument telCom = getTelcom(szCall);
            return ClearConnection(ref telCom);
        }

        /// <summary>
        /// Same clearing approach, applied to the device's active call.
        /// </summary>
        override public TWS_Constants.EError TransferCallActive()
        {
            const String m = "CDevice({0})->TransferCallActive()";
            ClTrace.WriteLine(m, m_Device);
            TelComArgument telCom = getActiveTelCom();
            return ClearConnection(ref telCom);
        }

        /// <summary>
        /// Returns the cached m_agentState without querying anything.
        /// </summary>
        override public int QueryAgentState()
        {
            return m_agentState;
        }



        /// <summary>
        /// Returns CTI_OK without sending a request or writing Id.
        /// </summary>
        public override TWS_Constants.EError QueryDevice(short intFeature, ref Int64 Id)
        {
            return TWS_Constants.EError.CTI_OK;
        }

        /// <summary>
        /// Only the local m_forwardInfo is updated; no request is sent, and intFeature and Id are
        /// not used. Each pair of forward types maps to one field, so type 7 stores szForwardNum in
        /// BusyInt, as does 6. A type outside 0..17 matches no case and returns CTI_OK with nothing
        /// changed. A null or empty szForwardNum is stored as given, which clears that forward.
        /// </summary>
        public override TWS_Constants.EError SetForward(short intFeature, short intForwardType, String szForwardNum, ref Int64 Id)
        {
            TWS_Constants.EError ret = TWS_Constants.EError.CTI_OK;
            const String m = "CTIService()->CDevice()->SetForward({0}->{1}, fwd={2}, num={3})";
            ClTrace.WriteLine(m, m_Device, intFeature, intForwardType, szForwardNum);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                switch (intForwardType)
                {
                    case 0:
                    case 1:
                        m_forwardInfo.Imm = szForwardNum;
                        break;

                    case 14:
                    case 15:
                        m_forwardInfo.ImmInt = szForwardNum;
                        break;

                    case 16:
                    case 17:
                        m_forwardInfo.ImmExt = szForwardNum;
                        break;

                    case 2:
                    case 3:
                        m_forwardInfo.Busy = szForwardNum;
                        break;

                    case 6:
                    case 7:
                        m_forwardInfo.BusyInt = szForwardNum;
                        break;

                    case 8:
                    case 9:
                        m_forwardInfo.BusyExt = szForwardNum;
                        break;

                    case 4:
                    case 5:
                        m_forwardInfo.NoAns = szForwardNum;
                        break;

                    case 10:
                    case 11:
                        m_forwardInfo.NoAnsInt = szForwardNum;
                        break;

                    case 12:
                    case 13:
                        m_forwardInfo.NoAnsExt = szForwardNum;
                        break;
                }
            }
            catch (System.Exception e2)
            {
                CLogger.Error(e2, true);
                ret = TWS_Constants.EError.CTI_CONNECTION_FAIL;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this);
            }

            return ret;
        }

        /// <summary>
        /// The delete step runs first. Each field whose counterpart in fwdToDelete is non-empty
        /// becomes empty; the value itself is ignored. The set step then copies every non-empty
        /// field of fwdToSet, so a field named in both ends with the new value. For example, delete
        /// Busy="x" with set Busy="123" leaves Busy="123", while set Busy="" leaves it cleared.
        /// Fields that are empty in fwdToSet keep their current value. The returned object is
        /// m_forwardInfo itself, read after the lock is released.
        /// </summary>
        public override CForwardInfo SetAllForwards(CForwardInfo fwdToDelete, CForwardInfo fwdToSet)
        {
            const String m = "CTIService()->CDevice()->SetAllForwards({0})";
            ClTrace.WriteLine(m, m_Device);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (fwdToDelete != null)
                {
                    if (!String.IsNullOrEmpty(fwdToDelete.Imm))
                    {
                        m_forwardInfo.Imm = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.ImmInt))
                    {
                        m_forwardInfo.ImmInt = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.ImmExt))
                    {
                        m_forwardInfo.ImmExt = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.NoAns))
                    {
                        m_forwardInfo.NoAns = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.NoAnsInt))
                    {
                        m_forwardInfo.NoAnsInt = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.NoAnsExt))
                    {
                        m_forwardInfo.NoAnsExt = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.Busy))
                    {
                        m_forwardInfo.Busy = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.BusyInt))
                    {
                        m_forwardInfo.BusyInt = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(fwdToDelete.BusyExt))
                    {
                        m_forwardInfo.BusyExt = String.Empty;
                    }
                }
                if (fwdToSet != null)
                {
                    if (!String.IsNullOrEmpty(fwdToSet.Imm))
                    {
                        m_forwardInfo.Imm = fwdToSet.Imm;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.ImmInt))
                    {
                        m_forwardInfo.ImmInt = fwdToSet.ImmInt;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.ImmExt))
                    {
                        m_forwardInfo.ImmExt = fwdToSet.ImmExt;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.NoAns))
                    {
                        m_forwardInfo.NoAns = fwdToSet.NoAns;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.NoAnsInt))
                    {
                        m_forwardInfo.NoAnsInt = fwdToSet.NoAnsInt;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.NoAnsExt))
                    {
                        m_forwardInfo.NoAnsExt = fwdToSet.NoAnsExt;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.Busy))
                    {
                        m_forwardInfo.Busy = fwdToSet.Busy;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.BusyInt))
                    {
                        m_forwardInfo.BusyInt = fwdToSet.BusyInt;
                    }
                    if (!String.IsNullOrEmpty(fwdToSet.BusyExt))
                    {
                        m_forwardInfo.BusyExt = fwdToSet.BusyExt;
                    }
                }
            }
            catch (System.Exception e2)
            {
                // Errors are only logged. Fields changed before the exception stay changed, and
                // the current m_forwardInfo is still returned.
                CLogger.Error(e2, true);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this);
            }

            return m_forwardInfo;
        }


        /// <summary>
        /// Callback has no throttle check. It needs c12_Callback to be allowed on this telCom and
        /// is sent as a single FacTel action on 1.
        /// </summary>
        public TWS_Constants.EError CallbackConnection(ref TelComArgument telCom)
        {
            const String m = "CDevice({0})->CallbackConnection()";
            ClTrace.WriteLine(m, m_Device);
            if (telCom != null)
            {
                if (!isFactelActionOk(ref telCom, (int)VTIConst.ActionFacTel.c12_Callback))
                {
                    const String me = "VTIControl->CallbackConnection({0}) - failed";
                    ClTrace.WriteLine(me, m_Device);
                    return TWS_Constants.EError.CTI_FORBIDDEN_OPERATION;
                }
                return SendAction_Factel(ref telCom, 1, (long)VTIConst.ActionFacTel.c12_Callback);
            }
            return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
        }

        /// <summary>
        /// Same as CallbackConnection(szCall), but for the device's active call.
        /// </summary>
        override public TWS_Constants.EError CallbackConnectionActive()
        {
            const String m = "CDevice()->CallbackConnectionActive({0})";
            ClTrace.WriteLine(m, m_Device);
            TelComArgument telCom = getActiveTelCom();
            return CallbackConnection(ref telCom);
        }

        override public TWS_Constants.EError CallbackConnection(String szCall)
        {
            const String m = "CDevice->CallbackConnection({0}-{1})";
            ClTrace.WriteLine(m, szCall, m_Device);
            TelComArgument telCom = getTelcom(szCall);
            return CallbackConnection(ref telCom);
        }



        /// <summary>
        /// Reject sends c40_Decline as a call list on 2, with no throttle check and without
        /// updating m_lastDeviceAction.
        /// </summary>
        public TWS_Constants.EError RejectOfferingCall(ref TelComArgument telCom)
        {
            ClTrace.WriteLine("CDevice->RejectOfferingCall");
            if (telCom != null)
            {
                if (!isFactelActionOk(ref telCom, (int)VTIConst.ActionFacTel.c40_Decline))
                {
                    const String me = "CDevice()->RejectOfferingCall({0}) - failed";
                    ClTrace.WriteLine(me, m_Device);
                    return TWS_Constants.EError.CTI_FORBIDDEN_OPERATION;
                }

                ActionCallList acl = new ActionCallList();

                ActionChoice el3 = acl.action_FacTel().NewElement();
                el3.SetValue((long)VTIConst.ActionFacTel.c40_Decline);
                acl.action_FacTel().Add((ActionChoiceSeqOf32._element_)el3);

                return SendAction_CallList(ref telCom, 2, acl);
            }
            return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
        }

        /// <summary>
        /// The call is looked up by its CCo id through getTelcomByCCoId, not through getTelcom. A
        /// null id returns at once without a lookup.
        /// </summary>
        override public TWS_Constants.EError RejectOfferingCall(string telcomId)
        {
            const String m = "CDevice()->RejectOfferingCall({0}-{1})";
            ClTrace.WriteLine(m, telcomId, m_Device);
            if (telcomId == null)
                return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
            TelComArgument telCom = getTelcomByCCoId(telcomId);
            return RejectOfferingCall(ref telCom);
        }

        public TWS_Constants.EError AnswerOfferingCall(ref TelComArgument telCom)
        {
            const String m = "CDevice({0})->AnswerOfferingCall";
            ClTrace.WriteLine(m, m_Device);
            if (telCom != null)
            {
                // The permission check and the send both run under the device lock, so they cannot
                // interleave with InterceptCallCTI, MakeCall or forward updates. Monitor locks are
                // reentrant, so the same thread can take this lock again inside.
                lock(this)
                {
                    if (!isFactelActionOk(ref telCom, (int)VTIConst.ActionFacTel.c39_Accept))
                    {
                        const String me = "VTIControl->AnswerOfferingCall->c9_Accept({0}) - failed";
                        ClTrace.WriteLine(me, m_Device);

                        return TWS_Constants.EError.CTI_FORBIDDEN_OPERATION;
                    }

                    ActionCallList acl = new ActionCallList();

                    ActionChoice el3 = acl.action_FacTel().NewElement();
                    el3.SetValue((long)VTIConst.ActionFacTel.c39_Accept);
                    acl.action_FacTel().Add((ActionChoiceSeqOf32._element_)el3);

                    // Accept uses a new call list holding only c39_Accept, sent on 2 as in
                    // RejectOfferingCall.
                    return SendAction_CallList(ref telCom, 2, acl);
                }
            }
            return TWS_Constants.EError.CTI_OBJECT_NOT_FOUND;
        }

    }
}
