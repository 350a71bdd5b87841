/*
 * Declares a login action with a settable Authenticating flag and a read-only GoToLogin flag. It
 * has two responses that take a configurator manager, and SubmitWithLinks, whose goToLogin
 * argument defaults to false.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface ILoginAction : IAction
    {
        bool Authenticating { get; set; }

        bool GoToLogin { get; }

        void PlapResponse(IConfiguratorManager configurationManager);

        void ServiceResponse(IConfiguratorManager configurationManager);

        void SubmitWithLinks(bool goToLogin = false);
    }
}
