/*
 * Triggers submission of the current login action for push-based MFA, where the contract carries
 * no data. Only an OnBoardingOtpAction is accepted; null or any other action type returns a
 * general error without touching any state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaPushContractLogic : EmpowerContractLogic<EmptyContract>
{
    public LoginMfaPushContractLogic(EmptyContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction? loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction otpAction)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }

        // The error is cleared before Submit, so a message from an earlier failure does not stay
        // visible during the new attempt.
        otpAction.RemoveErrorMessage();
        otpAction.Submit();

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
