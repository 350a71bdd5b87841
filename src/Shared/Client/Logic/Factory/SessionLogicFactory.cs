/*
 * Creates one SessionLogic per profile, each with its own new collaborators: token and certificate
 * providers, controller and login APIs, action center, login and connected factories, and a VPN
 * driver from the supplied delegate. Objects made in the constructor, such as the provider handler
 * factory, and objects passed in, such as the status provider, device claims handler and log
 * package handler, are shared by every session. Within one session, the login side and the
 * connected side get the same token provider, certificate provider, controller API and action
 * center instances.
 */
using System;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Session;
using Shared.Client.App;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Factory
{
    public class SessionLogicFactory
    {
        private readonly AppConfiguration _appConfig;
        /// <summary>
        /// These three read through the app configuration on every access, so Create uses whatever
        /// settings the configuration holds at that moment.
        /// </summary>
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;
        private readonly StatusProvider _statusProvider;
        private readonly Setup _setup;
        /// <summary>
        /// Called once per Create; whether sessions share a driver depends on what the delegate
        /// returns.
        /// </summary>
        private readonly Func<IVpnDriver> _createVpnDriver;

        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly ClientType _clientType;
        private readonly bool _isAlwaysOnClient;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;

        public SessionLogicFactory(AppConfiguration appConfig, StatusProvider statusProvider,
            Setup setup, 
            Func<IVpnDriver> createVpnDriver, 
            ExternalAuthenticationHandler externalAuthenticationHandler, 
            IVersionUpdateLogic versionUpdateLogic,
            DeviceClaimsHandler deviceClaimsHandler, ClientType clientType, 
            bool isAlwaysOnClient, LogPackageHandler logPackageHandler,
            OverrideSrcIpProvider overrideSrcIpProvider)
        {
            _appConfig = appConfig;
            _statusProvider = statusProvider;
            _setup = setup;
            _createVpnDriver = createVpnDriver;
            // Built once here, so every session's login and connected stages share the same
            // provider handler factory.
            _providerHandlerFactory = new ProviderHandlerFactory(appConfig.SecureStorage, externalAuthenticationHandler, statusProvider.AppSettings);
            _versionUpdateLogic = versionUpdateLogic;
            _deviceClaimsHandler = deviceClaimsHandler;
            _clientType = clientType;
            _isAlwaysOnClient = isAlwaysOnClient;
            _logPackageHandler = logPackageHandler;
            _overrideSrcIpProvider = overrideSrcIpProvider;
        }

        public SessionLogic Create(Profile profile, bool shouldAutoLogin)
        {
            // This token provider is shared by the certificate provider, controller API, login
            // API, connected factory and SessionLogic of this session only.
            var tokenProvider = new TokenProvider();
            var sessionDetailsHandler = new SessionDetailsHandler();
            // One action center per session, passed to the login handler factory, the login logic
            // factory, the connected logic factory and the session itself.
            var actionCenter = new ActionCenter(_appConfig.ShortcutHandler);
            var certificateProvider = new CertificateProvider(SecureStorage, tokenProvider);
            var controllerApi = 
                new ControllerApi(_appConfig.SecureStorage, 
                                _appConfig.SystemInformationProvider, 
                                certificateProvider, 
                                tokenProvider, 
                                _setup,
                                _deviceClaimsHandler,
                                _overrideSrcIpProvider,
                                TimeoutSettings.ConnectionTimeout);
            var controllerLogin = 
                new ControllerLoginApi(controllerApi,
                                 certificateProvider, 
                                 SecureStorage, 
                                 tokenProvider, 
                                 SettingsManager.ProtectionProfileMode);
            var loginHandlerFactory = 
                new LoginHandlerFactory(_providerHandlerFactory, 
                                        actionCenter, _statusProvider.AppSettings, 
                                        SettingsManager, 
                                        SecureStorage, 
                                        controllerLogin, 
                                        _appConfig.Fido2Handler);
            // Each LoginLogic this factory creates uses this session's action center and the app's
            // platform tools.
            var loginLogicFactory = new LoginLogicFactory(loginHandlerFactory, actionCenter, _appConfig.PlatformTools);
            // The VPN driver delegate runs here, so a driver is created as soon as the session is
            // created, before any login.
            var connectedLogicFactory = new ConnectedLogicFactory(
                tokenProvider,
                certificateProvider,
                controllerApi,
                _deviceClaimsHandler,
                actionCenter,
                _appConfig,
                _createVpnDriver(),
                _providerHandlerFactory,
                sessionDetailsHandler,
                _logPackageHandler,
                _overrideSrcIpProvider, _appConfig.SettingsManager.IsService,
                _isAlwaysOnClient, _appConfig.SettingsManager.IsWeb);

            // SessionLogic receives the same controller API, token provider and certificate
            // provider as the login and connected factories.
            var session = new SessionLogic(
                actionCenter,
                profile,
                tokenProvider,
                _deviceClaimsHandler,
                loginLogicFactory,
                connectedLogicFactory,
                _appConfig,
                _versionUpdateLogic,
                _statusProvider,
                sessionDetailsHandler,
                certificateProvider,
                shouldAutoLogin: shouldAutoLogin,
                _clientType, controllerApi);

            return session;
        }
    }
}
