/*
 * Combines the session, consumer and app-launcher views into one action center. It also has a
 * settable shortcut store, raises app and auto-login events, queues new action requests, and
 * removes requests.
 */
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void AutoLoginCancelledDelegate();

    public interface IActionCenter : IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        AppShortcutStore AppShortcutStore { get; set; }

        event AppTriggeredDelegate OnAppTriggered;

        event AppCancelledDelegate OnAppCancelled;

        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

        event AutoLoginCancelledDelegate OnAutoLoginCancelled;

        void CleanUp();

        void RequestNewInput(IAction action);

        /// <summary>
        /// silent defaults to false.
        /// </summary>
        void RemoveRequest(IAction action, Boolean silent = false);
    }
}
