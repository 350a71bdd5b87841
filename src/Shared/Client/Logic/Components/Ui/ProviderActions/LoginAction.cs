/*
 * Base login action. Authenticating mirrors the inherited Processing flag, and SubmitWithLinks
 * records GoToLogin before calling SubmitWithProcessing. PlapResponse forwards to ServiceResponse,
 * which throws ProviderNotSupportedException unless a subclass overrides it.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public bool GoToLogin { get; private set; }
        public bool Authenticating {
            get => Processing;
            set => Processing = value;
        }

        public void SubmitWithLinks(bool goToLogin = false)
        {
            // GoToLogin is set before submitting, so the submitted action already carries it.
            GoToLogin = goToLogin;
            SubmitWithProcessing();
        }

        public void PlapResponse(IConfiguratorManager configurationManager)
        {
            ServiceResponse(configurationManager);
        }

        public virtual void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
