/*
 * Holds shared dependencies and builds the per-connection logic objects, wiring them into each
 * other. A SiteStatusProvider is passed to the device-network, VPN driver, sites and controller
 * logic. A UserActionLifeCycleLogic is passed to the sites, client-app and controller logic, and
 * SitesLogic is passed to the client-app logic, so callers must create these objects in that
 * dependency order. Each Create call returns a new object, and the factory keeps only read-only
 * fields set in its constructor.
 */
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory
{
    public class ConnectedLogicFactory
    {
        /// <summary>
        /// 3600 seconds, one hour, handed to ControllerLogic as its device-claims update frequency.
        /// </summary>
        private const int UpdateDeviceClaimsFrequencySeconds = 3600;

        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly IActionCenter _actionCenter;
        private readonly AppConfiguration _appConfig;
        private readonly IVpnDriver _vpnDriver;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SessionDetailsHandler _sessionDetailsHandler;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly bool _isService;

        public ConnectedLogicFactory(ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ControllerApi controllerApi,
            IDeviceClaimsHandler deviceClaimsHandler,
            IActionCenter actionCenter,
            AppConfiguration appConfig,
            IVpnDriver vpnDriver,
            ProviderHandlerFactory providerHandlerFactory,
            SessionDetailsHandler sessionDetailsHandler,
            LogPackageHandler logPackageHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            bool isService,
            bool isAlwaysOnClient,
            bool isWeb)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _deviceClaimsHandler = deviceClaimsHandler;
            _actionCenter = actionCenter;
            _appConfig = appConfig;
            _vpnDriver = vpnDriver;
            _providerHandlerFactory = providerHandlerFactory;
            _sessionDetailsHandler = sessionDetailsHandler;
            _logPackageHandler = logPackageHandler;
            _isService = isService;
        }

        /// <summary>
        /// Builds the provider from the shared token and certificate providers only.
        /// </summary>
        public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
        {
            return new SiteStatusProvider(_tokenProvider, _certificateProvider);
        }

        public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
        {
            return new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _appConfig.SystemInformationProvider);
        }

        /// <summary>
        /// Retry delays come from RetryTimerIncreasing(1, 30). The event subscription is attached
        /// before the logic is returned, so the caller receives a logic already wired to
        /// SessionDetailsHandler.OnNewVpnStatus, and the event keeps that handler referenced for
        /// the logic's lifetime.
        /// </summary>
        public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
        {
            var vpnDriverLogic = new VpnDriverLogic(_vpnDriver, new RetryTimerIncreasing(1, 30), siteStatusProvider, _certificateProvider);
            vpnDriverLogic.OnVpnStatusUpdated += _sessionDetailsHandler.OnNewVpnStatus;
            return vpnDriverLogic;
        }

        /// <summary>
        /// Combines the login's identity provider with the shared action center, controller API,
        /// device-claims handler, provider handler factory, token provider and the FIDO2 handler
        /// from app configuration.
        /// </summary>
        public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
        {
            return new UserActionLifeCycleLogic(loginData.IdentityProvider, _actionCenter, _controllerApi,
                _deviceClaimsHandler, _providerHandlerFactory, _appConfig.Fido2Handler, _tokenProvider);
        }

        /// <summary>
        /// Takes the token provider as a parameter instead of using the field, so the caller
        /// decides which provider the gateways use. Each call creates a new GatewayLogicFactory
        /// built on a VPN-driver text communication factory.
        /// </summary>
        public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
            SiteStatusProvider siteStatusProvider)
        {
            var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverTextCommunicationFactory(_vpnDriver), tokenProvider,
                _deviceClaimsHandler, siteStatusProvider, userActionLifeCycleLogic, _logPackageHandler);
            return new SitesLogic(gatewayLogicFactory, siteStatusProvider);
        }

        /// <summary>
        /// Also takes its token provider from the caller, unlike the controller logic below, which
        /// uses the factory's own.
        /// </summary>
        public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
            UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            return new ClientAppLogic(sitesLogic, userActionLifeCycleLogic, _actionCenter, tokenProvider);
        }

        /// <summary>
        /// Controller logic gets the login's controller URL and identity provider, the service
        /// flag, the shared providers and the hourly device-claims frequency constant.
        /// </summary>
        public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
            SiteStatusProvider siteStatusProvider)
        {
            return new ControllerLogic(_isService, loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi,
                userActionLifeCycleLogic, _tokenProvider, _certificateProvider, siteStatusProvider,
                UpdateDeviceClaimsFrequencySeconds);
        }
    }
}
