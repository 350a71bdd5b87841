/*
 * A headless variant of ConfiguratorJsonRpcService. Its Logout override goes to
 * ServiceUiHandler.RequestLogout, which ignores the request while the connection is idle or
 * disconnecting.
 */
using Shared.Service.Configurator;

namespace Shared.Service.Headless
{
    internal class HeadlessJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly ServiceUiHandler _serviceUiHandler;
        
        public HeadlessJsonRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) : base(configureParser, serviceUiHandler)
        {
            _serviceUiHandler = serviceUiHandler;
        }
        
        protected override void Logout()
        {
            _serviceUiHandler.RequestLogout();
        }
    }
}
