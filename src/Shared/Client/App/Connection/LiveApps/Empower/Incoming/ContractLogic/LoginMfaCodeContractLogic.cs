/*
 * Submits a one-time code for the pending onboarding OTP action: the code is stored on the action,
 * any earlier error message is removed, then the action is submitted.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
{
    public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract) { }

    protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Any other pending login action, or none at all, yields GeneralError and leaves state
        // untouched.
        if (loginAction is not OnBoardingOtpAction otpAction)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }
        
        // The code is set before Submit so the submission carries it.
        otpAction.Otp = contract.Pin!;
        otpAction.RemoveErrorMessage();
        otpAction.Submit();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
