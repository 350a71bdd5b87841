/*
 * Applies the contract's KeepCredentials setting through the StatusProvider and answers with a
 * true result. Nothing in the method reads the login action or the action center, so it behaves
 * the same whatever the login state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic : EmpowerContractLogic<SetKeepCredentialsContract>
{
    public SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetKeepCredentialsContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetKeepCredentials(contract.KeepCredentials);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
