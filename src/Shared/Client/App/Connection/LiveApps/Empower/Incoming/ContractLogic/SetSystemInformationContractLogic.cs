/*
 * Hands the client's reported locale, operating system, version, device id, browser and host to
 * the StatusProvider in one call, then returns the general success code. No field is checked here;
 * the contract's values are passed on as they are.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic : EmpowerContractLogic<SetSystemInformationContract>
{
    public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetSystemInformationContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // The values are passed by position, so their order must match the parameter list of
        // SetSystemInformation.
        statusProvider.SetSystemInformation(
            contract.Locale,
            contract.Os,
            contract.Version,
            contract.DeviceId,
            contract.Browser,
            contract.Host);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
