/*
 * Applies the PinCaching setting from the contract through the StatusProvider and returns a true
 * result. The login action and action center are unused, and an exception thrown by SetPinCaching
 * is not caught here.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetPinCachingContractLogic : EmpowerContractLogic<SetPinCachingContract>
{
    public SetPinCachingContractLogic(SetPinCachingContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetPinCachingContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        statusProvider.SetPinCaching(contract.PinCaching);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
