/*
 * Answers a FIDO2 PIN prompt by placing the contract's Pin into the OtpAction's Fido2Pin field.
 * RespondMfaContractLogic uses the same contract type but fills Otp instead.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2PinContractLogic : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    protected override void SetActionData(RespondMfaContract contract, OtpAction action) =>
        action.Fido2Pin = contract.Pin;
}
