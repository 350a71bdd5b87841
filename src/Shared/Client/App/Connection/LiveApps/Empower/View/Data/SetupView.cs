/*
 * Builds the setup-view contract, which holds only the setup block produced by
 * EmpowerOutgoingContractLogic.CreateSetupContract.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data;

public class SetupView(Logic.Components.Setup.Setup setup)
{
    public SetupDataContract GetContract(Types.ModelData model) => new()
    {
        Setup = EmpowerOutgoingContractLogic.CreateSetupContract(setup, model)
    };
}
