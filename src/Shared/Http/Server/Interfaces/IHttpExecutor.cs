/*
 * Turns an HttpRequest into an HttpResponse.
 */
namespace Shared.Http.Server.Interfaces
{
    public interface IHttpExecutor
    {
        HttpResponse Execute(HttpRequest request);
    }
}
