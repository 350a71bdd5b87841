/*
 * Declares what a consumer of the action center sees: a read-only shortcut store, the list of
 * pending actions and lookup of a user action by id. It also raises events for weblinks, SAML
 * links, current-state sends and changes to pending actions.
 */
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void PendingConsumerActionsUpdatedDelegate();

    public delegate void WeblinkActivatedDelegate(String url);

    /// <summary>
    /// instance is nullable, so a SAML link can be sent without an instance id.
    /// </summary>
    public delegate void SamlLinkDelegate(String url, Guid? instance);

    public interface IActionCenterConsumer
    {
        event WeblinkActivatedDelegate OnSendWeblink;

        event SamlLinkDelegate OnSendSamlLink;

        event SendCurrentStateDelegate OnSendCurrentState;

        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;

        AppShortcutStore AppShortcutStore { get; }

        List<IAction> GetPendingConsumerActions();

        IUserAction GetUserActionFromId(String id);
    }
}
