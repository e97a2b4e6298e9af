/*
 * Resets a device's connections as a provider reset and brings its monitor back. StopMonitor sets
 * the action, resets the connections, routes events to Event, reports a line-not-ready error to
 * web clients and starts a thread waiting up to 5 seconds. Event restarts the monitor on a
 * line-not-ready error during this action; otherwise the timed-out wait detaches the handler and
 * restarts it.
 */
using Telvirex.TWS.GenericClass;
using System.Threading;
using TWS_Constants;

namespace Telvirex.TWS.Server.VTI
{
    public class CResetProvider
    {
        private CGenericDevice m_genericDevice;
        AutoResetEvent m_evtConnect;
        private Thread hThread;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="genericDevice"></param>
        public CResetProvider(CGenericDevice genericDevice)
        {
            TWS_Logger.ClTrace.WriteLine("CResetProvider->CResetProvider()");
            m_genericDevice = genericDevice;
            m_genericDevice.OnDeviceEvent = Event;
            m_evtConnect = new AutoResetEvent(false);

        }

        /// <summary>
        /// OnDeviceEvent
        /// </summary>
        /// <param name="e"></param>
        public void Event(CGenericCCo[] e)
        {
            TWS_Logger.ClTrace.WriteLine("CResetProvider->OnEvent()");
            // Both checks are needed; resetting the action to None below means only the first
            // matching event restarts the monitor.
            if (m_genericDevice.m_LastError == EServerError.ERR_LINE_NOT_READY && m_genericDevice.m_currentAction == EDeviceAction.ResetProvider)
            {
                m_genericDevice.m_currentAction = EDeviceAction.None;
                m_evtConnect.Set();
                StartMonitor();
            }
        }

        /// <summary>
        /// StartMonitor
        /// </summary>
        public void StartMonitor()
        {
            TWS_Logger.ClTrace.WriteLine("CResetProvider->StartMonitor()");
            m_genericDevice.StartMonitor(true);
        }

        /// <summary>
        /// StopMonitor
        /// </summary>
        public void StopMonitor()
        {
            TWS_Logger.ClTrace.WriteLine("CResetProvider->StopMonitor()");
            m_genericDevice.m_currentAction = EDeviceAction.ResetProvider;
            m_genericDevice.ResetConnections();
            m_genericDevice.OnDeviceEvent = Event;
            m_evtConnect = new AutoResetEvent(false);
            m_genericDevice.WebClientSendServerErrorEvent(EServerError.ERR_LINE_NOT_READY);
            hThread = new Thread(WaitForTimeOut);
            hThread.IsBackground = true;
            hThread.Start();
        }


        public void WaitForTimeOut()
        {
            // Runs on the wait thread before waiting, so an internal error stops the monitor first
            // and the wait or Event can then restart it.
            if (m_genericDevice.m_LastError == EServerError.ERR_INTERNAL)
            {
                m_genericDevice.StopMonitor();
            }
            // True only when Event signalled within 5 seconds; false makes this thread restart the
            // monitor.
            bool bRes = m_evtConnect.WaitOne(5000, false);
            m_genericDevice.OnDeviceEvent = null;
            TWS_Logger.ClTrace.WriteLine("CResetProvider()->WaitForTimeOut()->End");
            if (bRes == false)
            {
                StartMonitor();
            }
        }
    }
}
