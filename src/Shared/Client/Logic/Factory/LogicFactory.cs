/*
 * Builds the client's object graph once per instance: setup, device claims, a controller API for
 * profile creation, the status provider, the session factory and the session collection. It then
 * hands these shared pieces to each BusinessLogic it creates. Static helpers choose the client
 * type and VPN driver source for each platform. The public constructor turns a text communication
 * factory into a VpnDriver creator. The driver is passed as a delegate, so drivers are made per
 * session, not here.
 */
using System;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory
{
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly SetupLogic _setupLogic;
        private readonly SessionCollectionLogic _sessionCollectionLogic;
        public readonly EmpowerLiveAppFactory EmpowerLiveAppFactory;
        public readonly DeviceClaimsHandler DeviceClaimsHandler;
        public readonly StatusProvider StatusProvider;
        public readonly OverrideSrcIpProvider OverrideSrcIpProvider;
        /// <summary>
        /// Read through the configuration on each access, not cached.
        /// </summary>
        public Os OsInformation => _appConfig.SystemInformationProvider.OsInformation;

        /// <summary>
        /// Lite client with a caller-supplied driver creator and update logic; isAlwaysOnClient
        /// stays false.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, Func<IVpnDriver> createVpnDriver, IVersionUpdateLogic versionUpdateLogic) =>
            new(appConfig, createVpnDriver, versionUpdateLogic, ClientType.Lite);

        /// <summary>
        /// Full client with a caller-supplied driver creator and no version updates.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, Func<IVpnDriver> createVpnDriver) =>
            new(appConfig, createVpnDriver, new NullVersionUpdateLogic(), ClientType.Full);

        /// <summary>
        /// Web client whose sessions each get a VpnDriver built over the given text communication
        /// factory, with no version updates.
        /// </summary>
        public static LogicFactory Web(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory) =>
            new(appConfig, () => new Components.VpnDriver.VpnDriver(textCommunicationFactory, appConfig.PlatformTools), new NullVersionUpdateLogic(), ClientType.Web);

        /// <summary>
        /// The only non-private path that can set isAlwaysOnClient; it wraps the communication
        /// factory in a delegate that builds a new VpnDriver on each call.
        /// </summary>
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory, IVersionUpdateLogic updateLogic, ClientType clientType, bool isAlwaysOnClient = false)
            : this(appConfig, () => new Components.VpnDriver.VpnDriver(textCommunicationFactory, appConfig.PlatformTools), updateLogic, clientType, isAlwaysOnClient)
        {
        }

        private LogicFactory(AppConfiguration appConfig, Func<IVpnDriver> createVpnDriver, IVersionUpdateLogic versionUpdateLogic, ClientType clientType, bool isAlwaysOnClient = false)
        {
            _appConfig = appConfig;

            var settingsManager = _appConfig.SettingsManager;
            var secureStorage = _appConfig.SecureStorage;
            var systemInformationProvider = _appConfig.SystemInformationProvider;
            
            // One SessionCollection is shared by the StatusProvider and the SessionCollectionLogic
            // built below.
            var sessionCollection = new SessionCollection();

            var setup = new Components.Setup.Setup(settingsManager, secureStorage);
            DeviceClaimsHandler = _appConfig.CreateDeviceClaimsHandler(setup, _appConfig, clientType);
            OverrideSrcIpProvider = new OverrideSrcIpProvider();
            // This token provider, certificate provider and controller API serve only the setup
            // logic's login API; each session gets its own set from SessionLogicFactory.
            var tokenProvider = new TokenProvider();
            var certificateProviderForProfileCreation = new CertificateProvider(secureStorage, tokenProvider);
            var controllerApiForProfileCreation = new Components.Controller.ControllerApi(appConfig.SecureStorage,
                appConfig.SystemInformationProvider, certificateProviderForProfileCreation,
                tokenProvider, setup, DeviceClaimsHandler, OverrideSrcIpProvider,
                settingsManager.TimeoutSettings.ConnectionTimeout);
            
            var logPackageHandler = new LogPackageHandler(settingsManager, systemInformationProvider);

            // SetupLogic gets a delegate, so each invocation creates a new ControllerLoginApi, and
            // all of them share the controller API and token provider above.
            _setupLogic = new SetupLogic(setup, settingsManager, () => new Components.Controller.ControllerLoginApi(controllerApiForProfileCreation,  certificateProviderForProfileCreation, secureStorage, tokenProvider, appConfig.SettingsManager.ProtectionProfileMode));

            // The AppSettings values are read from the settings manager once, here.
            StatusProvider = new StatusProvider(_setupLogic, logPackageHandler, settingsManager, secureStorage,
                systemInformationProvider, new App.AppSettings(setup)
                {
                    AutoStart = settingsManager.AutoStart,
                    AutoSaml = settingsManager.AutoSaml,
                    KeepCredentials = settingsManager.KeepCredentials,
                    PinCaching = settingsManager.PinCaching,
                    NoIntroMessage = settingsManager.NoIntroMessage,
                    ClientType = clientType
                },
                sessionCollection);
            // The external authentication handler gets the status provider here, before the
            // session factory that uses the same handler is built.
            appConfig.ExternalAuthenticationHandler.StatusProvider = StatusProvider;
            var sessionLogicFactory = new SessionLogicFactory(_appConfig, StatusProvider, setup, createVpnDriver,
                appConfig.ExternalAuthenticationHandler, versionUpdateLogic, DeviceClaimsHandler,
                clientType: clientType,
                isAlwaysOnClient: isAlwaysOnClient,
                logPackageHandler: logPackageHandler,
                overrideSrcIpProvider: OverrideSrcIpProvider);
            // Only Full and Lite clients get real idle tracking; Web and any other type get the
            // null implementation. Example: Mobile passes Full and gets ClientIdleLogic, while Web
            // gets NullClientIdleLogic.
            IClientIdleLogic clientIdleLogic = clientType is not (ClientType.Full or ClientType.Lite)
                ? new NullClientIdleLogic()
                : new ClientIdleLogic(appConfig.SystemInformationProvider);
            _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, clientIdleLogic);
            
            // Assigned after construction because the session collection logic needs the session
            // factory, which in turn needs StatusProvider.
            StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;
            EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, clientType == ClientType.Web);
        }

        /// <summary>
        /// Each call makes a new BusinessLogic over the same setup logic, status provider and
        /// session collection, reading LogicTimeout at call time.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true)
        {
            return new BusinessLogic(_setupLogic, StatusProvider, _sessionCollectionLogic, _appConfig.SettingsManager.TimeoutSettings.LogicTimeout, waitForReady);
        }
    }
}
