/*
 * Snapshot passed from EmpowerOutgoingContractLogic to the view builders. The expression-bodied
 * properties re-read the StatusProvider on every access. The public fields hold values captured
 * when the snapshot is created, or the empty defaults.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

public class ModelData(StatusProvider statusProvider)
{
    public AppSettings AppSettings => statusProvider.AppSettings;
    public ControllerDefinedClientSettings ClientSettings => statusProvider.ClientSettings;
    public string HelpUrl => statusProvider.HelpUrl;
    public bool ProfileSelectionOngoing => statusProvider.ProfileSelectionOngoing;
    public IEnumerable<Outgoing.Contracts.ProfileMetaDataContract> ProfileContracts => statusProvider.ProfileContracts;

    /// <summary>
    /// Defaults to Setup with empty collections, so a snapshot built with only the provider still
    /// yields a complete model.
    /// </summary>
    public ModelViewType View = ModelViewType.Setup;
    public Outgoing.Contracts.SessionDetailsContract SessionDetails = new();
    public List<IUserAction> UserActions = [];
    public List<Site> Sites = [];
    public List<AppShortcut> AppShortcuts = [];
    public List<SiteEntitlements> SiteEntitlements = [];

    /// <summary>
    /// Connected, Connecting, NoneConnected and PartiallyConnected count as logged in. Setup, Login
    /// and any other value, including one added later, return false.
    /// </summary>
    public static bool IsLoggedIn(ModelViewType type)
    {
        return type switch
        {
            ModelViewType.Connected => true,
            ModelViewType.Connecting => true,
            ModelViewType.NoneConnected => true,
            ModelViewType.PartiallyConnected => true,
            ModelViewType.Setup => false,
            ModelViewType.Login => false,
            _ => false
        };
    }
}
