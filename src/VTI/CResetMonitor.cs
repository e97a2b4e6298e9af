/*
 * Restarts monitoring on a device after resetting its connections. StopMonitor resets the
 * connections, routes device events to Event and starts a thread that waits up to 5 seconds. A
 * line-not-ready error seen by Event signals that wait and restarts the monitor, while a wait that
 * times out detaches the handler and restarts it itself.
 */
using Telvirex.TWS.GenericClass;
using System.Threading;
using TWS_Constants;

namespace Telvirex.TWS.Server.VTI
{
    public class CResetMonitor
    {
        private CGenericDevice m_genericDevice;
        AutoResetEvent m_evtConnect;
        private Thread hThread;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="genericDevice"></param>
        public CResetMonitor(CGenericDevice genericDevice)
        {
            TWS_Logger.ClTrace.WriteLine("CResetMonitor->CResetMonitor()");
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
            TWS_Logger.ClTrace.WriteLine("CResetMonitor->OnEvent()");
            if (m_genericDevice.m_LastError == EServerError.ERR_LINE_NOT_READY)
            {
                m_evtConnect.Set();
                StartMonitor();
            }
        }

        /// <summary>
        /// StartMonitor
        /// </summary>
        public void StartMonitor()
        {
            TWS_Logger.ClTrace.WriteLine("CResetMonitor->StartMonitor()");
            m_genericDevice.StartMonitor(true);
        }

        /// <summary>
        /// StopMonitor
        /// </summary>
        public void StopMonitor()
        {
            TWS_Logger.ClTrace.WriteLine("CResetMonitor->StopMonitor()");
            // Marks the device action as a line reset before its connections are reset.
            m_genericDevice.m_currentAction = EDeviceAction.ResetLine;
            m_genericDevice.ResetConnections();
            m_genericDevice.OnDeviceEvent = Event;
            // A fresh event replaces the constructor's one, so a signal left from an earlier run
            // cannot end the new wait early.
            m_evtConnect = new AutoResetEvent(false);
            hThread = new Thread(WaitForTimeOut);
            hThread.IsBackground = true;
            hThread.Start();
            // Checked after the thread starts, so an internal error stops the device monitor while
            // the wait still runs and can restart it.
            if (m_genericDevice.m_LastError == EServerError.ERR_INTERNAL)
            {
                m_genericDevice.StopMonitor();
            }
        }


        public void WaitForTimeOut()
        {
            bool bRes = m_evtConnect.WaitOne(5000, false);
            m_genericDevice.OnDeviceEvent = null;
            TWS_Logger.ClTrace.WriteLine("CResetMonitor()->WaitForTimeOut()->End");
            if (bRes == false)
            {
                StartMonitor();
            }
        }
    }
}
