/*
 * Keeps one session's login handler factory, action center and platform tools. It passes them,
 * with per-call login data and flags, to a new LoginLogic each time Create runs.
 */
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Factory
{
    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly IActionCenter _actionCenter;
        private readonly IPlatformTools _platformTools;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory, IActionCenter actionCenter, IPlatformTools platformTools)
        {
            _loginHandlerFactory = loginHandlerFactory;
            _actionCenter = actionCenter;
            _platformTools = platformTools;
        }

        /// <summary>
        /// keepActionData defaults to false when the caller omits it.
        /// </summary>
        public LoginLogic Create(LoginData loginData, bool autoLogin, bool keepActionData = false) => new(_loginHandlerFactory, loginData, _actionCenter, _platformTools, autoLogin, keepActionData);
    }
}
