/*
 * Answers a push MFA prompt, where the contract carries only an action id. The action with that id
 * is deactivated and then reactivated in the action center before the inherited Process runs.
 * SetActionData is left empty because the contract has no data to copy.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaPushContractLogic : EmpowerUserActionContractLogic<UserActionContract, OtpAction>
{
    public RespondMfaPushContractLogic(UserActionContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(UserActionContract contract, ILoginAction? loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        actionCenter.DeactivateAction(contract.Id);
        actionCenter.ActivateAction(contract.Id);

        return base.Process(contract, loginAction, statusProvider, actionCenter);
    }

    protected override void SetActionData(UserActionContract contract, OtpAction action)
    {
    }
}
