/*
 * Declares a disposable login handler. AutoLogin reports through a bool plus an out result, while
 * StartAsync and ProcessAsync return their results as tasks. The second StartAsync overload takes
 * an error message and an optional logout error message.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public interface ILoginHandler : IDisposable
    {
        bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin);

        Task<LoginHandlerResult> StartAsync();

        Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);

        Task<LoginHandlerResult> ProcessAsync();

        void CleanUp();
    }
}
