/*
 * Removes the profile picked by its extracted id, together with every other listed profile that
 * shares its grouping id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveProfileContractLogic : EmpowerContractLogic<SetProfileContract>
{
    public RemoveProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        var profiles = statusProvider.SetupLogic.ListProfiles();
        var profile = profiles.FirstOrDefault(x => x.ExtractedId == contract.Profile);

        // Example: if the chosen profile has group id G, every listed profile whose
        // Grouping.GroupId equals G is removed as well. If the chosen profile has no group id,
        // only that profile matches.
        foreach (var p in profiles.Where(x => x.Equals(profile) || (profile?.Grouping?.GroupId != null && profile.Grouping.GroupId.Equals(x.Grouping?.GroupId))))
        {
            statusProvider.SetupLogic.RemoveProfileAsync(p);
        }

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
