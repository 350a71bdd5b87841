/*
 * A login action that additionally exposes a read-only RememberMe flag.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface IAuthenticationsAction : ILoginAction, IAction
    {
        bool RememberMe { get; }
    }
}
