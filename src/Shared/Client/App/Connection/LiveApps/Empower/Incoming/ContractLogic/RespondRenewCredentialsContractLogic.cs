/*
 * Answers a credentials renewal prompt. SetActionData copies the password from the
 * RespondCredentialsContract onto the RenewCredentialsAction, and the remaining handling is
 * inherited from EmpowerUserActionContractLogic.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic : EmpowerUserActionContractLogic<RespondCredentialsContract, RenewCredentialsAction>
{
    public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    protected override void SetActionData(RespondCredentialsContract contract, RenewCredentialsAction action) => action.Password = contract.Password;
}
