/*
 * Reports to the action center that the app identified by the contract's id was cancelled, then
 * answers general success once that call returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppCancelledContractLogic : EmpowerContractLogic<AppCancelledContract>
{
    public AppCancelledContractLogic(AppCancelledContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(AppCancelledContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The id is not checked for null or emptiness here; whatever the request supplied is
        // forwarded unchanged.
        actionCenter.AppCancelled(contract.Id!);
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
