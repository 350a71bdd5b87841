/*
 * Stores the AutoStart flag from the contract on the StatusProvider and replies with a result of
 * true. The login action and action center parameters are ignored, so the outcome does not depend
 * on whether a login is in progress.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic : EmpowerContractLogic<SetAutoStartContract>
{
    public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetAutoStartContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetAutoStart(contract.AutoStart);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
