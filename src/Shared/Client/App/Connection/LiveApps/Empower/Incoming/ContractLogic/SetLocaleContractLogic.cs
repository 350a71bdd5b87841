/*
 * Passes the locale from the contract to the StatusProvider and returns the general success code.
 * The login action and action center are not consulted, and no error result is produced here; an
 * exception from SetLocale reaches the caller.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic : EmpowerContractLogic<SetLocaleContract>
{
    public SetLocaleContractLogic(SetLocaleContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetLocaleContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        statusProvider.SetLocale(contract.Locale);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
