/*
 * Handles the reply to a client update prompt. The action center is asked for the user action with
 * the contract's id, and only a NewClientUpdateAction is marked as processing and submitted. A
 * missing action, or one of another type, throws an exception naming the id instead of returning
 * an error result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondClientUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondClientUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        var action = actionCenter.GetUserActionFromId(contract.Id);
        if (action is not NewClientUpdateAction clientUpdateAction)
        {
            throw new Exception($"Could not find clientUpdateAction with id '{contract.Id}'");
        }

        // Processing is set before Submit, so the action is already flagged when the submission
        // runs.
        clientUpdateAction.Processing = true;
        clientUpdateAction.Submit();

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
