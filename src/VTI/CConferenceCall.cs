/*
 * Drives a device through a conference sequence as a step machine over its calls, keyed by
 * scriptType and advanced in scriptStep. Start registers Event as the device handler and runs it
 * once immediately. Every later device event re-enters Event, which locks the device and reads its
 * call objects. When they show the result of the previous request, it issues the next transfer,
 * retrieve or dial and moves to the next step. A script ends by detaching the handler, and the
 * type and step start as None.
 */
using Telvirex.TWS.GenericClass;
using System;
using System.Threading;
using TWS_Constants;
using TWS_Database;

namespace Telvirex.TWS.Server.VTI
{
    public class CConferenceCall
    {
        private CGenericDevice m_genericDevice;
        private string m_Device;
        private string m_activeCall;
        private string m_heldCall;
        private string m_newCall;
        AutoResetEvent m_evtConnect;
        private Thread hThread;
        private string activeMsrId;
        private string heldMsrId;
        private string newMsrId;
        private string activeMsrNumber;
        private string heldMsrNumber; 
        private string newMsrNumber;

        private EScriptType scriptType;
        private EScriptStep scriptStep;

        /// <summary>
        /// Which sequence Event follows; None matches no branch, so Event then only reads and logs
        /// the calls.
        /// </summary>
        enum EScriptType
        {
            None,
            newConf,
            joinConfInActive,
            joinConfInHeld
        }

        /// <summary>
        /// Steps shared by all three sequences; each sequence uses only some of them, and the wait
        /// steps hold until an event shows the expected call state.
        /// </summary>
        enum EScriptStep
        {
            None,
            createConf,
            singleStepActiveCall,
            singleStepHeldCall,
            retrieveActiveCall,
            retrieveHeldCall,
            waitActiveNewCall,
            waitActiveNewCall2,
            waitActiveCall,
            waitActiveHeldCall,
            waitActiveCallFree,
            waitHeldCallFree,
            joinConf,
            joinConfActive
        }

        private int conferenceId;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="genericDevice"></param>
        public CConferenceCall(CGenericDevice genericDevice,  string activeCall, string heldCall)
        {
            TWS_Logger.ClTrace.WriteLine("CMonitor->CConferenceCall()({0}-{1}-{2})", genericDevice.m_Device, activeCall, heldCall);
            m_genericDevice = genericDevice;
            m_Device = m_genericDevice.m_Device;
            m_activeCall = activeCall;
            m_heldCall = heldCall;
            activeMsrId = null;
            heldMsrId = null;
            newMsrId = null;
            activeMsrNumber = null;
            heldMsrNumber = null;
            newMsrNumber = null;
        }

        /// <summary>
        /// Release
        /// </summary>
        public void Release()
        {
            TWS_Logger.ClTrace.WriteLine("CMonitor->CConferenceCall()->Release()");
        }

        /// <summary>
        /// Init
        /// </summary>
        /// <returns></returns>
        public EError Init()
        {
            // Always succeeds, so Start always goes on to register the handler.
            EError iResult = EError.NoError;
            return iResult;
        }


        /// <summary>
        /// Start.
        /// </summary>
        /// <returns></returns>
        public EError Start()
        {
            EError iResult = EError.NoError;
            try
            {
                iResult = Init();
                if (iResult == EError.NoError)
                {
                    TWS_Logger.ClTrace.WriteLine("CMonitor->CConferenceCall()Start()({0}-{1}-{2}-{3})",
                        m_genericDevice.m_Device,
                        m_activeCall,
                        m_heldCall,
                        scriptType);

                    // The handler is set before the first Event call so device events raised by
                    // the first request are already routed here.
                    m_genericDevice.OnDeviceEvent = Event;
                    m_evtConnect = new AutoResetEvent(false);

                    // Passing null makes Event read the device's current call list, so the first
                    // step runs without waiting for a device event.
                    Event(null);

                }

            }
            catch (Exception ex)
            {
                m_genericDevice.writeException(ex, "CConferenceCall()->Start()");
            }
            return iResult;
        }

