/*
 * Sets the Refresh flag on the pending certificate login action and submits it; the base class has
 * already confirmed the action is a CertificateLoginAction.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificateRefreshLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract) : base(contract) { }

    protected override void SetLoginActionData(CertificateLoginAction action, LoginCertificateContract contract)
    {
        // Refresh is set before Submit so that the submission sees the flag.
        action.Refresh = true;
        action.Submit();
    }
}
