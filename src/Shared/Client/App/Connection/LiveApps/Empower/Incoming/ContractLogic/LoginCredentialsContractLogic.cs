/*
 * Copies username, password and the two stored-credential flags from the request onto the pending
 * credentials login action, which the base class then clears of errors and submits.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContractLogic : EmpowerLoginActionContractLogic<LoginCredentialsContract, CredentialsLoginAction>
{
    public LoginCredentialsContractLogic(LoginCredentialsContract contract) : base(contract) { }

    protected override void SetLoginActionData(CredentialsLoginAction action, LoginCredentialsContract contract)
    {
        // All four values overwrite the action's state on each request; Username and Password are
        // assigned null if the request omitted them.
        action.Username = contract.Username!;
        action.Password = contract.Password!;	
        action.RememberMe = contract.RememberMe;
        action.UseStoredCredentials = contract.UseStoredCredentials;
    }
}
