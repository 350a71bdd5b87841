/*
 * Answers the PIN prompt of a certificate renewal. SetActionData copies the Pin from the
 * RespondCertificatePinContract onto the RenewCertificatePinAction, and the rest is inherited from
 * EmpowerUserActionContractLogic.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificatePinContractLogic : EmpowerUserActionContractLogic<RespondCertificatePinContract, RenewCertificatePinAction>
{
    public RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    protected override void SetActionData(RespondCertificatePinContract pinContract, RenewCertificatePinAction action) => action.Pin = pinContract.Pin;
}
