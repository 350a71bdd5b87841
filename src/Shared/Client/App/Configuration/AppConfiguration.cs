/*
 * Holds the services a client app runs with. Settings and secure storage are required in the
 * constructor. All other services are public fields preset to default or placeholder
 * implementations, so a host can replace any of them before use.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration;

public class AppConfiguration {
  public readonly ISettingsManager SettingsManager;
  public readonly ISecureStorage SecureStorage;
  public ISystemInformationProvider SystemInformationProvider = new NullSystemInformationProvider();
  public IOnDemandClaimProvider DemandClaimProvider = new DefaultOnDemandClaimProvider();
  public IDeviceScriptHandler DeviceScriptHandler = new NullDeviceScriptHandler();
  public Fido2Handler Fido2Handler = new Fido2Handler(new Fido2NullCommunication());
  public IPlatformTools PlatformTools = new NullPlatformTools();
  public IShortcutHandler ShortcutHandler = new DummyShortcutHandler();
  public ExternalAuthenticationHandler ExternalAuthenticationHandler = new ExternalAuthenticationHandler();

  /// <summary>
  /// Factory hook for the device claims handler. It can be swapped to create a different
  /// DeviceClaimsHandler from the same setup, configuration and client type.
  /// </summary>
  public delegate DeviceClaimsHandler CreateDeviceClaimsHandlerDelegate(Setup setup, AppConfiguration appConfig, ClientType clientType);
  public CreateDeviceClaimsHandlerDelegate CreateDeviceClaimsHandler = CreateDefaultDeviceClaimsHandler;

  private static DeviceClaimsHandler CreateDefaultDeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType) {
    return new DeviceClaimsHandler(setup, appConfig, clientType);
  }

  public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage) {
    SettingsManager = settingsManager;
    SecureStorage = secureStorage;
  }
}
