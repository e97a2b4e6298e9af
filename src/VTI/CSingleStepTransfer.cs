/*
 * Transfers the single connected call on a device to another number through a consultation call
 * followed by a transfer. MakeSingleStepTransfer must first be called directly. When it finds the
 * call Connected, it starts the consultation and sets the script marker, and each device event
 * then runs it again until the held and consultation legs can be joined or a leg fails. Every end
 * of the script clears the marker and detaches the handler.
 */
using Telvirex.TWS.GenericClass;
using System.Threading;
using TWS_Constants;

namespace Telvirex.TWS.Server.VTI
{
    public class CSingleStepTransfer
    {
        private CGenericDevice m_genericDevice;
        private string m_Device;
        private string m_Num1;
        private string m_Num2;
        private string m_Script;
        private bool m_Calling = false;
        AutoResetEvent m_evtConnect;
        private Thread hThread;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="genericDevice"></param>
        public CSingleStepTransfer(CGenericDevice genericDevice, string num2)
        {
            m_genericDevice = genericDevice;
            m_Device = m_genericDevice.m_Device;
            m_Num2 = num2;
            m_Script = "";
            // Replaces any handler on the device; Event ignores events until the marker is set.
            m_genericDevice.OnDeviceEvent = Event;
            m_evtConnect = new AutoResetEvent(false);
        }

        /// <summary>
        /// OnDeviceEvent
        /// </summary>
        /// <param name="e"></param>
        public void Event(CGenericCCo[] e)
        {
            TWS_Logger.ClTrace.WriteLine("MakeSingleStepTransferEvent()->{0}", m_Script);
            if (m_Script == "MakeSingleStepTransfer")
            {
                this.MakeSingleStepTransfer();
            }
        }

        /// <summary>
        /// MakeTransfer
        /// </summary>
        /// <returns></returns>
        public void MakeSingleStepTransfer()
        {

            var connections = m_genericDevice.genericCCos;

            // Acts only when the device has exactly one call object; any other count leaves the
            // state unchanged and waits for the next event.
            if (connections != null && connections.Length == 1)
            {

                if (connections[0].m_Connections.Length == 1)
                {
                    TWS_Logger.ClTrace.WriteLine("MakeSingleStepTransfer()->Cco[0].m_Connections[0].m_currentState:{0}", connections[0].m_Connections[0].m_currentState);
                    // Connected: the marker is set before the consultation request so the events
                    // it raises re-enter this method.
                    if (connections[0].m_Connections[0].m_currentState == EConnectionState.Connected)
                    {
                        m_Script = "MakeSingleStepTransfer";
                        m_genericDevice.ConsultationCall(connections[0].m_Connections[0].m_connectionId, m_Num2, false);
                    }
                    else if (connections[0].m_Connections[0].m_currentState == EConnectionState.Failed)
                    {
                        // Failed before any consultation ends the script without a transfer.
                        m_Script = string.Empty;
                        m_genericDevice.OnDeviceEvent = null;
                    }
                }
                else if (connections[0].m_Connections.Length == 2)
                {
                    // With two legs, the order in the array is not fixed, so each case is checked
                    // both ways round; other state pairs wait for a later event.
                    TWS_Logger.ClTrace.WriteLine("MakeSingleStepTransfer()->Cco[0].m_Connections[0].m_currentState:{0} - Cco[0].m_Connections[1].m_currentState:{1}", 
                        connections[0].m_Connections[0].m_currentState,
                        connections[0].m_Connections[1].m_currentState);
                    // The leg in QueryConference is always passed first to TransferCall and the
                    // OnHold leg second, e.g. legs [OnHold x, QueryConference y] give
                    // TransferCall(y, x).
                    if (connections[0].m_Connections[0].m_currentState == EConnectionState.OnHold && connections[0].m_Connections[1].m_currentState == EConnectionState.QueryConference)
                    {
                        m_genericDevice.TransferCall(connections[0].m_Connections[1].m_connectionId, connections[0].m_Connections[0].m_connectionId);
                        m_Script = string.Empty;
                        m_genericDevice.OnDeviceEvent = null;
                    }
                    else if (connections[0].m_Connections[1].m_currentState == EConnectionState.OnHold && connections[0].m_Connections[0].m_currentState == EConnectionState.QueryConference)
                    {
                        m_genericDevice.TransferCall(connections[0].m_Connections[0].m_connectionId, connections[0].m_Connections[1].m_connectionId);
                        m_Script = string.Empty;
                        m_genericDevice.OnDeviceEvent = null;
                    }
                    else if (connections[0].m_Connections[0].m_currentState == EConnectionState.OnHold && connections[0].m_Connections[1].m_currentState == EConnectionState.Failed)
                    {
                        // A failed consultation with the original call still on hold ends the
                        // script without transferring or retrieving it.
                        m_Script = string.Empty;
                        m_genericDevice.OnDeviceEvent = null;
                    }
                    else if (connections[0].m_Connections[1].m_currentState == EConnectionState.OnHold && connections[0].m_Connections[0].m_currentState == EConnectionState.Failed)
                    {
                        m_Script = string.Empty;
                        m_genericDevice.OnDeviceEvent = null;
                    }

                }

            }
        }

    }
}