        /// <summary>
        /// Matches only on the first connection of each call object and returns null when none
        /// matches; a call object with no connections makes the index throw.
        /// </summary>
        public CGenericCCo getCCoByConnectionId(CGenericCCo[] ccos, string connectionId)
        {
            for (int i = 0; i < ccos.Length; i++)
            {
                if (ccos[i].m_Connections[0].m_connectionId == connectionId)
                {
                    return ccos[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first connection id of the first Active call object, or an empty string when
        /// none is Active.
        /// </summary>
        public string getActiveConnection(CGenericCCo[] ccos)
        {
            for (int i = 0; i < ccos.Length; i++)
            {
                if (ccos[i].m_ccoState == ECCoState.Active)
                {
                    return ccos[i].m_Connections[0].m_connectionId;
                }
            }
            return string.Empty;
        }

        public CGenericCCo getActiveCco(CGenericCCo[] ccos)
        {
            for (int i = 0; i < ccos.Length; i++)
            {
                if (ccos[i].m_ccoState == ECCoState.Active)
                {
                    return ccos[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first call object in Free state; the wait steps use it to see that a
        /// transferred call has become Free.
        /// </summary>
        public CGenericCCo getFreeCco(CGenericCCo[] ccos)
        {
            for (int i = 0; i < ccos.Length; i++)
            {
                if (ccos[i].m_ccoState == ECCoState.Free)
                {
                    return ccos[i];
                }
            }
            return null;
        }

        /// <summary>
        /// OnDeviceEvent
        /// </summary>
        /// <param name="e"></param>
        public void Event(CGenericCCo[] ccos)
        {
            // This local hides the newMsrId field, so the ids stored below stay inside this call
            // and the field keeps its value.
            string newMsrId = string.Empty;

            try
            {
                CGenericCCo Coc = null;
                bool lockTaken = false;
                    try
                    {
                        // The device object is the lock, so events for the same device run one at
                        // a time; lockTaken lets the finally release it only if it was taken.
                        Monitor.Enter(m_genericDevice, ref lockTaken);

                        // Waits 150 ms before reading the call list; with the 200 ms pause at the
                        // end, each event holds the lock for at least 350 ms.
                        Thread.Sleep(150);

                        if (ccos == null)
                        {
                            ccos = m_genericDevice.genericCCos;
                        }

                var activeConnection = getActiveConnection(ccos);


                // A null device list fails here; the outer catch then sets the type to None and
                // detaches the handler, ending the script.
                TWS_Logger.ClTrace.WriteLine("CalbackEvent: {0} - {1}", ccos.Length, scriptStep);

                if (scriptType == EScriptType.newConf)
                {
                    Coc = getActiveCco(ccos);

                    if (Coc != null)
						{
							newMsrId = Coc.m_Connections[0].m_connectionId;
						}
					
                    // Example with active call A and held call H: this event transfers A; the next
                    // event showing A Free retrieves H; one showing H Active transfers H; one
                    // showing H Free dials the new number.
                    if (scriptStep== EScriptStep.createConf)
                    {
                        m_genericDevice.SingleStepTransfer(m_activeCall, activeMsrNumber);
                        scriptStep = EScriptStep.waitActiveCallFree;
                    }

                    else if (scriptStep== EScriptStep.waitActiveCallFree)
                    {
                        Coc = getFreeCco(ccos);
                        if (Coc != null && Coc.m_Connections[0].m_connectionId == m_activeCall)
                        {
                            scriptStep = EScriptStep.waitActiveHeldCall;
                            m_genericDevice.RetrieveCall(m_heldCall);
                        }

                    }

                    else if (scriptStep== EScriptStep.waitActiveHeldCall)
                    {
                        Coc = getActiveCco(ccos);
                        if (Coc != null && Coc.m_Connections[0].m_connectionId == m_heldCall)
                        {
                            scriptStep= EScriptStep.waitHeldCallFree;
                            m_genericDevice.SingleStepTransfer(m_heldCall, heldMsrNumber);
                        }
                    }

                    else if (scriptStep== EScriptStep.waitHeldCallFree)
                    {
                        Coc = getFreeCco(ccos);
                        if (Coc != null && Coc.m_Connections[0].m_connectionId == m_heldCall)
                        {
                            // se termina el primer script y se comienza el segundo.
                            scriptStep= EScriptStep.joinConf;
                            // The handler is detached before dialling, so events from the new call
                            // do not reach this object and the step stays at joinConf.
                            m_genericDevice.OnDeviceEvent = null;
                            m_genericDevice.MakeCall(newMsrNumber);
                        }
                    }

                    else if (ccos == null)
                    {
                        m_genericDevice.OnDeviceEvent = null;
                    }

                    // An empty call list ends the script at any step by detaching the handler.
                    if (ccos.Length == 0)
                    {
                        m_genericDevice.OnDeviceEvent = null;
                    }
                }

                else if (scriptType == EScriptType.joinConfInHeld)
                {
                    Coc = getActiveCco(ccos);
                    if (Coc != null)
                    {
                        newMsrId = Coc.m_Connections[0].m_connectionId;
                    }

                    // Transfers the active call and, once it shows Free, retrieves the held call
                    // and ends.
                    if (scriptStep == EScriptStep.joinConf)
                    {
                        m_genericDevice.SingleStepTransfer(m_activeCall, activeMsrNumber);
                        scriptStep = EScriptStep.waitActiveCallFree;
                    }
                    else if (scriptStep == EScriptStep.waitActiveCallFree)
                    {
                        Coc = getFreeCco(ccos);
                        if (Coc != null && Coc.m_Connections[0].m_connectionId == m_activeCall)
                        {
                            // se termina el script
                            scriptStep = EScriptStep.None;
                            m_genericDevice.RetrieveCall(m_heldCall);
                            m_genericDevice.OnDeviceEvent = null;
                        }
                    }
                }
                else if (scriptType == EScriptType.joinConfInActive)
                {
                    Coc = getActiveCco(ccos);
                    if (Coc != null)
                    {
                        newMsrId = Coc.m_Connections[0].m_connectionId;
                    }

                    // Retrieves the held call, then transfers it once it is Active and retrieves
                    // the active call again when the held one shows Free.
                    if (scriptStep == EScriptStep.joinConfActive)
                    {
                        m_genericDevice.RetrieveCall(m_heldCall);
                        scriptStep = EScriptStep.waitActiveHeldCall;
                    }
                    else if (scriptStep == EScriptStep.waitActiveHeldCall)
                    {
                        Coc = getActiveCco(ccos);
                        if (Coc != null && Coc.m_Connections[0].m_connectionId == m_heldCall)
                        {
                            scriptStep = EScriptStep.joinConf;
                        }
                    }
                    // A separate if, not else: the event that makes the held call Active also
                    // issues its transfer right away.
                    if (scriptStep == EScriptStep.joinConf)
                    {
                        m_genericDevice.SingleStepTransfer(m_heldCall, heldMsrNumber);
                        scriptStep = EScriptStep.waitHeldCallFree;
                    }
                    else if (scriptStep == EScriptStep.waitHeldCallFree)
                    {
                        Coc = getFreeCco(ccos);
                        if (Coc != null && Coc.m_Connections[0].m_connectionId == m_heldCall)
                        {
                            // se termina el script
                            scriptStep = EScriptStep.None;
                            // Step None means any further Event call for this type matches no
                            // branch.
                            m_genericDevice.RetrieveCall(m_activeCall);
                            m_genericDevice.OnDeviceEvent = null;
                        }
                    }

                }
                System.Threading.Thread.Sleep(200);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(m_genericDevice);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the conference: the type is reset to None and the handler
                // detached, so later events are no longer handled here.
                m_genericDevice.writeException(ex, "CConferenceCall()->Event()");
                scriptType = EScriptType.None;
                m_genericDevice.OnDeviceEvent = null;
            }
        }
    }
}
