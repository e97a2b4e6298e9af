using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server
{
    // Le moniteur du service VTI-XML, tel que le serveur TWS le voit
    public interface IMonitor : IGenericMonitor
    {
    }
}
