/*
 * Fills a pending certificate login action with the thumbprint from the request; the base class
 * checks the action type, clears its error message and submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificateContractLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract) { }

    protected override void SetLoginActionData(CertificateLoginAction action, LoginCertificateContract contract)
    {
        // The thumbprint is passed as received, null included, since ! adds no check.
        action.SetCertificateThumbprint(contract.Thumbprint!);
    }
}
