/*
 * Calls the action center's CancelAutoLogin for a request that carries no data and answers general
 * success once the call returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Contracts = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class CancelAutoLoginContractLogic : EmpowerContractLogic<EmptyContract>
{
    public CancelAutoLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // No precondition is checked here; whether anything is in progress is left to
        // CancelAutoLogin, and only an exception changes the success answer.
        actionCenter.CancelAutoLogin();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
