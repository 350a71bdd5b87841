/*
 * Chooses which view builds the contract from the model's view type. The four connection states
 * share ConnectedView, Login goes to LoginView together with the login action, and Setup or any
 * other value falls back to SetupView. All three views get the same setup instance.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;


public class ViewContractParser
{
    private readonly SetupView _setupView;
    private readonly LoginView _loginView;
    private readonly ConnectedView _connectedView;

    public ViewContractParser(Logic.Components.Setup.Setup setup)
    {
        _setupView = new SetupView(setup);
        _loginView = new LoginView(setup);
        _connectedView = new ConnectedView(setup);
    }

    /// <summary>
    /// Returns object because each view builds its own contract type.
    /// </summary>
    public object GetViewData(ILoginAction loginAction, ModelData model)
    {
        switch (model.View)
        {
            case ModelViewType.Connecting:
            case ModelViewType.Connected:
            case ModelViewType.NoneConnected:
            case ModelViewType.PartiallyConnected:
                return _connectedView.GetContract(model);

            case ModelViewType.Login:
                return _loginView.GetContract(model, loginAction);

            // Unknown view values also get the setup contract, so every call returns some
            // contract.
            case ModelViewType.Setup:
            default:
                return _setupView.GetContract(model);
        }
    }
}
