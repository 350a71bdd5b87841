/*
 * Handles the reply to a message prompt purely through EmpowerDefaultUserActionContractLogic; the
 * class adds nothing beyond passing the RespondGenericContract to its base.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMessageContractLogic : EmpowerDefaultUserActionContractLogic
{
    public RespondMessageContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
