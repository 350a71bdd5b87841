using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Base for request handlers. It binds the contract at construction, so one instance serves one
/// request.
/// </summary>
public abstract class EmpowerContractLogic<TContract>
{
    private readonly TContract _contract;

    protected EmpowerContractLogic(TContract contract)
    {
        _contract = contract;
    }

    /// <summary>
    /// The action center is taken from the status provider at call time.
    /// </summary>
    public EmpowerJsonRpcResult Process(ILoginAction? loginAction, StatusProvider statusProvider)
        => Process(_contract, loginAction, statusProvider, statusProvider.ActionCenter);

    protected abstract EmpowerJsonRpcResult Process(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter);
}
