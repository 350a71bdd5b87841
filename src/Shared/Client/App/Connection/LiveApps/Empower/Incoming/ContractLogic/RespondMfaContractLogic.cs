/*
 * Answers an MFA code prompt. SetActionData puts the contract's Pin into the OtpAction's Otp
 * field, and the surrounding handling is inherited from EmpowerUserActionContractLogic.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaContractLogic : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>
{
    public RespondMfaContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    protected override void SetActionData(RespondMfaContract contract, OtpAction action) => action.Otp = contract.Pin;
}
