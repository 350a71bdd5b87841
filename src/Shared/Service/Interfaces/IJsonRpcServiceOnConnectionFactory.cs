/*
 * Creates a service instance, returned as object, so callers must cast it themselves.
 */
namespace Shared.Service.Interfaces
{
    public interface IJsonRpcServiceOnConnectionFactory
    {
        object CreateService();
    }
}
