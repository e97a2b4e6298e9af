/*
 * Dials a first number from a device and, once that single call is connected, transfers it in one
 * step to a second number. Make2CallTransfer starts the sequence and is re-entered from the device
 * event handler while the script marker is set. A background thread waits for the connect or
 * failure signal, then clears a lingering single connection and detaches the handler.
 */
using Telvirex.TWS.GenericClass;
using System.Threading;
using TWS_Constants;

namespace Telvirex.TWS.Server.VTI
{
    public class CCallback
    {
        private CGenericDevice m_genericDevice;
        private string m_Device;
        private string m_Num1;
        private string m_Num2;
        private string m_Script;
        /// <summary>
        /// Set once the first call is placed and never cleared here, so a later pass with no calls
        /// does not dial again or start a second timeout thread.
        /// </summary>
        private bool m_Calling = false;
        AutoResetEvent m_evtConnect;
        private Thread hThread;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="genericDevice"></param>
        public CCallback(CGenericDevice genericDevice, string num1, string num2)
        {
            m_genericDevice = genericDevice;
            m_Device = m_genericDevice.m_Device;
            m_Num1 = num1;
            m_Num2 = num2;
            m_Script = "";
            // Replaces any handler already set on the device, so device events now reach this
            // object until WaitForTimeOut clears it.
            m_genericDevice.OnDeviceEvent = Event;
            m_evtConnect = new AutoResetEvent(false);
        }

        /// <summary>
        /// OnDeviceEvent
        /// </summary>
        /// <param name="e"></param>
        public void Event(CGenericCCo[] e)
        {
            TWS_Logger.ClTrace.WriteLine("CalbackEvent");
            // Only re-enters the script after Make2CallTransfer has placed the call; events before
            // that, or after the transfer clears the marker, are just logged.
            if (m_Script == "Make2CallTransfer")
            {
                this.Make2CallTransfer();
            }
        }

        /// <summary>
        /// MakeTransfer
        /// </summary>
        /// <returns></returns>
        public void Make2CallTransfer()
        {

            var connections = m_genericDevice.genericCCos;

            if (connections != null)
            {
                if (connections.Length == 0)
                {
                    if (!m_Calling)
                    {
                        m_genericDevice.MakeCall(m_Num1);
                        m_Script = "Make2CallTransfer";
                        hThread = new Thread(WaitForTimeOut);
                        hThread.IsBackground = true;
                        hThread.Start();
                        m_Calling = true;
                    }
                }
                else if (connections.Length == 1 && connections[0].m_Connections.Length ==1)
                {
                    if (connections[0].m_Connections[0].m_currentState == EConnectionState.Connected)
                    {
                        m_genericDevice.SingleStepTransfer(connections[0].m_Connections[0].m_connectionId, m_Num2);
                        m_Script = "";
                        m_evtConnect.Set();
                    }
                    else if (connections[0].m_Connections[0].m_currentState == EConnectionState.Failed)
                    {
                        m_evtConnect.Set();
                    }

                }
            }
        }


        public void WaitForTimeOut()
        {
            // Returns after a Connected or Failed signal or after 30 seconds, whichever comes
            // first; the cleanup below runs in either case.
            m_evtConnect.WaitOne(30000, false);
            var connections = m_genericDevice.genericCCos;
            if (connections != null && connections.Length > 0 && connections[0].m_Connections != null)
            {
                if (connections[0].m_Connections.Length == 1)
                {
                    m_genericDevice.ClearConnectionActive();
                }
                TWS_Logger.ClTrace.WriteLine("CCallback WaitForTimeOut() End");
            }
            m_genericDevice.OnDeviceEvent = null;
        }
    }
}
