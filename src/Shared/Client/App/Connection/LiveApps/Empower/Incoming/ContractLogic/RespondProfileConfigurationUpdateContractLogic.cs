/*
 * Handles the reply to a profile configuration update prompt. The action center is asked for the
 * user action with the contract's id, and only a ProfileConfigurationUpdateAction is marked as
 * processing and then submitted. A missing action, or one of another type, raises an exception
 * carrying the id rather than returning an error result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondProfileConfigurationUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        var action = actionCenter.GetUserActionFromId(contract.Id);
        if (action is not ProfileConfigurationUpdateAction selectUpdateAction)
        {
            throw new Exception($"Could not find Profile Configuration Update with id '{contract.Id}'");
        }

        selectUpdateAction.Processing = true;
        selectUpdateAction.Submit();

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
