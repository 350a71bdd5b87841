/*
 * Handles a request to check a controller URL for a new profile. The answer is an error text, the
 * name of an ungrouped profile that already uses this URL, or true.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract> {
  public ValidateUrlContractLogic(UrlContract contract) : base(contract) {
  }

  protected override EmpowerJsonRpcResult Process(UrlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
    EmpowerJsonRpcResult result;

    try {
      // Gathers each distinct, non-empty collective that profiles were configured from, so URL
      // validation can take them into account.
      var configuringCollectives = statusProvider.SetupLogic.ListProfiles().Select(x => x.ConfiguringCollective).Distinct().Where(x => !string.IsNullOrEmpty(x)).ToList();
      var url = UrlFormatter.ValidateControllerUrl(contract.Url, configuringCollectives, out var urlConfig);
      var existingProfile = statusProvider.SetupLogic.FindProfile(url, urlConfig.IdentityProviderName);

      // Only profiles without a Grouping count as an existing match. Any other profile leads to a
      // plain success result.
      if (existingProfile != null && existingProfile.Grouping == null) {
        var existingProfileContract = new ExistingProfileResultContract {
          Name = existingProfile.Name,
        };
        result = EmpowerJsonRpcResult.CreateResult(existingProfileContract);
      }
      else {
        result = EmpowerJsonRpcResult.CreateResult(true);
      }
    }
    catch (UrlException exception) {
      Log.Warn("Requested URL is invalid");
      result = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(exception.UserFriendlyError);
    }

    return result;
  }
}
