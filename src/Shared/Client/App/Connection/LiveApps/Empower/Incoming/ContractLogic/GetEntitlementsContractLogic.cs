/*
 * Answers a payload-free request with the entitlement contracts from the status provider's session
 * details handler, wrapped as a JSON-RPC result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class GetEntitlementsContractLogic : EmpowerContractLogic<EmptyContract>
{
    public GetEntitlementsContractLogic(EmptyContract contract) : base(contract) { }

    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Only ErrorMessageException and InvalidOperationException become an error result carrying
        // the exception's message text; any other exception escapes to
        // EmpowerIncomingContractLogic, which logs it and answers InternalError with no custom
        // message.
        try
        { 
            // The returned entitlements go into the result as they are; no filtering or ordering
            // happens here.
            return EmpowerJsonRpcResult.CreateResult(statusProvider.SessionDetailsHandler.GetEntitlementsContracts());
        }
        catch (ErrorMessageException errorMessagesException)
        {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(errorMessagesException.Message);
        }
        catch (InvalidOperationException invalidOperationException) 
        {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(invalidOperationException.Message);
        }
    }
}
