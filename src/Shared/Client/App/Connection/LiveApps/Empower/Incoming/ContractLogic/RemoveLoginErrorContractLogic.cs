/*
 * Clears the error message on the current login action, pushes the action center's current state
 * out, then reports success. Each step is skipped when its target is null, so the request still
 * succeeds when no login action or action center is present.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveLoginErrorContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RemoveLoginErrorContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction,
        StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        loginAction?.RemoveErrorMessage();
        actionCenter?.SendCurrentState();

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
