/*
 * Handles the response to an external password prompt with the default user action logic inherited
 * from its base class; only a constructor is added.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordExternalContractLogic : EmpowerDefaultUserActionContractLogic
{
    public RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : base(contract)
    {
    }
}
