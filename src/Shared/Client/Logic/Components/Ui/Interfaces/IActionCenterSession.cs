/*
 * Extends the consumer view with the calls a session makes: trigger or cancel apps, activate or
 * deactivate actions by id, send state and links, and cancel auto-login.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface IActionCenterSession : IActionCenterConsumer
    {
        void AppTriggered(String id);

        void AppCancelled(String id);

        void ActivateAction(String id);

        void DeactivateAction(String id);

        void SendCurrentState();

        void SendSamlLink(String url, Guid? liveAppInstance);

        void SendWeblink(String url);

        void CancelAutoLogin();
    }
}
