/*
 * Cancels the pending login action when it is an onboarding OTP action and answers general
 * success; otherwise it answers general error and changes nothing.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class CancelLoginContractLogic : EmpowerContractLogic<EmptyContract>
{
    public CancelLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The pattern match fails for null as well as for any other login action type, so a
        // request sent while no OTP step is pending gets GeneralError.
        if (loginAction is not OnBoardingOtpAction otpAction)
        {
            return EmpowerJsonRpcReturnCodes.GeneralError;
        }
        
        otpAction.Cancel();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
