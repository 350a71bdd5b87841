/*
 * Handles the user approval request by accepting the pending approval through setup logic and then
 * reporting general success.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract> {
  public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract) {
  }

  protected override EmpowerJsonRpcResult Process(VerifyUserApprovalContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
    // Takes the result synchronously, so the reply is sent only after acceptance finishes. The
    // contract, login action and action center are not used.
    statusProvider.SetupLogic.AcceptUserApprovalAsync().GetResult();

    return EmpowerJsonRpcReturnCodes.GeneralSuccess;
  }
}
