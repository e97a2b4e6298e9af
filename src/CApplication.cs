/*
 * Passes the monitor and event provider to the generic application base and keeps the monitor in a
 * public field.
 */
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server
{
    public class CApplication : CGenericApplication
    {
        public IMonitor m_Monitor;
        public CApplication(IMonitor monitor,IGenericEventProvider genericEventProvider):base(monitor, genericEventProvider)
        {
            m_Monitor = monitor;
        }
    }
}
