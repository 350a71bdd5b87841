/*
 * Turns client status into outgoing contracts and hands them to the contract sender. The
 * constructor subscribes to four StatusProvider events. Weblink, SAML link and stored-settings
 * events are forwarded as small contracts. The send-state event rebuilds a ModelData snapshot,
 * converts it into a SetModelContract, and sends it only when its JSON differs from the last one
 * sent. Dispose must be called to detach the handlers; otherwise the provider keeps invoking this
 * object.
 */
using System;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Site = Shared.Client.Vpn.Site;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _contractSender;
    private readonly ViewContractParser _viewContractParser;
    /// <summary>
    /// Starts as a default snapshot whose View is Setup, and is replaced wholesale on every
    /// send-state event.
    /// </summary>
    private ModelData _appModel;

    /// <summary>
    /// Last contract actually sent; null until the first send, so the first model always goes out.
    /// </summary>
    private SetModelContract _lastSetModelContract;
    /// <summary>
    /// Identifies this live-app tab; HandleSamlLink compares it against the instance that started a
    /// SAML flow.
    /// </summary>
    private readonly Guid _liveAppInstance;
    private readonly object _modelLock = new();

    public EmpowerOutgoingContractLogic(
        StatusProvider statusProvider,
        EmpowerContractSender contractSender,
        Guid liveAppInstance)
    {
        _statusProvider = statusProvider;
        _contractSender = contractSender;
        _liveAppInstance = liveAppInstance;
        // The parser reads the setup object once, here; later view data comes from that same setup
        // instance.
        _viewContractParser = new ViewContractParser(_statusProvider.AppSettings.Setup);
        _appModel = new ModelData(_statusProvider);

        _statusProvider.OnSendWeblink += HandleWeblink;
        _statusProvider.OnSendSamlLink += HandleSamlLink;
        _statusProvider.OnSendCurrentState += HandleSendState;
        _statusProvider.OnSendStoredSettings += HandleSendStoredSettings;
    }

    public void Dispose()
    {
        _statusProvider.OnSendWeblink -= HandleWeblink;
        _statusProvider.OnSendSamlLink -= HandleSamlLink;
        _statusProvider.OnSendCurrentState -= HandleSendState;
        _statusProvider.OnSendStoredSettings -= HandleSendStoredSettings;
    }

    /// <summary>
    /// Wraps the opaque storage blob unchanged; nothing here inspects or transforms it.
    /// </summary>
    private void HandleSendStoredSettings(string blob) => _contractSender.SendStoredSettings(
        new StoredSettingsContract
        {
            SecureStorage = blob
        });

    private void HandleWeblink(string url)
    {
        var weblinkContract = new WeblinkContract
        {
            Url = url
        };

        _contractSender.SendWeblink(weblinkContract);
    }

    // If instance is present and mismatched the SAML was initiated from another tab
    private void HandleSamlLink(string url, Guid? instance = null)
    {
        // A null instance means no origin was given, so the link is sent. Only a present but
        // different Guid is dropped.
        if (instance.HasValue && instance != _liveAppInstance)
        {
            Log.Debug("SAML was initiated from another tab. Ignoring.");
            return;
        }

        var samlRequest = new WeblinkContract
        {
            Url = url
        };

        _contractSender.SendSamlLink(samlRequest);
    }

    private void HandleSendState()
    {
        var detailsHandler = _statusProvider.SessionDetailsHandler;

        // Properties such as AppSettings and HelpUrl stay live reads from the provider, while
        // these fields are captured now. If AppShortcutStore is null, the whole chain yields null,
        // and AppShortcuts becomes null rather than the empty default.
        _appModel = new ModelData(_statusProvider)
        {
            View = _statusProvider.GetView(),
            SessionDetails = detailsHandler.SessionDetails,
            UserActions = _statusProvider.GetPendingConsumerActions().GetUserActions(),
            AppShortcuts = _statusProvider.AppShortcutStore?.GetShortcuts().ToList(),
            Sites = detailsHandler.Sites,
            SiteEntitlements = detailsHandler.SiteEntitlements
        };
        SendModel();
    }

    private void SendModel()
    {
        // The first pending login action, or null; it is passed to CreateAppModel, so the view
        // data can reflect it.
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

        // Example: View is Login and no login action is pending, so nothing is sent and
        // _lastSetModelContract is unchanged. A later call, after an action appears, then sends
        // the login model.
        if (_appModel.View == ModelViewType.Login && loginAction is null)
            // Avoid flashing "Login" model before login action
            return;

        // The contract is built outside the lock, so only the compare-and-send step is serialized.
        var contract = CreateAppModel(loginAction, _appModel);
        // Holding the lock across the compare, the assignment and the send stops two concurrent
        // callers from both seeing a stale last contract and sending the same model twice.
        lock (_modelLock)
        {
            // Deduplication is by serialized content, so a freshly built but identical contract is
            // suppressed.
            if (CompareJson(contract, _lastSetModelContract))
                return;

            _lastSetModelContract = contract;
            _contractSender.SendSetModel(contract);
        }
    }

    private static bool CompareJson(SetModelContract contract, SetModelContract otherContract)
    {
        // Also covers both being null.
        if (ReferenceEquals(contract, otherContract))
            return true;

        if (contract is null || otherContract is null)
            return false;

        // Equality is full-JSON string equality, so any serialized field difference, including
        // ordering inside lists, counts as a change.
        var json = Serializer.ToJson(contract);
        var otherJson = Serializer.ToJson(otherContract);
        return json == otherJson;
    }

    private SetModelContract CreateAppModel(ILoginAction loginAction, ModelData model)
    {
        // Profiles are copied into new contract objects field by field, so the outgoing list is
        // separate from the provider's enumeration.
        var appSettings = new AppSettingsDataContract
        {
            AutoStart = model.AppSettings.AutoStart,
            AutoSaml = model.AppSettings.AutoSaml,
            KeepCredentials = model.AppSettings.KeepCredentials,
            PinCaching = model.AppSettings.PinCaching,
            ClientType = model.AppSettings.ClientType.ToString(),
            IsMultiUser = model.AppSettings.IsMultiUser,
            Profiles = model.ProfileContracts.Select(profile => new ProfileMetaDataContract
            {
                Id = profile.Id,
                Name = profile.Name,
                State = profile.State,
                Server = profile.Server,
                Idp = profile.Idp,
                ConfiguredByAdmin = profile.ConfiguredByAdmin
            }).ToList(),
            SelectedProfile = model.AppSettings.Setup.SelectedProfile?.ExtractedId
        };

        var controllerConfig = UiControllerSettingsContract.FromControllerSettings(model.ClientSettings);

        // View is the enum member name lowercased: PartiallyConnected becomes
        // "partiallyconnected". Enum.GetName gives null for an undefined value, leaving View null.
        // PortalBannerShown is true whenever the NoIntroMessage setting is on, regardless of the
        // session's own flag.
        return new SetModelContract
        {
            View = Enum.GetName(typeof(ModelViewType), model.View)?.ToLower(),
            AppSettings = appSettings,
            ControllerSettings = controllerConfig,
            HelpUrl = model.HelpUrl,
            SessionDetails = new Outgoing.Contracts.SessionDetailsContract
            {
                Connected = model.SessionDetails.Connected,
                Ip4 = model.SessionDetails.Ip4,
                Ip6 = model.SessionDetails.Ip6,
                Suspended = model.SessionDetails.Suspended,
                SuspendedByPolicy = model.SessionDetails.SuspendedByPolicy,
                Username = model.SessionDetails.Username,
                DeviceProxyEnabled = model.SessionDetails.DeviceProxyEnabled,
                RingfenceEnabled = model.SessionDetails.RingfenceEnabled,
                PortalBannerShown =
                    _statusProvider.AppSettings.NoIntroMessage || model.SessionDetails.PortalBannerShown
            },
            ViewData = _viewContractParser.GetViewData(loginAction, model)
        };
    }

    /// <summary>
    /// Shared by LoginView and SetupView, so both views embed the same setup block.
    /// ProfileSelectionOngoing is read live from the provider through modelData.
    /// </summary>
    public static SetupContract CreateSetupContract(Setup setup, ModelData modelData) => new()
    {
        Loading = setup.Loading,
        UserApproval = setup.UserApproval,
        ErrorMessage = setup.ErrorMessage,
        SelectedProfile = setup.SelectedProfile?.CreateOutgoingContract(),
        ProfileSelectionOngoing = modelData.ProfileSelectionOngoing
    };
}
