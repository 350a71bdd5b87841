/*
 * Stores the AutoSaml setting from the contract on the StatusProvider and answers with a plain
 * true result, not the general success code that some other handlers return. The login action and
 * action center are not used.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoSamlContractLogic : EmpowerContractLogic<SetAutoSamlContract>
{
    public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetAutoSamlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetAutoSaml(contract.AutoSaml);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
