/*
 * Switches the active profile to the one named by the contract through the StatusProvider and
 * returns the general success code.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
{
    public SetProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        try
        {
            statusProvider.SwitchProfile(contract.Profile);

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
        catch (InvalidOperationException e)
        {
            // An InvalidOperationException from SwitchProfile is reported back as an error result
            // with its message instead of propagating; other exceptions are left uncaught.
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
    }
}
