/*
 * A REST service checks whether a path is allowed and executes a named method for an HTTP request.
 */
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory.Interfaces
{
    public interface IRestServerService
    {
        bool PathIsAllowed(HttpUri path);

        object Execute(string methodName, HttpRequest request);
    }
}
