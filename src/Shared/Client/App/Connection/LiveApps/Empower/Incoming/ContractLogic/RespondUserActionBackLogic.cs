/*
 * Handles a back step from a user action. The action with the contract's id is validated through
 * the shared ValidateUserActionBase helper, its error message is cleared, and the action center's
 * current state is sent out.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondUserActionBackLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondUserActionBackLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // If validation fails, the helper's own error result is returned unchanged, so no error is
        // cleared and no state is sent.
        if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(contract.Id, statusProvider, out var action,
            out var errorResult))
        {
            return errorResult;
        }

        action.RemoveErrorMessage();
        actionCenter.SendCurrentState();

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
