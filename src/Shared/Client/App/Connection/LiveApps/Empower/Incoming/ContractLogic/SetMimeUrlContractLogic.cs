/*
 * Creates a new profile from the contract's URL and auto-login flag. It calls the setup logic's
 * CreateNewProfileAsync, takes its outcome through GetResult, and returns the new profile's
 * outgoing contract as the result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(UrlContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        try
        {
            var profile = statusProvider.SetupLogic.CreateNewProfileAsync(contract.Url, contract.AutoLogin).GetResult();

            return EmpowerJsonRpcResult.CreateResult(profile.CreateOutgoingContract());
        }
        catch (ErrorMessageException e)
        {
            // Both caught exception types become an error result carrying the exception's message.
            // Any other exception type propagates out of this method.
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
        catch (InvalidOperationException e)
        {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
    }
}
