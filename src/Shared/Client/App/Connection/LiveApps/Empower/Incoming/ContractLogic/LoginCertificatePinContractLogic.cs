/*
 * Answers a certificate PIN prompt on the pending certificate login action, either cancelling the
 * PIN entry or supplying the PIN, before the base class submits.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificatePinContractLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract) { }

    protected override void SetLoginActionData(CertificateLoginAction action, LoginCertificateContract contract)
    {
        // CancelPin wins over Pin: when true the pin text is not read; when false Pin is expected
        // to be present and is converted with ToSecureString.
        if (contract.CancelPin)
        {
            action.SetCancelPin();
        }
        else
        {
            action.Pin = contract.Pin!.ToSecureString();
        }
    }
}
