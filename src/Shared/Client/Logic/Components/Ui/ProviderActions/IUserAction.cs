/*
 * Extends IAction with the id, type, message, source and display flags of a user action; only
 * Prioritized, Type and Message are read-only.
 */
using Shared.Client.Logic.Components.Ui.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface IUserAction : IAction
    {
        bool Prioritized { get; }

        String Type { get; }

        String Id { get; set; }

        bool Processing { get; set; }

        bool Initializing { get; set; }

        bool ShowSuccessfulCheck { get; set; }

        string Message { get; }

        string Source { get; set; }

        bool ShowFullscreen { get; set; }

        bool NotSupported { get; set; }

        bool Dismissable { get; set; }
    }
}
