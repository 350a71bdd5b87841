/*
 * Base for login requests: Process accepts the request only when the pending login action has the
 * expected type, lets the subclass copy contract data onto it, then clears its error message and
 * submits it.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

public abstract class EmpowerLoginActionContractLogic<TContract, TLoginActionType> : EmpowerContractLogic<TContract> 
    where TContract : Contracts.LoginContract where TLoginActionType : ILoginAction
{
    protected abstract void SetLoginActionData(TLoginActionType action, TContract contract);

    protected EmpowerLoginActionContractLogic(TContract contract) : base(contract)
    {
    }

    protected override JsonRpc.EmpowerJsonRpcResult Process(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Null or a different login action type yields LoginStateInvalid with a warning logged,
        // and no data is applied.
        if (!(loginAction is TLoginActionType action))
        {
            Debug.Log.Warn($"Invalid state - unable to login with on view '{loginAction}'");
            return JsonRpc.EmpowerJsonRpcReturnCodes.LoginStateInvalid;
        }
        
        SetLoginActionData(action, contract);
            
        // Data is applied before clearing and submitting, so the submission uses the new values.
        action.RemoveErrorMessage();
        action.Submit();
        return JsonRpc.EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
