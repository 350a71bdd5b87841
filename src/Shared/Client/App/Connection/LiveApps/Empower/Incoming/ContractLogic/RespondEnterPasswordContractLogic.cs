/*
 * Answers a password prompt. SetActionData copies the password from the RespondCredentialsContract
 * onto the EnterPasswordCredentialsAction, and the remaining handling is inherited from
 * EmpowerUserActionContractLogic.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordContractLogic :
    EmpowerUserActionContractLogic<RespondCredentialsContract, EnterPasswordCredentialsAction>
{
    public RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    protected override void SetActionData(RespondCredentialsContract contract,
        EnterPasswordCredentialsAction action) => action.Password = contract.Password;
}
