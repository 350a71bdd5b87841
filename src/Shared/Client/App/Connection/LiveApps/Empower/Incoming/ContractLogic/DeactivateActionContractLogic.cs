/*
 * Forwards the contract's user action id to the action center's DeactivateAction and answers
 * general success, ignoring the login action and status provider.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class DeactivateActionContractLogic : EmpowerContractLogic<UserActionContract>
{
    public DeactivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(UserActionContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // No lookup confirms the id exists before the call; unknown ids are left to the action
        // center, and thrown exceptions become InternalError upstream.
        actionCenter.DeactivateAction(contract.Id!);
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
