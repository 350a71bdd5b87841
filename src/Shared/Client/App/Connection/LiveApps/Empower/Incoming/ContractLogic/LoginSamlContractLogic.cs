/*
 * Login handler for SAML contracts. It copies the switch-user flag and the live app instance from
 * the contract onto an ExternalLoginAction, and inherits all other handling from
 * EmpowerLoginActionContractLogic.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginSamlContractLogic : EmpowerLoginActionContractLogic<LoginSamlContract, ExternalLoginAction>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    protected override void SetLoginActionData(ExternalLoginAction action, LoginSamlContract contract)
    {
        action.SwitchUser = contract.SwitchUser;
        action.LiveAppInstance = contract.LiveAppInstance;
    }
}
