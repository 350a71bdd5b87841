/*
 * Base for responses to user actions. Process looks the action up by the contract's id through
 * StatusProvider, checks it has the expected action type, lets the subclass copy contract data
 * onto it, then clears its error message and submits it. A failed lookup answers
 * UaRequestNotFoundError and a type mismatch answers GeneralError, both before any data is
 * applied.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

public abstract class EmpowerUserActionContractLogic<TContract, TActionType> : EmpowerContractLogic<TContract>
    where TContract : UserActionContract where TActionType : IUserAction
{
    protected abstract void SetActionData(TContract contract, TActionType action);

    protected EmpowerUserActionContractLogic(TContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        if (!ValidateUserAction(contract.Id, statusProvider, out var action, out var jsonRpcResult))
        {
            return jsonRpcResult;
        }
        
        // Reached only after validation succeeded, so action is non-null here and the ! is backed
        // by ValidateUserAction.
        SetActionData(contract, action!);

        action!.RemoveErrorMessage();
        action.Submit();

        // jsonRpcResult still holds GeneralSuccess, the value ValidateUserActionBase sets when the
        // id is found.
        return jsonRpcResult;
    }

    private static bool ValidateUserAction(string id, StatusProvider statusProvider, out TActionType? validatedAction,
        out EmpowerJsonRpcResult jsonRpcResult)
    {
        jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
        validatedAction = default;
        
        if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(id, statusProvider, out var action, out jsonRpcResult))
        {
            return false;
        }

        // An action that exists but is not a TActionType gives GeneralError, distinct from the
        // not-found code.
        if (action is not TActionType typedAction)
        {
            jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
            return false;
        }

        validatedAction = typedAction;
        return true;
    }
}

public class EmpowerDefaultUserActionContractLogic : EmpowerUserActionContractLogic<RespondGenericContract, IUserAction>
{
    /// <summary>
    /// The protected constructor means only subclasses create instances; the static
    /// ValidateUserActionBase is used without one.
    /// </summary>
    protected EmpowerDefaultUserActionContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override void SetActionData(RespondGenericContract contract, IUserAction action)
    {
    }
    
    public static bool ValidateUserActionBase(string id, StatusProvider statusProvider, out IUserAction? validatedAction, out EmpowerJsonRpcResult jsonRpcResult)
    {
        jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
        validatedAction = null;
            
        // A null from the lookup is the only failure case; any non-null action passes, whatever
        // its type.
        var action = statusProvider.GetUserActionFromId(id);
        if (action is null)
        {
            jsonRpcResult = EmpowerJsonRpcReturnCodes.UaRequestNotFoundError;
            return false;
        }

        validatedAction = action;
        return true;
    }
}
