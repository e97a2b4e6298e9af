using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server
{
    // Un poste supervisé par le service VTI-XML
    public interface IDevice : IGenericDevice
    {
    }
}
