/*
 * Returns a new HeadlessJsonRpcService on every CreateService call, and all of those services
 * share the same ConfigureParser and ServiceUiHandler. ServiceListener calls CreateService once
 * for each opened connection.
 */
using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless
{
    public class HeadlessConnectionFactory : IJsonRpcServiceOnConnectionFactory
    {
        private readonly ConfigureParser _configureParser;
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
        {
            _configureParser = configureParser;
            _serviceUiHandler = serviceUiHandler;
        }

        public object CreateService()
        {
            return new HeadlessJsonRpcService(_configureParser, _serviceUiHandler);
        }
    }
}
